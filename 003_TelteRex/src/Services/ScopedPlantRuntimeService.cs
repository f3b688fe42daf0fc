/*
 * Holds at most one active plant program, identified by a random generation Guid, and advances its
 * compiled graph one simulation cycle at a time. Every public member takes one lock. Activate
 * validates and compiles a JSON copy of the program and claims its feedback signal producers. It
 * swaps the new generation in only after all of that succeeds. Between cycles, observations arrive
 * as batches, single samples or adapter-session batches, alongside manual overrides and compressor
 * commands. Each is timestamped and refused if it predates the last cycle or an earlier event on
 * the same point. Step reads inputs through override and staleness rules, executes the engine and
 * advances compressors, restoring their prior state if either throws, then publishes feedback.
 */
using System.Globalization;
using System.Collections.ObjectModel;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Owns one complete scoped program for a project generation.</summary>
public sealed class ScopedPlantRuntimeService
{
    /// <summary>
    /// Guards _active and everything reachable from it. Helpers such as FindAdapter and
    /// ValidateManualAction read _active without locking, so they assume the caller already holds
    /// it. Monitor locks are re-entrant, so SubmitAdapterBatch can call SubmitSamples and
    /// CaptureParallelWater can call CaptureWaterPorts while holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Used only by Copy. The string enum converter makes enums round-trip as names in both
    /// directions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>
    /// Per-writer connection state. It stays in ActiveProgram.Adapters after disconnect, so a
    /// reconnect can be checked against its session token and its last lifecycle event time.
    /// </summary>
    private sealed class AdapterSession
    {
        public required ScopedIoAdapterHandle Handle { get; init; }
        public required ProjectIoPointReference[] Points { get; init; }
        public required ScopedIoAdapterClock Clock { get; init; }
        public required SystemPointValueSource Source { get; init; }
        /// <summary>
        /// Starts at 0, so the first batch of a session may use any positive sequence.
        /// </summary>
        public long LastSequence { get; set; }
        /// <summary>
        /// Null until a batch is accepted. Afterwards SubmitAdapterBatch requires each batch's
        /// elapsed source time to be at least this value.
        /// </summary>
        public TimeSpan? LastSourceElapsed { get; set; }
        public DateTime? LastSampleUtc { get; set; }
        /// <summary>
        /// Set on open and on disconnect, but not by batches. Step refuses a cycle earlier than it,
        /// and a reopen of the same writer must not precede it.
        /// </summary>
        public DateTime LastEventUtc { get; set; }
        /// <summary>
        /// True from creation because a session is only created when OpenAdapterSession admits it.
        /// </summary>
        public bool Connected { get; set; } = true;
        public string DisconnectReason { get; set; } = string.Empty;
    }

    /// <summary>
    /// All state of one generation: the frozen program, its own registries, the compiled plan and
    /// engine, probe lists, and the mutable bookkeeping that Step and the submit methods share.
    /// Activate builds a fresh instance rather than mutating the current one.
    /// </summary>
    private sealed class ActiveProgram
    {
        public required Guid Generation { get; init; }
        public required ProjectPlantProgramDefinition Program { get; init; }
        /// <summary>
        /// Keyed by device StableId, as built by PrepareCompressors.
        /// </summary>
        public required System.Collections.Generic.Dictionary<string, CompressorBehaviorRuntime> Compressors { get; init; }
        public required SystemPointRegistry Points { get; init; }
        public required SystemSignalRegistry Signals { get; init; }
        public required PlantProgramService Programs { get; init; }
        public required CompiledReusableGraphPlan Plan { get; init; }
        public required ModularEquipmentPlan Equipment { get; init; }
        public required IReadOnlyList<ScopedIoFeedbackProjection> Feedback { get; init; }
        public required IReadOnlyList<ScopedCompressorCommand> CompressorCommands { get; init; }
        public required IReadOnlyDictionary<SystemPointId, ModularCompressorPoint> CompressorInputs { get; init; }
        public required IReadOnlyList<ScopedWaterProbe> WaterProbes { get; init; }
        /// <summary>
        /// Only read-only points. Each tuple holds the resolved source, the observation writer id
        /// (Item2) and the optional maximum observation age in seconds (Item3). Submission paths
        /// require the caller's writer to equal Item2 exactly.
        /// </summary>
        public required System.Collections.Generic.Dictionary<ProjectIoPointReference, ValueTuple<ScopedIoPointSource, string, double?>> Ingress { get; init; }
        public required IReadOnlyList<ScopedCompressorEnergyProbe> EnergyProbes { get; init; }
        public required IReadOnlyList<ScopedWaterInventoryProbe> WaterInventoryProbes { get; init; }
        public required IReadOnlyList<ScopedCoolingTowerProbe> CoolingTowerProbes { get; init; }
        public required IReadOnlyList<ScopedWaterLoopProbe> WaterLoopProbes { get; init; }
        /// <summary>
        /// Per device, the compressor sample time captured before the cycle's compressor step. This
        /// is the sample the graph read during that cycle, because ReadCompressorFeedback runs
        /// before StepCompressors advances the compressor.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, DateTime?> EnergySampleTimes { get; } = new(StringComparer.Ordinal);
        public required IReadOnlyDictionary<string, string> WaterFieldUnits { get; init; }
        /// <summary>
        /// Last (sequence, source time) per writer, recorded only for sequenced SubmitBatch calls.
        /// Adapter batches pass a null sequence and never appear here.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, ValueTuple<long, DateTime>> Batches { get; } = new(StringComparer.Ordinal);
        public System.Collections.Generic.Dictionary<string, AdapterSession> Adapters { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Points whose adapter session opened or disconnected and that have not received a sample
        /// since. Reads report them as Stale, and ReadCycleInput turns that into Invalid.
        /// </summary>
        public System.Collections.Generic.HashSet<ProjectIoPointReference> UnavailableObservations { get; } = [];
        /// <summary>
        /// Points whose continuity changed since the last completed cycle. A Good read of such a
        /// point becomes Invalid for exactly one cycle, because Step clears this set after each
        /// successful cycle. Points are only added once a cycle has run.
        /// </summary>
        public System.Collections.Generic.HashSet<ProjectIoPointReference> QualityBreaks { get; } = [];
        /// <summary>
        /// At most one override per point. Its owner and token gate any update or release.
        /// </summary>
        public System.Collections.Generic.Dictionary<ProjectIoPointReference, ScopedIoManualOverride> Manual { get; } = [];
        /// <summary>
        /// Time of the latest apply or release per point. It is kept after release so that a later
        /// action cannot predate it.
        /// </summary>
        public System.Collections.Generic.Dictionary<ProjectIoPointReference, DateTime> ManualTimes { get; } = [];
        /// <summary>
        /// Maps each feedback projection's boundary node id to the projection. Step's node callback
        /// uses it to pick which node values receive manual resolution and are recorded as
        /// underlying values.
        /// </summary>
        public required IReadOnlyDictionary<string, ScopedIoFeedbackProjection> Boundaries { get; init; }
        public required IReadOnlyDictionary<ProjectIoPointReference, ScopedIoPointSource> Sources { get; init; }
        /// <summary>
        /// Maps an ingress point id to its reference. ReadCycleInput indexes it directly for every
        /// non-compressor plan input; Activate's input check ensures each such input is an ingress
        /// point.
        /// </summary>
        public required IReadOnlyDictionary<SystemPointId, ProjectIoPointReference> InputReferences { get; init; }
        public ReusableGraphExecutionEngine Engine { get; } = new();
        /// <summary>
        /// Latest accepted sample timestamp per point. It is used for ordering checks and for
        /// maximum-age expiry.
        /// </summary>
        public System.Collections.Generic.Dictionary<ProjectIoPointReference, DateTime> SourceTimes { get; } = new();
        /// <summary>
        /// Simulation time of the last successful Step. While it is null, no quality breaks are
        /// recorded and no expiry is evaluated against a cycle.
        /// </summary>
        public DateTime? Clock { get; set; }
        /// <summary>
        /// Guid format N gives 32 hex digits without hyphens. The same id claims, publishes and
        /// releases this generation's feedback signals.
        /// </summary>
        public string ProducerId => $"scoped-model:{Generation:N}";

        /// <summary>
        /// Releases the producer claim on each feedback signal of this generation. It is called on
        /// a superseded, failed or stopped generation.
        /// </summary>
        public void ReleaseClaims()
        {
            foreach (ScopedIoFeedbackProjection projection in Feedback)
            {
                Signals.ReleaseProducer(projection.SignalId, ProducerId);
            }
        }
    }

    /// <summary>
    /// Null before the first successful Activate and after Stop.
    /// </summary>
    private ActiveProgram? _active;

