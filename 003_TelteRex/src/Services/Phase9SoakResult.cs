namespace TelteRex.Services;

/// <summary>
/// Represents the results of the 1000 cycle resource soak test.
/// </summary>
/// <param name="Passed">Validation result.</param>
/// <param name="Cycles">Number of measured cycles.</param>
/// <param name="ElapsedSeconds">Total time elapsed in seconds.</param>
/// <param name="MemoryDeltaBytes">Increase of the managed memory in bytes.</param>
/// <param name="HandleDelta">Increase of the operating system handles.</param>
/// <param name="P95Milliseconds">Cycle duration 95th percentile.</param>
/// <param name="MaximumMilliseconds">Maximum cycle duration.</param>
public sealed record Phase9SoakResult(
    bool Passed,
    int Cycles,
    double ElapsedSeconds,
    long MemoryDeltaBytes,
    int HandleDelta,
    double P95Milliseconds,
    double MaximumMilliseconds);
