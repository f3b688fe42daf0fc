/*
 * Turns live compressor readings into a session event log, a rolling per-compressor state history
 * and start-up timings, and renders them, together with plant timing metrics, as a Markdown
 * quality report. UpdateControlQualityEvents is called with a time value. It snapshots each
 * compressor, compares the snapshot with the one stored in _qualitySnapshots on the previous call,
 * and turns each difference into a Command, State, Alarm or Fault event through AddQualityEvent,
 * which appends to _sessionEventLog. SampleCompressorStates keeps a time-trimmed state history
 * that GetStateAt looks up by timestamp. BuildMarkdownReport later reads the event log, the
 * first-demand and first-running maps and the plant quality monitor, while GetOverallReportResult
 * grades the session as Incomplete, Fail, Watch or Pass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class SystemMonitorViewModel : ViewModelBase
{
    /// <summary>
    /// Returns a new array of fixed trend presets on each call. Each preset names channels only by
    /// suffix, and the order within ChannelSuffixes is the order the entries are listed in.
    /// </summary>
    private static IReadOnlyList<MonitorChannelPreset> CreateDefaultChannelPresets()
    {
        return new[]
        {
            new MonitorChannelPreset
            {
                Key = "CompressorTest",
                Label = "Compressor Test",
                Description = "Demand, RPM, power, pressures, current, voltage, alarm, and fault.",
                ChannelSuffixes = new List<string>
                {
                    "Demand", "Speed", "Power", "SP", "DP", "Current", "Voltage", "Alarm", "Fault"
                }
            },
            new MonitorChannelPreset
            {
                Key = "PressureTemperature",
                Label = "Pressure / Temperature",
                Description = "Suction/discharge pressure and temperature with SSH and DSH.",
                ChannelSuffixes = new List<string>
                {
                    "SP", "DP", "ST", "DT", "InvT", "CavT", "WT1", "WT2", "SSH", "DSH"
                }
            },
            new MonitorChannelPreset
            {
                Key = "Electrical",
                Label = "Electrical",
                Description = "Power, current, voltage, and RPM response.",
                ChannelSuffixes = new List<string>
                {
                    "Demand", "Speed", "Power", "Current", "Voltage"
                }
            },
            new MonitorChannelPreset
            {
                Key = "StatusFault",
                Label = "Status & Fault",
                Description = "Demand, run state, compressor state, alarms, and faults.",
                ChannelSuffixes = new List<string>
                {
                    "Demand", "Run", "State", "Alarm", "Fault"
                }
            },
            new MonitorChannelPreset
            {
                Key = "SuperheatReview",
                Label = "Superheat Review",
                Description = "Temperature, pressure, SSH, DSH, alarms, and faults for superheat review.",
                ChannelSuffixes = new List<string>
                {
                    "ST", "DT", "SP", "DP", "InvT", "CavT", "WT1", "WT2", "SSH", "DSH", "Alarm", "Fault"
                }
            }
        };
    }

    /// <summary>
    /// Sections are written in a fixed order. The timeline list is sorted once and reused for the
    /// alarm and fault section, so both sections list events in ascending time. A blank sessionName
    /// is replaced by the default session name through SanitizeMarkdown.
    /// </summary>
    private string BuildMarkdownReport(string sessionName)
    {
        // The Generated stamp uses the wall clock, while the session time and the event times are
        // formatted from elapsed seconds.
        var generatedAt = DateTime.Now;
        var overallResult = GetOverallReportResult();
        var sb = new StringBuilder();

        sb.AppendLine($"# Control Quality Test Report - {SanitizeMarkdown(sessionName)}");
        sb.AppendLine();
        sb.AppendLine($"Generated: {generatedAt:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Result: **{overallResult}**");
        sb.AppendLine($"Session time: {GetSessionTimeRangeText()}");
        sb.AppendLine($"Session duration: {TestSessionElapsedDisplay}");
        sb.AppendLine();

        sb.AppendLine("## Test Setup");
        sb.AppendLine();
        sb.AppendLine($"- Compressor count: {_compressors.Compressors.Count}");
        sb.AppendLine($"- Communication: {GetConnectionText()}");
        sb.AppendLine($"- Active mode: {FormatSimulationMode(_compressors.ActiveSimulationMode)}");
        sb.AppendLine($"- Visible trend set: {FormatVisibleChannels()}");
        sb.AppendLine($"- Logging trend set: {FormatLoggedChannels()}");
        sb.AppendLine();

        sb.AppendLine("## Compressor Summary");
        sb.AppendLine();
        sb.AppendLine("| Compressor | Type | Model | Refrigerant | Demand | RPM | Reference RPM | Error | State | Alarm | Fault | Startup Time |");
        sb.AppendLine("|---|---|---|---|---:|---:|---:|---:|---|---|---|---:|");
        foreach (var compressor in _compressors.Compressors)
        {
            var referenceRpm = GetDemandReferenceRpm(compressor);
            // A positive error means actual RPM is above the demand reference, for example 3000
            // actual against 2950 reference gives +50. The "+0;-0;0" format prints an explicit
            // sign and shows zero as plain 0.
            var error = compressor.SpeedFromDemand - referenceRpm;
            sb.AppendLine($"| C{compressor.CompressorNumber} | {EscapeTable(compressor.CompressorType)} | {EscapeTable(compressor.SelectedModel)} | {EscapeTable(compressor.SelectedRefrigerant.ToString())} | {compressor.Demand:N1}% | {compressor.SpeedFromDemand:N0} | {referenceRpm:N0} | {error:+0;-0;0} | {EscapeTable(FormatStateName(compressor.CurrentStateName))} | {FormatYesNo(compressor.HasAlarm)} | {FormatYesNo(HasCompressorFault(compressor))} | {FormatStartupTime(compressor.CompressorNumber)} |");
        }
        sb.AppendLine();

        sb.AppendLine("## Pass / Watch / Fail Rules");
        sb.AppendLine();
        sb.AppendLine("| Result | Rule |");
        sb.AppendLine("|---|---|");
        // This rules text is static and paraphrases GetOverallReportResult, so any change to the
        // grading logic needs a matching edit here.
        sb.AppendLine("| Pass | Session ended with no active alarms, no active faults, and no current demand/RPM mismatch. |");
        sb.AppendLine("| Watch | Session has an alarm, current command/response mismatch, no captured events, or was exported before a formal session was started. |");
        sb.AppendLine("| Fail | Any compressor has an active fault or the event log captured a fault activation. |");
        sb.AppendLine("| Incomplete | Session is still recording or was stopped before the engineer ended it. |");
        sb.AppendLine();

        sb.AppendLine("## Event Types");
        sb.AppendLine();
        sb.AppendLine("| Event Type | Meaning |");
        sb.AppendLine("|---|---|");
        sb.AppendLine("| Session | Monitor/test lifecycle event. |");
        sb.AppendLine("| Command | External controller demand changed. |");
        sb.AppendLine("| State | Compressor operating state changed. |");
        sb.AppendLine("| Alarm | Alarm activated or cleared. |");
        sb.AppendLine("| Fault | Fault activated or cleared. |");
        sb.AppendLine("| Report | Report export event. |");
        sb.AppendLine();

        sb.AppendLine("## Scenario Timeline");
        sb.AppendLine();
        // OrderBy is a stable sort, so events that share a timestamp keep the order in which they
        // were logged.
        var timelineEvents = _sessionEventLog.OrderBy(e => e.TimestampSeconds).ToList();
        if (timelineEvents.Count == 0)
        {
            sb.AppendLine("No session events were captured.");
        }
        else
        {
            sb.AppendLine("| Time | Type | Compressor | Event |");
            sb.AppendLine("|---:|---|---|---|");
            foreach (var evt in timelineEvents)
            {
                sb.AppendLine($"| {evt.TimeText} | {EscapeTable(evt.EventType)} | {EscapeTable(evt.CompressorText)} | {EscapeTable(evt.Message)} |");
            }
        }
        sb.AppendLine();

        sb.AppendLine("## Alarm And Fault Events");
        sb.AppendLine();
        var alarmFaultEvents = timelineEvents
            .Where(e => string.Equals(e.EventType, "Alarm", StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.EventType, "Fault", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (alarmFaultEvents.Count == 0)
        {
            sb.AppendLine("No alarm or fault events were captured.");
        }
        else
        {
            sb.AppendLine("| Time | Type | Compressor | Event |");
            sb.AppendLine("|---:|---|---|---|");
            foreach (var evt in alarmFaultEvents)
            {
                sb.AppendLine($"| {evt.TimeText} | {EscapeTable(evt.EventType)} | {EscapeTable(evt.CompressorText)} | {EscapeTable(evt.Message)} |");
            }
        }
        sb.AppendLine();

        sb.AppendLine("## Plant Integration Quality");
        sb.AppendLine();
        // The snapshot is taken once so that the window, the lane count and the metric rows all
        // describe the same moment.
        var reportTimingSnapshot = _plantControlQualityMonitor.Snapshot();
        sb.AppendLine("- Time source: deterministic integration simulation time");
        sb.AppendLine($"- Window: {reportTimingSnapshot.WindowSeconds:0.###} s");
        sb.AppendLine($"- Configured timing lanes: {reportTimingSnapshot.Lanes.Count}");
        sb.AppendLine();
        sb.AppendLine("| Module | Command to proof | Response | Overshoot | Limit time | Stale time | Invalid time |");
        sb.AppendLine("|---|---:|---:|---:|---:|---:|---:|");
        foreach (var metric in reportTimingSnapshot.Metrics)
        {
            // A metric without an overshoot value shows an em dash instead of a percentage. Limit,
            // stale and invalid times are always printed with one decimal.
            sb.AppendLine($"| {EscapeTable(metric.GroupName)} | {FormatOptionalSeconds(metric.CommandToProofSeconds)} | {FormatOptionalSeconds(metric.ResponseSeconds)} | {(metric.OvershootPercent.HasValue ? $"{metric.OvershootPercent.Value:0.0}%" : "—")} | {metric.LimitSeconds:0.0} s | {metric.StaleSeconds:0.0} s | {metric.InvalidSeconds:0.0} s |");
        }
        sb.AppendLine();

        sb.AppendLine("## Engineer Notes");
        sb.AppendLine();
        // Notes are trimmed but neither escaped nor sanitized, so any Markdown the engineer types
        // is rendered as Markdown.
        sb.AppendLine(string.IsNullOrWhiteSpace(EngineerNotes) ? "_No engineer notes entered._" : EngineerNotes.Trim());
        sb.AppendLine();

        sb.AppendLine("## Review Checklist");
        sb.AppendLine();
        sb.AppendLine("- [ ] External controller connected to the intended compressor unit IDs.");
        sb.AppendLine("- [ ] Demand command sequence matches the intended test scenario.");
        sb.AppendLine("- [ ] Compressor state timeline is acceptable for startup, running, and shutdown behavior.");
        sb.AppendLine("- [ ] RPM, power, pressure, and temperature response are plausible for the active behavior model.");
        sb.AppendLine("- [ ] Alarm and fault behavior was reviewed against the external controller response.");
        sb.AppendLine("- [ ] Engineer notes describe any accepted deviations or required retest actions.");

        return sb.ToString();
    }

    /// <summary>
    /// The order of the checks sets precedence. An active session reports Incomplete even when a
    /// fault exists, and a fault outranks an alarm. A logged fault counts only when EventType is
    /// exactly "Fault" and StatusColor is "Red", which AddQualityEvent sets when a fault becomes
    /// active. A fault that activated and later cleared therefore still yields Fail. Watch also
    /// covers an empty event log and a session that was never started.
    /// </summary>
    private string GetOverallReportResult()
    {
        if (IsTestSessionActive)
            return "Incomplete";

        if (_compressors.Compressors.Any(HasCompressorFault)
            || _sessionEventLog.Any(e =>
                e.EventType == "Fault"
                && string.Equals(e.StatusColor, "Red", StringComparison.OrdinalIgnoreCase)))
        {
            return "Fail";
        }

        if (_compressors.Compressors.Any(c => c.HasAlarm || IsDemandResponseMismatch(c))
            || _sessionEventLog.Count == 0
            || double.IsNaN(_sessionStartedAtSeconds))
        {
            return "Watch";
        }

        return "Pass";
    }

    private string GetSessionTimeRangeText()
    {
        // NaN is the "not set" marker for both session bounds. An open session is reported as
        // ending at CurrentNow.
        if (double.IsNaN(_sessionStartedAtSeconds))
            return "Not started";

        var endedAt = double.IsNaN(_sessionEndedAtSeconds) ? CurrentNow : _sessionEndedAtSeconds;
        return $"{FormatElapsed(_sessionStartedAtSeconds)} to {FormatElapsed(endedAt)}";
    }

    private string GetConnectionText()
    {
        if (!_compressors.IsServerRunning)
            return "Modbus server stopped";

        // Any connection type other than Tcp is reported as RTU using the serial settings.
        return _compressors.ConnectionType == ModbusConnectionType.Tcp
            ? $"Modbus TCP {_compressors.IpAddress}:{_compressors.TcpPort}"
            : $"Modbus RTU {_compressors.SerialPortName} {_compressors.BaudRate} baud";
    }

    private string FormatVisibleChannels()
    {
        return ChartPanels.Count > 0
            ? string.Join(", ", ChartPanels.Select(p => p.Channel.DisplayName))
            : "None";
    }

    private string FormatLoggedChannels()
    {
        // Ids with no matching channel fall back to the raw id. Ordinal sorting keeps the output
        // independent of the order in which ids were stored.
        var names = _loggedChannelIds
            .Select(id => AvailableChannels.FirstOrDefault(c => c.Id == id)?.DisplayName ?? id)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToList();
        return names.Count > 0 ? string.Join(", ", names) : "None";
    }

    /// <summary>
    /// Startup time is the first RUNNING time minus the first positive-demand time. For example,
    /// demand at 12.0 s and running at 15.5 s gives "3.5 s". If RUNNING was recorded before demand,
    /// Math.Max clamps the result to "0.0 s".
    /// </summary>
    private string FormatStartupTime(int compressorNumber)
    {
        if (!_firstPositiveDemandAt.TryGetValue(compressorNumber, out var demandAt))
            return "No demand";

        if (!_firstRunningAt.TryGetValue(compressorNumber, out var runningAt))
            return "Not reached";

        return $"{Math.Max(0, runningAt - demandAt):N1} s";
    }

    private static string FormatSimulationMode(SimulationModeType mode)
    {
        // Each known mode shows a localized title with an English fallback, and any other enum
        // value shows its raw name.
        return mode switch
        {
            SimulationModeType.StateBased => LocalizationResourceHelper.GetString("Home_ModeStateBasedTitle", "Compressor Behavior Model"),
            SimulationModeType.TableDriven => LocalizationResourceHelper.GetString("Home_ModeTableDrivenTitle", "Machine Log Replay"),
            SimulationModeType.Formula => LocalizationResourceHelper.GetString("Home_ModeFormulaTitle", "Basic Calculated Model"),
            SimulationModeType.Off => LocalizationResourceHelper.GetString("Common_Off", "Off"),
            _ => mode.ToString(),
        };
    }

    private static string FormatYesNo(bool value)
    {
        return value ? "Yes" : "No";
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with an underscore, then trims the
    /// result. For example, "Run: A/B" becomes "Run_ A_B" on Windows. A blank result falls back to
    /// "ControlQualityReport".
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var chars = value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray();
        var safe = new string(chars).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "ControlQualityReport" : safe;
    }

    private string SanitizeMarkdown(string value)
    {
        // Only trims the value or substitutes the default session name for a blank one. Markdown
        // characters pass through unchanged.
        return string.IsNullOrWhiteSpace(value) ? GetDefaultTestSessionName() : value.Trim();
    }

    /// <summary>
    /// The last generated default is remembered in _lastDefaultTestSessionName so that a later call
    /// with refreshDefaultIfUnchanged can tell an untouched default from text the user typed. Only
    /// an untouched default or a blank name is regenerated.
    /// </summary>
    private string EnsureTestSessionName(bool refreshDefaultIfUnchanged)
    {
        var current = (TestSessionName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(current)
            || (refreshDefaultIfUnchanged && string.Equals(current, _lastDefaultTestSessionName, StringComparison.Ordinal)))
        {
            var generated = GetDefaultTestSessionName();
            _lastDefaultTestSessionName = generated;
            TestSessionName = generated;
            return generated;
        }

        // The property is written back only when trimming actually changed it, which avoids a
        // redundant property-change notification.
        if (!string.Equals(TestSessionName, current, StringComparison.Ordinal))
            TestSessionName = current;

        return current;
    }

    private static string EscapeTable(string value)
    {
        // Escapes pipes and turns CR and LF into spaces so a value cannot split a table row or add
        // a column. For example, "a|b\r\nc" becomes "a\|b  c", with two spaces. Null becomes an
        // empty cell.
        return (value ?? string.Empty)
            .Replace("|", "\\|", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
    }

    private void UpdateControlQualityEvents(double now)
    {
        foreach (var compressor in _compressors.Compressors)
        {
            var snapshot = CreateSnapshot(compressor);
            // Metrics are tracked before the baseline check, so a compressor's first sample still
            // counts toward its startup timing.
            TrackSessionMetrics(compressor.CompressorNumber, now, snapshot);
            // The first time a compressor is seen, only its baseline is stored and its state is
            // tracked. No events are emitted, which avoids a burst of spurious changes on the
            // first call.
            if (!_qualitySnapshots.TryGetValue(compressor.CompressorNumber, out var previous))
            {
                _qualitySnapshots[compressor.CompressorNumber] = snapshot;
                TrackState(snapshot.StateName);
                continue;
            }

            var compressorText = $"C{compressor.CompressorNumber}";

            // The change is measured against the previous call's snapshot, with a 1.0 point
            // threshold. A move from 40.0 to 40.6 is ignored and 40.0 to 41.2 is logged. Because
            // the baseline moves on every call, a slow drift under 1.0 per call never produces an
            // event.
            if (Math.Abs(snapshot.Demand - previous.Demand) >= 1.0)
            {
                AddQualityEvent(
                    now,
                    "Command",
                    compressorText,
                    FormatResource("Monitor_EventDemandChangedFormat", "External demand changed {0:N1}% -> {1:N1}%.", previous.Demand, snapshot.Demand),
                    "Blue");
            }

            // State names are compared case-insensitively. The state event is colored red when the
            // new snapshot carries a fault.
            if (!string.Equals(snapshot.StateName, previous.StateName, StringComparison.OrdinalIgnoreCase))
            {
                var stateName = FormatStateName(snapshot.StateName);
                TrackState(snapshot.StateName);
                AddQualityEvent(
                    now,
                    "State",
                    compressorText,
                    FormatResource("Monitor_EventStateEnteredFormat", "Compressor entered {0}.", stateName),
                    snapshot.HasFault ? "Red" : "Green");
            }

            if (snapshot.HasAlarm != previous.HasAlarm)
            {
                AddQualityEvent(
                    now,
                    "Alarm",
                    compressorText,
                    snapshot.HasAlarm
                        ? GetResourceString("Monitor_EventAlarmActive", "Alarm became active.")
                        : GetResourceString("Monitor_EventAlarmCleared", "Alarm cleared."),
                    snapshot.HasAlarm ? "Orange" : "Green");
            }

            if (snapshot.HasFault != previous.HasFault)
            {
                AddQualityEvent(
                    now,
                    "Fault",
                    compressorText,
                    snapshot.HasFault
                        ? GetResourceString("Monitor_EventFaultActive", "Fault became active.")
                        : GetResourceString("Monitor_EventFaultCleared", "Fault cleared."),
                    snapshot.HasFault ? "Red" : "Green");
            }

            // The baseline is replaced only after all comparisons, so the next call compares
            // against this sample.
            _qualitySnapshots[compressor.CompressorNumber] = snapshot;
        }
    }

    private void SampleCompressorStates(double timestampSeconds)
    {
        // Drops the histories of compressor numbers that are no longer present, so a removed
        // compressor leaves no stale data for GetStateAt.
        var activeNumbers = _compressors.Compressors.Select(c => c.CompressorNumber).ToHashSet();
        foreach (var staleNumber in _stateHistory.Keys.Where(number => !activeNumbers.Contains(number)).ToList())
            _stateHistory.Remove(staleNumber);

        foreach (var compressor in _compressors.Compressors)
        {
            if (!_stateHistory.TryGetValue(compressor.CompressorNumber, out var samples))
            {
                samples = new LinkedList<CompressorStateHistorySample>();
                _stateHistory[compressor.CompressorNumber] = samples;
            }

            var last = samples.Last;
            // A second sample at the same timestamp, within 1e-9 s, replaces the earlier one, so
            // repeated calls at one time keep a single sample.
            if (last != null
                && Math.Abs(last.Value.TimestampSeconds - timestampSeconds) < 1e-9)
            {
                samples.RemoveLast();
            }

            samples.AddLast(new CompressorStateHistorySample(
                timestampSeconds,
                NormalizeStateName(compressor.CurrentStateName)));

            // Keeps samples exactly at the retention boundary, because the comparison is strict.
            // Each list stays in ascending time order only if callers pass non-decreasing
            // timestamps.
            while (samples.First != null
                   && samples.First.Value.TimestampSeconds < timestampSeconds - StateHistoryRetentionSeconds)
            {
                samples.RemoveFirst();
            }
        }
    }

    /// <summary>
    /// Walks backward to the newest sample at or before the requested time. With samples STARTING
    /// at 10 s and RUNNING at 20 s, a query at 15 s returns STARTING, one at 25 s returns RUNNING,
    /// and one at 5 s falls back to the oldest sample, STARTING. Null is returned only when there
    /// is no history.
    /// </summary>
    private string? GetStateAt(int compressorNumber, double timestampSeconds)
    {
        if (!_stateHistory.TryGetValue(compressorNumber, out var samples) || samples.Count == 0)
            return null;

        for (var node = samples.Last; node != null; node = node.Previous)
        {
            if (node.Value.TimestampSeconds <= timestampSeconds)
                return node.Value.StateName;
        }

        return samples.First?.Value.StateName;
    }

    private ControlQualitySnapshot CreateSnapshot(CompressorInstanceViewModel compressor)
    {
        // Reads all fields together so a single comparison sees one consistent set of values. The
        // fault flag comes from HasCompressorFault, the same check the report uses.
        return new ControlQualitySnapshot(
            compressor.Demand,
            compressor.SpeedFromDemand,
            compressor.CurrentStateName,
            compressor.IsRunning,
            compressor.HasAlarm,
            HasCompressorFault(compressor));
    }

    /// <summary>
    /// Once the workspace is ready, the visible event goes to the workspace feed. It is still added
    /// to _sessionEventLog, so the report timeline and result see it.
    /// </summary>
    private void AddQualityEvent(
        double timestampSeconds,
        string eventType,
        string compressorText,
        string message,
        string statusColor)
    {
        var item = new ControlQualityEventVm
        {
            TimestampSeconds = timestampSeconds,
            TimeText = FormatElapsed(timestampSeconds),
            EventType = eventType,
            CompressorText = compressorText,
            Message = message,
            StatusColor = statusColor,
            AccentBrush = GetStatusBrush(statusColor)
        };

        if (_workspaceReady)
        {
            AddWorkspaceEvent(timestampSeconds, eventType, $"{compressorText} · {message}", item.AccentBrush);
            _sessionEventLog.Add(item);
            return;
        }

        // Before the workspace is ready, the event also goes to ControlQualityEvents, newest first
        // and capped at 80 items, while _sessionEventLog keeps every event without a cap.
        // EventLogSummary is refreshed only on this path.
        _sessionEventLog.Add(item);
        ControlQualityEvents.Insert(0, item);
        while (ControlQualityEvents.Count > 80)
            ControlQualityEvents.RemoveAt(ControlQualityEvents.Count - 1);

        OnPropertyChanged(nameof(EventLogSummary));
    }

    private void TrackSessionMetrics(int compressorNumber, double now, ControlQualitySnapshot snapshot)
    {
        // Each first time is recorded once per compressor and never overwritten here. Demand must
        // be strictly above 1.0, and the state must equal "RUNNING", ignoring case.
        if (snapshot.Demand > 1.0 && !_firstPositiveDemandAt.ContainsKey(compressorNumber))
            _firstPositiveDemandAt[compressorNumber] = now;

        if (string.Equals(snapshot.StateName, "RUNNING", StringComparison.OrdinalIgnoreCase)
            && !_firstRunningAt.ContainsKey(compressorNumber))
        {
            _firstRunningAt[compressorNumber] = now;
        }
    }

    /// <summary>
    /// Keeps up to 8 recent states in which consecutive duplicates collapse. For example, IDLE,
    /// STARTING, STARTING, RUNNING is stored as IDLE, STARTING, RUNNING. Non-adjacent repeats are
    /// kept, and the oldest entry is dropped once the count passes 8. Blank names are ignored.
    /// </summary>
    private void TrackState(string? stateName)
    {
        var normalized = NormalizeStateName(stateName);
        if (string.IsNullOrWhiteSpace(normalized))
            return;

        if (_recentStates.Count == 0
            || !string.Equals(_recentStates[^1], normalized, StringComparison.Ordinal))
        {
            _recentStates.Add(normalized);
        }

        while (_recentStates.Count > 8)
            _recentStates.RemoveAt(0);
    }
}
