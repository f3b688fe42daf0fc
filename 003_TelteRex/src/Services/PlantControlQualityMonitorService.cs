/*
 * Keeps a trend-monitor definition for a plant control system and records time-stamped samples of
 * its enabled points after integration cycles. Definitions come from CreateRecommended over
 * topology and graph. They can be extended with a validated test plan and with carried-over user
 * preferences. Load and rebuilds check them with Validate before they replace the live one. Cycle
 * samples go into per-point lists trimmed to the display window, and Snapshot slices those lists
 * to derive per-group command-to-proof delay, response time, overshoot and out-of-limit durations.
 * One lock guards the definition, the history and the activation flag, and DefinitionChanged is
 * raised only after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class PlantControlQualityMonitorService : IDisposable
{
    /// <summary>
    /// Upper bound in seconds for both the display window and sample retention. SetWindowSeconds,
    /// Validate, Snapshot and the pruning in OnCycleCompleted all reject or clamp against it, with
    /// 5 s as the matching lower bound.
    /// </summary>
    private const double MaximumRetentionSeconds = 3600d;

    /// <summary>
    /// Single lock guarding _current, _samples and _awaitingActivation. Public calls and both event
    /// handlers take it, so readers never see a half-replaced definition.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Recorded history, keyed by monitor point Id with ordinal comparison. Each list is in append
    /// order of cycle timestamps, so First is the oldest sample and Last the newest, which both
    /// pruning and Snapshot rely on.
    /// </summary>
    private readonly Dictionary<string, LinkedList<PlantMonitorSample>> _samples = new(StringComparer.Ordinal);
    private readonly SystemPointRegistry _registry;
    private readonly SystemSignalRegistry? _systemSignals;
    private readonly SystemIntegrationRuntimeService _runtime;
    private readonly ReusableIntegrationRuntimeService _reusableRuntime;
    private readonly PlantIntegrationTopologyService _topology;
    private readonly VisualIntegrationGraphService _graph;
    /// <summary>
    /// The live definition. The setters mutate it in place under the lock, and it is handed out
    /// only as a copy through Current.
    /// </summary>
    private ProjectControlQualityMonitorDefinition _current;
    /// <summary>
    /// Deep copy of the last plan whose configuration produced no error diagnostics.
    /// ResetToRecommended replays it, and it is cleared when the active plan signature changes or a
    /// definition is loaded.
    /// </summary>
    private PlantTestPlan? _validatedTest;
    /// <summary>
    /// Cached snapshot of the activated graph document. OnActiveTopologyChanged refreshes it, and
    /// ConfigureActiveMonitor fills it lazily.
    /// </summary>
    private VisualIntegrationGraphDocument? _activeGraph;
    /// <summary>
    /// True while the graph is not active or a loaded definition has not yet been matched to an
    /// activation. While it is set, cycles record nothing, LatestObservations returns empty sample
    /// arrays and Snapshot reports an activation message.
    /// </summary>
    private bool _awaitingActivation;
    private bool _disposed;

    /// <summary>
    /// Wires the monitor to its collaborators, builds an initial recommended definition and
    /// subscribes to cycle and activation events. Dispose removes these two subscriptions.
    /// </summary>
    public PlantControlQualityMonitorService(
        SystemPointRegistry registry,
        SystemIntegrationRuntimeService runtime,
        ReusableIntegrationRuntimeService reusableRuntime,
        PlantIntegrationTopologyService topology,
        VisualIntegrationGraphService graph,
        SystemSignalRegistry? systemSignals = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _systemSignals = systemSignals;
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _reusableRuntime = reusableRuntime ?? throw new ArgumentNullException(nameof(reusableRuntime));
        _topology = topology ?? throw new ArgumentNullException(nameof(topology));
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        // Uses the draft snapshot, not the active one, so the monitor has lanes to show before
        // anything is activated.
        _current = CreateRecommended(_topology.Current, _graph.GetDraftSnapshot());
        // Any lifecycle state other than Active leaves the monitor waiting, so no samples are
        // recorded until an activation matches or rebuilds the definition.
        _awaitingActivation = _graph.State != VisualGraphLifecycleState.Active;
        // Both handlers take _syncRoot before touching shared state, because they run on whichever
        // thread raises these events.
        _runtime.CycleCompleted += OnCycleCompleted;
        _topology.ActiveTopologyChanged += OnActiveTopologyChanged;
    }

    /// <summary>
    /// Every raise in this class happens after the lock has been released, so subscribers run
    /// without holding the monitor lock. ClearHistory does not raise it.
    /// </summary>
    public event EventHandler? DefinitionChanged;

    /// <summary>
    /// Returns a fresh normalized copy taken under the lock, so callers can edit the result without
    /// affecting the live definition.
    /// </summary>
    public ProjectControlQualityMonitorDefinition Current
    {
        get { lock (_syncRoot) return Clone(_current); }
    }

    /// <summary>
    /// Builds a definition that includes the plan's test lanes and activates it when it validates.
    /// The plan is remembered only when no error diagnostics come back. A JSON round trip creates a
    /// separate object, so later edits to the caller's plan do not change what ResetToRecommended
    /// replays.
    /// </summary>
    public IReadOnlyList<PlantTopologyDiagnostic> ConfigureForValidatedTest(PlantTestPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var diagnostics = ConfigureActiveMonitor(plan, preservePreferences: true);
        // An empty list also counts as success here. That includes the early return taken when the
        // monitor is already configured for this plan and signature.
        if (!diagnostics.Any(item => item.Severity == PlantTopologyDiagnosticSeverity.Error))
            _validatedTest = System.Text.Json.JsonSerializer.Deserialize<PlantTestPlan>(
                System.Text.Json.JsonSerializer.Serialize(plan));
        return diagnostics;
    }

    /// <summary>
    /// Values that are not finite or fall outside 5–3600 s are ignored silently; for example, 2 or
    /// 7200 leave the window unchanged. An accepted value is flagged UserWindow, so
    /// CopyDisplayPreferences carries it into rebuilt definitions. No history is dropped: Snapshot
    /// slices by the new window at once, and pruning uses it from the next cycle.
    /// </summary>
    public void SetWindowSeconds(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds is < 5 or > MaximumRetentionSeconds)
            return;
        lock (_syncRoot)
        {
            _current.WindowSeconds = seconds;
            _current.UserWindow = true;
        }
        DefinitionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Unknown Ids and no-op changes return without raising DefinitionChanged. Disabling discards
    /// that point's history at once. Re-enabling starts a fresh lane on the next cycle, because
    /// OnCycleCompleted samples only enabled points.
    /// </summary>
    public void SetPointEnabled(string id, bool enabled)
    {
        lock (_syncRoot)
        {
            // Searches all groups and takes the first point with a matching Id, using ordinal
            // string equality.
            var point = _current.Groups.SelectMany(item => item.Points).FirstOrDefault(item => item.Id == id);
            if (point is null || point.Enabled == enabled)
                return;

            point.Enabled = enabled;
            if (!enabled)
                _samples.Remove(id);
        }
        DefinitionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Chooses which monitor definition to store with a draft: the live one, a staged draft, or a
    /// fresh recommendation. The live definition is validated against the draft graph. It is kept
    /// unless all of its errors are references to modules or graph nodes that the draft graph
    /// lacks.
    /// </summary>
    internal ProjectControlQualityMonitorDefinition CaptureForDraft(
        ProjectPlantTopologyDefinition topology,
        VisualIntegrationGraphDocument graph,
        ProjectControlQualityMonitorDefinition? staged)
    {
        // Preserve the runtime's last complete plan activation.
        var active = Current;
        var activeErrors = Validate(active, graph)
            .Where(item => item.Severity == PlantTopologyDiagnosticSeverity.Error)
            .ToArray();

        // For example, errors [UnknownMonitorGraphNode] alone fall through to the choices below.
        // Errors [InvalidMonitorRange, UnknownMonitorModule] return the live copy, because one
        // error is of another kind. No errors also return the live copy.
        if (activeErrors.Length == 0 || activeErrors.Any(item =>
            item.Code is not "UnknownMonitorModule" and not "UnknownMonitorGraphNode"))
            return active;

        // A staged Monitor draft wins only when the runtime still has
        // no complete configuration.
        if (staged is { Groups.Count: > 0 })
            return Clone(staged);

        // The recommendation is rebuilt for the draft topology and graph. It keeps the user
        // window, enable flags and user ranges from the live copy wherever point Ids and units
        // still match.
        var recommended = CreateRecommended(topology, graph);
        CopyDisplayPreferences(active, recommended);
        return recommended;
    }

    /// <summary>
    /// Runs on each activation. If the live definition was built for the newly active signature,
    /// for example one loaded from a saved project, only the waiting flag is cleared, so recording
    /// starts with the existing lanes. Otherwise the remembered test no longer applies: it is
    /// dropped and the monitor is rebuilt from the new active graph.
    /// </summary>
    private void OnActiveTopologyChanged(object? sender, ProjectPlantTopologyDefinition topology)
    {
        // Refreshed before ConfigureActiveMonitor runs, so its ??= reuses this snapshot rather
        // than an older cached one.
        _activeGraph = _graph.GetActiveDocumentSnapshot();
        var current = Current;
        if (_activeGraph is not null && current.ActivePlanSignature == _graph.ActiveSignature)
        {
            lock (_syncRoot)
                _awaitingActivation = false;
            DefinitionChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        _validatedTest = null;
        // The diagnostics from this rebuild are discarded. If the rebuild fails, the previous
        // definition and the waiting flag stay as they were.
        ConfigureActiveMonitor(null, preservePreferences: true);
    }

    /// <summary>
    /// Rebuild path shared by ConfigureForValidatedTest, ResetToRecommended and activation changes.
    /// It refuses to run without an active signature and graph, and skips the rebuild when nothing
    /// relevant changed. Otherwise it builds a candidate from the recommendation, the registered
    /// compressor points, the optional test group and the optional preserved preferences. The
    /// candidate is validated against the active graph and swapped in, with history trimmed, only
    /// on success.
    /// </summary>
    private IReadOnlyList<PlantTopologyDiagnostic> ConfigureActiveMonitor(PlantTestPlan? plan, bool preservePreferences)
    {
        // The value "none" is treated the same as a blank signature, meaning nothing has been
        // activated.
        if (string.IsNullOrWhiteSpace(_graph.ActiveSignature) || _graph.ActiveSignature == "none")
            return new[] { new PlantTopologyDiagnostic(PlantTopologyDiagnosticSeverity.Error,
                "MonitorActivationRequired", "Activate the System Project before configuring its Monitor trends.", "DesignBasisSection") };
        _activeGraph ??= _graph.GetActiveDocumentSnapshot();
        if (_activeGraph is null)
            return new[] { new PlantTopologyDiagnostic(PlantTopologyDiagnosticSeverity.Error,
                "MonitorActiveGraphMissing", "The activated system graph is unavailable.", "DesignBasisSection") };

        var graph = _activeGraph;
        var previous = Current;
        // An empty hash stands for no plan, so the skip check below compares it with the hash
        // stored in the previous definition.
        var hash = plan is null ? string.Empty : PlantTestPlanService.ComputeHash(plan);
        var topology = _topology.Active;
        // When the topology defines a protocol enable, the enable lane reads the protocol signal
        // instead of the plan's mapped point. TryReadSystemPoint has a matching special case for
        // that signal id.
        var enablePoint = topology.ProtocolEnable is not null ? ModuleEnableTcpEndpoint.Signal.Value
            : plan?.PointMappings.EnableRequest;
        // Skip check: the current definition is kept, and no event is raised, when preferences are
        // preserved, the signature and test hash are unchanged and the monitor is not waiting.
        // When a plan is given, its existing test-enable lane must also be bound to the same
        // enable point. ResetToRecommended passes false and so never takes this shortcut.
        if (preservePreferences && previous.ActivePlanSignature == _graph.ActiveSignature
            && previous.ValidatedTestHash == hash && !_awaitingActivation
            && (plan is null || previous.Groups.SelectMany(g => g.Points).FirstOrDefault(p => p.Id == "test-enable")?.SystemPointId == enablePoint))
            return Array.Empty<PlantTopologyDiagnostic>();
        var candidate = CreateRecommended(topology, graph);
        // Stamped on the candidate so the skip check and OnActiveTopologyChanged can recognize a
        // definition built for this activation.
        candidate.ActivePlanSignature = _graph.ActiveSignature;
        // Must run after CreateRecommended, because it only extends compressor-inputs groups that
        // the recommendation already created.
        AddRegisteredCompressorPoints(candidate);
        if (plan is not null) AddValidatedTest(candidate, plan, graph, enablePoint!);
        // Runs after the test group is added, so user ranges and enable flags on test lanes with
        // the same Id and unit survive. A user-set window also overrides the window
        // AddValidatedTest picked.
        if (preservePreferences)
            CopyDisplayPreferences(previous, candidate);

        // Validation uses the active graph, not the draft. On any error nothing is committed and
        // the diagnostics are returned to the caller.
        var diagnostics = Validate(candidate, graph);
        if (diagnostics.Any(item => item.Severity == PlantTopologyDiagnosticSeverity.Error))
            return diagnostics;
        lock (_syncRoot)
        {
            // A point keeps its history only if an old point has the same Id, graph node, system
            // point, reference value and display range. Stored samples carry values normalized to
            // the old range and source.
            var retained = candidate.Groups.SelectMany(g => g.Points)
                .Where(point => previous.Groups.SelectMany(item => item.Points).Any(old =>
                    old.Id == point.Id && old.GraphNodeId == point.GraphNodeId && old.SystemPointId == point.SystemPointId
                    && old.ReferenceValue == point.ReferenceValue && old.Minimum == point.Minimum && old.Maximum == point.Maximum))
                .Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
            // A change of active plan signature discards all history, including history for points
            // that matched above.
            foreach (var inactive in _samples.Keys.Where(id => !retained.Contains(id) || previous.ActivePlanSignature != candidate.ActivePlanSignature).ToArray())
                _samples.Remove(inactive);
            _current = candidate;
            // Clearing the flag on success lets recording begin with the next cycle.
            _awaitingActivation = false;
        }
        DefinitionChanged?.Invoke(this, EventArgs.Empty);
        return diagnostics;
    }

    /// <summary>
    /// Carries user choices from an old definition into a rebuilt one. The window is copied only
    /// when the user set it. Points are matched by Id and must have an equal UnitId. For a match,
    /// the enabled flag is always copied, and the range only when UserRange marks it as user-set. A
    /// point whose unit changed keeps the new defaults.
    /// </summary>
    private static void CopyDisplayPreferences(
        ProjectControlQualityMonitorDefinition previous,
        ProjectControlQualityMonitorDefinition candidate)
    {
        if (previous.UserWindow)
        {
            candidate.WindowSeconds = previous.WindowSeconds;
            candidate.UserWindow = true;
        }
        var oldPoints = previous.Groups.SelectMany(item => item.Points)
            .ToDictionary(item => item.Id, StringComparer.Ordinal);
        foreach (var point in candidate.Groups.SelectMany(item => item.Points))
        {
            if (!oldPoints.TryGetValue(point.Id, out var old) || old.UnitId != point.UnitId)
                continue;
            point.Enabled = old.Enabled;
            if (old.UserRange)
            {
                point.Minimum = old.Minimum;
                point.Maximum = old.Maximum;
                point.UserRange = true;
            }
        }
    }

    /// <summary>
    /// Adds lanes for catalog signals that have an Output node in the graph, grouped by owning
    /// object. It then adds one group per compressor for that compressor's SystemPoint nodes. A
    /// graph node already referenced by an existing lane, or taken earlier in this method, is
    /// skipped.
    /// </summary>
    private static void AddCanonicalPlantGroups(
        ProjectControlQualityMonitorDefinition result,
        ProjectPlantTopologyDefinition topology,
        VisualIntegrationGraphDocument graph)
    {
        var signals = PlantSystemSignalCatalogService.BuildSignals(topology);
        var referenced = result.Groups.SelectMany(item => item.Points)
            .Select(item => item.GraphNodeId).ToHashSet(StringComparer.Ordinal);
        var owners = PlantSystemSignalCatalogService.BuildObjects(topology)
            .ToDictionary(item => item.Id.Value, item => item.DisplayName);
        // Sums RatedCapacityKw over every graph node that carries it and floors the result at 1,
        // so the kW scale is never zero. For example, two 400 kW contributions give 800 and a kW
        // lane maximum of 960.
        var maximumCapacity = Math.Max(1, graph.Nodes.Sum(node =>
            node.Parameters.TryGetValue("RatedCapacityKw", out var value) ? value : 0));
        // Same approach for mass flow: total compressor design main-liquid flow, floored at 1,
        // later scaled by 1.5.
        var maximumFlow = Math.Max(1, topology.Compressors.Sum(item => item.MainLiquidDesignMassFlowKgPerSecond));
        foreach (var signal in signals)
        {
            var node = graph.Nodes.FirstOrDefault(item =>
                item.Kind == VisualGraphNodeKind.Output && item.SystemPointId == signal.Id.Value);
            // Takes the first Output node bound to the signal. Because referenced.Add returns
            // false for a node already taken, the first claim on a node wins.
            if (node is null || !referenced.Add(node.Id))
                continue;
            var ownerId = signal.OwnerId.Value;
            // One group per owner, created on first use. It is named after the owner's display
            // name, or the raw owner id when the catalog has no name.
            var groupId = "canonical-" + ownerId;
            var group = result.Groups.FirstOrDefault(item => item.Id == groupId);
            if (group is null)
            {
                group = new(){ Id = groupId, DisplayName = owners.GetValueOrDefault(ownerId, ownerId) };
                result.Groups.Add(group);
            }
            var unit = signal.EngineeringUnit.Id;
            var boolean = signal.DataType == SystemPointDataType.Boolean;
            // Default scale before the unit overrides below: 0–1 for booleans and 0–100 for
            // everything else.
            var minimum = 0d;
            var maximum = boolean ? 1d : 100d;
            if (unit == EngineeringUnits.Kilowatt.Id)
                maximum = maximumCapacity * 1.2;
            else if (unit == EngineeringUnits.KilogramsPerSecond.Id)
            {
                maximum = maximumFlow * 1.5;
                // Net and residual flows can go negative, so their range is made symmetric; for
                // example, a total flow of 2 kg/s gives −3 to 3.
                if (signal.Id.Value.Contains("net-mass-flow") || signal.Id.Value.Contains("residual"))
                    minimum = -maximum;
            }
            else if (unit == EngineeringUnits.DegreesCelsius.Id)
            {
                minimum = -20;
                maximum = 80;
            }
            else if (unit == "kg")
                maximum = 200;
            else if (unit == "ratio")
                maximum = 10;
            // Signals under an enabled condenser level's id prefix get that level's own scale
            // instead of the plant-wide one. For example, a 0.4 kg/s design flow gives a 0.6
            // maximum (−0.6 to 0.6 for signed signals), and a 50 kg span gives 60 kg. Floors of
            // 0.1 kg/s and 1 kg keep these ranges positive.
            foreach (var circuit in topology.Circuits)
            {
                foreach (var level in circuit.CondenserLevels.Where(item => item.Enabled))
                {
                    // The location and side are lowercased and the comparison is ordinal, so a
                    // signal id must use the same lowercase form to match.
                    var prefix = $"system/circuits/{circuit.Number}/{level.MonitoringLocation.ToLowerInvariant()}/levels/{level.Side.ToLowerInvariant()}/";
                    if (!signal.Id.Value.StartsWith(prefix, StringComparison.Ordinal))
                        continue;
                    if (unit == EngineeringUnits.KilogramsPerSecond.Id)
                    {
                        maximum = Math.Max(0.1, level.DesignMassFlowKgPerSecond * 1.5);
                        if (minimum < 0d) minimum = -maximum;
                    }
                    else if (unit == "kg")
                        maximum = Math.Max(1d, level.EffectiveLiquidMassSpanKg * 1.2);
                }
            }
            // The "canonical:" prefix keeps these Ids apart from the "group:node" Ids built by
            // CreateRecommended and from the test lane Ids.
            group.Points.Add(new ProjectMonitorPointDefinition
            {
                Id = "canonical:" + signal.Id.Value,
                DisplayName = signal.DisplayName,
                GraphNodeId = node.Id,
                SystemPointId = signal.Id.Value,
                SourceKind = "GraphNode",
                SemanticRole = boolean ? "Proof" : "Process",
                SignalType = boolean ? ReusableSignalType.Boolean : ReusableSignalType.Number,
                UnitId = unit,
                Minimum = minimum,
                Maximum = maximum
            });
        }
        // Each compressor group picks up SystemPoint nodes whose id lies under the compressor's
        // stable device id. Empty groups are dropped, which also leaves
        // AddRegisteredCompressorPoints nothing to extend for that compressor.
        foreach (var compressor in topology.Compressors)
        {
            var group = new ProjectMonitorGroupDefinition
            {
                Id = $"compressor-inputs-{compressor.Number}",
                DisplayName = $"Compressor {compressor.Number}"
            };
            foreach (var node in graph.Nodes.Where(item => item.Kind == VisualGraphNodeKind.SystemPoint
                && (item.SystemPointId?.StartsWith(compressor.StableDeviceId + "/points/", StringComparison.Ordinal) ?? false)))
            {
                if (!referenced.Add(node.Id)) continue;
                group.Points.Add(new ProjectMonitorPointDefinition
                {
                    Id = "compressor:" + node.Id,
                    DisplayName = node.DisplayName,
                    GraphNodeId = node.Id,
                    SystemPointId = node.SystemPointId,
                    SemanticRole = "Process",
                    Minimum = 0,
                    Maximum = 100,
                    UnitId = node.UnitId ?? "unitless"
                });
            }
            if (group.Points.Count > 0)
                result.Groups.Add(group);
        }
    }

    /// <summary>
    /// For each active compressor that already has a compressor-inputs group, adds up to four
    /// measured points read directly from the point registry. Points already present or not
    /// registered are skipped. The fixed maxima are display scales only: 50000 for speed, 500 for
    /// power and 400 for the two pressures.
    /// </summary>
    private void AddRegisteredCompressorPoints(ProjectControlQualityMonitorDefinition definition)
    {
        foreach (var compressor in _topology.Active.Compressors)
        {
            var group = definition.Groups.FirstOrDefault(item => item.Id == $"compressor-inputs-{compressor.Number}");
            if (group is null) continue;
            foreach (var suffix in new[] { "ActualPower", "SpeedFromDemand", "SuctionPressure", "DischargePressure" })
            {
                var id = compressor.StableDeviceId + "/points/" + suffix;
                if (group.Points.Any(item => item.SystemPointId == id)) continue;
                if (!_registry.TryGetDefinition(new SystemPointId(id), out var definitionPoint)) continue;
                group.Points.Add(new ProjectMonitorPointDefinition
                {
                    Id = "compressor-measured:" + id,
                    DisplayName = $"C{compressor.Number} {definitionPoint.DisplayName}",
                    SourceKind = "SystemPoint",
                    SystemPointId = id,
                    UnitId = definitionPoint.EngineeringUnit?.Id ?? "unitless",
                    Minimum = 0,
                    Maximum = suffix switch { "SpeedFromDemand" => 50000, "ActualPower" => 500, _ => 400 }
                });
            }
        }
    }

    /// <summary>
    /// Records the plan's hash, name and phase schedule, and puts a validated-test group first in
    /// the definition. Lanes mapped to plan points get display ranges from the design values, and
    /// design figures become flat Reference lanes. Acceptance criteria then attach notes and test
    /// bands to the lanes they judge.
    /// </summary>
    private static void AddValidatedTest(
        ProjectControlQualityMonitorDefinition definition,
        PlantTestPlan plan,
        VisualIntegrationGraphDocument graph,
        string enablePoint)
    {
        definition.ValidatedTestHash = PlantTestPlanService.ComputeHash(plan);
        definition.ValidatedTestName = plan.Name;
        // For example, phases Start of 30 s and Hold of 120 s give "Start (30 s) → Hold (120 s)".
        definition.TestSchedule = string.Join(" → ", plan.Phases.Select(item => $"{item.Name} ({item.DurationSeconds:0.#} s)"));

        // Retain at least the largest validated phase and settling duration.
        definition.WindowSeconds = Math.Clamp(Math.Max(60, Math.Max(
            plan.Phases.DefaultIfEmpty().Max(item => item?.DurationSeconds ?? 60),
            plan.AcceptanceCriteria.Where(item => item.Enabled).DefaultIfEmpty().Max(item => item?.SettlingSeconds * 2 ?? 60))), 5, MaximumRetentionSeconds);
        // Worked example: a longest phase of 600 s and a settling of 200 s (doubled to 400) give
        // 600, which rounds up to the 900 s preset. With no phases and no enabled criteria, each
        // term defaults to 60. The clamp above keeps the value at or below 3600, so First always
        // finds a preset.
        definition.WindowSeconds = new[] { 60, 300, 900, 1800, MaximumRetentionSeconds }
            .First(value => value >= definition.WindowSeconds);

        var group = new ProjectMonitorGroupDefinition { Id = "validated-test", DisplayName = "Validated Plant Test" };
        definition.Groups.Insert(0, group);
        // Returns the point even when the plan leaves the mapping blank, but adds it to the group
        // only when there is a point id. Notes that criteria later write onto an unattached point
        // are therefore never shown.
        ProjectMonitorPointDefinition Add(string id, string name, string pointId, string unit,
            double minimum, double maximum)
        {
            var added = new ProjectMonitorPointDefinition
            {
                Id = id, DisplayName = name, SourceKind = "SystemPoint", SystemPointId = pointId, UnitId = unit,
                Minimum = minimum, Maximum = maximum, SignalType = unit == "boolean" ? ReusableSignalType.Boolean : ReusableSignalType.Number
            };
            if (!string.IsNullOrWhiteSpace(pointId))
                group.Points.Add(added);
            return added;
        }
        // A reference lane holds a constant design value, with a range from 0 to 120% of it,
        // floored at 1; for example, 500 kW gives 0–600.
        void Reference(string id, string name, double value, string unit)
            => group.Points.Add(new ProjectMonitorPointDefinition
            {
                Id = id, DisplayName = name, SourceKind = "Reference", ReferenceValue = value,
                UnitId = unit, Minimum = 0, Maximum = Math.Max(1, value * 1.2),
                TestNotes = "Design reference; operating values are shown in the system signal lanes."
            });
        Reference("test-design-capacity", "Design cooling capacity", plan.Design.FullLoadCapacityKw, "kW");
        Reference("test-design-evap-flow", "Design evaporator water flow", plan.Design.EvaporatorFlowKgPerSecond, "kg_s");
        if (plan.CondenserType == PlantTestCondenserType.WaterCooled)
            Reference("test-design-cond-flow", "Design condenser water flow", plan.Design.CondenserFlowKgPerSecond, "kg_s");
        // Evaporator temperature lanes span the design temperatures ±5 K; for example, 12 °C
        // entering and 7 °C leaving give 2 to 17.
        var temperatureMinimum = Math.Min(plan.Design.EvaporatorLeavingCelsius, plan.Design.EvaporatorEnteringCelsius) - 5;
        var temperatureMaximum = Math.Max(plan.Design.EvaporatorLeavingCelsius, plan.Design.EvaporatorEnteringCelsius) + 5;
        var entering = Add("test-ewt", "Evaporator entering water",
            plan.PointMappings.EvaporatorEnteringTemperature,
            "degC", temperatureMinimum, temperatureMaximum);
        var leaving = Add("test-lwt", "Evaporator leaving water",
            plan.PointMappings.EvaporatorLeavingTemperature,
            "degC", temperatureMinimum, temperatureMaximum);
        leaving.TestTarget = plan.Design.EvaporatorLeavingCelsius;
        leaving.SemanticRole = "Response";
        // A flat target lane at the design leaving temperature, on the same scale as the
        // leaving-water lane. Together they form the Target/Response pair that CalculateMetrics
        // uses for response time and overshoot in this group.
        group.Points.Add(new ProjectMonitorPointDefinition
        {
            Id = "test-lwt-target",
            DisplayName = "Test leaving-water target",
            SourceKind = "Reference",
            ReferenceValue = plan.Design.EvaporatorLeavingCelsius,
            SemanticRole = "Target",
            UnitId = "degC",
            Minimum = temperatureMinimum,
            Maximum = temperatureMaximum
        });
        // The lane is in percent with a 0–110 scale, so the display name carries the design flow
        // that 100% represents.
        var evaporatorFlow = Add("test-evap-flow",
            $"Evaporator flow · 100% = {plan.Design.EvaporatorFlowKgPerSecond:0.###} kg/s",
            plan.PointMappings.EvaporatorFlowPercent,
            "percent", 0, 110);
        var level = Add("test-level", "Test refrigerant level",
            plan.PointMappings.RefrigerantLevelPercent, "percent", 0, 100);
        ProjectMonitorPointDefinition? condenserDelta = null;
        // Water-cooled plans get condenser water lanes; other plans get an ambient lane spanning
        // the design ambient ±15 K.
        if (plan.CondenserType == PlantTestCondenserType.WaterCooled)
        {
            var condenserMinimum = Math.Min(plan.Design.CondenserEnteringCelsius, plan.Design.CondenserLeavingCelsius) - 5;
            var condenserMaximum = Math.Max(plan.Design.CondenserEnteringCelsius, plan.Design.CondenserLeavingCelsius) + 5;
            Add("test-cond-ewt", "Condenser entering water",
                plan.PointMappings.CondenserEnteringTemperature,
                "degC", condenserMinimum, condenserMaximum);
            // Only the condenser leaving-water lane is kept, as the lane that condenser ΔT
            // criteria annotate.
            condenserDelta = Add("test-cond-lwt", "Condenser leaving water",
                plan.PointMappings.CondenserLeavingTemperature,
                "degC", condenserMinimum, condenserMaximum);
            Add("test-cond-flow",
                $"Condenser flow · 100% = {plan.Design.CondenserFlowKgPerSecond:0.###} kg/s",
                plan.PointMappings.CondenserFlowPercent,
                "percent", 0, 110);
        }
        else
            Add("test-ambient", "Ambient temperature", plan.PointMappings.AmbientTemperature,
                "degC", plan.Design.AmbientCelsius - 15, plan.Design.AmbientCelsius + 15);
        var ready = Add("test-ready", "Chiller ready", plan.PointMappings.ChillerReady, "boolean", 0d, 1d);
        // Uses the enable point chosen in ConfigureActiveMonitor. The skip check there looks up
        // this lane by its Id "test-enable".
        var enableSignal = Add("test-enable", "Test enable request", enablePoint, "boolean", 0d, 1d);
        ready.SemanticRole = "Proof";
        enableSignal.SemanticRole = "Command";
        // Each enabled criterion maps to a lane by its kind. A keyed criterion searches every lane
        // already in the definition for one whose system point, or whose graph node's system
        // point, equals the criterion's signal. Criteria without a matching lane are skipped.
        foreach (var criterion in plan.AcceptanceCriteria.Where(item => item.Enabled))
        {
            ProjectMonitorPointDefinition? target = criterion.Kind switch
            {
                PlantTestCriterionKind.LeavingTemperatureWithinBand => leaving,
                PlantTestCriterionKind.EvaporatorFlowWithinDesignBand => evaporatorFlow,
                PlantTestCriterionKind.RefrigerantLevelWithinBand => level,
                PlantTestCriterionKind.StartupReadyWithinSeconds => ready,
                PlantTestCriterionKind.EvaporatorDeltaWithinBand => entering,
                PlantTestCriterionKind.CondenserDeltaWithinBand => condenserDelta,
                PlantTestCriterionKind.KeyedSystemSignalWithinBand => definition.Groups.SelectMany(item => item.Points).FirstOrDefault(point =>
                    point.SystemPointId == criterion.SignalId
                    || graph.Nodes.Any(node => node.Id == point.GraphNodeId && node.SystemPointId == criterion.SignalId)),
                _ => null
            };
            if (target is null)
                continue;
            var phases = criterion.PhaseIds.Count == 0 ? "all phases" : string.Join(", ", criterion.PhaseIds);
            // Notes accumulate, so a lane judged by several criteria lists each of them in order.
            target.TestNotes += $"{criterion.Name}: phases {phases}; settling {criterion.SettlingSeconds:0.#} s; load ≥ {criterion.MinimumLoadPercent:0.#}%; required {criterion.RequiredPassPercent:0.#}%. ";
            if (criterion.Kind is PlantTestCriterionKind.EvaporatorDeltaWithinBand or PlantTestCriterionKind.CondenserDeltaWithinBand)
                target.TestNotes += $"ΔT follows load/flow; tolerance ±{criterion.Tolerance ?? 0:0.###} K. ";
            else if (criterion.Kind == PlantTestCriterionKind.LeavingTemperatureWithinBand)
            {
                // The band is the design leaving temperature ± tolerance; for example, 7 °C with a
                // tolerance of 0.5 gives 6.5 to 7.5. A missing tolerance collapses the band to the
                // design value.
                var minimum = plan.Design.EvaporatorLeavingCelsius - (criterion.Tolerance ?? 0);
                var maximum = plan.Design.EvaporatorLeavingCelsius + (criterion.Tolerance ?? 0);
                // Only the first band-setting criterion for a lane fills TestMinimum and
                // TestMaximum; later ones add notes only.
                if (target.TestMinimum is null && target.TestMaximum is null)
                {
                    target.TestMinimum = minimum; target.TestMaximum = maximum;
                }
                target.TestNotes += $"Band {minimum:0.###} to {maximum:0.###} degC. ";
            }
            else if (criterion.Kind is PlantTestCriterionKind.EvaporatorFlowWithinDesignBand
                or PlantTestCriterionKind.RefrigerantLevelWithinBand or PlantTestCriterionKind.KeyedSystemSignalWithinBand)
            {
                if (target.TestMinimum is null && target.TestMaximum is null)
                {
                    target.TestMinimum = criterion.Minimum; target.TestMaximum = criterion.Maximum;
                }
                // An open bound appears in the notes as −∞ or +∞ and is left null in the band.
                target.TestNotes += $"Band {criterion.Minimum?.ToString("0.###") ?? "−∞"} to {criterion.Maximum?.ToString("0.###") ?? "+∞"} {target.UnitId}. ";
            }
        }
    }

    /// <summary>
    /// Drops all recorded samples but keeps the definition, and raises no DefinitionChanged.
    /// </summary>
    public void ClearHistory()
    {
        lock (_syncRoot) _samples.Clear();
    }

    /// <summary>
    /// Changes only a lane's display scale; its test band is untouched. The lane's history is
    /// discarded because stored samples carry values normalized to the old range. The UserRange
    /// flag lets CopyDisplayPreferences keep the range through rebuilds while the unit is
    /// unchanged. A minimum of 5 with a maximum of 5 is rejected.
    /// </summary>
    public bool UpdateRange(string pointId, double minimum, double maximum, out string message)
    {
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || maximum <= minimum)
        {
            message = "Display maximum must be greater than the finite minimum.";
            return false;
        }
        lock (_syncRoot)
        {
            var point = _current.Groups.SelectMany(item => item.Points)
                .FirstOrDefault(item => string.Equals(item.Id, pointId, StringComparison.Ordinal));
            if (point is null)
            {
                message = $"Monitor point '{pointId}' was not found.";
                return false;
            }
            point.Minimum = minimum;
            point.Maximum = maximum;
            point.UserRange = true;
            _samples.Remove(point.Id);
        }
        DefinitionChanged?.Invoke(this, EventArgs.Empty);
        message = "Display range updated. Test acceptance limits are unchanged. Save the project to retain the range.";
        return true;
    }

    /// <summary>
    /// Replaces the definition with a saved one, or with a fresh recommendation when the saved one
    /// is null or has no groups. The result is normalized and validated against the draft graph,
    /// and nothing changes on error. On success, history and the remembered test are cleared. The
    /// monitor then waits unless the graph is active, and a later activation with a matching stored
    /// signature adopts it unchanged.
    /// </summary>
    public IReadOnlyList<PlantTopologyDiagnostic> Load(ProjectControlQualityMonitorDefinition? definition)
    {
        var graph = _graph.GetDraftSnapshot();
        var normalized = definition?.Groups is { Count: > 0 }
            ? Normalize(definition)
            : CreateRecommended(_topology.Current, graph);
        var diagnostics = Validate(normalized, graph);
        if (diagnostics.Any(item => item.Severity == PlantTopologyDiagnosticSeverity.Error))
            return diagnostics;

        lock (_syncRoot)
        {
            _current = normalized;
            _samples.Clear();
            _validatedTest = null;
            _awaitingActivation = _graph.State != VisualGraphLifecycleState.Active;
        }
        DefinitionChanged?.Invoke(this, EventArgs.Empty);
        return diagnostics;
    }

    /// <summary>
    /// Rebuilds without preserving user choices, replaying the last accepted test plan when one is
    /// remembered.
    /// </summary>
    public IReadOnlyList<PlantTopologyDiagnostic> ResetToRecommended()
        => ConfigureActiveMonitor(_validatedTest, preservePreferences: false);

    /// <summary>
    /// Reads one current value for every lane, enabled or not, without touching history. The
    /// runtime snapshot is taken before locking. Each lane gets one sample normalized linearly to
    /// its range, booleans included, unlike recorded samples. It gets none while waiting or before
    /// the runtime has a simulation timestamp.
    /// </summary>
    public IReadOnlyList<PlantMonitorLaneSnapshot> LatestObservations()
    {
        var runtime = _reusableRuntime.Snapshot;
        lock (_syncRoot)
        {
            return _current.Groups.SelectMany(group => group.Points.Select(point =>
            {
                var observation = ReadSignal(point, runtime);
                // The 1e-12 floor avoids dividing by zero for a degenerate range.
                var samples = _awaitingActivation || runtime.SimulationTimestampUtc is not { } timestamp
                    ? Array.Empty<PlantMonitorSample>()
                    : new[] { new PlantMonitorSample(timestamp, observation.Value,
                        (observation.Value - point.Minimum) / Math.Max(1e-12, point.Maximum - point.Minimum), observation.Quality) };
                return new PlantMonitorLaneSnapshot(group.Id, group.DisplayName, point.Id, point.DisplayName,
                    point.SemanticRole, point.SignalType, point.UnitId, point.Minimum, point.Maximum, samples,
                    Array.Empty<PlantMonitorQualityTransition>(), point.TestMinimum, point.TestMaximum,
                    point.TestTarget, point.TestNotes, point.Enabled);
            })).ToArray();
        }
    }

    /// <summary>
    /// The window ends at the newest recorded sample across all lanes rather than at wall-clock
    /// time, so a paused simulation keeps showing its last window. Each lane gets its samples
    /// inside the window and the points where its quality changed. Metrics are computed per group
    /// from enabled lanes only.
    /// </summary>
    public PlantControlQualitySnapshot Snapshot(double? windowSeconds = null)
    {
        lock (_syncRoot)
        {
            var window = Math.Clamp(windowSeconds ?? _current.WindowSeconds, 5.0, MaximumRetentionSeconds);
            var latestSample = _samples.Values.Where(item => item.Last is not null)
                .Select(item => item.Last!.Value.SimulationTimestampUtc).DefaultIfEmpty().Max();
            // With no samples, DefaultIfEmpty makes Max return default(DateTime), which is treated
            // as no data. The start then becomes DateTime.MinValue, so no lane is filtered.
            DateTime? latest = latestSample == default ? null : latestSample;
            var start = latest is { } latestValue ? latestValue.Subtract(TimeSpan.FromSeconds(window)) : DateTime.MinValue;
            var lanes = new List<PlantMonitorLaneSnapshot>();
            foreach (var group in _current.Groups)
            {
                foreach (var point in group.Points)
                {
                    var all = _samples.TryGetValue(point.Id, out var samples)
                        ? samples.Where(item => item.SimulationTimestampUtc >= start).ToArray()
                        : Array.Empty<PlantMonitorSample>();
                    // A transition is stamped at the first sample with the new quality; for
                    // example, Good, Good, Stale gives one Good→Stale transition at the third
                    // sample's time.
                    var transitions = new List<PlantMonitorQualityTransition>();
                    for (var index = 1; index < all.Length; index++)
                        if (all[index - 1].Quality != all[index].Quality)
                            transitions.Add(new PlantMonitorQualityTransition(all[index].SimulationTimestampUtc, all[index - 1].Quality, all[index].Quality));
                    lanes.Add(new PlantMonitorLaneSnapshot(group.Id, group.DisplayName, point.Id,
                        point.DisplayName, point.SemanticRole, point.SignalType, point.UnitId, point.Minimum, point.Maximum, all,
                        transitions, point.TestMinimum, point.TestMaximum, point.TestTarget, point.TestNotes, point.Enabled));
                }
            }
            var metrics = _current.Groups.Select(group =>
                CalculateMetrics(group, lanes.Where(item => item.GroupId == group.Id && item.Enabled).ToArray())).ToArray();
            var message = latest is { } latestTimestamp
                ? $"{lanes.Count} configured lane(s) · simulation {latestTimestamp:HH:mm:ss.fff}"
                : $"{lanes.Count} configured lane(s) · waiting for an active integration cycle";
            // The waiting message replaces the lane-count text entirely. Otherwise, a validated
            // test's name and schedule are appended.
            if (_awaitingActivation)
                message = "Activate the loaded System Project to monitor its signals.";
            else if (!string.IsNullOrWhiteSpace(_current.ValidatedTestName))
                message += " · Validated test: " + _current.ValidatedTestName + " · " + _current.TestSchedule;
            return new(latest, window, lanes.AsReadOnly(), Array.AsReadOnly(metrics), message);
        }
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first one. Errors make Load and
    /// ConfigureActiveMonitor reject a definition and steer CaptureForDraft's choice; warnings do
    /// not. Null group and point lists are treated as empty.
    /// </summary>
    public static IReadOnlyList<PlantTopologyDiagnostic> Validate(
        ProjectControlQualityMonitorDefinition definition,
        VisualIntegrationGraphDocument graph)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(graph);
        var diagnostics = new List<PlantTopologyDiagnostic>();

        void Error(string code, string message) => diagnostics.Add(new(
            PlantTopologyDiagnosticSeverity.Error, code, message, "DesignBasisSection"));
        void Warning(string code, string message) => diagnostics.Add(new(
            PlantTopologyDiagnosticSeverity.Warning, code, message, "DesignBasisSection"));

        // Any schema with major version 1 is accepted, such as "1.0" or "1.2.3". "2.0", or a
        // string Version cannot parse, is an error.
        if (!Version.TryParse(definition.SchemaVersion, out var schema) || schema.Major != 1)
            Error("UnsupportedMonitorSchema", $"Control Quality Monitor schema '{definition.SchemaVersion}' is not supported.");
        if (!double.IsFinite(definition.WindowSeconds) || definition.WindowSeconds is < 5 or > MaximumRetentionSeconds)
            Error("InvalidMonitorWindow", "Control Quality Monitor window must be between 5 and 3600 seconds.");

        // Node ids and non-blank module ids are gathered once for the reference checks below, and
        // both sets compare ordinally.
        var graphNodeIds = graph.Nodes.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var moduleIds = graph.Nodes.Select(item => item.ModuleId)
            .Where(item => !string.IsNullOrWhiteSpace(item)).ToHashSet(StringComparer.Ordinal);

        foreach (var duplicate in (definition.Groups ?? new List<ProjectMonitorGroupDefinition>())
            .GroupBy(item => item.Id, StringComparer.Ordinal).Where(item => item.Count() > 1))
            Error("DuplicateMonitorGroup", $"Monitor group '{duplicate.Key}' is duplicated.");

        foreach (var duplicate in (definition.Groups ?? new List<ProjectMonitorGroupDefinition>())
            .SelectMany(item => item.Points ?? new List<ProjectMonitorPointDefinition>())
            .GroupBy(item => item.Id, StringComparer.Ordinal).Where(item => item.Count() > 1))
            Error("DuplicateMonitorPoint", $"Monitor point '{duplicate.Key}' is duplicated.");

        foreach (var group in definition.Groups ?? new List<ProjectMonitorGroupDefinition>())
        {
            if (string.IsNullOrWhiteSpace(group.Id) || string.IsNullOrWhiteSpace(group.DisplayName))
                Error("InvalidMonitorGroup", "Every monitor group requires a stable ID and display name.");
            // A blank ModuleId is allowed. CreateRecommended's Finish blanks module ids that are
            // absent from its graph.
            if (!string.IsNullOrWhiteSpace(group.ModuleId) && !moduleIds.Contains(group.ModuleId))
                Error("UnknownMonitorModule", $"Monitor group '{group.Id}' refers to missing module '{group.ModuleId}'.");
            // The tolerance is a fraction of a lane's full range: 0.02 means 2%, and 0.6 is
            // rejected.
            if (!double.IsFinite(group.ResponseToleranceNormalized) || group.ResponseToleranceNormalized <= 0 || group.ResponseToleranceNormalized > 0.5)
                Error("InvalidMonitorTolerance", $"Monitor group '{group.Id}' requires a normalized response tolerance above 0 and at most 0.5.");
            // The pattern is also true when Points is null, so a missing list counts as empty and
            // yields only a warning.
            if (group.Points?.Count is not > 0)
                Warning("EmptyMonitorGroup", $"Monitor group '{group.Id}' has no points.");
            foreach (var point in group.Points ?? new List<ProjectMonitorPointDefinition>())
            {
                if (string.IsNullOrWhiteSpace(point.Id) || string.IsNullOrWhiteSpace(point.DisplayName))
                    Error("InvalidMonitorPoint", $"A point in group '{group.Id}' requires a stable ID and display name.");
                if (!PlantMonitorSourceKinds.All.Contains(point.SourceKind, StringComparer.Ordinal))
                    Error("InvalidMonitorSourceKind", $"Monitor point '{point.Id}' has unsupported source kind '{point.SourceKind}'.");
                if (!PlantMonitorSemanticRoles.All.Contains(point.SemanticRole, StringComparer.Ordinal))
                    Error("InvalidMonitorSemanticRole", $"Monitor point '{point.Id}' has unsupported semantic role '{point.SemanticRole}'.");
                if (!double.IsFinite(point.Minimum) || !double.IsFinite(point.Maximum) || point.Maximum <= point.Minimum)
                    Error("InvalidMonitorRange", $"Monitor point '{point.Id}' requires a finite maximum greater than its minimum.");
                // Only GraphNode sources must resolve in the graph. SystemPoint sources are
                // checked just for a non-blank id, and Reference sources for a finite value.
                if (point.SourceKind == "GraphNode" && (string.IsNullOrWhiteSpace(point.GraphNodeId) || !graphNodeIds.Contains(point.GraphNodeId)))
                    Error("UnknownMonitorGraphNode", $"Monitor point '{point.Id}' refers to missing graph node '{point.GraphNodeId}'.");
                if (point.SourceKind == "Reference" && (point.ReferenceValue is not { } reference || !double.IsFinite(reference)))
                    Error("InvalidMonitorReference", $"Monitor reference '{point.Id}' must be finite.");
                // The test minimum, maximum and target must be finite when present, and a minimum
                // above the maximum is an error. Equal bounds are allowed.
                if (new[] { point.TestMinimum, point.TestMaximum, point.TestTarget }.Any(value => value is not null && !double.IsFinite(value.Value))
                    || (point.TestMinimum is { } testMinimum && point.TestMaximum is { } testMaximum && testMinimum > testMaximum))
                    Error("InvalidMonitorTestBand", $"Monitor test band '{point.Id}' is invalid.");
                if (point.SourceKind == "SystemPoint" && string.IsNullOrWhiteSpace(point.SystemPointId))
                    Error("MissingMonitorSystemPoint", $"Monitor point '{point.Id}' requires a system-point identity.");
            }
        }
        return diagnostics.AsReadOnly();
    }

    /// <summary>
    /// Builds a default definition from topology and graph. It starts with water confirmation and
    /// common water loop groups, then adds groups per circuit, flash-tank and heat-exchanger
    /// economizer, aggregate confirmation and fan bank, and finally the canonical plant groups.
    /// Lanes are added only for node ids present in the graph, and empty groups are dropped.
    /// </summary>
    public static ProjectControlQualityMonitorDefinition CreateRecommended(
        ProjectPlantTopologyDefinition topology,
        VisualIntegrationGraphDocument graph)
    {
        ArgumentNullException.ThrowIfNull(topology);
        ArgumentNullException.ThrowIfNull(graph);
        var result = new ProjectControlQualityMonitorDefinition();
        // ToDictionary requires the graph's node ids to be unique.
        var graphNodes = graph.Nodes.ToDictionary(item => item.Id, StringComparer.Ordinal);
        void Add(ProjectMonitorGroupDefinition group, string nodeId, string displayName,
            string role, ReusableSignalType signalType, string unitId,
            double minimum, double maximum)
        {
            // A missing node is skipped silently, so optional parts of a topology simply
            // contribute no lanes.
            if (!graphNodes.ContainsKey(nodeId))
                return;
            group.Points.Add(new ProjectMonitorPointDefinition
            {
                Id = group.Id + ":" + nodeId,
                DisplayName = displayName,
                GraphNodeId = nodeId,
                SourceKind = "GraphNode",
                SemanticRole = role,
                SignalType = signalType,
                UnitId = unitId,
                Minimum = minimum,
                Maximum = maximum
            });
        }
        // Adds only non-empty groups. A group's ModuleId is blanked when no graph node belongs to
        // that module, so Validate does not report it as unknown.
        void Finish(ProjectMonitorGroupDefinition group)
        {
            if (group.Points.Count > 0)
            {
                if (!graph.Nodes.Any(item => string.Equals(item.ModuleId, group.ModuleId, StringComparison.Ordinal)))
                    group.ModuleId = string.Empty;
                result.Groups.Add(group);
            }
        }
        // Reads a node's numeric value as a scale bound. A missing node, a null value or a
        // non-finite value falls back; for example, no constant-maximum node gives 40.
        double Default(string nodeId, double fallback)
            => graphNodes.TryGetValue(nodeId, out var node) && node.Value is { } value && double.IsFinite(value) ? value : fallback;

        var water = new ProjectMonitorGroupDefinition
        {
            Id = "water-confirmation", DisplayName = "Water Confirmation", ModuleId = "water-confirmation", ResponseToleranceNormalized = 0.02
        };
        // The enable lane follows configuration: it uses the enable-request point when one is
        // used, and otherwise a constant that is always enabled.
        Add(water, topology.WaterConfirmation.UseEnableRequest ? "point-water-enable" : "constant-water-always-enabled",
            "Enable request", "Command", ReusableSignalType.Boolean, "boolean", 0, 1);
        if (topology.WaterConfirmation.UsePumpEnable)
            Add(water, "point-pump-enable", "Pump enable", "Command", ReusableSignalType.Boolean, "boolean", 0, 1);
        Add(water, "block-water-proof-delay", "Water proof", "Proof", ReusableSignalType.Boolean, "boolean", 0, 1);
        Add(water, "block-water-flow-select", "Confirmed water flow", "Response", ReusableSignalType.Number, "percent", 0, 100);
        Add(water, "output-water-ready", "Water ready", "Proof", ReusableSignalType.Boolean, "boolean", 0, 1);
        Finish(water);

        var minimumTarget = Default("constant-minimum", 0);
        var maximumTarget = Default("constant-maximum", 40);
        // Only contribution blocks count toward total capacity; for example, 300 + 300 kW gives a
        // Total cooling scale of 0–600.
        var totalCapacity = graph.Nodes.Where(item => item.Id.StartsWith("block-contribution-", StringComparison.Ordinal))
            .Sum(item => item.Parameters.TryGetValue("RatedCapacityKw", out var value) ? value : 0);
        var commonWater = new ProjectMonitorGroupDefinition
        {
            Id = "water-loop", DisplayName = "Common Water Loop", ModuleId = "water-loop", ResponseToleranceNormalized = 0.03
        };
        Add(commonWater, "point-entering-water", "Entering water", "Process", ReusableSignalType.Number, "degC", minimumTarget, maximumTarget);
        Add(commonWater, "block-total-cooling", "Total cooling", "Command", ReusableSignalType.Number, "kW", 0, Math.Max(1, totalCapacity));
        Add(commonWater, "block-ti2-limit", "Leaving-water target", "Target", ReusableSignalType.Number, "degC", minimumTarget, maximumTarget);
        Add(commonWater, "block-ti2-response", "Leaving-water response", "Response", ReusableSignalType.Number, "degC", minimumTarget, maximumTarget);
        Add(commonWater, "output-leaving-water", "TI-2 output", "Process", ReusableSignalType.Number, "degC", minimumTarget, maximumTarget);
        Finish(commonWater);

        foreach (var circuit in topology.Circuits.OrderBy(item => item.Number))
        {
            // Circuit capacity sums the contributions of compressors assigned to this circuit. The
            // mass-flow scale is capacity divided by the refrigeration effect; for example, 600 kW
            // / 120 kJ/kg gives 5 kg/s. Floors of 1 kJ/kg and 0.1 kg/s apply.
            var capacity = topology.Compressors.Where(item => item.CircuitNumber == circuit.Number)
                .Select(item => graphNodes.GetValueOrDefault($"block-contribution-{item.Number}"))
                .Where(item => item is not null)
                .Sum(item => item!.Parameters.TryGetValue("RatedCapacityKw", out var value) ? value : 0);
            // The effect is read only when TryGetValue succeeds. A missing node or parameter makes
            // the expression yield false and selects the 120 default.
            var refrigeration = graphNodes.GetValueOrDefault($"block-circuit-{circuit.Number}-mass-flow")?.Parameters
                .TryGetValue("SpecificRefrigerationEffectKjPerKg", out var effect) ?? false ? effect : 120;
            var group = new ProjectMonitorGroupDefinition
            {
                Id = $"circuit-{circuit.Number}", DisplayName = $"Circuit {circuit.Number}", ModuleId = $"circuit-{circuit.Number}"
            };
            Add(group, $"block-circuit-{circuit.Number}-capacity", "Circuit capacity", "Process", ReusableSignalType.Number, "kW", 0, Math.Max(1, capacity));
            Add(group, $"block-circuit-{circuit.Number}-mass-flow", "Refrigerant mass flow", "Process", ReusableSignalType.Number, "kg_s", 0, Math.Max(0.1, capacity / Math.Max(1, refrigeration)));
            Finish(group);

            // Only FlashTank economizers get level lanes. The node-id prefix is the circuit number
            // plus the lowercase slot; for example, circuit 2, slot "A" gives "2a".
            foreach (var economizer in circuit.Economizers.Where(item => item.Type == "FlashTank").OrderBy(item => item.Slot))
            {
                var prefix = $"{circuit.Number}{economizer.Slot.ToLowerInvariant()}";
                var groupId = "economizer-" + prefix;
                var economizerGroup = new ProjectMonitorGroupDefinition
                {
                    Id = groupId,
                    DisplayName = $"Economizer {circuit.Number}{economizer.Slot} · Flash Tank",
                    ModuleId = groupId
                };
                var flashTank = economizer.FlashTank;
                Add(economizerGroup, $"point-econ-{prefix}-valve-command",
                    "Level valve command", "Command", ReusableSignalType.Number,
                    "percent", 0, 100);
                // The level target and the level response share the tank's configured level limits
                // as their scale, so they plot on one axis.
                Add(economizerGroup, $"block-econ-{prefix}-level-limits",
                    "Calculated level target", "Target", ReusableSignalType.Number,
                    "percent", flashTank.MinimumLevelPercent, flashTank.MaximumLevelPercent);
                Add(economizerGroup, $"block-econ-{prefix}-level-response",
                    "Refrigerant level", "Response", ReusableSignalType.Number,
                    "percent", flashTank.MinimumLevelPercent, flashTank.MaximumLevelPercent);
                Finish(economizerGroup);
            }

            // Heat-exchanger economizers are grouped per compressor. Missing settings fall back to
            // a default settings object for the full-scale values.
            foreach (var compressor in topology.Compressors
                .Where(item => item.CircuitNumber == circuit.Number && item.HeatExchangerEconomizer is not null)
                .OrderBy(item => item.Number))
            {
                var economizer = compressor.HeatExchangerEconomizer!;
                var settings = economizer.Settings ?? new ProjectHeatExchangerEconomizerSettings();
                var prefix = $"c{compressor.Number}-heat-exchanger";
                var groupId = "economizer-" + prefix;
                var economizerGroup = new ProjectMonitorGroupDefinition
                {
                    Id = groupId,
                    DisplayName = $"C{compressor.Number} Heat Exchanger · Circuit {circuit.Number}",
                    ModuleId = groupId
                };
                Add(economizerGroup, $"point-econ-{prefix}-stepper-command",
                    "Stepper command", "Command", ReusableSignalType.Number,
                    "percent", 0, 100);
                Add(economizerGroup, $"block-econ-{prefix}-stepper-response",
                    "Actual stepper position", "Response", ReusableSignalType.Number,
                    "percent", 0, 100);
                // The solenoid lane is added only when the economizer has a solenoid valve.
                if (economizer.HasSolenoidValve)
                    Add(economizerGroup, $"point-econ-{prefix}-solenoid-command",
                        "Solenoid command", "Command", ReusableSignalType.Boolean,
                        "boolean", 0, 1);
                Add(economizerGroup, $"block-econ-{prefix}-interstage-pressure",
                    "Interstage pressure", "Process", ReusableSignalType.Number,
                    "psig", 0, settings.PressureFullScalePsig);
                Add(economizerGroup, $"block-econ-{prefix}-interstage-temperature",
                    "Interstage temperature", "Process", ReusableSignalType.Number,
                    "degC", -40, 80);
                Add(economizerGroup, $"constant-econ-{prefix}-superheat-setpoint",
                    "Superheat setpoint", "Target", ReusableSignalType.Number,
                    "deltaK", 0, settings.SuperheatFullScaleKelvin);
                Add(economizerGroup, $"block-econ-{prefix}-superheat",
                    "Calculated superheat", "Response", ReusableSignalType.Number,
                    "deltaK", 0, settings.SuperheatFullScaleKelvin);
                Finish(economizerGroup);
            }
        }

        // The 1-based position is the node-token fallback when an aggregate id has no letters or
        // digits. The group id itself still uses the raw aggregate id.
        var aggregateIndex = 0;
        foreach (var aggregate in topology.AggregateConfirmations ?? new List<ProjectAggregateConfirmationDefinition>())
        {
            aggregateIndex++;
            var key = GraphToken(aggregate.Id, aggregateIndex);
            var groupId = "aggregate-confirmation-" + aggregate.Id;
            var group = new ProjectMonitorGroupDefinition
            {
                Id = groupId,
                DisplayName = aggregate.DisplayName,
                ModuleId = groupId,
                ResponseToleranceNormalized = 0.02
            };
            Add(group, $"point-aggregate-{key}-command",
                "Energize command", "Command", ReusableSignalType.Boolean,
                "boolean", 0, 1);
            Add(group, $"output-aggregate-{key}-confirmed",
                "Energized confirmation", "Proof", ReusableSignalType.Boolean,
                "boolean", 0, 1);
            Finish(group);
        }

        // A blank bank name falls back to a numbered default, and the power scale is floored at 1
        // kW.
        foreach (var bank in (topology.FanBanks ?? new List<ProjectFanBankDefinition>()).OrderBy(item => item.Number))
        {
            var layoutId = $"fan-bank-{bank.Number}";
            var group = new ProjectMonitorGroupDefinition
            {
                Id = layoutId,
                DisplayName = string.IsNullOrWhiteSpace(bank.DisplayName) ? $"Condenser Fan Bank {bank.Number}" : bank.DisplayName,
                ModuleId = layoutId,
                ResponseToleranceNormalized = 0.03
            };
            Add(group, $"point-{layoutId}-command", "Speed reference", "Command", ReusableSignalType.Number,
                "percent", 0, 100);
            Add(group, $"block-{layoutId}-speed-response", "Calculated bank speed", "Response", ReusableSignalType.Number,
                "percent", 0, 100);
            Add(group, $"block-{layoutId}-power", "Calculated bank power", "Process", ReusableSignalType.Number,
                "kW", 0, Math.Max(1, bank.RatedBankPowerKw));
            Add(group, $"block-{layoutId}-run-proof", "Calculated run proof", "Proof", ReusableSignalType.Boolean,
                "boolean", 0, 1);
            Finish(group);
        }

        // Runs last so that canonical lanes skip graph nodes already used by the groups above.
        AddCanonicalPlantGroups(result, topology, graph);
        return result;
    }

    /// <summary>
    /// Appends one sample per enabled lane after each cycle unless the monitor is waiting. A failed
    /// cycle stamps every sample ConfigurationError, whatever the read quality was. Booleans are
    /// stored normalized as 0.85 or 0.15 so they plot as two bands. Numbers are scaled to the lane
    /// range and can fall outside 0–1.
    /// </summary>
    private void OnCycleCompleted(object? sender, SystemIntegrationCycleResult cycle)
    {
        var runtime = _reusableRuntime.Snapshot;
        lock (_syncRoot)
        {
            if (_awaitingActivation)
                return;
            foreach (var point in _current.Groups.SelectMany(item => item.Points).Where(item => item.Enabled))
            {
                var observation = ReadSignal(point, runtime);
                var quality = cycle.Succeeded ? observation.Quality : SystemPointQuality.ConfigurationError;
                var range = point.Maximum - point.Minimum;
                var normalized = point.SignalType == ReusableSignalType.Boolean
                    ? Math.Abs(observation.Value) > 0.0000001 ? 0.85 : 0.15
                    : (observation.Value - point.Minimum) / range;
                if (!_samples.TryGetValue(point.Id, out var lane))
                    _samples[point.Id] = lane = new();

                // Thinning: the minimum spacing is 1/1200 of the window, for example 0.5 s for a
                // 600 s window. A sample closer than that to the last one is dropped only when its
                // quality is unchanged and, for booleans, its value is unchanged too, so boolean
                // edges and quality changes are always kept.
                var minimumInterval = Math.Max(0d, _current.WindowSeconds / 1200d);
                var previous = lane.Last?.Value;
                if (previous is not null
                    && (cycle.SimulationTimestampUtc - previous.SimulationTimestampUtc).TotalSeconds < minimumInterval
                    && previous.Quality == quality
                    && (point.SignalType != ReusableSignalType.Boolean || previous.Value == observation.Value))
                    continue;

                lane.AddLast(new PlantMonitorSample(cycle.SimulationTimestampUtc, observation.Value,
                    normalized, quality));
                // Removes the oldest samples while they are older than the window back from this
                // cycle, or while the lane holds more than 5000. For example, a 600 s window at a
                // cycle time of 1000 s keeps samples from 400 s on.
                var windowSeconds = Math.Clamp(_current.WindowSeconds, 5.0, MaximumRetentionSeconds);
                var cutoff = cycle.SimulationTimestampUtc.Subtract(TimeSpan.FromSeconds(windowSeconds));
                while (lane.First is not null && (lane.First.Value.SimulationTimestampUtc < cutoff || lane.Count > 5_000))
                    lane.RemoveFirst();
            }
        }
    }
    /// <summary>
    /// Lowercases letters and digits, turns every other character into '-', and trims dashes from
    /// both ends. For example, "Main Bus 1" gives "main-bus-1", while a value made only of
    /// punctuation gives the fallback index.
    /// </summary>
    private static string GraphToken(string? value, int fallback)
    {
        var token = new string((value ?? string.Empty).Select(character =>
            char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : '-').ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(token) ? fallback.ToString() : token;
    }

    /// <summary>
    /// Resolves a lane's current value by its source kind. A Reference returns its constant with
    /// Good quality, a GraphNode is looked up in the runtime's node values, and a SystemPoint goes
    /// through TryReadSystemPoint. Anything unresolved yields 0 with Disabled quality and a note
    /// naming the lane.
    /// </summary>
    private ReusableSignalValue ReadSignal(
        ProjectMonitorPointDefinition point,
        ReusableGraphRuntimeSnapshot runtime)
    {
        if (point.SourceKind == "Reference" && point.ReferenceValue is { } referenceValue)
            return new(referenceValue, point.SignalType, point.UnitId, "Validated test", SystemPointQuality.Good, point.TestNotes);
        if (point.SourceKind == "GraphNode" && runtime.NodeValues.TryGetValue(point.GraphNodeId!, out var value))
            return value;
        if (point.SourceKind == "SystemPoint" && TryReadSystemPoint(point, out var systemValue))
            return systemValue!;
        return new(0d, point.SignalType, point.UnitId, "None", SystemPointQuality.Disabled,
            $"Monitor source for {point.DisplayName} is not present in the active plan.");
    }

    private bool TryReadSystemPoint(ProjectMonitorPointDefinition point, out ReusableSignalValue? value)
    {
        value = null;
        if (point.SystemPointId == ModuleEnableTcpEndpoint.Signal.Value
            && (_systemSignals?.TryGetState(ModuleEnableTcpEndpoint.Signal, out var protocolState) ?? false))
        {
            var raw = protocolState.Value;
            value = new(raw is true ? 1 : 0, point.SignalType, point.UnitId,
                "Boolean", protocolState.Quality, protocolState.LastWriter);
            return true;
        }
        try
        {
            var id = new SystemPointId(point.SystemPointId!);
            if (!_registry.TryGetState(id, out var state) || state.Value is null)
                return false;
            var raw = state.Value;
            var numeric = raw is bool bit ? bit ? 1d : 0d
                : Convert.ToDouble(raw, System.Globalization.CultureInfo.InvariantCulture);
            value = new(numeric, point.SignalType, point.UnitId, "None", state.Quality,
                "Read named point " + point.SystemPointId + ".");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Pairs lanes within a group by semantic role. The first boolean Command and the first boolean
    /// Proof give the command-to-proof delay. The first Target and the first non-boolean Response
    /// give response time and overshoot. Duration metrics are summed over every lane passed in, so
    /// two lanes each out of range for 10 s count as 20 s.
    /// </summary>
    private static PlantMonitorMetricSnapshot CalculateMetrics(
        ProjectMonitorGroupDefinition group,
        IReadOnlyList<PlantMonitorLaneSnapshot> lanes)
    {
        var command = lanes.FirstOrDefault(item => item.SemanticRole == "Command"
            && item.SignalType == ReusableSignalType.Boolean);
        var proof = lanes.FirstOrDefault(item => item.SemanticRole == "Proof"
            && item.SignalType == ReusableSignalType.Boolean);
        var action = command is not null && proof is not null ? CommandToProof(command.Samples, proof.Samples) : null;
        var target = lanes.FirstOrDefault(item => item.SemanticRole == "Target");
        var response = lanes.FirstOrDefault(item => item.SemanticRole == "Response"
            && item.SignalType != ReusableSignalType.Boolean);
        var responseTime = target is not null && response is not null
            ? ResponseTime(target.Samples, response.Samples, group.ResponseToleranceNormalized) : null;
        var overshoot = target is not null && response is not null
            ? Overshoot(target.Samples, response.Samples, group.ResponseToleranceNormalized) : null;
        // Out-of-limit time compares raw values with the display range, not with the test band.
        var outsideLimit = lanes.Sum(item => DurationWhere(item.Samples, sample =>
            sample.Value < item.Minimum || sample.Value > item.Maximum));
        var stale = lanes.Sum(item => DurationWhere(item.Samples, sample =>
            sample.Quality == SystemPointQuality.Stale));
        var unavailable = lanes.Sum(item => DurationWhere(item.Samples, sample =>
            sample.Quality is SystemPointQuality.Invalid or SystemPointQuality.ConfigurationError));
        return new(group.Id, group.DisplayName, action, responseTime, overshoot,
            outsideLimit, stale, unavailable);
    }

    /// <summary>
    /// For each rising edge of the command, finds the first Good proof sample at or after the edge
    /// with a value above 0.5 and measures the delay. The delay for the latest edge that found one
    /// is returned; for example, a command rising at 10 s with proof first true at 12.5 s gives
    /// 2.5.
    /// </summary>
    private static double? CommandToProof(
        IReadOnlyList<PlantMonitorSample> command,
        IReadOnlyList<PlantMonitorSample> proof)
    {
        var transitions = RisingEdges(command);
        var delays = new List<double>();
        foreach (var transition in transitions)
        {
            var proven = proof.FirstOrDefault(item => item.SimulationTimestampUtc >= transition
                    && item.Value > 0.5 && item.Quality == SystemPointQuality.Good);
            if (proven is not null) delays.Add((proven.SimulationTimestampUtc - transition).TotalSeconds);
        }
        return delays.Count == 0 ? null : delays[^1];
    }

    /// <summary>
    /// A value above 0.5 counts as on. An edge is stamped at the first on sample after an off one,
    /// and a lane that starts on counts an edge at its first sample.
    /// </summary>
    private static IReadOnlyList<DateTime> RisingEdges(IReadOnlyList<PlantMonitorSample> samples)
    {
        var result = new List<DateTime>();
        var previous = false;
        foreach (var sample in samples)
        {
            var current = sample.Value > 0.5;
            if (current && !previous) result.Add(sample.SimulationTimestampUtc);
            previous = current;
        }
        return result;
    }

    /// <summary>
    /// A target step is a normalized change of at least the tolerance between consecutive target
    /// samples. For each step, the time to the first Good response sample within tolerance of the
    /// new target is measured, and the last measured step is reported. For example, a step at 100 s
    /// with the response settling at 130 s gives 30.
    /// </summary>
    private static double? ResponseTime(IReadOnlyList<PlantMonitorSample> target,
        IReadOnlyList<PlantMonitorSample> response, double tolerance)
    {
        if (target.Count < 2 || response.Count == 0) return null;
        double? result = null;
        for (var index = 1; index < target.Count; index++)
        {
            if (Math.Abs(target[index].NormalizedValue - target[index - 1].NormalizedValue) < tolerance)
                continue;
            var hit = response.FirstOrDefault(item => item.SimulationTimestampUtc >= target[index].SimulationTimestampUtc
                && item.Quality == SystemPointQuality.Good
                && Math.Abs(item.NormalizedValue - target[index].NormalizedValue) <= tolerance);
            if (hit is not null)
                result = (hit.SimulationTimestampUtc - target[index].SimulationTimestampUtc).TotalSeconds;
        }
        return result;
    }

    /// <summary>
    /// For each target step, examines Good response samples up to the next target sample. It
    /// measures how far they pass the new target in the step's direction, as a percentage of the
    /// lane range. The largest value over all steps is returned and is never negative; for example,
    /// an upward step to 0.50 with a response peak of 0.56 gives 6.
    /// </summary>
    private static double? Overshoot(IReadOnlyList<PlantMonitorSample> target,
        IReadOnlyList<PlantMonitorSample> response, double tolerance)
    {
        if (target.Count < 2 || response.Count == 0) return null;
        double? result = null;
        for (var index = 1; index < target.Count; index++)
        {
            var direction = Math.Sign(target[index].NormalizedValue - target[index - 1].NormalizedValue);
            if (direction == 0 || Math.Abs(target[index].NormalizedValue - target[index - 1].NormalizedValue) < tolerance)
                continue;
            var end = index + 1 < target.Count ? target[index + 1].SimulationTimestampUtc : DateTime.MaxValue;
            foreach (var sample in response.Where(item => item.SimulationTimestampUtc >= target[index].SimulationTimestampUtc
                     && item.SimulationTimestampUtc < end && item.Quality == SystemPointQuality.Good))
            {
                var beyond = (sample.NormalizedValue - target[index].NormalizedValue) * direction * 100d;
                result = Math.Max(result ?? 0, Math.Max(0, beyond));
            }
        }
        return result;
    }

    /// <summary>
    /// Each matching sample counts for the time until the next sample, so the last sample adds
    /// nothing. For example, samples at 0, 2 and 5 s with the first two matching give 5 s.
    /// </summary>
    private static double DurationWhere(IReadOnlyList<PlantMonitorSample> samples,
        Func<PlantMonitorSample, bool> predicate)
    {
        double total = 0;
        for (var index = 0; index + 1 < samples.Count; index++)
            if (predicate(samples[index]))
                total += Math.Max(0, (samples[index + 1].SimulationTimestampUtc - samples[index].SimulationTimestampUtc).TotalSeconds);
        return total;
    }

    /// <summary>
    /// Builds a fresh copy with trimmed strings and nulls replaced: a blank schema becomes "1.0", a
    /// missing unit becomes "unitless", and other missing strings and lists become empty. Numbers,
    /// flags and test values are copied as they are; Validate still decides whether they are
    /// acceptable.
    /// </summary>
    private static ProjectControlQualityMonitorDefinition Normalize(ProjectControlQualityMonitorDefinition definition)
    {
        return new ProjectControlQualityMonitorDefinition
        {
            SchemaVersion = string.IsNullOrWhiteSpace(definition.SchemaVersion) ? "1.0" : definition.SchemaVersion.Trim(),
            WindowSeconds = definition.WindowSeconds,
            UserWindow = definition.UserWindow,
            ActivePlanSignature = definition.ActivePlanSignature ?? string.Empty,
            ValidatedTestHash = definition.ValidatedTestHash ?? string.Empty,
            ValidatedTestName = definition.ValidatedTestName ?? string.Empty,
            TestSchedule = definition.TestSchedule ?? string.Empty,
            Groups = (definition.Groups ?? new List<ProjectMonitorGroupDefinition>()).Select(group => new ProjectMonitorGroupDefinition
            {
                Id = group.Id?.Trim() ?? string.Empty,
                DisplayName = group.DisplayName?.Trim() ?? string.Empty,
                ModuleId = group.ModuleId?.Trim() ?? string.Empty,
                ResponseToleranceNormalized = group.ResponseToleranceNormalized,
                Points = (group.Points ?? new List<ProjectMonitorPointDefinition>()).Select(point => new ProjectMonitorPointDefinition
                {
                    Id = point.Id?.Trim() ?? string.Empty,
                    DisplayName = point.DisplayName?.Trim() ?? string.Empty,
                    SourceKind = point.SourceKind?.Trim() ?? string.Empty,
                    GraphNodeId = point.GraphNodeId?.Trim() ?? string.Empty,
                    SystemPointId = point.SystemPointId?.Trim() ?? string.Empty,
                    SemanticRole = point.SemanticRole?.Trim() ?? string.Empty,
                    SignalType = point.SignalType,
                    UnitId = point.UnitId?.Trim() ?? "unitless",
                    Minimum = point.Minimum,
                    Maximum = point.Maximum,
                    Enabled = point.Enabled,
                    UserRange = point.UserRange,
                    ReferenceValue = point.ReferenceValue,
                    TestMinimum = point.TestMinimum,
                    TestMaximum = point.TestMaximum,
                    TestTarget = point.TestTarget,
                    TestNotes = point.TestNotes ?? string.Empty,
                }).ToList()
            }).ToList()
        };
    }

    /// <summary>
    /// Copies through Normalize, so a clone is also trimmed and null-free rather than an exact
    /// copy.
    /// </summary>
    private static ProjectControlQualityMonitorDefinition Clone(ProjectControlQualityMonitorDefinition definition)
    {
        return Normalize(definition);
    }

    /// <summary>
    /// Only unsubscribes from the cycle and topology events; the definition and recorded history
    /// stay readable. A second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _runtime.CycleCompleted -= OnCycleCompleted;
        _topology.ActiveTopologyChanged -= OnActiveTopologyChanged;
    }
}
