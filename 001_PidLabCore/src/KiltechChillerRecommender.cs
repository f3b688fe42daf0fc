/*
 * Searches for chiller controller settings that hold a setpoint without exceeding a power limit.
 * SuggestPhases lengthens a load program's phase durations so that ramps and pull-down have time
 * to finish. Recommend rejects inputs whose demand cannot be met, then simulates candidate
 * settings from Controls and from a gain grid, and scores each run. It refines the best verified
 * trial into a ChillerRecommendation. Within Recommend, the trials list, the seen set, best and
 * program are shared by every Evaluate call, and the fallback may lengthen program before settings
 * are re-tested.
 */
namespace PidLab.Core;

public static class KiltechChillerRecommender
{
    public static ChillerLoadProgram SuggestPhases(
        ChillerMachine machine, ChillerSettings settings, ChillerLoadProgram program, double setpoint
    )
    {
        machine.Validate();
        settings.Validate();
        program.Validate();
        var phases = program.Phases;
        var previous = program.InitialPercent;
        foreach (var (phase, index) in phases.Select((x, i) => (x, i)))
        {
            // Load change between consecutive targets; previous starts at InitialPercent, so the
            // first phase is measured from the initial level.
            var kw = Math.Abs(machine.AppliedLoad(phase.TargetPercent - previous));
            // Load step as a percentage of total installed capacity; for example 50 kW over 2
            // compressors of 100 kW gives 25.
            var percentPerSecond = kw / (settings.CapacityKw * settings.Compressors) * 100.0;
            // Duration rounded up to whole 30 s; for example a rate of 12 gives 72, staging times
            // of 70 give max 72, and ceil(2.4) times 30 gives 90.
            var seconds = Math.Ceiling(Math.Max(
                percentPerSecond * 6.0,
                settings.StartupSeconds + settings.StageStabilitySeconds + settings.StageSeconds) / 30.0) * 30.0;
            // Only steep steps above 10 are forced into a ramp, and the existing Seconds is never
            // shortened.
            if (percentPerSecond > 10.0 && (!phase.Ramp || phase.Seconds < seconds))
                phases[index] = phase with { Ramp = true, Seconds = Math.Max(phase.Seconds, seconds) };
            previous = phase.TargetPercent;
        }
        // Pull-down time uses the factor 60 with MaximumPullDown; an initial temperature at or
        // below setpoint gives 0.
        var pullSeconds = Math.Max(0.0, settings.InitialTemperature - setpoint) * 60.0 /
            settings.MaximumPullDown;
        // For example 5 degrees above setpoint with MaximumPullDown 1 gives 300 s, plus 180 is
        // 480, which is already a multiple of 30.
        phases[0] = phases[0] with { Seconds = Math.Max(
            phases[0].Seconds, Math.Ceiling((pullSeconds + 180.0) / 30.0) * 30.0) };
        phases[2] = phases[2] with { Seconds = Math.Max(phases[2].Seconds, 180.0) };
        return WithPhases(program, phases);
    }

    /// <summary>
    /// Index 0 to 3 map to Starting, Increasing, Running and ShuttingDown, so phases needs four
    /// entries.
    /// </summary>
    private static ChillerLoadProgram WithPhases(ChillerLoadProgram p, ChillerLoadPhase[] phases)
        => p with
        {
            Starting = phases[0],
            Increasing = phases[1],
            Running = phases[2],
            ShuttingDown = phases[3],
        };

