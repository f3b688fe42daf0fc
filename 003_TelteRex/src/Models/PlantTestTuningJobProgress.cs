/*
 * Holds one worker's tuning-job progress as a mutable set of properties with no logic of its own:
 * state, stage, counts, best scores, timing, budget and output paths. A new instance starts at
 * schema version 1.0 in the "Queued" stage, with every nullable timestamp, the process ID and both
 * best scores unset.
 */
namespace TelteRex.Models;

/// <summary>
/// Authoritative local progress document for one worker. Writers are bounded:
/// a final document must state whether a proposal artefact was produced.
/// </summary>
public sealed class PlantTestTuningJobProgress
{
    public const string CurrentSchemaVersion = "1.0";

    public string SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string JobId { get; set; } = string.Empty;
    public PlantTestTuningJobState State { get; set; }
    public string Stage { get; set; } = "Queued";
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Null until a worker process ID is assigned.
    /// </summary>
    public int? WorkerProcessId { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? StartedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
    public int RequestedEvaluationCount { get; set; }
    public int CompletedEvaluationCount { get; set; }
    public int ReusedEvaluationCount { get; set; }
    public int RejectedValidationCandidateCount { get; set; }
    public int RejectedPhysicalCandidateCount { get; set; }
    /// <summary>
    /// Null means no score yet, so a zero here is a real score rather than "unset".
    /// </summary>
    public double? BestCalibrationRmseKw { get; set; }
    public double? BestValidationRmseKw { get; set; }
    public double ElapsedSeconds { get; set; }
    public double BudgetRemainingSeconds { get; set; }
    public DateTime? LastCheckpointUtc { get; set; }
    public DateTime? LastHeartbeatUtc { get; set; }
    public int RestartCount { get; set; }
    /// <summary>
    /// Both paths default to empty, which leaves a new document naming no result or proposal file.
    /// </summary>
    public string ResultPath { get; set; } = string.Empty;
    public string ProposalPath { get; set; } = string.Empty;
}
