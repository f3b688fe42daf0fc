/*
 * Builds the localized tooltip, status and warning text for the compressor behavior-table source
 * choices and the simulation-mode card, and keeps runtime fault and alarm limit overrides applied
 * to the loaded compressors. The tooltip getters read the primary compressor and call
 * ResolveBehaviorOption to describe either the current source mode or the one not chosen. Limit
 * overrides live in _storedLimitOverrides, keyed by compressor type, alert id and alarm flag.
 * SetFaultManagerLimit and ApplyScenarioLimitOverridesFromBehaviorTables fill it, and
 * ApplyStoredLimitsToCompressor replays it after the project snapshot limits.
 * PushCompressorRegistersToModbus then writes the registers, but only while the Modbus service
 * runs.
 */
using TelteRex.Models;
using TelteRex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PidLab.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace TelteRex.ViewModels;

public partial class CompressorsViewModel : ViewModelBase
{
    #region Properties

    /// <summary>
    /// Joins sections with blank lines: title, identity, model profile path, current source name,
    /// loaded table path and save target. The save target follows the current source mode, not the
    /// loaded table, so the two paths come from different sources and can differ.
    /// </summary>
    public string PrimaryBehaviorCoverageTooltip
    {
        get
        {
            var compressor = PrimaryBehaviorCompressor;
            // With no primary compressor it returns the same placeholder text the per-option
            // tooltips use.
            if (compressor == null)
            {
                return GetResourceString("LiveMode_NoCompressorsConfigured", "(no compressors configured)");
            }

            var modelProfileLabel = GetResourceString("Compressor_SelectedBehaviorTooltipModelProfile", "Model profile");
            var sourceLabel = GetResourceString("Compressor_SelectedBehaviorTooltipSource", "Behavior source");
            var resolvedTableLabel = GetResourceString("Compressor_SelectedBehaviorTooltipLoadedTable", "Loaded behavior table");
            var saveLabel = GetResourceString("SimPage_SaveTarget", "Save target");
            // Global fallback saves to the per-type trained-table output path. Any other mode
            // saves to the resolver's preferred path for the compressor's behavior identity.
            var saveTable = compressor.BehaviorTableSourceMode == CompressorBehaviorTableSourceMode.GlobalFallback
                ? TrainStateTables.GetOutputPath(compressor.BehaviorIdentity.CompressorType)
                : CompressorBehaviorTableResolver.GetPreferredSavePath(compressor.BehaviorIdentity);
            return $"{PrimaryBehaviorCoverageTitle}\n\n{PrimaryBehaviorIdentityDisplay}\n\n{modelProfileLabel}:\n{FormatConfigRelativePath(compressor.ModelProfileResolution.ProfilePath)}\n\n{sourceLabel}:\n{GetBehaviorSourceDisplayName(compressor.BehaviorTableSourceMode)}\n\n{resolvedTableLabel}:\n{FormatConfigRelativePath(compressor.BehaviorTableResolution.TablePath)}\n\n{saveLabel}:\n{FormatConfigRelativePath(saveTable)}";
        }
    }

    public string PrimaryBehaviorSelectedModelTooltip =>
        BuildPrimaryBehaviorSourceOptionTooltip(CompressorBehaviorTableSourceMode.SelectedModel);

    public string PrimaryBehaviorGlobalFallbackTooltip =>
        BuildPrimaryBehaviorSourceOptionTooltip(CompressorBehaviorTableSourceMode.GlobalFallback);

    /// <summary>
    /// A null primary compressor reports unavailable. For the mode that is not current, each read
    /// of this property loads the simulation configuration and runs a new resolver.
    /// </summary>
    public bool PrimaryBehaviorSelectedModelAvailable =>
        PrimaryBehaviorCompressor is { } compressor
        && ResolveBehaviorOption(compressor, CompressorBehaviorTableSourceMode.SelectedModel).Exists;

    public bool PrimaryBehaviorGlobalFallbackAvailable =>
        PrimaryBehaviorCompressor is { } compressor
        && ResolveBehaviorOption(compressor, CompressorBehaviorTableSourceMode.GlobalFallback).Exists;

    /// <summary>
    /// Also true when there is no primary compressor, because it only negates the availability
    /// check.
    /// </summary>
    public bool PrimaryBehaviorSelectedModelUnavailable => !PrimaryBehaviorSelectedModelAvailable;

