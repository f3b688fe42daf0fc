/*
 * Connects a compiled protocol plan to the scheduler by registering per-endpoint register images,
 * claiming register ownership, signal producers and command writers, and installing ingress and
 * egress program segments. Activate is transactional: claims made before a failure are released,
 * and the previous plan is reinstated when one existed. CanActivate runs the same conflict checks
 * against snapshots of the scheduler and signal registry without claiming anything. All mutable
 * state is guarded by one lock: the active plan, the claim lists, the cycle counters and the
 * bounded diagnostic queue. The scheduler's CycleCompleted event advances the counters only while
 * a plan is active.
 */
using TelteRex.Models;
using System.Collections.Immutable;


namespace TelteRex.Services;

/// <summary>
/// Connects a compiled protocol projection plan to the deterministic System Equipment Runtime.
/// </summary>
public sealed class ProtocolProjectionRuntimeService : IDisposable
{
    /// <summary>
    /// Segment names are fixed rather than per plan, so DeactivateCore can remove them without
    /// knowing which plan installed them, and a new activation reuses the same slots.
    /// </summary>
    private const string IngressSegment = "00-0-protocol-projections-ingress";
    private const string EgressSegment = "zzz-protocol-projections-egress";
    /// <summary>
    /// Every register claim and release uses this single owner id, and CanActivate compares against
    /// it to tell this service's own claims from foreign ones.
    /// </summary>
    private const string OutputOwnerId = "protocol-projections-active-plan";
    /// <summary>
    /// Upper bound on retained diagnostics; AddDiagnostic drops the oldest entries to stay within
    /// it.
    /// </summary>
    private const int DiagnosticCapacity = 128;

    private readonly SystemIntegrationRuntimeService _scheduler;
    private readonly SystemSignalRegistry _signals;
    private readonly SystemPointRegistry? _points;
    private readonly object _syncRoot = new();
    private readonly Queue<ProtocolProjectionDiagnostic> _diagnostics = new();
    private CompiledProtocolProjectionPlan? _activePlan;
    /// <summary>
    /// These three lists record exactly what the active plan claimed, so DeactivateCore releases
    /// those claims and nothing else; they are assigned only after every claim has succeeded.
    /// </summary>
    private IReadOnlyList<RegisterTarget> _claimedTargets = Array.Empty<RegisterTarget>();
    private IReadOnlyList<(SystemSignalId, string)> _claimedProducers = Array.Empty<(SystemSignalId, string)>();
    private IReadOnlyList<(SystemSignalId, string)> _claimedCommandWriters = Array.Empty<(SystemSignalId, string)>();
    /// <summary>
    /// Reset to zero and null on each successful activation, then advanced by OnCycleCompleted.
    /// </summary>
    private long _executedCycles;
    private DateTime? _lastCycleTimestampUtc;
    private bool _disposed;

    /// <summary>
    /// CanActivate compares a foreign register owner's Priority against this owner's Priority to
    /// detect equal-priority conflicts.
    /// </summary>
    private static readonly OutputOwner ProjectionOwner = new(OutputOwnerId, OutputOwnerKind.SystemIntegration);

    public ProtocolProjectionRuntimeService(
        SystemIntegrationRuntimeService scheduler,
        SystemSignalRegistry signals,
        SystemPointRegistry? points = null)
    {
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        _signals = signals ?? throw new ArgumentNullException(nameof(signals));
        _points = points;
        // Dispose removes this handler; until then the scheduler's event keeps a reference to this
        // instance.
        _scheduler.CycleCompleted += OnCycleCompleted;
    }

    internal SystemSignalRegistry Signals => _signals;

