/*
 * Loads Plant Test evidence folders as runs, assigns each run a study role, verifies replay, and
 * runs parameter-tuning studies either in-process or as persisted background jobs. Each folder is
 * analysed into a summary cached in _summaries under its full path, and wrapped in a run item in
 * Runs. Role commands consult that cache and the tuning run-set policy, and replay results are
 * kept in _verifiedReplayDirectories; together these gate the tuning commands. Changes to the run
 * set are usually followed by RefreshStudyRunSet, RefreshComparisons and ResetStudyResults, in
 * that order, so that stale study output is cleared. Job commands share _activeJobDirectory, and
 * RefreshTuningJob polls it to auto-load a completed result once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class PlantTestAnalysisViewModel : ObservableObject
{
    /// <summary>
    /// Resume is offered only for stopped states other than Completed; Pending, Starting, Running
    /// and CancelRequested are left out, so a live worker cannot be resumed twice.
    /// </summary>
    public bool CanResumeTuningJob => CurrentTuningJobState is
        PlantTestTuningJobState.Paused or PlantTestTuningJobState.Cancelled or
        PlantTestTuningJobState.Interrupted or PlantTestTuningJobState.Failed;
    /// <summary>
    /// Cancel covers every state in which the job may still be waiting or working, including
    /// Paused, and CancelRequested, so the request can be repeated.
    /// </summary>
    public bool CanCancelTuningJob => CurrentTuningJobState is
        PlantTestTuningJobState.Pending or PlantTestTuningJobState.Starting or PlantTestTuningJobState.Running or
        PlantTestTuningJobState.Paused or PlantTestTuningJobState.CancelRequested;
    /// <summary>
    /// LoadTuningJobResult checks this guard too, so the auto-load in RefreshTuningJob can only
    /// succeed once the job has reached Completed.
    /// </summary>
    public bool CanLoadTuningJobResult => CurrentTuningJobState == PlantTestTuningJobState.Completed;
    /// <summary>
    /// False when nothing is selected, because a null history item makes the comparison null rather
    /// than true.
    /// </summary>
    public bool CanLoadSelectedTuningJobHistory => SelectedTuningJobHistory?.CanLoadResult == true;

    /// <summary>
    /// SingleOrDefault throws if two runs hold the Calibration role; UseSelectedAsCalibration
    /// demotes existing calibration runs first so that at most one remains.
    /// </summary>
    private PlantTestAnalysisRunItem? CalibrationRun => Runs.SingleOrDefault(item => item.StudyRole == PlantTestAnalysisRunRole.Calibration);
    /// <summary>
    /// ToArray takes a snapshot, so callers can pass the directories to background work even if
    /// Runs changes later.
    /// </summary>
    private IReadOnlyList<PlantTestAnalysisRunItem> IncludedValidationRuns => Runs.Where(item => item.StudyRole == PlantTestAnalysisRunRole.Validation).ToArray();

    /// <summary>
    /// Ready needs one calibration run that is both study-compatible and replay-verified, and each
    /// validation run must be the same; with zero validation runs All returns true, so a lone
    /// verified calibration run counts as ready.
    /// </summary>
    private bool IsStudyRunSetReady
    {
        get
        {
            PlantTestAnalysisRunItem? calibration = CalibrationRun;
            if (calibration is null || !calibration.StudyCompatible || !calibration.ReplayVerified) return false;
            return IncludedValidationRuns.All(item => item.StudyCompatible && item.ReplayVerified);
        }
    }

    /// <summary>
    /// Opens a folder picker and hands the chosen folder to AddEvidenceDirectoryAsync; if the
    /// dialog is dismissed, nothing changes.
    /// </summary>
    [RelayCommand]
    private async Task AddEvidenceRunAsync()
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Select a completed Plant Test evidence folder",
            Multiselect = false
        };
        // When no job service is present, the default workspace evidence root is used as the
        // starting folder, and only if it exists.
        string evidenceRoot = _jobs?.EvidenceRoot ?? new ProjectWorkspacePaths().EvidenceRoot;
        if (Directory.Exists(evidenceRoot)) dialog.InitialDirectory = evidenceRoot;
        if (dialog.ShowDialog() != true) return;
        await AddEvidenceDirectoryAsync(dialog.FolderName);
    }

    /// <summary>
    /// Blank or missing paths are ignored silently, and the path is normalised with GetFullPath, so
    /// a relative and an absolute form of one folder map to the same cache key.
    /// </summary>
    public async Task AddEvidenceDirectoryAsync(string evidenceDirectory)
    {
        if (string.IsNullOrWhiteSpace(evidenceDirectory) || !Directory.Exists(evidenceDirectory)) return;
        string root = Path.GetFullPath(evidenceDirectory);
        // A folder that is already loaded is not analysed again; its existing run item is simply
        // selected.
        if (_summaries.ContainsKey(root))
        {
            SelectedRun = Runs.FirstOrDefault(item => string.Equals(item.EvidenceDirectory, root, StringComparison.OrdinalIgnoreCase));
            return;
        }
        IsBusy = true;
        Status = $"Analyzing {Path.GetFileName(root)}…";
        try
        {
            // Analysis runs on a worker thread. If it throws, the catch reports the message before
            // anything is cached or added, so the same folder can be tried again.
            PlantTestEvidenceRunSummary summary = await Task.Run(() => _analysis.Analyze(root));
            _summaries[root] = summary;
            // Only a policy-compatible run added while no calibration exists becomes Calibration
            // automatically; every other run starts as Excluded. Example: load A (compatible) and
            // it becomes Calibration; load B, even if compatible, and it becomes Excluded.
            PlantTestAnalysisRunRole suggestedRole = CalibrationRun is null && PlantTestTuningRunSetPolicy.EvaluateCalibration(summary).Compatible
                ? PlantTestAnalysisRunRole.Calibration
                : PlantTestAnalysisRunRole.Excluded;
            PlantTestAnalysisRunItem item = new(summary, suggestedRole);
            Runs.Add(item);
            SelectedRun = item;
            // A changed run set makes earlier study output invalid, so the role set and
            // comparisons are refreshed before the study results are reset.
            RefreshStudyRunSet();
            RefreshComparisons();
            ResetStudyResults();
            Status = $"Analyzed {Runs.Count} evidence run{(Runs.Count == 1 ? string.Empty : "s")} · {Runs.Sum(run => run.FindingCount)} finding(s).";
            OnPropertyChanged(nameof(HasRuns));
        }
        catch (Exception ex) { Status = "Evidence analysis failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ImportExternalControllerLogAsync()
    {
        // Needs a selected run, and the command's own enable flag must allow the import.
        if (!CanImportExternalControllerLog || SelectedRun is null) return;
        OpenFileDialog dialog = new()
        {
            Title = "Attach external controller Modbus log",
            Filter = "Controller logs (*.csv;*.txt)|*.csv;*.txt|CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog() != true) return;
        // The selection and its role are captured before the awaits, because the user can change
        // SelectedRun while the import and analysis run in the background; the index is looked
        // up again afterwards because the run list can change too.
        PlantTestAnalysisRunItem selected = SelectedRun;
        // The role is kept so the rebuilt run item can take the same study role.
        PlantTestAnalysisRunRole role = selected.StudyRole;
        int index = Runs.IndexOf(selected);
        IsBusy = true;
        ExternalControllerStatus = $"Attaching and correlating {Path.GetFileName(dialog.FileName)}…";
        try
        {
            // Three steps run in sequence off the UI thread: import the log into the evidence
            // folder, re-analyse the folder so its summary includes the controller data, then
            // write the acceptance report from that new summary; the report depends on the
            // re-analysis, so the order matters.
            ExternalControllerModbusImportResult import = await Task.Run(() => _externalControllerLogs.Import(selected.EvidenceDirectory, dialog.FileName));
            PlantTestEvidenceRunSummary summary = await Task.Run(() => _analysis.Analyze(selected.EvidenceDirectory));
            ExternalControllerModbusAcceptanceReportResult report = await Task.Run(() => _externalControllerReports.Write(selected.EvidenceDirectory, summary));
            index = Runs.IndexOf(selected);
            // If the run was removed during the awaits, the results are not shown, although the
            // import and report files have already been written.
            if (index < 0) return;
            _summaries[selected.EvidenceDirectory] = summary;
            // The item is rebuilt from the new summary and replaces the old one at the same
            // position, keeping the same evidence directory key in _summaries.
            PlantTestAnalysisRunItem replacement = new(summary, role);
            Runs[index] = replacement;
            SelectedRun = replacement;
            RefreshStudyRunSet();
            RefreshComparisons();
            ResetStudyResults();
            // Only the first 12 characters of the log's SHA-256 are shown, along with the report
            // file name.
            ExternalControllerStatus = $"Attached {import.Analysis.DataRowCount:N0} row(s), detected {import.Analysis.ErrorChannelCount} error channel(s) and {import.Analysis.ErrorEvents.Count:N0} error change(s). " +
                                      $"SHA-256 {import.Sha256[..12]}…; acceptance report: {Path.GetFileName(report.MarkdownPath)}.";
            Status = $"External controller log correlated with {replacement.DisplayName}.";
        }
        catch (Exception ex) { ExternalControllerStatus = "External controller log import failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task GenerateExternalControllerReportAsync()
    {
        // Works only for a selected run with a cached summary; otherwise it returns without a
        // status message.
        if (!CanGenerateExternalControllerReport || SelectedRun is null ||
            !_summaries.TryGetValue(SelectedRun.EvidenceDirectory, out PlantTestEvidenceRunSummary? summary)) return;
        IsBusy = true;
        try
        {
            ExternalControllerModbusAcceptanceReportResult result = await Task.Run(() =>
                _externalControllerReports.Write(SelectedRun.EvidenceDirectory, summary));
            // The report path is stored so the generated Markdown file can be located later.
            ExternalControllerReportPath = result.MarkdownPath;
            ExternalControllerStatus = $"Modbus acceptance report generated: {result.MarkdownPath}";
            Status = $"Generated the derived Modbus acceptance report for {SelectedRun.DisplayName}; Evidence V2 was not changed.";
        }
        catch (Exception ex) { ExternalControllerStatus = "Modbus acceptance report failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void RemoveSelectedRun()
    {
        if (SelectedRun is null) return;
        // The index is noted before removal so the selection moves to the run that took its place,
        // or to the new last run. Example: with three runs, removing index 2 leaves two, and
        // Clamp(2, 0, 1) selects index 1.
        PlantTestAnalysisRunItem removed = SelectedRun;
        int index = Runs.IndexOf(removed);
        Runs.Remove(removed);
        _summaries.Remove(removed.EvidenceDirectory);
        // Dropping the replay verification means that re-adding the same folder needs a fresh
        // Verify replay.
        _verifiedReplayDirectories.Remove(removed.EvidenceDirectory);
        SelectedRun = Runs.Count == 0 ? null : Runs[Math.Clamp(index, 0, Runs.Count - 1)];
        RefreshStudyRunSet();
        RefreshComparisons();
        ResetStudyResults();
        Status = Runs.Count == 0 ? "No evidence runs loaded." : $"{Runs.Count} evidence run(s) remain in the comparison.";
        OnPropertyChanged(nameof(HasRuns));
    }

    [RelayCommand]
    private void ClearRuns()
    {
        // The comparison collections are emptied here directly, which is why RefreshComparisons is
        // not called below.
        Runs.Clear(); Findings.Clear(); MetricComparison.Clear(); ParameterComparison.Clear();
        _summaries.Clear();
        _verifiedReplayDirectories.Clear();
        SelectedRun = null;
        RefreshStudyRunSet();
        ResetStudyResults();
        Status = "No evidence runs loaded.";
        ReplayStatus = "Replay has not been checked for the selected run.";
        OnPropertyChanged(nameof(HasRuns));
    }

    [RelayCommand]
    private void UseSelectedAsCalibration()
    {
        // A run can become calibration only while the set is editable, its summary is cached and
        // the calibration policy accepts it; a refusal reports the policy's reason.
        if (!CanEditRunSet || SelectedRun is null || !_summaries.TryGetValue(SelectedRun.EvidenceDirectory, out PlantTestEvidenceRunSummary? selected)) return;
        PlantTestTuningRunCompatibility compatibility = PlantTestTuningRunSetPolicy.EvaluateCalibration(selected);
        if (!compatibility.Compatible)
        {
            Status = "Calibration role refused: " + compatibility.Reason;
            return;
        }

        // Any previous calibration run is demoted to Excluded, not Validation, so at most one
        // calibration remains; validation roles are left as they are.
        foreach (PlantTestAnalysisRunItem item in Runs.Where(item => item.StudyRole == PlantTestAnalysisRunRole.Calibration))
            item.StudyRole = PlantTestAnalysisRunRole.Excluded;
        SelectedRun.StudyRole = PlantTestAnalysisRunRole.Calibration;
        RefreshStudyRunSet();
        ResetStudyResults();
        Status = $"{SelectedRun.DisplayName} is the explicit calibration run. Included validation roles were rechecked against its graph signature and run ID.";
    }

    [RelayCommand]
    private void UseSelectedAsValidation()
    {
        if (!CanEditRunSet || SelectedRun is null) return;
        // Validation is judged against the current calibration's summary, so both summaries must
        // be cached before the policy is asked.
        PlantTestAnalysisRunItem? calibration = CalibrationRun;
        if (calibration is null || !_summaries.TryGetValue(calibration.EvidenceDirectory, out PlantTestEvidenceRunSummary? reference) ||
            !_summaries.TryGetValue(SelectedRun.EvidenceDirectory, out PlantTestEvidenceRunSummary? candidate))
        {
            Status = "Assign one replay-compatible calibration run before including validation evidence.";
            return;
        }

        PlantTestTuningRunCompatibility compatibility = PlantTestTuningRunSetPolicy.EvaluateValidation(reference, candidate);
        if (!compatibility.Compatible)
        {
            Status = "Validation role refused: " + compatibility.Reason;
            return;
        }
        // Structural compatibility is enough to take the role; replay verification is tracked
        // separately, and the status message tells which case applies.
        SelectedRun.StudyRole = PlantTestAnalysisRunRole.Validation;
        RefreshStudyRunSet();
        ResetStudyResults();
        Status = _verifiedReplayDirectories.Contains(SelectedRun.EvidenceDirectory)
            ? $"{SelectedRun.DisplayName} is included as explicit independent validation evidence."
            : $"{SelectedRun.DisplayName} is structurally compatible validation evidence; select it and Verify replay before tuning.";
    }

    [RelayCommand]
    private void ExcludeSelectedFromStudy()
    {
        if (!CanEditRunSet || SelectedRun is null) return;
        // Excluded runs stay in Runs and in the comparisons; only calibration and validation
        // scoring ignore them.
        SelectedRun.StudyRole = PlantTestAnalysisRunRole.Excluded;
        RefreshStudyRunSet();
        ResetStudyResults();
        Status = $"{SelectedRun.DisplayName} remains available for comparison but is excluded from calibration and validation scoring.";
    }

    [RelayCommand]
    private async Task VerifyReplayAsync()
    {
        if (SelectedRun is null) return;
        IsBusy = true;
        // The run is captured before the await, so the replay result is recorded against this run
        // even if the selection changes meanwhile.
        PlantTestAnalysisRunItem run = SelectedRun;
        ReplayStatus = "Replaying captured inputs in an isolated engine…";
        try
        {
            PlantTestReplayResult result = await Task.Run(() => _replay.Replay(run.EvidenceDirectory));
            // Success adds the directory and failure removes it, so a run that was verified
            // earlier loses that status if a later replay fails.
            if (result.Succeeded) _verifiedReplayDirectories.Add(run.EvidenceDirectory);
            else _verifiedReplayDirectories.Remove(run.EvidenceDirectory);
            ReplayStatus = result.Succeeded
                ? $"{result.Status} MAE {result.MeanAbsoluteError:0.####}; RMSE {result.RootMeanSquareError:0.####}; max {result.MaximumAbsoluteError:0.####}."
                : "Replay unavailable: " + result.Status + " " + string.Join(" ", result.Diagnostics);
            // There is no catch here: if Replay throws, the verified set is untouched, and the
            // finally block still clears IsBusy and raises the tuning flags so the buttons
            // re-evaluate.
            RefreshStudyRunSet();
        }
        finally { IsBusy = false; OnPropertyChanged(nameof(CanTuneSelected)); OnPropertyChanged(nameof(CanStartTuningJob)); RefreshWorkflow(); }
    }

    [RelayCommand]
    private async Task GenerateCandidatesAsync()
    {
        PlantTestAnalysisRunItem? calibration = CalibrationRun;
        // The quick screen needs the same readiness as the full study; when it is missing, the
        // run-set summary explains why.
        if (calibration is null || !CanTuneSelected)
        {
            Status = "The explicit calibration/validation run set is not ready. " + RunSetSummary;
            return;
        }
        IsBusy = true; Status = "Evaluating bounded one-parameter candidates in isolated replay…";
        try
        {
            PlantTestTuningStudyResult result = await Task.Run(() => _tuning.RunBoundedSingleParameterStudy(calibration.EvidenceDirectory));
            // The loop walks backwards so that RemoveAt does not shift indices still to be
            // visited; only candidates from this calibration run's ID are replaced, and those from
            // other runs stay.
            for (int index = TuningCandidates.Count - 1; index >= 0; index--)
                if (string.Equals(TuningCandidates[index].EvidenceRunId, calibration.RunId, StringComparison.Ordinal))
                    TuningCandidates.RemoveAt(index);
            foreach (PlantTestTuningCandidateResult candidate in result.Candidates)
            {
                ApplyCandidateDisplay(candidate);
                TuningCandidates.Add(candidate);
            }
            _currentStudyEvidenceDirectory = calibration.EvidenceDirectory;
            // The first non-baseline candidate is preferred as the initial selection, falling back
            // to the baseline when it is alone.
            SelectedTuningCandidate = TuningCandidates.FirstOrDefault(item => !item.IsBaseline) ?? TuningCandidates.FirstOrDefault();
            // A quick screen clears the validated-study state and the proposal, so
            // CanExportProposal turns false until RunValidatedStudyAsync is run.
            ParameterImportance.Clear(); _lastProposal = null;
            _hasValidatedStudy = false;
            _lastIndependentValidationRunCount = 0;
            _lastExportedProposalPath = string.Empty;
            ProposalSummary = "A quick one-parameter screen does not create an exportable proposal. Run the validated study.";
            OnPropertyChanged(nameof(CanExportProposal));
            ObjectiveSummary = result.Objective + " " + result.SearchSummary;
            Status = result.Candidates.Count == 0 ? "No candidates produced. " + string.Join(" ", result.Diagnostics) : $"Compared {result.Candidates.Count} baseline/candidate result(s). No live or draft graph value was changed.";
            RefreshWorkflow();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task RunValidatedStudyAsync()
    {
        PlantTestAnalysisRunItem? calibration = CalibrationRun;
        if (calibration is null || !CanTuneSelected)
        {
            Status = "The explicit calibration/validation run set is not ready. " + RunSetSummary;
            return;
        }
        IsBusy = true; Status = "Screening parameters, fitting bounded candidates, and checking held-out validation…";
        try
        {
            // The validation directories are snapshotted on the UI thread before the work is
            // handed to Task.Run.
            string[] directories = IncludedValidationRuns.Select(item => item.EvidenceDirectory).ToArray();
            // With no profile selected, the Balanced search limits and the CapacityTracking
            // objective weights are used; StartOvernightTuningJob uses the same defaults.
            PlantTestTuningSearchLimits search = SelectedTuningSearchProfile ??
                PlantTestTuningSearchProfiles.Resolve(PlantTestTuningSearchProfile.Balanced);
            PlantTestTuningObjectiveWeights objective = SelectedTuningObjectiveProfile ??
                PlantTestTuningObjectiveProfiles.Resolve(PlantTestTuningObjectiveProfile.CapacityTracking);
            PlantTestTuningStudyResult result = await Task.Run(() =>
                _tuning.RunValidatedCoordinateStudy(
                    calibration.EvidenceDirectory, directories,
                    new PlantTestTuningExecutionOptions
                    {
                        SearchProfile = search.Profile,
                        MaximumScreenedParameters = search.MaximumScreenedParameters,
                        MaximumCoordinateParameters = search.MaximumCoordinateParameters,
                        CoordinatePassCount = search.CoordinatePassCount,
                        ObjectiveProfile = objective.Profile,
                        CalibrationObjectiveWeight = objective.CalibrationWeight,
                        ValidationObjectiveWeight = objective.ValidationWeight,
                        ParameterMovementObjectiveWeight = objective.ParameterMovementWeight
                    }));
            // ShowStudy displays the result; there is no catch, so a failing study propagates
            // after finally clears IsBusy.
            ShowStudy(result, "Validated study");
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void StartOvernightTuningJob()
    {
        PlantTestAnalysisRunItem? calibration = CalibrationRun;
        // Background jobs need the job service, a calibration run and the start guard; a refusal
        // reports the run-set summary.
        if (_jobs is null || calibration is null || !CanStartTuningJob)
        {
            TuningJobStatus = "The explicit calibration/validation run set is not ready. " + RunSetSummary;
            return;
        }
        try
        {
            var request = _jobs.CreateAndStart(
                calibration.EvidenceDirectory,
                IncludedValidationRuns.Select(item => item.EvidenceDirectory).ToArray(),
                JobTimeBudgetHours,
                SelectedTuningSearchProfile?.Profile ?? PlantTestTuningSearchProfile.Balanced,
                JobInterEvaluationDelayMilliseconds,
                SelectedTuningObjectiveProfile?.Profile ?? PlantTestTuningObjectiveProfile.CapacityTracking);
            // The new job becomes active, and its loaded-result marker is cleared with auto-load
            // on, so the first poll that sees Completed loads its result once.
            _activeJobDirectory = request.JobDirectory;
            _loadedJobResultPath = string.Empty;
            _autoLoadActiveJobResult = true;
            ApplyJobProgress(request.Progress);
            RefreshTuningJobHistory();
            // The summary shows the resolved profile descriptions and the cooldown the job
            // actually stored, not the UI fields.
            TuningJobResourceSummary =
                $"{PlantTestTuningSearchProfiles.Resolve(request.Request.SearchProfile).Summary} · " +
                $"{PlantTestTuningObjectiveProfiles.Resolve(request.Request.ObjectiveProfile).Summary} · " +
                $"single-thread worker · cooldown {request.Request.InterEvaluationDelayMilliseconds} ms";
            Status = $"Offline tuning job {request.Request.JobId} started with {request.Request.SearchProfile} search. Test design and active Signal Logic are unchanged.";
        }
        catch (Exception ex) { TuningJobStatus = "Job start failed: " + ex.Message; }
    }

    [RelayCommand]
    private void PauseTuningJob()
    {
        if (_jobs is null || !CanPauseTuningJob) return;
        // Pause is only a request written for the worker; the job state changes later and is seen
        // through RefreshTuningJob.
        try { _jobs.RequestPause(_activeJobDirectory); TuningJobStatus = "Pause requested; waiting for the next safe replay boundary."; }
        catch (Exception ex) { TuningJobStatus = "Pause failed: " + ex.Message; }
    }

    [RelayCommand]
    private void ResumeTuningJob()
    {
        if (_jobs is null || !CanResumeTuningJob) return;
        // Resume turns auto-load back on, so the result is picked up when the resumed job
        // completes.
        try { _jobs.Resume(_activeJobDirectory); _autoLoadActiveJobResult = true; TuningJobStatus = "Resume requested; journal and source hashes will be verified first."; }
        catch (Exception ex) { TuningJobStatus = "Resume failed: " + ex.Message; }
    }

    [RelayCommand]
    private void CancelTuningJob()
    {
        if (_jobs is null || !CanCancelTuningJob) return;
        // RefreshTuningJob is called at once so the state change shows without waiting for the
        // next poll.
        try { _jobs.RequestCancel(_activeJobDirectory); TuningJobStatus = "Cancellation requested; persisted candidate records will remain available."; RefreshTuningJob(); }
        catch (Exception ex) { TuningJobStatus = "Cancel failed: " + ex.Message; }
    }

    [RelayCommand]
    private void RefreshTuningJob()
    {
        // Polls the active job; with no active job directory it does nothing.
        if (_jobs is null || string.IsNullOrWhiteSpace(_activeJobDirectory)) return;
        try
        {
            // An IOException while reading the handle is swallowed, so the last shown progress
            // stays until the next refresh; any other exception is reported.
            var handle = _jobs.ReadHandle(_activeJobDirectory);
            ApplyJobProgress(handle.Progress);
            // Auto-load fires once: LoadTuningJobResult turns off _autoLoadActiveJobResult and
            // records the loaded path, and later polls skip the load.
            if (_autoLoadActiveJobResult && handle.Progress.State == PlantTestTuningJobState.Completed &&
                !string.Equals(_loadedJobResultPath, handle.Progress.ResultPath, StringComparison.OrdinalIgnoreCase))
                LoadTuningJobResult();
            // History is rebuilt at most about every five seconds. Example: a refresh at 0 s
            // rebuilds it, one at 3 s skips it, and one at 6 s rebuilds it again.
            if (DateTime.UtcNow - _lastHistoryRefreshUtc > TimeSpan.FromSeconds(5)) RefreshTuningJobHistory();
        }
        catch (IOException)
        {
        }
        catch (Exception ex) { TuningJobStatus = "Job status unavailable: " + ex.Message; }
    }

    [RelayCommand]
    private void LoadTuningJobResult()
    {
        if (_jobs is null || !CanLoadTuningJobResult) return;
        try
        {
            PlantTestTuningStudyResult result = _jobs.LoadCompletedResult(_activeJobDirectory);
            ShowStudy(result, "Persisted tuning job");
            // The result file path is recorded so RefreshTuningJob can tell that this result is
            // already loaded.
            _loadedJobResultPath = Path.Combine(_activeJobDirectory, "final-result.json");
            _autoLoadActiveJobResult = false;
            Status = $"Loaded completed offline study {result.StudyId}. No runtime or graph value was changed.";
        }
        catch (Exception ex) { TuningJobStatus = "Result load failed: " + ex.Message; }
    }

    [RelayCommand]
    private void RefreshTuningJobHistory()
    {
        if (_jobs is null) return;
        // The selected job directory is remembered so the selection survives the rebuild.
        string? selectedDirectory = SelectedTuningJobHistory?.JobDirectory;
        var items = new List<PlantTestTuningJobHistoryItem>();
        foreach (PlantTestTuningJobHandle handle in _jobs.ListJobs())
        {
            PlantTestTuningStudyResult? result = null;
            // Only completed jobs try to load a result; if that load fails, the item is still
            // listed, with a null result.
            if (handle.Progress.State == PlantTestTuningJobState.Completed)
            {
                try { result = _jobs.LoadCompletedResult(handle.JobDirectory); }
                catch { /* history remains inspectable even if one artifact is damaged */ }
            }
            items.Add(new PlantTestTuningJobHistoryItem(handle, result));
        }

        // The list is built fully before the collection is replaced, so an exception from ListJobs
        // leaves the old history in place.
        TuningJobHistory.Clear();
        foreach (PlantTestTuningJobHistoryItem item in items)
            TuningJobHistory.Add(item);
        // The previous selection is restored by directory; failing that, the first item is
        // selected, or null if the history is empty.
        SelectedTuningJobHistory = TuningJobHistory.FirstOrDefault(item =>
            string.Equals(item.JobDirectory, selectedDirectory, StringComparison.OrdinalIgnoreCase)) ??
            TuningJobHistory.FirstOrDefault();
        _lastHistoryRefreshUtc = DateTime.UtcNow;
    }

    [RelayCommand]
    private void LoadSelectedTuningJobHistory()
    {
        if (_jobs is null || SelectedTuningJobHistory is null) return;
        try
        {
            // Loading from history makes that job the active one, which is what the pause, resume,
            // cancel and refresh commands act on.
            _activeJobDirectory = SelectedTuningJobHistory.JobDirectory;
            _loadedJobResultPath = string.Empty;
            PlantTestTuningJobHandle handle = _jobs.ReadHandle(_activeJobDirectory);
            ApplyJobProgress(handle.Progress);
            // Unfinished jobs keep auto-load on, so polling loads their result once they complete;
            // completed jobs are loaded straight away.
            _autoLoadActiveJobResult = handle.Progress.State != PlantTestTuningJobState.Completed;
            if (handle.Progress.State == PlantTestTuningJobState.Completed)
                LoadTuningJobResult();
            else
                Status = $"Selected job {handle.Request.JobId}: {handle.Progress.State}. No completed result is available yet.";
        }
        catch (Exception ex) { Status = "Could not load the selected tuning job: " + ex.Message; }
    }
}
