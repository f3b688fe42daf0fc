/*
 * Latches a low discharge-superheat fault for an operating compressor and raises a separate
 * delayed warning, driven by repeated Step calls that each carry a timestamp. Each timer is a
 * nullable start time that is set on the first qualifying step and cleared when its condition
 * stops. Fault stays set until Reset succeeds. Capture and Restore copy every timer and output so
 * a run can be resumed mid-timing.
 */
namespace TelteRex.Services;

public sealed class DischargeSuperheatProtection
{
    /// <summary>
    /// Each field holds when its condition was first seen, and null means that timer is not
    /// running.
    /// </summary>
    private DateTime? _started, _low, _warningLow, _recovered;
    public Snapshot Capture() => new(_started,_low,_warningLow,_recovered,Fault,Warning,RemainingSeconds,Status);
    public void Restore(Snapshot value)
    {
        _started = value.Started; _low = value.Low; _warningLow = value.WarningLow;
        _recovered = value.Recovered; Fault = value.Fault; Warning = value.Warning;
        RemainingSeconds = value.Remaining; Status = value.Status;
    }
    public bool Fault { get; private set; }
    public bool Warning { get; private set; }
    public int RemainingSeconds { get; private set; }
    public string Status { get; private set; } = "Stopped";
    public double LimitKelvin { get; set; } = 5.56;
    public double? WarningLimitKelvin { get; set; }
    public double StartupDelaySeconds { get; set; } = 900;
    public double PersistenceSeconds { get; set; } = 60;
    public double WarningDelaySeconds { get; set; } = 10;
    public double ClearDelaySeconds { get; set; } = 5;
    public double HysteresisKelvin { get; set; } = 2.0;

    public void Step(DateTime time, bool operating, double superheatKelvin)
    {
        // A non-finite reading pauses low and warning timing but leaves Fault, Warning and the
        // startup timer untouched.
        if (!double.IsFinite(superheatKelvin)) { _low=_warningLow=null; Status="DSH unavailable"; RemainingSeconds=0; return; }
        var low = superheatKelvin < LimitKelvin;
        var warningLow = superheatKelvin < (WarningLimitKelvin ?? LimitKelvin);
        if (!operating) { _low=null; _warningLow=null; _started=null; RemainingSeconds=0; }
        if (operating && warningLow) { _warningLow ??= time; if ((time-_warningLow.Value).TotalSeconds>=WarningDelaySeconds) Warning=true; }
        else _warningLow=null;
        // Warning clears only after superheat stays at or above the warning limit plus hysteresis
        // for ClearDelaySeconds, even while stopped; with the defaults that is 5.56 + 2.0 = 7.56 K
        // held for 5 s.
        if (!warningLow && superheatKelvin>=(WarningLimitKelvin ?? LimitKelvin)+HysteresisKelvin) { _recovered ??= time; if ((time-_recovered.Value).TotalSeconds>=ClearDelaySeconds) Warning=false; } else _recovered=null;
        // A latched fault stops all further timing until Reset succeeds.
        if (Fault) { Status="Fault latched; recover DSH and reset"; RemainingSeconds=0; return; }
        if (!operating) { Status="Stopped"; return; }
        _started ??= time;
        // The startup delay counts from the first operating step, so 300 s in with the 900 s
        // default leaves 600.
        var delayLeft = Math.Max(0,StartupDelaySeconds-(time-_started.Value).TotalSeconds);
        if (delayLeft>0) { _low=null; RemainingSeconds=(int)Math.Ceiling(delayLeft); Status="Startup stabilization"; return; }
        if (!low) { _low=null; RemainingSeconds=0; Status="Monitoring"; return; }
        _low ??= time;
        // For example, if superheat has been low since t, then at t+45.2 s with 60 s persistence
        // this gives Ceiling(14.8) = 15, and the fault latches once it reaches 0.
        RemainingSeconds=(int)Math.Ceiling(Math.Max(0,PersistenceSeconds-(time-_low.Value).TotalSeconds));
        Fault=RemainingSeconds==0; Status=Fault?"Low DSH fault":"Low DSH timing";
    }

    public bool Reset(double superheatKelvin)
    {
        // Reset needs superheat at or above LimitKelvin + HysteresisKelvin. Clearing _started
        // makes the startup delay run again, and Warning is left unchanged.
        if (!double.IsFinite(superheatKelvin) || superheatKelvin < LimitKelvin + HysteresisKelvin) return false;
        Fault = false; _low = null; _started = null; RemainingSeconds = 0; Status = "Reset"; return true;
    }

    public sealed record Snapshot(DateTime? Started,DateTime? Low,DateTime? WarningLow,DateTime? Recovered,bool Fault,bool Warning,int Remaining,string Status);
}
