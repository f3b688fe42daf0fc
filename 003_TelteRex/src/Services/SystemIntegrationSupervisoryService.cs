/*
 * Builds a point-in-time supervisory view of the plant by walking the registry snapshot connection
 * by connection, device by device and point by point. Along the way it formats each value and
 * counts active alarms, stale values and manual overrides. Device and connection health roll up
 * from point qualities through EvaluateHealth and CombineHealth, and any active alarm forces the
 * overall health to Fault. Runtime and ownership diagnostics, signal-logic graph nodes and links,
 * and compressor and water-loop contribution rows are merged into the same result, along with a
 * search index of everything shown. The public Capture supplies the live registry, clock and
 * Modbus server state; the internal overload takes these as arguments.
 */
using System.Globalization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Keeps no mutable state of its own: each Capture call reads its collaborators again, so a result
/// reflects whatever they hold at that moment.
/// </summary>
public sealed class SystemIntegrationSupervisoryService
{
    /// <summary>
    /// Supplies the connection, device and point snapshot that drives the nested walk in Capture.
    /// </summary>
    private readonly SystemPointRegistry _registry;
    /// <summary>
    /// Supplies runtime diagnostics, ownership conflicts and metrics, all read during Capture.
    /// </summary>
    private readonly SystemIntegrationRuntimeService _runtime;
    /// <summary>
    /// Supplies the draft document indexed for search, the active signature and revision, and, when
    /// a reusable plan is active, the node values behind the water-loop rows.
    /// </summary>
    private readonly VisualIntegrationGraphService _graph;
    /// <summary>
    /// Its summary provides fallback compressor rows when no compressor devices are registered, and
    /// the single water-loop row when no reusable plan is active.
    /// </summary>
    private readonly WaterLoopIntegrationService _waterLoop;
    /// <summary>
    /// The IsRunning flags of this server and the next one are read through
    /// ResolveConnectionRunning.
    /// </summary>
    private readonly IoModbusServerService _ioServer;
    private readonly CompressorsModbusServerService _compressorServer;

    public SystemIntegrationSupervisoryService(
        SystemPointRegistry registry,
        SystemIntegrationRuntimeService runtime,
        VisualIntegrationGraphService graph,
        WaterLoopIntegrationService waterLoop,
        IoModbusServerService ioServer,
        CompressorsModbusServerService compressorServer)
    {
        _registry = registry;
        _runtime = runtime;
        _graph = graph;
        _waterLoop = waterLoop;
        _ioServer = ioServer;
        _compressorServer = compressorServer;
    }

    /// <summary>
    /// Takes a single registry snapshot up front, so every count, health value and search entry in
    /// the result comes from the same set of values.
    /// </summary>
    public SystemIntegrationSupervisorySnapshot Capture()
    {
        return Capture(_registry.CreateSnapshot(), DateTime.UtcNow, ResolveConnectionRunning);
    }

