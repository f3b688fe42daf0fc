namespace TelteRex.Models;

/// <summary>
/// Last locally verified durable point. It is unauthenticated and cannot make
/// a stale or forged document/proposal valid; recovery treats it as hints.
/// </summary>
public sealed class PlantTestTuningJobCheckpoint
{
    /// <summary>
    /// Change this only when the shape of the checkpoint changes.
    /// </summary>
    public const string CurrentSchemaVersion = "1.0";

    public string SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string JobId { get; set; } = string.Empty;
    /// <summary>
    /// Recovery should treat the checkpoint as a hint only when this hash and AlgorithmVersion
    /// match the request being resumed.
    /// </summary>
    public string RequestSha256 { get; set; } = string.Empty;
    public string AlgorithmVersion { get; set; } = string.Empty;
    public string LastEvaluationKey { get; set; } = string.Empty;
    public DateTime UpdatedUtc { get; set; }
    /// <summary>
    /// Hint only: this is the number of journal records written when the checkpoint was taken.
    /// </summary>
    public int JournalRecordCount { get; set; }
    public int CompletedEvaluationCount { get; set; }
    public int ReusedEvaluationCount { get; set; }
    /// <summary>
    /// Elapsed time carried over across restarts, so the time budget continues to count down after
    /// a resume.
    /// </summary>
    public double AccumulatedElapsedSeconds { get; set; }
    public int RestartCount { get; set; }
}

/// <summary>One sanitised record in a worker-local job event log.</summary>
public sealed class PlantTestTuningJobEvent
{
    public DateTime TimestampUtc { get; set; }
    public string JobId { get; set; } = string.Empty;
    public PlantTestTuningJobState State { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
