/*
 * Renders a self-contained HTML evidence report into a run folder that must already contain
 * schedule.json and observations.jsonl. Write builds one table row per event, lists both artifacts
 * with their SHA-256 digests, and embeds the chart from PowerPlot, which rereads
 * observations.jsonl and keeps only Supply records. Each power series is capped through Append,
 * and X, Y and N turn times and kilowatts into fixed-point SVG coordinates on a 1000×315 canvas.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Writes the offline HTML evidence report of an injection run.</summary>
internal static class PlantInjectionReport
{
    /// <summary>
    /// Reading either artifact throws if it is absent, so report.html is written only once both
    /// exist.
    /// </summary>
    internal static void Write(string folder, IReadOnlyList<CoordinatedInjectionEventState> events)
    {
        // Text fields pass through H so event strings cannot open markup; start and end show at
        // most two decimals, e.g. 12.5–40 s.
        var rows = string.Concat(events.Select(e =>
            $"<tr><td>{H(e.Target)}</td><td>{H(e.Kind)}</td><td>{e.Start:0.##}–{e.End:0.##} s</td><td>{H(e.State)}</td><td>{e.Verdict}</td><td>{H(e.Evidence)}</td></tr>"));
        // Digests cover the exact bytes on disk at report time, so any later edit to an artifact
        // no longer matches the hash printed here.
        var artifacts = string.Concat(new[] { "schedule.json", "observations.jsonl" }.Select(name =>
            $"<li><a href='{name}'>{name}</a> · SHA-256 {Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, name))))}</li>"));

        File.WriteAllText(Path.Combine(folder, "report.html"),
            "<!doctype html><html lang='en'><meta charset='utf-8'><title>Plant Test — injection evidence</title><style>body{font:15px system-ui;margin:32px;color:#162c3d}table{border-collapse:collapse;width:100%}td,th{border:1px solid #b9c9d3;padding:9px;text-align:left}li{overflow-wrap:anywhere}h1{color:#006e86}svg{width:100%;max-height:320px}@media print{tr,svg{break-inside:avoid}}</style>" +
            "<h1>Plant Test — alarm/fault injection results</h1><p>Local simulator evidence. A requested or applied fault alone cannot pass. Required skipped events, missing response criteria, missing observations and interrupted recovery remain incomplete. Load-test criteria retain their own verdicts.</p>" +
            PowerPlot(folder, events) +
            "<table><thead><tr><th>Equipment</th><th>Scenario</th><th>Defined window</th><th>Execution</th><th>Verdict</th><th>Observed criteria</th></tr></thead><tbody>" + rows + "</tbody></table>" +
            "<h2>Replay and provenance</h2><p>The frozen schedule includes occurrence decisions, seeds and power profiles. Raw observations retain actual boundaries, response samples, supply state, graph output and per-request transport decisions. Per-point event folders include full raw histories and verdict JSON; select a recorded point event in the shared Actual execution graph to export its detailed response report.</p><ul>" + artifacts + "</ul></html>");
    }

    private static string PowerPlot(string folder, IReadOnlyList<CoordinatedInjectionEventState> events)
    {
        // Starts at one second so the time axis never divides by zero when no sample has a
        // positive elapsed time.
        double duration = 1;
        var grid = new List<(double Time, double Kw)>();
        var backup = new List<(double Time, double Kw)>();
        var total = new List<(double Time, double Kw)>();
        int rejected = 0;
        foreach (var line in File.ReadLines(Path.Combine(folder, "observations.jsonl")))
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.GetProperty("kind").GetString() != "Supply") continue;
            var data = root.GetProperty("data");
            // Duration grows from every Supply record, including ones rejected below, so the axis
            // spans the whole recorded run.
            double time = data.GetProperty("elapsed").GetDouble(); duration = Math.Max(duration, time);
            // A sample counts only when both grid and backup totals are JSON numbers; anything
            // else is tallied rather than read as zero.
            if (!data.TryGetProperty("totals", out var totals) || totals.ValueKind != JsonValueKind.Object ||
                !totals.TryGetProperty("GridInputKw", out var gridKw) || gridKw.ValueKind != JsonValueKind.Number ||
                !totals.TryGetProperty("BackupInputKw", out var backupKw) || backupKw.ValueKind != JsonValueKind.Number)
            { rejected++; continue; }
            double gridInput = gridKw.GetDouble();
            double backupInput = backupKw.GetDouble();
            Append(grid, time, gridInput); Append(backup, time, backupInput);
            Append(total, time, gridInput + backupInput);
        }
        if (total.Count == 0) return "<p>No complete power measurement was available; missing telemetry is not zero input.</p>";
        // Any rejected sample replaces the chart with a notice, so a curve is drawn only when
        // every Supply record was complete.
        if (rejected > 0) return $"<p>Power evidence contains {rejected} unavailable samples. A continuous power curve is not drawn across missing observations. Inspect the known values and gaps in observations.jsonl.</p>";
        // The vertical scale is at least 1 kW, which keeps Y finite when every input is zero.
        double maximum = Math.Max(1, total.Max(p => p.Kw));
        // Only events with a recorded actual start get a marker, drawn across the plot height from
        // y 45 to 265.
        string injections = string.Concat(events.Where(e => e.ActualStartSeconds.HasValue).Select(e =>
            $"<line x1='{X(e.ActualStartSeconds.Value)}' x2='{X(e.ActualStartSeconds.Value)}' y1='45' y2='265' stroke='#b56a00' stroke-dasharray='3 4'/><title>{WebUtility.HtmlEncode(e.Target)}</title>"));
        return $"<h2>Actual electrical input</h2><p>Monotonic live seconds, including pauses. Total input = grid + backup; backup is already included. Orange markers show actual injection starts. {rejected} unavailable samples were omitted; raw values remain in observations.jsonl.</p><svg viewBox='0 0 1000 315' role='img' aria-label='Recorded electrical input'><path d='M55 45V265H945' fill='none' stroke='#627888'/><text x='3' y='48'>{N(maximum)} kW</text><text x='40' y='286'>0 s</text><text x='870' y='286'>{N(duration)} s</text>{injections}<polyline points='{Points(total)}' fill='none' stroke='#163e69' stroke-width='2'/><polyline points='{Points(grid)}' fill='none' stroke='#008c9d' stroke-width='2'/><polyline points='{Points(backup)}' fill='none' stroke='#9b5292' stroke-width='2'/><text x='170' y='309' fill='#163e69'>Total input</text><text x='410' y='309' fill='#008c9d'>Grid input</text><text x='640' y='309' fill='#9b5292'>Backup input</text></svg>";

        string Points(IEnumerable<(double Time, double Kw)> series) => string.Join(" ", series.Select(p => $"{X(p.Time)},{Y(p.Kw)}"));
        // Maps 0 s to x 55 and the full duration to x 945; in a 600 s run, t = 300 lands at x 500.
        string X(double t) => N(55 + t / duration * 890);
        // Maps 0 kW to y 265 and the maximum to y 55, so higher power sits nearer the top of SVG's
        // downward y axis.
        string Y(double kw) => N(265 - kw / maximum * 210);
    }

    internal static string H(string s) => WebUtility.HtmlEncode(s);

    // Keeps artifacts and browser work bounded without dropping local extrema from a multi-hour campaign.
    internal static void Append(List<(double Time, double Kw)> series, double t, double value)
    {
        series.Add((t, value));
        if (series.Count < 4800) return;
        // Reduces each run of 8 consecutive points to its first, lowest, highest and last, with
        // duplicates removed and time order kept; 4800 points become at most 2400, so the series
        // grows back from half the cap or less.
        var reduced = series.Chunk(8)
            .SelectMany(group => new[] { group[0], group.MinBy(p => p.Kw), group.MaxBy(p => p.Kw), group[^1] }.Distinct().OrderBy(p => p.Time))
            .ToArray();
        // Rebuilds the caller's list in place, because PowerPlot keeps using the same grid, backup
        // and total lists.
        series.Clear(); series.AddRange(reduced);
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator a period, which SVG coordinates need whatever
    /// the machine locale.
    /// </summary>
    internal static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
