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
    public PlantTestWorkspaceViewModel()
        : this(assemblyCatalog: null, preview: null, analysis: null)
    {
    }
    /// <summary>
    /// Every service is optional; each use below goes through a null check or ?., so the workspace
    /// can be built with none of them.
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
        // The runner has to exist before any property setter below runs, because IsConnected,
        // HasActiveTest, Criteria and ConnectionStatus all read straight from it.
        _runner = new PlantTestRunner(
            new PlantTestDesignEvaluationService(),
            _equipmentCatalog.DefaultCanonicalPath);
        TelteRex.Models.PlantTestAcceptanceProfile profile = TelteRex.Models.PlantTestAcceptanceProfile.CreateDefault();
        _runner.ApplyEvidenceCriteria(profile);
        AcceptanceProfileName = "フィールド現地調整の比較確認";
        EvidenceIdentity = "";
        OperatorNote = "";
        // _loadingPlan is held true only while OperatorAcknowledgement is reset, so change
        // handlers that check the flag skip plan validation during this one assignment.
        _loadingPlan = true;
        OperatorAcknowledgement = false;
        _loadingPlan = false;
        // The evaporator, condenser, flow and rating-basis profiles are applied with updatePower
        // false. The capacity and building are then worked out once, from the final rating basis,
        // just below.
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
        // The calculated capacity is written back before CurrentBuilding is set. Setting
        // FullLoadCapacityKw also runs RefreshBuildingFromMachineDesign through its change
        // handler.
        FullLoadCapacityKw = capacityKw;
        CurrentBuilding = _machineDesign.ApplyCapacityToBuilding(
            RatingBasis,
            capacityKw,
            cop,
            SelectedEvaporatorType,
            EvaporatorEnteringCelsius,
            EvaporatorLeavingCelsius,
            EvaporatorFlowKgPerSecond);
        // Ambient is 35.0 °C for ES1-NORMAL-COOLING and 32.0 °C for any other basis.
        AmbientCelsius = RatingBasis == "ES1-NORMAL-COOLING" ? 35.0 : 32.0;
        // The load source is 20.0 °C for ES1-NORMAL-COOLING, 21.0 °C for ES1-HIGH-LIFT-BIAS and
        // 15.0 °C for anything else.
        AssemblyLoadSourceCelsius = RatingBasis == "ES1-NORMAL-COOLING" ? 20.0 : RatingBasis == "ES1-HIGH-LIFT-BIAS" ? 21.0 : 15.0;
        Analysis?.SetWorkingDirectory(WorkingDirectory);
        // The plan is validated before checkpoints are loaded, and calibration is refreshed last,
        // with scheduleLookup false so no lookup is scheduled during construction.
        ValidatePlan();
        LoadPersistedCheckpoints();
        RefreshCalibrationState(scheduleLookup: false);
    }
    public PlantTestSetupCatalog PresetCatalog => _presetCatalog;
    public PlantTestEquipmentCatalog EquipmentCatalog => _equipmentCatalog;
    public PlantTestAssemblyCatalog? AssemblyCatalog => _assemblyCatalog;
    public PlantTestReliabilityCatalog ReliabilityCatalog => _reliabilityCatalog;
    public IReadOnlyList<PlantTestStageOption> Stages => _stages;
    private PlantTestPhaseProfile SelectedPhaseProfile => _phaseProfileCatalog.Get(SelectedStageIndex);
    public int StageCount => _stages.Count;
    /// <summary>
    /// The connection state lives in the runner, and this property never stores it. Setting the
    /// value it already has does nothing.
    /// </summary>
    public bool IsConnected
    {
        get => _runner.LiveConnected;
        set
        {
            if (value == _runner.LiveConnected)
            {
                return;
            }
            if (value)
            {
                Connect();
                return;
            }

            // On disconnect, the summary stage order is restored before the runtime is torn down.
            RestoreSummaryStageOrder();
            DisconnectRuntime();
        }
    }
    public string ConnectionStatus => _runner.ConnectionStatus;
    public bool HasActiveTest => _runner.HasActiveTest;
    /// <summary>
    /// Analysis.StrictNamingEnabled follows this flag, but only when an analysis service is
    /// present. A service attached later does not pick up the current value here.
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
    public IList<TelteRex.Models.PlantTestAcceptanceCriterion> Criteria => _runner.Criteria;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanOpenDesignFilePath))] private string designFilePath = "";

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
    /// <summary>
    /// マシン定格の入口判定に使う、前段条件の評価状態（1=成立 / 0=不成立。4=不明）。
    /// 計算整定員を切替えるものではなく、前段条件と受入評価を色で結ぶ目印にだけ使う。
    /// </summary>
    [ObservableProperty]
    private int selectedOperatingConditionIndex;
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
    /// <summary>
    /// 測定中に切り替えた系統・仕様は、途中のデータへ遡及適用せず
    /// 次回開始する測定の条件として扱います。
    /// </summary>
    public string PlanChangeTiming =>
        IsMeasurementActive ? "現在の測定へ反映しない" : "次回開始に反映";

    /// <summary>
    /// selectedのテスト参照情報が指す場所を外部アプリとして開けるかどうかです。
    /// </summary>
    public bool CanOpenDesignFilePath => Uri.TryCreate(DesignFilePath, UriKind.Absolute, out _);
    public string? LatestFacePath => _phaseProfileCatalog.ResolveArtifactPath(ReportPath, MeasurementMode);
    public bool HasVerificationFace =>
        _phaseProfileCatalog.TryResolvePath(ReportPath, MeasurementMode, out _);
    /// <summary>
    /// LatestFaceExists returns the same value as HasVerificationFace.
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
    public bool IsCurrentEvidenceFacePath => Analysis?.IsCurrentFacePath ?? false;

    [ObservableProperty]
    private string operatorNote = "";
    [ObservableProperty]
    private string acceptanceProfileName = "";
    [ObservableProperty]
    private string evidenceIdentity = "";
    /// <summary>
    /// This defaults to the signed-in Windows user name and can be edited before sign-off.
    /// </summary>
    [ObservableProperty]
    private string operatorName = Environment.UserName;
    [ObservableProperty]
    private string qualitySignatures = "";
    [ObservableProperty]
    private bool operatorAcknowledgement;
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
}
