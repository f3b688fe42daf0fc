/*
 * Records plant test samples as gzip-compressed, newline-delimited JSON rows, keeping only the
 * channels the plan configures, and packages the result as base64 with a content digest; `Read`
 * validates such a package and streams its samples back. The recorder must be built once per run,
 * fed through `Observe`, then closed with `Complete` or `Dispose`; after the first problem it
 * stops writing and keeps only a reason. `ProjectRunComparisonReport` writes a run comparison as
 * JSON and HTML, and its command-line entry loads a project, compares the retained reference with
 * the latest test, and returns an exit code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class ProjectResultTraceRecorder : IDisposable
{
    /// <summary>
    /// Size caps shared by the recorder and `Read`: 32 MiB of compressed output and 256 MiB of
    /// uncompressed JSON lines, newline bytes included.
    /// </summary>
    internal const int MaximumCompressedBytes = 32 * 1024 * 1024;
    internal const long MaximumExpandedBytes = 256L * 1024 * 1024;
    /// <summary>
    /// The order here must match the `all` array built in `Observe`, because `_indices` uses
    /// positions in this array to pick values; `Discrete` channels are checked by `Read` as
    /// non-negative integers.
    /// </summary>
    internal static readonly ProjectResultChannel[] Channels =
    [
        new("loadPercent", "%", false),
        new("loadKw", "kW", false),
        new("enableRequested", "boolean", true),
        new("chillerReady", "boolean", true),
        new("evaporatorFlow", "kg/s", false),
        new("refrigerantLevel", "%", false),
        new("evaporatorEntering", "°C", false),
        new("evaporatorLeaving", "°C", false),
        new("leavingSetpoint", "°C", false),
        new("condenserFlow", "%", false),
        new("condenserEntering", "°C", false),
        new("condenserLeaving", "°C", false),
        new("ambient", "°C", false),
        new("plantElectricalPower", "kW", false),
        new("compressorElectricalPower", "kW", false),
        new("waterSideCooling", "kW", false),
        new("activeAlarms", "count", true),
        new("stalePoints", "count", true),
        new("ownershipConflicts", "count", true),
        new("runtimeFailedCycles", "count", true),
        new("evaporatorDesignFlowFallback", "boolean", true),
        new("condenserDesignFlowFallback", "boolean", true)
    ];
    /// <summary>
    /// Drops `refrigerantLevel` when the plan maps no refrigerant point, and drops the three
    /// condenser channels whenever the condenser type is not the default value.
    /// </summary>
    internal static string[] ChannelIds(PlantTestPlan plan) => Channels
        .Where(c => c.Id != "refrigerantLevel" || !string.IsNullOrWhiteSpace(plan.PointMappings.RefrigerantLevelPercent))
        .Where(c => plan.CondenserType == default(PlantTestCondenserType) || (c.Id != "condenserFlow" && c.Id != "condenserEntering" && c.Id != "condenserLeaving"))
        .Select(c => c.Id).ToArray();
    private readonly MemoryStream _bytes = new();
    private readonly GZipStream _gzip;
    private readonly ProjectResultTrace _trace = new() { EngineBuildSha256 = PortableReplayRecorder.EngineBuildSha256 };
    private readonly int[] _indices;
    private bool _finished;

    public ProjectResultTraceRecorder(PlantTestPlan plan)
    {
        _trace.ChannelIds = ChannelIds(plan);
        // Maps each kept channel to its position in `Channels`; for example, if `refrigerantLevel`
        // (position 5) is dropped, trace column 5 becomes `evaporatorEntering` with index 6.
        _indices = _trace.ChannelIds.Select(id => Array.FindIndex(Channels, c => c.Id == id)).ToArray();
        // `leaveOpen` keeps `_bytes` readable after `Complete` disposes the gzip stream to flush
        // its trailer.
        _gzip = new GZipStream(_bytes, CompressionLevel.Fastest, leaveOpen: true);
    }

    public void Observe(PlantTestSample sample, double compressorPowerKw, double heatCapacity)
    {
        // Once a reason is set, later samples are ignored, so a trace never has silent gaps; it is
        // either whole or unavailable.
        if (_finished || _trace.UnavailableReason.Length > 0) return;
        // Water-side cooling is derived as flow × heat capacity × (entering − leaving); for
        // example, 10 kg/s × 4.2 × 5 K = 210, which is kW when capacity is in kJ/(kg·K).
        var all = new double[]
        {
            sample.LoadPercent, sample.LoadKw, sample.EnableRequested ? 1 : 0, sample.ChillerReady ? 1 : 0,
            sample.EvaporatorFlowKgPerSecond, sample.RefrigerantLevelPercent, sample.EvaporatorEnteringCelsius,
            sample.EvaporatorLeavingCelsius, sample.LeavingSetpointCelsius, sample.CondenserFlowPercent,
            sample.CondenserEnteringCelsius, sample.CondenserLeavingCelsius, sample.AmbientCelsius,
            sample.MonitoredPowerKw, compressorPowerKw,
            sample.EvaporatorFlowKgPerSecond * heatCapacity * (sample.EvaporatorEnteringCelsius - sample.EvaporatorLeavingCelsius),
            sample.ActiveAlarmCount, sample.StalePointCount, sample.ConflictCount, sample.RuntimeFailedCycles,
            sample.UsedEvaporatorDesignFlowFallback ? 1 : 0, sample.UsedCondenserDesignFlowFallback ? 1 : 0
        };
        var values = _indices.Select(i => all[i]).ToArray();
        if (values.Any(v => !double.IsFinite(v)) || !double.IsFinite(sample.ElapsedSeconds))
        {
            // A result of -1 means every channel value was finite, so the elapsed time was the
            // non-finite input.
            int invalid = Array.FindIndex(values, v => !double.IsFinite(v));
            _trace.UnavailableReason = "The result trace has an unavailable or non-finite measurement: " +
                (invalid >= 0 ? _trace.ChannelIds[invalid] : "elapsed time") + ".";
            return;
        }
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new ProjectResultSample(sample.ElapsedSeconds, sample.PhaseId, values));
            // The +1 counts the newline written after the row; `_bytes.Length` only covers what
            // gzip has flushed so far, so `Complete` checks the final compressed size again.
            if (_trace.ExpandedBytes + bytes.Length + 1 > MaximumExpandedBytes || _bytes.Length > MaximumCompressedBytes)
            {
                _trace.UnavailableReason = "The portable result-trace size limit was reached; use the full evidence bundle.";
                return;
            }
            _gzip.Write(bytes);
            // The newline ends each JSON row, and `Read` splits rows on exactly this byte.
            _gzip.WriteByte((byte)'\n');
            _trace.Samples++;
            _trace.ExpandedBytes += bytes.Length + 1L;
        }
        catch (Exception ex) { _trace.UnavailableReason = "Result capture failed: " + ex.Message; }
    }

    public ProjectResultTrace Complete()
    {
        // Repeated calls, including the one made by `Dispose`, return the same trace without
        // touching the disposed streams.
        if (_finished) return _trace;
        _finished = true;
        try
        {
            // Disposing the gzip stream writes its final block and trailer into `_bytes`; the
            // length check and `ToArray` below need that complete output.
            _gzip.Dispose();
            // A trace with zero samples is reported as unavailable, not as an empty success.
            if (_trace.UnavailableReason.Length == 0 && (_bytes.Length > MaximumCompressedBytes || _trace.Samples == 0))
                _trace.UnavailableReason = "The portable result trace is empty or exceeds its size limit.";
            if (_trace.UnavailableReason.Length == 0)
            {
                _trace.GzipBase64 = Convert.ToBase64String(_bytes.ToArray());
                // The digest is taken over the base64 text itself, which is the same string `Read`
                // hashes and compares.
                _trace.ContentSha256 = ProjectPortableEnvironment.Digest(_trace.GzipBase64);
            }
        }
        catch (Exception ex) { _trace.UnavailableReason = "Result capture could not be completed: " + ex.Message; }
        finally { _bytes.Dispose(); }
        return _trace;
    }
    public void Dispose() => Complete();

    /// <summary>
    /// As an iterator, none of the checks or exceptions below run until the caller starts
    /// enumerating.
    /// </summary>
    internal static IEnumerable<ProjectResultSample> Read(ProjectResultTrace trace, System.Threading.CancellationToken token)
    {
        // The base64 bound is the encoded length of the compressed cap, rounded up to whole groups
        // of four: 3 bytes give (3+2)/3×4 = 4 characters, 4 bytes give 8.
        if (trace.SchemaVersion != "1.0" || trace.UnavailableReason.Length > 0 || trace.Samples < 1 || trace.ExpandedBytes < 1 ||
            trace.ExpandedBytes > MaximumExpandedBytes || trace.ChannelIds == null || trace.ChannelIds.Length < 1 ||
            trace.ChannelIds.Distinct(StringComparer.Ordinal).Count() != trace.ChannelIds.Length ||
            trace.ChannelIds.Any(id => !Channels.Any(c => c.Id == id)) ||
            trace.GzipBase64.Length > (MaximumCompressedBytes + 2L) / 3 * 4 ||
            trace.ContentSha256 != ProjectPortableEnvironment.Digest(trace.GzipBase64))
            throw new InvalidDataException(trace.UnavailableReason.Length > 0 ? trace.UnavailableReason : "Invalid or unsupported portable result trace.");
        using var input = new MemoryStream(Convert.FromBase64String(trace.GzipBase64));
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        // The encoding is set to throw on invalid UTF-8 bytes rather than replace them.
        using var reader = new StreamReader(gzip, new UTF8Encoding(false, true));
        var buffer = new char[4096];
        var line = new StringBuilder();
        long expanded = 0, samples = 0; double previous = -1;
        int n;
        while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            for (int i = 0; i < n; i++)
            {
                // Characters are gathered until a newline; a row longer than 16 × 1024 characters
                // is rejected before it can grow without limit.
                if (buffer[i] != '\n') { line.Append(buffer[i]); if (line.Length <= 16 * 1024) continue; throw new InvalidDataException("Oversized result-trace sample."); }
                // Counts UTF-8 bytes plus the newline, which matches how `Observe` added to
                // `ExpandedBytes`.
                string text = line.ToString(); line.Clear(); expanded += Encoding.UTF8.GetByteCount(text) + 1;
                // Stops as soon as the running totals pass the declared ones, before the row is
                // parsed.
                if (expanded > trace.ExpandedBytes || ++samples > trace.Samples) throw new InvalidDataException("Result trace exceeds its declared size or sample count.");
                var sample = JsonSerializer.Deserialize<ProjectResultSample>(text) ?? throw new InvalidDataException("Empty result-trace sample.");
                // Times must be finite and strictly increasing; `previous` starts at -1, so a
                // first sample at 0 s is accepted but two samples at the same time are not.
                if (!double.IsFinite(sample.Seconds) || sample.Seconds < 0 || sample.Seconds <= previous ||
                    string.IsNullOrWhiteSpace(sample.Phase) || sample.Values == null || sample.Values.Length != trace.ChannelIds.Length ||
                    sample.Values.Any(v => !double.IsFinite(v)))
                    throw new InvalidDataException("Invalid result-trace values or sample ordering.");
                for (int column = 0; column < sample.Values.Length; column++)
                {
                    var channel = Channels.Single(c => c.Id == trace.ChannelIds[column]);
                    double value = sample.Values[column];
                    // Discrete values must be whole and non-negative, and booleans must be 0 or 1;
                    // for example, 3 active alarms passes, but 2 for `chillerReady` throws.
                    if (channel.Discrete && (value < 0 || value != Math.Truncate(value) ||
                        (channel.Unit == "boolean" && value > 1))) throw new InvalidDataException("Invalid discrete result-trace value.");
                }
                previous = sample.Seconds;
                yield return sample;
            }
        }
        // Text left without a closing newline, or totals short of the declared ones, means the
        // stream ended early.
        if (line.Length > 0 || expanded != trace.ExpandedBytes || samples != trace.Samples) throw new InvalidDataException("Truncated result trace.");
    }
}

/// <summary>
/// Turns a finished comparison into files on disk and provides the command-line comparison entry.
/// </summary>
public static class ProjectRunComparisonReport
{
    /// <summary>
    /// Writes `prefix.json` and `prefix.html` and returns the HTML path; existing files are
    /// overwritten.
    /// </summary>
    public static string Save(string prefix, ProjectRunComparison comparison)
    {
        // Every string taken from the comparison goes through this HTML encoder before it is
        // written into the page.
        string E(string value) => System.Net.WebUtility.HtmlEncode(value);
        // Invariant culture keeps the decimal separator fixed as a dot, and G8 limits output to
        // eight significant digits.
        static string N(double value) => value.ToString("G8", System.Globalization.CultureInfo.InvariantCulture);
        // Resolving to a full path ensures `GetDirectoryName` yields a folder even for a bare
        // relative prefix.
        prefix = Path.GetFullPath(prefix);
        Directory.CreateDirectory(Path.GetDirectoryName(prefix)!);
        File.WriteAllText(prefix + ".json", JsonSerializer.Serialize(comparison, new JsonSerializerOptions(PortableReplayRecorder.Json) { WriteIndented = true }));
        var html = new System.Text.StringBuilder("<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>Plant Test comparison</title><style>body{font:16px system-ui;max-width:1200px;margin:32px auto;padding:0 20px;color:#173047}table{border-collapse:collapse;width:100%}th,td{padding:8px;border-bottom:1px solid #ddd;text-align:right}th:first-child,td:first-child{text-align:left}.different{background:#ffe8dd}code{overflow-wrap:anywhere}small{color:#526573}</style>");
        html.Append("<h1>Plant Test comparison: ").Append(E(comparison.Status)).Append("</h1><p>").Append(E(comparison.Detail)).Append("</p>");
        html.Append("<p>Retained reference: <code>").Append(E(comparison.BaselineRunId)).Append("</code> · ").Append(comparison.BaselineOutcome).Append("<br>Latest run: <code>").Append(E(comparison.LatestRunId)).Append("</code> · ").Append(comparison.LatestOutcome).Append("</p>");
        html.Append("<p>").Append(comparison.Samples).Append(" aligned samples. Absolute tolerance ").Append(N(comparison.AbsoluteTolerance)).Append("; relative tolerance ").Append(N(comparison.RelativeTolerance)).Append(". Discrete states and counts must match exactly.</p>");
        html.Append("<p><small>This compares the measurements listed below and acceptance outcomes from two separately recorded tests. Power channels are plant and compressor totals; individual compressor trajectories, detailed building measurements and raw Modbus traffic are outside this comparison. It does not rerun a controller or certify physical accuracy. A matching failed test remains failed. Numerical tolerances are for repeatability, not engineering acceptance. Water-side cooling is calculated from recorded flow, fluid heat capacity and temperature difference; fallback flags are compared separately. Controller identity and internal starting state are not certified by this comparison.</small></p>");
        foreach (string difference in comparison.CriterionDifferences) html.Append("<p class=\"different\">").Append(E(difference)).Append("</p>");
        if (comparison.NotConfiguredChannels.Count > 0)
            html.Append("<p>Not configured in this scenario; excluded from comparison: ").Append(E(string.Join(", ", comparison.NotConfiguredChannels))).Append(".</p>");
        html.Append("<table><tr><th>Measurement</th><th>Unit</th><th>Samples</th><th>Differences</th><th>Max error</th><th>Mean error</th><th>RMSE</th><th>First difference (s)</th></tr>");
        // Rows with the most differences come first, and ties are ordered by channel id with
        // ordinal comparison.
        foreach (var signal in comparison.Signals.OrderByDescending(s => s.Value.Differences).ThenBy(s => s.Key, StringComparer.Ordinal))
        {
            // `Single` throws if a signal key is not a known channel id, and that exception
            // propagates to the caller.
            var v = signal.Value; string unit = ProjectResultTraceRecorder.Channels.Single(c => c.Id == signal.Key).Unit;
            html.Append(v.Differences > 0 ? "<tr class=\"different\">" : "<tr>")
                .Append("<td>").Append(E(signal.Key)).Append("</td><td>").Append(E(unit)).Append("</td><td>").Append(v.Samples).Append("</td><td>").Append(v.Differences)
                .Append("</td><td>").Append(N(v.MaximumAbsoluteError)).Append("</td><td>").Append(N(v.MeanAbsoluteError)).Append("</td><td>").Append(N(v.RootMeanSquareError)).Append("</td><td>")
                .Append(v.FirstDifferenceSeconds.HasValue ? N(v.FirstDifferenceSeconds.Value) : "—").Append("</td></tr>");
        }
        html.Append("</table><p><small>Engine build: <code>").Append(E(comparison.EngineBuildSha256)).Append("</code><br>Reference fingerprint: <code>").Append(E(comparison.BaselineIntegritySha256)).Append("</code><br>Latest-run fingerprint: <code>").Append(E(comparison.LatestIntegritySha256)).Append("</code></small></p></html>");
        File.WriteAllText(prefix + ".html", html.ToString());
        return prefix + ".html";
    }

    /// <summary>
    /// Exit codes are 0 when the runs match, 1 when they differ, and 2 when loading or comparing
    /// fails.
    /// </summary>
    public static int RunCli(string[] args)
    {
        // Returns the argument that follows the first occurrence of the key, or null when the key
        // is absent or is the last argument.
        string? value(string key) { int i = Array.IndexOf(args, key); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }
        string prefix = value("--output-prefix") ?? Path.Combine("Reports", "PlantTestComparison", "Comparison");
        try
        {
            string path = value("--compare-project-tests") ?? throw new ArgumentException("A project filename is required.");
            var project = JsonSerializer.Deserialize<TelteRex.Models.SystemIntegrationProjectPackage>(File.ReadAllText(path), PortableReplayRecorder.Json)!;
            // The retained comparison reference acts as the baseline, and the project's reference
            // test is the latest run.
            var baseline = project.ComparisonReference ?? throw new InvalidDataException("This project has no retained comparison reference distinct from its latest run.");
            var latest = project.ReferenceTest ?? throw new InvalidDataException("This project has no latest reference test.");
            // The default token means the comparison cannot be cancelled.
            var comparison = ProjectRunComparisonService.Compare(baseline, latest, default);
            Save(prefix, comparison);
            Console.WriteLine("Plant Test comparison: " + comparison.Status + ". " + comparison.Detail);
            return comparison.Matched ? 0 : 1;
        }
        catch (Exception ex)
        {
            // The failure text goes beside the report prefix; an error while writing it escapes
            // this handler.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(prefix))!);
            File.WriteAllText(prefix + ".failure.txt", ex.ToString());
            return 2;
        }
    }
}
