namespace PidLab.Core;

/// <summary>Discrete boundary actually experienced by the operator or adapter scenario.</summary>
/// <remarks>
/// <para>Events are derived from reported state changes between consecutive samples. They answer
/// "what changed between the previous accepted sample and this one?" rather than "what was the
/// controller doing on every refresh?" <see cref="ChillerHistory"/> remains the full telemetry
/// table; this is the bounded striking sequence for operator review and regression tests.</para>
///
/// <para><see cref="Value"/> and <see cref="Detail"/> carry the single measured value or
/// Kiltech reason. Target held appears once for a continuously in-band request.</para>
/// </remarks>
public sealed record ChillerEvent(double Time, string Kind, int? Compressor = null,
    ChillerConstraint Reason = ChillerConstraint.None, double? Value = null, string? Detail = null);
/// <summary>Horizontal state interval matching a chiller issue timer or manual button.</summary>
/// <remarks>
/// Intervals coalesce consecutive ticks with the same kind and close deliberately when the
/// controller timer drops. Startup may later appear as running, stalled, or shutting down rather
/// than being forced into a misleading complete startup bar. The timer display floors remaining
/// seconds; ending a timer's interval at its transition tick therefore loses the final partial
/// second and makes operator intervals look too short. Intervals still open at extraction are
/// extended by a just-under-one-tick allowance; timer transitions remain exact boundaries.
/// Targethold is intentionally excluded because <c>targetheld</c> is instantaneous.
/// </remarks>
public sealed record ChillerInterval(string Kind, double Start, double End);
/// <summary>Incremental extraction of chiller telemetry and striking events.</summary>
/// <remarks>
/// <para>Rebuilding a long chiller run by scanning every sample on each UI refresh allocates large
/// replay histories and was visible during ordinary operator observation. This is the bounded
/// extraction equivalent: scalar display mutation remains in place, while events and intervals are
/// appended from the single in-order frame read at each refresh edge. Hosts retain the reset
/// discipline for accepted bridge ticks and stored-run opening only.</para>
/// </remarks>
public sealed class ChillerHistory {
    public List<ChillerEvent> Events { get; } = new();
    public List<ChillerInterval> Intervals { get; } = new();
    /// <summary>Contiguous exact Kiltech outer-loop reason episodes.</summary>
    /// <remarks>
    /// PID breakdowns need duration across timers, method labels, minimum cycles, and
    /// adapter display intervals. A repeated sample with the same state/reason extends the
    /// episode; a state or reason change closes it and opens a new record.
    /// </remarks>
    public List<KiltechPidInterval> PidIntervals { get; } = new();
    readonly Dictionary<string, int> open = new();
    double inBandSince = -1;

