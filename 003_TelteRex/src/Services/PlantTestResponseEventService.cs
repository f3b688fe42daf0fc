/*
 * Turns a tuning trend into per-load-change response events, comparing recorded and candidate
 * capacity over the same sample window. Analyze filters and time-orders the samples, then marks
 * each index whose scheduled load differs from the one before. It groups consecutive marks into
 * step or ramp runs and builds an event from each run. All helpers are static and pure: they take
 * indices into that one ordered array plus a selector that picks either the recorded or the
 * candidate capacity. The result carries the events, counts of opposite initial moves, a success
 * flag and a status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Analyzes evidence-backed response events without executing a controller or altering proposed tuning values.
/// </summary>
public sealed class PlantTestResponseEventService
{
    /// <summary>
    /// This is 1 − e⁻¹, the share of a change a first-order response covers in one time constant;
    /// it sets the 63% time, and the next constant sets the 90% time.
    /// </summary>
    private const double Response63Fraction = 0.632;
    private const double Response90Fraction = 0.900;

    /// <summary>
    /// Detects scheduled load changes and compares recorded/candidate capacity responses on the same elapsed axis.
    /// </summary>
    /// <param name="loopLiquidVolumeCubicMeters">Exact modelled liquid volume within the outlet loop section.</param>
    /// <param name="liquidDensityKgPerCubicMeter">Exact modelled loop-liquid density.</param>
    /// <param name="allowableTemperatureDeviationKelvin">Declared maximum hot-outlet/reference-band deviation.</param>
    public PlantTestResponseEventAnalysis Analyze(
        PlantTestTuningTrendResult trend,
        double loopLiquidVolumeCubicMeters,
        double liquidDensityKgPerCubicMeter,
        double allowableTemperatureDeviationKelvin)
    {
        ArgumentNullException.ThrowIfNull(trend);

        // Analysis samples collapse controller writes that occur without any integrated scenario clock movement.
        // If a legacy result has no analysis samples, fall back to the raw request history.
        PlantTestTuningTrendSample[] samples = (trend.AnalysisSamples.Count > 0 ? trend.AnalysisSamples : trend.Samples)
            .Where(IsUsable)
            .OrderBy(item => item.ElapsedSeconds)
            .ToArray();

        PlantTestResponseEventAnalysis result = new();
        // A change needs a baseline sample before it and at least one after it. With fewer samples
        // only Status is set and Succeeded stays false.
        if (samples.Length < 3)
        {
            result.Status = "At least three synchronized trend samples are required for load-change analysis.";
            return result;
        }

        double maximumMagnitude = samples.Max(item => Math.Abs(item.ScheduledLoadKw));
        // The 0.001 kW floor wins unless the peak load magnitude exceeds 1e6 kW. For example, a
        // peak of 500 kW gives a relative term of 5e-7, so the tolerance is 0.001.
        double changeTolerance = Math.Max(0.001, maximumMagnitude * 1e-9);
        // Index i marks a change from sample i−1 to sample i, so every transition index is at
        // least 1 and firstChanged − 1 is always a valid baseline index.
        int[] transitionIndices = Enumerable.Range(1, samples.Length - 1)
            .Where(index => Math.Abs(samples[index].ScheduledLoadKw - samples[index - 1].ScheduledLoadKw) > changeTolerance)
            .ToArray();

        if (transitionIndices.Length == 0)
        {
            result.Status = "No scheduled load change was found in the selected evidence.";
            return result;
        }

        // For example, transitions [3,4,5,9] give runs (3,5) and (9,9): a ramp whose baseline is
        // sample 2, then a step whose baseline is sample 8.
        List<(int First, int Last)> runs = GroupConsecutive(transitionIndices);
        for (int runIndex = 0; runIndex < runs.Count; runIndex++)
        {
            (int firstChanged, int lastChanged) = runs[runIndex];
            int stimulusStart = firstChanged - 1;
            // The window stops at the next run's baseline sample, or at the last sample for the
            // final run. With runs (3,5) and (9,9), the first window covers indices up to 8.
            int analysisEnd = runIndex + 1 < runs.Count ? runs[runIndex + 1].First - 1 : samples.Length - 1;
            if (analysisEnd < lastChanged)
            {
                continue;
            }

            PlantTestTuningTrendSample before = samples[stimulusStart];
            PlantTestTuningTrendSample stimulusComplete = samples[lastChanged];
            double loadDelta = stimulusComplete.ScheduledLoadKw - before.ScheduledLoadKw;
            // A run can move the load and bring it back, for example 100→150→100 kW. Its net
            // change then falls within tolerance and it yields no event.
            if (Math.Abs(loadDelta) <= changeTolerance)
            {
                continue;
            }

            // The steady value averages the last five samples of the window, or fewer if the
            // window after the change is shorter. It never reaches back before lastChanged. For
            // example, lastChanged 5 with analysisEnd 8 averages indices 5–8, and with analysisEnd
            // 20 it averages 16–20.
            int steadyStart = Math.Min(5, analysisEnd - lastChanged + 1);
            int steadyIndex = analysisEnd - steadyStart + 1;
            double recordedSteady = samples.Skip(steadyIndex).Take(steadyStart).Average(item => item.RecordedCapacityKw);
            double candidateSteady = samples.Skip(steadyIndex).Take(steadyStart).Average(item => item.CandidateCapacityKw);
            // This is null unless volume, density, heat capacity and allowable ΔT are all finite
            // and positive.
            double? bufferAllowance = ThermalBufferAllowance(
                loopLiquidVolumeCubicMeters,
                liquidDensityKgPerCubicMeter,
                trend.FluidHeatCapacityKjPerKgK,
                allowableTemperatureDeviationKelvin,
                loadDelta);

            double? recordedResponse90 = FindResponseTime(samples, lastChanged, analysisEnd, before.RecordedCapacityKw, loadDelta, Response90Fraction, item => item.RecordedCapacityKw);
            double? candidateResponse90 = FindResponseTime(samples, lastChanged, analysisEnd, before.CandidateCapacityKw, loadDelta, Response90Fraction, item => item.CandidateCapacityKw);
            // For example, a 200 kW change gives a 4 kW band, while a 30 kW change falls to the 1
            // kW floor.
            double settlingBand = Math.Max(1.0, Math.Abs(loadDelta) * 0.02);
            // Each series aims at its own pre-change capacity plus the load change, so an offset
            // that existed before the change is not counted as overshoot or as failure to settle.
            // The final error, in contrast, is measured against the scheduled load.
            double recordedTarget = before.RecordedCapacityKw + loadDelta;
            double candidateTarget = before.CandidateCapacityKw + loadDelta;
            double recordedOvershoot = Overshoot(samples, lastChanged, analysisEnd, recordedTarget, loadDelta, item => item.RecordedCapacityKw);
            double candidateOvershoot = Overshoot(samples, lastChanged, analysisEnd, candidateTarget, loadDelta, item => item.CandidateCapacityKw);

            // Sequence follows the count of events already added, so runs that are skipped leave
            // no gaps in the numbering.
            result.Events.Add(new PlantTestResponseEventResult
            {
                Sequence = result.Events.Count + 1,
                PhaseId = stimulusComplete.PhaseId,
                ChangeType = firstChanged == lastChanged ? "Step" : "Ramp",
                StartElapsedSeconds = samples[firstChanged].ElapsedSeconds,
                StimulusCompleteElapsedSeconds = stimulusComplete.ElapsedSeconds,
                LoadBeforeKw = before.ScheduledLoadKw,
                LoadAfterKw = stimulusComplete.ScheduledLoadKw,
                LoadDeltaKw = loadDelta,
                RampRateKwPerMinute = firstChanged == lastChanged ? null : loadDelta / Math.Max(1e-9, stimulusComplete.ElapsedSeconds - before.ElapsedSeconds) * 60.0,
                RequiredDirection = loadDelta > 0 ? "Increase" : "Decrease",
                RecordedInitialDirection = InitialDirection(samples, firstChanged, analysisEnd, before.RecordedCapacityKw, loadDelta, item => item.RecordedCapacityKw),
                CandidateInitialDirection = InitialDirection(samples, firstChanged, analysisEnd, before.CandidateCapacityKw, loadDelta, item => item.CandidateCapacityKw),
                RecordedTime63Seconds = FindResponseTime(samples, lastChanged, analysisEnd, before.RecordedCapacityKw, loadDelta, Response63Fraction, item => item.RecordedCapacityKw),
                CandidateTime63Seconds = FindResponseTime(samples, lastChanged, analysisEnd, before.CandidateCapacityKw, loadDelta, Response63Fraction, item => item.CandidateCapacityKw),
                RecordedTime90Seconds = recordedResponse90,
                CandidateTime90Seconds = candidateResponse90,
                RecordedFinalErrorKw = recordedSteady - stimulusComplete.ScheduledLoadKw,
                CandidateFinalErrorKw = candidateSteady - stimulusComplete.ScheduledLoadKw,
                SettlingBandKw = settlingBand,
                RecordedOvershootKw = recordedOvershoot,
                CandidateOvershootKw = candidateOvershoot,
                RecordedOvershootPercent = recordedOvershoot / Math.Abs(loadDelta) * 100.0,
                CandidateOvershootPercent = candidateOvershoot / Math.Abs(loadDelta) * 100.0,
                RecordedSettlingTimeSeconds = FindSettlingTime(samples, lastChanged, analysisEnd, recordedTarget, settlingBand, item => item.RecordedCapacityKw),
                CandidateSettlingTimeSeconds = FindSettlingTime(samples, lastChanged, analysisEnd, candidateTarget, settlingBand, item => item.CandidateCapacityKw),
                RecordedIntegratedAbsoluteErrorKwSeconds = IntegratedAbsoluteTrackingError(samples, firstChanged, analysisEnd, item => item.RecordedCapacityKw),
                CandidateIntegratedAbsoluteErrorKwSeconds = IntegratedAbsoluteTrackingError(samples, firstChanged, analysisEnd, item => item.CandidateCapacityKw),
                ThermalBufferAllowanceSeconds = bufferAllowance,
                RecordedBufferAssessment = AssessAgainstAllowance(recordedResponse90, bufferAllowance),
                CandidateBufferAssessment = AssessAgainstAllowance(candidateResponse90, bufferAllowance),
            });
        }

        // These counts match the literal "Opposite" string that InitialDirection returns.
        result.OppositeRecordedDirectionCount = result.Events.Count(item => item.RecordedInitialDirection == "Opposite");
        result.OppositeCandidateDirectionCount = result.Events.Count(item => item.CandidateInitialDirection == "Opposite");
        // Succeeded is false when every run was skipped, even though load changes were found.
        result.Succeeded = result.Events.Count > 0;
        string allowanceStatus = result.Events.Any(item => item.ThermalBufferAllowanceSeconds.HasValue)
            ? "Thermal allowance uses volume × density × evidence cp × allowable ΔT ÷ |load change|."
            : "Enter a positive loop volume, liquid density, and allowable ΔT to calculate an analysis-only thermal-buffer allowance.";
        result.Status = result.Succeeded
            ? $"{result.Events.Count} load-change event(s); opposite initial direction: recorded {result.OppositeRecordedDirectionCount}, candidate {result.OppositeCandidateDirectionCount}. " +
              $"Overshoot and settling use a ±max(1 kW, 2% of load change) response-target band; integrated absolute error follows scheduled load. {allowanceStatus}"
            : "No usable scheduled load-change event was found.";
        return result;
    }

    /// <summary>
    /// Samples with any non-finite time, load or capacity are dropped before sorting, so later
    /// arithmetic on these fields works with finite values.
    /// </summary>
    private static bool IsUsable(PlantTestTuningTrendSample sample)
        => double.IsFinite(sample.ElapsedSeconds)
            && double.IsFinite(sample.ScheduledLoadKw)
            && double.IsFinite(sample.RecordedCapacityKw)
            && double.IsFinite(sample.CandidateCapacityKw);

    /// <summary>
    /// This merges an ascending index list into (first, last) runs of consecutive values. It
    /// expects at least one index, because it reads indices[0]; Analyze calls it only when a
    /// transition exists.
    /// </summary>
    private static List<(int First, int Last)> GroupConsecutive(IReadOnlyList<int> indices)
    {
        List<(int First, int Last)> groups = [];
        int first = indices[0];
        int previous = first;
        for (int index = 1; index < indices.Count; index++)
        {
            if (indices[index] == previous + 1)
            {
                previous = indices[index];
                continue;
            }

            groups.Add((first, previous));
            first = previous = indices[index];
        }

        groups.Add((first, previous));
        return groups;
    }

    private static string InitialDirection(
        IReadOnlyList<PlantTestTuningTrendSample> samples,
        int startIndex,
        int windowEnd,
        double baseline,
        double loadDelta,
        Func<PlantTestTuningTrendSample, double> selector)
    {
        double startTime = samples[startIndex].ElapsedSeconds;
        // Only samples within 10 s of the first changed sample are checked, and never past the
        // window end.
        double deadline = Math.Min(samples[windowEnd].ElapsedSeconds, startTime + 10.0);
        // Movement within max(0.1 kW, 1% of the change) is ignored. For example, a 200 kW change
        // ignores moves up to 2 kW. The first larger move decides Same or Opposite by comparing
        // its sign with the sign of the load change.
        double deadband = Math.Max(0.1, Math.Abs(loadDelta) * 0.01);
        // Because the samples are time-ordered, the loop ends at the first sample past the
        // deadline.
        for (int index = startIndex; index <= windowEnd && samples[index].ElapsedSeconds <= deadline; index++)
        {
            double movement = selector(samples[index]) - baseline;
            if (Math.Abs(movement) <= deadband)
            {
                continue;
            }

            return Math.Sign(movement) == Math.Sign(loadDelta) ? "Same" : "Opposite";
        }

        return "No movement";
    }

    private static double? FindResponseTime(
        IReadOnlyList<PlantTestTuningTrendSample> samples,
        int stimulusCompleteIndex,
        int windowEnd,
        double baseline,
        double loadDelta,
        double fraction,
        Func<PlantTestTuningTrendSample, double> selector)
    {
        double target = baseline + loadDelta * fraction;
        double stimulusTime = samples[stimulusCompleteIndex].ElapsedSeconds;
        // The comparison follows the sign of the load change, so a decrease is reached when the
        // value falls to or below the target.
        Func<double, bool> reached = loadDelta > 0 ? value => value >= target : value => value <= target;

        int previousIndex = stimulusCompleteIndex;
        double previousValue = selector(samples[previousIndex]);
        // If the value is already at the target when the stimulus completes, the response time is
        // 0.
        if (reached(previousValue))
        {
            return 0.0;
        }

        for (int index = stimulusCompleteIndex + 1; index <= windowEnd; index++)
        {
            double currentValue = selector(samples[index]);
            if (!reached(currentValue))
            {
                previousIndex = index;
                previousValue = currentValue;
                continue;
            }

            // The crossing is placed by linear interpolation between the last sample that missed
            // the target and the first that reached it. For example, with a target of 163.2,
            // values 150 at 10 s and 170 at 12 s give a fraction of 0.66, a crossing at 11.32 s,
            // and 1.32 s after a stimulus at 10 s.
            double span = currentValue - previousValue;
            double fractionWithinSample = Math.Abs(span) < 1e-12 ? 1.0 : (target - previousValue) / span;
            // A flat span counts as the whole interval, and clamping keeps the crossing between
            // the two sample times.
            fractionWithinSample = Math.Clamp(fractionWithinSample, 0.0, 1.0);
            double crossingTime = samples[previousIndex].ElapsedSeconds +
                (samples[index].ElapsedSeconds - samples[previousIndex].ElapsedSeconds) * fractionWithinSample;
            return Math.Max(0.0, crossingTime - stimulusTime);
        }

        // Null means the target was not reached before the window ended.
        return null;
    }

    private static double Overshoot(
        IReadOnlyList<PlantTestTuningTrendSample> samples,
        int stimulusCompleteIndex,
        int windowEnd,
        double target,
        double loadDelta,
        Func<PlantTestTuningTrendSample, double> selector)
    {
        // The search covers samples from stimulus completion to the window end. Only travel past
        // the target in the direction of the change counts. For example, a +100 kW change to a 300
        // kW target with a peak of 312 gives 12 kW, which is 12%.
        double[] values = samples.Skip(stimulusCompleteIndex).Take(windowEnd - stimulusCompleteIndex + 1)
            .Select(selector)
            .Where(double.IsFinite)
            .ToArray();
        if (values.Length == 0)
        {
            return 0.0;
        }

        return loadDelta > 0 ? Math.Max(0.0, values.Max() - target) : Math.Max(0.0, target - values.Min());
    }

    private static double? FindSettlingTime(
        IReadOnlyList<PlantTestTuningTrendSample> samples,
        int stimulusCompleteIndex,
        int windowEnd,
        double target,
        double band,
        Func<PlantTestTuningTrendSample, double> selector)
    {
        // The settling time is the first index from which every later window sample stays within
        // the band of the target; each start index rescans the rest of the window. If the last
        // sample is outside the band, no start qualifies and the result is null.
        for (int index = stimulusCompleteIndex; index <= windowEnd; index++)
        {
            bool settled = true;
            for (int inner = index; inner <= windowEnd; inner++)
            {
                double value = selector(samples[inner]);
                if (!double.IsFinite(value) || Math.Abs(value - target) > band)
                {
                    settled = false;
                    break;
                }
            }

            if (settled)
            {
                return Math.Max(0.0, samples[index].ElapsedSeconds - samples[stimulusCompleteIndex].ElapsedSeconds);
            }
        }

        return null;
    }

    /// <summary>
    /// This applies the trapezoidal rule to |capacity − scheduled load| over each consecutive pair
    /// of samples. Pairs with non-positive time steps, such as duplicate timestamps, add nothing.
    /// For example, errors of 10 and 20 kW across 2 s add 30 kW·s.
    /// </summary>
    private static double IntegratedAbsoluteTrackingError(
        IReadOnlyList<PlantTestTuningTrendSample> samples,
        int start,
        int end,
        Func<PlantTestTuningTrendSample, double> selector)
    {
        double total = 0.0;
        for (int index = start + 1; index <= end; index++)
        {
            double elapsedSeconds = samples[index].ElapsedSeconds - samples[index - 1].ElapsedSeconds;
            if (!double.IsFinite(elapsedSeconds) || elapsedSeconds <= 0)
            {
                continue;
            }

            double previousError = Math.Abs(selector(samples[index - 1]) - samples[index - 1].ScheduledLoadKw);
            double currentError = Math.Abs(selector(samples[index]) - samples[index].ScheduledLoadKw);
            if (double.IsFinite(previousError) && double.IsFinite(currentError))
            {
                total += (previousError + currentError) * 0.5 * elapsedSeconds;
            }
        }

        return total;
    }

    private static double? ThermalBufferAllowance(
        double volume,
        double density,
        double heatCapacity,
        double allowableDeltaT,
        double loadDelta)
    {
        // The load change enters only as a magnitude, so increases and decreases of equal size get
        // the same allowance. For example, 2 m³ × 1000 kg/m³ × 4.18 kJ/kg/K × 2 K ÷ 100 kW = 167.2
        // s.
        if (!double.IsFinite(volume) || volume <= 0 ||
            !double.IsFinite(density) || density <= 0 ||
            !double.IsFinite(heatCapacity) || heatCapacity <= 0 ||
            !double.IsFinite(allowableDeltaT) || allowableDeltaT <= 0 ||
            !double.IsFinite(loadDelta) || Math.Abs(loadDelta) < 1e-9)
        {
            return null;
        }

        // m × cp × ΔT / Q. Units: m³ × kg/m³ × kJ/kg/K × K ÷ kW = s.
        return volume * density * heatCapacity * allowableDeltaT / Math.Abs(loadDelta);
    }

    private static string AssessAgainstAllowance(double? responseTime, double? allowance)
    {
        // A missing allowance is reported before a missing response time is checked.
        if (!allowance.HasValue)
        {
            return "Not configured";
        }

        if (!responseTime.HasValue)
        {
            return "90% not reached";
        }

        double difference = responseTime.Value - allowance.Value;
        // For example, a 150 s response against a 167.2 s allowance gives "Within by 17.2 s".
        return difference <= 0 ? $"Within by {-difference:0.##} s" : $"Exceeds by {difference:0.##} s";
    }
}