    public static ChillerRecommendation? Recommend(
        ChillerMachine machine, ChillerSettings model, ChillerLoadProgram loads,
        double setpoint, double powerLimitKw,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        machine.Validate();
        model.Validate();
        loads.Validate();
        // Kiltech is dereferenced by the capacity cap, Releasable and every gain change below.
        if (model.Kiltech == null)
            throw new ArgumentException("Native Kiltech points are required.");
        // A non-finite or non-positive limit yields no recommendation instead of an exception.
        if (!double.IsFinite(powerLimitKw) || powerLimitKw <= 0)
            return null;
        var capacity = model.CapacityKw * model.Compressors;
        var maximumDemand = loads.Phases.Max(p =>
            machine.AppliedLoad(p.TargetPercent));
        // A ramped start begins at InitialPercent, so that load also counts toward peak demand.
        if (loads.Starting.Ramp)
            maximumDemand = Math.Max(
                maximumDemand, machine.AppliedLoad(loads.InitialPercent));
        var units = model.Units;
        // Unit capacities in StartOrder; without Units, identical compressors of CapacityKw are
        // assumed.
        var ordered = units == null ? null : units.OrderBy(u => u.StartOrder)
            .Select(u => u.CapacityKw).ToArray();
        ordered ??= Enumerable.Repeat(model.CapacityKw, model.Compressors).ToArray();
        // Cooling reachable with the first n units under the power limit, assuming 15% of
        // estimated power is fixed; for example 200 kW of units, CapacityKw 100, ElectricalKw 25
        // and a 40 kW limit give (40-7.5)/0.85 times 4, about 152.9.
        double Maximum(int n)
        {
            var heatArea = ordered.Take(n).Sum();
            var estimatedPower = heatArea / model.CapacityKw * model.ElectricalKw;
            var ceiling = (powerLimitKw - 0.15 * estimatedPower) / 0.85;
            return Math.Max(0, Math.Min(heatArea, ceiling * model.CapacityKw / model.ElectricalKw));
        }
        var maximumAchievable = Enumerable.Range(1, model.Compressors).Max(Maximum);
        maximumAchievable = Math.Min(
            maximumAchievable,
            capacity * model.Kiltech.MaximumOutput / 100.0);
        // The 1e-6 margin treats demand equal to capacity as unreachable.
        if (maximumDemand >= maximumAchievable - 1e-6 || setpoint <= model.MinimumTemperature)
            return null;
        var program = SuggestPhases(machine, model, loads, setpoint);
        // A program can be released only if it validates and, when a recovery test is enabled,
        // lasts at least its ReleaseSeconds.
        bool Releasable(ChillerLoadProgram p)
        {
            try { p.Validate(); }
            catch (ArgumentException) { return false; }
            var recovery = model.Kiltech.RecoveryTest;
            return recovery == null || !recovery.Enabled ||
                p.Duration >= recovery.ReleaseSeconds;
        }
        if (!Releasable(program))
            return null;
        var trials = new List<Trial>();
        var seen = new HashSet<ChillerSettings>();
        Trial? best = null;
        // Integral gains are divided by this water volume ratio; twice the default volume halves
        // 0.15 to 0.075.
        var scale = model.WaterLitres / machine.CreateSettings().WaterLitres;
        // Sets the generic gains and the Kiltech gains together so both stay consistent.
        ChillerSettings Gains(ChillerSettings source, double proportional, double integral, double derivative)
            => source with { Kp = proportional, Ki = integral, Kd = derivative, Kiltech = source.Kiltech.WithGains(
                proportional, integral, derivative, source.ScanSeconds) };
        // Runs one full simulation; an unstable temperature or power above the limit discards the
        // settings without recording a trial.
        void Evaluate(ChillerSettings settings)
        {
            cancellation.ThrowIfCancellationRequested();
            // Normalizing before the seen check lets equivalent settings deduplicate through
            // record equality.
            settings = settings with { Kiltech = settings.Kiltech.Normalize() };
            if (!seen.Add(settings)) return;
            settings.Validate();
            var sim = new ChillerSimulation(settings)
                { Setpoint = setpoint, PowerLimitKw = powerLimitKw };
            sim.ConfigurePlantTest(machine, program, verify: true);
            // Each sample adds weight 0.05, so the sums divided by their weights give mean errors.
            var held = 0.0; var peak = 0.0; var pullDown = 0.0;
            var startUndershoot = 0.0; var startWeight = 0.0;
            var runWeight = 0.0;
            double startHeld = -1, runHeld = -1, inBandSince = -1;
            var lastPhase = ChillerTestPhase.Starting;
            while (!sim.Finished)
            {
                var sample = sim.Step(false);
                if (sample.Scan) cancellation.ThrowIfCancellationRequested();
                if (!double.IsFinite(sample.Temperature) || sample.PowerKw > powerLimitKw + 1e-7)
                    return;
                if (sample.TestPhase == ChillerTestPhase.Complete) continue;
                var phase = sample.TestPhase;
                // A phase change restarts the in-band timer, so holds are measured within a single
                // phase.
                if (phase != lastPhase)
                {
                    inBandSince = -1;
                    lastPhase = phase;
                }
                var error = Math.Abs(sample.Temperature - sample.Setpoint);
                if (phase == ChillerTestPhase.Starting)
                {
                    startUndershoot += error * 0.05;
                    startWeight += 0.05;
                }
                else
                {
                    held += error * 0.05;
                    runWeight += 0.05;
                    peak = Math.Max(peak, error);
                }
                // Undershoot is measured only before ShuttingDown and only when the plant starts at
                // or above setpoint, so a cold start is not penalized.
                if ((int)phase < (int)ChillerTestPhase.ShuttingDown &&
                    model.InitialTemperature >= setpoint)
                    pullDown = Math.Max(pullDown, setpoint - sample.Temperature);
                // A phase is held once it stays in band for 60 s; leaving the band in that phase
                // clears it, so only a hold that ends the phase in band survives.
                if (!ChillerRecommender.InBand(sample))
                {
                    inBandSince = -1;
                    if (phase == ChillerTestPhase.Starting) startHeld = -1;
                    if (phase == ChillerTestPhase.Running) runHeld = -1;
                }
                else if (inBandSince < 0)
                {
                    inBandSince = sample.Time;
                }
                if (inBandSince >= 0 && sample.Time - inBandSince >= 60)
                {
                    if (phase == ChillerTestPhase.Starting && startHeld < 0) startHeld = sample.Time;
                    if (phase == ChillerTestPhase.Running && runHeld < 0) runHeld = sample.Time;
                }
            }
            // The 0.05 floor avoids division by zero when no post-start samples occur.
            var mean = held / Math.Max(0.05, runWeight);
            // For example mean 0.2, peak 1, no pull-down, start mean 0.5 and 3 starts give
            // 200+50+0+75+6, which is 331.
            var timeWeightedScore = mean * 1000.0 + peak * 50.0 + pullDown * 1000.0 +
                startUndershoot / Math.Max(0.05, startWeight) * 150.0 +
                sim.TotalStarts * 2;
            var trial = new Trial(settings, timeWeightedScore,
                mean, peak, startHeld, runHeld, pullDown, sim.TotalStarts);
            trials.Add(trial);
            // Only verified trials can become best; a lower score wins.
            if (trial.Verified && (best == null || timeWeightedScore < best.Score))
                best = trial;
        }
        // Each control variant is tried as is and with six proportional and integral pairs.
        foreach (var control in Controls(model))
        {
            Evaluate(control);
            foreach (var proportional in new[] { 20.0, 40.0, 60.0 })
                foreach (var integral in new[] { 0.04, 0.15 })
                    Evaluate(Gains(control, proportional, Math.Clamp(integral / scale, 0.005, 5.0), 0));
        }
        // Fallback when nothing is verified: Starting and Running are doubled, capped at 3000 s,
        // and the four lowest-scoring settings are re-run.
        if (best == null)
        {
            var candidates = trials.OrderBy(t => t.Score).Take(4).Select(t => t.Settings)
                .ToArray();
            var longer = program with
            {
                Starting = program.Starting with
                {
                    Seconds = Math.Min(3000.0, Math.Max(
                        program.Starting.Seconds, program.Starting.Seconds * 2.0))
                },
                Running = program.Running with
                {
                    Seconds = Math.Min(3000.0, Math.Max(
                        program.Running.Seconds, program.Running.Seconds * 2.0))
                },
            };
            if (longer.Starting.Seconds >= program.Starting.Seconds &&
                longer.Running.Seconds >= program.Running.Seconds &&
                longer != program &&
                Releasable(longer))
            {
                program = longer;
                trials.Clear();
                // Clearing seen allows the same settings to be simulated again under the longer
                // program.
                seen.Clear();
                foreach (var settings in candidates)
                    Evaluate(settings);
            }
        }
        if (best == null) return null;
        var current = best.Settings;
        // Nine-point grid around the best band and integral gain; best may change, but current
        // stays fixed during the loop.
        foreach (var band in new[] { 0.75, 1.0, 1.5 })
            foreach (var ratio in new[] { 0.5, 1.0, 2.0 })
                Evaluate(current with
                {
                    Kiltech = current.Kiltech with
                    {
                        PBand = current.Kiltech.PBand * band,
                        IntegralGain = current.Kiltech.IntegralGain * ratio,
                    },
                });
        // Re-read because the grid above may have replaced best.
        current = best.Settings;
        foreach (var derivative in new[] { 2.0, 5.0 })
        {
            // Generic gains are derived from the Kiltech terms; for example InputMultiplier 1 and
            // PBand 2 give 25, and IntegralGain 10 with a 0.5 s scan gives 10.
            var kd = 50.0 * current.Kiltech.InputMultiplier / current.Kiltech.PBand;
            var ki = 50.0 * current.Kiltech.InputMultiplier /
                (current.Kiltech.IntegralGain * current.ScanSeconds);
            Evaluate(Gains(current, kd, ki, derivative));
        }
        // The program returned may be the lengthened fallback program.
        return new ChillerRecommendation(
            best.Settings, program, best.StartHeld,
            best.RunHeld, best.Mean, best.Peak, best.Starts);
    }

