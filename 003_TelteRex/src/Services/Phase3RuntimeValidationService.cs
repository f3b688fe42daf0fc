/*
 * Plain data holders for one runtime validation run: a capture time, a pass flag, check entries
 * and failure messages, plus nested performance and protocol measurements; callers set every value
 * and nothing here computes or checks them.
 */
namespace TelteRex.Services;

public sealed class Phase3RuntimeValidationResult
{
    public DateTime CapturedUtc { get; set; }
    public bool Passed { get; set; }
    /// <summary>
    /// Lists and nested evidence start as empty instances, so a new result never holds null for
    /// them.
    /// </summary>
    public List<Phase3RuntimeCheck> Checks { get; set; } = [];
    public List<string> Failures { get; set; } = [];
    public Phase3PerformanceEvidence Performance { get; set; } = new();
    public Phase3ProtocolEvidence Protocol { get; set; } = new();
}

public sealed class Phase3PerformanceEvidence
{
    public int NodeCount { get; set; }
    public int CycleCount { get; set; }
    public double EquivalentSimulationMinutes { get; set; }
    public double WallClockSeconds { get; set; }
    public double ComputationMeanMilliseconds { get; set; }
    public double ComputationP95Milliseconds { get; set; }
    public double ComputationMaximumMilliseconds { get; set; }
    public long OverrunCycles { get; set; }
    public long InitialManagedMemoryBytes { get; set; }
    public long FinalManagedMemoryBytes { get; set; }
    /// <summary>
    /// Stored as given; nothing in this class derives it from the initial and final memory values.
    /// </summary>
    public long ManagedMemoryGrowthBytes { get; set; }
}

public sealed class Phase3ProtocolEvidence
{
    public int SampleCount { get; set; }
    public double BaselineCompressorP95Milliseconds { get; set; }
    public double CurrentCompressorP95Milliseconds { get; set; }
    /// <summary>
    /// Set by the caller like the growth figure, not computed from the baseline and current values.
    /// </summary>
    public double CompressorRegressionPercent { get; set; }
    public double BaselineIoP95Milliseconds { get; set; }
    public double CurrentIoP95Milliseconds { get; set; }
    public double IoRegressionPercent { get; set; }
}