    /// <summary>
    /// Gives the path where a selected-model table would be expected, taken from the preferred save
    /// path. The text is built whether or not that table exists.
    /// </summary>
    public string PrimaryBehaviorSelectedModelAvailabilityText
    {
        get
        {
            var compressor = PrimaryBehaviorCompressor;
            if (compressor == null)
            {
                return string.Empty;
            }

            var expectedTable = FormatConfigRelativePath(CompressorBehaviorTableResolver.GetPreferredSavePath(compressor.BehaviorIdentity));
            return GetResourceFormat("Compressor_SelectedModelUnavailableFormat", "Selected model is unavailable for {0}. Build and approve the table at {1}; the global fallback remains an explicit runtime choice.", compressor.BehaviorIdentityDisplay, expectedTable);
        }
    }

    /// <summary>
    /// Describes a requested source mode rather than the current one. The intro, the model-profile
    /// label and the save target all switch on whether the mode is global fallback. The resolved
    /// table goes through FormatBehaviorResolutionForTooltip rather than showing only a path.
    /// </summary>
    private string BuildPrimaryBehaviorSourceOptionTooltip(CompressorBehaviorTableSourceMode sourceMode)
    {
        var compressor = PrimaryBehaviorCompressor;
        if (compressor == null)
        {
            return GetResourceString("LiveMode_NoCompressorsConfigured", "(no compressors configured)");
        }

        var resolution = ResolveBehaviorOption(compressor, sourceMode);
        var saveTable = sourceMode == CompressorBehaviorTableSourceMode.GlobalFallback
            ? TrainStateTables.GetOutputPath(compressor.BehaviorIdentity.CompressorType)
            : CompressorBehaviorTableResolver.GetPreferredSavePath(compressor.BehaviorIdentity);
        var intro = sourceMode == CompressorBehaviorTableSourceMode.GlobalFallback
            ? GetResourceString("Compressor_BehaviorSourceGlobalFallbackTooltipIntro", "Uses the TT/VT global trained table and bypasses the selected model behavior table. Choose this when you need a shared fallback for the compressor type.")
            : GetResourceString("Compressor_BehaviorSourceSelectedModelTooltipIntro", "Uses the behavior table resolved from the selected compressor identity. The resolver tries the exact model/refrigerant table first, then shared fallbacks if no exact table exists.");
        var selectedCompressorLabel = GetResourceString("Compressor_BehaviorSourceTooltipSelectedCompressor", "Selected compressor");
        var modelProfileLabel = sourceMode == CompressorBehaviorTableSourceMode.GlobalFallback
            ? GetResourceString("Compressor_BehaviorSourceTooltipModelProfileStillUsed", "Model profile still used for identity and limits")
            : GetResourceString("Compressor_SelectedBehaviorTooltipModelProfile", "Model profile");
        var resolvedTableLabel = GetResourceString("Compressor_BehaviorSourceTooltipResolvedTable", "Resolved runtime table");
        var saveLabel = GetResourceString("SimPage_SaveTarget", "Save target");

        return $"{GetBehaviorSourceDisplayName(sourceMode)}\n\n{intro}\n\n{selectedCompressorLabel}:\n{compressor.BehaviorIdentityDisplay}\n\n{modelProfileLabel}:\n{FormatConfigRelativePath(compressor.ModelProfileResolution.ProfilePath)}\n\n{resolvedTableLabel}:\n{FormatBehaviorResolutionForTooltip(resolution)}\n\n{saveLabel}:\n{FormatConfigRelativePath(saveTable)}";
    }

