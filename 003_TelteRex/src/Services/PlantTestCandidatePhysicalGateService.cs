/*
 * Decides whether one replayed plant test run is physically plausible. It pairs each usable source
 * sample with the replay's evaporator leaving-water output at the same elapsed time and derives a
 * cooling capacity from flow, heat capacity and temperature drop. Evaluate runs the per-sample
 * checks, then EvaluateDirection on the capacities it recorded, then EvaluateRefrigerantVessels.
 * All three write counts and prefixed rejection reasons into one shared result, and Complete marks
 * it passed only if no reason was added. Combine merges per-run results and recomputes percentages
 * from the summed counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Models=TelteRex.Models;

namespace TelteRex.Services;

internal static class PlantTestCandidatePhysicalGateService
{
    /// <summary>
    /// Coverage threshold for both the leaving-water output and each vessel; comparisons add 1e-9
    /// so exactly 95% passes.
    /// </summary>
    private const double MinimumUsableQualityPercent = 95;
    /// <summary>
    /// Minimum usable opportunities per run and raw level samples per vessel; also the minimum
    /// saturated-sample count before a vessel is flagged as stuck at a boundary.
    /// </summary>
    private const int MinimumRequiredSamples = 8;
    /// <summary>
    /// A leaving temperature outside these bounds still counts as good and still feeds capacity,
    /// but adds a rejection.
    /// </summary>
    private const double MinimumLeavingCelsius = -100;
    private const double MaximumLeavingCelsius = 200;

    internal static Models.PlantTestCandidatePhysicalGateResult Evaluate(string runId, Models.PlantTestReplayResult replay,
        Models.PlantTestPlan plan, IReadOnlyList<PlantTestCandidatePhysicalSample> sourceSamples,
        IReadOnlyList<PlantTestCandidateVesselGateDefinition>? vesselDefinitions = null)
    {
        // Evaluated is set before any early return, so a run without its output still counts as
        // one evaluated run and fails through Complete.
        var result = new Models.PlantTestCandidatePhysicalGateResult
        {
            Evaluated = true,
            RunCount = 1
        };
        string prefix = string.IsNullOrWhiteSpace(runId) ? "Replay" : runId;
        string outputId = plan.PointMappings.EvaporatorLeavingTemperature;
        // Without the leaving-water series the run is rejected at once and every sample count
        // stays zero.
        if (!replay.OutputSeries.TryGetValue(outputId, out var outputs))
        {
            result.RejectionReasons.Add(prefix + ": leaving-water output is missing");
            return Complete(result);
        }
        // Outputs are matched by exact equality of ElapsedSeconds; when several share a time, the
        // last one in series order is used.
        var outputByElapsed = outputs.GroupBy(item => item.ElapsedSeconds)
            .ToDictionary(group => group.Key, group => group.Last());
        // Only samples passing IsRequiredOpportunity count as required, and sorting by time then
        // Index gives EvaluateDirection a stable order.
        var samples = sourceSamples.Where(IsRequiredOpportunity)
            .OrderBy(item => item.ElapsedSeconds).ThenBy(item => item.Index).ToList();
        result.RequiredSampleCount = samples.Count;
        // Keyed by elapsed time, so samples that share a time keep only the last capacity computed
        // for it.
        var individualCapacity = new Dictionary<double, double>();
        double heatCapacity = Math.Max(0.001, plan.Fluid.HeatCapacityKjPerKgK);
        // The reference is the larger of the design full-load magnitude and the peak sample load
        // magnitude, skipping non-finite values, with a floor of 50 kW. Example: design 400 kW and
        // peak load 520 kW give 520, an active-load threshold of max(5, 5.2) = 5.2 kW and an
        // excessive limit of 780 kW.
        double referenceCapacity = Math.Max(50,
            new[] { Math.Abs(plan.Design.FullLoadCapacityKw), samples.Count == 0 ? 0 : samples.Max(item => Math.Abs(item.LoadKw)) }
                .Where(double.IsFinite).DefaultIfEmpty(50).Max());
        double activeLoadThreshold = Math.Max(5, referenceCapacity * 0.01);
        double excessiveCapacity = referenceCapacity * 1.5;
        foreach (var sample in samples)
        {
            // A missing or unusable output is counted but never reaches GoodFiniteSampleCount, so
            // it also lowers the usable percentage.
            if (!outputByElapsed.TryGetValue(sample.ElapsedSeconds, out var output))
            {
                result.MissingOutputSampleCount++;
                continue;
            }
            if (output.Quality != Models.SystemPointQuality.Good)
            {
                result.UnacceptableQualitySampleCount++;
                continue;
            }
            if (!double.IsFinite(output.Value))
            {
                result.NonFiniteSampleCount++;
                continue;
            }
            // Counted before the capacity check, so a sample whose capacity turns out non-finite
            // is counted here and again as non-finite.
            result.GoodFiniteSampleCount++;
            double leavingC = output.Value;
            if (leavingC is < MinimumLeavingCelsius or > MaximumLeavingCelsius)
                result.OutOfRangeLeavingTemperatureSampleCount++;
            // Capacity in kW from mass flow, heat capacity and the entering-minus-leaving drop;
            // positive means cooling. Example: 10 kg/s × 4.186 × (12 − 7) = 209.3 kW.
            double capacity = sample.FlowKgPerSecond * heatCapacity * (sample.EnteringCelsius - output.Value);
            if (!double.IsFinite(capacity))
            {
                result.NonFiniteSampleCount++;
                continue;
            }
            individualCapacity[sample.ElapsedSeconds] = capacity;
            result.MinimumCapacityKw = result.MinimumCapacityKw is { } low ? Math.Min(low, capacity) : capacity;
            result.MaximumCapacityKw = result.MaximumCapacityKw is { } high ? Math.Max(high, capacity) : capacity;
            // Heating counts only when the requested load and the reverse capacity both exceed the
            // active-load threshold, so small noise near zero is ignored.
            if (sample.LoadKw > activeLoadThreshold && capacity < -activeLoadThreshold)
                result.NegativeCoolingSampleCount++;
            if (capacity > excessiveCapacity)
                result.ExcessiveCoolingSampleCount++;
        }
        // Zero required samples gives 0%, which the coverage check then rejects along with the
        // sample-count check.
        result.UsableQualityPercent = result.RequiredSampleCount == 0
            ? 0 : result.GoodFiniteSampleCount * 100.0 / result.RequiredSampleCount;
        // Direction checks see only capacities from samples that passed every earlier check.
        EvaluateDirection(samples, individualCapacity, referenceCapacity, result);
        if (result.RequiredSampleCount < MinimumRequiredSamples)
            result.RejectionReasons.Add($"{prefix}: only {result.RequiredSampleCount} physically usable opportunities were recorded; at least {MinimumRequiredSamples} are required");
        if (result.UsableQualityPercent + 1e-9 < MinimumUsableQualityPercent)
            result.RejectionReasons.Add($"{prefix}: usable output coverage is {result.UsableQualityPercent:0.#}%, below {MinimumUsableQualityPercent:0.#}%");
        if (result.NonFiniteSampleCount > 0) result.RejectionReasons.Add($"{prefix}: {result.NonFiniteSampleCount} non-finite response sample(s)");
        if (result.OutOfRangeLeavingTemperatureSampleCount > 0) result.RejectionReasons.Add($"{prefix}: {result.OutOfRangeLeavingTemperatureSampleCount} leaving-temperature sample(s) are outside the engineering sanity bounds");
        if (result.NegativeCoolingSampleCount > 0) result.RejectionReasons.Add($"{prefix}: {result.NegativeCoolingSampleCount} sample(s) create material heating while cooling is requested");
        if (result.ExcessiveCoolingSampleCount > 0) result.RejectionReasons.Add($"{prefix}: {result.ExcessiveCoolingSampleCount} sample(s) exceed 150% of the design/requested capacity reference");
        if (result.OppositeDirectionEventCount > 0) result.RejectionReasons.Add($"{prefix}: {result.OppositeDirectionEventCount} of {result.DirectionEventCount} evaluated load event(s) move capacity in the opposite direction");
        // A null definition list means no vessel checks and no vessel counts.
        EvaluateRefrigerantVessels(prefix, replay, vesselDefinitions ?? Array.Empty<PlantTestCandidateVesselGateDefinition>(), result);
        return Complete(result);
    }

    internal static Models.PlantTestCandidatePhysicalGateResult Combine(IReadOnlyList<Models.PlantTestCandidatePhysicalGateResult> runs)
    {
        // An empty list yields a fresh result carrying no run data.
        if (runs.Count == 0) return new Models.PlantTestCandidatePhysicalGateResult();
        // Passed needs every run to have passed; counts are summed, the largest residual change is
        // kept, and reasons are de-duplicated by ordinal text.
        var combined = new Models.PlantTestCandidatePhysicalGateResult
        {
            Evaluated = runs.All(item => item.Evaluated),
            Passed = runs.All(item => item.Passed),
            RunCount = runs.Sum(item => item.RunCount),
            RequiredSampleCount = runs.Sum(item => item.RequiredSampleCount),
            GoodFiniteSampleCount = runs.Sum(item => item.GoodFiniteSampleCount),
            MissingOutputSampleCount = runs.Sum(item => item.MissingOutputSampleCount),
            UnacceptableQualitySampleCount = runs.Sum(item => item.UnacceptableQualitySampleCount),
            NonFiniteSampleCount = runs.Sum(item => item.NonFiniteSampleCount),
            OutOfRangeLeavingTemperatureSampleCount = runs.Sum(item => item.OutOfRangeLeavingTemperatureSampleCount),
            NegativeCoolingSampleCount = runs.Sum(item => item.NegativeCoolingSampleCount),
            ExcessiveCoolingSampleCount = runs.Sum(item => item.ExcessiveCoolingSampleCount),
            DirectionEventCount = runs.Sum(item => item.DirectionEventCount),
            OppositeDirectionEventCount = runs.Sum(item => item.OppositeDirectionEventCount),
            RefrigerantVesselCount = runs.Sum(item => item.RefrigerantVesselCount),
            RefrigerantRequiredSampleCount = runs.Sum(item => item.RefrigerantRequiredSampleCount),
            RefrigerantGoodFiniteSampleCount = runs.Sum(item => item.RefrigerantGoodFiniteSampleCount),
            RefrigerantUnacceptableQualitySampleCount = runs.Sum(item => item.RefrigerantUnacceptableQualitySampleCount),
            RefrigerantSaturatedSampleCount = runs.Sum(item => item.RefrigerantSaturatedSampleCount),
            RefrigerantSaturatedVesselCount = runs.Sum(item => item.RefrigerantSaturatedVesselCount),
            RefrigerantBoundaryViolationCount = runs.Sum(item => item.RefrigerantBoundaryViolationCount),
            MaximumBoundaryResidualChangeKg = runs.Select(item => item.MaximumBoundaryResidualChangeKg).DefaultIfEmpty().Max(),
            RejectionReasons = runs.SelectMany(item => item.RejectionReasons).Distinct(StringComparer.Ordinal).ToList()
        };
        // Weighted by samples, not averaged per run. Example: runs with 10 of 10 and 1 of 2 usable
        // give 11 of 12 = 91.7%, not 75%.
        combined.UsableQualityPercent = combined.RequiredSampleCount == 0
            ? 0 : combined.GoodFiniteSampleCount * 100.0 / combined.RequiredSampleCount;
        // Runs with no capacity are skipped, and the combined extreme stays null when no run has
        // one.
        var minimums = runs.Where(item => item.MinimumCapacityKw.HasValue).Select(item => item.MinimumCapacityKw!.Value).ToArray();
        var maximums = runs.Where(item => item.MaximumCapacityKw.HasValue).Select(item => item.MaximumCapacityKw!.Value).ToArray();
        combined.MinimumCapacityKw = minimums.Length == 0 ? null : minimums.Min();
        combined.MaximumCapacityKw = maximums.Length == 0 ? null : maximums.Max();
        combined.RefrigerantUsableQualityPercent = combined.RefrigerantRequiredSampleCount == 0
            ? 0 : combined.RefrigerantGoodFiniteSampleCount * 100.0 / combined.RefrigerantRequiredSampleCount;
        return combined;
    }

    private static void EvaluateRefrigerantVessels(string prefix, Models.PlantTestReplayResult replay,
        IReadOnlyList<PlantTestCandidateVesselGateDefinition> definitions,
        Models.PlantTestCandidatePhysicalGateResult result)
    {
        foreach (var vessel in definitions)
        {
            // Counted even when its evidence is missing, so the vessel count includes vessels that
            // were rejected outright.
            result.RefrigerantVesselCount++;
            // A missing or empty level or residual series rejects the vessel before any of its
            // samples are counted.
            if (!replay.OutputSeries.TryGetValue(vessel.LevelOutputId, out var rawLevels) || rawLevels.Count == 0)
            {
                result.RejectionReasons.Add(prefix + ": " + vessel.DisplayName + " level evidence is missing");
                continue;
            }
            if (!replay.OutputSeries.TryGetValue(vessel.BoundaryResidualOutputId, out var rawResiduals) || rawResiduals.Count == 0)
            {
                result.RejectionReasons.Add(prefix + ": " + vessel.DisplayName + " boundary-residual evidence is missing");
                continue;
            }
            var residualByElapsed = rawResiduals.GroupBy(item => item.ElapsedSeconds)
                .ToDictionary(group => group.Key, group => group.Last());
            var goodResiduals = new List<double>();
            long saturated = 0, coverageCount = 0, unacceptableCount = 0;
            // Every raw level sample is required, including those with no residual at the same
            // elapsed time.
            result.RefrigerantRequiredSampleCount += rawLevels.Count;
            // Example: bounds 0 and 100% give an epsilon of 0.1; a 20% span gives 0.02, which is
            // floored to 0.05.
            double saturationEpsilon = Math.Max(0.05,
                Math.Abs(vessel.MaximumLevelPercent - vessel.MinimumLevelPercent) * 0.001);
            foreach (var level in rawLevels)
            {
                // A level is unusable if no residual shares its time, if either quality is not
                // Good, or if either value is non-finite.
                if (!residualByElapsed.TryGetValue(level.ElapsedSeconds, out var residual)
                    || level.Quality != Models.SystemPointQuality.Good
                    || residual.Quality != Models.SystemPointQuality.Good
                    || !double.IsFinite(level.Value) || !double.IsFinite(residual.Value))
                {
                    unacceptableCount++;
                    result.RefrigerantUnacceptableQualitySampleCount++;
                    continue;
                }
                coverageCount++;
                result.RefrigerantGoodFiniteSampleCount++;
                goodResiduals.Add(residual.Value);
                // Saturated means within epsilon of either configured bound.
                if (level.Value <= vessel.MinimumLevelPercent + saturationEpsilon ||
                    level.Value >= vessel.MaximumLevelPercent - saturationEpsilon)
                    saturated++;
            }
            result.RefrigerantSaturatedSampleCount += saturated;
            double coverage = rawLevels.Count == 0 ? 0 : coverageCount * 100.0 / rawLevels.Count;
            if (rawLevels.Count < MinimumRequiredSamples)
                result.RejectionReasons.Add($"{prefix}: {vessel.DisplayName} has only {rawLevels.Count} vessel sample(s); at least {MinimumRequiredSamples} are required");
            if (coverage + 1e-9 < MinimumUsableQualityPercent)
                result.RejectionReasons.Add($"{prefix}: {vessel.DisplayName} usable vessel coverage is {coverage:0.#}%, below {MinimumUsableQualityPercent:0.#}%");
            double saturatedPercent = coverageCount == 0 ? 0 : saturated * 100.0 / coverageCount;
            // Needs both at least 8 saturated samples and more than 25% of usable ones. Example:
            // 12 of 40 (30%) is flagged, but 6 of 20 (also 30%) is not.
            if (saturated >= MinimumRequiredSamples && saturatedPercent > 25)
            {
                result.RefrigerantSaturatedVesselCount++;
                result.RejectionReasons.Add($"{prefix}: {vessel.DisplayName} remains at its configured inventory boundary for {saturatedPercent:0.#}% of usable samples");
            }
            // The residual check needs at least one usable residual.
            if (goodResiduals.Count == 0) continue;
            double initial = goodResiduals[0];
            // Drift is measured as the absolute change from the first usable residual, not as a
            // spread around the mean.
            double maximumResidual = goodResiduals.Max(value => Math.Abs(value - initial));
            result.MaximumBoundaryResidualChangeKg = Math.Max(result.MaximumBoundaryResidualChangeKg, maximumResidual);
            // Example: a 500 kg liquid span gives a tolerance of 0.5 kg; a 5 kg span gives 0.005,
            // which is floored to 0.01 kg.
            double residualTolerance = Math.Max(0.01, Math.Abs(vessel.EffectiveLiquidMassSpanKg) * 0.001);
            if (maximumResidual > residualTolerance + 1e-9)
            {
                result.RefrigerantBoundaryViolationCount++;
                result.RejectionReasons.Add($"{prefix}: {vessel.DisplayName} rejects {maximumResidual:0.###} kg at an inventory boundary (tolerance {residualTolerance:0.###} kg)");
            }
        }
        // Recomputed after each vessel loop over all vessels counted so far in this result.
        result.RefrigerantUsableQualityPercent = result.RefrigerantRequiredSampleCount == 0
            ? 0 : result.RefrigerantGoodFiniteSampleCount * 100.0 / result.RefrigerantRequiredSampleCount;
    }

    private static void EvaluateDirection(IReadOnlyList<PlantTestCandidatePhysicalSample> samples,
        IReadOnlyDictionary<double, double> capacityByElapsed, double referenceCapacity,
        Models.PlantTestCandidatePhysicalGateResult result)
    {
        // At least three samples are needed for a step to have a sample before it and a window
        // after it.
        if (samples.Count < 3) return;
        // In practice 0.1 kW, unless the reference exceeds 100,000 kW.
        double loadChangeThresholdKw = Math.Max(0.1, referenceCapacity * 0.000001);
        // A change point is index i where the load moved from sample i−1; starting at 1 keeps
        // first−1 a valid index later.
        var changePoints = Enumerable.Range(1, samples.Count - 1)
            .Where(index => Math.Abs(samples[index].LoadKw - samples[index - 1].LoadKw) > loadChangeThresholdKw).ToArray();
        int cursor = 0;
        while (cursor < changePoints.Length)
        {
            int first = changePoints[cursor], last = first;
            cursor++;
            // Consecutive change points merge into one event, so a ramp over several samples is
            // judged once.
            while (cursor < changePoints.Length && changePoints[cursor] == last + 1)
            {
                last = changePoints[cursor]; cursor++;
            }
            // The response window runs to the next change point or to the end of the samples.
            int end = cursor < changePoints.Length ? changePoints[cursor] : samples.Count;
            var before = samples[first - 1];
            // Without a capacity just before the step there is no baseline, so the event is
            // neither counted nor judged.
            if (!capacityByElapsed.TryGetValue(before.ElapsedSeconds, out double beforeCapacity)) continue;
            // Example: change points [3, 4, 9] in 12 samples give event 3–4 with window 4..8 and
            // event 9 with window 9..11; up to the last five available capacities in each window
            // are averaged.
            var late = samples.Skip(last).Take(Math.Max(0, end - last))
                .Where(item => capacityByElapsed.ContainsKey(item.ElapsedSeconds))
                .Select(item => capacityByElapsed[item.ElapsedSeconds]).TakeLast(5).ToArray();
            if (late.Length == 0) continue;
            double loadDelta = samples[last].LoadKw - before.LoadKw;
            double capacityDelta = late.Average() - beforeCapacity;
            // Example: a +100 kW load step needs the average capacity to fall by at least max(5,
            // 5) = 5 kW to count as opposite.
            double minimumMovement = Math.Max(5, Math.Abs(loadDelta) * 0.05);
            // Counted whenever a baseline and at least one later capacity exist, even if capacity
            // barely moves.
            result.DirectionEventCount++;
            if (Math.Abs(capacityDelta) >= minimumMovement && loadDelta * capacityDelta < 0)
                result.OppositeDirectionEventCount++;
        }
    }

    /// <summary>
    /// An opportunity needs a ready chiller, positive finite flow, and finite entering temperature
    /// and load.
    /// </summary>
    private static bool IsRequiredOpportunity(PlantTestCandidatePhysicalSample sample) =>
        sample.ChillerReady && sample.FlowKgPerSecond > 0 && double.IsFinite(sample.FlowKgPerSecond)
        && double.IsFinite(sample.EnteringCelsius) && double.IsFinite(sample.LoadKw);

    private static Models.PlantTestCandidatePhysicalGateResult Complete(Models.PlantTestCandidatePhysicalGateResult result)
    {
        // Passed needs both Evaluated and no rejection reasons.
        result.Passed = result.Evaluated && result.RejectionReasons.Count == 0;
        return result;
    }
}
