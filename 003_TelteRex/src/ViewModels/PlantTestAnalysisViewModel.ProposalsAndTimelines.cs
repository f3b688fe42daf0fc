/*
 * Turns a finished tuning study into reviewable, draft-only outputs: candidate lists, an
 * exportable proposal, proposal import previews, load-timeline plan drafts and synchronized trend
 * plots. ShowStudy fills the candidate and importance lists and sets _lastProposal.
 * ExportDraftProposal and PreviewProposalDraft read that proposal, and ResetStudyResults clears it
 * along with both previews. Opening either kind of draft follows the same pattern: a stored
 * preview must have succeeded, an event hands it to a subscriber, and that subscriber reports back
 * through the matching Complete method. The candidate trend and controller evidence are built on
 * background tasks, and request version counters discard any result that a newer request has
 * overtaken.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using Microsoft.Win32;
using TelteRex.Services;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Text.Json;

namespace TelteRex.ViewModels;

public partial class PlantTestAnalysisViewModel : ObservableObject
{
    [RelayCommand]
    private void ExportDraftProposal()
    {
        // _lastProposal is set only by ShowStudy, and only when the study produced a proposal.
        // ResetStudyResults nulls it, so an empty study or a cleared view ends here.
        if (_lastProposal is null)
        {
            Status = "Run a validated study that passes its validation gate before exporting a proposal.";
            return;
        }

        // The default file name embeds the proposal id. The first filter entry matches DefaultExt,
        // so the .modbustune type is the one preselected.
        var dialog = new SaveFileDialog
        {
            Title = "Export draft tuning proposal",
            FileName = $"PlantTest_{_lastProposal.ProposalId}.modbustune",
            DefaultExt = ".modbustune",
            AddExtension = true,
            Filter = "QuavoDor tuning proposal (*.modbustune)|*.modbustune|JSON file (*.json)|*.json"
        };

        // ShowDialog returns a nullable bool, so cancelling or closing the dialog (false or null)
        // leaves Status and the stored path unchanged.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // The path the service returns is stored instead of dialog.FileName.
            // PreviewProposalDraft passes it on when previewing the in-memory proposal.
            var exportedPath = _tuning.ExportDraftProposal(_lastProposal, dialog.FileName);
            _lastExportedProposalPath = exportedPath;
            Status = $"Draft-only tuning proposal exported to {exportedPath}. It has not changed or activated Signal Logic.";
            RefreshWorkflow();
        }
        catch (Exception ex)
        {
            // Any export exception is only reported. _lastExportedProposalPath keeps its previous
            // value, and the workflow is not refreshed.
            Status = "Proposal export failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private void PreviewProposalDraft()
    {
        var calibrationRun = CalibrationRun;
        // Both the import service and a calibration run are needed, because every preview is
        // checked against that run's evidence directory.
        if (_proposalImports is null || calibrationRun is null)
        {
            ProposalImportStatus = "Proposal draft preview is unavailable until a calibration evidence run is assigned.";
            return;
        }

        PlantTestTuningDraftImportPreview preview;
        // A proposal from the current study takes precedence; the file picker is used only when no
        // study proposal is held.
        if (_lastProposal is not null)
        {
            // The exported path is empty if this proposal has not been exported since the study
            // was shown.
            preview = _proposalImports.Preview(_lastProposal, calibrationRun.EvidenceDirectory, _lastExportedProposalPath);
        }
        else
        {
            var dialog = new OpenFileDialog
            {
                Title = "Preview a draft-only tuning proposal",
                Filter = "QuavoDor tuning proposal (*.modbustune)|*.modbustune|JSON file (*.json)|*.json|All files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog() != true) return;
            preview = _proposalImports.PreviewFromFile(dialog.FileName, calibrationRun.EvidenceDirectory);
        }

        // Both branches end here, so a refused preview replaces the stored one just as a passed
        // preview does.
        ShowProposalImportPreview(preview);
    }

    /// <summary>
    /// A non-interactive variant that returns the preview to the caller. When services are missing,
    /// it builds a preview that carries only the status message and still shows it, which discards
    /// any earlier preview.
    /// </summary>
    public PlantTestTuningDraftImportPreview PreviewProposalDraftFromPath(string path)
    {
        var calibrationRun = CalibrationRun;
        var preview = _proposalImports is not null && calibrationRun is not null
            ? _proposalImports.PreviewFromFile(path, calibrationRun.EvidenceDirectory)
            : new PlantTestTuningDraftImportPreview { Status = "Proposal draft preview is unavailable until a calibration evidence run is assigned." };
        ShowProposalImportPreview(preview);
        return preview;
    }

    [RelayCommand]
    private void OpenProposalAsSystemDraft()
    {
        var preview = _lastDraftImportPreview;
        // The draft can be opened only from a stored preview that succeeded and carries a draft
        // graph. Otherwise the event is not raised.
        if (preview is null || !preview.Succeeded || preview.DraftGraph is null)
        {
            ProposalImportStatus = "Preview and pass every proposal/source check before opening a System draft.";
            return;
        }

        // With no subscriber nothing opens, yet the status still reports the request; the real
        // outcome arrives through CompleteProposalDraftOpen.
        TuningDraftOpenRequested?.Invoke(preview);
        ProposalImportStatus = "Separate System draft requested. Analyze / Tune did not compile, Apply, or Activate it.";
    }

    public void CompleteProposalDraftOpen(bool succeeded, string status)
    {
        // The host's result becomes the opened flag, and RefreshWorkflow then reflects it.
        _proposalDraftOpened = succeeded;
        ProposalImportStatus = status;
        Status = status;
        RefreshWorkflow();
    }

    private void ShowProposalImportPreview(PlantTestTuningDraftImportPreview preview)
    {
        // Any new preview resets the opened flag, so a draft opened from an earlier preview no
        // longer counts toward the workflow.
        _proposalDraftOpened = false;
        _lastDraftImportPreview = preview;
        ProposalDraftChanges.Clear();
        foreach (var change in preview.Changes)
            ProposalDraftChanges.Add(change);

        ProposalImportStatus = preview.Status;
        // Status summarizes the outcome, while ProposalImportStatus keeps the service's full
        // message.
        Status = preview.Succeeded
            ? $"Proposal preview passed for {preview.Changes.Count} change(s). No graph or runtime was changed."
            : "Proposal preview refused: " + preview.Status;
        // Raised because the stored preview has changed, and whether the open command is available
        // depends on it.
        OnPropertyChanged(nameof(CanOpenProposalDraft));
    }

    [RelayCommand]
    private void GenerateLoadTimelineDraft()
    {
        var calibrationRun = CalibrationRun;
        var selectedReference = SelectedLoadReference;
        // A timeline needs both a load reference for its archetype and assumptions and an evidence
        // directory to build against.
        if (_loadTimelineDrafts is null || calibrationRun is null || selectedReference is null)
        {
            LoadTimelineStatus = "Assign a calibration evidence run and select a load reference before generating a timeline draft.";
            return;
        }

        // The request combines the reference's fixed descriptors with the user-editable sizing and
        // profile inputs: floor area, peak density, base, step, ramp and observation time.
        var preview = _loadTimelineDrafts.Preview(calibrationRun.EvidenceDirectory, new PlantLoadTimelineDraftRequest
        {
            Archetype = selectedReference.Archetype,
            DisplayName = selectedReference.DisplayName,
            FloorAreaSquareMeters = LoadProfileFloorAreaSquareMeters,
            PeakLoadDensityWattsPerSquareMeter = LoadProfilePeakDensityWattsPerSquareMeter,
            BaseLoadPercentOfPeak = LoadProfileBasePercent,
            ScreeningStepPercentOfPeak = LoadProfileStepPercent,
            RampPercentOfPeakPerMinute = LoadProfileRampPercentPerMinute,
            ObservationSeconds = LoadProfileObservationSeconds,
            Assumptions = selectedReference.Assumptions
        });
        ShowLoadTimelinePreview(preview);
    }

    [RelayCommand]
    private void OpenLoadTimelineAsPlanDraft()
    {
        var preview = _lastLoadTimelinePreview;
        // This mirrors the proposal gate: the preview must have succeeded and must contain a draft
        // plan.
        if (preview is null || !preview.Succeeded || preview.DraftPlan is null)
        {
            LoadTimelineStatus = "Generate and review a valid timeline preview before opening a new Plant Test draft.";
            return;
        }

        LoadTimelineDraftOpenRequested?.Invoke(preview);
        LoadTimelineStatus = "New Plant Test draft requested. The source test and evidence remain unchanged.";
    }

    public void CompleteLoadTimelineDraftOpen(bool succeeded, string status)
    {
        // The host's message is shown in both the timeline status and the general status.
        LoadTimelineStatus = status;
        Status = status;
    }

    private void ShowLoadTimelinePreview(PlantLoadTimelineDraftPreview preview)
    {
        _lastLoadTimelinePreview = preview;
        LoadTimelinePhases.Clear();
        foreach (var phase in preview.Phases) LoadTimelinePhases.Add(phase);
        LoadTimelineStatus = preview.Status;
        // Warnings are joined with spaces into one line. An empty list shows a standing reminder
        // instead of blank text.
        LoadTimelineWarnings = preview.Warnings.Count == 0
            ? "No automatic screening warning. This remains a non-certified engineering estimate; review all assumptions and copied criteria."
            : string.Join(" ", preview.Warnings);
        OnPropertyChanged(nameof(CanOpenLoadTimelineDraft));
    }

    private void ClearLoadTimelinePreview()
    {
        // Dropping the stored preview disables the open command, which is why the property change
        // is raised below.
        _lastLoadTimelinePreview = null;
        LoadTimelinePhases.Clear();
        LoadTimelineStatus = "Select a reference and generate a new unsaved Plant Test timeline draft.";
        LoadTimelineWarnings = "Every assumption remains an engineering input to review.";
        OnPropertyChanged(nameof(CanOpenLoadTimelineDraft));
    }

    [RelayCommand]
    private void LocateCandidateParameter(PlantTestCandidateParameterDeltaItem? parameter)
    {
        // A blank node id is refused because the focus event is keyed by node id alone.
        if (parameter is null || string.IsNullOrWhiteSpace(parameter.NodeId))
        {
            Status = "The selected result does not contain a Signal Logic node reference.";
            return;
        }

        // Only a focus request is raised; no parameter value is touched.
        SignalLogicNodeFocusRequested?.Invoke(parameter.NodeId);
        Status = $"Requested Signal Logic focus for '{parameter.Name}' at node '{parameter.NodeId}'. No value was changed.";
    }

    private void ResetStudyResults()
    {
        // Clears everything ShowStudy sets. Emptying _currentStudyEvidenceDirectory makes
        // RefreshCandidateTrendAsync fall back to the selected run's folder.
        TuningCandidates.Clear();
        ParameterImportance.Clear();
        CandidateParameterDeltas.Clear();
        SelectedTuningCandidate = null;
        _lastProposal = null;
        _hasValidatedStudy = false;
        _lastIndependentValidationRunCount = 0;
        _lastExportedProposalPath = string.Empty;
        _loadedJobResultPath = string.Empty;
        _currentStudyEvidenceDirectory = string.Empty;
        // Both previews are cleared, because each was derived from the study or the evidence that
        // is being discarded.
        ClearProposalDraftPreview();
        ClearLoadTimelinePreview();
        ClearCandidateTrend("Select a tuning candidate to build the time-response comparison.");
        ProposalSummary = "Run a validated study to create a reviewable draft proposal.";
        ObjectiveSummary = "Tuning objective: water-side capacity follows scheduled load. Proposals remain draft-only.";
        OnPropertyChanged(nameof(CanExportProposal));
        OnPropertyChanged(nameof(CanPreviewProposalDraft));
        RefreshWorkflow();
    }

    private void ShowStudy(PlantTestTuningStudyResult study, string source)
    {
        // A new study invalidates any preview built from the previous proposal.
        ClearProposalDraftPreview();
        // The job result is the authoritative evidence descriptor for this family.
        _currentStudyEvidenceDirectory = study.EvidenceDirectory;
        // The vessel and controller evidence views follow the same folder as the study.
        _vesselEvidenceDirectory = study.EvidenceDirectory;
        _controllerEvidenceDirectory = study.EvidenceDirectory;
        // Analysis runs only for an existing folder that is not yet cached, and _summaries is
        // keyed by the directory path.
        if (!string.IsNullOrWhiteSpace(study.EvidenceDirectory)
            && Directory.Exists(study.EvidenceDirectory)
            && !_summaries.ContainsKey(study.EvidenceDirectory))
        {
            // A failed analysis leaves no cache entry, so a later study on the same folder retries
            // it.
            try { _summaries[study.EvidenceDirectory] = _analysis.Analyze(study.EvidenceDirectory); }
            catch { /* keep the completed study report visible even if old evidence evaluation changed */ }
        }

        TuningCandidates.Clear();
        ParameterImportance.Clear();
        foreach (var candidate in study.Candidates)
        {
            ApplyCandidateDisplay(candidate);
            TuningCandidates.Add(candidate);
        }
        // The first non-baseline candidate is preferred. With only a baseline, that baseline is
        // chosen; with no candidates, the selection is null.
        SelectedTuningCandidate = TuningCandidates.FirstOrDefault(item => !item.IsBaseline) ?? TuningCandidates.FirstOrDefault();

        // Importance is sorted from highest percent to lowest. Ties are ordered by display name,
        // ignoring case under the current culture.
        foreach (var importance in study.ParameterImportance
                     .OrderByDescending(item => item.ImportancePercent)
                     .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            ParameterImportance.Add(importance);
        }

        _lastProposal = study.Proposal;
        _hasValidatedStudy = true;
        // The count of held-out validation folders is kept for later use by the workflow.
        _lastIndependentValidationRunCount = study.ValidationEvidenceDirectories.Count;
        _lastExportedProposalPath = string.Empty;
        ObjectiveSummary = $"{study.Objective} {study.ObjectiveWeightSummary}. {study.SearchSummary}";
        // When no proposal exists, the summary explains why and gives both rejection counts.
        // Otherwise it starts empty before UpdateProposalSummary runs.
        ProposalSummary = study.Proposal is not null
            ? string.Empty
            : $"No candidate passed all physical-acceptance and held-out validation gates, so no proposal was created. " +
              $"Physical rejections: {study.RejectedPhysicalCandidateCount}; validation rejections: {study.RejectedValidationCandidateCount}.";
        UpdateProposalSummary();
        OnPropertyChanged(nameof(CanExportProposal));
        OnPropertyChanged(nameof(CanPreviewProposalDraft));
        // An empty candidate list is reported as no results, and the study diagnostics are
        // appended in either case.
        Status = study.Candidates.Count == 0
            ? $"{source} produced no results. {string.Join(" ", study.Diagnostics)}"
            : $"{source}: evaluated {study.EvaluatedCandidateCount} candidate replay(s); " +
              $"retained {study.Candidates.Count} comparison result(s). {string.Join(" ", study.Diagnostics)}";
        RefreshWorkflow();
        // Refresh the vessel trend now that the baseline vessel levels are known.
        _ = RefreshVesselTrendAsync(SelectedVesselOption?.SignalId);
    }

    private void ClearProposalDraftPreview()
    {
        _proposalDraftOpened = false;
        _lastDraftImportPreview = null;
        ProposalDraftChanges.Clear();
        ProposalImportStatus = "Preview a validated proposal before opening a separate System draft.";
        OnPropertyChanged(nameof(CanOpenProposalDraft));
    }

    private async Task RefreshCandidateTrendAsync(PlantTestTuningCandidateResult? candidate)
    {
        // The version is incremented before any early return, so an in-flight build is invalidated
        // even when the view is cleared. For example, selecting A takes version 1, then selecting
        // B takes version 2, and when A's replay finishes, 1 ≠ 2 and it is dropped.
        var requestVersion = ++_trendRequestVersion;
        if (_trends is null || candidate is null)
        {
            ClearCandidateTrend("Select a tuning candidate to build the time-response comparison.");
            return;
        }

        // The study's evidence folder wins, and the selected run's folder is only a fallback.
        var evidenceDirectory = _currentStudyEvidenceDirectory;
        if (string.IsNullOrWhiteSpace(evidenceDirectory))
            evidenceDirectory = SelectedRun?.EvidenceDirectory;
        if (string.IsNullOrWhiteSpace(evidenceDirectory) || !Directory.Exists(evidenceDirectory))
        {
            ClearCandidateTrend("The calibration evidence folder for this candidate is not loaded or no longer exists.");
            return;
        }

        TrendStatus = $"Replaying {candidate.Name} to build synchronized response plots…";
        // The replay runs on the thread pool. The await resumes on the captured context, so the
        // properties below are set on the caller's context.
        var trend = await Task.Run(() => _trends.Build(evidenceDirectory, candidate));
        // Both the version and the still-selected candidate must match before a result is applied.
        if (requestVersion != _trendRequestVersion || candidate != SelectedTuningCandidate) return;
        if (!trend.Succeeded)
        {
            ClearCandidateTrend(trend.Status);
            return;
        }

        ApplyCandidateTrend(trend);
    }

    private void ApplyCandidateTrend(PlantTestTuningTrendResult trend)
    {
        _currentTrend = trend;
        // All plot series share one time axis, taken from the sample extremes.
        var minimumTimeSeconds = trend.Samples.Min(item => item.ElapsedSeconds);
        var maximumTimeSeconds = trend.Samples.Max(item => item.ElapsedSeconds);
        // The three capacity series share one vertical axis. Non-finite values are filtered out so
        // they cannot distort the range.
        var values = trend.Samples.SelectMany(item => new[]
            {
                item.ScheduledLoadKw,
                item.RecordedCapacityKw,
                item.CandidateCapacityKw
            })
            .Where(double.IsFinite)
            .ToArray();
        // The capacity axis always includes zero and reaches at least 1. Values from 40 to 120
        // give 0 to 120, and values from −5 to 0.5 give −5 to 1.
        var minimumCapacityKw = Math.Min(0d, values.Min());
        var maximumCapacityKw = Math.Max(1d, values.Max());
        if (maximumCapacityKw - minimumCapacityKw < 1e-9) maximumCapacityKw = minimumCapacityKw + 1d;
        // The residual axis is symmetric around zero with a floor of ±1. A largest absolute error
        // of 30 gives −30 to 30.
        var maximumError = Math.Max(1d, trend.Samples.Max(item => Math.Abs(item.CandidateErrorKw)));

        // Identical bounds for the load, recorded and candidate series keep the overlaid lines
        // directly comparable.
        ScheduledLoadTrendPoints = PlotPoints(trend.Samples, item => item.ElapsedSeconds, item => item.ScheduledLoadKw,
            minimumTimeSeconds, maximumTimeSeconds, minimumCapacityKw, maximumCapacityKw);
        RecordedCapacityTrendPoints = PlotPoints(trend.Samples, item => item.ElapsedSeconds, item => item.RecordedCapacityKw,
            minimumTimeSeconds, maximumTimeSeconds, minimumCapacityKw, maximumCapacityKw);
        CandidateCapacityTrendPoints = PlotPoints(trend.Samples, item => item.ElapsedSeconds, item => item.CandidateCapacityKw,
            minimumTimeSeconds, maximumTimeSeconds, minimumCapacityKw, maximumCapacityKw);
        CandidateErrorTrendPoints = PlotPoints(trend.Samples, item => item.ElapsedSeconds, item => item.CandidateErrorKw,
            minimumTimeSeconds, maximumTimeSeconds, -maximumError, maximumError);
        // The numeric axis labels are passed through DisplayPower and shown in
        // CapacityDisplayUnit.
        TrendCapacityRange = $"Capacity {DisplayPower(minimumCapacityKw):0.#}–{DisplayPower(maximumCapacityKw):0.#} {CapacityDisplayUnit}";
        TrendErrorRange = $"Candidate residual ±{DisplayPower(maximumError):0.#} {CapacityDisplayUnit} · zero centered";
        // The point count shows the plotted samples against the samples in the source.
        TrendTimeRange = $"Elapsed {minimumTimeSeconds:0.#}–{maximumTimeSeconds:0.#} s · {trend.Samples.Count:N0}/{trend.SourceSampleCount:N0} points";
        TrendStatus = $"{trend.CandidateName}: {trend.Status} Capacity is water-side flow × heat capacity × entering/leaving ΔT.";
        HasCandidateTrend = true;
        RefreshWorkflow();
        // The response events are rebuilt before controller evidence is requested, because that
        // request snapshots ResponseEvents.
        RefreshResponseEvents();

        // The same offline replay is reused for thermal signals so capacity,
        // residual, and temperature charts never need separately recomputed
        // or misaligned copies of the run.
        ApplyThermalEvidence(trend, _thermalEvidence.Analyze(trend));
        // The currently selected controller input is passed so the rebuilt evidence can keep it
        // selected.
        _ = RefreshControllerEvidenceAsync(SelectedControllerInput?.NodeId);
    }

    /// <summary>
    /// Runs synchronously on the current trend and is recomputed in full each time, so the event
    /// list never mixes results from different trends.
    /// </summary>
    private void RefreshResponseEvents()
    {
        ResponseEvents.Clear();
        if (_currentTrend is null)
        {
            ResponseEventStatus = "Select a tuning candidate to analyze scheduled load changes.";
            HasResponseEvents = false;
            return;
        }

        // The loop volume, liquid density and allowable temperature deviation inputs drive the
        // event analysis together with the trend.
        var analysis = _responseEventAnalysis.Analyze(
            _currentTrend,
            ResponseLoopVolumeCubicMeters,
            ResponseLiquidDensityKgPerCubicMeter,
            ResponseAllowableTemperatureDeviationKelvin);
        foreach (var response in analysis.Events) ResponseEvents.Add(response);
        ResponseEventStatus = $"{analysis.Status} Response time is measured from stimulus completion toward 63.2% and 90% of the requested capacity change; initial direction uses the first meaningful movement within 10 s. Evidence cp = {_currentTrend.FluidHeatCapacityKjPerKgK:0.###} kJ/kg·K.";
        // Events are added even when the analysis did not succeed, but the has-events flag follows
        // its success.
        HasResponseEvents = analysis.Succeeded;
    }

    private async Task RefreshControllerEvidenceAsync(string? preferredNodeId = null)
    {
        // This follows the same versioning as the candidate trend, so only the newest request can
        // apply its result.
        var requestVersion = ++_controllerRequestVersion;
        if (_controllerEvidence is null || _currentTrend is null
            || string.IsNullOrWhiteSpace(_controllerEvidenceDirectory) || !Directory.Exists(_controllerEvidenceDirectory))
        {
            ClearControllerEvidence("Select a tuning candidate with replay-compatible controller-input evidence.", true);
            return;
        }

        ControllerStatus = "Reading hashed compiled-input values, provenance, quality, and synchronized capacity evidence…";
        var evidenceDirectory = _controllerEvidenceDirectory;
        var trend = _currentTrend;
        // Copied to an array so the background build never reads the observable collection.
        var capacityEvents = ResponseEvents.ToArray();
        var result = await Task.Run(() => _controllerEvidence.Build(
            evidenceDirectory, trend, capacityEvents, preferredNodeId));
        // A result is discarded if the version, the trend instance or the evidence folder changed
        // while it was being built. The folder comparison ignores case.
        if (requestVersion != _controllerRequestVersion || trend != _currentTrend
            || !string.Equals(evidenceDirectory, _controllerEvidenceDirectory, StringComparison.OrdinalIgnoreCase)) return;

        // Input options are applied even on failure, so another input can still be chosen.
        ApplyControllerOptions(result);
        if (!result.Succeeded)
        {
            ClearControllerEvidence(result.Status, false);
            return;
        }

        ApplyControllerEvidence(result);
    }

    private void ApplyControllerOptions(PlantTestControllerTrendResult result)
    {
        // The suppression flag covers the list rebuild and the reselection, and the finally block
        // clears it even if one of them throws.
        _suppressControllerSelection = true;
        try
        {
            ControllerInputOptions.Clear();
            foreach (var input in result.AvailableInputs) ControllerInputOptions.Add(input);
            // The matching is an ordinal comparison on node id. If no option matches the result's
            // selected id, the selection becomes null.
            SelectedControllerInput = ControllerInputOptions.FirstOrDefault(item =>
                string.Equals(item.NodeId, result.SelectedNodeId, StringComparison.Ordinal));
        }
        finally
        {
            _suppressControllerSelection = false;
        }
    }
}
