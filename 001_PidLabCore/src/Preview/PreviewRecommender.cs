/*
 * Searches for native PID gains and compressor staging timings that lower a response score for a
 * preview, then flags limits that tuning cannot fix and proposes longer observation phases.
 * Recommend simulates the unchanged input with PreviewEngine as a baseline and runs Assess on it.
 * Unless a hard limit is found, it tries staging variants from Controls, then a fixed gain grid,
 * then a 3×3 scaling around the best so far, scoring each with Measure. Each candidate is built by
 * SetTiming or WithPid, which reseal it so its fingerprint can detect duplicates. WithTuningFrom
 * and ApplyPhaseProposals carry a recommendation's tuning or phase proposals onto an input.
 */
using System.Collections.Immutable;

namespace PidLab.Core.Preview;

/// <summary>Native PID, staging and phase recommendations for a preview.</summary>
public static class PreviewRecommender
{
    /// <summary>
    /// Timing parameters the search may alter; WithTuningFrom copies them and Changes reports them,
    /// in this order.
    /// </summary>
    public static readonly ImmutableArray<PreviewParameter> TunableTiming = [
        PreviewParameter.InitialCompressors,
        PreviewParameter.StageUpSeconds, PreviewParameter.StageDownSeconds, PreviewParameter.SettlingSeconds,
        PreviewParameter.StageDownRemainingPercent];
    /// <summary>
    /// Runs Recommend on the thread pool. A token already cancelled before the task starts yields a
    /// cancelled task, and the search never runs.
    /// </summary>
    public static Task<PreviewRecommendation> RecommendAsync(PreviewInput input,
        CancellationToken cancellation = default, IProgress<PreviewRecommendationProgress>? progress = null,
        PreviewRecommendationOptions? options = null)
        => Task.Run(() => Recommend(input, cancellation, progress, options), cancellation);
    public static PreviewRecommendation Recommend(PreviewInput input, CancellationToken cancellation = default,
        IProgress<PreviewRecommendationProgress>? progress = null, PreviewRecommendationOptions? options = null)
    {
        // Default options allow 48 trials and include the staging variants.
        options ??= new(48, true);
        int maximum = options.MaximumTrials;
        if (maximum is < 1 or > 128) throw new ArgumentOutOfRangeException(nameof(options.MaximumTrials));
        cancellation.ThrowIfCancellationRequested();
        PreviewResult baseline = PreviewEngine.Calculate(input, cancellation);
        cancellation.ThrowIfCancellationRequested();
        // An incomplete baseline cannot be scored, so the method stops with its warning and error
        // messages joined by "; ".
        if (!baseline.Completed) throw new ArgumentException(string.Join("; ",
            baseline.Diagnostics.Where(d => d.Severity != PreviewDiagnosticSeverity.Information).Select(d => d.Message)));
        PreviewResponseMetrics baseMetrics = Measure(baseline);
        var findings = Assess(input, baseline).ToBuilder();
        // Either finding ends the search: the baseline is returned as best and no phase proposals
        // are made.
        bool hardLimit = findings.Any(f => f.Code is "InsufficientCapacity" or "TargetAtProtection");
        PreviewInput best = input; PreviewResult bestResult = baseline; PreviewResponseMetrics bestMetrics = baseMetrics;
        // The baseline counts as the first trial. Its fingerprint is preloaded so an unchanged
        // candidate is never simulated again.
        int trials = 1; HashSet<string> seen = [input.Identity.InputFingerprint];
        progress?.Report(new(trials, maximum, "Baseline"));
        // With no enabled time there is nothing to score, so only the baseline is reported.
        if (!hardLimit && baseMetrics.EnabledSeconds > 0)
        {
            PreviewInput[] controls = [.. Controls(input, options.IncludeStaging)];
            // Reserves up to nine trials for the 3×3 refinement below. For 48 trials this gives 48
            // − min(9, 12) = 39; a limit of 1 stays 1, so only the baseline runs.
            int controlLimit = Math.Max(1, maximum - Math.Min(9, maximum / 4));
            foreach (PreviewInput candidate in controls) Try(candidate, controlLimit);
            (double velocity, double integral)[] grid = [(40,.15),(20,.04),(60,.15),(40,.04),(60,.04),(20,.15)];
            // Each velocity/integral pair is applied to every staging variant. The inner loop
            // exits once the control limit is reached.
            foreach (var (velocity, integral) in grid)
                foreach (PreviewInput control in controls)
                {
                    if (trials >= controlLimit) break;
                    // The integral term is divided by the water volume over 20000 L and clamped to
                    // 0.005–5. For 40000 L, the pair (40, .15) gives .15 / 2 = .075.
                    double recorder = Value(input, PreviewParameter.WaterVolumeLitres) / 20000d;
                    KiltechSettings candidate = control.Preparation.NativePid.WithGains(velocity,
                        Math.Clamp(integral / recorder, .005, 5), 0, Value(input, PreviewParameter.ScanSeconds));
                    Try(WithPid(control, candidate), controlLimit);
                }
            // Refinement scales the best candidate found so far, which may still be the input.
            PreviewInput localBase = best;
            foreach (double bandScale in new[] { .75, 1, 1.5 })
                foreach (double integralScale in new[] { .5, 1, 2 })
                {
                    var pid = localBase.Preparation.NativePid;
                    // These tries may use the full trial limit rather than the control limit. A
                    // scaled set that throws ArgumentOutOfRangeException is skipped.
                    try { Try(WithPid(localBase, pid with { PBand = pid.PBand * bandScale, IntegralGain = pid.IntegralGain * integralScale }), options.MaximumTrials); }
                    catch (ArgumentOutOfRangeException) { }
                }
        }
        cancellation.ThrowIfCancellationRequested();
        // Proposals are judged on the best result but use the input's phases; SetTiming and
        // WithPid leave phases untouched.
        var proposals = hardLimit ? ImmutableArray<PreviewPhaseProposal>.Empty : ProposePhases(input, bestResult, findings);
        // NoImprovement is added only when the search ran and best still equals the input.
        if (!hardLimit)
            if (best == input)
                findings.Add(new("NoImprovement", "", "No lower-scoring candidate was found within this bounded search. The baseline is retained."));
        // Added in every outcome, including hard limits.
        findings.Add(new("BoundedStudy", "", $"Best of {trials} deterministic trials, not a global optimum or Plant Test acceptance. Score uses enabled-time mean error, peak error, undershoot and compressor starts; protection limits are unchanged."));
        progress?.Report(new(trials, options.MaximumTrials, "Complete"));
        // The trial count includes the baseline. Changes lists only fields that differ between
        // input and best.
        return new(input, baseline, baseMetrics, best, bestResult, bestMetrics, Changes(input, best), proposals, findings.ToImmutable(), trials, hardLimit);
        // Shares trials, seen and the best-so-far state with the enclosing method. It returns
        // without simulating once the given limit is reached or the fingerprint was already seen.
        void Try(PreviewInput candidate, int limit)
        {
            cancellation.ThrowIfCancellationRequested();
            if (trials >= limit || !seen.Add(candidate.Identity.InputFingerprint)) return;
            PreviewResult result = PreviewEngine.Calculate(candidate, cancellation);
            // A trial counts even if its simulation does not complete.
            cancellation.ThrowIfCancellationRequested(); trials++; progress?.Report(new(trials, options.MaximumTrials, "Native PID / staging trial"));
            if (!result.Completed) return;
            PreviewResponseMetrics metrics = Measure(result);
            // A candidate wins only if it beats the current best by more than 1e-6. Its undershoot
            // must also stay within 0.05 K of the baseline's, not the current best's: a baseline
            // of 0.4 K admits candidates up to 0.45 K.
            if (metrics.Score < bestMetrics.Score - 1e-6 && metrics.UndershootKelvin <= baseMetrics.UndershootKelvin + .05)
            {
                best = candidate; bestResult = result; bestMetrics = metrics;
            }
        }
    }
    /// <summary>
    /// Integrates error over enabled time, treating each sample's value as held until the next
    /// sample, so the last sample adds no time.
    /// </summary>
    public static PreviewResponseMetrics Measure(PreviewResult result)
    {
        double enabled = 0, absolute = 0, peak = 0, undershoot = 0, inBand = 0, saturated = 0;
        for (int i = 0; i < result.Samples.Length - 1; i++)
        {
            PreviewSample s = result.Samples[i]; if (!s.EnableRequest) continue;
            // Positive error means leaving water above target. Enabled samples need both
            // temperatures present, or this throws.
            double dt = result.Samples[i + 1].Seconds - s.Seconds, error = s.LeavingCelsius!.Value - s.TargetCelsius!.Value;
            enabled += dt; absolute += Math.Abs(error) * dt; peak = Math.Max(peak, Math.Abs(error)); undershoot = Math.Max(undershoot, -error);
            // Time within ±0.3 K counts as in band.
            if (Math.Abs(error) <= .3) inBand += dt;
            // Time counts as saturated when requested demand is within 0.01 of the effective
            // maximum output.
            if (s.RequestedDemandPercent >= result.EffectiveNativePid.MaximumOutput - .01) saturated += dt;
        }
        // Starts are the counters on the final sample, summed over compressors.
        int starts = result.Samples.IsEmpty ? 0 : result.Samples[^1].Compressors.Sum(c => c.Starts);
        // The 0.05 s floor keeps the division defined when nothing was enabled; the mean is then
        // 0.
        double mean = absolute / Math.Max(.05, enabled);
        // The score weights mean error and undershoot by 1000, peak error by 50 and each start by
        // 2. Mean 0.2 K, peak 1 K, undershoot 0.5 K and 4 starts give 200 + 50 + 500 + 8 = 758.
        return new(enabled, mean, peak, undershoot, inBand / Math.Max(.05, enabled) * 100, saturated, starts,
            mean * 1000 + peak * 50 + undershoot * 1000 + starts * 2);
    }
    /// <summary>
    /// Yields the unchanged input first. With staging included, it adds up to four initial
    /// compressor counts, each alone and with two fixed timing sets, so at most 13 candidates.
    /// </summary>
    static IEnumerable<PreviewInput> Controls(PreviewInput input, bool includeStaging)
    {
        yield return input; if (!includeStaging) yield break;
        int initial = (int)Value(input, PreviewParameter.InitialCompressors), maximum = input.Compressors.Length;
        // Counts are the initial one, one more capped at the compressor total, the total, and one
        // fewer floored at 1. With 2 of 4 compressors that is 2, 3, 4, 1; with 4 of 4 it collapses
        // to 4, 3.
        foreach (int count in new[] { initial, Math.Min(maximum, initial + 1), maximum, Math.Max(1, initial - 1) }.Distinct())
        {
            // For the initial count, SetTiming returns the input unchanged, so Try drops it as
            // already seen.
            PreviewInput local = SetTiming(input, PreviewParameter.InitialCompressors, count);
            yield return local;
            // Each set gives stage-up, stage-down and settling seconds. The remaining stage-down
            // percent becomes half the stage-up percent, capped at 20.
            foreach (var timing in new (double up,double down,double settle)[] { (30,90,15), (15,60,10) })
                yield return SetTiming(SetTiming(SetTiming(SetTiming(local, PreviewParameter.StageUpSeconds, timing.up),
                    PreviewParameter.StageDownSeconds, timing.down), PreviewParameter.SettlingSeconds, timing.settle),
                    PreviewParameter.StageDownRemainingPercent, Math.Min(20, Value(input, PreviewParameter.StageUpPercent) / 2));
        }
    }
    /// <summary>
    /// Returns the input unchanged when the parameter's origin is Project or its value already
    /// matches. Project-set parameters are therefore never tuned.
    /// </summary>
    static PreviewInput SetTiming(PreviewInput input, PreviewParameter key, double value)
    {
        PreviewValue old = input.Parameters[key], next = old with { Value = value };
        if (old.Origin == PreviewValueOrigin.Project || old.Value == value) return input;
        // Writes the value to both Parameters and the preparation's Assumptions, then recomputes
        // the fingerprint so deduplication sees the change.
        return Seal(input with { Parameters = input.Parameters.SetItem(key, next), Preparation = input.Preparation
            with { Assumptions = input.Preparation.Assumptions.SetItem(key, next) } });
    }
    /// <summary>
    /// Normalizes the supplied settings but copies only the three gains and three enable flags.
    /// Every other native PID field keeps the input's value.
    /// </summary>
    static PreviewInput WithPid(PreviewInput input, KiltechSettings pid)
    {
        KiltechSettings bounded = pid.Normalize(), original = input.Preparation.NativePid;
        return Seal(input with { Preparation = input.Preparation with { NativePid = original with
        {
            PBand = bounded.PBand, IntegralGain = bounded.IntegralGain, DerivativeGain = bounded.DerivativeGain,
            ProportionalEnabled = bounded.ProportionalEnabled, IntegralEnabled = bounded.IntegralEnabled,
            DerivativeEnabled = bounded.DerivativeEnabled
        } } });
    }
    /// <summary>Seals a preview after its immediate controlled timing or parameter fields have changed.</summary>
    public static PreviewInput Seal(PreviewInput input) => input with { Identity = input.Identity with { InputFingerprint = PreviewFingerprint.ForInput(input) } };
    /// <summary>
    /// Throws if the parameter is absent or has no value.
    /// </summary>
    static double Value(PreviewInput input, PreviewParameter key) => input.Parameters[key].Value!.Value;
    /// <summary>
    /// Twice PBand divided by InputMultiplier; PBand 30 with multiplier 10 gives 6 K.
    /// </summary>
    public static double EffectiveBandKelvin(KiltechSettings pid) => 2 * pid.PBand / pid.InputMultiplier;
    /// <summary>Transplants native PID and staging tuning while preserving locally ordered timed phases.</summary>
    public static PreviewInput WithTuningFrom(PreviewInput input, PreviewInput candidate)
    {
        // Timing goes through SetTiming, so project-origin parameters keep the input's values, as
        // do phases and all untuned fields.
        foreach (PreviewParameter timing in TunableTiming) input = SetTiming(input, timing, Value(candidate, timing));
        var current = input.Preparation.NativePid; var changed = candidate.Preparation.NativePid;
        return WithPid(input, current with { PBand = changed.PBand, IntegralGain = changed.IntegralGain, DerivativeGain = changed.DerivativeGain,
            ProportionalEnabled = changed.ProportionalEnabled, IntegralEnabled = changed.IntegralEnabled, DerivativeEnabled = changed.DerivativeEnabled });
    }
    /// <summary>
    /// Compares with exact inequality. Flags are reported as 0 or 1, and each timing parameter gets
    /// its own unit.
    /// </summary>
    public static ImmutableArray<PreviewTuningChange> Changes(PreviewInput before, PreviewInput after)
    {
        var list = ImmutableArray.CreateBuilder<PreviewTuningChange>();
        var a = before.Preparation.NativePid; var b = after.Preparation.NativePid;
        Add("PBand", a.PBand, b.PBand, "native"); Add("IntegralGain", a.IntegralGain, b.IntegralGain, "native divisor");
        Add("DerivativeGain", a.DerivativeGain, b.DerivativeGain, "native divisor");
        Add("ProportionalEnabled", a.ProportionalEnabled ? 1 : 0, b.ProportionalEnabled ? 1 : 0, "off/on"); Add("IntegralEnabled", a.IntegralEnabled ? 1 : 0, b.IntegralEnabled ? 1 : 0, "off/on"); Add("DerivativeEnabled", a.DerivativeEnabled ? 1 : 0, b.DerivativeEnabled ? 1 : 0, "off/on");
        foreach (PreviewParameter key in TunableTiming) Add(key.ToString(), Value(before, key), Value(after, key), key is PreviewParameter.StageDownRemainingPercent ? "%" : key is PreviewParameter.InitialCompressors ? "count" : "s");
        return list.ToImmutable(); void Add(string name, double old, double next, string unit) { if (old != next) list.Add(new(name, old, next, unit)); }
    }
    static ImmutableArray<PreviewRecommendationFinding> Assess(PreviewInput input, PreviewResult result)
    {
        var findings = ImmutableArray.CreateBuilder<PreviewRecommendationFinding>();
        PreviewThermalModel thermal = input.Preparation.ThermalModel;
        if (Value(input, PreviewParameter.TargetCelsius) <= Value(input, PreviewParameter.MinimumTemperatureCelsius)) findings.Add(new("TargetAtProtection", "", "The inherited target is at/below the low-temperature stop. Tuning cannot override this protection."));
        foreach (PreviewPhase phase in input.Phases)
        {
            // Only the phase's enabled samples are assessed; a phase with none is skipped.
            PreviewSample[] samples = [.. result.Samples.Where(s => s.PhaseId == phase.Id && s.EnableRequest)];
            if (samples.Length == 0) continue;
            double missing = 0;
            // Capacity is checked on control-scan samples plus the first and last enabled samples,
            // keeping the largest shortfall.
            foreach (PreviewSample sample in samples.Where((s, i) => s.ControlScan || i == 0 || i == samples.Length - 1))
            {
                // Air-cooled units use ambient temperature; others use condenser entering
                // temperature.
                double ambient = (input.CoolingType == PreviewCoolingType.AirCooled ? sample.AmbientCelsius : sample.CondenserEnteringCelsius)!.Value;
                // Factors scale linearly from the reference: 35 °C against 25 °C at 2 %/K gives
                // 1.2.
                double coolingFactor = 1 + (ambient - thermal.ReferenceEnvironmentCelsius) * thermal.CoolingPercentPerKelvin / 100;
                double electricFactor = 1 + (ambient - thermal.ReferenceEnvironmentCelsius) * thermal.ElectricalPercentPerKelvin / 100;
                // The power limit minus fan and other auxiliary power, counting absent ones as
                // zero and flooring at zero.
                double compressorBudget = Math.Max(0, Value(input, PreviewParameter.PowerLimitKw) -
                (input.Parameters.GetValueOrDefault(PreviewParameter.FanPowerKw)?.Value ?? 0) -
                (input.Parameters.GetValueOrDefault(PreviewParameter.OtherAuxiliaryPowerKw)?.Value ?? 0));
                double capacity = 0;
                // Fills compressors greedily, highest cooling per electrical kW first; each draws
                // 0.85 of its rated power times the electrical factor. With a 50 kW budget and two
                // 30 kW units at factor 1, each draws 25.5 kW: the first runs fully, the second at
                // 24.5 / 25.5 ≈ 0.96.
                foreach (PreviewCompressor compressor in input.Compressors.OrderByDescending(c => c.BaseCoolingCapacityKw!.Value / c.ElectricalPowerKw!.Value))
                {
                    const double docketedRealisationFactor = .85;
                    double eachPower = docketedRealisationFactor * compressor.ElectricalPowerKw!.Value!.Value * electricFactor;
                    double served = Math.Clamp(compressorBudget / eachPower, 0, 1); capacity += compressor.BaseCoolingCapacityKw!.Value!.Value * coolingFactor * served; compressorBudget -= eachPower * served;
                }
                // Caps the sum at total base capacity times the cooling factor and the maximum
                // output percentage.
                capacity = Math.Min(capacity, input.TotalBaseCoolingCapacityKw!.Value * coolingFactor * input.Preparation.NativePid.MaximumOutput / 100);
                missing = Math.Max(missing, sample.ThermalLoadKw!.Value - capacity);
            }
            if (missing > 1e-6) findings.Add(new("InsufficientCapacity", phase.Id, $"{phase.Name}: load exceeds even the optimistic equipment/power/output capacity bound by {missing:0.##} kW. Retain this overload test deliberately or revise the load/design; PID tuning cannot supply the missing capacity."));
            PreviewSample end = samples[^1];
            // Checks the last enabled sample for HAND without a capacity action, or for any
            // staging timer still active.
            if (end.ControllerState == "Hand" && end.CapacityActionId is null) findings.Add(new("IncompleteRecovery", phase.Id, phase.Name + ": native HAND recovery is unfinished at the phase boundary."));
            var staging = end.Staging;
            if (staging is not null && (staging.StageUp.Active || staging.StageDown.Active || staging.Settling.Active || staging.Startup.Active)) findings.Add(new("StagingConflict", phase.Id, phase.Name + ": a startup/staging/settling timer is active at the phase boundary."));
            // Counts samples, not time: more than 20% of enabled samples at the output ceiling.
            if (samples.Count(s => s.RequestedDemandPercent >= result.EffectiveNativePid.MaximumOutput - .01) > samples.Length * .2) findings.Add(new("Saturation", phase.Id, phase.Name + ": requested output is saturated for over 20% of enabled samples; inspect load, limits and recovery before increasing gains."));
        }
        PreviewResponseMetrics metrics = Measure(result);
        // Flags cycling when starts exceed two per compressor and the hourly rate, with hours
        // floored at 1, exceeds six per compressor. Three compressors, 2 h and 40 starts give 40 >
        // 6 and 20 > 18.
        if (metrics.Starts > input.Compressors.Length * 2 && metrics.Starts / Math.Max(1, metrics.EnabledSeconds / 3600) > input.Compressors.Length * 6) findings.Add(new("Cycling", "", "Repeated compressor starts merit review. Minimum on/off protection remains fixed in every candidate."));
        if (input.Preparation.CapacityActions.Length > 0) findings.Add(new("IntentionalCapacityActions", "", "Scheduled holds/caps remain unchanged and capture independently in each trial. Errors during these disturbances are included in both scores."));
        return findings.ToImmutable();
    }
    static ImmutableArray<PreviewPhaseProposal> ProposePhases(PreviewInput input, PreviewResult result, ImmutableArray<PreviewRecommendationFinding>.Builder findings)
    {
        var proposals = ImmutableArray.CreateBuilder<PreviewPhaseProposal>();
        foreach (PreviewPhase phase in input.Phases.Where(p => p.EnableRequest))
        {
            // Startup + stage-up + settling + 30 s, never below 60 s.
            double minimum = Math.Max(60, Value(input, PreviewParameter.StartupSeconds) + Value(input, PreviewParameter.StageUpSeconds) + Value(input, PreviewParameter.SettlingSeconds) + 30);
            PreviewSample[] end = [.. result.Samples.Where(s => s.PhaseId == phase.Id && s.Seconds >= phase.EndSeconds - 30 && s.Seconds < phase.EndSeconds)];
            // Needs at least 599 samples in the final 30 s, each within ±0.3 K and not in HAND.
            bool settled = end.Length >= 599 && end.All(s => Math.Abs(s.LeavingCelsius!.Value - s.TargetCelsius!.Value) <= .3 && s.ControllerState != "Hand");
            bool shortPhase = phase.DurationSeconds < minimum;
            if (shortPhase || !settled)
            {
                string basis = shortPhase ? "Observation interval is shorter than startup + staging + settling + 30 s." : "The final 30 s do not demonstrate recovery within ±0.3 K; a longer observation is a proposal, not a guarantee.";
                // Takes the larger of the minimum and 1.5 × duration, rounded up to 30 s. At 100 s
                // with minimum 120 this gives 150 s; at 70 s it gives 120 s.
                double suggested = Math.Ceiling(Math.Max(minimum, phase.DurationSeconds * 1.5) / 30) * 30;
                // ShortObservation is reported even when the next check drops the proposal.
                if (shortPhase) findings.Add(new("ShortObservation", phase.Id, phase.Name + ": " + basis));
                if (suggested <= phase.DurationSeconds || suggested > 3600) continue;
                proposals.Add(new(phase.Id, phase.Name, phase.DurationSeconds, suggested, phase.Interpolation, basis));
            }
        }
        double planned = input.DurationSeconds + proposals.Sum(p => p.AfterSeconds - p.BeforeSeconds);
        // At one sample per 0.05 s, more than 150001 samples means over 7500 s planned. The
        // product with compressor count is capped at 2e6, so 14 compressors over 7500 s (about
        // 2.1e6) also fails and discards every proposal.
        if ((planned / 0.05 + 1) > 150001 || ((planned / 0.05 + 1) * input.Compressors.Length) > 2e6)
        {
            findings.Add(new("ProposalBudget", string.Empty, "Longer observation would exceed the full-resolution recording budget. Review individual phases manually; no schedule has been changed."));
            return ImmutableArray<PreviewPhaseProposal>.Empty;
        }
        return proposals.ToImmutable();
    }
    /// <summary>
    /// Applies proposals made against this exact schedule and returns a resealed input. Any
    /// mismatch throws ArgumentException.
    /// </summary>
    public static PreviewInput ApplyPhaseProposals(PreviewInput input, ImmutableArray<PreviewPhaseProposal> proposals)
    {
        // Each proposal must name a distinct phase that exists in the schedule.
        if (proposals.Select(p => p.PhaseId).Distinct().Count() != proposals.Length || proposals.Any(p => !input.Phases.Any(s => s.Id == p.PhaseId))) throw new ArgumentException("Phase proposals do not match this schedule.");
        double start = 0;
        // Restacks phases from zero in listed order, so extending one shifts every later phase.
        // Phases 0–100 and 100–200, with the first extended to 150, become 0–150 and 150–250. The
        // lambda runs inside ToImmutableArray, so a stale proposal throws there.
        var phases = input.Phases.Select(phase =>
        {
            PreviewPhaseProposal? proposal = proposals.FirstOrDefault(p => p.PhaseId == phase.Id);
            // A proposal is stale if the phase's duration or interpolation changed since it was
            // made. Its new duration must be finite, longer and at most 3600 s.
            if (proposal is not null && (proposal.BeforeSeconds != phase.DurationSeconds || proposal.Shape != phase.Interpolation || !double.IsFinite(proposal.AfterSeconds) || proposal.AfterSeconds <= phase.DurationSeconds || proposal.AfterSeconds > 3600)) throw new ArgumentException("A phase proposal is stale or invalid.");
            PreviewPhase next = phase with { StartSeconds = start, DurationSeconds = proposal?.AfterSeconds ?? phase.DurationSeconds };
            start = next.EndSeconds; return next;
        }).ToImmutableArray();
        ImmutableArray<PreviewDiagnostic> diagnostics = PreviewScheduleValidation.Validate(phases, input.Preparation.CapacityActions, input.Identity.ControlGroupId, Value(input, PreviewParameter.ScanSeconds));
        // Any warning or error from validation against the capacity actions and scan interval
        // rejects the change.
        if (diagnostics.Any(d => d.Severity != PreviewDiagnosticSeverity.Information)) throw new ArgumentException(string.Join("; ", diagnostics.Select(f => f.Message)));
        return Seal(input with { Phases = phases });
    }
}