    /// <summary>
    /// When the requested mode equals the compressor's current mode, the cached resolution is
    /// returned without touching disk. Otherwise the simulation configuration is loaded again and a
    /// fresh resolver runs on every call, using the trained-tables path (null if the configuration
    /// or its state-based section is missing) and the compressor number. Any exception becomes a
    /// resolution with level None, marked as fallback and carrying the exception message as its
    /// only warning, so the tooltip and availability getters do not throw.
    /// </summary>
    private CompressorBehaviorTableResolution ResolveBehaviorOption(CompressorInstanceViewModel compressor, CompressorBehaviorTableSourceMode sourceMode)
    {
        if (compressor.BehaviorTableSourceMode == sourceMode)
        {
            return compressor.BehaviorTableResolution;
        }

        try
        {
            var simulationConfig = _simulationSettingsLoader.LoadSimulationConfiguration();
            return new CompressorBehaviorTableResolver()
                .Resolve(compressor.BehaviorIdentity, simulationConfig?.StateBasedSimulation?.TrainedTablesPath, sourceMode, compressor.CompressorNumber);
        }
        catch (Exception ex)
        {
            return new CompressorBehaviorTableResolution
            {
                Identity = compressor.BehaviorIdentity,
                Level = CompressorBehaviorTableResolutionLevel.None,
                SourceMode = sourceMode,
                IsFallback = true,
                Warnings = new List<string> { ex.Message }
            };
        }
    }
    /// <summary>
    /// A series counts only when compressors of that type exist, so incomplete TT states are
    /// ignored when no TT compressor is configured.
    /// </summary>
    public bool AnyIncompleteStates => (HasTtCompressors && TtHasIncompleteStates) || (HasVtCompressors && VtHasIncompleteStates);
    /// <summary>
    /// This directory is also the folder named in OpenMachineLogsTooltip.
    /// </summary>
    public string ConfigCsvPath => ConfigPaths.Dir;
    public string BehaviorDataManagementScopeSummary =>
        GetResourceString("TrainedPage_BehaviorDataManagementScopeSummary", "Selected behavior table - build from CSV logs, backup, restore, and review the active loaded and save paths.");

    public string BehaviorDataManagementScopeToolTip =>
        GetResourceString("TrainedPage_BehaviorDataManagementScopeTooltipIntro", "This card manages the behavior table selected on the Live System page.")
        + "\n\n"
        + GetResourceString("TrainedPage_BehaviorDataManagementScopeTooltipBuild", "Build From CSV reads selected machine-log CSV files and writes the selected behavior table.")
        + "\n"
        + GetResourceString("TrainedPage_BehaviorDataManagementScopeTooltipBackupRestore", "Backup and restore act on the selected behavior table target.")
        + "\n\n"
        + GetResourceString("TrainedPage_BehaviorDataManagementScopeTooltipSelectedEditor", "Use the selected compressor and Behavior Editor below to tune points in the selected behavior table.");

    public string SelectedTrainingFilesTooltip => BuildTrainingFilesTooltip(
        SelectedTrainingType,
        GetResourceString("Compressor_TrainSimulation", "Build Global Fallback"));

    /// <summary>
    /// Always lists both the TT and VT file sections, whichever series actually has source files.
    /// </summary>
    public string BuildAllModelsTooltip =>
        GetResourceString("TrainedPage_BuildAllModelsTooltipIntro", "Builds every global compressor fallback that has source CSV files in the machine-log folder.")
        + "\n\n"
        + BuildTrainingFilesTooltip("TT", GetResourceString("TrainedPage_TtGlobalFallbackBuild", "TT global fallback build"))
        + "\n\n"
        + BuildTrainingFilesTooltip("VT", GetResourceString("TrainedPage_VtGlobalFallbackBuild", "VT global fallback build"));

    /// <summary>
    /// The intro shows the normalized training type, while the target path is built from the raw
    /// SelectedTrainingType.
    /// </summary>
    public string ClearTrainingDataTooltip =>
        GetResourceFormat("TrainedPage_ClearTrainingDataTooltipIntroFormat", "Deletes only the selected legacy fallback table for {0}.", NormalizeTrainingType(SelectedTrainingType))
        + "\n\n"
        + GetResourceString("Common_Target", "Target") + ":\n"
        + TrainStateTables.GetOutputPath(SelectedTrainingType)
        + "\n\n"
        + GetResourceString("TrainedPage_ClearTrainingDataTooltipModelFoldersNote", "Model-specific BehaviorModels folders are not cleared by this action.");

    public string BackupBehaviorDataTooltip =>
        GetResourceString("TrainedPage_BackupBehaviorDataTooltipIntro", "Creates one behavior-data backup package.")
        + "\n\n"
        + GetResourceString("Common_Included", "Included") + ":\n"
        + "- " + GetResourceString("TrainedPage_BackupBehaviorDataTooltipIncludeBehaviorModels", "Configuration\\BehaviorModels\\TT and VT subfolders") + "\n"
        + "- " + GetResourceString("TrainedPage_BackupBehaviorDataTooltipIncludeTrainedTables", "TrainedStateTables_TT.json, TrainedStateTables_VT.json, and TrainedStateTables_Mixed.json when present")
        + "\n\n"
        + GetResourceString("TrainedPage_BackupBehaviorDataTooltipPackageName", "The suggested package name includes the selected Behavior Editor compressor identity.");

