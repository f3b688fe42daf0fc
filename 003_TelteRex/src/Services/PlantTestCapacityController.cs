/*
 * Keeps capacity controllers in a registry keyed by identity id under one lock, and gates their
 * use on a valid Engineering license. The registry checks a plan's capacity actions against
 * controller readback freshness, scan timing and System. The executor validates the plan, turns
 * each action into a time window from cumulative phase starts, and holds one lease per resolved
 * controller. Each cycle, BeforeCycle submits or renews the request for the current window, and
 * Observe matches the lease readback against it and emits evidence. Any exception becomes Fail,
 * which emits Fault evidence and releases every lease; Release does nothing further once all
 * leases are released.
 */
using TelteRex.Licensing;
using TelteRex.Models;
using PidLab.Core.Preview;

namespace TelteRex.Services;

/// <summary>Registry/owner: internally synchronized.</summary>
public sealed class PlantTestCapacityControllerRegistry
{
    /// <summary>
    /// Guards the controllers dictionary; Registration.Dispose locks this same gate.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, IPlantTestCapacityController> controllers = new(StringComparer.Ordinal);
    private ILicenseService license;
    public PlantTestCapacityControllerRegistry(ILicenseService license) { this.license = license; }
    /// <summary>
    /// Evaluated on every read, so a license that lapses mid-run is caught by the per-cycle check
    /// in BeforeCycle.
    /// </summary>
    public bool Authorized => license.HasValidLicense && license.Edition is LicenseEdition.Engineering;
    public IDisposable Register(IPlantTestCapacityController controller)
    {
        ArgumentNullException.ThrowIfNull(controller);
        // A duplicate id throws and leaves the existing registration in place.
        lock (gate) if (!controllers.TryAdd(controller.Identity.Id, controller)) throw new InvalidOperationException("A capacity controller with this identity is already registered.");
        // The handle removes the entry only if this same instance is still registered under the
        // id, so a stale handle cannot remove a replacement.
        return new Registration(this, controller);
    }
    public IReadOnlyList<PlantTestCapacityControllerIdentity> Available(string project, string signature)
    {
        // Returns an empty list when unauthorized; otherwise each candidate's Read() runs while
        // the gate is held.
        lock (gate) return !Authorized ? [] : [.. controllers.Values.Where(c => c.Identity.IntegrationProjectId == project && c.Identity.IntegrationSignature == signature && c.Read() is { Available: true, Fault: "" }).Select(c => c.Identity)];
    }
    public IReadOnlyList<PlantTestDiagnostic> Validate(PlantTestPlan plan, string project, string signature, DateTime now)
    {
        var diagnostics = new List<PlantTestDiagnostic>();
        // A plan without capacity actions yields no diagnostics, even without a license.
        if (plan.CapacityActions.Count == 0) return diagnostics;
        // Checking continues after the license error so every problem is reported together.
        if (!Authorized) diagnostics.Add(Error("CapacityLicense", "Capacity actions require a valid Engineering license or Engineering trial."));
        lock (gate) foreach (var action in plan.CapacityActions)
        {
            // Resolve uses SingleOrDefault, so two matching controllers throw here instead of
            // returning null.
            var controller = Resolve(action, project, signature);
            if (controller is null) diagnostics.Add(Error("CapacityActionExecutionUnavailable", $"Preview only: capacity action unavailable for '{action.Id}'. Select a registered controller binding for this active project and scope. External protection inputs require an implemented command/readback/release contract."));
            else
            {
                var readback = controller.Read();
                // Readback must not be later than now and no older than max(2, 2×ScanSeconds)
                // seconds: ScanSeconds 0.5 gives 2 s, ScanSeconds 3 gives 6 s.
                if (!readback.Available || readback.Fault.Length > 0 || readback.SimulationUtc > now || (now - readback.SimulationUtc).TotalSeconds > Math.Max(2, controller.Identity.ScanSeconds * 2)) diagnostics.Add(Error("CapacityReadback", $"Controller '{controller.Identity.Id}' has no healthy, current readback."));
                // An action must last at least one controller scan.
                if (action.DurationSeconds < controller.Identity.ScanSeconds) diagnostics.Add(Error("CapacityScanTiming", $"Action '{action.Id}' is shorter than the controller scan ({controller.Identity.ScanSeconds:g} s)."));
                // Checked only when the plan has a preview preparation; its source ProjectId must
                // equal the controller's SystemId.
                if (plan.PreviewPreparation is { } p && p.Source.ProjectId != controller.Identity.SystemId) diagnostics.Add(Error("CapacitySystemMismatch", $"Action '{action.Id}' belongs to another System."));
            }
        }
        return diagnostics;
    }
    internal IPlantTestCapacityController? Resolve(PreviewCapacityAction action, string project, string signature)
    { lock (gate) return controllers.Values.SingleOrDefault(c => c.Identity.ScopeId == action.ScopeId && c.Identity.IntegrationProjectId == project && c.Identity.IntegrationSignature == signature && c.Identity.Binding == action.Binding); }
    /// <summary>
    /// Interface-typed == is reference equality, so this is true only for the very instance still
    /// registered under that id.
    /// </summary>
    internal bool Contains(IPlantTestCapacityController c) { lock (gate) return controllers.GetValueOrDefault(c.Identity.Id) == c; }
    private static PlantTestDiagnostic Error(string c, string m) => new(PlantTestDiagnosticSeverity.Error, c, m);
    private sealed class Registration(PlantTestCapacityControllerRegistry registry, IPlantTestCapacityController controller) : IDisposable { public void Dispose() { lock (registry.gate) if (registry.controllers.GetValueOrDefault(controller.Identity.Id) == controller) registry.controllers.Remove(controller.Identity.Id); } }
}

