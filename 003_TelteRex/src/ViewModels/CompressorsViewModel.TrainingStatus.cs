/*
 * Turns behavior-table files on disk into status text, colored per-state rows and property
 * notifications for the UI, and starts background builds of those tables. RefreshTrainingStatus is
 * the central refresh. It reads file info for the TT and VT types and rebuilds their state
 * collections. It then recomputes the shared traffic-light indicator, reloads each compressor's
 * tables and re-analyses the primary compressor's table. AnalyzeBehaviorTable deserializes a table
 * set and checks five states against minimum point counts and required point names.
 * MakeStateStatusItem maps each result to a level, text and brush. The two relay commands run the
 * build off the UI thread, then go back through the dispatcher to clear IsTraining, refresh and
 * report.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class CompressorsViewModel : ViewModelBase
{
    /// <summary>
    /// Returns the expected output path when that file exists. Otherwise it returns the newest file
    /// in the config folder matching TrainedStateTables_{TYPE}*.json, so "tt" searches for
    /// TrainedStateTables_TT*.json. If nothing matches, or enumeration throws, it still returns the
    /// expected path, so callers always get a non-null path to show even when no file is there.
    /// </summary>
    private static string ResolveTrainedTablesPath(string compressorType)
    {
        var expected = TrainStateTables.GetOutputPath(compressorType);
        if (File.Exists(expected))
        {
            return expected;
        }

        try
        {
            // Sorting by last write time descending makes the most recently written variant win
            // when several files match the pattern.
            var fallback = Directory.EnumerateFiles(ConfigPaths.Dir, $"TrainedStateTables_{compressorType.ToUpperInvariant()}*.json")
                .OrderByDescending(File.GetLastWriteTime)
                .FirstOrDefault();
            if (!string.IsNullOrEmpty(fallback))
            {
                return fallback;
            }
        }
        catch (Exception ex)
        {
            // Enumeration errors are only logged; the method then falls through to the expected
            // path rather than throwing.
            Console.WriteLine($"[CompressorsViewModel] Failed to resolve trained tables path for {compressorType}: {ex.Message}");
        }

        return expected;
    }

    /// <summary>
    /// Order matters here. DetectActiveCompressorTypes and the incomplete-state flags must be set
    /// before UpdateTrainingStatusIndicator, which reads them. The state collections must be
    /// rebuilt before the flags inspect them. The primary-compressor analysis runs after every
    /// compressor has reloaded its tables.
    /// </summary>
    public void RefreshTrainingStatus()
    {
        var (ttExists, ttSize, ttDate) = TrainStateTables.GetTrainingInfo("TT");
        TtTrainingExists = ttExists;
        // The size is divided by 1024 and formatted with N0, so 2,560,000 bytes shows as "2,500
        // KB", followed by the file date.
        TtTrainingInfo = ttExists
            ? $"{ttSize / 1024:N0} KB - {ttDate:yyyy-MM-dd HH:mm}"
            : "No behavior data";
        TtCsvStatus = FormatCsvStatus(TrainStateTables.GetCsvFileStatus("TT"));

        var (vtExists, vtSize, vtDate) = TrainStateTables.GetTrainingInfo("VT");
        VtTrainingExists = vtExists;
        VtTrainingInfo = vtExists
            ? $"{vtSize / 1024:N0} KB - {vtDate:yyyy-MM-dd HH:mm}"
            : "No behavior data";
        VtCsvStatus = FormatCsvStatus(TrainStateTables.GetCsvFileStatus("VT"));

        DetectActiveCompressorTypes();

        RefreshStateStatuses("TT", TtStateStatuses);
        RefreshStateStatuses("VT", VtStateStatuses);

        // A type counts as incomplete only when its file exists and any row is not "Good".
        // Optional states with no data have level "No Data", so they also set this flag.
        TtHasIncompleteStates = TtTrainingExists && TtStateStatuses.Any(s => s.Level != "Good");
        VtHasIncompleteStates = VtTrainingExists && VtStateStatuses.Any(s => s.Level != "Good");
        // AnyIncompleteStates is derived from the two flags above, so its change must be raised by
        // hand.
        OnPropertyChanged(nameof(AnyIncompleteStates));

        UpdateTrainingStatusIndicator();

        foreach (var comp in Compressors)
        {
            comp.ReloadTrainingTables();
        }

        RefreshPrimaryBehaviorStatus();

        OnPropertyChanged(nameof(SelectedTrainingFilesTooltip));
        OnPropertyChanged(nameof(BuildAllModelsTooltip));
        OnPropertyChanged(nameof(TtTrainingFilesTooltip));
        OnPropertyChanged(nameof(VtTrainingFilesTooltip));
    }

    /// <summary>
    /// Any compressor whose type is not exactly "VT" counts as TT, including other or empty type
    /// strings. With no compressors, both flags end up false.
    /// </summary>
    private void DetectActiveCompressorTypes()
    {
        bool hasTt = false;
        bool hasVt = false;
        foreach (var comp in Compressors)
        {
            if (comp.CompressorType == "VT")
                hasVt = true;
            else
                hasTt = true;
        }
        HasTtCompressors = hasTt;
        HasVtCompressors = hasVt;
    }

    /// <summary>
    /// Counts required types (those with compressors) and ready types (required and with a file).
    /// For example, TT and VT compressors with only the VT file give required 2, ready 1, so Orange
    /// with "missing for: TT". Only TT compressors with the TT file give required 1, ready 1, so
    /// Green, or Orange when TT states are incomplete.
    /// </summary>
    private void UpdateTrainingStatusIndicator()
    {
        int required = 0;
        int ready = 0;

        if (HasTtCompressors)
        {
            required++;
            if (TtTrainingExists) ready++;
        }
        if (HasVtCompressors)
        {
            required++;
            if (VtTrainingExists) ready++;
        }

        // Keep the shared status useful for empty/unknown installations.
        if (required == 0)
        {
            // With no compressors, both types count as required and each existing file adds to
            // ready. Both files give Green, one gives Orange, none gives Red. Because both Has
            // flags are false here, the review check stays false and the missing-type list stays
            // empty.
            required = 2;
            if (TtTrainingExists) ready++;
            if (VtTrainingExists) ready++;
        }

        if (ready >= required)
        {
            bool needsReview = (HasTtCompressors && TtHasIncompleteStates)
                            || (HasVtCompressors && VtHasIncompleteStates);
            if (needsReview)
            {
                var incompleteTypes = new List<string>();
                if (HasTtCompressors && TtHasIncompleteStates) incompleteTypes.Add("TT");
                if (HasVtCompressors && VtHasIncompleteStates) incompleteTypes.Add("VT");
                TrainingStatusLevel = "Orange";
                TrainingStatusSummary = GetResourceFormat(
                    "Home_ModeSummaryStateBasedReviewFormat",
                    "Behavior data exists - states need review: {0}",
                    string.Join(", ", incompleteTypes));
            }
            else
            {
                TrainingStatusLevel = "Green";
                TrainingStatusSummary = GetResourceString("Home_ModeSummaryStateBasedReady", "All required behavior data ready");
            }
        }
        else if (ready > 0)
        {
            TrainingStatusLevel = "Orange";
            var missingTypes = new List<string>();
            if (HasTtCompressors && !TtTrainingExists) missingTypes.Add("TT");
            if (HasVtCompressors && !VtTrainingExists) missingTypes.Add("VT");
            TrainingStatusSummary = GetResourceFormat(
                "Home_ModeSummaryStateBasedMissingFormat",
                "Behavior data is still missing for: {0}.",
                string.Join(", ", missingTypes));
        }
        else
        {
            TrainingStatusLevel = "Red";
            TrainingStatusSummary = GetResourceString("Home_ModeSummaryStateBasedNone", "No behavior data available");
        }

        // These simulation-card properties are computed from the indicator, so bound views are
        // told to re-read them after every recompute.
        OnPropertyChanged(nameof(SimulationModeWarning));
        OnPropertyChanged(nameof(HasSimulationModeWarning));
        OnPropertyChanged(nameof(ShowTrainedWarning));
        OnPropertyChanged(nameof(SimulationCardStatusLevel));
        OnPropertyChanged(nameof(SimulationCardStatusSummary));
    }

    /// <summary>
    /// Clears and refills the bound collection in place, so each Add raises a collection-change
    /// notification instead of replacing the instance the UI holds.
    /// </summary>
    private static void RefreshStateStatuses(string compressorType, ObservableCollection<StateStatusItem> collection)
    {
        collection.Clear();
        var details = TrainStateTables.GetStateDetails(compressorType);
        foreach (var d in details)
            collection.Add(MakeStateStatusItem(d));
    }

    /// <summary>
    /// A missing primary compressor or resolution gives a null path, which AnalyzeBehaviorTable
    /// turns into an empty analysis and so no rows. The analysis is kept in
    /// _primaryBehaviorAnalysis for PrimaryBehaviorNeedsReview and
    /// BuildSelectedBehaviorNeedsReviewSummary.
    /// </summary>
    private void RefreshPrimaryBehaviorStatus()
    {
        PrimaryBehaviorStateStatuses.Clear();
        var resolution = PrimaryBehaviorCompressor?.BehaviorTableResolution;
        var tablePath = resolution?.TablePath;
        _primaryBehaviorAnalysis = AnalyzeBehaviorTable(tablePath);
        var details = _primaryBehaviorAnalysis.StateDetails;
        foreach (var d in details)
        {
            var item = MakeStateStatusItem(d);
            // A state with required point names missing is overridden to "Check" with an orange
            // brush, even when its point count alone would rate it "Good".
            if (_primaryBehaviorAnalysis.MissingBehaviorPointsByState.TryGetValue(d.State, out var missingPoints) && missingPoints.Count > 0)
            {
                item.Level = "Check";
                item.QualityNote = GetResourceFormat(
                    "Compressor_SelectedBehaviorMissingPointsFormat",
                    "Missing behavior points: {0}",
                    FormatBehaviorPointList(missingPoints));
                // The missing-points note is appended to any existing limit text with the same "
                // ·  " separator MakeStateStatusItem uses, or replaces it when that text is blank.
                item.LimitDetail = string.IsNullOrWhiteSpace(item.LimitDetail)
                    ? item.QualityNote
                    : item.LimitDetail + "  ·  " + item.QualityNote;
                item.StatusBrush = new SolidColorBrush(Color.FromRgb(255, 160, 0));
            }

            PrimaryBehaviorStateStatuses.Add(item);
        }
        NotifyPrimaryBehaviorStatusChanged();
    }

    /// <summary>
    /// Raises every computed primary-behavior and simulation-card property. The last five overlap
    /// with UpdateTrainingStatusIndicator, because both the indicator and the primary analysis feed
    /// them.
    /// </summary>
    private void NotifyPrimaryBehaviorStatusChanged()
    {
        OnPropertyChanged(nameof(PrimaryBehaviorCoverageTitle));
        OnPropertyChanged(nameof(PrimaryBehaviorSourceMode));
        OnPropertyChanged(nameof(PrimaryBehaviorIdentityDisplay));
        OnPropertyChanged(nameof(PrimaryBehaviorTableStatus));
        OnPropertyChanged(nameof(PrimaryBehaviorStatusLevel));
        OnPropertyChanged(nameof(PrimaryBehaviorStatusSummary));
        OnPropertyChanged(nameof(PrimaryBehaviorShowsFallbackNotice));
        OnPropertyChanged(nameof(PrimaryBehaviorFallbackNoticeTitle));
        OnPropertyChanged(nameof(PrimaryBehaviorFallbackNoticeDetail));
        OnPropertyChanged(nameof(PrimaryBehaviorCoverageTooltip));
        OnPropertyChanged(nameof(PrimaryBehaviorSelectedModelTooltip));
        OnPropertyChanged(nameof(PrimaryBehaviorGlobalFallbackTooltip));
        OnPropertyChanged(nameof(PrimaryBehaviorSelectedModelAvailable));
        OnPropertyChanged(nameof(PrimaryBehaviorGlobalFallbackAvailable));
        OnPropertyChanged(nameof(PrimaryBehaviorSelectedModelUnavailable));
        OnPropertyChanged(nameof(PrimaryBehaviorSelectedModelAvailabilityText));
        OnPropertyChanged(nameof(HasUnavailableBehaviorRuntime));
        OnPropertyChanged(nameof(UnavailableBehaviorCompressorSummary));
        OnPropertyChanged(nameof(SimulationModeWarning));
        OnPropertyChanged(nameof(HasSimulationModeWarning));
        OnPropertyChanged(nameof(ShowTrainedWarning));
        OnPropertyChanged(nameof(SimulationCardStatusLevel));
        OnPropertyChanged(nameof(SimulationCardStatusSummary));
    }

    /// <summary>
    /// A blank or non-existent path returns BehaviorTableAnalysis.Empty. A null deserialization
    /// result or any exception returns HasTable with HasReadError set. In the exception case, rows
    /// already added to stateDetails before the failure are still passed along.
    /// </summary>
    private static BehaviorTableAnalysis AnalyzeBehaviorTable(string? tablePath)
    {
        var stateDetails = new List<TrainStateTables.StateDetail>();
        var missingByState = new Dictionary<CompressorState, IReadOnlyList<string>>();
        if (string.IsNullOrWhiteSpace(tablePath) || !File.Exists(tablePath))
        {
            return BehaviorTableAnalysis.Empty;
        }

        try
        {
            var json = File.ReadAllText(tablePath);
            // Case-insensitive property matching lets the JSON use any casing of the table-set
            // property names.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var ts = JsonSerializer.Deserialize<StateSimulationTableSet>(json, options);
            if (ts is null)
            {
                return new BehaviorTableAnalysis(stateDetails, missingByState, HasTable: true, HasReadError: true);
            }

            // Metadata is ensured on the table set before the per-state checks.
            BehaviorTableMetadataService.EnsureMetadata(ts, tablePath);

            // Each tuple is state, display name, minimum point count and whether the state is
            // optional. STARTING needs 5, RUNNING 10, STOPPING 5, and the optional FAULT and
            // power-loss states need 3 each.
            foreach (var (state, idStr, minPts, isOptional) in new[]
            {
                (CompressorState.STARTING, "Starting", 5, false),
                (CompressorState.RUNNING, "Running", 10, false),
                (CompressorState.STOPPING, "Stopping", 5, false),
                (CompressorState.FAULT, "Fault", 3, true),
                (CompressorState.POWER_INTERRUPTING, "Power Loss", 3, true),
            })
            {
                // A state with no table is treated as zero points with Unknown origin, so all five
                // rows are always produced for a readable file.
                var t = ts.GetTable(state);
                var points = t?.DataPoints ?? new List<StateDataPoint>();
                int cnt = points.Count;
                var origin = t?.Origin ?? TableOrigin.Unknown;
                double demandMin = 0, demandMax = 0, duration = 0;
                if (cnt > 0)
                {
                    var missingPoints = GetMissingBehaviorPoints(t);
                    if (missingPoints.Count > 0)
                    {
                        missingByState[state] = missingPoints;
                    }
                    // RUNNING rows record the demand range across points. The other states record
                    // the largest TimeInState, so Starting points at 0, 2.5 and 8 s give a
                    // duration of 8.
                    if (state == CompressorState.RUNNING)
                    {
                        demandMin = points.Min(p => p.Demand);
                        demandMax = points.Max(p => p.Demand);
                    }
                    else
                    {
                        duration = points.Max(p => p.TimeInState);
                    }
                }
                stateDetails.Add(new TrainStateTables.StateDetail(
                    state, idStr, cnt, origin, isOptional, minPts, demandMin, demandMax, duration, ""));
            }

            return new BehaviorTableAnalysis(stateDetails, missingByState, HasTable: true, HasReadError: false);
        }
        catch
        {
            return new BehaviorTableAnalysis(stateDetails, missingByState, HasTable: true, HasReadError: true);
        }
    }

    /// <summary>
    /// A required point name is reported missing only when no data point in the table has it as a
    /// key; a single point carrying it is enough. The result follows the order of
    /// RequiredBehaviorPointNames. An empty or null table returns no names, so empty states show
    /// "No Data" rather than "Check".
    /// </summary>
    private static List<string> GetMissingBehaviorPoints(StateSimulationTable? table)
    {
        if (table?.DataPoints is null || table.DataPoints.Count == 0)
        {
            return new List<string>();
        }

        return RequiredBehaviorPointNames
            .Where(pointName => !table.DataPoints.Any(point => point.Values.ContainsKey(pointName)))
            .ToList();
    }

    /// <summary>
    /// Review is needed on a read error, on any non-optional row that is not "Good" (including
    /// "Check"), or when missing point occurrences were counted.
    /// </summary>
    private bool PrimaryBehaviorNeedsReview()
    {
        if (_primaryBehaviorAnalysis.HasReadError)
        {
            return true;
        }

        if (PrimaryBehaviorStateStatuses.Any(status => !status.IsOptional && status.Level != "Good"))
        {
            return true;
        }

        return _primaryBehaviorAnalysis.MissingBehaviorPointOccurrenceCount > 0;
    }

    /// <summary>
    /// Missing points take precedence over a read error. The base text from the resource key is
    /// prefixed to the detail, e.g. "&lt;base&gt; Missing behavior points: A, B." When neither
    /// applies, only the base text is returned.
    /// </summary>
    private string BuildSelectedBehaviorNeedsReviewSummary(string key, string fallback)
    {
        var missingPoints = _primaryBehaviorAnalysis.DistinctMissingBehaviorPoints;
        if (missingPoints.Count > 0)
        {
            return GetResourceFormat(
                "Compressor_SelectedBehaviorNeedsPointReviewFormat",
                "{0} Missing behavior points: {1}.",
                GetResourceString(key, fallback),
                FormatBehaviorPointList(missingPoints));
        }

        if (_primaryBehaviorAnalysis.HasReadError)
        {
            return GetResourceFormat(
                "Compressor_SelectedBehaviorReadErrorFormat",
                "{0} The behavior table could not be read.",
                GetResourceString(key, fallback));
        }

        return GetResourceString(key, fallback);
    }

    /// <summary>
    /// Checks run in a fixed order: no table resolved, then embedded project, then global fallback
    /// source mode, then non-fallback (selected model). Only the remaining fallbacks are split by
    /// resolution level.
    /// </summary>
    private static string GetRuntimeBehaviorSourceLabel(CompressorBehaviorTableResolution resolution)
    {
        if (!resolution.Exists)
        {
            return GetResourceString("Compressor_RuntimeBehaviorNone", "Runtime behavior");
        }

        if (resolution.IsEmbeddedProject)
        {
            // The content hash is cut to its first 12 characters for display; shorter hashes are
            // shown whole.
            return GetResourceFormat(
                "Compressor_RuntimeBehaviorProjectFormat",
                "Loaded from project: {0} · behavior {1}",
                resolution.ProjectFileName,
                resolution.ContentSha256.Length >= 12 ? resolution.ContentSha256[..12] : resolution.ContentSha256);
        }

        if (resolution.SourceMode == CompressorBehaviorTableSourceMode.GlobalFallback)
        {
            return GetResourceString("Compressor_RuntimeBehaviorSelectedGlobal", "Runtime behavior: selected global fallback table");
        }

        if (!resolution.IsFallback)
        {
            return GetResourceString("Compressor_RuntimeBehaviorSelectedModel", "Runtime behavior: selected model table");
        }

        return resolution.Level switch
        {
            CompressorBehaviorTableResolutionLevel.LegacyType or CompressorBehaviorTableResolutionLevel.ConfiguredFallback
                => GetResourceString("Compressor_RuntimeBehaviorGlobalFallback", "Runtime behavior: global fallback table"),
            _ => GetResourceString("Compressor_RuntimeBehaviorSharedFallback", "Runtime behavior: shared fallback table")
        };
    }

    /// <summary>
    /// Uses the same level split as GetRuntimeBehaviorSourceLabel, but names the compressor type,
    /// e.g. "TT global fallback", for the legacy and configured levels.
    /// </summary>
    private static string GetFallbackBehaviorKind(CompressorInstanceViewModel compressor)
    {
        return compressor.BehaviorTableResolution.Level switch
        {
            CompressorBehaviorTableResolutionLevel.LegacyType or CompressorBehaviorTableResolutionLevel.ConfiguredFallback
                => GetResourceFormat(
                    "Compressor_RuntimeBehaviorTypeGlobalFallbackFormat",
                    "{0} global fallback",
                    compressor.BehaviorIdentity.CompressorType),
            _ => GetResourceString("Compressor_RuntimeBehaviorSharedFallbackShort", "shared fallback")
        };
    }

    private static string GetBehaviorSourceDisplayName(CompressorBehaviorTableSourceMode sourceMode)
    {
        return sourceMode == CompressorBehaviorTableSourceMode.GlobalFallback
            ? GetResourceString("Compressor_BehaviorSourceGlobalFallback", "Global fallback")
            : GetResourceString("Compressor_BehaviorSourceSelectedModel", "Selected model");
    }

    /// <summary>
    /// The tooltip is the source label or a missing message, then the config-relative table path. A
    /// blank line and a "Warnings:" list follow only when the resolution carries warnings.
    /// </summary>
    private static string FormatBehaviorResolutionForTooltip(CompressorBehaviorTableResolution resolution)
    {
        var lines = new List<string>
        {
            resolution.Exists
                ? GetRuntimeBehaviorSourceLabel(resolution)
                : GetResourceString("Compressor_SelectedBehaviorMissing", "No behavior table resolved for the selected compressor."),
            FormatConfigRelativePath(resolution.TablePath)
        };
        if (resolution.Warnings.Count > 0)
        {
            lines.Add("");
            lines.Add(GetResourceString("Common_Warnings", "Warnings") + ":");
            lines.AddRange(resolution.Warnings);
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// At most three names are listed; five names A to E show as "A, B, C +2 more".
    /// </summary>
    private static string FormatBehaviorPointList(IReadOnlyList<string> pointNames)
    {
        if (pointNames.Count <= 3)
        {
            return string.Join(", ", pointNames);
        }

        return $"{string.Join(", ", pointNames.Take(3))} +{pointNames.Count - 3} more";
    }

    /// <summary>
    /// Paths under the config folder are shown relative to it, blank paths as "(none)", and any
    /// path that GetRelativePath rejects is shown unchanged.
    /// </summary>
    private static string FormatConfigRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "(none)";
        }
        try
        {
            return Path.GetRelativePath(ConfigPaths.Dir, path);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// Levels follow the point count against the state's minimum. For RUNNING with minimum 10, 0
    /// points give grey "No Data", 7 give orange "Incomplete" with "7 pts (need 10+)", and 12 give
    /// green "Good". Being optional changes only the text, not the level.
    /// </summary>
    private static StateStatusItem MakeStateStatusItem(TrainStateTables.StateDetail d)
    {
        string level;
        string detail;
        string limitDetail;
        Color brushColor;

        if (d.DataPoints == 0)
        {
            level = "No Data";
            detail = d.IsOptional ? "Optional" : "No behavior data";
            limitDetail = $"Need ≥{d.MinimumPoints} pts{(d.IsOptional ? "  ·  Optional" : "")}";
            brushColor = Color.FromRgb(120, 120, 120);
        }
        else if (d.DataPoints < d.MinimumPoints)
        {
            level = "Incomplete";
            detail = $"{d.DataPoints} pts (need {d.MinimumPoints}+)";
            limitDetail = $"Need ≥{d.MinimumPoints} pts  ·  has {d.DataPoints}";
            brushColor = Color.FromRgb(255, 152, 0);
        }
        else
        {
            // An "AutoTuned" source type takes precedence over the origin. Origins other than
            // CSV-trained and synthetic get no label, so the detail is just the point count.
            var originLabel = d.SourceType == "AutoTuned"
                ? "Auto-tuned"
                : d.Origin switch
                {
                    TableOrigin.CsvTrained => "Field Log",
                    TableOrigin.Synthetic => "Engineering Approved",
                    _ => ""
                };
            level = "Good";
            detail = originLabel.Length > 0
                ? $"{d.DataPoints} pts · {originLabel}"
                : $"{d.DataPoints} pts";
            // RUNNING with a positive maximum demand shows the range, e.g. "Demand 20..95 %".
            // Otherwise a positive duration shows "t = 0..8 s". A RUNNING row from
            // AnalyzeBehaviorTable has zero duration, so an all-zero demand range falls back to
            // the bare minimum text.
            limitDetail = d.State == CompressorState.RUNNING && d.DemandMax > 0
                ? $"Need ≥{d.MinimumPoints} pts  ·  Demand {d.DemandMin:F0}..{d.DemandMax:F0} %"
                : (d.DurationSeconds > 0
                    ? $"Need ≥{d.MinimumPoints} pts  ·  t = 0..{d.DurationSeconds:F0} s"
                    : $"Need ≥{d.MinimumPoints} pts");
            brushColor = Color.FromRgb(76, 175, 80);
        }

        return new StateStatusItem
        {
            StateName = d.State.ToString(),
            DisplayName = d.DisplayName,
            Level = level,
            Detail = detail,
            LimitDetail = limitDetail,
            IsOptional = d.IsOptional,
            DataPoints = d.DataPoints,
            MinimumPoints = d.MinimumPoints,
            Origin = d.SourceType == "AutoTuned" ? "Auto-tuned" : d.Origin.ToString(),
            DemandMin = d.DemandMin,
            DemandMax = d.DemandMax,
            StatusBrush = new SolidColorBrush(brushColor)
        };
    }

    /// <summary>
    /// Each file becomes one line. The icon is ✓ when the file is present, ✗ when a mandatory file
    /// is missing and — when an optional file is missing.
    /// </summary>
    private static string FormatCsvStatus(List<(string Name, bool Exists, bool Required)> files)
    {
        var lines = new List<string>();
        foreach (var (name, exists, required) in files)
        {
            string icon = exists ? "✓" : (required ? "✗" : "—");
            string note = required ? " [mandatory]" : " [optional]";
            lines.Add($"{icon} {name}{note}");
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Lists the folder, each expected source file with its purpose and whether it exists at the
    /// moment the tooltip is built, then the output path and two fixed notes.
    /// </summary>
    private static string BuildTrainingFilesTooltip(string compressorType, string title)
    {
        var normalizedType = NormalizeTrainingType(compressorType);
        var lines = new List<string>
        {
            GetResourceFormat(
                "TrainedPage_TrainingFilesTooltipTitleFormat",
                "{0}: global {1} behavior-data build",
                title,
                normalizedType),
            "",
            GetResourceString("Common_Folder", "Folder") + ":",
            ConfigPaths.Dir,
            "",
            GetResourceString("TrainedPage_ExpectedSourceCsvFiles", "Expected source CSV files") + ":"
        };

        foreach (var file in TrainStateTables.GetTrainingFiles(normalizedType))
        {
            var name = Path.GetFileName(file);
            var path = File.Exists(file)
                ? GetResourceString("Common_Found", "found")
                : GetResourceString("Common_MissingLower", "missing");
            lines.Add($"- {name} ({GetTrainingFilePurpose(name)}) - {path}");
        }

        lines.Add("");
        lines.Add(GetResourceString("Common_Output", "Output") + ":");
        lines.Add(TrainStateTables.GetOutputPath(normalizedType));
        lines.Add("");
        lines.Add(GetResourceString("TrainedPage_FallbackTableNote", "This is the global fallback table. The selected-compressor editor saves to the active target shown in Save target."));
        lines.Add(GetResourceString("TrainedPage_PlainCsvReservedNote", "Plain TT_Table.csv and VT_Table.csv files are reserved for selected-compressor model imports."));

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Substring checks run in order and ignore case, and the first match wins. A name containing
    /// both "_Table" and "_Startup" is labelled as the RUNNING demand curve.
    /// </summary>
    private static string GetTrainingFilePurpose(string fileName)
    {
        if (fileName.Contains("_Table", StringComparison.OrdinalIgnoreCase))
        {
            return GetResourceString("SimPage_TrainingFilePurposeRunningDemandCurve", "RUNNING demand curve");
        }
        if (fileName.Contains("_Startup", StringComparison.OrdinalIgnoreCase))
        {
            return GetResourceString("SimPage_TrainingFilePurposeStartingTimeSequence", "STARTING time sequence");
        }
        if (fileName.Contains("_Shutdown", StringComparison.OrdinalIgnoreCase))
        {
            return GetResourceString("SimPage_TrainingFilePurposeStoppingTimeSequence", "STOPPING time sequence");
        }
        if (fileName.Contains("_PowerLoss", StringComparison.OrdinalIgnoreCase))
        {
            return GetResourceString("SimPage_TrainingFilePurposeFaultPowerTimeSequence", "FAULT and POWER_INTERRUPTING time sequence");
        }
        return GetResourceString("SimPage_TrainingFilePurposeBehaviorSource", "behavior training source");
    }

    /// <summary>
    /// After the access check, the selected type is copied before the background task starts, so
    /// the build and its message use that type even if the selection changes meanwhile.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunBehaviorEngineeringAction))]
    private void TrainSimulationTables()
    {
        if (!RequireEngineeringTuningAccess("Build behavior model"))
        {
            return;
        }

        string selectedType = SelectedTrainingType;

        // IsTraining is set on the UI thread before the task starts. Both the success and failure
        // paths clear it again inside a dispatcher call.
        IsTraining = true;
        Task.Run(() =>
        {
            try
            {
                TrainStateTables.RunTraining(selectedType);
                // Property changes, the refresh and message boxes must run on the UI thread, so
                // the task hands them to the dispatcher.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    IsTraining = false;
                    RefreshTrainingStatus();
                    string readDir = ConfigPaths.Dir;
                    string outPath = TrainStateTables.GetOutputPath(selectedType);
                    // The success message depends on the output file existing after the build, not
                    // merely on RunTraining returning without an exception.
                    if (File.Exists(outPath))
                    {
                        MessageBox.Show(
                            $"{selectedType} behavior model built successfully.\n\n" +
                            $"Machine logs read from:\n{readDir}\n\n" +
                            $"Behavior data saved to:\n{outPath}",
                            "Behavior Model Built",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(
                            $"{selectedType} behavior model build ran but the output file was not saved.\n\n" +
                            $"Expected output:\n{outPath}\n\n" +
                            $"This is likely a write-permission issue.\n" +
                            $"Ensure the app has write access to:\n{readDir}",
                            "Behavior Data Warning",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                });
            }
            catch (Exception ex)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    IsTraining = false;
                    string readDir = ConfigPaths.Dir;
                    MessageBox.Show(
                        $"Error building {selectedType} behavior model:\n\n{ex.Message}\n\n" +
                        $"Machine-log CSV files must be placed in:\n{readDir}",
                        "Behavior Model Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                });
            }
        });
    }

    /// <summary>
    /// Builds every type in one background run. Unlike the single-type command, success is reported
    /// without checking any output file, and the failure path does not refresh status.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunBehaviorEngineeringAction))]
    private void TrainAllTypes()
    {
        if (!RequireEngineeringTuningAccess("Build all behavior models"))
        {
            return;
        }

        IsTraining = true;
        Task.Run(() =>
        {
            try
            {
                TrainStateTables.RunAllTraining();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    IsTraining = false;
                    RefreshTrainingStatus();
                    string readDir = ConfigPaths.Dir;
                    MessageBox.Show(
                        $"All available behavior models built successfully.\n\n" +
                        $"Machine logs read from:\n{readDir}",
                        "Behavior Models Built",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                });
            }
            catch (Exception ex)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    IsTraining = false;
                    string readDir = ConfigPaths.Dir;
                    MessageBox.Show(
                        $"Error building behavior models:\n\n{ex.Message}\n\n" +
                        $"Machine-log CSV files must be placed in:\n{readDir}",
                        "Behavior Model Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                });
            }
        });
    }
}
