/*
 * Implements the monitor's user commands and view callbacks: report export, history clearing, view
 * toggles, per-panel Y scale, strip layout, pan, zoom and cursors, channel and preset selection,
 * saved layouts, the periodic tick and the plant control-quality display. The set
 * _loggedChannelIds decides which cached panels OnTick samples, while the preset selection sets
 * (point suffixes, compressor numbers, compare suffix, extra channel ids) are edited here and then
 * pushed to the chart through ApplyActivePresetVisibility. Most view changes end in RebuildAll,
 * and those that move the time axis also invoke RequestTimeAxisRebuild. OnTick takes a light path
 * when _workspaceReady is set and otherwise samples every logged channel and rebuilds the charts.
 * RefreshPlantControlQualityMonitor copies the plant monitor snapshot into lanes, metrics and the
 * cursor end time that SetPlantTimingCursor relies on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    /// <summary>
    /// Windows System Monitor / PerfMon-style live graphing.
    /// Channels are selected in the group tree.
    /// </summary>
    public partial class SystemMonitorViewModel : ViewModelBase
    {
        // ------------------------------------------------------------------ Commands

        [RelayCommand]
        private void ExportTestReport()
        {
            // When export is locked, only a status message is shown and a running session is left
            // running.
            if (!IsReportExportEnabled)
            {
                StatusText = ReportExportLockedMessage;
                return;
            }

            if (IsTestSessionActive)
            {
                // The session is ended before the name is resolved and the report is built, and it
                // stays ended even if the save dialog is later cancelled.
                EndTestSession();
            }

            // An untouched default name is kept, so the file is named after the session just ended.
            string testName = EnsureTestSessionName(refreshDefaultIfUnchanged: false);
            // The folder is relative to the process working directory, not the executable folder,
            // and CreateDirectory does nothing if it already exists.
            string baseFolder = Path.Combine(Directory.GetCurrentDirectory(), "Reports");
            Directory.CreateDirectory(baseFolder);
            string safeName = MakeSafeFileName(testName);
            // The timestamp is to the second, so two exports within the same second get the same
            // default name and OverwritePrompt then asks before replacing.
            string defaultPath = Path.Combine(baseFolder, $"{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.md");

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = GetResourceString("Monitor_ExportDialogTitle", "Export Control Quality Report"),
                Filter = "Markdown report (*.md)|*.md|Text report (*.txt)|*.txt|All files (*.*)|*.*",
                InitialDirectory = baseFolder,
                FileName = Path.GetFileName(defaultPath),
                DefaultExt = ".md",
                AddExtension = true,
                OverwritePrompt = true
            };

            // ShowDialog returns a nullable bool, and both false and null count as cancel.
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // Encoding.UTF8 makes WriteAllText emit a byte-order mark; a write exception
            // propagates before LastReportPath or the event are updated.
            File.WriteAllText(dlg.FileName, BuildMarkdownReport(testName), System.Text.Encoding.UTF8);
            LastReportPath = dlg.FileName;
            AddQualityEvent(CurrentNow, "Report", "All", FormatResource("Monitor_EventReportExportedFormat", "Report exported to {0}.", Path.GetFileName(dlg.FileName)), "Green");
            RaiseSessionProperties();
        }

        [RelayCommand]
        private void ClearHistory()
        {
            ClearHistoryCore(addClearEvent: true);
        }

        private void ClearHistoryCore(bool addClearEvent)
        {
            // Visible ids are captured first because the logged set is rebuilt from them, so
            // channels that were logged but hidden stop being sampled after a clear.
            List<string> visibleIds = ChartPanels.Select(p => p.Channel.Id).ToList();

            // Every cached panel is cleared, not only the visible ones, so re-enabling a hidden
            // channel starts from an empty buffer.
            foreach (ChartPanelVm panel in _panelCache.Values)
            {
                panel.Buffer.Clear();
            }

            _loggedChannelIds.Clear();
            foreach (string id in visibleIds)
            {
                _loggedChannelIds.Add(id);
            }

            ControlQualityEvents.Clear();
            _sessionEventLog.Clear();
            _qualitySnapshots.Clear();
            SyncQualitySnapshotsWithCompressors();
            _stateHistory.Clear();
            // The compressor states are sampled at CurrentNow right after the state history is
            // cleared, rather than waiting for the next tick.
            SampleCompressorStates(CurrentNow);
            _recentStates.Clear();
            _firstPositiveDemandAt.Clear();
            _firstRunningAt.Clear();
            _plantControlQualityMonitor.ClearHistory();
            RefreshPlantControlQualityMonitor();

            // The event is added after all clears so it survives as the first entry of the new
            // log; callers pass false to clear silently.
            if (addClearEvent)
            {
                AddQualityEvent(CurrentNow, "Session", "All", GetResourceString("Monitor_EventHistoryCleared", "Monitor history cleared."), "Gray");
            }

            RaiseControlQualityProperties();
            RaiseSessionProperties();
        }

        [RelayCommand]
        private void ToggleNormalized()
        {
            IsNormalized = !IsNormalized;
            RebuildAll();
        }

        [RelayCommand]
        private void ToggleOverlayMode()
        {
            IsOverlayMode = !IsOverlayMode;
            RebuildAll();
        }

        [RelayCommand]
        private void JumpToLive()
        {
            // A zero offset together with live mode puts the axis anchor back on the current time;
            // the invoke is null-conditional so a missing view handler is harmless.
            PanOffsetSec = 0;
            IsLiveMode = true;
            RebuildAll();
            RequestTimeAxisRebuild?.Invoke();
        }

        [RelayCommand]
        private void SetTimeWindow(object param)
        {
            // Only a boxed double is accepted, so an int or a string parameter such as "60" is
            // silently ignored.
            if (param is double seconds)
            {
                TimeWindowSeconds = seconds;
            }
        }

        public void ToggleYAxisScaleEditor(ChartPanelVm? panel)
        {
            if (panel == null)
            {
                return;
            }

            // The new state is taken before the loop because the loop also closes this panel; the
            // result is at most one open editor among ChartPanels, and clicking the open one
            // closes it.
            bool open = !panel.IsYAxisScaleEditorOpen;
            foreach (ChartPanelVm other in ChartPanels)
            {
                other.IsYAxisScaleEditorOpen = false;
            }
            panel.IsYAxisScaleEditorOpen = open;
        }

        [RelayCommand]
        private void ResetPanelYAxisScale(ChartPanelVm? panel)
        {
            if (panel == null)
            {
                return;
            }

            // Resetting keeps the editor open so repeated adjustments stay in view.
            panel.YAxisScale = 1.0;
            panel.IsYAxisScaleEditorOpen = true;
            RebuildAll();
        }

        [RelayCommand]
        private void IncreasePanelYAxisScale(ChartPanelVm? panel)
        {
            ChangePanelYAxisScale(panel, +0.25);
        }

        [RelayCommand]
        private void DecreasePanelYAxisScale(ChartPanelVm? panel)
        {
            ChangePanelYAxisScale(panel, -0.25);
        }

        private void ChangePanelYAxisScale(ChartPanelVm? panel, double delta)
        {
            if (panel == null)
            {
                return;
            }

            // Steps of 0.25 are exact in binary, so no drift builds up; for example 2.75 + 0.25
            // gives 3.0, a further increase clamps 3.25 back to 3.0, and decreasing from 1.0
            // clamps 0.75 to 1.0.
            panel.YAxisScale = Math.Clamp(panel.YAxisScale + delta, 1.0, 3.0);
            panel.IsYAxisScaleEditorOpen = true;
            RebuildAll();
        }

        // ------------------------------------------------------------------ Layout

        /// <summary>
        /// Called from the view with the actual measured height of the available area.
        /// Strip height depends on how many channels are active:
        ///  - 0 channels      → default height
        ///  - 1–3 channels    → share the available height, clamped per channel count
        ///  - 4+ channels     → fixed default height
        /// The overlay lane always fills the available height.
        /// </summary>
        public void UpdateStripLayout(int stripCount, double availableH)
        {
            // The overlay never drops below 80; for availableH 600 the height is 600, the middle
            // label top 295 and the bottom label top 580.
            OverlayHeight  = Math.Max(80, availableH);
            OverlayYMidTop = OverlayHeight * 0.5 - 5;
            OverlayYBotTop = OverlayHeight - 20;

            double lane;
            // Worked values: one channel with availableH 900 gives 420 and with 90 gives 120, so a
            // lane can be taller than the space; two channels with 400 give 200; three channels
            // with 300 give 100, raised to 110.
            switch (stripCount)
            {
                case <= 0:
                    // No channel selected — keep a comfortable default height so the empty
                    // state is readable instead of paper-thin.
                    lane = 120;
                    break;

                case 1:
                    // Single channel: use the V-space the user has given the chart, up to a cap.
                    lane = Math.Max(120, Math.Min(availableH, 420));
                    break;

                case 2:
                    // Two channels: still generous, but share V-space 50/50.
                    lane = Math.Max(120, Math.Min(availableH / 2, 260));
                    break;

                case 3:
                    // Three channels: share V-space in thirds within a tighter range.
                    lane = Math.Max(110, Math.Min(availableH / 3, 180));
                    break;

                default:
                    // 4+ channels: fixed strip height.
                    lane = 120;
                    break;
            }

            StripHeight = lane;
            RebuildAll();
        }

        // ------------------------------------------------------------------ Pan / zoom

        public void PanByPixels(double dx)
        {
            // Below 10 px the seconds-per-pixel ratio would blow up (or divide by zero), so the
            // pan is ignored.
            if (ChartWidth < 10) return;
            // With a 60 s window over 600 px each pixel is 0.1 s, so dx 50 moves the view 5 s
            // back; a positive dx goes back in time and the offset never goes below 0.
            double secsPerPx = TimeWindowSeconds / ChartWidth;
            PanOffsetSec     = Math.Max(0, PanOffsetSec + dx * secsPerPx);
            // Offsets under 1 s snap back to live mode with a zero offset, so a small drag toward
            // the present rejoins the live edge.
            IsLiveMode       = PanOffsetSec < 1.0;
            if (IsLiveMode) PanOffsetSec = 0;
            RebuildAll();
            RequestTimeAxisRebuild?.Invoke();
        }

        public void ZoomByFactor(double factor)
        {
            // The window is kept between 5 s and the state history retention; a factor of 0.5
            // halves it, for example 60 s to 30 s.
            TimeWindowSeconds = Math.Clamp(
                TimeWindowSeconds * factor,
                5,
                StateHistoryRetentionSeconds);
        }

        public void TogglePinnedCursor(double ratio)
        {
            // A click within 0.015 of the chart width of the existing pin removes it; any other
            // click moves the pin there.
            if (HasPinnedCursor && Math.Abs(ratio - PinnedCursorRatio) < 0.015)
            {
                PinnedCursorRatio = -1;
                HasPinnedCursor = false;
                ShowPinnedLegend = false;
                PinnedLegend.Clear();

                foreach (ChartPanelVm panel in ChartPanels)
                {
                    // Removing a pin resets each panel directly without RebuildAll, while setting
                    // a pin goes through RebuildAll.
                    panel.PinnedCursorX = -1;
                }
            }
            else
            {
                PinnedCursorRatio = ratio;
                HasPinnedCursor = true;
                RebuildAll();
            }
        }

        // ------------------------------------------------------------------ Tree toggles

        [RelayCommand]
        private void ToggleGroup(string groupKey)
        {
            // Unknown groups count as expanded, so the first toggle of a new group collapses it.
            _groupExpanded[groupKey] = !_groupExpanded.GetValueOrDefault(groupKey, true);
            OnPropertyChanged(nameof(GroupedChannels));
        }

        [RelayCommand]
        private void ToggleChannel(MonitorChannel ch)
        {
            // IsActive is the state before the click; turning a channel off does not remove it
            // from the logged set here, so it keeps being sampled.
            if (!ch.IsActive)
            {
                // Turning ON — assign a log slot.
                _loggedChannelIds.Add(ch.Id);
                AddVisibleChannel(ch.Id);
            }
            else
            {
                RemoveVisibleChannel(ch.Id);
            }

            // A manual toggle while a preset is active cancels compare mode and re-derives the
            // preset selection from the visible channels.
            if (TryFindChannelPreset(ActivePresetKey) != null)
            {
                SetActivePresetCompareSuffix(null);
                SyncActivePresetStateFromVisibleChannels();
            }

            OnPropertyChanged(nameof(GroupedChannels));
            RebuildAll();
            RequestTimeAxisRebuild?.Invoke();
            RefreshActivePresetPointFilters();
        }

        [RelayCommand]
        private void AddDefaultChannels()
        {
            ApplyChannelPresetCore("CompressorTest");
        }

        [RelayCommand]
        private void ApplyChannelPreset(string presetKey)
        {
            ApplyChannelPresetCore(presetKey);
        }

        [RelayCommand]
        private void TogglePresetPointFilter(PresetPointFilterVm? filter)
        {
            if (filter == null)
            {
                return;
            }

            if (TryFindChannelPreset(ActivePresetKey) == null)
            {
                return;
            }

            // Suffixes are normalized before every set operation so they match the normalized
            // preset suffixes; IsSelected is the current state, so selected points are removed and
            // unselected ones added.
            string suffix = NormalizeChannelSuffix(filter.Suffix);
            if (filter.IsSelected)
            {
                _activePresetSelectedSuffixes.Remove(suffix);
            }
            else
            {
                _activePresetSelectedSuffixes.Add(suffix);
            }

            // A compare point must also be a selected point, so deselecting it ends compare mode.
            if (string.Equals(_activePresetCompareSuffix, suffix, StringComparison.OrdinalIgnoreCase) &&
                !_activePresetSelectedSuffixes.Contains(suffix))
            {
                SetActivePresetCompareSuffix(null);
            }

            ApplyActivePresetVisibility();
        }

        [RelayCommand]
        private void SelectAllPresetPoints()
        {
            MonitorChannelPreset? preset = TryFindChannelPreset(ActivePresetKey);
            if (preset == null)
            {
                return;
            }

            // The set is cleared first so suffixes outside the preset do not linger.
            _activePresetSelectedSuffixes.Clear();
            foreach (string suffix in preset.ChannelSuffixes)
            {
                _activePresetSelectedSuffixes.Add(NormalizeChannelSuffix(suffix));
            }

            ApplyActivePresetVisibility();
        }

        [RelayCommand]
        private void ClearPresetPoints()
        {
            _activePresetSelectedSuffixes.Clear();
            // With no points selected no compare point can remain, so compare is cleared as well.
            SetActivePresetCompareSuffix(null);
            ApplyActivePresetVisibility();
        }

        [RelayCommand]
        private void TogglePresetCompressorFilter(PresetCompressorFilterVm? filter)
        {
            if (filter == null)
            {
                return;
            }

            // Unlike the point filter, this toggle works without an active preset.
            if (filter.IsSelected)
            {
                _activePresetSelectedCompressors.Remove(filter.CompressorNumber);
            }
            else
            {
                _activePresetSelectedCompressors.Add(filter.CompressorNumber);
            }

            ApplyActivePresetVisibility();
        }

        [RelayCommand]
        private void SelectAllPresetCompressors()
        {
            _activePresetSelectedCompressors.Clear();
            // All compressors currently known to the compressor service are selected, replacing
            // the previous set.
            foreach (int number in _compressors.Compressors.Select(c => c.CompressorNumber))
            {
                _activePresetSelectedCompressors.Add(number);
            }

            ApplyActivePresetVisibility();
        }

        [RelayCommand]
        private void ClearPresetCompressors()
        {
            _activePresetSelectedCompressors.Clear();
            ApplyActivePresetVisibility();
        }

        [RelayCommand]
        private void TogglePresetComparePoint(PresetPointFilterVm? filter)
        {
            if (filter == null || TryFindChannelPreset(ActivePresetKey) == null)
            {
                return;
            }

            string suffix = NormalizeChannelSuffix(filter.Suffix);
            // Clicking the current compare point ends compare mode but keeps the point selected
            // and overlay mode on.
            if (string.Equals(_activePresetCompareSuffix, suffix, StringComparison.OrdinalIgnoreCase))
            {
                SetActivePresetCompareSuffix(null);
                ApplyActivePresetVisibility();
                return;
            }

            // The compare point is forced into the selection, and if no compressor is selected all
            // are, so the comparison has lines to draw.
            _activePresetSelectedSuffixes.Add(suffix);
            if (_activePresetSelectedCompressors.Count == 0)
            {
                foreach (int number in _compressors.Compressors.Select(c => c.CompressorNumber))
                {
                    _activePresetSelectedCompressors.Add(number);
                }
            }

            SetActivePresetCompareSuffix(suffix);
            // Comparison needs overlay mode, so it is switched on here; ending compare later does
            // not switch it off.
            if (!IsOverlayMode)
            {
                IsOverlayMode = true;
            }

            ApplyActivePresetVisibility();
        }

        [RelayCommand]
        private void SaveCurrentMonitorLayout()
        {
            MonitorChannelPreset? preset = TryFindChannelPreset(ActivePresetKey);
            if (preset == null)
            {
                return;
            }

            string scopeKind = ResolveMonitorLayoutScopeKind(MonitorLayoutDraftScopeKind);
            string scopeValue = ResolveMonitorLayoutScopeValue(scopeKind);
            string name = ResolveMonitorLayoutName(preset.Label, scopeValue);

            var layout = new MonitorLayoutProfileSettings
            {
                Name = name,
                ScopeKind = scopeKind,
                ScopeValue = scopeValue,
                PresetKey = preset.Key,
                PresetLabel = preset.Label,
                SelectedPointSuffixes = _activePresetSelectedSuffixes.OrderBy(suffix => suffix, StringComparer.OrdinalIgnoreCase).ToList(),
                SelectedCompressorNumbers = _activePresetSelectedCompressors.OrderBy(number => number).ToList(),
                ComparePointSuffix = _activePresetCompareSuffix,
                IsOverlayMode = IsOverlayMode,
                IsNormalized = IsNormalized,
                TimeWindowSeconds = TimeWindowSeconds,
                AdditionalVisibleChannelIds = _activePresetAdditionalVisibleChannelIds.OrderBy(id => id, StringComparer.Ordinal).ToList(),
                SavedUtc = DateTime.UtcNow
            };

            _settingsService.SaveMonitorLayout(layout);
            RefreshSavedMonitorLayouts();
            // The draft name follows the saved name, while the scope value is only filled in when
            // the user left it blank.
            MonitorLayoutDraftName = name;
            if (string.IsNullOrWhiteSpace(MonitorLayoutDraftScopeValue))
            {
                MonitorLayoutDraftScopeValue = scopeValue;
            }
        }

        [RelayCommand]
        private void ApplySavedMonitorLayout(SavedMonitorLayoutVm? layoutVm)
        {
            if (layoutVm?.Layout == null)
            {
                return;
            }

            MonitorLayoutProfileSettings layout = layoutVm.Layout;
            // If neither lookup finds the saved preset key, the layout is not applied at all.
            MonitorChannelPreset? preset = TryFindChannelPreset(layout.PresetKey) ?? FindChannelPreset(layout.PresetKey);
            if (preset == null)
            {
                return;
            }

            // The preset is activated with a reset selection first, and the saved selection then
            // replaces what that reset produced.
            SetActivePreset(preset, resetSelection: true);

            _activePresetSelectedSuffixes.Clear();
            // Only saved suffixes that match one of the preset's suffixes, ignoring case after
            // normalizing, are kept; if none survive, every preset point is selected.
            foreach (string suffix in layout.SelectedPointSuffixes.Select(NormalizeChannelSuffix)
                         .Where(suffix => preset.ChannelSuffixes.Any(presetSuffix =>
                             string.Equals(NormalizeChannelSuffix(presetSuffix), suffix, StringComparison.OrdinalIgnoreCase))))
            {
                _activePresetSelectedSuffixes.Add(suffix);
            }

            if (_activePresetSelectedSuffixes.Count == 0)
            {
                foreach (string suffix in preset.ChannelSuffixes)
                {
                    _activePresetSelectedSuffixes.Add(NormalizeChannelSuffix(suffix));
                }
            }

            // Saved compressor numbers that no longer exist are dropped, and an empty result falls
            // back to all current compressors.
            var availableCompressors = _compressors.Compressors.Select(c => c.CompressorNumber).ToHashSet();
            _activePresetSelectedCompressors.Clear();
            foreach (int number in layout.SelectedCompressorNumbers.Where(availableCompressors.Contains))
            {
                _activePresetSelectedCompressors.Add(number);
            }

            if (_activePresetSelectedCompressors.Count == 0)
            {
                foreach (int number in availableCompressors)
                {
                    _activePresetSelectedCompressors.Add(number);
                }
            }

            _activePresetAdditionalVisibleChannelIds.Clear();
            foreach (string id in layout.AdditionalVisibleChannelIds.Where(IsAvailableChannelId))
            {
                _activePresetAdditionalVisibleChannelIds.Add(id);
            }

            string compareSuffix = NormalizeChannelSuffix(layout.ComparePointSuffix);
            // The saved compare point is kept only if it survived into the selected points,
            // otherwise compare mode is off.
            SetActivePresetCompareSuffix(_activePresetSelectedSuffixes.Contains(compareSuffix) ? compareSuffix : null);
            // The saved window uses the same bounds as zooming, so a stored 2 s becomes 5 s.
            TimeWindowSeconds = Math.Clamp(layout.TimeWindowSeconds, 5, StateHistoryRetentionSeconds);
            IsNormalized = layout.IsNormalized;
            // This runs after the compare suffix is set, so IsPresetCompareModeActive already
            // reflects it and forces overlay mode on when comparing.
            IsOverlayMode = layout.IsOverlayMode || IsPresetCompareModeActive;

            // Preset and extra channels are added to the logged set so they are sampled from the
            // next tick.
            foreach (string id in GetPresetChannelIds(preset).Where(IsAvailableChannelId))
            {
                _loggedChannelIds.Add(id);
            }
            foreach (string id in _activePresetAdditionalVisibleChannelIds.Where(IsAvailableChannelId))
            {
                _loggedChannelIds.Add(id);
            }

            MonitorLayoutDraftName = layout.Name;
            MonitorLayoutDraftScopeKind = ResolveMonitorLayoutScopeKind(layout.ScopeKind);
            MonitorLayoutDraftScopeValue = layout.ScopeValue;

            // Visibility is applied only once all selection state is in place, then the saved list
            // is refreshed.
            ApplyActivePresetVisibility();
            RefreshSavedMonitorLayouts();
        }

        [RelayCommand]
        private void DeleteSavedMonitorLayout(SavedMonitorLayoutVm? layoutVm)
        {
            if (layoutVm?.Layout == null)
            {
                return;
            }

            _settingsService.DeleteMonitorLayout(layoutVm.Layout);
            RefreshSavedMonitorLayouts();
        }

        private void RaiseChartStatusProperties()
        {
            OnPropertyChanged(nameof(ChartLiveStateText));
            OnPropertyChanged(nameof(ChartLiveStateDetail));
            OnPropertyChanged(nameof(ChartTimeAxisText));
        }

        // ------------------------------------------------------------------ Cursor

        public void UpdateCursor(double ratio, double elapsed)
        {
            // The ratio is stored even outside 0 to 1; such values hide the cursor and its legend.
            CursorRatio = ratio;

            if (ratio >= 0 && ratio <= 1)
            {
                HasCursor = true;

                double liveNow = CurrentNow;
                // Example: now 1000, window 60, pan 30, not live gives anchor 970, start 910 and,
                // at ratio 0.5, 940, shown as −60 s; in live mode the same ratio gives −30 s.
                double axisAnchor = IsLiveMode ? liveNow : liveNow - PanOffsetSec;
                double windowStart = axisAnchor - TimeWindowSeconds;
                double cursorRelative = windowStart + (ratio * TimeWindowSeconds) - liveNow;

                CursorTimeLabel = FormatRelativeTimeLabel(cursorRelative);
                ShowCursorLegend = ChartPanels.Count > 0;
            }
            else
            {
                HasCursor = false;
                ShowCursorLegend = false;
            }
        }

        private void OnTick(object? sender, EventArgs e)
        {
            // Sample times are seconds on the view model's own clock, not wall-clock time.
            double nowSeconds = _clock.Elapsed.TotalSeconds;

            // When the workspace visualization is active it owns all sampling and
            // rendering. The legacy monitor keeps only a lightweight state/quality
            // log so days of plant evaluation do not duplicate every WPF chart.
            if (_workspaceReady)
            {
                // This early return means no chart panel is sampled and RebuildAll is not called
                // on this path.
                SampleCompressorStates(nowSeconds);
                UpdateControlQualityEvents(nowSeconds);
                SampleWorkspace(nowSeconds);
                RaiseSessionProperties();
                return;
            }

            // The set is copied because ids whose panel cannot be created are removed during the
            // loop.
            foreach (string id in _loggedChannelIds.ToList())
            {
                ChartPanelVm? panel = EnsureCachedPanel(id);
                if (panel == null)
                {
                    _loggedChannelIds.Remove(id);
                    continue;
                }

                Func<double>? getValue = panel.Channel.GetValue;
                if (getValue == null) continue;
                // A throwing getter records 0 so the series still gets a point this tick; a
                // channel with no getter records nothing.
                try { panel.AddSample(nowSeconds, getValue()); }
                catch { panel.AddSample(nowSeconds, 0); }
            }

            // State sampling and quality events run after the channel samples, and RebuildAll runs
            // after the plant monitor refresh, so one tick's chart reflects all of that tick's
            // data.
            SampleCompressorStates(nowSeconds);
            RaiseCompressorMotionProperties();
            UpdateControlQualityEvents(nowSeconds);
            RefreshPlantControlQualityMonitor();
            RebuildAll();
            RaiseControlQualityProperties();
        }

        public void SetPlantTimingCursor(double fraction)
        {
            // Without a snapshot end time there is nothing to anchor to, and NaN or infinite
            // fractions are ignored.
            if (!_plantCursorEnd.HasValue || !double.IsFinite(fraction))
            {
                return;
            }

            double clampedFraction = Math.Clamp(fraction, 0, 1);
            // Fraction 1 maps to the snapshot end and 0 to the end minus the window; with a 120 s
            // window, 0.25 gives the end minus 90 s.
            _plantCursorTimestamp = _plantCursorEnd.Value.AddSeconds(-PlantMonitorWindowSeconds * (1 - clampedFraction));
            RefreshPlantCursor();
        }

        public void ClearPlantTimingCursor()
        {
            _plantCursorTimestamp = null;
            RefreshPlantCursor();
        }

        private void RefreshPlantCursor()
        {
            // With no pinned time, the label falls back to a resource string and then to a fixed
            // English text.
            PlantCursorTime = _plantCursorTimestamp?.ToString("HH:mm:ss.fff")
                ?? System.Windows.Application.Current?.TryFindResource("Monitor_NormalizedTimeAxis") as string
                ?? "Simulation time";
            foreach (PlantMonitorLaneVm lane in PlantTimingLanes)
            {
                lane.UpdateCursor(_plantCursorTimestamp);
            }
        }

        private void RefreshPlantControlQualityMonitor()
        {
            var snapshot = _plantControlQualityMonitor.Snapshot();
            _plantCursorEnd = snapshot.SimulationTimestampUtc;
            // The flag is true only while the snapshot's window length is copied into the
            // property.
            _updatingPlantMonitorWindow = true;
            PlantMonitorWindowSeconds = snapshot.WindowSeconds;
            _updatingPlantMonitorWindow = false;
            PlantMonitorStatus = IntegrationDisplayText.Localize(snapshot.Status);
            var activeIds = snapshot.Lanes.Select(item => item.PointId).ToHashSet(StringComparer.Ordinal);
            // Stale lanes are removed back to front so removals do not shift the indices still to
            // be visited.
            for (int i = PlantTimingLanes.Count - 1; i >= 0; i--)
            {
                if (!activeIds.Contains(PlantTimingLanes[i].PointId)) PlantTimingLanes.RemoveAt(i);
            }

            foreach (var lane in snapshot.Lanes)
            {
                var viewModel = PlantTimingLanes.FirstOrDefault(candidate => string.Equals(candidate.PointId, lane.PointId, StringComparison.Ordinal));
                // Lanes whose name, group or unit changed are replaced rather than updated,
                // because those values are set only when a lane is created.
                if (viewModel != null && (viewModel.DisplayName != lane.DisplayName || viewModel.GroupName != lane.GroupName || viewModel.UnitId != lane.UnitId))
                {
                    PlantTimingLanes.Remove(viewModel);
                    viewModel = null;
                }

                if (viewModel == null)
                {
                    viewModel = new PlantMonitorLaneVm
                    {
                        PointId = lane.PointId,
                        EnabledChanged = enabled => _plantControlQualityMonitor.SetPointEnabled(lane.PointId, enabled),
                        GroupName = lane.GroupName,
                        DisplayName = lane.DisplayName,
                        SemanticRole = lane.SemanticRole,
                        UnitId = lane.UnitId,
                        SignalType = lane.SignalType,
                        LineBrush = PlantMonitorLineBrush(lane.SemanticRole)
                    };
                    PlantTimingLanes.Add(viewModel);
                }
                viewModel.Update(lane,
                    snapshot.SimulationTimestampUtc,
                    snapshot.WindowSeconds);
            }

            // Metrics are rebuilt each refresh; missing values show a dash and bad quality adds
            // stale and invalid time, so 1.2 s and 0.3 s show as "1.5 s".
            PlantQualityMetrics.Clear();
            foreach (PlantMonitorMetricSnapshot metric in snapshot.Metrics)
            {
                PlantQualityMetrics.Add(new PlantMonitorMetricVm
                {
                    GroupName = metric.GroupName,
                    CommandToProof = FormatOptionalSeconds(metric.CommandToProofSeconds),
                    Response = FormatOptionalSeconds(metric.ResponseSeconds),
                    Overshoot = metric.OvershootPercent is double overshoot ? $"{overshoot:0.0}%" : "—",
                    LimitTime = $"{metric.LimitSeconds:0.0} s",
                    BadQuality = $"{metric.StaleSeconds + metric.InvalidSeconds:0.0} s"
                });
            }
            RefreshPlantCursor();
            OnPropertyChanged(nameof(HasPlantTimingLanes));

            var visibleLanes = PlantTimingLanes.Where(item => item.IsEnabled).ToArray();
            // The visible collection is rebuilt only when its members or order differ, so bound
            // views are not reset on every tick.
            if (!VisiblePlantTimingLanes.SequenceEqual(visibleLanes))
            {
                VisiblePlantTimingLanes.Clear();
                foreach (PlantMonitorLaneVm lane in visibleLanes)
                {
                    VisiblePlantTimingLanes.Add(lane);
                }
            }
        }

        [RelayCommand]
        private void ApplyPlantMonitorRange(PlantMonitorLaneVm lane)
        {
            if (lane == null)
            {
                return;
            }

            // The current culture is tried first and the invariant culture second, so in a culture
            // using a comma decimal separator both "1,5" and "1.5" read as 1.5.
            if ((!double.TryParse(lane.MinimumText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double minimum) &&
                 !double.TryParse(lane.MinimumText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out minimum)))
            {
                PlantMonitorRangeStatus = "Enter a valid minimum for " + lane.DisplayName + ".";
                return;
            }

            if ((!double.TryParse(lane.MaximumText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double maximum) &&
                 !double.TryParse(lane.MaximumText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out maximum)))
            {
                PlantMonitorRangeStatus = "Enter a valid maximum for " + lane.DisplayName + ".";
                return;
            }

            // The lane only takes the new range when the monitor accepts it, but the monitor's
            // message is shown either way.
            if (_plantControlQualityMonitor.UpdateRange(lane.PointId, minimum, maximum, out string message))
            {
                lane.AcceptRange(minimum, maximum);
            }
            PlantMonitorRangeStatus = message;
            RefreshPlantControlQualityMonitor();
        }
    }
}