    /// <summary>
    /// Gets an immutable snapshot of the active bridge and recent protocol diagnostics.
    /// </summary>
    public ProtocolProjectionRuntimeSnapshot Snapshot
    {
        get
        {
            lock (_syncRoot)
            {
                // Ingress links come before egress links and are then sorted by projection id, so
                // the output order does not depend on plan order. Projections without a signal get
                // a synthesized id built from the map profile id and the entry id.
                var links = (_activePlan?.Ingress.Concat(_activePlan.Egress) ?? Array.Empty<CompiledProtocolProjection>())
                    .Select(item => new ProtocolProjectionRuntimeLink(
                        ProjectionId(item), item.Signal?.Id ?? new SystemSignalId($"system/protocol/template-values/{item.MapProfile.Id.Value}/{item.Entry.Id}"),
                        item.Endpoint.Id, item.Entry.Flow, item.Entry.Table,
                        item.Entry.RegisterOffset, item.WordCount, item.Entry.Priority,
                        item.EquipmentPoint?.Id))
                    .OrderBy(item => item.ProjectionId, StringComparer.Ordinal)
                    .ToArray();
                var endpoints = (_activePlan?.Endpoints ?? Array.Empty<ProtocolEndpointDefinition>())
                    .Select(item => new ProtocolEndpointRuntimeSnapshot(
                        item.Id, item.ChannelId, item.DisplayName, item.UnitId, item.MapProfileId,
                        item.HoldingRegisterCount, item.InputRegisterCount, item.CoilCount,
                        item.SystemObjectId, item.EquipmentDeviceId))
                    .OrderBy(item => item.EndpointId.Value, StringComparer.Ordinal)
                    .ToArray();
                // With no active plan the signature is empty and both lists are empty; the
                // diagnostics are copied with ToArray, so later AddDiagnostic calls do not change
                // a returned snapshot.
                return new ProtocolProjectionRuntimeSnapshot(_activePlan?.Signature ?? string.Empty,
                    _lastCycleTimestampUtc, _executedCycles,
                    Array.AsReadOnly(endpoints), Array.AsReadOnly(links), Array.AsReadOnly(_diagnostics.ToArray()));
            }
        }
    }

    /// <summary>
    /// The read happens under the lock so that an Activate running concurrently is never observed
    /// halfway through.
    /// </summary>
    internal CompiledProtocolProjectionPlan? CaptureActivePlan() { lock (_syncRoot) return _activePlan; }

