/*
 * Turns vessel trend results, tuning job progress and per-run evidence summaries into the chart
 * point collections, range captions, status text and gate properties that the analysis view binds
 * to. Each Apply method has a matching Clear method that resets the same properties with empty
 * collections and default captions, and the Clear methods increment their request version
 * counters. RefreshStudyRunSet gives every run a study status measured against the calibration
 * run, raises change notifications for the gate properties, and then calls RefreshWorkflow.
 * RefreshWorkflow rebuilds the nine-step checklist and the next-gate summary from that state.
 * RefreshComparisons gathers metrics across all runs and then calls RefreshSelectedDetails for the
 * selected run.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class PlantTestAnalysisViewModel : ObservableObject
{
    /// <summary>
    /// Scales every vessel series onto one shared elapsed-time axis so the charts line up. Samples
    /// must not be empty, because Min and Max on an empty sequence throw InvalidOperationException.
    /// </summary>
    private void ApplyVesselTrend(PlantTestVesselTrendResult trend)
    {
        var minimumSeconds = trend.Samples.Min(item => item.ElapsedSeconds);
        var maximumSeconds = trend.Samples.Max(item => item.ElapsedSeconds);
        // Inlet and outlet flows share one axis from zero, so their lines can be compared
        // directly. The axis never goes below 1.0 kg/s, so near-zero flow still gets a usable
        // scale: with peak flows of 0.4 the axis runs 0–1.0, and with a peak of 3.2 it runs 0–3.2.
        var massFlowMaximum = Math.Max(1.0, trend.Samples.Max(item => Math.Max(item.MassFlowInKgPerSecond, item.MassFlowOutKgPerSecond)));
        // Net flow uses a symmetric axis that is never narrower than ±0.1. For example, net flows
        // of −0.5 and 0.2 give ±0.5, which keeps zero on the centre line.
        var netFlowMaximum = Math.Max(0.1, trend.Samples.Max(item => Math.Abs(item.NetMassFlowKgPerSecond)));
        // The level axis is always fixed at 0–100 percent, whatever range the samples actually
        // cover.
        VesselLevelTrendPoints = PlotPoints(trend.Samples, item => item.ElapsedSeconds, item => item.LevelPercent, minimumSeconds, maximumSeconds, 0.0, 100.0);
        VesselMassFlowInTrendPoints = PlotPoints(trend.Samples, item => item.ElapsedSeconds, item => item.MassFlowInKgPerSecond, minimumSeconds, maximumSeconds, 0.0, massFlowMaximum);
        VesselMassFlowOutTrendPoints = PlotPoints(trend.Samples, item => item.ElapsedSeconds, item => item.MassFlowOutKgPerSecond, minimumSeconds, maximumSeconds, 0.0, massFlowMaximum);
        VesselNetMassFlowTrendPoints = PlotPoints(trend.Samples, item => item.ElapsedSeconds, item => item.NetMassFlowKgPerSecond, minimumSeconds, maximumSeconds, -netFlowMaximum, netFlowMaximum);
        // Only samples with a finite recorded residual are plotted. They still use the full time
        // range from all samples, so a residual series that starts late stays aligned with the
        // other charts.
        var residualSamples = trend.Samples
            .Where(item => item.BoundaryResidualKg.HasValue && double.IsFinite(item.BoundaryResidualKg.Value))
            .ToArray();
        if (residualSamples.Length > 0)
        {
            // The null-forgiving Value access here relies on the filter above, which keeps only
            // samples where HasValue is true and the value is finite.
            var residualMaximum = Math.Max(0.1, residualSamples.Max(item => Math.Abs(item.BoundaryResidualKg!.Value)));
            VesselBoundaryResidualTrendPoints = PlotPoints(residualSamples, item => item.ElapsedSeconds,
                item => item.BoundaryResidualKg!.Value, minimumSeconds, maximumSeconds, -residualMaximum, residualMaximum);
            // Both the residual bound and the trend's largest residual change pass through
            // DisplayMass, so they appear in the same unit as MassDisplayUnit.
            VesselBoundaryResidualRange = $"Boundary residual ±{DisplayMass(residualMaximum):0.###} {MassDisplayUnit} · change {DisplayMass(trend.MaximumBoundaryResidualChangeKg):0.###} {MassDisplayUnit}";
        }
        else
        {
            // Assigning an empty collection instead of leaving the old one clears residual points
            // left over from an earlier trend.
            VesselBoundaryResidualTrendPoints = new PointCollection();
            VesselBoundaryResidualRange = $"Boundary residual ({MassDisplayUnit}) · not recorded for this equilibrium vessel";
        }
        VesselLevelRange = $"Level 0–100% · saturated {trend.SaturationPercent:0.#}%";
        VesselFlowRange = $"Inlet / outlet 0–{DisplayFlow(massFlowMaximum):0.###} {FlowDisplayUnit}";
        VesselNetFlowRange = $"Net flow ±{DisplayFlow(netFlowMaximum):0.###} {FlowDisplayUnit} · zero centered";
        // Shows the plotted sample count against the source sample count, for example "500/12,000
        // points".
        VesselTimeRange = $"Elapsed {minimumSeconds:0.#}–{maximumSeconds:0.#} s · {trend.Samples.Count:N0}/{trend.SourceSampleCount:N0} points";
        VesselStatus = trend.Status + " Net flow is inlet minus outlet; a stationary high level under negative net flow is a drain mismatch.";
        // The flag is set last, after every series and caption has been assigned.
        HasVesselTrend = true;
    }

    /// <summary>
    /// Resets all vessel charts and captions and increments _vesselRequestVersion. When
    /// clearOptions is true, it also empties the vessel choices and the current selection.
    /// </summary>
    private void ClearVesselTrend(string status, bool clearOptions)
    {
        _vesselRequestVersion++;
        if (clearOptions)
        {
            // The suppression flag is raised only while the options and the selection are cleared,
            // so code that checks it can tell these changes from a user's selection.
            _suppressVesselSelection = true;
            VesselOptions.Clear();
            SelectedVesselOption = null;
            _suppressVesselSelection = false;
        }
        // A new collection is assigned to each series instead of clearing the bound one, which
        // matches how ApplyVesselTrend replaces the series.
        VesselLevelTrendPoints = new PointCollection();
        VesselMassFlowInTrendPoints = new PointCollection();
        VesselMassFlowOutTrendPoints = new PointCollection();
        VesselNetMassFlowTrendPoints = new PointCollection();
        VesselBoundaryResidualTrendPoints = new PointCollection();
        VesselLevelRange = "Level 0–100%";
        VesselFlowRange = $"Mass flow ({FlowDisplayUnit})";
        VesselNetFlowRange = $"Net mass flow ({FlowDisplayUnit})";
        VesselBoundaryResidualRange = $"Boundary residual ({MassDisplayUnit}) · not recorded";
        VesselTimeRange = "Elapsed time (s)";
        VesselStatus = status;
        HasVesselTrend = false;
    }

    /// <summary>
    /// Drops the current candidate trend and increments _trendRequestVersion. It then resets the
    /// candidate charts and clears the thermal and controller evidence with prompts to select a
    /// candidate.
    /// </summary>
    private void ClearCandidateTrend(string status)
    {
        _trendRequestVersion++;
        _currentTrend = null;
        ScheduledLoadTrendPoints = new PointCollection();
        RecordedCapacityTrendPoints = new PointCollection();
        CandidateCapacityTrendPoints = new PointCollection();
        CandidateErrorTrendPoints = new PointCollection();
        TrendCapacityRange = $"Capacity ({CapacityDisplayUnit})";
        TrendErrorRange = $"Candidate error ({CapacityDisplayUnit})";
        TrendTimeRange = "Elapsed time (s)";
        TrendStatus = status;
        HasCandidateTrend = false;
        // This runs after _currentTrend is set to null and the series are reset, so it works on
        // the cleared trend state.
        RefreshResponseEvents();
        ClearThermalEvidence("Select a tuning candidate to build synchronized water-side evidence.");
        ClearControllerEvidence("Select a tuning candidate with replay-compatible controller-input evidence.", true);
    }

    /// <summary>
    /// Copies a job progress report into the job properties the view shows, then refreshes the
    /// command gates and the workflow checklist.
    /// </summary>
    private void ApplyJobProgress(PlantTestTuningJobProgress progress)
    {
        CurrentTuningJobState = progress.State;
        TuningJobState = progress.State.ToString();
        TuningJobStatus = progress.Stage + " · " + progress.Message;
        TuningJobCounters = $"{progress.CompletedEvaluationCount} completed · {progress.ReusedEvaluationCount} reused · {progress.RejectedPhysicalCandidateCount} physical rejected · {progress.RejectedValidationCandidateCount} validation rejected";
        // Seconds are formatted as hours, minutes and seconds; for example, 3725 s is shown as
        // 01:02:05.
        TuningJobTiming = $"{TimeSpan.FromSeconds(progress.ElapsedSeconds):hh\\:mm\\:ss} elapsed · {TimeSpan.FromSeconds(progress.BudgetRemainingSeconds):hh\\:mm\\:ss} remaining";
        TuningJobFolder = _activeJobDirectory;
        // Notifications are raised before RefreshWorkflow, which reads HasActiveTuningJob and
        // TuningJobStatus when it builds step 5.
        NotifyJobCommands();
        RefreshWorkflow();
    }

    /// <summary>
    /// Raises PropertyChanged for each job-related gate property so that bound controls and
    /// commands read their values again.
    /// </summary>
    private void NotifyJobCommands()
    {
        OnPropertyChanged(nameof(HasTuningJob));
        OnPropertyChanged(nameof(HasActiveTuningJob));
        OnPropertyChanged(nameof(CanTuneSelected));
        OnPropertyChanged(nameof(CanEditRunSet));
        OnPropertyChanged(nameof(CanStartTuningJob));
        OnPropertyChanged(nameof(CanPauseTuningJob));
        OnPropertyChanged(nameof(CanResumeTuningJob));
        OnPropertyChanged(nameof(CanCancelTuningJob));
        OnPropertyChanged(nameof(CanLoadTuningJobResult));
    }

    /// <summary>
    /// Gives every run a study status from its role, its evidence summary and whether its replay
    /// has been verified. It then composes the run-set summary and refreshes the dependent gates
    /// and the workflow.
    /// </summary>
    private void RefreshStudyRunSet()
    {
        var calibration = CalibrationRun;
        // TryGetValue leaves calibrationSummary null when no summary is stored for the calibration
        // directory, and the validation checks below treat that as "assign a calibration run
        // first".
        _summaries.TryGetValue(calibration?.EvidenceDirectory ?? string.Empty, out var calibrationSummary);
        foreach (var run in Runs)
        {
            var replayVerified = _verifiedReplayDirectories.Contains(run.EvidenceDirectory);
            // A run without a loaded summary is marked incompatible, and none of the role checks
            // run for it.
            if (!_summaries.TryGetValue(run.EvidenceDirectory, out var summary))
            {
                run.UpdateStudyStatus(false, replayVerified, "Evidence summary is unavailable.");
                continue;
            }
            // The calibration run is judged on its own summary and never against itself.
            if (run.StudyRole == PlantTestAnalysisRunRole.Calibration)
            {
                var calibrationCompatibility = PlantTestTuningRunSetPolicy.EvaluateCalibration(summary);
                run.UpdateStudyStatus(calibrationCompatibility.Compatible, replayVerified,
                    calibrationCompatibility.Compatible
                        ? replayVerified ? "Calibration · replay verified" : "Calibration · Verify replay required"
                        : "Calibration blocked · " + calibrationCompatibility.Reason);
                continue;
            }
            // Validation and excluded runs are both checked against the calibration summary. This
            // result decides the validation status and the excluded run's compatible flag.
            var compatibility = calibrationSummary == null
                ? new PlantTestTuningRunCompatibility(false, "Assign a calibration run first.")
                : PlantTestTuningRunSetPolicy.EvaluateValidation(calibrationSummary, summary);
            if (run.StudyRole == PlantTestAnalysisRunRole.Validation)
            {
                run.UpdateStudyStatus(compatibility.Compatible, replayVerified,
                    compatibility.Compatible
                        ? replayVerified ? "Validation · compatible and replay verified" : "Validation · compatible; Verify replay required"
                        : "Validation blocked · " + compatibility.Reason);
            }
            else
            {
                // An excluded run counts as compatible when it could be added as validation. With
                // no calibration assigned, it also counts as compatible when it could itself
                // become the calibration run.
                var asCalibration = PlantTestTuningRunSetPolicy.EvaluateCalibration(summary);
                var status = calibration == null
                    ? asCalibration.Compatible ? "Excluded · can be assigned as calibration" : "Excluded · " + asCalibration.Reason
                    : compatibility.Compatible ? "Excluded · compatible; explicitly add as validation" : "Excluded · " + compatibility.Reason;
                run.UpdateStudyStatus(compatibility.Compatible || (calibration == null && asCalibration.Compatible),
                    replayVerified, status);
            }
        }
        var included = IncludedValidationRuns;
        // Blocked runs are every non-excluded run that is either incompatible or not replay
        // verified. Each one is listed in the summary with its role, id and status.
        var blocked = Runs.Where(item => item.StudyRole != PlantTestAnalysisRunRole.Excluded && (!item.StudyCompatible || !item.ReplayVerified)).ToArray();
        // The excluded count is the total number of runs minus the one calibration run minus the
        // included validation runs. For example, 5 runs with 2 included gives 2 excluded.
        RunSetSummary = calibration == null
            ? "No calibration run is assigned. Select replay-compatible evidence and choose Use as calibration."
            : $"Calibration: {calibration.DisplayName}; validation runs: {included.Count}; excluded: {Runs.Count - 1 - included.Count}. " +
                (blocked.Length > 0 ? "Blocked: " + string.Join("; ", blocked.Select(item => $"{item.RoleDisplay} {item.RunId}: {item.StudyStatus}")) + "." :
                included.Count == 0 ? "Ready for a held-out-window study; no independent validation run is included." :
                "All explicitly included runs are compatible and replay verified.");
        // These notifications come after every run status is updated, so the gates read the new
        // compatibility values.
        OnPropertyChanged(nameof(CanTuneSelected));
        OnPropertyChanged(nameof(CanStartTuningJob));
        OnPropertyChanged(nameof(CanEditRunSet));
        OnPropertyChanged(nameof(CanPreviewProposalDraft));
        OnPropertyChanged(nameof(CanGenerateLoadTimeline));
        RefreshWorkflow();
    }

    /// <summary>
    /// Clears and rebuilds all nine workflow steps on each call, then sets WorkflowSummary to the
    /// first gate that is not yet met.
    /// </summary>
    private void RefreshWorkflow()
    {
        WorkflowSteps.Clear();
        var selected = SelectedRun;
        var calibration = CalibrationRun;
        var startupCompatible = calibration?.StudyCompatible == true;
        var replayVerified = calibration?.ReplayVerified == true;
        var runSetReady = IsStudyRunSetReady;
        // Step 5 counts as done as soon as either candidate results or parameter importance
        // results exist.
        var coordinatesReady = TuningCandidates.Count > 0 || ParameterImportance.Count > 0;
        var proposalReady = _lastProposal != null;
        var draftPreviewReady = _lastDraftImportPreview?.Succeeded == true;
        var independentValidationReady = _lastIndependentValidationRunCount > 0;
        var evidenceReady = selected != null && (Findings.Count > 0 || MetricComparison.Count > 0);

        AddWorkflowStep(1, "Design the excitation", "Engineer review", "Outside Analyze / Tune: use timed startup, step/ramp, hold, unload, recovery, and shutdown phases with measurable acceptance criteria.", "Choose changes that independently excite the suspected response, scaling, flow, or vessel parameter.");
        AddWorkflowStep(2, "Run the external-control Plant Test", selected == null ? "Required" : "Captured", selected == null ? "No evidence run is loaded." : $"{selected.DisplayName}; {selected.SampleCount:N0} samples; outcome {selected.Outcome}.", "Activate the reviewed System Integration project, start I/O and compressor communications, then run the unchanged Plant Test through completion.");
        // startupCompatible is false when no calibration run is assigned, so step 3 is Blocked
        // both when the calibration is missing and when it is incompatible. It reads Passed only
        // when the calibration is also replay verified.
        AddWorkflowStep(3, "Verify evidence integrity and replay", !startupCompatible ? "Blocked" : replayVerified ? "Passed" : "Required",
            calibration == null ? RunSetSummary : !startupCompatible ? calibration.StudyStatus : replayVerified ? RunSetSummary : "Calibration is assigned but not replay verified. " + RunSetSummary,
            runSetReady ? "Continue to findings and response diagnostics." : "Assign explicit run roles, then select and Verify replay for every included run.");
        AddWorkflowStep(4, "Diagnose before tuning",
            selected == null ? "Blocked" : evidenceReady ? "Review" : "Ready",
            selected == null ? "No evidence is selected." : $"Review {Findings.Count} finding(s), run metrics, response direction, controller provenance, thermal/flow evidence, and vessel mass balance.",
            "Resolve invalid mappings, wrong direction, stale data, ownership conflicts, or missing excitation before changing parameters.");
        // States are checked in this order: Blocked when the run set is not ready, then Complete,
        // then Running while a job is active, and otherwise Ready.
        AddWorkflowStep(5, "Screen and fit bounded parameters",
            !runSetReady ? "Blocked" : coordinatesReady ? "Complete" : HasActiveTuningJob ? "Running" : "Ready",
            coordinatesReady ? $"{TuningCandidates.Count} comparison result(s); {ParameterImportance.Count} importance result(s)."
                : HasActiveTuningJob ? TuningJobStatus : "Only allow-listed compiled constants and parameters can be evaluated.",
            coordinatesReady ? "Compare sensitivity, importance, confidence, bounds, and parameter deltas." : "Run the validated study or start a persisted offline job.");
        // Once results exist, this step stays Loading until a candidate trend has been applied.
        AddWorkflowStep(6, "Compare physical response", !coordinatesReady ? "Blocked" : HasCandidateTrend ? "Ready" : "Loading",
            HasCandidateTrend ? "Selected candidate has synchronized capacity, event, controller, thermal, flow, and vessel evidence where available." : "Select a retained candidate and wait for isolated trend replay.",
            "Reject opposite direction, excessive dead time, overshoot, settling error, integrated error, saturation, or unexplained provenance changes.");
        // Step 7 reads Passed only when the validated study included at least one independent
        // evidence run. Held-out time windows alone leave it at "Independent run required".
        AddWorkflowStep(7, "Validate on held-out evidence", !_hasValidatedStudy ? "Blocked" : independentValidationReady ? "Passed" : "Independent run required",
            !_hasValidatedStudy ? "A validated coordinate study has not completed." : independentValidationReady
                ? $"Validated against {_lastIndependentValidationRunCount} compatible independent evidence run(s), plus held-out time windows."
                : "The study used held-out time windows only; no compatible independent evidence run was included.",
            independentValidationReady ? "Confirm the retained candidate improves calibration and independent validation without violating hard gates." : "Run a second unchanged Plant Test under a different useful load sequence, add it, and rerun the validated study.");
        // An exported proposal path moves the step from Ready to Exported and replaces the detail
        // text with that path.
        AddWorkflowStep(8, "Export a draft-only proposal", !proposalReady ? "Blocked" : string.IsNullOrWhiteSpace(_lastExportedProposalPath) ? "Ready" : "Exported",
            !proposalReady ? _hasValidatedStudy ? "No candidate passed the validation gate." : "Complete validated tuning first."
                : string.IsNullOrWhiteSpace(_lastExportedProposalPath) ? $"Proposal {_lastProposal!.ProposalId} is reviewable and cannot activate runtime." : _lastExportedProposalPath,
            proposalReady && string.IsNullOrWhiteSpace(_lastExportedProposalPath) ? "Export .modbustune and retain it with the source evidence and reports." : "Do not treat export as Apply or Activate.");
        // Precedence is draft opened, then a successful preview, then a proposal being available,
        // and otherwise Blocked.
        AddWorkflowStep(9, "Create and review a separate System draft",
            _proposalDraftOpened ? "Draft opened" : draftPreviewReady ? "Verified preview" : proposalReady ? "Ready" : "Blocked",
            _proposalDraftOpened ? "A separate System draft was opened from the verified source snapshot. Analyze / Tune did not compile, Apply, or Activate it."
                : draftPreviewReady ? $"Verified {_lastDraftImportPreview!.Changes.Count} bounded change(s); source and candidate signatures are recorded." : proposalReady ? "Use Draft import to verify the proposal against its hashed source graph, catalog, member identities, and bounds." : "A validated proposal is required before a separate draft can be created.",
            _proposalDraftOpened ? "In System, inspect the highlighted draft changes, then use the normal Compile → Review → explicit Activate workflow and run a new validation Plant Test."
                : draftPreviewReady ? "Open the verified proposal as a separate System draft; this action does not compile, Apply, or Activate it." : "Preview a validated .modbustune proposal in Draft import. No current draft or runtime is changed by preview.");
        // The conditions are checked in workflow order, so the summary names the earliest unmet
        // gate; for example, a missing calibration is reported before an unverified replay.
        WorkflowSummary = selected == null ? "Next gate: complete a Plant Test and add its Evidence V2 folder." :
            calibration == null ? "Next gate: assign one replay-compatible run as calibration." :
            !startupCompatible ? "Next gate: obtain replay-compatible Evidence V2 with a compiled graph signature." :
            !runSetReady ? "Next gate: resolve the explicit run-set compatibility reasons and Verify replay for every included run." :
            !_hasValidatedStudy ? "Next gate: review diagnostics, then run a validated study or persisted offline job." :
            !independentValidationReady ? "Next gate: add an independent held-out Plant Test and rerun validation." :
            !proposalReady ? "Validation completed, but no candidate passed; improve excitation or the model before retuning." :
            string.IsNullOrWhiteSpace(_lastExportedProposalPath) ? "Next gate: review the retained candidate and export a draft-only proposal." :
            !draftPreviewReady ? "Next gate: verify the proposal in Draft import against the immutable source evidence." :
            !_proposalDraftOpened ? "Next gate: open the verified proposal as a separate System draft." :
            "Analyze / Tune sequence complete. Continue only through the System draft Compile → Review → explicit Activate workflow, followed by a new validation test.";
    }

    /// <summary>
    /// Fills findings, controller correlations and parameter rows for the selected run. The
    /// collections are cleared first, so they stay empty when there is no selection or no summary.
    /// </summary>
    private void RefreshSelectedDetails()
    {
        Findings.Clear();
        ExternalControllerCorrelations.Clear();
        ParameterComparison.Clear();
        if (SelectedRun == null || !_summaries.TryGetValue(SelectedRun.EvidenceDirectory, out var summary))
        {
            ExternalControllerAcceptanceState = "Not available";
            ExternalControllerAcceptanceSummary = "Attach an external controller log to evaluate three-compressor field acceptance.";
            ExternalControllerRecommendedAction = "Start controller logging before the Plant Test so cumulative counters have a baseline row.";
            ExternalControllerTuningGate = "Not evaluated · existing evidence and replay gates apply.";
            ExternalControllerReportPath = string.Empty;
            return;
        }
        // Findings are ordered by descending Severity, with ties broken by title using a
        // case-insensitive comparison in the current culture.
        foreach (var finding in summary.Findings
            .OrderByDescending(item => item.Severity)
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase))
            Findings.Add(finding);
        foreach (var correlation in summary.ExternalControllerCorrelations)
            ExternalControllerCorrelations.Add(correlation);

        var acceptance = summary.ExternalControllerAcceptance;
        ExternalControllerAcceptanceState = acceptance.State.ToString();
        ExternalControllerAcceptanceSummary = acceptance.Summary;
        ExternalControllerRecommendedAction = acceptance.RecommendedAction;
        // Only a passed acceptance makes the run eligible; NotAvailable defers to the other gates,
        // and every other state blocks.
        ExternalControllerTuningGate = acceptance.State == PlantTestModbusAcceptanceState.Pass
            ? "Eligible · communication evidence passed."
            : acceptance.State == PlantTestModbusAcceptanceState.NotAvailable
                ? "Not evaluated · existing evidence and replay gates apply."
                : $"Blocked · {acceptance.State} communication evidence is diagnostic only.";
        // The acceptance report path is exposed only when the file exists under the run's
        // external-controller folder; otherwise it is an empty string.
        var reportPath = Path.Combine(summary.EvidenceDirectory, "external-controller", "acceptance-report.md");
        ExternalControllerReportPath = File.Exists(reportPath) ? reportPath : string.Empty;

        // Sorting by descending IsTunable puts tunable parameters first, because true sorts after
        // false. Each group is then ordered by display name.
        foreach (var descriptor in summary.Parameters
            .OrderByDescending(item => item.IsTunable)
            .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            ParameterComparison.Add(new PlantTestAnalysisParameterComparisonItem(SelectedRun.DisplayName, descriptor));
    }

    /// <summary>
    /// Rebuilds the metric table across every run that has a loaded summary, labelling each metric
    /// with its run's display name. It then refreshes the selected run's details.
    /// </summary>
    private void RefreshComparisons()
    {
        MetricComparison.Clear();
        foreach (var item in Runs)
        {
            if (!_summaries.TryGetValue(item.EvidenceDirectory, out var summary))
                continue;
            foreach (var metric in summary.Metrics)
                MetricComparison.Add(new PlantTestAnalysisMetricComparisonItem(item.DisplayName, metric));
        }
        RefreshSelectedDetails();
    }
}