/// <summary>Per-run executor. Capacity actions apply only at controller scans.</summary>
public sealed class PlantTestCapacityExecution : IDisposable
{
    private readonly PlantTestCapacityControllerRegistry registry;
    private readonly string runId;
    private readonly Action<PlantTestCapacityEvidence> evidence;
    public string Failure { get; private set; } = "";
    private readonly List<Port> ports = [];
    /// <summary>
    /// Action ids that reached an acknowledged, running controller state; Release checks it when
    /// every action must be exercised.
    /// </summary>
    private readonly HashSet<string> exercised = new(StringComparer.Ordinal);
    /// <summary>
    /// lastUtc and elapsed must never go backwards, and they also stamp request, release and fault
    /// evidence.
    /// </summary>
    private DateTime lastUtc;
    private double elapsed;
    private bool released;
    /// <summary>
    /// Start and End are seconds from run start; End is exclusive.
    /// </summary>
    private sealed record Window(PreviewCapacityAction Action, double Start, double End);
    /// <summary>
    /// Pending is the window last requested (null means release) and Applied the one acknowledged.
    /// Sequence counts requests, and RequestScan is the lease scan at request time. Awaiting spans
    /// request to acknowledgement, and Captured is the captured percent at acknowledgement.
    /// </summary>
    private sealed class Port(IPlantTestCapacityController controller, IPlantTestCapacityLease lease, Window[] windows, PlantTestCapacityReadback initial)
    {
        public readonly IPlantTestCapacityController Controller = controller; public readonly IPlantTestCapacityLease Lease = lease; public readonly Window[] Windows = windows;
        public Window? Pending; public Window? Applied; public long Sequence, LastScan = -1, RequestScan; public DateTime RequestUtc; public bool Awaiting, Released;
        public PlantTestCapacityReadback LastReadback = initial; public double? Captured; }
    public bool HasUnreleasedOwnership => ports.Any(p => !p.Released);
    /// <summary>
    /// Does nothing after release or when a failure is already recorded.
    /// </summary>
    public void Interrupt(string reason) { if (!released && Failure.Length == 0) Fail(reason); }
    public IReadOnlyList<PlantTestCapacityControllerIdentity> Controllers => [.. ports.Select(p => p.Controller.Identity)];
    public PlantTestCapacityExecution(PlantTestCapacityControllerRegistry registry, PlantTestPlan plan, string project, string signature, string runId, DateTime now, Action<PlantTestCapacityEvidence> evidence)
    {
        this.registry = registry; this.runId = runId; this.evidence = evidence; lastUtc = now;
        // Construction aborts on any error-severity diagnostic, with all messages joined by
        // newlines.
        var errors = PlantTestPreviewContract.Diagnostics(plan, registry.Validate(plan, project, signature, now)).Where(d => d.Severity == PlantTestDiagnosticSeverity.Error).ToArray(); if (errors.Length > 0) throw new InvalidOperationException(string.Join("\n", errors.Select(e => e.Message)));
        // Phase starts accumulate: phases of 60 s and 30 s start at 0 and 60.
        double start = 0; var starts = plan.Phases.ToDictionary(p => p.Id, p => { var value = start; start += p.DurationSeconds; return value; });
        // An action in that second phase with offset 10 and duration 5 gets window [70, 75).
        var windows = plan.CapacityActions.Select(a => new Window(a, starts[a.PhaseId] + a.OffsetSeconds, starts[a.PhaseId] + a.OffsetSeconds + a.DurationSeconds)).ToArray();
        // Validation has already resolved every action, hence the null-forgiving operator. If
        // acquiring any lease fails, the leases already held are released before rethrowing.
        try { foreach (var group in windows.GroupBy(w => registry.Resolve(w.Action, project, signature)!)) { var initial = group.Key.Read(); var port = new Port(group.Key, group.Key.Acquire(runId), [.. group.OrderBy(w => w.Start)], initial); ports.Add(port); Emit(port, "OwnershipAcquired", port.Lease.Read(), null, "Exclusive Plant Test capacity lease acquired."); } } catch { Release("Start failed", false); throw; }
    }
    public void BeforeCycle(double elapsedSeconds, DateTime simulationUtc)
    {
        if (released || Failure.Length > 0) return;
        try
        {
            // Simulation time or elapsed seconds moving backwards fails the run.
            if (simulationUtc < lastUtc || elapsedSeconds < elapsed) throw new InvalidOperationException("Capacity action clock reset."); elapsed = elapsedSeconds; lastUtc = simulationUtc;
            if (!registry.Authorized) throw new InvalidOperationException("Capacity action Engineering entitlement expired.");
            foreach (var port in ports)
            {
                if (!registry.Contains(port.Controller)) throw new InvalidOperationException("Capacity controller was disconnected or replaced.");
                // Overlapping windows on one controller make SingleOrDefault throw, which fails
                // the run.
                var desired = port.Windows.SingleOrDefault(w => elapsed >= w.Start && elapsed < w.End);
                // Window is a record, so this compares by value; null versus a window marks a
                // start or an end.
                if (desired != port.Pending)
                {
                    // A transition before the previous request was acknowledged means that window
                    // ended unconfirmed.
                    if (port.Awaiting) throw new InvalidOperationException("Capacity interval ended before acknowledgement.");
                    // Recording the current scan means only a later scan can acknowledge this
                    // request.
                    port.Sequence++; port.RequestUtc = simulationUtc; port.Awaiting = true; port.RequestScan = port.Lease.Read().Scan;
                    Emit(port, desired is null ? "ReleaseRequested" : "Requested", port.Lease.Read(), desired ?? port.Pending, "Request queued for the next controller scan; load schedule is unchanged.");
                    port.Pending = desired;
                }
                // After the first request, the request is resubmitted every cycle with the seconds
                // left in its window: end 75 at elapsed 72 gives 3. A null request asks for
                // release, and before any request the lease is only renewed.
                if (port.Sequence > 0) port.Lease.Submit(desired is null ? null : new PlantTestCapacityRequest(port.Sequence, desired.Action.Id, desired.Action.Mode, desired.Action.DemandPercent, desired.End - elapsed), port.Sequence, simulationUtc);
                else port.Lease.Renew(simulationUtc);
            }
        }
        catch (Exception ex) { Fail(ex.Message); }
    }
    public void Observe(DateTime simulationUtc)
    {
        if (released || Failure.Length > 0) return;
        try
        {
            foreach (var port in ports)
            {
                var r = port.Lease.Read(); port.LastReadback = r;
                // Same freshness rule as Validate, measured against the cycle's simulation time.
                if (!r.Available || r.Fault.Length > 0 || r.SimulationUtc > simulationUtc || (simulationUtc - r.SimulationUtc).TotalSeconds > Math.Max(2, port.Controller.Identity.ScanSeconds * 2)) throw new InvalidOperationException("Capacity controller readback lost: " + port.Controller.Identity.Id + " " + r.Fault);
                // An acknowledgement needs a newer scan, a readback no older than the request, the
                // matching sequence and the pending action id (empty when releasing).
                if (port.Awaiting && r.Scan > port.RequestScan && r.SimulationUtc >= port.RequestUtc && r.AcknowledgedSequence == port.Sequence && r.ActionId == (port.Pending?.Action.Id ?? ""))
                {
                    var previous = port.Applied;
                    // The outgoing window's Released evidence carries the captured percent stored
                    // at its own acknowledgement.
                    if (previous is not null) Emit(port, "Released", r with { CapturedPercent = port.Captured }, previous, "Capacity action cleared; HAND/AUTO recovery follows the controller profile.");
                    port.Applied = port.Pending; port.Awaiting = false; port.Captured = r.CapturedPercent;
                    if (port.Applied is not null) Emit(port, "Acknowledged", r, port.Applied, "Controller acknowledged the action on this scan.");
                }
                // Each action id is counted as exercised once, and only after acknowledgement;
                // HoldFixed needs HAND, while the other modes accept HAND, AUTO or RAMP.
                if (!port.Awaiting && port.Applied is { } w && (w.Action.Mode is PreviewCapacityMode.HoldFixed ? r.State is "HAND" : r.State is "HAND" or "AUTO" or "RAMP") && exercised.Add(w.Action.Id)) Emit(port, "Applied", r, w, "Action exercised in a running controller state; output protections remain active.");
                // The timeout is measured in simulation seconds since the request.
                if (port.Awaiting && (simulationUtc - port.RequestUtc).TotalSeconds >= port.Controller.Identity.Binding.AcknowledgementTimeoutSeconds) throw new InvalidOperationException("Capacity action acknowledgement timed out: " + port.Controller.Identity.Id);
                // Once acknowledged, every later readback must keep echoing the owned sequence and
                // action, or the run fails.
                if (!port.Awaiting && (r.AcknowledgedSequence != port.Sequence || r.ActionId != (port.Pending?.Action.Id ?? ""))) throw new InvalidOperationException("Controller capacity state no longer matches the owned request.");
                // Scan evidence is emitted once per distinct controller scan number.
                if (r.Scan != port.LastScan) { Emit(port, "Scan", r, port.Applied, "Actual controller scan."); port.LastScan = r.Scan; }
            }
        }
        catch (Exception ex) { Fail(ex.Message); }
    }
    /// <summary>
    /// Evidence failures during a fault are appended to Failure rather than thrown, so the release
    /// still runs.
    /// </summary>
    private void Fail(string reason) { Failure = reason; foreach (var p in ports) try { Emit(p, "Fault", p.LastReadback, p.Pending ?? p.Applied, reason); } catch (Exception ex) { Failure += " Evidence failed: " + ex.Message; } Release(reason, false); }
    public bool Release(string reason, bool requireAllActions)
    {
        // After full release, only the recorded outcome is returned.
        if (released) return Failure.Length == 0;
        // A release readback that still names an action leaves the port unreleased, so a later
        // Release call retries it. Errors are appended to Failure, and errors from ReleaseFailed
        // evidence are swallowed.
        foreach (var port in ports) if (!port.Released) { try { var r = port.Lease.Release(reason); if (r.ActionId.Length > 0) throw new InvalidOperationException("Controller did not acknowledge release."); port.Released = true; Emit(port, "OwnershipReleased", r, (port.Pending ?? port.Applied), reason); } catch (Exception ex) { Failure += " Release failed: " + ex.Message; try { Emit(port, "ReleaseFailed", port.LastReadback, (port.Pending ?? port.Applied), ex.Message); } catch { } } }
        // Stays false while any port is still unreleased, so the early return above is skipped and
        // a later call retries those ports.
        released = !HasUnreleasedOwnership;
        // When required, every window's action id must be in exercised or the run reports failure.
        if (requireAllActions && ports.SelectMany(p => p.Windows).Any(w => !exercised.Contains(w.Action.Id))) Failure += " One or more scheduled capacity actions were not exercised.";
        return Failure.Length == 0;
    }
    /// <summary>
    /// Request, release and fault kinds are stamped with the executor clock, and the rest with
    /// readback time. The captured percent falls back to the value stored at acknowledgement.
    /// </summary>
    private void Emit(Port p, string kind, PlantTestCapacityReadback r, Window? w, string detail) => evidence(new(runId, p.Controller.Identity.Id, p.Controller.Identity.ScopeId, w?.Action.Id ?? "", w?.Action.PhaseId ?? "", kind, elapsed, kind is "Requested" or "ReleaseRequested" or "OwnershipReleased" or "ReleaseFailed" or "Fault" ? lastUtc : r.SimulationUtc, p.Sequence, r.AcknowledgedSequence, w?.Action.DemandPercent, r.CapturedPercent ?? p.Captured, r.RequestedPercent, r.SelectedPercent, r.MeasuredCelsius, r.TargetCelsius, r.State, r.LimitingReason, detail, r.Scan, r.SimulationUtc));
    /// <summary>
    /// Releases without requiring all actions and does nothing more once everything is released.
    /// </summary>
    public void Dispose() => Release("Executor disposed", false);
}