    /// <summary>Incorporates newly published samples into <see cref="Events"/> and <see cref="Intervals"/>.</summary>
    /// <remarks>
    /// When the sample list instance changes, its count drops, or the last ingested sample is no
    /// longer at its former position, accumulated history is rebuilt from the start of the list.
    /// </remarks>
    public void Update(IReadOnlyList<ChillerSample> samples) {
        // Any of three signs that the list is not the one already ingested forces a full rebuild:
        // a different instance, a shorter count, or a different object at the last ingested
        // position. Only appending to the same list keeps the accumulated history.
        if (source != samples || samples.Count < count || (count > 0 && last != samples[count - 1])) {
            Events.Clear();
            Intervals.Clear();
            PidIntervals.Clear();
            open.Clear();
            count = 0;
            inBandSince = -1;
            held = false;
            source = samples;
            last = null;
        }

        // The count persists between calls, so each call walks only the samples appended since the
        // last one. An empty list leaves every collection empty.
        for (; count < samples.Count; count++) {
            var s = samples[count];
            var previous = last;

            if (s.ControllerState is not null) {
                // Outer-loop reason object. Start name is the method label; the reason is
                // the human lockout/blocker text that public status exposes. Coalesce exact
                // repeats so adapter ticks do not fabricate breakdown time.
                var pidState = KiltechProfiles.StateName(s.ControllerState);
                // A null hold reason is stored as an empty reason, so null and empty compare equal
                // and coalesce into one episode.
                var pidReason = s.ControllerHoldReason ?? "";
                if (PidIntervals.Count == 0
                    || PidIntervals[^1].State != pidState
                    || PidIntervals[^1].Reason != pidReason) {
                    // The closing episode ends exactly at the new sample's time. This drops the
                    // partial-tick allowance added while that episode was open.
                    if (PidIntervals.Count > 0)
                        PidIntervals[^1] = PidIntervals[^1] with { End = s.Time };
                    PidIntervals.Add(new KiltechPidInterval(pidState, pidReason, s.Time, s.Time));
                }
                // The open episode carries the same partial-tick allowance as timer intervals until the run completes.
                PidIntervals[^1] = PidIntervals[^1] with { End = s.TestPhase == ChillerTestPhase.Complete ? s.Time : s.Time + 0.05 };
                // The event test compares the raw state and reason, not the derived name. For the
                // first sample, previous is null, so any non-null state emits an event.
                if (previous?.ControllerState != s.ControllerState
                    || previous?.ControllerHoldReason != s.ControllerHoldReason)
                    Events.Add(new ChillerEvent(s.Time, "pid" + pidState, null, ChillerConstraint.None, null, pidReason));
            }

            var active = s.DemandLimitRemainingSeconds > 0;
            // A null previous sample lifts to null, and null > 0 is false, so the first sample
            // counts as previously inactive.
            var wasActive = previous?.DemandLimitRemainingSeconds > 0;
            if (active && !wasActive)
                Events.Add(new ChillerEvent(s.Time, "limitstart", null, ChillerConstraint.None, s.DemandLimitPercent,
                    s.DemandEventMode is KiltechDemandEventMode.Cap or KiltechDemandEventMode.HoldFixed
                        ? s.DemandEventMode.ToString() : null));
            if (!active && wasActive)
                Events.Add(new ChillerEvent(s.Time, "limitend", null, ChillerConstraint.None, null,
                    previous!.DemandEventMode is KiltechDemandEventMode.Cap or KiltechDemandEventMode.HoldFixed
                        ? previous.DemandEventMode.ToString() : null));
            foreach (var unit in s.Compressors) {
                // A compressor missing from the previous sample reads as null. It is then treated
                // like Off, so a newly listed running unit yields stageup.
                var old = previous?.Compressors.FirstOrDefault(x => x.Number == unit.Number)?.Phase;
                // Precedence makes this (old is null or Off) && unit.Phase != Off.
                if (old is null or CompressorPhase.Off && unit.Phase != CompressorPhase.Off)
                    Events.Add(new ChillerEvent(s.Time, "stageup", unit.Number));
                if (old is not null and not CompressorPhase.Off && unit.Phase == CompressorPhase.Off)
                    Events.Add(new ChillerEvent(s.Time, "stagedown", unit.Number, s.Constraint));
                if (old == CompressorPhase.Starting && unit.Phase == CompressorPhase.Running)
                    Events.Add(new ChillerEvent(s.Time, "started", unit.Number));
            }
            if (s.Manual != (previous?.Manual ?? false))
                Events.Add(new ChillerEvent(s.Time, s.Manual ? "manualon" : "manualoff", null, ChillerConstraint.None, s.ManualCommand));
            else if (s.Manual && previous is not null && s.ManualCommand != previous.ManualCommand)
                Events.Add(new ChillerEvent(s.Time, "manualvalue", null, ChillerConstraint.None, s.ManualCommand));
            if (s.TestPhase == ChillerTestPhase.ShuttingDown && previous?.TestPhase != s.TestPhase)
                Events.Add(new ChillerEvent(s.Time, "shutdown", null));
            // When the run completes in this sample, the complete event replaces stopped, so a
            // final all-off transition is not reported twice.
            if (s.TestPhase == ChillerTestPhase.Complete && previous?.TestPhase != s.TestPhase)
                Events.Add(new ChillerEvent(s.Time, "complete", null, s.Constraint));
            else if (previous?.Compressors.Any(x => x.Phase != CompressorPhase.Off) == true
                && s.Compressors.All(x => x.Phase == CompressorPhase.Off))
                Events.Add(new ChillerEvent(s.Time, "stopped", null, s.Constraint));

            // Decide first and only then update the dwell timer. A transition into or out of
            // the target band deliberately starts a fresh 60-second observation.
            if (previous?.TestPhase != s.TestPhase || previous?.Setpoint != s.Setpoint || !ChillerRecommender.InBand(s)) {
                inBandSince = -1;
                held = false;
            }
            if (ChillerRecommender.InBand(s)) {
                // For example, in band from 10.0 means held fires at the first sample at or after
                // about 70.0. It fires once per span.
                if (inBandSince < 0) inBandSince = s.Time;
                // Samples carry one decimal place, so the one-minute event must tolerate the
                // floating-point difference between consecutive ticks rather than requiring the
                // accumulated binary time to reach exactly 60.0.
                if (!held && s.Time - inBandSince >= 59.99999999) {
                    Events.Add(new ChillerEvent(s.Time, "targetheld"));
                    held = true;
                }
            }

            var dwells = Timers(s);
            var previousDwells = previous is null ? null : Timers(previous);
            foreach (var key in TimerKeys) {
                var timer = dwells[key];
                // On completion, every timer closes, even one that still reads active.
                var live = timer.Active && s.TestPhase != ChillerTestPhase.Complete;
                // A drop in elapsed time means the timer restarted between samples. The small
                // tolerance keeps floating-point jitter from splitting an interval.
                var restarted = previousDwells is not null && timer.Elapsed + 0.00000001 < previousDwells[key].Elapsed;
                if (open.TryGetValue(key, out var index)) {
                    // An open interval is first stretched to exactly this tick, then possibly
                    // closed. The transition tick is therefore an exact boundary without the
                    // allowance.
                    Intervals[index] = Intervals[index] with { End = s.Time };
                    // After a restart, the key is removed here and reopened below as a new
                    // interval starting at this tick.
                    if (!live || restarted) open.Remove(key);
                }
                if (!live) continue;
                if (!open.TryGetValue(key, out index)) {
                    index = Intervals.Count;
                    open[key] = index;
                    Intervals.Add(new ChillerInterval(key, s.Time, s.Time));
                }
                // Timer displays floor remaining seconds; see ChillerInterval.
                Intervals[index] = Intervals[index] with { End = s.Time + 0.05 };
            }

            last = s;
        }

    }