    /// <summary>Opens a bounded, generation-scoped lifecycle for observed inputs.</summary>
    public ScopedIoAdapterOpenResult OpenAdapterSession(
        Guid generation,
        string writerId,
        SystemPointValueSource source,
        ScopedIoAdapterClock clock,
        Guid? expectedPreviousSessionId = null)
    {
        // Every refusal carries no handle, so a caller cannot submit batches after a failed open.
        ScopedIoAdapterOpenResult Reject(string code, string message) => new(false, code, message, null);
        lock (_gate)
        {
            ActiveProgram? active = _active;
            if (active is null || active.Generation != generation)
                return Reject("StaleActivation", "The adapter belongs to an inactive project generation.");
            // The writer id must match the id stored on the points exactly, so a padded value such
            // as " w" is refused rather than trimmed.
            if (string.IsNullOrWhiteSpace(writerId) || writerId != writerId.Trim())
                return Reject("InvalidAdapterWriter", "An exact, nonblank observation writer is required.");
            ProjectIoPointReference[] points;
            // Only observation provenances may open a session; manual and model sources have their
            // own paths.
            switch (source)
            {
                case SystemPointValueSource.Simulation:
                case SystemPointValueSource.ExternalProtocol:
                case SystemPointValueSource.PlantTest:
                    // The session covers every ingress point whose declared writer equals
                    // writerId. With no such point, it is refused just below.
                    points = active.Ingress.Where(pair => pair.Value.Item2 == writerId).Select(pair => pair.Key).ToArray();
                    break;
                default:
                    return Reject("InvalidObservationProvenance", "An adapter can supply observations, not manual or model authority.");
            }
            if (points.Length == 0) return Reject("UnknownAdapterWriter", "No resolved observation points are assigned to this writer.");
            // On a writer's first open, expectedPreviousSessionId must be null. On every later
            // open it must equal the previous session id, even after a disconnect. This lets only
            // the most recent holder reconnect.
            active.Adapters.TryGetValue(writerId, out AdapterSession? previous);
            if ((previous is null && expectedPreviousSessionId is not null)
                || (previous is not null && expectedPreviousSessionId != previous.Handle.SessionId))
                return Reject("StaleAdapterSession", "Reconnect requires the most recent session token for this writer.");
            if (previous?.Connected == true) return Reject("AdapterAlreadyConnected", "Disconnect the current session before reconnecting this writer.");
            // The simulation anchor must be UTC and no earlier than the last cycle, the previous
            // session's last event, and any last sample or manual action on the covered points.
            // Equal times are accepted.
            if (clock is null
                || clock.SourceAnchor < TimeSpan.Zero
                || !ValidAdapterEventTime(active, points, clock.SimulationAnchorUtc, previous))
                return Reject("InvalidAdapterClock", "The clock requires a nonnegative source anchor and UTC simulation time at or after the active cycle and this writer's observations/actions.");
            // A new session id each time. FindAdapter compares it, so replacing the dictionary
            // entry invalidates any older handle for this writer.
            var handle = new ScopedIoAdapterHandle(generation, Guid.NewGuid(), writerId);
            active.Adapters[writerId] = new AdapterSession { Handle = handle, Clock = clock, Source = source, Points = points, LastEventUtc = clock.SimulationAnchorUtc };
            // Even on reconnect, every covered point reads Stale until a new sample arrives. If a
            // cycle has already run, a non-overridden point also gets a quality break.
            MarkAdapterUnavailable(active, points);
            return new ScopedIoAdapterOpenResult(true, "AdapterConnected", "Session connected. Each point remains unavailable until a fresh sample arrives.", handle);
        }
    }

    /// <summary>Applies a strictly monotonic same-generation adapter batch.</summary>
    public ScopedIoWriteResult SubmitAdapterBatch(
        ScopedIoAdapterHandle handle,
        long sequence,
        TimeSpan sourceElapsed,
        IReadOnlyList<ScopedIoInputSample> samples)
    {
        lock (_gate)
        {
            // Refuses null, wrong-generation, replaced or disconnected handles before any batch
            // field is examined.
            ScopedIoWriteResult? failure = FindAdapter(handle, out ActiveProgram? active, out AdapterSession? adapter);
            if (failure is not null) return failure;
            if (sequence <= 0) return new(false, "InvalidBatchSequence", "Batch sequence numbers must be positive.");
            if (sequence <= adapter!.LastSequence) return new(false, "OutOfOrderBatch", "This connection already accepted or superseded the batch.");
            // For the first batch, the ?? turns the second test into sourceElapsed <
            // sourceElapsed, which is false, so only the anchor bound applies.
            if (sourceElapsed < adapter.Clock.SourceAnchor
                || sourceElapsed < (adapter.LastSourceElapsed ?? sourceElapsed))
                return new(false, "InvalidAdapterSampleTime", "Elapsed source time cannot precede the anchor or last accepted sample.");
            DateTime time;
            // The sample time is the simulation anchor plus the source time elapsed since the
            // source anchor. Example: SourceAnchor 10 s and elapsed 12.5 s give
            // SimulationAnchorUtc + 2.5 s. DateTime addition throws ArgumentOutOfRangeException
            // past the representable range; that becomes a refusal.
            try { time = adapter.Clock.SimulationAnchorUtc + (sourceElapsed - adapter.Clock.SourceAnchor); }
            catch (ArgumentOutOfRangeException) { return new(false, "InvalidAdapterSampleTime", "The mapped sample time is outside the UTC timeline."); }
            // The null sequence keeps adapter batches out of Batches. The session id lets the
            // batch pass SubmitSamples' check that an adapter-reserved writer uses its current
            // session.
            ScopedIoWriteResult result = SubmitSamples(handle.Generation, handle.WriterId, null, time, adapter.Source, samples, handle.SessionId);
            // Counters advance only on acceptance, so a refused batch can be resent with the same
            // sequence and elapsed time.
            if (result.Accepted)
            {
                adapter.LastSequence = sequence;
                adapter.LastSourceElapsed = sourceElapsed;
                adapter.LastSampleUtc = time;
            }
            return result;
        }
    }

    /// <summary>Closes a session and marks its points unavailable on the next cycle.</summary>
    public ScopedIoWriteResult DisconnectAdapter(ScopedIoAdapterHandle handle, DateTime simulationTimestampUtc, string reason)
    {
        lock (_gate)
        {
            // An already-disconnected session fails here with AdapterDisconnected, so disconnect
            // cannot be repeated.
            ScopedIoWriteResult? failure = FindAdapter(handle, out ActiveProgram? active, out AdapterSession? adapter);
            if (failure is not null) return failure;
            // The timing rule is checked before the reason, so a bad time is reported even when
            // the reason is also blank.
            if (!ValidAdapterEventTime(active!, adapter!.Points, simulationTimestampUtc, adapter))
                return new(false, "InvalidAdapterEventTime", "Disconnect time must be UTC and cannot precede the cycle or this writer's observations/actions.");
            if (string.IsNullOrWhiteSpace(reason)) return new(false, "MissingDisconnectReason", "Record why the observation connection was lost or stopped.");
            // The handle stays in Adapters with Connected false. Published samples are left in the
            // point registry; only their availability changes.
            adapter.Connected = false;
            adapter.LastEventUtc = simulationTimestampUtc;
            adapter.DisconnectReason = reason.Trim();
            MarkAdapterUnavailable(active!, adapter.Points);
            return new ScopedIoWriteResult(true, "AdapterDisconnected", "Connection closed; original samples remain visible and unavailable until refreshed on reconnect.");
        }
    }

    /// <summary>Read-only session diagnostics for the current program generation.</summary>
    public IReadOnlyList<ScopedIoAdapterSnapshot> CaptureAdapters(Guid generation)
    {
        lock (_gate)
        {
            ActiveProgram active = RequireGeneration(generation);
            // Sorted by writer id with ordinal comparison for a stable order. Points and the
            // unavailable subset are copied into new arrays, so the snapshot does not track later
            // changes.
            return Array.AsReadOnly(active.Adapters.Values.OrderBy(adapter => adapter.Handle.WriterId, StringComparer.Ordinal).Select(adapter =>
                new ScopedIoAdapterSnapshot(adapter.Handle, adapter.Clock, adapter.Source, adapter.Connected, adapter.LastSequence, adapter.LastSourceElapsed, adapter.LastSampleUtc, adapter.LastEventUtc, adapter.DisconnectReason,
                    Array.AsReadOnly(adapter.Points.ToArray()),
                    Array.AsReadOnly(adapter.Points.Where(active.UnavailableObservations.Contains).ToArray()))).ToArray());
        }
    }

    /// <summary>
    /// Caller must hold _gate. On success it returns null and sets both out values. On failure,
    /// adapter may be null or may be the session found when only the session id mismatched.
    /// </summary>
    private ScopedIoWriteResult? FindAdapter(ScopedIoAdapterHandle? handle, out ActiveProgram? active, out AdapterSession? adapter)
    {
        active = _active;
        adapter = null;
        if (handle is null || active is null || active.Generation != handle.Generation) return new(false, "StaleActivation", "The adapter belongs to an inactive project generation.");
        if (string.IsNullOrEmpty(handle.WriterId) || !active.Adapters.TryGetValue(handle.WriterId, out adapter) || adapter.Handle.SessionId != handle.SessionId)
            return new(false, "StaleAdapterSession", "The adapter session has been replaced or was never admitted.");
        if (!adapter.Connected) return new(false, "AdapterDisconnected", "Reconnect explicitly before submitting more observations.");
        return null;
    }

    /// <summary>
    /// All conditions use &gt;=, so an event at exactly the last cycle, last lifecycle event, last
    /// sample or last manual action time is accepted.
    /// </summary>
    private static bool ValidAdapterEventTime(ActiveProgram active, ProjectIoPointReference[] points, DateTime time, AdapterSession? previous)
        => time.Kind == DateTimeKind.Utc
        && (active.Clock is null || time >= active.Clock.Value)
        && (previous is null || time >= previous.LastEventUtc)
        && points.All(point => (!active.SourceTimes.TryGetValue(point, out DateTime lastSource) || time >= lastSource)
            && (!active.ManualTimes.TryGetValue(point, out DateTime lastManual) || time >= lastManual));

    /// <summary>
    /// A point under manual override gets no quality break, since the override value it reads does
    /// not change. Before the first cycle no break is recorded at all.
    /// </summary>
    private static void MarkAdapterUnavailable(ActiveProgram active, IEnumerable<ProjectIoPointReference> points)
    {
        foreach (ProjectIoPointReference point in points)
        {
            active.UnavailableObservations.Add(point);
            if (active.Clock is not null && !active.Manual.ContainsKey(point)) active.QualityBreaks.Add(point);
        }
    }

    /// <summary>
    /// Captures every compressor field that Step's failure path restores. The engine is captured as
    /// replay state so that a new engine can be rebuilt from it.
    /// </summary>
    private static CompressorRollback CaptureCompressorRollback(CompressorBehaviorRuntime compressor)
        => new(compressor.Engine.CaptureReplayState(), compressor.Initialized, compressor.Frame, compressor.EngineTime,
            compressor.LastCycle, compressor.SampleTime, compressor.Quality, compressor.EffectiveCommand, compressor.DischargeProtection.Capture());

