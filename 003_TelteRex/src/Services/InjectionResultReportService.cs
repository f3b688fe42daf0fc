/*
 * Turns a finished injection run into an evaluated result and a self-contained HTML report with an
 * inline SVG chart, writing both into the run's folder. Review and Export check an access
 * predicate before and after evaluation. Export then builds the HTML, saves result.json and writes
 * injection-report.html, each through a temp-file-then-move write. SaveResult evaluates and saves
 * the JSON without any access check, and it records file errors on the run instead of throwing.
 * Localized text comes through T, which falls back to the key itself.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class InjectionResultReportService
{
    /// <summary>
    /// One set of options serves both result.json and the definition dump in the HTML: indented
    /// output, with enums written as their names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// The caller's predicate is called again at each check rather than cached, so a loss of access
    /// between steps is caught.
    /// </summary>
    private readonly Func<bool> _hasAccess;
    public InjectionResultReportService(Func<bool> hasAccess) => _hasAccess = hasAccess;
    /// <summary>
    /// A run with no EndReason is treated as still running and refused. The second access check
    /// means access lost during evaluation throws instead of returning the result.
    /// </summary>
    public InjectionEventResult Review(InjectionHistoryRun run)
    {
        DemandAccess();
        if (string.IsNullOrEmpty(run.Metadata.EndReason)) throw new InvalidOperationException(T("Injection_ResultRunning"));
        var result = InjectionResultEvaluator.Evaluate(run);
        DemandAccess();
        return result;
    }
    /// <summary>
    /// Steps run in this order: Review, the folder check, the HTML build (which may read run files
    /// for the chart and hashes), a last access check, then result.json and finally the report. If
    /// the report write fails, result.json has already been replaced. Returns the full path of the
    /// HTML file.
    /// </summary>
    public string Export(InjectionHistoryRun run)
    {
        var result = Review(run);
        if (run.Folder == null) throw new IOException(T("Injection_ResultNoFolder"));
        var html = BuildHtml(run, result);
        DemandAccess();
        SaveJson(run, result);
        var path = Path.Combine(run.Folder, "injection-report.html");
        AtomicWrite(path, html);
        return path;
    }
    private void DemandAccess()
    {
        if (!_hasAccess()) throw new InvalidOperationException(T("Injection_LicenseRequired"));
    }
    /// <summary>
    /// File and permission errors from saving go into run.ResultError, and the evaluated result is
    /// still returned; other exceptions propagate. A run without a folder saves nothing.
    /// </summary>
    internal static InjectionEventResult SaveResult(InjectionHistoryRun run)
    {
        var result = InjectionResultEvaluator.Evaluate(run);
        try { SaveJson(run, result); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { run.ResultError = exception.Message; }
        return result;
    }
    /// <summary>
    /// Does nothing when the run has no folder; Export rejects that case before it gets here.
    /// </summary>
    private static void SaveJson(InjectionHistoryRun run, InjectionEventResult result)
    {
        if (run.Folder != null) AtomicWrite(Path.Combine(run.Folder, "result.json"), JsonSerializer.Serialize(result, JsonOptions));
    }
    /// <summary>
    /// Writes to a unique sibling temp file (path, a dot, 32 hex characters, ".tmp"), then moves it
    /// over the target with overwrite, so the target is replaced in one move rather than written in
    /// place. The finally deletes the temp file only if writing or moving failed; after a
    /// successful move it no longer exists. The output is UTF-8 without a BOM.
    /// </summary>
    private static void AtomicWrite(string path, string content)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, content, new UTF8Encoding(false));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// The default is the key itself, so a missing resource shows the key text, never an empty
    /// string.
    /// </summary>
    internal static string T(string key) => LocalizationResourceHelper.GetString(key, key);
    /// <summary>
    /// The key is built from the enum member's name, so each verdict needs its own resource entry
    /// or the raw key shows.
    /// </summary>
    internal static string Verdict(InjectionVerdict verdict) => T("Injection_Verdict_" + verdict);
    /// <summary>
    /// Returns only the observation-only text when there are no acceptance criteria. Otherwise it
    /// returns four lines joined by "\n": the expected response; the detection point, where the id
    /// is used if the metadata has no name, with its expected value as 1 or 0; the deadline and
    /// protection state; and recovery time plus tolerance with unit, or "not configured". Numbers
    /// keep at most three decimals, so 1.23456 becomes "1.235".
    /// </summary>
    internal static string CriteriaSummary(InjectionHistoryMetadata metadata)
    {
        var definition = metadata.Definition; var criteria = definition.Acceptance;
        if (criteria == null) return T("Injection_ResultObservationOnly");
        var detection = string.IsNullOrEmpty(metadata.DetectionPointName) ? criteria.DetectionPointId : metadata.DetectionPointName;
        return $"{definition.ExpectedResponse}\n" +
               $"{T("Injection_DetectionPoint")}: {detection} = {(criteria.DetectionValue == true ? 1 : 0)}\n" +
               $"{T("Injection_Marker_Deadline")}: {definition.ResponseDeadlineSeconds:0.###} s · {T("Injection_Check_Protection")}: {(criteria.ProtectionState.Length == 0 ? T("Injection_Reason_NotConfigured") : criteria.ProtectionState)}\n" +
               (criteria.RequireRecovery ? $"{T("Injection_Check_Recovery")}: {criteria.RecoverySeconds:0.###} s · {T("Injection_ValueTolerance")}: {criteria.ValueTolerance:0.###} {definition.Unit}" : T("Injection_Reason_NotConfigured"));
    }
    /// <summary>
    /// Formats with the current culture, then HTML-encodes; null becomes "".
    /// </summary>
    private static string H(object? value) => System.Net.WebUtility.HtmlEncode(Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? "");
    /// <summary>
    /// Invariant culture keeps "." as the decimal separator, which the SVG coordinate lists need,
    /// e.g. 12.34567 → "12.346".
    /// </summary>
    private static string N(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Builds one page with embedded CSS. The verdict enum name doubles as a CSS class to colour
    /// headings and cells. Print rules start each section on a new page. All dynamic text passes
    /// through H.
    /// </summary>
    internal static string BuildHtml(InjectionHistoryRun run, InjectionEventResult result)
    {
        var metadata = run.Metadata; var d = metadata.Definition; _ = d.Acceptance!;
        var title = T("Injection_ResultsTitle");
        var html = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>" + H(title) + "</title><style>" +
            "body{font:15px system-ui,sans-serif;color:#172334;max-width:1100px;margin:32px auto;padding:0 20px}h1{font-size:26px}h2{font-size:19px}" +
            "table{border-collapse:collapse;width:100%;margin:16px 0}th,td{border:1px solid #b5c0cd;padding:9px;text-align:left;overflow-wrap:anywhere}pre{white-space:pre-wrap;overflow-wrap:anywhere;background:#f1f5f9;padding:14px}" +
            "svg{width:100%;height:auto}small{color:#425169}.Passed{color:#086741}.Failed{color:#b12521}.Incomplete,.NotExercised{color:#835a0c}@media print{body{margin:0;max-width:none}section{break-before:page}tr,svg{break-inside:avoid}}" +
            "</style></head><body>");
        html.Append("<h1>").Append(H(title)).Append("</h1><h2 class=\"").Append(result.Verdict).Append("\">").Append(H(Verdict(result.Verdict))).Append("</h2>");
        html.Append("<p>").Append(H(T("Injection_ResultBoundary"))).Append("</p><p>").Append(H(metadata.DisplayIdentity())).Append("</p>");
        html.Append("<p style=\"white-space:pre-line\">").Append(H(CriteriaSummary(metadata))).Append("</p>");
        html.Append("<p>").Append(H(T("Injection_Stimulus"))).Append(": ").Append(H(result.Applied ? T("Injection_ResultApplied") : T("Injection_Verdict_NotExercised"))).Append("</p>");
        html.Append("<table><tr><th>").Append(H(T("Injection_ResultCheck"))).Append("</th><th>").Append(H(T("Injection_ResultVerdict"))).Append("</th><th>").Append(H(T("Injection_ResultEvidence"))).Append("</th></tr>");
        // Check and reason names become keys "Injection_Check_…" and "Injection_Reason_…".
        // Observed seconds are added only when present, formatted in the current culture, unlike
        // N.
        foreach (var check in result.Checks) html.Append("<tr><td>").Append(H(T("Injection_Check_" + check.Check))).Append("</td><td class=\"").Append(check.Verdict).Append("\">").Append(H(Verdict(check.Verdict))).Append("</td><td>").Append(H(T("Injection_Reason_" + check.Reason))).Append(check.ObservedSeconds is { } seconds ? " · " + H(seconds.ToString("0.###")) + " s" : "").Append("</td></tr>");
        // Coverage compares samples read with the count stored in the metadata. The "≤ 1 s" text
        // matches the 1-second gap threshold used in Plot.
        html.Append("</table><p>").Append(H(T("Injection_ResultCoverage"))).Append(": ").Append(result.SamplesRead).Append(" / ").Append(metadata.SampleCount).Append(" · ").Append(H(T("Injection_ResultMaxGap"))).Append(": ").Append(N(result.MaximumGapSeconds)).Append(" s (≤ 1 s)</p><p>").Append(H(result.EvidenceError)).Append("</p>");
        html.Append("<section><h2>").Append(H(T("Injection_ResultPlot"))).Append("</h2><p>").Append(H(T("Injection_ResultPlotHelp"))).Append("</p>");
        // File, permission or JSON errors while reading samples replace the chart with their
        // message so the report still builds; other exceptions propagate.
        try { html.Append(Plot(run, result)); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { html.Append("<p>").Append(H(exception.Message)).Append("</p>"); }
        html.Append("</section><section><h2>").Append(H(T("Injection_ResultDefinition"))).Append("</h2><pre>").Append(H(JsonSerializer.Serialize(d, JsonOptions))).Append("</pre><h2>").Append(H(T("Injection_ResultEvidence"))).Append("</h2><pre>");
        html.Append(H($"Run: {metadata.Id}\nUTC: {metadata.StartedUtc:O}\nEnd: {metadata.EndReason}\nEvaluator: {result.SchemaVersion}\nObserved bits: {string.Join(", ", metadata.ObservedBitIds ?? Array.Empty<string>())}\n"));
        // SHA-256 hashes of the raw run files let a reader match the report to them. Missing files
        // are skipped. The hex is uppercase.
        if (run.Folder != null) foreach (var name in new[] { "run.json", "samples.jsonl" })
            {
                var path = Path.Combine(run.Folder, name);
                if (File.Exists(path)) using (var stream = File.OpenRead(path)) html.Append(H(name + " SHA-256: " + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)) + "\n"));
            }
        html.Append("</pre><p>").Append(H(T("Injection_ResultPrint"))).Append("</p></section></body></html>");
        return html.ToString();
    }
    /// <summary>
    /// Draws in a 1000×620 viewBox. Time maps to x from 72 to 942 across span, the larger of the
    /// recorded duration and planned end plus deadline, but at least 1. With span 20, t=5 →
    /// 72+870·5/20 = 289.5. A non-finite span returns no chart.
    /// </summary>
    private static string Plot(InjectionHistoryRun run, InjectionEventResult result)
    {
        var d = run.Metadata.Definition;
        var span = Math.Max(1, Math.Max(run.Metadata.Duration, d.EndSeconds + d.ResponseDeadlineSeconds));
        if (!double.IsFinite(span)) return "";
        double X(double t) => 72 + 870 * t / span;
        // The drawn samples come from the window read, but gaps are found over every sample from
        // ReadAll, so segments crossing a real gap are still left out.
        var samples = run.ReadWindow(0, run.Metadata.Duration, 2400);
        var gaps = new List<(double Start, double End)>(); InjectionHistorySample? previous = null;
        foreach (var sample in run.ReadAll())
        {
            // A gap is any step over 1 s between consecutive samples; samples at 3.0 and 4.5 add
            // (3.0, 4.5).
            if (previous != null && sample.Seconds - previous.Seconds > 1) gaps.Add((previous.Seconds, sample.Seconds));
            previous = sample;
        }
        var b = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 1000 620\" role=\"img\"><rect width=\"1000\" height=\"620\" fill=\"#f7fafc\"/>");
        void Text(double x, double y, string text) => b.Append("<text x=\"").Append(N(x)).Append("\" y=\"").Append(N(y)).Append("\" font-size=\"13\" fill=\"#172334\">").Append(H(text)).Append("</text>");
        Text(20, 24, T("Injection_PlannedStimulus"));
        // The planned trace runs at y=105 until StartSeconds and rises 48 units to 57 along 33
        // eased points over TransitionInSeconds. It holds at 57 until EndSeconds−ReturnSeconds,
        // then eases back to 105.
        var plan = new StringBuilder(); plan.Append(N(X(0)) + ",105 "); plan.Append(N(X(d.StartSeconds)) + ",105 ");
        for (var i = 0; i <= 32; i++) plan.Append(N(X(d.StartSeconds + d.TransitionInSeconds * i / 32)) + ',' + N(105 - 48 * AlarmFaultInjectionTransition.Ease(d.EntryShape, i / 32.0)) + ' ');
        plan.Append(N(X(d.EndSeconds - d.ReturnSeconds)) + ",57 ");
        for (var i = 0; i <= 32; i++) plan.Append(N(X(d.EndSeconds - d.ReturnSeconds + d.ReturnSeconds * i / 32)) + ',' + N(57 + 48 * AlarmFaultInjectionTransition.Ease(d.ReturnShape, i / 32.0)) + ' ');
        b.Append("<polyline fill=\"none\" stroke=\"#8a6315\" stroke-width=\"2\" stroke-dasharray=\"6 4\" points=\"").Append(plan).Append("\"/>");
        Text(20, 155, T("Injection_ActualGraph") + " · " + d.Unit);
        // Model and effective values share one scale taken from their finite min and max. With no
        // values the scale is 0..1, and a flat range is widened by 1 to avoid dividing by zero. Y
        // maps low→310 and high→180; with low 10 and high 20, v=15 → 245.
        var values = samples.SelectMany(s => new double?[] { s.Effective, s.Model }).Where(v => v.HasValue && double.IsFinite(v.Value)).Select(v => v!.Value).ToArray();
        double low = values.Length == 0 ? 0 : values.Min(), high = values.Length == 0 ? 1 : values.Max();
        if (high - low < 1e-9) high = low + 1;
        double Y(double v) => 310 - 130 * (v - low) / (high - low);
        // Draws a segment only where both neighbouring values exist and no gap overlaps them, so a
        // null value or a gap breaks the line. For the AlarmBit kind each segment is a step,
        // horizontal then vertical, instead of a slope.
        void Series(Func<InjectionHistorySample, double?> value, string color)
        {
            InjectionHistorySample? prior = null; double? priorValue = null;
            foreach (var sample in samples)
            {
                var current = value(sample);
                if (current != null && prior != null && priorValue != null && !gaps.Any(g => g.Start < sample.Seconds && g.End > prior.Seconds))
                {
                    var x1 = X(prior.Seconds); var y1 = Y(priorValue.Value); var x2 = X(sample.Seconds); var y2 = Y(current.Value);
                    b.Append("<path fill=\"none\" stroke=\"").Append(color).Append("\" stroke-width=\"1.7\" d=\"M ").Append(N(x1)).Append(' ').Append(N(y1)).Append(" L ").Append(N(x2)).Append(' ').Append(N(d.Kind == AlarmFaultInjectionKind.AlarmBit ? y1 : y2));
                    if (d.Kind == AlarmFaultInjectionKind.AlarmBit) b.Append(" L ").Append(N(x2)).Append(' ').Append(N(y2));
                    b.Append("\"/>");
                }
                prior = sample; priorValue = current;
            }
        }
        // Model is drawn first so the effective line lies on top.
        Series(s => s.Model, "#18854b"); Series(s => s.Effective, "#156cb5");
        Text(12, 184, N(high)); Text(12, 312, N(low));
        b.Append("<path d=\"M72 340 H96\" stroke=\"#156cb5\" stroke-width=\"3\"/>"); Text(103, 345, T("Injection_Effective"));
        b.Append("<path d=\"M360 340 H384\" stroke=\"#18854b\" stroke-width=\"3\"/>"); Text(391, 345, T("Injection_Model"));
        // A bar covers each interval whose earlier sample meets the condition and is skipped
        // across gaps. Width is at least 0.5 so very short intervals stay visible.
        void Track(double y, string label, Func<InjectionHistorySample, bool> active)
        {
            Text(20, y, label);
            for (var index = 1; index < samples.Count; index++)
            {
                var prior = samples[index - 1]; var next = samples[index];
                if (!active(prior) || gaps.Any(g => g.Start < next.Seconds && g.End > prior.Seconds)) continue;
                b.Append("<rect x=\"").Append(N(X(prior.Seconds))).Append("\" y=\"").Append(N(y + 5)).Append("\" width=\"").Append(N(Math.Max(.5, X(next.Seconds) - X(prior.Seconds)))).Append("\" height=\"10\" fill=\"#bd6620\"/>");
            }
        }
        var criteria = d.Acceptance;
        if (criteria != null)
        {
            // Active when the asserted bits' containing the point id equals the expected value.
            // Samples with no AssertedBits count as inactive even when 0 is expected.
            Track(371, T("Injection_Check_Detection") + " · " + (criteria.DetectionValue ? "1" : "0"), s => s.AssertedBits != null && s.AssertedBits.Contains(criteria.DetectionPointId) == criteria.DetectionValue);
            if (criteria.ProtectionState.Length > 0) Track(409, T("Injection_Check_Protection") + " · " + criteria.ProtectionState, s => s.State == criteria.ProtectionState);
        }
        Track(447, T("Injection_Check_Stimulus"), s => s.Owned);
        // Vertical dashed markers show target reached, release (labelled recovery) and deadline =
        // reached + ResponseDeadlineSeconds. Labels sit in fixed rows 18 units apart from y=514,
        // and a missing time leaves its row empty.
        foreach (var (time, label) in new (double?, string)[] { (result.TargetReachedSeconds, "Injection_Marker_TargetReached"), (result.ReleasedSeconds, "Injection_Check_Recovery"), (result.TargetReachedSeconds is { } reached ? reached + d.ResponseDeadlineSeconds : null, "Injection_Marker_Deadline") })
        {
            if (time == null) continue;
            var value = time.Value; b.Append("<path d=\"M ").Append(N(X(value))).Append(" 40 V 470\" stroke=\"#945416\" stroke-dasharray=\"3 4\"/>");
            Text(72, 514 + 18 * Array.IndexOf(new[] { "Injection_Marker_TargetReached", "Injection_Check_Recovery", "Injection_Marker_Deadline" }, label), T(label) + ": " + N(value) + " s");
        }
        // Six axis labels at 0, span/5, …, span.
        for (var i = 0; i <= 5; i++) { var t = span * i / 5; Text(X(t) - 10, 489, N(t) + " s"); }
        Text(72, 600, T("Injection_ResultPlotReduced"));
        return b.Append("</svg>").ToString();
    }
}

internal static class InjectionMetadataDisplay
{
    /// <summary>
    /// Shows local start time in short format, then target and point names, joined by " · ".
    /// </summary>
    internal static string DisplayIdentity(this InjectionHistoryMetadata m) => $"{m.StartedUtc.ToLocalTime():g} · {m.Definition.TargetName} · {m.PointName}";
}
