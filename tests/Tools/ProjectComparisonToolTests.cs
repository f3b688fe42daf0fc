/*
 * Builds one tested project through the design services, then writes two packages and runs the
 * comparison command on each. Each package holds a comparison reference at 7 °C and a reference
 * test whose leaving water is either 7 °C or 9 °C. Recording assembles a complete reference test,
 * with a result trace from the internal recorder reached through reflection and its hashes
 * computed last. The same plan and tested project feed both recordings, so only the leaving
 * temperature and run id differ.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// --compare-project-tests as App.OnStartup runs it, on a project holding two recordings of the
/// same Plant Test whose result traces the program's ProjectResultTraceRecorder wrote.
/// </summary>
public class ProjectComparisonToolTests
{
    private static ProjectReferenceTest Recording(SystemIntegrationProjectPackage tested, PlantTestPlan plan, string runId, double leavingCelsius)
    {
        var duration = plan.Phases.Sum(phase => phase.DurationSeconds);
        // The recorder is found by its full type name, so renaming it makes GetType return null
        // and the test fail at CreateInstance.
        var recorderType = typeof(ProjectRunComparisonReport).Assembly.GetType("TelteRex.Services.ProjectResultTraceRecorder")!;
        var recorder = Activator.CreateInstance(recorderType, plan)!;
        // One sample at 0 s and one at the plan's total duration give each signal exactly two
        // points, which is why the drift case reports two differences.
        foreach (var seconds in new[] { 0, duration })
            recorderType.GetMethod("Observe")!.Invoke(recorder, [new PlantTestSample(DateTime.UtcNow, seconds, plan.Phases[0].Id, "Phase", seconds, 50, 500, true, true,
                100, 60, 40, 12, leavingCelsius, 7, 100, 29, 35, 30, 120, 0, 0, 0, 0, false, false), 110.0, 4.18]);
        var reference = new ProjectReferenceTest
        {
            TestedProject = tested, PreparationSha256 = ProjectReferenceTestService.PreparationHash(tested),
            RunId = runId, PlanHash = "plan", ActiveGraphSignature = "graph", Outcome = PlantTestOutcome.Pass, Completed = true, PreparationUnchanged = true,
            SampleCount = 2, DurationSeconds = duration,
            ResultTrace = (ProjectResultTrace)recorderType.GetMethod("Complete")!.Invoke(recorder, null)!,
            Criteria = plan.AcceptanceCriteria.Where(criterion => criterion.Enabled).Select(criterion => new PlantTestCriterionResult { Id = criterion.Id, Outcome = PlantTestOutcome.Pass }).ToList(),
            Metrics = { ["leaving"] = new() { Count = 2, Minimum = leavingCelsius, Maximum = leavingCelsius, Mean = leavingCelsius } }
        };
        // The initial-state hash is set first and the integrity hash last, so the integrity hash
        // is taken over a reference whose other fields are final.
        reference.InitialStateSha256 = ProjectSystemDesignService.Hash(reference.InitialState);
        reference.IntegritySha256 = ProjectReferenceTestService.IntegrityHash(reference);
        return reference;
    }

    [Fact]
    public void Two_recordings_of_the_same_run_match_and_a_drifted_leaving_temperature_differs()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        using var services = ToolServices.Create();
        var tested = new SystemIntegrationProjectPackage { SchemaVersion = "10.0", System = new() { Id = "plant", Name = "Plant" }, PlantTopology = services.GetRequiredService<PlantIntegrationTopologyService>().Current };
        // Migrate, capture, snapshot and restore run in this order, so the plan both recordings
        // use is the one restored from the captured test.
        ProjectSystemDesignService.Migrate(tested);
        ProjectSystemDesignService.CaptureTest(tested, PlantTestPlanService.CreateDefaultPlan(), false);
        tested.PreparedSnapshot = ProjectPreparedSnapshotService.Create(tested);
        var plan = ProjectSystemDesignService.RestoreTest(tested)!;
        int Compare(string name, double latestLeavingCelsius)
        {
            var project = Path.Combine(directory, name + ".quavodor");
            File.WriteAllText(project, JsonSerializer.Serialize(new SystemIntegrationProjectPackage
            {
                System = tested.System, ComparisonReference = Recording(tested, plan, "first", 7), ReferenceTest = Recording(tested, plan, "second", latestLeavingCelsius)
            }));
            return ProjectRunComparisonReport.RunCli(["--compare-project-tests", project, "--output-prefix", Path.Combine(directory, name)]);
        }

        Assert.Equal(0, Compare("same", 7));
        Assert.Equal("Matched", JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "same.json"))).RootElement.GetProperty("Status").GetString());
        // Exit code 1 marks a comparison that ran and found differences, distinct from 0 for a
        // match.
        Assert.Equal(1, Compare("drift", 9));
        var signals = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "drift.json"))).RootElement.GetProperty("Signals");
        Assert.Equal(2, signals.GetProperty("evaporatorLeaving").GetProperty("Differences").GetInt32());
        Assert.Equal(0, signals.GetProperty("evaporatorEntering").GetProperty("Differences").GetInt32());
        Assert.True(File.Exists(Path.Combine(directory, "drift.html")));
    }
}