    /// <summary>
    /// Yields the model first, then three staging variants per compressor count, nearest to
    /// InitialCompressors first: with 3 compressors and initial 2 the order is 2, 1, 3.
    /// </summary>
    static IEnumerable<ChillerSettings> Controls(ChillerSettings model)
    {
        yield return model;
        foreach (var count in Enumerable.Range(1, model.Compressors)
            .OrderBy(n => Math.Abs(n - model.InitialCompressors)))
        {
            yield return model with { InitialCompressors = count };
            yield return model with
            {
                InitialCompressors = count, StageSeconds = 30.0,
                StageDownSeconds = 90.0, StageStabilitySeconds = 15.0,
                StageDownRemainingPercent = 20.0,
            };
            yield return model with
            {
                InitialCompressors = count, StageSeconds = 15.0,
                StageDownSeconds = 60.0, StageStabilitySeconds = 10.0,
                StageDownRemainingPercent = 20.0,
            };
        }
    }

    /// <summary>
    /// Result of one simulation; StartHeld and RunHeld are -1 when a phase never ended held.
    /// </summary>
    sealed record Trial(ChillerSettings Settings, double Score, double Mean,
        double Peak, double StartHeld, double RunHeld, double Undershoot,
        int Starts)
    {
        /// <summary>
        /// Requires both the Starting and Running holds, and undershoot of at most 0.5 degrees.
        /// </summary>
        public bool Verified => StartHeld >= 0 && RunHeld >= 0 && Undershoot <= 0.5;
    }
}
