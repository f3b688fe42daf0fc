/*
 * Presents the plant test plan in the selected unit system and runs the commands that open, save,
 * validate, edit and execute it. Design values are stored in SI units (°C, kg/s) and converted
 * only as they are read or written. Editor fields are pushed into _plan through ApplyEditorToPlan
 * before each save or validation. ValidatePlan records _lastValidation, which StartRun checks
 * before handing the plan to the runner. Refresh copies the runner's Snapshot into state, results,
 * diagnostics and trends, and the first time it sees an active run reach a terminal state it opens
 * the results stage and queues the evidence for analysis. LoadPlan copies a plan into every editor
 * field while _loadingPlan is set, then validates it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TelteRex.Models;
using TelteRex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TelteRex.ViewModels;

public partial class PlantTestWorkspaceViewModel
{
    /// <summary>
    /// Each display property converts on every get and set through SystemPointDisplayFormatter
    /// using SelectedUnitSystem, so the SI backing value stays the same when the unit system
    /// changes; RaiseUnitProperties re-announces these properties instead of rewriting them.
    /// </summary>
    public double EvaporatorFlowDisplay
    {
        get => SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(EvaporatorFlowKgPerSecond, SelectedUnitSystem);
        set => EvaporatorFlowKgPerSecond = SystemPointDisplayFormatter.MassFlowToKilogramsPerSecond(value, SelectedUnitSystem);
    }
    public double CondenserEnteringDisplay
    {
        get => SystemPointDisplayFormatter.TemperatureFromCelsius(CondenserEnteringCelsius, SelectedUnitSystem);
        set => CondenserEnteringCelsius = SystemPointDisplayFormatter.TemperatureToCelsius(value, SelectedUnitSystem);
    }
    public double CondenserLeavingDisplay
    {
        get => SystemPointDisplayFormatter.TemperatureFromCelsius(CondenserLeavingCelsius, SelectedUnitSystem);
        set => CondenserLeavingCelsius = SystemPointDisplayFormatter.TemperatureToCelsius(value, SelectedUnitSystem);
    }
    public double CondenserFlowDisplay
    {
        get => SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(CondenserFlowKgPerSecond, SelectedUnitSystem);
        set => CondenserFlowKgPerSecond = SystemPointDisplayFormatter.MassFlowToKilogramsPerSecond(value, SelectedUnitSystem);
    }
    public double AmbientTemperatureDisplay
    {
        get => SystemPointDisplayFormatter.TemperatureFromCelsius(AmbientCelsius, SelectedUnitSystem);
        set => AmbientCelsius = SystemPointDisplayFormatter.TemperatureToCelsius(value, SelectedUnitSystem);
    }
    /// <summary>
    /// Null passes through in both directions, so clearing the box clears AssemblyLoadSourceCelsius
    /// rather than converting a zero.
    /// </summary>
    public double? AssemblyLoadSourceDisplay
    {
        get => AssemblyLoadSourceCelsius is { } celsius
            ? SystemPointDisplayFormatter.TemperatureFromCelsius(celsius, SelectedUnitSystem)
            : null;
        set => AssemblyLoadSourceCelsius = value is { } display
            ? SystemPointDisplayFormatter.TemperatureToCelsius(display, SelectedUnitSystem)
            : null;
    }

    /// <summary>
    /// When no fallback is given, the key itself becomes the fallback text passed to the
    /// localization lookup.
    /// </summary>
    private static string Text(string key, string? fallback = null)
        => Helpers.LocalizationResourceHelper.GetString(key, fallback ?? key);

    /// <summary>
    /// Strips a trailing parenthesised suffix, or a trailing °C or °F, with its surrounding
    /// whitespace, then appends the new unit in parentheses. For example, "Ambient temperature
    /// (°F)" with unit °C becomes "Ambient temperature (°C)", and "Leaving °C" with unit °F becomes
    /// "Leaving (°F)", so the unit is never doubled.
    /// </summary>
    private static string LabelWithUnit(string label, string unit)
        => System.Text.RegularExpressions.Regex.Replace(label, @"\s*(?:\([^)]*\)|°[CF])\s*$", string.Empty, System.Text.RegularExpressions.RegexOptions.CultureInvariant).Trim()
           + " (" + unit + ")";

    /// <summary>
    /// Raises every symbol, label and display value that depends on SelectedUnitSystem. A new
    /// unit-converted property must be added to this list, or the view keeps showing it in the old
    /// unit until something else raises it.
    /// </summary>
    private void RaiseUnitProperties()
    {
        RaiseBuildingProperties();
        OnPropertyChanged(nameof(TemperatureUnitSymbol));
        OnPropertyChanged(nameof(AssemblyLoadSourceDisplay));
        OnPropertyChanged(nameof(TemperatureDifferenceUnitSymbol));
        OnPropertyChanged(nameof(CapacityUnitSymbol));
        OnPropertyChanged(nameof(FlowUnitSymbol));
        OnPropertyChanged(nameof(SpecificHeatUnitSymbol));
        OnPropertyChanged(nameof(FullLoadCapacityLabel));
        OnPropertyChanged(nameof(DesignFlowLabel));
        OnPropertyChanged(nameof(EnteringTemperatureLabel));
        OnPropertyChanged(nameof(LeavingSetpointTemperatureLabel));
        OnPropertyChanged(nameof(LeavingTemperatureLabel));
        OnPropertyChanged(nameof(AmbientTemperatureLabel));
        OnPropertyChanged(nameof(HeatCapacityLabel));
        OnPropertyChanged(nameof(HeatCapacityDisplay));
        OnPropertyChanged(nameof(FullLoadCapacityDisplay));
        OnPropertyChanged(nameof(EvaporatorEnteringDisplay));
        OnPropertyChanged(nameof(EvaporatorLeavingDisplay));
        OnPropertyChanged(nameof(EvaporatorFlowDisplay));
        OnPropertyChanged(nameof(CondenserEnteringDisplay));
        OnPropertyChanged(nameof(CondenserLeavingDisplay));
        OnPropertyChanged(nameof(CondenserFlowDisplay));
        OnPropertyChanged(nameof(AmbientTemperatureDisplay));
    }

    /// <summary>
    /// Rebuilds text after a language change from the cached _summarySample, _resultSnapshot,
    /// _displayTrendSamples and the runner's current sample, without re-reading a new snapshot. The
    /// unit properties are raised last because labels are built from localized text.
    /// </summary>
    private void RefreshLocalizedText()
    {
        Preview?.RefreshText();
        UpdateSummaryIndicators(_summarySample);
        OnPropertyChanged(nameof(CurrentLoadBasis));
        RefreshResultsPresentation(_resultSnapshot);
        Process.Rebuild();
        OnPropertyChanged(nameof(StatusDisplay));
        OnPropertyChanged(nameof(ValidationSummaryDisplay));
        OnPropertyChanged(nameof(RunStateDisplay));
        OnPropertyChanged(nameof(OutcomeDisplay));
        OnPropertyChanged(nameof(CurrentPhaseDisplay));
        OnPropertyChanged(nameof(CurrentEvaporatorDisplay));
        OnPropertyChanged(nameof(CurrentEvaporatorCardDisplay));
        OnPropertyChanged(nameof(CurrentCondenserDisplay));
        OnPropertyChanged(nameof(CurrentCondenserCardDisplay));
        OnPropertyChanged(nameof(CurrentFlowDisplay));
        OnPropertyChanged(nameof(CurrentFlowCardDisplay));
        OnPropertyChanged(nameof(CurrentFlowSourceNote));
        UpdateMiniTrends(_displayTrendSamples);
        OnPropertyChanged(nameof(EvidencePathDisplay));
        OnPropertyChanged(nameof(ReportPathDisplay));
        OnPropertyChanged(nameof(EditLockedMessage));
        OnPropertyChanged(nameof(ReportExportMessage));
        UpdatePhaseTiming(_runner.Snapshot.CurrentSample);
        RaiseUnitProperties();
    }

    /// <summary>
    /// When editing is locked, only Status changes. When a host subscribes
    /// OpenSystemProjectRequested, the host does the opening and no file dialog appears. A
    /// cancelled dialog changes nothing, and a load exception is shown in Status instead of
    /// propagating.
    /// </summary>
    [RelayCommand]
    private void OpenPlan()
    {
        if (!CanEdit)
        {
            Status = EditLockedMessage;
            return;
        }

        if (OpenSystemProjectRequested is not null)
        {
            OpenSystemProjectRequested();
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open Plant Test Plan",
            Filter = "QuavoDor plant test (*.modbustest)|*.modbustest|JSON files (*.json)|*.json|All files (*.*)|*.*",
            InitialDirectory = _runner.WorkspacePaths.ProjectDirectory
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            OpenPlanFromPath(dialog.FileName);
        }
        catch (Exception exception)
        {
            Status = "Plan load failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Hands off to SaveSystemProjectRequested when a host subscribes it; otherwise it falls
    /// through to the file-dialog path in ExportPlan.
    /// </summary>
    [RelayCommand]
    private void SavePlan()
    {
        if (!CanEdit)
        {
            Status = EditLockedMessage;
            return;
        }

        if (SaveSystemProjectRequested is not null)
        {
            SaveSystemProjectRequested();
            return;
        }
        ExportPlan();
    }

    [RelayCommand]
    private void ExportPlan()
    {
        if (!CanEdit)
        {
            Status = EditLockedMessage;
            return;
        }
        // Validation runs before the dialog, so diagnostics and Status refresh even if the user
        // cancels. The save below goes ahead whatever the validation result.
        ValidatePlan();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save Plant Test Plan",
            Filter = "QuavoDor plant test (*.modbustest)|*.modbustest|All files (*.*)|*.*",
            DefaultExt = ".modbustest",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = _runner.WorkspacePaths.SuggestedTestPlanName,
            InitialDirectory = _runner.WorkspacePaths.SaveDirectory
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            SavePlanToPath(dialog.FileName);
        }
        catch (Exception exception)
        {
            Status = "Plan save failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Public path for saving without a dialog, so it repeats the edit-lock and assembly-error
    /// checks. ApplyEditorToPlan must run before _plans.Save, or the file would miss unapplied
    /// editor values. PlanPath is replaced only when no project path is active, so a project-backed
    /// workspace keeps showing the project's location.
    /// </summary>
    public void SavePlanToPath(string path)
    {
        if (!CanEdit)
        {
            Status = EditLockedMessage;
            return;
        }
        if (IsAssemblyTest && HasAssemblyEditorErrors)
        {
            Status = Text("PlantStage4_NumericError", "Correct the highlighted scenario values before saving or starting.");
            return;
        }
        ApplyEditorToPlan();
        _plans.Save(path, _plan);
        _runner.WorkspacePaths.UseTestPlan(path);
        if (string.IsNullOrEmpty(_runner.WorkspacePaths.ProjectPath))
        {
            PlanPath = Path.GetFullPath(path);
        }

        Status = "Saved " + Path.GetFileName(path) + ".";
    }

    /// <summary>
    /// After the runner validates _plan, the design flows and heat capacity are copied back from
    /// _plan into the editor, so the fields show the values the plan actually holds. AmbientPointId
    /// is written only when it differs by ordinal comparison, so an unchanged id does not re-run
    /// its setter.
    /// </summary>
    [RelayCommand]
    private void ValidatePlan()
    {
        if (IsAssemblyTest && HasAssemblyEditorErrors)
        {
            Status = Text("PlantStage4_NumericError", "Correct the highlighted scenario values before saving or starting.");
            return;
        }
        ApplyEditorToPlan();
        var result = _runner.Validate(_plan);
        RefreshEquipmentNotice();
        if (IsAssemblyTest)
        {
            EnablePointId = _plan.PointMappings.EnableRequest;
        }
        // Water and refrigerant design flows are owned by the activated System Project. The
        // Plant Test workspace no longer presents an editable proof flow that can silently
        // override a loaded project's value during validation or preview synchronisation.
        EvaporatorFlowKgPerSecond = _plan.Design.EvaporatorFlowKgPerSecond;
        CondenserFlowKgPerSecond = _plan.Design.CondenserFlowKgPerSecond;
        HeatCapacity = _plan.Fluid.HeatCapacityKjPerKgK;
        if (!string.Equals(AmbientPointId, _plan.PointMappings.AmbientTemperature, StringComparison.Ordinal))
        {
            AmbientPointId = _plan.PointMappings.AmbientTemperature;
        }
        // StartRun reads _lastValidation, so it must be stored here before CanStart and the
        // preview summary are re-announced.
        _lastValidation = result;
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(PreviewPreparationSummary));
        Replace(Diagnostics, result.Diagnostics.Select(item => new PlantTestDiagnosticItem(item)));
        ValidationSummary = FormatValidationSummary(result);
        Status = result.Succeeded
            ? "Plant test plan passed preflight validation. Design water and refrigerant flows come from the activated System Project."
            : "Correct the reported plan errors before starting.";
        OnPropertyChanged(nameof(ValidationStateDisplay));
        OnPropertyChanged(nameof(ValidationStatusBrush));
        // Only when the runner reports true is the whole snapshot re-read through Refresh; a
        // failed validation leaves the runner's preflight state alone.
        if (result.Succeeded && _runner.ClearFailedPreflightAfterValidation())
        {
            Refresh();
        }
        RefreshProcess();
    }

    /// <summary>
    /// Projects each phase item into a PlantTestProcessPhase (id, name, duration, start and end
    /// load) and passes the projection to Process with the current snapshot and injection drafts;
    /// Refresh builds the same projection inline.
    /// </summary>
    private void RefreshProcess() => Process.Update(
        _runner.Snapshot,
        Phases.Select(p => new TelteRex.Models.PlantTestProcessPhase(
            p.Id, p.Name, p.DurationSeconds, p.LoadStartPercent, p.LoadEndPercent)).ToArray(),
        InjectionDrafts);

    /// <summary>
    /// Example of the numbering: with three phases where "phase-4" already exists, number starts at
    /// 4 and moves to 5. The new phase lasts 300 s and holds the previous phase's ending load at
    /// both ends, so after a phase ending at 75 % it runs 75→75 %. With no phases, both loads are
    /// 0.
    /// </summary>
    [RelayCommand]
    private void AddPhase()
    {
        if (!CanEdit)
        {
            Status = EditLockedMessage;
            return;
        }
        // Numbering starts at the count plus one and skips any number whose Id is already used.
        var number = Phases.Count + 1;
        while (Phases.Any(p => p.Id == $"phase-{number}")) number++;
        // A newly appended phase steps from the previous ending by default rather than
        // silently repeating the whole plan; the engineer then edits each boundary as
        // required. This reflects the accurate, step-mode test procedure.
        Phases.Add(new PlantTestPhaseItem(new TelteRex.Models.PlantTestPhaseDefinition
        {
            Id = $"phase-{number}",
            Name = $"Phase {number}",
            DurationSeconds = 300,
            LoadStartPercent = Phases.LastOrDefault()?.LoadEndPercent ?? 0.0,
            LoadEndPercent = Phases.LastOrDefault()?.LoadEndPercent ?? 0.0
        }));
        // PlanDuration depends on the phase list, so it is raised after every add or remove.
        OnPropertyChanged(nameof(PlanDuration));
    }

    /// <summary>
    /// Removes by item reference and then re-announces PlanDuration.
    /// </summary>
    [RelayCommand]
    private void RemovePhase(PlantTestPhaseItem? phase)
    {
        if (!CanEdit || phase is null)
        {
            Status = EditLockedMessage;
            return;
        }
        Phases.Remove(phase);
        OnPropertyChanged(nameof(PlanDuration));
    }

    /// <summary>
    /// New criteria default to the leaving-temperature band kind with Tolerance 0.56 and
    /// RequiredPassPercent 95, and are built with the current SelectedUnitSystem so their display
    /// matches the other fields.
    /// </summary>
    [RelayCommand]
    private void AddCriterion()
    {
        if (!CanEdit)
        {
            Status = EditLockedMessage;
            return;
        }
        // Criterion numbering follows the count and skips Ids already in use, as with phases.
        var number = AcceptanceCriteria.Count + 1;
        while (AcceptanceCriteria.Any(c => c.Id == $"criterion-{number}")) number++;
        AcceptanceCriteria.Add(new PlantTestCriterionItem(new TelteRex.Models.PlantTestCriterionDefinition
        {
            Id = $"criterion-{number}",
            Name = $"Acceptance criterion {number}",
            Kind = TelteRex.Models.PlantTestCriterionKind.LeavingTemperatureWithinBand,
            Tolerance = 0.56,
            RequiredPassPercent = 95
        }, SelectedUnitSystem));
    }

    [RelayCommand]
    private void RemoveCriterion(PlantTestCriterionItem? criterion)
    {
        if (!CanEdit || criterion is null)
        {
            Status = EditLockedMessage;
            return;
        }
        AcceptanceCriteria.Remove(criterion);
    }

    /// <summary>
    /// Ignored in preview mode. When the plan has capacity actions and no successful validation is
    /// recorded, the preview contract checks a captured preview plan. A non-null block puts each of
    /// its diagnostic messages on its own line in Status and stops before anything is applied.
    /// </summary>
    [RelayCommand]
    private void StartRun()
    {
        if (IsPreview) return;
        if (_plan.CapacityActions.Count > 0 && _lastValidation?.Succeeded != true)
        {
            // Validation is the authoritative definition of what the final timeline is. Do not
            // predict precedents or require a prior successful preview merely to reach runner
            // validation. A successful initial preview still satisfies the existing workflow.
            var execution = PlantTestPreviewContract.ExecutionBlock(CapturePreviewPlan(), null);
            if (execution is not null)
            {
                Status = string.Join("\n", execution.Diagnostics.Select(d => d.Message));
                return;
            }
        }
        if (IsAssemblyTest && HasAssemblyEditorErrors)
        {
            Status = Text("PlantStage4_NumericError", "Correct the highlighted scenario values before saving or starting.");
            return;
        }
        ApplyEditorToPlan();
        ValidatePlan();
        // This method does not check the ValidatePlan result before calling Start; the go/no-go
        // and the message come from Start. On success the view jumps to stage 2, and Status takes
        // the runner's message in either case.
        if (_runner.Start(_plan, HasReportExportAccess, out var message))
        {
            SelectedStageIndex = 2;
            Refresh();
        }
        Status = message;
    }

    /// <summary>
    /// Pause and resume only call the runner and then mirror its snapshot through Refresh.
    /// </summary>
    [RelayCommand]
    private void PauseRun()
    {
        _runner.Pause();
        Refresh();
    }

    [RelayCommand]
    private void ResumeRun()
    {
        _runner.Resume();
        Refresh();
    }

    /// <summary>
    /// Switches to the results view and stage 3 at once, instead of waiting for Refresh to notice
    /// that the run has left its active state.
    /// </summary>
    [RelayCommand]
    private void StopRun()
    {
        _runner.Stop("Stopped by operator");
        SelectedResultsViewIndex = 0;
        SelectedStageIndex = 3;
        Refresh();
    }

    /// <summary>
    /// The CanExecute binding disables the command, but the method repeats the check because it can
    /// still be invoked directly. The checks run in order: report availability, export access, then
    /// a snapshot with at least one criterion result.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExportResultReport))]
    private void ExportReport()
    {
        if (!CanExportResultReport)
        {
            Status = ResultReportAvailability;
            return;
        }
        if (!HasReportExportAccess)
        {
            Status = ReportExportMessage;
            return;
        }
        var snapshot = _runner.Snapshot;
        if (snapshot.Criteria.Count == 0)
        {
            Status = "Complete or stop a plant test before exporting a report.";
            return;
        }
        // Uses at most the first 8 characters of RunId. For example, RunId "a1b2c3d4e5f6" gives
        // PlantTestReport_a1b2c3d4.pdf, and a 5-character id is used whole.
        var suggestedName = string.IsNullOrWhiteSpace(snapshot.RunId)
            ? "PlantTestReport.pdf"
            : "PlantTestReport_" + snapshot.RunId[..Math.Min(8, snapshot.RunId.Length)] + ".pdf";
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Plant Test Evidence Report",
            Filter = "PDF report (*.pdf)|*.pdf|All files (*.*)|*.*",
            DefaultExt = ".pdf",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Directory.Exists(snapshot.EvidenceDirectory)
                ? snapshot.EvidenceDirectory
                : _runner.WorkspacePaths.SaveDirectory,
            FileName = suggestedName
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            // ReportPath takes the path returned by the runner, and Status shows only its file
            // name.
            ReportPath = _runner.ExportLastReport(dialog.FileName);
            Status = "Report exported to " + Path.GetFileName(ReportPath) + ".";
        }
        catch (Exception exception)
        {
            Status = "Report export failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Synchronises every run-facing property from one Snapshot read, so all values shown after a
    /// call come from the same runner state.
    /// </summary>
    public void Refresh()
    {
        RefreshEquipmentNotice();
        ModuleEnableReadback = (_runner as PlantTestRunnerService)?.ModuleEnableReadback ?? string.Empty;
        RefreshPreviewPlanState();
        Preview?.CheckSourceState(false);
        OnPropertyChanged(nameof(AssemblyStartSummary));
        OnPropertyChanged(nameof(IndependentTestResults));
        var snapshot = _runner.Snapshot;
        Process.Update(
            snapshot,
            Phases.Select(p => new TelteRex.Models.PlantTestProcessPhase(
                p.Id, p.Name, p.DurationSeconds, p.LoadStartPercent, p.LoadEndPercent)).ToArray(),
            InjectionDrafts);
        // The is-patterns bind before &&, so this is true only when the previous state was
        // Running, Paused or Stopping and the new one is Completed, Aborted or Failed. Because
        // _lastRunnerState is overwritten next, only the first Refresh after the transition sees
        // it. For example, Running→Completed gives true, and the following Completed→Completed
        // call gives false.
        var wasRunning = _lastRunnerState is PlantTestRunState.Running or PlantTestRunState.Paused or PlantTestRunState.Stopping &&
            snapshot.State is PlantTestRunState.Completed or PlantTestRunState.Aborted or PlantTestRunState.Failed;
        _lastRunnerState = snapshot.State;
        // A changed RunId, including a change to or from null, turns live trend following back on.
        if (_trendRunId != snapshot.RunId)
        {
            _trendRunId = snapshot.RunId;
            // A new run always arms continuous following. A passed plan is an
            // annotation of that run’s live timebase, not a competing model.
            TrendFollowingLive = true;
        }

        RunState = snapshot.State.ToString();
        Outcome = snapshot.Outcome == PlantTestOutcome.NotRun ? "Not run" : snapshot.Outcome.ToString();
        Status = snapshot.Status;
        var sample = snapshot.CurrentSample;
        CurrentPhase = sample?.PhaseName ?? "Waiting";
        Elapsed = FormatDuration(snapshot.ElapsedSeconds);
        UpdatePhaseTiming(sample);
        // A zero or negative total shows 0 % and avoids dividing by zero. For example, 150 s of
        // 600 s gives 25 %, and elapsed time past the total is clamped to 100 %.
        ProgressPercent = snapshot.TotalDurationSeconds <= 0
            ? 0
            : Math.Clamp(snapshot.ElapsedSeconds / snapshot.TotalDurationSeconds * 100.0, 0, 100);
        UpdateCurrentDisplay(sample);
        EvidencePath = string.IsNullOrWhiteSpace(snapshot.EvidenceDirectory)
            ? "No evidence run created"
            : snapshot.EvidenceDirectory;
        ReportPath = string.IsNullOrWhiteSpace(snapshot.ReportPath)
            ? "No report generated"
            : snapshot.ReportPath;
        Replace(Results, snapshot.Criteria.Select(item => new PlantTestCriterionResultItem(item, SelectedUnitSystem)));
        // In Draft with no snapshot diagnostics, the list is left alone, so diagnostics produced
        // by ValidatePlan are not wiped by an empty draft snapshot.
        if (snapshot.Diagnostics.Count > 0 || snapshot.State != PlantTestRunState.Draft)
        {
            Replace(Diagnostics, snapshot.Diagnostics.Select(item => new PlantTestDiagnosticItem(item)));
        }
        if (wasRunning)
        {
            // Do not set Tests status from this presentation-time snapshot path. The
            // runner already created the complete Partial/Complete/Stopped message,
            // including an immediate final CSV flush failure. A late CurrentSample does
            // not imply that the diagnostics visible in this call are final.

            // Make completed evidence immediately available without moving durable trend
            // persistence or chart work onto the threshold/persistence path. The Analysis
            // workspace loads from its file on the existing background dispatcher path.
            SelectedResultsViewIndex = 0;
            SelectedStageIndex = 3;
            // The evidence load is started without awaiting it. Assembly tests go to
            // AssemblyAnalysis; other tests go to Analysis only when it is present.
            if (!string.IsNullOrWhiteSpace(snapshot.EvidenceDirectory))
            {
                if (IsAssemblyTest)
                {
                    AssemblyAnalysis.AddEvidenceDirectoryAsync(snapshot.EvidenceDirectory!);
                }
                else
                {
                    Analysis?.AddEvidenceDirectoryAsync(snapshot.EvidenceDirectory!);
                }
            }
        }
        // Trends are redrawn only when the newest sample's timestamp differs from the last one
        // rendered. The inspector list keeps the last 120 samples, newest first.
        if (snapshot.RecentSamples.Count > 0 && snapshot.RecentSamples[^1].TimestampUtc != _lastRenderedSampleUtc)
        {
            _lastRenderedSampleUtc = snapshot.RecentSamples[^1].TimestampUtc;
            UpdateTrends(snapshot.RecentSamples, snapshot.RecentSignalSamples);
            // A complete test has on the order of 24,000 one-second samples. Converting
            // and storing all of them again every fixed trend refresh makes the UI loop
            // look hung while each observable insertion duplicates the trend chart.
            // Keep the complete recording on disk and retain a bounded, immediately
            // reviewable recent-data inspector in the workspace.
            Replace(
                RecentSamples,
                snapshot.RecentSamples.TakeLast(120).Reverse().Select(item => CreateLiveSampleItem(item, SelectedUnitSystem)));
        }

        // These derived flags depend on the run state just copied, and the estimate command's
        // CanExecute is re-queried so its button matches.
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(UseMachineReturnSettings));
        OnPropertyChanged(nameof(IsPlanReadOnly));
        OnPropertyChanged(nameof(IsBuildingTemperatureReadOnly));
        OnPropertyChanged(nameof(CanEditBuildingMachineFlow));
        OnPropertyChanged(nameof(CanEstimateBuildingFlows));
        EstimateBuildingFlowsCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(CanResume));
        OnPropertyChanged(nameof(CanStop));
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(HasDiagnostics));
        OnPropertyChanged(nameof(EditLockedMessage));
        RefreshResultsPresentation(snapshot);
    }

    /// <summary>
    /// The preview undo is dropped and the preview source invalidated before anything changes.
    /// _plan is set and InjectionDraftsChanged is raised before the fields are copied. _loadingPlan
    /// stays true during the copies and is reset in finally even if a copy throws.
    /// </summary>
    private void LoadPlan(PlantTestPlan plan, string path, bool validate = true)
    {
        previewUndo = null;
        Preview?.InvalidateSource();
        _loadingPlan = true;
        try
        {
        _plan = plan;
        InjectionDraftsChanged?.Invoke(this, EventArgs.Empty);
        PlanPath = path;
        PlanName = plan.Name;
        PlanDescription = plan.Description;
        RequiredProjectId = plan.RequiredIntegrationProjectId;
        CondenserType = plan.CondenserType;
        FluidName = plan.Fluid.Name;
        GlycolPercent = plan.Fluid.GlycolPercent;
        HeatCapacity = plan.Fluid.HeatCapacityKjPerKgK;
        FullLoadCapacityKw = plan.Design.FullLoadCapacityKw;
        LoadDesignSizing(plan);
        EvaporatorEnteringCelsius = plan.Design.EvaporatorEnteringCelsius;
        EvaporatorLeavingCelsius = plan.Design.EvaporatorLeavingCelsius;
        EvaporatorFlowKgPerSecond = plan.Design.EvaporatorFlowKgPerSecond;
        CondenserEnteringCelsius = plan.Design.CondenserEnteringCelsius;
        CondenserLeavingCelsius = plan.Design.CondenserLeavingCelsius;
        CondenserFlowKgPerSecond = plan.Design.CondenserFlowKgPerSecond;
        AmbientCelsius = plan.Design.AmbientCelsius;
        AssemblyLoadSourceCelsius = plan.ThermalResponse.AssemblyLoadSourceCelsius;
        LoadBuildingEnvironment(plan);
        EvaporatorResponseSeconds = plan.ThermalResponse.EvaporatorReturnTimeConstantSeconds;
        InitializeEnteringAboveDesign = plan.ThermalResponse.InitializeEnteringAboveDesign;
        CondenserResponseSeconds = plan.ThermalResponse.CondenserLeavingTimeConstantSeconds;
        UseVariableEvaporatorFlow = plan.ThermalResponse.UseVariableEvaporatorFlow;
        MinimumEvaporatorFlowPercent = plan.ThermalResponse.MinimumEvaporatorFlowPercent;
        EvaporatorFlowResponseSeconds = plan.ThermalResponse.EvaporatorFlowTimeConstantSeconds;
        EvaporatorEnteringPointId = plan.PointMappings.EvaporatorEnteringTemperature;
        EvaporatorLeavingPointId = plan.PointMappings.EvaporatorLeavingTemperature;
        EvaporatorFlowPointId = plan.PointMappings.EvaporatorFlowPercent;
        RefrigerantLevelPointId = plan.PointMappings.RefrigerantLevelPercent;
        CondenserEnteringPointId = plan.PointMappings.CondenserEnteringTemperature;
        CondenserLeavingPointId = plan.PointMappings.CondenserLeavingTemperature;
        CondenserFlowPointId = plan.PointMappings.CondenserFlowPercent;
        AmbientPointId = plan.PointMappings.AmbientTemperature;
        EnablePointId = plan.PointMappings.EnableRequest;
        ReadyPointId = plan.PointMappings.ChillerReady;
        // Phases and criteria are replaced wholesale, and criteria are rebuilt in the current unit
        // system.
        Replace(Phases, plan.Phases.Select(item => new PlantTestPhaseItem(item)));
        Replace(AcceptanceCriteria, plan.AcceptanceCriteria.Select(item => new PlantTestCriterionItem(item, SelectedUnitSystem)));
        LoadAssemblyScenario(plan);
        RefreshKeyedSignalOptions();
        OnPropertyChanged(nameof(PlanDuration));
        }
        finally
        {
            _loadingPlan = false;
        }
        // Opening a preset is not an unsaved edit. Keep an editable run ready without
        // rewriting design fields from the engine, which would otherwise mark it “Edited”
        // immediately and let its own MVP recalculation overwrite the preset values.
        if (savedProjectPlanHash.Length == 0) MarkProjectPlanSaved();
        else RefreshPreviewPlanState();
        // Callers can skip validation by passing false; by default every load ends with a full
        // ValidatePlan.
        if (validate) ValidatePlan();
    }


    /// <summary>
    /// Every exit reports back through CompleteLoadTimelineDraftOpen with a success flag and a
    /// message, except when Analysis is null. The draft is cloned through _plans before loading, so
    /// editing it never touches the preview's plan object.
    /// </summary>
    private void OpenGeneratedLoadTimelineDraft(PlantLoadTimelineDraftPreview preview)
    {
        if (Analysis is null) return;
        if (!CanEdit)
        {
            Analysis.CompleteLoadTimelineDraftOpen(false, EditLockedMessage);
            return;
        }
        if (!preview.Succeeded || preview.DraftPlan is null)
        {
            Analysis.CompleteLoadTimelineDraftOpen(false,
                "The generated load timeline must pass preview before it can be opened.");
            return;
        }
        try
        {
            // A null ProjectDirectory makes Path.Combine throw, and the catch below reports that
            // as a failed open.
            var suggestedPath = Path.Combine(_runner.WorkspacePaths.ProjectDirectory!,
                string.IsNullOrWhiteSpace(preview.SuggestedFileName)
                    ? "GeneratedLoadTimeline.modbustest"
                    : preview.SuggestedFileName);
            // Material/precedent problems must stop opening the draft even when the
            // preview’s plant timing and criteria are otherwise runnable.
            if (!TryLoadCompatiblePlan(_plans.Clone(preview.DraftPlan), suggestedPath))
            {
                // Forwards whatever Status holds after the failed load as the failure message.
                Analysis.CompleteLoadTimelineDraftOpen(false, Status);
                return;
            }
            // Returns to the first stage so the newly loaded draft is shown for editing.
            SelectedStageIndex = 0;
            // State the ownership boundary explicitly: opening a generated proposal must
            // not merely imply that the later Save As is safe. Saving the unchanged draft
            // still follows the normal unsaved-plan prompts/overwrite guard, and it never
            // writes back to the timeline preview or its evidence source.
            Status = "Opened unsaved generated timeline '" + PlanName + "' as a new editable Plan draft. " +
                     "Review every phase and criterion, then use Save As. The evidence source plan was not changed.";
            Analysis.CompleteLoadTimelineDraftOpen(true, Status);
        }
        catch (Exception exception)
        {
            Analysis.CompleteLoadTimelineDraftOpen(false,
                "Could not open the generated Plant Test draft: " + exception.Message);
        }
    }
}
