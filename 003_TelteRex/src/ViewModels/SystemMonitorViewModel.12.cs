using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PidLab.Core.Algorithms;

namespace TelteRex.ViewModels
{
    public partial class SystemMonitorViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _activePresetKey = "pf713";

        [ObservableProperty]
        private string _activePresetLabel = "PF713流速調整";

        [ObservableProperty]
        private string _plantCursorTime = "今";

        [ObservableProperty]
        private string _workspaceColorText = "#00FF00";

        [ObservableProperty]
        private bool _workspaceColorInvalid;

        [ObservableProperty]
        private bool _workspaceColorPickerOpen;

        [ObservableProperty]
        private int _workspaceTargetPlot = 1;

        [ObservableProperty]
        private int _workspaceToolTab;

        [ObservableProperty]
        private string _workspaceView = "auto";

        [ObservableProperty]
        private string _workspaceEquipmentFilter = "all";

        [ObservableProperty]
        private string _workspaceSearch = string.Empty;

        [ObservableProperty]
        private bool _workspaceSelectedOnly;

        [ObservableProperty]
        private bool _workspaceFrozen;

        [ObservableProperty]
        private string _workspacePhase = "久遠";

        [ObservableProperty]
        private string _workspaceProtection = "對象未知";

        [ObservableProperty]
        private string _workspaceInjection = "無注入";

        [ObservableProperty]
        private string _workspaceHint = "原曲線、H1 與 H2 都來自監看流水帳；解讀時只對照同一條時間軸。";

        [ObservableProperty]
        private string _workspaceInspection = "尚未啟動監看，讀取到資料後會在這裡摘要現在、最近和這段秒數內的變化。";

        [ObservableProperty]
        private MonitorWorkspaceSignal? _workspaceSelectedSignal;

        [ObservableProperty]
        private string _workspaceMinimumText = string.Empty;

        [ObservableProperty]
        private string _workspaceMaximumText = string.Empty;

        [ObservableProperty]
        private bool _workspaceShareUnits;

        [ObservableProperty]
        private bool _workspaceDrawerOpen;

        [ObservableProperty]
        private bool _workspaceScaleExpanded;

        [ObservableProperty]
        private bool _workspaceShowAxes = true;