    /// <summary>
    /// Atomically replaces the active protocol plan and registers its scheduler resources.
    /// </summary>
    public void Activate(CompiledProtocolProjectionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        lock (_syncRoot)
        {
            ThrowIfDisposed();
            // The previous plan is deactivated before the new one is claimed, so its own register,
            // producer and writer claims cannot conflict with the replacement.
            var previous = _activePlan;
            DeactivateCore();
            try { ActivateCore(plan); }
            catch (Exception ex)
            {
                // With no previous plan the original exception propagates and no plan is active,
                // because ActivateCore has already released its partial claims. If restoring the
                // previous plan also fails, both errors are reported together and no plan is
                // active. A successful restore resets the cycle counters to zero.
                if (previous is null) throw;
                try { ActivateCore(previous); }
                catch (Exception restoreError) { throw new AggregateException("The protocol projection plan could not be activated and the previous plan could not be restored.", ex, restoreError); }
                throw new InvalidOperationException("The protocol projection plan was rejected; the previous plan remains active. " + ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Performs all side-effect-free activation validation without replacing the active plan.
    /// </summary>
    public bool CanActivate(CompiledProtocolProjectionPlan plan, out IReadOnlyList<ProtocolProjectionDiagnostic> diagnostics)
    {
        ArgumentNullException.ThrowIfNull(plan);
        lock (_syncRoot)
        {
            ThrowIfDisposed();
            var findings = new List<ProtocolProjectionDiagnostic>();
            // Every snapshot is captured once, so all checks below judge the same state. The
            // current plan's producer and command claims are gathered as well and treated as
            // non-conflicting, because Activate releases them before claiming the new plan.
            var values = _signals.CreateSnapshot();
            var ownProducers = _claimedProducers.ToHashSet();
            var oldCommands = _claimedCommandWriters.ToHashSet();
            var writerClaims = _signals.CreateCommandWriterClaimsSnapshot();
            var registerSnapshot = _scheduler.CaptureRegisterSnapshot();
            foreach (var endpoint in plan.Endpoints)
            {
                // For example, if a runtime device for this endpoint's holding table already holds
                // 10 registers and the plan asks for 12, an error is recorded. Tables with a count
                // of zero or less are skipped.
                ValidateEndpointImageSize(endpoint, RawModbusTable.HoldingRegister, endpoint.HoldingRegisterCount);
                ValidateEndpointImageSize(endpoint, RawModbusTable.InputRegister, endpoint.InputRegisterCount);
                ValidateEndpointImageSize(endpoint, RawModbusTable.Coil, endpoint.CoilCount);
            }
            // Equipment-point projections need the point registry, both for their register claims
            // in OwnedTargets and for the nodes that receive it.
            if (_points is null && plan.Ingress.Concat(plan.Egress).Any(item => item.EquipmentPoint is not null))
                findings.Add(new ProtocolProjectionDiagnostic(ProtocolProjectionDiagnosticSeverity.Error,
                    "EquipmentPointRegistryUnavailable", "The protocol plan contains native equipment-point projections, but the equipment point registry is unavailable."));
            // A non-command signal conflicts only if it already has a producer, and that producer
            // is not this projection's own id, not "system-integration-active-plan", and not one
            // of this service's current claims.
            foreach (var projection in plan.Ingress.Where(item => item.Signal is not null && item.Signal.Kind is not SystemSignalKind.Command))
            {
                var signal = projection.Signal!;
                if (values.ActiveProducers.TryGetValue(signal.Id, out var activeProducer))
                {
                    var candidateProducer = ProducerId(projection);
                    if (!string.Equals(activeProducer, candidateProducer, StringComparison.Ordinal)
                        && !string.Equals(activeProducer, "system-integration-active-plan", StringComparison.Ordinal)
                        && !ownProducers.Contains((signal.Id, activeProducer)))
                        findings.Add(Error("ActiveProjectionProducerConflict",
                            $"System Signal '{signal.Id}' is currently owned by producer '{activeProducer}'.", projection));
                }
            }
            foreach (var projection in plan.Ingress.Where(item => item.Signal?.Kind == SystemSignalKind.Command))
            {
                var signal = projection.Signal!;
                if (!writerClaims.TryGetValue(signal.Id, out var activeWriters)) continue;
                var candidateWriter = WriterId(projection);
                // Writers held by the current plan and by this same projection are excluded. Under
                // SingleWriter any remaining writer conflicts; under other policies only a writer
                // at the same priority does. For example, an existing writer at priority 5 blocks
                // a candidate at priority 5 but not one at priority 3.
                var effectiveActiveWriters = activeWriters
                    .Where(item => !oldCommands.Contains((signal.Id, item.Key)) && !string.Equals(item.Key, candidateWriter, StringComparison.Ordinal))
                    .ToArray();
                var conflictingWriter = signal.CommandPolicy == SystemCommandArbitrationPolicy.SingleWriter
                    ? effectiveActiveWriters.FirstOrDefault()
                    : effectiveActiveWriters.FirstOrDefault(item => item.Value == projection.Entry.Priority);
                // When no writer matches, FirstOrDefault yields the default entry with no key, and
                // this whitespace check treats that as no conflict.
                if (!string.IsNullOrWhiteSpace(conflictingWriter.Key))
                    findings.Add(Error("ActiveProjectionCommandConflict",
                        $"Command '{signal.Id}' projection '{ProjectionId(projection)}' conflicts with " +
                        $"writer '{conflictingWriter.Key}' at priority {conflictingWriter.Value}.", projection));
            }
            // Only an owner at the same priority under a different id is reported here; owners at
            // other priorities are not checked.
            foreach (var target in OwnedTargets(plan))
            {
                var owner = _scheduler.Ownership.Resolve(target);
                if (owner?.Priority == ProjectionOwner.Priority && !string.Equals(owner.Id, ProjectionOwner.Id, StringComparison.Ordinal))
                    findings.Add(new ProtocolProjectionDiagnostic(ProtocolProjectionDiagnosticSeverity.Error,
                        "ActiveProjectionTargetConflict", $"Protocol endpoint register '{target}' is currently owned by '{owner.Id}' at equal priority."));
            }
            // Every finding is collected rather than stopping at the first, and activation is
            // allowed only when the list is empty.
            diagnostics = findings.AsReadOnly();
            return findings.Count == 0;

            // Captures findings and registerSnapshot from the enclosing method. A device absent
            // from the snapshot passes, since it will be newly registered.
            void ValidateEndpointImageSize(ProtocolEndpointDefinition endpoint,
                RawModbusTable table, int expectedCount)
            {
                if (expectedCount <= 0) return;
                var runtimeDevice = ProtocolProjectionAddressing.RuntimeDeviceId(endpoint.Id, table);
                if (registerSnapshot.Devices.TryGetValue(runtimeDevice, out var image) && image.Count != expectedCount)
                    findings.Add(new ProtocolProjectionDiagnostic(ProtocolProjectionDiagnosticSeverity.Error,
                        "ProtocolEndpointImageSizeChanged",
                        $"Endpoint '{endpoint.Id}' {table} image already contains {image.Count} registers; " +
                        $"its stable runtime identity cannot be resized to {expectedCount} in place.", endpoint.Id.Value));
            }
        }
    }

    /// <summary>
    /// Queues one external Modbus write only when it maps onto an active writable ingress projection.
    /// </summary>
    public bool QueueExternalWrite(ProtocolEndpointId endpointId, RawModbusTable table, int registerOffset,
        IReadOnlyList<ushort> words, string writer = "External Modbus client")
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentException.ThrowIfNullOrWhiteSpace(writer);
        lock (_syncRoot)
        {
            ThrowIfDisposed();
            // Only holding registers and coils accept external writes. Input-register writes,
            // empty word lists and calls made with no active plan return false without recording a
            // diagnostic.
            if (table is not (RawModbusTable.HoldingRegister or RawModbusTable.Coil)
                || words.Count == 0
                || _activePlan is null) return false;
            // The match must be exact on endpoint, table, start offset and word count, so a write
            // covering only part of a multi-word projection is denied and a warning is recorded.
            var projection = _activePlan.Ingress.SingleOrDefault(item => item.Endpoint.Id == endpointId
                && item.Entry.Table == table && item.Entry.RegisterOffset == registerOffset && item.WordCount == words.Count);
            if (projection is null)
            {
                AddDiagnostic(new ProtocolProjectionDiagnostic(ProtocolProjectionDiagnosticSeverity.Warning,
                    "ExternalProjectionWriteDenied",
                    $"Endpoint '{endpointId}' does not expose a writable ingress projection at {table} offset {registerOffset} for {words.Count} word(s).",
                        EndpointId: endpointId.Value));
                return false;
            }
            // Words are queued at consecutive offsets; a two-word write at offset 10 targets 10
            // and 11. The method returns false at the first word the scheduler refuses, and words
            // already queued are not withdrawn here.
            for (var word = 0; word < words.Count; word++)
            {
                if (!_scheduler.QueueExternalWrite(projection.RuntimeDeviceId, registerOffset + word, words[word], writer))
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Captures image diagnostics for every endpoint currently hosted by the active plan.
    /// </summary>
    public IReadOnlyList<ProtocolEndpointRegisterImage> CaptureEndpointImages()
    {
        lock (_syncRoot)
        {
            // Tables with a count of zero or less, and runtime devices missing from the register
            // snapshot, are skipped without a diagnostic.
            if (_activePlan is null) return Array.Empty<ProtocolEndpointRegisterImage>();
            var snapshot = _scheduler.CaptureRegisterSnapshot();
            var result = new List<ProtocolEndpointRegisterImage>();
            void Add(ProtocolEndpointDefinition endpoint, RawModbusTable table, int count)
            {
                if (count <= 0) return;
                var runtimeDevice = ProtocolProjectionAddressing.RuntimeDeviceId(endpoint.Id, table);
                if (!snapshot.Devices.TryGetValue(runtimeDevice, out var image)) return;
                result.Add(new ProtocolEndpointRegisterImage(endpoint.Id, table, image.SystemVersion,
                    image.SimulationTimestampUtc, image.Registers));
            }
            foreach (var endpoint in _activePlan.Endpoints)
            {
                Add(endpoint, RawModbusTable.HoldingRegister, endpoint.HoldingRegisterCount);
                Add(endpoint, RawModbusTable.InputRegister, endpoint.InputRegisterCount);
                Add(endpoint, RawModbusTable.Coil, endpoint.CoilCount);
            }
            return result.AsReadOnly();
        }
    }

    /// <summary>
    /// Removes all active bridge resources.
    /// </summary>
    public void Deactivate() { lock (_syncRoot) DeactivateCore(); }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_syncRoot)
        {
            // Repeated calls do nothing. The active plan's claims are released before the event
            // handler is detached.
            if (_disposed) return;
            DeactivateCore();
            _scheduler.CycleCompleted -= OnCycleCompleted;
            _disposed = true;
        }
    }

    /// <summary>
    /// For example, endpoint "pump1" with entry "speed" yields "pump1:speed".
    /// </summary>
    internal static string ProjectionId(CompiledProtocolProjection projection)
        => $"{projection.Endpoint.Id.Value}:{projection.Entry.Id}";

    /// <summary>
    /// Continuing the example, the writer id is "protocol-projection:pump1:speed".
    /// </summary>
    internal static string WriterId(CompiledProtocolProjection projection) => $"protocol-projection:{ProjectionId(projection)}";

    /// <summary>
    /// A projection uses the same id as producer and as command writer, so both registries identify
    /// its claims identically.
    /// </summary>
    private static string ProducerId(CompiledProtocolProjection projection) => WriterId(projection);

    /// <summary>
    /// Caller must hold the lock and must have released any prior claims. Runtime devices are
    /// registered first, then register targets, producers and command writers are claimed in that
    /// order, then segments are installed, and only then is state committed. Devices registered
    /// here are not removed by the rollback below.
    /// </summary>
    private void ActivateCore(CompiledProtocolProjectionPlan plan)
    {
        foreach (var endpoint in plan.Endpoints)
        {
            Register(endpoint, RawModbusTable.HoldingRegister, endpoint.HoldingRegisterCount);
            Register(endpoint, RawModbusTable.InputRegister, endpoint.InputRegisterCount);
            Register(endpoint, RawModbusTable.Coil, endpoint.CoilCount);
        }
        var targets = OwnedTargets(plan);
        var producers = plan.Ingress.Where(item => item.Signal is not null && item.Signal.Kind is not SystemSignalKind.Command)
            .Select(item => (item.Signal!.Id, ProducerId(item))).ToArray();
        var commands = plan.Ingress.Where(item => item.Signal?.Kind == SystemSignalKind.Command)
            .Select(item => (item.Signal!.Id, WriterId(item), item.Entry.Priority)).ToArray();
        var claimedTargets = new List<RegisterTarget>();
        var claimedProducers = new List<(SystemSignalId, string)>();
        var claimedCommandWriters = new List<(SystemSignalId, string)>();
        try
        {
            // Each successful claim is recorded before the next one is attempted, so the catch
            // block releases exactly what was acquired, including claims made by earlier loops.
            foreach (var target in targets) { if (!_scheduler.Ownership.Activate(target, ProjectionOwner, out var diagnostic)) throw new InvalidOperationException(diagnostic?.Message ?? $"Cannot claim protocol endpoint register '{target}'."); claimedTargets.Add(target); }
            foreach (var producer in producers) { if (!_signals.TryClaimProducer(producer.Id, producer.Item2, out var error)) throw new InvalidOperationException(error ?? $"Cannot claim protocol ingress System Signal '{producer.Id}'."); claimedProducers.Add(producer); }
            foreach (var command in commands) { if (!_signals.TryClaimCommandWriter(command.Id, command.Item2, command.Priority, out var error)) throw new InvalidOperationException(error ?? $"Cannot claim protocol ingress command '{command.Id}'."); claimedCommandWriters.Add((command.Id, command.Item2)); }
            // A segment is installed only when its side has projections; since DeactivateCore
            // already removed both segments, a plan with no egress leaves no egress segment.
            if (plan.Ingress.Count > 0) _scheduler.ConfigureProgramSegment(IngressSegment, [new ProtocolProjectionIngressNode(
                plan.Ingress, _signals, _points, ProjectionOwner, AddDiagnostic)]);
            if (plan.Egress.Count > 0) _scheduler.ConfigureProgramSegment(EgressSegment, [new ProtocolProjectionEgressNode(
                plan.Egress, _signals, _points, ProjectionOwner, AddDiagnostic)]);
            // State is committed only after every claim and segment succeeded, which keeps the
            // claim lists consistent with the scheduler and registries.
            _activePlan = plan;
            PreparedSystemRevision.Changed();
            _claimedTargets = targets;
            // Priorities are dropped because releasing a command writer needs only the signal id
            // and writer id.
            _claimedProducers = producers.Select(item => (item.Id, item.Item2)).ToArray();
            _claimedCommandWriters = commands.Select(item => (item.Id, item.Item2)).ToArray();
            _executedCycles = 0;
            _lastCycleTimestampUtc = null;
        }
        catch
        {
            // Both segments are removed whichever was installed, then the partial claims are
            // released, and the original exception is rethrown.
            _scheduler.RemoveProgramSegment(IngressSegment);
            _scheduler.RemoveProgramSegment(EgressSegment);
            foreach (var target in claimedTargets) _scheduler.Ownership.Release(target, ProjectionOwner.Id);
            foreach (var producer in claimedProducers) _signals.ReleaseProducer(producer.Item1, producer.Item2);
            foreach (var command in claimedCommandWriters) _signals.ReleaseCommandWriter(command.Item1, command.Item2);
            throw;
        }
        void Register(ProtocolEndpointDefinition endpoint, RawModbusTable table, int count)
        {
            if (count <= 0) return;
            _scheduler.RegisterDevice(ProtocolProjectionAddressing.RuntimeDeviceId(endpoint.Id, table), count);
        }
    }

    /// <summary>
    /// Caller must hold the lock. The revision change is signaled only when a plan was actually
    /// active; the claim lists are then emptied so a second call releases nothing twice.
    /// </summary>
    private void DeactivateCore()
    {
        if (_activePlan is not null) PreparedSystemRevision.Changed();
        _scheduler.RemoveProgramSegment(IngressSegment);
        _scheduler.RemoveProgramSegment(EgressSegment);
        foreach (var target in _claimedTargets) _scheduler.Ownership.Release(target, ProjectionOwner.Id);
        foreach (var producer in _claimedProducers) _signals.ReleaseProducer(producer.Item1, producer.Item2);
        foreach (var command in _claimedCommandWriters) _signals.ReleaseCommandWriter(command.Item1, command.Item2);
        _claimedTargets = Array.Empty<RegisterTarget>();
        _claimedProducers = Array.Empty<(SystemSignalId, string)>();
        _claimedCommandWriters = Array.Empty<(SystemSignalId, string)>();
        _activePlan = null;
    }

    /// <summary>
    /// Each egress projection claims WordCount consecutive registers from its offset; offset 4 with
    /// 2 words claims 4 and 5. Distinct collapses overlapping projections into one claim per
    /// register.
    /// </summary>
    private static RegisterTarget[] EgressTargets(CompiledProtocolProjectionPlan plan)
        => plan.Egress.SelectMany(projection => Enumerable.Range(0, projection.WordCount)
            .Select(word => new RegisterTarget(projection.RuntimeDeviceId, projection.Entry.RegisterOffset + word)))
            .Distinct().ToArray();

    /// <summary>
    /// Combines egress registers with the registers of ingress equipment points. A point's address
    /// is converted from 40001-based to zero-based, so 40001 becomes 0 and 40010 becomes 9, and
    /// addresses below 40001 are not claimed.
    /// </summary>
    private RegisterTarget[] OwnedTargets(CompiledProtocolProjectionPlan plan)
    {
        var result = EgressTargets(plan).ToList();
        if (_points is not null)
        {
            foreach (var projection in plan.Ingress.Where(item => item.EquipmentPoint is not null))
            {
                // Only the protocol-projected EquipmentPoint register is claimed, not the complete bank.
                if (_points.TryGetModbusBinding(projection.EquipmentPoint!.Id, out var binding) && binding.RegisterAddress >= 40001) result.Add(new RegisterTarget(projection.EquipmentPoint.DeviceId, binding.RegisterAddress - 40001));
            }
        }
        return result.Distinct().ToArray();
    }

    /// <summary>
    /// Failed cycles are not counted. The plan check happens under the lock, so cycles completing
    /// after deactivation do not advance the counters.
    /// </summary>
    private void OnCycleCompleted(object? sender, SystemIntegrationCycleResult result)
    {
        if (!result.Succeeded) return;
        lock (_syncRoot)
        {
            if (_activePlan is null) return;
            _executedCycles++;
            _lastCycleTimestampUtc = result.SimulationTimestampUtc;
        }
    }

    /// <summary>
    /// Passed to the ingress and egress nodes as their diagnostic sink and shares the service lock.
    /// At 128 entries the next diagnostic evicts the oldest one.
    /// </summary>
    private void AddDiagnostic(ProtocolProjectionDiagnostic diagnostic)
    {
        lock (_syncRoot)
        {
            while (_diagnostics.Count >= DiagnosticCapacity) _diagnostics.Dequeue();
            _diagnostics.Enqueue(diagnostic);
        }
    }

    /// <summary>
    /// Attaches the endpoint id and entry id so a finding can be traced back to its projection.
    /// </summary>
    private static ProtocolProjectionDiagnostic Error(string code, string message, CompiledProtocolProjection projection)
        => new(ProtocolProjectionDiagnosticSeverity.Error, code, message, projection.Endpoint.Id.Value, projection.Entry.Id);

    private void ThrowIfDisposed()
    {
        // Checked by Activate, CanActivate and QueueExternalWrite; Snapshot, CaptureEndpointImages
        // and Deactivate do not check it.
        if (_disposed) throw new ObjectDisposedException(nameof(ProtocolProjectionRuntimeService));
    }
}
