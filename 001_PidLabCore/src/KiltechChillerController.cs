/*
 * Wraps a runtime PID object as a chiller controller that picks an operating state for each scan
 * before the loop runs. SelectRecoveryMode is called first with the scan's readings. It updates a
 * one-minute leaving-water-temperature slope, resolves any demand event, sets the runtime PID to
 * Hand, Run, Ramp or Stop, and records the reason in HoldReason. Update then runs the loop, and
 * Track can pull its integrator toward an output applied elsewhere. The flags first, wasManual and
 * recoveryHeld, together with handCommand, carry decisions from one scan to the next, and Reset
 * rebuilds the runtime PID and clears them all.
 */
using RuntimePid = ControlSharp.CPID;

namespace PidLab.Core;

public sealed class KiltechChillerController : IChillerController, ILoopController
{
    private readonly KiltechSettings settings;
    private readonly double interval;
    private RuntimePid pid;
    private bool first, wasManual, recoveryHeld;
    private double handCommand;
    private double? capturedDemand;
    private string? capturedActionId;
    /// <summary>
    /// Time and temperature pairs from the last 60 seconds, used for the least-squares slope.
    /// </summary>
    private readonly Queue<(double Time, double Lwt)> slopeSamples = new();
    public double LwtSlopeCelsiusPerMinute { get; private set; }
    public double HandIncrementPerScan { get; private set; }
    public double DemandLimitRemainingSeconds { get; private set; }
    public double? DemandLimitPercent { get; private set; }
    public RuntimePid.enState State => pid.State;
    public double P { get; private set; }
    public double I => pid.IntegralTerm;
    public double D => pid.DerivativeTerm;
    public double Offset => 50;
    public double Output { get; private set; }
    public double Unclamped => Output;
    public double RawRequest => pid.RequestedOutput;
    public string HoldReason { get; private set; } = "Idle";

    /// <summary>
    /// Settings are validated before they are stored, and Reset needs them to build the runtime
    /// PID.
    /// </summary>
    public KiltechChillerController(KiltechSettings settings, double interval)
    {
        settings.Validate();
        this.settings = settings; this.interval = interval;
        Reset();
    }

    public void Reset()
    {
        // A fresh runtime PID replaces the old one, so no internal term survives a Reset; output
        // limits are enforced after slew only in EnhancedAutoRelease mode.
        pid = new()
        {
            ForwardActing = settings.ForwardActing,
            SampleTimeSeconds = interval,
            DerivativeFilterSeconds = settings.DerivativeFilterSeconds,
            AntiWindupEnabled = settings.AntiWindupEnabled,
            EnforceOutputLimitsAfterSlew = settings.RecoveryMode == KiltechRecoveryMode.EnhancedAutoRelease,
            ProportionalEnabled = settings.ProportionalEnabled,
            IntegralEnabled = settings.IntegralEnabled,
            DerivativeEnabled = settings.DerivativeEnabled
        };
        const SharedTypes.enUnit dimensionless = SharedTypes.enUnit.none;
        pid.PBand.SetValue(settings.PBand, dimensionless);
        pid.IntegralGain.SetValue(settings.IntegralGain, dimensionless);
        pid.DerivativeGain.SetValue(settings.DerivativeGain, dimensionless);
        pid.DeadBand.SetValue(settings.DeadBand, dimensionless);
        pid.MinimumOP.SetValue(settings.MinimumOutput, SharedTypes.enUnit.percent);
        pid.MaximumOutput.SetValue(settings.MaximumOutput, SharedTypes.enUnit.percent);
        pid.MaxSlewRate.SetValue(settings.MaxSlewRate, SharedTypes.enUnit.percent);
        pid.StartPosition = new(settings.StartPosition, SharedTypes.enUnit.percent, "", 0);
        pid.StartTime.SetValue(settings.StartTime, SharedTypes.enUnit.second);
        pid.loop(0, 0, interval);
        first = true; wasManual = false; recoveryHeld = false;
        // The held command starts at the start position, which is what the first staging scan
        // would hold.
        handCommand = settings.StartPosition; HoldReason = "Idle";
        DemandLimitRemainingSeconds = 0; Output = P = 0;
        capturedDemand = DemandLimitPercent = null; capturedActionId = null;
        slopeSamples.Clear(); LwtSlopeCelsiusPerMinute = HandIncrementPerScan = 0;
    }

