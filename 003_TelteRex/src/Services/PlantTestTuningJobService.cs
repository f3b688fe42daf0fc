/*
 * Creates evidence-only tuning jobs as directories under the analysis root and runs each in a
 * separate worker process that relaunches this same executable. CreateJob checks the inputs,
 * fingerprints every evidence folder and writes the request, settings, a copied parameter catalog,
 * the initial progress record and the first event. StartOrResume then launches the worker and
 * records its process ID in progress.json. After launch, the worker is controlled only through
 * files in the job folder: pause.request and cancel.request. ReadHandle, ListJobs and
 * FindLatestJob re-read progress.json, and ReadHandle marks a job Interrupted once its recorded
 * worker has exited without a final state. An active Plant Test blocks both creating and starting
 * jobs.
 */
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Creates and drives one isolated background analysis process. Jobs cannot be started
/// while a Plant Test is active.
/// </summary>
public sealed class PlantTestTuningJobService
{
    /// <summary>
    /// Supplies the workspace paths and the current Plant Test state that gates job creation and
    /// start.
    /// </summary>
    private readonly PlantTestRunnerService _plantTests;
    /// <summary>
    /// Full path of the last job this instance launched. FindActiveJob checks it in addition to the
    /// folders under JobsRoot.
    /// </summary>
    private string? _startedJobDirectory;

    public PlantTestTuningJobService(PlantTestRunnerService plantTests)
    {
        _plantTests = plantTests ?? throw new ArgumentNullException(nameof(plantTests));
    }

    /// <summary>
    /// Every job is a subfolder of this root. The folder names begin with a local timestamp, so a
    /// descending name sort lists the newest jobs first.
    /// </summary>
    public string JobsRoot => _plantTests.WorkspacePaths.AnalysisRoot;
    public string EvidenceRoot => _plantTests.WorkspacePaths.EvidenceRoot;