    public string RestoreBehaviorDataTooltip =>
        GetResourceString("TrainedPage_RestoreBehaviorDataTooltipIntro", "Restores a behavior-data package into the Configuration folder.")
        + "\n\n"
        + GetResourceString("TrainedPage_RestoreBehaviorDataTooltipPackage", "A package restores matching BehaviorModels files and canonical TrainedStateTables files.")
        + "\n"
        + GetResourceString("TrainedPage_RestoreBehaviorDataTooltipLegacy", "Older JSON backups are still accepted and restore to the selected fallback table.");

    public string OpenMachineLogsTooltip =>
        GetResourceString("TrainedPage_OpenMachineLogsTooltipIntro", "Opens the shared machine-log and behavior-data folder")
        + ":\n"
        + ConfigCsvPath
        + "\n\n"
        + GetResourceString("TrainedPage_OpenMachineLogsTooltipGlobalFiles", "Place TT_Global_Table.csv, TT_Global_Startup.csv, TT_Global_Shutdown.csv, TT_Global_PowerLoss.csv and the VT equivalents here when using Build Global Fallback.");

    public string TtTrainingFilesTooltip => BuildTrainingFilesTooltip("TT", GetResourceString("Compressor_TtSeries", "TT Series"));

    public string VtTrainingFilesTooltip => BuildTrainingFilesTooltip("VT", GetResourceString("Compressor_VtSeries", "VT Series"));

    /// <summary>
    /// These computed properties have no backing fields, so nothing notifies the view when the
    /// language changes. This method refreshes each per-state status item first, then raises change
    /// notifications by name. Properties not listed, such as PrimaryBehaviorCoverageTooltip,
    /// SimulationModeWarning or SimulationCardStatusSummary, are not re-raised here. Any new
    /// localized property must be added to this list to update after a language switch.
    /// </summary>
    public void NotifyLocalizedTrainingTextChanged()
    {
        foreach (var item in TtStateStatuses.Concat(VtStateStatuses).Concat(PrimaryBehaviorStateStatuses))
        {
            item.NotifyLocalizedTextChanged();
        }

        OnPropertyChanged(nameof(BehaviorDataManagementScopeSummary));
        OnPropertyChanged(nameof(BehaviorDataManagementScopeToolTip));
        OnPropertyChanged(nameof(SelectedTrainingFilesTooltip));
        OnPropertyChanged(nameof(BuildAllModelsTooltip));
        OnPropertyChanged(nameof(ClearTrainingDataTooltip));
        OnPropertyChanged(nameof(BackupBehaviorDataTooltip));
        OnPropertyChanged(nameof(RestoreBehaviorDataTooltip));
        OnPropertyChanged(nameof(OpenMachineLogsTooltip));
        OnPropertyChanged(nameof(TtTrainingFilesTooltip));
        OnPropertyChanged(nameof(VtTrainingFilesTooltip));
        OnPropertyChanged(nameof(PrimaryBehaviorSelectedModelTooltip));
        OnPropertyChanged(nameof(PrimaryBehaviorGlobalFallbackTooltip));
        OnPropertyChanged(nameof(SelectedSimulationModeTooltip));
        OnPropertyChanged(nameof(SimulationModeDescription));
        OnPropertyChanged(nameof(SimulationCardTitle));
    }

    /// <summary>
    /// Short per-mode description. Any mode value not listed yields an empty string.
    /// </summary>
    public string SimulationModeDescription => ActiveSimulationMode switch
    {
        SimulationModeType.Off => GetResourceString("LiveMode_DescriptionOff", "No simulation - registers hold their last written value."),
        SimulationModeType.Formula => GetResourceString("LiveMode_DescriptionFormula", "Calculates basic speed and power response. Use this for first connection checks when no behavior model is ready."),
        SimulationModeType.TableDriven => GetResourceString("LiveMode_DescriptionTableDriven", "Replays one recorded machine log at fixed time steps. Best for reference and comparison, not unrecorded conditions."),
        SimulationModeType.StateBased => GetResourceString("LiveMode_DescriptionStateBased", "Uses field-log and engineering-approved behavior curves to answer the external controller by compressor state."),
        _ => string.Empty
    };