        [ObservableProperty]
        private double _workspaceSeparation = 3;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanResumeLive))]
        [NotifyPropertyChangedFor(nameof(CanStartMonitor))]
        [NotifyPropertyChangedFor(nameof(CanSuspendMonitor))]
        [NotifyPropertyChangedFor(nameof(MonitorPauseTargetLabel))]
        [NotifyPropertyChangedFor(nameof(MonitorPrimaryActionLabel))]
        [NotifyPropertyChangedFor(nameof(MonitorPrimaryActionGlyph))]
        [NotifyPropertyChangedFor(nameof(MonitorStopTargetLabel))]
        [NotifyPropertyChangedFor(nameof(MonitorWorkspaceState))]
        private bool _isRunning;

        [ObservableProperty]
        private bool _isPlantMonitoringRunning;

        [ObservableProperty]
        private double _timeWindowSeconds = 300;

        partial void OnIsRunningChanged(bool value)
        {
            RaiseChartStatusProperties();
        }

        /// <summary>
        /// Rejects a non-finite window or one outside 5 s to StateHistoryRetentionSeconds. NaN or
        /// infinity falls back to 60 s, and a finite value is clamped, so 2 becomes 5. Writing the
        /// property re-enters this handler with a valid value, and that second call does the
        /// rebuild.
        /// </summary>
        partial void OnTimeWindowSecondsChanged(double value)
        {
            if (!double.IsFinite(value) || value < 5d || value > StateHistoryRetentionSeconds)
            {
                TimeWindowSeconds = double.IsFinite(value)
                    ? Math.Clamp(value, 5d, StateHistoryRetentionSeconds)
                    : 60d;
                // Return here so the rebuild runs only once, from the re-entrant call with the
                // corrected value.
                return;
            }

            // Once the workspace is ready, a window change refreshes the workspace frame and
            // persists the layout. Before that, the older chart path rebuilds all series and the
            // time axis.
            if (_workspaceReady)
            {
                RefreshWorkspaceFrame();
                SaveWorkspace();
            }
            else
            {
                RebuildAll();
                RaiseChartStatusProperties();
                RequestTimeAxisRebuild?.Invoke();
            }
        }

        [ObservableProperty]
        private double _chartWidth = 1260;

        partial void OnChartWidthChanged(double value)
        {
            RebuildAll();
            RequestTimeAxisRebuild?.Invoke();
        }

        [ObservableProperty]
        private double _cursorRatio = 0.75;

        partial void OnCursorRatioChanged(double value)
        {
            RebuildAll();
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MonitorModeLabel))]
        [NotifyPropertyChangedFor(nameof(CanResumeLive))]
        private bool _isLiveMode = true;

        partial void OnIsLiveModeChanged(bool value)
        {
            RaiseChartStatusProperties();
            RequestTimeAxisRebuild?.Invoke();
        }

        [ObservableProperty]
        private double _panOffsetSec;

        partial void OnPanOffsetSecChanged(double value)
        {
            RaiseChartStatusProperties();
            OnPropertyChanged(nameof(ScrollPosition));
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MonitorLayoutDraftContextHint))]
        private string _testSessionName = string.Empty;

        /// <summary>
        /// After the workspace is ready, changing the session name does not refresh the saved
        /// layout list or the scope hint.
        /// </summary>
        partial void OnTestSessionNameChanged(string value)
        {
            if (_workspaceReady)
            {
                return;
            }

            OnPropertyChanged(nameof(MonitorLayoutDraftContextHint));
            RefreshSavedMonitorLayouts();
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MonitorLayoutDraftContextHint))]
        private string _monitorLayoutDraftScopeKind = LocalMonitorLayoutDraft.GlobalScopeKind;

        /// <summary>
        /// A new scope kind gets a suggested scope value only while the value is blank, so a value
        /// the operator typed is kept.
        /// </summary>
        partial void OnMonitorLayoutDraftScopeKindChanged(string value)
        {
            if (string.IsNullOrWhiteSpace(MonitorLayoutDraftScopeValue))
            {
                MonitorLayoutDraftScopeValue = GetSuggestedMonitorLayoutScopeValue(value);
            }

            OnPropertyChanged(nameof(MonitorLayoutDraftContextHint));
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MonitorLayoutDraftContextHint))]
        private string _monitorLayoutDraftScopeValue = "global";

        partial void OnMonitorLayoutDraftScopeValueChanged(string value)
        {
            OnPropertyChanged(nameof(MonitorLayoutDraftContextHint));
        }

        [ObservableProperty]
        private double _plantMonitorWindowSeconds = 20;

        /// <summary>
        /// The flag lets code set this property without pushing the value back into the quality
        /// monitor.
        /// </summary>
        partial void OnPlantMonitorWindowSecondsChanged(double value)
        {
            if (!_updatingPlantMonitorWindow)
            {
                _plantControlQualityMonitor.SetWindowSeconds(value);
            }
        }

        // ── 工作台事件 ──
        partial void OnWorkspaceColorTextChanged(string value)
        {
            WorkspaceColorInvalid = false;
        }

        /// <summary>
        /// Only plots 1 and 2 exist. Any other value resets to 1, and that reset re-enters this
        /// handler to refresh the selection.
        /// </summary>
        partial void OnWorkspaceTargetPlotChanged(int value)
        {
            if (value != 1 && value != 2) { WorkspaceTargetPlot = 1; return; }
            // Each signal's selection state depends on the target plot, so it is refreshed before
            // the plots and the filtered list are redrawn.
            foreach (var signal in _workspaceSignals.Values) signal.RefreshSelection(value);
            UpperPlot?.RefreshSelection();
            LowerPlot?.RefreshSelection();
            FilterWorkspaceSignals();
        }

        partial void OnWorkspaceViewChanged(string value)
        {
            // Skipped while _workspaceChanging is set, so changing the view in code during a
            // workspace update does not re-apply the layout partway through.
            if (_workspaceReady && !_workspaceChanging) ApplyWorkspaceView();
        }

        partial void OnWorkspaceEquipmentFilterChanged(string value)
        {
            FilterWorkspaceSignals();
            // A custom view keeps its hand-picked signals, so only preset views are re-applied
            // when the equipment filter changes.
            if (_workspaceReady && !_workspaceChanging && WorkspaceView != "custom") ApplyWorkspaceView();
        }

        partial void OnWorkspaceSearchChanged(string value) => FilterWorkspaceSignals();

        partial void OnWorkspaceSelectedOnlyChanged(bool value) => FilterWorkspaceSignals();

        /// <summary>
        /// Unfreezing snaps the window end to now and clears the cursor (NaN means no cursor), so
        /// the live view resumes at the current time.
        /// </summary>
        partial void OnWorkspaceFrozenChanged(bool value)
        {
            OnPropertyChanged(nameof(WorkspaceFreezeLabel));
            if (!value)
            {
                _workspaceEnd = CurrentNow;
                _workspaceCursor = double.NaN;
            }
            RefreshWorkspaceFrame();
        }

        /// <summary>
        /// The min and max boxes show the signal's limits converted by ToDisplay, with up to 8
        /// significant digits in the current culture. With no signal selected, both boxes are
        /// empty.
        /// </summary>
        partial void OnWorkspaceSelectedSignalChanged(MonitorWorkspaceSignal? value)
        {
            RefreshWorkspaceColorEditor(false);
            WorkspaceMinimumText = value?.ToDisplay(value.Minimum).ToString("G8", CultureInfo.CurrentCulture) ?? string.Empty;
            WorkspaceMaximumText = value?.ToDisplay(value.Maximum).ToString("G8", CultureInfo.CurrentCulture) ?? string.Empty;
            WorkspaceFrame?.Invoke();
        }
    }
}
