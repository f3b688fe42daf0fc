/*
 * Holds the state and lifecycle wiring of the control monitor view model: UI-bound collections and
 * observable properties for charts, cursors, overlay, plant lanes, presets, layouts and the
 * workspace, plus private bookkeeping for sessions and compressor history. The constructor stores
 * the services and seeds localized text and a default session name. It then creates a 250 ms
 * background dispatcher timer that feeds OnTick and subscribes to compressor, IO module, settings
 * and collection events. When compressors are added or removed, their property handlers are
 * attached or detached, quality snapshots keyed by compressor number are kept in step, states are
 * resampled and monitoring may start on its own. Start, stop and pause control the stopwatch and
 * timer, and test sessions record their start and end in the same elapsed-seconds timeline as the
 * logged quality events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;
using Microsoft.Win32;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class SystemMonitorViewModel : ViewModelBase
{
    public ObservableCollection<MonitorChannel> AvailableChannels { get; } = new();
    public ObservableCollection<ChartPanelVm> ChartPanels { get; } = new();
    public ObservableCollection<CursorLegendEntry> CursorLegend { get; } = new();
    public ObservableCollection<CursorLegendEntry> PinnedLegend { get; } = new();
    public ObservableCollection<ControlQualityEventVm> ControlQualityEvents { get; } = new();
    public ObservableCollection<PlantMonitorLaneVm> PlantTimingLanes { get; } = new();
    /// <summary>
    /// Values under 60 are labelled in seconds and the rest in minutes, so 30 becomes "30 s", 300
    /// becomes "5 min" and 3600 becomes "60 min".
    /// </summary>
    public IReadOnlyList<PlantMonitorWindowOption> PlantMonitorWindowOptions { get; } = new double[] { 10, 30, 60, 300, 900, 1800, 3600 }
        .Select(value => new PlantMonitorWindowOption(value, value < 60 ? $"{value:0} s" : $"{value / 60.0:0} min"))
        .ToArray();
    public ObservableCollection<PlantMonitorLaneVm> VisiblePlantTimingLanes { get; } = new();
    public ObservableCollection<PlantMonitorMetricVm> PlantQualityMetrics { get; } = new();
    public ObservableCollection<MonitorChannelPreset> ChannelPresets { get; } = new();
    public ObservableCollection<PresetPointFilterVm> ActivePresetPointFilters { get; } = new();
    public ObservableCollection<PresetCompressorFilterVm> ActivePresetCompressorFilters { get; } = new();
    public ObservableCollection<MonitorLayoutScopeOptionVm> MonitorLayoutScopeOptions { get; } = new();
    public ObservableCollection<SavedMonitorLayoutVm> SavedMonitorLayouts { get; } = new();

    /// <summary>
    /// Started by the first StartMonitoring or StartTestSession and never stopped in this class;
    /// pausing records _pausedAt instead of halting the stopwatch.
    /// </summary>
    private readonly Stopwatch _clock = new();

    private readonly Dictionary<string, bool> _groupExpanded = new();
    /// <summary>
    /// Keyed by CompressorNumber and kept in step with the live compressor list by
    /// SyncQualitySnapshotsWithCompressors.
    /// </summary>
    private readonly Dictionary<int, ControlQualitySnapshot> _qualitySnapshots = new();
    private readonly List<string> _recentStates = new();

    private readonly Dictionary<string, ChartPanelVm> _panelCache = new(StringComparer.Ordinal);
    private readonly HashSet<string> _loggedChannelIds = new(StringComparer.Ordinal);
    private readonly Dictionary<int, LinkedList<CompressorStateHistorySample>> _stateHistory = new();
    private readonly List<ControlQualityEventVm> _sessionEventLog = new();
    /// <summary>
    /// Both first-event maps are cleared by StartTestSession, so each test session measures from
    /// its own start.
    /// </summary>
    private readonly Dictionary<int, double> _firstPositiveDemandAt = new();
    private readonly Dictionary<int, double> _firstRunningAt = new();
    /// <summary>
    /// Field initializers run before the constructor body, so the preset definitions are already
    /// loaded when RefreshLocalizedChannelPresets runs.
    /// </summary>
    private readonly IReadOnlyList<MonitorChannelPreset> _channelPresetDefinitions = LoadChannelPresets();
    /// <summary>
    /// Suffix matching ignores case, whereas the additional visible channel ids below are compared
    /// ordinally.
    /// </summary>
    private readonly HashSet<string> _activePresetSelectedSuffixes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<int> _activePresetSelectedCompressors = new();
    private readonly HashSet<string> _activePresetAdditionalVisibleChannelIds = new(StringComparer.Ordinal);
    private string _activePresetCompareSuffix = string.Empty;

    /// <summary>
    /// NaN marks "no session start or end recorded"; EndTestSession checks the start for NaN to
    /// handle an end with no prior start.
    /// </summary>
    private double _sessionStartedAtSeconds = double.NaN;
    private double _sessionEndedAtSeconds = double.NaN;
    /// <summary>
    /// Remembers the last generated default name so OnSettingsChanged can tell whether the user has
    /// since typed their own name.
    /// </summary>
    private string _lastDefaultTestSessionName = string.Empty;

    // ---- Chart rendering state ----
    [ObservableProperty] private double _timeWindowSeconds = 60;
    [ObservableProperty] private double _chartWidth = 860;
    [ObservableProperty] private double _stripHeight = 130;

    // ---- Cursor state ----
    [ObservableProperty] private double _cursorRatio = -1;
    [ObservableProperty] private string _cursorTimeLabel = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;

    // ---- IsLiveMode ----
    [ObservableProperty] private bool _isLiveMode = true;

    [ObservableProperty] private string _testSessionName = string.Empty;
    [ObservableProperty] private string _engineerNotes = string.Empty;
    [ObservableProperty] private string _lastReportPath = string.Empty;
    [ObservableProperty] private string _monitorLayoutDraftName = string.Empty;
    [ObservableProperty] private string _monitorLayoutDraftScopeKind = LayoutScopeCompressorFamily;
    [ObservableProperty] private string _monitorLayoutDraftScopeValue = string.Empty;
    [ObservableProperty] private string _plantMonitorStatus =
        "Waiting for the plant integration runtime.";
    [ObservableProperty] private bool _isPlantMonitorExpanded = true;
    [ObservableProperty] private string _plantMonitorRangeStatus =
        "Display ranges are saved with the project. Test bands come from Plant Test validation.";
    [ObservableProperty] private double _plantMonitorWindowSeconds = 60.0;
    [ObservableProperty] private double _pinnedCursorRatio = -1;
    [ObservableProperty] private string _pinnedTimeLabel = string.Empty;
    [ObservableProperty] private double _overlayHeight = 400;
    [ObservableProperty] private double _overlayYMidTop = 195;
    [ObservableProperty] private double _overlayYBotTop = 375;
    [ObservableProperty] private string _overlayYTopLabel = string.Empty;
    [ObservableProperty] private string _overlayYMidLabel = string.Empty;
    [ObservableProperty] private string _overlayYBotLabel = "0";
    [ObservableProperty] private Geometry _overlayGridGeometry = Geometry.Empty;
    [ObservableProperty] private double _overlayCursorX = -1;
    [ObservableProperty] private double _overlayPinnedX = -1;
    [ObservableProperty] private string _activePresetKey = string.Empty;
    [ObservableProperty] private string _activePresetLabel = string.Empty;

    /// <summary>
    /// Offsets are in seconds and cover the same seven spans as PlantMonitorWindowOptions, with
    /// shorter labels.
    /// </summary>
    public (double Offset, string Label)[] WindowPresets { get; } = new[]
    {
        (10.0, "10s"),
        (30.0,  "30s"),
        (60.0,  "1m"),
        (300.0, "5m"),
        (900.0, "15m"),
        (1800.0, "30m"),
        (3600.0, "1h")
    };

    // ---- Plant cursor ----------
    [ObservableProperty] private string _plantCursorTime = string.Empty;

    // =================================================================
    //  Workspace
    // =================================================================
    public IReadOnlyList<MonitorSignalColorChoice> WorkspaceColorChoices { get; } =
        new[]
        {
            "#F44336", "#FF9800", "#FFEB3B", "#8BC34A", "#00C853", "#00BCD4", "#2196F3", "#7C4DFF",
            "#E040FB", "#FF4081", "#FFFFFF", "#9E9E9E", "#8D6E63", "#00695C", "#1565C0", "#212121"
        }.Select(hex =>
        {
            // The parsed brush comes through the out parameter; the boolean result and the third
            // out value are discarded, so each hex string is paired with whatever brush the parse
            // produced.
            MonitorSignalColors.TryParse(hex, out var brush, out _);
            return new MonitorSignalColorChoice(hex, brush);
        }).ToArray();

    [ObservableProperty] private string _workspaceColorText = string.Empty;

    /// <summary>
    /// Starts as "response", the same key as the first WorkspaceViews entry and the initial
    /// WorkspaceView.
    /// </summary>
    private string _workspacePreset = "response";
    private readonly Dictionary<string, ProjectMonitorSignal> _workspacePendingSignals = new(StringComparer.Ordinal);
    private string _workspaceRecordingDirectory = "";
    private double _workspaceCursor = double.NaN;
    private double _workspacePin = double.NaN;
    private double _workspaceCatalogAt = -10;
    private string _workspaceLastPhase = "";
    private string _workspaceLastInjection = "";

    public ObservableCollection<MonitorWorkspaceSignal> WorkspaceSignals { get; } = new();
    public ObservableCollection<string> WorkspaceEquipment { get; } = new();
    private readonly Dictionary<string, MonitorWorkspaceSignal> _workspaceSignals = new(StringComparer.Ordinal);
    private readonly List<ControlQualityEventVm> _workspaceEvents = new();
    private readonly List<ControlQualityEventVm> _workspacePendingEvents = new();
    private readonly Dictionary<string, (double V, string U, string B, string S)> _workspaceRecordedValues = new(StringComparer.Ordinal);
    private readonly List<MonitorWorkspaceSignal> _workspaceRetiredSignals = new();
    private IReadOnlyList<PlantMonitorLaneSnapshot> _workspacePlantSnapshot = Array.Empty<PlantMonitorLaneSnapshot>();
    private double _workspaceLastRecordedEventTime = -1.0;

    [ObservableProperty] private int _workspaceTargetPlot = 1;
    public IReadOnlyList<MonitorViewChoice> WorkspaceViews { get; } = new[]
    {
        new MonitorViewChoice("response", W("Response", "Control response")),
        new MonitorViewChoice("pressure", W("Pressure", "Pressure & superheat")),
        new MonitorViewChoice("startup", W("Startup", "Starting & staging")),
        new MonitorViewChoice("protection", W("Protection", "Protection & recovery")),
        new MonitorViewChoice("custom", W("Custom", "Custom"))
    };
    /// <summary>
    /// The literal 10.0 makes the array double. Labels use seconds below 60, minutes below 3600,
    /// and otherwise "1 h", so 900 becomes "15 min" and 3600 becomes "1 h".
    /// </summary>
    public IReadOnlyList<PlantMonitorWindowOption> WorkspaceWindows { get; } = new[] { 10.0, 30, 60, 300, 900, 1800, 3600 }
        .Select(s => new PlantMonitorWindowOption(s, s < 60 ? $"{s:0} s" : s < 3600 ? $"{s / 60:0} min" : "1 h")).ToArray();
    [ObservableProperty] private string _workspaceView = "response";
    [ObservableProperty] private string _workspaceEquipmentFilter = "All equipment";
    [ObservableProperty] private string _workspaceSearch = "";
    [ObservableProperty] private string _workspacePhase = "Waiting for observations";
    [ObservableProperty] private string _workspaceProtection = "";
    [ObservableProperty] private string _workspaceInjection = "";
    [ObservableProperty] private string _workspaceHint = "";
    [ObservableProperty] private string _workspaceInspection = "Live values · real elapsed time";
    [ObservableProperty] private string _workspaceMinimumText = "";
    [ObservableProperty] private string _workspaceMaximumText = "";
    [ObservableProperty] private double _workspaceSeparation = 15;
    private string _monitoringActivation = "";

    /// <summary>
    /// The last four parameters are optional and are passed unchanged to InitializeWorkspace, so
    /// each of them may be null there.
    /// </summary>
    public SystemMonitorViewModel(
        CompressorsViewModel compressors,
        IoModuleViewModel ioModule,
        ISettingsService settingsService,
        ILicenseService licenseService,
        PlantControlQualityMonitorService plantControlQualityMonitor,
        SystemPointRegistry? workspacePoints = null,
        SystemSignalRegistry? workspaceSystem = null,
        PlantTestRunnerService? workspaceRunner = null,
        AlarmFaultInjectionViewModel? injection = null)
    {
        _compressors = compressors;
        _ioModule = ioModule;
        _settingsService = settingsService;
        _licenseService = licenseService;
        _plantControlQualityMonitor = plantControlQualityMonitor;
        // Definition changes may be raised off the UI thread; OnPlantMonitorDefinitionChanged
        // marshals the refresh when needed.
        _plantControlQualityMonitor.DefinitionChanged += OnPlantMonitorDefinitionChanged;
        RefreshReportExportAccess();
        // Export access is recalculated on every license change, so the flag follows the current
        // license without a restart.
        _licenseService.LicenseChanged += (_, _) => RefreshReportExportAccess();

        Title = GetResourceString("Navigation_Monitor", "Control Monitor");
        // The default is stored before it is assigned, so a later settings change can recognise
        // the name as untouched and replace it.
        _lastDefaultTestSessionName = GetDefaultTestSessionName();
        TestSessionName = _lastDefaultTestSessionName;
        StatusText = GetMonitorStatusText(false);
        RefreshLocalizedChannelPresets();
        RefreshMonitorLayoutScopeOptions();
        MonitorLayoutDraftScopeValue = GetSuggestedMonitorLayoutScopeValue(MonitorLayoutDraftScopeKind);
        RefreshSavedMonitorLayouts();

        // Ticks run at background dispatcher priority every 250 ms; the timer stays idle until
        // StartMonitoring.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _timer.Tick += OnTick;

        // Channels and the plant monitor are set up before the compressor handlers are attached.
        // Snapshots and a first state sample exist before any auto-start, and StartMonitoring then
        // logs its session event on top of them.
        SetupAvailableChannels();
        RefreshPlantControlQualityMonitor();
        // Only compressors present now are attached here; later ones are attached through the
        // CollectionChanged subscription below.
        AttachCompressorHandlers(_compressors.Compressors);
        SyncQualitySnapshotsWithCompressors();
        SampleCompressorStates(CurrentNow);
        AutoStartMonitoringIfNeeded();
        _compressors.Compressors.CollectionChanged += OnCompressorsCollectionChanged;
        _ioModule.PropertyChanged += (_, e) =>
        {
            // Only a temperature unit change rebuilds the channel list; other IO module property
            // changes are ignored.
            if (e.PropertyName == nameof(IoModuleViewModel.TemperatureUnit))
                SetupAvailableChannels();
        };
        _settingsService.SettingsChanged += OnSettingsChanged;
        // These forward collection changes as notifications for the computed Has* properties,
        // which bindings could not otherwise observe.
        ChartPanels.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasChartPanels));
        ActivePresetPointFilters.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasActivePresetPointFilters));
        ActivePresetCompressorFilters.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasActivePresetCompressorFilters));
        // The workspace is initialised last, after all other state and subscriptions exist.
        InitializeWorkspace(workspacePoints, workspaceSystem, workspaceRunner, injection);
    }

    //  Refreshes the plant-side monitor when its definition changes.
    private void OnPlantMonitorDefinitionChanged(object? sender, EventArgs e)
    {
        // With no WPF application (Application.Current is null), the refresh runs directly on the
        // calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Calls from a non-UI thread are queued on the dispatcher at background priority, and
            // the handler returns without refreshing inline.
            dispatcher.BeginInvoke(DispatcherPriority.Background, RefreshPlantControlQualityMonitor);
            return;
        }

        RefreshPlantControlQualityMonitor();
    }

    private void RefreshReportExportAccess()
    {
        // Report export is enabled only when the license service reports the "ReportExport"
        // feature.
        IsReportExportEnabled = _licenseService.HasFeature("ReportExport");
    }

    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        Title = GetResourceString("Navigation_Monitor", "Control Monitor");
        var newDefaultSessionName = GetDefaultTestSessionName();
        // The name is replaced only when it is blank or still equals the previous default. For
        // example, with a previous default "A" and a user-typed "B", "B" is kept; a name still
        // equal to "A" becomes the new default.
        if (string.IsNullOrWhiteSpace(TestSessionName) ||
            string.Equals(TestSessionName, _lastDefaultTestSessionName, StringComparison.Ordinal))
        {
            TestSessionName = newDefaultSessionName;
        }
        // Updated in every case, so the next comparison is made against the newly generated
        // default.
        _lastDefaultTestSessionName = newDefaultSessionName;
        StatusText = GetMonitorStatusText(IsRunning);
        // Once the workspace is ready, only channels and workspace language are refreshed and the
        // handler returns early, skipping the preset, layout and chart rebuild steps below.
        if (_workspaceReady)
        {
            SetupAvailableChannels();
            RefreshWorkspaceLanguage();
            return;
        }
        RefreshLocalizedChannelPresets();
        RefreshMonitorLayoutScopeOptions();
        SetupAvailableChannels();
        RefreshSavedMonitorLayouts();
        OnPropertyChanged(nameof(MonitorLayoutDraftHint));
        OnPropertyChanged(nameof(MonitorLayoutDraftNameLabel));
        OnPropertyChanged(nameof(MonitorLayoutDraftScopeLabel));
        OnPropertyChanged(nameof(MonitorLayoutDraftContextLabel));
        OnPropertyChanged(nameof(MonitorLayoutDraftContextHint));
        OnPropertyChanged(nameof(MonitorLayoutSectionHeading));
        OnPropertyChanged(nameof(MonitorLayoutListHint));
        OnPropertyChanged(nameof(ActivePresetPointFilterHeading));
        OnPropertyChanged(nameof(ActivePresetPointFilterHint));
        OnPropertyChanged(nameof(ActivePresetCompressorFilterHeading));
        OnPropertyChanged(nameof(ActivePresetCompressorFilterHint));
        OnPropertyChanged(nameof(ActivePresetCompareHeading));
        OnPropertyChanged(nameof(ActivePresetCompareHint));
        OnPropertyChanged(nameof(ChartLiveStateText));
        OnPropertyChanged(nameof(ChartLiveStateDetail));
        OnPropertyChanged(nameof(ChartTimeAxisText));
        // The cursor is re-evaluated at its current ratio so its labels pick up the new settings
        // before the panels are rebuilt.
        if (HasCursor)
            UpdateCursor(CursorRatio, CurrentNow);
        RebuildAll();
        RequestTimeAxisRebuild?.Invoke();
        RaiseControlQualityProperties();
    }

    private void OnCompressorsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Handlers are detached from removed compressors so they stop driving this view model's
        // properties.
        if (e.OldItems is not null)
            DetachCompressorHandlers(e.OldItems.OfType<CompressorInstanceViewModel>());

        if (e.NewItems is not null)
            AttachCompressorHandlers(e.NewItems.OfType<CompressorInstanceViewModel>());

        SetupAvailableChannels();
        SyncQualitySnapshotsWithCompressors();
        SampleCompressorStates(CurrentNow);
        RaiseCompressorMotionProperties();
        AutoStartMonitoringIfNeeded();
        // The context hint is re-raised only when no scope value is set or the scope kind resolves
        // to compressor family.
        if (string.IsNullOrWhiteSpace(MonitorLayoutDraftScopeValue) ||
            string.Equals(ResolveMonitorLayoutScopeKind(MonitorLayoutDraftScopeKind), LayoutScopeCompressorFamily, StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(MonitorLayoutDraftContextHint));
        }
        RefreshSavedMonitorLayouts();
        RaiseControlQualityProperties();
    }

    private void OnCompressorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Three tiers of reaction: run and state changes can auto-start monitoring; speed, run and
        // state changes refresh motion properties; the wider set, including every fault flag,
        // refreshes control-quality properties.
        if (e.PropertyName is nameof(CompressorInstanceViewModel.IsRunning)
            or nameof(CompressorInstanceViewModel.CurrentStateName))
            AutoStartMonitoringIfNeeded();

        if (e.PropertyName is nameof(CompressorInstanceViewModel.SpeedFromDemand)
            or nameof(CompressorInstanceViewModel.IsRunning)
            or nameof(CompressorInstanceViewModel.CurrentStateName))
            RaiseCompressorMotionProperties();

        if (e.PropertyName is
            nameof(CompressorInstanceViewModel.Demand) or
            nameof(CompressorInstanceViewModel.SpeedFromDemand) or
            nameof(CompressorInstanceViewModel.HasAlarm) or
            nameof(CompressorInstanceViewModel.IsRunning) or
            nameof(CompressorInstanceViewModel.CurrentStateName) or
            nameof(CompressorInstanceViewModel.IsFaultWord1Active) or
            nameof(CompressorInstanceViewModel.IsBearingFaultsActive) or
            nameof(CompressorInstanceViewModel.IsMotorFaultsActive) or
            nameof(CompressorInstanceViewModel.IsSensorFaultsActive) or
            nameof(CompressorInstanceViewModel.IsVtTFault1Active) or
            nameof(CompressorInstanceViewModel.IsVtTFault2Active) or
            nameof(CompressorInstanceViewModel.IsVtTFault3Active) or
            nameof(CompressorInstanceViewModel.IsVtVfdFault1LowActive) or
            nameof(CompressorInstanceViewModel.IsVtVfdFault2LowActive) or
            nameof(CompressorInstanceViewModel.IsVtBearingFaultActive) or
            nameof(CompressorInstanceViewModel.IsVtVfdFault1HighActive) or
            nameof(CompressorInstanceViewModel.IsVtVfdFault2HighActive))
        {
            RaiseControlQualityProperties();
        }
    }

    private void AttachCompressorHandlers(IEnumerable<CompressorInstanceViewModel> compressors)
    {
        foreach (var compressor in compressors)
            compressor.PropertyChanged += OnCompressorPropertyChanged;
    }

    private void DetachCompressorHandlers(IEnumerable<CompressorInstanceViewModel> compressors)
    {
        foreach (var compressor in compressors)
            compressor.PropertyChanged -= OnCompressorPropertyChanged;
    }

    private void SyncQualitySnapshotsWithCompressors()
    {
        var activeNumbers = _compressors.Compressors.Select(c => c.CompressorNumber).ToHashSet();
        // Stale keys are copied to a list first, because removing entries while enumerating Keys
        // would throw.
        foreach (var stale in _qualitySnapshots.Keys.Where(key => !activeNumbers.Contains(key)).ToList())
            _qualitySnapshots.Remove(stale);

        foreach (var compressor in _compressors.Compressors)
            _qualitySnapshots.TryAdd(compressor.CompressorNumber, CreateSnapshot(compressor));
    }

    private void AutoStartMonitoringIfNeeded()
    {
        // Does nothing while running; otherwise one compressor matching ShouldAutoStartMonitoring
        // is enough to start monitoring.
        if (IsRunning)
            return;

        if (_compressors.Compressors.Any(ShouldAutoStartMonitoring))
            StartMonitoring();
    }


    [RelayCommand]
    public void StartMonitoring()
    {
        // The guard prevents a second start from logging a duplicate session-started event.
        if (IsRunning) return;
        // The stopwatch is started only once; after a pause it is already running, so elapsed time
        // keeps counting across the pause.
        if (!_clock.IsRunning) _clock.Start();
        _timer.Start();
        IsRunning = true;
        StatusText = GetMonitorStatusText(true);
        IsLiveMode = true;
        // Resuming returns the charts to live mode with no pan, so they follow the newest samples.
        PanOffsetSec = 0;

        SampleCompressorStates(CurrentNow);
        AddQualityEvent(CurrentNow, "Session", "All", GetResourceString("Monitor_EventSessionStarted", "Control quality monitoring started."), "Green");
        RaiseControlQualityProperties();
    }

    [RelayCommand]
    public void StopMonitoring()
    {
        // There is no running check here, so each call overwrites _pausedAt and logs another pause
        // event; the stopwatch itself keeps running.
        _pausedAt = _clock.Elapsed.TotalSeconds;
        _timer.Stop();
        IsRunning = false;
        StatusText = GetMonitorStatusText(false);
        AddQualityEvent(CurrentNow, "Session", "All", GetResourceString("Monitor_EventSessionPaused", "Control quality monitoring paused."), "Gray");
        RaiseControlQualityProperties();
    }

    [RelayCommand]
    private void TogglePause()
    {
        // Toggles on IsRunning, so either path keeps the timer, status text and event log
        // consistent.
        if (IsRunning) StopMonitoring();
        else           StartMonitoring();
    }

    [RelayCommand]
    private void StartTestSession()
    {
        // History is cleared before the new start time is taken, so the session begins with empty
        // logs.
        ClearHistoryCore(false);

        if (!_clock.IsRunning)
            _clock.Start();

        // Start time is read from CurrentNow after the stopwatch is known to run, so it shares a
        // timeline with the events logged next.
        _sessionStartedAtSeconds = CurrentNow;
        _sessionEndedAtSeconds = double.NaN;
        _sessionStartedAtLocal = DateTime.Now;
        _firstPositiveDemandAt.Clear();
        _firstRunningAt.Clear();
        IsTestSessionActive = true;

        var normalizedSessionName = EnsureTestSessionName(refreshDefaultIfUnchanged: true);
        AddQualityEvent(CurrentNow, "Session", "All", FormatResource("Monitor_EventTestStartedFormat", "Test session started: {0}.", normalizedSessionName), "Green");

        // If monitoring was paused it is resumed here, and StartMonitoring logs its own
        // session-started event after the test-started event.
        if (!IsRunning)
            StartMonitoring();

        RaiseControlQualityProperties();
        RaiseSessionProperties();
    }

    [RelayCommand]
    private void EndTestSession()
    {
        // Ending without a recorded start sets the start to now, giving a zero-length session. An
        // existing local start time is kept because of ??=.
        if (double.IsNaN(_sessionStartedAtSeconds))
        {
            _sessionStartedAtSeconds = CurrentNow;
            _sessionStartedAtLocal ??= DateTime.Now;
        }

        // The end time is taken from the same CurrentNow timeline as the start, so their
        // difference is the session length in seconds.
        _sessionEndedAtSeconds = CurrentNow;
        IsTestSessionActive = false;
        // The name is normalised here without regenerating an untouched default, unlike StartTestSession.
        EnsureTestSessionName(refreshDefaultIfUnchanged: false);
        AddQualityEvent(CurrentNow, "Session", "All", GetResourceString("Monitor_EventTestEnded", "Test session ended. Review monitor evidence and export the report."), "Blue");
        RaiseControlQualityProperties();
        RaiseSessionProperties();
    }
}
