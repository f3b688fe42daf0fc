/*
 * Builds the plant-test workspace view model and holds the commands that take a test from design
 * input through a run. The constructor connects the optional preview and analysis services,
 * creates a first runner with the default acceptance profile, and applies the equipment and rating
 * profiles. It then derives capacity, the building model and boundary temperatures, and finally
 * validates the plan, loads checkpoints and refreshes calibration. Many properties forward to the
 * shared _runner or raise change notifications that keep views and command availability current.
 * Run commands replace or steer _runner and its background worker: StartRun builds a new runner
 * and launches RunAsync, PauseRun and ResumeRun stop or restart the timers around it, and StopRun
 * either signals a live worker or finalizes a finished run.
 */
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;
using NCalc;

namespace TelteRex.ViewModels;

/// <summary>
/// 起動からテスト結果確認までを1つの作業面で管理する生産ライン本体の実験台ViewModel。
/// </summary>
public partial class PlantTestWorkspaceViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Forwards to the main constructor with no catalog, preview or analysis service. Preview and
    /// Analysis then stay null, which is why the uses of them in this class are null-guarded.
    /// </summary>
    public PlantTestWorkspaceViewModel()
        : this(assemblyCatalog: null, preview: null, analysis: null)
    {
    }
    /// <summary>
    /// The order matters: services and the catalog are stored first, then the runner and its
    /// criteria, then the equipment and rating profiles, and only then the capacity derived from
    /// them. Validation, checkpoint loading and calibration run last, once every field they may
    /// read has been set.
    /// </summary>
    public PlantTestWorkspaceViewModel(
        PlantTestAssemblyCatalog? assemblyCatalog = null,
        PlantTestLivePreviewService? preview = null,
        PlantTestEvidenceAnalysisService? analysis = null)
    {
        Preview = preview;
        Analysis = analysis;
        _assemblyCatalog = assemblyCatalog;

        // 設計プロファイルから選べるタグ一覧をリアルタイムプレビューのタグピッカーに注入します。
        Preview?.SetDesignTagOptionsResolver(() => DesignTagPickerOptions);
        // This first runner is built from the design evaluation service and the equipment
        // catalog's default path. StartRun later replaces it with a runner built from the plan,
        // and Criteria follows whichever runner is current.
        _runner = new PlantTestRunner(
            new PlantTestDesignEvaluationService(),
            _equipmentCatalog.DefaultCanonicalPath);
        TelteRex.Models.PlantTestAcceptanceProfile profile = TelteRex.Models.PlantTestAcceptanceProfile.CreateDefault();
        // The default profile's criteria are applied so that Criteria is filled before any plan or
        // run exists.
        _runner.ApplyEvidenceCriteria(profile);
        AcceptanceProfileName = "フィールド現地調整の比較確認";
        EvidenceIdentity = "";
        OperatorNote = "";
        // _loadingPlan is true only while OperatorAcknowledgement is reset and is cleared on the
        // next line.
        _loadingPlan = true;
        OperatorAcknowledgement = false;
        _loadingPlan = false;
        // These profiles are applied with updatePower false, before the capacity calculation below
        // has run.
        ApplyEvaporatorProfile(_selectedEvaporatorType, updatePower: false);
        ApplyCondenserProfile(SelectedCondenserType, updatePower: false);
        ApplyFlowProfile(SelectedFlowClass, updatePower: false);
        ApplyRatingBasis(RatingBasis, updatePower: false);
        // Add_Building を起動したランナー自身を追跡対象にし、
        // 個々の現場データの検索処理まで列挙しない。
        SetProcessMonitoring(TelteRex.Models.PlantTestProcessOwnership.CreateCurrentApplication(), null);
        (double capacityKw, double cop) = _machineDesign.CalculateFullLoadCapacityKw(
            RatingBasis,
            FullLoadCapacityKw,
            CurrentDesignCop);
        // The capacity is derived from the rating basis, the current full-load capacity and the
        // design COP. It is written back, and together with the returned COP and the evaporator
        // conditions it builds CurrentBuilding.
        FullLoadCapacityKw = capacityKw;
        CurrentBuilding = _machineDesign.ApplyCapacityToBuilding(
            RatingBasis,
            capacityKw,
            cop,
            SelectedEvaporatorType,
            EvaporatorEnteringCelsius,
            EvaporatorLeavingCelsius,
            EvaporatorFlowKgPerSecond);
        // Worked values: "ES1-NORMAL-COOLING" gives 35.0 ambient and a 20.0 load source.
        // "ES1-HIGH-LIFT-BIAS" gives 32.0 ambient and 21.0. Any other basis gives 32.0 and 15.0.
        AmbientCelsius = RatingBasis == "ES1-NORMAL-COOLING" ? 35.0 : 32.0;
        AssemblyLoadSourceCelsius = RatingBasis == "ES1-NORMAL-COOLING" ? 20.0 : RatingBasis == "ES1-HIGH-LIFT-BIAS" ? 21.0 : 15.0;
        // The analysis service gets the working directory before ValidatePlan stages the plan.
        Analysis?.SetWorkingDirectory(WorkingDirectory);
        // This calls the same method that backs the ValidatePlan command. It stages the plan and
        // fills ValidationSummary, so a summary exists from startup.
        ValidatePlan();
        LoadPersistedCheckpoints();
        // Calibration is refreshed with scheduleLookup false after the checkpoints load.
        RefreshCalibrationState(scheduleLookup: false);
    }
    public PlantTestSetupCatalog PresetCatalog => _presetCatalog;
    public PlantTestEquipmentCatalog EquipmentCatalog => _equipmentCatalog;
    public PlantTestAssemblyCatalog? AssemblyCatalog => _assemblyCatalog;
    public PlantTestReliabilityCatalog ReliabilityCatalog => _reliabilityCatalog;
    public PlantTestLivePreviewService? Preview { get; }
    public PlantTestEvidenceAnalysisService? Analysis { get; private set; }
    public IReadOnlyList<PlantTestStageOption> Stages => _stages;
    public IReadOnlyList<SystemPointDisplayUnitSystem> UnitSystems { get; } =
    [
        SystemPointDisplayUnitSystem.Si,
        SystemPointDisplayUnitSystem.Inch
    ];
    /// <summary>
    /// Looked up from the phase profile catalog by SelectedStageIndex on every read.
    /// </summary>
    private PlantTestPhaseProfile SelectedPhaseProfile => _phaseProfileCatalog.Get(SelectedStageIndex);
    public int StageCount => _stages.Count;
    /// <summary>
    /// The getter reflects the runner's live state, so the check box follows the real connection
    /// and not a stored flag.
    /// </summary>
    public bool IsConnected
    {
        get => _runner.LiveConnected;
        set
        {
            // Setting the value it already has does nothing, which stops a repeat connect or
            // disconnect.
            if (value == _runner.LiveConnected)
            {
                return;
            }
            if (value)
            {
                Connect();
                return;
            }

            // When disconnecting, the summary stage order is restored before the runtime
            // disconnects.
            RestoreSummaryStageOrder();
            DisconnectRuntime();
        }
    }
    public string ConnectionStatus => _runner.ConnectionStatus;
    public bool HasActiveTest => _runner.HasActiveTest;
    /// <summary>
    /// Hand-written rather than generated, because the new value must also reach
    /// Analysis.StrictNamingEnabled before the change is announced.
    /// </summary>
    public bool AdvancedMode
    {
        get => _advancedMode;
        set
        {
            if (_advancedMode == value)
            {
                return;
            }

            _advancedMode = value;
            if (Analysis != null)
            {
                Analysis.StrictNamingEnabled = value;
            }

            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Returns the current runner's list itself, so edits here change that runner's criteria.
    /// </summary>
    public IList<TelteRex.Models.PlantTestAcceptanceCriterion> Criteria => _runner.Criteria;
    /// <summary>
    /// CanOpenDesignFilePath depends on this path, so it is notified too. An absolute path such as
    /// "C:\plans\a.dsn" passes the URI check, but a relative "plans\a.dsn" does not.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanOpenDesignFilePath))] private string designFilePath = "";
    [ObservableProperty]
    private PlantTestDesignSizing? designSizing;
    [ObservableProperty]
    private string? designCalculationSummary;

    [ObservableProperty]
    private string systemEnvironmentSummary = "";
    [ObservableProperty]
    private string measurementSamplingSummary = "";
    [ObservableProperty]
    private bool isPrepareVisible = true;
    [ObservableProperty]
    private bool isMeasurementVisible;
    [ObservableProperty]
    private bool isDecisionVisible;
    [ObservableProperty]
    private bool isCompletionVisible;
    [ObservableProperty]
    private int selectedStageIndex;
    /// <summary>
    /// マシン定格の入口判定に使う、前段条件の評価状態（1=成立 / 0=不成立。4=不明）。
    /// 計算整定員を切替えるものではなく、前段条件と受入評価を色で結ぶ目印にだけ使う。
    /// </summary>
    [ObservableProperty]
    private int selectedOperatingConditionIndex;
    [ObservableProperty]
    private SystemPointDisplayUnitSystem selectedUnitSystem = SystemPointDisplayUnitSystem.Si;
    [ObservableProperty]
    private string temperatureAxis = "";
    [ObservableProperty]
    private PointCollection enteringTrendPoints = [];
    [ObservableProperty]
    private PointCollection leavingTrendPoints = [];
    [ObservableProperty]
    private PointCollection setpointTrendPoints = [];
    [ObservableProperty]
    private PointCollection loadTrendPoints = [];
    [ObservableProperty]
    private PointCollection powerTrendPoints = [];
    [ObservableProperty]
    private string powerAxis = "";
    [ObservableProperty]
    private double trendContentWidth = 980;
    /// <summary>
    /// 判定タブ内の合格証跡、合格基準、数値結果のサブビュー選択位置。
    /// </summary>
    [ObservableProperty]
    private int selectedResultsViewIndex;
    /// <summary>
    /// 外部編集で採用前の保存済み名簿を保護している間に true になる。
    /// アセンブリ未採用の新規作成を禁止するのではなく、証跡の矛盾を先に止めるために使う。
    /// </summary>
    [ObservableProperty]
    private bool hasAssemblyEditorErrors;
    [ObservableProperty]
    private bool trendFollowingLive = true;
    /// <summary>
    /// Each trend display option redraws the mini trends from the same _displayTrendSamples, so
    /// only the drawing changes.
    /// </summary>
    partial void OnTrendFollowingLiveChanged(bool value) => UpdateMiniTrends(_displayTrendSamples);
    [ObservableProperty]
    private bool showTrendAxes = true;
    partial void OnShowTrendAxesChanged(bool value) => UpdateMiniTrends(_displayTrendSamples);

    /// <summary>
    /// The toolkit drops the leading underscore, so these generate TemperatureAxisMinimum,
    /// TemperatureAxisMaximum and PowerAxisMaximum.
    /// </summary>
    [ObservableProperty]
    private double _temperatureAxisMinimum;
    [ObservableProperty]
    private double _temperatureAxisMaximum;
    [ObservableProperty]
    private double _powerAxisMaximum;

    /// <summary>
    /// 主画面のトレンドグラフ表示倍率。計測データや証跡には保存しない描画専用値。
    /// </summary>
    [ObservableProperty]
    private double trendZoom = 1.0;
    partial void OnTrendZoomChanged(double value) => UpdateMiniTrends(_displayTrendSamples);
    [ObservableProperty]
    private bool isFullScreenMode;

    /// <summary>
    /// フルスクリーンモードのトレンドグラフ表示倍率。
    /// </summary>
    [ObservableProperty]
    private double fullScreenTrendZoom = 1.0;
    /// <summary>
    /// 運転前数分・実負荷回復1時間・受入判定30分のARSPを測定前に選択します。
    /// </summary>
    [ObservableProperty]
    private PlantTestMeasurementMode measurementMode = PlantTestMeasurementMode.OperatingAcceptance;
    [ObservableProperty]
    private int currentPhaseIndex;
    [ObservableProperty]
    private bool isPhaseCompleted;
    [ObservableProperty]
    private bool showPhaseGuidance;
    [ObservableProperty]
    private string nextPhaseTiming = "--";
    [ObservableProperty]
    private double progressPercent;
    [ObservableProperty]
    private string currentLoad = "--";
    [ObservableProperty]
    private double currentLoadPercent;
    [ObservableProperty]
    private string currentLoadCapacity = "--";
    [ObservableProperty]
    private string currentEvaporator = "--";
    [ObservableProperty]
    private string currentCondenser = "--";
    [ObservableProperty]
    private string currentFlow = "--";
    /// <summary>
    /// 測定中に切り替えた系統・仕様は、途中のデータへ遡及適用せず
    /// 次回開始する測定の条件として扱います。
    /// </summary>
    public string PlanChangeTiming =>
        IsMeasurementActive ? "現在の測定へ反映しない" : "次回開始に反映";
    [ObservableProperty]
    private string evidencePath = "";
    /// <summary>
    /// The new path goes to the analysis service, and FindAssemblyFromInputCommand is asked to
    /// recheck whether it can run.
    /// </summary>
    partial void OnEvidencePathChanged(string value)
    {
        Analysis?.SetEvidencePath(value);
        ((IRelayCommand)FindAssemblyFromInputCommand).NotifyCanExecuteChanged();
    }

    /// <summary>
    /// selectedのテスト参照情報が指す場所を外部アプリとして開けるかどうかです。
    /// </summary>
    public bool CanOpenDesignFilePath => Uri.TryCreate(DesignFilePath, UriKind.Absolute, out _);
    [ObservableProperty]
    private string reportPath = "";

    /// <summary>
    /// The face properties below are computed from ReportPath, so each is notified here and the
    /// open command rechecks its state.
    /// </summary>
    partial void OnReportPathChanged(string value)
    {
        OnPropertyChanged(nameof(LatestFacePath));
        OnPropertyChanged(nameof(LatestFaceExists));
        OnPropertyChanged(nameof(HasVerificationFace));
        ((IRelayCommand)OpenLatestFaceCommand).NotifyCanExecuteChanged();
    }
    /// <summary>
    /// The path is resolved from the report path and the current measurement mode.
    /// </summary>
    public string? LatestFacePath => _phaseProfileCatalog.ResolveArtifactPath(ReportPath, MeasurementMode);
    public bool HasVerificationFace =>
        _phaseProfileCatalog.TryResolvePath(ReportPath, MeasurementMode, out _);
    /// <summary>
    /// Returns the same value as HasVerificationFace.
    /// </summary>
    public bool LatestFaceExists => HasVerificationFace;

    /// <summary>
    /// 接続中に自動抬升した顕在冷却能力の表示文。
    /// 自動採点、保存済み証跡、手動補正の計測値には混ぜず、
    /// 結果や機器ギャラリーで監査経路を読むための分離表示に使う。
    /// </summary>
    public string FitCapacityDisplay =>
        Analysis?.FitCapacityDisplay ?? PlantTestEvidenceAnalysisService.NoFitCapacityMessage;

    /// <summary>
    /// 自動抬升した冷却能力が、どの保存シグナル参照から復元されたかを示す表示文。
    /// </summary>
    public string FitCapacityLineageDisplay =>
        Analysis?.FitCapacityLineageDisplay ?? PlantTestEvidenceAnalysisService.NoFitCapacityMessage;
    /// <summary>
    /// False when no analysis service is attached.
    /// </summary>
    public bool IsCurrentEvidenceFacePath => Analysis?.IsCurrentFacePath ?? false;

    [ObservableProperty]
    private string operatorNote = "";
    [ObservableProperty]
    private string acceptanceProfileName = "";
    [ObservableProperty]
    private string evidenceIdentity = "";
    /// <summary>
    /// Starts as the Windows user name of the running process.
    /// </summary>
    [ObservableProperty]
    private string operatorName = Environment.UserName;
    [ObservableProperty]
    private string qualitySignatures = "";
    [ObservableProperty]
    private bool operatorAcknowledgement;
    /// <summary>
    /// MarkDecisionRecordedCommand rechecks whether it can run whenever this value changes.
    /// </summary>
    [ObservableProperty,
        NotifyCanExecuteChangedFor(nameof(MarkDecisionRecordedCommand))]
    private bool decisionRecorded;
    [ObservableProperty]
    private bool p1Acknowledgement;
    [ObservableProperty]
    private bool p2Acknowledgement;
    [ObservableProperty]
    private bool p3Acknowledgement;
    [ObservableProperty]
    private string legacyEvidenceWarning = "";
    [ObservableProperty]
    private bool hasLegacyEvidenceWarning;

    // PlantTestWorkspaceViewModel.ChangeHandlers.cs's own versions of the commands below; they use
    // _staging, PlantTestDesignSupport and ValidateDeviceReferences, which no file holds.
    /// <summary>Partially implements UseEnvironmentAcceptance.</summary>
    [RelayCommand]
    private void UseEnvironmentAcceptance()
        => ApplyStartupEnvironmentAcceptancePack();
    /// <summary>Partially implements EstimateBuildingFlows.</summary>
    [RelayCommand(CanExecute = nameof(CanEstimateBuildingFlows))]
    private void EstimateBuildingFlows()
    {
        // The demand is parsed in the current culture first, then with commas swapped for dots
        // under the invariant culture. Under en-US, "12,5" fails the first parse because
        // NumberStyles.Float has no thousands separator, and "12.5" then gives 12.5.
        if (double.TryParse(BuildingHeatDemand, NumberStyles.Float, CultureInfo.CurrentCulture, out var kw) ||
            double.TryParse(BuildingHeatDemand.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out kw))
        {
            // Both boundary temperatures are converted to kelvin before the flow is estimated from
            // the parsed demand.
            var flow = PlantTestDesignSupport.EstimateFlowLpm(
                kw,
                PlantTestDesignSupport.WaterCelsiusToKelvin(ParseC(MachineReturnTargetTemperature)),
                PlantTestDesignSupport.WaterCelsiusToKelvin(ParseC(BuildingSupplyTemperature)));
            // Stored with at most one decimal: 23.46 becomes "23.5" and 24.0 becomes "24".
            BuildingMachineFlowRate = flow.ToString("0.#", CultureInfo.InvariantCulture);
            BuildingFlowEstimate = $"Estimated {flow:0.#} L/min from the entered demand and boundary temperatures";
        }
        else
        {
            // An unparsable demand clears only the estimate text and leaves
            // BuildingMachineFlowRate as it was.
            BuildingFlowEstimate = "";
        }
    }
    /// <summary>Partially implements ReviewSystemDesign.</summary>
    [RelayCommand]
    private void ReviewSystemDesign() => EditSystemDesign();
    /// <summary>Partially implements CalculateDesign.</summary>
    [RelayCommand]
    private void CalculateDesign()
    {
        var entry = PlantTestDesignSupport.BuildingFromInputs(BuildingHeatDemand, BuildingName, BuildingModelId, BuildingSupplyTemperature, BuildingReturnTemperature, BuildingPumpPower, BuildingFlowVelocity, BuildingFlowTemperature, BuildingMachineFlowRate, BuildingIndoorTemperature, BuildingOutdoorTemperature, BuildingAreaM2, BuildingHeatLossWPerM2K, BuildingVentilationRateLpsM2, UseMachineReturnSettings, MachineReturnTargetTemperature, StableTimeMinutes);
        var machine = PlantTestDesignSupport.MachineFromInputs(MachineHeatDemand, MachineName, MachineModelId);
        var component = PlantTestDesignSupport.ComponentFromInputs(MachineHeatDemand, LoopName, ComponentType);
        // Only entries with a ModelId above zero count as device references to validate.
        var references = new[] { entry, machine, component }.Where(item => item.ModelId > 0).ToList();
        // If validation fails, the method returns before calculating, so EditableDesignResult
        // keeps its earlier value.
        if (references.Count > 0 && !ValidateDeviceReferences(references))
        {
            return;
        }
        // The result is only held for editing and marked pending. StageCalculatedDesign is what
        // applies it to the staged plan.
        EditableDesignResult = DesignCalculator.Calculate(_staging.Plan.Design, entry, machine, component);
        ShowDiagnostics = true;
        OnPropertyChanged(nameof(BuildingStabilityEstimate));
        _staging.MarkDesignPending();
        Status = "Solved. Apply the result to review and use it, then validate or start the test.";
        Save();
    }

    /// <summary>Partially implements StageCalculatedDesign.</summary>
    [RelayCommand]
    private void StageCalculatedDesign()
    {
        // Nothing to stage until CalculateDesign has produced a result.
        if (EditableDesignResult == null)
        {
            return;
        }

        // ApplyDesign reports whether the design was applied. A result that was not applied leaves
        // the staged plan and the current tab unchanged.
        var state = _staging.ApplyDesign(EditableDesignResult);
        if (!state.DesignApplied)
        {
            // A failed result is never staged as acceptable settings; the user stays
            // on the setup tab with the current staged plan intact.
            Status = "The calculation did not converge and its result was not applied. Review the inputs and calculate again.";
            // Diagnostics are joined with spaces and added to the status only when they contain
            // text.
            var diagnostics = string.Join(" ", EditableDesignResult.Diagnostics);
            if (!string.IsNullOrWhiteSpace(diagnostics))
            {
                Status += $" {diagnostics}";
            }
            return;
        }

        // The input fields are reloaded from the staged plan before switching to Setup, so the tab
        // shows what was applied.
        ApplySetupPlanToFields(_staging.Plan);
        CurrentWorkspaceTab = PlantTestSection.Setup;
        // With engineering access, the message comes from the text lookup with the English
        // fallback. Without it, the same English text is used directly.
        Status = HasEngineeringAccess
            ? Text("PlantTest_Status_SettingsReturnedToReview", "Settings returned to review. The run is paused until settings are applied.")
            : "Settings returned to review. The run is paused until settings are applied.";
        Save();
    }
    /// <summary>Partially implements OpenPlan.</summary>
    [RelayCommand]
    private void OpenPlan()
    {
        // The navigation service can refuse the move, for example to keep unsaved work, and then
        // nothing changes.
        if (!_navigationService.RequestNavigation(PlantTestSection.Setup, "PlantTestWorkspaceViewModel"))
        {
            return;
        }

        Navigate(PlantTestSection.Setup);
        Status = Text("PlantTest_Status_Opened", "Opened saved plant plan.");
    }
    /// <summary>Partially implements SavePlan.</summary>
    [RelayCommand]
    private void SavePlan()
    {
        ApplyPlanToStagedState();
        Status = Text("PlantTest_Status_Saved", "Plant plan saved.");
    }

    /// <summary>Partially implements ExportPlan.</summary>
    [RelayCommand]
    private void ExportPlan()
    {
        // The status reports the store's default path. Here the plan itself is written through
        // ApplyPlanToStagedState.
        var path = PlantTestPlanStore.DefaultPath;
        ApplyPlanToStagedState();
        Status = $"Exported plant plan: {path}";
    }

    /// <summary>Partially implements ValidatePlan.</summary>
    [RelayCommand]
    private void ValidatePlan()
    {
        // The summary is set after the plan is staged, whatever the staging found.
        ApplyPlanToStagedState();
        ValidationSummary = "Settings validated: unit limits, sensor limits and runtime minimums are clear.";
    }
    /// <summary>Partially implements AddPhase.</summary>
    [RelayCommand]
    private void AddPhase()
    {
        // The new phase copies the selected phase, or the last one if none is selected. With no
        // phases at all, nothing is added.
        var source = SelectedPhase ?? Phases.LastOrDefault();
        if (source == null)
        {
            return;
        }
        // For a source named "Cool", the name "Cool 2" is passed through UniqueName before use.
        Phases.Add(new PlantTestPhaseItem(UniqueName($"{source.Name} 2"), source.SupplyTemperatureC, source.FlowPercent, source.DurationMinutes, source.MaximumTemperatureRampCPerMinute));
        SelectedPhase = Phases[^1];
    }

    /// <summary>
    /// Removes a phase without orphaning criteria that still target its name. Orphans would
    /// evaluate against a phase that no longer exists, so the user is told and nothing is
    /// removed until those criteria are retargeted. Also keeps at least one phase, because
    /// the settings tab and criteria assume a non-empty list.
    /// </summary>
    /// <param name="phase">The phase to remove.</param>
    [RelayCommand]
    private void RemovePhase(PlantTestPhaseItem? phase)
    {
        if (phase != null)
        {
            if (Phases.Count <= 1)
            {
                Status = Text("PlantTest_Status_CannotRemoveLastPhase", "A plant test must keep at least one phase.");
                return;
            }
            // Names match ordinally, so a criterion targeting "warmup" does not block removing a
            // phase named "Warmup".
            var referenced = Criteria.Where(criterion => string.Equals(criterion.TargetPhase, phase.Name, StringComparison.Ordinal)).ToList();
            if (referenced.Count > 0)
            {
                // {0} takes the phase name and {1} the number of criteria still pointing at it.
                Status = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    Text("PlantTest_Status_PhaseStillReferenced", "Phase “{0}” is still used by {1} acceptance criterion/criteria; retarget or remove those criteria first."),
                    phase.Name,
                    referenced.Count);
                return;
            }
            Phases.Remove(phase);
            // If the removed phase was selected, the selection moves to the first remaining phase.
            if (SelectedPhase == phase)
            {
                SelectedPhase = Phases.FirstOrDefault();
            }
        }
    }
    /// <summary>Partially implements AddCriterion.</summary>
    [RelayCommand]
    private void AddCriterion()
    {
        // The new criterion gets a unique name and the current evaluation scope, and is selected
        // at once.
        Criteria.Add(new PlantTestCriterionItem(UniqueName(Text("PlantTest_CriterionNewName", "Criterion")), SelectedEvaluationScope));
        SelectedCriterion = Criteria[^1];
    }
    /// <summary>Partially implements RemoveCriterion.</summary>
    [RelayCommand]
    private void RemoveCriterion(PlantTestCriterionItem? criterion)
    {
        // A null argument does nothing. Removing the selected criterion moves the selection to the
        // first remaining one, or to null.
        if (criterion != null)
        {
            Criteria.Remove(criterion);
            if (SelectedCriterion == criterion)
            {
                SelectedCriterion = Criteria.FirstOrDefault();
            }
        }
    }
    /// <summary>Partially implements StartRun.</summary>
    [RelayCommand]
    private void StartRun()
    {
        // Every start builds a fresh runner from ToPlan with RunProgress as its progress reporter.
        // Criteria and connection state then come from this new instance.
        _runner = new PlantTestRunner(ToPlan(), progressReporter: RunProgress);
        // The auto-acceptance objective is set before Resume starts the runner's clock.
        _runner.SetAutoAcceptanceObjective(AutomaticAcceptanceSetAbsoluteError);
        _runner.Resume(DateTime.UtcNow);
        SaveTimer?.Stop();
        StatusTimer?.Stop();
        TrendRefreshTimer?.Stop();
        PhaseCalculationBlocked = false;
        TrendHistoryHeader = null;
        _stateCheckpointService.CaptureSystemState();
        CommandManager.InvalidateRequerySuggested();
        Status = Text("PlantTest_Status_Started", "Plant test started. Keep the installation visible and record the report only after the run completes.");
        // Clearing these paths also runs their change handlers, which reset the analysis evidence
        // path and recheck the face command.
        EvidencePath = ""; ReportPath = ""; _autoHistoryLoaded = false;
        _reportSnapshot = null;
        // RunAsync is started without waiting, so this command returns while the run continues in
        // the background.
        _ = RunAsync(_runner);
    }
    /// <summary>Partially implements PauseRun.</summary>
    [RelayCommand]
    private void PauseRun()
    {
        // The runner call is null-conditional, and state is captured before the timers stop.
        _runner?.Pause(); _stateCheckpointService.CaptureSystemState(); SaveTimer?.Stop(); StatusTimer?.Stop(); TrendRefreshTimer?.Stop(); CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Partially implements ResumeRun.</summary>
    [RelayCommand]
    private void ResumeRun()
    {
        // Resuming is refused while a worker is still running, so two RunAsync loops never share
        // one runner.
        if (!CanResume || _runner == null || _worker is { IsCompleted: false })
        {
            return;
        }

        PhaseCalculationBlocked = false;
        TrendHistoryHeader = null;
        _runner.Resume(DateTime.UtcNow);
        // The trend counters and buffers are reset so the resumed segment starts from empty
        // displays at the new start time.
        _expectedTrendSamples = 0; _expectedTrendStartUtc = DateTime.UtcNow; _displayTrendSamples = default!; _displayTrendSignals = []; _liveTrendDisplay = [];
        // Timers resume only after the runner has resumed, so their first ticks see a running
        // test.
        SaveTimer?.Resume(); StatusTimer?.Resume(); TrendRefreshTimer?.Resume(); _stateCheckpointService.CaptureSystemState();
        CommandManager.InvalidateRequerySuggested();
        _ = RunAsync(_runner);
    }

    /// <summary>Partially implements StopRun.</summary>
    [RelayCommand]
    private void StopRun()
    {
        if (_runner == null)
        {
            return;
        }
        // While the worker is still running, the runner is only told to stop, and the command
        // returns without finalizing the run.
        if (_worker is { IsCompleted: false })
        {
            _runner.Stop();
            StatusTimer?.Stop();
            Status = Text("PlantTest_Status_Stopping", "Stopping plant test…");
            CommandManager.InvalidateRequerySuggested();
            return;
        }
        // With the worker finished, the run is stopped and finalized, but only if it is not
        // already reviewable. A reviewable run is left as it is.
        if (!CanReview)
        {
            _runner.Stop();
            _ = FinalizeRunAsync(_runner);
        }
    }
}