    private sealed record CompressorRollback(
        Models.BehaviorReplayState State,
        bool Initialized,
        SimulationFrame? Frame,
        DateTime? EngineTime,
        DateTime? LastCycle,
        DateTime? SampleTime,
        SystemPointQuality Quality,
        ModularCompressorTestInput? EffectiveCommand,
        DischargeSuperheatProtection.Snapshot Dsh);

    /// <summary>
    /// Builds one runtime per compressor behavior, keyed by device StableId. Single throws
    /// InvalidOperationException unless exactly one device in the module has that id.
    /// Dictionary.Add throws ArgumentException if two modules use the same device id. Activate
    /// turns both into a failed activation.
    /// </summary>
    private static Dictionary<string, CompressorBehaviorRuntime> PrepareCompressors(ProjectPlantProgramDefinition program)
    {
        var result = new Dictionary<string, CompressorBehaviorRuntime>(StringComparer.Ordinal);
        foreach (ProjectPlantModuleDefinition module in program.Modules)
        {
            foreach (KeyValuePair<string, ProjectModularCompressorBehavior> pair in module.CompressorBehaviors)
            {
                ProjectDeviceDefinition device = module.Equipment.Single(device => device.StableId == pair.Key);
                StateSimulationTableSet tables = ModularCompressorBehaviorService.Read(pair.Value, device);
                result.Add(device.StableId, new CompressorBehaviorRuntime
                {
                    DeviceId = device.StableId,
                    ModuleId = module.InstanceId,
                    DisplayPath = $"{module.DisplayName} [{module.InstanceId}] / {device.DisplayName} [{device.StableId}]",
                    Hash = pair.Value.Sha256,
                    Tables = tables,
                    Engine = ModularCompressorBehaviorService.CreateEngine(pair.Value, tables)
                });
            }
        }
        return result;
    }

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for a device without attached behavior.
    /// Activate's filter does not cover that exception type, and here it reaches the caller
    /// unchanged.
    /// </summary>
    internal void WriteDshProtection(Guid generation, string deviceId, int address, ushort value)
    {
        lock (_gate) RequireGeneration(generation).Compressors[deviceId].DshWrite(address, value);
    }

    /// <summary>Changes only a standalone test/hardware command. Connected graph outputs own their published commands.</summary>
    public void SubmitCompressorTestInput(Guid generation, string deviceId, ModularCompressorTestInput input, DateTime timestampUtc)
    {
        ArgumentNullException.ThrowIfNull(input);
        lock (_gate)
        {
            ActiveProgram active = RequireGeneration(generation);
            if (!active.Compressors.TryGetValue(deviceId, out CompressorBehaviorRuntime? compressor))
                throw new InvalidOperationException("This active compressor has no attached behavior.");
            // While a native session is recorded, including after InvalidateNativeCompressor, test
            // inputs are refused.
            if (compressor.NativeSession.HasValue)
                throw new InvalidOperationException("The native controller channel owns this compressor's commands.");
            // A graph-bound role may appear in the input only with its current stored value;
            // unbound fields can still change. Example: with DemandPercent bound, an input that
            // keeps the same demand but changes SupplyVoltage is accepted.
            foreach (ScopedCompressorCommand binding in active.CompressorCommands.Where(binding => binding.Target.Reference.DeviceId == deviceId))
            {
                if ((binding.Target.Reference.Role == "DemandPercent" && input.DemandPercent != compressor.Command.DemandPercent)
                    || (binding.Target.Reference.Role == "InterlockClosed" && input.InterlockClosed != compressor.Command.InterlockClosed))
                    throw new InvalidOperationException("This command is owned by a graph signal. Edit or disconnect its draft binding before changing its test input.");
            }
            // The range checks also reject NaN and infinities, because double.IsFinite fails for
            // them before any comparison.
            if (!double.IsFinite(input.DemandPercent) || input.DemandPercent < 0 || input.DemandPercent > 100
                || !double.IsFinite(input.SupplyVoltage) || input.SupplyVoltage < 0 || input.SupplyVoltage > 1000)
                throw new ArgumentException("Test demand must be 0–100% and supply voltage 0–1000 V.");
            // The time must be UTC and no earlier than the last cycle or the previous command for
            // this compressor. Step later refuses to run a cycle earlier than this time.
            if (timestampUtc.Kind != DateTimeKind.Utc
                || (active.Clock is not null && timestampUtc < active.Clock.Value)
                || (compressor.CommandTime is not null && timestampUtc < compressor.CommandTime.Value))
                throw new ArgumentException("Test input time must be UTC and cannot precede the active cycle or previous input.");
            compressor.Command = input;
            compressor.CommandTime = timestampUtc;
        }
    }

    /// <summary>Lock-consistent behavior telemetry for red-zone projectors.</summary>
    public IReadOnlyList<ModularCompressorSnapshot> CaptureCompressors(Guid generation)
    {
        lock (_gate)
        {
            ActiveProgram active = RequireGeneration(generation);
            // Each snapshot reports the frame from the last Advance. The "Demand" value is
            // labelled as the interlock-gated effective command. Other values take their source
            // and lookup parameter from frame metadata, or fall back to "Behavior engine" and an
            // empty string.
            return Array.AsReadOnly(active.Compressors.Values.Select(compressor =>
            {
                var samples = new Dictionary<string,ModularCompressorSample>(StringComparer.Ordinal);
                if (compressor.Frame is not null)
                    foreach (KeyValuePair<string,double> value in compressor.Frame.Values)
                    {
                        compressor.Frame.ValuesWithMetadata.TryGetValue(value.Key, out SimulatedValue? metadata);
                        samples.Add(value.Key,new(value.Value,value.Key=="Demand"?"Effective command":metadata?.Source.ToString()??"Behavior engine",value.Key=="Demand"?"Command demand gated by effective interlock":metadata?.LookupParameter??""));
                    }
                return new ModularCompressorSnapshot(compressor.DeviceId,compressor.ModuleId,compressor.DisplayPath,compressor.Hash,compressor.Command,
                    compressor.CommandTime,compressor.SampleTime,compressor.Frame?.State,compressor.Frame?.TimeInStateSeconds,compressor.Frame?.TableOrigin??TableOrigin.Unknown,
                    new ReadOnlyDictionary<string,ModularCompressorSample>(samples))
                {
                    EffectiveCommand=compressor.EffectiveCommand,
                    Quality=compressor.Quality,
                    NativeCommandChannel=compressor.NativeChannel,
                    CommandSources = new ReadOnlyDictionary<string,string>(active.CompressorCommands.Where(binding => binding.Target.Reference.DeviceId==compressor.DeviceId)
                        .ToDictionary(binding => binding.Target.Reference.Role, binding => binding.SourcePath))
                };
            }).ToArray());
        }
    }

    /// <summary>
    /// Starts each compressor from its stored command (test or native), then overlays graph-bound
    /// roles from this cycle's staged feedback. A bound signal that is not Good leaves that field
    /// at its stored value and marks command quality bad. Any exception, including a missing staged
    /// signal, propagates to Step's rollback.
    /// </summary>
    private static void StepCompressors(ActiveProgram active, DateTime timestampUtc, IReadOnlyDictionary<SystemSignalId, ValueTuple<object, SystemPointQuality>> staged)
    {
        foreach (CompressorBehaviorRuntime compressor in active.Compressors.Values)
        {
            ModularCompressorTestInput command = compressor.Command;
            // Without a native session the command is good by default. With one, it needs a
            // connected channel, a received demand, and an interlock that was either received
            // natively or is graph-bound.
            bool commandQuality = !compressor.NativeSession.HasValue || compressor.NativeConnected && compressor.NativeDemandReceived
                && (compressor.NativeInterlockReceived || active.CompressorCommands.Any(binding => binding.Target.Reference.DeviceId == compressor.DeviceId && binding.Target.Reference.Role == "InterlockClosed"));
            foreach (ScopedCompressorCommand binding in active.CompressorCommands.Where(binding => binding.Target.Reference.DeviceId == compressor.DeviceId))
            {
                ValueTuple<object, SystemPointQuality> signalValue = staged[binding.SignalId];
                if (signalValue.Item2 != SystemPointQuality.Good) commandQuality = false;
                else if (binding.Target.Reference.Role == "DemandPercent")
                {
                    // The cast assumes a Double scalar, which Step stages for non-Boolean outputs.
                    // A demand outside 0–100 throws and fails the whole cycle.
                    var value = (double)signalValue.Item1;
                    if (value < 0 || value > 100) throw new InvalidOperationException($"Compressor '{compressor.DeviceId}' demand must be 0–100%.");
                    command = command with { DemandPercent = value };
                }
                else command = command with { InterlockClosed = (bool)signalValue.Item1 };
            }
            compressor.Advance(command, commandQuality, timestampUtc);
        }
    }

    /// <summary>
    /// Called during graph execution, before StepCompressors, so it reports the compressor as left
    /// by the previous cycle. Before the first Advance, Frame is null and the numeric roles read 0.
    /// Effective demand reads 0 unless the effective command has its interlock closed.
    /// </summary>
    private static ReusablePointReadResult ReadCompressorFeedback(ActiveProgram active, ModularCompressorPoint point)
    {
        CompressorBehaviorRuntime compressor = active.Compressors[point.Reference.DeviceId];
        var number = point.Reference.Role switch
        {
            "Running" => compressor.Frame?.State is CompressorState.RUNNING ? 1.0 : 0.0,
            "SpeedRPM" => compressor.Frame?.Values.GetValueOrDefault("ActualSpeedRPM") ?? 0.0,
            "ElectricalPowerKW" => compressor.Frame?.Values.GetValueOrDefault("ActualPowerKW") ?? 0.0,
            "EffectiveDemandPercent" => compressor.EffectiveCommand is { InterlockClosed: true } command ? command.DemandPercent : 0.0,
            _ => throw new InvalidOperationException("Unsupported compressor feedback role.")
        };
        // The value carries the compressor's own quality, not Good by default, so an invalid
        // compressor sample propagates into the graph.
        return new(new ReusableSignalValue(
            number,
            point.Point.DataType == SystemPointDataType.Boolean ? ReusableSignalType.Boolean : ReusableSignalType.Number,
            point.Point.EngineeringUnit.Id,
            point.Point.EngineeringUnit.Dimension,
            compressor.Quality,
            $"Previous completed compressor sample: {point.DisplayPath}; sampled {compressor.SampleTime:O}."));
    }

