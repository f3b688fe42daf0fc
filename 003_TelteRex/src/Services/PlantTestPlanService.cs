/*
 * Reads, writes, copies and validates Plant Test plans, which are stored as indented JSON with
 * enum values written as names. Load, Clone and Save all pass a plan through Normalize. Normalize
 * fills missing collections, re-derives the building environment from the machine design, and
 * raises the schema version only as far as the plan's injection drafts or building loop require.
 * Validate does not throw for a bad plan. It collects error and warning diagnostics, and the plan
 * is valid only when no error is among them. Its optional arguments switch on checks against the
 * active integration project, the captured signals, the point registry and the activated topology.
 * SupportsScheduledInjections is set from outside and decides whether injection drafts count as
 * errors.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Opens, saves, copies and checks Plant Test plans (.modbustest). Validation only reads the plan;
/// the runner applies the activated system design itself.
/// </summary>
public sealed class PlantTestPlanService
{
    /// <summary>Schema of plans without injection drafts; older runners read it unchanged.</summary>
    public const string BaseSchemaVersion = "10.0";
    /// <summary>Schema of plans that carry alarm/fault injection drafts, so an older runner refuses them.</summary>
    public const string InjectionSchemaVersion = "10.1";
    /// <summary>Schema of plans that run the machine inside a shared building loop.</summary>
    public const string BuildingSchemaVersion = "10.3";
    /// <summary>
    /// One options instance serves hashing, loading, saving and cloning, so the same plan always
    /// serializes to the same text. Case-insensitive property names let hand-edited files load, and
    /// the string enum converter writes and reads enums by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// The only required dependency. Preflight validation looks up every mapped point id in it.
    /// </summary>
    private readonly SystemPointRegistry _registry;
    /// <summary>
    /// Optional. It is used only to add a function name to the read-only stimulus message; when it
    /// is null, the message leaves that part out.
    /// </summary>
    private readonly PointConfigFunctionService? _functions;
    /// <summary>
    /// Optional. LoadDefaultOrCreate uses it to apply the active topology to a newly created
    /// default plan.
    /// </summary>
    private readonly PlantIntegrationTopologyService? _topology;

    public PlantTestPlanService(SystemPointRegistry registry, PointConfigFunctionService? functions = null,
        PlantIntegrationTopologyService? topology = null)
    {
        // The registry is checked here because ValidatePointMappings uses it without a null check.
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _functions = functions;
        _topology = topology;
    }

    /// <summary>Set by the runner once a coordinator can execute scheduled injections.</summary>
    public bool SupportsScheduledInjections { get; set; }

    /// <summary>File used by <see cref="LoadDefaultOrCreate"/>: the checked-in plan in the configuration folder.</summary>
    public string DefaultPlanPath => Path.Combine(ConfigPaths.Dir, "PlantTests", "default.modbustest");

    /// <summary>SHA-256 (lowercase hex) of the plan as it would be saved.</summary>
    public static string ComputeHash(PlantTestPlan plan)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(plan, JsonOptions)))).ToLowerInvariant();

    /// <summary>
    /// The complete design-load test: start-up at part load, ramp to design load, hold, unload;
    /// judged on start-up, leaving water, flow and the run's health. Phases and criteria carry the
    /// names the display text translates (IntegrationDisplayText).
    /// </summary>
    public static PlantTestPlan CreateDefaultPlan()
    {
        // A local factory that keeps the four phase definitions below on one line each.
        static PlantTestPhaseDefinition Phase(string id, string name, double seconds, double start, double end, PlantTestInterpolation interpolation)
            => new() { Id = id, Name = name, DurationSeconds = seconds, LoadStartPercent = start, LoadEndPercent = end, Interpolation = interpolation };
        // Criteria default to Fail severity; only the flow criterion below is downgraded to Watch.
        static PlantTestCriterionDefinition Criterion(string id, string name, PlantTestCriterionKind kind, PlantTestCriterionSeverity severity = PlantTestCriterionSeverity.Fail)
            => new() { Id = id, Name = name, Kind = kind, Severity = severity };
        // The four phases last 300 + 600 + 900 + 600 = 2400 s in all. The load goes 25% as a step,
        // ramps from 25 to 100%, holds at 100% (a ramp with equal ends stays flat), and then ramps
        // from 100 back to 25%.
        var plan = new PlantTestPlan
        {
            Description = "Starts the chiller at part load, ramps to the design load, holds it and unloads.",
            Phases =
            [
                Phase("startup", "Startup and proof", 300, 25, 25, PlantTestInterpolation.Step),
                Phase("ramp-up", "Ramp to design load", 600, 25, 100, PlantTestInterpolation.Ramp),
                Phase("design-load", "Design-load hold", 900, 100, 100, PlantTestInterpolation.Ramp),
                Phase("unload", "Unload and recovery", 600, 100, 25, PlantTestInterpolation.Ramp)
            ]
        };
        // Maximum holds the number of seconds allowed before the chiller reports ready, matching
        // the 210 in the name.
        var startup = Criterion("startup-ready", "Chiller ready within 210 seconds", PlantTestCriterionKind.StartupReadyWithinSeconds);
        startup.Maximum = 210;
        // A tolerance of 0.56 C on either side, judged only in the design-load phase and only
        // after 300 s of settling. The phase id must match the id given to Phase above, or
        // Validate warns about an unknown phase.
        var leaving = Criterion("leaving-water", "Leaving water within +/-0.56 C", PlantTestCriterionKind.LeavingTemperatureWithinBand);
        leaving.Tolerance = 0.56;
        leaving.PhaseIds = ["design-load"];
        leaving.SettlingSeconds = 300;
        // Watch severity, with limits from 90 to 110.
        var flow = Criterion("evaporator-flow", "Evaporator flow remains near design", PlantTestCriterionKind.EvaporatorFlowWithinDesignBand, PlantTestCriterionSeverity.Watch);
        flow.Minimum = 90;
        flow.Maximum = 110;
        // The last four criteria set only an id, a name and a kind, and keep the default Fail
        // severity.
        plan.AcceptanceCriteria =
        [
            startup, leaving, flow,
            Criterion("no-alarms", "No active alarm or fault", PlantTestCriterionKind.NoActiveAlarmsOrFaults),
            Criterion("no-stale-points", "No stale critical point", PlantTestCriterionKind.NoStaleCriticalPoints),
            Criterion("no-ownership-conflicts", "No output ownership conflict", PlantTestCriterionKind.NoOwnershipConflicts),
            Criterion("no-runtime-failures", "No failed deterministic cycle", PlantTestCriterionKind.NoRuntimeFailures)
        ];
        return plan;
    }

    public PlantTestPlan Load(string path)
    {
        // The path is made absolute against the current directory. A file whose JSON is the
        // literal null is reported as InvalidDataException; malformed JSON throws from the
        // serializer.
        var plan = JsonSerializer.Deserialize<PlantTestPlan>(File.ReadAllText(Path.GetFullPath(path)), JsonOptions)
            ?? throw new InvalidDataException($"'{path}' does not hold a Plant Test plan.");
        // Normalizing here gives older files empty lists instead of nulls, a schema version, and a
        // building environment sized from their design.
        return Normalize(plan);
    }

    /// <summary>Opens the default plan file, or a new default plan when there is none.</summary>
    public PlantTestPlan LoadDefaultOrCreate()
    {
        // An existing file wins, and a loaded plan is returned without applying the topology.
        if (File.Exists(DefaultPlanPath)) return Load(DefaultPlanPath);
        var plan = CreateDefaultPlan();
        // The topology is applied only when a topology service was given and its Active value is
        // not null.
        if (_topology?.Active is { } topology) PlantTestSystemDesign.Apply(plan, topology);
        return plan;
    }

    public void Save(string path, PlantTestPlan plan)
    {
        // Normalization runs on a clone, so Save does not write filled-in lists or a rebuilt
        // building environment into the caller's object.
        ArgumentNullException.ThrowIfNull(plan);
        var normalized = Normalize(Clone(plan));
        // The raised schema version is copied back, so the caller's plan carries the version that
        // was actually written.
        plan.SchemaVersion = normalized.SchemaVersion;
        var fullPath = Path.GetFullPath(path);
        // GetDirectoryName of a full file path gives its folder; CreateDirectory creates any
        // missing folders on that path and does nothing when they exist.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // The text is written as UTF-8 without a byte-order mark.
        File.WriteAllText(fullPath, JsonSerializer.Serialize(normalized, JsonOptions), new UTF8Encoding(false));
    }

    /// <summary>A deep copy through the file format, so nothing is shared with the source.</summary>
    public PlantTestPlan Clone(PlantTestPlan plan)
        => Normalize(JsonSerializer.Deserialize<PlantTestPlan>(JsonSerializer.Serialize(plan, JsonOptions), JsonOptions)!);

    /// <summary>
    /// Plans with injection drafts need at least schema 10.1 and plans with an enabled building
    /// loop at least 10.3 (a later one, such as the preview schema 10.6, stays); the others keep
    /// what they have. The building loop is sized from the machine design as the project load does.
    /// </summary>
    private static PlantTestPlan Normalize(PlantTestPlan plan)
    {
        // JSON missing any of these properties leaves them null; every later step relies on them
        // being non-null.
        plan.Phases ??= [];
        plan.AcceptanceCriteria ??= [];
        plan.InjectionDrafts ??= [];
        // A plan without a building section gets an unconfigured one.
        plan.BuildingEnvironment ??= PlantTestBuildingEnvironment.CreateUnconfigured();
        // This runs on every normalize, so the building values derived from the design are
        // recomputed on each load, save and clone.
        PlantTestBuildingDesignService.Apply(plan.BuildingEnvironment, plan.Design);
        // A blank version becomes 10.0 before either raise, so a plan without drafts or a building
        // loop ends at the base schema.
        if (string.IsNullOrWhiteSpace(plan.SchemaVersion)) plan.SchemaVersion = BaseSchemaVersion;
        // The building raise runs after the injection raise. A 10.0 plan with both drafts and an
        // enabled building goes to 10.1 and then to 10.3.
        if (plan.InjectionDrafts.Count > 0) RaiseSchema(plan, InjectionSchemaVersion);
        if (plan.BuildingEnvironment.Enabled) RaiseSchema(plan, BuildingSchemaVersion);
        return plan;
    }

    /// <summary>
    /// Only raises a version, never lowers it. 10.6 stays 10.6, and 10.2 becomes 10.3 when the
    /// minimum is 10.3.
    /// </summary>
    private static void RaiseSchema(PlantTestPlan plan, string minimum)
    {
        // Version compares numerically, so 10.10 counts as above 10.3, unlike in a string
        // comparison. A version text that does not parse is replaced by the minimum.
        if (!Version.TryParse(plan.SchemaVersion, out var version) || version < Version.Parse(minimum))
            plan.SchemaVersion = minimum;
    }

    /// <summary>
    /// Checks the plan on its own and, when given, against the active integration project and
    /// signature, the activated topology and the keyed signals the run can capture. With
    /// <paramref name="preflight"/> the point mappings are checked against the point registry.
    /// </summary>
    public PlantTestPlanValidationResult Validate(PlantTestPlan plan, string? activeIntegrationProjectId = null,
        string? activeIntegrationPlanSignature = null, ProjectPlantTopologyDefinition? topology = null, bool preflight = false,
        IReadOnlySet<string>? availableSignalIds = null, IReadOnlyList<PlantTestDiagnostic>? capacityDiagnostics = null)
    {
        // Checks run in a fixed order: identity, integration match, fluid and design, phases,
        // criteria, injections, evidence settings, then the building, point and system-design
        // checks. Each check adds diagnostics and none of them stops the rest.
        ArgumentNullException.ThrowIfNull(plan);
        var diagnostics = new List<PlantTestDiagnostic>();
        void Error(string code, string message) => diagnostics.Add(new(PlantTestDiagnosticSeverity.Error, code, message));
        void Warning(string code, string message) => diagnostics.Add(new(PlantTestDiagnosticSeverity.Warning, code, message));
        // NaN, infinities, zero and negative values all fail.
        static bool Positive(double value) => double.IsFinite(value) && value > 0;

        if (string.IsNullOrWhiteSpace(plan.Id) || string.IsNullOrWhiteSpace(plan.Name))
            Error("PlanIdentityRequired", "The plan needs an id and a name.");
        // A mismatch is reported only when both the active and the required project id are
        // non-blank; the comparison is ordinal and so case-sensitive.
        if (!string.IsNullOrWhiteSpace(activeIntegrationProjectId) && !string.IsNullOrWhiteSpace(plan.RequiredIntegrationProjectId)
            && !string.Equals(plan.RequiredIntegrationProjectId, activeIntegrationProjectId, StringComparison.Ordinal))
            Error("IntegrationProjectMismatch", $"The plan requires integration project '{plan.RequiredIntegrationProjectId}', but '{activeIntegrationProjectId}' is active.");
        if (!string.IsNullOrWhiteSpace(activeIntegrationPlanSignature) && !string.IsNullOrWhiteSpace(plan.RequiredIntegrationPlanSignature)
            && !string.Equals(plan.RequiredIntegrationPlanSignature, activeIntegrationPlanSignature, StringComparison.Ordinal))
            Error("IntegrationSignatureMismatch", "The plan was prepared for another compiled integration plan than the active one.");

        var fluid = plan.Fluid;
        // Both ranges include their ends, so a heat capacity of 2 or 5 passes. The IsFinite tests
        // catch NaN, which a relational pattern alone would let through.
        if (!double.IsFinite(fluid.HeatCapacityKjPerKgK) || fluid.HeatCapacityKjPerKgK is < 2 or > 5
            || !double.IsFinite(fluid.GlycolPercent) || fluid.GlycolPercent is < 0 or > 70)
            Error("InvalidFluid", "Use a fluid heat capacity from 2 to 5 kJ/(kg·K) and a glycol concentration from 0 to 70%.");
        var design = plan.Design;
        var waterCooled = plan.CondenserType == PlantTestCondenserType.WaterCooled;
        if (!Positive(design.FullLoadCapacityKw)) Error("InvalidDesignCapacity", "The design cooling capacity must be positive.");
        if (!Positive(design.EvaporatorFlowKgPerSecond)) Error("InvalidDesignFlow", "The design evaporator flow must be positive.");
        if (waterCooled && !Positive(design.CondenserFlowKgPerSecond)) Error("InvalidDesignFlow", "A water-cooled condenser needs a positive design flow.");
        if (!PlantTestBuildingDesignService.HasTemperatureDesign(design))
            Error("InvalidDesignTemperatures", "The evaporator entering temperature must be above the leaving temperature, within −20 to 80 °C.");
        // Q = m·cp·ΔT; for example 60 kg/s × 4.186 × 8.36 K ≈ 2100 kW.
        var evaporatorCapacity = design.EvaporatorFlowKgPerSecond * fluid.HeatCapacityKjPerKgK * (design.EvaporatorEnteringCelsius - design.EvaporatorLeavingCelsius);
        // The difference is a percentage of the design capacity. For example, 2100 kW from flow
        // against a 2000 kW design gives +5%, which is not above 5 and so gives no warning. When
        // the design capacity is not positive, the difference stays 0 and only the capacity error
        // is reported.
        var difference = Positive(design.FullLoadCapacityKw) && double.IsFinite(evaporatorCapacity)
            ? (evaporatorCapacity - design.FullLoadCapacityKw) * 100 / design.FullLoadCapacityKw : 0;
        if (Math.Abs(difference) > 5)
            Warning("DesignCapacityMismatch", $"Design flow and temperatures give {evaporatorCapacity:0.#} kW, {difference:+0.#;-0.#}% from the design capacity.");
        // This uses leaving minus entering, because condenser water heats up. An air-cooled plan
        // gets 0 and is not checked.
        var condenserHeat = waterCooled
            ? design.CondenserFlowKgPerSecond * fluid.HeatCapacityKjPerKgK * (design.CondenserLeavingCelsius - design.CondenserEnteringCelsius) : 0;
        // Written as !(x > 0), so a NaN result from bad inputs is also reported.
        if (waterCooled && !(condenserHeat > 0))
            Error("InvalidCondenserDesign", "The condenser leaving temperature must be above the entering temperature.");

        if (plan.Phases.Count == 0) Error("NoPhases", "Add at least one phase.");
        // Groups by ordinal id. A blank id is reported even when it occurs only once.
        foreach (var duplicate in plan.Phases.GroupBy(item => item.Id, StringComparer.Ordinal).Where(group => group.Count() > 1 || string.IsNullOrWhiteSpace(group.Key)))
            Error("DuplicatePhaseId", $"Phase id '{duplicate.Key}' is blank or used more than once.");
        foreach (var phase in plan.Phases)
        {
            if (!Positive(phase.DurationSeconds)) Error("InvalidPhaseDuration", $"Phase '{phase.Name}' needs a positive duration.");
            // Loads from 0 to 150% inclusive are accepted for both the start and the end of a
            // phase.
            if (!double.IsFinite(phase.LoadStartPercent) || !double.IsFinite(phase.LoadEndPercent)
                || phase.LoadStartPercent is < 0 or > 150 || phase.LoadEndPercent is < 0 or > 150)
                Error("InvalidPhaseLoad", $"Phase '{phase.Name}' needs loads from 0 to 150% of design.");
            // Relational patterns are false for NaN, so the IsFinite tests on the same values are
            // what reject NaN here.
            if (phase.OtherChillersStartPercent is < 0 or > 100 || phase.OtherChillersEndPercent is < 0 or > 100
                || !double.IsFinite(phase.OtherChillersStartPercent) || !double.IsFinite(phase.OtherChillersEndPercent))
                Error("InvalidOtherChillerSchedule", $"Phase '{phase.Name}' needs other-chiller outputs from 0 to 100%.");
            // These temperatures are optional. A null value passes, and only a value that is
            // present but not finite is reported.
            if (new[] { phase.CondenserEnteringStartCelsius, phase.CondenserEnteringEndCelsius, phase.AmbientStartCelsius, phase.AmbientEndCelsius }
                .Any(value => value is { } number && !double.IsFinite(number)))
                Error("InvalidPhaseTemperature", $"Phase '{phase.Name}' has a temperature that is not a number.");
        }

        // All phase ids, enabled or not, are collected so that phase names on criteria can be
        // resolved.
        var phaseIds = plan.Phases.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        // Duplicate and blank ids are checked across all criteria, including disabled ones.
        foreach (var duplicate in plan.AcceptanceCriteria.GroupBy(item => item.Id, StringComparer.Ordinal).Where(group => group.Count() > 1 || string.IsNullOrWhiteSpace(group.Key)))
            Error("DuplicateCriterionId", $"Criterion id '{duplicate.Key}' is blank or used more than once.");
        // Limit, phase and signal checks apply only to enabled criteria.
        foreach (var criterion in plan.AcceptanceCriteria.Where(item => item.Enabled))
        {
            if (!double.IsFinite(criterion.RequiredPassPercent) || criterion.RequiredPassPercent is < 0 or > 100
                || criterion.Minimum > criterion.Maximum || criterion.Tolerance < 0)
                Error("InvalidCriterion", $"Criterion '{criterion.Name}' needs a pass percentage from 0 to 100 and consistent limits.");
            // Only the first unknown phase of each criterion is named, and it gives a warning, not
            // an error.
            if (criterion.PhaseIds.FirstOrDefault(id => !phaseIds.Contains(id)) is { } unknownPhase)
                Warning("UnknownCriterionPhase", $"Criterion '{criterion.Name}' names phase '{unknownPhase}', which the plan does not hold.");
            // Only keyed-signal criteria need a signal id.
            if (criterion.Kind != PlantTestCriterionKind.KeyedSystemSignalWithinBand) continue;
            // When availableSignalIds is null, the signal id only has to be non-blank.
            if (string.IsNullOrWhiteSpace(criterion.SignalId))
                Error("InvalidCriterion", $"Criterion '{criterion.Name}' needs a keyed system signal.");
            else if (availableSignalIds is not null && !availableSignalIds.Contains(criterion.SignalId))
                Error("UnknownKeyedCriterionSignal", $"Criterion '{criterion.Name}' reads '{criterion.SignalId}', which this run does not capture.");
        }

        // One condition adds two separate errors with different codes.
        if (plan.InjectionDrafts.Count > 0 && !SupportsScheduledInjections)
        {
            Error("alarm-injection-preflight-unavailable", "This plan schedules alarm/fault injections, but no injection coordinator can check them before the run.");
            Error("InjectionExecutionUnavailable", "This plan schedules alarm/fault injections, but no injection coordinator can execute them.");
        }
        // The sample interval must be above 0 s and at most 60 s, and at least one sample must be
        // kept on screen.
        if (!Positive(plan.Evidence.SampleIntervalSeconds) || plan.Evidence.SampleIntervalSeconds > 60 || plan.Evidence.MaximumUiSamples < 1)
            Error("InvalidEvidenceSettings", "Use a sample interval above 0 and up to 60 s, and keep at least one sample on screen.");

        // Building checks always run. Point mappings are checked only on preflight, and the system
        // design only on preflight with a topology.
        ValidateBuilding(plan, Error, Warning);
        if (preflight) ValidatePointMappings(plan, Error);
        if (preflight && topology is not null) ValidateSystemDesign(plan, topology, Error);
        // Capacity diagnostics from the caller are appended as given, so any error among them also
        // makes the plan invalid.
        if (capacityDiagnostics is not null) diagnostics.AddRange(capacityDiagnostics);
        // Non-finite capacities are reported as 0 so that callers never display NaN or infinity.
        return new PlantTestPlanValidationResult(diagnostics.All(item => item.Severity != PlantTestDiagnosticSeverity.Error),
            double.IsFinite(evaporatorCapacity) ? evaporatorCapacity : 0, difference, double.IsFinite(condenserHeat) ? condenserHeat : 0, diagnostics);
    }

    private static void ValidateBuilding(PlantTestPlan plan, Action<string, string> error, Action<string, string> warning)
    {
        var building = plan.BuildingEnvironment;
        // A disabled or missing building loop adds no diagnostics.
        if (building is null || !building.Enabled) return;
        var design = plan.Design;
        if (!PlantTestBuildingDesignService.HasTemperatureDesign(design))
        {
            // An incomplete machine design is an error only when the building takes its starting
            // values or temperatures from that design.
            if (building.InitializeFromMachineDesign || building.UseMachineDesignTemperatures)
                error(PlantTestDiagnosticCode.BuildingMachineDesignInitializationIncomplete,
                    "Complete the machine design capacity and temperatures before the campus is initialized from them.");
        }
        else
        {
            if (PlantTestBuildingDesignService.ReturnAtOrBelowMachineTarget(building, design))
                warning(PlantTestDiagnosticCode.BuildingInitialReturnBelowMachineLeaving,
                    "The initial campus return is at or below the machine leaving-water design; the controller may see no cooling demand at start.");
            // Each value may differ from the design by up to 0.01 °C. A supply of 6.995 against a
            // 7.0 design passes, while 6.98 warns.
            if (Math.Abs(building.InitialSupplyCelsius - design.EvaporatorLeavingCelsius) > 0.01
                || Math.Abs(building.InitialReturnCelsius - design.EvaporatorEnteringCelsius) > 0.01
                || Math.Abs(building.SupplySetpointCelsius - design.EvaporatorLeavingCelsius) > 0.01)
                warning(PlantTestDiagnosticCode.BuildingSetpointDesignValuesMismatch,
                    "The campus supply, return or supply target differs from the machine design temperatures.");
        }
        // The !(x > 0) form also rejects NaN, and IsFinite on the sum rejects infinity in either
        // value. The machine flow share must be above 0 and at most 100.
        if (!(building.DesignLoadKw > 0) || !(building.FlowKgPerSecond > 0)
            || !double.IsFinite(building.DesignLoadKw + building.FlowKgPerSecond)
            || building.MachineFlowPercent is <= 0 or > 100)
            error("InvalidBuildingEnvironment", "The campus needs a positive design load and flow, and a machine flow share above 0 and up to 100%.");
        // Rejects a volume that is zero, negative, NaN or infinite.
        if (!(building.WaterVolumeM3 > 0) || !double.IsFinite(building.WaterVolumeM3))
            error("InvalidBuildingStorage", "The campus needs a positive stored water volume.");
        // The evaporator ΔT would judge the machine against the whole building's load.
        if (plan.AcceptanceCriteria.Any(item => item.Enabled && item.Kind == PlantTestCriterionKind.EvaporatorDeltaWithinBand))
            error("BuildingAcceptanceRequired", "A shared-building test judges the machine's cooling contribution and the building supply, not the evaporator ΔT; use the building acceptance criteria.");
        // Installed other chillers need their water flow; a step uses its end value for the whole
        // phase, so a step down to zero requests nothing.
        var requesting = plan.Phases.Where(phase => PlantTestBuildingDesignService.RequestsOtherCooling(phase.Interpolation, phase.OtherChillersStartPercent, phase.OtherChillersEndPercent)).ToList();
        // The flow check does not depend on the schedule; installed capacity without flow is
        // always an error.
        if (building.OtherChillersCapacityKw > 0 && !(building.OtherChillersFlowKgPerSecond > 0))
            error("OtherChillerFlowRequired", "The other chillers have a cooling capacity but no water flow; enter or estimate their flow.");
        // Installed chillers that no phase calls on give a warning only.
        if (building.OtherChillersCapacityKw > 0 && requesting.Count == 0)
            warning("OtherChillersScheduledOff", "The other chillers are installed, but no phase asks them for cooling.");
        // The filter ignores the phase itself, so either every requesting phase is warned about,
        // when capacity is not positive, or none is.
        foreach (var phase in requesting.Where(_ => !(building.OtherChillersCapacityKw > 0)))
            warning("OtherChillerCapacityRequired", $"Phase '{phase.Name}' asks the other chillers for cooling, but their capacity is zero, so they deliver none.");
    }

    /// <summary>
    /// Every mapped point must exist; the points the test writes (entering temperatures, flows,
    /// ambient and enable) must accept writes.
    /// </summary>
    private void ValidatePointMappings(PlantTestPlan plan, Action<string, string> error)
    {
        var mappings = plan.PointMappings;
        var waterCooled = plan.CondenserType == PlantTestCondenserType.WaterCooled;
        // Required marks the points that must be mapped. Stimulus marks the points the test
        // writes, which must not be read-only. Only the evaporator entering and leaving
        // temperatures are required here.
        var points = new List<(string Name, string Id, bool Required, bool Stimulus)>
        {
            ("Evaporator entering temperature", mappings.EvaporatorEnteringTemperature, true, true),
            ("Evaporator leaving temperature", mappings.EvaporatorLeavingTemperature, true, false),
            ("Evaporator flow", mappings.EvaporatorFlowPercent, false, true),
            ("Refrigerant level", mappings.RefrigerantLevelPercent, false, false),
            ("Ambient temperature", mappings.AmbientTemperature, false, true),
            ("Enable request", mappings.EnableRequest, false, true),
            ("Chiller ready", mappings.ChillerReady, false, false)
        };
        // Condenser points are added only for a water-cooled plan; only its entering temperature
        // is required.
        if (waterCooled)
        {
            points.Add(("Condenser entering temperature", mappings.CondenserEnteringTemperature, true, true));
            points.Add(("Condenser leaving temperature", mappings.CondenserLeavingTemperature, false, false));
            points.Add(("Condenser flow", mappings.CondenserFlowPercent, false, true));
        }
        foreach (var (name, id, required, stimulus) in points)
        {
            // A blank optional mapping is skipped without a message.
            if (string.IsNullOrWhiteSpace(id))
            {
                if (required) error("InvalidPointMapping", $"{name} has no mapped point.");
                continue;
            }
            // An unknown id stops the checks for that point, so a read-only check never runs on a
            // missing definition.
            if (!_registry.TryGetDefinition(new SystemPointId(id), out var definition))
            {
                error("UnknownPointMapping", $"{name} is mapped to '{id}', which the point registry does not hold.");
                continue;
            }
            // Only a stimulus point is rejected for being read-only; a point that is only read may
            // be read-only.
            if (stimulus && definition.Access == SystemPointAccess.ReadOnly)
            {
                var function = _functions?.GetFunction(definition);
                error("ReadOnlyStimulus", $"{name} is written by the test, but '{id}'{(string.IsNullOrWhiteSpace(function) ? "" : $" ({function})")} is read-only.");
            }
        }
    }

    /// <summary>The plan's design must have been applied to the activated system project; a cooling capacity only where the test calibrates it.</summary>
    private static void ValidateSystemDesign(PlantTestPlan plan, ProjectPlantTopologyDefinition topology, Action<string, string> error)
    {
        var design = plan.Design;
        // The !(x > 0) form treats a NaN or missing capacity like zero. A system without a
        // capacity is an error only when the test's sizing asks to calibrate the cooling capacity.
        if (!(topology.DesignCoolingCapacityKw > 0))
        {
            if (design.Sizing?.CalibrateCoolingCapacity == true)
                error("SystemCoolingDesignNotApplied", "The activated system holds no design cooling capacity; apply the test design to the system first.");
        }
        else if (Math.Abs(topology.DesignCoolingCapacityKw - design.FullLoadCapacityKw) > Math.Max(0.01, design.FullLoadCapacityKw * 0.01))
            error("SystemCoolingDesignMismatch", $"The activated system is designed for {topology.DesignCoolingCapacityKw:0.#} kW, the test for {design.FullLoadCapacityKw:0.#} kW.");
        // A missing sizing or missing fan power gives 0, which skips the fan check.
        var fanPower = design.Sizing?.FanPowerKw ?? 0;
        // Same tolerance as the capacity check: the larger of 0.01 kW and 1%. With 50 kW of fan
        // power, banks summing to 50.4 kW pass and 50.6 kW fail.
        if (fanPower > 0 && Math.Abs(topology.FanBanks.Sum(bank => bank.RatedBankPowerKw) - fanPower) > Math.Max(0.01, fanPower * 0.01))
            error("SystemFanDesignNotApplied", "The activated fan banks do not carry the test's fan power; apply the test design to the system first.");
    }
}
