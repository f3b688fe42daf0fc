namespace TelteRex.Models;

/// <summary>
/// Mutable copy of a compressor state machine's state, entry time, target rpm, two optional start
/// times and a list of timestamped rpm samples.
/// </summary>
public sealed class CompressorStateMachineSnapshot
{
    public CompressorState State { get; set; }
    public DateTime EntryTime { get; set; }
    public double TargetRpm { get; set; }
    public DateTime? StabilityStart { get; set; }
    public DateTime? RunningExitStart { get; set; }
    public List<RpmHistoryPoint> RpmHistory { get; set; } = new();
}

public sealed record RpmHistoryPoint(DateTime Time, double Rpm);
