namespace TelteRex.Services;

/// <summary>
/// One process resource reading taken during the Phase 0 baseline run.
/// </summary>
public sealed class Phase0ResourceSample
{
    public DateTime TimestampUtc { get; set; }
    public double ElapsedSeconds { get; set; }
    public double CpuPercent { get; set; }
    public long WorkingSetBytes { get; set; }
    public long PrivateMemoryBytes { get; set; }
}
