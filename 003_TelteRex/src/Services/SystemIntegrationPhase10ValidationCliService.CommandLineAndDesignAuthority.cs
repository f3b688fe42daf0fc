/*
 * Runs a command-line validation of plant testing against the activated system design and writes
 * the outcome as JSON and Markdown evidence files. Run chooses an output prefix and soak hours,
 * calls Validate, and maps pass, fail and exception to exit codes 0, 1 and 2.
 * ValidateSystemDesignAuthority drives the shared topology, graph, signal and plan services
 * through a series of edits, activations and plan loads. It records each check through the add
 * callback as a name, a pass flag and a detail string. The steps depend on their order, because
 * each one changes the topology, graph or workspace state that later checks read.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase10ValidationCliService
{
    public SystemIntegrationPhase10ValidationCliService(PlantTestPlanService plans,
        PlantTestReportService reports, PlantTestRunnerService runner,
        SystemPointRegistry registry, ILocalizationService localization,
        PlantIntegrationTopologyService topology,
        VisualIntegrationGraphService graph, SystemPointFoundationService foundation,
        SystemSignalRegistry systemSignals, PlantControlQualityMonitorService monitor,
        SystemIntegrationRuntimeService runtime, IServiceProvider services)
    {
        _plans = plans; _reports = reports; _runner = runner; _registry = registry; _localization = localization;
        _topology = topology; _graph = graph; _foundation = foundation; _systemSignals = systemSignals;
        _monitor = monitor; _runtime = runtime; _services = services;
    }
    /// <summary>
    /// Matches only when the exact Command token appears somewhere in args; an empty array gives
    /// false.
    /// </summary>
    public bool CanHandle(string[] args) => Array.IndexOf(args, Command) >= 0;
    public int Run(string[] args)
    {
        // The prefix is a file stem, not a folder: ".json", ".md" or ".failure.txt" is appended to
        // it. The default sits under the current directory with a local-time yyyyMMdd_HHmmss
        // stamp.
        string output = GetOptionValue(args, "--output-prefix") ?? Path.Combine("Reports", "SystemIntegration", "Phase10",
            $"PlantTestValidation_{DateTime.Now:yyyyMMdd_HHmmss}");
        // A full path gives GetDirectoryName a parent folder even for a bare relative name, so
        // CreateDirectory below has a directory to create.
        string outputPrefix = Path.GetFullPath(output);
        double soakHours = ParseSoakHours(GetOptionValue(args, "--soak-hours"));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(outputPrefix)!);
            Phase10ValidationResult result = Validate(outputPrefix, soakHours);
            // Evidence is written only after Validate returns; an exception here or in Validate
            // leads to the catch, which writes ".failure.txt" and returns 2.
            File.WriteAllText(outputPrefix + ".json", JsonSerializer.Serialize(result, JsonOptions), Encoding.UTF8);
            File.WriteAllText(outputPrefix + ".md", Markdown(result), Encoding.UTF8);
            Console.WriteLine("System Integration Phase 10 validation: " + (result.Passed ? "PASS" : "FAIL"));
            Console.WriteLine("Evidence: " + outputPrefix + ".md");
            return result.Passed ? 0 : 1;
        }
        catch (Exception exception) { File.WriteAllText(outputPrefix + ".failure.txt", exception.ToString(), Encoding.UTF8); Console.WriteLine(exception); return 2; }
    }

    private void ValidateSystemDesignAuthority(string prefix, Action<string, bool, string> add)
    {
        // The default plan is loaded and the packaged project selected before any activation, so
        // the first two checks see the unactivated state.
        var plan = _plans.LoadDefaultOrCreate();
        _graph.SelectProject("complete-chiller-plant");
        add("Plant Test loading requires an activated System Project", !_runner.TryPreparePlanForActiveSystem(plan, out _, out string rejection), rejection);
        var report0 = _runner.Validate(plan);
        // Passes only if exactly one error is reported and it is the activation prerequisite, so
        // no thermal errors may appear alongside it.
        add("Unactivated design reports the prerequisite without stale thermal errors", !report0.Succeeded &&
            report0.Diagnostics.Count(d => d.Severity == PlantTestDiagnosticSeverity.Error) == 1 &&
            report0.Diagnostics.Any(d => d.Code == "SystemActivationRequired"), string.Join("; ", report0.Diagnostics.Select(d => d.Code)));

        ProjectPlantTopologyDefinition topology = _topology.Current;
        // Switches to water-cooled and clears the fan banks. A failed Apply throws, and Run turns
        // that into exit code 2.
        topology.CondenserType = PlantCondenserType.WaterCooled; topology.FanBanks.Clear();
        var changed = _topology.Apply(topology); if (!changed.Succeeded) throw new InvalidOperationException(string.Join("; ", changed.Diagnostics.Select(item => item.Message)));
        topology = _topology.Current;
        foreach (ProjectWaterSystemDefinition water in topology.WaterSystems)
        {
            // Distinct normal flows, 61 for the evaporator and 79 for the other water systems, let
            // later checks tell which source a displayed flow came from.
            water.Confirmation.Mode = "Disabled";
            water.Confirmation.NormalFlowKgPerSecond = water.Id == "Evaporator" ? 61.0d : 79.0d;
        }
        // Activate is the local function declared further down. From here on, topology refers to
        // the activated design.
        Activate(topology); topology = _topology.Active;
        // The workspace is created after activation, so its starting flows must come from the
        // activated design.
        var workspace = new PlantTestWorkspaceViewModel(_plans, _runner,
            new ValidationLicense("SystemIntegration", "EngineeringTuning"), _localization, _topology);
        add("Activated water-cooled design initializes Plant Test", workspace.CondenserType == PlantTestCondenserType.WaterCooled &&
            workspace.EvaporatorFlowKgPerSecond == 61.0d && workspace.CondenserFlowKgPerSecond == 79.0d,
            $"type={workspace.CondenserType}; evaporator={workspace.EvaporatorFlowKgPerSecond}; condenser={workspace.CondenserFlowKgPerSecond} kg/s.");

        PlantTestPlan compatible = _plans.Clone(plan); compatible.Name = "Compatible water-cooled test";
        compatible.CondenserType = PlantTestCondenserType.WaterCooled; compatible.RequiredIntegrationProjectId = "complete-chiller-plant";
        // The plan takes its design from the active topology. Its flows are then overwritten with
        // 999/888 and its capacity with 1400 kW. Loading it must keep the system flows of 61/79
        // and the plan's 1400 kW, while the saved file still holds 999.
        compatible.RequiredIntegrationPlanSignature = string.Empty; PlantTestSystemDesign.Apply(compatible, topology, true);
        compatible.Design.EvaporatorFlowKgPerSecond = 999; compatible.Design.CondenserFlowKgPerSecond = 888; compatible.Design.FullLoadCapacityKw = 1400;
        string path = prefix + "_compatible.modbustest"; _plans.Save(path, compatible);
        // Snapshots of the active topology JSON and the graph signature let the check at 93
        // confirm that loading plans changed neither.
        string activeTopologyBefore = JsonSerializer.Serialize(_topology.Active);
        string activePlanBefore = _graph.ActiveSignature;
        var opened = workspace.OpenPlanFromPath(path);
        add("Loading a compatible test retains activated flows and loads test capacity",
            opened && workspace.EvaporatorFlowKgPerSecond == 61.0d && workspace.CondenserFlowKgPerSecond == 79.0d &&
            workspace.FullLoadCapacityKw == 1400.0d && _plans.Load(path).Design.EvaporatorFlowKgPerSecond == 999.0d,
            $"loaded={opened}; displayed={workspace.EvaporatorFlowKgPerSecond}/{workspace.CondenserFlowKgPerSecond}; capacity={workspace.FullLoadCapacityKw}; saved source flow=999.");

        // The same file is overwritten as air-cooled. A rejected load must leave the workspace
        // showing the previously loaded plan name and capacity.
        compatible.CondenserType = PlantTestCondenserType.AirCooled; compatible.Name = "Wrong condenser type"; _plans.Save(path, compatible);
        bool rejectedCooling = !workspace.OpenPlanFromPath(path) && workspace.PlanName == "Compatible water-cooled test" && workspace.FullLoadCapacityKw == 1400.0d;
        compatible.CondenserType = PlantTestCondenserType.WaterCooled;
        // Maps the evaporator entering temperature to a different registered point, which must be
        // rejected with SystemWaterMappingMismatch.
        compatible.PointMappings.EvaporatorEnteringTemperature = "water-loop-io/points/TemperatureInput8"; _plans.Save(path, compatible);
        bool rejectedWater = !workspace.OpenPlanFromPath(path) && workspace.PlanName == "Compatible water-cooled test";
        rejectedWater &= _runner.Validate(compatible).Diagnostics.Any(item => item.Code == "SystemWaterMappingMismatch") &&
            _runner.Validate(compatible).Diagnostics.Any(item => item.Code == "SystemWaterMappingMismatch");
        add("Incompatible cooling type and water mapping preserve the current test", rejectedCooling && rejectedWater,
            $"cooling type rejected={rejectedCooling}; wrong registered temperature point rejected={rejectedWater}.");
        add("Loading Plant Tests cannot modify activated system design or compiled plan",
            JsonSerializer.Serialize(_topology.Active) == activeTopologyBefore && _graph.ActiveSignature == activePlanBefore,
            "active plan=" + activePlanBefore + ".");

        // Only the draft (Current) is edited to 67 and nothing is activated, so the workspace must
        // keep showing the active 61.
        ProjectPlantTopologyDefinition changedTopology = _topology.Current;
        changedTopology.WaterSystems.Single(item => item.Id == "Evaporator").Confirmation.NormalFlowKgPerSecond = 67.0d;
        _topology.Apply(changedTopology);
        add("Unactivated topology edits do not replace Plant Test design flows", workspace.EvaporatorFlowKgPerSecond == 61.0d,
            $"draft=67; displayed active flow={workspace.EvaporatorFlowKgPerSecond}.");
        // A compiled but unactivated draft must still block plan preparation and report
        // SystemActivationRequired.
        _graph.CompileDraft();
        add("A compiled draft still requires activation before loading a test",
            !_runner.TryPreparePlanForActiveSystem(compatible, out _, out string stale) && _runner.Validate(compatible).Diagnostics.Any(d => d.Code == "SystemActivationRequired"), stale);
        // After activation the workspace should show 67 yet keep the 1400 kW capacity taken from
        // the loaded test.
        Activate(changedTopology);
        add("Activating changed design refreshes Plant Test without losing test capacity",
            workspace.EvaporatorFlowKgPerSecond == 67.0d && workspace.FullLoadCapacityKw == 1400.0d,
            $"activated flow={workspace.EvaporatorFlowKgPerSecond}; test capacity={workspace.FullLoadCapacityKw}.");

        PlantTestSystemDesign.Apply(compatible, _topology.Active, true);
        // Capacity is flow times heat capacity times the evaporator temperature drop (kg/s ×
        // kJ/kg·K × K = kW); for example, 67 × 4.2 × 5 gives 1407 kW. The flow is then set to 999,
        // so Validate must reset it on the plan itself to 67 and add an ActivatedSystemDesign
        // diagnostic.
        compatible.Design.FullLoadCapacityKw = compatible.Design.EvaporatorFlowKgPerSecond * compatible.Fluid.HeatCapacityKjPerKgK *
            (compatible.Design.EvaporatorEnteringCelsius - compatible.Design.EvaporatorLeavingCelsius);
        compatible.Design.EvaporatorFlowKgPerSecond = 999d;
        var report = _runner.Validate(compatible);
        add("Preflight enforces system flows and explains system ownership",
            report.Succeeded && compatible.Design.EvaporatorFlowKgPerSecond == 67.0d &&
            report.Diagnostics.Any(item => item.Code == "ActivatedSystemDesign"), $"validated flow={compatible.Design.EvaporatorFlowKgPerSecond}; ownership message present.");

        // The evaporator confirmation taken from Active is edited in place below. Only
        // PlantTestSystemDesign.Apply reads it; nothing is applied or activated afterwards.
        ProjectPlantTopologyDefinition current = _topology.Active;
        ProjectWaterConfirmationDefinition flow = current.WaterSystems.Single(item => item.Id == "Evaporator").Confirmation;
        // Applies the design, publishes each compressor, rebuilds the signal catalog, and
        // composes, compiles and activates a fresh packaged graph before marking the design
        // active. Any failed step throws, leaving earlier steps in place.
        void Activate(ProjectPlantTopologyDefinition topology)
        {
            var applied = _topology.Apply(topology);
            if (!applied.Succeeded) throw new InvalidOperationException(string.Join("; ", applied.Diagnostics.Select(item => item.Message)));
            foreach (ProjectPlantCompressorDefinition compressor in _topology.Current.Compressors)
            {
                // A model starting with "VT" in any letter case gets the VT catalog; every other
                // model gets TT.
                bool vt = compressor.Model.StartsWith("VT", StringComparison.OrdinalIgnoreCase);
                _foundation.PublishCompressor(compressor.Number, vt ? "VT" : "TT", compressor.Model,
                    (byte)compressor.Number, vt ? new VTPointCatalog() : new TTPointCatalog(), new Dictionary<string, RuntimePointObservation>(), false);
            }
            _systemSignals.ReplaceCatalog(PlantSystemSignalCatalogService.BuildObjects(_topology.Current),
                PlantSystemSignalCatalogService.BuildSignals(_topology.Current), PlantSystemSignalCatalogService.BuildCompatibilityAliases(_topology.Current));
            // The graph is composed from Current after Apply, so the compiled plan matches the
            // design just applied.
            _graph.LoadPackagedDraft("complete-chiller-plant", new PlantIntegrationGraphComposer().Compose(_topology.Current, null), "System design validation");
            var compiled = _graph.CompileDraft();
            if (!compiled.Succeeded) throw new InvalidOperationException(string.Join("; ", compiled.Diagnostics.Select(item => item.Message)));
            if (!_graph.ActivateCompiled(out string error)) throw new InvalidOperationException(error);
            _topology.MarkCurrentActive();
        }
        // In AnalogFlow mode the design flow must come from the 100 kg/s full scale while the 50
        // kg/s normal flow stays unchanged.
        flow.Mode = "AnalogFlow"; flow.NormalFlowKgPerSecond = 50d; flow.AnalogFullScaleKgPerSecond = 100d;
        PlantTestSystemDesign.Apply(compatible, current, true);
        add("Analog design flow uses system full scale without changing normal flow", compatible.Design.EvaporatorFlowKgPerSecond == 100d && flow.NormalFlowKgPerSecond == 50d,
            "normal=50 kg/s; analog 100% basis=100 kg/s.");
    }
}
