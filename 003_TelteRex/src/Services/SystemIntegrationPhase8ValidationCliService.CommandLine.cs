/*
 * Runs the Phase 8 project-package validation from the command line. Run picks one validation mode
 * from the options, writes the result as JSON and Markdown beside a shared path prefix, and
 * returns exit code 0 for a pass, 1 for a fail and 2 for an exception. The default mode saves the
 * water-loop reference as a package, reopens it in a second environment and compares outputs. It
 * then checks the reference examples, runs three scenarios against saved packages and renders a
 * monitor screenshot.
 */
using TelteRex.Models;
using System.IO;
using System.Text.Json;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    public SystemIntegrationPhase8ValidationCliService(IServiceProvider services) => _services = services ?? throw new ArgumentNullException(nameof(services));
    /// <summary>
    /// Matches the command token at any position in args, using exact, case-sensitive string
    /// equality.
    /// </summary>
    public bool CanHandle(string[] args) => Array.IndexOf(args, Command) >= 0;

    public int Run(string[] args)
    {
        // The prefix has no extension; the report suffixes are appended later. The default ends in
        // the local date as yyyyMMdd, so runs on the same day overwrite the same files.
        var prefix = GetOptionValue(args, "--output-prefix")
            ?? Path.Combine("Reports", "SystemIntegration", "Phase8", $"SystemIntegrationProjectPackageValidation_{DateTime.Now:yyyyMMdd}");
        // Resolving against the current directory gives GetDirectoryName a parent to return, so
        // the directory can be created before anything is written.
        var absolutePrefix = Path.GetFullPath(prefix);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(absolutePrefix)!);
            var fanPowerProject = GetOptionValue(args, "--fan-power-project");
            var switchFrom = GetOptionValue(args, "--project-switch-from");
            var portableProject = GetOptionValue(args, "--portable-project");
            var referenceProject = GetOptionValue(args, "--reference-project");
            var replayProject = GetOptionValue(args, "--replay-project");
            var comparisonProject = GetOptionValue(args, "--comparison-project");
            // Only one mode runs, in this precedence: comparison, replay, reference, portable,
            // project switch, fan power, then the default. For example, passing both
            // --replay-project and --portable-project runs replay with flags (false, true, false).
            // A missing --project-switch-to throws, which ends in exit code 2.
            var result = comparisonProject is not null ? ValidatePortableIoProject(comparisonProject, absolutePrefix, false, false, true)
                : replayProject is not null ? ValidatePortableIoProject(replayProject, absolutePrefix, false, true, false)
                : referenceProject is not null ? ValidatePortableIoProject(referenceProject, absolutePrefix, true, false, false)
                : portableProject is not null ? ValidatePortableIoProject(portableProject, absolutePrefix, false, false, false)
                : switchFrom is not null ? ValidateProjectSwitch(switchFrom, GetOptionValue(args, "--project-switch-to") ?? throw new ArgumentException("--project-switch-to is required."), absolutePrefix)
                : fanPowerProject is null ? Validate(absolutePrefix, _services) : ValidatePortableFanPower(fanPowerProject, absolutePrefix);
            File.WriteAllText(absolutePrefix + ".json", JsonSerializer.Serialize(result, JsonOptions));
            File.WriteAllText(absolutePrefix + ".md", Markdown(result));
            Console.WriteLine("System Integration Phase 8 project package: " + (result.Passed ? "PASS" : "FAIL"));
            return result.Passed ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Phase 8 validation failed: {ex}");
            // The directory is created again here so the failure text can be written beside the
            // prefix.
            Directory.CreateDirectory(Path.GetDirectoryName(absolutePrefix)!);
            File.WriteAllText(absolutePrefix + ".failure.txt", ex.ToString());
            return 2;
        }
    }

    /// <summary>
    /// The default run, with no mode option: the Phase 8 water-loop release evidence. The
    /// checked-in water-loop reference is saved as a project package, reopened in a fresh
    /// environment and run against the reference outputs; the final-phase reference examples are
    /// built; the complete sequence and TI-2 flow fallback read the reusable runtime's trace, so
    /// they run against a package of the checked-in complete-chiller-plant project (chiller enable,
    /// isolation valve, pump proof, measured flow, TI-2 response), and the cooling tower scenario
    /// against the water-cooled example; last the control-quality monitor render.
    /// </summary>
    private static Phase8ValidationResult Validate(string prefix, IServiceProvider services)
    {
        var checks = new List<Phase8ValidationCheck>();
        var failures = new List<string>();
        // Scratch packages go in a sibling folder named after the prefix, so they stay apart from
        // the reports.
        var work = prefix + "_Work";
        Directory.CreateDirectory(work);
        using var environment = CreateEnvironment();
        // The baseline outputs come from the plan compiled in the first environment. A graph that
        // does not compile throws, and Run turns that into exit code 2.
        var reference = ExecuteReference(environment.Graph.CompileDraft().Plan
            ?? throw new InvalidOperationException("The water-loop reference graph does not compile."));
        var referencePackage = environment.Packages.CaptureCurrent("Phase 8 reference", "Water-loop reference project", environment.Graph.ProjectId);
        var projectPath = Path.Combine(work, "WaterLoopReference.vmpkg");
        var saved = environment.Packages.Save(projectPath, referencePackage);
        // A separate environment makes the reopened package run without the first environment's
        // in-memory state. It is disposed after the comparison.
        using (var reopened = CreateEnvironment())
        {
            var opened = reopened.Packages.OpenAsCompiledDraft(projectPath);
            // If opening fails or the plan is null, packaged is empty, so the check fails whenever
            // the reference produced outputs.
            var packaged = opened.Succeeded && reopened.Graph.CompileDraft().Plan is { } plan ? ExecuteReference(plan) : [];
            Add(checks, failures, "Packaged water-loop project reproduces the reference outputs",
                saved.Succeeded && reference.SequenceEqual(packaged),
                $"reference=[{string.Join(",", reference)}]; packaged=[{string.Join(",", packaged)}]; {saved.Message} {opened.Message}");
        }

        // Exactly three examples are required. The first one's package path also feeds the cooling
        // tower scenario below.
        var examples = CreateFinalPhaseReferenceExamples(environment, referencePackage, Path.Combine(work, "ReferenceExamples"));
        Add(checks, failures, "Final-phase reference examples save, reload and carry valid Plant Tests",
            examples.Count == 3 && examples.All(IsReferenceExampleValid),
            string.Join(" | ", examples.Select(FormatReferenceExample)));
        // This comes after the reference package was captured, so switching projects does not
        // change that package.
        environment.Graph.SelectProject("complete-chiller-plant");
        var plantPath = Path.Combine(work, "CompleteChillerPlant.vmpkg");
        environment.Packages.Save(plantPath, environment.Packages.CaptureCurrent("Phase 8 complete chiller plant", "Checked-in complete chiller plant", environment.Graph.ProjectId));
        // Each scenario gets a package path. A failing scenario adds to the failures without
        // stopping the remaining ones.
        foreach (var (name, project, scenario) in new (string, string, Func<string, (bool Succeeded, string Message)>)[]
        {
            ("Complete water-loop sequence proves its outputs and timers", plantPath, ExecuteCompleteSequence),
            ("TI-2 follows the effective loop flow without the indicated flow", plantPath, ExecuteTi2FlowFallbackScenario),
            ("Cooling tower temperatures follow proof loss, recovery, bypass and ambient", examples[0].ProjectPath, ExecuteCoolingTowerTemperatureScenario)
        })
        {
            var (succeeded, message) = scenario(project);
            Add(checks, failures, name, succeeded, message);
        }

        // Passed depends only on the recorded failures. The screenshot is rendered while the
        // result is built, after all checks, and is not counted as a check.
        return new Phase8ValidationResult
        {
            Passed = failures.Count == 0,
            SchemaVersion = referencePackage.SchemaVersion,
            SampleProjectPath = projectPath,
            ControlQualityScreenshotPath = RenderControlQualityMonitor(services, prefix + "_ControlQuality.png"),
            Checks = checks,
            Failures = failures,
            TimestampUtc = DateTime.UtcNow
        };
    }
}
