/*
 * Recommends chiller control settings by running candidate settings through a simulated plant load
 * test and keeping the lowest-scoring one. Recommend validates its inputs, gives the Starting and
 * Running phases a shared time budget, and rejects loads the power-limited compressors cannot
 * cover. It then passes four startup profiles, each with three Kp values and three Ki scales,
 * through the local Consider function, and finally tries derivative variants of the winner.
 * Consider shortens the Starting and Running phases from SettlingTime runs, then scores a full
 * Evaluate run and updates the captured best and bestScore. InBand, TargetHeld and the settling
 * checks share the Band and HoldSeconds limits.
 */
namespace PidLab.Core;

/// <summary>Steady-state temperature and load limits used when recommending settings.</summary>
public static class ChillerRecommender
{
    /// <summary>
    /// Half-width in degrees of the band around setpoint; also used as the power fraction in the
    /// capacity check and as the air-cooled Ki ramp.
    /// </summary>
    public const double Band = 0.15;
    /// <summary>
    /// Seconds a sample must stay in band before the setpoint counts as held or settled.
    /// </summary>
    public const double HoldSeconds = 60;

    /// <summary>True when both displayed and measured temperatures are inside the review band.</summary>
    public static bool InBand(ChillerSample s) =>
        Math.Abs(s.Temperature - s.Setpoint) <= Band && Math.Abs(s.Measured - s.Setpoint) <= Band;

    /// <summary>True if the last sustained interval was entirely inside the review band.</summary>
    public static bool TargetHeld(IReadOnlyList<ChillerSample> samples)
    {
        // Walks backwards from the newest sample; a change of setpoint or phase, or an out-of-band
        // sample, fails before 60 s of history is covered.
        if (samples.Count == 0) return false;
        var last = samples[^1];
        for (var i = samples.Count - 1; i >= 0; i--)
        {
            var s = samples[i];
            if (s.Setpoint != last.Setpoint || s.TestPhase != last.TestPhase || !InBand(s)) return false;
            // Example: samples at t=0..60 all in band, so at t=0 the span 60 >= 60-1e-8 returns
            // true; the epsilon absorbs floating-point rounding.
            if (last.Time - s.Time >= HoldSeconds - 1e-8) return true;
        }

        // Reached when the matching in-band history spans less than HoldSeconds.
        return false;
    }

