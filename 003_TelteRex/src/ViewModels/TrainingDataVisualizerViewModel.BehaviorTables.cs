/*
 * Behavior tables for the selected compressor are found, loaded, rebuilt from CSV logs, backed up
 * and restored here, and help text for behavior points and training files is built. Each command
 * first passes the engineering access check. It then picks a file through GetSaveBehaviorTablePath
 * or the table resolver, sets _tableSet from JSON, and reruns a fixed rebuild sequence:
 * ResetStateDurationDefault, RefreshChart, BuildGanttRows, BuildGanttTimeline and
 * BuildFullVariableView. IsGlobalFallbackEditTarget switches every path choice between the
 * type-level fallback table and the model-specific table. Limit overrides read from a table are
 * shared through _customLimitValues and the two key sets, which are kept apart so live runtime
 * edits can survive a reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class TrainingDataVisualizerViewModel : ViewModelBase
{
    /// <summary>
    /// The tooltip is a label line, an optional unit line, a type line and a purpose paragraph;
    /// each text is requested by a resource key together with inline default text.
    /// </summary>
    private string BuildBehaviorPointTooltip(string variableName)
    {
        CompressorChartVariableMetadata metadata = _chartMetadata.Get(variableName);
        string variableLabel = GetVariableLabel(variableName);
        string displayUnit = _chartMetadata.GetDisplayUnit(variableName, IsMetric);
        // The switch matches exact, case-sensitive names. Both pressures share one text and five
        // temperature names share another, while any other name, including a differently cased
        // one, gets the default paragraph.
        string purpose = variableName switch
        {
            "ActualSpeedRPM" => GetResourceString("SimPage_BehaviorPointPurposeActualSpeedRPM", "ActualSpeedRPM is the compressor speed feedback point in RPM.\n\nFor RUNNING, it shows how speed responds across demand. For STARTING and STOPPING, it shows ramp-up and coastdown behavior."),
            "ActualPowerKW" => GetResourceString("SimPage_BehaviorPointPurposeActualPowerKW", "ActualPowerKW is the compressor electrical power behavior point.\n\nUse it to validate realistic load response for external-control testing."),
            "Amps" => GetResourceString("SimPage_BehaviorPointPurposeAmps", "Amps is the compressor current behavior point.\n\nUse it to review startup, running, and shutdown electrical response."),
            "SuctionPressure" or "DischargePressure" => GetResourceString("SimPage_BehaviorPointPurposePressure", "Pressure behavior points are useful for validating lift, unloading, and operating envelope response."),
            "SuctionTemperature" or "BearingTemperature" or "DischargeTemperature" or "MotorTemperature" or "InverterTemperature" => GetResourceString("SimPage_BehaviorPointPurposeTemperature", "Temperature behavior points are useful for thermal response, operating limits, alarms, and protection review."),
            _ => GetResourceString("SimPage_BehaviorPointPurposeDefault", "This behavior point is one compressor signal stored in the selected behavior table. Edit or import it only when the curve is credible for the selected state.")
        };

        // The unit line carries its own trailing newline, so with a blank display unit the type
        // line follows the label directly with no empty line between them.
        string unitLine = string.IsNullOrWhiteSpace(displayUnit) ? "" : GetResourceString("Common_DisplayUnit", "Display unit") + ": " + displayUnit + "\n";
        return $"{variableLabel}\n{unitLine}{GetResourceString("Common_Type", "Type")}: {GetValueKindDisplay(metadata.ValueKind)}\n\n{purpose}";
    }

    /// <summary>
    /// The result is always four names, either the global fallback set or the model set, for the
    /// selected type.
    /// </summary>
    private IReadOnlyList<string> GetExpectedImportFileNames()
    {
        return IsGlobalFallbackEditTarget
            ? GetGlobalTrainingFileNames(SelectedCompressorType)
            : GetModelTrainingFileNames(SelectedCompressorType);
    }

    /// <summary>
    /// Existence is checked against ConfigPaths.Dir at call time, giving lines such as "-
    /// VT_Table.csv (RUNNING demand curve) - found", joined with the platform newline.
    /// </summary>
    private string BuildExpectedImportFileList()
    {
        IEnumerable<string> lines = GetExpectedImportFileNames().Select(fileName =>
        {
            bool exists = File.Exists(Path.Combine(ConfigPaths.Dir, fileName));
            string status = exists ? GetResourceString("Common_Found", "found") : GetResourceString("Common_MissingLower", "missing");
            return $"- {fileName} ({GetTrainingFilePurpose(fileName)}) - {status}";
        });
        return string.Join(Environment.NewLine, lines);
    }

    private static IReadOnlyList<string> GetModelTrainingFileNames(string compressorType)
    {
        // Only "VT" in any casing selects the VT prefix; any other value, including null or empty,
        // produces TT names.
        string prefix = string.Equals(compressorType, "VT", StringComparison.OrdinalIgnoreCase) ? "VT" : "TT";
        return
        [
            $"{prefix}_Table.csv",
            $"{prefix}_Startup.csv",
            $"{prefix}_Shutdown.csv",
            $"{prefix}_PowerLoss.csv"
        ];
    }

    /// <summary>
    /// The global names insert "_Global" before the suffix, so GetTrainingFilePurpose still
    /// recognizes them by substring.
    /// </summary>
    private static IReadOnlyList<string> GetGlobalTrainingFileNames(string compressorType)
    {
        string prefix = string.Equals(compressorType, "VT", StringComparison.OrdinalIgnoreCase) ? "VT" : "TT";
        return
        [
            $"{prefix}_Global_Table.csv",
            $"{prefix}_Global_Startup.csv",
            $"{prefix}_Global_Shutdown.csv",
            $"{prefix}_Global_PowerLoss.csv"
        ];
    }

    /// <summary>
    /// The checks are case-insensitive substring tests in a fixed order. "VT_Global_Table.csv"
    /// contains "_Table" and is reported as the RUNNING demand curve; blank names and unmatched
    /// names both get the generic text.
    /// </summary>
    private static string GetTrainingFilePurpose(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return GetResourceString("SimPage_TrainingFilePurposeBehaviorSource", "behavior training source");

        if (fileName.Contains("_Table", StringComparison.OrdinalIgnoreCase))
            return GetResourceString("SimPage_TrainingFilePurposeRunningDemandCurve", "RUNNING demand curve");

        if (fileName.Contains("_Startup", StringComparison.OrdinalIgnoreCase))
            return GetResourceString("SimPage_TrainingFilePurposeStartingTimeSequence", "STARTING time sequence");

        if (fileName.Contains("_Shutdown", StringComparison.OrdinalIgnoreCase))
            return GetResourceString("SimPage_TrainingFilePurposeStoppingTimeSequence", "STOPPING time sequence");

        if (fileName.Contains("_PowerLoss", StringComparison.OrdinalIgnoreCase))
            return GetResourceString("SimPage_TrainingFilePurposeFaultPowerTimeSequence", "FAULT and POWER_INTERRUPTING time sequence");

        return GetResourceString("SimPage_TrainingFilePurposeBehaviorSource", "behavior training source");
    }

    /// <summary>
    /// Kinds not listed here, including any added later, are shown as "Scalar".
    /// </summary>
    private static string GetValueKindDisplay(CompressorChartValueKind valueKind)
    {
        return valueKind switch
        {
            CompressorChartValueKind.Pressure => GetResourceString("SimPage_ValueKindPressure", "Pressure"),
            CompressorChartValueKind.Temperature => GetResourceString("SimPage_ValueKindTemperature", "Temperature"),
            CompressorChartValueKind.Power => GetResourceString("SimPage_ValueKindPower", "Power"),
            CompressorChartValueKind.Current => GetResourceString("SimPage_ValueKindCurrent", "Current"),
            CompressorChartValueKind.Voltage => GetResourceString("SimPage_ValueKindVoltage", "Voltage"),
            CompressorChartValueKind.Percent => GetResourceString("SimPage_ValueKindPercent", "Percent"),
            CompressorChartValueKind.Rpm => GetResourceString("SimPage_ValueKindRpm", "RPM"),
            CompressorChartValueKind.Superheat => GetResourceString("SimPage_ValueKindSuperheat", "Superheat"),
            _ => GetResourceString("SimPage_ValueKindScalar", "Scalar")
        };
    }

    /// <summary>
    /// Only GlobalFallback gets its own label; every other source mode is shown as the selected
    /// model.
    /// </summary>
    private static string GetBehaviorSourceDisplayName(CompressorBehaviorTableSourceMode sourceMode)
    {
        return sourceMode == CompressorBehaviorTableSourceMode.GlobalFallback
            ? GetResourceString("Compressor_BehaviorSourceGlobalFallback", "Global fallback")
            : GetResourceString("Compressor_BehaviorSourceSelectedModel", "Selected model");
    }

    /// <summary>
    /// The model profile is resolved for the current identity and compressor number. "(legacy
    /// defaults)" is shown only when the result is a fallback with no profile path.
    /// </summary>
    private void RefreshModelProfileStatus()
    {
        try
        {
            CompressorModelProfileResolution resolution = _modelProfileService.Resolve(BehaviorIdentity, BehaviorCompressorNumber);
            _startupThresholdProfile = resolution.Profile;
            IsModelProfileFallback = resolution.IsFallback;
            ModelProfilePath = resolution.IsFallback && string.IsNullOrWhiteSpace(resolution.ProfilePath)
                ? "(legacy defaults)"
                : FormatConfigPath(resolution.ProfilePath);
            ModelProfileStatus = $"{resolution.StatusText}: {ModelProfilePath}";
        }
        catch (Exception ex)
        {
            // On any failure the state is set to a fallback with no profile, so code reading
            // _startupThresholdProfile afterwards sees null rather than the previous profile.
            IsModelProfileFallback = true;
            _startupThresholdProfile = null;
            ModelProfilePath = "(unresolved)";
            ModelProfileStatus = $"Model profile error: {ex.Message}";
        }
    }

    /// <summary>
    /// The toolkit generates a command from this method; a manual refresh prefers the model library
    /// file over the resolver's choice.
    /// </summary>
    [RelayCommand]
    private void Refresh()
    {
        RefreshBehaviorData(preferModelLibrary: true);
    }

    /// <summary>
    /// With preferModelLibrary set for a model target whose save file exists, that file is checked
    /// and pushed to the portable environment first. The table is then always reloaded through the
    /// resolver and the views are rebuilt.
    /// </summary>
    private void RefreshBehaviorData(bool preferModelLibrary = false)
    {
        try
        {
            bool loadedPortableTable = false;
            string savePath = GetSaveBehaviorTablePath();
            if (preferModelLibrary && !IsGlobalFallbackEditTarget && File.Exists(savePath))
            {
                string portableJson = File.ReadAllText(savePath);
                // The deserialized object is used only to validate the file; the raw JSON text is
                // what gets forwarded.
                StateSimulationTableSet? table = JsonSerializer.Deserialize<StateSimulationTableSet>(
                    portableJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A document that deserializes to null, such as the literal "null", is rejected
                // here before the portable table is touched, and it ends up as a "Load error"
                // status.
                if (table == null)
                    throw new InvalidDataException("The behavior table file is empty.");

                UpdatePortableBehaviorTable(portableJson);
                loadedPortableTable = true;
            }

            // LoadTableSet is called without exactSaveTargetOnly, so the table shown may be a
            // resolver fallback rather than the file just read.
            LoadTableSet();
            ResetStateDurationDefault();
            RefreshChart();
            BuildGanttRows();
            BuildGanttTimeline();
            BuildFullVariableView();
            StatusMessage = _tableSet != null
                ? "Behavior data loaded."
                : "Behavior model file not found.";
            // The training-saved notification is sent only when the portable table was actually
            // updated in this call.
            if (loadedPortableTable)
                NotifyTrainingSavedSafely();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Load error: {ex.Message}";
        }
    }

    [RelayCommand]
    private void RestoreSavedModelBehavior()
    {
        // When the access check returns false, the method returns with no other change.
        if (!RequireEngineeringTuningAccess("Restore saved behavior table"))
            return;

        try
        {
            string path = GetSaveBehaviorTablePath();
            if (!File.Exists(path))
            {
                StatusMessage = $"No saved behavior table found at {FormatConfigPath(path)}.";
                return;
            }

            // Loading only from the save path bypasses resolver fallback, and clearing runtime
            // limit edits lets the restored file's limits replace any live edits. The fault
            // manager is then updated before the views are rebuilt.
            LoadTableSet(exactSaveTargetOnly: true, clearRuntimeLimitEdits: true);
            ApplyLoadedSelectedLimitOverridesToFaultManager();
            ResetStateDurationDefault();
            RefreshChart();
            BuildGanttRows();
            BuildGanttTimeline();
            BuildFullVariableView();
            StatusMessage = $"Restored saved behavior table from {FormatConfigPath(path)}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Restore error: {ex.Message}";
        }
    }

    /// <summary>
    /// This is an alias command that runs the same access-checked CSV build.
    /// </summary>
    [RelayCommand]
    private void ImportLogsToModelTable()
    {
        BuildActiveBehaviorTableFromCsv();
    }

    [RelayCommand]
    private void BuildActiveBehaviorTableFromCsv()
    {
        if (!RequireEngineeringTuningAccess("Build behavior table from CSV"))
            return;

        try
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = $"Build {BehaviorTableSourceModeDisplayName} behavior table for {BehaviorIdentityDisplay}",
                InitialDirectory = TelteRex.Services.ConfigPaths.Dir,
                Filter = "CSV log files (*.csv)|*.csv|All files (*.*)|*.*",
                Multiselect = true
            };

            // Cancelling, or confirming with no files selected, returns without changing the
            // status message.
            if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0)
                return;

            // Errors from training or saving propagate to the catch below and are shown as "Build
            // error".
            BuildBehaviorTableFromCsvFiles(dlg.FileNames);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Build error: {ex.Message}";
        }
    }

    [RelayCommand]
    private void BackupActiveBehaviorTable()
    {
        if (!RequireEngineeringTuningAccess("Backup behavior table"))
            return;

        try
        {
            // The backup source is the file actually in use, which is the resolved table if it
            // exists and otherwise the save path. That path may still be missing, which is why it
            // is checked next.
            string sourcePath = GetActiveLoadedBehaviorTablePath();
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                StatusMessage = $"No behavior table found to back up for {BehaviorIdentityDisplay}.";
                return;
            }

            // GetDirectoryName returns null for a root path, in which case the dialog opens in the
            // config directory.
            string initialDirectory = Path.GetDirectoryName(sourcePath) ?? TelteRex.Services.ConfigPaths.Dir;
            SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "Backup Behavior Table",
                InitialDirectory = initialDirectory,
                FileName = BuildBehaviorTableBackupFileName(sourcePath),
                DefaultExt = ".json",
                Filter = "Behavior table backup (*.json)|*.json|All files (*.*)|*.*",
                AddExtension = true
            };

            if (dlg.ShowDialog() != true)
                return;

            // Copying a file onto itself is refused. Full paths are compared without regard to
            // case, so different spellings of the active table's path are also caught.
            if (PathsEqual(sourcePath, dlg.FileName))
            {
                StatusMessage = "Backup target is the active behavior table. Choose a different file name.";
                return;
            }

            // An existing file at the chosen backup name is replaced.
            File.Copy(sourcePath, dlg.FileName, overwrite: true);
            StatusMessage = $"Behavior table backed up from {FormatConfigPath(sourcePath)} to {dlg.FileName}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Backup error: {ex.Message}";
        }
    }

    [RelayCommand]
    private void RestoreActiveBehaviorTable()
    {
        if (!RequireEngineeringTuningAccess("Restore behavior table"))
            return;

        try
        {
            string savePath = GetSaveBehaviorTablePath();
            string initialDirectory = Path.GetDirectoryName(savePath) ?? TelteRex.Services.ConfigPaths.Dir;

            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Restore Behavior Table",
                InitialDirectory = Directory.Exists(initialDirectory) ? initialDirectory : TelteRex.Services.ConfigPaths.Dir,
                DefaultExt = ".json",
                Filter = "Behavior table backup (*.json)|*.json|All files (*.*)|*.*"
            };

            if (dlg.ShowDialog() != true)
                return;

            MessageBoxResult confirm = MessageBox.Show(
                $"Restore behavior table from:\n{dlg.FileName}\n\n" +
                $"This will overwrite the selected save target:\n{savePath}\n\nContinue?",
                "Restore Behavior Table",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Anything but Yes, including closing the box, cancels before any file is read or
            // written.
            if (confirm != MessageBoxResult.Yes)
                return;

            // The save directory is created if absent so the copy below cannot fail on a missing
            // folder; if it already exists, nothing changes.
            Directory.CreateDirectory(initialDirectory);
            // The restored file is parsed first, so an invalid file throws before anything is
            // overwritten; it is then copied and read back from the save path, so the portable
            // table always matches what is on disk.
            StateSimulationTableSet? restoredTable = JsonSerializer.Deserialize<StateSimulationTableSet>(
                File.ReadAllText(dlg.FileName),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (restoredTable == null)
                throw new InvalidDataException("The behavior table file is empty.");
            File.Copy(dlg.FileName, savePath, overwrite: true);
            UpdatePortableBehaviorTable(File.ReadAllText(savePath));

            // The exact save target is reloaded so the restored file is displayed even where the
            // resolver would otherwise choose another table. Runtime limit edits are cleared, as
            // in RestoreSavedModelBehavior.
            LoadTableSet(exactSaveTargetOnly: true, clearRuntimeLimitEdits: true);
            ApplyLoadedSelectedLimitOverridesToFaultManager();
            ResetStateDurationDefault();
            RefreshChart();
            BuildGanttRows();
            BuildGanttTimeline();
            BuildFullVariableView();
            StatusMessage = $"Restored behavior table to {FormatConfigPath(savePath)}.";
            NotifyTrainingSavedSafely();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Restore error: {ex.Message}";
        }
    }

    /// <summary>
    /// A state machine config, detection engine and trainer are built for the selected type and
    /// trained on all chosen files. The result replaces _tableSet and is saved, and the statuses
    /// and views are then refreshed directly rather than through LoadTableSet.
    /// </summary>
    private void BuildBehaviorTableFromCsvFiles(IReadOnlyList<string> csvFiles)
    {
        StatusMessage = $"Building behavior table from {csvFiles.Count} CSV file(s)...";

        var config = TrainStateTables.GetStateMachineConfig(SelectedCompressorType);
        var engine = new StateDetectionEngine(config);
        var trainer = new SimulationTableTrainer(new SystemDataLoader(), engine, config);
        var csvList = csvFiles.ToList();
        var newTable = trainer.TrainFromCsvFiles(
            csvList,
            BehaviorCompressorNumber ?? 1,
            null,
            message => Console.WriteLine($"[TrainingVisualizer] {message}"),
            SelectedCompressorType);

        _tableSet = newTable;
        string savePath = GetSaveBehaviorTablePath();
        // The table is written indented with camelCase names; LoadTableSet reads with
        // case-insensitive names, so the file round-trips.
        var jsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        SaveTableSet(savePath, jsonOptions);

        StatusMessage = $"Built behavior table from {csvFiles.Count} CSV file(s) to {FormatConfigPath(savePath)}.";

        ResetStateDurationDefault();
        RefreshVariableStatuses();
        RefreshAllStateStatuses();
        RefreshChart();
        BuildGanttRows();
        BuildGanttTimeline();
        BuildFullVariableView();

        NotifyTrainingSavedSafely();
    }

    /// <summary>
    /// Lift mode is taken from the selection only for TT compressors; every other type is forced to
    /// Standard. Voltage and frequency are null when no instance is selected.
    /// </summary>
    private CompressorBehaviorIdentity CreateBehaviorIdentity()
    {
        return CompressorBehaviorIdentity.Create(
            SelectedCompressorType,
            SelectedModel,
            SelectedRefrigerant.ToString(),
            IsTtType ? SelectedLiftMode : CompressorLiftMode.Standard,
            _selectedInstanceIdentity?.ConfiguredVoltage,
            _selectedInstanceIdentity?.FrequencyHz);
    }

    /// <summary>
    /// These three helpers pass the selected type to TrainStateTables and return its legacy,
    /// preferred and existing table paths unchanged.
    /// </summary>
    private string GetLegacyFallbackTablePath()
    {
        return TrainStateTables.GetLegacyOutputPath(SelectedCompressorType);
    }

    private string GetPreferredGlobalFallbackTablePath()
    {
        return TrainStateTables.GetOutputPath(SelectedCompressorType);
    }

    private string GetExistingGlobalFallbackTablePath()
    {
        return TrainStateTables.GetExistingOutputPath(SelectedCompressorType);
    }

    /// <summary>
    /// A model target saves to the resolver's preferred path for the identity. A global fallback
    /// target saves to a per-compressor edit path when a compressor number is set, and otherwise to
    /// the type-level output path.
    /// </summary>
    private string GetSaveBehaviorTablePath()
    {
        if (IsGlobalFallbackEditTarget)
        {
            int? compressorNumber = BehaviorCompressorNumber;
            return compressorNumber.HasValue
                ? TelteRex.Services.ProjectPortableEnvironment.EditTablePath(BehaviorIdentity, BehaviorTableSourceMode, compressorNumber.Value)
                : GetPreferredGlobalFallbackTablePath();
        }

        return TelteRex.Services.CompressorBehaviorTableResolver.GetPreferredSavePath(BehaviorIdentity);
    }

    /// <summary>
    /// The branch mirrors GetSaveBehaviorTablePath. Fallback edits are stored with their source
    /// mode and compressor number, while model tables are shared and keyed by identity alone.
    /// </summary>
    private void UpdatePortableBehaviorTable(string json)
    {
        if (IsGlobalFallbackEditTarget)
            TelteRex.Services.ProjectPortableEnvironment.UpdateEditedTable(
                BehaviorIdentity,
                BehaviorTableSourceMode,
                json,
                BehaviorCompressorNumber);
        else
            TelteRex.Services.ProjectPortableEnvironment.UpdateSharedModelTable(
                BehaviorIdentity,
                json);
    }

    private string GetActiveLoadedBehaviorTablePath()
    {
        CompressorBehaviorIdentity identity = BehaviorIdentity;
        string savePath = GetSaveBehaviorTablePath();
        // The resolver receives the same arguments as in LoadTableSet, so this path matches what a
        // non-exact load would read.
        CompressorBehaviorTableResolution resolution = _behaviorTableResolver.Resolve(identity, GetLegacyFallbackTablePath(), BehaviorTableSourceMode, BehaviorCompressorNumber);
        return !string.IsNullOrWhiteSpace(resolution.TablePath) && File.Exists(resolution.TablePath)
            ? resolution.TablePath
            : savePath;
    }

    /// <summary>
    /// Global fallback tables are tagged with a generic type identity rather than the selected
    /// model's identity.
    /// </summary>
    private CompressorBehaviorIdentity GetBehaviorTableMetadataIdentity()
    {
        if (IsGlobalFallbackEditTarget)
            return BehaviorTableMetadataService.CreateGenericIdentity(SelectedCompressorType);

        return BehaviorIdentity;
    }

    /// <summary>
    /// A global fallback target always reports LegacyType; otherwise the level depends only on the
    /// lift mode.
    /// </summary>
    private CompressorBehaviorTableResolutionLevel GetActiveBehaviorTableLevel()
    {
        return IsGlobalFallbackEditTarget
            ? CompressorBehaviorTableResolutionLevel.LegacyType
            : GetPreferredBehaviorTableLevel();
    }

    /// <summary>
    /// Paths are shown relative to the config directory, so a path outside it gains ".." segments.
    /// Blank input gives "(none)", and any exception returns the path unchanged.
    /// </summary>
    private string FormatConfigPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "(none)";

        try
        {
            return Path.GetRelativePath(TelteRex.Services.ConfigPaths.Dir, path);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// The name stamps local time to the minute, so two backups of the same table within one minute
    /// get the same default name.
    /// </summary>
    private string BuildBehaviorTableBackupFileName(string sourcePath)
    {
        string sourceName = Path.GetFileNameWithoutExtension(sourcePath);
        string behaviorToken = SanitizeFileToken(BehaviorIdentity.BehaviorKey);
        return $"{sourceName}_{behaviorToken}_{DateTime.Now:yyyyMMdd_HHmm}.json";
    }

    /// <summary>
    /// The value is trimmed, each whitespace or invalid file-name character becomes '_', runs of
    /// underscores are collapsed and edge underscores trimmed. For example "A  B/C" becomes
    /// "A__B_C" and then "A_B_C"; a blank result becomes "BehaviorTable".
    /// </summary>
    private static string SanitizeFileToken(string value)
    {
        char[] invalidChars = Path.GetInvalidFileNameChars();
        string safe = new string((value.Trim().Select(ch =>
            char.IsWhiteSpace(ch) || invalidChars.Contains(ch) ? '_' : ch).ToArray()));
        while (safe.Contains("__", StringComparison.Ordinal))
            safe = safe.Replace("__", "_", StringComparison.Ordinal);
        return string.IsNullOrWhiteSpace(safe) ? "BehaviorTable" : safe.Trim('_');
    }

    /// <summary>
    /// GetFullPath resolves relative segments first, and the comparison ignores case.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        return string.Equals(
            Path.GetFullPath(left),
            Path.GetFullPath(right),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The load first clears the tuning summary and the edit flags. It then chooses the file,
    /// updates the displayed path and status, reads the table and its metadata, and finally reloads
    /// the limit overrides for the selected type.
    /// </summary>
    private void LoadTableSet(bool exactSaveTargetOnly = false, bool clearRuntimeLimitEdits = false)
    {
        DshTuningSummary = string.Empty;
        DshTuningFailed = false;
        HasUnsavedChanges = false;
        _hasEditedAnchors = false;
        CompressorBehaviorIdentity identity = BehaviorIdentity;
        string savePath = GetSaveBehaviorTablePath();
        CompressorBehaviorTableSourceMode sourceMode = BehaviorTableSourceMode;
        CompressorBehaviorTableResolution resolution = _behaviorTableResolver.Resolve(identity, GetLegacyFallbackTablePath(), sourceMode, BehaviorCompressorNumber);
        // An exact load always uses the save path; otherwise the resolver's path is used, which
        // may point to a fallback table.
        string targetPath = exactSaveTargetOnly ? savePath : resolution.TablePath;

        // Resolver fallback counts only for non-exact loads, because an exact load reads the save
        // target itself. Editing the global fallback always counts as a fallback.
        IsBehaviorTableFallback = IsGlobalFallbackEditTarget || (!exactSaveTargetOnly && resolution.IsFallback);
        BehaviorTablePath = FormatConfigPath(targetPath);
        BehaviorTableStatus = exactSaveTargetOnly
            ? IsGlobalFallbackEditTarget
                ? $"Using selected global fallback table ({GetActiveBehaviorTableLevel()}): {BehaviorTablePath}"
                : $"Using selected model behavior table ({GetActiveBehaviorTableLevel()}): {BehaviorTablePath}"
            : $"{resolution.StatusText}: {BehaviorTablePath}";
        BehaviorTableSavePath = FormatConfigPath(savePath);
        NotifyBehaviorScopePropertiesChanged();

        // With no file, the type's scenario overrides are dropped and _tableSet becomes null, so
        // the views rebuilt next show no table.
        if (string.IsNullOrWhiteSpace(targetPath) || !File.Exists(targetPath))
        {
            RemoveLimitOverridesForType(SelectedCompressorType, clearRuntimeLimitEdits);
            _tableSet = null;
            RefreshAllStateStatuses();
            return;
        }

        var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        _tableSet = JsonSerializer.Deserialize<StateSimulationTableSet>(File.ReadAllText(targetPath), jsonOptions);
        if (_tableSet != null)
        {
            // Metadata uses the generic identity for global edits, none for a model view that fell
            // back to another table, and the model identity otherwise.
            BehaviorTableMetadataService.EnsureMetadata(
                _tableSet,
                targetPath,
                IsGlobalFallbackEditTarget
                    ? GetBehaviorTableMetadataIdentity()
                    : IsBehaviorTableFallback ? null : identity);
        }

        // The old overrides for the selected type are removed before the file's overrides are
        // added, so keys from a previously loaded table do not linger. Live runtime edits survive
        // unless clearRuntimeLimitEdits is set.
        RemoveLimitOverridesForType(SelectedCompressorType, clearRuntimeLimitEdits);
        if (_tableSet?.LimitOverrides != null)
        {
            foreach (var kv in _tableSet.LimitOverrides)
            {
                // Override keys have the form "type|variable|state" with an integer state, so
                // "TT|Amps|3" becomes ("TT", "Amps", 3). Keys with another part count or a
                // non-integer state are skipped, and "TT|Amps|03" maps to the same tuple, the
                // later one winning.
                var parts = kv.Key.Split('|');
                if (parts.Length == 3 && int.TryParse(parts[2], out int st))
                {
                    var key = (parts[0], parts[1], st);
                    _customLimitValues[key] = kv.Value;
                    _scenarioLimitOverrideKeys.Add(key);
                }
            }
        }
        RefreshVariableStatuses();
        RefreshAllStateStatuses();
    }

    /// <summary>
    /// Only LowLift identities expect a lift-specific exact table.
    /// </summary>
    private CompressorBehaviorTableResolutionLevel GetPreferredBehaviorTableLevel()
    {
        return BehaviorIdentity.LiftMode == CompressorLiftMode.LowLift
            ? CompressorBehaviorTableResolutionLevel.ExactModelRefrigerantLift
            : CompressorBehaviorTableResolutionLevel.ExactModelRefrigerant;
    }

    /// <summary>
    /// Live runtime limit edits are kept by this variant.
    /// </summary>
    private void RemoveScenarioLimitOverridesForType(string compressorType)
    {
        RemoveLimitOverridesForType(compressorType, clearRuntimeLimitEdits: false);
    }

    private void RemoveLimitOverridesForType(string compressorType, bool clearRuntimeLimitEdits)
    {
        // The matching keys are copied to an array first because the set is modified inside the
        // loop. The type comparison ignores case.
        foreach (var key in _scenarioLimitOverrideKeys
            .Where(key => string.Equals(key.compressorType, compressorType, StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            _scenarioLimitOverrideKeys.Remove(key);
            // Unless all edits are being cleared, a value that is also a live runtime edit stays
            // in _customLimitValues and only loses its scenario key.
            if (clearRuntimeLimitEdits || !_liveRuntimeLimitEditKeys.Contains(key))
                _customLimitValues.Remove(key);
        }

        // The second pass runs only when live edits must also go, removing their keys from both
        // sets together with their values.
        if (!clearRuntimeLimitEdits)
            return;

        foreach (var key in _liveRuntimeLimitEditKeys
            .Where(key => string.Equals(key.compressorType, compressorType, StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            _liveRuntimeLimitEditKeys.Remove(key);
            _scenarioLimitOverrideKeys.Remove(key);
            _customLimitValues.Remove(key);
        }
    }
}
