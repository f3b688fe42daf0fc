/*
 * Reacts to the MVVM toolkit's property-change hooks for the system monitor view model. Each
 * change is routed into chart rebuilds, status notifications, layout-hint refreshes or workspace
 * filtering. Several handlers branch on _workspaceReady. Once it is set, time-window edits refresh
 * the workspace frame and save it. Before that, they rebuild all charts and ask the view to
 * rebuild its time axis. Out-of-range inputs are corrected by assigning the property again, which
 * re-enters the same handler with the fixed value.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TelteRex.ViewModels
{
    public partial class SystemMonitorViewModel : ViewModelBase
    {
        /// <summary>
        /// The toolkit generates an IsPlantMonitoringRunning property with change notification from
        /// this field.
        /// </summary>
        [ObservableProperty]
        private bool _isPlantMonitoringRunning;

        partial void OnIsRunningChanged(bool value)
        {
            RaiseChartStatusProperties();
        }

        partial void OnTimeWindowSecondsChanged(double value)
        {
            // Valid windows run from 5 seconds up to StateHistoryRetentionSeconds. For example, 2
            // becomes 5, while NaN or infinity falls back to 60.
            if (!double.IsFinite(value) || value < 5d || value > StateHistoryRetentionSeconds)
            {
                // This assignment re-runs the handler with the corrected value, which then passes
                // the check and does the refresh. The return keeps this call from acting on the
                // invalid value.
                TimeWindowSeconds = double.IsFinite(value)
                    ? Math.Clamp(value, 5d, StateHistoryRetentionSeconds)
                    : 60d;
                return;
            }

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

        partial void OnChartWidthChanged(double value)
        {
            RebuildAll();
            RequestTimeAxisRebuild?.Invoke();
        }

        partial void OnCursorRatioChanged(double value)
        {
            RebuildAll();
        }

        partial void OnIsLiveModeChanged(bool value)
        {
            RaiseChartStatusProperties();
            RequestTimeAxisRebuild?.Invoke();
        }

        partial void OnPanOffsetSecChanged(double value)
        {
            RaiseChartStatusProperties();
            OnPropertyChanged(nameof(ScrollPosition));
        }

        partial void OnTestSessionNameChanged(string value)
        {
            // Once the workspace is ready, session-name changes leave the layout hint and the
            // saved-layout list untouched.
            if (_workspaceReady)
            {
                return;
            }

            OnPropertyChanged(nameof(MonitorLayoutDraftContextHint));
            RefreshSavedMonitorLayouts();
        }

        partial void OnMonitorLayoutDraftScopeKindChanged(string value)
        {
            // Only a blank scope value is replaced by a suggestion for the new kind, so a typed
            // value is kept.
            if (string.IsNullOrWhiteSpace(MonitorLayoutDraftScopeValue))
            {
                MonitorLayoutDraftScopeValue = GetSuggestedMonitorLayoutScopeValue(value);
            }

            OnPropertyChanged(nameof(MonitorLayoutDraftContextHint));
        }

        partial void OnMonitorLayoutDraftScopeValueChanged(string value)
        {
            OnPropertyChanged(nameof(MonitorLayoutDraftContextHint));
        }

        partial void OnPlantMonitorWindowSecondsChanged(double value)
        {
            // While _updatingPlantMonitorWindow is set, the new value is not passed on to the
            // quality monitor.
            if (!_updatingPlantMonitorWindow)
            {
                _plantControlQualityMonitor.SetWindowSeconds(value);
            }
        }

        // ── 工作台事件 ──
        partial void OnWorkspaceColorTextChanged(string value)
        {
            // Any edit to the colour text clears an earlier invalid flag.
            WorkspaceColorInvalid = false;
        }

        partial void OnWorkspaceTargetPlotChanged(int value)
        {
            // Only plots 1 and 2 are accepted. Any other value is reset to 1, and that assignment
            // runs this handler again to refresh for plot 1.
            if (value != 1 && value != 2) { WorkspaceTargetPlot = 1; return; }
            foreach (var signal in _workspaceSignals.Values) signal.RefreshSelection(value);
            UpperPlot?.RefreshSelection();
            LowerPlot?.RefreshSelection();
            FilterWorkspaceSignals();
        }

        partial void OnWorkspaceViewChanged(string value)
        {
            // While _workspaceChanging is set, view changes are not applied.
            if (_workspaceReady && !_workspaceChanging) ApplyWorkspaceView();
        }

        partial void OnWorkspaceEquipmentFilterChanged(string value)
        {
            FilterWorkspaceSignals();
            // A preset view, meaning anything but "custom", is reapplied to match the new
            // equipment filter, while a custom view keeps its signals.
            if (_workspaceReady && !_workspaceChanging && WorkspaceView != "custom") ApplyWorkspaceView();
        }

        partial void OnWorkspaceSearchChanged(string value) => FilterWorkspaceSignals();

        partial void OnWorkspaceSelectedOnlyChanged(bool value) => FilterWorkspaceSignals();

        partial void OnWorkspaceFrozenChanged(bool value)
        {
            OnPropertyChanged(nameof(WorkspaceFreezeLabel));
            // Unfreezing moves the window end to the current time and clears the cursor to NaN, so
            // the frame resumes at now.
            if (!value)
            {
                _workspaceEnd = CurrentNow;
                _workspaceCursor = double.NaN;
            }
            RefreshWorkspaceFrame();
        }

        partial void OnWorkspaceSelectedSignalChanged(MonitorWorkspaceSignal? value)
        {
            RefreshWorkspaceColorEditor(false);
            // Limits are shown in display units with up to eight significant digits in the current
            // culture. With no selection, both boxes become empty.
            WorkspaceMinimumText = value?.ToDisplay(value.Minimum).ToString("G8", CultureInfo.CurrentCulture) ?? string.Empty;
            WorkspaceMaximumText = value?.ToDisplay(value.Maximum).ToString("G8", CultureInfo.CurrentCulture) ?? string.Empty;
            WorkspaceFrame?.Invoke();
        }
    }
}