    /// <summary>
    /// Searches simulated response times and control gains without changing the physical-unit test procedure.
    /// Kiltech chillers are handed to the Kiltech recommender. Returns null when no candidate meets the limits.
    /// </summary>
    public static ChillerRecommendation? Recommend(
        ChillerMachine machine,
        ChillerSettings model,
        ChillerLoadProgram loads,
        double setpoint,
        double powerLimitKw,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        machine.Validate();
        model.Validate();
        loads.Validate();
        // Models with this settings section are handled entirely by the separate recommender,
        // after the same validation.
        if (model.Kiltech is not null)
            return KiltechChillerRecommender.Recommend(machine, model, loads, setpoint, powerLimitKw, cancellation);
        // Increasing always gets at least 180 s.
        var increasing = Math.Max(180, loads.Increasing.Seconds);
        var shutting = loads.ShuttingDown.Seconds;
        // Starting and Running may each use at most this many seconds, so the whole program stays
        // within 7200 s. Example: increasing 600, shutting 600 gives min(3000, 3000)=3000;
        // increasing 1800, shutting 1200 gives 2100.
        var budget = Math.Floor(Math.Min(3000, (7200 - increasing - shutting) / 2) / 30) * 30;
        if (budget < 180) return null;
        // Unit capacities in start order, or the model capacity repeated once per compressor when
        // no units are listed.
        var ordered = (model.Units?.OrderBy(u => u.StartOrder).Select(u => u.CapacityKw) ?? Enumerable.Repeat(model.CapacityKw, model.Compressors)).ToArray();
        // Capacity of the first n units, limited by what the power limit can drive. Example:
        // capacity 100, electrical 25, limit 50, two 100 kW units: cap 200, electrical 50,
        // (50-7.5)/0.85*100/25 = 200, so 200.
        double UsableCapacityKw(int n) { var cap = ordered.Take(n).Sum(); var electrical = cap / model.CapacityKw * model.ElectricalKw; return Math.Max(0, Math.Min(cap, (powerLimitKw - Band * electrical) / .85 * model.CapacityKw / model.ElectricalKw)); }
        var maximumCapacity = Enumerable.Range(1, model.Compressors).Max(UsableCapacityKw);
        // The highest of the three phase targets must stay below the best usable capacity, or no
        // candidate can meet it.
        if (machine.AppliedLoad(Math.Max(loads.Starting.TargetPercent, Math.Max(loads.Increasing.TargetPercent, loads.Running.TargetPercent))) >= maximumCapacity - 1e-6)
            return null;
        ChillerRecommendation? best = null;
        var bestScore = double.PositiveInfinity;
        if (model.Kiltech is not null) Consider(model, false);
        // Four control candidates, three Kp values and three Ki scales give 36 runs without
        // derivative.
        foreach (var baseModel in ControlCandidates(model, setpoint))
        foreach (var p in new[] { 20d, 40d, 60d })
        foreach (var scale in new[] { .5, 1, 2 })
        {
            // Ratio of the model's water volume to the machine's default; more water lowers Ki.
            var smallWaterGain = model.WaterLitres / machine.CreateSettings().WaterLitres;
            var ramp = machine.CoolingType == ChillerCoolingType.WaterCooled ? 0.12 : Band;
            // Example: water-cooled, scale 2, equal water gives Ki 0.24; the clamp keeps extreme
            // water ratios within 0.005..5.
            var gain = Math.Clamp(ramp * scale / smallWaterGain, 0.005, 5);
            // Scan time is forced to 1 s unless the optional gain-target section is present.
            Consider(baseModel with { Kp = p, Ki = gain, Kd = 0, ScanSeconds = model.Kiltech == null ? 1 : model.ScanSeconds, FilterSeconds = 1 });
        }

        // A moderate derivative is tried only on top of the best no-D candidate.
        if (best is not null)
        {
            // Taken before the loop because Consider may replace best; both derivatives are
            // layered on the no-D winner, not on each other.
            var bestSettings = best.Settings;
            foreach (var derivative in new[] { 2d, 5d })
                Consider(bestSettings with { Kd = derivative, FilterSeconds = 2 });
        }
        return best;

        void Consider(ChillerSettings settings, bool seedPoints = true)
        {
            cancellation.ThrowIfCancellationRequested();
            // Pushes the candidate gains into the gain-target section; if that throws
            // ArgumentException the candidate is skipped.
            if (seedPoints && settings.Kiltech is { } gainTarget)
                try { settings = settings with { Kiltech = gainTarget.WithGains(settings.Kp, settings.Ki, settings.Kd, settings.ScanSeconds) }; }
                catch (ArgumentException) { return; }
            if (settings.Kiltech is { } kiltechTarget) settings = settings with { Kiltech = kiltechTarget.Normalize() };
            settings.Validate();
            // Starting and Running begin at the full budget without ramps so settling can be
            // measured; ShuttingDown keeps its length.
            var candidate = loads with
            {
                Starting = loads.Starting with { Seconds = budget, Ramp = false },
                Increasing = loads.Increasing with { Seconds = increasing },
                Running = loads.Running with { Seconds = budget, Ramp = false }
            };
            var startTime = SettlingTime(settings, candidate, ChillerTestPhase.Starting);
            if (startTime is not { } start) return;
            // Starting is cut to settle time plus two holds, rounded up to 30 s. Example: settled
            // at 95 s gives 215, rounded to 240.
            var starting = Math.Min(budget, Math.Ceiling((start.Time + HoldSeconds * 2) / 30) * 30);
            candidate = candidate with { Starting = candidate.Starting with { Seconds = starting } };
            // Rerun because Running's timing depends on the shortened Starting.
            var runningTime = SettlingTime(settings, candidate, ChillerTestPhase.Running);
            if (runningTime is not { } running) return;
            var increasingStart = starting + increasing;
            // increasingStart is where Running begins. Example: Starting 240, Increasing 600,
            // settled at 1000 gives 160+180=340, rounded to 360.
            var runningSeconds = Math.Min(budget, Math.Ceiling((running.Time - increasingStart + HoldSeconds * 3) / 30) * 30);
            candidate = candidate with { Running = candidate.Running with { Seconds = runningSeconds } };

            var recovery = settings.Kiltech?.RecoveryTest;
            // An enabled recovery test needs the program to last at least its release time.
            if (recovery is { Enabled: true } && candidate.Duration < recovery.ReleaseSeconds) return;
            candidate.Validate();
            var result = Evaluate(settings, candidate);
            if (result is not { } metrics) return;
            // Example: IAE 0.05, overshoot 0.2, undershoot 0.1, 3 starts, 3600 s gives
            // 50+10+50+6+18 = 134; duration mostly breaks near-ties.
            var score = metrics.Iae * 1000 + metrics.Overshoot * 50 + metrics.Undershoot * 500 + metrics.Starts * 2 + candidate.Duration * .005;
            // Written negated so a NaN score is rejected; an equal score keeps the earlier
            // candidate.
            if (!(score < bestScore)) return;
            bestScore = score;
            best = new ChillerRecommendation(settings, candidate, metrics.Start, metrics.Running, metrics.Iae, metrics.Overshoot, metrics.Starts);
        }

        (double Time, double TotalIae)? SettlingTime(ChillerSettings settings, ChillerLoadProgram candidate, ChillerTestPhase phase)
        {
            // Returns the time the phase has held in band at its target load for HoldSeconds, or
            // null if the phase ends first.
            var sim = Simulate(settings, candidate);
            double entry = -1;
            while (!sim.Finished)
            {
                var sample = sim.Step(false);
                if (sample.Scan) cancellation.ThrowIfCancellationRequested();
                if (sample.TestPhase > phase) break;
                if (sample.TestPhase == phase)
                {
                    var target = phase == ChillerTestPhase.Starting ? candidate.Starting.TargetPercent : candidate.Running.TargetPercent;
                    // Samples whose campus load differs from the phase target restart the hold.
                    var loadLimited = !(Math.Abs(sample.CampusLoadPercent - target) < 1e-7);
                    if (!InBand(sample) || loadLimited) entry = -1;
                    else if (entry < 0) entry = sample.Time;
                    if (entry >= 0 && sample.Time - entry >= HoldSeconds) return (sample.Time, sim.Iae);
                }
            }
            return null;
        }

        ChillerSimulation Simulate(ChillerSettings settings, ChillerLoadProgram candidate)
        {
            var sim = new ChillerSimulation(settings) { Setpoint = setpoint, PowerLimitKw = powerLimitKw };
            sim.ConfigurePlantTest(machine, candidate, true);
            return sim;
        }

        (double Start, double Running, double Iae, double Overshoot, double Undershoot, int Starts)? Evaluate(ChillerSettings settings, ChillerLoadProgram candidate)
        {
            var sim = Simulate(settings, candidate);
            const double HoldSeconds = 60;
            double entry = -1, startSettled = -1, runningSettled = -1;
            double iae = 0, worst = 0, undershoot = 0, weight = 0;
            // Absolute time at which Increasing ends and Running begins.
            var increasingEnd = candidate.Starting.Seconds + candidate.Increasing.Seconds;
            // When the simulation starts at or above SP, the undershoot check below applies from
            // the start; otherwise it applies once the temperature has reached SP-0.15 °C.
            var crossedActive = settings.InitialTemperature >= setpoint;
            var sensedTestPhase = ChillerTestPhase.Starting;
            while (!sim.Finished)
            {
                var sample = sim.Step(false);
                if (sample.Scan) cancellation.ThrowIfCancellationRequested();
                if (sample.TestPhase != sensedTestPhase)
                {
                    // Leaving Starting or Running without having settled rejects the settings.
                    if (sensedTestPhase == ChillerTestPhase.Starting && startSettled < 0 ||
                        sensedTestPhase == ChillerTestPhase.Running && runningSettled < 0) return null;
                    entry = -1;
                    sensedTestPhase = sample.TestPhase;
                }
                // Error is averaged over Increasing, the first 180 s of Running and ShuttingDown;
                // each sample weighs 0.05, so iae/weight is the mean absolute error.
                if (sample.TestPhase == ChillerTestPhase.Increasing || (sample.TestPhase == ChillerTestPhase.Running && sample.Time < increasingEnd + 180) || sample.TestPhase == ChillerTestPhase.ShuttingDown)
                {
                    var error = Math.Abs(sample.Temperature - sample.Setpoint);
                    iae += error * .05;
                    weight += .05;
                    worst = Math.Max(worst, error);
                    undershoot = Math.Max(undershoot, sample.Setpoint - sample.Temperature);
                }
                // Exceeding the power limit or a non-finite temperature rejects the settings.
                if (sample.PowerKw > powerLimitKw + 1e-7 || !double.IsFinite(sample.Temperature)) return null;
                crossedActive |= sample.Temperature >= setpoint - Band;
                // Once active, dropping more than 0.3 °C below SP rejects the settings.
                if ((int)sample.TestPhase < (int)ChillerTestPhase.ShuttingDown &&
                    crossedActive && sample.Temperature < setpoint - .3)
                    return null;
                // Leaving the band clears the current phase's settle time, so the recorded time is
                // from the last unbroken hold.
                if (!InBand(sample))
                {
                    entry = -1;
                    if (sample.TestPhase == ChillerTestPhase.Starting) startSettled = -1;
                    if (sample.TestPhase == ChillerTestPhase.Running) runningSettled = -1;
                }
                else if (entry < 0)
                    entry = sample.Time;
                if (entry >= 0 && sample.Time - entry >= HoldSeconds)
                {
                    if (sample.TestPhase == ChillerTestPhase.Starting && startSettled < 0)
                        startSettled = sample.Time;
                    if (sample.TestPhase == ChillerTestPhase.Running && runningSettled < 0)
                        runningSettled = sample.Time;
                }
            }
            // Both phases must have settled and at least one sample must have been scored.
            if (startSettled < 0 || runningSettled < 0 || weight <= 0) return null;
            return (startSettled, runningSettled, iae / weight, worst, undershoot, sim.TotalStarts);
        }
    }

