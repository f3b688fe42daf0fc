/*
 * Runs one persisted offline tuning job from its job directory as a command-line worker and
 * returns an exit code: 0 completed, 2 usage or failure, 3 cancelled, 4 budget expired. RunJob
 * takes two exclusive file locks, loads the request with any earlier progress, checkpoint and
 * candidate journal, checks the request and the evidence manifests, then hands the study to
 * PlantTestTuningStudyService with three local callbacks. BeforeEvaluation polls pause.request,
 * cancel.request and the time budget between evaluations, EvaluationCompleted appends each result
 * to candidates.jsonl and rewrites checkpoint.json, and the progress callback rewrites
 * progress.json. Results, reports and a draft proposal land in the same directory, and state
 * changes are appended to events.jsonl.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Headless worker that runs a persisted offline tuning job. The process holds no live-system
/// resources and can be paused or cancelled at safe evaluation boundaries.
/// </summary>
public sealed class PlantTestTuningWorkerCliService
{
    /// <summary>
    /// The worker is chosen only when this exact flag appears among the arguments; Array.IndexOf
    /// compares strings ordinally, so the case must match.
    /// </summary>
    public const string Command = "--analyze-plant-test-tuning";
    /// <summary>
    /// Runs the study and exports the draft proposal; the constructor rejects a null service.
    /// </summary>
    private readonly PlantTestTuningStudyService _tuning;

    public PlantTestTuningWorkerCliService(PlantTestTuningStudyService tuning)
    {
        _tuning = tuning ?? throw new ArgumentNullException(nameof(tuning));
    }

    /// <summary>
    /// Only tests for the flag; the --job value is checked later in Run.
    /// </summary>
    public bool CanHandle(string[] args) => Array.IndexOf(args, Command) >= 0;

    /// <summary>
    /// Entry point: exit code 2 covers both a missing --job value and any exception that escapes
    /// RunJob, including lock or request-read failures that happen before RunJob's own try block.
    /// </summary>
    public int Run(string[] args)
    {
        // A relative job path is resolved against the current directory by Path.GetFullPath before
        // use.
        var jobPath = GetOptionValue(args, "--job");
        if (string.IsNullOrWhiteSpace(jobPath))
        {
            Console.Error.WriteLine("The tuning worker requires --job <job.json>.");
            return 2;
        }

        try { return RunJob(Path.GetFullPath(jobPath)); }
        catch (Exception ex) { Console.Error.WriteLine(ex); return 2; }
    }

    /// <summary>
    /// Drives one worker session over the job directory; callers may run it again on the same
    /// directory to resume, and the checkpoint, progress and journal files carry the state across
    /// runs.
    /// </summary>
    private int RunJob(string jobPath)
    {
        // The file must exist and be named job.json (any case); a differently named file is
        // refused even if it exists.
        if (!File.Exists(jobPath) || !string.Equals(Path.GetFileName(jobPath), "job.json", StringComparison.OrdinalIgnoreCase))
            throw new FileNotFoundException("The persisted tuning job file was not found.", jobPath);

        var root = Path.GetDirectoryName(jobPath)!;
        // This lock lives in the parent of the job directory, so it is shared by sibling job
        // directories and lets only one worker run among them at a time; at a drive root with no
        // parent it falls back to the job directory itself.
        var serializerLockPath = Path.Combine(Directory.GetParent(root)?.FullName ?? root, "offline-tuning-worker.lock");
        // FileShare.None makes the open fail with an exception while another process holds the
        // file, which reaches Run's catch and yields exit code 2.
        using var serializer = new FileStream(serializerLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Per-job lock, so two workers can never write the same job directory's files at once;
        // both locks are held until RunJob returns.
        using var exclusivity = new FileStream(Path.Combine(root, "worker.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var request = PlantTestTuningJobFileStore.Read<PlantTestTuningJobRequest>(jobPath);
        var progressPath = Path.Combine(root, "progress.json");
        var checkpointPath = Path.Combine(root, "checkpoint.json");
        var journalPath = Path.Combine(root, "candidates.jsonl");
        var eventPath = Path.Combine(root, "events.jsonl");
        // A fresh progress record is seeded with the request's job id and creation time; an
        // existing one is reused so counters and best RMSE values survive restarts.
        var progress = File.Exists(progressPath)
            ? PlantTestTuningJobFileStore.Read<PlantTestTuningJobProgress>(progressPath)
            : new PlantTestTuningJobProgress { JobId = request.JobId, CreatedUtc = request.CreatedUtc };
        var checkpoint = File.Exists(checkpointPath)
            ? PlantTestTuningJobFileStore.Read<PlantTestTuningJobCheckpoint>(checkpointPath)
            : new PlantTestTuningJobCheckpoint { JobId = request.JobId };

        // Elapsed time is the checkpointed total from earlier runs plus this run's stopwatch minus
        // time spent paused; delayBeforeNextEvaluation starts false so the first evaluation of a
        // session gets no cooldown.
        var stopwatch = Stopwatch.StartNew(); double priorElapsed = checkpoint.AccumulatedElapsedSeconds, pausedSeconds = 0; bool delayBeforeNextEvaluation = false;
        // Defaults used when an OperationCanceledException arrives without BeforeEvaluation having
        // set a reason.
        var interruptState = PlantTestTuningJobState.Cancelled; var interruptMessage = "Cancelled by operator.";
        // Assigned from LoadJournal inside the try before the study starts, so the callbacks below
        // always see a loaded dictionary.
        Dictionary<string, PlantTestTuningEvaluationSnapshot> cache;
        // Example: 3600 s carried over, stopwatch at 120 s, 30 s paused gives 3600 + 90 = 3690 s;
        // the Max keeps the session part from going negative.
        double CurrentElapsed() => priorElapsed + Math.Max(0, stopwatch.Elapsed.TotalSeconds - pausedSeconds);
        // Progress callback for the study: copies the stage and counts, but takes the completed
        // count from the checkpoint so it matches what has actually been journaled.
        void SetupStudyProgress(PlantTestTuningProgressUpdate update)
        {
            progress.Stage = update.Stage;
            progress.RequestedEvaluationCount = update.RequestedEvaluationCount;
            progress.CompletedEvaluationCount = checkpoint.CompletedEvaluationCount;
            progress.ReusedEvaluationCount = update.ReusedEvaluationCount;
            // Best RMSE values only ever go down: an update is taken when no best exists yet or
            // when it is strictly lower.
            if (update.CalibrationRmseKw is double c && (progress.BestCalibrationRmseKw is null || c < progress.BestCalibrationRmseKw.Value))
                progress.BestCalibrationRmseKw = c;
            if (update.ValidationRmseKw is double v && (progress.BestValidationRmseKw is null || v < progress.BestValidationRmseKw.Value))
                progress.BestValidationRmseKw = v;
            progress.Message = update.ReusedFromJournal
                ? $"Reused {update.EvaluationKey} from the verified candidate journal. {update.PhysicalGateSummary}."
                : $"Persisted evaluation {update.EvaluationKey}. {update.PhysicalGateSummary}.";
            progress.LastCheckpointUtc = checkpoint.UpdatedUtc;
            WriteProgress(progressPath, progress, CurrentElapsed(), request.TimeBudgetHours * 3600);
        }
        // Called by the study before each evaluation; it either returns to let the evaluation run
        // or throws OperationCanceledException after recording why in interruptState and
        // interruptMessage.
        void BeforeEvaluation(string stage)
        {
            // The cooldown runs only after an evaluation has been completed in this session and
            // only for a positive delay.
            if (delayBeforeNextEvaluation && request.InterEvaluationDelayMilliseconds > 0)
            {
                var delay = request.InterEvaluationDelayMilliseconds;
                // The wait ends early if a pause request appears; the pause block below then takes
                // over and the rest of the delay is dropped.
                while (delay > 0 && !File.Exists(Path.Combine(root, "pause.request")))
                {
                    if (File.Exists(Path.Combine(root, "cancel.request")))
                    {
                        interruptState = PlantTestTuningJobState.Cancelled;
                        interruptMessage = "Cancelled by operator during the configured inter-evaluation cooldown.";
                        throw new OperationCanceledException(interruptMessage);
                    }
                    // Budget is checked inside the cooldown too, so a long delay cannot overrun
                    // it.
                    if (CurrentElapsed() >= request.TimeBudgetHours * 3600)
                    {
                        interruptState = PlantTestTuningJobState.BudgetExpired;
                        interruptMessage = "The configured tuning time budget expired during the inter-evaluation cooldown.";
                        throw new OperationCanceledException(interruptMessage);
                    }
                    // Sleeps in slices of at most 250 ms so cancel and budget are polled often;
                    // example: 600 ms runs as 250, 250 and 100.
                    var chunk = Math.Min(250, delay);
                    Thread.Sleep(chunk);
                    delay -= chunk;
                }
                delayBeforeNextEvaluation = false;
            }
            // Cancel is checked before pause, so a job with both request files present ends as
            // cancelled.
            if (File.Exists(Path.Combine(root, "cancel.request")))
            {
                interruptState = PlantTestTuningJobState.Cancelled;
                interruptMessage = "Cancelled by operator at a safe evaluation boundary.";
                throw new OperationCanceledException(interruptMessage);
            }
            var pauseRequest = Path.Combine(root, "pause.request");
            if (File.Exists(pauseRequest))
            {
                // The elapsed value is frozen at the moment the pause starts and reused for every
                // progress write while paused.
                var pauseStarted = stopwatch.Elapsed.TotalSeconds;
                var currentElapsed = priorElapsed + Math.Max(0, pauseStarted - pausedSeconds);
                progress.State = PlantTestTuningJobState.Paused;
                progress.Stage = "Paused";
                progress.Message = "Paused at a safe evaluation boundary; the worker holds no live-system resources.";
                // Progress and checkpoint are both persisted before waiting, so the paused job's
                // elapsed time is saved even if the process is killed during the pause.
                WriteProgress(progressPath, progress, currentElapsed, request.TimeBudgetHours * 3600); WriteCheckpoint(checkpointPath, request, checkpoint, progress, currentElapsed);
                AppendEvent(eventPath, request.JobId, progress.State, "Paused", progress.Message);
                while (File.Exists(pauseRequest))
                {
                    if (File.Exists(Path.Combine(root, "cancel.request")))
                    {
                        // Time spent paused is added before throwing so the catch block does not
                        // charge it to the budget.
                        pausedSeconds += Math.Max(0, stopwatch.Elapsed.TotalSeconds - pauseStarted);
                        interruptState = PlantTestTuningJobState.Cancelled; interruptMessage = "Cancelled while paused.";
                        throw new OperationCanceledException(interruptMessage);
                    }
                    Thread.Sleep(250);
                    // Heartbeat roughly every two seconds while paused; WriteProgress also
                    // refreshes LastHeartbeatUtc, and a null heartbeat counts as overdue.
                    if ((DateTime.UtcNow - (progress.LastHeartbeatUtc ?? DateTime.MinValue)).TotalSeconds >= 2)
                    {
                        progress.LastHeartbeatUtc = DateTime.UtcNow;
                        WriteProgress(progressPath, progress, currentElapsed, request.TimeBudgetHours * 3600);
                    }
                }
                // Paused time is excluded from the budget from here on; example: a 40 s pause
                // raises pausedSeconds by 40, so CurrentElapsed stays where it was at pause start.
                pausedSeconds += Math.Max(0, stopwatch.Elapsed.TotalSeconds - pauseStarted);
                progress.State = PlantTestTuningJobState.Running; progress.Stage = stage; progress.Message = "Resumed from the verified checkpoint.";
                AppendEvent(eventPath, request.JobId, progress.State, "Resumed", progress.Message);
            }
            // Budget is checked after any cooldown and pause so the decision uses the latest
            // elapsed time.
            if (CurrentElapsed() >= request.TimeBudgetHours * 3600)
            {
                interruptState = PlantTestTuningJobState.BudgetExpired;
                interruptMessage = "The configured tuning time budget expired at a safe evaluation boundary.";
                throw new OperationCanceledException(interruptMessage);
            }
            progress.State = PlantTestTuningJobState.Running; progress.Stage = stage;
            progress.LastHeartbeatUtc = DateTime.UtcNow; WriteProgress(progressPath, progress, CurrentElapsed(), request.TimeBudgetHours * 3600);
        }
        // Called by the study after each new evaluation; the order matters: the journal line is
        // appended before the checkpoint is rewritten, so a checkpoint never counts a record that
        // is not already in the journal.
        void EvaluationCompleted(PlantTestTuningEvaluationSnapshot evaluation)
        {
            // Stamps the request hash and algorithm version that LoadJournal later requires before
            // it reuses the record on resume.
            evaluation.RequestSha256 = request.RequestSha256; evaluation.AlgorithmVersion = request.AlgorithmVersion;
            // A repeated key overwrites the cached entry, so JournalRecordCount is the number of
            // distinct keys while CompletedEvaluationCount counts every completion.
            PlantTestTuningJobFileStore.AppendJsonLine(journalPath, evaluation); cache[evaluation.EvaluationKey] = evaluation;
            checkpoint.JournalRecordCount = cache.Count; checkpoint.LastEvaluationKey = evaluation.EvaluationKey; checkpoint.CompletedEvaluationCount++; checkpoint.UpdatedUtc = DateTime.UtcNow;
            // Turns on the cooldown for the next BeforeEvaluation call.
            WriteCheckpoint(checkpointPath, request, checkpoint, progress, CurrentElapsed()); delayBeforeNextEvaluation = true;
        }

        try
        {
            // Request and evidence checks run before any file in the job directory is written; a
            // failure there goes to the general catch and marks the job Failed.
            VerifyRequest(request); VerifySourceEvidence(request); cache = LoadJournal(journalPath, eventPath, request);
            // A checkpoint that has never been written keeps its default UpdatedUtc and counts as
            // a first start; any saved checkpoint means this run is a restart.
            checkpoint.RestartCount = checkpoint.UpdatedUtc == default ? 0 : checkpoint.RestartCount + 1; progress.RestartCount = checkpoint.RestartCount;
            progress.State = PlantTestTuningJobState.Running; progress.Stage = cache.Count == 0 ? "Loading evidence" : "Resuming verified journal";
            progress.Message = cache.Count == 0 ? "Worker is reading immutable Evidence V2 artifacts." : $"Recovered {cache.Count} deterministic evaluation(s); completed work will be reused.";
            // StartedUtc keeps its value from the first run; the process id is recorded while the
            // worker runs and cleared when it ends.
            progress.WorkerProcessId = Environment.ProcessId; progress.StartedUtc ??= DateTime.UtcNow; progress.UpdatedUtc = DateTime.UtcNow; progress.LastHeartbeatUtc = DateTime.UtcNow;
            progress.BudgetRemainingSeconds = Math.Max(0, request.TimeBudgetHours * 3600 - priorElapsed);
            // Reports the elapsed time carried over from earlier runs before any evaluation
            // starts.
            WriteProgress(progressPath, progress, priorElapsed, request.TimeBudgetHours * 3600);
            AppendEvent(eventPath, request.JobId, progress.State, cache.Count == 0 ? "WorkerStarted" : "WorkerResumed", progress.Message);

            // CachedEvaluations is the same dictionary instance that EvaluationCompleted adds to,
            // and the three callbacks tie the study back to the local functions above.
            var options = new PlantTestTuningExecutionOptions
            {
                SearchProfile = request.SearchProfile,
                MaximumScreenedParameters = request.MaximumScreenedParameters,
                MaximumCoordinateParameters = request.MaximumCoordinateParameters,
                CoordinatePassCount = request.CoordinatePassCount,
                ObjectiveProfile = request.ObjectiveProfile,
                CalibrationObjectiveWeight = request.CalibrationObjectiveWeight,
                ValidationObjectiveWeight = request.ValidationObjectiveWeight,
                ParameterMovementObjectiveWeight = request.ParameterMovementObjectiveWeight,
                CachedEvaluations = cache,
                BeforeEvaluation = BeforeEvaluation,
                EvaluationCompleted = EvaluationCompleted,
                ProgressChanged = SetupStudyProgress
            };
            var study = _tuning.RunValidatedCoordinateStudy(request.CalibrationEvidenceDirectory, request.EvidenceDirectories, options);
            progress.RejectedValidationCandidateCount = study.RejectedValidationCandidateCount;
            progress.RejectedPhysicalCandidateCount = study.RejectedPhysicalCandidateCount;
            var resultPath = Path.Combine(root, "final-result.json");
            // The main result is written atomically first; the reports below depend on it only
            // through the same study object.
            PlantTestTuningJobFileStore.WriteAtomic(resultPath, study);
            progress.ResultPath = resultPath;
            // Reports and the proposal export are secondary: any failure here is logged as a
            // ReportingWarning event and the job still completes.
            try
            {
                WriteComparisonCsv(Path.Combine(root, "comparison.csv"), study);
                File.WriteAllText(Path.Combine(root, "report.md"), BuildMarkdown(request, study), new UTF8Encoding(false));
                if (study.Proposal is not null)
                {
                    // The proposal file is named after the proposal id under a proposals
                    // subfolder; the path actually stored is the one the export call returns.
                    var proposalPath = Path.Combine(root, "proposals", study.Proposal.ProposalId + ".modbustune");
                    progress.ProposalPath = _tuning.ExportDraftProposal(study.Proposal, proposalPath);
                }
            }
            catch (Exception reportingEx)
            {
                AppendEvent(eventPath, request.JobId, PlantTestTuningJobState.Completed, "ReportingWarning", "The final result is valid, but a secondary report failed: " + reportingEx.Message);
            }
            progress.State = PlantTestTuningJobState.Completed; progress.Stage = "Completed";
            progress.Message = study.Proposal is null
                ? "Study completed; no candidate passed all physical and validation gates."
                : "Study completed with a draft-only proposal. Activation remains disabled.";
            // The checkpoint is written before progress, and LastCheckpointUtc set by
            // WriteCheckpoint is included in the final progress file.
            progress.CompletedUtc = DateTime.UtcNow; progress.WorkerProcessId = null; WriteCheckpoint(checkpointPath, request, checkpoint, progress, CurrentElapsed()); WriteProgress(progressPath, progress, CurrentElapsed(), request.TimeBudgetHours * 3600);
            AppendEvent(eventPath, request.JobId, progress.State, "Completed", progress.Message);
            return 0;
        }
        catch (OperationCanceledException)
        {
            // Same formula as CurrentElapsed, so time already subtracted for pauses is not
            // counted.
            var elapsed = priorElapsed + Math.Max(0, stopwatch.Elapsed.TotalSeconds - pausedSeconds);
            progress.State = interruptState; progress.Stage = interruptState == PlantTestTuningJobState.BudgetExpired ? "Budget expired" : "Cancelled";
            progress.Message = interruptMessage; progress.CompletedUtc = DateTime.UtcNow; progress.WorkerProcessId = null;
            WriteCheckpoint(checkpointPath, request, checkpoint, progress, elapsed); WriteProgress(progressPath, progress, elapsed, request.TimeBudgetHours * 3600);
            AppendEvent(eventPath, request.JobId, progress.State, interruptState == PlantTestTuningJobState.BudgetExpired ? "BudgetExpired" : "Cancelled", progress.Message);
            return interruptState == PlantTestTuningJobState.BudgetExpired ? 4 : 3;
        }
        catch (Exception ex)
        {
            var elapsed = priorElapsed + Math.Max(0, stopwatch.Elapsed.TotalSeconds - pausedSeconds);
            progress.State = PlantTestTuningJobState.Failed; progress.Stage = "Failed"; progress.Message = ex.Message;
            progress.CompletedUtc = DateTime.UtcNow; progress.WorkerProcessId = null; WriteCheckpoint(checkpointPath, request, checkpoint, progress, elapsed); WriteProgress(progressPath, progress, elapsed, request.TimeBudgetHours * 3600);
            AppendEvent(eventPath, request.JobId, progress.State, "Failed", ex.ToString());
            return 2;
        }
    }

    /// <summary>
    /// Rebuilds the evaluation cache from the journal: a missing file gives an empty cache, blank
    /// lines are ignored, and each bad record is skipped with an event rather than failing the run.
    /// </summary>
    private static Dictionary<string, PlantTestTuningEvaluationSnapshot> LoadJournal(string path, string eventPath, PlantTestTuningJobRequest request)
    {
        var byKey = new Dictionary<string, PlantTestTuningEvaluationSnapshot>(StringComparer.Ordinal);
        if (!File.Exists(path)) return byKey;
        var line = 0;
        foreach (var text in File.ReadLines(path))
        {
            // Counts every physical line, including blank ones, so the line number in skip events
            // matches the file.
            line++;
            if (string.IsNullOrWhiteSpace(text)) continue;
            try
            {
                var item = JsonSerializer.Deserialize<PlantTestTuningEvaluationSnapshot>(text, PlantTestTuningJobFileStore.JsonOptions);
                // A record is kept only if it is non-empty, belongs to this request hash and
                // algorithm version, and its key recomputed from its values matches the stored
                // key; a later line with the same key replaces an earlier one.
                if (item is not null && item.EvaluationKey.Length > 0 && string.Equals(item.RequestSha256, request.RequestSha256, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.AlgorithmVersion, request.AlgorithmVersion, StringComparison.Ordinal)
                    && string.Equals(item.EvaluationKey, PlantTestTuningStudyService.EvaluationKey(item.Values), StringComparison.Ordinal)) byKey[item.EvaluationKey] = item;
                else AppendEvent(eventPath, request.JobId, PlantTestTuningJobState.Starting, "JournalRecordSkipped", $"Skipped untrusted candidate journal record at line {line}.");
            }
            catch (JsonException) { AppendEvent(eventPath, request.JobId, PlantTestTuningJobState.Starting, "JournalRecordSkipped", $"Skipped invalid candidate journal record at line {line}."); }
        }
        return byKey;
    }

    /// <summary>
    /// Rejects any request whose fixed settings differ from what this worker supports or whose hash
    /// does not match its contents; each check throws InvalidDataException, which marks the job
    /// Failed.
    /// </summary>
    private static void VerifyRequest(PlantTestTuningJobRequest request)
    {
        if (request.SchemaVersion != "1.2") throw new InvalidDataException($"Unsupported tuning job schema '{request.SchemaVersion}'.");
        if (request.AlgorithmVersion != "validated-coordinate-v4-objective-profiles") throw new InvalidDataException("The persisted job algorithm does not match this application version.");
        if (!request.DraftOnly || request.ActivationAllowed || request.ChangesTestDesign) throw new InvalidDataException("The worker accepts only draft-only requests with activation and test-design changes disabled.");
        if (request.MaximumWorkerConcurrency != 1) throw new InvalidDataException("This worker version requires deterministic single-thread evaluation.");
        var limits = PlantTestTuningSearchProfiles.Resolve(request.SearchProfile);
        // The search limits must equal those of the named search profile, so a request cannot
        // widen the search while claiming a smaller profile.
        if (request.MaximumScreenedParameters != limits.MaximumScreenedParameters || request.MaximumCoordinateParameters != limits.MaximumCoordinateParameters || request.CoordinatePassCount != limits.CoordinatePassCount)
            throw new InvalidDataException("The immutable search limits do not match the selected tuning profile.");
        var objectives = PlantTestTuningObjectiveProfiles.Resolve(request.ObjectiveProfile);
        // Weights are compared with a tolerance of 1e-12 to allow for floating-point round-off
        // after JSON round-tripping.
        if (Math.Abs(request.CalibrationObjectiveWeight - objectives.CalibrationWeight) > 1e-12
            || Math.Abs(request.ValidationObjectiveWeight - objectives.ValidationWeight) > 1e-12
            || Math.Abs(request.ParameterMovementObjectiveWeight - objectives.ParameterMovementWeight) > 1e-12)
            throw new InvalidDataException("The immutable objective weights do not match the selected tuning objective profile.");
        var delay = request.InterEvaluationDelayMilliseconds;
        if (delay is < 0 or > 5000) throw new InvalidDataException("The inter-evaluation delay is outside the supported 0 to 5000 ms range.");
        // IsFinite rejects NaN and infinities; the range runs from 0.05 h (180 s) to 168 h (604800
        // s).
        if (!double.IsFinite(request.TimeBudgetHours) || request.TimeBudgetHours is < 0.05 or > 168) throw new InvalidDataException("The tuning time budget is outside the supported 0.05 to 168 hour range.");
        // The hash check comes last, after the individual field checks.
        if (!string.Equals(PlantTestTuningJobService.ComputeRequestHash(request), request.RequestSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The immutable job request hash does not match its contents.");
    }

    /// <summary>
    /// Confirms that the evidence on disk still matches the fingerprints recorded in the request,
    /// so a resumed job replays the same inputs.
    /// </summary>
    private static void VerifySourceEvidence(PlantTestTuningJobRequest request)
    {
        // Exactly one fingerprint must be marked as calibration, and the list must not be empty.
        if (request.SourceEvidence.Count == 0 || request.SourceEvidence.Count(item => item.IsCalibration) != 1)
            throw new InvalidDataException("The job must identify exactly one calibration evidence bundle.");
        if (!string.Equals(Path.GetFullPath(request.SourceEvidence.Single(item => item.IsCalibration).EvidenceDirectory), Path.GetFullPath(request.CalibrationEvidenceDirectory), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The calibration evidence path does not match its immutable source fingerprint.");
        // Paths are normalised and compared case-insensitively as sets; since the calibration
        // fingerprint is among the sources, the calibration directory must also appear in
        // EvidenceDirectories.
        var paths = request.EvidenceDirectories.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sources = request.SourceEvidence.Select(item => Path.GetFullPath(item.EvidenceDirectory)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!paths.SetEquals(sources)) throw new InvalidDataException("Every evidence directory must have exactly one immutable source fingerprint.");
        foreach (var fingerprint in request.SourceEvidence)
        {
            var manifestPath = Path.Combine(Path.GetFullPath(fingerprint.EvidenceDirectory), "evidence-manifest.json");
            using var stream = File.OpenRead(manifestPath);
            // The manifest's SHA-256 is compared as hex text case-insensitively against the stored
            // fingerprint.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), fingerprint.ManifestSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Evidence manifest hash changed for run '{fingerprint.RunId}'. Resume was refused.");
            var manifest = PlantTestTuningJobFileStore.Read<PlantTestEvidenceManifest>(manifestPath);
            // The parsed manifest must also report the same run id and integration plan signature
            // as the fingerprint.
            if (!string.Equals(manifest.RunId, fingerprint.RunId, StringComparison.Ordinal) || !string.Equals(manifest.IntegrationPlanSignature, fingerprint.IntegrationPlanSignature, StringComparison.Ordinal))
                throw new InvalidDataException($"Evidence identity changed for run '{fingerprint.RunId}'. Resume was refused.");
        }
    }

    /// <summary>
    /// Stamps the checkpoint with the request identity and the given elapsed time, mirrors its
    /// timestamp into progress, and writes it atomically.
    /// </summary>
    private static void WriteCheckpoint(string path, PlantTestTuningJobRequest request, PlantTestTuningJobCheckpoint checkpoint, PlantTestTuningJobProgress progress, double elapsed)
    {
        checkpoint.JobId = request.JobId; checkpoint.RequestSha256 = request.RequestSha256; checkpoint.AlgorithmVersion = request.AlgorithmVersion;
        checkpoint.UpdatedUtc = DateTime.UtcNow; checkpoint.ReusedEvaluationCount = progress.ReusedEvaluationCount; checkpoint.AccumulatedElapsedSeconds = elapsed;
        progress.LastCheckpointUtc = checkpoint.UpdatedUtc; PlantTestTuningJobFileStore.WriteAtomic(path, checkpoint);
    }
    /// <summary>
    /// Remaining budget is clamped at zero; example: 1800 s budget with 1900 s elapsed reports 0.
    /// </summary>
    private static void WriteProgress(string path, PlantTestTuningJobProgress progress, double elapsed, double totalBudgetSeconds)
    {
        progress.ElapsedSeconds = elapsed; progress.BudgetRemainingSeconds = Math.Max(0, totalBudgetSeconds - elapsed);
        progress.UpdatedUtc = DateTime.UtcNow; progress.LastHeartbeatUtc = DateTime.UtcNow; PlantTestTuningJobFileStore.WriteAtomic(path, progress);
    }
    /// <summary>
    /// Appends one JSON line per event; each call adds a new record and nothing is rewritten.
    /// </summary>
    private static void AppendEvent(string path, string jobId, PlantTestTuningJobState state, string code, string message)
        => PlantTestTuningJobFileStore.AppendJsonLine(path, new PlantTestTuningJobEvent { TimestampUtc = DateTime.UtcNow, JobId = jobId, State = state, Code = code, Message = message });

    /// <summary>
    /// Writes one CSV row per candidate in rank order; text fields are quoted and numbers use
    /// invariant culture with round-trip formatting so values parse back exactly.
    /// </summary>
    private static void WriteComparisonCsv(string path, PlantTestTuningStudyResult study)
    {
        var lines = new List<string>
        {
            "Rank,Name,ChangedParameters,ObjectiveScore,CalibrationComponent,ValidationComponent,ParameterMovementComponent,CalibrationRmseKw,ValidationRmseKw,CrossRunRmseKw,ImprovementPercent,PhysicalGate,UsableQualityPercent,DirectionEvents,OppositeDirectionEvents,RefrigerantVessels,RefrigerantUsableQualityPercent,SaturatedVessels,BoundaryViolations,MaximumBoundaryResidualChangeKg,Accepted,Status"
        };
        // Changed parameters are joined into one quoted field as id=value pairs separated by " |
        // ".
        lines.AddRange(study.Candidates.OrderBy(item => item.Rank).Select(candidate => string.Join(",",
            candidate.Rank.ToString(CultureInfo.InvariantCulture), Csv(candidate.Name), Csv(string.Join(" | ", candidate.ParameterValues.Select(item => $"{item.ParameterId}={item.CandidateValue:R}"))),
            candidate.ObjectiveScore.ToString("R", CultureInfo.InvariantCulture), candidate.CalibrationObjectiveComponent.ToString("R", CultureInfo.InvariantCulture), candidate.ValidationObjectiveComponent.ToString("R", CultureInfo.InvariantCulture), candidate.ParameterMovementObjectiveComponent.ToString("R", CultureInfo.InvariantCulture),
            Number(candidate.CalibrationRmseKw), Number(candidate.ValidationRmseKw), Number(candidate.CrossRunValidationRmseKw),
            candidate.ImprovementPercent.ToString("R", CultureInfo.InvariantCulture), candidate.PhysicalGate.Passed.ToString(CultureInfo.InvariantCulture),
            candidate.PhysicalGate.UsableQualityPercent.ToString("R", CultureInfo.InvariantCulture), candidate.PhysicalGate.DirectionEventCount.ToString(CultureInfo.InvariantCulture),
            candidate.PhysicalGate.OppositeDirectionEventCount.ToString(CultureInfo.InvariantCulture), candidate.PhysicalGate.RefrigerantVesselCount.ToString(CultureInfo.InvariantCulture),
            candidate.PhysicalGate.RefrigerantUsableQualityPercent.ToString("R", CultureInfo.InvariantCulture), candidate.PhysicalGate.RefrigerantSaturatedVesselCount.ToString(CultureInfo.InvariantCulture),
            candidate.PhysicalGate.RefrigerantBoundaryViolationCount.ToString(CultureInfo.InvariantCulture), candidate.PhysicalGate.MaximumBoundaryResidualChangeKg.ToString("R", CultureInfo.InvariantCulture), candidate.IsAccepted.ToString(CultureInfo.InvariantCulture), Csv(candidate.Status))));
        File.WriteAllLines(path, lines, new UTF8Encoding(false));
    }
    /// <summary>
    /// Builds the markdown report: a header list of job settings and counts, a rank-ordered
    /// candidate table, and a diagnostics section only when diagnostics exist.
    /// </summary>
    private static string BuildMarkdown(PlantTestTuningJobRequest request, PlantTestTuningStudyResult study)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Plant Test offline tuning result").AppendLine();
        builder.AppendLine($"- Job: `{request.JobId}`");
        builder.AppendLine($"- Algorithm: `{request.AlgorithmVersion}`");
        builder.AppendLine($"- Search: {study.SearchSummary}");
        builder.AppendLine($"- Objective: {study.ObjectiveWeightSummary}");
        builder.AppendLine($"- Worker: single-thread; inter-evaluation cooldown {request.InterEvaluationDelayMilliseconds} ms");
        builder.AppendLine($"- Calibration evidence: `{request.CalibrationEvidenceDirectory}`");
        builder.AppendLine($"- Candidate replay requests: {study.EvaluatedCandidateCount}");
        builder.AppendLine($"- Validation rejections: {study.RejectedValidationCandidateCount}");
        builder.AppendLine($"- Physical-acceptance rejections: {study.RejectedPhysicalCandidateCount}");
        builder.AppendLine("- Safety boundary: draft only; activation disabled; Plant Test design unchanged.");
        builder.AppendLine();
        builder.AppendLine("| Rank | Candidate | Objective | Calibration part | Validation part | Movement part | Calibration RMSE kW | Validation RMSE kW | Improvement % | Physical gate | Accepted |");
        builder.AppendLine("|---:|---|---:|---:|---:|---:|---:|---:|---:|:---:|:---:|");
        foreach (var candidate in study.Candidates.OrderBy(item => item.Rank))
        {
            // Only the candidate name has pipe characters escaped, because it is the only
            // free-text cell in the table row.
            builder.AppendLine($"| {candidate.Rank} | {candidate.Name.Replace("|", "\\|")} | {candidate.ObjectiveScore:0.####} | {candidate.CalibrationObjectiveComponent:0.####} | {candidate.ValidationObjectiveComponent:0.####} | {candidate.ParameterMovementObjectiveComponent:0.####} | {Number(candidate.CalibrationRmseKw)} | {Number(candidate.ValidationRmseKw)} | {candidate.ImprovementPercent:0.##} | {(candidate.PhysicalGate.Passed ? "Pass" : "Reject")} | {(candidate.IsAccepted ? "Yes" : "No")} |");
        }
        if (study.Diagnostics.Count > 0) { builder.AppendLine().AppendLine("## Diagnostics").AppendLine(); foreach (var item in study.Diagnostics) builder.AppendLine($"- {item}"); }
        return builder.ToString();
    }
    /// <summary>
    /// Null, NaN and infinite values become an empty cell instead of text such as NaN.
    /// </summary>
    private static string Number(double? value) => value is double number && double.IsFinite(number) ? number.ToString("R", CultureInfo.InvariantCulture) : string.Empty;
    /// <summary>
    /// Always wraps in quotes and doubles embedded quotes, so commas and quotes inside a value do
    /// not break the CSV row.
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    private static string? GetOptionValue(string[] args, string name)
    {
        // Returns the argument after the first case-insensitive match; the loop stops one short of
        // the end, so a flag given as the last argument yields null.
        for (var i = 0; i < args.Length - 1; i++) if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }
}
