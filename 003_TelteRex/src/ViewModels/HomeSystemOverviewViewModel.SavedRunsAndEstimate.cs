/*
 * Loads, saves and lists recorded overview runs, scopes a run to one plant module, and keeps the
 * PID estimate settings in step with loaded runs and accepted preview preparations. File work runs
 * on the thread pool, and the result is applied after the await. A generation counter drops
 * results from loads that a newer load has overtaken. ScopeOverview rebuilds the module choices
 * and, when one module is selected, returns a copy of the run whose header and samples carry only
 * that module's values. Estimate settings pass through ApplyEstimateSettings, which assigns them
 * all under a guard flag and then refreshes the history presentation once; temperature inputs are
 * stored in Celsius and converted to display units on every get and set.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>
/// Read-only package overview for Start. It owns only live presentation state:
/// engineering values, histories, trend layout, and the native clock viewport.
/// It never starts, stops, writes values, or alters either host's Modbus state.
/// </summary>
public sealed partial class HomeSystemOverviewViewModel : ObservableObject
{
    /// <summary>Loads one complete, validated direct file without waiting for directory refresh metadata.</summary>
    [RelayCommand]
    private async Task OpenSavedRun()
    {
        var selected = SelectedSavedRun;
        if (selected is null)
            return;
        // The browser is closed before the load starts, so it is already dismissed while the file
        // is read and while any failure message is shown.
        IsHistoryBrowserOpen = false;
        await OpenOverviewPath(selected.Path);
    }

    /// <summary>Separate stream/CSV parse and validation work off the render dispatcher.</summary>
    public async Task OpenOverviewPath(string path)
    {
        // Each call takes a new generation. A load that finishes after a newer call has started
        // sees a mismatch and leaves state alone. For example, opening A (generation 1) and then B
        // (generation 2) means a late result for A compares 1 with 2 and is discarded.
        var generation = ++_loadGeneration;
        IsHistoryBusy = true;
        SetHistoryMessage("LoadingRun", "");
        try
        {
            // Parsing and validation run on the thread pool, and any exception comes back through
            // the await into the filtered catch below.
            var loaded = await Task.Run(() => SystemOverviewRunFile.Load(path));
            if (generation != _loadGeneration)
                return;
            _loadedRun = loaded;
            // Saved estimate settings are used only when they are valid; otherwise defaults for
            // the header's temperature profile are applied with the estimate turned off.
            var estimate = loaded.Header.PidEstimateSettings is { IsValid: true } valid ? valid : null;
            ApplyEstimateSettings(estimate ?? OverviewPidEstimate.Defaults(loaded.Header.TemperatureProfile), estimate is not null);
            _displayRun = loaded;
            // Elapsed time is the last sample's Seconds, or 0 when the run has no samples.
            _executionElapsed = loaded.Samples.LastOrDefault()?.Seconds ?? 0;
            OverviewModuleId = loaded.Header.SelectedModuleId;
            // The row token and the pinned and hover positions are cleared so that nothing from
            // the previous run points into the new one.
            _rowsToken = null;
            _pinnedSeconds = null;
            _hoverSeconds = null;
            // The flag is true only around the FollowLive and HistoryWindow assignments and is
            // cleared before the viewport is reset to position 0.
            _settingViewport = true;
            FollowLive = false;
            HistoryWindow = 0;
            _settingViewport = false;
            SetViewportPosition(0);
            SelectedCircuit = 0;
            // Legacy files show a notice; for other files the message key is empty.
            SetHistoryMessage(loaded.Legacy ? "LegacyRun" : "", "");
            Refresh();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or JsonException or Microsoft.VisualBasic.FileIO.MalformedLineException
            or ArgumentException or InvalidOperationException)
        {
            // A failure from a superseded load is not shown, so it cannot overwrite the status of
            // the newer load.
            if (generation == _loadGeneration)
                SetHistoryMessage("RunLoadFailed", " " + ex.Message);
        }
        finally
        {
            IsHistoryBusy = false;
        }
    }

    /// <summary>Snapshot detached from future sampling so another writer or browser reads a closed file.</summary>
    [RelayCommand]
    private async Task SaveOverviewRun()
    {
        var run = _displayRun;
        // There is nothing to save when no run is displayed or the run has zero samples.
        if (run is not { Samples.Count: > 0 })
            return;
        // The suggested file name uses the local time when the dialog opens.
        var dialog = new SaveFileDialog
        {
            Title = Text("SaveRun"),
            Filter = Text("SaveRunFilter"),
            DefaultExt = ".overviewrun",
            FileName = "Plant-test-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".overviewrun"
        };
        // ShowDialog returns a nullable bool, so both cancel (false) and null end the save.
        if (dialog.ShowDialog() != true)
            return;
        // Copying Samples into a new array keeps later appends to the live run out of the file.
        // The header records the current module selection, and it stores estimate settings only
        // when they are shown, allowed and valid; otherwise it stores null, so a reload falls back
        // to defaults.
        var snapshot = run with
        {
            Samples = run.Samples.ToArray(),
            Header = run.Header with
            {
                SelectedModuleId = OverviewModuleId,
                PidEstimateSettings = ShowPidEstimate && CanEstimatePid
                    && EstimateSettings.IsValid ? EstimateSettings : null
            }
        };
        IsHistoryBusy = true;
        try
        {
            await Task.Run(() => SystemOverviewRunFile.Save(dialog.FileName, snapshot));
            SetHistoryMessage("RunSaved", " " + dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException)
        {
            SetHistoryMessage("RunSaveFailed", " " + ex.Message);
        }
        finally
        {
            IsHistoryBusy = false;
        }
    }

    /// <summary>Lists bounded same-user runs without validating result/header/complete sample pairs.</summary>
    [RelayCommand]
    private async Task RefreshSavedRuns()
    {
        // A missing evidence root gives an empty list instead of an error.
        var root = _tests.WorkspacePaths.EvidenceRoot;
        OverviewSavedRun[] descriptions;
        try
        {
            // Directories are sorted in descending ordinal order by full path, and only those
            // holding result.json are kept. Take comes before Select, so at most 100 entries are
            // described, each of which reads files.
            descriptions = await Task.Run(() => !Directory.Exists(root)
                ? Array.Empty<OverviewSavedRun>()
                : Directory.EnumerateDirectories(root)
                    .OrderByDescending(p => p, StringComparer.Ordinal)
                    .Where(p => File.Exists(Path.Combine(p, "result.json")))
                    .Take(100)
                    .Select(DescribeSavedRun).ToArray());
            // The previous selection is kept by path if it is still listed; otherwise the first
            // entry is selected, or null when the list is empty.
            var selectedPath = SelectedSavedRun?.Path;
            SavedRuns.Clear();
            foreach (OverviewSavedRun description in descriptions)
                SavedRuns.Add(description);
            SelectedSavedRun = SavedRuns.FirstOrDefault(r => r.Path == selectedPath) ?? SavedRuns.FirstOrDefault();
            // The listed flag and the change notifications are raised only after a successful
            // enumeration.
            _runsListed = true;
            OnPropertyChanged(nameof(HasSavedRuns));
            OnPropertyChanged(nameof(HistoryFolder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetHistoryMessage("RunLoadFailed", " " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a list entry from the directory name, or a better name when one can be read. The name
    /// comes first from overview.json "Name", otherwise from plan.modbustest "Name" or "name". Any
    /// read or parse failure keeps the directory name, and the entry is still returned. The label
    /// is result.json's last write time in the general short format, followed by the name; the path
    /// points at result.json.
    /// </summary>
    private static OverviewSavedRun DescribeSavedRun(string directory)
    {
        var resultPath = Path.Combine(directory, "result.json");
        var name = Path.GetFileName(directory);
        try
        {
            var overviewPath = Path.Combine(directory, "overview.json");
            if (File.Exists(overviewPath))
            {
                // GetProperty throws KeyNotFoundException when "Name" is absent, which the filter
                // below catches.
                using var overview = JsonDocument.Parse(File.ReadAllText(overviewPath));
                name = overview.RootElement.GetProperty("Name").GetString() ?? name;
            }
            else
            {
                // A missing plan file throws FileNotFoundException, an IOException, so the
                // directory name is kept.
                using var plan = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "plan.modbustest")));
                if (plan.RootElement.TryGetProperty("Name", out var n) || plan.RootElement.TryGetProperty("name", out n))
                    name = n.GetString() ?? name;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // A damaged/locked list entry is still openable; do not hide the whole history.
        }
        return new OverviewSavedRun($"{File.GetLastWriteTime(resultPath):g} · {name}", resultPath);
    }

    /// <summary>
    /// A live plant composition is exposed only while no file is loaded and its assembly is active.
    /// </summary>
    public PlantCompositionViewModel? OperatingPlant =>
        _loadedRun is null && _integration.PlantComposition?.IsAssemblyActive == true
            ? _integration.PlantComposition
            : null;

    /// <summary>
    /// More than one choice is required because ScopeOverview always puts "Whole plant" first, so
    /// this means at least one real module.
    /// </summary>
    public bool HasModuleSelection => OverviewModules.Count > 1;

    /// <summary>
    /// The recorded-run picker is hidden while a live plant drives the module selection.
    /// </summary>
    public bool ShowRecordedModuleSelection => HasModuleSelection && OperatingPlant is null;

    /// <summary>
    /// When the OperatingPlant instance changes, the old subscription is removed before the new one
    /// is added, so handlers never pile up on a plant. The live monitoring module id is then
    /// copied.
    /// </summary>
    private void FollowMonitoringModule()
    {
        var plant = OperatingPlant;
        if (!ReferenceEquals(plant, _monitoringPlant))
        {
            if (_monitoringPlant is not null)
                _monitoringPlant.MonitoringScopeChanged -= MonitoringScopeChanged;
            _monitoringPlant = plant;
            if (plant is not null)
                plant.MonitoringScopeChanged += MonitoringScopeChanged;
        }
        if (plant is not null)
            OverviewModuleId = plant.MonitoringModuleId;
    }

    private void MonitoringScopeChanged()
    {
        // OperatingPlant is read again here because loading a file in the meantime makes it null,
        // and then the event is ignored.
        var plant = OperatingPlant;
        if (plant is not null)
            OverviewModuleId = plant.MonitoringModuleId;
    }

    /// <summary>
    /// Without a run, or without water-side cooling, the modeled label is used.
    /// </summary>
    public string CoolingQuantityLabel =>
        Text(_displayRun?.Header.HasWaterSideCooling == true ? "DeliveredCooling" : "ModeledCooling");

    public string CoolingQuantityHelp =>
        Text(_displayRun?.Header.HasWaterSideCooling == true ? "WaterCoolingHelp" : "ModeledCoolingHelp");

    public bool CanEstimatePid
    {
        get
        {
            // With no run the count is null, which allows the estimate. Runs with more than one
            // module need a specific module; for example, 3 modules with "Whole plant" (an empty
            // id) gives false.
            var moduleCount = _displayRun?.Header.Modules.Length;
            return moduleCount is null or <= 1 || OverviewModuleId.Length > 0;
        }
    }

    private OverviewRun? ScopeOverview(OverviewRun? run)
    {
        // The first choice, with an empty id, stands for the whole plant; each module adds its id
        // and "Label · Name".
        var choices = new[] { new PlantModuleChoice("", LocalizationResourceHelper.GetString("PlantStage3_AllModules", "Whole plant")) }
            .Concat(run?.Header.Modules.Select(m => new PlantModuleChoice(m.Id, m.Label + " · " + m.Name))
                ?? Array.Empty<PlantModuleChoice>())
            .ToArray();
        // The collection is rebuilt only when its contents differ, which avoids resetting bound
        // selection on every refresh.
        if (!OverviewModules.SequenceEqual(choices))
        {
            var selected = OverviewModuleId;
            // While the flag is set, the collection is cleared and refilled. The previous id is
            // kept if it is still offered, and becomes empty otherwise.
            _refreshingModuleChoices = true;
            try
            {
                OverviewModules.Clear();
                foreach (var choice in choices)
                    OverviewModules.Add(choice);
                OverviewModuleId = choices.Any(m => m.Id == selected) ? selected : "";
                OnPropertyChanged(nameof(OverviewModuleId));
            }
            finally
            {
                _refreshingModuleChoices = false;
            }
            // When the selection changed, the change handler is called explicitly after the flag
            // has been cleared.
            if (OverviewModuleId != selected)
                OnOverviewModuleIdChanged(OverviewModuleId);
        }
        // This also validates the id when the choice list was left unchanged.
        if (!choices.Any(m => m.Id == OverviewModuleId))
            OverviewModuleId = "";
        if (run is null || OverviewModuleId.Length == 0)
            return run;

        // Single requires exactly one module with the selected id; duplicate ids throw.
        var module = run.Header.Modules.Single(m => m.Id == OverviewModuleId);
        var compressors = run.Header.Compressors.Where(c => c.ModuleId == module.Id).ToArray();
        // Compressor numbers from this module filter each sample's compressor entries below.
        var numbers = compressors.Select(c => c.Number).ToHashSet();
        return run with
        {
            Header = run.Header with
            {
                Name = module.Label + " · " + module.Name,
                PlantName = module.Name,
                Compressors = compressors,
                DesignCapacityKw = module.DesignCapacityKw,
                InstalledCapacityKw = null
            },
            Samples = run.Samples.Select(s =>
            {
                // A sample with no entry for this module gets null temperatures, cooling and
                // power.
                var moduleSample = s.Modules.FirstOrDefault(m => m.Id == module.Id);
                // Plant-wide values (modeled temperatures, load, target and controller inputs) are
                // set to null so they do not appear under a single module.
                return s with
                {
                    EnteringCelsius = moduleSample?.EnteringCelsius,
                    LeavingCelsius = moduleSample?.LeavingCelsius,
                    ModeledEnteringCelsius = null,
                    ModeledLeavingCelsius = null,
                    CoolingKw = moduleSample?.DeliveredCoolingKw,
                    PowerKw = moduleSample?.CompressorPowerKw,
                    LoadKw = null,
                    TargetCelsius = null,
                    ControllerInputs = null,
                    Compressors = s.Compressors.Where(c => numbers.Contains(c.Number)).ToArray()
                };
            }).ToArray()
        };
    }

    private void NotifyOverviewPresentationChanged()
    {
        foreach (var name in PresentationProperties)
            OnPropertyChanged(name);
        // The temperature inputs are announced again only when Units has changed since the last
        // time, because their displayed values depend on the units.
        if (_lastEstimateDisplayUnits == Units)
            return;
        _lastEstimateDisplayUnits = Units;
        NotifyEstimateTemperatureInputsChanged();
    }

    private void NotifyEstimateTemperatureInputsChanged()
    {
        OnPropertyChanged(nameof(EstimateTemperatureOffset));
        OnPropertyChanged(nameof(EstimateSetpointOffset));
        OnPropertyChanged(nameof(EstimateActiveSetpoint));
    }

    private void InitializePreviewEstimate()
    {
        var plantTest = _integration.PlantTest;
        if (plantTest is not null)
        {
            // Only a change to AcceptedPreviewPreparation triggers a resync; other property
            // changes are ignored.
            plantTest.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PlantTestWorkspaceViewModel.AcceptedPreviewPreparation))
                    SynchronizePreviewEstimate();
            };
        }
        SynchronizePreviewEstimate();
    }

    private void SynchronizePreviewEstimate()
    {
        // Preview syncing is skipped while a file is loaded or a live assembly is active.
        if (_loadedRun is not null || _integration.PlantComposition?.IsAssemblyActive == true)
            return;
        var preparation = _integration.PlantTest?.AcceptedPreviewPreparation;
        var runId = _displayRun?.Header.RunId ?? "";
        var runChanged = runId != _estimateRunId;
        var preparationChanged = !ReferenceEquals(preparation, _observedPreviewPreparation);
        // Work is done only when the run id or the accepted preparation instance has changed.
        if (!runChanged && !preparationChanged)
            return;
        var previous = _observedPreviewPreparation;
        _observedPreviewPreparation = preparation;
        _estimateRunId = runId;
        // On a run change, the run's saved valid settings win unless a preparation was accepted
        // after the run started. For example, a run started 10:05 with a preparation accepted
        // 10:00 uses the saved settings; a preparation accepted 10:10 falls through to the
        // preview.
        if (runChanged && _displayRun?.Header.PidEstimateSettings is { IsValid: true } saved
            && (preparation is null || _displayRun.Header.StartedUtc >= preparation.AcceptedUtc))
        {
            ApplyEstimateSettings(saved, true);
            return;
        }
        // FromPreview starts from the current settings; null means the preparation gives no
        // estimate.
        var fromPreview = OverviewPidEstimate.FromPreview(preparation, EstimateSettings);
        if (fromPreview is not null)
        {
            // The user's own settings and visibility are remembered only on the first preview, so
            // later previews do not overwrite them.
            if (previous is null)
                _beforePreviewEstimate = (EstimateSettings, ShowPidEstimate);
            ApplyEstimateSettings(fromPreview, true);
            return;
        }
        // When the preparation changes without giving an estimate, the remembered settings are
        // restored once and then forgotten.
        if (preparationChanged && previous is not null && _beforePreviewEstimate is { } before)
        {
            ApplyEstimateSettings(before.Item1, before.Item2);
            _beforePreviewEstimate = null;
        }
    }

    private void ApplyEstimateSettings(OverviewPidSettings settings, bool enabled)
    {
        // The guard stays set across every assignment and is cleared in finally even if a setter
        // throws; a single refresh follows afterwards.
        _applyingEstimateSettings = true;
        try
        {
            EstimatePBand = settings.PBand;
            EstimateIntegralBand = settings.IntegralBand;
            EstimateDerivativeBand = settings.DerivativeBand;
            EstimateInputMultiplier = settings.InputMultiplier;
            EstimateLoopSeconds = settings.LoopSeconds;
            EstimateInitialIntegral = settings.InitialIntegral;
            EstimateProportionalEnabled = settings.ProportionalEnabled;
            EstimateIntegralEnabled = settings.IntegralEnabled;
            EstimateDerivativeEnabled = settings.DerivativeEnabled;
            EstimateForwardActing = settings.ForwardActing;
            EstimateUseControllerMeasurement = settings.UseControllerMeasurement;
            // The curve index is zero-based while the enum is one-based; enum value 2 becomes
            // index 1, and EstimateSettings adds 1 back.
            EstimateControllerCurve = (int)settings.ControllerCurve - 1;
            EstimateTemperatureInput = settings.TemperatureInput;
            // Offsets go straight to their Celsius fields, which skips the converting setters and
            // their per-value refresh; the notify call after this announces them.
            _estimateTemperatureOffsetCelsius = settings.TemperatureOffsetCelsius;
            _estimateSetpointOffsetCelsius = settings.SetpointOffsetCelsius;
            _estimateActiveSetpointCelsius = settings.ActiveSetpointCelsius;
            ShowPidEstimate = enabled;
            NotifyEstimateTemperatureInputsChanged();
        }
        finally
        {
            _applyingEstimateSettings = false;
        }
        RefreshHistoryPresentation();
    }

    public bool IsLowerTrendOpen
    {
        // Lower trend 1 maps to power, 2 to PID, and any other value to demand.
        get => SelectedLowerTrend switch
        {
            1 => IsPowerTrendOpen,
            2 => IsPidTrendOpen,
            _ => IsDemandTrendOpen
        };
        set
        {
            switch (SelectedLowerTrend)
            {
                case 1:
                    IsPowerTrendOpen = value;
                    break;
                case 2:
                    IsPidTrendOpen = value;
                    break;
                default:
                    IsDemandTrendOpen = value;
                    break;
            }
            OnPropertyChanged(nameof(IsLowerTrendOpen));
        }
    }

    /// <summary>
    /// Temperature differences scale by 1.8 with no 32 offset; for example, 2 Δ°C shows as 3.6 Δ°F.
    /// </summary>
    private double DifferenceScale => Units == SystemPointDisplayUnitSystem.Imperial ? 1.8 : 1;

    public string EstimateDifferenceUnit => Units == SystemPointDisplayUnitSystem.Imperial ? "Δ°F" : "Δ°C";

    public string EstimateTemperatureUnit => SystemPointDisplayFormatter.TemperatureSymbol(Units);

    public double EstimateTemperatureOffset
    {
        get => _estimateTemperatureOffsetCelsius * DifferenceScale;
        set
        {
            // Storage stays in Celsius, so entering 3.6 in imperial stores 2, and SetProperty
            // compares the Celsius values.
            if (SetProperty(ref _estimateTemperatureOffsetCelsius, value / DifferenceScale, nameof(EstimateTemperatureOffset)))
                RefreshHistoryPresentation();
        }
    }

    public double EstimateSetpointOffset
    {
        get => _estimateSetpointOffsetCelsius * DifferenceScale;
        set
        {
            if (SetProperty(ref _estimateSetpointOffsetCelsius, value / DifferenceScale, nameof(EstimateSetpointOffset)))
                RefreshHistoryPresentation();
        }
    }

    public double? EstimateActiveSetpoint
    {
        get => _estimateActiveSetpointCelsius is { } celsius
            ? SystemPointDisplayFormatter.TemperatureFromCelsius(celsius, Units)
            : null;
        set
        {
            // Absolute temperatures subtract 32 and then divide by 1.8, so 41°F stores 5°C; a null
            // value clears the setpoint.
            double? celsius = value is { } shown
                ? (Units == SystemPointDisplayUnitSystem.Imperial ? (shown - 32) / 1.8 : shown)
                : null;
            if (SetProperty(ref _estimateActiveSetpointCelsius, celsius, nameof(EstimateActiveSetpoint)))
                RefreshHistoryPresentation();
        }
    }

    public OverviewPlotFrame PowerPlot { get; private set; }

    public OverviewPlotFrame PidPlot { get; private set; }

    /// <summary>
    /// A new settings object is built on each access from the current properties, turning the curve
    /// index back into the one-based enum.
    /// </summary>
    private OverviewPidSettings EstimateSettings => new(
        EstimatePBand, EstimateIntegralBand, EstimateDerivativeBand, EstimateInputMultiplier,
        EstimateLoopSeconds, EstimateInitialIntegral, EstimateUseControllerMeasurement,
        (IoTemperatureProfile)(EstimateControllerCurve + 1), _estimateTemperatureOffsetCelsius,
        _estimateSetpointOffsetCelsius, _estimateActiveSetpointCelsius, EstimateTemperatureInput)
    {
        ProportionalEnabled = EstimateProportionalEnabled,
        IntegralEnabled = EstimateIntegralEnabled,
        DerivativeEnabled = EstimateDerivativeEnabled,
        ForwardActing = EstimateForwardActing
    };

    /// <summary>
    /// Checks run in priority order and the first match wins: a multi-module run without a selected
    /// module, a hidden estimate, invalid settings, then notices for module runs, for controller
    /// measurement, and finally the default.
    /// </summary>
    public string PidEstimateStatus => Text(
        !CanEstimatePid ? "PidModuleRequired"
        : !ShowPidEstimate ? "PidNotConfigured"
        : !EstimateSettings.IsValid ? "PidInvalidSettings"
        : _displayRun?.Header.Modules.Length > 0 ? "ModulePidNotice"
        : EstimateUseControllerMeasurement ? "ControllerEstimateNotice"
        : "PidEstimateNotice");
}
