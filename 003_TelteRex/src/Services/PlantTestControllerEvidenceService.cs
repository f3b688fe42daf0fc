/*
 * Pulls one compiled graph input out of an evidence bundle's replay frames and lines it up with a
 * tuning trend so the command's behaviour can be judged against the scheduled load. Build reads
 * the manifest and has three artifacts checked against it, then reads the graph, the plan and the
 * frames. It lists every input node found in the frames and picks one. Its values are then joined
 * to trend samples by elapsed time, summarized for the whole run, cut into one window per load
 * event and thinned for display. Summarize and Event both use Statistics, so run totals and
 * per-event figures are computed the same way. Most data problems come back as a result with
 * Succeeded false rather than as an exception.
 */
using System.IO;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Reads one compiled graph input (normally the external controller's capacity command) from the
/// hashed replay inputs of an evidence bundle and lines it up with the tuning trend: who wrote it,
/// with what quality and ownership, and how the command answered each load change.
/// </summary>
public sealed class PlantTestControllerEvidenceService
{
    /// <summary>
    /// Reduce keeps up to three points per chunk, so it sizes each chunk from a third of this cap.
    /// </summary>
    private const int MaximumTrendPoints = 1200;
    /// <summary>A command move below this share of the event's total move is not yet a response.</summary>
    private const double DeadBandFraction = 0.02;

    /// <summary>
    /// A null trend throws. Path.GetFullPath runs before the try, so a bad evidenceDirectory also
    /// reaches the caller as an exception, not as a failed result.
    /// </summary>
    public PlantTestControllerTrendResult Build(string evidenceDirectory, PlantTestTuningTrendResult trend,
        IReadOnlyList<PlantTestResponseEventResult> events, string? preferredNodeId)
    {
        ArgumentNullException.ThrowIfNull(trend);
        // The result is created first so every failure path returns it with the resolved directory
        // and any fields already filled.
        var result = new PlantTestControllerTrendResult { EvidenceDirectory = Path.GetFullPath(evidenceDirectory) };
        try
        {
            var root = result.EvidenceDirectory;
            var manifest = PlantTestTuningJobFileStore.Read<PlantTestEvidenceManifest>(Path.Combine(root, "evidence-manifest.json"));
            // All three artifacts are checked against the manifest before any of them is
            // deserialized.
            PlantTestTuningTrendService.VerifyArtifact(root, manifest, "replay-inputs.jsonl");
            PlantTestTuningTrendService.VerifyArtifact(root, manifest, "active-graph.json");
            PlantTestTuningTrendService.VerifyArtifact(root, manifest, "plan.modbustest");
            var graph = PlantTestTuningJobFileStore.Read<VisualIntegrationGraphDocument>(Path.Combine(root, "active-graph.json"));
            var plan = PlantTestTuningJobFileStore.Read<PlantTestPlan>(Path.Combine(root, "plan.modbustest"));
            // Blank lines are skipped and lines that deserialize to null are dropped. A malformed
            // line throws JsonException, which the catch below turns into a failed result for the
            // whole build.
            var frames = File.ReadLines(Path.Combine(root, "replay-inputs.jsonl")).Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => System.Text.Json.JsonSerializer.Deserialize<PlantTestReplayFrame>(line, PlantTestTuningJobFileStore.JsonOptions))
                .Where(frame => frame is not null).Select(frame => frame!).ToList();
            result.SourceFrameCount = frames.Count;
            // Graph lookup is ordinal and case-sensitive. Node ids must be unique, because
            // ToDictionary throws on a duplicate key.
            var nodes = graph.Nodes.ToDictionary(node => node.Id, StringComparer.Ordinal);
            // Ids are deduplicated ignoring case, keeping the first spelling seen, then sorted
            // ordinally. This keeps AvailableInputs in a fixed order, which matters for the
            // fallback to its first entry.
            foreach (var nodeId in frames.SelectMany(frame => frame.Inputs.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.Ordinal))
            {
                // Each listed id came from some frame's keys, so values holds at least one entry
                // and the GoodQualityPercent division below cannot divide by zero.
                var values = frames.Where(frame => frame.Inputs.ContainsKey(nodeId)).Select(frame => frame.Inputs[nodeId]).ToList();
                nodes.TryGetValue(nodeId, out var node);
                // The unit is the first non-blank UnitId among the recorded values, then the graph
                // node's unit, then an empty string.
                var unit = values.Select(value => value.UnitId).FirstOrDefault(id => !string.IsNullOrWhiteSpace(id)) ?? node?.UnitId ?? string.Empty;
                result.AvailableInputs.Add(new PlantTestControllerInputOption
                {
                    NodeId = nodeId,
                    DisplayName = node?.DisplayName ?? nodeId,
                    SystemPointId = node?.SystemPointId ?? string.Empty,
                    UnitId = unit,
                    SampleCount = values.Count,
                    GoodQualityPercent = values.Count(value => value.Quality == SystemPointQuality.Good) * 100.0 / values.Count,
                    Writers = Join(values.Select(value => value.Writer)),
                    Sources = Join(values.Select(value => value.Source)),
                    // A percent input written from outside the Plant Test is most likely the
                    // controller's capacity command.
                    IsLikelyCommand = string.Equals(unit, "percent", StringComparison.OrdinalIgnoreCase)
                        && values.Any(value => !string.IsNullOrWhiteSpace(value.Writer) && value.Source != "PlantTest")
                });
            }
            // This case is reached when there are no frames or when no frame carries any inputs.
            if (result.AvailableInputs.Count == 0) return Failed(result, "The replay inputs hold no compiled controller input.");
            // Selection order is: an exact ordinal match of preferredNodeId, then the first input
            // flagged IsLikelyCommand in sorted order, then the first input. A null or unknown
            // preferred id falls through.
            var selected = result.AvailableInputs.FirstOrDefault(item => string.Equals(item.NodeId, preferredNodeId, StringComparison.Ordinal))
                ?? result.AvailableInputs.FirstOrDefault(item => item.IsLikelyCommand) ?? result.AvailableInputs[0];
            result.SelectedNodeId = selected.NodeId;
            result.SelectedDisplayName = selected.DisplayName;
            result.UnitId = selected.UnitId;
            // Only percent inputs are treated as normalized. For any other unit, CommandPercent,
            // CommandCapacityKw and the final-command fields stay at zero or unset.
            result.IsNormalized = string.Equals(selected.UnitId, "percent", StringComparison.OrdinalIgnoreCase);

            // AnalysisSamples are used when present, otherwise Samples. Samples are keyed by exact
            // ElapsedSeconds and the last sample wins a duplicate time. A frame only aligns when
            // its elapsed time equals a trend key exactly.
            var trendByElapsed = (trend.AnalysisSamples.Count > 0 ? trend.AnalysisSamples : trend.Samples)
                .GroupBy(sample => sample.ElapsedSeconds).ToDictionary(group => group.Key, group => group.Last());
            var samples = new List<PlantTestControllerTrendSample>();
            foreach (var frame in frames)
            {
                // A frame is skipped if it lacks the selected node, has no exactly matching trend
                // time, or holds a NaN or infinite value.
                if (!frame.Inputs.TryGetValue(selected.NodeId, out var value) || !trendByElapsed.TryGetValue(frame.ElapsedSeconds, out var aligned)
                    || !double.IsFinite(value.Value)) continue;
                // The plan's full-load capacity is what converts a percent command into kW.
                samples.Add(Sample(frame, value, aligned, result.IsNormalized, plan.Design.FullLoadCapacityKw));
            }
            if (samples.Count == 0) return Failed(result, $"{selected.DisplayName} has no frame aligned with the tuning trend.");
            Summarize(samples, result);
            // Each event's window runs from its start up to the next event's start, and the last
            // event's window is open-ended. With starts at 100 and 250, the windows are [100, 250)
            // and [250, end]. The windows assume events arrive in ascending start order. The last
            // sample before the start serves as the event's baseline.
            result.Events = events.Select((item, index) => Event(item, samples.Where(sample => sample.ElapsedSeconds >= item.StartElapsedSeconds
                && (index + 1 >= events.Count || sample.ElapsedSeconds < events[index + 1].StartElapsedSeconds)).ToList(),
                samples.LastOrDefault(sample => sample.ElapsedSeconds < item.StartElapsedSeconds), result.IsNormalized, plan.Design.FullLoadCapacityKw)).ToList();
            // Thinning happens after the event analysis, so events use every aligned sample.
            result.Samples = Reduce(samples);
            result.Succeeded = true;
            result.Status = $"{samples.Count} aligned controller-input samples · {result.GoodQualityPercent:0.#}% good · {result.Events.Count} load event(s).";
            return result;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // Only I/O, invalid-data, JSON and access exceptions become a failed result; any other
            // exception propagates.
            return Failed(result, exception.Message);
        }
    }

    /// <summary>
    /// Keeps at most 1200 points: evenly split chunks each keep their first, last and largest
    /// candidate-capacity error sample.
    /// </summary>
    public static List<PlantTestControllerTrendSample> Reduce(IReadOnlyList<PlantTestControllerTrendSample> source)
    {
        // At or under the cap, a copy is returned unchanged.
        if (source.Count <= MaximumTrendPoints) return source.ToList();
        // For 5000 samples, 5000 / 400 = 12.5, so chunks of 13. That gives 385 chunks and at most
        // 1155 points.
        var chunk = (int)Math.Ceiling(source.Count / (MaximumTrendPoints / 3.0));
        // Keying by source index keeps time order and collapses duplicates when the first, extreme
        // and last entries of a chunk are the same sample.
        var selected = new SortedDictionary<int, PlantTestControllerTrendSample>();
        // The error is how far the candidate capacity sits from the scheduled load, in kW.
        static double Error(PlantTestControllerTrendSample sample) => Math.Abs(sample.CandidateCapacityKw - sample.ScheduledLoadKw);
        for (var start = 0; start < source.Count; start += chunk)
        {
            var end = Math.Min(source.Count, start + chunk);
            var extreme = start;
            // The strict comparison keeps the earliest sample when errors tie.
            for (var i = start + 1; i < end; i++) if (Error(source[i]) > Error(source[extreme])) extreme = i;
            selected[start] = source[start];
            selected[extreme] = source[extreme];
            selected[end - 1] = source[end - 1];
        }
        // Take acts as a final cap on the merged set.
        return selected.Values.Take(MaximumTrendPoints).ToList();
    }

    /// <summary>
    /// Builds one aligned row. With no ownership snapshot, the ownership text fields are empty and
    /// the claim-derived counts fall back to zero or false.
    /// </summary>
    private static PlantTestControllerTrendSample Sample(PlantTestReplayFrame frame, PlantTestReplaySignalValue value,
        PlantTestTuningTrendSample aligned, bool normalized, double designCapacityKw)
    {
        var ownership = value.Ownership;
        var claims = ownership?.Claims ?? [];
        return new PlantTestControllerTrendSample
        {
            ElapsedSeconds = frame.ElapsedSeconds,
            PhaseId = frame.PhaseId,
            ScheduledLoadPercent = aligned.ScheduledLoadPercent,
            ScheduledLoadKw = aligned.ScheduledLoadKw,
            Writer = value.Writer ?? string.Empty,
            Source = value.Source ?? string.Empty,
            OwnershipTarget = ownership?.Target ?? string.Empty,
            RequestedWriteMask = ownership?.RequestedWriteMaskText ?? string.Empty,
            ResolvedOwners = string.Join(", ", claims.Where(claim => claim.ResolvedWriteMask != 0).Select(claim => claim.OwnerId)),
            OwnershipClaims = string.Join("; ", claims.Select(claim => $"{claim.OwnerId} ({claim.OwnerKind}, priority {claim.Priority}, 0x{claim.ResolvedWriteMask:X4})")),
            OwnershipSignature = ownership is null ? string.Empty
                : ownership.Target + "|" + string.Join(",", claims.Select(claim => $"{claim.OwnerId}:{claim.ResolvedWriteMask:X4}")),
            CommandValue = value.Value,
            CommandPercent = normalized ? value.Value : 0,
            CommandCapacityKw = normalized ? value.Value / 100 * designCapacityKw : 0,
            RecordedCapacityKw = aligned.RecordedCapacityKw,
            CandidateCapacityKw = aligned.CandidateCapacityKw,
            Quality = value.Quality,
            StalePointCount = aligned.StalePointCount,
            ConflictCount = aligned.ConflictCount,
            HasOwnershipSnapshot = ownership is not null,
            HighestResolvedPriority = claims.Where(claim => claim.ResolvedWriteMask != 0).Select(claim => claim.Priority).DefaultIfEmpty().Max(),
            RelevantClaimCount = claims.Count(claim => claim.RelevantWriteMask != 0),
            HasSupersededClaim = claims.Any(claim => claim.IsSuperseded)
        };
    }

    /// <summary>
    /// Copies the run-wide figures onto the result. Writers and Sources are taken directly from the
    /// samples because WindowStatistics does not carry them.
    /// </summary>
    private static void Summarize(IReadOnlyList<PlantTestControllerTrendSample> samples, PlantTestControllerTrendResult result)
    {
        var stats = Statistics(samples);
        result.GoodQualityPercent = stats.GoodQualityPercent;
        result.WriterChangeCount = stats.WriterChangeCount;
        result.StaleSystemSampleCount = stats.StaleSampleCount;
        result.ConflictSampleCount = stats.ConflictSampleCount;
        result.MaximumConflictCount = stats.MaximumConflictCount;
        result.Writers = Join(samples.Select(sample => sample.Writer));
        result.Sources = Join(samples.Select(sample => sample.Source));
        result.OwnershipCapturedPercent = stats.OwnershipCapturedPercent;
        result.OwnershipChangeCount = stats.OwnershipChangeCount;
        result.ResolvedOwners = stats.ResolvedOwners;
        result.OwnershipScopes = stats.OwnershipScopes;
        result.SupersededClaimSampleCount = stats.SupersededSampleCount;
        result.MaximumRelevantClaimCount = stats.MaximumRelevantClaimCount;
    }

    /// <summary>
    /// One shape is shared by the run summary and every event window.
    /// </summary>
    private sealed record WindowStatistics(double GoodQualityPercent, int WriterChangeCount, int StaleSampleCount, int ConflictSampleCount,
        int MaximumConflictCount, double OwnershipCapturedPercent, int OwnershipChangeCount, string ResolvedOwners, string OwnershipScopes,
        int SupersededSampleCount, int MaximumRelevantClaimCount);

    private static WindowStatistics Statistics(IReadOnlyList<PlantTestControllerTrendSample> samples)
    {
        // Counts adjacent pairs whose keys differ. For writers A, A, B, A this gives 2. An empty
        // or single-sample list gives 0.
        static int Changes(IReadOnlyList<PlantTestControllerTrendSample> items, Func<PlantTestControllerTrendSample, string> key)
            => Enumerable.Range(1, Math.Max(0, items.Count - 1)).Count(i => !string.Equals(key(items[i]), key(items[i - 1]), StringComparison.Ordinal));
        // A floor of 1 keeps an empty window from dividing by zero, so its percentages come out as
        // 0.
        var count = Math.Max(1, samples.Count);
        return new WindowStatistics(
            samples.Count(sample => sample.Quality == SystemPointQuality.Good) * 100.0 / count,
            Changes(samples, sample => sample.Writer),
            samples.Count(sample => sample.StalePointCount > 0),
            samples.Count(sample => sample.ConflictCount > 0),
            samples.Select(sample => sample.ConflictCount).DefaultIfEmpty().Max(),
            samples.Count(sample => sample.HasOwnershipSnapshot) * 100.0 / count,
            Changes(samples, sample => sample.OwnershipSignature),
            Join(samples.SelectMany(sample => sample.ResolvedOwners.Split(", ", StringSplitOptions.RemoveEmptyEntries))),
            Join(samples.Select(sample => sample.OwnershipTarget)),
            samples.Count(sample => sample.HasSupersededClaim),
            samples.Select(sample => sample.RelevantClaimCount).DefaultIfEmpty().Max());
    }

    /// <summary>
    /// The command's answer to one load change: dead time until it leaves the dead band, and the
    /// times to cover 63% and 90% of its total move, measured from the event start.
    /// </summary>
    private static PlantTestControllerEventResult Event(PlantTestResponseEventResult source, IReadOnlyList<PlantTestControllerTrendSample> window,
        PlantTestControllerTrendSample? before, bool normalized, double designCapacityKw)
    {
        // Statistics and event metadata are filled in even when the window is empty.
        var stats = Statistics(window);
        // Load kW becomes a percent of design capacity, or 0 when no design capacity is set.
        double Percent(double kw) => designCapacityKw > 0 ? kw * 100 / designCapacityKw : 0;
        var result = new PlantTestControllerEventResult
        {
            Sequence = source.Sequence,
            PhaseId = source.PhaseId,
            ChangeType = source.ChangeType,
            StartElapsedSeconds = source.StartElapsedSeconds,
            LoadBeforePercent = Percent(source.LoadBeforeKw),
            LoadAfterPercent = Percent(source.LoadAfterKw),
            RequiredDirection = source.RequiredDirection,
            InitialDirection = "No movement",
            RecordedCapacityTime90Seconds = source.RecordedTime90Seconds,
            CandidateCapacityTime90Seconds = source.CandidateTime90Seconds,
            GoodQualityPercent = stats.GoodQualityPercent,
            WriterChangeCount = stats.WriterChangeCount,
            StaleSystemSampleCount = stats.StaleSampleCount,
            ConflictSampleCount = stats.ConflictSampleCount,
            MaximumConflictCount = stats.MaximumConflictCount,
            Writers = Join(window.Select(sample => sample.Writer)),
            ResolvedOwners = stats.ResolvedOwners,
            OwnershipScopes = stats.OwnershipScopes,
            OwnershipCapturedPercent = stats.OwnershipCapturedPercent,
            OwnershipChangeCount = stats.OwnershipChangeCount,
            OwnershipClaims = Join(window.Select(sample => sample.OwnershipClaims)),
            SupersededClaimSampleCount = stats.SupersededSampleCount,
            MaximumRelevantClaimCount = stats.MaximumRelevantClaimCount
        };
        if (window.Count == 0) return result;
        // The baseline is the last sample before the event, or the window's first sample when none
        // precedes it.
        var start = (before ?? window[0]).CommandValue;
        // The final value is the average of up to the last five samples, which damps noise at the
        // end of the window.
        var final = window.TakeLast(5).Average(sample => sample.CommandValue);
        var move = final - start;
        if (normalized)
        {
            result.FinalCommandPercent = final;
            // A positive value means the command ended above the new load percent.
            result.FinalTrackingErrorPercent = final - result.LoadAfterPercent;
        }
        // Example: a start of 40 and a final value of 60 give a move of 20 and a band of 0.4, so
        // the first sample beyond 40 ± 0.4 counts as the response.
        var band = Math.Abs(move) * DeadBandFraction;
        // When the move is zero the band is also zero. The 1e-9 floor stops an exact repeat of the
        // start value from counting as movement.
        var first = window.FirstOrDefault(sample => Math.Abs(sample.CommandValue - start) > band && Math.Abs(sample.CommandValue - start) > 1e-9);
        if (first is null) return result;
        // The first move out of the dead band is "Same" when it follows the load change.
        result.InitialDirection = Math.Sign(first.CommandValue - start) == Math.Sign(source.LoadAfterKw - source.LoadBeforeKw) ? "Same" : "Opposite";
        // Dead time is measured from the event start to the first sample outside the band.
        result.DeadTimeSeconds = first.ElapsedSeconds - source.StartElapsedSeconds;
        // Progress is the share of the total move covered so far. Dividing by a negative move
        // keeps downward moves positive. Example: with start 40 and move 20, the 63% time is the
        // first sample at 52.6 or above. The result is null when the move is negligible or the
        // fraction is never reached.
        double? Reached(double fraction) => Math.Abs(move) <= 1e-9 ? null
            : window.FirstOrDefault(sample => (sample.CommandValue - start) / move >= fraction)?.ElapsedSeconds - source.StartElapsedSeconds;
        result.Time63Seconds = Reached(0.63);
        result.Time90Seconds = Reached(0.9);
        return result;
    }

    /// <summary>
    /// Drops blank values, removes ordinal duplicates and sorts ordinally, so the text is the same
    /// whatever the input order.
    /// </summary>
    private static string Join(IEnumerable<string?> values)
        => string.Join(", ", values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal));

    /// <summary>
    /// Marks the same instance as failed and returns it, keeping any fields already set.
    /// </summary>
    private static PlantTestControllerTrendResult Failed(PlantTestControllerTrendResult result, string status)
    {
        result.Succeeded = false;
        result.Status = status;
        return result;
    }
}
