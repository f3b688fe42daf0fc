/*
 * Lets one test run at a time steer a chiller capacity controller through a lease, while a
 * periodic scan drives the controller and publishes a readback record. A run acquires a lease,
 * then submits sequenced capacity requests and heartbeats. Each due scan feeds the pending request
 * and the plant inputs to the controller, passes the controller's output to a caller-supplied
 * protective selector, and records the applied percent. Heartbeat expiry, manual control, a clock
 * going backwards, a failing scan or disposal drop the lease and the pending request, and one lock
 * shared with the lease guards all of this state.
 */
using TelteRex.Models;
using PidLab.Core;
using PidLab.Core.Preview;
using System.Collections.Immutable;

namespace TelteRex.Services;

public sealed class KiltechCapacityController : IPlantTestCapacityController
{
    /// <summary>
    /// Single lock guarding every mutable field below; the nested lease takes it too, so
    /// submissions never interleave with a scan.
    /// </summary>
    private readonly object gate = new();
    private readonly KiltechChillerController controller;
    private readonly KiltechSettings settings;
    private readonly double leaseSeconds;
    /// <summary>
    /// The one lease that may submit; null means no run owns the controller.
    /// </summary>
    private Lease? owner;
    /// <summary>
    /// The request the next scan hands to the controller, plus its sequence and the simulation time
    /// of the last submit or renew, which the heartbeat check measures from.
    /// </summary>
    private PlantTestCapacityRequest? pending;
    private long pendingSequence;
    private DateTime renewed;
    /// <summary>
    /// Simulation time of the first processed scan; elapsed seconds counted from here go to the
    /// mode selection.
    /// </summary>
    private DateTime origin;
    /// <summary>
    /// Starts unavailable, so Acquire is refused until a scan has completed.
    /// </summary>
    private PlantTestCapacityReadback reading = new(0, default, 0, "", "STOP", 0, 0, null, 0, 0, "", "", false);
    /// <summary>
    /// Inputs of the last processed scan, which Clear reuses to reselect the controller mode
    /// without a request.
    /// </summary>
    private KiltechCapacityControlInput? lastInput;
    private bool disposed;
    public PlantTestCapacityControllerIdentity Identity { get; }

