using TelteRex.Models;
using System.IO;
using System.Text.Json;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    public SystemIntegrationPhase8ValidationCliService(IServiceProvider services) => _services = services ?? throw new ArgumentNullException(nameof(services));
    /// <summary>
    /// The command may appear anywhere in the arguments.
    /// </summary>
    public bool CanHandle(string[] args) => Array.IndexOf(args, Command) >= 0;

    public int Run(string[] args)
    {
        // Without --output-prefix, reports go under Reports/SystemIntegration/Phase8 with today's
        // date, so same-day runs overwrite each other.
        var prefix = GetOptionValue(args, "--output-prefix")
            ?? Path.Combine("Reports", "SystemIntegration", "Phase8", $"SystemIntegrationProjectPackageValidation_{DateTime.Now:yyyyMMdd}");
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
            // Mode flags are checked in a fixed order, so when several are given the first match
            // wins: comparison, replay, reference, portable, project switch, fan power, then the
            // default validation. The three booleans select reference, replay and comparison
            // handling respectively.
            var result = comparisonProject is not null ? ValidatePortableIoProject(comparisonProject, absolutePrefix, false, false, true)
                : replayProject is not null ? ValidatePortableIoProject(replayProject, absolutePrefix, false, true, false)
                : referenceProject is not null ? ValidatePortableIoProject(referenceProject, absolutePrefix, true, false, false)
                : portableProject is not null ? ValidatePortableIoProject(portableProject, absolutePrefix, false, false, false)
                : switchFrom is not null ? ValidateProjectSwitch(switchFrom, GetOptionValue(args, "--project-switch-to") ?? throw new ArgumentException("--project-switch-to is required."), absolutePrefix)
                : fanPowerProject is null ? Validate(absolutePrefix, _services) : ValidatePortableFanPower(fanPowerProject, absolutePrefix);
            File.WriteAllText(absolutePrefix + ".json", JsonSerializer.Serialize(result, JsonOptions));
            File.WriteAllText(absolutePrefix + ".md", Markdown(result));
            Console.WriteLine("System Integration Phase 8 project package: " + (result.Passed ? "PASS" : "FAIL"));
            // Exit code 0 means pass and 1 means a completed check that failed; 2 is reserved for
            // an exception.
            return result.Passed ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Phase 8 validation failed: {ex}");
            // The directory is created again because the failure may have come from the first
            // CreateDirectory or before it ran.
            Directory.CreateDirectory(Path.GetDirectoryName(absolutePrefix)!);
            File.WriteAllText(absolutePrefix + ".failure.txt", ex.ToString());
            return 2;
        }
    }

    /// <summary>
    /// The default run, with no mode option: a water-cooled three-compressor reference applied,
    /// composed, compiled and captured as the reference project, then the shared project contract,
    /// the project folders and evidence paths, the unified level editor, the equipment environment round trip, logical roles and protocol
    /// adapters, the water-cooled fixture matrix, the circuit level response and the final-phase
    /// reference examples, and last the control-quality monitor render.
    /// </summary>
    private static Phase8ValidationResult Validate(string prefix, IServiceProvider services)
    {
        var checks = new List<Phase8ValidationCheck>();
        var failures = new List<string>();
        var work = prefix + "_Work";
        Directory.CreateDirectory(work);
        using var environment = CreateEnvironment();
        var topologyService = new PlantIntegrationTopologyService();
        var applied = topologyService.Apply(CreateTopology("VTX1600", "R134a", 3, new[] { 1, 1, 1 }, "FlashTank"));
        if (!applied.Succeeded)
            throw new InvalidOperationException(string.Join("; ", applied.Diagnostics.Select(item => item.Code + ": " + item.Message)));
        var reference = topologyService.Current;
        environment.SynchronizeSystemSignals(reference);
        var graph = new PlantIntegrationGraphComposer().Compose(reference, null);
        var compiled = environment.ReusableCompiler.Compile(graph);
        Add(checks, failures, "Water-cooled reference composes and compiles", compiled.Succeeded,
            $"nodes={graph.Nodes.Count}; links={graph.Links.Count}; " + string.Join("; ", compiled.Diagnostics.Select(item => item.Code)));
        var referencePackage = environment.Packages.CaptureCurrent("Phase 8 reference", "Water-cooled reference project", environment.Graph.ProjectId);
        referencePackage.PlantTopology = reference;

        ValidateSharedProjectContract(checks, failures, work);
        ValidateProjectPaths(checks, failures, work);
        ValidateUnifiedLevelEditor(work, checks, failures);
        ValidateEquipmentEnvironmentRoundTrip(work, referencePackage, checks, failures);
        ValidateLogicalRolesAndProtocolAdapters(environment, referencePackage, prefix, checks, failures);
        AddWaterCooledFixtureMatrix(checks, failures, environment, reference);
        ValidateCircuitLevelResponse(graph, reference, checks, failures);
        var examples = CreateFinalPhaseReferenceExamples(environment, referencePackage, Path.Combine(work, "ReferenceExamples"));
        Add(checks, failures, "Final-phase reference examples save, reload and carry valid Plant Tests",
            examples.Count == 3 && examples.All(IsReferenceExampleValid),
            string.Join(" | ", examples.Select(FormatReferenceExample)));

        return new Phase8ValidationResult
        {
            Passed = failures.Count == 0,
            SchemaVersion = referencePackage.SchemaVersion,
            SampleProjectPath = examples.FirstOrDefault()?.ProjectPath ?? string.Empty,
            ControlQualityScreenshotPath = RenderControlQualityMonitor(services, prefix + "_ControlQuality.png"),
            Checks = checks,
            Failures = failures,
            TimestampUtc = DateTime.UtcNow
        };
    }
}