    /// <summary>
    /// Example for targetMinimum: setpoint 7 gives 5, setpoint 2 gives 1, setpoint 14 gives 10.
    /// </summary>
    private static IEnumerable<ChillerSettings> ControlCandidates(ChillerSettings model, double setpoint)
    {
        // Yields the model with its startup command clamped to 20..50, then three fixed startup
        // profiles whose minimum temperature sits 2 °C below the setpoint (clamped to 1..10).
        var targetMinimum = Math.Clamp(setpoint - 2, 1, 10);
        // Stage-down time defaults to stage time, and the minimum command never exceeds either
        // startup command.
        var wholeSecond = model with
        {
            StageDownSeconds = model.StageDownSeconds ?? model.StageSeconds,
            StartupCommand = Math.Clamp(model.StartupCommand, 20, 50),
            MinimumCommand = Math.Min(model.MinimumCommand, Math.Min(Math.Clamp(model.StartupCommand, 20, 50), model.VtxStartupCommand))
        };
        yield return wholeSecond;
        yield return wholeSecond with
        {
            StartupCommand = 30,
            VtxStartupCommand = 45,
            MinimumCommand = 20,
            StartupSeconds = 10,
            RiseRate = 1.5,
            FallRate = 6,
            MinimumTemperature = targetMinimum,
            TemperatureMargin = 1.0,
            MaximumPullDown = .8
        };
        // Fastest profile of the four: rise rate 3, fall rate 10 and the largest pull-down, 1.2.
        yield return wholeSecond with
        {
            StartupCommand = 20,
            VtxStartupCommand = 40,
            MinimumCommand = 20,
            StartupSeconds = 5,
            RiseRate = 3,
            FallRate = 10,
            MinimumTemperature = targetMinimum,
            TemperatureMargin = 0.5,
            MaximumPullDown = 1.2
        };
        // Slowest profile: 20 s startup, rise rate 0.75 and the smallest pull-down, 0.5.
        yield return wholeSecond with
        {
            StartupCommand = 40,
            VtxStartupCommand = 55,
            MinimumCommand = 20,
            StartupSeconds = 20,
            RiseRate = .75,
            FallRate = 3,
            MinimumTemperature = targetMinimum,
            TemperatureMargin = 1.5,
            MaximumPullDown = .5
        };
    }
}