    /// <summary>Saved, source-tagged tower observations for red-zone presentation.</summary>
    public IReadOnlyList<ModularCoolingTowerObservation> CaptureCoolingTowers(Guid generation)
    {
        lock (_gate)
        {
            ActiveProgram active = RequireGeneration(generation);
            // Reads node values from the last completed cycle. A probe node absent from the
            // snapshot yields the dictionary's default value.
            IReadOnlyDictionary<string, ReusableSignalValue> values = active.Engine.Snapshot.NodeValues;
            ReusableSignalValue value(string id) => values.GetValueOrDefault(id);
            return Array.AsReadOnly(active.CoolingTowerProbes.Select(probe =>
                new ModularCoolingTowerObservation(probe.Definition, value(probe.Entering), value(probe.Definition.NodeId),
                    value(probe.Flow), value(probe.Heat), active.Clock)).ToArray());
        }
    }

    /// <summary>The currently published generation, if any.</summary>
    public Guid? ActiveGeneration { get { lock (_gate) return _active?.Generation; } }

    /// <summary>Read-only committed draft used by project save when no graph edit is pending.</summary>
    public ProjectPlantProgramDefinition? CaptureProgram()
    {
        // Returns a JSON copy so callers cannot mutate the active frozen program.
        lock (_gate) return _active is null ? null : Copy(_active.Program);
    }

    /// <summary>Validates one declared-I/O program and atomically replaces only its project generation.</summary>
    public ScopedPlantActivationResult Activate(ProjectPlantProgramDefinition program)
    {
        ArgumentNullException.ThrowIfNull(program);
        lock (_gate)
        {
            ActiveProgram? staged = null;
            try
            {
                // Works on a JSON copy so that later changes to the caller's object cannot alter
                // the active generation.
                ProjectPlantProgramDefinition frozen = Copy(program);
                // Each generation gets its own point, signal and block registries. Its producer
                // claims therefore do not contend with the previous generation's claims.
                var points = new SystemPointRegistry();
                var signals = new SystemSignalRegistry();
                var blocks = new ReusableBlockLibrary();
                var programs = new PlantProgramService(points, blocks);
                programs.RegisterIoCatalog(frozen);
                PlantProgramValidationResult validation = programs.Validate(frozen);
                // On any refusal the current generation stays active and its id is returned.
                if (!validation.Succeeded)
                    return new(false, _active?.Generation, validation.Diagnostics);

                ScopedIoExecutableGraph executable = programs.CreateIoExecutableGraph(frozen, signals);
                ReusableGraphCompileResult compiled = new ReusableIntegrationGraphCompiler(points, blocks, new ReusableFormulaCompiler(), null, signals)
                    .Compile(executable.Graph);
                if (!compiled.Succeeded)
                    return new(false, _active?.Generation, compiled.Diagnostics.Select(item => new PlantProgramDiagnostic(
                        item.Severity == VisualGraphDiagnosticSeverity.Error ? PlantTopologyDiagnosticSeverity.Error : PlantTopologyDiagnosticSeverity.Warning,
                        item.Code, item.Message)).ToArray());

                IReadOnlyList<ScopedIoPointSource> sources = programs.GetIoSources(frozen);
                // Each read-only source takes its writer id and maximum age from the one declared
                // point with the same instance, type and index. Single throws
                // InvalidOperationException otherwise, which the catch below reports.
                var ingress = sources.Where(source => source.Point.Access == SystemPointAccess.ReadOnly)
                    .ToDictionary(source => source.Reference, source =>
                    {
                        ProjectIoPointDefinition point = frozen.IoInstances.Single(io => io.Id == source.Reference.IoInstanceId)
                            .Points.Single(point => point.Type == source.Reference.Type && point.Index == source.Reference.Index);
                        return (source, point.ObservationWriterId, point.MaxObservationAgeSeconds);
                    });
                // An empty or null writer is allowed and leaves the point without a writer. A
                // nonempty writer must be nonblank and already trimmed, matching the exact-match
                // rule used on submission.
                if (ingress.Values.Any(input => !string.IsNullOrEmpty(input.ObservationWriterId)
                    && (string.IsNullOrWhiteSpace(input.ObservationWriterId) || input.ObservationWriterId != input.ObservationWriterId!.Trim())))
                    throw new InvalidOperationException("Observation writer IDs cannot contain surrounding whitespace.");
                // Every compiled point input must be either a read-only compressor point, read
                // from compressor state, or an ingress point with a declared writer. Any other
                // input fails activation here instead of failing later in ReadCycleInput's
                // InputReferences lookup.
                foreach (CompiledReusablePointInput input in compiled.Plan.PointInputs)
                {
                    if (programs.GetCompressorPoints(frozen).Any(point => point.Point.Id == input.PointId && point.Point.Access == SystemPointAccess.ReadOnly)) continue;
                    if (ingress.Values.Any(item => item.source.Point.Id == input.PointId && !string.IsNullOrWhiteSpace(item.ObservationWriterId))) continue;
                    throw new InvalidOperationException($"Observed input '{input.DisplayName}' requires an explicit observationWriterId before activation.");
                }
                staged = new ActiveProgram
                {
                    Generation = Guid.NewGuid(),
                    Program = frozen,
                    Equipment = ModularEquipmentPlan.Prepare(frozen),
                    Compressors = PrepareCompressors(frozen),
                    Points = points,
                    Signals = signals,
                    Programs = programs,
                    Plan = compiled.Plan,
                    Feedback = executable.Feedback,
                    WaterProbes = executable.WaterProbes,
                    Ingress = ingress,
                    EnergyProbes = executable.EnergyProbes,
                    WaterInventoryProbes = executable.WaterInventoryProbes,
                    CoolingTowerProbes = executable.CoolingTowerProbes,
                    WaterLoopProbes = executable.WaterLoopProbes,
                    CompressorCommands = executable.CompressorCommands,
                    CompressorInputs = programs.GetCompressorPoints(frozen).Where(point => point.Point.Access == SystemPointAccess.ReadOnly).ToDictionary(point => point.Point.Id),
                    WaterFieldUnits = executable.WaterProbes.SelectMany(probe => new[] {(probe.TemperatureNode, "degC"), (probe.FlowNode, "kg_s")})
                        .Where(field => field.Item1 is not null).ToDictionary(field => field.Item1!, field => field.Item2),
                    Boundaries = executable.Feedback.ToDictionary(output => output.BoundaryNodeId, StringComparer.Ordinal),
                    Sources = sources.ToDictionary(source => source.Reference),
                    InputReferences = ingress.ToDictionary(item => item.Value.source.Point.Id, item => item.Key)
                };
                // If any claim fails, the throw reaches the catch, which releases this staged
                // generation's claims while the current generation stays active.
                foreach (ScopedIoFeedbackProjection projection in executable.Feedback)
                {
                    if (!signals.TryClaimProducer(projection.SignalId, staged.ProducerId, out string reason))
                        throw new InvalidOperationException(reason);
                }
                // preserveCompatibleState false starts the new plan from fresh engine state.
                staged.Engine.Activate(compiled.Plan, preserveCompatibleState: false);
                // The swap happens only after validation, compilation, input checks and all claims
                // have succeeded. The old generation's claims are released afterwards.
                ActiveProgram? previous = _active;
                _active = staged;
                previous?.ReleaseClaims();
                return new ScopedPlantActivationResult(true, staged.Generation, Array.Empty<PlantProgramDiagnostic>());
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or JsonException or System.Xml.XmlException)
            {
                staged?.ReleaseClaims();
                return new ScopedPlantActivationResult(false, _active?.Generation,
                    [new PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity.Error, "ScopedActivationFailed", exception.Message)]);
            }
        }
    }

    /// <summary>Submits external state; an invalid point publishes no value.</summary>
    public ScopedIoWriteResult SubmitObservation(
        Guid generation, ProjectIoPointReference reference, object? value, SystemPointQuality quality,
        SystemPointValueSource source, string writerId, DateTime sourceTimestampUtc)
        => SubmitSamples(generation, writerId, null, sourceTimestampUtc, source, [new ScopedIoInputSample(reference, value, quality)]);