    /// <summary>
    /// connectionRunning is called once per registry connection and once more for the compressor
    /// connection when contributions are built. The snapshot, clock and delegate arrive as
    /// arguments, but diagnostics, graph data and the water-loop summary are still read live from
    /// the collaborators.
    /// </summary>
    internal SystemIntegrationSupervisorySnapshot Capture(
        SystemPointSnapshot registrySnapshot,
        DateTime timestampUtc,
        Func<SystemConnectionId, bool> connectionRunning)
    {
        var connections = new List<SupervisoryConnectionSnapshot>();
        var diagnostics = new List<SupervisoryDiagnosticSnapshot>();
        var searchEntries = new List<SupervisorySearchEntry>();
        // These counters go into the final snapshot, and activeAlarms above zero also forces the
        // overall health to Fault.
        int activeAlarms = 0;
        int staleValues = 0;
        int manualOverrides = 0;

        foreach (var connection in registrySnapshot.Connections)
        {
            // Evaluated once per connection. It gates both alarm counting and health, so a stopped
            // connection reports Stopped even when its points are Good.
            bool isRunning = connectionRunning(connection.Id);
            var devices = new List<SupervisoryDeviceSnapshot>();
            searchEntries.Add(new SupervisorySearchEntry(
                "Connection",
                connection.Id.Value,
                connection.DisplayName,
                connection.DisplayName,
                $"{connection.DisplayName} {connection.Transport} {connection.Id.Value}"));
            // Devices are matched to connections by id, so a device whose ConnectionId matches no
            // registry connection is neither shown nor indexed.
            foreach (var device in registrySnapshot.Devices.Where(item => item.ConnectionId == connection.Id))
            {
                // Materialized so its length can pre-size the list and the filter is not run again
                // for each use.
                var pointEntries = registrySnapshot.Points.Where(item => item.Definition.DeviceId == device.Id).ToArray();
                var points = new List<SupervisoryPointSnapshot>(pointEntries.Length);
                searchEntries.Add(new SupervisorySearchEntry(
                    "Device",
                    device.Id.Value,
                    device.DisplayName,
                    $"{connection.DisplayName} / {device.DisplayName}",
                    $"{device.DisplayName} {device.Model} {device.DeviceKind} unit {device.UnitId} {device.Id.Value}"));

                foreach (var entry in pointEntries)
                {
                    var formatted = FormatValue(entry.Definition, entry.State.Value);
                    bool isAlarmOrFault = IsExplicitAlarmOrFaultPoint(entry.Definition);
                    // An alarm counts as active only when the connection is running, the point is
                    // an alarm or fault point, the value is truthy and quality is Good. For
                    // example, a Boolean fault point that holds true but is Stale is flagged as an
                    // alarm point but is neither counted nor reported.
                    bool isActiveAlarmOrFault = isRunning && isAlarmOrFault && IsTruthy(entry.State.Value) &&
                        entry.State.Quality == SystemPointQuality.Good;
                    bool isManualOverride = entry.State.Source == SystemPointValueSource.ManualOverride;
                    // Stale values are counted even on stopped connections, unlike active alarms.
                    bool isStale = entry.State.Quality == SystemPointQuality.Stale;
                    if (isActiveAlarmOrFault) activeAlarms++;
                    if (isManualOverride) manualOverrides++;
                    if (isStale) staleValues++;

                    points.Add(new SupervisoryPointSnapshot(
                        entry.Definition.Id.Value,
                        EngineeringDisplayName(entry.Definition),
                        formatted.Value,
                        formatted.Unit,
                        isStale ? SystemPointQuality.Stale : entry.State.Quality,
                        entry.State.Source,
                        entry.State.LastWriter,
                        entry.State.TimestampUtc,
                        isAlarmOrFault,
                        isActiveAlarmOrFault,
                        isManualOverride));
                    // The search text includes the last writer, so a point can be found by whoever
                    // last wrote it as well as by its id, names, category or device.
                    searchEntries.Add(new SupervisorySearchEntry(
                        "Point",
                        entry.Definition.Id.Value,
                        EngineeringDisplayName(entry.Definition),
                        $"{connection.DisplayName} / {device.DisplayName} / {entry.Definition.DisplayName}",
                        $"{entry.Definition.Id.Value} {EngineeringDisplayName(entry.Definition)} {entry.Definition.DisplayName} {entry.Definition.Category} {device.DisplayName} {entry.State.LastWriter}"));

                    // A single point can raise both a Critical alarm diagnostic and a Warning
                    // override diagnostic.
                    if (isActiveAlarmOrFault)
                    {
                        diagnostics.Add(new SupervisoryDiagnosticSnapshot(
                            entry.State.TimestampUtc,
                            SupervisoryDiagnosticSeverity.Critical,
                            "ActiveAlarmOrFault",
                            device.DisplayName,
                            $"{entry.Definition.DisplayName} is active."));
                    }
                    if (isManualOverride)
                    {
                        diagnostics.Add(new SupervisoryDiagnosticSnapshot(
                            entry.State.TimestampUtc,
                            SupervisoryDiagnosticSeverity.Warning,
                            "ManualOverride",
                            device.DisplayName,
                            $"{entry.Definition.DisplayName} is controlled by {entry.State.LastWriter}."));
                    }
                }

                // Health and the stale count use every point on the device, not just the subset
                // kept for display. For example, a running device with 10 points, 2 of them Stale
                // and the rest Good, gives Stale and "2 of 10 points are stale."
                var deviceHealth = EvaluateHealth(isRunning, points.Select(item => item.Quality));
                string detail = HealthDetail(deviceHealth, points.Count, points.Count(item => item.Quality == SystemPointQuality.Stale));
                devices.Add(new SupervisoryDeviceSnapshot(
                    device.Id.Value,
                    device.DisplayName,
                    device.DeviceKind,
                    device.Model,
                    device.UnitId,
                    deviceHealth,
                    detail,
                    SelectSupervisoryPoints(device.DeviceKind, points)));
            }

            // A running connection with no devices gets Waiting, because CombineHealth returns
            // Waiting for an empty input.
            var connectionHealth = isRunning
                ? CombineHealth(devices.Select(item => item.Health))
                : SupervisoryHealth.Stopped;
            connections.Add(new SupervisoryConnectionSnapshot(
                connection.Id.Value,
                connection.DisplayName,
                connection.Transport,
                connectionHealth,
                isRunning ? $"{devices.Count} device(s) published on this boundary." : "Modbus server is stopped.",
                devices));
        }

        // Only the last 24 runtime diagnostics and 24 ownership conflicts are merged; codes
        // containing "Failed" in any case become Critical, all others Warning.
        foreach (var diagnostic in _runtime.GetDiagnostics().TakeLast(24))
        {
            diagnostics.Add(new SupervisoryDiagnosticSnapshot(
                diagnostic.TimestampUtc,
                diagnostic.Code.Contains("Failed", StringComparison.OrdinalIgnoreCase)
                    ? SupervisoryDiagnosticSeverity.Critical
                    : SupervisoryDiagnosticSeverity.Warning,
                diagnostic.Code,
                "Deterministic runtime",
                diagnostic.Message));
        }
        // Materialized because it is enumerated here and its Length is reported in the snapshot.
        var ownershipConflicts = _runtime.Ownership.GetDiagnostics().TakeLast(24).ToArray();
        foreach (var conflict in ownershipConflicts)
        {
            diagnostics.Add(new SupervisoryDiagnosticSnapshot(
                conflict.TimestampUtc,
                SupervisoryDiagnosticSeverity.Critical,
                conflict.Code,
                conflict.Target.ToString(),
                conflict.Message));
        }

        // Graph nodes and links are indexed for search only and do not affect health or counts.
        var graphDocument = _graph.GetDraftSnapshot();
        foreach (var node in graphDocument.Nodes)
        {
            searchEntries.Add(new SupervisorySearchEntry(
                node.Kind.ToString(),
                node.Id,
                node.DisplayName,
                $"Signal Logic / {node.DisplayName}",
                $"{node.DisplayName} {node.Kind} {node.BlockType} {node.SystemPointId} {node.Id}"));
        }
        foreach (var link in graphDocument.Links)
        {
            searchEntries.Add(new SupervisorySearchEntry(
                "Link",
                link.Id,
                link.Id,
                $"Signal Logic / {link.Id}",
                $"{link.Id} {link.SourceNodeId} {link.SourcePort} {link.TargetNodeId} {link.TargetPort}"));
        }

        // The compressor connection's running state is asked through the same delegate, so both
        // Capture overloads control it.
        var contributions = CreateContributions(
            registrySnapshot,
            connectionRunning(SystemPointFoundationService.CompressorConnectionId));
        var metrics = _runtime.GetMetrics();
        // Precedence follows CombineHealth, so a mix of one Online and one Stopped connection
        // gives Online. The diagnostics merged above do not change this value; only connection
        // health and activeAlarms do.
        var health = CombineHealth(
            connections.Select(item => item.Health)
                .Concat(activeAlarms > 0 ? new[] { SupervisoryHealth.Fault } : Array.Empty<SupervisoryHealth>()));

        // The default branch covers Waiting and Disabled.
        var healthReason = health switch
        {
            SupervisoryHealth.Online => "Running system is healthy",
            SupervisoryHealth.Stopped => "Connections are stopped; the active plan is retained",
            SupervisoryHealth.Stale => "Running with stale or delayed inputs",
            SupervisoryHealth.Fault => "Attention required: alarm, fault, or conflict is active",
            _ => "Waiting for live system values"
        };
        // Diagnostics from all sources are sorted newest first and capped at 64 in total, so many
        // per-point diagnostics can push older runtime or ownership entries out.
        return new SystemIntegrationSupervisorySnapshot(
            timestampUtc,
            health,
            healthReason,
            connections,
            contributions,
            diagnostics
                .OrderByDescending(item => item.TimestampUtc)
                .Take(64)
                .ToArray(),
            searchEntries,
            metrics,
            _graph.ActiveSignature,
            _graph.ActiveRevision,
            activeAlarms,
            staleValues,
            manualOverrides,
            ownershipConflicts.Length);
    }

