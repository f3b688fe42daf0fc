/*
 * Turns a tuning trend run into load-change events that compare the plant's recorded response with
 * a candidate response. Analyze picks the sample set, keeps samples whose eight core values are
 * finite, and sorts them by elapsed time. It then finds the indices where the scheduled load
 * changes. GroupConsecutive merges neighbouring change indices into step or ramp groups, and each
 * group yields one event. The event's measures come from InitialDirection, PeakSetpointDeviation
 * and window averages over the samples up to the next change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services
{
    public sealed class PlantTestThermalEvidenceService
    {
        public PlantTestThermalEvidenceResult Analyze(PlantTestTuningTrendResult trend)
        {
            ArgumentNullException.ThrowIfNull(trend);
            var result = new PlantTestThermalEvidenceResult();
            // AnalysisSamples wins whenever it holds anything; the raw Samples list is only the
            // fallback when it is empty.
            var consistentSamples = trend.AnalysisSamples.Count > 0
                ? trend.AnalysisSamples
                : trend.Samples;
            var samples = consistentSamples
                .Where(IsUsable)
                .OrderBy(item => item.ElapsedSeconds)
                .ToArray();
            // Fewer than three usable samples cannot hold a before sample, a change and a settled
            // sample, so the result is returned with Succeeded left unset.
            if (samples.Length < 3)
            {
                result.Status = "At least three synchronized water-side samples are required for thermal evidence.";
                return result;
            }

            result.StaleSystemSampleCount = samples.Count(item => item.StalePointCount > 0);
            result.ConflictSampleCount = samples.Count(item => item.ConflictCount > 0);
            result.MaximumConflictCount = samples.Max(item => item.ConflictCount);

            var maximumLoad = samples.Max(item => Math.Abs(item.ScheduledLoadKw));
            // The relative term only matters for huge loads: at 500 kW it gives 5e-7, so the 0.001
            // kW floor applies.
            var tolerance = Math.Max(0.001, maximumLoad * 1e-9);
            // Each transition index i marks a sample whose load differs from sample i-1, so the
            // earliest possible value is 1.
            var transitions = Enumerable.Range(1, samples.Length - 1)
                .Where(index => Math.Abs(samples[index].ScheduledLoadKw - samples[index - 1].ScheduledLoadKw) > tolerance)
                .ToArray();
            if (transitions.Length == 0)
            {
                result.Status = "No scheduled load change was found in the selected water-side evidence.";
                return result;
            }

            var groups = GroupConsecutive(transitions);
            for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                var group = groups[groupIndex];
                // The sample just before the first change is the baseline for the event.
                var start = group.first - 1;
                // An event's response runs until the sample before the next group's first change,
                // or to the end of the run for the last group.
                var lastAffected = groupIndex + 1 < groups.Count ? groups[groupIndex + 1].first - 1 : samples.Length - 1;
                if (lastAffected < group.last)
                {
                    continue;
                }

                var before = samples[start];
                var after = samples[group.last];
                var loadDelta = after.ScheduledLoadKw - before.ScheduledLoadKw;
                // A ramp can return to its starting load (for example 100, 120, 100 kW), and a
                // zero net change gives no event.
                if (Math.Abs(loadDelta) <= tolerance)
                {
                    continue;
                }

                // The settled window is the last up to five samples of the affected span, starting
                // no earlier than the stimulus end: group.last 10 and lastAffected 20 give samples
                // 16 to 20, while lastAffected 12 gives 10 to 12.
                var finalWindowCount = Math.Min(5, lastAffected - group.last + 1);
                var finalWindow = samples.Skip(lastAffected - finalWindowCount + 1).Take(finalWindowCount).ToArray();
                var affectedWindow = samples.Skip(group.first).Take(lastAffected - group.first + 1).ToArray();
                // The entering-temperature deadband is a fixed 0.02, while the flow deadband
                // scales to 0.5% of baseline flow with a 0.05 floor, so a baseline of 20 kg/s
                // gives 0.1.
                var enteringDeadband = 0.02;
                var flowDeadband = Math.Max(0.05, Math.Abs(before.EvaporatorFlowKgPerSecond) * 0.005);
                result.Events.Add(new PlantTestThermalEventResult
                {
                    Sequence = result.Events.Count + 1,
                    PhaseId = after.PhaseId,
                    ChangeType = group.first == group.last ? "Step" : "Ramp",
                    StartElapsedSeconds = samples[group.first].ElapsedSeconds,
                    StimulusCompleteElapsedSeconds = after.ElapsedSeconds,
                    LoadBeforeKw = before.ScheduledLoadKw,
                    LoadAfterKw = after.ScheduledLoadKw,
                    EnteringInitialDirection = InitialDirection(samples, group.first, lastAffected, before.EvaporatorEnteringCelsius, loadDelta, enteringDeadband, item => item.EvaporatorEnteringCelsius),
                    FlowInitialDirection = InitialDirection(samples, group.first, lastAffected, before.EvaporatorFlowKgPerSecond, loadDelta, flowDeadband, item => item.EvaporatorFlowKgPerSecond),
                    BaselineEnteringCelsius = before.EvaporatorEnteringCelsius,
                    FinalEnteringCelsius = finalWindow.Average(item => item.EvaporatorEnteringCelsius),
                    BaselineFlowKgPerSecond = before.EvaporatorFlowKgPerSecond,
                    FinalFlowKgPerSecond = finalWindow.Average(item => item.EvaporatorFlowKgPerSecond),
                    PeakRecordedSetpointDeviationKelvin = PeakSetpointDeviation(affectedWindow, item => item.RecordedLeavingCelsius),
                    PeakCandidateSetpointDeviationKelvin = PeakSetpointDeviation(affectedWindow, item => item.CandidateLeavingCelsius),
                    RecordedFinalCapacityErrorKw = finalWindow.Average(item => item.RecordedCapacityKw) - after.ScheduledLoadKw,
                    CandidateFinalCapacityErrorKw = finalWindow.Average(item => item.CandidateCapacityKw) - after.ScheduledLoadKw,
                    StaleSystemSampleCount = affectedWindow.Count(item => item.StalePointCount > 0),
                    ConflictSampleCount = affectedWindow.Count(item => item.ConflictCount > 0),
                    MaximumConflictCount = affectedWindow.Max(item => item.ConflictCount)
                });
            }

            // Succeeded means at least one group gave an event, and the run-level counts are
            // reported either way.
            result.Succeeded = result.Events.Count > 0;
            result.Status = result.Succeeded
                ? $"{result.Events.Count} load-change event(s); {result.StaleSystemSampleCount} run-level stale sample(s), {result.ConflictSampleCount} run-level conflict sample(s), maximum conflict count {result.MaximumConflictCount}. " +
                  "Entering water is the Plant Test's imposed physical-load stimulus; leaving water and calculated capacity are the plant response."
                : "No usable scheduled load-change event was found in the water-side evidence.";
            return result;
        }

        /// <summary>
        /// Leaving setpoint is not checked here; PeakSetpointDeviation filters it per sample.
        /// </summary>
        private static bool IsUsable(PlantTestTuningTrendSample sample) =>
            double.IsFinite(sample.ElapsedSeconds)
            && double.IsFinite(sample.ScheduledLoadKw)
            && double.IsFinite(sample.EvaporatorFlowKgPerSecond)
            && double.IsFinite(sample.EvaporatorEnteringCelsius)
            && double.IsFinite(sample.RecordedLeavingCelsius)
            && double.IsFinite(sample.CandidateLeavingCelsius)
            && double.IsFinite(sample.RecordedCapacityKw)
            && double.IsFinite(sample.CandidateCapacityKw);

        private static double PeakSetpointDeviation(
            IEnumerable<PlantTestTuningTrendSample> samples,
            Func<PlantTestTuningTrendSample, double> leavingSelector)
        {
            var values = samples
                .Where(item => double.IsFinite(item.LeavingSetpointCelsius) && double.IsFinite(leavingSelector(item)))
                .Select(item => Math.Abs(leavingSelector(item) - item.LeavingSetpointCelsius))
                .ToArray();
            // NaN marks a window with no sample that has both a finite setpoint and a finite
            // leaving temperature.
            return values.Length == 0 ? double.NaN : values.Max();
        }

        private static string InitialDirection(
            IReadOnlyList<PlantTestTuningTrendSample> samples,
            int start,
            int end,
            double baseline,
            double loadDelta,
            double deadband,
            Func<PlantTestTuningTrendSample, double> selector)
        {
            // Only the first 10 seconds after the change starts are scanned, cut short by the end
            // of the affected span.
            var limitSeconds = Math.Min(samples[end].ElapsedSeconds, samples[start].ElapsedSeconds + 10.0);
            for (var index = start; index <= end && samples[index].ElapsedSeconds <= limitSeconds; index++)
            {
                var delta = selector(samples[index]) - baseline;
                if (Math.Abs(delta) <= deadband)
                {
                    continue;
                }

                // The first sample outside the deadband decides the result. loadDelta is never
                // zero here, so a load rise from 100 to 150 kW with entering water going from
                // 12.00 to 12.05 gives "Same".
                return Math.Sign(delta) == Math.Sign(loadDelta) ? "Same" : "Opposite";
            }

            return "No movement";
        }

        /// <summary>
        /// The indices must be ascending and non-empty; Analyze returns early when there are no
        /// transitions. For example, [3,4,5,9] becomes (3,5) and (9,9).
        /// </summary>
        private static List<(int first, int last)> GroupConsecutive(IReadOnlyList<int> indices)
        {
            var result = new List<(int first, int last)>();
            var start = indices[0];
            var previous = start;
            for (var index = 1; index < indices.Count; index++)
            {
                if (indices[index] == previous + 1)
                {
                    previous = indices[index];
                }
                else
                {
                    result.Add((start, previous));
                    start = previous = indices[index];
                }
            }

            // The run still open after the loop is added here, so the last group is never lost.
            result.Add((start, previous));
            return result;
        }
    }
}