    public string SelectedSimulationModeTooltip => GetSimulationModeTooltip(ActiveSimulationMode);

    /// <summary>
    /// Static because it depends only on resources and the mode passed in. It gives the longer
    /// guidance shown on hover, next to the shorter SimulationModeDescription.
    /// </summary>
    private static string GetSimulationModeTooltip(SimulationModeType mode) => mode switch
    {
        SimulationModeType.Off => GetResourceString("LiveMode_TooltipOff", "Turns compressor simulation output off. Registers keep the last written value, so use it when you need a quiet Modbus endpoint or want to stop automatic response changes."),
        SimulationModeType.Formula => GetResourceString("LiveMode_TooltipFormula", "Uses simple calculations for speed, power, and limits. Best for first communication checks when no field-log behavior table is ready."),
        SimulationModeType.TableDriven => GetResourceString("LiveMode_TooltipTableDriven", "Replays one loaded machine-log CSV exactly as recorded. Best when you need to compare a controller against a known event; it does not estimate conditions outside that log."),
        SimulationModeType.StateBased => GetResourceString("LiveMode_TooltipStateBased", "Uses selected compressor behavior tables built from field logs and engineering-approved curves. Best for external-control tests where demand, state, and model identity must change realistically."),
        _ => string.Empty
    };

    /// <summary>
    /// Warns only in state-based mode when at least one compressor has no existing resolved
    /// behavior table. The empty return is what HasSimulationModeWarning treats as no warning.
    /// </summary>
    public string SimulationModeWarning
    {
        get
        {
            if (ActiveSimulationMode == SimulationModeType.StateBased && HasUnavailableBehaviorRuntime)
            {
                return GetResourceFormat("LiveMode_WarningBehaviorRuntimeMissingFormat", "Compressor Behavior Model is unavailable for: {0}. Choose an available global fallback or build the selected model table in Simulation Setup.", UnavailableBehaviorCompressorSummary);
            }
            return "";
        }
    }

    /// <summary>
    /// Checks every compressor, not just the primary one. An empty compressor list gives false.
    /// </summary>
    public bool HasUnavailableBehaviorRuntime
        => Compressors.Any(compressor => !compressor.BehaviorTableResolution.Exists);

