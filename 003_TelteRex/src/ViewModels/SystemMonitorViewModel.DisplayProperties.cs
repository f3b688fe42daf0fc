/*
 * Supplies the display side of the system monitor: it maps the chart scrollbar to a pan offset,
 * groups channels for the sidebar, renders the workspace as a standalone HTML report with inline
 * SVG charts, and exposes localized status texts and brushes. Setting ScrollPosition updates
 * PanOffsetSec and IsLiveMode, rebuilds everything, then raises RequestTimeAxisRebuild. The report
 * walks the upper and lower plots, takes each signal's axis from WorkspaceRangeFor, and draws the
 * samples reduced over the workspace window. Most text properties resolve a resource key with an
 * English fallback and rank the primary compressor's fault, alarm and demand state to choose
 * wording and colour.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public partial class SystemMonitorViewModel : ViewModelBase
{
    /// <summary>
    /// Raised by the ScrollPosition setter only after RebuildAll has run, so subscribers rebuild
    /// the time axis against the new pan offset.
    /// </summary>
    public event Action? RequestTimeAxisRebuild;

    public double ScrollPosition
    {
        // Scroll position runs opposite to the pan offset, so the live edge is the right end of
        // the scrollbar: with MaxPanOffsetSec 600 and PanOffsetSec 100 this returns 500, and at
        // pan 0 it returns 600.
        get => Math.Max(0, MaxPanOffsetSec - PanOffsetSec);
        set
        {
            double newPan = Math.Max(0, MaxPanOffsetSec - value);
            // Moves under 0.05 s are ignored so tiny scroll jitter does not trigger a full
            // rebuild.
            if (Math.Abs(newPan - PanOffsetSec) < 0.05) return;

            PanOffsetSec = newPan;
            // Within one second of the live edge the view snaps to live mode and the pan is reset
            // to exactly 0.
            IsLiveMode = PanOffsetSec < 1.0;
            if (IsLiveMode) PanOffsetSec = 0;

            RebuildAll();
            RequestTimeAxisRebuild?.Invoke();
        }
    }

    /// <summary>
    /// Builds new group objects on every read; a group with no entry in _groupExpanded is shown
    /// expanded, otherwise the stored flag decides.
    /// </summary>
    public IEnumerable<ChannelGroupVm> GroupedChannels =>
        AvailableChannels.GroupBy(c => c.GroupName)
            .Select(g =>
            {
                _groupExpanded.TryGetValue(g.Key, out var expanded);
                return new ChannelGroupVm { Key = g.Key, Channels = g.ToList(), IsExpanded = !_groupExpanded.ContainsKey(g.Key) || expanded };
            });

    /// <summary>
    /// Returns one self-contained HTML string; every text value passes through Esc before it is
    /// inserted into markup.
    /// </summary>
    internal string BuildWorkspaceReport()
    {
        StringBuilder html = new StringBuilder("<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><title>Control Monitor report</title><style>body{font:15px system-ui;max-width:1180px;margin:32px auto;color:#172735;padding:20px}h1{font-size:28px}table{width:100%;border-collapse:collapse;margin:16px 0}th,td{padding:8px;text-align:left;border-bottom:1px solid #dce3ea}svg{width:100%;background:#f5f8fb;border:1px solid #dce3ea}small{color:#536777}@media print{body{margin:0}section{break-inside:avoid}}</style>");
        html.Append($"<h1>Control Monitor · {Esc(TestSessionName)}</h1><p>{Esc(WorkspaceHistoryLabel)} · {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p><p>{Esc(WorkspacePhase)}<br>{Esc(WorkspaceProtection)}<br>{Esc(WorkspaceInjection)}</p>");
        html.Append("<p><strong>Observed behavior; acceptance not evaluated.</strong> These are local samples, not proof of external-controller receipt. Charts cover the displayed time window; native values and independent axes are retained. Missing values break the curves.</p>");
        // Links to the session files appear only when a recording directory is set; the status is
        // Recording while active, otherwise Incomplete or Completed depending on
        // _workspaceRecordingIncomplete.
        if (!string.IsNullOrEmpty(_workspaceRecordingDirectory))
            html.Append($"<p>Session: {(IsTestSessionActive ? "Recording" : _workspaceRecordingIncomplete ? "Incomplete" : "Completed")} · <a href=\"samples.jsonl\">Full session observations</a> · <a href=\"session.json\">Session details</a></p>");
        foreach (MonitorWorkspacePlot plot in new[] { UpperPlot, LowerPlot })
        {
            html.Append($"<section><h2>{Esc(plot.Title)}</h2><svg viewBox=\"0 0 1100 300\" role=\"img\" aria-label=\"{Esc(plot.Title)}\">");
            var signals = plot.Visible.ToArray();
            // Reserves a 70 px axis column per visible signal, with at least one column when
            // nothing is visible: three signals give left = 210 and a plot width of 1080 - 210 =
            // 870.
            double left = Math.Max(1, signals.Length) * 70;
            html.Append(CultureInfo.InvariantCulture, $"<defs><clipPath id=\"plot{plot.Number}\"><rect x=\"{left}\" y=\"20\" width=\"{1080 - left}\" height=\"245\"/></clipPath></defs>");
            for (int col = 0; col < signals.Length; col++)
            {
                var signal = signals[col];
                // A solid colour brush prints as #AARRGGBB, nine characters; the alpha pair is
                // dropped to leave an SVG-friendly #RRGGBB.
                string color = MonitorPresentation.SignalBrush(signal.Color, System.Windows.Media.Brushes.Black).ToString();
                if (color.Length == 9) color = "#" + color.Substring(3);
                var (min, max) = WorkspaceRangeFor(plot, signal);
                // Signals are stacked so their bands do not overlap fully: the total shift is (n -
                // 1) times WorkspaceSeparation, capped at 85.75, and each band is 245 minus that
                // shift tall.
                double offset = Math.Min(Math.Max(0, signals.Length - 1) * WorkspaceSeparation, 85.75);
                double stackOrder = signals.Length > 1 ? offset * col / (signals.Length - 1) : 0;
                // With three signals and a shift of 60, column 0 spans y 20 to 205 and column 2
                // spans y 80 to 265.
                double top = 20 + stackOrder, bottom = 265 - offset + stackOrder;
                // The clip id combines the plot number and column, so the two plots in one
                // document never share an id.
                html.Append(CultureInfo.InvariantCulture, $"<defs><clipPath id=\"signal{plot.Number}-{col}\"><rect x=\"{left}\" y=\"{top}\" width=\"{1080 - left}\" height=\"{bottom - top}\"/></clipPath></defs>");
                html.Append(CultureInfo.InvariantCulture, $"<path d=\"M {col * 70 + 60} {top} V {bottom}\" stroke=\"{color}\"/>");
                // Five labels run from max at the top of the band to min at the bottom, in equal
                // steps of (max - min) / 4.
                for (int tick = 0; tick <= 4; tick++) html.Append(CultureInfo.InvariantCulture, $"<text x=\"{col * 70 + 3}\" y=\"{top + 5 + tick * (bottom - top) / 4}\" font-size=\"11\" fill=\"{color}\">{Esc(signal.Format(max - tick * (max - min) / 4))}</text>");
                // Samples are reduced over the workspace window with 900 passed as the point
                // budget.
                var samples = MonitorTrendData.Reduce(signal.Samples, WorkspaceStart, WorkspaceEnd, 900);
                // gap actually means a subpath is open; a non-finite value clears it so the next
                // finite point starts a new subpath with M, which breaks the curve.
                bool gap = false; double gapY = 0;
                var data = new StringBuilder();
                foreach (var sample in samples)
                {
                    if (!double.IsFinite(sample.Value)) { gap = false; continue; }
                    // Time maps to pixels through TimeWindowSeconds: a sample halfway through the
                    // window lands halfway across the plot width.
                    double x = left + (sample.Time - WorkspaceStart) / TimeWindowSeconds * (1080 - left);
                    // The clamp keeps path coordinates bounded when a value lies far outside the
                    // axis range; the signal's clip path hides anything beyond its band.
                    double y = Math.Clamp(bottom - (sample.Value - min) / (max - min) * (bottom - top), -1000000, 1000000);
                    // Discrete signals are drawn as steps: a horizontal segment at the previous y
                    // to the new x, then the vertical move to the new y.
                    if (gap && signal.Discrete) data.Append(CultureInfo.InvariantCulture, $" L{x:0.##},{gapY:0.##}");
                    data.Append(CultureInfo.InvariantCulture, $" {(gap ? 'L' : 'M')}{x:0.##},{y:0.##}"); gap = true; gapY = y;
                }
                html.Append($"<path clip-path=\"url(#signal{plot.Number}-{col})\" d=\"{data}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"1.8\"/>");
            }
            // Five time labels, at 0, 1/4, 1/2, 3/4 and the full window, each offset from
            // WorkspaceStart and shown with one decimal.
            for (int tick = 0; tick <= 4; tick++) html.Append(CultureInfo.InvariantCulture, $"<text x=\"{left + tick * (1080 - left) / 4}\" y=\"290\" font-size=\"11\" text-anchor=\"middle\">{WorkspaceStart + TimeWindowSeconds * tick / 4:0.0}s</text>");
            html.Append("</svg><table><tr><th>Signal</th><th>Unit</th><th>Y range</th><th>Cursor / latest</th><th>Quality</th><th>Protection limits</th></tr>");
            foreach (var signal in signals)
            {
                var (min, max) = WorkspaceRangeFor(plot, signal);
                // Each limit is rendered as label, formatted value and display unit, joined with
                // semicolons.
                html.Append($"<tr><td>{Esc(signal.Name)}</td><td>{Esc(signal.DisplayUnit)}</td><td>{Esc(signal.Format(min))} – {Esc(signal.Format(max))}</td><td>{Esc(signal.Readout)}</td><td>{Esc(signal.Quality)}</td><td>{Esc(string.Join("; ", signal.Limits.Select(l => l.Label + ": " + signal.Format(l.Value) + " " + signal.DisplayUnit)))}</td></tr>");
            }
            html.Append("</table></section>");
        }
        html.Append("<h2>Events in displayed window</h2><table><tr><th>Time</th><th>Type</th><th>Observation</th></tr>");
        // Only events whose timestamp lies inside the window, both ends included, are listed.
        foreach (var ev in _workspaceEvents.Where(e => e.TimestampSeconds >= WorkspaceStart && e.TimestampSeconds <= WorkspaceEnd)) html.Append($"<tr><td>{Esc(ev.TimeText)}</td><td>{Esc(ev.EventType)}</td><td>{Esc(ev.Message)}</td></tr>");
        // Notes are escaped first and line breaks replaced afterwards, so the inserted br tags
        // stay as markup.
        html.Append($"</table><h2>Engineer notes</h2><p>{Esc(EngineerNotes).Replace("\n", "<br>")}</p></html>");
        return html.ToString();
    }
    /// <summary>
    /// Returns the axis range in the signal's own units. When units are shared, every visible
    /// signal with the same display unit is converted to display units, the outermost minimum and
    /// maximum are taken, and the result is converted back through this signal's FromDisplay.
    /// </summary>
    public (double Minimum, double Maximum) WorkspaceRangeFor(MonitorWorkspacePlot plot, MonitorWorkspaceSignal signal)
    {
        if (!WorkspaceShareUnits || string.IsNullOrEmpty(signal.DisplayUnit))
            return (signal.Minimum, signal.Maximum);
        var group = plot.Visible.Where(s => s.DisplayUnit == signal.DisplayUnit).ToArray();
        return (signal.FromDisplay(group.Min(s => s.ToDisplay(s.Minimum))), signal.FromDisplay(group.Max(s => s.ToDisplay(s.Maximum))));
    }

    public bool HasChartPanels => ChartPanels.Count > 0;
    public bool HasPlantTimingLanes => PlantTimingLanes.Count > 0;
    public bool HasActivePresetPointFilters => ActivePresetPointFilters.Count > 0;
    public bool HasActivePresetCompressorFilters => ActivePresetCompressorFilters.Count > 0;
    /// <summary>
    /// Compare mode counts as active whenever a non-blank compare suffix is stored.
    /// </summary>
    public bool IsPresetCompareModeActive => !string.IsNullOrWhiteSpace(_activePresetCompareSuffix);
    public bool HasSavedMonitorLayouts => SavedMonitorLayouts.Count > 0;
    public bool AnyCompressorSpinning => _compressors.Compressors.Any(IsCompressorSpinning);

    public string ChartLiveStateText
    {
        get
        {
            // A paused state outranks history view, and history view outranks live.
            if (!IsRunning)
                return GetResourceString("Monitor_MonitoringPaused", "MONITORING PAUSED");
            if (!IsLiveMode)
                return GetResourceString("Monitor_HistoryView", "HISTORY VIEW");
            return GetResourceString("Monitor_LiveMonitoring", "LIVE MONITORING");
        }
    }

    public string ChartLiveStateDetail
    {
        get
        {
            if (!IsRunning)
                return GetResourceString("Monitor_SamplingPaused", "Sampling is paused; trend values are frozen.");
            if (!IsLiveMode)
                return GetResourceString("Monitor_ViewingHistory", "Viewing older samples; live continues to the right.");
            return GetResourceString("Monitor_StreamingSamples", "Streaming samples; right edge is now.");
        }
    }

    public string ChartTimeAxisText
    {
        get
        {
            if (!IsLiveMode)
                return GetResourceString("Monitor_TimeAxisHistory", "Time axis: history view, use Jump to Live to follow new samples");
            return GetResourceString("Monitor_TimeAxisLive", "Time axis: older samples on the left, live now on the right");
        }
    }

    public string MonitorLayoutSectionHeading => GetResourceString("Monitor_LayoutSectionHeading", "Saved layouts");
    public string MonitorLayoutDraftHint => GetResourceString(
        "Monitor_LayoutDraftHint",
        "Save the current preset, filters, compare mode, and timeline window for reuse.");
    public string MonitorLayoutDraftNameLabel => GetResourceString("Monitor_LayoutDraftNameLabel", "Layout name");
    public string MonitorLayoutDraftScopeLabel => GetResourceString("Monitor_LayoutDraftScopeLabel", "Save under");
    public string MonitorLayoutDraftContextLabel => GetResourceString("Monitor_LayoutDraftContextLabel", "Scope value");
    /// <summary>
    /// The hint names the value that will be used when the field is left blank, taken from the
    /// suggestion for the current scope kind.
    /// </summary>
    public string MonitorLayoutDraftContextHint => FormatResource(
        "Monitor_LayoutDraftContextHintFormat",
        "Leave blank to use {0}.",
        GetSuggestedMonitorLayoutScopeValue(MonitorLayoutDraftScopeKind));
    public string MonitorLayoutListHint => GetResourceString(
        "Monitor_LayoutListHint",
        "Apply a saved layout to restore the preset view quickly for a similar machine or test.");

    public string ActivePresetPointFilterHeading
    {
        get
        {
            // The heading includes the preset label only when one is set; otherwise the generic
            // text is used.
            if (!string.IsNullOrWhiteSpace(ActivePresetLabel))
                return FormatResource("Monitor_PresetPointFilterHeadingFormat", "{0} visible points", ActivePresetLabel);
            return GetResourceString("Monitor_PresetPointFilterHeading", "Visible preset points");
        }
    }

    public string ActivePresetPointFilterHint => GetResourceString(
        "Monitor_PresetPointFilterHint",
        "Click a point type to show or hide it for all selected compressors. Click the preset button again to restore the full preset.");

    public string ActivePresetCompressorFilterHeading
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(ActivePresetLabel))
                return FormatResource("Monitor_PresetCompressorFilterHeadingFormat", "{0} visible compressors", ActivePresetLabel);
            return GetResourceString("Monitor_PresetCompressorFilterHeading", "Visible compressors");
        }
    }

    public string ActivePresetCompressorFilterHint => GetResourceString(
        "Monitor_PresetCompressorFilterHint",
        "Filter the preset to one or more compressors without stopping background logging for the others.");

    public string ActivePresetCompareHeading => GetResourceString("Monitor_PresetCompareHeading", "Compare one point in overlay");

    public string ActivePresetCompareHint => GetResourceString(
        "Monitor_PresetCompareHint",
        "Pick one point type to switch the chart into a focused overlay comparison across the selected compressors.");

    public string PresetCompressorScope
    {
        get
        {
            // Lists every compressor in the collection as C followed by its number, in collection
            // order.
            var ids = _compressors.Compressors
                .Select(c => $"C{c.CompressorNumber}")
                .ToArray();

            if (ids.Length > 0)
                return FormatResource("Monitor_AppliesToSelectedCompressorsFormat", "Applies to selected compressors: {0}", string.Join(", ", ids));

            return GetResourceString("Monitor_NoSelectedCompressors", "No selected compressors");
        }
    }

    /// <summary>
    /// Any level not matched here, including Ready, is shown as Ready.
    /// </summary>
    public string QualityResultText => GetQualityResultLevel() switch
    {
        "NoCompressor" => GetResourceString("Monitor_NoCompressor", "No compressor"),
        "Fail" => GetResourceString("Monitor_ResultFail", "Fail"),
        "Watch" => GetResourceString("Common_Watch", "Watch"),
        "Pass" => GetResourceString("Monitor_ResultPass", "Pass"),
        _ => GetResourceString("Common_Ready", "Ready")
    };

    /// <summary>
    /// Ready uses the same green as Pass; an unmatched level such as NoCompressor is gray.
    /// </summary>
    public System.Windows.Media.Brush QualityResultBrush => GetStatusBrush(GetQualityResultLevel() switch
    {
        "Pass" or "Ready" => "Green",
        "Watch" => "Orange",
        "Fail" => "Red",
        _ => "Gray"
    });

    public string QualityResultDetail
    {
        get
        {
            var comp = PrimaryCompressor;
            if (comp is null)
                return GetResourceString("Monitor_QualityDetailNoCompressor", "Select or add a compressor before monitoring controller quality.");
            // Checks run from most to least severe, so a fault hides an alarm and an alarm hides a
            // demand mismatch.
            if (HasCompressorFault(comp))
                return GetResourceString("Monitor_QualityDetailFault", "Fault is active. Review state, demand, limits, and controller response.");
            if (comp.HasAlarm)
                return GetResourceString("Monitor_QualityDetailAlarm", "Alarm is active. Check margin to limits and controller reaction.");
            if (IsDemandResponseMismatch(comp))
                return GetResourceString("Monitor_QualityDetailMismatch", "Demand and RPM are not aligned yet. Watch startup or shutdown timing.");
            return GetResourceString("Monitor_QualityDetailReady", "Demand, state, and major limits are acceptable in the current view.");
        }
    }

    /// <summary>
    /// Demand is shown with one decimal, for example 42.5% demand.
    /// </summary>
    public string ControllerCommandDisplay => PrimaryCompressor is null
        ? GetResourceString("Monitor_ControllerCommandEmpty", "-- %")
        : FormatResource("Monitor_ControllerCommandFormat", "{0:N1}% demand", PrimaryCompressor.Demand);

    public string ResponseRpmDisplay => PrimaryCompressor is null
        ? GetResourceString("Monitor_ResponseRpmEmpty", "-- RPM")
        : FormatResource("Monitor_ResponseRpmFormat", "{0:N0} RPM", PrimaryCompressor.SpeedFromDemand);

    public string RpmReferenceDisplay
    {
        get
        {
            var comp = PrimaryCompressor;
            if (comp is null) return GetResourceString("Monitor_RpmReferenceEmpty", "Reference --");
            double reference = GetDemandReferenceRpm(comp);
            return FormatResource("Monitor_RpmReferenceFormat", "Reference {0:N0} RPM", reference);
        }
    }

    public string RpmErrorDisplay
    {
        get
        {
            var comp = PrimaryCompressor;
            if (comp is null) return GetResourceString("Monitor_RpmErrorEmpty", "Error --");
            double reference = GetDemandReferenceRpm(comp);
            double error = comp.SpeedFromDemand - reference;
            // The custom format always shows the sign: speed 3012 against reference 3000 gives
            // "+12", 2995 gives "-5", and a match gives "0".
            return FormatResource("Monitor_RpmErrorFormat", "Error {0:+0;-0;0} RPM", error);
        }
    }

    public string ResponseStateDisplay => PrimaryCompressor is null
        ? GetResourceString("Monitor_ResponseStateEmpty", "State --")
        : FormatResource("Monitor_ResponseStateFormat", "State {0}", FormatStateName(PrimaryCompressor.CurrentStateName));

    public string LimitStatusDisplay
    {
        get
        {
            var comp = PrimaryCompressor;
            if (comp is null) return GetResourceString("Monitor_NoLimitStatus", "No limit status");
            if (HasCompressorFault(comp)) return GetResourceString("Monitor_FaultActive", "Fault active");
            if (comp.HasAlarm) return GetResourceString("Monitor_AlarmActive", "Alarm active");
            return GetResourceString("Monitor_NoActiveAlarmOrFault", "No active alarm or fault");
        }
    }

    /// <summary>
    /// Red for a fault, orange for an alarm, and green otherwise, including when there is no
    /// primary compressor.
    /// </summary>
    public System.Windows.Media.Brush LimitStatusBrush => GetStatusBrush(
        PrimaryCompressor is not null && HasCompressorFault(PrimaryCompressor)
            ? "Red"
            : PrimaryCompressor?.HasAlarm == true ? "Orange" : "Green");

    public string StateTimelineSummary
    {
        get
        {
            // Shows at most the last five captured states joined by arrows, and falls back to the
            // current state name when none were captured.
            if (_recentStates.Count > 0)
                return string.Join(" -> ", _recentStates.TakeLast(5).Select(FormatStateName));
            if (PrimaryCompressor is not null)
                return FormatStateName(PrimaryCompressor.CurrentStateName);
            return GetResourceString("Monitor_NoStateChangesCaptured", "No state changes captured");
        }
    }

    public string EventLogSummary
    {
        get
        {
            // The emptiness test uses ControlQualityEvents while the shown count comes from
            // _sessionEventLog; singular wording is used only for exactly one event.
            if (ControlQualityEvents.Count > 0)
                return _sessionEventLog.Count == 1
                    ? FormatResource("Monitor_EventLogCapturedSingularFormat", "{0} event captured", _sessionEventLog.Count)
                    : FormatResource("Monitor_EventLogCapturedPluralFormat", "{0} events captured", _sessionEventLog.Count);
            return GetResourceString("Monitor_EventLogEmpty", "Events will appear when demand, state, alarms, or faults change.");
        }
    }

    public string TestSessionStatus
    {
        get
        {
            if (IsTestSessionActive)
                return FormatResource("Monitor_TestSessionRecordingFormat", "Recording {0}", TestSessionElapsedDisplay);
            // A NaN end time means the session never ended, so only a real end time produces the
            // ended wording.
            if (!double.IsNaN(_sessionEndedAtSeconds))
                return FormatResource("Monitor_TestSessionEndedFormat", "Session ended {0}", TestSessionElapsedDisplay);
            return GetResourceString("Monitor_TestSessionNotStarted", "No test session started");
        }
    }

    public System.Windows.Media.Brush TestSessionStatusBrush => GetStatusBrush(
        IsTestSessionActive ? "Green" : double.IsNaN(_sessionEndedAtSeconds) ? "Gray" : "Blue");

    public string TestSessionElapsedDisplay
    {
        get
        {
            // An unset start time shows 00:00; an active session measures to CurrentNow, and an
            // ended one to its end time, falling back to CurrentNow if that time is NaN.
            if (double.IsNaN(_sessionStartedAtSeconds)) return "00:00";
            double endTime = IsTestSessionActive ? CurrentNow : _sessionEndedAtSeconds;
            if (double.IsNaN(endTime)) endTime = CurrentNow;
            // Negative spans clamp to zero; starting at 100 s with the current time at 165 s
            // passes 65 s to FormatElapsed.
            return FormatElapsed(Math.Max(0, endTime - _sessionStartedAtSeconds));
        }
    }

    public string LastReportDisplay
    {
        get
        {
            // Only the file name of the report path is shown, not the full path.
            if (!string.IsNullOrWhiteSpace(LastReportPath))
                return FormatResource("Monitor_LastReportFormat", "Last report: {0}", Path.GetFileName(LastReportPath));
            return GetResourceString("Monitor_LastReportNone", "No report exported");
        }
    }

    /// <summary>
    /// The text is a fixed literal, not resolved through resources like the other messages.
    /// </summary>
    public string ReportExportLockedMessage => "Report export is disabled. Activate Report Export to save Control Quality Monitor reports.";
}
