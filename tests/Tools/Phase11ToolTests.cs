/*
 * Records a 40-second run through the internal evidence writer, analyses it, and checks its
 * capacity metrics, Modbus metrics and vessel findings. It also checks that a stopping server and
 * a file edited after recording raise findings, and that controller evidence built from tuning
 * evidence gives the command's first direction.
 */
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace Tests.Tools;

/// <summary>
/// The services --validate-system-integration-phase11 checks, on their own (the tool itself ends in
/// a WPF screenshot): the evidence analysis on a bundle the program's PlantTestEvidenceWriter
/// recorded, and the controller evidence of a replayable bundle.
/// </summary>
public sealed class Phase11ToolTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, which Dispose deletes with everything written
    /// in it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("phase11-tool-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// A 40 s run recorded through the program's evidence writer: the load steps from 200 to 600 kW
    /// at 11 s and the leaving water follows with a 5 s lag; both simulator Modbus servers answer,
    /// the I/O server rejects one request from 21 s. The condenser sits full while filling and its
    /// boundary residual grows 0.1 kg/s; the flash tank holds 40 % with balanced flow.
    /// </summary>
    private string Record(bool compressorServerStops)
    {
        // The heat capacity matches the 4.186 used in the leaving-water formula below.
        var plan = new PlantTestPlan { Id = "analysis-test", Name = "Analysis test", Fluid = new PlantTestFluidDefinition { HeatCapacityKjPerKgK = 4.186 } };
        var writerType = typeof(PlantTestAnalysisService).Assembly.GetType("TelteRex.Services.PlantTestEvidenceWriter")!;
        using var writer = (IDisposable)Activator.CreateInstance(writerType, plan, "run-analysis", _root,
            new PlantTestEvidenceCaptureContext { Manifest = new PlantTestEvidenceManifest { RunId = "run-analysis", PlanId = plan.Id } })!;
        // Calls a writer method by name through reflection.
        void Call(string method, params object[] arguments) => writerType.GetMethod(method)!.Invoke(writer, arguments);
        // Every keyed signal is Good quality and uses its id as both id and name.
        PlantTestKeyedSignalValue Signal(SystemSignalId id, string role, string unit, double value, DateTime at)
            => new(id.Value, id.Value, role, unit, value, SystemPointQuality.Good, "Plant Test", at);
        var leaving = 15.0;
        for (var second = 1; second <= 40; second++)
        {
            var at = DateTime.UnixEpoch.AddSeconds(second);
            var load = second <= 10 ? 200.0 : 600.0;
            // First-order lag toward 15 − load / (20 × 4.186). That target is about 12.61 at 200
            // kW and about 7.83 at 600 kW, and each second closes a fifth of the gap.
            leaving += (15 - load / (20 * 4.186) - leaving) / 5;
            // Servers are counted at 10 I/O requests and 30 compressor requests a second. The I/O
            // rejection count is 1 from second 21, and with compressorServerStops the compressor
            // server stops running after second 30.
            var sample = new PlantTestSample(at, second, second <= 10 ? "low" : "step", "Phase", second, load / 10, load,
                true, true, 100, 20, 50, 15, leaving, 7, 100, 29, 34, 30, 100, 0, 0, 0, 0, false, false,
                IoModbusServerRunning: true, IoModbusRequestCount: second * 10, IoModbusRejectedRequestCount: second > 20 ? 1 : 0, IoModbusRequestAgeSeconds: 0.2,
                CompressorModbusServerRunning: !compressorServerStops || second <= 30, CompressorModbusRequestCount: second * 30, CompressorModbusRequestAgeSeconds: 0.1);
            // The sample and its keyed signals are written for every second, so both files have 40
            // entries.
            Call("WriteSample", sample);
            Call("WriteKeyedSignals", sample, new[]
            {
                Signal(PlantSystemSignalIds.CondenserLevel(1, "A"), "level", "percent", 100, at),
                Signal(PlantSystemSignalIds.CondenserMassFlowIn(1, "A"), "mass-flow-in", "kg_s", 2.0, at),
                Signal(PlantSystemSignalIds.CondenserMassFlowOut(1, "A"), "mass-flow-out", "kg_s", 0.5, at),
                Signal(PlantSystemSignalIds.CondenserBoundaryResidual(1, "A"), "boundary-residual", "kg", second * 0.1, at),
                Signal(PlantSystemSignalIds.EconomizerLevel(1, "A"), "level", "percent", 40, at),
                Signal(PlantSystemSignalIds.EconomizerMassFlowIn(1, "A"), "mass-flow-in", "kg_s", 1.0, at),
                Signal(PlantSystemSignalIds.EconomizerMassFlowOut(1, "A"), "mass-flow-out", "kg_s", 1.0, at)
            });
        }
        // The result is written after all 40 samples, with the same run and plan ids as the
        // manifest.
        Call("WriteResult", new PlantTestRunResult { RunId = "run-analysis", PlanId = plan.Id, Outcome = PlantTestOutcome.Pass, DurationSeconds = 40, SampleCount = 40 });
        // The evidence directory is read while the writer is still open, since the using ends only
        // after the return.
        return (string)writerType.GetProperty("EvidenceDirectory")!.GetValue(writer)!;
    }

    [Fact]
    public void Analysis_of_a_recorded_run_gives_the_capacity_and_Modbus_metrics_and_the_vessel_findings_its_readers_name()
    {
        using var services = ToolServices.Create();
        var summary = services.GetRequiredService<PlantTestAnalysisService>().Analyze(Record(compressorServerStops: false));

        double Metric(string name) => Assert.Single(summary.Metrics, item => item.DisplayName == name).Value;
        // The water-side capacity must come out positive from the recorded samples.
        Assert.True(Metric("WaterSide capacity") > 0);
        // 1600 requests over both servers, one rejected.
        Assert.Equal(1599 * 100.0 / 1600, Metric("Modbus request success"), 9);
        // Two servers answered.
        Assert.Equal(2, Metric("Modbus response source"));
        // 0.15 is the plain mean of the two servers' ages, 0.2 and 0.1. Weighting by request count
        // would give 0.125.
        Assert.Equal(0.15, Metric("Average Modbus request latency"), 9);
        var row = new PlantTestAnalysisRunItem(summary);
        // A dash in the run row stands for a metric it could not show.
        Assert.NotEqual("—", row.CapacityMae);
        Assert.NotEqual("—", row.CapacityResponse);

        Assert.Equal(100, Assert.Single(summary.Findings, item => item.Code == "EconomizerLevelSaturated").ObservedValue);
        // The residual grows 0.1 kg each second, from 0.1 at 1 s to 4.0 at 40 s, which is a change
        // of 3.9.
        Assert.Equal(3.9, Assert.Single(summary.Findings, item => item.Code == "RefrigerantBoundaryInventoryReconciliation").ObservedValue!.Value, 9);
        // A clean recording raises neither an integrity finding nor a producer finding.
        Assert.DoesNotContain(summary.Findings, item => item.Code is "RunIntegrityError" or "ModbusProducerFailure");
    }

    [Fact]
    public void A_Modbus_server_that_stops_and_an_artifact_changed_after_recording_are_findings()
    {
        var directory = Record(compressorServerStops: true);
        // Appending a newline after recording changes samples.csv, which is what the integrity
        // finding must name.
        File.AppendAllText(Path.Combine(directory, "samples.csv"), "\n");

        var summary = new PlantTestAnalysisService().Analyze(directory);

        // The compressor server stops after 30 s, so the producer finding must name it.
        Assert.Contains("compressor server", Assert.Single(summary.Findings, item => item.Code == "ModbusProducerFailure").Title);
        Assert.Contains("samples.csv", Assert.Single(summary.Findings, item => item.Code == "RunIntegrityError").Title);
    }

    [Fact]
    public void A_controller_command_that_follows_the_load_step_starts_in_the_same_direction()
    {
        using var provider = PlantTestTuningEvidence.Services(services => services.AddSingleton<PlantTestTuningTrendService>());
        _ = provider.GetRequiredService<PlantTestTuningStudyService>();
        // Tuning evidence is written under the test's folder for run run-1.
        var evidence = PlantTestTuningEvidence.Write(provider, Path.Combine(_root, "controller"), "run-1");
        var trend = provider.GetRequiredService<PlantTestTuningTrendService>().Build(evidence, new PlantTestTuningCandidateResult { Name = "Recorded" });
        // The response events come from the trend built for the recorded candidate.
        var events = new PlantTestResponseEventService().Analyze(trend, 0, 0, 0).Events;

        // Controller evidence is built for the point-demand signal from the same evidence, trend
        // and events.
        var controller = new PlantTestControllerEvidenceService().Build(evidence, trend, events, "point-demand");

        Assert.True(controller.Succeeded, controller.Status);
        // The single controller event's first move must go the same way as the load step.
        Assert.Equal("Same", Assert.Single(controller.Events).InitialDirection);
    }
}
