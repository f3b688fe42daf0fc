/*
 * Holds the construction logic and the observable state of the plant test workspace view model:
 * editable plan inputs, point mappings, live run readouts, result and diagnostic collections, and
 * trend chart state. The constructor rejects null plan, runner and license services, fills option
 * lists from enum values, and wires license, language and topology change events. It then loads a
 * default design plan. When a topology service is present and the runner has an activated system,
 * it aligns that plan to the active topology before the preview is set up. Run-state checks
 * compare the RunState string, and several display properties localize stored English text only
 * when it exactly matches a known default literal.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Helpers;
using TelteRex.Licensing;
using TelteRex.Services;
using System.Collections.ObjectModel;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using WpfPoint = System.Windows.Point;
using WpfPointCollection = System.Windows.Media.PointCollection;

namespace TelteRex.ViewModels;

public partial class PlantTestWorkspaceViewModel : ObservableObject
{
    public ObservableCollection<PlantTestInterpolation> InterpolationOptions { get; }
    public ObservableCollection<PlantTestCondenserType> CondenserTypeOptions { get; }
    public ObservableCollection<PlantTestCriterionKind> CriterionKindOptions { get; }
    public ObservableCollection<PlantTestCriterionSeverity> CriterionSeverityOptions { get; }
    public ObservableCollection<SystemPointDisplayUnitSystem> UnitSystems { get; }
    public PlantTestAnalysisViewModel? Analysis { get; }
    public PlantTestWorkspaceViewModel(PlantTestPlanService plans, PlantTestRunnerService runner, ILicenseService license, ILocalizationService? localization = null, PlantIntegrationTopologyService? topology = null, PlantTestAnalysisViewModel? analysis = null)
    {
        // Only these three services are required; localization, topology and analysis may be null,
        // and every later use of them is guarded by a null check.
        _plans = plans ?? throw new ArgumentNullException(nameof(plans)); _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _license = license ?? throw new ArgumentNullException(nameof(license));
        // The tuning gate is passed as a delegate rather than a computed bool, so the license is
        // read each time the delegate is invoked. A license change after construction can
        // therefore alter the result without rebuilding these objects.
        AssemblyAnalysis = new AssemblyOptimizationViewModel(() => _license.HasFeature("EngineeringTuning") && _license.CanAuthorPreparation);
        Process = new(() => _license.HasFeature("EngineeringTuning") && _license.CanAuthorPreparation, null);
        _localization = localization; _topology = topology; Analysis = analysis;
        // The analysis view model is subscribed and given the current unit system before the plan
        // loads, so the selection it receives is the field's initial value.
        if (Analysis is not null)
        {
            Analysis.LoadTimelineDraftOpenRequested += OpenGeneratedLoadTimelineDraft;
            Analysis.SetUnitSystem(SelectedUnitSystem);
        }
        InterpolationOptions = new(Enum.GetValues<PlantTestInterpolation>());
        CondenserTypeOptions = new(Enum.GetValues<PlantTestCondenserType>());
        // Module start sequence and scheduled module fault are left out of the user-selectable
        // criterion kinds. All other enum values are offered.
        CriterionKindOptions = new(Enum.GetValues<PlantTestCriterionKind>().Where(k => k != PlantTestCriterionKind.ModuleStartSequence && k != PlantTestCriterionKind.ScheduledModuleFault));
        CriterionSeverityOptions = new(Enum.GetValues<PlantTestCriterionSeverity>());
        UnitSystems = new(Enum.GetValues<SystemPointDisplayUnitSystem>());
        InitializeBuildingFlowEditor();
        // The handler ignores the event arguments and recomputes access from the license service
        // each time. It is a lambda, so this code has no handle to unsubscribe it.
        _license.LicenseChanged += (_, _) => RefreshLicenseAccess();
        if (_localization is not null) _localization.LanguageChanged += (_, _) => RefreshLocalizedText();
        if (_topology is not null)
        {
            // On every topology change the plan is re-synchronized with announce set to true. The
            // keyed signal options are refreshed afterwards, so they are rebuilt once the sync
            // step has run.
            _topology.ActiveTopologyChanged += (_, context) =>
            {
                SynchronizePlanToTopology(context, "activated System Project",
                    announce: true);
                RefreshKeyedSignalOptions();
            };
        }
        // Both refreshes run once here, because the event handlers above only fire on later
        // changes.
        RefreshLicenseAccess();
        RefreshKeyedSignalOptions();
        // The default plan comes from a fresh design basis, with an empty path and a false flag.
        // PlanName is assigned after LoadPlan so this name is the value that remains.
        LoadPlan(ProjectSystemDesignService.CreateDesignPlan(new ProjectDesignBasis()), string.Empty, false); PlanName = "New plant test";
        // This initial sync passes announce as false, unlike the event-driven sync. It is skipped
        // when there is no topology service or when the runner has no activated system.
        if (_topology is not null && _runner.HasActivatedSystem)
            SynchronizePlanToTopology(_topology.Active, "activated System Project",
                announce: false);
        // The preview is initialized last, after the default plan is loaded and possibly
        // synchronized.
        InitializePreview();
    }
    [ObservableProperty] private string _planPath = string.Empty;
    [ObservableProperty] private string _planName = string.Empty;
    [ObservableProperty] private string _planDescription = string.Empty;
    [ObservableProperty] private string _requiredProjectId = string.Empty;
    [ObservableProperty] private PlantTestCondenserType _condenserType = PlantTestCondenserType.AirCooled;
    [ObservableProperty] private string _fluidName = "Water";
    [ObservableProperty] private double _heatCapacity = 4.186;
    [ObservableProperty] private double _fullLoadCapacityKw = 2100;
    /// <summary>
    /// Empty when no basis has been set, a generic description when the basis is NaN or infinite,
    /// and otherwise the converted power with the format 0.#. For example, a displayed value of
    /// 2100.25 renders as 2100.3, and 2100 renders as 2100.
    /// </summary>
    public string CurrentLoadBasis => _currentLoadBasisKw is double basis
        ? double.IsFinite(basis)
            ? string.Format(Text("PlantTest_LoadBasis", "100% test load = {0}"),
                $"{SystemPointDisplayFormatter.PowerFromKilowatts(basis, SelectedUnitSystem):0.#} {CapacityUnitSymbol}")
            : Text("PlantTest_LoadBasisUnknown", "Percentage of the test load basis")
        : "";
    [ObservableProperty] private double _evaporatorEnteringCelsius = 15.03;
    [ObservableProperty] private double _evaporatorLeavingCelsius = 6.67;
    [ObservableProperty] private double _evaporatorFlowKgPerSecond = 60;
    [ObservableProperty] private double _condenserEnteringCelsius = 29.44;
    [ObservableProperty] private double _condenserLeavingCelsius = 37.44;
    [ObservableProperty] private double _condenserFlowKgPerSecond = 75;
    [ObservableProperty] private double _ambientCelsius = 35;
    [ObservableProperty] private double _evaporatorResponseSeconds = 45;
    [ObservableProperty] private bool _initializeEnteringAboveDesign = true;
    [ObservableProperty] private double _condenserResponseSeconds = 30;
    [ObservableProperty] private bool _useVariableEvaporatorFlow = true;
    [ObservableProperty] private double _minimumEvaporatorFlowPercent = 85;
    [ObservableProperty] private double _evaporatorFlowResponseSeconds = 20;
    [ObservableProperty] private string _evaporatorEnteringPointId = string.Empty;
    [ObservableProperty] private string _evaporatorLeavingPointId = string.Empty;
    [ObservableProperty] private string _evaporatorFlowPointId = string.Empty;
    [ObservableProperty] private string _refrigerantLevelPointId = string.Empty;
    [ObservableProperty] private string _condenserEnteringPointId = string.Empty;
    [ObservableProperty] private string _condenserLeavingPointId = string.Empty;
    [ObservableProperty] private string _condenserFlowPointId = string.Empty;
    [ObservableProperty] private string _ambientPointId = string.Empty;
    [ObservableProperty] private string _enablePointId = string.Empty;
    [ObservableProperty] private string _readyPointId = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasModuleEnableReadback))]
    private string _moduleEnableReadback = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEquipmentNotice))]
    private string _equipmentNotice = "";
    [ObservableProperty] private string _status = "Plant test plan loaded.";
    [ObservableProperty] private string _validationSummary = "Validate the design points and mappings before starting.";
    [ObservableProperty] private string _runState = PlantTestRunState.Draft.ToString();
    [ObservableProperty] private string _outcome = "Not run";
    [ObservableProperty] private string _currentPhase = "Waiting";
    [ObservableProperty] private string _elapsed = "0:00";
    [ObservableProperty] private string _phaseTiming = "Phase elapsed — · remaining —";
    [ObservableProperty] private string _nextPhaseTiming = "Next phase —";
    [ObservableProperty] private string _currentLoad = "0% · 0 kW";
    /// <summary>
    /// NaN marks an unknown load percentage until a value is assigned, in contrast to the "0%" text
    /// in CurrentLoad.
    /// </summary>
    [ObservableProperty] private double _currentLoadPercent = double.NaN;
    [ObservableProperty] private string _currentLoadCapacity = "—";
    [ObservableProperty] private string _currentEvaporator = "EWT — · LWT —";
    [ObservableProperty] private string _currentCondenser = "Entering — · Leaving —";
    [ObservableProperty] private string _currentFlow = "Evaporator flow —";
    [ObservableProperty] private string _evidencePath = "No evidence run created";
    [ObservableProperty] private string _reportPath = "No report generated";
    public ObservableCollection<PlantTestPhaseItem> Phases { get; } = [];
    public ObservableCollection<PlantTestCriterionItem> AcceptanceCriteria { get; } = [];
    public ObservableCollection<PlantTestDiagnosticItem> Diagnostics { get; } = [];
    public ObservableCollection<PlantTestCriterionResultItem> Results { get; } = [];
    public ObservableCollection<PlantTestLiveSampleItem> RecentSamples { get; } = [];
    public ObservableCollection<PlantTestKeyedSignalOption> KeyedSignalOptions { get; } = [];
    /// <summary>
    /// Editing needs engineering access and no active run. IsPlanReadOnly is simply its negation.
    /// </summary>
    public bool CanEdit => HasEngineeringAccess && !IsActive;
    public bool IsPlanReadOnly => !CanEdit;
    /// <summary>
    /// Starting needs no active run and no preview. If the plan has capacity actions, the last
    /// validation must also have succeeded; a null validation counts as not succeeded. A plan with
    /// zero capacity actions can start without validating.
    /// </summary>
    public bool CanStart => !IsActive && !IsPreview && (_plan.CapacityActions.Count == 0 || (_lastValidation?.Succeeded ?? false));
    /// <summary>
    /// RunState is stored as the enum's ToString text, so these checks compare strings rather than
    /// enum values.
    /// </summary>
    public bool CanPause => RunState == PlantTestRunState.Running.ToString();
    public bool CanResume => RunState == PlantTestRunState.Paused.ToString();
    public bool CanStop => IsActive;
    /// <summary>
    /// The literals here must stay equal to the enum names that ToString produces for those states;
    /// otherwise IsActive, CanEdit, CanStart and CanStop will disagree with CanPause and CanResume.
    /// </summary>
    public bool IsActive => RunState is "Running" or "Paused" or "Stopping";
    public bool HasResults => Results.Count > 0;
    public bool HasDiagnostics => Diagnostics.Count > 0;
    /// <summary>
    /// Only the exact initial status text goes through the keyed localization lookup. Any other
    /// status is passed to IntegrationDisplayText.Localize, so changing the field initializer
    /// requires changing this literal too.
    /// </summary>
    public string StatusDisplay => Status == "Plant test plan loaded."
        ? Text("PlantTest_PlanLoaded", "Plant test plan loaded.")
        : IntegrationDisplayText.Localize(Status);
    /// <summary>
    /// Uses the same exact-literal rule as StatusDisplay, tied to the _validationSummary
    /// initializer.
    /// </summary>
    public string ValidationSummaryDisplay => ValidationSummary == "Validate the design points and mappings before starting."
        ? Text("PlantTest_ValidateBeforeStarting", "Validate the design points and mappings before starting.")
        : IntegrationDisplayText.Localize(ValidationSummary);
    public string RunStateDisplay => IntegrationDisplayText.Localize(RunState);
    /// <summary>
    /// Completed, Failed and Aborted each get their own color. Every other state, including Draft,
    /// Running and Paused, shares the fallback color.
    /// </summary>
    public string RunStateBrush => RunState switch
    {
        "Completed" => "#2E7D32",
        "Failed" => "#C62828",
        "Aborted" => "#ED6C02",
        _ => "#8E5CC2"
    };
    /// <summary>
    /// Null means no validation has run. Any non-null result whose Succeeded is false shows as a
    /// failure.
    /// </summary>
    public string ValidationStateDisplay => _lastValidation switch
    {
        null => "Not validated",
        { Succeeded: true } => "Validated",
        _ => "Validation failed"
    };
    public string ValidationStatusBrush => _lastValidation switch
    {
        null => "#607D8B",
        { Succeeded: true } => "#2E7D32",
        _ => "#C62828"
    };
    public string OutcomeDisplay => IntegrationDisplayText.Localize(Outcome);
    public string CurrentPhaseDisplay => IntegrationDisplayText.Localize(CurrentPhase);
    public string CurrentEvaporatorDisplay => IntegrationDisplayText.Localize(CurrentEvaporator);
    /// <summary>
    /// The card variants replace each " · " separator with a newline, so the parts stack
    /// vertically. The flow and condenser cards below do the same.
    /// </summary>
    public string CurrentEvaporatorCardDisplay => CurrentEvaporatorDisplay.Replace(" · ", "\n");
    public string CurrentCondenserDisplay => IntegrationDisplayText.Localize(CurrentCondenser);
    public string CurrentCondenserCardDisplay => CurrentCondenserDisplay.Replace(" · ", "\n");
    public string CurrentFlowDisplay => IntegrationDisplayText.Localize(CurrentFlow);
    public string CurrentFlowCardDisplay => CurrentFlowDisplay.Replace(" · ", "\n");
    /// <summary>
    /// Drops the first two " · " segments and rejoins the rest. For "A · B · C · D" this yields "C
    /// · D", and the default "Evaporator flow —" yields an empty string.
    /// </summary>
    public string CurrentFlowSourceNote => string.Join(" · ", CurrentFlowDisplay.Split(" · ", StringSplitOptions.None).Skip(2));
    /// <summary>
    /// Only the initializer text is localized. A real path is shown unchanged; the report path
    /// follows the same rule.
    /// </summary>
    public string EvidencePathDisplay => EvidencePath == "No evidence run created" ? Text("PlantTest_NoEvidence", EvidencePath) : EvidencePath;
    public string ReportPathDisplay => ReportPath == "No report generated" ? Text("PlantTest_NoReport", ReportPath) : ReportPath;
    /// <summary>
    /// A missing license takes priority over an active run when choosing which lock message to
    /// show.
    /// </summary>
    public string EditLockedMessage => !HasEngineeringAccess
        ? LicenseEditionPolicy.AuthoringRequiredMessage
        : Text("PlantTest_EditLocked", "Plan editing is locked while a run is active.");
    public string ReportExportMessage => !HasReportExportAccess
        ? "Report Export is not licensed. CSV, JSONL, plan, and result evidence are still captured; Markdown export is disabled."
        : Text("PlantTest_ReportReadyHelp", "The report will be generated automatically at completion and may be exported again from Results.");
    /// <summary>
    /// Recomputed from the phase durations in seconds on every read. It is not backed by a field.
    /// </summary>
    public string PlanDuration => FormatDuration(Phases.Sum(item => item.DurationSeconds));
    public string TemperatureUnitSymbol => SystemPointDisplayFormatter.TemperatureSymbol(SelectedUnitSystem);
    public string TemperatureDifferenceUnitSymbol => SystemPointDisplayFormatter.TemperatureDifferenceSymbol(SelectedUnitSystem);
    public string CapacityUnitSymbol => SystemPointDisplayFormatter.PowerSymbol(SelectedUnitSystem);
    public string FlowUnitSymbol => SystemPointDisplayFormatter.MassFlowSymbol(SelectedUnitSystem);
    public string SpecificHeatUnitSymbol => SystemPointDisplayFormatter.SpecificHeatSymbol(SelectedUnitSystem);
    public string FullLoadCapacityLabel => LabelWithUnit(Text("PlantTest_FullLoadCapacity", "Full-load capacity (kW)"), CapacityUnitSymbol);
    public string DesignFlowLabel => LabelWithUnit(Text("PlantTest_DesignFlow", "Design flow (kg/s)"), FlowUnitSymbol);
    public string EnteringTemperatureLabel => LabelWithUnit(Text("PlantTest_EnteringC", "Entering °C"), TemperatureUnitSymbol);
    public string LeavingSetpointTemperatureLabel => LabelWithUnit(Text("PlantTest_LeavingSetpointC", "Leaving / design target °C"), TemperatureUnitSymbol);
    public string LeavingTemperatureLabel => LabelWithUnit(Text("PlantTest_LeavingC", "Leaving °C"), TemperatureUnitSymbol);
    public string AmbientTemperatureLabel => LabelWithUnit(Text("PlantTest_AmbientC", "Ambient °C"), TemperatureUnitSymbol);
    /// <summary>
    /// Unlike the labels above, this label is built directly and is not localized.
    /// </summary>
    public string HeatCapacityLabel => "cp (" + SpecificHeatUnitSymbol + ")";
    /// <summary>
    /// The backing value stays in kJ per kg K. The getter converts it to the selected unit system,
    /// and the setter converts the entered value back, so plan data never depends on the display
    /// choice.
    /// </summary>
    public double HeatCapacityDisplay
    {
        get => SystemPointDisplayFormatter.SpecificHeatFromKjPerKgK(HeatCapacity, SelectedUnitSystem);
        set => HeatCapacity = SystemPointDisplayFormatter.SpecificHeatToKjPerKgK(value, SelectedUnitSystem);
    }
    /// <summary>
    /// Same pattern as HeatCapacityDisplay: storage stays in kW and only the shown value is
    /// converted.
    /// </summary>
    public double FullLoadCapacityDisplay
    {
        get => SystemPointDisplayFormatter.PowerFromKilowatts(FullLoadCapacityKw, SelectedUnitSystem);
        set => FullLoadCapacityKw = SystemPointDisplayFormatter.PowerToKilowatts(value, SelectedUnitSystem);
    }
    /// <summary>
    /// Temperatures are stored in Celsius and converted both ways for display and entry.
    /// </summary>
    public double EvaporatorEnteringDisplay
    {
        get => SystemPointDisplayFormatter.TemperatureFromCelsius(EvaporatorEnteringCelsius, SelectedUnitSystem);
        set => EvaporatorEnteringCelsius = SystemPointDisplayFormatter.TemperatureToCelsius(value, SelectedUnitSystem);
    }
    public double EvaporatorLeavingDisplay
    {
        get => SystemPointDisplayFormatter.TemperatureFromCelsius(EvaporatorLeavingCelsius, SelectedUnitSystem);
        set => EvaporatorLeavingCelsius = SystemPointDisplayFormatter.TemperatureToCelsius(value, SelectedUnitSystem);
    }
    /// <summary>
    /// Starts unconfigured; the private setter means only this view model can replace it.
    /// </summary>
    public PlantTestBuildingEnvironment BuildingEnvironment { get; private set; } = PlantTestBuildingEnvironment.CreateUnconfigured();
    /// <summary>
    /// Records which phase items belong to the building flow editor.
    /// </summary>
    private readonly HashSet<PlantTestPhaseItem> _buildingFlowPhases = [];
    [ObservableProperty] private PlantTestDesignSizing _designSizing = new();
    [ObservableProperty] private string _designCalculationSummary = "Calculate previews design flows. Stage design updates the System draft and compiles it; review and activate when ready.";
    public ObservableCollection<PlantTestCircuitSizing> CircuitSizing { get; } = [];
    public ObservableCollection<PlantTestFlashTankSizing> FlashTankSizing { get; } = [];
    private string _standalonePath = "";
    public double TemperatureChartHeight { get; private set; } = 170;
    public double LoadChartHeight { get; private set; } = 76;
    public double MonitorChartHeight { get; private set; } = 106;
    /// <summary>
    /// This empty plan is replaced when the constructor calls LoadPlan, so CanStart reads a loaded
    /// plan from then on.
    /// </summary>
    private PlantTestPlan _plan = new();
    private double _trendSpanElapsedSeconds = 1;
    private string _assemblyPlanId = "";
    /// <summary>
    /// Plans keyed by assembly plan id. The default string comparer is ordinal and case-sensitive.
    /// </summary>
    private readonly Dictionary<string, PlantTestPlan> _assemblyPlans = [];
    [ObservableProperty] private string _temperatureAxis = string.Empty;
    [ObservableProperty] private WpfPointCollection _enteringTrendPoints = [];
    [ObservableProperty] private WpfPointCollection _leavingTrendPoints = [];
    [ObservableProperty] private WpfPointCollection _setpointTrendPoints = [];
    [ObservableProperty] private WpfPointCollection _loadTrendPoints = [];
    [ObservableProperty] private WpfPointCollection _powerTrendPoints = [];
    [ObservableProperty] private string _powerAxis = string.Empty;
    [ObservableProperty] private double _trendContentWidth = 700;
    public IReadOnlyList<PlantSummaryIndicator> EvaporatorIndicators { get; private set; } = [];
    public IReadOnlyList<PlantSummaryIndicator> CondenserIndicators { get; private set; } = [];
    /// <summary>
    /// NaN with "—" is the no-reading state for the flow indicator, matching how CurrentLoadPercent
    /// marks an unknown value.
    /// </summary>
    public double FlowIndicatorPercent { get; private set; } = double.NaN; public string FlowIndicatorText { get; private set; } = "—";
    public IReadOnlyList<PlantMiniTrendSeries> EvaporatorMiniTrends { get; private set; } = [];
    public IReadOnlyList<PlantMiniTrendSeries> CondenserMiniTrends { get; private set; } = [];
    public IReadOnlyList<PlantMiniTrendSeries> FlowMiniTrends { get; private set; } = [];
    public ObservableCollection<AssemblyEnableScheduleEditor> ModuleEnableSchedules { get; } = [];
    public ObservableCollection<AssemblyIndependentTestEditor> IndependentLoopTests { get; } = [];
    private PlantTestRunnerSnapshot _resultSnapshot = PlantTestRunnerSnapshot.Empty;
    public ObservableCollection<AssemblyTestFault> ModuleFaults { get; } = [];
    public ObservableCollection<AssemblySequenceItem> ModuleSequences { get; } = [];
    public ObservableCollection<AssemblyTestSignalTarget> ModuleFaultTargets { get; } = [];
    /// <summary>
    /// The three hash strings start empty before any value is recorded.
    /// </summary>
    private string previewUndoTargetHash = "", previewUndoProjectHash = "", savedProjectPlanHash = "";
    /// <summary>
    /// These start empty and are reassigned as whole lists rather than changed in place.
    /// </summary>
    private IReadOnlyList<PlantTestSample> _displayTrendSamples = [];
    private IReadOnlyList<PlantTestLiveSignalSample> _displayTrendSignals = [];
    private double _trendViewportWidth = 700;
    /// <summary>
    /// Starts true.
    /// </summary>
    [ObservableProperty] private bool _trendFollowingLive = true;
    [ObservableProperty] private bool _showTrendAxes = true;
    /// <summary>
    /// Both axis maxima start at 1 rather than 0.
    /// </summary>
    [ObservableProperty] private double _temperatureAxisMaximum = 1;
    [ObservableProperty] private double _powerAxisMaximum = 1;
    /// <summary>
    /// The zoom is held as a base-10 logarithm; the initial value is log10(60), about 1.778.
    /// </summary>
    [ObservableProperty] private double _trendZoom = Math.Log10(60);
    /// <summary>
    /// Starts as an empty array.
    /// </summary>
    private PlantTestCursorSeries[] _cursorSeries = [];
}
