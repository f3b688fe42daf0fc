/*
 * Compares a candidate tuning's replayed evaporator leaving-water temperature and capacity with
 * the recorded test run over elapsed time. Build checks the SHA-256 hashes of the samples and plan
 * against the evidence manifest, then reads the plan and replays the run with the candidate's
 * parameter overrides. It then joins each CSV row to the candidate output with the same elapsed
 * seconds. Joined rows become samples holding recorded and candidate capacity. The full list is
 * kept for analysis, and a reduced list is kept for plotting. Any exception inside the main steps
 * becomes a failed result carrying the exception message.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class PlantTestTuningTrendService
{
    /// <summary>
    /// Reduce returns every sample when there are this many or fewer.
    /// </summary>
    private const int MaximumTrendPoints = 1200;
    /// <summary>
    /// Fewer aligned samples than this makes Build fail instead of plotting.
    /// </summary>
    private const int MinimumTrendPoints = 8;
    /// <summary>
    /// Shared by Read, so manifest and plan JSON match property names case-insensitively and accept
    /// enums written as strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    private readonly PlantTestReplayService _replay;
    public PlantTestTuningTrendService(PlantTestReplayService replay) => _replay = replay ?? throw new ArgumentNullException(nameof(replay));

    public PlantTestTuningTrendResult Build(string evidenceDirectory, PlantTestTuningCandidateResult candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Path resolution sits outside the try, so a null or invalid directory throws to the
        // caller instead of returning a failed result.
        var root = Path.GetFullPath(evidenceDirectory); var result = new PlantTestTuningTrendResult { EvidenceDirectory = root, CandidateName = candidate.Name };
        try
        {
            var manifest = Read<PlantTestEvidenceManifest>(root, "evidence-manifest.json");
            // Hashes are checked before the plan is parsed, so a plan that does not match the
            // manifest is never used.
            VerifyArtifact(root, manifest, "samples.csv"); VerifyArtifact(root, manifest, "plan.modbustest");
            var plan = Read<PlantTestPlan>(root, "plan.modbustest");
            result.FluidHeatCapacityKjPerKgK = plan.Fluid.HeatCapacityKjPerKgK;
            // A duplicate ParameterId makes ToDictionary throw, which the catch turns into a
            // failed result.
            var overrides = candidate.ParameterValues.ToDictionary(static item => item.ParameterId, static item => item.CandidateValue, StringComparer.Ordinal);
            var replay = _replay.Replay(root, overrides, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { plan.PointMappings.EvaporatorLeavingTemperature });
            if (!replay.Succeeded || !replay.OutputSeries.TryGetValue(plan.PointMappings.EvaporatorLeavingTemperature, out var output)) return Failed(result, "Candidate replay could not provide leaving-water output. " + replay.Status);
            // Only good-quality finite values are kept, and for a repeated elapsed time the last
            // one wins. Keys are exact doubles, so a CSV row aligns only when its ElapsedSeconds
            // parses to the identical value.
            var candidateLeavingByElapsed = output.Where(static item => item.Quality == SystemPointQuality.Good && double.IsFinite(item.Value)).GroupBy(static item => item.ElapsedSeconds).ToDictionary(static group => group.Key, static group => group.Last().Value);
            var samples = ReadSamples(Path.Combine(root, "samples.csv"), plan.Fluid.HeatCapacityKjPerKgK, candidateLeavingByElapsed);
            result.SourceSampleCount = samples.Count;
            if (samples.Count < MinimumTrendPoints) return Failed(result, $"Only {samples.Count} usable aligned samples were found; at least {MinimumTrendPoints} are required for a time-response plot.");
            result.AnalysisSamples = samples; result.Samples = Reduce(samples); result.Succeeded = true; result.Status = result.Samples.Count == samples.Count ? $"{samples.Count} aligned samples plotted." : $"{samples.Count} aligned samples reduced deterministically to {result.Samples.Count} review points.";
        }
        catch (Exception exception) { return Failed(result, exception.Message); }
        return result;
    }

    private static List<PlantTestTuningTrendSample> ReadSamples(string path, double heatCapacity, IReadOnlyDictionary<double, double> candidateLeavingByElapsed)
    {
        var output = new List<PlantTestTuningTrendSample>();
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8);
        // Maps each header name to its column index. A repeated column name throws, and an empty
        // file yields no rows.
        var header = ParseCsv(reader.ReadLine() ?? string.Empty).Select(static (name, index) => (name, index)).ToDictionary(static item => item.name, static item => item.index, StringComparer.OrdinalIgnoreCase);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Text gives an empty string for a missing column or a short row, which Number then
            // turns into NaN.
            var fields = ParseCsv(line); string Text(string name) => header.TryGetValue(name, out var i) && i < fields.Count ? fields[i] : string.Empty;
            double Number(string name) => double.TryParse(Text(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
            // Rounds the value, clamps negatives to 0, and treats a non-finite value as 0.
            int Count(string name) { var value = Number(name); return double.IsFinite(value) ? Math.Max(0, (int)Math.Round(value)) : 0; }
            var elapsed = Number("ElapsedSeconds"); var loadPercent = Number("LoadPercent"); var loadKw = Number("LoadKw"); var flowPercent = Number("EvaporatorFlowPercent");
            var flow = Number("EvaporatorFlowKgPerSecond"); var entering = Number("EvaporatorEnteringCelsius"); var leaving = Number("EvaporatorLeavingCelsius"); var setpoint = Number("LeavingSetpointCelsius");
            // Load percent, flow percent and setpoint may stay NaN. A row is dropped only when a
            // field used for capacity is missing or the candidate has no value at that elapsed
            // time.
            if (!double.IsFinite(elapsed) || !double.IsFinite(loadKw) || !double.IsFinite(flow) || !double.IsFinite(entering) || !double.IsFinite(leaving) || !candidateLeavingByElapsed.TryGetValue(elapsed, out var candidateLeaving)) continue;
            // Capacity is flow times heat capacity times the temperature drop. For example, 10
            // kg/s × 4.18 × (12 − 7) gives 209 kW recorded, and a candidate leaving temperature of
            // 7.5 gives 188.1 kW.
            var recordedCapacity = flow * heatCapacity * (entering - leaving); var candidateCapacity = flow * heatCapacity * (entering - candidateLeaving);
            if (!double.IsFinite(recordedCapacity) || !double.IsFinite(candidateCapacity)) continue;
            // CandidateErrorKw compares candidate capacity with the scheduled load. For example,
            // 188.1 − 200 gives −11.9 kW.
            output.Add(new PlantTestTuningTrendSample { ElapsedSeconds = elapsed, PhaseId = Text("PhaseId"), ScheduledLoadPercent = loadPercent, ScheduledLoadKw = loadKw, EvaporatorFlowPercent = flowPercent, EvaporatorFlowKgPerSecond = flow, EvaporatorEnteringCelsius = entering, LeavingSetpointCelsius = setpoint, RecordedCapacityKw = recordedCapacity, CandidateCapacityKw = candidateCapacity, CandidateErrorKw = candidateCapacity - loadKw, RecordedLeavingCelsius = leaving, CandidateLeavingCelsius = candidateLeaving, StalePointCount = Count("StalePointCount"), ConflictCount = Count("ConflictCount") });
        }
        return output;
    }

    internal static List<PlantTestTuningTrendSample> Reduce(IReadOnlyList<PlantTestTuningTrendSample> source)
    {
        if (source.Count <= MaximumTrendPoints) return source.ToList();
        // With 2000 samples, chunk = ceil(2000/400) = 5, giving at most 400 chunks. Keying by
        // index keeps time order and merges repeated picks.
        const int complete = 400; var chunk = (int)Math.Ceiling(source.Count / (double)complete); var selected = new SortedDictionary<int, PlantTestTuningTrendSample>();
        for (var start = 0; start < source.Count; start += chunk)
        {
            var end = Math.Min(source.Count, start + chunk); var extreme = start;
            // The strict comparison keeps the earliest sample when error magnitudes tie.
            for (var i = start + 1; i < end; i++) if (Math.Abs(source[i].CandidateErrorKw) > Math.Abs(source[extreme].CandidateErrorKw)) extreme = i;
            // Each chunk adds its first sample, its largest-error sample and its last sample, so
            // at most 1200 points result.
            selected[start] = source[start]; selected[extreme] = source[extreme]; selected[end - 1] = source[end - 1];
        }
        return selected.Values.Take(MaximumTrendPoints).ToList();
    }

    internal static void VerifyArtifact(string root, PlantTestEvidenceManifest manifest, string name)
    {
        // SingleOrDefault also throws if two entries share the name case-insensitively.
        var artifact = manifest.Artifacts.SingleOrDefault(item => string.Equals(item.RelativePath, name, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("Evidence manifest does not contain a hashed '" + name + "' artifact.");
        // Only the hash length is checked here. Its content is compared below.
        if (artifact.Sha256.Length != 64) throw new InvalidDataException("Evidence manifest does not contain a hashed '" + name + "' artifact.");
        using var stream = File.OpenRead(Path.Combine(root, name));
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), artifact.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Evidence artifact '" + name + "' does not match its recorded SHA-256 hash.");
    }
    /// <summary>
    /// A double quote toggles quoted mode, a doubled quote inside quotes adds a literal quote, and
    /// a comma outside quotes ends a field. Fields are not trimmed. For example, a,"b,""c""" gives
    /// a and b,"c".
    /// </summary>
    internal static List<string> ParseCsv(string line) { var output = new List<string>(); var value = new StringBuilder(); var quoted = false; for (var i = 0; i < line.Length; i++) { var c = line[i]; if (c == '"') { if (quoted && i + 1 < line.Length && line[i + 1] == '"') { value.Append('"'); i++; } else quoted = !quoted; } else if (c == ',' && !quoted) { output.Add(value.ToString()); value.Clear(); } else value.Append(c); } output.Add(value.ToString()); return output; }
    /// <summary>
    /// JSON that deserializes to null is reported as an invalid artifact.
    /// </summary>
    private static T Read<T>(string root, string name) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(root, name)), JsonOptions) ?? throw new InvalidDataException("Evidence artifact '" + name + "' is empty or invalid.");
    /// <summary>
    /// Mutates and returns the same result, so values set before the failure, such as
    /// SourceSampleCount, stay in place.
    /// </summary>
    private static PlantTestTuningTrendResult Failed(PlantTestTuningTrendResult result, string message) { result.Succeeded = false; result.Status = message; return result; }
}
