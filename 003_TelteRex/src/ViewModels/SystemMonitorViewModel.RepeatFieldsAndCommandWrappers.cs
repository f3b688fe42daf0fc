/*
 * Holds the monitor view's bindable state as CommunityToolkit observable fields, and exposes its
 * user actions as relay commands that each forward to one helper method. The generator turns each
 * field into a public property, and each matching OnXChanged hook runs only after the value has
 * actually changed. Changing live mode, pan offset or plant-monitor window resamples the series
 * for the current view range through DecimateNormalized or DecimateSelected, depending on
 * IsNormalized, and then calls RefreshChart. A few hooks also push values into
 * _testSessionSettings or raise change notices for the layout-draft binding properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Media;
using TelteRex.Controls;

namespace TelteRex.ViewModels
{
    public partial class SystemMonitorViewModel : ViewModelBase
    {
        [ObservableProperty]
        private bool _hasCursor = false;

        [ObservableProperty]
        private string _cursorTimeLabel = "-- --";

        [ObservableProperty]
        private string _statusText = "";

        [ObservableProperty]
        private bool _showCursorLegend = false;

        [ObservableProperty]
        private bool _isNormalized = false;

        [ObservableProperty]
        private bool _isLiveMode = true;

        /// <summary>
        /// Clears _chartHistoryEnd on every switch. On leaving live mode, _cursorTimeSec takes
        /// _currentOffsetSec only if it is negative, so a time of zero or more is kept. Entering
        /// live mode sets a fixed status string and leaving it empties StatusText. Either way,
        /// SetHasCursor(false) ends the method.
        /// </summary>
        partial void OnIsLiveModeChanged(bool value)
        {
            _chartHistoryEnd = null;
            if (!value && _cursorTimeSec < 0)
                _cursorTimeSec = _currentOffsetSec;
            StatusText = value ? "繚託繚懟繚託繚懟繚託继" : "";
            SetHasCursor(false);
        }

        [ObservableProperty]
        private double _panOffsetSec = 0;

        /// <summary>
        /// The discarded result shows only the resampling side effect is wanted. The mode is chosen
        /// by IsNormalized, and RefreshChart must run after it so the chart draws the new data.
        /// </summary>
        partial void OnPanOffsetSecChanged(double value)
        {
            if (IsNormalized)
            {
                _ = DecimateNormalized(ViewStartSec, ViewEndSec);
            }
            else
            {
                _ = DecimateSelected(ViewStartSec, ViewEndSec);
            }
            RefreshChart();
        }

        [ObservableProperty]
        private bool _isTestSessionActive = false;

        [ObservableProperty]
        private string _testSessionName = "Eng Assessment";

        /// <summary>
        /// Blank or whitespace names are not copied to the connection settings, which keep the last
        /// non-blank name while the bound text itself stays blank.
        /// </summary>
        partial void OnTestSessionNameChanged(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                _testSessionSettings.Connection.ActiveTestSessionName = value;
            }
        }

        [ObservableProperty]
        private string _engineerNotes = "";

        [ObservableProperty]
        private string _lastReportPath = "";

        [ObservableProperty]
        private string _monitorLayoutDraftName = "";

        [ObservableProperty]
        private string _monitorLayoutDraftScopeKind = "";

        /// <summary>
        /// The draft scope kind and value each raise a notice for their Binding counterpart,
        /// because that property is not generated and the UI would not update otherwise.
        /// </summary>
        partial void OnMonitorLayoutDraftScopeKindChanged(string value)
        {
            OnPropertyChanged(nameof(MonitorLayoutDraftScopeKindBinding));
        }

        [ObservableProperty]
        private string _monitorLayoutDraftScopeValue = "";

        partial void OnMonitorLayoutDraftScopeValueChanged(string value)
        {
            OnPropertyChanged(nameof(MonitorLayoutDraftScopeValueBinding));
        }

        [ObservableProperty]
        private bool _isReportExportEnabled = true;

        [ObservableProperty]
        private string _plantMonitorStatus = "Plant monitor idle";

        [ObservableProperty]
        private bool _isPlantMonitorExpanded = true;

        [ObservableProperty]
        private string _plantMonitorRangeStatus = "-";

        [ObservableProperty]
        private double _plantMonitorWindowSeconds = 300.0;

        /// <summary>
        /// MaxPanOffsetSec and PanOffsetSec are reset only when the window differs from the current
        /// maximum by more than 0.01 s. Pan is then clamped to the same value. For example, 600
        /// with a maximum of 300 gives both 600, and -5 gives both 0. If PanOffsetSec really
        /// changes, its own hook resamples and refreshes first, and this method then does both
        /// again for the new range.
        /// </summary>
        partial void OnPlantMonitorWindowSecondsChanged(double value)
        {
            if (Math.Abs(value - MaxPanOffsetSec) > 0.01)
            {
                MaxPanOffsetSec = Math.Max(0, value);
                PanOffsetSec = Math.Min(Math.Max(0, value), MaxPanOffsetSec);
            }
            if (IsNormalized)
            {
                _ = DecimateNormalized(ViewStartSec, ViewEndSec);
            }
            else
            {
                _ = DecimateSelected(ViewStartSec, ViewEndSec);
            }
            RefreshChart();
        }

        [ObservableProperty]
        private double _pinnedCursorRatio = 0;

        [ObservableProperty]
        private bool _hasPinnedCursor = false;

        [ObservableProperty]
        private string _pinnedTimeLabel = "-- --";

        [ObservableProperty]
        private bool _showPinnedLegend = false;

        [ObservableProperty]
        private double _maxPanOffsetSec = 0;

        [ObservableProperty]
        private bool _isOverlayMode = false;

        /// <summary>
        /// The overlay defaults fit together: the middle gridline sits at 30000, half of the 60000
        /// height, and the bottom gridline sits at the full height. The labels read 30.0, 0.0 and
        /// -30.0 from top to bottom.
        /// </summary>
        [ObservableProperty]
        private double _overlayHeight = 60000;

        [ObservableProperty]
        private string _overlayYTopLabel = "30.0";

        [ObservableProperty]
        private string _overlayYMidLabel = "0.0";

        [ObservableProperty]
        private string _overlayYBotLabel = "-30.0";

        [ObservableProperty]
        private Geometry _overlayGridGeometry = Geometry.Empty;

        [ObservableProperty]
        private double _overlayYMidTop = 30000;

        [ObservableProperty]
        private double _overlayYBotTop = 60000;

        [ObservableProperty]
        private double _overlayCursorX = 0;

        [ObservableProperty]
        private double _overlayPinnedX = 0;
    }

    /// <summary>
    /// SystemMonitorViewModel.WorkspaceHandlersAndMarkup.cs's one-line command wrappers: another version of the commands the
    /// built pieces declare, over helpers (ToggleRecording, StartSampling, AskExportReport and the rest)
    /// that no file holds.
    /// </summary>
    public partial class SystemMonitorViewModel
    {
        /// <summary>
        /// Each [RelayCommand] method gives a generated command property named after the method
        /// plus "Command", such as RecordWorkspaceCommand, and the body just calls one helper.
        /// </summary>
        [RelayCommand] private void RecordWorkspace() => ToggleRecording();
        [RelayCommand] private void ExportWorkspaceReport() => ExportHistoryReport();

        [RelayCommand] private void StartMonitoring() => StartSampling();
        [RelayCommand] private void StopMonitoring() => StopSampling();
        /// <summary>
        /// Passes the opposite of IsSamplingPaused, so the same command pauses sampling when it is
        /// running and resumes it when it is paused.
        /// </summary>
        [RelayCommand] private void TogglePause() => PauseSampling(!IsSamplingPaused);
        [RelayCommand] private void StartTestSession() => StartTesting();
        [RelayCommand] private void EndTestSession() => EndTesting();
        [RelayCommand] private void ExportTestReport() => AskExportReport();

        [RelayCommand] private void ClearHistory() => ClearSamples();
        [RelayCommand] private void ToggleNormalized() => IsNormalized = !IsNormalized;
        /// <summary>
        /// Flips ChartMixed; IsOverlayMode is not set here.
        /// </summary>
        [RelayCommand] private void ToggleOverlayMode() => ChartMixed = !ChartMixed;

        /// <summary>
        /// Goes through the WorkspaceLive command method below, so JumpToLiveCommand and
        /// WorkspaceLiveCommand both end in FollowWorkspaceLive.
        /// </summary>
        [RelayCommand] private void JumpToLive() => WorkspaceLive();

        [RelayCommand]
        private void SetTimeWindow(object? parameter)
        {
            // Only a string that parses as an int reaches SetWindow: "300" gives SetWindow(300),
            // while "5m", null or a boxed number are ignored.
            if (parameter is string text && int.TryParse(text, out var secs))
                SetWindow(secs);
        }

        [RelayCommand] private void ResetPanelYAxisScale(ChartPanelVm panel) => panel.ResetYAxisZoom();
        /// <summary>
        /// The factors 0.8 and 1.25 are reciprocals, so one increase followed by one decrease
        /// multiplies the zoom by exactly 1.
        /// </summary>
        [RelayCommand] private void IncreasePanelYAxisScale(ChartPanelVm panel) => panel.AdjustYAxisZoom(0.8);
        [RelayCommand] private void DecreasePanelYAxisScale(ChartPanelVm panel) => panel.AdjustYAxisZoom(1.25);

        [RelayCommand]
        private void ToggleGroup(string? name) => SelectGroup(name);

        [RelayCommand] private void ToggleChannel(MonitorChannel channel) => ToggleChannelVisibility(channel);

        [RelayCommand] private void AddDefaultChannels() => AddSelectedMonitorChannels();

        [RelayCommand]
        private void ApplyChannelPreset(string? name) => ApplyPresetByName(name);

        [RelayCommand] private void TogglePresetPointFilter(PresetPointFilterVm point) => TogglePresetPoint(point);

        /// <summary>
        /// Select-all relies on the default argument of SetPresetPointsOn, while clear passes false
        /// explicitly. The compressor pair below works the same way.
        /// </summary>
        [RelayCommand] private void SelectAllPresetPoints() => SetPresetPointsOn();

        [RelayCommand] private void ClearPresetPoints() => SetPresetPointsOn(false);

        [RelayCommand] private void TogglePresetCompressorFilter(PresetCompressorFilterVm compressor) => TogglePresetCompressor(compressor);

        [RelayCommand] private void SelectAllPresetCompressors() => SetPresetCompressorsOn();

        [RelayCommand] private void ClearPresetCompressors() => SetPresetCompressorsOn(false);

        [RelayCommand] private void TogglePresetComparePoint(PresetPointFilterVm point) => TogglePresetCompare(point);
        [RelayCommand] private void SaveCurrentMonitorLayout() => SaveCurrentMonitorLayoutRecipe();
        [RelayCommand] private void ApplySavedMonitorLayout(SavedMonitorLayoutVm layout) => ApplySavedMonitorLayoutRecipe(layout);
        [RelayCommand] private void DeleteSavedMonitorLayout(SavedMonitorLayoutVm layout) => DeleteSavedMonitorLayoutRecipe(layout);
        [RelayCommand] private void ApplyPlantMonitorRange(PlantMonitorLaneVm lane) => ApplyPlantSignalRange(lane);
        [RelayCommand] private void ResetPlantMonitorDefaults() => ResetPlantSignalDefaults();
        [RelayCommand] private void OpenWorkspaceColorPicker() => OpenWorkspacePicker();
        [RelayCommand] private void CloseWorkspaceColorPicker() => CloseWorkspacePicker();
        [RelayCommand] private void ChooseWorkspaceColor(string? hex) => ChooseWorkspaceSignalColor(hex);
        [RelayCommand] private void ApplyWorkspaceColor() => ApplyWorkspaceSignalColor();
        [RelayCommand] private void ResetWorkspaceColor() => ResetWorkspaceSignalColor();

        [RelayCommand] private void SelectWorkspacePlot(MonitorWorkspacePlot plot) => SelectWorkspacePanel(plot);
        /// <summary>
        /// Calls the ApplyWorkspaceRange command method, so ApplyWorkspaceViewCommand and
        /// ApplyWorkspaceRangeCommand both reach ApplySelectedWorkspaceSignalRange.
        /// </summary>
        [RelayCommand] private void ApplyWorkspaceView() => ApplyWorkspaceRange();
        [RelayCommand] private void RestoreWorkspaceView() => RestoreWorkspaceTimeRange();
        [RelayCommand] private void ToggleWorkspaceFreeze() => ToggleWorkspaceTimeRangePause();
        [RelayCommand] private void WorkspaceLive() => FollowWorkspaceLive();
        /// <summary>
        /// Toggles the drawer flag inline rather than through a helper method.
        /// </summary>
        [RelayCommand] private void ToggleWorkspaceDrawer() => WorkspaceDrawerOpen = !WorkspaceDrawerOpen;
        [RelayCommand] private void OpenWorkspaceInjection() => OpenWorkspaceFaultInjection();
        [RelayCommand] private void FitWorkspaceSignal() => FitSelectedWorkspaceSignal();
        [RelayCommand] private void FitWorkspaceLimits() => FitSelectedWorkspaceLimits();
        [RelayCommand] private void ApplyWorkspaceRange() => ApplySelectedWorkspaceSignalRange();
    }
}
