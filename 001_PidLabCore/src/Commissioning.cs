/*
 * Immutable snapshot records for reporting compressor and chiller staging state; each timer
 * reading derives how much time is left from its elapsed and duration values.
 */
using System.Text.Json.Serialization;

namespace PidLab.Core;

public sealed record CompressorReading(int Number, CompressorPhase Phase, double Command, int Starts);

public sealed record ChillerTimerReading(bool Active, double Elapsed, double Duration)
{
    /// <summary>
    /// Clamped at zero, so an overrun timer reads 0: Duration 60, Elapsed 75 gives 0, not -15.
    /// </summary>
    public double Remaining => Math.Max(0, Duration - Elapsed);
}

/// <summary>
/// Combines unit counts with six timer readings, each carrying its own remaining time.
/// </summary>
public sealed record ChillerStagingReading(
    int Running,
    int Starting,
    int Installed,
    int? NextStart,
    int? NextStop,
    ChillerTimerReading StageUp,
    ChillerTimerReading StageDown,
    ChillerTimerReading Settling,
    ChillerTimerReading Startup,
    ChillerTimerReading MinimumOn,
    ChillerTimerReading MinimumOff);
