namespace TelteRex.Services;

/// <summary>
/// Timing of one point at a capture: cumulative writes, the 60 s window's counts and interval
/// statistics in milliseconds, the last write's age and raw words, and whether the window lost
/// samples to the per-point cap.
/// </summary>
public sealed record ModbusWriteTimingSnapshot(
    ModbusWriteTimingPoint Point,
    bool Active,
    long TotalWrites,
    int WindowWrites,
    int WindowChanges,
    int IntervalCount,
    double? MinimumMs,
    double? AverageMs,
    double? P95Ms,
    double? MaximumMs,
    double? LastIntervalMs,
    double? AgeMs,
    DateTime? LastUtc,
    string LastRaw,
    int OverTargetIntervals,
    bool WindowTruncated);