    /// <summary>
    /// Writes the job but does not launch a worker. The progress record starts as Pending, and a
    /// later StartOrResume call moves it on.
    /// </summary>
    public PlantTestTuningJobHandle CreateJob(
        string calibrationEvidenceDirectory,
        IReadOnlyList<string> evidenceDirectories,
        double timeBudgetHours,
        PlantTestTuningSearchProfile searchProfile = PlantTestTuningSearchProfile.Balanced,
        int interEvaluationDelayMilliseconds = 0,
        PlantTestTuningObjectiveProfile objectiveProfile =
            PlantTestTuningObjectiveProfile.CapacityTracking)
    {
        // Validation runs before any folder is created, so a rejected request leaves nothing on
        // disk.
        EnsureNoActivePlantTest();
        // The bounds are inclusive, and NaN and infinity are rejected. For example, 0.05 hours is
        // allowed and becomes 180 seconds of budget further down.
        if (!double.IsFinite(timeBudgetHours) || timeBudgetHours is < 0.05 or > 168)
        {
            throw new ArgumentOutOfRangeException(
                nameof(timeBudgetHours),
                "Time budget must be between 0.05 and 168 hours.");
        }

        if (interEvaluationDelayMilliseconds is < 0 or > 5000)
        {
            throw new ArgumentOutOfRangeException(
                nameof(interEvaluationDelayMilliseconds),
                "Inter-evaluation delay must be between 0 and 5000 milliseconds.");
        }

        // Converts each profile enum into concrete limits and weights. These values are copied
        // into the request, so the worker does not resolve the profile again.
        var resolvedSearch =
            PlantTestTuningSearchProfiles.Resolve(searchProfile);
        var resolvedObjective =
            PlantTestTuningObjectiveProfiles.Resolve(objectiveProfile);
        var calibration = Path.GetFullPath(calibrationEvidenceDirectory);
        // Blank entries are dropped and the rest become full paths. The calibration folder is
        // placed first, and Distinct keeps first occurrences, so calibration always leads the
        // list. For example, calibration C:\a with inputs ["c:\A", "", "C:\b"] gives [C:\a, C:\b].
        var directories = evidenceDirectories
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(Path.GetFullPath)
            .Prepend(calibration)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Exactly one entry matches the calibration path case-insensitively, so exactly one
        // fingerprint is marked IsCalibration. Any fingerprint can throw if its folder is the
        // wrong kind of evidence.
        var source = directories
            .Select(directory => Fingerprint(
                directory,
                string.Equals(
                    directory,
                    calibration,
                    StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Rejects the set if the calibration signature is missing, or if any validation run shares
        // the calibration run ID or has a different graph signature.
        ValidateRunSet(source);

        // A "N" GUID is 32 hex characters, and the first 12 are used as the short job ID.
        var id = Guid.NewGuid().ToString("N")[..12];
        // The folder name is the timestamp, an underscore and the ID. Because the timestamp has a
        // fixed width, a name sort is also a time sort.
        var directory = Path.Combine(
            JobsRoot,
            $"{DateTime.Now:yyyyMMdd_HHmmss}_{id}");
        Directory.CreateDirectory(directory);
        Directory.CreateDirectory(Path.Combine(directory, "proposals"));

        // The draft and activation flags are fixed here, and the worker concurrency is always 1.
        var request = new PlantTestTuningJobRequest
        {
            JobId = id,
            CreatedUtc = DateTime.UtcNow,
            AlgorithmVersion = "validated-coordinate-v4-objective-profiles",
            CalibrationEvidenceDirectory = calibration,
            EvidenceDirectories = directories,
            SourceEvidence = source,
            TimeBudgetHours = timeBudgetHours,
            MaximumWorkerConcurrency = 1,
            SearchProfile = resolvedSearch.Profile,
            MaximumScreenedParameters = resolvedSearch.MaximumScreenedParameters,
            MaximumCoordinateParameters = resolvedSearch.MaximumCoordinateParameters,
            CoordinatePassCount = resolvedSearch.CoordinatePassCount,
            ObjectiveProfile = resolvedObjective.Profile,
            CalibrationObjectiveWeight = resolvedObjective.CalibrationWeight,
            ValidationObjectiveWeight = resolvedObjective.ValidationWeight,
            ParameterMovementObjectiveWeight = resolvedObjective.ParameterMovementWeight,
            InterEvaluationDelayMilliseconds = interEvaluationDelayMilliseconds,
            DraftOnly = true,
            ActivationAllowed = false,
            ChangesTestDesign = false
        };
        // The hash is computed before RequestSha256 is set, and ComputeRequestHash leaves that
        // property out. A reader can therefore recompute the hash from job.json and compare it
        // with the stored value.
        request.RequestSha256 = ComputeRequestHash(request);

        var requestFile = Path.Combine(directory, "job.json");
        PlantTestTuningJobFileStore.WriteAtomic(requestFile, request);
        // run-set.json and source-hashes.json both receive the same fingerprint list.
        PlantTestTuningJobFileStore.WriteAtomic(
            Path.Combine(directory, "run-set.json"),
            source);
        PlantTestTuningJobFileStore.WriteAtomic(
            Path.Combine(directory, "source-hashes.json"),
            source);
        // An anonymous projection of the request that leaves out the identity and evidence fields,
        // keeping only the algorithm and search settings.
        PlantTestTuningJobFileStore.WriteAtomic(
            Path.Combine(directory, "settings.json"),
            new
            {
                request.AlgorithmVersion,
                request.TimeBudgetHours,
                request.MaximumWorkerConcurrency,
                request.SearchProfile,
                request.MaximumScreenedParameters,
                request.MaximumCoordinateParameters,
                request.CoordinatePassCount,
                request.ObjectiveProfile,
                request.CalibrationObjectiveWeight,
                request.ValidationObjectiveWeight,
                request.ParameterMovementObjectiveWeight,
                request.InterEvaluationDelayMilliseconds,
                request.DraftOnly,
                request.ActivationAllowed,
                request.ChangesTestDesign
            });

        // The calibration folder must contain parameter-catalog.json. If it does not, this copy
        // throws after the job folder and its JSON files have already been written.
        File.Copy(
            Path.Combine(calibration, "parameter-catalog.json"),
            Path.Combine(directory, "parameter-catalog.json"),
            overwrite: true);

        // The remaining budget is stored in seconds: hours × 3600.
        var progress = new PlantTestTuningJobProgress
        {
            JobId = id,
            State = PlantTestTuningJobState.Pending,
            Stage = "Queued",
            Message = "Immutable request created. The worker has not started.",
            CreatedUtc = request.CreatedUtc,
            UpdatedUtc = DateTime.UtcNow,
            BudgetRemainingSeconds = timeBudgetHours * 3600
        };
        PlantTestTuningJobFileStore.WriteAtomic(
            Path.Combine(directory, "progress.json"),
            progress);
        // events.jsonl is append-only, with one JSON object per line. ReadHandle later appends
        // WorkerInterrupted records to the same file.
        PlantTestTuningJobFileStore.AppendJsonLine(
            Path.Combine(directory, "events.jsonl"),
            new PlantTestTuningJobEvent
            {
                TimestampUtc = DateTime.UtcNow,
                JobId = id,
                State = PlantTestTuningJobState.Pending,
                Code = "JobCreated",
                Message = "Immutable evidence-only tuning request created from the Test workspace."
            });

        return new PlantTestTuningJobHandle
        {
            JobDirectory = directory,
            JobFilePath = requestFile,
            Request = request,
            Progress = progress
        };
    }

    /// <summary>
    /// Returns a freshly read handle rather than the one CreateJob produced. The re-read picks up
    /// the Starting state and the worker PID written by StartOrResume.
    /// </summary>
    public PlantTestTuningJobHandle CreateAndStart(
        string calibrationEvidenceDirectory,
        IReadOnlyList<string> evidenceDirectories,
        double timeBudgetHours,
        PlantTestTuningSearchProfile searchProfile =
            PlantTestTuningSearchProfile.Balanced,
        int interEvaluationDelayMilliseconds = 0,
        PlantTestTuningObjectiveProfile objectiveProfile =
            PlantTestTuningObjectiveProfile.CapacityTracking)
    {
        var handle = CreateJob(
            calibrationEvidenceDirectory,
            evidenceDirectories,
            timeBudgetHours,
            searchProfile,
            interEvaluationDelayMilliseconds,
            objectiveProfile);
        StartOrResume(handle.JobDirectory);
        return ReadHandle(handle.JobDirectory);
    }

    /// <summary>
    /// Launches a worker for a job that is new, paused without a live worker, interrupted or
    /// otherwise stopped. It throws if a Plant Test is active, the job contract is different, the
    /// job is Completed, the job's own worker is alive, or another job's worker is alive.
    /// </summary>
    public void StartOrResume(string jobDirectory)
    {
        EnsureNoActivePlantTest();
        var directory = Path.GetFullPath(jobDirectory);
        var handle = ReadHandle(directory);
        // Only jobs carrying exactly this schema and algorithm version pair can be resumed. Jobs
        // with any other pair stay readable through ReadHandle.
        if (handle.Request.SchemaVersion != "1.2" ||
            handle.Request.AlgorithmVersion !=
                "validated-coordinate-v4-objective-profiles")
        {
            throw new InvalidOperationException(
                "This persisted job uses an older tuning contract and remains available for history review, " +
                "but it cannot be resumed. Create a new job from verified evidence.");
        }
        if (handle.Progress.State == PlantTestTuningJobState.Completed)
            throw new InvalidOperationException("This job is already complete.");
        if (IsWorkerAlive(handle.Progress.WorkerProcessId))
            throw new InvalidOperationException("This job already has a running worker.");
        // Passing this job's own folder keeps the job from counting as its own blocker.
        var active = FindActiveJob(directory);
        if (active is not null)
        {
            throw new InvalidOperationException(
                "Only one tuning worker is allowed. Active job: " +
                Path.GetFileName(active) + ".");
        }

        // Stale control files are removed first. Otherwise the new worker would see a leftover
        // pause or cancel request.
        DeleteControlFile(directory, "pause.request");
        DeleteControlFile(directory, "cancel.request");
        // Starting is written before launch with no live PID. If the launch fails, ReadHandle
        // turns this record into Interrupted once it is more than 3 seconds old.
        handle.Progress.State = PlantTestTuningJobState.Starting;
        handle.Progress.Stage = "Starting worker";
        handle.Progress.Message = handle.Progress.RestartCount == 0
            ? "Launching isolated tuning worker."
            : "Restarting isolated worker from verified journal records.";
        handle.Progress.UpdatedUtc = DateTime.UtcNow;
        PlantTestTuningJobFileStore.WriteAtomic(
            Path.Combine(directory, "progress.json"),
            handle.Progress);

        // The worker is this application itself, started hidden and without the shell so that
        // ArgumentList is passed through directly.
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException(
                "The current application executable path is unavailable.");
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // When the app runs as "dotnet app.dll", ProcessPath points at the dotnet host, so the
        // entry assembly path must be the first argument.
        if (string.Equals(
            Path.GetFileNameWithoutExtension(executable),
            "dotnet",
            StringComparison.OrdinalIgnoreCase))
        {
            var assembly = Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrWhiteSpace(assembly))
                throw new InvalidOperationException(
                    "The managed application assembly path is unavailable.");
            startInfo.ArgumentList.Add(assembly);
        }
        // The command line the worker receives is: [assembly] --analyze-plant-test-tuning --job
        // <full path of job.json>.
        startInfo.ArgumentList.Add("--analyze-plant-test-tuning");
        startInfo.ArgumentList.Add("--job");
        startInfo.ArgumentList.Add(handle.JobFilePath);

        // Disposing the Process object releases only the handle. The child process keeps running.
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException(
                "The tuning worker could not be started.");
        // The PID is what IsWorkerAlive checks later. Writing progress.json again also refreshes
        // UpdatedUtc, which restarts ReadHandle's 3-second grace period.
        handle.Progress.WorkerProcessId = process.Id;
        _startedJobDirectory = directory;
        handle.Progress.UpdatedUtc = DateTime.UtcNow;
        PlantTestTuningJobFileStore.WriteAtomic(
            Path.Combine(directory, "progress.json"),
            handle.Progress);
    }

    /// <summary>
    /// Only drops a pause.request file containing an ISO 8601 round-trip timestamp, written as
    /// UTF-8 without a BOM. progress.json is not changed here.
    /// </summary>
    public void RequestPause(string jobDirectory)
    {
        File.WriteAllText(
            Path.Combine(Path.GetFullPath(jobDirectory), "pause.request"),
            DateTime.UtcNow.ToString("O"),
            new UTF8Encoding(false));
    }

    /// <summary>
    /// If a worker is alive, deleting pause.request is the whole resume. If no worker is alive and
    /// the job is not Completed, a new worker is started, and all of StartOrResume's checks apply.
    /// </summary>
    public void Resume(string jobDirectory)
    {
        var directory = Path.GetFullPath(jobDirectory);
        DeleteControlFile(directory, "pause.request");
        var progress = ReadProgress(directory);
        if (!IsWorkerAlive(progress.WorkerProcessId) &&
            progress.State != PlantTestTuningJobState.Completed)
        {
            StartOrResume(directory);
        }
    }

    /// <summary>
    /// The cancel file is always written. The recorded state changes only for Starting, Running or
    /// Paused. Jobs that are Pending, Interrupted or Completed keep their state, and the file stays
    /// until StartOrResume deletes it.
    /// </summary>
    public void RequestCancel(string jobDirectory)
    {
        var directory = Path.GetFullPath(jobDirectory);
        File.WriteAllText(
            Path.Combine(directory, "cancel.request"),
            DateTime.UtcNow.ToString("O"),
            new UTF8Encoding(false));
        var progress = ReadProgress(directory);
        if (progress.State is PlantTestTuningJobState.Starting
            or PlantTestTuningJobState.Running or PlantTestTuningJobState.Paused)
        {
            progress.State = PlantTestTuningJobState.CancelRequested;
            progress.Message =
                "Cancellation requested; the worker will stop at the next safe evaluation boundary.";
            progress.UpdatedUtc = DateTime.UtcNow;
            PlantTestTuningJobFileStore.WriteAtomic(
                Path.Combine(directory, "progress.json"),
                progress);
        }
    }

    /// <summary>
    /// Reads progress.json and job.json fresh on every call, and may rewrite progress as
    /// Interrupted before returning.
    /// </summary>
    public PlantTestTuningJobHandle ReadHandle(string jobDirectory)
    {
        var directory = Path.GetFullPath(jobDirectory);
        var progress = ReadProgress(directory);
        // The test reads as: the state is one of the four live states, AND the PID is dead or
        // missing, AND the last update is more than 3 seconds old. For example, Running with an
        // exited PID and an update 10 seconds ago becomes Interrupted.
        if (progress.State is PlantTestTuningJobState.Starting
            or PlantTestTuningJobState.Running or PlantTestTuningJobState.Paused
            or PlantTestTuningJobState.CancelRequested &&
            !IsWorkerAlive(progress.WorkerProcessId) &&
            DateTime.UtcNow - progress.UpdatedUtc > TimeSpan.FromSeconds(3))
        {
            progress.State = PlantTestTuningJobState.Interrupted;
            progress.Stage = "Worker interrupted";
            progress.Message =
                "The worker process ended without a terminal checkpoint. Resume will verify source hashes and reuse complete journal records.";
            progress.WorkerProcessId = null;
            progress.UpdatedUtc = DateTime.UtcNow;
            PlantTestTuningJobFileStore.WriteAtomic(
                Path.Combine(directory, "progress.json"),
                progress);
            PlantTestTuningJobFileStore.AppendJsonLine(
                Path.Combine(directory, "events.jsonl"),
                new PlantTestTuningJobEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    JobId = progress.JobId,
                    State = progress.State,
                    Code = "WorkerInterrupted",
                    Message = progress.Message
                });
        }

        // The request is read from disk on each call, so an edited job.json is what callers see.
        return new PlantTestTuningJobHandle
        {
            JobDirectory = directory,
            JobFilePath = Path.Combine(directory, "job.json"),
            Request = PlantTestTuningJobFileStore.Read<PlantTestTuningJobRequest>(
                Path.Combine(directory, "job.json")),
            Progress = progress
        };
    }

    /// <summary>
    /// Walks the job folders from newest to oldest name. It skips folders that lack job.json or
    /// progress.json, ignores folders whose read throws, and returns the first one that reads
    /// successfully.
    /// </summary>
    public PlantTestTuningJobHandle? FindLatestJob()
    {
        if (!Directory.Exists(JobsRoot))
            return null;
        foreach (var directory in Directory.EnumerateDirectories(JobsRoot)
            .OrderByDescending(item => item, StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(Path.Combine(directory, "job.json")) ||
                !File.Exists(Path.Combine(directory, "progress.json")))
            {
                continue;
            }
            try { return ReadHandle(directory); } catch { }
        }
        return null;
    }

    /// <summary>
    /// Same skip and ignore rules as FindLatestJob, but collects every readable job, newest first.
    /// Each read can mark a dead worker's job Interrupted.
    /// </summary>
    public IReadOnlyList<PlantTestTuningJobHandle> ListJobs()
    {
        if (!Directory.Exists(JobsRoot))
            return Array.Empty<PlantTestTuningJobHandle>();
        var result = new List<PlantTestTuningJobHandle>();
        foreach (var directory in Directory.EnumerateDirectories(JobsRoot)
            .OrderByDescending(item => item, StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(Path.Combine(directory, "job.json")) ||
                !File.Exists(Path.Combine(directory, "progress.json")))
            {
                continue;
            }
            try { result.Add(ReadHandle(directory)); } catch { }
        }
        return result;
    }

    /// <summary>
    /// Only progress.json decides completion. final-result.json is read only after the state is
    /// Completed.
    /// </summary>
    public PlantTestTuningStudyResult LoadCompletedResult(string jobDirectory)
    {
        var directory = Path.GetFullPath(jobDirectory);
        var handle = ReadProgress(directory);
        if (handle.State != PlantTestTuningJobState.Completed)
            throw new InvalidOperationException("The job has not completed.");
        return PlantTestTuningJobFileStore.Read<PlantTestTuningStudyResult>(
            Path.Combine(directory, "final-result.json"));
    }

    /// <summary>
    /// Hashes the JSON text of a fixed projection, as lowercase hex SHA-256. The property order and
    /// the serializer options both shape the text, so adding, removing or reordering a field
    /// changes every future hash.
    /// </summary>
    public static string ComputeRequestHash(PlantTestTuningJobRequest request)
    {
        var copy = new
        {
            request.SchemaVersion,
            request.JobId,
            request.CreatedUtc,
            request.AlgorithmVersion,
            request.CalibrationEvidenceDirectory,
            request.EvidenceDirectories,
            request.SourceEvidence,
            request.TimeBudgetHours,
            request.MaximumWorkerConcurrency,
            request.SearchProfile,
            request.MaximumScreenedParameters,
            request.MaximumCoordinateParameters,
            request.CoordinatePassCount,
            request.ObjectiveProfile,
            request.CalibrationObjectiveWeight,
            request.ValidationObjectiveWeight,
            request.ParameterMovementObjectiveWeight,
            request.InterEvaluationDelayMilliseconds,
            request.DraftOnly,
            request.ActivationAllowed,
            request.ChangesTestDesign
        };
        var json = System.Text.Json.JsonSerializer.Serialize(
            copy,
            PlantTestTuningJobFileStore.JsonOptions);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }

    private PlantTestTuningJobProgress ReadProgress(string root)
        => PlantTestTuningJobFileStore.Read<PlantTestTuningJobProgress>(
            Path.Combine(root, "progress.json"));

    /// <summary>
    /// Creating or starting a job is allowed in every Plant Test state except Running, Paused and
    /// Stopping.
    /// </summary>
    private void EnsureNoActivePlantTest()
    {
        var state = _plantTests.Snapshot.State;
        if (state is PlantTestRunState.Running or PlantTestRunState.Paused or
            PlantTestRunState.Stopping)
        {
            throw new InvalidOperationException(
                "Wait for the active Plant Test to finish before starting offline tuning.");
        }
    }

    /// <summary>
    /// Returns the first other job whose state is Starting, Running, Paused or CancelRequested and
    /// whose recorded worker is still alive. Pending and Interrupted jobs never block.
    /// </summary>
    private string? FindActiveJob(string exceptDirectory)
    {
        var roots = Directory.Exists(JobsRoot)
            ? Directory.EnumerateDirectories(JobsRoot)
            : Enumerable.Empty<string>();
        // The directory this instance launched last is checked first. Distinct drops the duplicate
        // when that directory is also found under JobsRoot.
        if (_startedJobDirectory is not null)
            roots = roots.Prepend(_startedJobDirectory);
        foreach (var directory in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.Equals(
                Path.GetFullPath(directory),
                exceptDirectory,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            try
            {
                var progress = ReadProgress(directory);
                // The pattern ends before the first &&, so this tests the state set and a live
                // PID. A folder whose progress.json cannot be read is skipped by the catch.
                if (progress.State is PlantTestTuningJobState.Starting
                    or PlantTestTuningJobState.Running or
                    PlantTestTuningJobState.Paused or
                    PlantTestTuningJobState.CancelRequested &&
                    IsWorkerAlive(progress.WorkerProcessId))
                {
                    return directory;
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// A missing PID counts as not alive. If no process has that ID, GetProcessById throws, and the
    /// exception is turned into false.
    /// </summary>
    private static bool IsWorkerAlive(int? processId)
    {
        if (!processId.HasValue)
            return false;
        try { return !Process.GetProcessById(processId.Value).HasExited; }
        catch { return false; }
    }

    /// <summary>
    /// Rejects folders that are not usable for normal-operation tuning. Otherwise it fingerprints
    /// the manifest bytes as they are on disk.
    /// </summary>
    private static PlantTestTuningEvidenceFingerprint Fingerprint(
        string directory,
        bool calibration)
    {
        var root = Path.GetFullPath(directory);
        var planPath = Path.Combine(root, "plan.modbustest");
        // A folder without plan.modbustest skips this check, and only a plan whose
        // BuildingEnvironment is enabled is rejected.
        if (File.Exists(planPath))
        {
            var plan = PlantTestTuningJobFileStore.Read<PlantTestPlan>(planPath);
            if (plan.BuildingEnvironment?.Enabled == true)
            {
                throw new InvalidDataException(
                    "Building-environment runs require separate machine and building acceptance; single-machine capacity-tracking tuning does not support this load basis.");
            }
        }
        // The presence of an injections schedule alone is enough to reject the folder.
        if (File.Exists(Path.Combine(root, "injections", "schedule.json")))
            throw new InvalidDataException(
                "Intentional fault/recovery evidence is diagnostic and cannot be used for normal-operation tuning.");
        var manifestPath = Path.Combine(root, "evidence-manifest.json");
        // A missing or unreadable manifest makes this read throw. CreateJob does not catch it, so
        // the error reaches the caller.
        var manifest = PlantTestTuningJobFileStore.Read<PlantTestEvidenceManifest>(manifestPath);
        if (manifest.Compatibility != PlantTestEvidenceCompatibility.ReplayCompatible)
        {
            throw new InvalidDataException(
                $"Run '{manifest.RunId}' is observation-only and cannot be included in an offline tuning job.");
        }
        // The hash covers the raw file bytes, not the parsed object, so any byte-level change to
        // the manifest changes ManifestSha256.
        using var stream = File.OpenRead(manifestPath);
        return new PlantTestTuningEvidenceFingerprint
        {
            EvidenceDirectory = root,
            RunId = manifest.RunId,
            IntegrationPlanSignature = manifest.IntegrationPlanSignature,
            ManifestSha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
            IsCalibration = calibration
        };
    }

    /// <summary>
    /// The set must contain exactly one calibration fingerprint. Every other fingerprint is a
    /// validation run that has to be independent of calibration but built from the same compiled
    /// graph.
    /// </summary>
    private static void ValidateRunSet(
        IReadOnlyList<PlantTestTuningEvidenceFingerprint> source)
    {
        // This throws the message below when there is no calibration entry. SingleOrDefault itself
        // throws if more than one entry matches.
        var calibration = source.SingleOrDefault(item => item.IsCalibration)
            ?? throw new InvalidDataException(
                "The tuning job requires exactly one calibration run.");
        if (string.IsNullOrWhiteSpace(calibration.IntegrationPlanSignature))
        {
            throw new InvalidDataException(
                "The calibration run does not contain a compiled graph signature.");
        }
        // For example, calibration run R1 with signature S passes a validation run R2/S, but
        // rejects R1/S as a copied folder and R2/T as a different graph.
        foreach (var validation in source.Where(item => !item.IsCalibration))
        {
            if (string.Equals(validation.RunId, calibration.RunId, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"Validation folder '{validation.EvidenceDirectory}' has the calibration run ID '{calibration.RunId}'. A copied folder is not independent evidence.");
            }
            if (!string.Equals(
                validation.IntegrationPlanSignature,
                calibration.IntegrationPlanSignature,
                StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"Validation run '{validation.RunId}' uses a different compiled graph signature than calibration.");
            }
        }
    }

    /// <summary>
    /// A missing file is not an error, so this can be called on every start or resume.
    /// </summary>
    private static void DeleteControlFile(string root, string name)
    {
        var path = Path.Combine(root, name);
        if (File.Exists(path))
            File.Delete(path);
    }
}