    /// <summary>Executes the transaction and publishes only registered logical feedback projections.</summary>
    public ReusableGraphRuntimeSnapshot Step(Guid generation, DateTime simulationTimestampUtc)
    {
        // The whole cycle, including rollback and publishing, runs under the lock, so no
        // submission can interleave with it.
        lock (_gate)
        {
            ActiveProgram active = RequireGeneration(generation);
            // Strictly later than the last cycle, so two cycles never share a timestamp.
            if (simulationTimestampUtc.Kind != DateTimeKind.Utc
                || (active.Clock is not null && simulationTimestampUtc <= active.Clock.Value))
                throw new ArgumentException("Simulation time must be UTC and strictly advance between cycles.", nameof(simulationTimestampUtc));
            // No recorded event may be later than the cycle being run. Otherwise an event stamped
            // in the future would already affect this cycle.
            if (active.SourceTimes.Values.Any(time => time > simulationTimestampUtc))
                throw new InvalidOperationException("A source observation is newer than the requested simulation cycle.");
            if (active.ManualTimes.Values.Any(time => time > simulationTimestampUtc))
                throw new InvalidOperationException("A manual action is newer than the requested simulation cycle.");
            if (active.Adapters.Values.Any(adapter => adapter.LastEventUtc > simulationTimestampUtc))
                throw new InvalidOperationException("An adapter lifecycle event is newer than the requested simulation cycle.");
            if (active.Compressors.Values.Any(compressor => compressor.CommandTime > simulationTimestampUtc))
                throw new InvalidOperationException("A compressor test input is newer than the requested simulation cycle.");

            // Engine node state, the last snapshot and every compressor are captured so that the
            // catch below can restore the state from before the cycle.
            IReadOnlyDictionary<string, ReusableNodeStateSnapshot> nodeState = active.Engine.CaptureState();
            ReusableGraphRuntimeSnapshot previousRuntime = active.Engine.Snapshot;
            Dictionary<string, CompressorRollback> compressorState = active.Compressors.ToDictionary(pair => pair.Key, pair => CaptureCompressorRollback(pair.Value));
            // staged holds each graph output signal's scalar and quality after manual resolution;
            // StepCompressors and publishing read it. underlying holds each boundary node's value
            // before manual resolution, used for device observations.
            var staged = new Dictionary<SystemSignalId, ValueTuple<object, SystemPointQuality>>();
            var underlying = new Dictionary<SystemSignalId, ReusableSignalValue>();
            ReusableGraphRuntimeSnapshot snapshot;
            try
            {
                // Inputs go through ReadCycleInput. The lambdas that throw reject raw adapters,
                // undeclared signal inputs and physical register writes, so this runtime only uses
                // declared I/O, signal outputs and node values.
                snapshot = active.Engine.Execute(
                    simulationTimestampUtc,
                    input => ReadCycleInput(active, input, simulationTimestampUtc),
                    _ => throw new InvalidOperationException("Raw adapters are not active in this scoped runtime."),
                    _ => throw new InvalidOperationException("Undeclared System Signal input."),
                    (_, _) => throw new InvalidOperationException("Physical register outputs are not active in this scoped runtime."),
                    (output, value) =>
                    {
                        // SingleOrDefault throws if two compressor commands share one signal.
                        ScopedCompressorCommand? command = active.CompressorCommands.SingleOrDefault(command => command.SignalId == output.SignalId);
                        if (command is not null)
                        {
                            // A signal that drives a compressor must match the target point's unit
                            // id, dimension and Boolean/Number type exactly; there is no
                            // conversion.
                            if (value.UnitId != command.Target.Point.EngineeringUnit.Id || value.Dimension != command.Target.Point.EngineeringUnit.Dimension
                                || value.Type != (command.Target.Point.DataType == SystemPointDataType.Boolean ? ReusableSignalType.Boolean : ReusableSignalType.Number))
                                throw new InvalidOperationException($"Compressor command '{output.DisplayName}' requires its exact signal type and engineering unit.");
                        }
                        if (!double.IsFinite(value.Value)) throw new InvalidOperationException($"Feedback '{output.DisplayName}' produced a non-finite value.");
                        // Boolean outputs are staged as bool and numeric ones as double.
                        // StepCompressors' casts rely on this. Adding the same signal twice in a
                        // cycle throws.
                        object scalar = output.Definition.DataType == SystemPointDataType.Boolean ? value.BooleanValue : value.Value;
                        staged.Add(output.SignalId, (scalar, value.Quality));
                        return "scoped logical feedback";
                    },
                    null,
                    (nodeId, value) =>
                    {
                        // Canonical water fields are checked here: degC must carry the Temperature
                        // dimension and kg_s the MassFlow dimension, and both must be finite
                        // numbers.
                        if (active.WaterFieldUnits.TryGetValue(nodeId, out string? expectedUnit))
                        {
                            if (value.Type != ReusableSignalType.Number || value.UnitId != expectedUnit
                                || value.Dimension != (expectedUnit == "degC" ? "Temperature" : "MassFlow") || !double.IsFinite(value.Value))
                                throw new InvalidOperationException($"Water field '{nodeId}' did not produce a finite canonical {expectedUnit} value.");
                        }
                        // Nodes that are not feedback boundaries pass through unchanged.
                        if (!active.Boundaries.TryGetValue(nodeId, out ScopedIoFeedbackProjection? projection)) return value;
                        if (!double.IsFinite(value.Value)) throw new InvalidOperationException($"Feedback '{projection.Target.DisplayPath}' produced a non-finite value.");
                        // The value before manual resolution is kept so that device observations
                        // still show the model's own value when an override is active.
                        underlying.Add(projection.SignalId, value);
                        return ResolveManualValue(active, projection.Target.Reference, value);
                    });
                    // Compressors advance inside the try, so a bad demand or missing staged signal
                    // also rolls back the engine.
                    StepCompressors(active, simulationTimestampUtc, staged);
            }
            catch
            {
                // Only the engine and the compressors are restored. Clock, observations, manual
                // state and quality breaks were not changed by the cycle, so the next Step retries
                // from the same starting point.
                active.Engine.RestoreState(nodeState);
                active.Engine.RestoreSnapshot(previousRuntime);
                foreach ((string deviceId, CompressorRollback rollback) in compressorState)
                {
                    CompressorBehaviorRuntime runtime = active.Compressors[deviceId];
                    // The engine is rebuilt from replay state, and the identity is carried over
                    // from the failed engine to the rebuilt one.
                    Models.CompressorBehaviorIdentity identity = runtime.Engine.ActiveBehaviorIdentity;
                    runtime.Engine = StateBasedSimulationEngine.RestoreForReplay(runtime.Tables, rollback.State);
                    runtime.Engine.ActiveBehaviorIdentity = identity;
                    runtime.Initialized = rollback.Initialized; runtime.Frame = rollback.Frame;
                    runtime.EngineTime = rollback.EngineTime; runtime.LastCycle = rollback.LastCycle;
                    runtime.Quality = rollback.Quality; runtime.EffectiveCommand = rollback.EffectiveCommand;
                    runtime.DischargeProtection.Restore(rollback.Dsh); runtime.SampleTime = rollback.SampleTime;
                }
                throw;
            }
            // Publishing runs only after execution and compressor stepping succeed. The signal
            // receives the resolved value, while the device point receives the underlying model
            // value and quality, tagged with the writer node.
            foreach (ScopedIoFeedbackProjection projection in active.Feedback)
            {
                (object value, SystemPointQuality quality) = staged[projection.SignalId];
                if (!active.Signals.TryPublish(
                    projection.SignalId, value, quality, SystemPointValueSource.SystemIntegration, active.ProducerId, simulationTimestampUtc,
                    true, out string reason))
                    throw new InvalidOperationException(reason);
                active.Points.PublishDeviceObservations(projection.Target.Point.DeviceId, new Dictionary<string, SystemPointValueObservation>
                {
                    [projection.Target.Point.LocalPointId] = new(
                        projection.Target.Point.DataType == SystemPointDataType.Boolean ? underlying[projection.SignalId].BooleanValue : underlying[projection.SignalId].Value,
                        underlying[projection.SignalId].Quality,
                        SystemPointValueSource.SystemIntegration,
                        active.ProducerId + "/" + projection.WriterNodeId,
                        simulationTimestampUtc)
                });
            }
            // Advanced only at this point, so every event-time check keeps using the previous
            // cycle until the cycle has completed.
            active.Clock = simulationTimestampUtc;
            // These are the pre-cycle compressor sample times captured for rollback, which are the
            // samples the graph read during this cycle.
            foreach (ScopedCompressorEnergyProbe probe in active.EnergyProbes)
                active.EnergySampleTimes[probe.Definition.DeviceId] = compressorState[probe.Definition.DeviceId].SampleTime;
            // Clearing here limits each continuity break to the one cycle that just ran.
            active.QualityBreaks.Clear();
            return SnapshotCopy(snapshot);
        }
    }

    /// <summary>Captures one resolved observation. Adapters should poll at their own bounded rate.</summary>
    public ScopedIoPointObservation Observe(Guid generation, ProjectIoPointReference reference)
    {
        // Throws InvalidOperationException for an inactive generation and ArgumentException for an
        // unknown reference.
        lock (_gate) return ObserveCurrent(RequireGeneration(generation), reference);
    }

    /// <summary>Last successfully completed cycle for the active generation.</summary>
    public ReusableGraphRuntimeSnapshot Snapshot
    {
        // Returns a copy of the empty snapshot when no generation is active.
        get { lock (_gate) return SnapshotCopy(_active?.Engine.Snapshot ?? ReusableGraphRuntimeSnapshot.Empty); }
    }

    public void Stop(Guid generation)
    {
        // Throws if the generation is not the active one. Otherwise it releases its signal claims,
        // and every later call with that generation fails.
        lock (_gate) { RequireGeneration(generation).ReleaseClaims(); _active = null; }
    }

    /// <summary>
    /// Returns the active program only when the requested generation matches.
    /// </summary>
    private ActiveProgram RequireGeneration(Guid generation)
    {
        if (_active is null || _active.Generation != generation)
            throw new InvalidOperationException("The project generation is no longer active.");
        return _active;
    }

    /// <summary>
    /// The serialize-then-deserialize round trip produces an object graph that shares no references
    /// with its input.
    /// </summary>
    private static ProjectPlantProgramDefinition Copy(ProjectPlantProgramDefinition program)
        => JsonSerializer.Deserialize<ProjectPlantProgramDefinition>(JsonSerializer.Serialize(program, JsonOptions), JsonOptions)!;

    /// <summary>
    /// Copies each collection into new containers so that a returned snapshot is detached from the
    /// engine's own instances.
    /// </summary>
    private static ReusableGraphRuntimeSnapshot SnapshotCopy(ReusableGraphRuntimeSnapshot snapshot) => snapshot with
    {
        Outputs = new ReadOnlyDictionary<string, ReusableSignalValue>(new Dictionary<string, ReusableSignalValue>(snapshot.Outputs)),
        NodeValues = new ReadOnlyDictionary<string, ReusableSignalValue>(new Dictionary<string, ReusableSignalValue>(snapshot.NodeValues)),
        Trace = Array.AsReadOnly(snapshot.Trace.ToArray()),
        ActiveNodeIds = new HashSet<string>(snapshot.ActiveNodeIds),
        InjectionFactors = new ReadOnlyDictionary<string, double>(new Dictionary<string, double>(snapshot.InjectionFactors))
    };