    /// <summary>
    /// Lists the compressors that lack a table, ordered by number and joined with commas. For
    /// example, compressors 3 and 1 with missing tables give "C1 M1/R1, C3 M2/R2", whatever their
    /// order in Compressors.
    /// </summary>
    public string UnavailableBehaviorCompressorSummary
        => string.Join(
            ", ",
            Compressors
                .Where(compressor => !compressor.BehaviorTableResolution.Exists)
                .OrderBy(compressor => compressor.CompressorNumber)
                .Select(compressor => $"C{compressor.CompressorNumber} {compressor.BehaviorIdentity.Model}/{compressor.BehaviorIdentity.Refrigerant}"));
    public bool HasSimulationModeWarning => !string.IsNullOrEmpty(SimulationModeWarning);
    /// <summary>
    /// In table-driven mode, IsCsvFileLoaded decides between this warning and the CSV info panel,
    /// so exactly one of them shows.
    /// </summary>
    public bool ShowCsvWarning => ActiveSimulationMode == SimulationModeType.TableDriven && !IsCsvFileLoaded;
    /// <summary>
    /// Uses the same condition as SimulationModeWarning, so the trained warning and the warning
    /// text appear together.
    /// </summary>
    public bool ShowTrainedWarning => ActiveSimulationMode == SimulationModeType.StateBased && HasUnavailableBehaviorRuntime;
    public bool ShowFormulaPanel => ActiveSimulationMode == SimulationModeType.Formula;
    public bool ShowCsvInfoPanel => ActiveSimulationMode == SimulationModeType.TableDriven && IsCsvFileLoaded;
    public bool ShowTrainedModelPanel => ActiveSimulationMode == SimulationModeType.StateBased;
    /// <summary>
    /// The fallback text for each mode title comes from the mode label properties. Off and any
    /// unlisted mode share the generic "Simulation" title.
    /// </summary>
    public string SimulationCardTitle => ActiveSimulationMode switch
    {
        SimulationModeType.Off => GetResourceString("Home_ActiveModeSimulation", "Simulation"),
        SimulationModeType.Formula => GetResourceString("Home_ModeFormulaTitle", ModeFormulaLabel),
        SimulationModeType.TableDriven => GetResourceString("Home_ModeTableDrivenTitle", ModeTableDrivenLabel),
        SimulationModeType.StateBased => GetResourceString("Home_ModeStateBasedTitle", ModeStateBasedLabel),
        _ => GetResourceString("Home_ActiveModeSimulation", "Simulation")
    };
    /// <summary>
    /// Returns a color level name. Table-driven mode drops to Orange until a CSV is loaded.
    /// State-based mode takes the primary compressor's behavior status level.
    /// </summary>
    public string SimulationCardStatusLevel => ActiveSimulationMode switch
    {
        SimulationModeType.Off => "Gray",
        SimulationModeType.Formula => "Green",
        SimulationModeType.TableDriven => IsCsvFileLoaded ? "Green" : "Orange",
        SimulationModeType.StateBased => PrimaryBehaviorStatusLevel,
        _ => "Green"
    };
    /// <summary>
    /// Table-driven mode includes the CSV file info once a log is loaded. State-based mode takes
    /// the primary compressor's behavior status summary.
    /// </summary>
    public string SimulationCardStatusSummary => ActiveSimulationMode switch
    {
        SimulationModeType.Off => GetResourceString("Home_ModeSummaryOff", "Simulation disabled"),
        SimulationModeType.Formula => GetResourceString("Home_ModeSummaryFormula", "Basic calculated response active"),
        SimulationModeType.TableDriven => IsCsvFileLoaded
            ? GetResourceFormat("Home_ModeSummaryTableDrivenLoadedFormat", "Machine log loaded - {0}", CsvPlaybackFileInfo)
            : GetResourceString("Home_ModeSummaryTableDrivenMissing", "No machine log loaded"),
        SimulationModeType.StateBased => PrimaryBehaviorStatusSummary,
        _ => string.Empty
    };
    /// <summary>
    /// Shows only the first compressor's formula and falls back to the no-compressors text when the
    /// list is empty. FormulaPowerSummary does the same.
    /// </summary>
    public string FormulaSpeedEquation
        => Compressors.FirstOrDefault()?.SpeedFormulaEquation ?? GetResourceString("LiveMode_NoCompressorsConfigured", "(no compressors configured)");
    public string FormulaPowerSummary
        => Compressors.FirstOrDefault()?.PowerTableSummary ?? GetResourceString("LiveMode_NoCompressorsConfigured", "(no compressors configured)");
    #endregion

    #region Commands
    /// <summary>
    /// The toolkit's source generator exposes this method as ToggleTrainingCardCommand, and the
    /// next one as ToggleSimulationCardCommand, for binding.
    /// </summary>
    [RelayCommand]
    private void ToggleTrainingCard() => IsTrainingCardExpanded = !IsTrainingCardExpanded;

    [RelayCommand]
    private void ToggleSimulationCard() => IsSimulationCardExpanded = !IsSimulationCardExpanded;
    #endregion

    #region Public Methods
    /// <summary>
    /// Gets the effective limit value for a compressor type and alert, reading from CompressorInstanceViewModel.
    /// </summary>
    public double? GetFaultManagerLimit(string compressorType, string alertId, bool isAlarmLimit)
    {
        // Type matching is an exact string comparison. When several compressors share a type, only
        // the first one in Compressors order is read. It returns null when none match.
        var comp = Compressors.FirstOrDefault(c => c.CompressorType == compressorType);
        if (comp == null) return null;
        return isAlarmLimit ? comp.GetAlarmLimit(alertId) : comp.GetFaultLimit(alertId);
    }

    /// <summary>
    /// Returns the user-facing source text for a live fault/alarm limit.
    /// </summary>
    public string? GetFaultManagerLimitSource(string compressorType, string alertId, bool isAlarmLimit)
    {
        // Returns null when no compressor of that type is loaded. Otherwise it returns whatever
        // the first matching compressor reports.
        var comp = Compressors.FirstOrDefault(c => c.CompressorType == compressorType);
        return comp?.GetLimitSourceText(alertId, isAlarmLimit);
    }