    public KiltechCapacityController(string id, string systemId, string scopeId,
        string projectId, string activeSignature, KiltechSettings settings, double scanSeconds)
    {
        // scanSeconds must lie in (0, 60], and the LabSupervisor recovery mode and an enabled
        // recovery test are refused.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(systemId) ||
            string.IsNullOrWhiteSpace(scopeId) || string.IsNullOrWhiteSpace(projectId) ||
            string.IsNullOrWhiteSpace(activeSignature) || !double.IsFinite(scanSeconds) ||
            scanSeconds <= 0 || scanSeconds > 60 ||
            settings.RecoveryMode == KiltechRecoveryMode.LabSupervisor ||
            settings.RecoveryTest?.Enabled == true)
        {
            throw new ArgumentException("An explicit active controller identity, Legacy/Enhanced profile and scan period are required.");
        }
        // The normalized settings feed both the controller and the fingerprint, so the identity
        // describes what actually runs.
        this.settings = settings.Normalize();
        controller = new KiltechChillerController(this.settings, scanSeconds);
        Identity = new PlantTestCapacityControllerIdentity(id, systemId, scopeId, projectId, activeSignature,
            scanSeconds, KiltechProfiles.Name(this.settings),
            PidLab.Core.Preview.PreviewFingerprint.Compute(this.settings));
        // The lease window is four scans but at least 5 s: a 1 s scan gives 5 s, and a 2 s scan
        // gives 8 s.
        leaseSeconds = Math.Max(5, scanSeconds * 4);
    }

    /// <summary>
    /// Returns the latest readback under the lock; scans replace the record instead of changing it
    /// in place.
    /// </summary>
    public PlantTestCapacityReadback Read() { lock (gate) return reading; }

    public IPlantTestCapacityLease Acquire(string runId)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (owner is not null) throw new InvalidOperationException("Capacity control is already owned by another run.");
            // A faulted or unavailable readback blocks new ownership until a scan succeeds again.
            if (!reading.Available || reading.Fault.Length > 0) throw new InvalidOperationException("Controller readback is unavailable.");
            ArgumentException.ThrowIfNullOrWhiteSpace(runId);
            // A new owner starts with no request and sequence 0, and its heartbeat counts from the
            // last scan time, so it must submit or renew within the lease window.
            pending = null; pendingSequence = 0; renewed = reading.SimulationUtc;
            reading = reading with { AcknowledgedSequence = 0 };
            return owner = new Lease(this, runId);
        }
    }

    public PlantTestCapacityReadback Scan(DateTime simulationUtc, KiltechCapacityControlInput input,
        Func<double, KiltechCapacityAppliedOutput> selectProtectedOutput)
    {
        lock (gate)
        {
            // Any exception drops the lease and marks the readback unavailable with the message
            // before rethrowing; the next successful scan, having no owner, clears the fault.
            try { return ScanCore(simulationUtc, input, selectProtectedOutput); }
            catch (Exception ex) { Clear("Controller scan failed"); reading = reading with { Available = false, Fault = "Controller scan failed: " + ex.Message }; throw; }
        }
    }
    private PlantTestCapacityReadback ScanCore(DateTime simulationUtc, KiltechCapacityControlInput input,
        Func<double, KiltechCapacityAppliedOutput> selectProtectedOutput)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!double.IsFinite(input.ManualPercent) || input.ManualPercent is < 0 or > 100 ||
            !double.IsFinite(input.MeasurementCelsius) || !double.IsFinite(input.TargetCelsius) ||
            !double.IsFinite(input.SelectedDemandPercent) ||
            input.SelectedDemandPercent is < 0 or > 100)
            throw new ArgumentException("Controller measurements and selected demand must be finite and valid.");
        // A simulation time earlier than the last scan counts as a clock reset: ownership is
        // dropped, the controller is reset, and the readback takes the new time, so the next scan
        // must come a full period later.
        if (reading.Scan > 0 && simulationUtc < reading.SimulationUtc)
        {
            Clear("Controller simulation clock reset");
            controller.Reset();
            reading = reading with { SimulationUtc = simulationUtc, Available = false, Fault = "Controller simulation clock reset" };
            return reading;
        }
        // Calls made before a full period has passed return the previous readback untouched; the
        // 1e-7 s tolerance lets a 1 s period last scanned at 10.0 proceed at 10.9999999999.
        if (reading.Scan > 0 && (simulationUtc - reading.SimulationUtc).TotalSeconds < Identity.ScanSeconds - 0.0000001) return reading;
        if (origin == default) origin = simulationUtc;
        lastInput = input;
        // Fault order: no owner means no fault; otherwise an existing fault, then a heartbeat
        // older than the lease window, then manual input. With a 5 s window and a last renew at
        // 100 s, a scan at 105.5 s expires the lease.
        string fault = owner is null ? "" : reading.Fault.Length > 0 ? reading.Fault : (simulationUtc - renewed).TotalSeconds > leaseSeconds ? "Capacity lease heartbeat expired" : input.Manual ? "Operator manual control superseded the test" : "";
        // Clearing before reading pending means a faulted scan already runs without the request,
        // while the fault text still lands in this scan's readback.
        if (fault.Length > 0) Clear(fault);
        var current = pending;
        // The request mode is converted to the controller's event mode by numeric value.
        var request = current is null ? null : new KiltechScheduledDemand(current.ActionId, (KiltechDemandEventMode)current.Mode, current.Percent, current.RemainingSeconds);
        controller.SelectRecoveryMode((simulationUtc - origin).TotalSeconds, input.MeasurementCelsius, input.TargetCelsius, input.SelectedDemandPercent, input.Startup, input.Manual, input.ManualPercent, input.Stopped, request, useSchedule: true);
        // The selector receives the controller's raw output and returns the protected demand
        // actually applied; Track then reports that applied percent back to the controller.
        double rollback = controller.Update(input.TargetCelsius, input.MeasurementCelsius, Identity.ScanSeconds);
        KiltechCapacityAppliedOutput applied = selectProtectedOutput(rollback);
        // An out-of-range selection drops ownership and throws; Scan's handler then also marks the
        // readback unavailable.
        if (!double.IsFinite(applied.SelectedPercent) || applied.SelectedPercent is < 0 or > 100)
        {
            Clear("Protected output selection failed");
            throw new InvalidOperationException("The controller output selector must return a finite 0–100% protected demand.");
        }
        controller.Track(applied.SelectedPercent, Identity.ScanSeconds);
        // The acknowledged sequence is the last accepted submit, a captured percent appears only
        // for hold-last requests, and the limiting reason joins the selector's reason with the
        // controller's hold reason.
        reading = new PlantTestCapacityReadback(reading.Scan + 1, simulationUtc, pendingSequence,
            current?.ActionId ?? "", KiltechProfiles.StateName(controller.State.ToString()), controller.RawRequest, applied.SelectedPercent,
            current?.Mode == PreviewCapacityMode.HoldLast ? controller.DemandLimitPercent : null,
            input.MeasurementCelsius, input.TargetCelsius,
            applied.LimitingReason + " · " + controller.HoldReason, fault, true);
        return reading;
    }

    private void RequireOwner(Lease lease) { ObjectDisposedException.ThrowIf(disposed, this); if (!ReferenceEquals(owner, lease)) throw new InvalidOperationException("Capacity command lease is no longer owned by this run."); }
    /// <summary>
    /// Drops the request and ownership, then reselects the controller mode with no scheduled
    /// request, using the last inputs and last applied percent and clamping elapsed time at zero.
    /// Availability and fault stay as they are, and the acknowledged sequence keeps the last
    /// accepted value.
    /// </summary>
    private void Clear(string reason)
    {
        pending = null;
        owner = null;
        if (lastInput is { } last)
            controller.SelectRecoveryMode(Math.Max(0, (reading.SimulationUtc - origin).TotalSeconds),
                last.MeasurementCelsius, last.TargetCelsius, reading.SelectedPercent,
                last.Startup, last.Manual, last.ManualPercent, last.Stopped, null, useSchedule: true);
        reading = reading with { ActionId = "", CapturedPercent = null, State = KiltechProfiles.StateName(controller.State.ToString()),
            LimitingReason = reason, AcknowledgedSequence = pendingSequence
        };
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Repeated disposal does nothing; afterwards Acquire, Scan, Submit and Renew throw
            // ObjectDisposedException, while Read still returns the unavailable readback.
            if (disposed) return;
            Clear("Controller disposed");
            owner = null;
            reading = reading with { Available = false };
            disposed = true;
        }
    }

    /// <summary>
    /// Handle given to the owning run; each call checks again that it is still the owner, so a
    /// lease that lost ownership can no longer submit or renew.
    /// </summary>
    private sealed class Lease(KiltechCapacityController controller, string runId) : IPlantTestCapacityLease
    {
        private bool released;
        public void Submit(PlantTestCapacityRequest? request, long sequence, DateTime simulationUtc)
        {
            lock (controller.gate)
            {
                controller.RequireOwner(this);
                // Requests must not go back in time or in sequence; hold-last carries no percent,
                // other modes need a percent from 0 to 100. A null request withdraws the pending
                // demand.
                if (simulationUtc < controller.renewed || sequence < controller.pendingSequence ||
                    request is not null && (request.Sequence != sequence || !Enum.IsDefined(request.Mode) ||
                        string.IsNullOrWhiteSpace(request.ActionId) || !double.IsFinite(request.RemainingSeconds) ||
                        request.RemainingSeconds <= 0 ||
                        request.Mode == PreviewCapacityMode.HoldLast && request.Percent is not null ||
                        request.Mode != PreviewCapacityMode.HoldLast && request.Percent is not ( >= 0 and <= 100 )))
                    throw new InvalidOperationException("Invalid or stale capacity request.");
                // Resending the same sequence is accepted only when action, mode and percent
                // match; it then just refreshes the heartbeat and remaining time. With pending
                // sequence 3 at 40%, 3 at 40% passes, 3 at 50% is refused, 2 is stale and 4
                // replaces it, and a null withdrawal also needs a new sequence.
                if (sequence == controller.pendingSequence && (request?.ActionId != controller.pending?.ActionId || request?.Mode != controller.pending?.Mode || request?.Percent != controller.pending?.Percent))
                    throw new InvalidOperationException("Changed capacity requests require a new sequence.");
                controller.pending = request; controller.pendingSequence = sequence; controller.renewed = simulationUtc;
            }
        }
        /// <summary>
        /// Refreshes only the heartbeat time; the request and sequence stay unchanged.
        /// </summary>
        public void Renew(DateTime simulationUtc) { lock (controller.gate) { controller.RequireOwner(this); controller.renewed = simulationUtc; } }
        public PlantTestCapacityReadback Read() => controller.Read();
        /// <summary>
        /// Release works only once per lease; it clears shared state only if this lease still owns
        /// the controller, adds the run id to the reason, and always returns the current readback.
        /// </summary>
        public PlantTestCapacityReadback Release(string reason)
        {
            lock (controller.gate)
            {
                if (released) return controller.reading;
                if (ReferenceEquals(controller.owner, this)) { controller.Clear(reason + " · " + runId); controller.owner = null; }
                released = true; return controller.reading;
            }
        }
        public void Dispose() => Release("Capacity lease disposed");
    }
}