    /// <summary>
    /// A null value is valid only with a non-Good quality. Boolean points need a bool. Numeric
    /// points accept built-in numeric types whose double conversion is finite. Example: int 5
    /// passes, the string "5" fails, double.NaN fails, and null with Bad quality passes.
    /// </summary>
    private static bool ValidValue(object? value, SystemPointDataType type, SystemPointQuality quality)
    {
        if (value is null) return quality != SystemPointQuality.Good;
        return type == SystemPointDataType.Boolean
            ? value is bool
            : value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal
                && double.IsFinite(Convert.ToDouble(value, CultureInfo.InvariantCulture));
    }

    /// <summary>Lock-consistent observation of configured compressor energy accounts.</summary>
    public IReadOnlyList<ModularCompressorEnergyObservation> CaptureCompressorEnergy(Guid generation)
    {
        lock (_gate)
        {
            ActiveProgram active = RequireGeneration(generation);
            // Node values come from the last completed cycle. Sample times are the compressor
            // samples that cycle read.
            ReusableGraphRuntimeSnapshot snapshot = active.Engine.Snapshot;
            ReusableSignalValue value(string id) => snapshot.NodeValues.GetValueOrDefault(id);
            return Array.AsReadOnly(active.EnergyProbes.Select(probe =>
                new ModularCompressorEnergyObservation(probe.Definition, value(probe.Cooling), value(probe.Power),
                    value(probe.Evaporator), value(probe.Condenser), active.Clock,
                    active.EnergySampleTimes.GetValueOrDefault(probe.Definition.DeviceId))).ToArray());
        }
    }

    /// <summary>Compiled modular equipment generation. Bindings remain unresolved until a modeled device opens.</summary>
    public ModularEquipmentPlan CaptureEquipment(Guid generation)
    {
        lock (_gate)
        {
            // The same check as RequireGeneration, with an equipment-specific message. The plan
            // object is returned as is.
            if (_active is null || _active.Generation != generation)
                throw new InvalidOperationException("The modular equipment generation is no longer active.");
            return _active.Equipment;
        }
    }

    /// <summary>
    /// The lock is released before Resolve runs, because CaptureEquipment returns first.
    /// </summary>
    public ModularEndpointRoute ResolveEquipmentEndpoint(Guid generation, string channelId, int unitId)
        => CaptureEquipment(generation).Resolve(channelId, unitId);

    /// <summary>Submits one complete external scan atomically.</summary>
    public ScopedIoWriteResult SubmitBatch(Guid generation, ScopedIoInputBatch batch)
    {
        // A null batch throws; every other problem is returned as a refused result by
        // SubmitSamples.
        ArgumentNullException.ThrowIfNull(batch);
        return SubmitSamples(generation, batch.WriterId, batch.Sequence, batch.SourceTimestampUtc, batch.Source, batch.Samples);
    }

    private ScopedIoWriteResult SubmitSamples(
        Guid generation, string writer, long? sequence, DateTime timestamp, SystemPointValueSource source,
        IReadOnlyList<ScopedIoInputSample> samples, Guid? adapterSessionId = null)
    {
        // Every refusal returns before anything is published, so a batch is applied entirely or
        // not at all.
        ScopedIoWriteResult Fail(string code, string message) => new(false, code, message);
        // The samples are copied before locking so that later changes to the caller's list cannot
        // affect validation or publishing.
        ScopedIoInputSample[]? copy = samples?.ToArray();
        lock (_gate)
        {
            ActiveProgram? active = _active;
            if (active is null || active.Generation != generation) return Fail("StaleActivation", "The observation belongs to an inactive project generation.");
            // Null samples, samples with null references and empty batches are refused before any
            // per-point check.
            if (copy is null || copy.Length == 0 || copy.Any(sample => sample?.Reference is null)) return Fail("InvalidObservationBatch", "A batch requires at least one identified sample.");
            // Duplicates are detected with the reference type's equality; two entries for one
            // point refuse the whole batch.
            if (copy.Select(sample => sample.Reference).Distinct().Count() != copy.Length)
                return Fail("DuplicateObservationPoint", "A batch cannot contain two values for the same point.");
            if (timestamp.Kind != DateTimeKind.Utc) return Fail("InvalidSourceTime", "Source time must be UTC.");
            if (string.IsNullOrWhiteSpace(writer)) return Fail("WrongObservationWriter", "An observation writer is required.");
            // A writer that has ever opened an adapter session may submit only through its current
            // connected session; direct batches and single observations are refused. Writers
            // without a session are unaffected.
            if (active.Adapters.TryGetValue(writer, out AdapterSession? owner) && (!owner.Connected || adapterSessionId != owner.Handle.SessionId))
                return Fail("AdapterSessionRequired", "This writer is reserved by an adapter. Use its current connected session.");
            // A null sequence skips both sequence checks. Single observations and adapter batches
            // use that path.
            if (sequence is <= 0) return Fail("InvalidBatchSequence", "Batch sequence numbers must be positive.");
            // Against the writer's last sequenced batch, the sequence must rise strictly while the
            // source time may stay equal. The first sequenced batch from a writer is always
            // accepted.
            if (sequence is not null && active.Batches.TryGetValue(writer, out ValueTuple<long, DateTime> lastBatch))
            {
                if (sequence <= lastBatch.Item1) return Fail("OutOfOrderBatch", "This writer batch was already received or superseded.");
                if (timestamp < lastBatch.Item2) return Fail("OutOfOrderObservation", "A writer's batch source time cannot move backwards.");
            }
            switch (source)
            {
                case SystemPointValueSource.Simulation:
                case SystemPointValueSource.ExternalProtocol:
                case SystemPointValueSource.PlantTest:
                    // The first loop validates every sample and the second publishes them. Without
                    // this split, a later invalid sample could leave earlier ones already
                    // published.
                    foreach (ScopedIoInputSample item in copy)
                    {
                        if (!active.Ingress.TryGetValue(item.Reference, out var input)) return Fail("NotObservationPoint", "A point is missing, unresolved or owned by model feedback.");
                        if (input.Item2 != writer) return Fail("WrongObservationWriter", "The writer does not own every point in this batch.");
                        // A sample at the same time as the point's last one is accepted; only
                        // strictly older ones are refused.
                        if (active.SourceTimes.TryGetValue(item.Reference, out DateTime last) && timestamp < last) return Fail("OutOfOrderObservation", "An older source sample cannot overwrite a newer observation.");
                        if (!Enum.IsDefined(item.Quality)) return Fail("InvalidObservationProvenance", "The sample quality is unsupported.");
                        if (!ValidValue(item.Value, input.Item1.Point.DataType, item.Quality)) return Fail("InvalidObservationValue", "Every value must match its point type and be finite; Good requires a value.");
                    }
                    foreach (ScopedIoInputSample item in copy)
                    {
                        (ScopedIoPointSource input, _, double? maximumAge) = active.Ingress[item.Reference];
                        // A break is recorded for a non-overridden point after the first cycle if
                        // the sample is not Good. It is also recorded if the point was fresh at
                        // the last cycle but this sample's time shows the old sample had expired.
                        // Example: max age 5 s, last sample at 100 s, last cycle at 103 s (3 < 5),
                        // new sample at 106 s (6 ≥ 5) marks a break.
                        if (!active.Manual.ContainsKey(item.Reference) && active.Clock is { } previousTime
                            && (item.Quality != SystemPointQuality.Good
                                || (maximumAge is { } allowedAge && active.SourceTimes.TryGetValue(item.Reference, out DateTime lastSource)
                                    && (previousTime - lastSource).TotalSeconds < allowedAge && (timestamp - lastSource).TotalSeconds >= allowedAge)))
                            active.QualityBreaks.Add(item.Reference);
                        active.Points.PublishDeviceObservations(input.Point.DeviceId, new Dictionary<string, SystemPointValueObservation>
                        {
                            [input.Point.LocalPointId] = new(item.Value, item.Quality, source, writer, timestamp)
                        });
                        // Recording the time and clearing unavailability makes the point readable
                        // as Good again from the next cycle.
                        active.SourceTimes[item.Reference] = timestamp;
                        active.UnavailableObservations.Remove(item.Reference);
                    }
                    // Only sequenced batches update the per-writer record.
                    if (sequence is not null) active.Batches[writer] = (sequence.Value, timestamp);
                    return new ScopedIoWriteResult(true, "Accepted", "All observations accepted by the active scoped program.");
                // Manual and model provenances are refused here, even for a valid writer.
                default: return Fail("InvalidObservationProvenance", "Manual/model ownership uses a separate path.");
            }
        }
    }

    /// <summary>Retained status/value/time/writer for every resolved I/O source.</summary>
    public IReadOnlyList<ScopedIoPointObservation> CaptureObservations(Guid generation)
    {
        lock (_gate)
        {
            ActiveProgram active = RequireGeneration(generation);
            // One entry per resolved source, including model feedback points as well as ingress
            // points.
            return Array.AsReadOnly(active.Sources.Values.Select(source => ObserveCurrent(active, source.Reference)).ToArray());
        }
    }

    /// <summary>
    /// False for a point without a maximum age or without any accepted sample. Example: max age 5 s
    /// and last sample at 100 s expire at time 105 s, since the comparison uses &gt;=.
    /// </summary>
    private static bool IsExpired(ActiveProgram active, ProjectIoPointReference reference, DateTime time)
        => active.Ingress.TryGetValue(reference, out var input) && input.Item3 is { } age
            && active.SourceTimes.TryGetValue(reference, out DateTime sourceTime) && (time - sourceTime).TotalSeconds >= age;

    /// <summary>
    /// Returns the registry observation unchanged only if it is Good, not awaiting a fresh adapter
    /// sample, and not expired against the last cycle's clock. Otherwise it is downgraded to Stale.
    /// Manual overrides are not applied here.
    /// </summary>
    private static ScopedIoPointObservation ObserveUnderlying(ActiveProgram active, ProjectIoPointReference reference)
    {
        if (!active.Sources.TryGetValue(reference, out ScopedIoPointSource? source))
            throw new ArgumentException("Selected I/O point is missing or unresolved.", nameof(reference));
        ScopedIoPointObservation raw = active.Programs.ObserveIoSource(source);
        if (raw.Quality == SystemPointQuality.Good && !active.UnavailableObservations.Contains(reference)
            && !(active.Clock is { } time && IsExpired(active, reference, time)))
            return raw;
        return raw with { Quality = SystemPointQuality.Stale };
    }

