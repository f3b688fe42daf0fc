/*
 * Runs one compiled reusable graph plan in one of two modes. With a scheduler, the plan is wrapped
 * in a runtime node that the scheduler executes; without one, a manual engine runs it each time
 * Evaluate is called. Activate first claims producer ownership of the plan's System Signal outputs
 * and, in scheduler mode, of its register targets with write masks; it then swaps in the new plan
 * and releases only the claims the new plan no longer needs. A failed activation undoes only the
 * claims made by that attempt. Commissioning overrides in a shared store replace live point reads
 * until they are released, a new plan is activated, or the service is deactivated.
 */
using System.Globalization;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class ReusableIntegrationRuntimeService(
    SystemPointRegistry registry,
    SystemIntegrationRuntimeService scheduler,
    SystemSignalRegistry systemSignals) : IDisposable
{
    /// <summary>
    /// A single fixed owner identity is used for every claim, publish and release, so a re-claim by
    /// this service matches its own earlier claims.
    /// </summary>
    private static readonly OutputOwner PlanOwner = new("system-integration-active-plan", OutputOwnerKind.SystemIntegration);
    private readonly object _syncRoot = new();
    /// <summary>
    /// Starts with no plan. A fresh engine with no plan replaces it on Deactivate, or on a failed
    /// manual activation when no earlier plan existed.
    /// </summary>
    private ReusableGraphExecutionEngine _manualEngine = new(null);
    /// <summary>
    /// The same store instance is handed to each runtime node, so overrides set through this
    /// service are also seen by the scheduler-run node.
    /// </summary>
    private readonly SignalLogicCommissioningOverrideStore _commissioningOverrides = new();
    private ReusableIntegrationRuntimeNode? _runtimeNode;
    /// <summary>
    /// The targets and signals held by the last committed activation; later activations compare
    /// against them to decide what to release.
    /// </summary>
    private IReadOnlyList<RegisterTarget> _claimedTargets = Array.Empty<RegisterTarget>();
    private IReadOnlyList<SystemSignalId> _claimedSignals = Array.Empty<SystemSignalId>();
    private bool _disposed;

    /// <summary>
    /// With no scheduler and no signal registry, the service runs in manual mode, and Activate
    /// rejects any plan that has System Signal outputs.
    /// </summary>
    public ReusableIntegrationRuntimeService(SystemPointRegistry registry)
        : this(registry, null!, null!)
    {
    }

    /// <summary>
    /// Scheduler mode without a System Signal registry.
    /// </summary>
    public ReusableIntegrationRuntimeService(SystemPointRegistry registry, SystemIntegrationRuntimeService scheduler)
        : this(registry, scheduler, null!)
    {
    }

    public ReusableGraphRuntimeSnapshot Snapshot
    {
        get
        {
            lock (_syncRoot)
            {
                // A scheduler-owned runtime node, when present, takes precedence over the manual
                // engine.
                return _runtimeNode?.Snapshot ?? _manualEngine.Snapshot;
            }
        }
    }

    public CompiledReusableGraphPlan? CaptureActivePlan()
    {
        lock (_syncRoot)
        {
            return _runtimeNode?.Plan ?? _manualEngine.Plan;
        }
    }

    public IReadOnlyDictionary<string, ReusableNodeStateSnapshot> CaptureState()
    {
        lock (_syncRoot)
        {
            return _runtimeNode?.CaptureState() ?? _manualEngine.CaptureState();
        }
    }

    public void Activate(CompiledReusableGraphPlan plan, bool preserveCompatibleState = false)
    {
        lock (_syncRoot)
        {
            // Distinct ensures a signal written by several outputs is claimed only once.
            var desiredSignals = plan.SystemSignalOutputs.Select(output => output.SignalId).Distinct().ToArray();
            var claimedSignals = new List<SystemSignalId>();
            // Checked before any claim is made, so there is nothing to undo.
            if (desiredSignals.Length > 0 && systemSignals == null)
                throw new InvalidOperationException("The plan has canonical System Signal outputs, but no System Signal registry is available.");
            foreach (var signal in desiredSignals)
            {
                // Whether the previous plan already held the signal is recorded before claiming,
                // so rollback releases only new claims and leaves the active plan's outputs owned.
                var alreadyOwned = _claimedSignals.Contains(signal);
                if (!systemSignals!.TryClaimProducer(signal, PlanOwner.Id, out var conflictMessage))
                {
                    foreach (var acquired in claimedSignals)
                        systemSignals.ReleaseProducer(acquired, PlanOwner.Id);
                    throw new InvalidOperationException(conflictMessage ?? $"Cannot claim System Signal {signal}.");
                }

                if (!alreadyOwned)
                {
                    claimedSignals.Add(signal);
                }
            }

            // Manual mode: the engine is swapped in place and published once through Evaluate
            // before the old signals are released.
            if (scheduler == null)
            {
                var oldSignals = _claimedSignals;
                var oldPlan = _manualEngine.Plan;
                try
                {
                    // If Evaluate throws here, for example because PublishManualSystemSignal was
                    // denied, the catch below rolls back to the previous plan and signal set.
                    _manualEngine.Activate(plan, preserveCompatibleState);
                    _commissioningOverrides.Clear();
                    _claimedSignals = desiredSignals;
                    Evaluate(DateTime.UtcNow);
                    foreach (var released in oldSignals.Except(desiredSignals))
                        systemSignals?.ReleaseProducer(released, PlanOwner.Id);
                }
                catch
                {
                    // Restores the previous signal set and returns the manual engine to its
                    // previous plan, or to no plan when none was active.
                    _claimedSignals = oldSignals;
                    // The earlier plan is reactivated with compatible state preserved.
                    if (oldPlan != null)
                        _manualEngine.Activate(oldPlan, true);
                    else
                        _manualEngine = new(null);
                    foreach (var acquired in claimedSignals)
                        systemSignals?.ReleaseProducer(acquired, PlanOwner.Id);
                    throw;
                }
                return;
            }

            // Outputs that share a register target are merged into one claim by OR-ing their write
            // masks. For example, if WriteMask gives 0x0001 and 0x0004 for two bit outputs on the
            // same register, the target is claimed once with mask 0x0005.
            var desired = plan.Outputs
                .GroupBy(output => output.RegisterTarget)
                .Select(group => (Target: group.Key,
                                  Mask: (ushort)group.Aggregate(0,
                                      (mask, output) => mask | NamedPointRegisterCodec.WriteMask(output.RegisterEncoding, output.BitIndex))))
                .ToArray();
            var desiredTargets = desired.Select(claim => claim.Target).ToArray();
            var claimedTargets = new List<RegisterTarget>();
            foreach (var claim in desired)
            {
                // Recorded before the call so a failure releases only targets the previous plan
                // did not already own.
                var alreadyOwned = _claimedTargets.Contains(claim.Target);
                if (!scheduler.Ownership.Activate(claim.Target, PlanOwner, claim.Mask, out var conflict))
                {
                    // Release only claims newly made by this failed attempt.
                    // Previous outputs remain published until the replacement
                    // graph has fully committed.
                    foreach (var acquired in claimedTargets)
                        scheduler.Ownership.Release(acquired, PlanOwner.Id);
                    foreach (var acquired in claimedSignals)
                        systemSignals?.ReleaseProducer(acquired, PlanOwner.Id);
                    throw new InvalidOperationException(conflict?.Message ?? $"Cannot claim reusable output {claim.Target}.");
                }

                if (!alreadyOwned)
                {
                    claimedTargets.Add(claim.Target);
                }
            }

            // From here on all claims are held. Old claims are released only after the scheduler
            // has accepted the new node.
            try
            {
                var node = new ReusableIntegrationRuntimeNode(
                    plan,
                    registry,
                    systemSignals,
                    _commissioningOverrides,
                    PlanOwner,
                    preserveCompatibleState);
                // Cleared after the node is constructed; the node keeps a reference to the same
                // store.
                _commissioningOverrides.Clear();
                // Hands the scheduler a program of this single node.
                scheduler.ConfigureProgram([node]);
                // Only targets and signals missing from the new plan are released; shared ones
                // stay owned across the swap.
                foreach (var released in _claimedTargets.Except(desiredTargets))
                    scheduler.Ownership.Release(released, PlanOwner.Id);
                foreach (var released in _claimedSignals.Except(desiredSignals))
                    systemSignals?.ReleaseProducer(released, PlanOwner.Id);
                _claimedTargets = desiredTargets;
                _claimedSignals = desiredSignals;
                _runtimeNode = node;
            }
            catch
            {
                // The committed fields were not yet updated, so the previous plan's claims stay in
                // place and only this attempt's new claims are dropped.
                foreach (var acquired in claimedTargets)
                    scheduler.Ownership.Release(acquired, PlanOwner.Id);
                foreach (var acquired in claimedSignals)
                    systemSignals?.ReleaseProducer(acquired, PlanOwner.Id);
                throw;
            }
        }
    }

    /// <summary>
    /// Executes the active plan at simulation time when no independent Runtime scheduler owns it.
    /// The Runtime scheduler path remains authoritative and must not be ticked from the UI.
    /// </summary>
    public ReusableGraphRuntimeSnapshot Evaluate(DateTime simulationTimestampUtc)
    {
        lock (_syncRoot)
        {
            // In scheduler mode this never ticks the graph. It returns the node's latest snapshot,
            // or the empty snapshot when no plan is active.
            if (scheduler != null)
            {
                return _runtimeNode?.Snapshot ?? ReusableGraphRuntimeSnapshot.Empty;
            }

            // Delegates are passed in order: point reader, register-input reader, System Signal
            // reader, point publisher and System Signal publisher. Register inputs always read as
            // 0 with Disabled quality in manual mode.
            return _manualEngine.Execute(
                simulationTimestampUtc,
                input =>
                {
                    // A commissioning override for the point takes precedence over the live
                    // registry value.
                    if (_commissioningOverrides.TryGet(input.PointId, out var staticOverride))
                        return ReusableIntegrationRuntimeNode.ReadCommissioningOverride(input, staticOverride);
                    return ReusableIntegrationRuntimeNode.ReadRegistryPoint(registry, input);
                },
                input => new ReusablePointReadResult(new ReusableSignalValue(
                    0,
                    input.SignalType,
                    input.UnitId,
                    input.Dimension,
                    SystemPointQuality.Disabled,
                    $"{input.DisplayName} requires the deterministic register runtime."), null),
                ReadManualSystemSignal,
                (output, value) =>
                {
                    // The registry point is written with the simulation timestamp, and null is
                    // returned to the engine.
                    ReusableIntegrationRuntimeNode.PublishRegistryPoint(registry, output, value, simulationTimestampUtc);
                    return null;
                },
                (output, value) => PublishManualSystemSignal(output, value, simulationTimestampUtc),
                null,
                null);
        }
    }

    /// <summary>
    /// Pause, Resume and SingleStep act on the runtime node when one exists, otherwise on the
    /// manual engine.
    /// </summary>
    public void Pause()
    {
        lock (_syncRoot)
        {
            if (_runtimeNode != null)
            {
                _runtimeNode.Pause();
            }
            else
            {
                _manualEngine.Pause();
            }
        }
    }

    public void Resume()
    {
        lock (_syncRoot)
        {
            if (_runtimeNode != null)
            {
                _runtimeNode.Resume();
            }
            else
            {
                _manualEngine.Resume();
            }
        }
    }

    public bool SingleStep()
    {
        lock (_syncRoot)
        {
            return _runtimeNode?.SingleStep() ?? _manualEngine.SingleStep();
        }
    }

    public void ResetState()
    {
        lock (_syncRoot)
        {
            if (_runtimeNode != null)
            {
                // A runtime node reset receives the current UTC time; a manual engine reset takes
                // no time.
                _runtimeNode.ResetState(DateTime.UtcNow);
            }
            else
            {
                _manualEngine.ResetState();
            }
        }
    }

    /// <summary>
    /// Sets one immutable input value for future commissioning reads.
    /// </summary>
    public bool TrySetCommissioningOverride(SystemPointId pointId, double value, out string message)
    {
        lock (_syncRoot)
        {
            // Overrides are accepted only for point inputs of the currently active plan.
            var plan = _runtimeNode?.Plan ?? _manualEngine.Plan;
            var input = plan?.PointInputs.FirstOrDefault(item => item.PointId == pointId);
            if (input is null)
            {
                message = $"{pointId} is not an input in the active Signal Logic plan.";
                return false;
            }

            // NaN and infinities are rejected before anything is stored.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                message = "Enter a finite commissioning override value.";
                return false;
            }

            // Boolean inputs are normalized at a 0.5 threshold: 0.7 becomes 1.0 and 0.49 becomes
            // 0.0. Other types are stored as given.
            var normalized = input.Definition.DataType == SystemPointDataType.Boolean
                ? value >= 0.5 ? 1.0 : 0.0
                : value;
            _commissioningOverrides.Set(new SignalLogicCommissioningOverride(pointId, normalized, DateTime.UtcNow));
            // Numeric labels show at most three decimals in the current culture; for example,
            // 12.34567 is shown as 12.346 under an English culture.
            var label = input.Definition.DataType == SystemPointDataType.Boolean
                ? normalized >= 0.5 ? "ON" : "OFF"
                : normalized.ToString("0.###", CultureInfo.CurrentCulture);
            message = $"Commissioning override is active: {input.DisplayName} = {label}.";
            return true;
        }
    }

    public bool ReleaseCommissioningOverride(SystemPointId pointId, out string message)
    {
        // The result reports whether an override existed for the point.
        var removed = _commissioningOverrides.Remove(pointId);
        message = removed
            ? $"Released the commissioning override for {pointId}; live I/O is restored."
            : $"No commissioning override is active for {pointId}.";
        return removed;
    }

    public bool TryGetCommissioningOverride(
        SystemPointId pointId,
        out SignalLogicCommissioningOverride? commissioningOverride) =>
        _commissioningOverrides.TryGet(pointId, out commissioningOverride);

    /// <summary>
    /// Safe to call repeatedly, because the claim lists are emptied and a second call finds nothing
    /// to release.
    /// </summary>
    public void Deactivate()
    {
        lock (_syncRoot)
        {
            if (scheduler != null)
            {
                // Scheduler mode removes the program segment named "primary" before releasing
                // register ownership. Signals are released in both modes.
                scheduler.RemoveProgramSegment("primary");
                foreach (var target in _claimedTargets)
                    scheduler.Ownership.Release(target, PlanOwner.Id);
            }

            _claimedTargets = Array.Empty<RegisterTarget>();
            foreach (var signal in _claimedSignals)
                systemSignals?.ReleaseProducer(signal, PlanOwner.Id);
            _claimedSignals = Array.Empty<SystemSignalId>();
            _runtimeNode = null;
            _manualEngine = new(null);
            _commissioningOverrides.Clear();
        }
    }

    public void Dispose()
    {
        // The flag makes Dispose run Deactivate only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Deactivate();
    }

    /// <summary>
    /// Missing registry, unknown signal and null value all yield 0 with Disabled quality.
    /// </summary>
    private ReusablePointReadResult ReadManualSystemSignal(CompiledReusableSystemSignalInput input)
    {
        if (systemSignals == null || !systemSignals.TryGetState(input.SignalId, out var state) || state.Value == null)
        {
            return new ReusablePointReadResult(
                new ReusableSignalValue(0, SignalType(input.Definition.DataType), input.Definition.EngineeringUnit.Id, input.Definition.EngineeringUnit.Dimension, SystemPointQuality.Disabled, $"{input.SignalId} is unavailable."),
                null);
        }

        try
        {
            var value = input.Definition.DataType == SystemPointDataType.Boolean
                ? (bool)state.Value ? 1 : 0
                : Convert.ToDouble(state.Value, CultureInfo.InvariantCulture);
            return new ReusablePointReadResult(new ReusableSignalValue(value, SignalType(input.Definition.DataType), input.Definition.EngineeringUnit.Id, input.Definition.EngineeringUnit.Dimension, state.Quality, $"Read canonical System Signal {input.SignalId}."), null);
        }
        catch
        {
            return new ReusablePointReadResult(new ReusableSignalValue(0, SignalType(input.Definition.DataType), input.Definition.EngineeringUnit.Id, input.Definition.EngineeringUnit.Dimension, SystemPointQuality.Invalid, $"{input.SignalId} cannot be converted."), null);
        }
    }

    private string PublishManualSystemSignal(CompiledReusableSystemSignalOutput output, ReusableSignalValue value, DateTime timestampUtc)
    {
        // Numeric conversions go through Convert, which rounds to the nearest value with ties to
        // even, so 2.5 becomes 2. Unsigned and bitfield values are clamped at 0 first, so -3.2
        // becomes 0.
        object typed = output.Definition.DataType switch
        {
            SystemPointDataType.Boolean => value.BooleanValue,
            SystemPointDataType.SignedInteger => Convert.ToInt32(value.Value),
            SystemPointDataType.UnsignedInteger or SystemPointDataType.Bitfield => Convert.ToUInt32(Math.Max(0, value.Value)),
            SystemPointDataType.Enumeration => Convert.ToInt32(value.Value),
            _ => value.Value
        };
        string? denied = null;
        // A denied publish throws. During manual activation this reaches the rollback in Activate.
        if (systemSignals == null ||
            !systemSignals.TryPublish(output.SignalId, typed, value.Quality, SystemPointValueSource.SystemIntegration, PlanOwner.Id, timestampUtc, true, out denied))
        {
            throw new InvalidOperationException(denied ?? $"Could not publish {output.SignalId}.");
        }
        // This fixed string is the result returned to the engine for each successful publish.
        return "canonical store";
    }

    /// <summary>
    /// Every data type other than Boolean and Enumeration, including integers and bitfields, is
    /// treated as a number.
    /// </summary>
    private static ReusableSignalType SignalType(SystemPointDataType type) => type switch
    {
        SystemPointDataType.Boolean => ReusableSignalType.Boolean,
        SystemPointDataType.Enumeration => ReusableSignalType.Enumeration,
        _ => ReusableSignalType.Number
    };
}