    /// <summary>
    /// Each call builds a fresh dictionary. A missing staging block reads as every timer inactive,
    /// and manual mode is exposed as a pseudo-timer keyed by the Manual flag.
    /// </summary>
    public static IReadOnlyDictionary<string, ChillerTimerReading> Timers(ChillerSample s) {
        var g = s.Staging;
        ChillerTimerReading quiet = new(false, 0, 0);
        return new Dictionary<string, ChillerTimerReading> {
            ["timerup"] = g?.StageUp ?? quiet, ["timerdown"] = g?.StageDown ?? quiet,
            ["timersettle"] = g?.Settling ?? quiet, ["timeron"] = g?.MinimumOn ?? quiet,
            ["timeroff"] = g?.MinimumOff ?? quiet, ["timerstart"] = g?.Startup ?? quiet,
            ["manual"] = new ChillerTimerReading(s.Manual, 0, 0) };
    }

    private IReadOnlyList<ChillerSample>? source;
    private int count;
    // Preserve the published one-hold-per-in-band-span behavior while making the accumulation explicit.
    private bool held;
    private ChillerSample? last;

    /// <summary>
    /// Iteration order for interval extraction. Every key must exist in the dictionary that Timers
    /// returns, or the lookup throws.
    /// </summary>
    public static readonly string[] TimerKeys = ["timerup", "timerdown", "timersettle",
        "timeron", "timeroff", "timerstart", "manual"];
}
