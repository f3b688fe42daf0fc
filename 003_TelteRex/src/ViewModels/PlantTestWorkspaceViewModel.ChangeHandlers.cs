using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>Guided settings, run, results, evidence and export workspace.</summary>
/// <remarks>
/// This ViewModel owns the Plant Test guided workflow: Prepare, Run and Results,
/// plus the validation, export and evidence links attached to a test report.
/// </remarks>
public partial class PlantTestWorkspaceViewModel
{
    /// <summary>Handles changed access to engineering workspace.</summary>
    /// <param name="value">The Boolean state following the user action or external update.</param>
    partial void OnHasEngineeringAccessChanged(bool value)
    {
        // Each of these properties reads HasEngineeringAccess, so each is raised to refresh the
        // bindings and the command's enabled state.
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(UseMachineReturnSettings));
        OnPropertyChanged(nameof(IsPlanReadOnly));
        OnPropertyChanged(nameof(IsBuildingTemperatureReadOnly));
        OnPropertyChanged(nameof(CanEditBuildingMachineFlow));
        OnPropertyChanged(nameof(CanEstimateBuildingFlows));
        EstimateBuildingFlowsCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(EditLockedMessage));
    }

    partial void OnHasReportExportAccessChanged(bool value)
    {
        OnPropertyChanged(nameof(ReportExportMessage));
        // Results are rebuilt on this change because what they show depends on export access.
        RefreshResultsPresentation(_resultSnapshot);
    }

    /// <summary>Partially implements OnStatusChanged.</summary>
    /// <param name="value">The Value value.</param>
    partial void OnStatusChanged(string value) => OnPropertyChanged(nameof(StatusDisplay));
    /// <summary>Partially implements OnValidationSummaryChanged.</summary>
    /// <param name="value">The Value value.</param>
    partial void OnValidationSummaryChanged(string value) => OnPropertyChanged(nameof(ValidationSummaryDisplay));
    /// <summary>Partially implements OnRunStateChanged.</summary>
    /// <param name="value">The Value value.</param>
    partial void OnRunStateChanged(string value)
    {
        OnPropertyChanged(nameof(RunStateDisplay));
        OnPropertyChanged(nameof(RunStateBrush));
    }

    /// <summary>Partially implements OnOutcomeChanged.</summary>
    /// <param name="value">The Value value.</param>
    partial void OnOutcomeChanged(string value) => OnPropertyChanged(nameof(OutcomeDisplay));
    /// <summary>Partially implements OnCurrentPhaseChanged.</summary>
    /// <param name="value">The Value value.</param>
    partial void OnCurrentPhaseChanged(string value) => OnPropertyChanged(nameof(CurrentPhaseDisplay));
    /// <summary>Partially implements OnCurrentEvaporatorChanged.</summary>
    /// <param name="value">The Value value.</param>
    partial void OnCurrentEvaporatorChanged(string value) { OnPropertyChanged(nameof(CurrentEvaporatorDisplay)); OnPropertyChanged(nameof(CurrentEvaporatorCardDisplay)); }
    /// <summary>Partially implements OnCurrentCondenserChanged.</summary>
    /// <param name="value">The Value value.</param>
    partial void OnCurrentCondenserChanged(string value) { OnPropertyChanged(nameof(CurrentCondenserDisplay)); OnPropertyChanged(nameof(CurrentCondenserCardDisplay)); }
    /// <summary>Partially implements OnCurrentFlowChanged.</summary>
    /// <param name="value">The Value value.</param>
    partial void OnCurrentFlowChanged(string value) { OnPropertyChanged(nameof(CurrentFlowDisplay)); OnPropertyChanged(nameof(CurrentFlowCardDisplay)); OnPropertyChanged(nameof(CurrentFlowSourceNote)); }
    /// <summary>Partially implements OnEvidencePathChanged.</summary>
    /// <param name="value">The Value value.</param>
    partial void OnEvidencePathChanged(string value) => OnPropertyChanged(nameof(EvidencePathDisplay));
    /// <summary>Partially implements OnReportPathChanged.</summary>
    /// <param name="value">The Value value.</param>
    partial void OnReportPathChanged(string value) => OnPropertyChanged(nameof(ReportPathDisplay));
    /// <summary>Partially implements OnTrendFollowingLiveChanged.</summary>
    /// <param name="value">The Value value.</param>
    partial void OnTrendFollowingLiveChanged(bool value)
    {
        OnPropertyChanged(nameof(TrendFollowText));
        TrendDataUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Partially implements OnShowTrendAxesChanged.</summary>
    /// <param name="value">The Value value.</param>
    partial void OnShowTrendAxesChanged(bool value)
        => TrendDataUpdated?.Invoke(this, EventArgs.Empty);

    /// <summary>Partially implements OnTrendZoomChanged.</summary>
    /// <param name="value">The Value value.</param>
    partial void OnTrendZoomChanged(double value)
    {
        // Keep the logarithmic zoom within its range even if a binding supplies a value
        // directly; a non-finite value falls back to the default window.
        var clamped = double.IsFinite(value)
            ? Math.Clamp(value, 1d, Math.Log10(3_600d))
            : Math.Log10(60d);
        // Assigning the clamped value re-enters this handler with an in-range value, so the
        // refresh below runs once, on that second pass, and is skipped here to avoid drawing a
        // window the property no longer holds. For example 4.2 becomes log10(3600) ≈ 3.56
        // seconds-exponent, an hour; NaN becomes log10(60) ≈ 1.78, a minute.
        if (value != clamped)
        {
            TrendZoom = clamped;
            return;
        }
        OnPropertyChanged(nameof(TrendWindowText));
        UpdateTrends(_displayTrendSamples, _displayTrendSignals);
    }

    partial void OnDesignSizingChanged(PlantTestDesignSizing? value) => RaiseSizingDisplayProperties();
    partial void OnDesignCalculationSummaryChanged(string? value) =>
        OnPropertyChanged(nameof(DesignCalculationSummaryDisplay));
    /// <summary>
    /// While installingPreview is set, the process refresh is skipped. The preview is still entered
    /// or paused, so a stage change always leaves playback matching IsPreview.
    /// </summary>
    partial void OnSelectedStageIndexChanged(int value)
    {
        if (!installingPreview)
        {
            RefreshProcess();
        }
        OnPropertyChanged(nameof(IsPreview));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(HasEquipmentNotice));
        if (Preview != null)
        {
            if (IsPreview)
            {
                Preview.Enter();
            }
            else
            {
                Preview.PausePlayback();
            }
        }
    }
    /// <summary>
    /// Order matters here. The services and the criterion items switch units first, and then the
    /// display, results, recent samples and trends are rebuilt from one runner snapshot in the new
    /// unit.
    /// </summary>
    partial void OnSelectedUnitSystemChanged(SystemPointDisplayUnitSystem value)
    {
        Preview?.SetUnitSystem(value);
        Analysis?.SetUnitSystem(value);
        RaiseSizingDisplayProperties();
        RaiseUnitProperties();

        // 表示単位だけを切り替えても、監視条件より古い測定値が
        // 新しい単位の結果として残らないよう、数値結果も同じ基準で再構成します。
        foreach (PlantTestCriterionItem item in AcceptanceCriteria)
        {
            item.SetUnitSystem(value);
        }

        TelteRex.Models.PlantTestRunnerSnapshot snapshot = _runner.Snapshot;
        UpdateCurrentDisplay(snapshot.CurrentSample);
        Replace(
            Results,
            snapshot.Criteria.Select(item => new PlantTestCriterionResultItem(item, value)));
        // Only the newest 120 samples are shown, newest first. For example, 500 stored samples
        // give samples 381 to 500 listed from 500 down.
        Replace(
            RecentSamples,
            snapshot.RecentSamples.TakeLast(120).Reverse().Select(item => CreateLiveSampleItem(item, value)));
        // Trends are redrawn only when the snapshot holds samples, so an empty run keeps the
        // existing trend points.
        if (snapshot.RecentSamples.Count > 0)
        {
            UpdateTrends(snapshot.RecentSamples, snapshot.RecentSignalSamples);
        }

        // The summary is re-formatted only when a validation has already run. Before that,
        // ValidationSummary is left as it is.
        if (_lastValidation != null)
        {
            ValidationSummary = FormatValidationSummary(_lastValidation);
        }
    }
    /// <summary>
    /// Indicators and mini trends are refreshed on every change. Re-validation is skipped while a
    /// plan is loading or a test is active, so a running measurement keeps its original plan.
    /// </summary>
    partial void OnCondenserTypeChanged(TelteRex.Models.PlantTestCondenserType value)
    {
        // 種別が変わると評価指標も変わるため、表示を更新して計画を再検証します。
        UpdateSummaryIndicators(_summarySample);
        UpdateMiniTrends(_displayTrendSamples);
        if (_loadingPlan || IsActive)
        {
            return;
        }

        ValidatePlan();
    }
    partial void OnHeatCapacityChanged(double value) => OnPropertyChanged(nameof(HeatCapacityDisplay));
    /// <summary>
    /// Only the evaporator-side inputs and the full-load capacity rebuild the building from the
    /// machine design. Condenser and ambient changes update only their display text.
    /// </summary>
    partial void OnFullLoadCapacityKwChanged(double value)
    {
        OnPropertyChanged(nameof(FullLoadCapacityDisplay));
        RefreshBuildingFromMachineDesign();
    }
    partial void OnEvaporatorEnteringCelsiusChanged(double value)
    {
        OnPropertyChanged(nameof(EvaporatorEnteringDisplay));
        RefreshBuildingFromMachineDesign();
    }
    partial void OnEvaporatorLeavingCelsiusChanged(double value)
    {
        OnPropertyChanged(nameof(EvaporatorLeavingDisplay));
        RefreshBuildingFromMachineDesign();
    }
    partial void OnEvaporatorFlowKgPerSecondChanged(double value)
    {
        OnPropertyChanged(nameof(EvaporatorFlowDisplay));
        RefreshBuildingFromMachineDesign();
    }
    partial void OnCondenserEnteringCelsiusChanged(double value) =>
        OnPropertyChanged(nameof(CondenserEnteringDisplay));
    partial void OnCondenserLeavingCelsiusChanged(double value) =>
        OnPropertyChanged(nameof(CondenserLeavingDisplay));
    partial void OnCondenserFlowKgPerSecondChanged(double value) =>
        OnPropertyChanged(nameof(CondenserFlowDisplay));
    partial void OnAmbientCelsiusChanged(double value) =>
        OnPropertyChanged(nameof(AmbientTemperatureDisplay));
    partial void OnAssemblyLoadSourceCelsiusChanged(double? value) =>
        OnPropertyChanged(nameof(AssemblyLoadSourceDisplay));
    partial void OnUseVariableEvaporatorFlowChanged(bool value) => NotifyBuildingFlowProperties();

    /// <summary>Parses a number entered in the current culture, falling back to the invariant culture.</summary>
    /// <param name="value">The entered text.</param>
    internal static double ParseC(string value)
    {
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed))
        {
            return parsed;
        }
        // Unlike the first attempt, this last parse throws FormatException on unreadable text, so
        // callers get an exception rather than a default value.
        return double.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture);
    }

    /// <summary>Converts a Celsius temperature to the selected unit system.</summary>
    /// <param name="c">The temperature in degrees Celsius.</param>
    private double ToDisplayTemperature(double c)
        => SystemPointDisplayFormatter.TemperatureFromCelsius(c, SelectedUnitSystem);

    /// <summary>Formats a displayed temperature with its unit symbol.</summary>
    /// <param name="value">The temperature in the selected unit system.</param>
    private string FormatTemperature(double value)
        => double.IsFinite(value) ? $"{value:0.#} {TemperatureUnitSymbol}" : "—";

    /// <summary>Builds temperature gauges sharing one scale rounded to whole tens.</summary>
    /// <param name="defaultMaximum">The lowest upper bound of the scale, in degrees Celsius.</param>
    /// <param name="points">Label, measured value and setpoint for each gauge, in degrees Celsius.</param>
    private PlantSummaryIndicator[] BuildTemperatureIndicators(double defaultMaximum, params (string Label, double Value, double Setpoint)[] points)
    {
        // Value and setpoint both widen the scale, so a setpoint above every reading still lands
        // on the dial; non-finite entries are dropped so one missing sensor cannot make the bounds
        // infinite or NaN.
        var finite = points.SelectMany(point => new[] { point.Value, point.Setpoint }).Where(double.IsFinite).ToArray();
        // The scale always includes zero and is widened outward to whole tens, so readings of 7
        // and 43 give a 0–50 scale; with no finite values the range is zero to defaultMaximum.
        // Floor and Ceiling act on Celsius before the unit conversion, so the tens are Celsius
        // tens.
        var minimum = Math.Min(0d, Math.Floor(finite.DefaultIfEmpty(0d).Min() / 10d) * 10d);
        var maximum = Math.Max(defaultMaximum, Math.Ceiling(finite.DefaultIfEmpty(0d).Max() / 10d) * 10d);
        return points.Select((point, index) =>
        {
            // Only the last gauge carries the scale text and its setpoint, since all gauges share
            // one range and repeating it would add nothing; the earlier gauges get an empty
            // string.
            var scaleText = index == points.Length - 1
                ? $"{ToDisplayTemperature(minimum):0.#}–{ToDisplayTemperature(maximum):0.#} {TemperatureUnitSymbol}"
                    + (double.IsFinite(point.Setpoint)
                        ? " · " + Text("PlantTest_Setpoint", "Setpoint") + " " + FormatTemperature(ToDisplayTemperature(point.Setpoint))
                        : "")
                : "";
            return new PlantSummaryIndicator(
                point.Label,
                ToDisplayTemperature(point.Value),
                ToDisplayTemperature(minimum),
                ToDisplayTemperature(maximum),
                FormatTemperature(ToDisplayTemperature(point.Value)),
                scaleText,
                ToDisplayTemperature(point.Setpoint));
        }).ToArray();
    }

    /// <summary>A trend series available to the chart cursor.</summary>
    private sealed partial record PlantTestCursorSeries(PlantTestTrendChart Chart, PointCollection Points, double[] Values, string Unit, Brush Brush);
}