    public void SelectRecoveryMode(double time, double measured, double setpoint,
        double selected, bool startup, bool manual, double command, bool stopped,
        KiltechScheduledDemand? scheduledAction = null, bool useSchedule = false)
    {
        // A timestamp that does not move forward clears the window, so the regression never mixes
        // samples out of time order.
        if (slopeSamples.Count > 0 && time <= slopeSamples.Last().Time) slopeSamples.Clear();
        slopeSamples.Enqueue((time, measured));
        // Samples older than 60 s drop out, but at least one sample always stays.
        while (slopeSamples.Count > 1 && slopeSamples.Peek().Time < time - 60)
            slopeSamples.Dequeue();
        var meanTime = slopeSamples.Average(x => x.Time);
        var meanTemperature = slopeSamples.Average(x => x.Lwt);
        var denominator = slopeSamples.Sum(x => (x.Time - meanTime) * (x.Time - meanTime));
        // Ordinary least-squares slope in °C per second, times 60. Example: samples (0 s, 7.0),
        // (10 s, 6.9) and (20 s, 6.8) give means 10 and 6.9, a denominator of 200 and a numerator
        // of −2, so −0.01 °C/s or −0.6 °C/min; a single sample gives a denominator of 0 and a
        // slope of 0.
        LwtSlopeCelsiusPerMinute = denominator > 0
            ? 60 * slopeSamples.Sum(x => (x.Time - meanTime) * (x.Lwt - meanTemperature)) / denominator
            : 0;
        HandIncrementPerScan = 0;
        var configured = settings.RecoveryTest;
        // With useSchedule the caller's action is used as given; otherwise the configured recovery
        // test, if active now, becomes a "standalone" event carrying its mode, limit and remaining
        // time.
        var scheduled = useSchedule ? scheduledAction : configured?.Active(time) == true
            ? new KiltechScheduledDemand("standalone", configured.Mode, configured.LimitPercent, configured.Remaining(time))
            : null;
        var demandActive = scheduled is not null;
        // A new schedule Id drops the previous capture, so each scheduled event captures its own
        // demand; the standalone event keeps one Id, so its capture lasts while it stays active.
        if (useSchedule && capturedActionId != scheduled?.Id)
            capturedDemand = null;
        capturedActionId = scheduled?.Id;
        // The demand is captured once, on the first active scan, from the selected output clamped
        // to 0–100, and is cleared as soon as no event is active.
        if (demandActive && capturedDemand is null) capturedDemand = Math.Clamp(selected, 0, 100);
        if (!demandActive) capturedDemand = null;
        DemandLimitRemainingSeconds = scheduled?.RemainingSeconds ?? 0;
        // HoldLast events limit to the captured demand; all other modes use the event's own
        // percent.
        DemandLimitPercent = scheduled is null
            ? null
            : scheduled.Mode == KiltechDemandEventMode.HoldLast
                ? capturedDemand
                : scheduled.Percent;
        // The ceiling is set on every scan, so it returns to null once the event ends.
        pid.OutputCeiling = DemandLimitPercent;
        // Any active demand event except Cap pins the output in manual, ahead of
        // every other mode, unless an operator hand or a stop is in force.
        if (demandActive && !manual && !stopped && scheduled is not null && scheduled.Mode != KiltechDemandEventMode.Cap)
        {
            handCommand = DemandLimitPercent!.Value;
            pid.OverrideValue.SetValue(handCommand, SharedTypes.enUnit.percent);
            pid.State = RuntimePid.enState.Hand;
            recoveryHeld = true;
            first = false;
            wasManual = true;
            HoldReason = scheduled.Mode == KiltechDemandEventMode.HoldLast ? "Hold last demand" : "Hold set demand";
            return;
        }
        // In LabSupervisor mode the choice is left to SelectMode, and the recovery logic below is
        // skipped.
        if (settings.RecoveryMode == KiltechRecoveryMode.LabSupervisor)
        {
            SelectMode(manual, command, stopped);
            HoldReason = stopped ? "Stopped" : manual ? "Operator Hand" : "Lab supervisor";
            return;
        }
        if (stopped)
        {
            // Stopping goes through SelectMode, which sets first so the next automatic start
            // ramps.
            SelectMode(false, 0, true);
            recoveryHeld = false;
            HoldReason = "Stopped";
            return;
        }
        // The error is signed by action direction, so the same ≤ 0 test below works for both
        // directions.
        var error = settings.ForwardActing ? measured - setpoint : setpoint - measured;
        // Staging covers the first scan, any startup scan, and all time before StartTime ×
        // interval; for example, StartTime 30 with a 2 s interval stages until 60 s.
        var staging = first || startup || time < settings.StartTime * interval;
        if (manual || staging || demandActive)
        {
            // The held value comes first from the operator command, then from the start position
            // on the first scan, then from the selected output captured when holding begins; while
            // a hold is already in place, the value is kept.
            if (manual) handCommand = command;
            else if (first) handCommand = settings.StartPosition;
            else if (!recoveryHeld) handCommand = selected;
            // Without a manual command, only Cap events reach this point (other modes returned
            // above), and they can only lower the held value.
            if (demandActive) handCommand = Math.Min(handCommand, DemandLimitPercent!.Value);
            recoveryHeld = true;
            HoldReason = manual ? "Operator Hand" : demandActive ? "Demand-limit timer" : "Startup / staging";
            // With a Cap event after staging and an error at or below zero, the loop runs
            // automatically instead, with its ceiling lowered to the smaller of the selected
            // output and the held value.
            if (!manual && !staging && error <= 0)
            {
                pid.State = RuntimePid.enState.Run;
                pid.OutputCeiling = Math.Min(selected, handCommand);
                HoldReason = "Protected unloading";
            }
            else
            {
                pid.OverrideValue.SetValue(handCommand, SharedTypes.enUnit.percent);
                pid.State = RuntimePid.enState.Hand;
            }
        }
        else
        {
            // After a hold, while the measurement is still beyond setpoint by the release band
            // (1.11 by default) in the action direction, output stays in hand and rises step by
            // step instead of releasing to automatic.
            if (recoveryHeld && settings.RecoveryMode == KiltechRecoveryMode.LegacyTemperatureGate &&
                (settings.ForwardActing ? measured > setpoint + (configured?.LegacyReleaseBandCelsius ?? 1.11)
                : measured < setpoint - (configured?.LegacyReleaseBandCelsius ?? 1.11)))
            {
                var maxRise = configured?.HandRisePerScan ?? .125;
                // The rise shrinks as the temperature falls faster: with the default 0.125 and a
                // slope of −2 °C/min it is 0.125 − 0.05 = 0.075 per scan; a flat or rising slope
                // gives the full 0.125, and −5 °C/min or steeper gives 0.
                HandIncrementPerScan = Math.Clamp(maxRise + .025 * Math.Min(0, LwtSlopeCelsiusPerMinute), 0, maxRise);
                handCommand = Math.Min(settings.MaximumOutput, handCommand + HandIncrementPerScan);
                pid.OverrideValue.SetValue(handCommand, SharedTypes.enUnit.percent);
                pid.State = RuntimePid.enState.Hand;
                HoldReason = "Legacy temperature gate";
            }
            else
            {
                // Within the band, or with no hold in progress, the loop returns to automatic and
                // the hold is released.
                pid.State = RuntimePid.enState.Run;
                recoveryHeld = false; HoldReason = "Automatic regulation";
            }
        }
        first = false; wasManual = manual;
    }

