/*
 * Builds the list of selectable trend channels from the compressors and the IO module, and keeps
 * the user's panel, logging and preset selection across that rebuild. Channel presets hold
 * suffixes, which are expanded into per-compressor ids of the form "C{n}_{suffix}", and small
 * helpers parse such ids back into a number and a suffix. RebuildAll works out the visible time
 * window from the clock and the pan offset, passes it to every chart panel, then fills the cursor
 * and pinned legends from the panels. Preset state is spread over ActivePresetKey and the
 * selected-suffix, selected-compressor, additional-visible and compare-suffix fields, which
 * SetActivePreset and ClearActivePreset update together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using TelteRex.Models;
using TelteRex.Services;
using CommunityToolkit.Mvvm.Input;
using PidLab.Core;

namespace TelteRex.ViewModels
{
    public partial class SystemMonitorViewModel : ViewModelBase
    {
        /// <summary>
        /// Restores the recommended plant monitor setup and drops any range edits still pending in
        /// the timing lanes, so an unsaved edit cannot reapply stale ranges over the restored ones.
        /// </summary>
        [RelayCommand]
        private void ResetPlantMonitorDefaults()
        {
            var diagnostics = _plantControlQualityMonitor.ResetToRecommended();
            foreach (var lane in PlantTimingLanes)
                lane.DiscardRangeEdit();
            // Only Error-severity diagnostics replace the success text; warnings are ignored here.
            // Two errors "A" and "B" produce the status "A B".
            PlantMonitorRangeStatus = diagnostics.Any(item => item.Severity == PlantTopologyDiagnosticSeverity.Error)
                ? string.Join(" ", diagnostics
                    .Where(item => item.Severity == PlantTopologyDiagnosticSeverity.Error)
                    .Select(item => item.Message))
                : "Recommended module points and design ranges restored. Save the portable project to retain them.";
            RefreshPlantControlQualityMonitor();
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "command", an unknown role or null all fall
        /// through to SlateGray.
        /// </summary>
        private static Brush PlantMonitorLineBrush(string semanticRole) =>
            semanticRole switch
            {
                "Command" => Brushes.DeepSkyBlue,
                "Proof" => Brushes.MediumSeaGreen,
                "Target" => Brushes.MediumPurple,
                "Response" => Brushes.Orange,
                "Limit" => Brushes.IndianRed,
                _ => Brushes.SlateGray
            };

        /// <summary>
        /// 1.23456 formats as "1.235 s"; null shows a dash.
        /// </summary>
        private static string FormatOptionalSeconds(double? seconds)
            => seconds.HasValue ? $"{seconds.Value:0.000} s" : "—";

        /// <summary>
        /// While paused the time stays frozen at _pausedAt, so the window and cursors stop moving
        /// until the clock runs again.
        /// </summary>
        private double CurrentNow => IsRunning ? _clock.Elapsed.TotalSeconds : _pausedAt;

        private void RebuildAll()
        {
            // A width under 10 means the chart has no usable layout yet, so nothing is rebuilt and
            // the legends keep their old contents.
            if (ChartWidth < 10) return;
            double now = CurrentNow;

            // Scrollback extent: how far back the viewport's right edge can be panned
            MaxPanOffsetSec = Math.Max(0, now - TimeWindowSeconds);
            // Raised so bindings reread ScrollPosition after MaxPanOffsetSec changes. With now =
            // 100 and a 30 s window the offset can reach 70; with now = 10 it stays 0.
            OnPropertyChanged(nameof(ScrollPosition));

            // Compute the left and right time boundaries for the viewport
            // In live mode: right edge is always 'now'
            // In scrollback mode: right edge is 'now' minus PanOffsetSec
            double rightEdgeTime = IsLiveMode ? now : now - PanOffsetSec;
            // Live with now = 100 and a 30 s window gives [70, 100]; in scrollback with
            // PanOffsetSec = 20 it gives [50, 80].
            double windowStart = rightEdgeTime - TimeWindowSeconds;

            // Cursor positions in absolute time
            double cursorAbsSec = windowStart + Math.Clamp(CursorRatio, 0, 1) * TimeWindowSeconds;
            // Ratios are clamped only for these absolute times; the panels still receive the raw
            // ratios. A ratio of 0.5 over [70, 100] gives 85.
            double pinnedAbsSec = windowStart + Math.Clamp(PinnedCursorRatio, 0, 1) * TimeWindowSeconds;

            foreach (var p in ChartPanels)
            {
                // In overlay mode all panels share one height; in strip mode each panel resolves
                // its own height, with StripHeight passed in as the default.
                double actualH = IsOverlayMode
                    ? OverlayHeight
                    : p.ResolveStripHeight(StripHeight);
                // Overlay mode passes 1.0 here and strip mode passes NaN.
                double normMax = IsOverlayMode ? 1.0 : double.NaN;
                p.Rebuild(windowStart, rightEdgeTime, ChartWidth, actualH,
                    CursorRatio, PinnedCursorRatio, IsNormalized, normMax);
            }

            // In overlay mode, expose the first panel's grid geometry and axis labels
            if (IsOverlayMode && ChartPanels.Count > 0)
            {
                // The overlay shows a single set of axes, so the first panel's grid, cursor
                // positions and labels stand for all of them.
                var first = ChartPanels[0];
                OverlayGridGeometry = first.GridGeometry;
                OverlayCursorX = first.CursorX;
                OverlayPinnedX = first.PinnedCursorX;
                // Normalized overlay data lies on a 0 to 1 scale, so fixed labels are used instead
                // of the first panel's own range.
                if (IsNormalized)
                {
                    OverlayYTopLabel = "1.0";
                    OverlayYMidLabel = "0.5";
                    OverlayYBotLabel = "0";
                }
                else
                {
                    OverlayYTopLabel = first.YTopLabel;
                    OverlayYMidLabel = first.YMidLabel;
                    OverlayYBotLabel = first.YBotLabel;
                }
            }

            // Cleared on every rebuild so entries never pile up; with no cursor the legend stays
            // empty.
            CursorLegend.Clear();
            if (HasCursor)
            {
                // State entries come first and show state names; the State channels are then
                // skipped below so they do not also appear as bare numbers.
                AddCompressorStateLegendEntries(CursorLegend, cursorAbsSec);
                foreach (var p in ChartPanels.Where(p => !string.IsNullOrEmpty(p.CursorLabel) && !IsStateChannel(p.Channel.Id)))
                    CursorLegend.Add(new CursorLegendEntry
                    {
                        DisplayName = p.Channel.DisplayName,
                        Value = p.CursorLabel,
                        Unit = p.Channel.Unit,
                        Color = p.Channel.ChartColor
                    });
            }

            // Without a pinned cursor the pinned legend, label and ShowPinnedLegend keep whatever
            // the last rebuild left in them.
            if (HasPinnedCursor)
            {
                // Pinned time label: relative time from 'now' (negative = seconds ago)
                double relToNow = pinnedAbsSec - now;
                // A pin at 85 s with now at 100 s gives relToNow = -15.
                PinnedTimeLabel = FormatRelativeTimeLabel(relToNow);

                PinnedLegend.Clear();
                AddCompressorStateLegendEntries(PinnedLegend, pinnedAbsSec);
                // Panels whose pinned value is NaN are left out; values show one decimal, so
                // 12.345 appears as "12.3".
                foreach (var p in ChartPanels.Where(p => !double.IsNaN(p.PinnedValue) && !IsStateChannel(p.Channel.Id)))
                    PinnedLegend.Add(new CursorLegendEntry
                    {
                        DisplayName = p.Channel.DisplayName,
                        Value = $"{p.PinnedValue:F1}",
                        Unit = p.Channel.Unit,
                        Color = p.Channel.ChartColor
                    });
                ShowPinnedLegend = PinnedLegend.Count > 0;
            }
        }

        /// <summary>
        /// Populates AvailableChannels from current engine state.
        /// Groups: Compressor 1, Compressor 2, Compressor 3, IO Module, etc.
        /// All available channels are added so the user can select any of them.
        ///
        /// The channels that currently have panels and that are still available
        /// stay visible, so the user's channel selection is kept
        /// when they navigate back to the System Monitor screen.
        /// </summary>
        private void SetupAvailableChannels()
        {
            // ── STEP 1: Save existing state BEFORE clearing ──────────────────────
            // Save the channels that currently have panels (before we clear anything)
            var existingChannelIds = new HashSet<string>(
                ChartPanels.Select(p => p.Channel.Id), StringComparer.Ordinal);

            // Save the logged channels state (which channels are checked)
            var savedLoggedChannelIds = new HashSet<string>(_loggedChannelIds, StringComparer.Ordinal);
            // Looked up before the channels are cleared; TryFindChannelPreset gives null for an
            // unknown key instead of falling back to the first preset.
            var activePreset = TryFindChannelPreset(ActivePresetKey);

            // ── STEP 2: Rebuild channel definitions ──────────────────────────────
            AvailableChannels.Clear();
            _colorIdx = 0;

            // Each channel is registered with a getter lambda that reads the compressor when it is
            // sampled, not a value copied now. Where a range lambda is given as the last argument,
            // the numeric argument is NaN.
            foreach (var comp in _compressors.Compressors)
            {
                int n = comp.CompressorNumber;
                string compGroup = GetCompressorChannelGroupName(comp);

                Add($"C{n}_Speed",     GetCompressorChannelDisplayName(n, "Speed"), "RPM",     compGroup, () => comp.SpeedFromDemand, 30000, null, null, null);
                Add($"C{n}_Power",     GetCompressorChannelDisplayName(n, "Power"), "kW",      compGroup, () => comp.ActualPower, double.NaN, null, null, () => (comp.ActualPowerSliderMinimum, comp.ActualPowerSliderMaximum));
                Add($"C{n}_Demand",    GetCompressorChannelDisplayName(n, "Demand"), "%",       compGroup, () => comp.Demand, 100, null, null, null);
                Add($"C{n}_Current",   GetCompressorChannelDisplayName(n, "Current"), "A",       compGroup, () => comp.ActualCurrent, 300, () => comp.GetTrendLimitMarkers("Current"), null, null);
                Add($"C{n}_Voltage",   GetCompressorChannelDisplayName(n, "Voltage"), "V",       compGroup, () => comp.MainsVoltage, 600, null, null, null);
                // Units come from the compressor's current settings, so a change of unit only
                // shows after this method runs again.
                Add($"C{n}_DP",        GetCompressorChannelDisplayName(n, "DP"), comp.PressureUnit, compGroup, () => comp.DischargePressureDisplay, double.NaN, () => comp.GetTrendLimitMarkers("DP"), null, () => (comp.DischargePressureSliderMinimum, comp.DischargePressureSliderMaximum));
                Add($"C{n}_SP",        GetCompressorChannelDisplayName(n, "SP"), comp.PressureUnit, compGroup, () => comp.SuctionPressureDisplay, double.NaN, () => comp.GetTrendLimitMarkers("SP"), null, () => (comp.SuctionPressureSliderMinimum, comp.SuctionPressureSliderMaximum));
                Add($"C{n}_DT",        GetCompressorChannelDisplayName(n, "DT"), $"°{comp.TemperatureUnitLabel}", compGroup, () => comp.DischargeTemperatureDisplay, double.NaN, () => comp.GetTrendLimitMarkers("DT"), null, () => (comp.DischargeTemperatureSliderMinimum, comp.DischargeTemperatureSliderMaximum));
                Add($"C{n}_ST",        GetCompressorChannelDisplayName(n, "ST"), $"°{comp.TemperatureUnitLabel}", compGroup, () => comp.SuctionTemperatureDisplay, comp.SuctionTempSliderMaximum, null, null, null);
                Add($"C{n}_SSH",       GetCompressorChannelDisplayName(n, "SSH"), comp.SuperheatUnitLabel, compGroup, () => comp.SuctionSuperheatDisplay, double.NaN, () => comp.GetTrendLimitMarkers("SSH"), null, () => (comp.SuctionSuperheatSliderMinimum, comp.SuctionSuperheatSliderMaximum));
                Add($"C{n}_DSH",       GetCompressorChannelDisplayName(n, "DSH"), comp.SuperheatUnitLabel, compGroup, () => comp.DischargeSuperheatDisplay, double.NaN, () => comp.GetTrendLimitMarkers("DSH"), null, () => (comp.DischargeSuperheatSliderMinimum, comp.DischargeSuperheatSliderMaximum));
                Add($"C{n}_InvT",      GetCompressorChannelDisplayName(n, "InvT"), $"°{comp.TemperatureUnitLabel}", compGroup, () => comp.InverterTemperatureDisplay, double.NaN, () => comp.GetTrendLimitMarkers("InvT"), null, () => (comp.InverterTemperatureSliderMinimum, comp.InverterTemperatureSliderMaximum));
                Add($"C{n}_CavT",      GetCompressorChannelDisplayName(n, "CavT"), $"°{comp.TemperatureUnitLabel}", compGroup, () => comp.CavityTemperatureDisplay, double.NaN, () => comp.GetTrendLimitMarkers("CavT"), null, () => (comp.CavityTemperatureSliderMinimum, comp.CavityTemperatureSliderMaximum));

                // In TT mode the WT1 and WT2 ids are not created, so they later fail
                // IsAvailableChannelId and drop out of the logged, visible and preset selections.
                if (!comp.IsTtMode)
                {
                    Add($"C{n}_WT1",   GetCompressorChannelDisplayName(n, "WT1"), $"°{comp.TemperatureUnitLabel}", compGroup, () => comp.WindingTemperature1Display, double.NaN, () => comp.GetTrendLimitMarkers("WT1"), null, () => (comp.WindingTemperatureSliderMinimum, comp.WindingTemperatureSliderMaximum));
                    Add($"C{n}_WT2",   GetCompressorChannelDisplayName(n, "WT2"), $"°{comp.TemperatureUnitLabel}", compGroup, () => comp.WindingTemperature2Display, double.NaN, () => comp.GetTrendLimitMarkers("WT2"), null, () => (comp.WindingTemperatureSliderMinimum, comp.WindingTemperatureSliderMaximum));
                }

                Add($"C{n}_Stepper",  GetCompressorChannelDisplayName(n, "Stepper"), "%", compGroup, () => comp.Stepper1PositionValue, 100, null, null, null);
                // Boolean signals are charted as 0 or 1.
                Add($"C{n}_Run",   GetCompressorChannelDisplayName(n, "Run"), "",        compGroup, () => comp.IsRunning ? 1 : 0, 1, null, null, null);
                // The state is charted as a number from GetStateNumber; the legends show its name
                // instead, through IsStateChannel and AddCompressorStateLegendEntries.
                Add($"C{n}_State", GetCompressorChannelDisplayName(n, "State"), "",      compGroup, () => GetStateNumber(comp.CurrentStateName), 5, null, null, null);
                Add($"C{n}_Alarm", GetCompressorChannelDisplayName(n, "Alarm"), "",      compGroup, () => comp.HasAlarm ? 1 : 0, 1, null, null, null);
                Add($"C{n}_Fault", GetCompressorChannelDisplayName(n, "Fault"), "",      compGroup, () => HasCompressorFault(comp) ? 1 : 0, 1, null, null, null);
            }

            string ioGroup = GetResourceString("Navigation_Io", "IO Module");
            foreach (var ch in _ioModule.AnalogInputs)
            {
                var captured = ch;
                Add($"IO_AI_{ch.ChannelIndex}", ch.Name, "", ioGroup, () => captured.Value, double.NaN, null, null, null);
            }
            foreach (var ch in _ioModule.TemperatureInputs)
            {
                var captured = ch;
                // Read inside the loop, so every temperature input uses the module's current unit.
                string unit = _ioModule.TemperatureUnit == TemperatureUnit.Imperial ? "°F" : "°C";
                Add($"IO_TI_{ch.ChannelIndex}", ch.Name, unit, ioGroup, () => captured.Value, 100, null, null, null);
            }
            // Only the first 12 digital inputs get channels, and they go into their own group
            // rather than ioGroup.
            foreach (var ch in _ioModule.DigitalInputs.Take(12))
            {
                var captured = ch;
                Add($"IO_DI_{ch.ChannelIndex}", ch.Name, "", GetResourceString("Monitor_ChannelGroupIoDigital", "IO Digital"), () => captured.State ? 1 : 0, 1, null, null, null);
            }

            OnPropertyChanged(nameof(GroupedChannels));
            OnPropertyChanged(nameof(PresetCompressorScope));

            // ════════════════════════════════════════════════════════════════════
            // PHASE 2: REBUILD PANELS ONLY WHERE NEEDED
            // ════════════════════════════════════════════════════════════════════
            RefreshCachedPanelsForAvailableChannels();

            // Clear and repopulate logged channels now that panels have been updated
            _loggedChannelIds.Clear();
            // Logged ids are restored only if the rebuilt channel list still has them.
            foreach (var channelId in savedLoggedChannelIds.Where(IsAvailableChannelId))
                _loggedChannelIds.Add(channelId);

            // Holds the ids that had chart panels before the rebuild and still exist.
            var savedLoggedIds = existingChannelIds
                .Where(IsAvailableChannelId)
                .ToList();

            // Branches are tried in order: keep the active preset if any compressor channel exists
            // (IO ids start with "IO"), else keep the earlier panels, else apply the
            // "CompressorTest" preset, else show nothing.
            if (activePreset != null &&
                AvailableChannels.Any(c => c.Id.StartsWith("C", StringComparison.Ordinal)))
            {
                foreach (var id in GetPresetChannelIds(activePreset).Where(IsAvailableChannelId))
                    _loggedChannelIds.Add(id);
                // resetSelection false keeps the user's suffix and compressor filters as long as
                // the preset key is unchanged.
                SetActivePreset(activePreset, resetSelection: false);

                _activePresetAdditionalVisibleChannelIds.Clear();
                // Panels that were open but fall outside the preset's suffixes are kept as extra
                // visible channels instead of being dropped.
                foreach (var id in savedLoggedIds.Where(id => !IsChannelInPreset(activePreset.Key, id)))
                    _activePresetAdditionalVisibleChannelIds.Add(id);

                ApplyActivePresetVisibility();
            }
            else if (savedLoggedIds.Count > 0)
            {
                ClearActivePreset();
                SetVisibleChannelIds(savedLoggedIds);
            }
            else if (AvailableChannels.Any(c => c.Id.StartsWith("C", StringComparison.Ordinal)))
            {
                // FindChannelPreset falls back to the first preset if "CompressorTest" is missing,
                // so some preset is applied whenever ChannelPresets is not empty.
                ApplyChannelPresetCore("CompressorTest");
            }
            else
            {
                ClearActivePreset();
                SetVisibleChannelIds(Array.Empty<string>());
            }
            RaiseControlQualityProperties();
        }

        /// <summary>
        /// Null when there are no compressors.
        /// </summary>
        private CompressorInstanceViewModel PrimaryCompressor => _compressors.Compressors.FirstOrDefault();

        /// <summary>
        /// Preset ids are added to the logged set without clearing it first, so channels logged
        /// earlier stay logged.
        /// </summary>
        private void ApplyChannelPresetCore(string presetKey)
        {
            var preset = FindChannelPreset(presetKey);
            if (preset is null)
                return;

            SetActivePreset(preset, resetSelection: true);
            foreach (var id in GetPresetChannelIds(preset).Where(IsAvailableChannelId))
                _loggedChannelIds.Add(id);

            ApplyActivePresetVisibility();
        }

        /// <summary>
        /// Gives an empty sequence when no preset at all can be found or the preset has no
        /// suffixes.
        /// </summary>
        private IEnumerable<string> GetPresetChannelIds(string presetKey)
        {
            var preset = FindChannelPreset(presetKey);
            if (preset == null || preset.ChannelSuffixes.Count == 0)
                return Array.Empty<string>();

            return GetPresetChannelIds(preset);
        }

        /// <summary>
        /// Builds the product of compressors and preset suffixes, with null filters meaning "all".
        /// Suffixes "Speed" and "_DP" with compressors 1 and 2 give C1_Speed, C1_DP, C2_Speed,
        /// C2_DP. The query is lazy, so it reflects the compressors present when it is enumerated.
        /// </summary>
        private IEnumerable<string> GetPresetChannelIds(MonitorChannelPreset preset,
            IEnumerable<string> suffixes = null,
            IEnumerable<int> compressorNumbers = null)
        {
            if (preset.ChannelSuffixes.Count == 0)
                return Array.Empty<string>();

            // Filter matching ignores case, but the ids produced keep the preset's own suffix
            // casing, and IsAvailableChannelId later compares them ordinally.
            var selectedSuffixes = suffixes?
                .Select(NormalizeChannelSuffix)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var selectedCompressors = compressorNumbers?.ToHashSet();

            return _compressors.Compressors
                .Where(compressor => selectedCompressors == null || selectedCompressors.Contains(compressor.CompressorNumber))
                .SelectMany(compressor =>
                    preset.ChannelSuffixes
                        .Where(suffix => selectedSuffixes == null || selectedSuffixes.Contains(NormalizeChannelSuffix(suffix)))
                        .Select(suffix => $"C{compressor.CompressorNumber}_{NormalizeChannelSuffix(suffix)}"));
        }

        /// <summary>
        /// Unlike TryFindChannelPreset, this falls back to the first preset for a blank or unknown
        /// key, and gives null only when ChannelPresets is empty.
        /// </summary>
        private MonitorChannelPreset FindChannelPreset(string presetKey)
        {
            if (!string.IsNullOrWhiteSpace(presetKey))
            {
                var match = ChannelPresets.FirstOrDefault(p => string.Equals(p.Key, presetKey, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }
            return ChannelPresets.FirstOrDefault();
        }

        private MonitorChannelPreset TryFindChannelPreset(string presetKey)
        {
            if (string.IsNullOrWhiteSpace(presetKey))
                return null;
            return ChannelPresets.FirstOrDefault(p => string.Equals(p.Key, presetKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// " _Speed " becomes "Speed"; null becomes an empty string.
        /// </summary>
        private static string NormalizeChannelSuffix(string suffix)
        {
            return (suffix ?? string.Empty).Trim().TrimStart('_');
        }

        /// <summary>
        /// Splits at the first underscore: "C12_DP" gives "DP", "IO_AI_3" gives "AI_3"; an id with
        /// no underscore or ending in one gives an empty string.
        /// </summary>
        private static string ExtractChannelSuffix(string channelId)
        {
            int separator = channelId?.IndexOf('_') ?? -1;
            if (separator < 0 || separator >= channelId.Length - 1)
                return string.Empty;
            return NormalizeChannelSuffix(channelId[(separator + 1)..]);
        }

        /// <summary>
        /// "C12_DP" gives 12; "C_DP", "Cx_DP", ids without an underscore and ids not starting with
        /// an upper-case "C" give null.
        /// </summary>
        private static int? ExtractCompressorNumber(string channelId)
        {
            if (string.IsNullOrWhiteSpace(channelId) || !channelId.StartsWith("C", StringComparison.Ordinal))
                return null;

            int separator = channelId.IndexOf('_');
            if (separator <= 1)
                return null;

            return int.TryParse(channelId.Substring(1, separator - 1), out var number) ? number : null;
        }

        private static bool IsStateChannel(string channelId)
        {
            return string.Equals(ExtractChannelSuffix(channelId), "State", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Distinct compressor numbers of the open panels in ascending order; IO panels add
        /// nothing.
        /// </summary>
        private IEnumerable<int> GetVisibleCompressorNumbers()
        {
            return ChartPanels
                .Select(panel => ExtractCompressorNumber(panel.Channel.Id))
                .Where(number => number.HasValue)
                .Select(number => number!.Value)
                .Distinct()
                .OrderBy(number => number);
        }

        /// <summary>
        /// Adds one entry per compressor that has a visible panel, using the state recorded at the
        /// timestamp and falling back to the current state when the history has none.
        /// </summary>
        private void AddCompressorStateLegendEntries(ObservableCollection<CursorLegendEntry> targetLegend, double timestampSeconds)
        {
            foreach (var compressorNumber in GetVisibleCompressorNumbers())
            {
                var compressor = _compressors.Compressors.FirstOrDefault(c => c.CompressorNumber == compressorNumber);
                if (compressor == null)
                    continue;

                string stateName = GetStateAt(compressorNumber, timestampSeconds);
                if (string.IsNullOrWhiteSpace(stateName))
                    stateName = compressor.CurrentStateName;
                targetLegend.Add(new CursorLegendEntry
                {
                    DisplayName = GetCompressorChannelDisplayName(compressorNumber, "State"),
                    Value = FormatStateName(stateName),
                    Unit = string.Empty,
                    Color = GetStateBrush(stateName)
                });
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive linear scan over AvailableChannels.
        /// </summary>
        private bool IsAvailableChannelId(string channelId)
        {
            return AvailableChannels.Any(c => string.Equals(c.Id, channelId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Only the suffix is compared, so "C3_Speed" counts as in a preset listing "Speed" even if
        /// compressor 3 is filtered out; an unknown key gives false.
        /// </summary>
        private bool IsChannelInPreset(string presetKey, string channelId)
        {
            var preset = TryFindChannelPreset(presetKey);
            if (preset is null)
                return false;

            var suffix = ExtractChannelSuffix(channelId);
            return preset.ChannelSuffixes.Any(presetSuffix =>
                string.Equals(NormalizeChannelSuffix(presetSuffix), suffix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// presetChanged is computed before ActivePresetKey is overwritten. On a new preset or a
        /// forced reset, the selection widens to every suffix and every compressor, and the extra
        /// channels and compare suffix are cleared.
        /// </summary>
        private void SetActivePreset(MonitorChannelPreset preset, bool resetSelection)
        {
            var presetChanged = !string.Equals(ActivePresetKey, preset.Key, StringComparison.OrdinalIgnoreCase);
            ActivePresetKey = preset.Key;
            ActivePresetLabel = preset.Label;
            if (presetChanged || resetSelection)
            {
                _activePresetSelectedSuffixes.Clear();
                foreach (var suffix in preset.ChannelSuffixes)
                    _activePresetSelectedSuffixes.Add(NormalizeChannelSuffix(suffix));

                _activePresetSelectedCompressors.Clear();
                foreach (var c in _compressors.Compressors)
                    _activePresetSelectedCompressors.Add(c.CompressorNumber);

                _activePresetAdditionalVisibleChannelIds.Clear();
                SetActivePresetCompareSuffix(null);
            }

            // Runs even when the selection was kept, so the kept filters are checked against the
            // preset each time.
            NormalizeActivePresetSelection(preset);
            OnPropertyChanged(nameof(ActivePresetPointFilterHeading));
            OnPropertyChanged(nameof(ActivePresetCompressorFilterHeading));
        }

        /// <summary>
        /// Empties every piece of preset state together, including the filter lists, so no filter
        /// is left over from the previous preset.
        /// </summary>
        private void ClearActivePreset()
        {
            ActivePresetKey = string.Empty;
            ActivePresetLabel = string.Empty;
            _activePresetSelectedSuffixes.Clear();
            _activePresetSelectedCompressors.Clear();
            _activePresetAdditionalVisibleChannelIds.Clear();
            SetActivePresetCompareSuffix(null);
            ActivePresetPointFilters.Clear();
            ActivePresetCompressorFilters.Clear();
            OnPropertyChanged(nameof(ActivePresetPointFilterHeading));
            OnPropertyChanged(nameof(ActivePresetCompressorFilterHeading));
        }

        /// <summary>
        /// Null is stored as an empty string after normalizing.
        /// </summary>
        private void SetActivePresetCompareSuffix(string? suffix)
        {
            _activePresetCompareSuffix = NormalizeChannelSuffix(suffix ?? string.Empty);
            OnPropertyChanged(nameof(IsPresetCompareModeActive));
        }
    }
}
