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
    /// <summary>Partially implements UseEnvironmentAcceptance.</summary>
    [RelayCommand]
    private void UseEnvironmentAcceptance()
        => ApplyStartupEnvironmentAcceptancePack();
    /// <summary>Partially implements EstimateBuildingFlows.</summary>
    [RelayCommand(CanExecute = nameof(CanEstimateBuildingFlows))]
    private void EstimateBuildingFlows()
    {
        // Demand is tried in the current culture first, then with commas turned into points under
        // the invariant culture, so "12,5" is accepted whatever the machine's culture.
        if (double.TryParse(BuildingHeatDemand, NumberStyles.Float, CultureInfo.CurrentCulture, out var kw) ||
            double.TryParse(BuildingHeatDemand.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out kw))
        {
            // The two boundary temperatures go through ParseC, which throws on text that neither
            // culture can read, unlike the demand parse just above.
            var flow = PlantTestDesignSupport.EstimateFlowLpm(
                kw,
                PlantTestDesignSupport.WaterCelsiusToKelvin(ParseC(MachineReturnTargetTemperature)),
                PlantTestDesignSupport.WaterCelsiusToKelvin(ParseC(BuildingSupplyTemperature)));
            // The flow is written with the invariant culture, so the field holds a point decimal
            // even where the user's culture uses a comma; ParseC reads it back through its
            // invariant fallback.
            BuildingMachineFlowRate = flow.ToString("0.#", CultureInfo.InvariantCulture);
            BuildingFlowEstimate = $"Estimated {flow:0.#} L/min from the entered demand and boundary temperatures";
        }
        else
        {
            // Unparsable demand clears the estimate text but leaves any earlier flow rate in
            // place.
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
        // Only inputs that name a device model (ModelId above zero) are checked against the device
        // list; when none do, the calculation runs without that check.
        var references = new[] { entry, machine, component }.Where(item => item.ModelId > 0).ToList();
        if (references.Count > 0 && !ValidateDeviceReferences(references))
        {
            return;
        }
        EditableDesignResult = DesignCalculator.Calculate(_staging.Plan.Design, entry, machine, component);
        ShowDiagnostics = true;
        OnPropertyChanged(nameof(BuildingStabilityEstimate));
        // The solved result is only marked pending here; it becomes the staged plan when
        // StageCalculatedDesign applies it.
        _staging.MarkDesignPending();
        Status = "Solved. Apply the result to review and use it, then validate or start the test.";
        Save();
    }

    /// <summary>Partially implements StageCalculatedDesign.</summary>
    [RelayCommand]
    private void StageCalculatedDesign()
    {
        if (EditableDesignResult == null)
        {
            return;
        }

        // ApplyDesign reports whether the result was accepted; the fields are refreshed from the
        // staged plan only after that, so a rejected result never reaches the form.
        var state = _staging.ApplyDesign(EditableDesignResult);
        if (!state.DesignApplied)
        {
            // A failed result is never staged as acceptable settings; the user stays
            // on the setup tab with the current staged plan intact.
            Status = "The calculation did not converge and its result was not applied. Review the inputs and calculate again.";
            var diagnostics = string.Join(" ", EditableDesignResult.Diagnostics);
            if (!string.IsNullOrWhiteSpace(diagnostics))
            {
                Status += $" {diagnostics}";
            }
            return;
        }

        ApplySetupPlanToFields(_staging.Plan);
        CurrentWorkspaceTab = PlantTestSection.Setup;
        Status = HasEngineeringAccess
            ? Text("PlantTest_Status_SettingsReturnedToReview", "Settings returned to review. The run is paused until settings are applied.")
            : "Settings returned to review. The run is paused until settings are applied.";
        Save();
    }
    /// <summary>Partially implements OpenPlan.</summary>
    [RelayCommand]
    private void OpenPlan()
    {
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
        var path = PlantTestPlanStore.DefaultPath;
        ApplyPlanToStagedState();
        Status = $"Exported plant plan: {path}";
    }

    /// <summary>Partially implements ValidatePlan.</summary>
    [RelayCommand]
    private void ValidatePlan()
    {
        ApplyPlanToStagedState();
        ValidationSummary = "Settings validated: unit limits, sensor limits and runtime minimums are clear.";
    }
    /// <summary>Partially implements AddPhase.</summary>
    [RelayCommand]
    private void AddPhase()
    {
        // A new phase copies the selected phase, or the last one when nothing is selected; with an
        // empty list nothing is added.
        var source = SelectedPhase ?? Phases.LastOrDefault();
        if (source == null)
        {
            return;
        }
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
            // At least one phase must remain, so the last one is refused before the criteria
            // check.
            if (Phases.Count <= 1)
            {
                Status = Text("PlantTest_Status_CannotRemoveLastPhase", "A plant test must keep at least one phase.");
                return;
            }
            // The match is ordinal and case-sensitive, the same rule the criteria use to name
            // their target phase.
            var referenced = Criteria.Where(criterion => string.Equals(criterion.TargetPhase, phase.Name, StringComparison.Ordinal)).ToList();
            if (referenced.Count > 0)
            {
                Status = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    Text("PlantTest_Status_PhaseStillReferenced", "Phase “{0}” is still used by {1} acceptance criterion/criteria; retarget or remove those criteria first."),
                    phase.Name,
                    referenced.Count);
                return;
            }
            Phases.Remove(phase);
            // Selection moves to the first phase only when the removed phase was the selected one.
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
        Criteria.Add(new PlantTestCriterionItem(UniqueName(Text("PlantTest_CriterionNewName", "Criterion")), SelectedEvaluationScope));
        SelectedCriterion = Criteria[^1];
    }
    /// <summary>Partially implements RemoveCriterion.</summary>
    [RelayCommand]
    private void RemoveCriterion(PlantTestCriterionItem? criterion)
    {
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
        // Each start builds a fresh runner from the current plan, so edits made since the last run
        // take effect here and the previous runner is discarded.
        _runner = new PlantTestRunner(ToPlan(), progressReporter: RunProgress);
        _runner.SetAutoAcceptanceObjective(AutomaticAcceptanceSetAbsoluteError);
        _runner.Resume(DateTime.UtcNow);
        // The periodic timers are halted for a fresh start; ResumeRun resumes them but this method
        // does not restart them.
        SaveTimer?.Stop();
        StatusTimer?.Stop();
        TrendRefreshTimer?.Stop();
        PhaseCalculationBlocked = false;
        TrendHistoryHeader = null;
        _stateCheckpointService.CaptureSystemState();
        CommandManager.InvalidateRequerySuggested();
        Status = Text("PlantTest_Status_Started", "Plant test started. Keep the installation visible and record the report only after the run completes.");
        // Paths and the report snapshot are cleared so a new run cannot show evidence or a report
        // left from the one before.
        EvidencePath = ""; ReportPath = ""; _autoHistoryLoaded = false;
        _reportSnapshot = null;
        // The run task is not awaited, so the command returns at once and the UI stays responsive
        // while it works.
        _ = RunAsync(_runner);
    }
    /// <summary>Partially implements PauseRun.</summary>
    [RelayCommand]
    private void PauseRun()
    {
        _runner?.Pause(); _stateCheckpointService.CaptureSystemState(); SaveTimer?.Stop(); StatusTimer?.Stop(); TrendRefreshTimer?.Stop(); CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Partially implements ResumeRun.</summary>
    [RelayCommand]
    private void ResumeRun()
    {
        // Resuming is refused while an earlier worker is still running, so two RunAsync loops
        // never drive the same runner.
        if (!CanResume || _runner == null || _worker is { IsCompleted: false })
        {
            return;
        }

        PhaseCalculationBlocked = false;
        TrendHistoryHeader = null;
        _runner.Resume(DateTime.UtcNow);
        // Trend buffers are reset on resume so the expected-sample count restarts from this moment
        // instead of counting the paused gap.
        _expectedTrendSamples = 0; _expectedTrendStartUtc = DateTime.UtcNow; _displayTrendSamples = default!; _displayTrendSignals = []; _liveTrendDisplay = [];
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
        // While the worker is still running, Stop only signals it and the status shows stopping;
        // FinalizeRunAsync is not called on this path.
        if (_worker is { IsCompleted: false })
        {
            _runner.Stop();
            StatusTimer?.Stop();
            Status = Text("PlantTest_Status_Stopping", "Stopping plant test…");
            CommandManager.InvalidateRequerySuggested();
            return;
        }
        // With the worker finished and no review available yet, the run is stopped and finalized
        // here; once CanReview holds, a second stop does nothing.
        if (!CanReview)
        {
            _runner.Stop();
            _ = FinalizeRunAsync(_runner);
        }
    }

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
