/*
 * Drives an acceptance test through an assembled plant simulation of one or more modules and
 * records evidence of the run. CreatePlan derives a default plan from the captured plant
 * composition, and Validate checks a plan against the active assembly before Start clones it,
 * opens the evidence writer and streams, and sets the state to Running. While running, the
 * handlers on the assembly's BeforeTick and AfterTick events apply the phase load and module
 * enables before each tick, then sample water, compressor, channel and signal states after it,
 * feed the evaluators and append to the evidence files. Stop, Fail or completion of every phase
 * goes through Finish, which releases the enables, builds the result, optionally saves a PDF
 * report and writes replay and hashed manifest files. When the evaporator water is arranged as
 * Independent, leaving-temperature criteria move into one evaluator per module and the shared
 * evaluator keeps the rest.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;
using TelteRex.ViewModels;
namespace TelteRex.Services;

/// <summary>
/// The tick handlers are subscribed in the constructor and removed in Dispose. Start and
/// OpenAssemblyEvidence reset the run fields below, and Finish and Snapshot read them back. Start
/// refuses while a run is active, so one runner object serves one run at a time and can start again
/// once the previous run has finished.
/// </summary>
public sealed class AssemblyPlantTestRunner : IPlantTestRunner, IDisposable
{
    private readonly PlantCompositionViewModel _plant;
    /// <summary>
    /// Holds the result of _plans.Clone on the plan given to Start. Every tick reads phases, design
    /// values and evidence settings from this field and not from the caller's object.
    /// </summary>
    private PlantTestPlan? _plan;
    private PlantTestEvaluator? _evaluator;
    private PlantTestEvidenceWriter? _writer;
    private PlantTestRunResult? _result;
    /// <summary>
    /// Running and Paused both count as active in IsActive. BeforeTickCore and AfterTickCore do
    /// work only in Running, so a paused run ignores ticks while its streams stay open.
    /// </summary>
    private PlantTestRunState _state;
    /// <summary>
    /// Simulation time when Start ran. Every elapsed-seconds value (phase lookup, scenario calls,
    /// request records) is SimulationTime minus this value.
    /// </summary>
    private DateTime _start;
    /// <summary>
    /// Start sets this to DateTime.MinValue, so the first AfterTick always passes the
    /// sample-interval check and records a sample.
    /// </summary>
    private DateTime _lastSample;
    private bool _reportEnabled;
    private StreamWriter? _assemblySamples;
    private StreamWriter? _scenarioEvents;
    private StreamWriter? _nativeRequests;
    /// <summary>
    /// The number of requests waiting in _requestQueue. It is changed only with Interlocked calls,
    /// next to the concurrent queue, and CaptureNativeRequest caps it at 10000.
    /// </summary>
    private int _queuedRequests;
    /// <summary>
    /// Any nonzero count makes FinalizeAssemblyEvidence throw, which turns the run into a failed
    /// evidence outcome.
    /// </summary>
    private long _droppedRequests;
    private long _requestRecords;
    private long _assemblySampleCount;
    /// <summary>
    /// The plant's ActiveContext as captured when evidence opened. Criteria prefers it for module
    /// names, and Finish copies its activation and plant ids into the result.
    /// </summary>
    private PlantApplicationContext? _capturedContext;
    private DateTime _startedWallUtc;
    private int _capturedTickMilliseconds;
    /// <summary>
    /// Holds the first exception from ScenarioEvent. The event callback does not throw;
    /// AfterTickCore and FinalizeAssemblyEvidence check this field and raise an IOException
    /// instead.
    /// </summary>
    private Exception? _assemblyEvidenceFailure;
    private AssemblyTestScenario? _scenario;
    /// <summary>
    /// Keyed by machine instance id. PrepareIndependentEvaluators fills it only when the evaporator
    /// arrangement is Independent and the plan defines independent loops, and its Count then
    /// switches AfterTickCore to per-module thermal accounting.
    /// </summary>
    private readonly Dictionary<string, PlantTestEvaluator> _independentEvaluators = new();
    private readonly Dictionary<string, PlantTestSample> _independentSamples = new();
    private readonly PlantTestPlanService _plans = new(new SystemPointRegistry(), null, null);
    /// <summary>
    /// _samples and _signals grow in step, one entry each per recorded sample, and are trimmed
    /// together, so equal indexes refer to the same instant.
    /// </summary>
    private readonly List<PlantTestSample> _samples = [];
    private readonly List<PlantTestLiveSignalSample> _signals = [];
    private PlantTestDiagnostic[] _diagnostics = [];
    private string _status = "Prepare phases and acceptance criteria for this plant.";
    private string _runId = "";
    /// <summary>
    /// Filled by CaptureNativeRequest and emptied by DrainNativeRequests on each AfterTick and when
    /// the streams close.
    /// </summary>
    private readonly ConcurrentQueue<AssemblyNativeRequest> _requestQueue = new();
    public ProjectWorkspacePaths WorkspacePaths { get; } = new();
    public IReadOnlyDictionary<string, PlantTestSample> IndependentSamples => _independentSamples;
    public AssemblyPlantTestRunner(PlantCompositionViewModel plant)
    {
        _plant = plant;
        // An empty session path leaves the workspace paths at their defaults.
        if (plant.Session.Path.Length > 0) WorkspacePaths.UseProject(plant.Session.Path);
        plant.AssemblyRun.BeforeTick += BeforeTick; plant.AssemblyRun.AfterTick += AfterTick;
    }
    /// <summary>
    /// Builds a default plan from a fresh capture of the plant session. The first machine in the
    /// evaporator order (or the first machine of the draft when no order is set) supplies the
    /// fallback design basis. Duty, flows, temperatures and condenser type come from the
    /// water-assembly coordination where it is set, and from machine packages otherwise.
    /// </summary>
    public PlantTestPlan CreatePlan()
    {
        var draft = _plant.Session.Capture();
        var packages = draft.Machines.ToDictionary(m => m.InstanceId, m => PlantCompositionService.ReadMachine(m.ProjectJson));
        var coordination = draft.WaterAssembly;
        // This needs at least one machine in the draft when the evaporator machine order is empty.
        var first = packages[(coordination.Evaporator.MachineOrder.FirstOrDefault() ?? draft.Machines[0].InstanceId)];
        var basis = first.SystemDesign.Basis;
        // Independent takes only the first machine's capacity. Otherwise allocated module duties
        // are summed, e.g. 300 kW and 250 kW give 550 kW, and without a design the capacities of
        // all packages are summed.
        var duty = coordination.Evaporator.Arrangement == "Independent" ? basis.CoolingCapacityKw ?? 0
            : coordination.Evaporator.Design?.Modules.Sum(m => m.AllocatedDutyKw) ?? packages.Values.Sum(p => p.SystemDesign?.Basis.CoolingCapacityKw ?? 0);
        var evaporatorFlow = DesignFlow(coordination.Evaporator, packages.Values.Sum(p => p.SystemDesign?.Basis.EvaporatorFlowKgPerSecond ?? 0), basis.EvaporatorFlowKgPerSecond ?? 0);
        var plan = PlantTestPlanService.CreateDefaultPlan();
        plan.Id = "assembly-test-" + draft.Id; plan.Name = draft.Name + " · Plant test";
        plan.Description = "Plant Test drives the selected module enable contact and the common chilled-water load. External controllers sequence pumps and compressors. Save this scenario as a .modbustest file.";
        plan.RequiredIntegrationProjectId = draft.Id; plan.RequiredIntegrationPlanSignature = "";
        plan.Design.FullLoadCapacityKw = duty;
        plan.Design.EvaporatorFlowKgPerSecond = evaporatorFlow;
        plan.Design.AmbientCelsius = first.PlantTest?.AmbientCelsius ?? plan.Design.AmbientCelsius;
        plan.Design.EvaporatorEnteringCelsius = coordination.Evaporator.Design?.EnteringCelsius ?? basis.EvaporatorEnteringCelsius ?? 12;
        plan.Fluid.HeatCapacityKjPerKgK = first.PlantTopology.WaterSystems.First(w => w.Id == "Evaporator").Confirmation.WaterHeatCapacityKjPerKgK;
        // Without a design final temperature, leaving = entering − duty / (flow × heat capacity).
        // For example, 12 °C, 550 kW, 26.3 kg/s and 4.18 kJ/kg·K give 12 − 550 / 109.9 ≈ 7.0 °C.
        plan.Design.EvaporatorLeavingCelsius = coordination.Evaporator.Design?.FinalLeavingCelsius ?? plan.Design.EvaporatorEnteringCelsius - duty / (evaporatorFlow * plan.Fluid.HeatCapacityKjPerKgK);
        // One water-cooled package is enough to make the whole plan water-cooled.
        plan.CondenserType = packages.Values.Any(p => p.PlantTopology.CondenserType == PlantCondenserType.WaterCooled) ? PlantTestCondenserType.WaterCooled : PlantTestCondenserType.AirCooled;
        plan.Design.CondenserFlowKgPerSecond = coordination.Condenser.CommonFlowKgPerSecond ?? basis.CondenserFlowKgPerSecond ?? evaporatorFlow;
        plan.Design.CondenserEnteringCelsius = basis.CondenserEnteringCelsius ?? 29.44;
        // For an air-cooled plan the leaving temperature equals the entering one, so no condenser
        // rise is assumed. The water-cooled branch below overwrites all three condenser values.
        plan.Design.CondenserLeavingCelsius = plan.Design.CondenserEnteringCelsius;
        if (plan.CondenserType == PlantTestCondenserType.WaterCooled)
        {
            // Only water-cooled packages are kept, in the condenser machine order or else in draft
            // order, and index 0 then supplies the basis and heat capacity.
            var condenserMembers = (coordination.Condenser.MachineOrder.Count > 0 ? coordination.Condenser.MachineOrder : [.. draft.Machines.Select(m => m.InstanceId)])
                .Select(id => packages[id]).Where(p => p.PlantTopology.CondenserType == PlantCondenserType.WaterCooled).ToArray();
            var condenserBasis = condenserMembers[0].SystemDesign.Basis;
            // Allocated condenser duties are used when present. Otherwise Independent takes only
            // the first member's duty and other arrangements sum every member.
            var condenserDuty = coordination.Condenser.Design?.Modules.Sum(m => m.AllocatedDutyKw)
                ?? (coordination.Condenser.Arrangement == "Independent" ? condenserMembers.Take(1) : condenserMembers).Sum(m => AssemblyDesignReviewService.Duty(m.SystemDesign.Basis, true));
            var condenserHeat = condenserMembers[0].PlantTopology.WaterSystems.Single(w => w.Id == "Condenser").Confirmation.WaterHeatCapacityKjPerKgK;
            plan.Design.CondenserFlowKgPerSecond = DesignFlow(coordination.Condenser, condenserMembers.Sum(m => m.SystemDesign.Basis.CondenserFlowKgPerSecond ?? 0), condenserBasis.CondenserFlowKgPerSecond ?? 0);
            plan.Design.CondenserEnteringCelsius = coordination.Condenser.Design?.EnteringCelsius
                ?? condenserBasis.CondenserEnteringCelsius ?? plan.Design.CondenserEnteringCelsius;
            // Leaving = entering + duty / (flow × heat capacity). For example, 30 °C with 650 kW
            // over 31 kg/s at 4.18 kJ/kg·K gives 30 + 650 / 129.6 ≈ 35.0 °C.
            plan.Design.CondenserLeavingCelsius = coordination.Condenser.Design?.FinalLeavingCelsius ?? plan.Design.CondenserEnteringCelsius + condenserDuty / (plan.Design.CondenserFlowKgPerSecond * condenserHeat);
        }
        // Validate rejects variable evaporator flow with a FlowOwnership error, so the default
        // plan turns it off.
        plan.ThermalResponse.UseVariableEvaporatorFlow = false;
        plan.ThermalResponse.UseDesignFlowWhenMeasurementUnavailable = false;
        plan.PointMappings.EnableRequest = DefaultEnablePoint();
        // With no ready point mapped, a StartupReadyWithinSeconds criterion would fail validation.
        // The criteria set below replaces the defaults and contains no such criterion.
        plan.PointMappings.ChillerReady = "";
        foreach (var item in plan.Phases.Where(p => p.Id == "startup")) item.Notes = "Start plant test closes the selected module enable contact. External controllers sequence the pumps and compressors; flow switches follow shared water flow and each module's proof delay.";
        // Replaces the default criteria with exactly two. The band criterion uses a tolerance of
        // 1, 30 s settling, ignores load below 20 %, and needs 95 % of evaluated samples to pass.
        plan.AcceptanceCriteria = [
            new() { Id = "lwt", Name = "Leaving water within design band", Kind = PlantTestCriterionKind.LeavingTemperatureWithinBand, Tolerance = 1, SettlingSeconds = 30, MinimumLoadPercent = 20, RequiredPassPercent = 95 },
            new() { Id = "runtime", Name = "No runtime failures", Kind = PlantTestCriterionKind.NoRuntimeFailures }];
        AddDefaultControls(plan, draft);
        return plan;
    }
    /// <summary>
    /// Parallel loops sum the design module flows or fall back to the summed nominal flows. Any
    /// other arrangement takes the common flow, then the first design module's flow, then the first
    /// machine's nominal flow. For example, Parallel modules of 12 and 14 kg/s give 26 kg/s, while
    /// Series with a common flow of 15 kg/s gives 15 kg/s.
    /// </summary>
    private static double DesignFlow(PlantAssemblyWaterLoop loop, double parallelNominal, double firstNominal)
        => loop.Arrangement == "Parallel" ? loop.Design?.Modules.Sum(m => m.FlowKgPerSecond) ?? parallelNominal
        : loop.CommonFlowKgPerSecond ?? loop.Design?.Modules.FirstOrDefault()?.FlowKgPerSecond ?? firstNominal;
    /// <summary>
    /// Takes a new session capture on each read, so it follows arrangement changes made after the
    /// plan was built.
    /// </summary>
    private bool IndependentWater => _plant.Session.Capture().WaterAssembly?.Evaporator.Arrangement == "Independent";
    /// <summary>
    /// Returns early and leaves the plan without assembly controls, which keeps the single legacy
    /// enable point, when the draft has no module controls, the water is not Independent, and the
    /// first running machine exposes no protocol enable state.
    /// </summary>
    private void AddDefaultControls(PlantTestPlan plan, PlantCompositionProject draft)
    {
        if (draft.ModuleControls == null && draft.WaterAssembly?.Evaporator.Arrangement != "Independent"
            && _plant.AssemblyRun.Machines.FirstOrDefault()?.ProtocolEnableState == null)
            return;
        // The schema version and control plan are set only when this method gets past the early
        // return.
        plan.SchemaVersion = "10.5";
        plan.AssemblyTest ??= new();
        plan.AssemblyTest.Controls = new AssemblyTestControlPlan();
        // Of the modules with PlantTest authority, only the machine at draft index 0 starts
        // enabled; the others start disabled until a transition enables them.
        foreach (var (machine, index) in draft.Machines.Select((m, i) => (m, i)))
        {
            // No test authority is created merely because a second module exists.
            if (draft.ModuleControls?.Modules.Any(b => b.MachineId == machine.InstanceId && b.EnableAuthority == AssemblyEnableAuthority.PlantTest) == true)
                plan.AssemblyTest.Controls.ModuleEnables.Add(new()
                {
                    MachineId = machine.InstanceId,
                    InitialEnabled = index == 0
                });
            // Connected water uses the common phase load, so per-module loops are added only for
            // the Independent arrangement.
            if (draft.WaterAssembly?.Evaporator.Arrangement != "Independent")
                continue;
            var basis = PlantCompositionService.ReadMachine(machine.ProjectJson).SystemDesign.Basis;
            // Return water mass is flow × return time constant, e.g. 20 kg/s × 60 s = 1200 kg. The
            // load starts at half of rated capacity. The 1 kg/s, 12 °C and 7 °C values are used
            // only when the basis leaves them empty.
            plan.AssemblyTest.Controls.IndependentLoops.Add(new()
            {
                MachineId = machine.InstanceId,
                ReturnWaterMassKg = (basis.EvaporatorFlowKgPerSecond ?? 1) * plan.ThermalResponse.EvaporatorReturnTimeConstantSeconds,
                InitialReturnCelsius = basis.EvaporatorEnteringCelsius ?? 12,
                LeavingSetpointCelsius = basis.EvaporatorLeavingCelsius ?? 7,
                Loads = [new() { AtSeconds = 0, LoadKw = (basis.CoolingCapacityKw ?? 0) * 0.5 }]
            });
        }
        // Replaces the description set in CreatePlan whenever explicit controls were added.
        plan.Description = "Each module retains its selected enable authority. Explicit module schedules and independent water loads are edited below; no building-load staging is installed.";
    }
    /// <summary>
    /// Reports every problem with code AssemblyControls. The results decide whether schedules and
    /// independent loops match the plant's enable authorities and water arrangement.
    /// </summary>
    private IEnumerable<PlantTestDiagnostic> ValidateControls(PlantTestPlan plan)
    {
        var errors = new List<PlantTestDiagnostic>();
        void Error(string text) => errors.Add(new(PlantTestDiagnosticSeverity.Error, "AssemblyControls", text));
        var draft = _plant.Session.Capture();
        var controls = plan.AssemblyTest?.Controls;
        var total = plan.Phases.Sum(p => p.DurationSeconds);
        // This set is empty when the draft has no module controls, so a plan without schedules is
        // then valid.
        var expected = draft.ModuleControls?.Modules
            .Where(m => m.EnableAuthority == AssemblyEnableAuthority.PlantTest).Select(m => m.MachineId).ToHashSet() ?? [];
        // A plan without explicit controls fails only if independent water has more than one
        // machine or some module expects PlantTest authority.
        if (controls == null)
        {
            if (IndependentWater && draft.Machines.Count > 1)
                Error("Independent water needs one explicit load/return/target definition per module.");
            if (expected.Count > 0)
                Error("Add an enable schedule for every module with PlantTest authority.");
            return errors;
        }
        // SetEquals compares the two collections as sets, ignoring order and repeats. Every
        // PlantTest module needs a schedule, and schedules for other modules are rejected.
        if (!expected.SetEquals(controls.ModuleEnables.Select(s => s.MachineId)))
            Error("Enable schedules must match exactly the modules assigned PlantTest authority; manual, linked and external enables remain with their owners.");
        // A transition time must be strictly less than the summed phase durations; with 600 s of
        // phases, a transition at 600 s is rejected.
        if (controls.ModuleEnables.Any(s => s.Transitions.Any(t => t.AtSeconds >= total)))
            Error("Enable transition times must be within the test duration.");
        var ids = draft.Machines.Select(m => m.InstanceId).ToHashSet();
        // Under Independent water the loops must cover exactly the machines of the draft. Under
        // any other arrangement no loop may be present.
        if (IndependentWater ? !ids.SetEquals(controls.IndependentLoops.Select(l => l.MachineId)) : controls.IndependentLoops.Count > 0)
            Error("Independent water requires each module exactly once; connected water uses the common load phases.");
        if (controls.IndependentLoops.Any(l => !ids.Contains(l.MachineId) || l.Loads.Any(t => t.AtSeconds >= total)))
            Error("Select existing modules and load steps within the test duration.");
        return errors;
    }
    /// <summary>
    /// Gives each independent loop its own evaluator. It works on a clone holding only the
    /// leaving-band criteria, with ids suffixed by ":" and the machine id and with the loop's
    /// setpoint as design leaving temperature. The shared evaluator created by Start is then
    /// replaced by one without those criteria, so whole-plant leaving temperature is not judged
    /// twice. Both dictionaries are cleared first, so nothing from an earlier run remains.
    /// </summary>
    private void PrepareIndependentEvaluators()
    {
        _independentEvaluators.Clear(); _independentSamples.Clear();
        if (!IndependentWater || _plan?.AssemblyTest?.Controls?.IndependentLoops.Count is not > 0) return;
        foreach (var loop in _plan.AssemblyTest?.Controls?.IndependentLoops ?? [])
        {
            var plan = _plans.Clone(_plan);
            plan.AcceptanceCriteria = [.. plan.AcceptanceCriteria.Where(c => c.Kind == PlantTestCriterionKind.LeavingTemperatureWithinBand)];
            foreach (var criterion in plan.AcceptanceCriteria) criterion.Id += ":" + loop.MachineId;
            plan.Design.EvaporatorLeavingCelsius = loop.LeavingSetpointCelsius;
            _independentEvaluators[loop.MachineId] = new(plan);
        }
        var all = _plans.Clone(_plan!);
        all.AcceptanceCriteria.RemoveAll(c => c.Kind == PlantTestCriterionKind.LeavingTemperatureWithinBand);
        _evaluator = new(all);
    }
    /// <summary>
    /// Without explicit controls, only the legacy enable point is written: it follows the current
    /// phase's EnableRequest, and stop writes false. With controls, each schedule takes the last
    /// transition in list order whose time has been reached, and before any transition it uses
    /// InitialEnabled. For example, with transitions at 60 s (on) and 300 s (off), 120 s enables
    /// and 30 s uses the initial value. Independent loads get the last load step reached, or 0 kW
    /// before the first.
    /// </summary>
    private void ApplyTestControls(double seconds, bool stop = false)
    {
        var controls = _plan?.AssemblyTest?.Controls;
        if (controls == null)
        {
            WriteEnable(!stop && PhaseAt(seconds).Phase.EnableRequest);
            return;
        }
        foreach (var schedule in controls.ModuleEnables)
        {
            var enabled = !stop && (schedule.Transitions.LastOrDefault(t => t.AtSeconds <= seconds)?.Enabled ?? schedule.InitialEnabled);
            _plant.AssemblyRun.SetModuleEnable(_plant.Session.Capture(), schedule.MachineId, enabled, AssemblyEnableAuthority.PlantTest);
        }
        // Stopping only opens the enables; callers clear the test load themselves after this call.
        if (stop) return;
        foreach (var loop in controls.IndependentLoops)
            _plant.AssemblyRun.SetIndependentTestLoad(loop.MachineId,
                loop.Loads.LastOrDefault(l => l.AtSeconds <= seconds)?.LoadKw ?? 0,
                loop.ReturnWaterMassKg, loop.InitialReturnCelsius, loop.LeavingSetpointCelsius, LoadSource(_plan!));
    }
    /// <summary>
    /// True only while a run is active, the plan has no explicit controls, and the mapped enable
    /// point belongs to the given machine.
    /// </summary>
    public bool OwnsLegacyEnable(string machineId)
    {
        if (!IsActive) return false;
        return _plan?.AssemblyTest?.Controls == null
            && _plan?.PointMappings.EnableRequest.StartsWith("assembly:" + machineId + "/point:", StringComparison.Ordinal) == true;
    }
    /// <summary>
    /// Derives one sample per independent load from the whole-plant sample and feeds it to that
    /// module's evaluator. Water values become NaN unless their quality is Good. Percentages use
    /// the module capacity, or 1 when it is unknown, so then the percent equals the kW value. For
    /// example, 150 kW transferred at 300 kW capacity gives 50 %. Single and First throw when the
    /// module has no evaporator water entry or no module state, and the AfterTick wrapper turns
    /// that into a failed run.
    /// </summary>
    private void ObserveIndependent(PlantTestSample sample, IReadOnlyList<PlantTestKeyedSignalValue> signals)
    {
        foreach (var load in _plant.AssemblyRun.IndependentLoads)
        {
            var water = _plant.AssemblyRun.Water.Single(w => w.Loop == "Evaporator" && w.MachineId == load.MachineId);
            var capacity = _plant.AssemblyRun.ModuleCoolingCapacityKw(load.MachineId) ?? 1;
            var transferred = load.Balance?.TransferredKw ?? double.NaN;
            var module = sample with
            {
                LoadKw = transferred,
                LoadPercent = transferred / capacity * 100,
                EvaporatorEnteringCelsius = water.Quality == TelteRex.Models.SystemPointQuality.Good ? water.InletCelsius ?? double.NaN : double.NaN,
                EvaporatorLeavingCelsius = water.Quality == TelteRex.Models.SystemPointQuality.Good ? water.OutletCelsius ?? double.NaN : double.NaN,
                EvaporatorFlowKgPerSecond = water.FlowQuality == TelteRex.Models.SystemPointQuality.Good ? water.FlowKgPerSecond : double.NaN,
                LeavingSetpointCelsius = load.LeavingSetpointCelsius,
                EnableRequested = _plant.AssemblyRun.ModuleStates.First(s => s.MachineId == load.MachineId).EnableActive.GetValueOrDefault()
            };
            _independentSamples[load.MachineId] = module;
            _independentEvaluators[load.MachineId].Observe(module, signals, load.LoadKw / capacity * 100);
        }
    }
    /// <summary>
    /// Runs lazily and tags each per-module result with its module id and that module's supply
    /// metric. Criteria then shows the module as the scope, because the suffixed id matches no plan
    /// criterion.
    /// </summary>
    private IEnumerable<PlantTestCriterionResult> IndependentCriteria(bool final)
    {
        foreach (var (id, evaluator) in _independentEvaluators)
            foreach (var criterion in evaluator.CreateResults(final))
            {
                criterion.ModuleIds = [id];
                criterion.SignalIds = ["assembly:" + id + "/metric:supply"];
                yield return criterion;
            }
    }
    /// <summary>
    /// Publishes the assembly's control signals under ids of the form
    /// "assembly:&lt;machine&gt;/control:&lt;id&gt;", with display names numbered by machine
    /// position from 1.
    /// </summary>
    private IEnumerable<PlantTestKeyedSignalValue> ControlMeasurements()
    {
        foreach (var signal in _plant.AssemblyRun.ControlSignals)
        {
            var index = _plant.AssemblyRun.Machines.ToList().FindIndex(m => m.InstanceId == signal.MachineId);
            yield return new("assembly:" + signal.MachineId + "/control:" + signal.Id, $"M{index + 1} · {signal.Name}",
                signal.Role, signal.UnitId, signal.Value, signal.Quality, signal.Source + "; " + signal.Reason, signal.TimestampUtc);
        }
        // Each machine gets four test metrics. A machine without an independent load reports null
        // values with Disabled quality.
        if (IndependentWater) foreach (var module in _plant.AssemblyRun.Machines)
        {
            var load = _plant.AssemblyRun.IndependentLoads.FirstOrDefault(l => l.MachineId == module.InstanceId);
            foreach (var (id, unit, value) in new (string, string, double?)[] {
                ("test-load","kW",load?.LoadKw), ("test-target","degC",load?.LeavingSetpointCelsius),
                ("test-return","degC",load?.ReturnCelsius), ("test-energy-residual","kJ",load?.ResidualKj) })
                yield return new("assembly:" + module.InstanceId + "/metric:" + id, module.Name + " / " + id, id, unit, value, load?.Quality ?? TelteRex.Models.SystemPointQuality.Disabled, "Module-owned independent test boundary", _plant.AssemblyRun.SimulationTime);
        }
    }
    /// <summary>
    /// The load-side source temperature falls back to the design ambient when the thermal response
    /// leaves it unset.
    /// </summary>
    private static double LoadSource(PlantTestPlan plan) => plan.ThermalResponse.AssemblyLoadSourceCelsius ?? plan.Design.AmbientCelsius;
    public bool HasActivatedSystem => _plant.AssemblyRun.IsActive;
    public bool IsActive => _state is PlantTestRunState.Running or PlantTestRunState.Paused;
    public DateTime StartedAt => _start;
    /// <summary>
    /// Parses ids of the form "assembly:&lt;machine&gt;/point:&lt;point&gt;". Index 9 skips the
    /// "assembly:" prefix and split + 7 skips "/point:", so "assembly:m1/point:di-3" yields "m1"
    /// and "di-3". The result is true only when that machine runs in the assembly, owns the point,
    /// and, for writable lookups, accepts an assembly input on it.
    /// </summary>
    bool TryPoint(string scoped, out string machineId, out string pointId, bool writable)
    {
        machineId = pointId = null!;
        if (!scoped.StartsWith("assembly:", StringComparison.Ordinal)) return false;
        var split = scoped.IndexOf("/point:", StringComparison.Ordinal); if (split < 0) return false;
        machineId = scoped[9..split]; pointId = scoped[(split + 7)..];
        // Copies the out parameters into locals, because C# lambdas cannot capture out parameters.
        var mid = machineId; var pid = pointId;
        var module = _plant.AssemblyRun.Machines.FirstOrDefault(m => m.InstanceId == mid);
        return module != null && module.CapturePoints().Points.Any(p => p.Definition.Id.Value == pid) && (!writable || module.CanSetAssemblyInput(new(pid)));
    }
    /// <summary>
    /// Until Finish has stored a result, the outcome is NotRun, and criteria are computed fresh
    /// each time: as final when no run is active, as interim during a run.
    /// </summary>
    public PlantTestRunnerSnapshot Snapshot => new(_state, _result?.Outcome ?? Outcome(false), _status, _runId, _plan?.Name ?? "",
        _samples.LastOrDefault()?.ElapsedSeconds ?? 0, _plan?.Phases.Sum(p => p.DurationSeconds) ?? 0, _samples.LastOrDefault(),
        [.. _samples], [.. _signals], _result?.Criteria ?? Criteria(!IsActive), _diagnostics,
        _writer?.EvidenceDirectory ?? _result?.EvidenceDirectory ?? "", _result?.ReportPath ?? "", Phases, null, null);
    public PlantTestProcessPhase[] Phases => _plan?.Phases.Select(p => new PlantTestProcessPhase(
        p.Id, p.Name, p.DurationSeconds, p.LoadStartPercent, p.LoadEndPercent)).ToArray() ?? [];
    /// <summary>
    /// The clone receives any default enable point that Validate fills in, and the source plan is
    /// left alone. The message joins every diagnostic, warnings included, while the return value
    /// reflects only errors.
    /// </summary>
    public bool TryPreparePlanForActiveSystem(PlantTestPlan source, out PlantTestPlan prepared, out string message)
    { prepared = _plans.Clone(source); var result = Validate(prepared); message = string.Join("\n", result.Diagnostics.Select(d => d.Message)); return result.Succeeded; }
    /// <summary>
    /// Stops at the preview contract's preflight block when there is one. Otherwise it fills an
    /// empty enable mapping on the given plan, runs the generic plan validation against the current
    /// signal ids, and adds assembly-specific errors. The combined list is also stored in
    /// _diagnostics for Snapshot, and success means no diagnostic has Error severity.
    /// </summary>
    public PlantTestPlanValidationResult Validate(PlantTestPlan plan)
    {
        var preflight = PlantTestPreviewContract.ExecutionBlock(plan);
        if (preflight != null) return preflight;
        PlantCompositionProject draft = _plant.Session.Capture();
        if (string.IsNullOrWhiteSpace(plan.PointMappings.EnableRequest)) plan.PointMappings.EnableRequest = DefaultEnablePoint();
        var result = _plans.Validate(plan, draft.Id, null, null, false, CaptureSignals().Select(s => s.SignalId).ToHashSet());
        var diagnostics = result.Diagnostics.ToList();
        void Error(string code, string text) => diagnostics.Add(new(PlantTestDiagnosticSeverity.Error, code, text));
        if (!HasActivatedSystem) Error("AssemblyInactive", "Validate and activate this plant before preparing a test.");
        // Compares only the first machine's evaporator fluid, and only for non-independent water,
        // within 1e-9 kJ/kg·K.
        if (HasActivatedSystem && !IndependentWater && _plant.AssemblyRun.WaterSystems(draft.Machines[0].InstanceId).FirstOrDefault(w => w.Id == "Evaporator")
            is { } water && Math.Abs(water.Confirmation.WaterHeatCapacityKjPerKgK - plan.Fluid.HeatCapacityKjPerKgK) > 1e-9)
            Error("FluidMismatch", "Use the same fluid heat capacity as the assembled machines.");
        if (plan.BuildingEnvironment.Enabled) Error("BuildingModel", "The assembly currently uses the common return-volume load model; disable the separate building model.");
        if (plan.InjectionDrafts.Count > 0) Error("ScheduledInjection", "Scheduled standalone injection drafts cannot target an assembly.");
        if (plan.ThermalResponse.UseVariableEvaporatorFlow) Error("FlowOwnership", "Flow is controlled by the plant pumps and valves. Turn off the test's variable-flow option.");
        if (!double.IsFinite(LoadSource(plan))) Error("LoadSource", "Set a finite load-side source temperature or design ambient for the assembly test.");
        if (!double.IsFinite(plan.ThermalResponse.EvaporatorReturnTimeConstantSeconds) || plan.ThermalResponse.EvaporatorReturnTimeConstantSeconds <= 0)
            Error("ReturnVolume", "Return time must be positive to define the mixed water volume.");
        // A phase that sets any ambient or condenser override, or a nonzero percent for other
        // chillers, is rejected.
        foreach (var phase in plan.Phases)
            if (phase.AmbientStartCelsius != null || phase.AmbientEndCelsius != null
                || phase.CondenserEnteringStartCelsius != null || phase.CondenserEnteringEndCelsius != null
                || phase.OtherChillersStartPercent != 0 || phase.OtherChillersEndPercent != 0)
                Error("UnsupportedBoundary", phase.Name + ": condenser/tower and ambient boundaries remain in the machine/plant configuration; remove phase overrides.");
        // A plan without explicit schedules needs a writable boolean digital input on a module
        // without protocol enable.
        if (plan.AssemblyTest?.Controls == null && !IsEnablePoint(plan.PointMappings.EnableRequest))
            Error("EnableMapping", "Choose the module's writable digital enable input, or configure explicit module schedules matching PlantTest authority.");
        // Only enabled criteria are checked. A startup criterion needs a resolvable ready point,
        // and the listed kinds must be expressed as module-qualified signal-band criteria.
        foreach (var criterion in plan.AcceptanceCriteria.Where(c => c.Enabled))
        {
            if (criterion.Kind == PlantTestCriterionKind.StartupReadyWithinSeconds && !TryPoint(plan.PointMappings.ChillerReady, out _, out _, false))
                Error("ReadyMapping", "Select a scoped chiller-ready input for the startup criterion.");
            else if (criterion.Kind is PlantTestCriterionKind.RefrigerantLevelWithinBand
                or PlantTestCriterionKind.CondenserDeltaWithinBand or PlantTestCriterionKind.NoActiveAlarmsOrFaults
                or PlantTestCriterionKind.NoOwnershipConflicts
                or PlantTestCriterionKind.BuildingSupplyTemperatureWithinBand)
                Error("ScopedCriterion", criterion.Name + ": use a module-qualified signal-band criterion for this measurement.");
        }
        diagnostics.AddRange(ValidateScenario(plan));
        // Control checks are skipped when the diagnostics already carry the code
        // InvalidAssemblyControls.
        if (!diagnostics.Any(d => d.Code == "InvalidAssemblyControls")) diagnostics.AddRange(ValidateControls(plan));
        _diagnostics = diagnostics.ToArray();
        return result with { Succeeded = diagnostics.All(d => d.Severity != PlantTestDiagnosticSeverity.Error), Diagnostics = diagnostics };
    }
    /// <summary>
    /// Moves a Failed runner back to Ready only when no evidence writer is open. Start's failure
    /// path and Finish both clear the writer.
    /// </summary>
    public bool ClearFailedPreflightAfterValidation() { if (_state != PlantTestRunState.Failed || _writer != null) return false; _state = PlantTestRunState.Ready; return true; }
    /// <summary>
    /// Validates again even if the caller already did, then resets run state. It creates the
    /// evidence writer and streams and builds the scenario before switching to Running. Any
    /// exception in that block leaves the runner Failed with the enables released and the test load
    /// cleared.
    /// </summary>
    public bool Start(PlantTestPlan plan, bool reportEnabled, out string message)
    {
        if (IsActive) { message = "A plant test is already running."; return false; }
        var validation = Validate(plan);
        if (!validation.Succeeded) { message = string.Join("\n", validation.Diagnostics.Where(d => d.Severity == PlantTestDiagnosticSeverity.Error).Select(d => d.Message)); return false; }
        // Each run gets a new 32-character hex id from Guid "N" formatting.
        _plan = _plans.Clone(plan); _runId = Guid.NewGuid().ToString("N"); _start = _plant.AssemblyRun.SimulationTime; _lastSample = DateTime.MinValue;
        _samples.Clear(); _signals.Clear(); _result = null; _scenario = null;
        _evaluator = new(_plan); _reportEnabled = reportEnabled;
        // Called after the shared evaluator is created, because it may replace that evaluator for
        // independent water.
        PrepareIndependentEvaluators();
        try
        {
            _writer = new(_plan, _runId, WorkspacePaths.PrepareEvidenceRoot());
            // Stores the serialized plant composition next to the run's evidence.
            File.WriteAllText(Path.Combine(_writer.EvidenceDirectory, "assembly.modbusplant"), System.Text.Json.JsonSerializer.Serialize(_plant.Session.Capture()));
            OpenAssemblyEvidence();
            // The scenario reads signals through ReadSignal, injects faults through
            // WriteFaultInput, starts from the current module running map, and reports through
            // ScenarioEvent.
            _scenario = new(_plan.AssemblyTest ?? new(), ReadSignal, WriteFaultInput, ModuleRunning(),
                (t, type, data) => ScenarioEvent(t, type, data));
            // The state must be Running before BeforeTickCore, which returns early otherwise.
            // Calling it here applies the load and enables for time zero before the clock resumes.
            _state = PlantTestRunState.Running; BeforeTickCore(); _plant.ResumeAssemblyClock();
            _status = _plan.AssemblyTest?.Controls == null
                ? "Plant test started: phase enable applied to " + _plan.PointMappings.EnableRequest
                : "Plant test started with explicit module enable schedules and selected water load boundaries.";
            message = _status;
            return true;
        }
        catch (Exception ex)
        {
            // Cleanup runs step by step, each in its own try, so a failed release, close or
            // dispose does not stop the remaining steps. Only a release error is kept, as an
            // EnableRelease diagnostic.
            _state = PlantTestRunState.Failed; _scenario?.Complete(0);
            try { ApplyTestControls(0, true); } catch (Exception releaseError) { _diagnostics = [.. _diagnostics, new(PlantTestDiagnosticSeverity.Error, "EnableRelease", releaseError.Message)]; }
            try { CloseAssemblyStreams(); } catch (Exception) { }
            try
            {
                _writer?.Dispose();
            }
            catch (Exception) { }
            _writer = null;
            _plant.AssemblyRun.ClearTestLoad(); message = _status = ex.Message; return false;
        }
    }
    /// <summary>
    /// Walks the phases, adding each duration to a running start. The last phase absorbs any time
    /// past the end, and elapsed is clamped into the phase. For example, with phases of 60 s
    /// (linear 0→20 %) and 300 s (step to 100 %), 30 s gives 10 % and 400 s gives the last phase at
    /// 300 s. A step phase always reports its end percent.
    /// </summary>
    private (PlantTestPhaseDefinition Phase, double ElapsedInPhase, double Load) PhaseAt(double seconds)
    {
        double start = 0;
        foreach (var phase in _plan!.Phases)
        {
            if (seconds < start + phase.DurationSeconds || phase == _plan.Phases.Last())
            {
                var elapsed = Math.Clamp(seconds - start, 0, phase.DurationSeconds);
                var fraction = phase.Interpolation == PlantTestInterpolation.Linear ? elapsed / phase.DurationSeconds : 1;
                return (phase, elapsed, phase.LoadStartPercent + fraction * (phase.LoadEndPercent - phase.LoadStartPercent));
            }
            start += phase.DurationSeconds;
        }
        // Reached only when the plan has no phases.
        throw new InvalidOperationException("No test phase.");
    }
    /// <summary>
    /// An exception during a tick ends the run through Fail instead of escaping into the assembly's
    /// tick loop.
    /// </summary>
    private void BeforeTick() { try { BeforeTickCore(); } catch (Exception ex) { Fail("Plant test stopped: " + ex.Message); } }
    /// <summary>
    /// Order per tick: the scenario acts first at the current elapsed time, then the common load is
    /// set from the phase, then enables and independent loads are written.
    /// </summary>
    private void BeforeTickCore()
    {
        if (_state != PlantTestRunState.Running) return;
        _scenario?.BeforeTick((_plant.AssemblyRun.SimulationTime - _start).TotalSeconds);
        var (phase, _, load) = PhaseAt((_plant.AssemblyRun.SimulationTime - _start).TotalSeconds);
        // Independently controlled modules keep their module-owned loads; no second common boundary load is imposed.
        if (!IndependentWater || _plan!.AssemblyTest?.Controls == null)
            _plant.AssemblyRun.SetTestLoad(_plan!.Design.FullLoadCapacityKw * load / 100,
                _plan.Design.EvaporatorFlowKgPerSecond * _plan.ThermalResponse.EvaporatorReturnTimeConstantSeconds,
                _plan.Design.EvaporatorEnteringCelsius + (_plan.ThermalResponse.InitializeEnteringAboveDesign ? _plan.ThermalResponse.InitialEnteringOffsetCelsius : 0),
                LoadSource(_plan));
        ApplyTestControls((_plant.AssemblyRun.SimulationTime - _start).TotalSeconds);
    }
    /// <summary>
    /// Returns (entering, leaving, flow) for the named loop, with NaN where measurements are
    /// missing or not Good.
    /// </summary>
    public (double, double, double) Water(string loop)
    {
        var values = _plant.AssemblyRun.Water.Where(w => w.Loop == loop).ToArray();
        // Requires a water assembly in the captured session; the null-forgiving access throws
        // otherwise.
        var settings = loop == "Evaporator" ? _plant.Session.Capture().WaterAssembly!.Evaporator : _plant.Session.Capture().WaterAssembly!.Condenser;
        if (values.Length == 0) return (double.NaN, double.NaN, double.NaN);
        // Several entries under Independent have no single combined value, so all three results
        // are NaN.
        if (settings.Arrangement == "Independent" && values.Length > 1) return (double.NaN, double.NaN, double.NaN);
        // Flow is NaN if any entry's flow quality is not Good. Series uses the first entry's flow,
        // because the same water passes every module; other arrangements sum all flows.
        var flow = values.All(w => w.FlowQuality == TelteRex.Models.SystemPointQuality.Good) ? settings.Arrangement == "Series" ? values[0].FlowKgPerSecond : values.Sum(w => w.FlowKgPerSecond) : double.NaN;
        // Temperatures become NaN when any entry is not Good or lacks a reading, but a valid flow
        // is still returned.
        if (values.Any(w => w.Quality != TelteRex.Models.SystemPointQuality.Good || w.InletCelsius == null || w.OutletCelsius == null)) return (double.NaN, double.NaN, flow);
        // Series takes the inlet of the first machine in order and the outlet of the last. Single
        // throws if either machine does not appear exactly once.
        if (settings.Arrangement == "Series")
            return (values.Single(w => w.MachineId == settings.MachineOrder.First()).InletCelsius!.Value,
                values.Single(w => w.MachineId == settings.MachineOrder.Last()).OutletCelsius!.Value, flow);
        if (values.Length == 1) return (values[0].InletCelsius!.Value, values[0].OutletCelsius!.Value, flow);
        // Parallel temperatures are flow-weighted means. For example, 10 kg/s at 12→7 °C and 5
        // kg/s at 12→6 °C give 15 kg/s with leaving (70 + 30) / 15 ≈ 6.67 °C. Zero or negative
        // flow returns NaN temperatures and 0 flow.
        return flow <= 0 ? (double.NaN, double.NaN, 0) : (values.Sum(w => w.InletCelsius!.Value * w.FlowKgPerSecond) / flow, values.Sum(w => w.OutletCelsius!.Value * w.FlowKgPerSecond) / flow, flow);
    }
    /// <summary>
    /// Same failure handling as BeforeTick: an exception stops the run as Failed.
    /// </summary>
    private void AfterTick() { try { AfterTickCore(); } catch (Exception ex) { Fail("Plant test stopped: " + ex.Message); } }
    /// <summary>
    /// Runs after each simulation tick. The scenario observes first, a stored event-evidence
    /// failure aborts, and queued requests drain every tick. A sample is recorded only once the
    /// sample interval has passed or the plan is complete.
    /// </summary>
    private void AfterTickCore()
    {
        if (_state != PlantTestRunState.Running) return;
        var now = _plant.AssemblyRun.SimulationTime;
        var elapsed = (now - _start).TotalSeconds;
        _scenario?.Observe(elapsed, ModuleRunning());
        if (_assemblyEvidenceFailure != null) throw new IOException("Assembly event evidence failed.", _assemblyEvidenceFailure);
        DrainNativeRequests();
        var complete = elapsed >= _plan!.Phases.Sum(p => p.DurationSeconds);
        // The interval is measured in simulation time. With a 5 s interval and 1 s ticks, four of
        // five ticks return here, except the tick that completes the plan.
        if ((now - _lastSample).TotalSeconds < _plan.Evidence.SampleIntervalSeconds && !complete) return;
        var (phase, phaseElapsed, load) = PhaseAt(elapsed); var water = Water("Evaporator"); var condenserWater = Water("Condenser"); var compressors = _plant.AssemblyRun.Machines.SelectMany(m => m.CaptureCompressors()).ToArray();
        var signals = CaptureSignals();
        var priorPhase = _samples.LastOrDefault()?.PhaseId;
        var channels = _plant.AssemblyRun.CaptureChannels();
        // Marks the (machine, connection) pairs that carry compressor devices. Channels on those
        // pairs count as compressor traffic and all remaining channels as water-side traffic.
        var compressorChannels = _plant.AssemblyRun.Machines.SelectMany(m =>
        {
            var ids = m.CaptureCompressors().Select(c => c.DeviceId).ToHashSet();
            return m.CapturePoints().Devices.Where(d => ids.Contains(d.Id.Value)).Select(d => (m.InstanceId, d.ConnectionId.Value));
        }).ToHashSet();
        var runningChannels = channels.Where(c => compressorChannels.Contains((c.MachineId, c.ConnectionId))).ToArray();
        var waterChannels = channels.Where(c => !compressorChannels.Contains((c.MachineId, c.ConnectionId))).ToArray();
        // Seconds of wall-clock time since the latest activity on any of the given channels, never
        // negative, and NaN when none reports activity.
        double Age(AssemblyChannelState[] channels) => channels.Select(c => c.LastActivityUtc).Where(v => v != null).Max() is { } last ? Math.Max(0, (DateTime.UtcNow - last).TotalSeconds) : double.NaN;
        // Ready is true only when the mapped ready point resolves and its signal is Good, non-null
        // and nonzero.
        bool readyValue = TryPoint(_plan.PointMappings.ChillerReady, out _, out _, false)
            && signals.FirstOrDefault(s => s.SignalId == _plan.PointMappings.ChillerReady) is { Quality: TelteRex.Models.SystemPointQuality.Good, Value: not null } r
            && Convert.ToDouble(r.Value) != 0;
        bool independentThermal = _independentEvaluators.Count > 0;
        var loads = _plant.AssemblyRun.IndependentLoads;
        // With independent evaluators, transferred load sums every module balance (NaN if any is
        // missing) and the denominator is the summed module capacity. For example, loads of 150
        // and 100 kW over two 300 kW modules request 250 / 600 ≈ 41.7 %.
        var transferred = independentThermal ? loads.Sum(l => l.Balance?.TransferredKw ?? double.NaN) : _plant.AssemblyRun.TestLoadBalance?.TransferredKw ?? double.NaN;
        var denominator = independentThermal ? _plant.AssemblyRun.Machines.Sum(m => _plant.AssemblyRun.ModuleCoolingCapacityKw(m.InstanceId) ?? 0) : _plan.Design.FullLoadCapacityKw;
        var requestedLoad = independentThermal ? loads.Sum(l => l.LoadKw) / denominator * 100 : load;
        // Enable follows the first machine's protocol enable state when it has one (true only if
        // Good and true), and otherwise the phase's EnableRequest.
        var module = _plant.AssemblyRun.Machines.FirstOrDefault()?.ProtocolEnableState;
        var enable = module != null
            ? module.Quality == TelteRex.Models.SystemPointQuality.Good && module.Value is true
            : phase.EnableRequest;
        // Percentages are relative to design values, e.g. a measured 24 kg/s against a 30 kg/s
        // design gives 80 % evaporator flow. Power is NaN unless every compressor reports Good
        // power, and the bad-quality count adds compressors and water entries.
        var sample = new PlantTestSample(now, elapsed, phase.Id, phase.Name, phaseElapsed, transferred / denominator * 100,
            transferred, enable, readyValue, water.Item3 / _plan.Design.EvaporatorFlowKgPerSecond * 100,
            water.Item3, double.NaN, water.Item1, water.Item2, _plan.Design.EvaporatorLeavingCelsius,
            condenserWater.Item3 / _plan.Design.CondenserFlowKgPerSecond * 100, condenserWater.Item1, condenserWater.Item2, double.NaN,
            compressors.All(c => c.PowerKw != null && c.Quality == TelteRex.Models.SystemPointQuality.Good) ? compressors.Sum(c => c.PowerKw)!.Value : double.NaN,
            compressors.Count(c => c.State == "FAULT"), compressors.Count(c => c.Quality != TelteRex.Models.SystemPointQuality.Good) + _plant.AssemblyRun.Water.Count(w => w.Quality != TelteRex.Models.SystemPointQuality.Good), 0, 0L, false, false, DateTime.UtcNow,
            waterChannels.Length > 0 && waterChannels.All(c => c.Running), waterChannels.Sum(c => c.Requests), waterChannels.Sum(c => c.Rejected), Age(waterChannels),
            runningChannels.Length > 0 && runningChannels.All(c => c.Running), runningChannels.Sum(c => c.Requests), runningChannels.Sum(c => c.Rejected), Age(runningChannels),
            double.NaN, double.NaN, null);
        if (_independentEvaluators.Count > 0)
        {
            // Modules hold their own setpoints, so the whole-plant sample carries none before the
            // per-module samples are derived from it.
            sample = sample with { LeavingSetpointCelsius = double.NaN };
            ObserveIndependent(sample, signals);
        }
        _evaluator!.Observe(sample, signals, requestedLoad);
        // The sample goes to the UI lists, the sample and keyed-signal evidence, and the assembly
        // sample stream, in that order.
        _samples.Add(sample); _signals.Add(new(elapsed, now, signals)); _lastSample = now;
        _writer!.WriteSample(sample);
        _writer.WriteKeyedSignals(sample, signals);
        WriteAssemblySample(sample);
        // The first sample also logs PhaseStarted, because there is no prior phase id then.
        if (priorPhase != sample.PhaseId) _writer.WriteEvent("PhaseStarted", sample.PhaseName, elapsed);
        // Only the in-memory UI history is trimmed; the evidence files keep every sample.
        while (_samples.Count > _plan.Evidence.MaximumUiSamples) { _samples.RemoveAt(0); _signals.RemoveAt(0); }
        _status = $"Running {sample.PhaseName} · {sample.LoadPercent:0.#}% load · {elapsed:0.#} s";
        // Completion is decided before sampling, so the last sample at or past the total duration
        // is always recorded before Finish.
        if (complete) Finish(PlantTestRunState.Completed, "All phases completed.");
    }
    /// <summary>
    /// Builds a new list on every call: control signals, then for each machine its points, its
    /// logic outputs and its derived metrics. Ids use the prefixes point:, logic: and metric: under
    /// "assembly:&lt;machine&gt;/", and validation, fault checks, ReadSignal and Criteria all match
    /// on them.
    /// </summary>
    public IReadOnlyList<PlantTestKeyedSignalValue> CaptureSignals()
        => [.. ControlMeasurements(), .. _plant.AssemblyRun.Machines.SelectMany((m, index) =>
            m.CapturePoints().Points.Select(p => new PlantTestKeyedSignalValue(
                "assembly:" + m.InstanceId + "/point:" + p.Definition.Id.Value, $"M{index + 1} · {m.Name} / {p.Definition.DisplayName}",
                p.Definition.LocalPointId, p.Definition.EngineeringUnit?.Id ?? "", p.State.Value, p.State.Quality, m.AssemblyInputOwner(p.Definition.Id), _plant.AssemblyRun.SimulationTime))
                .Concat(m.Snapshot.Outputs.Select(p => new PlantTestKeyedSignalValue(
                 "assembly:" + m.InstanceId + "/logic:" + p.Key, $"M{index + 1} · {m.Name} / "+p.Key, p.Key, "", p.Value.Value, p.Value.Quality, "Machine logic", _plant.AssemblyRun.SimulationTime)))
                 .Concat(ModuleMeasurements(m, index)))];
    /// <summary>
    /// Emits six derived metrics per machine. A metric has Good quality only when its value is
    /// finite. Running and power need at least one compressor and every compressor Good with a
    /// state, and water values need Good evaporator quality.
    /// </summary>
    IEnumerable<PlantTestKeyedSignalValue> ModuleMeasurements(PlantMachineLogicRuntime machine, int index)
    {
        var compressors = machine.CaptureCompressors();
        var water = _plant.AssemblyRun.Water.FirstOrDefault(w => w.MachineId == machine.InstanceId && w.Loop == "Evaporator");
        var healthy = compressors.Count > 0 && compressors.All(c => c.Quality == TelteRex.Models.SystemPointQuality.Good && c.State != null);
        var waterOk = water?.Quality == TelteRex.Models.SystemPointQuality.Good;
        foreach (var (id, name, unit, value) in new (string, string, string, double?)[] {
            ("running","Module running",TelteRex.Models.EngineeringUnits.Boolean.Id,healthy?compressors.Any(c=>c.State=="RUNNING")?1:0:null),
            ("power","Compressor electrical input","kW",healthy&&compressors.All(c=>c.PowerKw!=null)?compressors.Sum(c=>c.PowerKw!.Value):null),
            ("supply","Evaporator supply water","degC",waterOk?water!.OutletCelsius:null),
            ("return","Evaporator return water","degC",waterOk?water!.InletCelsius:null),
            ("flow","Evaporator water flow",TelteRex.Models.EngineeringUnits.KilogramsPerSecond.Id,water?.FlowQuality == TelteRex.Models.SystemPointQuality.Good ? water.FlowKgPerSecond : (double?)null),
            ("cooling","Delivered water cooling","kW",waterOk?-water!.HeatToWaterKw:null) })
            yield return new("assembly:" + machine.InstanceId + "/metric:" + id, $"M{index + 1} · {machine.Name} / {name}", id, unit, value,
                value != null && double.IsFinite(value.Value) ? TelteRex.Models.SystemPointQuality.Good : TelteRex.Models.SystemPointQuality.Disabled,
                "Module measurement", _plant.AssemblyRun.SimulationTime);
    }
    /// <summary>
    /// Gives the scenario a number or null. Missing, not Good, null, non-finite or unconvertible
    /// values all return null, and a boolean true converts to 1.
    /// </summary>
    private double? ReadSignal(string id)
    {
        var signal = CaptureSignals().FirstOrDefault(s => s.SignalId == id);
        if (signal == null || signal.Quality != TelteRex.Models.SystemPointQuality.Good || signal.Value == null) return null;
        try { var number = Convert.ToDouble(signal.Value); return double.IsFinite(number) ? number : null; }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return null; }
    }
    /// <summary>
    /// Throws unless the id is still a fault target and still writable, so a fault is not written
    /// after its point's ownership changes during the run.
    /// </summary>
    private void WriteFaultInput(string id, double value)
    {
        if (!FaultTargets.Any(t => t.SignalId == id) || !TryPoint(id, out var machine, out var point, true))
            throw new InvalidOperationException("Fault input is unavailable or ownership has changed: " + id);
        _plant.AssemblyRun.SetInput(_plant.Session.Capture(), machine, point, value);
    }
    /// <summary>
    /// Gathers results from the shared evaluator, the per-module evaluators and the scenario, then
    /// decorates them for display. A plan criterion with a SignalId replaces the result's signal
    /// ids, and module ids come from the text between "assembly:" and the first '/', so
    /// "assembly:m2/metric:supply" gives "m2". Scope reads "Whole plant" when no module is
    /// involved. Signal ids in Expected, and module ids in start-sequence Observed text, are
    /// replaced by display names.
    /// </summary>
    private IReadOnlyList<PlantTestCriterionResult> Criteria(bool final)
    {
        var results = (_evaluator?.CreateResults(final) ?? [])
            .Concat(IndependentCriteria(final))
            .Concat(_scenario?.Results(final) ?? []).ToArray();
        var context = _capturedContext ?? _plant.ActiveContext;
        var displayNames = CaptureSignals().ToDictionary(s => s.SignalId, s => s.DisplayName);
        foreach (var result in results)
        {
            var criterion = _plan?.AcceptanceCriteria.FirstOrDefault(c => c.Id == result.Id);
            if (criterion?.SignalId is { Length: > 0 }) result.SignalIds = [criterion.SignalId];
            if (result.ModuleIds.Count == 0)
                result.ModuleIds = [.. result.SignalIds.Where(s => s.StartsWith("assembly:", StringComparison.Ordinal)).Select(s => s[9..s.IndexOf('/')]).Distinct()];
            result.Scope = result.ModuleIds.Count == 0 ? "Whole plant"
                : string.Join(" → ", result.ModuleIds.Select(id =>
                {
                    var index = context?.Modules.ToList().FindIndex(m => m.Id == id) ?? -1;
                    return index >= 0 ? $"M{index + 1} · {context!.Modules[index].Name}" : id;
                }));
            foreach (var id in result.SignalIds) if (displayNames.TryGetValue(id, out var name)) result.Expected = result.Expected.Replace(id, name, StringComparison.Ordinal);
            if (result.Kind == PlantTestCriterionKind.ModuleStartSequence && context != null)
                foreach (var (module, index) in context.Modules.Select((m, i) => (m, i)))
                    result.Observed = result.Observed.Replace(module.Id, $"M{index + 1} · {module.Name}", StringComparison.Ordinal);
        }
        return results;
    }
    /// <summary>
    /// Interim calls always report NotRun. A final outcome is Fail if any criterion failed, Watch
    /// if any did not pass, and Pass otherwise, which includes having no criteria.
    /// </summary>
    private PlantTestOutcome Outcome(bool final)
    {
        if (!final) return PlantTestOutcome.NotRun;
        var results = Criteria(true);
        return results.Any(r => r.Outcome == PlantTestOutcome.Fail) ? PlantTestOutcome.Fail : results.Any(r => r.Outcome != PlantTestOutcome.Pass) ? PlantTestOutcome.Watch : PlantTestOutcome.Pass;
    }
    /// <summary>
    /// Returns an empty string when the draft has no machine or the first machine uses protocol
    /// enable. Otherwise it tries the machine's saved test mapping, then its DI/Enable role, and
    /// scopes the point as "assembly:&lt;machine&gt;/point:&lt;point&gt;".
    /// </summary>
    private string DefaultEnablePoint()
    {
        var machine = _plant.Session.Capture().Machines.FirstOrDefault();
        if (machine == null) return "";
        var package = PlantCompositionService.ReadMachine(machine.ProjectJson);
        if (package.PlantTopology.ProtocolEnable != null) return "";
        var point = package.PlantTest?.Scenario["pointMappings"]?["enableRequest"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(point)) point = AssemblyModuleIoRoles.Find(package, "DI", "Enable");
        return string.IsNullOrWhiteSpace(point) ? "" : "assembly:" + machine.InstanceId + "/point:" + point;
    }
    /// <summary>
    /// Accepts only a writable point on a machine without protocol enable, with boolean type and a
    /// local id starting with "DigitalInput". TryPoint has already confirmed the machine exists
    /// before Single looks it up.
    /// </summary>
    private bool IsEnablePoint(string id)
    {
        if (!TryPoint(id, out var module, out var point, true)) return false;
        var machine = _plant.AssemblyRun.Machines.Single(m => m.InstanceId == module);
        return machine.ProtocolEnableState == null && machine.CapturePoints().Points.Any(p => p.Definition.Id.Value == point
            && p.Definition.DataType == SystemPointDataType.Boolean && p.Definition.LocalPointId.StartsWith("DigitalInput", StringComparison.Ordinal));
    }
    /// <summary>
    /// Does nothing when no plan is loaded or the mapping does not resolve to a writable point.
    /// Otherwise it writes 1 or 0.
    /// </summary>
    private void WriteEnable(bool enabled)
    {
        if (_plan != null && TryPoint(_plan.PointMappings.EnableRequest, out var machine, out var point, true))
            _plant.AssemblyRun.SetInput(_plant.Session.Capture(), machine, point, enabled ? 1 : 0);
    }
    /// <summary>
    /// Pausing stops the assembly clock, so no ticks run and elapsed time does not advance.
    /// </summary>
    public void Pause() { if (_state != PlantTestRunState.Running) return; _state = PlantTestRunState.Paused; _plant.PauseAssemblyClock(); _status = "Test paused; plant clock paused. Channels remain listening."; }
    public void Resume() { if (_state != PlantTestRunState.Paused) return; _state = PlantTestRunState.Running; _plant.ResumeAssemblyClock(); }
    /// <summary>
    /// Both do nothing unless a run is active, so repeated calls and Dispose after a finished run
    /// leave the result unchanged.
    /// </summary>
    public void Stop(string reason = "Stopped by operator") { if (IsActive) Finish(PlantTestRunState.Aborted, reason); }
    public void Fail(string reason) { if (IsActive) Finish(PlantTestRunState.Failed, reason); }
    /// <summary>
    /// Order: seal the replay checkpoint, complete the scenario, release enables, pause the clock,
    /// clear the load, then build and write the result. A failed release turns any end state into
    /// Failed. The outcome is Fail for Failed, evaluated for Completed, and NotRun for Aborted.
    /// </summary>
    private void Finish(PlantTestRunState state, string reason)
    {
        _plant.AssemblyRun.SealReplayCheckpoint();
        var elapsed = (_plant.AssemblyRun.SimulationTime - _start).TotalSeconds;
        _scenario?.Complete(elapsed);
        try { ApplyTestControls(elapsed, true); }
        catch (Exception ex) { state = PlantTestRunState.Failed; reason += " Enable contact could not be released: " + ex.Message; }
        _state = state; _status = reason; _plant.PauseAssemblyClock(); _plant.AssemblyRun.ClearTestLoad();
        _result = new()
        {
            RunId = _runId, PlanId = _plan!.Id, PlanName = _plan.Name, PlanHash = PlantTestPlanService.ComputeHash(_plan),
            StartedUtc = _start, EndedUtc = _plant.AssemblyRun.SimulationTime, DurationSeconds = elapsed, ActivationId = _capturedContext?.ActivationId ?? "", IntegrationProjectId = _capturedContext?.PlantId ?? "",
            Outcome = state == PlantTestRunState.Failed ? PlantTestOutcome.Fail : state == PlantTestRunState.Completed ? Outcome(true) : PlantTestOutcome.NotRun,
            CompletionReason = reason, SampleCount = _writer!.SampleCount, EvidenceDirectory = _writer.EvidenceDirectory,
            AssemblyEvidencePath = Path.Combine(_writer.EvidenceDirectory, "assembly-evidence-manifest.json"),
            SamplesPath = _writer.SamplesPath, EventsPath = _writer.EventsPath, KeyedSignalsPath = _writer.KeyedSignalsPath,
            Criteria = Criteria(true).ToList()
        };
        // A failed run forces each NoRuntimeFailures criterion to Fail, with the stop reason as
        // its observation.
        if (state == PlantTestRunState.Failed) foreach (var result in _result.Criteria.Where(c => c.Kind == PlantTestCriterionKind.NoRuntimeFailures)) { result.Outcome = PlantTestOutcome.Fail; result.Observed = reason; }
        // The if covers only the report path assignment: the result and assembly evidence are
        // written whether or not a report is made. Any exception here fails the run and writes
        // result.json directly, ignoring errors from that write.
        try { _writer.WriteEvent("RunEnded", reason, _result.DurationSeconds); _writer.Flush();
            if (_reportEnabled && _plan.Evidence.AutoGenerateReport) _result.ReportPath = new PlantTestReportService().SavePdf(_plan, _result); _writer.WriteResult(_result); FinalizeAssemblyEvidence(); }
        catch (Exception ex) { _state = PlantTestRunState.Failed; _result.Outcome = PlantTestOutcome.Fail; _status = "Test stopped; evidence could not be completed: " + ex.Message; _diagnostics = [.. _diagnostics, new(PlantTestDiagnosticSeverity.Error, "EvidenceFailure", _status)]; _result.CompletionReason = _status; _result.Diagnostics = _diagnostics.Select(v => v.Code + ": " + v.Message).ToList(); try { File.WriteAllText(Path.Combine(_result.EvidenceDirectory, "result.json"), System.Text.Json.JsonSerializer.Serialize(_result, EvidenceJson)); } catch (Exception) { } }
        finally { try { CloseAssemblyStreams(); } catch (Exception ex) { EvidenceFailure(ex); } var closing = _writer; _writer = null; try { closing.Dispose(); } catch (Exception ex) { EvidenceFailure(ex); } }
    }
    /// <summary>
    /// Marks the run and result as failed and appends an EvidenceFailure diagnostic. It then
    /// rewrites result.json with every diagnostic, ignoring errors from that write. It needs a
    /// result, so it is used only after Finish has built one.
    /// </summary>
    void EvidenceFailure(Exception ex)
    {
        _state = PlantTestRunState.Failed; _result!.Outcome = PlantTestOutcome.Fail; _status = "Test stopped; evidence could not be completed: " + ex.Message;
        _diagnostics = [.. _diagnostics, new(PlantTestDiagnosticSeverity.Error, "EvidenceFailure", _status)];
        _result.CompletionReason = _status;
        _result.Diagnostics = _diagnostics.Select(v => v.Code + ": " + v.Message).ToList();
        try { File.WriteAllText(Path.Combine(_result.EvidenceDirectory, "result.json"), System.Text.Json.JsonSerializer.Serialize(_result, EvidenceJson)); } catch (Exception) { }
    }
    /// <summary>
    /// Samples often hold NaN. System.Text.Json throws on NaN and Infinity unless named
    /// floating-point literals are allowed, and enums are written as their names.
    /// </summary>
    static readonly JsonSerializerOptions EvidenceJson = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Throws until a run has finished and stored a result.
    /// </summary>
    public string ExportLastReport(string? outputPath) { if (_result == null || _plan == null) throw new InvalidOperationException("Finish a test before exporting its report."); return new PlantTestReportService().SavePdf(_plan, _result, outputPath); }
    /// <summary>
    /// An active run ends as Aborted before the tick handlers are removed.
    /// </summary>
    public void Dispose() { Stop("Plant stopped or replaced."); _plant.AssemblyRun.BeforeTick -= BeforeTick; _plant.AssemblyRun.AfterTick -= AfterTick; }

    /// <summary>
    /// Must run after the writer exists. It captures the context, wall start and tick length,
    /// resets request counters, and empties any leftover queued requests. It writes three JSON
    /// snapshots, then opens three JSONL streams, each created fresh, shared for reading, and UTF-8
    /// without a byte-order mark. The request handler is attached last, once its stream is open.
    /// </summary>
    private void OpenAssemblyEvidence()
    {
        var folder = _writer!.EvidenceDirectory;
        _capturedContext = _plant.ActiveContext;
        _startedWallUtc = DateTime.UtcNow; _capturedTickMilliseconds = _plant.AssemblyRun.TickMilliseconds;
        _queuedRequests = 0; _droppedRequests = _requestRecords = _assemblySampleCount = 0; _assemblyEvidenceFailure = null;
        while (_requestQueue.TryDequeue(out _)) { }
        WriteEvidenceJson("assembly-context.json", _capturedContext!);
        WriteEvidenceJson("assembly-signals.json", new { Signals = CaptureSignals().Select(s => new { SignalId = s.SignalId, s.DisplayName, UnitId = s.UnitId, Writer = s.Writer }), FaultTargets });
        WriteEvidenceJson("assembly-initial-state.json", new { Time = _plant.AssemblyRun.SimulationTime,
            Modules = _plant.AssemblyRun.Machines.Select(m => new { m.InstanceId, m.Name, Points = m.CapturePoints().Points, Devices = m.CapturePoints().Devices, Compressors = m.CaptureCompressors() }),
            Water = _plant.AssemblyRun.Water, Services = _plant.AssemblyRun.WaterServices, Modules2 = _plant.AssemblyRun.ModuleStates, Channels = _plant.AssemblyRun.CaptureChannels() });
        _assemblySamples = Open("assembly-samples.jsonl"); _scenarioEvents = Open("assembly-events.jsonl"); _nativeRequests = Open("assembly-modbus-requests.jsonl");
        _plant.AssemblyRun.NativeRequest += CaptureNativeRequest;
        StreamWriter Open(string name) => new(new FileStream(Path.Combine(folder, name), FileMode.Create, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
    }
    /// <summary>
    /// Increments first and undoes the increment when the count passes 10000, so the 10001st
    /// waiting request is counted as dropped instead of queued.
    /// </summary>
    private void CaptureNativeRequest(AssemblyNativeRequest request)
    {
        if (Interlocked.Increment(ref _queuedRequests) > 10000) { Interlocked.Decrement(ref _queuedRequests); Interlocked.Increment(ref _droppedRequests); return; }
        _requestQueue.Enqueue(request);
    }
    /// <summary>
    /// Each request is written with its elapsed seconds from the run start and counted for the
    /// assembly manifest.
    /// </summary>
    private void DrainNativeRequests()
    {
        while (_requestQueue.TryDequeue(out var request))
        {
            Interlocked.Decrement(ref _queuedRequests);
            _nativeRequests!.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { ElapsedSeconds = (request.SimulationTime - _start).TotalSeconds, request }, EvidenceJson)); _requestRecords++;
        }
    }
    /// <summary>
    /// Stores only the first write failure and does not throw. After the streams are closed the
    /// null stream makes this a no-op.
    /// </summary>
    private void ScenarioEvent(double seconds, string kind, object detail)
    {
        try { _scenarioEvents?.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { ElapsedSeconds = seconds, TimestampUtc = DateTime.UtcNow, Type = kind, Detail = detail }, EvidenceJson)); }
        catch (Exception ex) { _assemblyEvidenceFailure ??= ex; }
    }
    /// <summary>
    /// Writes a full assembly state per sample. All three streams are flushed together every
    /// FlushIntervalSamples samples; with an interval of 10, that is on the 10th, 20th and later
    /// samples.
    /// </summary>
    private void WriteAssemblySample(PlantTestSample sample)
    {
        _assemblySamples!.WriteLine(System.Text.Json.JsonSerializer.Serialize(new
        {
            sample.TimestampUtc, sample.ElapsedSeconds, sample.PhaseId,
            Compressors = _plant.AssemblyRun.Machines.Select(m => new { m.InstanceId, Values = m.CaptureCompressors() }),
            Water = _plant.AssemblyRun.Water, Services = _plant.AssemblyRun.WaterServices, Modules = _plant.AssemblyRun.ModuleStates,
            LoadBalance = _plant.AssemblyRun.TestLoadBalance, IndependentLoads = _plant.AssemblyRun.IndependentLoads, IndependentSamples, Controls = _plant.AssemblyRun.ControlSignals,
            Channels = _plant.AssemblyRun.CaptureChannels()
        }, EvidenceJson));
        if (++_assemblySampleCount % _plan!.Evidence.FlushIntervalSamples == 0) { _assemblySamples.Flush(); _scenarioEvents!.Flush(); _nativeRequests!.Flush(); }
    }
    /// <summary>
    /// Overwrites any existing file of that name in the evidence directory.
    /// </summary>
    private void WriteEvidenceJson(string name, object value) => File.WriteAllText(Path.Combine(_writer!.EvidenceDirectory, name), System.Text.Json.JsonSerializer.Serialize(value, EvidenceJson));
    /// <summary>
    /// Detaches the request handler before the final drain so the queue stops growing, then
    /// disposes each stream inside nested finally blocks so one failure does not leave the others
    /// open. A second call finds the fields null and skips the drain.
    /// </summary>
    private void CloseAssemblyStreams()
    {
        _plant.AssemblyRun.EndNativeRequestCapture(CaptureNativeRequest);
        try { if (_nativeRequests != null) DrainNativeRequests(); }
        finally { try { _assemblySamples?.Dispose(); } finally { try { _scenarioEvents?.Dispose(); } finally { _nativeRequests?.Dispose(); _assemblySamples = _scenarioEvents = _nativeRequests = null; } } }
    }
    /// <summary>
    /// Fails before any manifest is written when event evidence failed or requests were dropped. It
    /// then writes the replay, a general manifest and an assembly manifest. Both manifests hash the
    /// files present at that moment, in ordinal name order.
    /// </summary>
    private void FinalizeAssemblyEvidence()
    {
        CloseAssemblyStreams();
        if (_assemblyEvidenceFailure != null) throw new IOException("Assembly event evidence failed.", _assemblyEvidenceFailure);
        if (_droppedRequests > 0) throw new IOException($"Assembly request evidence overflowed: {_droppedRequests} requests were dropped.");
        var folder = _writer!.EvidenceDirectory;
        var replay = _plant.AssemblyRun.CaptureReplay(_runId, _start);
        replay.StartedWallUtc = _startedWallUtc; replay.ConfigurationHash = AssemblyReplayService.ConfigurationHash(_plant.Session.Capture());
        WriteEvidenceJson("assembly-replay.json", replay);
        const string manifest = "evidence-manifest.json";
        PlantTestEvidenceManifest value = new()
        {
            RunId = _runId,
            PlanId = _plan!.Id,
            PlanName = _plan.Name,
            CreatedUtc = _startedWallUtc,
            FinalizedUtc = DateTime.UtcNow,
            ApplicationVersion = PlantTestReportService.CurrentApplicationVersion(),
            Compatibility = PlantTestEvidenceCompatibility.ObservationOnly,
            ReplayCaptureMode = "none",
            CompletionState = _state.ToString(),
            CompatibilityNotes = [replay.Complete ? "Use assembly replay in Analyze / Tune. This bundle is not a standalone graph replay. Captured external commands are replayed; the external controller is not simulated." : "Assembly replay unavailable: " + replay.UnavailableReason]
        };
        // Skips every file whose name ends in manifest.json and picks the content type from the
        // file extension.
        value.Artifacts = Directory.GetFiles(folder).Where(p => !Path.GetFileName(p).EndsWith("manifest.json", StringComparison.Ordinal)).OrderBy(p => p, StringComparer.Ordinal).Select(p => new PlantTestEvidenceArtifact
        {
            RelativePath = Path.GetFileName(p), ByteLength = new FileInfo(p).Length, Sha256 = EvidenceHash(p), ContentType = p.EndsWith(".csv") ? "text/csv" : p.EndsWith(".jsonl") ? "application/x-ndjson" : p.EndsWith(".pdf") ? "application/pdf" : "application/json"
        }).ToList();
        WriteEvidenceJson(manifest, value);
        // Written after evidence-manifest.json, so this list includes and hashes that manifest
        // too, and it skips only itself.
        WriteEvidenceJson("assembly-evidence-manifest.json", new
        {
            SchemaVersion = "1.1", RunId = _runId, ProjectId = _capturedContext?.PlantId, ActivationId = _capturedContext?.ActivationId,
            StartedWallUtc = _startedWallUtc, FinalizedWallUtc = DateTime.UtcNow, StartedSimulationTime = _start,
            TickMilliseconds = _capturedTickMilliseconds, SampleIntervalSeconds = _plan.Evidence.SampleIntervalSeconds, ReplayComplete = replay.Complete,
            ReplayModel = "Assembly replay under recorded commands; external control logic is not simulated",
            SequenceBasis = "Simulation ticks; fresh transition to RUNNING of any compressor in each module",
            TimingBasis = "Wall-clock capture and current simulation time; PDU excludes transport framing",
            Samples = _assemblySampleCount, ModbusRequests = _requestRecords, DroppedModbusRequests = _droppedRequests,
            Files = Directory.GetFiles(folder).Where(p => !p.EndsWith("assembly-evidence-manifest.json", StringComparison.Ordinal)).OrderBy(p => p, StringComparer.Ordinal).Select(p => new { Name = Path.GetFileName(p), ByteLength = new FileInfo(p).Length, Sha256 = EvidenceHash(p) }).ToArray()
        });
    }
    /// <summary>
    /// Opens with FileShare.ReadWrite so files that another handle still holds can be hashed, and
    /// returns lowercase hexadecimal SHA-256.
    /// </summary>
    private static string EvidenceHash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    // Fault inputs exclude controller-owned commands, runtime feedback and linked plant topology points.
    public IReadOnlyList<AssemblyTestSignalTarget> FaultTargets => _plant.AssemblyRun.Machines.SelectMany((machine, index) =>
    {
        // && binds tighter than ||: a settable point qualifies through a DigitalInput or
        // AnalogInput local id, or through a runtime id prefix together with a -FaultActive or
        // -PowerAvailable suffix.
        var snapshot = machine.CapturePoints();
        return snapshot.Points
            .Where(p => machine.CanSetAssemblyInput(p.Definition.Id)
                && (p.Definition.LocalPointId.StartsWith("DigitalInput", StringComparison.Ordinal) || p.Definition.LocalPointId.StartsWith("AnalogInput", StringComparison.Ordinal)
                || p.Definition.Id.Value.StartsWith("assembly-runtime/points/", StringComparison.Ordinal)
                && (p.Definition.LocalPointId.EndsWith("-FaultActive", StringComparison.Ordinal) || p.Definition.LocalPointId.EndsWith("-PowerAvailable", StringComparison.Ordinal))))
            .Select(p =>
            {
                var deviceId = p.Definition.DeviceId.Value;
                // Runtime points take their device id from the local id before the last '-', so
                // "comp-2-FaultActive" gives "comp-2".
                if (deviceId == "assembly-runtime")
                    deviceId = p.Definition.LocalPointId[..p.Definition.LocalPointId.LastIndexOf('-')];
                var device = snapshot.Devices.FirstOrDefault(d => d.Id.Value == deviceId);
                // The boolean flag lets ValidateScenario require 0 or 1 for digital inputs.
                return new AssemblyTestSignalTarget("assembly:" + machine.InstanceId + "/point:" + p.Definition.Id.Value,
                    $"M{index + 1} · {machine.Name} / {device?.DisplayName ?? deviceId} / {p.Definition.DisplayName}", machine.InstanceId,
                    device?.ConnectionId.Value ?? "", deviceId, p.Definition.DataType == SystemPointDataType.Boolean);
            });
    }).ToArray();

    /// <summary>
    /// Checks fault injections and start sequences against the plant and the plan duration, with
    /// one simulation tick as the smallest interval, e.g. 500 ms ticks give 0.5 s. Ids of enabled
    /// criteria seed the id set, so a scenario id may not repeat another scenario id or any enabled
    /// criterion id.
    /// </summary>
    IEnumerable<PlantTestDiagnostic> ValidateScenario(PlantTestPlan plan)
    {
        var errors = new List<PlantTestDiagnostic>();
        void Error(string text) => errors.Add(new(PlantTestDiagnosticSeverity.Error, "AssemblyScenario", text));
        var targets = FaultTargets.ToDictionary(t => t.SignalId);
        var signals = CaptureSignals().Select(s => s.SignalId).ToHashSet();
        var criterionIds = plan.AcceptanceCriteria.Where(c => c.Enabled).Select(c => c.Id).ToHashSet();
        var total = plan.Phases.Sum(p => p.DurationSeconds);
        var tick = _plant.AssemblyRun.TickMilliseconds / 1000.0;
        var scenario = plan.AssemblyTest ?? new();
        foreach (var fault in scenario.Faults)
        {
            if (string.IsNullOrWhiteSpace(fault.Id) || !criterionIds.Add(fault.Id)) Error(fault.Name + ": duplicate or empty scenario ID.");
            if (!targets.TryGetValue(fault.SignalId, out var target)) Error(fault.Name + ": choose an available module fault input. Controller commands, linked points and model feedback cannot be injected.");
            else if (target.IsBoolean && fault.Value is not (0 or 1)) Error(fault.Name + ": a digital input requires 0 (open/off) or 1 (closed/on).");
            // The injection, the restoration and either the recovery (when a response is required)
            // or one tick must end at least one tick before the plan ends. For example, with 600 s
            // of phases and 0.5 s ticks, a start of 100 s, 60 s duration and 30 s recovery end at
            // 190 s, within 599.5 s.
            if (!double.IsFinite(fault.Value) || !double.IsFinite(fault.StartSeconds) || !double.IsFinite(fault.DurationSeconds) || fault.StartSeconds < 0 || fault.DurationSeconds < tick
                || !double.IsFinite(fault.RecoverySeconds) || fault.RecoverySeconds < tick
                || fault.StartSeconds + fault.DurationSeconds + (fault.RequireRecovery && fault.ResponseSignalId.Length > 0 ? fault.RecoverySeconds : tick) > total - tick + 1e-8) Error($"{fault.Name}: the injection, restoration and recovery must fit inside the plan; each interval must allow a simulation tick ({tick:G} s).");
            // The legacy enable input is already written every tick, so a fault may not target it.
            if (fault.SignalId == plan.PointMappings.EnableRequest) Error(fault.Name + ": the phase enable input already has a test writer.");
            if (fault.ResponseSignalId.Length > 0 && (!signals.Contains(fault.ResponseSignalId) || !double.IsFinite(fault.ResponseValue)
                || !double.IsFinite(fault.ResponseTolerance) || fault.ResponseTolerance < 0 || !double.IsFinite(fault.ResponseDeadlineSeconds)
                || fault.ResponseDeadlineSeconds < tick || fault.ResponseDeadlineSeconds > fault.DurationSeconds)) Error(fault.Name + ": choose a response signal, finite value/tolerance, and deadline between one tick and the fault duration.");
            if (fault.ResponseSignalId == fault.SignalId) Error(fault.Name + ": observe a separate response signal, not the injected input.");
            if (!double.IsFinite(fault.ResponseValue) || !double.IsFinite(fault.ResponseTolerance) || !double.IsFinite(fault.ResponseDeadlineSeconds)) Error(fault.Name + ": response settings must contain finite numbers, even when no response signal is selected.");
        }
        // Per input, faults are ordered by start, and each must begin at least one tick after the
        // previous fault plus its required recovery. For example, 100 + 60 + 30 + 0.5 = 190.5 s,
        // so a next start of 190 s is rejected.
        foreach (var group in scenario.Faults.GroupBy(f => f.SignalId))
        {
            var ordered = group.OrderBy(f => f.StartSeconds).ToArray();
            for (var i = 1; i < ordered.Length; i++)
            {
                var previous = ordered[i - 1]; var next = ordered[i];
                if (next.StartSeconds < previous.StartSeconds + previous.DurationSeconds + (previous.RequireRecovery && previous.ResponseSignalId.Length > 0 ? previous.RecoverySeconds : 0) + tick)
                    Error(next.Name + ": overlaps the fault/recovery window for " + previous.Name + " on the same input.");
            }
        }
        var moduleIds = _plant.AssemblyRun.Machines.Select(m => m.InstanceId).ToHashSet();
        foreach (var sequence in scenario.Sequences)
        {
            if (string.IsNullOrWhiteSpace(sequence.Id) || !criterionIds.Add(sequence.Id)) Error(sequence.Name + ": duplicate or empty scenario ID.");
            // A sequence lists its modules in expected start order and needs at least two distinct
            // running modules.
            if (sequence.ModuleIds.Count < 2 || sequence.ModuleIds.Distinct().Count() != sequence.ModuleIds.Count || sequence.ModuleIds.Any(id => !moduleIds.Contains(id)))
                Error(sequence.Name + ": select at least two distinct modules from this plant, in the expected start order.");
            if (!Enum.IsDefined(sequence.Mode) || !Enum.IsDefined(sequence.Severity) || !double.IsFinite(sequence.StartSeconds)
                || !double.IsFinite(sequence.EndSeconds) || sequence.StartSeconds < 0 || sequence.EndSeconds <= sequence.StartSeconds || sequence.EndSeconds > total
                || !double.IsFinite(sequence.MinimumDelaySeconds) || !double.IsFinite(sequence.MaximumDelaySeconds) || sequence.MinimumDelaySeconds < 0 || sequence.MaximumDelaySeconds < sequence.MinimumDelaySeconds)
                Error(sequence.Name + ": use a valid observation window within the plan and a non-negative delay range.");
        }
        return errors;
    }

    /// <summary>
    /// Null means unknown: the machine has no compressors, or some compressor lacks Good quality or
    /// a state. Otherwise the value is true when any compressor is RUNNING.
    /// </summary>
    Dictionary<string, bool?> ModuleRunning() => _plant.AssemblyRun.Machines.ToDictionary(m => m.InstanceId, m =>
    {
        var compressors = m.CaptureCompressors();
        return compressors.Count == 0 || compressors.Any(c => c.Quality != TelteRex.Models.SystemPointQuality.Good || c.State == null)
            ? (bool?)null : compressors.Any(c => c.State == "RUNNING");
    });
}
