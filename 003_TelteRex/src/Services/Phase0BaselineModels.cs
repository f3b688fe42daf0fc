/*
 * Holds the outcome of a Phase 0 baseline run as plain mutable data: start and end times,
 * requested and actual duration, a pass flag, host and build details, and per-check results.
 * Latency figures sit in four metric summaries, and resource readings are kept both as a sample
 * list and as one aggregate summary. Every collection and nested object starts empty or
 * default-constructed, so a fresh result can be filled in any order without null checks.
 */
namespace TelteRex.Services;

/// <summary>
/// Result of a Phase 0 baseline run.
/// </summary>
public sealed class Phase0BaselineResult
{
    public DateTime StartedUtc { get; set; }
    public DateTime CompletedUtc { get; set; }
    public double RequestedDurationSeconds { get; set; }
    public double ActualDurationSeconds { get; set; }
    public bool IsFullThirtyMinuteRun { get; set; }
    /// <summary>
    /// Passed is its own flag and is not computed here from Checks or Failures, so whatever fills
    /// the result must keep them consistent.
    /// </summary>
    public bool Passed { get; set; }
    public string DecisionReference { get; set; } = string.Empty;
    public string SampleSystemPath { get; set; } = string.Empty;
    public string SampleSystemName { get; set; } = string.Empty;
    public string Refrigerant { get; set; } = string.Empty;
    public int ProcessorCount { get; set; }
    public string MachineName { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public string Framework { get; set; } = string.Empty;
    public string ApplicationVersion { get; set; } = string.Empty;

    public List<Phase0CheckResult> Checks { get; set; } = [];
    public List<string> Failures { get; set; } = [];
    public List<string> Notes { get; set; } = [];

    public Phase0MetricSummary CompressorRequestLatencyMs { get; set; } = new();
    public Phase0MetricSummary IoRequestLatencyMs { get; set; } = new();
    public Phase0MetricSummary CompressorSynchronizationMs { get; set; } = new();
    public Phase0MetricSummary DispatcherRoundTripMs { get; set; } = new();
    public List<Phase0ResourceSample> ResourceSamples { get; set; } = [];
    public Phase0ResourceSummary ResourceSummary { get; set; } = new();

    /// <summary>
    /// Captured compressor register values, keyed by name and register address.
    /// </summary>
    public Dictionary<string, Dictionary<int, ushort>> CapturedCompressorRegisters { get; set; } = [];

    /// <summary>
    /// Captured I/O values, keyed by name.
    /// </summary>
    public Dictionary<string, double> CapturedIoValues { get; set; } = [];
}

/// <summary>
/// Reduces a run's resource readings to a sample count, mean and peak CPU, and initial, final and
/// peak figures for both working set and private memory, with every memory value in bytes.
/// </summary>
public sealed class Phase0ResourceSummary
{
    public int SampleCount { get; set; }
    public double MeanCpuPercent { get; set; }
    public double MaxCpuPercent { get; set; }
    public long InitialWorkingSetBytes { get; set; }
    public long FinalWorkingSetBytes { get; set; }
    public long MaxWorkingSetBytes { get; set; }
    public long InitialPrivateMemoryBytes { get; set; }
    public long FinalPrivateMemoryBytes { get; set; }
    public long MaxPrivateMemoryBytes { get; set; }
}