    /// <summary>
    /// Gets the active refrigerant for a compressor type.
    /// </summary>
    public RefrigerantProperties.RefrigerantType? GetSelectedRefrigerant(string compressorType)
    {
        // Like the limit lookups, this reads only the first compressor of the given type.
        var comp = Compressors.FirstOrDefault(c => c.CompressorType == compressorType);
        return comp?.SelectedRefrigerant;
    }

    public Action<string, bool, double>? OnExternalLimitUpdate { get; set; }

    /// <summary>
    /// Stores a visualizer limit override for a compressor type and applies it to every
    /// matching compressor, pushing the updated registers to Modbus.
    /// </summary>
    public void SetFaultManagerLimit(string compressorType, string alertId, bool isAlarmLimit, double value)
    {
        // The override is stored before it is applied, so later re-applies restore it, such as
        // after training data is saved. A second call with the same type, alert and alarm flag
        // replaces the earlier value. Because the key has no compressor number, every compressor
        // of that type receives the value, and each push does nothing while Modbus is stopped.
        _storedLimitOverrides[(compressorType, alertId, isAlarmLimit)] = new StoredRuntimeLimitOverride(
            value,
            CompressorRuntimeLimitSourceKind.VisualizerOverride,
            "Training Data Visualizer");
        foreach (var comp in Compressors.Where(c => c.CompressorType == compressorType))
        {
            comp.ApplyStoredLimit(alertId, isAlarmLimit, value, CompressorRuntimeLimitSourceKind.VisualizerOverride, "Training Data Visualizer");
            PushCompressorRegistersToModbus(comp);
        }
    }

    /// <summary>
    /// Refreshes training status first, then re-applies the stored limits and pushes registers.
    /// Exceptions are only logged, so a failure partway leaves the remaining compressors without
    /// the re-apply.
    /// </summary>
    public void HandleTrainingDataSaved()
    {
        try
        {
            RefreshTrainingStatus();

            // One-shot re-apply of stored limit overrides to every loaded simulated
            // compressor, allowing shared overrides to propagate to sibling cards.
            foreach (var comp in Compressors)
            {
                ApplyStoredLimitsToCompressor(comp, true);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CompressorsViewModel] HandleTrainingDataSaved failed: {ex}");
        }
    }

    /// <summary>
    /// Project snapshot limits must match both the compressor number and the behavior identity.
    /// Stored overrides match on type only and are applied after them, so for the same alert the
    /// override is the later call. The dictionary key makes each type, alert and alarm combination
    /// unique, so iteration order does not affect a given alert. Registers are pushed only when
    /// requested, and the log line appears only when overrides exist for the type.
    /// </summary>
    private void ApplyStoredLimitsToCompressor(CompressorInstanceViewModel comp, bool pushToModbusIfRunning = false)
    {
        foreach (var limit in _projectRuntimeLimits.Where(item =>
                     item.CompressorNumber == comp.CompressorNumber && item.Identity == comp.BehaviorIdentity))
        {
            comp.ApplyStoredLimit(
                limit.AlertId,
                limit.IsAlarmLimit,
                limit.Value,
                CompressorRuntimeLimitSourceKind.ProjectSnapshot,
                ProjectPortableEnvironment.SourceProjectPath);
        }

        foreach (var storedOverride in _storedLimitOverrides)
        {
            if (storedOverride.Key.CompressorType != comp.CompressorType)
            {
                continue;
            }

            comp.ApplyStoredLimit(
                storedOverride.Key.AlertId,
                storedOverride.Key.IsAlarmLimit,
                storedOverride.Value.Value,
                storedOverride.Value.SourceKind,
                storedOverride.Value.SourcePath);
        }

        if (pushToModbusIfRunning)
        {
            PushCompressorRegistersToModbus(comp);
        }

        if (_storedLimitOverrides.Any(kvp => kvp.Key.CompressorType == comp.CompressorType))
        {
            Console.WriteLine($"[CompressorsViewModel] Re-applied stored limit overrides to compressor {comp.CompressorNumber} (type={comp.CompressorType})");
        }
    }