    /// <summary>
    /// Read-only compressor points come from compressor state and skip the rules below. Other
    /// inputs are read from the registry, downgraded to Stale while awaiting an adapter sample,
    /// then passed through manual resolution. A Stale result, or a Good one that is expired without
    /// override or has a quality break, becomes Invalid.
    /// </summary>
    private static ReusablePointReadResult ReadCycleInput(ActiveProgram active, CompiledReusablePointInput input, DateTime time)
    {
        if (active.CompressorInputs.TryGetValue(input.PointId, out ModularCompressorPoint? compressorPoint))
            return ReadCompressorFeedback(active, compressorPoint);
        ReusablePointReadResult result = ReusableIntegrationRuntimeNode.ReadRegistryPoint(active.Points, input);
        ProjectIoPointReference reference = active.InputReferences[input.PointId];
        if (result.Value.Quality == SystemPointQuality.Good && active.UnavailableObservations.Contains(reference))
            result = result with { Value = result.Value with { Quality = SystemPointQuality.Stale,
                Explanation = "Adapter is disconnected or this point is awaiting its first fresh sample from the new session." } };
        // An override replaces a Stale or expired value with a Good manual value. The override
        // therefore masks source loss, except in a cycle where a quality break is recorded.
        result = result with { Value = ResolveManualValue(active, reference, result.Value) };
        // Expiry is measured against the new cycle time, unlike ObserveUnderlying, which uses the
        // previous cycle's clock.
        return (result.Value.Quality == SystemPointQuality.Good
                && ((!active.Manual.ContainsKey(reference) && IsExpired(active, reference, time)) || active.QualityBreaks.Contains(reference)))
            || result.Value.Quality == SystemPointQuality.Stale
            ? result with { Value = result.Value with { Quality = SystemPointQuality.Invalid,
            Explanation="Input is stale or continuity changed since the previous cycle (source loss or manual action); timing resumes after this cycle." } }
            : result;
    }

    public ScopedIoManualResult ApplyManual(Guid generation, ProjectIoPointReference reference, object value, string ownerId, DateTime timestampUtc, Guid? expectedToken = null)
    {
        lock (_gate)
        {
            // Checks generation, point, owner and timing before any override rule.
            ScopedIoManualResult? invalid = ValidateManualAction(generation, reference, ownerId, timestampUtc);
            if (invalid is not null) return invalid;
            ActiveProgram active = _active!;
            // Only model feedback points and observed AO/DO points with a declared writer can be
            // overridden.
            if (!CanOverride(active, reference)) return new(false, "NotManualOutput", "Select resolved model feedback or an observed AO/DO with a declared writer. Observed input terminals cannot be overridden here.");
            // The value is checked as if Good, so null is refused, and it must match the point's
            // Boolean or numeric type.
            if (!ValidValue(value, active.Sources[reference].Point.DataType, SystemPointQuality.Good)) return new(false, "InvalidManualValue", "The manual value must match the output type and be finite.");
            // Updating an existing override needs the same owner and its current token. Each apply
            // issues a new token, so a caller must use the token from its latest apply.
            if (active.Manual.TryGetValue(reference, out ScopedIoManualOverride? current)
                && (current.OwnerId != ownerId || current.Token != expectedToken))
                return new(false, "ManualOwnershipConflict", "This output already has an override. Updating it requires the current owner and token.");
            // Passing a token when no override exists means the caller's override was already
            // released.
            if (current is null && expectedToken is not null) return new(false, "StaleManualToken", "The selected override has already been released or replaced.");
            var manual = new ScopedIoManualOverride(Guid.NewGuid(), ownerId, value, timestampUtc);
            active.Manual[reference] = manual; active.ManualTimes[reference] = timestampUtc;
            // Before the first cycle no break is needed, since no earlier value was read.
            if (active.Clock is not null) active.QualityBreaks.Add(reference);
            return new(true, "ManualApplied", "Logical override applied; connected logic uses it on the next step.", manual.Token);
        }
    }
    /// <summary>
    /// Only the current owner with the current token can release. The release time is recorded so
    /// later actions cannot predate it.
    /// </summary>
    public ScopedIoManualResult ReleaseManual(Guid generation, ProjectIoPointReference reference, string ownerId, Guid expectedToken, DateTime timestampUtc)
    {
        lock (_gate)
        {
            ScopedIoManualResult? invalid = ValidateManualAction(generation, reference, ownerId, timestampUtc);
            if (invalid is not null) return invalid;
            ActiveProgram active = _active!;
            if (!active.Manual.TryGetValue(reference, out ScopedIoManualOverride? current) || current.Token != expectedToken || current.OwnerId != ownerId)
                return new(false, "StaleManualToken", "Release requires the selected output's current override owner and token.");
            active.Manual.Remove(reference); active.ManualTimes[reference] = timestampUtc;
            if (active.Clock is not null) active.QualityBreaks.Add(reference);
            return new(true, "ManualReleased", "Released to the latest underlying value and its current quality.");
        }
    }
    /// <summary>
    /// For each resolved source: the raw observation, the observation with any override applied,
    /// the override itself, and whether it can be overridden.
    /// </summary>
    public IReadOnlyList<ScopedIoPointControlState> CaptureControls(Guid generation)
    {
        lock (_gate)
        {
            ActiveProgram active = RequireGeneration(generation);
            return Array.AsReadOnly(active.Sources.Keys.Select(reference => new ScopedIoPointControlState(
                ObserveUnderlying(active, reference), ObserveCurrent(active, reference),
                active.Manual.GetValueOrDefault(reference), CanOverride(active, reference))).ToArray());
        }
    }

