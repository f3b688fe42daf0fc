using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using TelteRex.Models;
using TelteRex.Services;
namespace TelteRex.ViewModels;
public partial class SystemMonitorViewModel : ViewModelBase
{
    /// <summary>
    /// Open writer for the current session's samples.jsonl; it is null whenever no recording is
    /// active, and every sampling call checks it first.
    /// </summary>
    private StreamWriter _workspaceRecording;
    private int _workspaceRecordedEvents;
    /// <summary>
    /// Set when disposing or writing fails; it decides whether the manifest ends as "Completed" or
    /// "Incomplete" and is reported as "interrupted".
    /// </summary>
    private bool _workspaceRecordingIncomplete;
    /// <summary>
    /// Start and end are CurrentNow readings. The end stays NaN while recording, so the manifest
    /// writes null for it until a stop sets it.
    /// </summary>
    private double _workspaceRecordStarted;
    private double _workspaceRecordEnded;
    private string _workspaceSessionRoot;
    private const string LayoutScopeGeneral = "General";
    private const string LayoutScopeTestType = "TestType";
    private const string LayoutScopeCompressorFamily = "CompressorFamily";
    private readonly CompressorsViewModel _compressors;
    private readonly IoModuleViewModel _ioModule;
    private readonly ISettingsService _settingsService;
    private readonly ILicenseService _licenseService;
    private readonly PlantControlQualityMonitorService _plantControlQualityMonitor;
    private readonly DispatcherTimer _timer;
    private int _colorIdx; [ObservableProperty] private bool _isRunning; [ObservableProperty] private bool _hasCursor;
    [ObservableProperty] private bool _showCursorLegend;
    [ObservableProperty] private bool _isNormalized; [ObservableProperty] private double _panOffsetSec;
    [ObservableProperty] private bool _isTestSessionActive;
    [ObservableProperty] private bool _isReportExportEnabled;
    private bool _updatingPlantMonitorWindow;
    [ObservableProperty] private bool _hasPinnedCursor;
    [ObservableProperty] private bool _showPinnedLegend; [ObservableProperty] private double _maxPanOffsetSec;
    [ObservableProperty] private bool _isOverlayMode;
    private double _pausedAt; private DateTime? _sessionStartedAtLocal;
    private DateTime? _plantCursorTimestamp;
    private DateTime? _plantCursorEnd;
    private const string ChannelPresetFileName = "MonitorChannelPresets.json";
    private const double StateHistoryRetentionSeconds = 3600;
    [ObservableProperty] private bool _workspaceColorInvalid;
    [ObservableProperty] private bool _workspaceColorPickerOpen;
    private MonitorWorkspaceSignal _workspaceColorEditorSignal;
    private SystemPointRegistry _workspacePoints; private SystemSignalRegistry _workspaceSystem;
    private PlantTestRunnerService _workspaceRunner;
    private bool _workspaceReady; private bool _workspaceChanging; private SystemIntegrationViewModel _workspaceUnitSource;
    private SystemPointDisplayUnitSystem _workspaceDisplayUnits;
    private bool _workspaceRestoredLate; private bool _workspaceHasProjectSelection;
    private double _workspaceEnd; private SystemPointSnapshot _workspacePointSnapshot;
    private SystemSignalSnapshot _workspaceSystemSnapshot; private IReadOnlyList<MonitorWorkspacePlot> _workspacePlotTargets;
    [ObservableProperty] private int _workspaceToolTab;
    [ObservableProperty] private bool _workspaceSelectedOnly;
    [ObservableProperty] private bool _workspaceFrozen;
    [ObservableProperty] private MonitorWorkspaceSignal _workspaceSelectedSignal;
    [ObservableProperty] private bool _workspaceShareUnits;
    [ObservableProperty] private bool _workspaceDrawerOpen; [ObservableProperty] private bool _workspaceScaleExpanded;
    [ObservableProperty] private bool _workspaceShowAxes;
    private string _workspaceLayoutPath; private bool _workspaceRestoring;
    private PlantCompositionViewModel _monitoringPlant;
    /// <summary>
    /// Toggles recording: a stop finalizes the running session, and a start creates a new session
    /// folder and writer.
    /// </summary>
    [RelayCommand] private void RecordWorkspace()
    {
        if (IsTestSessionActive)
        {
            // Writes a final row before the writer closes, so changes since the last tick are
            // kept; the end time is taken after that row.
            RecordWorkspaceSamples(CurrentNow);
            _workspaceRecordEnded = CurrentNow;
            try
            {
                // Disposing flushes and closes the file. A failure here only marks the session
                // incomplete; the stop still goes ahead.
                _workspaceRecording?.Dispose();
            }
            catch (Exception ex)
            {
                _workspaceRecordingIncomplete = true;
                WorkspaceHint = "Recording storage error: " + ex.Message;
            }
            _workspaceRecording = null;
            IsTestSessionActive = false;
            // The manifest is rewritten with the final status after the writer is released and the
            // session flag cleared.
            WriteWorkspaceManifest(_workspaceRecordingIncomplete ? "Incomplete" : "Completed");
            if (!_workspaceRecordingIncomplete) WorkspaceHint = "Recording saved. Live monitoring continues.";
        }
        else
        {
            try
            {
                // Sessions go under the configured root when one is set, otherwise under the
                // per-user local application data folder.
                var root = _workspaceSessionRoot ?? Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "TelteRex", "Monitor", "Sessions");
                // The "N" GUID format gives 32 hex digits with no hyphens. Adding its first six to
                // the second-resolution timestamp keeps two starts in the same second in separate
                // folders.
                _workspaceRecordingDirectory = Path.Combine(root,
                    DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                Directory.CreateDirectory(_workspaceRecordingDirectory);
                // Overwrites rather than appends, writes UTF-8 without a byte order mark so every
                // JSON line parses the same way, and flushes each row straight to disk.
                _workspaceRecording = new StreamWriter(Path.Combine(_workspaceRecordingDirectory, "samples.jsonl"),
                    false, new UTF8Encoding(false)) { AutoFlush = true };
                // The event watermark starts one microsecond before the start time.
                _workspaceRecordStarted = CurrentNow; _workspaceRecordEnded = double.NaN; _workspaceLastRecordedEventTime = _workspaceRecordStarted - .000001;
                // Clearing the recorded values makes the first row hold every logged signal,
                // matching the manifest's "initial full observations" policy.
                _workspacePendingEvents.Clear(); _workspaceRecordedValues.Clear(); _workspaceRetiredSignals.Clear(); _workspaceRecordedEvents = 0;
                _workspaceRecordingIncomplete = false;
                // The manifest is written with "Recording" at once, so a session cut off by an
                // exit is left in that state.
                IsTestSessionActive = true; WriteWorkspaceManifest("Recording");
                WorkspaceHint = "Recording monitored signals and events. Hidden signals already selected keep recording.";
            }
            catch (Exception ex) { _workspaceRecording?.Dispose(); _workspaceRecording = null; IsTestSessionActive = false; WorkspaceHint = "Recording could not start: " + ex.Message; }
        }
        // Raised after both branches so bindings re-read the record label for the new state.
        OnPropertyChanged(nameof(WorkspaceRecordLabel));
    }
    /// <summary>
    /// Appends one JSON row holding the pending events and only the logged signals that differ from
    /// what was last written.
    /// </summary>
    private void RecordWorkspaceSamples(double now)
    {
        if (_workspaceRecording is null) return;
        try
        {
            var events = _workspacePendingEvents.ToArray();
            // A signal is written if it has never been recorded, or if its value, quality, source
            // or unit changed. double.Equals treats NaN as equal to NaN, so a signal that stays
            // NaN is not written again. Retired signals are always added.
            var signals = _workspaceSignals.Values.Where(s => s.Logging && (
                    !_workspaceRecordedValues.TryGetValue(s.Id, out var previous)
                    || !s.Latest.Equals(previous.Item1) || s.Quality != previous.Item2
                    || s.Source != previous.Item3 || s.Unit != previous.Item4)).Concat(_workspaceRetiredSignals).ToArray();
            // Non-finite values are written as null, so +∞ and NaN both read back as
            // "unavailable".
            _workspaceRecording.WriteLine(JsonSerializer.Serialize(new {
                elapsedSeconds = now - _workspaceRecordStarted, measuredTimeSeconds = now,
                phase = WorkspacePhase, injection = WorkspaceInjection,
                signals = signals.Select(s => new { s.Id, s.Name, s.Unit,
                    value = double.IsFinite(s.Latest) ? s.Latest : (double?)null, s.Quality, s.Source }),
                events = events.Select(e => new { e.TimestampSeconds, e.EventType, e.Message })}));
            // The watermark moves to the newest event timestamp written, not to the sample time.
            if (events.Length > 0) _workspaceLastRecordedEventTime = events.Max(e => e.TimestampSeconds);
            // The pending and retired buffers are cleared only after a successful write, so a
            // failed write does not lose them before the catch stops the recording.
            _workspacePendingEvents.Clear(); _workspaceRetiredSignals.Clear();
            // Stores the value, quality, source and unit just written as the baseline for the next
            // row's change check.
            foreach (var item in signals) _workspaceRecordedValues[item.Id] = (item.Latest, item.Quality, item.Source, item.Unit);
            _workspaceRecordedEvents += events.Length;
        }
        catch (Exception ex) { _workspaceRecordingIncomplete = true; _workspaceRecording?.Dispose(); _workspaceRecording = null;
            IsTestSessionActive = false; WriteWorkspaceManifest("Incomplete");
            WorkspaceHint = "Recording stopped after a storage error: " + ex.Message;
            OnPropertyChanged(nameof(WorkspaceRecordLabel)); }
    }
    /// <summary>
    /// Rewrites session.json in full with the given status. It is called at start, at stop and on
    /// failure, so the file always shows the latest state.
    /// </summary>
    private void WriteWorkspaceManifest(string state)
    {
        // Does nothing until a recording directory exists, which can happen before the first
        // start.
        if (string.IsNullOrEmpty(_workspaceRecordingDirectory)) return;
        try
        {
            File.WriteAllText(Path.Combine(_workspaceRecordingDirectory, "session.json"),
                JsonSerializer.Serialize(new { testName = TestSessionName, notes = EngineerNotes, status = state,
                    timing = "real elapsed seconds, sampled at nominal 250 ms", startMeasuredSeconds = _workspaceRecordStarted,
                    endMeasuredSeconds = double.IsFinite(_workspaceRecordEnded) ? (double?)_workspaceRecordEnded : null,
                    interrupted = _workspaceRecordingIncomplete, eventCount = _workspaceRecordedEvents,
                    loggingPolicy = "Initial full signal observations, then changed signals only. Carry prior values forward at each elapsedSeconds; null is unavailable. Each row records phase and injection context.",
                    boundary = "Local sampled observations. No external-controller wire receipt or physical acceptance is implied. A Recording state after application exit means interrupted." }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { WorkspaceHint = "Could not update session information: " + ex.Message; }
    }
    /// <summary>
    /// Writes the HTML report to disk, then opens it with the shell's default handler.
    /// </summary>
    [RelayCommand] private void ExportWorkspaceReport()
    {
        // Export is refused while the report feature is not enabled.
        if (!IsReportExportEnabled) { WorkspaceHint = ReportExportLockedMessage; return; }
        try
        {
            // The report sits beside the latest recording's files when there is one, otherwise in
            // a shared Reports folder.
            var folder = string.IsNullOrEmpty(_workspaceRecordingDirectory) ?
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelteRex", "Monitor", "Reports") : _workspaceRecordingDirectory;
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "monitor-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".html");
            // LastReportPath is set before the viewer opens, so if opening fails the file still
            // exists and its path is kept even though the hint shows the error.
            File.WriteAllText(path, BuildWorkspaceReport(), new UTF8Encoding(false)); LastReportPath = path;
            WorkspaceHint = "Report saved: " + path;
            // UseShellExecute is needed to open a document path rather than run it as an
            // executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { WorkspaceHint = "Report could not be opened: " + ex.Message; }
    }
}
