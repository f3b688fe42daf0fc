/*
 * Decides whether a newly recorded Plant Test reproduces a retained reference run, returning a
 * ProjectRunComparison instead of throwing. Compare first requires both runs to be valid, distinct
 * and complete, and to share the same preparation, scenario, criteria, channels, engine build,
 * sample count and duration. A setup mismatch ends early as Incompatible, while missing or
 * inconsistent data raises InvalidDataException, which ends as Unavailable. It then has
 * CompareCriteria compare the acceptance results, and streams both result traces side by side to
 * build per-channel error statistics.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TelteRex.Models;

namespace TelteRex.Services;

public static class ProjectRunComparisonService
{
    /// <summary>
    /// Every path sets Status to Incompatible, Cancelled, Unavailable, Matched or Different, with
    /// Detail holding the text to show.
    /// </summary>
    public static ProjectRunComparison Compare(
        ProjectReferenceTest baseline,
        ProjectReferenceTest latest,
        CancellationToken token = default)
    {
        // Ids, integrity hashes and outcomes are copied before any check, so even an Unavailable
        // or Cancelled result names both runs.
        var result = new ProjectRunComparison
        {
            BaselineRunId = baseline.RunId,
            LatestRunId = latest.RunId,
            BaselineIntegritySha256 = baseline.IntegritySha256,
            LatestIntegritySha256 = latest.IntegritySha256,
            BaselineOutcome = baseline.Outcome,
            LatestOutcome = latest.Outcome
        };
        try
        {
            token.ThrowIfCancellationRequested();
            foreach (var run in new[] { baseline, latest })
            {
                var error = ProjectReferenceTestService.Validate(run);
                if (error != null)
                {
                    throw new InvalidDataException(error);
                }

                if (!run.Completed || !run.PreparationUnchanged)
                {
                    throw new InvalidDataException(
                        "Both tests must complete with unchanged preparation.");
                }
            }

            // Equal run ids mean the same recording sits on both sides, so the call is rejected
            // rather than reported as a match.
            if (baseline.RunId == latest.RunId)
            {
                throw new InvalidDataException(
                    "Run the Plant Test again before comparing. The baseline and latest run are the same recording.");
            }

            // Different preparation hashes or graph signatures mean the runs measured different
            // setups, so this is reported as Incompatible rather than as an error.
            if (baseline.PreparationSha256 != latest.PreparationSha256
                || baseline.ActiveGraphSignature != latest.ActiveGraphSignature)
            {
                result.Status = "Incompatible";
                result.Detail = "The prepared system or test scenario differs from the retained reference.";
                return result;
            }

            var baselineTrace = baseline.ResultTrace
                ?? throw new InvalidDataException(
                    "The reference predates portable result traces. Record a new test and choose it as the comparison reference.");
            var latestTrace = latest.ResultTrace
                ?? throw new InvalidDataException("The latest test has no portable result trace.");

            // The scenario is restored from the baseline alone. The latest run is held to it by
            // the equal hashes above and the duration, criterion and channel checks below.
            var test = ProjectSystemDesignService.RestoreTest(baseline.TestedProject)
                ?? throw new InvalidDataException("The tested scenario is missing.");
            var plannedDuration = test.Phases.Sum(p => p.DurationSeconds);
            // The 1e-6 s slack absorbs rounding. If the phases sum to 60 s, a recording of
            // 59.9999995 s passes and one of 59.99 s fails.
            if (baseline.DurationSeconds + 0.000001 < plannedDuration
                || latest.DurationSeconds + 0.000001 < plannedDuration)
            {
                throw new InvalidDataException(
                    "The recorded tests do not cover the complete scenario duration.");
            }

            // Ids are sorted ordinally, so the order in which a run stored its criteria does not
            // matter. An id stored twice in a run but configured once makes the sequences differ.
            var configuredCriteria = test.AcceptanceCriteria
                .Where(criterion => criterion.Enabled)
                .Select(criterion => criterion.Id)
                .Order(StringComparer.Ordinal)
                .ToArray();
            if (!configuredCriteria.SequenceEqual(
                    baseline.Criteria.Select(criterion => criterion.Id).Order(StringComparer.Ordinal))
                || !configuredCriteria.SequenceEqual(
                    latest.Criteria.Select(criterion => criterion.Id).Order(StringComparer.Ordinal)))
            {
                throw new InvalidDataException(
                    "The recorded tests do not cover every configured acceptance criterion.");
            }

            // Channel ids are not sorted because trace values are positional: Values[i] belongs to
            // expectedChannels[i] in the loop below.
            var expectedChannels = ProjectResultTraceRecorder.ChannelIds(test);
            if (baselineTrace.ChannelIds is null
                || latestTrace.ChannelIds is null
                || !expectedChannels.SequenceEqual(baselineTrace.ChannelIds)
                || !expectedChannels.SequenceEqual(latestTrace.ChannelIds))
            {
                throw new InvalidDataException(
                    "The result traces do not cover every configured measurement.");
            }

            result.NotConfiguredChannels = ProjectResultTraceRecorder.Channels
                .Select(c => c.Id)
                .Except(expectedChannels)
                .ToList();
            // A blank baseline build hash cannot show that the builds agree, so it ends as
            // Incompatible just as two differing hashes do.
            if (string.IsNullOrWhiteSpace(baselineTrace.EngineBuildSha256)
                || baselineTrace.EngineBuildSha256 != latestTrace.EngineBuildSha256)
            {
                result.Status = "Incompatible";
                result.Detail = "The two tests used different simulation-engine builds.";
                return result;
            }

            result.EngineBuildSha256 = baselineTrace.EngineBuildSha256;

            // A trace whose length differs from its own run's sample count counts as broken data,
            // so it raises an exception rather than giving Incompatible.
            if (baseline.SampleCount != baselineTrace.Samples
                || latest.SampleCount != latestTrace.Samples)
            {
                throw new InvalidDataException(
                    "A result trace does not include every recorded Plant Test sample.");
            }
            // Runs of different length are not stretched or cut to fit. Any difference in count,
            // or a duration difference over 1e-6 s, is Incompatible.
            if (baseline.SampleCount != latest.SampleCount
                || Math.Abs(baseline.DurationSeconds - latest.DurationSeconds) > 0.000001)
            {
                result.Status = "Incompatible";
                result.Detail = "Test duration or sample coverage differs. No resampling or partial matching is used.";
                return result;
            }

            CompareCriteria(baseline, latest, result);

            // Both enumerators are disposed by using on every exit. The baseline trace drives the
            // loop, and the latest trace is advanced once for each baseline sample.
            using var leftStream = ProjectResultTraceRecorder.Read(baselineTrace, token).GetEnumerator();
            using var rightStream = ProjectResultTraceRecorder.Read(latestTrace, token).GetEnumerator();
            // -1 means no sample has been read yet. It survives only for empty traces, and then it
            // fails the end check against any non-negative duration.
            var lastSeconds = -1.0;
            while (leftStream.MoveNext())
            {
                token.ThrowIfCancellationRequested();
                if (!rightStream.MoveNext())
                {
                    throw new InvalidDataException(
                        "The latest result trace ended early.");
                }

                var left = leftStream.Current;
                var right = rightStream.Current;
                // Samples are paired by position only. A time offset over 1e-6 s or a different
                // phase stops the comparison; no nearby sample is searched for.
                if (Math.Abs(left.Seconds - right.Seconds) > 0.000001
                    || left.Phase != right.Phase)
                {
                    result.Status = "Incompatible";
                    result.Detail =
                        $"Sample times or phases differ at {left.Seconds:0.###} s. No samples were realigned.";
                    return result;
                }

                lastSeconds = left.Seconds;
                for (var i = 0; i < left.Values.Length; i++)
                {
                    // Single throws unless exactly one catalogue entry has this id, and that ends
                    // as Unavailable.
                    var channel = ProjectResultTraceRecorder.Channels
                        .Single(c => c.Id == expectedChannels[i]);
                    if (!result.Signals.TryGetValue(channel.Id, out var signal))
                    {
                        result.Signals[channel.Id] = signal = new ReplaySignalComparison();
                    }

                    // A NaN input, or an overflow such as subtracting two huge values of opposite
                    // sign, gives a non-finite error that would corrupt the averages.
                    var error = Math.Abs(left.Values[i] - right.Values[i]);
                    if (!double.IsFinite(error))
                    {
                        throw new InvalidDataException(
                            "Measurement difference exceeds the supported numeric range.");
                    }

                    // Discrete channels must match exactly. For values 200 and 201 on a continuous
                    // channel, the limit is AbsoluteTolerance + RelativeTolerance × 201.
                    var allowed = channel.Discrete
                        ? 0.0
                        : result.AbsoluteTolerance + result.RelativeTolerance
                        * Math.Max(Math.Abs(left.Values[i]), Math.Abs(right.Values[i]));
                    signal.Samples++;
                    // This is a running mean with no stored sum: errors 2 then 4 give 2, then 2 +
                    // (4 − 2)/2 = 3.
                    signal.MeanAbsoluteError += (error - signal.MeanAbsoluteError) / signal.Samples;
                    // The RMS becomes sqrt(old² × (n−1)/n + e²/n), with both terms scaled by the
                    // larger of e and the old RMS so that squaring cannot overflow. Errors 3 then
                    // 4 give 3, then 4 × sqrt(0.28125 + 0.5) ≈ 3.536 = sqrt(12.5). When both are
                    // zero the update is skipped, which avoids dividing by zero.
                    var maximum = Math.Max(error, signal.RootMeanSquareError);
                    if (maximum > 0)
                    {
                        signal.RootMeanSquareError = maximum * Math.Sqrt(
                            Math.Pow(signal.RootMeanSquareError / maximum, 2)
                            * ((signal.Samples - 1.0) / signal.Samples)
                            + Math.Pow(error / maximum, 2) / signal.Samples);
                    }

                    signal.MaximumAbsoluteError = Math.Max(
                        signal.MaximumAbsoluteError, error);
                    // Only errors above the limit count as differences. The ??= operator keeps the
                    // earliest such time.
                    if (error > allowed)
                    {
                        signal.Differences++;
                        signal.FirstDifferenceSeconds ??= left.Seconds;
                    }
                }

                result.Samples++;
            }

            // Coverage is incomplete if the latest trace has samples left over, the paired count
            // differs from SampleCount, or the last time is more than 1e-6 s from the recorded
            // duration.
            if (rightStream.MoveNext()
                || result.Samples != baseline.SampleCount
                || Math.Abs(lastSeconds - baseline.DurationSeconds) > 0.000001)
            {
                throw new InvalidDataException(
                    "Incomplete result-trace duration or coverage.");
            }

            // Samples > 0 matters because All returns true when there are no signals, so without
            // it an empty comparison would match.
            result.Matched = result.Samples > 0
                && result.CriteriaMatched
                && result.Signals.Values.All(s => s.Differences == 0);
            result.Status = result.Matched ? "Matched" : "Different";
            result.Detail = result.Matched
                ? "All compared Plant Test measurements and acceptance outcomes match the retained reference within strict numeric tolerances."
                : "The latest Plant Test differs from the retained reference. Review measured errors and acceptance differences.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any ThrowIfCancellationRequested check is reported as Cancelled
            // rather than Unavailable.
            result.Status = "Cancelled";
            result.Detail = "Plant Test comparison cancelled.";
        }
        catch (Exception ex)
        {
            // All other failures, including the InvalidDataException checks above, are reported
            // with their message.
            result.Status = "Unavailable";
            result.Detail = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Adds a readable line for a changed overall outcome and for each changed criterion.
    /// </summary>
    private static void CompareCriteria(
        ProjectReferenceTest baseline,
        ProjectReferenceTest latest,
        ProjectRunComparison result)
    {
        if (baseline.Outcome != latest.Outcome)
        {
            result.CriterionDifferences.Add(
                $"Overall outcome: {baseline.Outcome} → {latest.Outcome}");
        }

        // ToDictionary throws on a duplicated id, and Compare turns that into Unavailable.
        var left = baseline.Criteria.ToDictionary(c => c.Id, StringComparer.Ordinal);
        var right = latest.Criteria.ToDictionary(c => c.Id, StringComparer.Ordinal);
        // The sorted union visits each id from either run once, so the difference list comes out
        // in a fixed order.
        foreach (var id in left.Keys.Union(right.Keys).Order(StringComparer.Ordinal))
        {
            if (!left.TryGetValue(id, out var oldValue)
                || !right.TryGetValue(id, out var newValue))
            {
                result.CriterionDifferences.Add(
                    $"{id}: criterion missing from one test.");
                continue;
            }

            // Non-finite percentages, negative counts or more passes than evaluations abort the
            // whole comparison.
            if (!double.IsFinite(oldValue.PassPercent)
                || !double.IsFinite(newValue.PassPercent)
                || oldValue.EvaluatedSamples < 0
                || newValue.EvaluatedSamples < 0
                || oldValue.PassedSamples < 0
                || newValue.PassedSamples < 0
                || oldValue.PassedSamples > oldValue.EvaluatedSamples
                || newValue.PassedSamples > newValue.EvaluatedSamples)
            {
                throw new InvalidDataException(
                    "Invalid acceptance measurements.");
            }

            // Only the pass percent gets 1e-6 slack; every other field, including the
            // first-failure time, must be exactly equal.
            if (oldValue.Outcome == newValue.Outcome
                && oldValue.Kind == newValue.Kind
                && oldValue.Severity == newValue.Severity
                && oldValue.EvaluatedSamples == newValue.EvaluatedSamples
                && oldValue.PassedSamples == newValue.PassedSamples
                && Math.Abs(oldValue.PassPercent - newValue.PassPercent) <= 0.000001
                && oldValue.FirstFailureElapsedSeconds
                    == newValue.FirstFailureElapsedSeconds)
            {
                continue;
            }

            result.CriterionDifferences.Add(
                $"{id}: {oldValue.Outcome}, {oldValue.PassedSamples}/{oldValue.EvaluatedSamples} → "
                + $"{newValue.Outcome}, {newValue.PassedSamples}/{newValue.EvaluatedSamples}; "
                + $"first failure {oldValue.FirstFailureElapsedSeconds} → {newValue.FirstFailureElapsedSeconds} s.");
        }

        // The overall-outcome line counts too, so a changed verdict alone makes this false.
        result.CriteriaMatched = result.CriterionDifferences.Count == 0;
    }
}