    /// <summary>
    /// The IO connection id maps to the IO server, and every other id reads the compressor server's
    /// state.
    /// </summary>
    private bool ResolveConnectionRunning(SystemConnectionId id)
    {
        return id == SystemPointFoundationService.IoConnectionId
            ? _ioServer.IsRunning
            : _compressorServer.IsRunning;
    }

    /// <summary>
    /// Builds one row per compressor on the compressor connection. If there are none, it falls back
    /// to the water-loop summary's rows. It then appends either the reusable-plan loop rows (one or
    /// two) or a single water-loop row, so the result is never empty.
    /// </summary>
    private IReadOnlyList<SupervisoryContributionSnapshot> CreateContributions(
        SystemPointSnapshot registrySnapshot,
        bool compressorConnectionRunning)
    {
        var waterLoopSummary = _waterLoop.Summary;
        var contributions = registrySnapshot.Devices
            .Where(item => item.ConnectionId == SystemPointFoundationService.CompressorConnectionId &&
                           string.Equals(item.DeviceKind, "Compressor", StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => CompressorNumber(item.Id))
            .Select(device => CreateLiveContribution(
                device,
                registrySnapshot.Points.Where(item => item.Definition.DeviceId == device.Id),
                compressorConnectionRunning))
            .ToList();
        if (contributions.Count == 0)
        {
            // Fallback rows mark themselves active only when online with positive kW. Numbers use
            // "0.#", so a demand of 42.0 shows as "42%".
            contributions.AddRange(waterLoopSummary.Contributions.Select(item =>
                new SupervisoryContributionSnapshot(
                    item.Model,
                    item.Online ? "Online" : "Offline",
                    $"{item.DemandPercent:0.#}%",
                    $"{item.ContributionKw:0.#} kW",
                    item.Online && item.ContributionKw > 0d,
                    item.Quality == SystemPointQuality.Good ? SupervisoryHealth.Online : MapHealth(item.Quality))));
        }
        // Which loop rows appear depends on whether the graph has an active reusable plan at the
        // moment of capture.
        if (_graph.HasActiveReusablePlan)
        {
            contributions.AddRange(CreateReusableWaterLoopContributions(
                _graph.GetReusableRuntimeSnapshot()));
        }
        else
        {
            contributions.Add(new SupervisoryContributionSnapshot(
                "Water loop",
                waterLoopSummary.Status.ToString(),
                $"{waterLoopSummary.WaterFlowKgPerSecond:0.#} kg/s",
                $"TI-2 {waterLoopSummary.SimulatedLeavingTemperatureCelsius:0.00} °C",
                waterLoopSummary.Quality == SystemPointQuality.Good,
                MapHealth(waterLoopSummary.Quality)));
        }
        return contributions;
    }

    /// <summary>
    /// Each signal is taken from the first listed node key that is present. A missing signal
    /// becomes a Disabled zero, so quality can reach Good only when every required signal exists
    /// and is Good. Invalid or ConfigurationError wins over Stale, and Stale wins over everything
    /// else.
    /// </summary>
    private static SupervisoryContributionSnapshot CreateReusableWaterLoopContribution(
        ReusableGraphRuntimeSnapshot snapshot)
    {
        var flow = RequireSignal(snapshot.NodeValues,
            "constant-flow",
            "point-design-flow",
            "block-effective-flow",
            "block-flow-engineering");
        var leaving = RequireSignal(snapshot.NodeValues,
            "output-leaving-water",
            "block-ti2-response",
            "block-water-loop");
        var generatedCooling = RequireSignal(snapshot.NodeValues, "block-total-cooling");
        // Without the confirmed-cooling node, proven is generated cooling itself. In that case
        // hasEvaporatorWater always equals generatingHeat and proofAllows is true, so neither the
        // "not proven" headline nor the "proof OFF" suffix can appear.
        bool hasStartupProof = snapshot.NodeValues.ContainsKey("block-water-confirmed-cooling");
        var proven = hasStartupProof
            ? RequireSignal(snapshot.NodeValues, "block-water-confirmed-cooling")
            : generatedCooling;
        // The proof signal's quality is not part of the combined quality; it only feeds
        // proofAllows when startup proof exists.
        var proof = RequireSignal(snapshot.NodeValues, "output-system-water-proven");
        SystemPointQuality[] qualities =
        [
            flow.Quality,
            leaving.Quality,
            generatedCooling.Quality,
            proven.Quality
        ];
        SystemPointQuality quality =
            qualities.Contains(SystemPointQuality.Invalid) ||
            qualities.Contains(SystemPointQuality.ConfigurationError)
                ? SystemPointQuality.Invalid
                : qualities.Contains(SystemPointQuality.Stale)
                    ? SystemPointQuality.Stale
                    : qualities.All(item => item == SystemPointQuality.Good)
                        ? SystemPointQuality.Good
                        : SystemPointQuality.Disabled;
        // The 0.01 thresholds treat tiny residual values as zero.
        bool generatingHeat = generatedCooling.Value > 0.01d;
        bool hasEvaporatorWater = proven.Value > 0.01d;
        // Traces: with Good quality, 120 generated and 0 proven, the headline is "Evaporator water
        // not proven" and health is Waiting; with both at 0, it is "All compressors off".
        string headline = quality != SystemPointQuality.Good
            ? "Waiting for inputs"
            : generatingHeat && !hasEvaporatorWater
                ? "Evaporator water not proven"
                : hasEvaporatorWater ? "Evaporator water loop active" : "All compressors off";
        var health = quality == SystemPointQuality.Good && generatingHeat && !hasEvaporatorWater
            ? SupervisoryHealth.Waiting
            : MapHealth(quality);
        bool proofAllows = !hasStartupProof ||
            (proof.Quality == SystemPointQuality.Good && proof.Value > 0.5d);
        // For example, a flow of 12.34 with heat present but proof off shows "12.3 kg/s · proof
        // OFF".
        string flowText = $"{flow.Value:0.#} kg/s" + (generatingHeat && !proofAllows ? " · proof OFF" : string.Empty);
        return new SupervisoryContributionSnapshot(
            "Evaporator water loop",
            headline,
            flowText,
            $"TI-2 {leaving.Value:0.00} °C",
            hasEvaporatorWater,
            health);
    }

    /// <summary>
    /// The evaporator row is always present. The condenser row is added only when either its
    /// entering-temperature output or its proof output exists in the node values.
    /// </summary>
    internal static IReadOnlyList<SupervisoryContributionSnapshot> CreateReusableWaterLoopContributions(
        ReusableGraphRuntimeSnapshot snapshot)
    {
        var contributions = new List<SupervisoryContributionSnapshot>
        {
            CreateReusableWaterLoopContribution(snapshot)
        };
        if (snapshot.NodeValues.ContainsKey("output-condenser-water-entering-temperature") ||
            snapshot.NodeValues.ContainsKey("condenser-output-system-water-proven"))
        {
            contributions.Add(CreateReusableCondenserWaterLoopContribution(snapshot));
        }
        return contributions;
    }

    /// <summary>
    /// Flow and proof qualities join the combined quality only when their keys exist, so leaving an
    /// optional signal unconfigured does not drag quality down to Disabled. Entering, leaving,
    /// demand and accumulated are always counted.
    /// </summary>
    private static SupervisoryContributionSnapshot CreateReusableCondenserWaterLoopContribution(
        ReusableGraphRuntimeSnapshot snapshot)
    {
        var values = snapshot.NodeValues;
        var flow = RequireCondenserSignal(values,
            "condenser-output-system-water-flow",
            "condenser-block-water-flow-select");
        var entering = RequireCondenserSignal(values,
            "output-condenser-water-entering-temperature",
            "output-system-condenser-water-entering-temperature");
        var leaving = RequireCondenserSignal(values,
            "output-condenser-water-leaving-temperature",
            "output-system-condenser-water-leaving-temperature");
        var demand = RequireCondenserSignal(values, "block-plant-heat-rejection-demand");
        var accumulated = RequireCondenserSignal(values, "block-plant-total-heat-rejection");
        var proof = RequireCondenserSignal(values, "condenser-output-system-water-proven");
        bool hasFlow = values.ContainsKey("condenser-output-system-water-flow") ||
            values.ContainsKey("condenser-block-water-flow-select");
        bool hasProof = values.ContainsKey("condenser-output-system-water-proven");
        var qualities = new List<SystemPointQuality>
        {
            entering.Quality,
            leaving.Quality,
            demand.Quality,
            accumulated.Quality
        };
        if (hasFlow)
        {
            qualities.Add(flow.Quality);
        }
        if (hasProof)
        {
            qualities.Add(proof.Quality);
        }
        var quality = qualities.Contains(SystemPointQuality.Invalid) ||
            qualities.Contains(SystemPointQuality.ConfigurationError)
            ? SystemPointQuality.Invalid
            : qualities.Contains(SystemPointQuality.Stale)
                ? SystemPointQuality.Stale
                : qualities.All(item => item == SystemPointQuality.Good)
                    ? SystemPointQuality.Good
                    : SystemPointQuality.Disabled;
        bool hasDemand = demand.Value > 0.01d;
        bool proofAllows = !hasProof ||
            (proof.Quality == SystemPointQuality.Good && proof.Value > 0.5d);
        bool hasHeat = accumulated.Value > 0.01d;
        // Unlike the evaporator row, only Stale or Invalid produce "Waiting for inputs"; Good and
        // Disabled go on to the demand and proof checks. Example: demand 0.5, proof Good at 1 and
        // accumulated 0 gives "Condenser water proven · heat rejection unavailable". "All
        // compressors off" is reached only with no demand and a proof that is present but not
        // allowing.
        string headline = quality == SystemPointQuality.Stale ||
            quality == SystemPointQuality.Invalid
            ? "Waiting for inputs"
            : hasDemand && !proofAllows
                ? "Condenser water not proven"
                : hasDemand && hasHeat ? "Condenser water loop active"
                : hasDemand ? "Condenser water proven · heat rejection unavailable"
                : proofAllows ? "Condenser water proven" : "All compressors off";
        // Waiting takes precedence over the quality mapping whenever there is demand and either
        // proof blocks or no heat is accumulated, even if quality is Stale or Invalid.
        var health = hasDemand && (!proofAllows || !hasHeat)
            ? SupervisoryHealth.Waiting
            : MapHealth(quality);
        // Condenser flow is shown as a percentage, for example 57.25 shows as "57.3% flow".
        string flowText = hasFlow ? $"{flow.Value:0.#}% flow" : "Flow not configured";
        if (hasDemand && !proofAllows)
        {
            flowText += " · proof OFF";
        }
        return new SupervisoryContributionSnapshot(
            "Condenser water loop",
            headline,
            flowText,
            $"TI-3/TI-4 {entering.Value:0.00}/{leaving.Value:0.00} °C",
            proofAllows && hasHeat,
            health);
    }

    /// <summary>
    /// Local point ids must be unique within a device, because ToDictionary throws on a duplicate
    /// key. A missing Demand or SystemState entry leaves a null that TryNumeric rejects, which
    /// marks the row Invalid.
    /// </summary>
    private static SupervisoryContributionSnapshot CreateLiveContribution(
        SystemDeviceDefinition device,
        IEnumerable<SystemPointSnapshotEntry> pointEntries,
        bool connectionRunning)
    {
        var byId = pointEntries.ToDictionary(item => item.Definition.LocalPointId, StringComparer.Ordinal);
        byId.TryGetValue("Demand", out var demandEntry);
        byId.TryGetValue("SystemState", out var stateEntry);
        // Demand is accepted only from 0 to 100 and state only from 0 to 8, both inclusive.
        // Anything outside these ranges, or non-numeric, invalidates quality.
        bool demandValid = TryNumeric(demandEntry?.State.Value, out double demand) && demand is >= 0d and <= 100d;
        bool stateValid = TryNumeric(stateEntry?.State.Value, out double state) && state is >= 0d and <= 8d;
        var quality = CombineContributionQuality(demandEntry?.State.Quality, stateEntry?.State.Quality);
        if (!demandValid || !stateValid)
        {
            quality = SystemPointQuality.Invalid;
        }
        // Online needs a running connection, Good quality and a state strictly between 5.5 and
        // 6.5. For example, if the rated capacity resolves to 200 kW and demand is 40,
        // contributionKw is 80.
        bool online = connectionRunning && quality == SystemPointQuality.Good && Math.Abs(state - 6d) < 0.5d;
        double ratedKw = PlantIntegrationGraphComposer.ResolveRatedCapacityKw(device.Model);
        double contributionKw = online ? ratedKw * demand / 100d : 0d;
        return new SupervisoryContributionSnapshot(
            device.Model,
            online ? "Online" : "Offline",
            $"{(demandValid ? demand : 0d):0.#}%",
            $"{contributionKw:0.#} kW",
            online && contributionKw > 0d,
            connectionRunning ? MapHealth(quality) : SupervisoryHealth.Stopped);
    }

    /// <summary>
    /// "compressor-3" gives 3; "compressor-x" or "pump-1" gives int.MaxValue.
    /// </summary>
    private static int CompressorNumber(SystemDeviceId deviceId)
    {
        return deviceId.Value.StartsWith("compressor-", StringComparison.Ordinal) &&
               int.TryParse(deviceId.Value["compressor-".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : int.MaxValue;
    }

    /// <summary>
    /// Null, unconvertible, NaN or infinite values yield false with result 0. Exceptions other than
    /// the three caught types still propagate. A string such as "12.5" is parsed with the invariant
    /// culture.
    /// </summary>
    private static bool TryNumeric(object? value, out double result)
    {
        try
        {
            if (value is null)
            {
                result = 0d;
                return false;
            }
            result = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return double.IsFinite(result);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            result = 0d;
            return false;
        }
    }

    /// <summary>
    /// A missing point arrives as null, which is neither Good nor Stale. So one missing point gives
    /// Disabled unless the other is Invalid or Stale.
    /// </summary>
    private static SystemPointQuality CombineContributionQuality(
        SystemPointQuality? demandQuality,
        SystemPointQuality? stateQuality)
    {
        SystemPointQuality?[] qualities = [demandQuality, stateQuality];
        if (qualities.Any(item =>
                item is SystemPointQuality.Invalid or SystemPointQuality.ConfigurationError))
        {
            return SystemPointQuality.Invalid;
        }
        if (qualities.Any(item => item == SystemPointQuality.Stale))
        {
            return SystemPointQuality.Stale;
        }
        return qualities.All(item => item == SystemPointQuality.Good)
            ? SystemPointQuality.Good
            : SystemPointQuality.Disabled;
    }

    /// <summary>
    /// Compressors and IO modules show fixed point lists in group order. Any other kind shows its
    /// first 8 points after sorting.
    /// </summary>
    private static IReadOnlyList<SupervisoryPointSnapshot> SelectSupervisoryPoints(
        string deviceKind,
        IEnumerable<SupervisoryPointSnapshot> points)
    {
        var points0 = points.ToArray();
        if (string.Equals(deviceKind, "Compressor", StringComparison.OrdinalIgnoreCase))
        {
            return SelectPreferredPoints(points0, CompressorHomePointGroups);
        }
        if (string.Equals(deviceKind, "IoModule", StringComparison.OrdinalIgnoreCase))
        {
            return SelectPreferredPoints(points0, IoTemperaturePointGroups);
        }

        // Sorting puts active alarms first, then manual overrides, then non-Good before Good, and
        // finally orders by name case-insensitively.
        return points0
            .OrderByDescending(item => item.IsActiveAlarmOrFault)
            .ThenByDescending(item => item.IsManualOverride)
            .ThenBy(item => item.Quality == SystemPointQuality.Good ? 1 : 0)
            .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToArray();
    }

    /// <summary>
    /// Each group contributes at most one point: the first of its local ids that is present. Groups
    /// with no match are skipped, so the result can be shorter than the group list. If two points
    /// share a local id, the first one is kept.
    /// </summary>
    private static IReadOnlyList<SupervisoryPointSnapshot> SelectPreferredPoints(
        IReadOnlyList<SupervisoryPointSnapshot> points,
        IReadOnlyList<IReadOnlyList<string>> preferredPointGroups)
    {
        var byLocalId = points
            .GroupBy(item => GetLocalPointId(item.StableId), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var selected = new List<SupervisoryPointSnapshot>(preferredPointGroups.Count);
        foreach (var group in preferredPointGroups)
        {
            foreach (var localId in group)
            {
                if (byLocalId.TryGetValue(localId, out var value))
                {
                    selected.Add(value);
                    break;
                }
            }
        }
        return selected.ToArray();
    }

    /// <summary>
    /// Returns the text after the last "/points/", so "a/points/Demand" gives "Demand". An id
    /// without the separator is returned whole.
    /// </summary>
    private static string GetLocalPointId(string stableId)
    {
        int separator = stableId.LastIndexOf("/points/", StringComparison.Ordinal);
        return separator >= 0 ? stableId[(separator + "/points/".Length)..] : stableId;
    }

    /// <summary>
    /// Precedence is Fault, then Stale, then Online. For example, one Disabled and one Good point
    /// give Online, all-Disabled gives Disabled, and a running device with no points gives Waiting.
    /// </summary>
    private static SupervisoryHealth EvaluateHealth(
        bool running,
        IEnumerable<SystemPointQuality> qualities)
    {
        if (!running)
        {
            return SupervisoryHealth.Stopped;
        }
        var values = qualities.ToArray();
        if (values.Any(item => item is SystemPointQuality.Invalid or SystemPointQuality.ConfigurationError))
        {
            return SupervisoryHealth.Fault;
        }
        if (values.Any(item => item == SystemPointQuality.Stale))
        {
            return SupervisoryHealth.Stale;
        }
        if (values.Any(item => item == SystemPointQuality.Good))
        {
            return SupervisoryHealth.Online;
        }
        return values.Length == 0 ? SupervisoryHealth.Waiting : SupervisoryHealth.Disabled;
    }

    /// <summary>
    /// Precedence is Fault, then Stale, then Online, then Stopped, then Disabled, then Waiting. An
    /// empty input gives Waiting.
    /// </summary>
    private static SupervisoryHealth CombineHealth(IEnumerable<SupervisoryHealth> values)
    {
        var statuses = values.ToArray();
        if (statuses.Any(item => item == SupervisoryHealth.Fault)) return SupervisoryHealth.Fault;
        if (statuses.Any(item => item == SupervisoryHealth.Stale)) return SupervisoryHealth.Stale;
        if (statuses.Any(item => item == SupervisoryHealth.Online)) return SupervisoryHealth.Online;
        if (statuses.Any(item => item == SupervisoryHealth.Stopped)) return SupervisoryHealth.Stopped;
        if (statuses.Any(item => item == SupervisoryHealth.Disabled)) return SupervisoryHealth.Disabled;
        return SupervisoryHealth.Waiting;
    }

    /// <summary>
    /// Any quality value not listed maps to Waiting.
    /// </summary>
    private static SupervisoryHealth MapHealth(SystemPointQuality quality)
    {
        return quality switch
        {
            SystemPointQuality.Good => SupervisoryHealth.Online,
            SystemPointQuality.Stale => SupervisoryHealth.Stale,
            SystemPointQuality.Invalid or SystemPointQuality.ConfigurationError => SupervisoryHealth.Fault,
            SystemPointQuality.Disabled => SupervisoryHealth.Disabled,
            _ => SupervisoryHealth.Waiting
        };
    }

    /// <summary>
    /// Waiting and any unlisted health value share the default text.
    /// </summary>
    private static string HealthDetail(SupervisoryHealth health, int total, int stale)
    {
        return health switch
        {
            SupervisoryHealth.Online => $"{total} named points available.",
            SupervisoryHealth.Stale => $"{stale} of {total} points are stale.",
            SupervisoryHealth.Fault => "Invalid configuration or an active fault requires attention.",
            SupervisoryHealth.Stopped => "Connection stopped; last values remain visible.",
            SupervisoryHealth.Disabled => "Device is configured but not producing live values.",
            _ => "Waiting for the first live values."
        };
    }

    /// <summary>
    /// Requires a Boolean or Bitfield type as well as "alarm" or "fault" (case-insensitive) in the
    /// local id or display name. A numeric point named "FaultCode" therefore never counts as an
    /// alarm.
    /// </summary>
    private static bool IsExplicitAlarmOrFaultPoint(SystemPointDefinition definition)
    {
        return definition.DataType is SystemPointDataType.Boolean or SystemPointDataType.Bitfield &&
               (definition.LocalPointId.Contains("alarm", StringComparison.OrdinalIgnoreCase) ||
                definition.LocalPointId.Contains("fault", StringComparison.OrdinalIgnoreCase) ||
                definition.DisplayName.Contains("alarm", StringComparison.OrdinalIgnoreCase) ||
                definition.DisplayName.Contains("fault", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A Bitfield with any bit set counts as true. Null or values that cannot be converted count as
    /// false.
    /// </summary>
    private static bool IsTruthy(object? value)
    {
        if (value is bool flag) return flag;
        if (value is null) return false;
        try { return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0d; }
        catch { return false; }
    }

    /// <summary>
    /// Both Stepper1 and StagingPosition display as "STV Position", matching the alternatives in
    /// the compressor point group.
    /// </summary>
    private static string EngineeringDisplayName(SystemPointDefinition definition)
    {
        return definition.LocalPointId switch
        {
            "Demand" => "Demand",
            "Stepper1" or "StagingPosition" => "STV Position",
            "EnteringWaterTemperature" => "Entering Water Temperature",
            "LeavingWaterTemperature" => "Leaving Water Temperature",
            _ => definition.DisplayName
        };
    }

    /// <summary>
    /// Null shows as an em dash but keeps the unit, and Booleans show Yes or No with no unit.
    /// Floating-point values are limited to two decimals, so 3.14159 shows as "3.14". Other
    /// formattable values use their default format in the current culture.
    /// </summary>
    private static (string Value, string Unit) FormatValue(SystemPointDefinition definition, object? value)
    {
        string unit = definition.EngineeringUnit?.Symbol ?? string.Empty;
        if (value is null) return ("—", unit);
        if (definition.DataType == SystemPointDataType.Boolean)
        {
            return (Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "Yes" : "No", string.Empty);
        }
        if (value is IFormattable formattable)
        {
            string format = value is float or double or decimal ? "0.##" : null!;
            return (formattable.ToString(format, CultureInfo.CurrentCulture), unit);
        }
        return (Convert.ToString(value, CultureInfo.CurrentCulture) ?? "—", unit);
    }

    /// <summary>
    /// Outer order is display order, and each inner list holds alternatives, of which the first
    /// present one is used.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyList<string>> CompressorHomePointGroups =
    [
        ["Demand"],
        ["SpeedFromDemand"],
        ["Stepper1", "StagingPosition"],
        ["ActualPower"],
        ["DischargePressure"],
        ["SuctionPressure"],
        ["SuctionSuperheat"],
        ["DischargeSuperheat"]
    ];

    /// <summary>
    /// IO modules show up to 16 points, each group naming a single local id.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyList<string>> IoTemperaturePointGroups =
    [
        ["EnteringWaterTemperature"],
        ["LeavingWaterTemperature"],
        ["TemperatureInput3"],
        ["TemperatureInput4"],
        ["TemperatureInput5"],
        ["TemperatureInput6"],
        ["TemperatureInput7"],
        ["TemperatureInput8"],
        ["AnalogInput1"],
        ["AnalogInput2"],
        ["AnalogInput3"],
        ["AnalogInput4"],
        ["AnalogInput5"],
        ["AnalogInput6"],
        ["AnalogInput7"],
        ["AnalogInput8"]
    ];

    /// <summary>
    /// Returns the first present key's value. If none is present, it returns a Disabled zero, so
    /// callers never see Good for a missing signal.
    /// </summary>
    internal static ReusableSignalValue RequireSignal(
        IReadOnlyDictionary<string, ReusableSignalValue> values,
        params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var value))
            {
                return value;
            }
        }
        return ReusableSignalValue.Number(0d, "unitless", "None", SystemPointQuality.Disabled,
            "Signal has not executed yet.");
    }

    /// <summary>
    /// Applies the same first-present-key lookup and Disabled-zero fallback to the condenser keys.
    /// </summary>
    internal static ReusableSignalValue RequireCondenserSignal(
        IReadOnlyDictionary<string, ReusableSignalValue> values,
        params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var value))
            {
                return value;
            }
        }
        return ReusableSignalValue.Number(0d, "unitless", "None", SystemPointQuality.Disabled,
            "Signal has not executed yet.");
    }
}
