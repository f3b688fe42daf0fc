/*
 * Decides which channel charts are on screen for the active channel preset, caches one chart panel
 * per channel, builds the point and compressor filter rows, formats the saved monitor layout list,
 * and loads channel presets from JSON. ApplyActivePresetVisibility first trims the selection sets,
 * then turns the selected suffixes, compressors and extra channels into an ordered id list.
 * SetVisibleChannelIds matches ChartPanels to that list and ends by rebuilding the filter rows
 * through RefreshActivePresetPointFilters. SyncActivePresetStateFromVisibleChannels goes the other
 * way and rebuilds the selection sets from whatever panels are shown. These paths share
 * _activePresetSelectedSuffixes, _activePresetSelectedCompressors,
 * _activePresetAdditionalVisibleChannelIds, _activePresetCompareSuffix, _panelCache and
 * _loggedChannelIds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;

namespace TelteRex.ViewModels
{
    public partial class SystemMonitorViewModel : ViewModelBase
    {
        /// <summary>
        /// Normalizes preset-related UI state after compressor lists or channel identity changes.
        /// </summary>
        private void NormalizeActivePresetSelection(MonitorChannelPreset preset)
        {
            // The lookup sets ignore case for suffixes, so a stored suffix that differs from the
            // preset's only in letter case still counts as valid.
            var validSuffixes = preset.ChannelSuffixes
                .Select(NormalizeChannelSuffix)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var validCompressorNumbers = _compressors.Compressors
                .Select(c => c.CompressorNumber)
                .ToHashSet();

            // Each stored suffix is normalized again before the lookup, so entries kept in another
            // form survive if they match a preset suffix after normalization.
            _activePresetSelectedSuffixes.RemoveWhere(suffix => !validSuffixes.Contains(NormalizeChannelSuffix(suffix)));
            _activePresetSelectedCompressors.RemoveWhere(compressorNumber => !validCompressorNumbers.Contains(compressorNumber));
            // Extra channels are dropped when they no longer exist and also when they now belong
            // to the preset, so no channel is tracked both through the suffix and compressor
            // selection and as an extra.
            _activePresetAdditionalVisibleChannelIds.RemoveWhere(channelId =>
                !IsAvailableChannelId(channelId) || IsChannelInPreset(preset.Key, channelId));

            // A compare suffix that left the preset is cleared through
            // SetActivePresetCompareSuffix rather than by writing the field directly.
            if (!string.IsNullOrWhiteSpace(_activePresetCompareSuffix) &&
                !validSuffixes.Contains(NormalizeChannelSuffix(_activePresetCompareSuffix)))
            {
                SetActivePresetCompareSuffix(null);
            }
        }

        /// <summary>
        /// Re-syncs preset checkbox/comparison state from the currently shaped chart stack.
        /// </summary>
        private void SyncActivePresetStateFromVisibleChannels()
        {
            // With no preset matching ActivePresetKey, the selection sets keep their current
            // contents.
            var preset = TryFindChannelPreset(ActivePresetKey);
            if (preset == null)
                return;

            // visibleIds follows the panel order on screen; presetVisibleIds is the part of it
            // that the active preset owns.
            var visibleIds = ChartPanels.Select(panel => panel.Channel.Id).ToList();
            var presetVisibleIds = visibleIds.Where(id => IsChannelInPreset(preset.Key, id)).ToList();

            // A suffix counts as selected when at least one visible preset channel carries it,
            // even if that channel belongs to only one compressor.
            _activePresetSelectedSuffixes.Clear();
            foreach (var suffix in preset.ChannelSuffixes)
            {
                var normalizedSuffix = NormalizeChannelSuffix(suffix);
                if (presetVisibleIds.Any(id => string.Equals(ExtractChannelSuffix(id), normalizedSuffix, StringComparison.OrdinalIgnoreCase)))
                    _activePresetSelectedSuffixes.Add(normalizedSuffix);
            }

            // A compressor counts as selected when any visible preset channel yields its number;
            // compressors with no visible preset channel drop out of the set.
            _activePresetSelectedCompressors.Clear();
            foreach (var compressorNumber in _compressors.Compressors.Select(c => c.CompressorNumber))
            {
                if (presetVisibleIds.Any(id =>
                {
                    var visibleCompressorNumber = ExtractCompressorNumber(id);
                    return visibleCompressorNumber == compressorNumber;
                }))
                {
                    _activePresetSelectedCompressors.Add(compressorNumber);
                }
            }

            _activePresetAdditionalVisibleChannelIds.Clear();
            // Every visible channel outside the preset becomes an extra, so visibility picked by
            // hand outside the preset is kept.
            foreach (var channelId in visibleIds.Where(id => !IsChannelInPreset(preset.Key, id)))
                _activePresetAdditionalVisibleChannelIds.Add(channelId);

            // A compare suffix whose points are no longer visible is cleared, because compare mode
            // would otherwise show nothing.
            if (!string.IsNullOrWhiteSpace(_activePresetCompareSuffix) &&
                !_activePresetSelectedSuffixes.Contains(_activePresetCompareSuffix))
            {
                SetActivePresetCompareSuffix(null);
            }
        }

        /// <summary>
        /// Recalculates the visible stack for the active preset without changing compare/session state.
        /// </summary>
        private void ApplyActivePresetVisibility()
        {
            var preset = TryFindChannelPreset(ActivePresetKey);
            if (preset == null)
                return;

            // Normalizing first keeps stale suffixes, removed compressors and absorbed extras from
            // producing ids.
            NormalizeActivePresetSelection(preset);

            // In compare mode only the compare suffix is used, and only if it is still selected.
            // Example: with selected {A, B} and compare B the set is {B}; with compare C, which is
            // not selected, the set is empty and no preset channels are shown.
            var selectedSuffixes = string.IsNullOrWhiteSpace(_activePresetCompareSuffix)
                ? _activePresetSelectedSuffixes
                : _activePresetSelectedSuffixes.Contains(_activePresetCompareSuffix)
                    ? new HashSet<string>(new[] { NormalizeChannelSuffix(_activePresetCompareSuffix) })
                    : new HashSet<string>();
            // Extras appear only outside compare mode; null tells
            // BuildVisibleChannelIdsForPresetSelection to append none.
            var additionalVisibleIds = string.IsNullOrWhiteSpace(_activePresetCompareSuffix)
                ? _activePresetAdditionalVisibleChannelIds
                : null;

            // The list holds preset ids first and extras after, and that order becomes the panel
            // order in SetVisibleChannelIds.
            SetVisibleChannelIds(
                BuildVisibleChannelIdsForPresetSelection(
                    preset,
                    selectedSuffixes,
                    _activePresetSelectedCompressors,
                    additionalVisibleIds));
        }

        /// <summary>
        /// Gets or creates a cached chart panel for the given channel.
        /// The cached panel retains its full history for lossless re-adding.
        /// </summary>
        private ChartPanelVm? EnsureCachedPanel(string channelId)
        {
            // Returns null when the id is not in AvailableChannels, even if a panel is cached
            // under it; callers skip such ids.
            var channel = AvailableChannels.FirstOrDefault(c => string.Equals(c.Id, channelId, StringComparison.Ordinal));
            if (channel == null) return null;

            // A cached panel is given the current channel object, because AvailableChannels may
            // now hold a different instance for the same id.
            if (_panelCache.TryGetValue(channelId, out var cached))
            {
                cached.UpdateChannel(channel);
                AttachPanelHandlers(cached);
                return cached;
            }

            var panel = new ChartPanelVm(channel);
            AttachPanelHandlers(panel);
            // A new panel is stored under its id, so later hide and show cycles reuse it instead
            // of starting an empty history.
            _panelCache[channelId] = panel;
            return panel;
        }

        private void AttachPanelHandlers(ChartPanelVm panel)
        {
            // Removing the handler before adding it keeps exactly one subscription however often a
            // panel is reattached; without the removal each call would add another handler and
            // RebuildAll would run several times per scale change.
            panel.YAxisScaleChanged -= OnPanelYAxisScaleChanged;
            panel.YAxisScaleChanged += OnPanelYAxisScaleChanged;
        }

        /// <summary>
        /// Calls RebuildAll whichever panel raised the event, not just the sender.
        /// </summary>
        private void OnPanelYAxisScaleChanged(object? sender, EventArgs e)
        {
            // Rescale visual data points immediately.
            RebuildAll();
        }

        /// <summary>
        /// Refreshes cached panels when the set of channels changes (e.g., compressor added mid-session).
        /// Updates channel references in existing panels and drops panels for channels that no longer exist.
        /// </summary>
        private void RefreshCachedPanelsForAvailableChannels()
        {
            // Ordinal comparison matches the comparer used for cache lookups elsewhere in this
            // code.
            var availableIds = AvailableChannels.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);

            // Remove cached panels for channels that no longer exist
            var staleKeys = _panelCache.Keys.Where(id => !availableIds.Contains(id)).ToList();
            // The keys are collected with ToList first, because removing entries from _panelCache
            // while enumerating its Keys would throw.
            foreach (var key in staleKeys)
            {
                // The handler is detached before the panel is dropped, so a removed panel no
                // longer calls back into this view model; its logged id is forgotten too.
                _panelCache[key].YAxisScaleChanged -= OnPanelYAxisScaleChanged;
                _panelCache.Remove(key);
                _loggedChannelIds.Remove(key);
            }

            // Update channel references in existing cached panels
            foreach (var channel in AvailableChannels)
            {
                // Only panels already in the cache are refreshed; panels for newly added channels
                // are created lazily by EnsureCachedPanel.
                if (_panelCache.TryGetValue(channel.Id, out var cached))
                {
                    cached.UpdateChannel(channel);
                    AttachPanelHandlers(cached);
                }
            }
        }

        /// <summary>
        /// Appends the panel at the end if it is not already shown. Unknown ids return before any
        /// state changes, and unlike SetVisibleChannelIds this adds no logged id and runs no
        /// rebuild.
        /// </summary>
        private void AddVisibleChannel(string channelId)
        {
            var panel = EnsureCachedPanel(channelId);
            if (panel == null) return;

            if (ChartPanels.All(p => !string.Equals(p.Channel.Id, channelId, StringComparison.Ordinal)))
            {
                ChartPanels.Add(panel);
            }

            var channel = AvailableChannels.FirstOrDefault(c => string.Equals(c.Id, channelId, StringComparison.Ordinal));
            if (channel != null)
            {
                channel.IsActive = true;
            }
        }

        /// <summary>
        /// The panel leaves ChartPanels but stays in _panelCache, so its history is still there if
        /// the channel is shown again.
        /// </summary>
        private void RemoveVisibleChannel(string channelId)
        {
            var toRemove = ChartPanels.FirstOrDefault(p => string.Equals(p.Channel.Id, channelId, StringComparison.Ordinal));
            if (toRemove != null)
            {
                ChartPanels.Remove(toRemove);
            }

            var channel = AvailableChannels.FirstOrDefault(c => string.Equals(c.Id, channelId, StringComparison.Ordinal));
            if (channel != null)
            {
                channel.IsActive = false;
            }
        }

        private void SetVisibleChannelIds(IEnumerable<string> channelIds)
        {
            // Input order is kept; unknown ids and repeats are dropped, and the first occurrence
            // of an id wins.
            var orderedIds = channelIds
                .Where(IsAvailableChannelId)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            var targetSet = orderedIds.ToHashSet(StringComparer.Ordinal);

            // IsActive is set for every available channel so the flags match the target set
            // exactly.
            foreach (var channel in AvailableChannels)
            {
                channel.IsActive = targetSet.Contains(channel.Id);
            }

            // Walking backwards means RemoveAt never shifts an index that has not been checked
            // yet.
            for (int i = ChartPanels.Count - 1; i >= 0; i--)
            {
                if (!targetSet.Contains(ChartPanels[i].Channel.Id))
                    ChartPanels.RemoveAt(i);
            }

            // After the removals only target panels remain, and each pass puts orderedIds[i] at
            // index i. Example: panels [B, A] with target [A, B, C]: at i=0 A moves from 1 to 0,
            // giving [A, B]; at i=1 B is already in place; at i=2 C is inserted at Min(2, 2),
            // giving [A, B, C].
            for (int i = 0; i < orderedIds.Count; i++)
            {
                var panel = EnsureCachedPanel(orderedIds[i]);
                if (panel == null) continue;

                // Ids stay recorded after their panel is hidden;
                // RefreshCachedPanelsForAvailableChannels removes them when the channel
                // disappears.
                _loggedChannelIds.Add(orderedIds[i]);
                var existingIndex = ChartPanels.IndexOf(panel);
                if (existingIndex < 0)
                {
                    // Math.Min keeps the insert index within bounds when earlier ids were skipped
                    // because EnsureCachedPanel returned null.
                    ChartPanels.Insert(Math.Min(i, ChartPanels.Count), panel);
                }
                else if (existingIndex != i && i < ChartPanels.Count)
                {
                    ChartPanels.Move(existingIndex, i);
                }
            }

            // Notifications run after the collection has settled: the grouped view, all charts,
            // the time axis if anyone is subscribed, then the filter rows.
            OnPropertyChanged(nameof(GroupedChannels));
            RebuildAll();
            RequestTimeAxisRebuild?.Invoke();
            RefreshActivePresetPointFilters();
        }

        private List<string> BuildVisibleChannelIdsForPresetSelection(
            MonitorChannelPreset preset,
            IEnumerable<string> selectedSuffixes,
            IEnumerable<int> selectedCompressors,
            IEnumerable<string>? additionalVisibleIds = null)
        {
            // Preset ids come first in the order GetPresetChannelIds yields them, filtered to
            // available channels and deduplicated.
            var orderedIds = GetPresetChannelIds(preset, selectedSuffixes, selectedCompressors)
                .Where(IsAvailableChannelId)
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // Null means compare mode, where no extras are appended; extras already in the list or
            // unavailable are skipped.
            if (additionalVisibleIds != null)
            {
                orderedIds.AddRange(
                    additionalVisibleIds
                        .Where(IsAvailableChannelId)
                        .Where(id => orderedIds.All(existingId => !string.Equals(existingId, id, StringComparison.Ordinal))));
            }

            return orderedIds;
        }

        /// <summary>
        /// Rebuilds both filter lists from scratch; with no active preset both are emptied.
        /// </summary>
        private void RefreshActivePresetPointFilters()
        {
            var preset = TryFindChannelPreset(ActivePresetKey);
            if (preset == null)
            {
                ActivePresetPointFilters.Clear();
                ActivePresetCompressorFilters.Clear();
                return;
            }

            ActivePresetPointFilters.Clear();
            // One row per preset suffix. TotalChannelCount comes from a query with a null
            // compressor filter, and a suffix with no available channel gets no row.
            foreach (var suffix in preset.ChannelSuffixes)
            {
                var normalizedSuffix = NormalizeChannelSuffix(suffix);
                var matchingIds = GetPresetChannelIds(
                        preset,
                        new[] { normalizedSuffix },
                        null)
                    .Where(IsAvailableChannelId)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

                if (matchingIds.Count == 0)
                    continue;

                // SelectedChannelCount is non-zero only for a selected suffix and counts that
                // suffix's channels limited to the selected compressors. IsComparisonActive
                // compares the normalized compare suffix ignoring case.
                ActivePresetPointFilters.Add(new PresetPointFilterVm
                {
                    Suffix = normalizedSuffix,
                    Label = GetChannelSuffixDisplayName(suffix),
                    TotalChannelCount = matchingIds.Count,
                    IsSelected = _activePresetSelectedSuffixes.Contains(normalizedSuffix),
                    SelectedChannelCount = _activePresetSelectedSuffixes.Contains(normalizedSuffix)
                        ? GetPresetChannelIds(
                                preset,
                                new[] { normalizedSuffix },
                                _activePresetSelectedCompressors)
                            .Where(IsAvailableChannelId)
                            .Distinct(StringComparer.Ordinal)
                            .Count()
                        : 0,
                    IsComparisonActive = string.Equals(
                        normalizedSuffix,
                        NormalizeChannelSuffix(_activePresetCompareSuffix),
                        StringComparison.OrdinalIgnoreCase)
                });
            }

            ActivePresetCompressorFilters.Clear();
            // Compressor rows go in ascending number order and are labelled "C" plus the number.
            // Totals count across all preset suffixes, while selected counts are limited to the
            // selected suffixes; a compressor with no available preset channel gets no row.
            foreach (var compressor in _compressors.Compressors.OrderBy(c => c.CompressorNumber))
            {
                var matchingIds = GetPresetChannelIds(
                        preset,
                        preset.ChannelSuffixes,
                        new[] { compressor.CompressorNumber })
                    .Where(IsAvailableChannelId)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

                if (matchingIds.Count == 0)
                    continue;

                ActivePresetCompressorFilters.Add(new PresetCompressorFilterVm
                {
                    CompressorNumber = compressor.CompressorNumber,
                    Label = $"C{compressor.CompressorNumber}",
                    TotalChannelCount = matchingIds.Count,
                    IsSelected = _activePresetSelectedCompressors.Contains(compressor.CompressorNumber),
                    SelectedChannelCount = _activePresetSelectedCompressors.Contains(compressor.CompressorNumber)
                        ? GetPresetChannelIds(
                                preset,
                                _activePresetSelectedSuffixes,
                                new[] { compressor.CompressorNumber })
                            .Where(IsAvailableChannelId)
                            .Distinct(StringComparer.Ordinal)
                            .Count()
                        : 0
                });
            }
        }

        /// <summary>
        /// Three scope options in a fixed order. If the resource is missing, the general label
        /// falls back to the LayoutScopeGeneral key itself.
        /// </summary>
        private void RefreshMonitorLayoutScopeOptions()
        {
            MonitorLayoutScopeOptions.Clear();
            MonitorLayoutScopeOptions.Add(new MonitorLayoutScopeOptionVm
            {
                Key = LayoutScopeGeneral,
                Label = GetResourceString("Monitor_LayoutScopeGeneral", LayoutScopeGeneral)
            });
            MonitorLayoutScopeOptions.Add(new MonitorLayoutScopeOptionVm
            {
                Key = LayoutScopeTestType,
                Label = GetResourceString("Monitor_LayoutScopeTestType", "Test type")
            });
            MonitorLayoutScopeOptions.Add(new MonitorLayoutScopeOptionVm
            {
                Key = LayoutScopeCompressorFamily,
                Label = GetResourceString("Monitor_LayoutScopeCompressorFamily", "Compressor family")
            });
        }

        /// <summary>
        /// Sort order: recommended layouts first (descending puts true before false), then scope
        /// rank with compressor family 0, test type 1 and general 2, then scope value, then name,
        /// both ignoring case.
        /// </summary>
        private void RefreshSavedMonitorLayouts()
        {
            SavedMonitorLayouts.Clear();
            foreach (var layout in _settingsService
                         .GetMonitorLayouts()
                         .OrderByDescending(IsRecommendedMonitorLayout)
                         .ThenBy(layout => GetMonitorLayoutScopeSortRank(layout.ScopeKind))
                         .ThenBy(layout => layout.ScopeValue, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(layout => layout.Name, StringComparer.OrdinalIgnoreCase))
            {
                SavedMonitorLayouts.Add(new SavedMonitorLayoutVm
                {
                    Layout = layout,
                    Name = layout.Name,
                    ScopeDisplay = BuildMonitorLayoutScopeDisplay(layout),
                    Detail = BuildMonitorLayoutDetail(layout),
                    SavedDisplay = BuildMonitorLayoutSavedDisplay(layout),
                    IsRecommended = IsRecommendedMonitorLayout(layout)
                });
            }

            // HasSavedMonitorLayouts is raised after the list is rebuilt so bindings can
            // re-evaluate it.
            OnPropertyChanged(nameof(HasSavedMonitorLayouts));
        }

        private string ResolveMonitorLayoutScopeKind(string? scopeKind)
        {
            // Null, blank or unrecognized scope kinds resolve to compressor family, not general.
            // Matching against the constants happens after trimming and is case-sensitive.
            var normalized = (scopeKind ?? string.Empty).Trim();
            return normalized switch
            {
                LayoutScopeGeneral => LayoutScopeGeneral,
                LayoutScopeTestType => LayoutScopeTestType,
                LayoutScopeCompressorFamily => LayoutScopeCompressorFamily,
                _ => LayoutScopeCompressorFamily
            };
        }

        private string ResolveMonitorLayoutScopeValue(string scopeKind)
        {
            // A trimmed draft value from the user wins; a blank one falls back to the suggestion
            // for the scope kind.
            var explicitValue = (MonitorLayoutDraftScopeValue ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(explicitValue)
                ? GetSuggestedMonitorLayoutScopeValue(scopeKind)
                : explicitValue;
        }

        private string ResolveMonitorLayoutName(string presetLabel, string scopeValue)
        {
            // A non-blank draft name is used as is. Otherwise the scope value goes first, so
            // preset "Temperatures" with scope value "X" gives "X - Temperatures" under the
            // fallback format, and a blank scope gives "Temperatures layout".
            var explicitName = (MonitorLayoutDraftName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(explicitName))
                return explicitName;

            return string.IsNullOrWhiteSpace(scopeValue)
                ? FormatResource("Monitor_LayoutNameDefaultFormat", "{0} layout", presetLabel)
                : FormatResource("Monitor_LayoutNameScopedFormat", "{0} - {1}", scopeValue, presetLabel);
        }

        private string GetSuggestedMonitorLayoutScopeValue(string scopeKind)
        {
            // Test type suggests the trimmed session name, then the active preset label, then a
            // resource default. Compressor family suggests the current family string, and general
            // suggests an empty value.
            return ResolveMonitorLayoutScopeKind(scopeKind) switch
            {
                LayoutScopeTestType => string.IsNullOrWhiteSpace(TestSessionName)
                    ? (string.IsNullOrWhiteSpace(ActivePresetLabel)
                        ? GetResourceString("Monitor_LayoutScopeTestTypeDefault", "Control quality")
                        : ActivePresetLabel)
                    : TestSessionName.Trim(),
                LayoutScopeCompressorFamily => GetCurrentCompressorFamilyLayoutValue(),
                _ => string.Empty
            };
        }

        private string GetCurrentCompressorFamilyLayoutValue()
        {
            // Trims compressor types, drops blank ones, removes duplicates ignoring case with the
            // first spelling kept, and sorts ignoring case. Example: types "B", "a", "b" give "a +
            // B".
            var compressorTypes = _compressors.Compressors
                .Select(c => c.CompressorType?.Trim())
                .Where(type => !string.IsNullOrWhiteSpace(type))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(type => type, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (compressorTypes.Count == 0)
                return GetResourceString("Monitor_LayoutNoCompressorFamily", "No compressors");

            return compressorTypes.Count == 1
                ? compressorTypes[0]!
                : string.Join(" + ", compressorTypes);
        }

        /// <summary>
        /// Shows the scope label alone, or label and value joined through the format resource when
        /// a value is stored.
        /// </summary>
        private string BuildMonitorLayoutScopeDisplay(TelteRex.Services.MonitorLayoutProfileSettings layout)
        {
            var scopeLabel = GetMonitorLayoutScopeLabel(layout.ScopeKind);
            if (!string.IsNullOrWhiteSpace(layout.ScopeValue))
            {
                return FormatResource("Monitor_LayoutScopeDisplayFormat", "{0}: {1}",
                    scopeLabel,
                    layout.ScopeValue);
            }

            return scopeLabel;
        }

        private string BuildMonitorLayoutDetail(TelteRex.Services.MonitorLayoutProfileSettings layout)
        {
            // The preset key stands in when no label was saved. The counts are the stored list
            // sizes, and the compare text carries its own leading comma, e.g. "Temps, 3 points, 2
            // compressors, compare X".
            var presetLabel = !string.IsNullOrWhiteSpace(layout.PresetLabel)
                ? layout.PresetLabel
                : layout.PresetKey;
            var suffixCount = layout.SelectedPointSuffixes.Count;
            var compressorCount = layout.SelectedCompressorNumbers.Count;
            var compareText = string.IsNullOrWhiteSpace(layout.ComparePointSuffix)
                ? string.Empty
                : FormatResource("Monitor_LayoutCompareSuffixFormat", ", compare {0}",
                    GetChannelSuffixDisplayName(layout.ComparePointSuffix));
            return FormatResource("Monitor_LayoutDetailFormat", "{0}, {1} points, {2} compressors{3}",
                presetLabel,
                suffixCount,
                compressorCount,
                compareText);
        }

        private string BuildMonitorLayoutSavedDisplay(TelteRex.Services.MonitorLayoutProfileSettings layout)
        {
            // default(DateTime) marks a layout with no save time and shows nothing.
            if (layout.SavedUtc == default)
                return string.Empty;

            // Only values marked UTC are converted to local time; Local and Unspecified values are
            // shown unchanged. The "g" format is the current culture's short date plus short time.
            var localSaved = layout.SavedUtc.Kind == DateTimeKind.Utc
                ? layout.SavedUtc.ToLocalTime()
                : layout.SavedUtc;

            return $"{GetResourceString("Monitor_LayoutSavedLabel", "Saved")} {localSaved:g}";
        }

        private string GetMonitorLayoutScopeLabel(string? scopeKind)
        {
            // Because unknown kinds resolve to compressor family, the default arm here is reached
            // only for the general kind.
            return ResolveMonitorLayoutScopeKind(scopeKind) switch
            {
                LayoutScopeTestType => GetResourceString("Monitor_LayoutScopeTestType", "Test type"),
                LayoutScopeCompressorFamily => GetResourceString("Monitor_LayoutScopeCompressorFamily", "Compressor family"),
                _ => GetResourceString("Monitor_LayoutScopeGeneral", LayoutScopeGeneral)
            };
        }

        private int GetMonitorLayoutScopeSortRank(string? scopeKind)
        {
            return ResolveMonitorLayoutScopeKind(scopeKind) switch
            {
                LayoutScopeCompressorFamily => 0,
                LayoutScopeTestType => 1,
                _ => 2
            };
        }

        private bool IsRecommendedMonitorLayout(TelteRex.Services.MonitorLayoutProfileSettings layout)
        {
            // A compressor family layout is recommended when its trimmed value equals the current
            // family string ignoring case, and a null value never matches. A test type layout
            // needs a non-blank value equal to the session name. General layouts are never
            // recommended.
            var scopeKind = ResolveMonitorLayoutScopeKind(layout.ScopeKind);
            return scopeKind switch
            {
                LayoutScopeCompressorFamily => string.Equals(
                    layout.ScopeValue?.Trim(),
                    GetCurrentCompressorFamilyLayoutValue(),
                    StringComparison.OrdinalIgnoreCase),
                LayoutScopeTestType => !string.IsNullOrWhiteSpace(layout.ScopeValue) &&
                                      string.Equals(
                                          layout.ScopeValue.Trim(),
                                          TestSessionName?.Trim(),
                                          StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }

        private static IReadOnlyList<MonitorChannelPreset> LoadChannelPresets()
        {
            // Paths are tried in order with case-insensitive duplicates removed. The first file
            // that yields at least one valid preset wins; missing, unreadable or malformed files,
            // and files with no valid presets, are skipped silently.
            foreach (var path in GetChannelPresetPaths().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (!File.Exists(path))
                        continue;

                    var json = File.ReadAllText(path);
                    var file = JsonSerializer.Deserialize<MonitorChannelPresetFile>(json, ChannelPresetJsonOptions);
                    var presets = NormalizeChannelPresets(file?.Presets);
                    if (presets.Count > 0)
                        return presets;
                }
                catch (Exception)
                {
                }
            }

            // Built-in presets are used only when no file produced any.
            return CreateDefaultChannelPresets();
        }

        private static IEnumerable<string> GetChannelPresetPaths()
        {
            // The configuration path comes first; when installed, iteration stops there, otherwise
            // a Configuration folder under the current working directory is also tried.
            yield return TelteRex.Services.ConfigPaths.Get(ChannelPresetFileName);
            if (TelteRex.Services.ConfigPaths.IsInstalled) yield break;
            yield return System.IO.Path.Combine(Directory.GetCurrentDirectory(), "Configuration", ChannelPresetFileName);
        }

        private static IReadOnlyList<MonitorChannelPreset> NormalizeChannelPresets(IEnumerable<MonitorChannelPreset>? source)
        {
            if (source == null)
                return Array.Empty<MonitorChannelPreset>();

            var presets = new List<MonitorChannelPreset>();
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var preset in source)
            {
                // A missing key becomes "Preset" plus the accepted count plus one, e.g. "Preset3"
                // after two accepted presets. Keys are compared ignoring case and later duplicates
                // are dropped, so a generated key can hide a later explicit one.
                var key = string.IsNullOrWhiteSpace(preset.Key)
                    ? $"Preset{presets.Count + 1}"
                    : preset.Key.Trim();

                if (!seenKeys.Add(key))
                    continue;

                // Suffixes are normalized, blank ones removed and duplicates dropped by ordinal
                // comparison; a preset left with no suffixes is discarded.
                var suffixes = preset.ChannelSuffixes?
                    .Select(NormalizeChannelSuffix)
                    .Where(suffix => !string.IsNullOrWhiteSpace(suffix))
                    .Distinct(StringComparer.Ordinal)
                    .ToList() ?? new List<string>();

                if (suffixes.Count == 0)
                    continue;

                // The label falls back to the key, and the description is trimmed, with an empty
                // string when it is null.
                presets.Add(new MonitorChannelPreset
                {
                    Key = key,
                    Label = string.IsNullOrWhiteSpace(preset.Label) ? key : preset.Label.Trim(),
                    Description = preset.Description?.Trim() ?? string.Empty,
                    ChannelSuffixes = suffixes
                });
            }

            return presets;
        }
    }
}