    /// <summary>
    /// Stop sets first so the next automatic selection enters Ramp; hand applies the command;
    /// leaving hand switches to Run; otherwise the current state is kept.
    /// </summary>
    public void SelectMode(bool manual, double command, bool stopped = false)
    {
        if (stopped)
        {
            pid.State = RuntimePid.enState.Stop;
            first = true; wasManual = false;
            return;
        }
        if (manual)
        {
            pid.OverrideValue.SetValue(command, SharedTypes.enUnit.percent);
            pid.State = RuntimePid.enState.Hand;
        }
        else if (first) pid.State = RuntimePid.enState.Ramp;
        else if (wasManual) pid.State = RuntimePid.enState.Run;
        first = false; wasManual = manual;
    }

    /// <summary>
    /// Measurement and setpoint are both multiplied by InputMultiplier before the loop runs, and P
    /// is read back from the runtime PID afterwards.
    /// </summary>
    public double Update(double setpoint, double measurement, double dt)
    {
        Output = pid.loop(measurement * settings.InputMultiplier, setpoint * settings.InputMultiplier, dt).Value;
        P = pid.ProportionalTerm;
        return Output;
    }

    public void Track(double applied, double dt, double trackingSeconds = 1.0, bool hold = false)
    {
        // Tracking is skipped unless output tracking, anti-windup and integral action are all
        // enabled.
        if (!settings.TrackSelectedOutput || !settings.AntiWindupEnabled || !settings.IntegralEnabled) return;
        // Skip during normal automatic regulation where the controller output already matches.
        if (!hold && Math.Abs(applied - Output) < 1e-9) return;
        
        const double dims = 50.0;
        // Maps the runtime PID's last output onto the percent scale by halving it and adding 50;
        // the write-backs below double their values for the runtime PID.
        var bias = pid.LastOp * 0.5 + dims;
        
        var rawCorrection = applied - bias;
        // Without hold, the correction is a first-order fraction of the gap, so dt 1 s with
        // trackingSeconds 1 s closes about 63% per call; hold closes the whole gap and also
        // overwrites the last output.
        var correction = rawCorrection * (hold ? 1.0 : 1.0 - Math.Exp(-dt / trackingSeconds));

        // Inject correction into the integrator.
        pid.SummedInt = (pid.IntegralTerm + correction) * 2.0;
        if (hold) pid.LastOp = (applied - dims) * 2.0;
    }
}
