/*
 * Drives a chart-based editor for compressor behavior tables. Fixed layout constants and the
 * current canvas size (ChartCanvasWidth/ChartCanvasHeight) feed computed plot bounds, which the
 * view reads through the public Chart* properties. Canvas size arrives through SetChartCanvasWidth
 * and SetChartCanvasHeight, which normalize it before storing. Editing actions are gated on the
 * Engineering Tuning flag through RequireEngineeringTuningAccess. The state-coverage list
 * AllStateStatuses is reduced to one status text and brush. Several tooltips and summaries are
 * assembled from localized resource strings plus the selected identity and table paths. The host
 * supplies limit lookups and callbacks through the nullable delegate properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TelteRex.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Services;
using System.ComponentModel.DataAnnotations;

namespace TelteRex.ViewModels
{
    public partial class TrainingDataVisualizerViewModel : ViewModelBase
    {
        private bool _suppressBehaviorSelectionRefresh;
        /// <summary>
        /// The default and minimum widths are equal, so any requested width below the default is
        /// raised to it.
        /// </summary>
        private const double ChartCanvasDefaultWidth = 840;
        private const double ChartCanvasMinWidth = 840;
        private const double ChartCanvasDefaultHeight = 320;
        private const double ChartCanvasMinHeight = 320;
        /// <summary>
        /// Used instead of ChartCanvasMinHeight only when SetChartCanvasHeight is called with
        /// allowFocusCompactHeight set.
        /// </summary>
        private const double ChartCanvasFocusMinHeight = 240;
        private const double ChartCanvasMaxHeight = 720;
        /// <summary>
        /// The plot is inset from the canvas by PlotLeft and PlotTop on the top-left and by these
        /// paddings on the right and bottom. For example, an 840 by 320 canvas gives a plot from x
        /// 70 to 810 and y 20 to 280.
        /// </summary>
        private const double ChartRightPadding = 30;
        private const double ChartBottomPadding = 40;
        private const double PlotLeft = 70;
        private const double PlotTop = 20;
        private const double EngineeringAnchorYAxisPaddingRatio = 0.20;
        /// <summary>
        /// Equals the PlotBottom that a canvas of ChartCanvasDefaultHeight produces: 320 - 40 =
        /// 280.
        /// </summary>
        private const double PlotDefaultBottom = 280;
        private const double PsiToKPag = 6.8948;
        private const int SyntheticPointSegments = 24;

        // ── Trained Model settings ───────────────────────────────────────────
        [ObservableProperty] private bool _isMetric = true;
        [ObservableProperty] private RefrigerantProperties.RefrigerantType _selectedRefrigerant =
            RefrigerantProperties.RefrigerantType.R134a;
        [ObservableProperty] private bool _anchorEditMode;
        [ObservableProperty] private bool _isAnchorDragPopupVisible;
        [ObservableProperty] private bool _isChartHoverVisible;
        [ObservableProperty] private bool _hasTransitionWarning;
        [ObservableProperty] private CompressorBehaviorTableSourceMode _behaviorTableSourceMode = CompressorBehaviorTableSourceMode.GlobalFallback;
        [ObservableProperty] private double _yAxisMinOverride;

        [ObservableProperty] private bool _isBehaviorEditorFocusMode;

        [ObservableProperty] private bool _trainingManagementExpanded;
        [ObservableProperty] private bool _stateCoverageExpanded;
        [ObservableProperty] private bool _statusEventInjectorExpanded;
        [ObservableProperty] private bool _showFaultPowerLossInFullVariableView;
        [ObservableProperty] private bool _statusBitTimelineExpanded;

        [ObservableProperty] private bool _applyBehaviorTableLimitOverrides = true;
        private StateSimulationTableSet? _tableSet;
        [ObservableProperty] private bool _hasUnsavedChanges;
        /// <summary>
        /// Edited-anchor flag kept separately from the observable HasUnsavedChanges.
        /// </summary>
        private bool _hasEditedAnchors;
        private StateSimulationTableSet? _legacyAnchorReferenceTableSet;
        private string? _legacyAnchorReferencePath;
        private DateTime _legacyAnchorReferenceWriteUtc;
        /// <summary>
        /// Initial data ranges for the chart axes.
        /// </summary>
        private double _xMin = 0, _xMax = 200000.0;
        private double _yMin = 0.0, _yMax = 600.0;
        /// <summary>
        /// The Max keeps the bottom at least one unit below PlotTop, so PlotH is never below 1 even
        /// for a very small ChartCanvasHeight.
        /// </summary>
        private double PlotBottom => Math.Max(PlotTop + 1, ChartCanvasHeight - ChartBottomPadding);
        private double PlotH => PlotBottom - PlotTop;
        /// <summary>
        /// Same guard horizontally. A width of 840 gives PlotRight 810 and PlotW 740.
        /// </summary>
        private double PlotRight => Math.Max(PlotLeft + 1, ChartCanvasWidth - ChartRightPadding);
        private double PlotW => PlotRight - PlotLeft;
        public double ChartPlotLeft => PlotLeft;
        public double ChartPlotRight => PlotRight;
        public double ChartPlotWidth => PlotW;
        public double ChartPlotTop => PlotTop;
        public double ChartPlotBottom => PlotBottom;
        public double ChartPlotHeight => PlotH;
        /// <summary>
        /// Centers the title by offsetting half the plot width minus 54, never left of the plot.
        /// With PlotW 740 this gives 70 + 370 - 54 = 386.
        /// </summary>
        public double ChartXAxisTitleLeft => Math.Max(PlotLeft, PlotLeft + PlotW / 2 - 54);
        /// <summary>
        /// Places the X title one PlotTop margin below the plot. With a 320-high canvas this is 280
        /// + 20 = 300.
        /// </summary>
        public double ChartXAxisTitleTop => PlotBottom + PlotTop;
        public double ChartYAxisTitleTop => PlotTop + PlotH / 2;
        /// <summary>
        /// Places event labels 77% down the plot, clamped between 12 below the top and one bottom
        /// padding above the bottom. With height 320, 20 + 260 * 0.77 = 220.2, which lies inside
        /// 32..240 and is kept. With the focus height 240, PlotH is 180 and 158.6 sits inside
        /// 32..160.
        /// </summary>
        public double ChartEventLabelTop => Math.Clamp(PlotTop + PlotH * 0.77, PlotTop + 12, PlotBottom - ChartBottomPadding);
        /// <summary>
        /// Localizes the four known quality values. Any other value, including ones not listed, is
        /// shown unchanged.
        /// </summary>
        public string DataQualityDisplay => DataQuality switch
        {
            "Good" => GetResourceString("TrainedPage_StateStatusGood", "Good"),
            "No Data" => GetResourceString("TrainedPage_StateStatusNoData", "No Data"),
            "Incomplete" => GetResourceString("TrainedPage_StateStatusIncomplete", "Incomplete"),
            "Check" => GetResourceString("TrainedPage_StateStatusCheck", "Check"),
            _ => DataQuality
        };

        public bool IsEngineeringTuningLocked => !IsEngineeringTuningEnabled;

        public string EngineeringTuningLockedMessage =>
            "Engineering curve setup is disabled. Activate Engineering Tuning to import logs, edit anchors/events, tune limits, and save behavior curves.";

        /// <summary>
        /// A "VT" type gets the VT control bits. Every other value, including "TT" or null, falls
        /// back to the generic compressor bits.
        /// </summary>
        public IReadOnlyList<StatusBitItem> StatusBitOptions =>
            SelectedCompressorType == "VT" ? VtControlStatusBits.AllBits : CompressorStatusBits.AllBits;

        public string FullViewVariableLabel => GetVariableLabel(SelectedVariable);

        /// <summary>
        /// The toolkit generates a command property for each [RelayCommand] method, for example
        /// ToggleTrainedModelCommand here. Each toggle simply flips its section's expanded flag.
        /// </summary>
        [RelayCommand]
        private void ToggleTrainedModel() => TrainedModelExpanded = !TrainedModelExpanded;

        [RelayCommand]
        private void ToggleBehaviorEditorFocusMode() => IsBehaviorEditorFocusMode = !IsBehaviorEditorFocusMode;

        [RelayCommand]
        private void ToggleTrainingManagement() => TrainingManagementExpanded = !TrainingManagementExpanded;

        [RelayCommand]
        private void ToggleStateCoverage() => StateCoverageExpanded = !StateCoverageExpanded;

        [RelayCommand]
        private void ToggleStatusEventInjector() => StatusEventInjectorExpanded = !StatusEventInjectorExpanded;

        [RelayCommand]
        private void ToggleAnchorEditor() => AnchorEditorExpanded = !AnchorEditorExpanded;

        [RelayCommand]
        private void ToggleVtCapacityStatusInjector() => VtCapacityStatusInjectorExpanded = !VtCapacityStatusInjectorExpanded;

        [RelayCommand]
        private void ToggleStatusBitTimeline() => StatusBitTimelineExpanded = !StatusBitTimelineExpanded;

        [RelayCommand]
        private void ToggleFullVariableView() => FullVariableViewExpanded = !FullVariableViewExpanded;

        public void SetEngineeringTuningAccess(bool isEnabled) => IsEngineeringTuningEnabled = isEnabled;

        /// <summary>
        /// Non-finite widths (NaN or infinity) are ignored. Smaller widths are raised to the
        /// minimum, and there is no upper bound. A width of 500 becomes 840.
        /// </summary>
        public void SetChartCanvasWidth(double width)
        {
            if (!double.IsFinite(width))
                return;

            var normalizedWidth = Math.Max(ChartCanvasMinWidth, width);
            // Changes of one unit or less are skipped, so tiny resize jitter does not re-raise the
            // property and recompute the plot bounds.
            if (Math.Abs(ChartCanvasWidth - normalizedWidth) > 1)
                ChartCanvasWidth = normalizedWidth;
        }

        /// <summary>
        /// Clamps to 320..720, or to 240..720 when allowFocusCompactHeight is true. For example,
        /// 1000 becomes 720, and 200 becomes 240 in focus mode but 320 otherwise. The same one-unit
        /// change threshold as the width setter applies.
        /// </summary>
        public void SetChartCanvasHeight(double height, bool allowFocusCompactHeight = false)
        {
            if (!double.IsFinite(height))
                return;

            var minimumHeight = allowFocusCompactHeight ? ChartCanvasFocusMinHeight : ChartCanvasMinHeight;
            var normalizedHeight = Math.Clamp(height, minimumHeight, ChartCanvasMaxHeight);

            if (Math.Abs(ChartCanvasHeight - normalizedHeight) > 1)
                ChartCanvasHeight = normalizedHeight;
        }

        /// <summary>
        /// Guard for editing actions: returns true when tuning is enabled. Otherwise it writes a
        /// StatusMessage naming actionName and returns false, so the caller must stop when it gets
        /// false.
        /// </summary>
        private bool RequireEngineeringTuningAccess(string actionName)
        {
            if (IsEngineeringTuningEnabled)
                return true;

            StatusMessage = actionName + " requires the Engineering Tuning feature. Activate Engineering Tuning to enable curve setup.";
            return false;
        }

        // ── Status panel ────────────────────────────────────────────
        public string OverallTrainingStatus
        {
            // Checks run in priority order and the first match wins. An empty list reports no
            // behavior file, fault data outranks a missing mandatory state, and that outranks
            // incomplete and then check. Optional states with no data never trigger the missing
            // message.
            get
            {
                if (AllStateStatuses.Count == 0) return GetResourceString("TrainedPage_StateCoverageNoBehaviorFile", "No behavior file");
                if (AllStateStatuses.Any(s => s.Level == "Fault Data")) return GetResourceString("TrainedPage_StateCoverageFaultData", "Fault data in behavior model");
                if (AllStateStatuses.Any(s => !s.IsOptional && s.IsNoData)) return GetResourceString("TrainedPage_StateCoverageMandatoryMissing", "Mandatory state missing");
                if (AllStateStatuses.Any(s => s.Level == "Incomplete")) return GetResourceString("TrainedPage_StateCoverageIncomplete", "States incomplete");
                if (AllStateStatuses.Any(s => s.Level == "Check")) return GetResourceString("TrainedPage_StateCoverageCheck", "Quality check needed");
                return GetResourceString("TrainedPage_StateCoverageReady", "All states ready");
            }
        }

        public SolidColorBrush OverallTrainingBrush
        {
            // Follows the same order as OverallTrainingStatus, and fault data and a missing
            // mandatory state share one brush. There is no separate "Check" branch, so that level
            // gets the same brush as the ready case. A new brush is created on every read.
            get
            {
                if (AllStateStatuses.Count == 0) return new SolidColorBrush(Color.FromRgb(120, 120, 120));
                if (AllStateStatuses.Any(s => s.Level == "Fault Data")) return new SolidColorBrush(Color.FromRgb(229, 57, 53));
                if (AllStateStatuses.Any(s => !s.IsOptional && s.IsNoData)) return new SolidColorBrush(Color.FromRgb(229, 57, 53));
                if (AllStateStatuses.Any(s => s.Level == "Incomplete")) return new SolidColorBrush(Color.FromRgb(255, 152, 0));
                return new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
        }

        // ── Public API ──────────────────────────────────────────────
        public Action? OnTrainingSaved { get; set; }
        /// <summary>
        /// Host-supplied hooks that stay null until assigned.
        /// </summary>
        public Func<string, string, bool, double?>? GetFaultManagerLimit { get; set; }

        public Action<string, string, bool, double>? SetFaultManagerLimit { get; set; }
        public Func<string, string, bool, string>? GetFaultManagerLimitSource { get; set; }

        public Action? ApplyBehaviorTableScenarioLimitOverrides { get; set; }

        public Func<string, RefrigerantProperties.RefrigerantType?>? GetSelectedRefrigerant { get; set; }

        public bool IsTimeBasedState => _currentTimeBased;
        /// <summary>
        /// True only for the exact state names "FAULT" and "POWER_INTERRUPTING". Null or other
        /// casing gives false.
        /// </summary>
        public bool IsFaultOrPowerState => SelectedState is "FAULT" or "POWER_INTERRUPTING";
        public bool IsVtType => SelectedCompressorType == "VT";
        public bool IsTtType => SelectedCompressorType == "TT";
        public bool IsGlobalFallbackEditTarget => BehaviorTableSourceMode == CompressorBehaviorTableSourceMode.GlobalFallback;
        public string BehaviorTableSourceModeDisplayName => GetBehaviorSourceDisplayName(BehaviorTableSourceMode);

        // Selected model identity and table paths owned by the Live System tab.
        public CompressorBehaviorIdentity BehaviorIdentity => CreateBehaviorIdentity();
        public string BehaviorSeries => BehaviorIdentity.Series;
        /// <summary>
        /// Prefixes the compressor number when one is set. Number 3 gives "C3 - " followed by the
        /// identity's DisplayName, and with no number only the DisplayName appears.
        /// </summary>
        public string BehaviorIdentityDisplay => (BehaviorCompressorNumber is int n ? $"C{n} - " : string.Empty) + BehaviorIdentity.DisplayName;
        public string SelectedCompressorScopeSummary =>
            GetResourceFormat(
                "SimPage_SelectedCompressorScopeSummaryFormat",
                "Selected Live System compressor - {0}",
                BehaviorIdentityDisplay);
        public string SelectedCompressorScopeTooltip =>
            GetResourceString(
                "SimPage_SelectedCompressorScopeTooltipIntro",
                "These compressor properties select which behavior curves the editor displays.") +
            "\n\n" +
            GetResourceString("SimPage_SelectedIdentity", "Selected identity") +
            ":\n" +
            BehaviorIdentityDisplay +
            "\n\n" +
            GetResourceString("SimPage_ModelProfile", "Model profile") +
            ":\n" +
            ModelProfileStatus;

        public string SelectedBehaviorTableManagementSummary =>
            GetResourceFormat(
                "TrainedPage_SelectedTableManagementSummaryFormat",
                "Manage the behavior table selected on Live System: {0} - {1}.",
                BehaviorTableSourceModeDisplayName,
                BehaviorIdentityDisplay);
        /// <summary>
        /// True only in GlobalFallback mode when the table is flagged as fallback and has a real
        /// path. Blank paths and the literal "(none)", in any casing, count as having no table.
        /// </summary>
        public bool IsSelectedModelUsingFallbackTable =>
            BehaviorTableSourceMode == CompressorBehaviorTableSourceMode.GlobalFallback &&
            IsBehaviorTableFallback &&
            !String.IsNullOrWhiteSpace(BehaviorTablePath) &&
            !String.Equals(BehaviorTablePath, "(none)", StringComparison.OrdinalIgnoreCase);
        public string SelectedModelFallbackSaveNotice =>
            GetResourceString(
                "TrainedPage_SelectedModelFallbackSaveNotice",
                "Fallback data is being used as the starting point. Any curve edits you save here will be written to the selected model table shown in Save target, creating that table if it does not exist.");
        /// <summary>
        /// Built fresh on each read. The fallback save notice is appended only when
        /// IsSelectedModelUsingFallbackTable is true.
        /// </summary>
        public string SelectedBehaviorTableManagementTooltip =>
            $"{GetResourceString("SimPage_SelectedIdentity", "Selected identity")}:\n{BehaviorIdentityDisplay}\n\n" +
            $"{GetResourceString("Compressor_SelectedBehaviorTooltipSource", "Behavior source")}:\n{BehaviorTableSourceModeDisplayName}\n\n" +
            $"{GetResourceString("SimPage_LoadedTable", "Loaded table")}:\n{BehaviorTablePath}\n\n" +
            $"{GetResourceString("SimPage_ImportSource", "Import source")}:\n{ImportLogSourceSummary}\n\n" +
            $"{GetResourceString("SimPage_SaveTarget", "Save target")}:\n{BehaviorTableSavePath}" +
            (IsSelectedModelUsingFallbackTable ? "\n\n" + SelectedModelFallbackSaveNotice : string.Empty);

        /// <summary>
        /// Combines the config directory with the expected import file names, joined by ", ".
        /// </summary>
        public string ImportLogSourceSummary => $"{ConfigPaths.Dir} - {string.Join(", ", GetExpectedImportFileNames())}";

        /// <summary>
        /// Lists the recommended source files for the current compressor type and the path that
        /// imported points are saved to.
        /// </summary>
        public string BuildActiveBehaviorTableTooltip =>
            GetResourceString("TrainedPage_BuildActiveBehaviorTableTooltipIntro", "Builds the selected behavior table from CSV logs.") +
            "\n\n" +
            GetResourceString("Compressor_SelectedBehaviorTooltipSource", "Behavior source") +
            ":\n" +
            BehaviorTableSourceModeDisplayName +
            "\n\n" +
            GetResourceFormat("SimPage_RecommendedSourceFilesFormat", "Recommended {0} source files", SelectedCompressorType) +
            ":\n" +
            BuildExpectedImportFileList() +
            "\n\n" +
            GetResourceString("SimPage_ImportedPointsSavedTo", "Imported points are saved to") +
            ":\n" +
            BehaviorTableSavePath;
        public string BackupActiveBehaviorTableTooltip =>
            GetResourceString("TrainedPage_BackupActiveBehaviorTableTooltipIntro", "Backs up the selected behavior table to a JSON file.") +
            "\n\n" +
            GetResourceString("SimPage_LoadedTable", "Loaded table") +
            ":\n" +
            BehaviorTablePath +
            "\n\n" +
            GetResourceString("SimPage_SaveTarget", "Save target") +
            ":\n" +
            BehaviorTableSavePath;
        /// <summary>
        /// Unlike the backup tooltip, this shows the behavior source mode instead of the loaded
        /// table path.
        /// </summary>
        public string RestoreActiveBehaviorTableTooltip =>
            GetResourceString("TrainedPage_RestoreActiveBehaviorTableTooltipIntro", "Restores a JSON backup into the selected behavior table target.") +
            "\n\n" +
            GetResourceString("Compressor_SelectedBehaviorTooltipSource", "Behavior source") +
            ":\n" +
            BehaviorTableSourceModeDisplayName +
            "\n\n" +
            GetResourceString("SimPage_SaveTarget", "Save target") +
            ":\n" +
            BehaviorTableSavePath;

        private bool _currentTimeBased;

        private bool _preserveAnchorsOnRefresh;
        private bool _ignoreSavedAnchorsOnNextInit;

        private CompressorBehaviorIdentity _selectedInstanceIdentity;

        /// <summary>
        /// Layout sizes for the status-bit timeline and Gantt strip.
        /// </summary>
        private const double GanttStripW = 660;
        private const double GanttRowH   = 44;
        private const double TlLabelW    = 150;
        private const double TlStateW    = 118;
        private const double TlMinCanvasW = 858;
        private const double TlHeaderH   = 28;
        /// <summary>
        /// Each lane is 24 units tall, with its high and low positions offset 3 and 19 units from
        /// the lane top.
        /// </summary>
        private const double TlLanePitch = 24;
        private const double TlHiOffset  = 3;
        private const double TlLoOffset  = 19;

        [ObservableProperty] private GanttTimeline _ganttTimeline = null!;
        [ObservableProperty] private bool _dshTuningFailed;
        [ObservableProperty] private bool _hasElectricalConsistencyWarning;
        private CompressorModelProfile? _startupThresholdProfile;
    }
}