    /// <summary>
    /// Caller must hold _gate. Equal times pass, so an action at the same instant as the last cycle
    /// or last action on the point is accepted.
    /// </summary>
    private ScopedIoManualResult? ValidateManualAction(Guid generation, ProjectIoPointReference? reference, string owner, DateTime time)
    {
        ActiveProgram? active = _active;
        if (active is null || active.Generation != generation) return new(false, "StaleActivation", "The manual action belongs to an inactive project generation.");
        if (reference is null || !active.Sources.ContainsKey(reference)) return new(false, "UnknownManualPoint", "The selected output is missing or unresolved.");
        if (string.IsNullOrWhiteSpace(owner) || owner != owner.Trim()) return new(false, "InvalidManualOwner", "A nonblank manual owner without surrounding whitespace is required.");
        if (time.Kind != DateTimeKind.Utc
            || (active.Clock is { } clock && time < clock)
            || (active.ManualTimes.TryGetValue(reference, out DateTime previous) && time < previous))
            return new(false, "InvalidManualTime", "Manual action time must be UTC and cannot precede the active cycle or an earlier action on this output.");
        return null;
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||. A point qualifies either as an IntegrationOutput source or
    /// as an AO/DO ingress point with a nonblank writer.
    /// </summary>
    private static bool CanOverride(ActiveProgram active, ProjectIoPointReference reference)
        => active.Sources.TryGetValue(reference, out ScopedIoPointSource? source)
            && source.Point.Access == SystemPointAccess.IntegrationOutput
            || (reference.Type is "AO" or "DO" && active.Ingress.TryGetValue(reference, out var input) && !string.IsNullOrWhiteSpace(input.Item2));
    /// <summary>
    /// An override replaces the value with its numeric conversion (a bool becomes 1.0 or 0.0),
    /// takes type and unit from the point, and is Good. Any Good result, manual or not, becomes
    /// Invalid while the point has a quality break.
    /// </summary>
    private static ReusableSignalValue ResolveManualValue(ActiveProgram active, ProjectIoPointReference reference, ReusableSignalValue underlying)
    {
        var result = underlying;
        if (active.Manual.TryGetValue(reference, out ScopedIoManualOverride? manual))
            result = underlying with { Value = Convert.ToDouble(manual.Value, CultureInfo.InvariantCulture), Type = active.Sources[reference].Point.DataType == SystemPointDataType.Boolean ? ReusableSignalType.Boolean : ReusableSignalType.Number, UnitId = active.Sources[reference].Point.EngineeringUnit.Id, Dimension = active.Sources[reference].Point.EngineeringUnit.Dimension, Quality = SystemPointQuality.Good, Explanation = $"Logical manual I/O owned by {manual.OwnerId}; underlying value is retained." };
        return result.Quality == SystemPointQuality.Good && active.QualityBreaks.Contains(reference)
            ? result with { Quality = SystemPointQuality.Invalid, Explanation = "Manual I/O changed since the previous cycle; timing resumes after this cycle." } : result;
    }
    /// <summary>
    /// An override is reported as Good with its own value, apply time, owner and ManualOverride
    /// provenance, whatever the underlying quality.
    /// </summary>
    private static ScopedIoPointObservation ObserveCurrent(ActiveProgram active, ProjectIoPointReference reference)
    {
        ScopedIoPointObservation underlying = ObserveUnderlying(active, reference);
        return active.Manual.TryGetValue(reference, out ScopedIoManualOverride? manual) ? underlying with { Value = manual.Value, Quality = SystemPointQuality.Good, SourceTimestampUtc = manual.AppliedUtc, ValueSource = SystemPointValueSource.ManualOverride, LastWriter = manual.OwnerId } : underlying;
    }

    /// <summary>
    /// Refused while another native channel is connected or while demand is graph-bound. The
    /// interlock may stay graph-bound, which StepCompressors accepts in place of a native
    /// interlock.
    /// </summary>
    internal void ClaimNativeCompressor(Guid generation, string deviceId, Guid session, string channelId)
    {
        lock(_gate)
        {
            ActiveProgram active = RequireGeneration(generation);
            CompressorBehaviorRuntime compressor = active.Compressors[deviceId];
            if (compressor.NativeConnected
                || active.CompressorCommands.Any(binding => binding.Target.Reference.DeviceId == deviceId && binding.Target.Reference.Role == "DemandPercent"))
                throw new InvalidOperationException("Disconnect graph-owned compressor commands or stop the previous native channel before assigning controller ownership.");
            compressor.NativeSession = session; compressor.NativeConnected = true; compressor.NativeChannel = channelId;
            // Both received flags are reset, and quality stays Invalid with no effective command
            // until commands arrive.
            compressor.NativeDemandReceived = compressor.NativeInterlockReceived = false;
            compressor.Quality = SystemPointQuality.Invalid; compressor.EffectiveCommand = null;
        }
    }
    /// <summary>
    /// Requires the connected session with the same id, a UTC time, and a time no earlier than the
    /// last cycle or the last command. Either field may be omitted; a received field marks its flag
    /// so StepCompressors can treat the command as good.
    /// </summary>
    internal void WriteNativeCompressor(Guid generation, string deviceId, Guid session, double? demand, bool? interlock, DateTime time)
    {
        lock(_gate)
        {
            ActiveProgram active=RequireGeneration(generation); CompressorBehaviorRuntime compressor=active.Compressors[deviceId];
            if(!compressor.NativeConnected || compressor.NativeSession != session || time.Kind != DateTimeKind.Utc
                || (active.Clock is not null && time < active.Clock.Value) || (compressor.CommandTime is not null && time < compressor.CommandTime.Value))
                throw new InvalidOperationException("Stale native compressor session or command time.");
            // Demand is range-checked before any field changes, so a bad demand leaves the
            // interlock and the time untouched.
            if (demand.HasValue && (!double.IsFinite(demand.Value) || demand < 0 || demand > 100)) throw new ArgumentException("Native demand must be 0–100%.");
            if(demand.HasValue) { compressor.Command=compressor.Command with{DemandPercent=demand.Value}; compressor.NativeDemandReceived=true; }
            if(interlock.HasValue) { compressor.Command=compressor.Command with{InterlockClosed=interlock.Value}; compressor.NativeInterlockReceived=true; }
            compressor.CommandTime=time;
        }
    }
    /// <summary>
    /// Does nothing if the generation, device or session does not match, so a stale channel cannot
    /// invalidate its successor. NativeSession is kept, so test inputs remain refused afterwards.
    /// </summary>
    internal void InvalidateNativeCompressor(Guid generation,string deviceId,Guid session)
    {
        lock(_gate)
        {
            if(_active?.Generation!=generation || !_active.Compressors.TryGetValue(deviceId,out CompressorBehaviorRuntime? compressor) || compressor.NativeSession!=session) return;
            compressor.NativeDemandReceived=compressor.NativeInterlockReceived=false; compressor.NativeConnected=false; compressor.Quality=SystemPointQuality.Invalid; compressor.EffectiveCommand=null;
        }
    }

    /// <summary>
    /// Builds one observation per parallel manifold from the last cycle's port values.
    /// CaptureWaterPorts re-enters the lock. Ports are keyed by reference, so two probes with the
    /// same reference make ToDictionary throw.
    /// </summary>
    public IReadOnlyList<ModularParallelWaterObservation> CaptureParallelWater(Guid generation)
    {
        lock (_gate)
        {
            ActiveProgram active = RequireGeneration(generation);
            var ports = CaptureWaterPorts(generation).ToDictionary(port => port.Reference);
            return PlantProgramService.ParallelManifolds(active.Program).Select(definition =>
            {
                ModuleWaterPortObservation supply = ports[definition.Supply];
                ModuleWaterPortObservation returned = ports[definition.MixedReturn];
                var branches = definition.Branches.Select(branch => new ModularParallelBranchObservation(branch, ports[branch.Supply], ports[branch.Return])).ToArray();
                // Imbalance is mixed-return flow minus supply flow, and is computed only when
                // every flow is Good and finite. Otherwise it reports 0 with Invalid quality.
                bool trusted = IsTrusted(supply.MassFlow) && IsTrusted(returned.MassFlow) && branches.All(branch => IsTrusted(branch.Supply.MassFlow) && IsTrusted(branch.Return.MassFlow));
                double imbalance = trusted ? returned.MassFlow!.Value - supply.MassFlow!.Value : 0;
                // A zero-flow return needs no trusted temperature, because its term is skipped in
                // the mixing sum.
                bool tempTrusted = IsTrusted(returned.MassFlow) && (returned.MassFlow!.Value == 0 || IsTrusted(returned.Temperature))
                    && branches.All(branch => IsTrusted(branch.Return.MassFlow) && (branch.Return.MassFlow!.Value == 0 || IsTrusted(branch.Return.Temperature)));
                // Mixing is 4.186 times the mixed return's flow-temperature product minus the sum
                // of the branch returns' products. Example: returned 2 kg/s at 12.5, branches 1
                // kg/s at 10 and 1 kg/s at 14 give 4.186 × (25 − 24) = 4.186.
                double mixing = tempTrusted ? 4.186 * ((returned.MassFlow!.Value == 0 ? 0 : returned.MassFlow.Value * returned.Temperature!.Value)
                    - branches.Sum(branch => branch.Return.MassFlow!.Value == 0 ? 0 : branch.Return.MassFlow!.Value * branch.Return.Temperature!.Value)) : 0;
                // Only for pressure-limited manifolds with trusted flows. Minimum is the largest
                // branch resistance × flow², and total adds common resistance × supply flow².
                // Example: branches 2 × 1² and 3 × 1.5² give 6.75; common 1 × 2.5² adds 6.25, for
                // 13.
                double minimum = definition.PressureLimited && trusted ? branches.Max(branch => branch.Definition.Resistance * branch.Supply.MassFlow!.Value * branch.Supply.MassFlow.Value) : 0;
                double total = definition.PressureLimited && trusted ? minimum + definition.CommonResistance * supply.MassFlow!.Value * supply.MassFlow.Value : 0;
                var valueQuality = definition.PressureLimited && trusted && double.IsFinite(minimum) && double.IsFinite(total) ? SystemPointQuality.Good : SystemPointQuality.Invalid;
                return new ModularParallelWaterObservation(definition, supply, returned, branches,
                    ReusableSignalValue.Number(trusted && double.IsFinite(imbalance) ? imbalance : 0, "kg_s", "MassFlow", trusted && double.IsFinite(imbalance) ? SystemPointQuality.Good : SystemPointQuality.Invalid),
                    ReusableSignalValue.Number(tempTrusted && double.IsFinite(mixing) ? mixing : 0, "kW", "Power", tempTrusted && double.IsFinite(mixing) ? SystemPointQuality.Good : SystemPointQuality.Invalid),
                    active.Clock, ReusableSignalValue.Number(valueQuality == SystemPointQuality.Good ? minimum : 0, "kPa", "Pressure", valueQuality),
                    ReusableSignalValue.Number(valueQuality == SystemPointQuality.Good ? total : 0, "kPa", "Pressure", valueQuality));
            }).ToArray();
        }
    }
    /// <summary>
    /// A probe without a temperature or flow node reports null for it. Values are from the last
    /// completed cycle.
    /// </summary>
    public IReadOnlyList<ModuleWaterPortObservation> CaptureWaterPorts(Guid generation)
    {
        lock (_gate)
        {
            ActiveProgram active = RequireGeneration(generation);
            ReusableGraphRuntimeSnapshot snapshot = active.Engine.Snapshot;
            ReusableSignalValue? value(string? nodeId) => nodeId is null ? null : snapshot.NodeValues.GetValueOrDefault(nodeId);
            return Array.AsReadOnly(active.WaterProbes.Select(probe =>
                new ModuleWaterPortObservation(probe.Reference, probe.DisplayPath, probe.Side, probe.Direction,
                    value(probe.TemperatureNode), value(probe.FlowNode), active.Clock)).ToArray());
        }
    }

    /// <summary>Retained branch mass states for red-zone inventory display.</summary>
    public IReadOnlyList<ModularWaterInventoryObservation> CaptureWaterInventory(Guid generation)
    {
        // Each probe reports its node, flow, heat, advection and storage values from the last
        // completed cycle, plus the cycle time.
        lock (_gate)
        {
            ActiveProgram active = RequireGeneration(generation);
            IReadOnlyDictionary<string, ReusableSignalValue> values = active.Engine.Snapshot.NodeValues;
            ReusableSignalValue value(string id) => values.GetValueOrDefault(id);
            return Array.AsReadOnly(active.WaterInventoryProbes.Select(probe =>
                new ModularWaterInventoryObservation(probe.Definition, value(probe.Definition.NodeId), value(probe.Flow),
                    value(probe.Heat), value(probe.Advection), value(probe.Storage), active.Clock)).ToArray());
        }
    }

    /// <summary>Evaluated conservation terms for red-zone display.</summary>
    public IReadOnlyList<ModularWaterLoopObservation> CaptureWaterLoops(Guid generation)
    {
        // Each probe reports basin, flow, heat, rejection, storage and residual node values from
        // the last completed cycle.
        lock (_gate)
        {
            ActiveProgram active = RequireGeneration(generation);
            IReadOnlyDictionary<string, ReusableSignalValue> values = active.Engine.Snapshot.NodeValues;
            ReusableSignalValue value(string id) => values.GetValueOrDefault(id);
            return Array.AsReadOnly(active.WaterLoopProbes.Select(probe =>
                new ModularWaterLoopObservation(probe.Definition, value(probe.Definition.BasinNodeId), value(probe.Flow), value(probe.Heat),
                    value(probe.Rejection), value(probe.BasinStorage), value(probe.Storage), value(probe.Residual), active.Clock)).ToArray());
        }
    }
    /// <summary>
    /// Good quality alone is not enough; the value must also be present and finite.
    /// </summary>
    internal static bool IsTrusted(ReusableSignalValue? value) => value is not null && value.Quality == SystemPointQuality.Good && double.IsFinite(value.Value);
}
