/*
 * Drives a machine-log workflow: pick a folder, scan its CSV logs on a background thread with
 * BehaviorLogCandidateScanner, list the returned candidate regions, then export either the
 * selected candidate or all checked candidates as merged role files. Every action is gated on the
 * engineering-tuning flag twice: through each command's CanExecute, and again inside the command
 * body through RequireEngineeringTuningAccess. Status text is kept as a resource key, a fallback
 * and arguments, so NotifyLocalizedTextChanged can rebuild it after a language change. The
 * generated partial change handlers re-raise the derived boolean properties and refresh the
 * command states whenever scanning, selection or access changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Services;
using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TelteRex.ViewModels;

public partial class BehaviorLogCandidateBuilderViewModel : ViewModelBase
{
    /// <summary>
    /// Called on each export rather than once at construction. Any value other than "VT"
    /// (case-insensitive) is treated as "TT".
    /// </summary>
    private readonly Func<string> _getCompressorType;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private bool _isPanelExpanded;

    [ObservableProperty]
    private BehaviorLogCandidateVm? _selectedCandidate;

    /// <summary>
    /// These three fields hold the last status as a key, a fallback and arguments, not as final
    /// text, so a language change can re-render it. SetStatus is the only method that updates them,
    /// and it updates all three together.
    /// </summary>
    private string _statusResourceKey = "TrainedPage_LogCandidateInitialStatus";
    private string _statusFallback = "Select a machine-log folder, scan CSV files, then review the best candidate regions.";
    private object[] _statusArgs = Array.Empty<object>();

    /// <summary>
    /// Set by ResolveDefaultFolder when the object is created: a "CSVs" subfolder of
    /// ConfigPaths.Dir, else that directory, else the current directory.
    /// </summary>
    [ObservableProperty]
    private string _selectedFolderPath = ResolveDefaultFolder();

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isEngineeringTuningEnabled = true;

    public ObservableCollection<BehaviorLogCandidateVm> Candidates { get; } = new();

    public BehaviorLogCandidateBuilderViewModel(Func<string> getCompressorType)
    {
        _getCompressorType = getCompressorType;
        // Sets Title and renders the initial status from the default key. Without this call,
        // StatusMessage would stay empty until the first language change.
        NotifyLocalizedTextChanged();
    }

    public bool HasCandidates => Candidates.Count > 0;

    /// <summary>
    /// Picks a singular or plural format by count. For example, 1 gives "1 candidate region found",
    /// and 1234 gives "1,234 candidate regions found" under a culture that uses commas for
    /// grouping.
    /// </summary>
    public string CandidateSummary
    {
        get
        {
            if (!HasCandidates)
            {
                return GetResourceString(
                    "TrainedPage_LogCandidateSummaryNone",
                    "No candidate regions found");
            }

            return Candidates.Count == 1
                ? FormatResource(
                    "TrainedPage_LogCandidateSummaryOneFormat",
                    "{0:N0} candidate region found",
                    Candidates.Count)
                : FormatResource(
                    "TrainedPage_LogCandidateSummaryManyFormat",
                    "{0:N0} candidate regions found",
                    Candidates.Count);
        }
    }

    public bool HasSelectedCandidate => SelectedCandidate is not null;

    public bool IsEngineeringTuningLocked => !IsEngineeringTuningEnabled;

    /// <summary>
    /// Serves both as a bindable property and, through CanRunEngineeringAction, as the CanExecute
    /// of most commands. Because it is derived, its changes are raised only by the change handlers.
    /// </summary>
    public bool CanRunEngineeringActions => IsEngineeringTuningEnabled && !IsScanning;

    public bool CanUseSelectedCandidateAction => CanUseSelectedCandidate();

    /// <summary>
    /// The text is a fixed literal. It also serves as the fallback text of the status that is set
    /// when access is turned off.
    /// </summary>
    public string EngineeringTuningLockedMessage =>
        "Machine log candidate building is disabled. Activate Engineering Tuning to scan logs, export candidate CSVs, and build behavior-table import files.";

    /// <summary>
    /// Raised with the selected candidate. The trend view is opened by whoever subscribes; this
    /// class only reports the request.
    /// </summary>
    public event Action<BehaviorLogCandidateVm>? OpenTrendRequested;

    [RelayCommand]
    private void TogglePanel()
    {
        IsPanelExpanded = !IsPanelExpanded;
    }

    [RelayCommand(CanExecute = nameof(CanRunEngineeringAction))]
    private void SelectFolder()
    {
        if (!RequireEngineeringTuningAccess("Select machine-log folder"))
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = GetResourceString(
                "TrainedPage_LogCandidateSelectFolderDialogTitle",
                "Select Machine Log Folder"),
            InitialDirectory = Directory.Exists(SelectedFolderPath)
                ? SelectedFolderPath
                : Directory.Exists(ConfigPaths.Dir)
                    ? ConfigPaths.Dir
                    : Directory.GetCurrentDirectory(),
            Multiselect = false
        };

        // ShowDialog returns a nullable bool. Cancel or close gives false or null, and the folder
        // and status are then left unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        SelectedFolderPath = dialog.FolderName;
        SetStatus(
            "TrainedPage_LogCandidateSelectedFolderFormat",
            "Selected folder: {0}",
            SelectedFolderPath);
    }

    [RelayCommand(CanExecute = nameof(CanRunEngineeringAction))]
    private async Task ScanSelectedFolder()
    {
        if (!RequireEngineeringTuningAccess("Scan machine logs"))
        {
            return;
        }

        // Checked before IsScanning is set, so a missing folder never puts the view into a busy
        // state.
        if (!Directory.Exists(SelectedFolderPath))
        {
            SetStatus(
                "TrainedPage_LogCandidateSelectExistingFolder",
                "Select an existing machine-log folder before scanning.");
            return;
        }

        try
        {
            IsScanning = true;
            SetStatus(
                "TrainedPage_LogCandidateScanningStatus",
                "Scanning machine logs for behavior CSV candidates...");
            // Old results are cleared before the scan starts, so a failed scan leaves an empty
            // list rather than stale candidates. The raise lets the UI show the empty state right
            // away.
            Candidates.Clear();
            RaiseCandidateStateProperties();

            // The path is copied into a local so the background lambda reads the value as it was
            // when the scan began.
            var folder = SelectedFolderPath;
            // The scanner runs on the thread pool. The code after the await resumes on the
            // captured context, so Candidates is modified there and not on a pool thread.
            var results = await Task.Run(() => BehaviorLogCandidateScanner.Scan(folder));
            foreach (var result in results)
            {
                Candidates.Add(result);
            }

            // Auto-checks the recommended candidates in each role as soon as results arrive.
            MarkDefaultCandidatesForMerge();

            // The status below quotes the score and source file of Candidates[0], the same
            // candidate that is selected here.
            SelectedCandidate = Candidates.FirstOrDefault();
            if (HasCandidates)
            {
                SetStatus(
                    "TrainedPage_LogCandidateScanCompleteFormat",
                    "Scan complete. {0}; best score {1:N0} from {2}.",
                    CandidateSummary,
                    Candidates[0].Score,
                    Candidates[0].SourceFileName);
            }
            else
            {
                SetStatus(
                    "TrainedPage_LogCandidateNoUsableRegions",
                    "Scan complete. No usable compressor candidate regions were found.");
            }

            // Adding items to the collection raises no change for HasCandidates or
            // CandidateSummary, so they are raised again here once the list is filled.
            RaiseCandidateStateProperties();
        }
        catch (Exception ex)
        {
            // Only the message is reported. Candidates keeps whatever it held when the exception
            // was thrown, which is empty if the scan itself threw.
            SetStatus(
                "TrainedPage_LogCandidateScanFailedFormat",
                "Machine-log scan failed: {0}",
                ex.Message);
        }
        finally
        {
            // Always reset, even after a failure. OnIsScanningChanged then re-enables the
            // commands.
            IsScanning = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanUseSelectedCandidate))]
    private void OpenSelectedCandidateTrend()
    {
        if (!RequireEngineeringTuningAccess("Open candidate source trend"))
        {
            return;
        }

        if (SelectedCandidate is null)
        {
            SetStatus("TrainedPage_LogCandidateSelectRegionFirst", "Select a candidate region first.");
            return;
        }

        // The status still reports the trend as opened when no handler is attached to the event.
        OpenTrendRequested?.Invoke(SelectedCandidate);
        SetStatus(
            "TrainedPage_LogCandidateOpenedTrendFormat",
            "Opened source trend for {0}, compressor {1}.",
            SelectedCandidate.SourceFileName,
            SelectedCandidate.CompressorNumber);
    }

    [RelayCommand(CanExecute = nameof(CanUseSelectedCandidate))]
    private void SaveSelectedCandidateCsv()
    {
        if (!RequireEngineeringTuningAccess("Save candidate CSV"))
        {
            return;
        }

        if (SelectedCandidate is null)
        {
            SetStatus("TrainedPage_LogCandidateSelectRegionFirst", "Select a candidate region first.");
            return;
        }

        // This dialog starts in the configuration directory, not in the selected log folder.
        var initialDirectory = Directory.Exists(ConfigPaths.Dir)
            ? ConfigPaths.Dir
            : Directory.GetCurrentDirectory();
        var dialog = new SaveFileDialog
        {
            Title = GetResourceString(
                "TrainedPage_LogCandidateSaveDialogTitle",
                "Save Behavior CSV Candidate"),
            Filter = BuildCsvFileFilter(),
            InitialDirectory = initialDirectory,
            FileName = BuildDefaultCandidateFileName(SelectedCandidate),
            AddExtension = true,
            DefaultExt = ".csv",
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The exporter returns the number of rows written, which the status then reports.
            var rows = BehaviorLogCandidateExporter.Save(SelectedCandidate, dialog.FileName);
            SetStatus(
                "TrainedPage_LogCandidateSavedRowsFormat",
                "Saved {0:N0} rows to {1}.",
                rows,
                Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex)
        {
            SetStatus(
                "TrainedPage_LogCandidateSaveFailedFormat",
                "Save candidate CSV failed: {0}",
                ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunEngineeringAction))]
    private void CheckRecommendedCandidates()
    {
        if (!RequireEngineeringTuningAccess("Check recommended candidate regions"))
        {
            return;
        }

        // Every check is cleared first, so manual checks are discarded and only the recommended
        // set remains.
        foreach (var candidate in Candidates)
        {
            candidate.IsIncluded = false;
        }

        MarkDefaultCandidatesForMerge();
        SetStatus(
            "TrainedPage_LogCandidateCheckedRecommended",
            "Checked recommended candidates for merged role CSV export.");
    }

    [RelayCommand(CanExecute = nameof(CanRunEngineeringAction))]
    private void ClearCheckedCandidates()
    {
        if (!RequireEngineeringTuningAccess("Clear checked candidate regions"))
        {
            return;
        }

        foreach (var candidate in Candidates)
        {
            candidate.IsIncluded = false;
        }

        SetStatus("TrainedPage_LogCandidateClearedChecks", "Cleared checked candidate regions.");
    }

    [RelayCommand(CanExecute = nameof(CanRunEngineeringAction))]
    private void SaveCheckedCandidateCsvs()
    {
        if (!RequireEngineeringTuningAccess("Build checked candidate CSVs"))
        {
            return;
        }

        // Taken as a list snapshot so the exporter works on a fixed set of checked candidates.
        var checkedCandidates = Candidates.Where(candidate => candidate.IsIncluded).ToList();
        if (checkedCandidates.Count == 0)
        {
            SetStatus(
                "TrainedPage_LogCandidateCheckBeforeMerged",
                "Check one or more candidate regions before building merged CSV files.");
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = GetResourceString(
                "TrainedPage_LogCandidateOutputFolderDialogTitle",
                "Select Output Folder For Merged Candidate CSVs"),
            InitialDirectory = Directory.Exists(ConfigPaths.Dir)
                ? ConfigPaths.Dir
                : Directory.GetCurrentDirectory(),
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Normalizes the type the same way as BuildDefaultCandidateFileName, so only "VT" or
            // "TT" reaches the exporter.
            var compressorType = string.Equals(_getCompressorType(), "VT", StringComparison.OrdinalIgnoreCase)
                ? "VT"
                : "TT";
            var savedPaths = BehaviorLogCandidateCompositeExporter.SaveRoleFiles(
                checkedCandidates,
                dialog.FolderName,
                compressorType);

            // The exporter may return no paths. That is reported as its own status rather than as
            // a failure.
            if (savedPaths.Count == 0)
            {
                SetStatus(
                    "TrainedPage_LogCandidateNoMergedFiles",
                    "No merged candidate files were created.");
                return;
            }

            // Lists only the file names, not the full paths, joined with commas.
            SetStatus(
                "TrainedPage_LogCandidateCreatedMergedFilesFormat",
                "Created {0:N0} merged candidate CSV file(s): {1}.",
                savedPaths.Count,
                string.Join(", ", savedPaths.Select(Path.GetFileName)));
        }
        catch (Exception ex)
        {
            SetStatus(
                "TrainedPage_LogCandidateBuildMergedFailedFormat",
                "Build merged candidate CSVs failed: {0}",
                ex.Message);
        }
    }

    public void NotifyLocalizedTextChanged()
    {
        Title = GetResourceString(
            "TrainedPage_LogCandidateBuilderTitle",
            "Machine Log Candidate Builder");
        // Re-renders the last status from its stored key and arguments, so a message stays in the
        // current language after a switch.
        StatusMessage = FormatResource(_statusResourceKey, _statusFallback, _statusArgs);
        OnPropertyChanged(nameof(CandidateSummary));
        OnPropertyChanged(nameof(EngineeringTuningLockedMessage));

        foreach (var candidate in Candidates)
        {
            candidate.NotifyLocalizedTextChanged();
        }
    }

    /// <summary>
    /// The generated property setter calls OnIsEngineeringTuningEnabledChanged only when the value
    /// actually changes.
    /// </summary>
    public void SetEngineeringTuningAccess(bool isEnabled)
    {
        IsEngineeringTuningEnabled = isEnabled;
    }

    /// <summary>
    /// Scanning affects both gates, so both derived properties and all command states are
    /// refreshed.
    /// </summary>
    partial void OnIsScanningChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRunEngineeringActions));
        OnPropertyChanged(nameof(CanUseSelectedCandidateAction));
        NotifyEngineeringCommandStateChanged();
    }

    /// <summary>
    /// Selection changes only the two commands that act on the selected candidate.
    /// </summary>
    partial void OnSelectedCandidateChanged(BehaviorLogCandidateVm? value)
    {
        OnPropertyChanged(nameof(HasSelectedCandidate));
        OpenSelectedCandidateTrendCommand.NotifyCanExecuteChanged();
        SaveSelectedCandidateCsvCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsEngineeringTuningEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsEngineeringTuningLocked));
        OnPropertyChanged(nameof(CanRunEngineeringActions));
        OnPropertyChanged(nameof(CanUseSelectedCandidateAction));
        OnPropertyChanged(nameof(EngineeringTuningLockedMessage));
        NotifyEngineeringCommandStateChanged();

        // A status is set only when access is locked. Unlocking leaves the previous status text in
        // place.
        if (!value)
        {
            SetStatus(
                "TrainedPage_LogCandidateLockedEngineeringTuning",
                EngineeringTuningLockedMessage);
        }
    }

    private bool CanRunEngineeringAction()
    {
        return CanRunEngineeringActions;
    }

    /// <summary>
    /// Per-candidate actions need access, a selection, and no scan in progress.
    /// </summary>
    private bool CanUseSelectedCandidate()
    {
        return IsEngineeringTuningEnabled && SelectedCandidate is not null && !IsScanning;
    }

    private void RaiseCandidateStateProperties()
    {
        OnPropertyChanged(nameof(HasCandidates));
        OnPropertyChanged(nameof(CandidateSummary));
        OnPropertyChanged(nameof(HasSelectedCandidate));
        OnPropertyChanged(nameof(CanUseSelectedCandidateAction));
        NotifyEngineeringCommandStateChanged();
    }

    /// <summary>
    /// Returns false and sets a status that names the refused action. Each command calls this
    /// before doing any work.
    /// </summary>
    private bool RequireEngineeringTuningAccess(string actionName)
    {
        if (IsEngineeringTuningEnabled)
        {
            return true;
        }

        SetStatus(
            "TrainedPage_LogCandidateRequiresEngineeringTuningFormat",
            "{0} requires the Engineering Tuning feature.",
            actionName);
        return false;
    }

    /// <summary>
    /// Refreshes CanExecute on all seven commands, because access and scanning state gate each of
    /// them.
    /// </summary>
    private void NotifyEngineeringCommandStateChanged()
    {
        SelectFolderCommand.NotifyCanExecuteChanged();
        ScanSelectedFolderCommand.NotifyCanExecuteChanged();
        OpenSelectedCandidateTrendCommand.NotifyCanExecuteChanged();
        SaveSelectedCandidateCsvCommand.NotifyCanExecuteChanged();
        CheckRecommendedCandidatesCommand.NotifyCanExecuteChanged();
        ClearCheckedCandidatesCommand.NotifyCanExecuteChanged();
        SaveCheckedCandidateCsvsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Recommends candidates scoring at least 55, grouped by Role. The "Table" role takes its top 8
    /// and every other role its top 3, ordered by score and then by row count. For example, a role
    /// with scores 90, 70, 60 and 50 drops 50 at the threshold and checks the other three, while
    /// twelve qualifying Table candidates have their top 8 checked. The method only sets flags to
    /// true and never clears one.
    /// </summary>
    private void MarkDefaultCandidatesForMerge()
    {
        foreach (var group in Candidates
                     .Where(candidate => candidate.Score >= 55)
                     .GroupBy(candidate => candidate.Role))
        {
            var takeCount = group.Key == "Table" ? 8 : 3;
            foreach (var candidate in group
                         .OrderByDescending(candidate => candidate.Score)
                         .ThenByDescending(candidate => candidate.Rows)
                         .Take(takeCount))
            {
                candidate.IsIncluded = true;
            }
        }
    }

    /// <summary>
    /// For example, a "vt" type and a RoleFileToken of "Table" give "VT_Table.csv".
    /// </summary>
    private string BuildDefaultCandidateFileName(BehaviorLogCandidateVm candidate)
    {
        var compressorType = string.Equals(_getCompressorType(), "VT", StringComparison.OrdinalIgnoreCase)
            ? "VT"
            : "TT";
        return $"{compressorType}_{candidate.RoleFileToken}.csv";
    }

    /// <summary>
    /// The argument array is kept by reference so NotifyLocalizedTextChanged can format the same
    /// values again later.
    /// </summary>
    private void SetStatus(string resourceKey, string fallback, params object[] args)
    {
        _statusResourceKey = resourceKey;
        _statusFallback = fallback;
        _statusArgs = args;
        StatusMessage = FormatResource(resourceKey, fallback, args);
    }

    private static string BuildCsvFileFilter()
    {
        var csvFilesFilter = GetResourceString(
            "TrainedPage_LogCandidateCsvFilesFilter",
            "CSV files (*.csv)");
        var allFilesFilter = GetResourceString(
            "TrainedPage_LogCandidateAllFilesFilter",
            "All files (*.*)");

        // The file dialog filter takes description and pattern pairs separated by "|", which gives
        // two entries here: CSV files, then all files.
        return $"{csvFilesFilter}|*.csv|{allFilesFilter}|*.*";
    }

    private static string ResolveDefaultFolder()
    {
        var csvFolder = Path.Combine(ConfigPaths.Dir, "CSVs");
        if (Directory.Exists(csvFolder))
        {
            return csvFolder;
        }

        return Directory.Exists(ConfigPaths.Dir)
            ? ConfigPaths.Dir
            : Directory.GetCurrentDirectory();
    }

    /// <summary>
    /// Passes the key and fallback to LocalizationResourceHelper.GetString.
    /// </summary>
    private static string GetResourceString(string key, string fallback)
    {
        return LocalizationResourceHelper.GetString(key, fallback);
    }

    /// <summary>
    /// Passes the key, fallback format and arguments to LocalizationResourceHelper.Format.
    /// SetStatus and the summary rely on it for N0 number formatting.
    /// </summary>
    private static string FormatResource(
        string key,
        string fallbackFormat,
        params object[] args)
    {
        return LocalizationResourceHelper.Format(key, fallbackFormat, args);
    }
}
