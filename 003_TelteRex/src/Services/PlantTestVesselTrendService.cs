/*
 * Reads a JSON-lines signal catalog into frames of good, finite values, finds every signal id
 * ending in "/level" and pairs each with the mass-flow-in, mass-flow-out and optional
 * boundary-residual signals under the same prefix. Build lists each such vessel as an option and
 * picks one: the requested id, else the first with samples, else the first. Evaluate then counts
 * boundary and direction mismatches on that series, and Reduce thins it for display. The result
 * object is filled in place, so a failed result still carries what was set before the failure,
 * with Succeeded false and the reason in Status.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Reads the refrigerant-vessel signals of an evidence bundle's keyed signal catalog: level, inlet
/// and outlet mass flow and, for stateful vessels, the boundary residual. It checks that the level
/// moves with the net mass flow and that a full or empty vessel is drained or filled.
/// </summary>
public sealed class PlantTestVesselTrendService
{
    /// <summary>
    /// Reduce divides this cap by three because each chunk can keep up to three points.
    /// </summary>
    private const int MaximumTrendPoints = 1200;
    /// <summary>A level this close to 0 or 100% counts as resting on the vessel boundary.</summary>
    private const double SaturationBandPercent = 0.05;
    /// <summary>Net flows and level steps smaller than these are noise for the direction checks.</summary>
    private const double FlowThresholdKgPerSecond = 0.001;
    /// <summary>
    /// A step no larger than this counts as no movement, and Evaluate scores such a step as a
    /// mismatch.
    /// </summary>
    private const double LevelStepThresholdPercent = 1e-6;

    public PlantTestVesselTrendResult Build(string evidenceDirectory, string? preferredSignalId)
    {
        // Set first so the resolved directory is reported even when a later step fails.
        var result = new PlantTestVesselTrendResult { EvidenceDirectory = Path.GetFullPath(evidenceDirectory) };
        try
        {
            var path = Path.Combine(result.EvidenceDirectory, "keyed-signals.jsonl");
            if (!File.Exists(path)) return Failed(result, "The evidence holds no keyed system signal catalog.");
            var frames = ReadFrames(path);
            // Ids are gathered from every frame, made distinct and sorted case-insensitively, so
            // vessels[0] and the option order are stable; Distinct keeps the first spelling seen.
            var vessels = frames.SelectMany(frame => frame.Values.Keys).Where(id => id.EndsWith("/level", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
            if (vessels.Count == 0) return Failed(result, "The evidence holds no canonical refrigerant-vessel level signal.");
            // Each vessel's series is built once and reused for its option, for selection and for
            // evaluation.
            var series = vessels.ToDictionary(id => id, id => Series(frames, id), StringComparer.OrdinalIgnoreCase);
            foreach (var id in vessels)
            {
                var samples = series[id];
                // HasMassFlowBalance is true exactly when the series is non-empty, because Series
                // keeps only frames that have both flows; the display name is the first non-blank
                // one across frames, else the id.
                result.AvailableVessels.Add(new PlantTestVesselTrendOption
                {
                    SignalId = id,
                    DisplayName = frames.Select(frame => frame.Names.GetValueOrDefault(id)).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? id,
                    HasMassFlowBalance = samples.Count > 0,
                    HasBoundaryResidual = samples.Any(sample => sample.BoundaryResidualKg is not null),
                    GoodSampleCount = samples.Count,
                    SaturationPercent = SaturationPercent(samples)
                });
            }
            // A null or unknown preferred id matches nothing, so the first vessel with samples
            // wins; if no vessel has any, vessels[0] is chosen and then fails the count check
            // below.
            var selected = vessels.FirstOrDefault(id => string.Equals(id, preferredSignalId, StringComparison.OrdinalIgnoreCase))
                ?? vessels.FirstOrDefault(id => series[id].Count > 0) ?? vessels[0];
            // Plain equality is enough here because option ids are the very strings taken from
            // vessels.
            var option = result.AvailableVessels.First(item => item.SignalId == selected);
            result.SelectedSignalId = selected;
            result.SelectedDisplayName = option.DisplayName;
            var trend = series[selected];
            result.SourceSampleCount = trend.Count;
            // SourceSampleCount is already set, so a failed selection still reports zero samples.
            if (trend.Count == 0) return Failed(result, $"{option.DisplayName} has no good level sample with both inlet and outlet mass flow.");
            // Evaluate sees the full series, so the counts cover every sample and not only the
            // reduced points.
            Evaluate(trend, result);
            result.Samples = Reduce(trend);
            result.Succeeded = true;
            result.Status = $"{trend.Count} vessel samples · {result.SaturationPercent:0.#}% at a boundary · {result.ResponsiveDirectionMismatchCount} of {result.ResponsiveDirectionEvaluationCount} level step(s) against the net flow.";
            return result;
        }
        catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only the listed exception types become a failed result; any other exception
            // propagates to the caller.
            return Failed(result, exception.Message);
        }
    }

    /// <summary>
    /// Keeps at most 1200 points: evenly split chunks each keep their first, last and largest
    /// net-flow sample, so filling and draining peaks stay visible.
    /// </summary>
    public static List<PlantTestVesselTrendSample> Reduce(IReadOnlyList<PlantTestVesselTrendSample> source)
    {
        if (source.Count <= MaximumTrendPoints) return source.ToList();
        // Chunks are sized so that at most 400 exist; e.g. 5000 samples gives ceil(5000 / 400) =
        // 13 per chunk, 385 chunks and at most 1155 points.
        var chunk = (int)Math.Ceiling(source.Count / (MaximumTrendPoints / 3.0));
        // Keyed by source index, so a chunk whose peak is also its first or last point stores it
        // once, and the values come out in time order.
        var selected = new SortedDictionary<int, PlantTestVesselTrendSample>();
        for (var start = 0; start < source.Count; start += chunk)
        {
            var end = Math.Min(source.Count, start + chunk);
            var extreme = start;
            for (var i = start + 1; i < end; i++)
                if (Math.Abs(source[i].NetMassFlowKgPerSecond) > Math.Abs(source[extreme].NetMassFlowKgPerSecond)) extreme = i;
            selected[start] = source[start];
            selected[extreme] = source[extreme];
            selected[end - 1] = source[end - 1];
        }
        // The Take only guards the cap; the chunk sizing already keeps the count below it.
        return selected.Values.Take(MaximumTrendPoints).ToList();
    }

    private static void Evaluate(IReadOnlyList<PlantTestVesselTrendSample> samples, PlantTestVesselTrendResult result)
    {
        result.SaturationPercent = SaturationPercent(samples);
        foreach (var sample in samples)
        {
            // A full vessel should drain and an empty one fill; a flow pushing further into the
            // boundary is a mismatch.
            if (sample.LevelPercent >= 100 - SaturationBandPercent && sample.NetMassFlowKgPerSecond > FlowThresholdKgPerSecond) result.HighLevelDrainMismatchCount++;
            if (sample.LevelPercent <= SaturationBandPercent && sample.NetMassFlowKgPerSecond < -FlowThresholdKgPerSecond) result.LowLevelFillMismatchCount++;
        }
        // Each pair compares the previous sample's net flow with the level step that follows it;
        // pairs are skipped when that flow is within noise or either end is saturated.
        for (var i = 1; i < samples.Count; i++)
        {
            var previous = samples[i - 1];
            var current = samples[i];
            if (Math.Abs(previous.NetMassFlowKgPerSecond) <= FlowThresholdKgPerSecond || Saturated(previous) || Saturated(current)) continue;
            var step = current.LevelPercent - previous.LevelPercent;
            result.ResponsiveDirectionEvaluationCount++;
            // Away from the boundaries the level must follow the sign of the net flow.
            if (Math.Abs(step) <= LevelStepThresholdPercent || Math.Sign(step) != Math.Sign(previous.NetMassFlowKgPerSecond)) result.ResponsiveDirectionMismatchCount++;
        }
        var residuals = samples.Where(sample => sample.BoundaryResidualKg is not null).Select(sample => sample.BoundaryResidualKg!.Value).ToList();
        result.HasBoundaryResidual = residuals.Count > 0;
        // The change is the largest absolute drift from the first residual; residuals 2.0, 2.3 and
        // 1.6 give max(0, 0.3, 0.4) = 0.4 kg.
        result.MaximumBoundaryResidualChangeKg = residuals.Count == 0 ? 0 : residuals.Max(value => Math.Abs(value - residuals[0]));
    }

    private static bool Saturated(PlantTestVesselTrendSample sample)
        => sample.LevelPercent <= SaturationBandPercent || sample.LevelPercent >= 100 - SaturationBandPercent;

    /// <summary>
    /// A share of the given samples; 3 saturated out of 40 gives 7.5, and an empty list gives 0.
    /// </summary>
    private static double SaturationPercent(IReadOnlyList<PlantTestVesselTrendSample> samples)
        => samples.Count == 0 ? 0 : samples.Count(Saturated) * 100.0 / samples.Count;

    /// <summary>Samples where the level and both flows are good and finite; the residual is optional.</summary>
    private static List<PlantTestVesselTrendSample> Series(IReadOnlyList<Frame> frames, string levelId)
    {
        // Strips "level" but keeps the slash, so "a/b/level" gives the stem "a/b/"; frame
        // dictionaries ignore case, so sibling lookups match any casing.
        var stem = levelId[..^"level".Length];
        var output = new List<PlantTestVesselTrendSample>();
        foreach (var frame in frames)
        {
            // A frame is skipped when any of the three signals is absent, including when
            // ReadFrames dropped it as not good or not finite.
            if (!frame.Values.TryGetValue(levelId, out var level) || !frame.Values.TryGetValue(stem + "mass-flow-in", out var inflow)
                || !frame.Values.TryGetValue(stem + "mass-flow-out", out var outflow)) continue;
            output.Add(new PlantTestVesselTrendSample
            {
                ElapsedSeconds = frame.ElapsedSeconds,
                LevelPercent = level,
                MassFlowInKgPerSecond = inflow,
                MassFlowOutKgPerSecond = outflow,
                NetMassFlowKgPerSecond = inflow - outflow,
                BoundaryResidualKg = frame.Values.TryGetValue(stem + "boundary-residual", out var residual) ? residual : null
            });
        }
        return output;
    }

    /// <summary>
    /// Values holds only good, finite readings; Names holds display names whatever their quality.
    /// </summary>
    private sealed record Frame(double ElapsedSeconds, Dictionary<string, double> Values, Dictionary<string, string> Names);

    /// <summary>One frame per catalog line holding only good, finite numeric signals.</summary>
    private static List<Frame> ReadFrames(string path)
    {
        var frames = new List<Frame>();
        foreach (var line in File.ReadLines(path).Where(item => !string.IsNullOrWhiteSpace(item)))
        {
            // Each line is parsed on its own, and a malformed line throws JsonException, which
            // fails the whole Build.
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // Lines without a numeric ElapsedSeconds are dropped rather than given a time.
            if (!root.TryGetProperty("ElapsedSeconds", out var elapsedElement) || !elapsedElement.TryGetDouble(out var elapsed)) continue;
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("Signals", out var signals) && signals.ValueKind == JsonValueKind.Array)
            {
                foreach (var signal in signals.EnumerateArray())
                {
                    var id = signal.TryGetProperty("SignalId", out var idElement) ? idElement.GetString() : null;
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    // The name is recorded even for readings of bad quality; a later entry with
                    // the same id overwrites an earlier one.
                    if (signal.TryGetProperty("DisplayName", out var name)) names[id] = name.GetString() ?? id;
                    // Quality is compared as text with the enum member name, ignoring case, so
                    // only a value written as "Good" passes.
                    var good = signal.TryGetProperty("Quality", out var quality) && string.Equals(quality.ToString(), nameof(SystemPointQuality.Good), StringComparison.OrdinalIgnoreCase);
                    if (good && signal.TryGetProperty("Value", out var value) && Number(value) is { } number) values[id] = number;
                }
            }
            frames.Add(new Frame(elapsed, values, names));
        }
        return frames;
    }

    /// <summary>
    /// Numbers and invariant-culture numeric strings must be finite; true and false become 1 and 0;
    /// any other kind yields null and the reading is dropped.
    /// </summary>
    private static double? Number(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number when value.TryGetDouble(out var number) && double.IsFinite(number) => number,
        JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed) => parsed,
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        _ => null
    };

    private static PlantTestVesselTrendResult Failed(PlantTestVesselTrendResult result, string status)
    {
        result.Succeeded = false;
        result.Status = status;
        return result;
    }
}
