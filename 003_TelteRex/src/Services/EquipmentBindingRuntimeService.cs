/*
 * Runs a compiled equipment binding plan on the integration scheduler, moving values from
 * equipment points into System Signals and back. Activation first claims the plan's register
 * targets, signal producers and command writers, then installs an ingress program segment and an
 * egress program segment. Activation and deactivation release these claims in a matching way, so
 * no claim outlives its plan. The ingress and egress nodes call back into the service to count
 * executed cycles and to record diagnostics. All shared state, including the active plan, the
 * claim lists, the counters and the diagnostics queue, is guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class EquipmentBindingRuntimeService : IDisposable
{
    /// <summary>
    /// ProducerId and EquipmentOwner use the same identifier, so signal producer claims and
    /// register ownership claims name one owner.
    /// </summary>
    private const string IngressSegment = "00-equipment-bindings-ingress"; private const string EgressSegment = "zz-equipment-bindings-egress"; internal const string ProducerId = "system-integration-active-plan";
    /// <summary>
    /// Upper bound on retained diagnostics; AddDiagnostic drops the oldest entries to stay within
    /// it.
    /// </summary>
    private const int DiagnosticCapacity = 128;
    private static readonly OutputOwner EquipmentOwner = new("system-integration-active-plan", OutputOwnerKind.SystemIntegration);
    private readonly SystemIntegrationRuntimeService _scheduler; private readonly SystemPointRegistry _points; private readonly SystemSignalRegistry _signals; private readonly object _syncRoot = new(); private readonly Queue<EquipmentBindingDiagnostic> _diagnostics = new();
    private readonly bool _trackPreparationChanges;
    /// <summary>
    /// The claim lists hold exactly what the last successful activation claimed, so DeactivateCore
    /// releases those items and nothing else.
    /// </summary>
    private CompiledEquipmentBindingPlan? _activePlan; private IReadOnlyList<RegisterTarget> _claimedTargets = Array.Empty<RegisterTarget>(); private IReadOnlyList<SystemSignalId> _claimedProducers = Array.Empty<SystemSignalId>(); private IReadOnlyList<(SystemSignalId SignalId, string WriterId)> _claimedCommandWriters = Array.Empty<(SystemSignalId, string)>(); private long _executedCycles; private DateTime? _lastCycleTimestampUtc; private bool _disposed;
    /// <summary>
    /// When trackPreparationChanges is false, activating and deactivating never signal
    /// PreparedSystemRevision.
    /// </summary>
    public EquipmentBindingRuntimeService(SystemIntegrationRuntimeService scheduler, SystemPointRegistry points, SystemSignalRegistry signals, bool trackPreparationChanges = true) { _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler)); _points = points ?? throw new ArgumentNullException(nameof(points)); _signals = signals ?? throw new ArgumentNullException(nameof(signals)); _trackPreparationChanges = trackPreparationChanges; }
    /// <summary>
    /// Built under the lock, so the signature, counters and diagnostics match one moment in time;
    /// with no plan the signature is empty and both lists are empty.
    /// </summary>
    public EquipmentBindingRuntimeSnapshot Snapshot { get { lock (_syncRoot) { return new(_activePlan?.Signature ?? string.Empty, _lastCycleTimestampUtc, _executedCycles, (_activePlan?.ToSystem.Concat(_activePlan.FromSystem).Select(item => item.Definition.Id).OrderBy(item => item, StringComparer.Ordinal).ToArray() ?? Array.Empty<string>()).AsReadOnly(), (_activePlan?.ToSystem.Concat(_activePlan.FromSystem).Select(item => new EquipmentBindingRuntimeLink(item.Definition.Id,item.Definition.SignalId,item.Definition.EquipmentPointId,item.Definition.Direction,item.Definition.Priority)).OrderBy(item=>item.BindingId,StringComparer.Ordinal).ToArray()??Array.Empty<EquipmentBindingRuntimeLink>()).AsReadOnly(), _diagnostics.ToArray().AsReadOnly()); } } }

    /// <summary>
    /// The current plan is torn down before the new one is claimed, so its own claims cannot
    /// conflict with the new plan. If the new plan fails, the previous plan is reactivated; if that
    /// also fails, both errors are thrown together. With no previous plan, the original error
    /// propagates and nothing is left active.
    /// </summary>
    public void Activate(CompiledEquipmentBindingPlan plan) { ArgumentNullException.ThrowIfNull(plan); lock (_syncRoot) { ThrowIfDisposed(); var previous = _activePlan; DeactivateCore(); try { ActivateCore(plan); } catch (Exception exception) { if (previous is null) throw; try { ActivateCore(previous); } catch (Exception restoreException) { throw new AggregateException("The equipment binding plan could not be activated and the previous plan could not be restored.", exception, restoreException); } throw new InvalidOperationException("The equipment binding plan was rejected; the previous plan remains active. " + exception.Message, exception); } } }

    /// <summary>
    /// Runs without claiming anything and reports three kinds of error: non-State signals held by
    /// another producer, command writers that conflict, and register targets held by a different
    /// owner at equal priority. Writers claimed by the active plan, or using this binding's own
    /// writer id, are ignored. Under SingleWriter any remaining writer is a conflict; otherwise
    /// only a writer with the same priority conflicts. The method returns true only when no
    /// diagnostics were produced.
    /// </summary>
    public bool CanActivate(CompiledEquipmentBindingPlan plan, out IReadOnlyList<EquipmentBindingDiagnostic> diagnostics) { ArgumentNullException.ThrowIfNull(plan); lock (_syncRoot) { ThrowIfDisposed(); var result=new List<EquipmentBindingDiagnostic>(); var signals=_signals.CreateSnapshot(); var currentCommandClaims=_claimedCommandWriters.ToHashSet(); var activeWriters=_signals.CreateCommandWriterClaimsSnapshot(); foreach(var signalId in plan.ToSystem.Where(item=>item.Signal.Kind!=SystemSignalKind.State).Select(item=>item.Signal.Id).Distinct()) if(signals.ActiveProducers.TryGetValue(signalId,out var currentProducer)&&!string.Equals(currentProducer,ProducerId,StringComparison.Ordinal)) result.Add(new(EquipmentBindingDiagnosticSeverity.Error,"ActiveSystemProducerConflict",$"System Signal '{signalId}' is currently owned by producer '{currentProducer}'.",null)); foreach(var binding in plan.ToSystem.Where(item=>item.Signal.Kind==SystemSignalKind.Command)) if(activeWriters.TryGetValue(binding.Signal.Id,out var writers)){ var activeCandidates=writers.Where(item=>!currentCommandClaims.Contains((binding.Signal.Id,item.Key))&&!string.Equals(item.Key,WriterId(binding.Definition.Id),StringComparison.Ordinal)).ToArray(); var selected=binding.Signal.CommandPolicy==SystemCommandArbitrationPolicy.SingleWriter?activeCandidates.FirstOrDefault():activeCandidates.FirstOrDefault(item=>item.Value==binding.Definition.Priority); if(!string.IsNullOrWhiteSpace(selected.Key)) result.Add(new(EquipmentBindingDiagnosticSeverity.Error,"ActiveCommandWriterConflict",$"Command '{binding.Signal.Id}' binding '{binding.Definition.Id}' conflicts with active writer '{selected.Key}' at priority {selected.Value}.",binding.Definition.Id)); } foreach(var target in plan.FromSystem.Where(item=>item.RegisterTarget.HasValue).Select(item=>item.RegisterTarget!.Value).Distinct()) { var owner=_scheduler.Ownership.Resolve(target); if(owner?.Priority==EquipmentOwner.Priority && !string.Equals(owner.Id,EquipmentOwner.Id,StringComparison.Ordinal)&&!string.Equals(owner.Id,"phase7-raw",StringComparison.Ordinal)) result.Add(new(EquipmentBindingDiagnosticSeverity.Error,"ActiveEquipmentTargetConflict",$"Equipment register '{target}' is currently owned by '{owner.Id}' at equal priority.",null)); } diagnostics=result.AsReadOnly(); return result.Count==0; } }

    /// <summary>
    /// This call does not check for disposal and does nothing harmful when no plan is active.
    /// </summary>
    public void Deactivate() { lock (_syncRoot) DeactivateCore(); }
    /// <summary>
    /// For example, binding id "pump1" becomes writer id "equipment-binding:pump1".
    /// </summary>
    internal static string WriterId(string bindingId) => "equipment-binding:"+bindingId;
    /// <summary>
    /// Claims are made in a fixed order: register targets, then non-State signal producers, then
    /// command writers. Each segment is installed only if its direction has bindings. The service
    /// fields are committed only after every step succeeds, and the cycle counters restart at zero.
    /// On any failure, both segments are removed and only the claims made by this call are released
    /// before the error is rethrown.
    /// </summary>
    private void ActivateCore(CompiledEquipmentBindingPlan plan) { var targets=plan.FromSystem.Where(item=>item.RegisterTarget.HasValue).Select(item=>item.RegisterTarget!.Value).Distinct().ToArray(); var signals=plan.ToSystem.Where(item=>item.Signal.Kind is not SystemSignalKind.State).Select(item=>item.Signal.Id).Distinct().ToArray(); var commands=plan.ToSystem.Where(item=>item.Signal.Kind==SystemSignalKind.Command).Select(item=>(item.Signal.Id,WriterId(item.Definition.Id),item.Definition.Priority)).ToArray(); var claimedTargets=new List<RegisterTarget>(); var claimedSignals=new List<SystemSignalId>(); var claimedCommands=new List<(SystemSignalId SignalId,string WriterId)>(); try { foreach(var target in targets){ if(!_scheduler.Ownership.Activate(target,EquipmentOwner,out var diagnostic)) throw new InvalidOperationException(diagnostic?.Message ?? $"Cannot claim equipment target '{target}'."); claimedTargets.Add(target);} foreach(var signal in signals){ if(!_signals.TryClaimProducer(signal,ProducerId,out var claimDiagnostic)) throw new InvalidOperationException(claimDiagnostic ?? $"Cannot claim System Signal '{signal}'."); claimedSignals.Add(signal);} foreach(var writer in commands){ if(!_signals.TryClaimCommandWriter(writer.Item1,writer.Item2,writer.Item3,out var writerDiagnostic)) throw new InvalidOperationException(writerDiagnostic ?? $"Cannot claim command '{writer.Item1}'."); claimedCommands.Add((writer.Item1,writer.Item2));} if(plan.ToSystem.Count>0) _scheduler.ConfigureProgramSegment(IngressSegment,[new EquipmentBindingIngressNode(plan.ToSystem,_points,_signals,ObserveCycle,AddDiagnostic)]); if(plan.FromSystem.Count>0) _scheduler.ConfigureProgramSegment(EgressSegment,[new EquipmentBindingEgressNode(plan.FromSystem,_points,_signals,EquipmentOwner,AddDiagnostic)]); _activePlan=plan; if(_trackPreparationChanges) PreparedSystemRevision.Changed(); _claimedTargets=targets;_claimedProducers=signals;_claimedCommandWriters=commands.Select(item=>(item.Item1,item.Item2)).ToArray();_executedCycles=0;_lastCycleTimestampUtc=null;} catch { _scheduler.RemoveProgramSegment(IngressSegment);_scheduler.RemoveProgramSegment(EgressSegment);foreach(var target in claimedTargets) _scheduler.Ownership.Release(target,EquipmentOwner.Id);foreach(var signal in claimedSignals) _signals.ReleaseProducer(signal,ProducerId);foreach(var command in claimedCommands) _signals.ReleaseCommandWriter(command.SignalId,command.WriterId);throw;} }
    /// <summary>
    /// The revision change is raised only if a plan was active. When no plan is active, the empty
    /// claim lists make the remaining steps do nothing, so repeated calls are harmless.
    /// </summary>
    private void DeactivateCore() { if(_activePlan is not null&&_trackPreparationChanges) PreparedSystemRevision.Changed(); _scheduler.RemoveProgramSegment(IngressSegment);_scheduler.RemoveProgramSegment(EgressSegment);foreach(var target in _claimedTargets)_scheduler.Ownership.Release(target,EquipmentOwner.Id);foreach(var signal in _claimedProducers)_signals.ReleaseProducer(signal,ProducerId);foreach(var command in _claimedCommandWriters)_signals.ReleaseCommandWriter(command.SignalId,command.WriterId);_claimedTargets=Array.Empty<RegisterTarget>();_claimedProducers=Array.Empty<SystemSignalId>();_claimedCommandWriters=Array.Empty<(SystemSignalId,string)>();_activePlan=null; }
    /// <summary>
    /// Invoked by the ingress node each cycle; taking the lock keeps the count and the timestamp
    /// consistent for Snapshot.
    /// </summary>
    private void ObserveCycle(DateTime timestampUtc) { lock(_syncRoot){ _executedCycles++; _lastCycleTimestampUtc=timestampUtc; } }
    /// <summary>
    /// Keeps a bounded FIFO queue: once 128 entries are held, adding a 129th evicts the oldest.
    /// </summary>
    private void AddDiagnostic(EquipmentBindingDiagnostic diagnostic) { lock(_syncRoot){ while(_diagnostics.Count>=DiagnosticCapacity)_diagnostics.Dequeue(); _diagnostics.Enqueue(diagnostic); } }
    private void ThrowIfDisposed() { if(_disposed)throw new ObjectDisposedException(nameof(EquipmentBindingRuntimeService)); }
    /// <summary>
    /// Calling this again has no effect. After the first call, Activate and CanActivate throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose() { lock(_syncRoot){ if(_disposed) return; DeactivateCore(); _disposed=true; } }
}
