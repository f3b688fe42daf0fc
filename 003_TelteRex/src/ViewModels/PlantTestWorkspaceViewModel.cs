/*
 * Holds the campus building-loop settings for a plant test and converts them between SI storage
 * and the selected display units. BuildingEnvironment is the shared state: toggles and setters
 * write to it, hand it with a machine design to PlantTestBuildingDesignService.Apply, then
 * re-raise the bound properties through RaiseBuildingProperties. LoadBuildingEnvironment fills it
 * from a plan, and UpdateBuildingSample takes live results from samples. Review properties collect
 * warnings from the design service's checks. UseEnvironmentAcceptance switches the acceptance
 * criteria between machine-only and building modes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
public partial class PlantTestWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Set by UpdateBuildingSample to the Building part of the latest sample; null when the sample
    /// or its Building is null, which empties CurrentBuildingDisplay.
    /// </summary>
    private TelteRex.Models.PlantTestBuildingSample _currentBuilding;
    /// <summary>
    /// Multiply kg/m³ by this to get lb/ft³; for example 1000 kg/m³ × 0.0624 ≈ 62.43 lb/ft³.
    /// </summary>
    internal const double PoundsPerCubicFootPerKgPerM3 = 0.062427960576145;
    /// <summary>
    /// Multiply kJ/kg by this to get Btu/lb; for example 100 kJ/kg ≈ 42.99 Btu/lb.
    /// </summary>
    internal const double BtuPerPoundPerKjPerKg = 0.429922613929492;
    /// <summary>
    /// Multiply US gpm by this to get L/s; for example 100 gpm ≈ 6.31 L/s.
    /// </summary>
    internal const double LitresPerSecondPerUsGpm = 0.0630901964;
    private readonly PlantTestPlanService _plans;
    private IPlantTestRunner _runner;
    private readonly ILicenseService _license;
    private readonly ILocalizationService _localization;
    private readonly PlantIntegrationTopologyService _topology;
    private PlantTestPlanValidationResult _lastValidation;
    private DateTime _lastRenderedSampleUtc;
    private PlantTestRunState _lastRunnerState;
    private double _trendFirstElapsedSeconds;
    /// <summary>
    /// Fields marked [ObservableProperty] get a generated public property that raises
    /// PropertyChanged, through the CommunityToolkit.Mvvm source generator.
    /// </summary>
    [ObservableProperty] private int _selectedStageIndex;
    [ObservableProperty] private SystemPointDisplayUnitSystem _selectedUnitSystem;
    [ObservableProperty] private double _glycolPercent;
    [ObservableProperty] private double? _assemblyLoadSourceCelsius;
    [ObservableProperty] private bool _hasEngineeringAccess;
    [ObservableProperty] private bool _hasReportExportAccess;
    [ObservableProperty] private double _progressPercent;
    private double? _currentLoadBasisKw;
    /// <summary>
    /// While true, RefreshBuildingFromMachineDesign returns without doing anything.
    /// </summary>
    private bool _loadingPlan;
    private string _emptyProjectTestBaseline;
    private PlantTestSample _summarySample;
    private bool _explicitAssemblyControls;
    [ObservableProperty] private int _selectedResultsViewIndex;
    [ObservableProperty] private bool _hasAssemblyEditorErrors;
    private PlantTestPlan previewUndo;
    private bool installingPreview;
    private bool lastProjectPlanDirty;
    /// <summary>
    /// Returns early on an unchanged value, so rebinding does not re-run Apply or the
    /// notifications. A real toggle re-applies the machine design and refreshes every building
    /// property, because the labels, the load note and UseMachineReturnSettings all depend on this
    /// flag.
    /// </summary>
    public bool BuildingEnabled
    {
        get => BuildingEnvironment.Enabled;
        set
        {
            if (BuildingEnvironment.Enabled == value) return;
            BuildingEnvironment.Enabled = value;
            PlantTestBuildingDesignService.Apply(BuildingEnvironment, BuildingMachineDesign);
            RaiseBuildingProperties();
        }
    }
    /// <summary>
    /// Ignored when editing is not allowed or the value is unchanged. Otherwise Apply runs again so
    /// the environment picks up the new temperature source.
    /// </summary>
    public bool UseMachineDesignTemperatures
    {
        get => BuildingEnvironment.UseMachineDesignTemperatures;
        set
        {
            if (!CanEdit || BuildingEnvironment.UseMachineDesignTemperatures == value) return;
            BuildingEnvironment.UseMachineDesignTemperatures = value;
            PlantTestBuildingDesignService.Apply(BuildingEnvironment, BuildingMachineDesign);
            RaiseBuildingProperties();
        }
    }
    /// <summary>
    /// When this is true, the three temperature setters below drop user input.
    /// </summary>
    public bool IsBuildingTemperatureReadOnly => IsPlanReadOnly || UseMachineDesignTemperatures;
    /// <summary>
    /// Built again on every read from the current machine fields, so estimates and summaries always
    /// use the latest machine edits.
    /// </summary>
    private PlantTestDesignDefinition BuildingMachineDesign => new()
    {
        FullLoadCapacityKw = FullLoadCapacityKw,
        EvaporatorEnteringCelsius = EvaporatorEnteringCelsius,
        EvaporatorLeavingCelsius = EvaporatorLeavingCelsius,
        EvaporatorFlowKgPerSecond = EvaporatorFlowKgPerSecond,
        Sizing = DesignSizing
    };
    /// <summary>
    /// Placeholder {3} is used for both temperatures. The "0.###" format keeps up to three
    /// decimals, so 6.66666 is shown as "6.667".
    /// </summary>
    public string BuildingMachineDesignSummary => string.Format(System.Globalization.CultureInfo.CurrentCulture,
        Text("PlantTest_Building_MachineBasis", "Machine design: {0} {1} · return {2} {3} → supply {4} {3} · flow {5} {6}."),
        FullLoadCapacityDisplay.ToString("0.###"), CapacityUnitSymbol,
        EvaporatorEnteringDisplay.ToString("0.###"), TemperatureUnitSymbol,
        EvaporatorLeavingDisplay.ToString("0.###"), EvaporatorFlowDisplay.ToString("0.###"), FlowUnitSymbol);
    /// <summary>
    /// Returns an empty string when the building is disabled. If machine temperatures are selected
    /// but the design lacks them, only that message is returned. Otherwise it joins zero, one or
    /// two warnings with newlines.
    /// </summary>
    public string BuildingTemperatureReview
    {
        get
        {
            if (!BuildingEnabled) return string.Empty;
            var design = BuildingMachineDesign;
            if (UseMachineDesignTemperatures && !PlantTestBuildingDesignService.HasTemperatureDesign(design))
                return Text("PlantTest_Building_MissingMachineTemperatures", "Complete the machine entering and leaving design temperatures before using them for the campus.");
            var messages = new List<string>();
            if (PlantTestBuildingDesignService.ReturnAtOrBelowMachineTarget(BuildingEnvironment, design))
                messages.Add(Text("PlantTest_Building_ColdReturnWarning", "Initial campus return is at or below the machine leaving-water design target. The controller may have no cooling demand at startup. Review the temperatures or select Use machine design temperatures."));
            if (PlantTestBuildingDesignService.TargetBelowMachineDesign(BuildingEnvironment, design))
                messages.Add(Text("PlantTest_Building_ColdTargetWarning", "The campus supply target is below the machine leaving-water design temperature. Confirm the intended operating point and other-chiller contribution."));
            return string.Join("\n", messages);
        }
    }
    /// <summary>
    /// Skipped while a plan is loading, because LoadBuildingEnvironment applies the plan's own
    /// design and raises the properties itself.
    /// </summary>
    private void RefreshBuildingFromMachineDesign()
    {
        if (_loadingPlan) return;
        PlantTestBuildingDesignService.Apply(BuildingEnvironment, BuildingMachineDesign);
        RaiseBuildingProperties();
    }
    /// <summary>
    /// Machine return settings can be edited only when the building loop is off.
    /// </summary>
    public bool UseMachineReturnSettings => CanEdit && !BuildingEnabled;
    public string BuildingLoadLabel => BuildingLabel("DesignLoad", CapacityUnitSymbol);
    public string BuildingFlowLabel => BuildingLabel("Flow", FlowUnitSymbol);
    public string BuildingVolumeLabel => BuildingLabel("Volume", SizingImperial ? "US gal" : "m³");
    public string BuildingInitialSupplyLabel => BuildingLabel("InitialSupply", TemperatureUnitSymbol);
    public string BuildingInitialReturnLabel => BuildingLabel("InitialReturn", TemperatureUnitSymbol);
    public string BuildingSetpointLabel => BuildingLabel("Setpoint", TemperatureUnitSymbol);
    public string BuildingOtherCapacityLabel => BuildingLabel("OtherCapacity", CapacityUnitSymbol);
    public string BuildingOtherFlowLabel => BuildingLabel("OtherFlow", FlowUnitSymbol);
    public string BuildingPumpHeatLabel => BuildingLabel("PumpHeat", CapacityUnitSymbol);
    /// <summary>
    /// Picks the campus or the machine load-basis text key from BuildingEnabled.
    /// </summary>
    public string LoadBasisNote => Text(BuildingEnabled ? "PlantTest_Building_LoadBasis" : "PlantTest_Building_MachineLoadBasis", "");
    /// <summary>
    /// For key "Flow" this gives the localized "PlantTest_Building_Flow" text (default "Flow")
    /// followed by the unit in parentheses.
    /// </summary>
    private string BuildingLabel(string key, string unit) => Text("PlantTest_Building_" + key, key) + " (" + unit + ")";
    /// <summary>
    /// Stored in kW and shown in the selected unit system. A manual edit clears
    /// InitializeFromMachineDesign and refreshes the flow-related properties.
    /// </summary>
    public double BuildingLoadDisplay
    {
        get => SystemPointDisplayFormatter.PowerFromKilowatts(BuildingEnvironment.DesignLoadKw, SelectedUnitSystem);
        set
        {
            BuildingEnvironment.DesignLoadKw = SystemPointDisplayFormatter.PowerToKilowatts(value, SelectedUnitSystem);
            BuildingEnvironment.InitializeFromMachineDesign = false;
            NotifyBuildingFlowProperties();
        }
    }
    /// <summary>
    /// A new capacity fills in other-chiller flow only while that flow is exactly zero and an
    /// estimate succeeds. An existing nonzero flow is kept as it is.
    /// </summary>
    public double BuildingOtherCapacityDisplay
    {
        get => SystemPointDisplayFormatter.PowerFromKilowatts(BuildingEnvironment.OtherChillersCapacityKw, SelectedUnitSystem);
        set
        {
            BuildingEnvironment.OtherChillersCapacityKw = SystemPointDisplayFormatter.PowerToKilowatts(value, SelectedUnitSystem);
            if (BuildingEnvironment.OtherChillersFlowKgPerSecond == 0d &&
                PlantTestBuildingDesignService.TryEstimateFlow(BuildingEnvironment.OtherChillersCapacityKw, BuildingMachineDesign, out var estimatedFlow))
            {
                BuildingEnvironment.OtherChillersFlowKgPerSecond = estimatedFlow;
                OnPropertyChanged(nameof(BuildingOtherFlowDisplay));
            }
            NotifyBuildingFlowProperties();
        }
    }
    /// <summary>
    /// The setter raises no notifications, because no review text reads pump heat.
    /// </summary>
    public double BuildingPumpHeatDisplay
    {
        get => SystemPointDisplayFormatter.PowerFromKilowatts(BuildingEnvironment.PumpHeatKw, SelectedUnitSystem);
        set => BuildingEnvironment.PumpHeatKw = SystemPointDisplayFormatter.PowerToKilowatts(value, SelectedUnitSystem);
    }
    /// <summary>
    /// The setter clears InitializeFromMachineDesign, the same as the load and volume setters.
    /// </summary>
    public double BuildingFlowDisplay
    {
        get => SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(BuildingEnvironment.FlowKgPerSecond, SelectedUnitSystem);
        set
        {
            BuildingEnvironment.FlowKgPerSecond = SystemPointDisplayFormatter.MassFlowToKilogramsPerSecond(value, SelectedUnitSystem);
            BuildingEnvironment.InitializeFromMachineDesign = false;
        }
    }
    public double BuildingOtherFlowDisplay
    {
        get => SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(BuildingEnvironment.OtherChillersFlowKgPerSecond, SelectedUnitSystem);
        set
        {
            BuildingEnvironment.OtherChillersFlowKgPerSecond = SystemPointDisplayFormatter.MassFlowToKilogramsPerSecond(value, SelectedUnitSystem);
            NotifyBuildingFlowProperties();
        }
    }
    /// <summary>
    /// Machine flow can be edited here only with the building enabled and variable evaporator flow
    /// selected.
    /// </summary>
    public bool CanEditBuildingMachineFlow => CanEdit && BuildingEnabled && UseVariableEvaporatorFlow;
    /// <summary>
    /// Both estimates, campus load and other-chiller capacity, must succeed against the current
    /// machine design for this to be true.
    /// </summary>
    public bool CanEstimateBuildingFlows => CanEdit && BuildingEnabled && BuildingEnvironment.DesignLoadKw > 0d &&
                                            PlantTestBuildingDesignService.TryEstimateFlow(BuildingEnvironment.DesignLoadKw, BuildingMachineDesign, out _) &&
                                            PlantTestBuildingDesignService.TryEstimateFlow(BuildingEnvironment.OtherChillersCapacityKw, BuildingMachineDesign, out _);
    /// <summary>
    /// If either estimate fails, the "unavailable" text is returned. Otherwise both flows are
    /// converted to display units and share the unit placeholder {2}.
    /// </summary>
    public string BuildingFlowEstimateSummary
    {
        get
        {
            if (!PlantTestBuildingDesignService.TryEstimateFlow(BuildingEnvironment.DesignLoadKw, BuildingMachineDesign, out var campus) ||
                !PlantTestBuildingDesignService.TryEstimateFlow(BuildingEnvironment.OtherChillersCapacityKw, BuildingMachineDesign, out var other))
                return Text("PlantTest_Building_FlowEstimateUnavailable", "Enter valid machine capacity, machine design flow and campus capacities to estimate water flows.");
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Text("PlantTest_Building_FlowEstimate", "Estimated design flows: campus {0} {2}; other chillers {1} {2}. Assumes the same design temperature difference and fluid as this machine. Water volume stays unchanged."),
                SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(campus, SelectedUnitSystem).ToString("0.###"),
                SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(other, SelectedUnitSystem).ToString("0.###"), FlowUnitSymbol);
        }
    }
    /// <summary>
    /// Runs three checks. Positive other capacity with a non-finite or non-positive flow is
    /// flagged. Positive capacity while no phase requests other cooling is flagged only when phases
    /// exist. Capacity exactly zero while some phase requests it is flagged.
    /// </summary>
    public string BuildingFlowSetupReview
    {
        get
        {
            if (!BuildingEnabled) return string.Empty;
            var messages = new List<string>();
            if (BuildingEnvironment.OtherChillersCapacityKw > 0d &&
                (!double.IsFinite(BuildingEnvironment.OtherChillersFlowKgPerSecond) || BuildingEnvironment.OtherChillersFlowKgPerSecond <= 0d))
                messages.Add(Text("PlantTest_Building_OtherFlowRequired", "Other-chiller capacity is positive but its water flow is zero or invalid. Enter a positive Other chillers: combined flow, or select Estimate water flows from capacities."));
            var otherScheduled = Phases.Any(p => PlantTestBuildingDesignService.RequestsOtherCooling(p.Interpolation, p.OtherChillersStartPercent, p.OtherChillersEndPercent));
            if (BuildingEnvironment.OtherChillersCapacityKw > 0d && Phases.Count > 0 && !otherScheduled)
                messages.Add(Text("PlantTest_Building_OtherScheduledOff", "Other chillers are configured but every phase requests 0% output. They will provide no cooling. Set Other chillers start % / end % in the load timeline; 100% requests their full combined capacity."));
            if (BuildingEnvironment.OtherChillersCapacityKw == 0d && otherScheduled)
                messages.Add(Text("PlantTest_Building_OtherCapacityRequired", "The timeline requests other-chiller cooling, but their combined capacity is zero. Enter their capacity and water flow, or set their phase outputs to 0%."));
            return string.Join("\n", messages);
        }
    }
    /// <summary>
    /// Stored in m³. The volume unit follows SizingImperial, not SelectedUnitSystem: imperial shows
    /// US gallons at 264.172 per m³. For example, 2 m³ shows as 528.34 gal, and entering 1000 gal
    /// stores about 3.785 m³.
    /// </summary>
    public double BuildingVolumeDisplay
    {
        get => BuildingEnvironment.WaterVolumeM3 * (SizingImperial ? 264.1720523581484 : 1d);
        set
        {
            BuildingEnvironment.WaterVolumeM3 = value / (SizingImperial ? 264.1720523581484 : 1d);
            BuildingEnvironment.InitializeFromMachineDesign = false;
        }
    }
    /// <summary>
    /// Input is dropped when the temperatures are read-only. Only the temperature review is
    /// refreshed, since these values feed its checks.
    /// </summary>
    public double BuildingInitialSupplyDisplay
    {
        get => SystemPointDisplayFormatter.TemperatureFromCelsius(BuildingEnvironment.InitialSupplyCelsius, SelectedUnitSystem);
        set
        {
            if (IsBuildingTemperatureReadOnly) return;
            BuildingEnvironment.InitialSupplyCelsius = SystemPointDisplayFormatter.TemperatureToCelsius(value, SelectedUnitSystem);
            OnPropertyChanged(nameof(BuildingTemperatureReview));
        }
    }
    public double BuildingInitialReturnDisplay
    {
        get => SystemPointDisplayFormatter.TemperatureFromCelsius(BuildingEnvironment.InitialReturnCelsius, SelectedUnitSystem);
        set
        {
            if (IsBuildingTemperatureReadOnly) return;
            BuildingEnvironment.InitialReturnCelsius = SystemPointDisplayFormatter.TemperatureToCelsius(value, SelectedUnitSystem);
            OnPropertyChanged(nameof(BuildingTemperatureReview));
        }
    }
    public double BuildingSetpointDisplay
    {
        get => SystemPointDisplayFormatter.TemperatureFromCelsius(BuildingEnvironment.SupplySetpointCelsius, SelectedUnitSystem);
        set
        {
            if (IsBuildingTemperatureReadOnly) return;
            BuildingEnvironment.SupplySetpointCelsius = SystemPointDisplayFormatter.TemperatureToCelsius(value, SelectedUnitSystem);
            OnPropertyChanged(nameof(BuildingTemperatureReview));
        }
    }
    public bool HasBuildingSample => _currentBuilding is not null;
    /// <summary>
    /// Builds two lines split by "\n": supply and return temperatures (up to two decimals), then
    /// machine cooling, other cooling and net heat (up to one decimal).
    /// </summary>
    public string CurrentBuildingDisplay
    {
        get
        {
            string Power(double x) => $"{SystemPointDisplayFormatter.PowerFromKilowatts(x, SelectedUnitSystem):0.#} {CapacityUnitSymbol}";
            string Temperature(double x) => $"{SystemPointDisplayFormatter.TemperatureFromCelsius(x, SelectedUnitSystem):0.##} {TemperatureUnitSymbol}";
            var b = _currentBuilding;
            return b is null ? string.Empty :
                $"{Text("PlantTest_Building_Supply", "Supply")}: {Temperature(b.SupplyCelsius)} · {Text("PlantTest_Building_Return", "Return")}: {Temperature(b.ReturnCelsius)}\n" +
                $"{Text("PlantTest_Building_MachineCooling", "Tested machine")}: {Power(b.MachineCoolingKw)} · {Text("PlantTest_Building_OtherCooling", "Other chillers")}: {Power(b.OtherCoolingKw)} · {Text("PlantTest_Building_NetHeat", "Net heat (+ warms)")}: {Power(b.NetHeatKw)}";
        }
    }
    /// <summary>
    /// Uses an unconfigured environment when the plan has none. It then applies the plan's Design
    /// rather than BuildingMachineDesign and re-raises all building bindings.
    /// </summary>
    private void LoadBuildingEnvironment(PlantTestPlan plan)
    {
        BuildingEnvironment = ProjectSystemDesignService.Copy(plan.BuildingEnvironment ?? PlantTestBuildingEnvironment.CreateUnconfigured());
        PlantTestBuildingDesignService.Apply(BuildingEnvironment, plan.Design);
        RaiseBuildingProperties();
    }
    /// <summary>
    /// A null sample clears the current building display.
    /// </summary>
    private void UpdateBuildingSample(PlantTestSample sample)
    {
        _currentBuilding = sample?.Building;
        OnPropertyChanged(nameof(HasBuildingSample));
        OnPropertyChanged(nameof(CurrentBuildingDisplay));
    }
    /// <summary>
    /// Raises flow notifications first, then every building-bound property. Call this after
    /// replacing or bulk-changing BuildingEnvironment so no binding shows stale values.
    /// </summary>
    private void RaiseBuildingProperties()
    {
        NotifyBuildingFlowProperties();
        foreach (var name in new[] { nameof(BuildingEnvironment), nameof(BuildingEnabled), nameof(UseMachineReturnSettings), nameof(UseMachineDesignTemperatures), nameof(IsBuildingTemperatureReadOnly), nameof(BuildingMachineDesignSummary),
            nameof(BuildingTemperatureReview), nameof(BuildingLoadLabel), nameof(BuildingFlowLabel), nameof(BuildingVolumeLabel), nameof(BuildingInitialSupplyLabel), nameof(BuildingInitialReturnLabel), nameof(BuildingSetpointLabel),
            nameof(BuildingOtherCapacityLabel), nameof(BuildingOtherFlowLabel), nameof(BuildingPumpHeatLabel), nameof(LoadBasisNote), nameof(BuildingLoadDisplay), nameof(BuildingOtherCapacityDisplay), nameof(BuildingPumpHeatDisplay),
            nameof(BuildingFlowDisplay), nameof(BuildingOtherFlowDisplay), nameof(BuildingVolumeDisplay), nameof(BuildingInitialSupplyDisplay),
            nameof(BuildingInitialReturnDisplay), nameof(BuildingSetpointDisplay), nameof(CurrentBuildingDisplay) }) OnPropertyChanged(name);
    }
    /// <summary>
    /// Fits the acceptance criteria to the current mode. It enables the criteria for that mode and
    /// disables those of the other mode, adds missing defaults, then revalidates. It does nothing
    /// unless editing is allowed.
    /// </summary>
    [RelayCommand]
    private void UseEnvironmentAcceptance()
    {
        if (!CanEdit) return;
        foreach (var definition in AcceptanceCriteria)
        {
            // Building mode turns off the leaving-water and evaporator-ΔT criteria and turns on
            // machine-cooling and building-supply criteria; machine-only mode does the reverse.
            // Other kinds are left as they are.
            if (definition.Kind is PlantTestCriterionKind.LeavingTemperatureWithinBand
                or PlantTestCriterionKind.EvaporatorDeltaWithinBand) definition.Enabled = !BuildingEnabled;
            if (definition.Kind is PlantTestCriterionKind.MachineCoolingWithinBand
                or PlantTestCriterionKind.BuildingSupplyTemperatureWithinBand) definition.Enabled = BuildingEnabled;
        }
        void AddIfMissing(PlantTestCriterionDefinition definition)
        {
            // Adds a default only when no criterion of that kind exists. A clashing Id gets "-new"
            // appended until it is unique, for example "lwt-band" becomes "lwt-band-new", then
            // "lwt-band-new-new".
            if (AcceptanceCriteria.All(d => d.Kind != definition.Kind))
            {
                while (AcceptanceCriteria.Any(e => e.Id == definition.Id)) definition.Id += "-new";
                AcceptanceCriteria.Add(new PlantTestCriterionItem(definition, SelectedUnitSystem));
            }
        }
        if (BuildingEnabled)
        {
            // Building-mode defaults. The supply-temperature criterion uses Watch severity and a
            // 95% required pass rate.
            AddIfMissing(new PlantTestCriterionDefinition { Id="machine-contribution", Name="Machine cooling contribution", Kind=PlantTestCriterionKind.MachineCoolingWithinBand, Minimum=1, Maximum=110, SettlingSeconds=180, MinimumLoadPercent=20, RequiredPassPercent=90 });
            AddIfMissing(new PlantTestCriterionDefinition { Id="building-supply", Name="Building supply temperature", Kind=PlantTestCriterionKind.BuildingSupplyTemperatureWithinBand, Tolerance=0.56, SettlingSeconds=300, MinimumLoadPercent=20, RequiredPassPercent=95, Severity=PlantTestCriterionSeverity.Watch });
        }
        else
        {
            // Machine-only defaults, for leaving-water band and evaporator ΔT.
            AddIfMissing(new PlantTestCriterionDefinition { Id="lwt-band", Name="Leaving water within band", Kind=PlantTestCriterionKind.LeavingTemperatureWithinBand, Tolerance=0.56, SettlingSeconds=180, MinimumLoadPercent=20 });
            AddIfMissing(new PlantTestCriterionDefinition { Id="evap-delta", Name="Evaporator ΔT follows applied load", Kind=PlantTestCriterionKind.EvaporatorDeltaWithinBand, Tolerance=0.75, SettlingSeconds=180, MinimumLoadPercent=20 });
        }
        // Revalidates so the plan's validation reflects the changed criteria set.
        ValidatePlan();
    }
    private IPlantTestRunner _standaloneRunner;
    private PlantTestPlan _standalonePlan;
    private PlantCompositionViewModel _assemblyPlant;
    private string _trendRunId;
    private const double MinimumTrendContentWidth = 700.0;
    /// <summary>
    /// Generates a notifying TemperatureAxisMinimum property through the toolkit's source
    /// generator.
    /// </summary>
    [ObservableProperty] private double _temperatureAxisMinimum;
}
}