    /// <summary>
    /// Returns before any work while the Modbus service is stopped. The VT write-privilege state is
    /// updated for every compressor type before writing. TT compressors write only their dirty
    /// register ranges, while other types write their full register dictionary; an empty set skips
    /// the write.
    /// </summary>
    private void PushCompressorRegistersToModbus(CompressorInstanceViewModel comp)
    {
        if (!_modbusService.IsRunning)
        {
            return;
        }

        UpdateVtWritePrivilegeState(comp);

        // The cast keeps only the low byte in an unchecked context, so compressor number 256 would
        // address unit 0.
        var compressorId = (byte)comp.CompressorNumber;
        if (comp.CompressorType == "TT")
        {
            var dirtyRanges = comp.GetDirtyRegisterWriteRanges();
            if (dirtyRanges.Count > 0)
            {
                _modbusService.WriteHoldingRegisterRanges(compressorId, dirtyRanges, true, true);
            }
            return;
        }

        var regDict = comp.GetRegisterValues();
        if (regDict.Count > 0)
        {
            _modbusService.WriteHoldingRegisters(compressorId, regDict, true, true);
        }
    }

    /// <summary>
    /// Reads <c>LimitOverrides</c> from the loaded TT and VT behavior tables (if present) and applies them as
    /// stored limit overrides on every currently-loaded simulated compressor.
    ///
    /// The overrides dictionary is keyed by <c>"{def.CurveName}|{compressorType}|{comp}"</c>.
    /// We look up the matching <see cref="LimitLineDef"/>, store the override with
    /// <c>BehaviorTableScenarioOverride</c> as the source kind, then walk every compressor
    /// view-model and apply the stored limits.
    /// </summary>
    public void ApplyScenarioLimitOverridesFromBehaviorTables()
    {
        // Override keys have the form curve|type|number. Keys without exactly three parts, or with
        // a non-integer number, are skipped, as is any key whose limit definition is missing or
        // has no alert id. The number selects the definition only. The stored key uses the type
        // from the key text, not the file being read, and carries no number, so it applies to
        // every compressor of that type. An entry replaces any earlier override under the same
        // key, including a visualizer override.
        foreach (var compressorType in new[] { "TT", "VT" })
        {
            var path = ResolveTrainedTablesPath(compressorType);
            // A missing table file for one type is skipped without logging, and the other type is
            // still processed.
            if (!File.Exists(path))
                continue;

            try
            {
                var json = File.ReadAllText(path);
                // Case-insensitive matching lets JSON property names differ in case from the
                // model's property names.
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var data = JsonSerializer.Deserialize<StateSimulationTableSet>(json, opts);
                if (data?.LimitOverrides == null || data.LimitOverrides.Count == 0)
                    continue;

                foreach (var (key, value) in data.LimitOverrides)
                {
                    var parts = key.Split('|');
                    if (parts.Length != 3) continue;
                    if (!int.TryParse(parts[2], out var compNumber)) continue;

                    var def = LimitLineRegistry.GetDef(parts[0], parts[1], compNumber);
                    if (def?.AlertId == null) continue;

                    // Definitions flagged for Celsius convert the stored Fahrenheit value: 212
                    // becomes (212 - 32) / 1.8 = 100. Other values pass through unchanged.
                    var faultVal = def.FaultManagerUsesCelsius ? (value - 32.0) / 1.8 : value;

                    _storedLimitOverrides[(parts[1], def.AlertId, def.IsAlarmLimit)] = new StoredRuntimeLimitOverride(
                        faultVal,
                        CompressorRuntimeLimitSourceKind.BehaviorTableScenarioOverride,
                        path);
                }

                Console.WriteLine($"[CompressorsViewModel] Loaded scenario limit overrides from {Path.GetFileName(path)}");
            }
            catch (Exception ex)
            {
                // A read or parse failure for one file is logged and does not stop the other type.
                // Overrides stored from that file before the failure remain in the dictionary.
                Console.WriteLine($"[CompressorsViewModel] Failed to load scenario limit overrides from {path}: {ex.Message}");
            }
        }

        // Walk all currently-loaded compressor view-models and apply the new overrides.
        // ApplyStoredLimitsToCompressor reads _storedLimitOverrides into target.ApplyStoredLimit().
        foreach (var comp in Compressors)
        {
            ApplyStoredLimitsToCompressor(comp, true);
        }
    }
    #endregion
}
