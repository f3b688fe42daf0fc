/*
 * Reacts to property changes on the training-data visualizer by routing each change into the
 * behavior-data, chart, full-variable-view and timeline rebuilds, and by raising change
 * notifications for the properties derived from it. Selection handlers share the
 * _suppressBehaviorSelectionRefresh flag. They save it, set it while cascading selection updates
 * run, and restore it in a finally block, so nested handlers that honour the flag skip their own
 * refresh and the outer handler refreshes once. The Changing hooks run before the new value is
 * stored, so pending curve edits are preserved against the old state or variable.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using static TelteRex.Services.RefrigerantProperties;

namespace TelteRex.ViewModels;

public partial class TrainingDataVisualizerViewModel : ViewModelBase {
    partial void OnIsMetricChanged(bool value) => RefreshBehaviorData(false);

    partial void OnSelectedCompressorTypeChanged(string value) {
        // The outer value is kept so that a nested call leaves the flag as its caller had it, even
        // if the update throws.
        bool suppress = _suppressBehaviorSelectionRefresh;
        _suppressBehaviorSelectionRefresh = true;
        try {
            UpdateBehaviorSelectionForCompressorType();
            RefreshBehaviorSelectionProperties();
        }
        finally {
            _suppressBehaviorSelectionRefresh = suppress;
        }
        // After the restore this reads the caller's value. A compressor-type change made inside
        // another suppressed selection update stops here and leaves the refresh to that caller.
        if (_suppressBehaviorSelectionRefresh)
            return;

        ResetStateDurationDefault();
        // The backing field is set directly and the notification is raised by hand, so
        // OnYAxisAutoScaleChanged does not trigger a second chart refresh before
        // RefreshBehaviorData runs.
        _yAxisAutoScale = true;
        OnPropertyChanged(nameof(YAxisAutoScale));
        RefreshBehaviorData(false);
        OnPropertyChanged(nameof(FaultBitOptions));
        OnPropertyChanged(nameof(StatusBitOptions));
        OnPropertyChanged(nameof(IsVtType));
        OnPropertyChanged(nameof(IsTtType));
    }

    partial void OnSelectedModelChanged(string value) {
        bool suppress = _suppressBehaviorSelectionRefresh;
        _suppressBehaviorSelectionRefresh = true;
        try {
            // Updating the refrigerant list can change SelectedRefrigerant. Suppression keeps that
            // nested change from refreshing before the single refresh that follows.
            UpdateBehaviorRefrigerants();
        }
        finally {
            _suppressBehaviorSelectionRefresh = suppress;
        }
        RefreshForBehaviorSelectionChange();
    }
    partial void OnSelectedRefrigerantChanged(RefrigerantType value) => RefreshForBehaviorSelectionChange();
    partial void OnSelectedLiftModeChanged(CompressorLiftMode value) => RefreshForBehaviorSelectionChange();

    partial void OnSelectedStateChanging(string value) => PreservePendingCurve();

    partial void OnSelectedStateChanged(string value) {
        ResetStateDurationDefault();
        RefreshVariableStatuses();
        RefreshChart();
        BuildFullVariableView();
        OnPropertyChanged(nameof(IsFaultOrPowerState));
        OnPropertyChanged(nameof(FaultBitOptions));
        OnPropertyChanged(nameof(SelectedStateTooltip));
        NotifyStateNavigationChanged();
    }

    partial void OnSelectedVariableChanging(string value) => PreservePendingCurve();

    partial void OnSelectedVariableChanged(string value) {
        _yAxisAutoScale = true;
        OnPropertyChanged(nameof(YAxisAutoScale));
        RefreshChart();
        BuildFullVariableView();
        OnPropertyChanged(nameof(SelectedBehaviorPointTooltip));
    }

    partial void OnShowSyntheticComparisonChanged(bool value) => RefreshChartPreservingAnchorEdits();

    partial void OnAnchorEditModeChanged(bool value) => RefreshChart();

    partial void OnDataQualityChanged(string value) => OnPropertyChanged(nameof(DataQualityDisplay));

    partial void OnChartCanvasWidthChanged(double value) {
        OnPropertyChanged(nameof(ChartPlotRight));
        OnPropertyChanged(nameof(ChartPlotWidth));
        OnPropertyChanged(nameof(ChartXAxisTitleLeft));
        ClearChartHover();
        RefreshChartPreservingAnchorEdits();
    }

    partial void OnChartCanvasHeightChanged(double value) {
        OnPropertyChanged(nameof(ChartPlotBottom));
        OnPropertyChanged(nameof(ChartPlotHeight));
        OnPropertyChanged(nameof(ChartXAxisTitleTop));
        OnPropertyChanged(nameof(ChartYAxisTitleTop));
        OnPropertyChanged(nameof(ChartEventLabelTop));
        ClearChartHover();
        RefreshChartPreservingAnchorEdits();
    }

    partial void OnBehaviorTableSourceModeChanged(CompressorBehaviorTableSourceMode value) {
        OnPropertyChanged(nameof(IsGlobalFallbackEditTarget));
        OnPropertyChanged(nameof(BehaviorTableSourceModeDisplayName));
        NotifyBehaviorScopePropertiesChanged();
        // The display notifications still go out during a suppressed selection update. Only the
        // data reload is deferred.
        if (_suppressBehaviorSelectionRefresh)
            return;
        RefreshBehaviorData(false);
    }

    partial void OnIsEngineeringTuningEnabledChanged(bool value) {
        if (!value) {
            // Setting AnchorEditMode to false also runs OnAnchorEditModeChanged when the value
            // actually changes, which redraws the chart.
            AnchorEditMode = false;
            IsAnchorDragPopupVisible = false;
        }

        OnPropertyChanged(nameof(IsEngineeringTuningLocked));
        OnPropertyChanged(nameof(EngineeringTuningLockedMessage));
    }

    partial void OnStateDurationSecondsChanged(double value) {
        // Only time-based states rescale. Otherwise the new duration just changes the value and
        // nothing is redrawn.
        if (!_currentTimeBased)
            return;

        RescaleTimeBasedAnchorEdits(value);
        // A rescale counts as an anchor edit, so both the unsaved flag and the edited-anchors flag
        // are raised.
        HasUnsavedChanges = _hasEditedAnchors = true;

        RefreshChartPreservingAnchorEdits();
        BuildFullVariableView();
    }

    partial void OnYAxisAutoScaleChanged(bool value) => RefreshChartPreservingAnchorEdits();

    partial void OnYAxisMaxOverrideChanged(double value) {
        // The overrides affect the chart only when auto-scaling is off, so no redraw is needed
        // otherwise.
        if (!YAxisAutoScale)
            RefreshChartPreservingAnchorEdits();
    }

    partial void OnYAxisMinOverrideChanged(double value) {
        if (!YAxisAutoScale)
            RefreshChartPreservingAnchorEdits();
    }

    partial void OnShowFaultPowerLossInFullVariableViewChanged(bool value) {
        BuildFullVariableView();
    }

    partial void OnStatusBitTimelineCanvasWidthChanged(double value) {
        BuildGanttTimeline();
    }
}
