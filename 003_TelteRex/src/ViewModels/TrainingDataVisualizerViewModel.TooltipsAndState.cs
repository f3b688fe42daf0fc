/*
 * Adds the parts of the training-data visualizer view model that build tooltip text, step between
 * compressor states, and keep the behavior selection in sync. The selection covers compressor
 * type, model, refrigerant and lift mode. The tooltips are computed on each read from resource
 * strings and the current behavior paths, so NotifyBehaviorScopePropertiesChanged must raise them
 * again whenever their inputs move. Selection changes run under _suppressBehaviorSelectionRefresh,
 * so the model and refrigerant lists can be rebuilt without a data reload for every property set.
 * After that, behavior data is loaded once. The constructor follows the same order: it initializes
 * the selection under suppression, then refreshes the behavior data.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace TelteRex.ViewModels;

public partial class TrainingDataVisualizerViewModel : ViewModelBase
{
    /// <summary>
    /// Joins labelled sections with blank lines between them, each written as "label:" on one line
    /// and the value below it. Each GetResourceString call passes a resource key and English
    /// default text. Values such as BehaviorIdentityDisplay are read at get time, so the text only
    /// changes in the UI when ImportLogsTooltip is raised again.
    /// </summary>
    public string ImportLogsTooltip =>
        GetResourceString("SimPage_ImportLogsTooltipIntro", "Import Logs imports the CSV files you select into the active editor target.") +
        "\n\n" +
        GetResourceString("Common_SelectedCompressor", "Selected compressor") + ":\n" +
        BehaviorIdentityDisplay +
        "\n\n" +
        GetResourceString("Compressor_SelectedBehaviorTooltipSource", "Behavior source") + ":\n" +
        BehaviorTableSourceModeDisplayName +
        "\n\n" +
        GetResourceString("SimPage_DialogStartsIn", "Dialog starts in") + ":\n" +
        Services.ConfigPaths.Dir +
        "\n\n" +
        GetResourceFormat("SimPage_RecommendedSourceFilesFormat", "Recommended {0} source files", SelectedCompressorType) + ":\n" +
        BuildExpectedImportFileList() +
        "\n\n" +
        GetResourceString("SimPage_ImportedPointsSavedTo", "Imported points are saved to") + ":\n" +
        BehaviorTableSavePath +
        "\n\n" +
        GetResourceString("SimPage_ImportLogsTooltipFallbackNote", "Imported points create or replace the behavior table shown in Save target.");

    /// <summary>
    /// Shows BehaviorTablePath, the table that is currently loaded. The save and restore tooltips
    /// show BehaviorTableSavePath instead, and the two paths can differ.
    /// </summary>
    public string RefreshBehaviorTooltip =>
        $"{GetResourceString("SimPage_RefreshBehaviorTooltipIntro", "Reloads the behavior table for")}:\n" +
        BehaviorIdentityDisplay +
        $"\n\n{GetResourceString("SimPage_CurrentLoadedTable", "Current loaded table")}:\n" +
        BehaviorTablePath;

    /// <summary>
    /// The closing paragraph depends on IsGlobalFallbackEditTarget: it says either that the global
    /// fallback table will be updated or that the selected model's table will be.
    /// </summary>
    public string SaveChangesTooltip =>
        $"{GetResourceString("SimPage_SaveChangesTooltipIntro", "Saves curve edits to the active behavior table")}:\n" +
        BehaviorIdentityDisplay +
        $"\n\n{GetResourceString("Compressor_SelectedBehaviorTooltipSource", "Behavior source")}:\n" +
        BehaviorTableSourceModeDisplayName +
        $"\n\n{GetResourceString("SimPage_SaveTarget", "Save target")}:\n" +
        BehaviorTableSavePath +
        "\n\n" +
        (IsGlobalFallbackEditTarget
            ? GetResourceString("SimPage_SaveChangesTooltipNoGlobalFallbackUpdate", "This updates the global fallback table shown in Save target.")
            : GetResourceString("SimPage_SaveChangesTooltipUpdateSelectedModel", "This updates the selected compressor model behavior-table.json."));

    /// <summary>
    /// The restore source shown here is BehaviorTableSavePath, not the loaded path, because
    /// restoring reloads from the save location.
    /// </summary>
    public string RestoreSavedBehaviorTooltip =>
        $"{GetResourceString("SimPage_RestoreSavedBehaviorTooltipIntro", "Restores the saved behavior table for")}:\n" +
        BehaviorIdentityDisplay +
        $"\n\n{GetResourceString("Compressor_SelectedBehaviorTooltipSource", "Behavior source")}:\n" +
        BehaviorTableSourceModeDisplayName +
        $"\n\n{GetResourceString("SimPage_RestoreSource", "Restore source")}:\n" +
        BehaviorTableSavePath +
        "\n\n" +
        GetResourceString("SimPage_RestoreSavedBehaviorTooltipDiscardUnsaved", "This reloads the behavior table shown in Restore source and discards unsaved curve, event, and scenario-limit edits.") +
        "\n\n" +
        GetResourceString("SimPage_RestoreSavedBehaviorTooltipPushLimits", "Saved limit overrides are pushed back to the live runtime when the matching alarm/fault limit is available.");

    /// <summary>
    /// Has the same layout as RefreshBehaviorTooltip but uses the "Loaded table" label.
    /// </summary>
    public string DiscardChangesTooltip =>
        $"{GetResourceString("SimPage_DiscardChangesTooltipIntro", "Reloads the selected behavior table and discards unsaved editor changes")}:\n" +
        BehaviorIdentityDisplay +
        $"\n\n{GetResourceString("SimPage_LoadedTable", "Loaded table")}:\n" +
        BehaviorTablePath;

    /// <summary>
    /// Puts the loaded path and the save path side by side, so a mismatch between them can be seen
    /// from the status text.
    /// </summary>
    public string BehaviorTableStatusTooltip =>
        $"{GetResourceString("SimPage_LoadedTable", "Loaded table")}:\n{BehaviorTablePath}" +
        $"\n\n{GetResourceString("SimPage_SaveTarget", "Save target")}:\n{BehaviorTableSavePath}" +
        "\n\n" +
        GetResourceString("SimPage_LoadedTableTooltipFallbackNote", "Loaded table and Save target show the active behavior table path.");

    /// <summary>
    /// Both tooltips are rebuilt on every read from the current SelectedState or SelectedVariable,
    /// and both are raised in NotifyBehaviorScopePropertiesChanged.
    /// </summary>
    public string SelectedStateTooltip => BuildStateTooltip(SelectedState);
    public string SelectedBehaviorPointTooltip => BuildBehaviorPointTooltip(SelectedVariable);

    /// <summary>
    /// Uses an ordinal, case-sensitive comparison with "VT". Any other value, a lowercase "vt"
    /// included, yields the seven-entry list. A new array is built on each read, and both lists end
    /// with CompressorStatus.
    /// </summary>
    public IEnumerable<string> FaultBitOptions => SelectedCompressorType == "VT"
        ? new[]
        {
            "VtTFault1",
            "VtTFault2",
            "VtTFault3",
            "VtVfdFault1Low",
            "VtVfdFault1High",
            "VtVfdFault2Low",
            "VtVfdFault2High",
            "VtBearingFault",
            "VTWarning1",
            "VTWarning2",
            "VTWarning3",
            "CompressorStatus"
        }
        : new[] { "FaultWord1", "BearingFaults", "MotorFaults", "SensorFaults", "CCAlarms", "SensorAlarms", "CompressorStatus" };

    /// <summary>
    /// These flags are derived from the same resolvers that the navigation commands use, so a
    /// button is enabled exactly when its command would change SelectedState.
    /// </summary>
    public bool CanNavigateStateLeft => ResolvePreviousState(SelectedState) is not null;
    public bool CanNavigateStateRight => ResolveNextState(SelectedState) is not null;
    /// <summary>
    /// Returns an empty string when there is no neighbouring state. Otherwise it prefixes "Show "
    /// to the name from FormatStateName, so POWER_INTERRUPTING is shown as Power Loss.
    /// </summary>
    public string NavigateStateLeftTooltip
    {
        get
        {
            var previousState = ResolvePreviousState(SelectedState);
            return previousState is null ? string.Empty : "Show " + FormatStateName(previousState);
        }
    }
    public string NavigateStateRightTooltip
    {
        get
        {
            var nextState = ResolveNextState(SelectedState);
            return nextState is null ? string.Empty : "Show " + FormatStateName(nextState);
        }
    }

    // --- Training data ---

    private readonly Services.CompressorConfigurationUiService _configurationUiService = new();
    private readonly Services.CompressorModelProfileService _modelProfileService = new();
    private readonly Services.CompressorBehaviorTableResolver _behaviorTableResolver = new();
    /// <summary>
    /// Default selection before the constructor runs. InitializeBehaviorSelection keeps TTS300 only
    /// if the configuration service lists it for TT; otherwise the default model replaces it.
    /// </summary>
    [ObservableProperty] private string _selectedCompressorType = "TT";
    [ObservableProperty] private string _selectedModel = "TTS300";
    [ObservableProperty] private CompressorLiftMode _selectedLiftMode = CompressorLiftMode.Standard;
    [ObservableProperty] private string _selectedState = "RUNNING";
    [ObservableProperty] private string _selectedVariable = "ActualSpeedRPM";
    [ObservableProperty] private bool _showSyntheticComparison = true;
    [ObservableProperty] private string _dataQuality = "Unknown";
    [ObservableProperty] private Brush _dataQualityBrush = Brushes.Gray;
    [ObservableProperty] private string _dataSummary = string.Empty;
    [ObservableProperty] private string _xAxisLabel = "Time in State (s)";
    [ObservableProperty] private string _yAxisLabel = "Value";
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private double _chartCanvasWidth = 840d;
    [ObservableProperty] private double _chartCanvasHeight = 320d;
    [ObservableProperty] private string _anchorDragPopupText = string.Empty;
    [ObservableProperty] private double _anchorDragPopupLeft = 70d;
    [ObservableProperty] private double _anchorDragPopupTop = 20d;
    [ObservableProperty] private string _chartHoverText = string.Empty;
    [ObservableProperty] private double _chartHoverX = 70d;
    [ObservableProperty] private double _chartHoverY = 280d;
    [ObservableProperty] private double _chartHoverDotLeft = 66d;
    [ObservableProperty] private double _chartHoverDotTop = 276d;
    [ObservableProperty] private double _chartHoverLabelLeft = 82d;
    [ObservableProperty] private double _chartHoverLabelTop = 24d;
    [ObservableProperty] private System.Windows.Media.PointCollection _linePoints = new();
    [ObservableProperty] private System.Windows.Media.PointCollection _syntheticLinePoints = new();
    [ObservableProperty] private System.Windows.Media.PointCollection _actualSpeedLinePoints = new();
    [ObservableProperty] private System.Windows.Media.PointCollection _surgeLinePoints = new();
    [ObservableProperty] private System.Windows.Media.PointCollection _chokeLinePoints = new();
    [ObservableProperty] private System.Windows.Media.PointCollection _actualPowerLinePoints = new();
    [ObservableProperty] private System.Windows.Media.PointCollection _requestedPowerLinePoints = new();
    [ObservableProperty] private System.Windows.Media.PointCollection _anchorSplinePoints = new();

    // Prev/Next transition info — placed relative to the previous and next real data points
    [ObservableProperty] private string _prevTransitionInfo = string.Empty;
    [ObservableProperty] private string _nextTransitionInfo = string.Empty;

    // Behavior table and model profile status
    [ObservableProperty] private string _behaviorTableStatus = string.Empty;
    /// <summary>
    /// The loaded path and the save path are separate fields, and the tooltips above show them side
    /// by side.
    /// </summary>
    [ObservableProperty] private string _behaviorTablePath = string.Empty;
    [ObservableProperty] private string _behaviorTableSavePath = string.Empty;
    [ObservableProperty] private bool _isBehaviorTableFallback = true;
    [ObservableProperty] private string _modelProfileStatus = string.Empty;
    [ObservableProperty] private string _modelProfilePath = string.Empty;
    [ObservableProperty] private bool _isModelProfileFallback = true;
    [ObservableProperty] private bool _isEngineeringTuningEnabled = true;
    /// <summary>
    /// Default length of the time axis for time-based states. RescaleTimeBasedAnchorEdits maps
    /// anchors onto a new duration, with a floor of 1 second.
    /// </summary>
    [ObservableProperty] private double _stateDurationSeconds = 15d;
    [ObservableProperty] private bool _yAxisAutoScale = true;
    [ObservableProperty] private double _yAxisMaxOverride = 30000d;

    /// <summary>
    /// These collections are get-only and are created once, so their bindings stay attached;
    /// updates must change the contents rather than replace the collection.
    /// </summary>
    public ObservableCollection<ChartDataPoint> DataPoints { get; } = new();
    public ObservableCollection<ChartGridLine> GridLines { get; } = new();
    public ObservableCollection<LimitLine> LimitLines { get; } = new();
    public ObservableCollection<SuperheatTemperatureLimitCurve> SuperheatTemperatureLimitCurves { get; } = new();
    public ObservableCollection<SuperheatTemperatureLimitMarker> SuperheatTemperatureLimitMarkers { get; } = new();
    public ObservableCollection<ChartAxisLabel> XAxisLabels { get; } = new();
    public ObservableCollection<ChartAxisLabel> YAxisLabels { get; } = new();
    public ObservableCollection<EditableDataPoint> EditablePoints { get; } = new();
    public ObservableCollection<AnchorPoint> AnchorPoints { get; } = new();
    public ObservableCollection<TransitionMarker> TransitionMarkers { get; } = new();
    public ObservableCollection<TransitionBand> TransitionBands { get; } = new();
    public ObservableCollection<FaultEventMarker> FaultEvents { get; } = new();
    public ObservableCollection<StatusEventMarker> StatusEvents { get; } = new();
    public ObservableCollection<VtCapacityStatusMarker> VtCapacityStatusEvents { get; } = new();
    public ObservableCollection<GanttRow> GanttRows { get; } = new();
    [ObservableProperty] private bool _trainedModelExpanded = true;
    [ObservableProperty] private bool _anchorEditorExpanded = true;
    [ObservableProperty] private bool _vtCapacityStatusInjectorExpanded = true;

    [ObservableProperty] private bool _fullVariableViewExpanded = true;

    // Full View mode
    public ObservableCollection<StateVariablePanel> FullVariableStates { get; } = new();
    public ObservableCollection<StateStatusItem> AllStateStatuses { get; } = new();

    // Dropdown options
    public ObservableCollection<string> CompressorTypes { get; } = new() { "TT", "VT" };
    /// <summary>
    /// Rebuilt by UpdateBehaviorSelectionForCompressorType. SelectBehaviorIdentity may also add a
    /// model that the configuration service did not list.
    /// </summary>
    public ObservableCollection<string> AvailableModels { get; } = new();

    /// <summary>Refrigerants filtered by the current compressor family + model
    /// through <see cref="Services.CompressorConfigurationUiService"/>.</summary>
    public ObservableCollection<Services.RefrigerantProperties.RefrigerantType> AvailableRefrigerants { get; } = new();
    
    /// <summary>
    /// SelectBehaviorIdentity only applies the lift mode when the compressor type is TT.
    /// </summary>
    public ObservableCollection<CompressorLiftMode> LiftModeOptions { get; } = new()
    {
        CompressorLiftMode.Standard,
        CompressorLiftMode.LowLift
    };
    /// <summary>
    /// Listed in the same order as the ResolveNextState chain, from IDLE through to STOPPING.
    /// </summary>
    public ObservableCollection<string> StateOptions { get; } = new() { "IDLE", "STARTING", "RUNNING", "FAULT", "POWER_INTERRUPTING", "STOPPING" };

    // Catalog-driven variable options.
    public ObservableCollection<VariableStatusItem> VariableOptions { get; } = _chartMetadata.CreateVariableStatusItems();

    // Custom limit values — overrides defaults (keyed by variable, compressor type and the limit's
    // index in the registry list, which keeps multiple limits of one variable distinct).
    private readonly Dictionary<(string variable, string compressorType, int index), double> _customLimitValues = new();

    // Limits edited through the currently loaded scenario's overrides.
    private readonly HashSet<(string variable, string compressorType, int index)> _scenarioLimitOverrideKeys = new();

    // Limits edited against the live runtime during the current editing session.
    private readonly HashSet<(string variable, string compressorType, int index)> _liveRuntimeLimitEditKeys = new();

    private List<StateDataPoint> _currentPts = new();

    // Separate Y values for prev/next transition info
    private double _prevTransitionDataY = double.NaN;
    private double _prevTransitionDataYAlt = double.NaN;
    private double _nextTransitionDataY = double.NaN;
    private double _nextTransitionDataYAlt = double.NaN;
    
    // Display names (for UI)
    private string _prevStateName = string.Empty;
    private string _nextStateName = string.Empty;

    // Spline state
    private readonly List<SplineSegment> _splineSegments = new();

    [ObservableProperty] private double _statusBitTimelineCanvasWidth = 858;

    // DSH Auto-Tuning output
    [ObservableProperty] private string _dshTuningMarginText = "2.0";
    [ObservableProperty] private string _dshTuningSummary = "";

    // Calculated-current waveform preview (generated from parameters, not from loaded data)
    [ObservableProperty] private System.Windows.Media.Geometry _calculatedCurrentGeometry = System.Windows.Media.Geometry.Empty;

    // Electrical consistency
    [ObservableProperty] private string _electricalConsistencySummary = "";
    public ObservableCollection<ElectricalStateCheck> ElectricalStateChecks { get; } = new();

    /// <summary>
    /// Suppression is held while the selection is initialized, so rebuilding the model and
    /// refrigerant lists does not trigger reloads. The single RefreshBehaviorData call then loads
    /// the data.
    /// </summary>
    public TrainingDataVisualizerViewModel()
    {
        InitializeBehaviorSelection();
        RefreshBehaviorData(false);
    }

    /// <summary>
    /// Only runs when anchors have been edited and spline segments exist. The flag is cleared after
    /// the curve is applied, so calling this twice applies the curve once; if the apply step
    /// throws, the flag stays set.
    /// </summary>
    private void PreservePendingCurve()
    {
        if (!_hasEditedAnchors || _splineSegments.Count == 0) return;
        ApplySyntheticToCurrentContext();
        _hasEditedAnchors = false;
    }

    /// <summary>
    /// Anchors are only marked for preservation in anchor-edit mode with at least two anchors. With
    /// fewer, RefreshChart runs without the preservation flag.
    /// </summary>
    private void RefreshChartPreservingAnchorEdits()
    {
        _preserveAnchorsOnRefresh = AnchorEditMode && AnchorPoints.Count >= 2;
        RefreshChart();
    }

    /// <summary>
    /// Maps each anchor's DataX proportionally from the old range [_xMin, _xMax] onto [0,
    /// max(newDuration, 1)]. For example, with an old range of 0–15 s, an anchor at 7.5 s gives t =
    /// 0.5, and a new duration of 30 moves it to 15 s. Anchors outside the old range are clamped to
    /// its ends. The guard on _xMax &lt;= _xMin prevents dividing by a zero or negative span.
    /// </summary>
    private void RescaleTimeBasedAnchorEdits(double newDurationSeconds)
    {
        if (!AnchorEditMode || AnchorPoints.Count < 2 || _xMax <= _xMin) return;

        const double anchorTimeMin = 0d;
        var anchorTimeMax = Math.Max(newDurationSeconds, 1d);
        var oldTimeSpan = _xMax - _xMin;
        var newTimeSpan = anchorTimeMax - anchorTimeMin;
        foreach (var anchor in AnchorPoints)
        {
            var t = Math.Clamp((anchor.DataX - _xMin) / oldTimeSpan, 0d, 1d);
            anchor.DataX = anchorTimeMin + t * newTimeSpan;
        }
    }

    /// <summary>
    /// Clearing the flag inside finally ensures an exception during setup cannot leave later
    /// selection changes suppressed.
    /// </summary>
    private void InitializeBehaviorSelection()
    {
        _suppressBehaviorSelectionRefresh = true;
        try
        {
            UpdateBehaviorSelectionForCompressorType();
            RefreshBehaviorSelectionProperties();
        }
        finally
        {
            _suppressBehaviorSelectionRefresh = false;
        }
    }

    // --- Commands ---

    [RelayCommand]
    private void NavigateStateLeft()
    {
        // Does nothing at the ends of the chain, where the resolver returns null.
        var previousState = ResolvePreviousState(SelectedState);
        if (previousState is not null) SelectedState = previousState;
    }

    /// <summary>
    /// The toolkit generates NavigateStateRightCommand from this method, just as it does
    /// NavigateStateLeftCommand for the method above.
    /// </summary>
    [RelayCommand]
    private void NavigateStateRight()
    {
        var nextState = ResolveNextState(SelectedState);
        if (nextState is not null) SelectedState = nextState;
    }

    /// <summary>
    /// The four navigation properties are computed, so they must be raised explicitly whenever
    /// SelectedState changes, or the buttons and tooltips keep stale values.
    /// </summary>
    private void NotifyStateNavigationChanged()
    {
        OnPropertyChanged(nameof(CanNavigateStateLeft));
        OnPropertyChanged(nameof(CanNavigateStateRight));
        OnPropertyChanged(nameof(NavigateStateLeftTooltip));
        OnPropertyChanged(nameof(NavigateStateRightTooltip));
    }

    /// <summary>
    /// This is not the inverse of ResolveNextState: FAULT, POWER_INTERRUPTING and STOPPING all step
    /// back to RUNNING. For example, Left from STOPPING gives RUNNING, and Right from there gives
    /// FAULT. IDLE and any unknown state return null.
    /// </summary>
    private static string? ResolvePreviousState(string state) => state switch
    {
        "STARTING" => "IDLE",
        "RUNNING" => "STARTING",
        "FAULT" => "RUNNING",
        "POWER_INTERRUPTING" => "RUNNING",
        "STOPPING" => "RUNNING",
        _ => null
    };

    /// <summary>
    /// A linear chain ending at STOPPING, which has no next state. Unknown states also return null.
    /// </summary>
    private static string? ResolveNextState(string state) => state switch
    {
        "IDLE" => "STARTING",
        "STARTING" => "RUNNING",
        "RUNNING" => "FAULT",
        "FAULT" => "POWER_INTERRUPTING",
        "POWER_INTERRUPTING" => "STOPPING",
        _ => null
    };

    /// <summary>
    /// Only POWER_INTERRUPTING is renamed; every other state is shown as its raw string.
    /// </summary>
    private static string FormatStateName(string state) => state == "POWER_INTERRUPTING" ? "Power Loss" : state;

    // --- Model file management ---

    /// <summary>Numeric CompressorNumber from the active CompressorConfig instance
    /// entry, when the visible configuration target is one.</summary>
    public int? BehaviorCompressorNumber { get; private set; }
    /// <summary>
    /// The compressor number and instance identity are stored before the early return. A null or
    /// UNKNOWN identity therefore still updates them, but leaves the rest of the selection
    /// unchanged.
    /// </summary>
    public void SelectBehaviorIdentity(CompressorBehaviorIdentity identity, CompressorBehaviorTableSourceMode sourceMode = CompressorBehaviorTableSourceMode.SelectedModel, int? compressorNumber = null)
    {
        BehaviorCompressorNumber = compressorNumber;
        // The instance identity is only kept when a concrete compressor number is given.
        _selectedInstanceIdentity = compressorNumber.HasValue ? identity : null;
        // The UNKNOWN check ignores case, so "unknown" also stops the selection.
        if (identity is null || string.Equals(identity.CompressorType, "UNKNOWN", StringComparison.OrdinalIgnoreCase)) return;
        _suppressBehaviorSelectionRefresh = true;
        try
        {
            BehaviorTableSourceMode = sourceMode;
            if (!string.Equals(SelectedCompressorType, identity.CompressorType, StringComparison.OrdinalIgnoreCase))
                SelectedCompressorType = identity.CompressorType;
            // Runs after the type is set, so the model and refrigerant lists match the identity's
            // family before its specific model is forced in.
            UpdateBehaviorSelectionForCompressorType();
            // A blank or UNKNOWN model keeps whatever UpdateBehaviorSelectionForCompressorType
            // chose. A model that is not in the list is added to it, so the selector can still
            // show that model.
            if (!string.IsNullOrWhiteSpace(identity.Model) &&
                !string.Equals(identity.Model, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
            {
                if (!AvailableModels.Contains(identity.Model))
                    AvailableModels.Add(identity.Model);
                SelectedModel = identity.Model;
            }
            // The refrigerant is parsed ignoring case. If parsing fails, the refrigerant chosen by
            // UpdateBehaviorRefrigerants stays selected.
            if (Enum.TryParse<Services.RefrigerantProperties.RefrigerantType>(identity.Refrigerant, true, out var refrigerant))
            {
                if (!AvailableRefrigerants.Contains(refrigerant))
                    AvailableRefrigerants.Add(refrigerant);
                SelectedRefrigerant = refrigerant;
            }
            // Only TT identities set the lift mode. Any value other than LowLift becomes Standard,
            // and VT leaves the current lift mode unchanged.
            if (string.Equals(identity.CompressorType, "TT", StringComparison.OrdinalIgnoreCase))
                SelectedLiftMode = identity.LiftMode == CompressorLiftMode.LowLift
                    ? CompressorLiftMode.LowLift
                    : CompressorLiftMode.Standard;
            RefreshBehaviorSelectionProperties();
        }
        finally
        {
            _suppressBehaviorSelectionRefresh = false;
        }
        // These run after suppression ends, so the whole identity change produces one duration
        // reset, one return to auto-scaling and one data reload.
        ResetStateDurationDefault();
        YAxisAutoScale = true;
        RefreshBehaviorData();
    }

    /// <summary>
    /// Keeps the General tab's Model and Refrigerant selectors aligned with the
    /// selected compressor family.
    /// </summary>
    private void UpdateBehaviorSelectionForCompressorType()
    {
        // Anything other than TT, ignoring case, counts as the non-TT family. The current model is
        // captured before Clear, so it can be kept if the new list still offers it.
        var isTt = string.Equals(SelectedCompressorType, "TT", StringComparison.OrdinalIgnoreCase);
        var currentModel = SelectedModel;
        AvailableModels.Clear();
        foreach (var model in _configurationUiService.GetModels(isTt))
            AvailableModels.Add(model);

        SelectedModel = AvailableModels.Contains(currentModel) ? currentModel : _configurationUiService.GetDefaultModel(isTt);
        // Must follow the model choice, because the refrigerant list is requested for the current
        // SelectedModel.
        UpdateBehaviorRefrigerants();
    }

    private void UpdateBehaviorRefrigerants()
    {
        var isTt = string.Equals(SelectedCompressorType, "TT", StringComparison.OrdinalIgnoreCase);
        // Captured before the list is cleared, so the configuration service can decide whether the
        // previous refrigerant is still valid for this model.
        var currentRefrigerant = SelectedRefrigerant;
        AvailableRefrigerants.Clear();
        foreach (var refrigerant in _configurationUiService.GetRefrigerants(isTt, SelectedModel))
            AvailableRefrigerants.Add(refrigerant);

        SelectedRefrigerant = _configurationUiService.GetSelectedRefrigerant(isTt, currentRefrigerant, SelectedModel);
    }

    /// <summary>
    /// Derived properties are always raised again. Only when suppression is off does the method
    /// reset the duration and the Y-axis scaling and reload the data.
    /// </summary>
    private void RefreshForBehaviorSelectionChange()
    {
        RefreshBehaviorSelectionProperties();
        if (_suppressBehaviorSelectionRefresh) return;
        ResetStateDurationDefault();
        // Writes the backing field and raises the change by hand. This skips the toolkit-generated
        // setter and its OnYAxisAutoScaleChanged hooks.
        _yAxisAutoScale = true; OnPropertyChanged(nameof(YAxisAutoScale));   // new model/state → let chart auto-fit
        RefreshBehaviorData();
    }

    /// <summary>
    /// The model profile status is refreshed first, so the properties raised afterwards read the
    /// updated status.
    /// </summary>
    private void RefreshBehaviorSelectionProperties()
    {
        RefreshModelProfileStatus();
        OnPropertyChanged(nameof(BehaviorIdentity));
        OnPropertyChanged(nameof(BehaviorSeries));
        OnPropertyChanged(nameof(BehaviorIdentityDisplay));
        OnPropertyChanged(nameof(IsVtType));
        OnPropertyChanged(nameof(IsTtType));
        OnPropertyChanged(nameof(IsGlobalFallbackEditTarget));
        OnPropertyChanged(nameof(BehaviorTableSourceModeDisplayName));
        OnPropertyChanged(nameof(FaultBitOptions));
        OnPropertyChanged(nameof(StatusBitOptions));
        NotifyBehaviorScopePropertiesChanged();
    }

    /// <summary>
    /// Every computed tooltip or summary that depends on the behavior selection or paths has to be
    /// listed here, or its binding keeps showing old text.
    /// </summary>
    private void NotifyBehaviorScopePropertiesChanged()
    {
        OnPropertyChanged(nameof(SelectedCompressorScopeSummary));
        OnPropertyChanged(nameof(SelectedCompressorScopeTooltip));
        OnPropertyChanged(nameof(SelectedBehaviorTableManagementSummary));
        OnPropertyChanged(nameof(IsSelectedModelUsingFallbackTable));
        OnPropertyChanged(nameof(SelectedModelFallbackSaveNotice));
        OnPropertyChanged(nameof(SelectedBehaviorTableManagementTooltip));
        OnPropertyChanged(nameof(ImportLogSourceSummary));
        OnPropertyChanged(nameof(BuildActiveBehaviorTableTooltip));
        OnPropertyChanged(nameof(BackupActiveBehaviorTableTooltip));
        OnPropertyChanged(nameof(RestoreActiveBehaviorTableTooltip));
        OnPropertyChanged(nameof(ImportLogsTooltip));
        OnPropertyChanged(nameof(RefreshBehaviorTooltip));
        OnPropertyChanged(nameof(SaveChangesTooltip));
        OnPropertyChanged(nameof(RestoreSavedBehaviorTooltip));
        OnPropertyChanged(nameof(DiscardChangesTooltip));
        OnPropertyChanged(nameof(BehaviorTableStatusTooltip));
        OnPropertyChanged(nameof(SelectedStateTooltip));
        OnPropertyChanged(nameof(SelectedBehaviorPointTooltip));
    }

    /// <summary>
    /// Raises again the texts built through resource lookups, adding a few that
    /// NotifyBehaviorScopePropertiesChanged does not raise, then forwards the call to each state
    /// status item.
    /// </summary>
    public void NotifyLocalizedTextChanged()
    {
        NotifyBehaviorScopePropertiesChanged();
        OnPropertyChanged(nameof(BehaviorTableSourceModeDisplayName));
        OnPropertyChanged(nameof(EngineeringTuningLockedMessage));
        OnPropertyChanged(nameof(FullViewVariableLabel));
        OnPropertyChanged(nameof(OverallTrainingStatus));
        OnPropertyChanged(nameof(DataQualityDisplay));
        foreach (var state in AllStateStatuses)
            state.NotifyLocalizedTextChanged();
    }

    /// <summary>
    /// IDLE has no case of its own, so IDLE and any unknown state get the default prompt text.
    /// </summary>
    private string BuildStateTooltip(string state) => state switch
    {
        "RUNNING" => GetResourceString("SimPage_StateTooltipRunning", "RUNNING is the steady operating state.\n\nThe behavior curve is indexed by demand percent, so this state defines how the compressor responds from minimum command to full load while it is online."),
        "STARTING" => GetResourceString("SimPage_StateTooltipStarting", "STARTING is a time-based transition from stopped to online operation.\n\nUse it for speed ramp, power draw, current, voltage response, and status bits during startup."),
        "STOPPING" => GetResourceString("SimPage_StateTooltipStopping", "STOPPING is a time-based transition from running to stopped.\n\nUse it for coastdown, unloading, shutdown power/current, and status bits during stop."),
        "FAULT" => GetResourceString("SimPage_StateTooltipFault", "FAULT is an optional event state for protective behavior.\n\nUse it when field logs or engineering-approved curves define how points move during a fault response."),
        "POWER_INTERRUPTING" => GetResourceString("SimPage_StateTooltipPowerInterrupting", "POWER_INTERRUPTING is an optional power-loss event state.\n\nUse it for voltage loss, speed decay, power/current response, and status bits during interruption."),
        _ => GetResourceString("SimPage_StateTooltipDefault", "Select the compressor state whose behavior curve or event sequence you want to inspect or tune.")
    };
}
