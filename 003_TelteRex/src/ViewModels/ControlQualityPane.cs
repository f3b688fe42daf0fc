namespace TelteRex.ViewModels;

/// <summary>
/// Small immutable comparison key for high-rate engine-to-UI samples.
/// </summary>
internal sealed record ControlQualitySnapshot(
    double Demand,
    double Rpm,
    string StateName,
    bool IsRunning,
    bool HasAlarm,
    bool HasFault);

/// <summary>
/// Port-independent controller state sample for long-history progress charts.
/// </summary>
internal sealed record CompressorStateHistorySample(
    double TimestampSeconds,
    string StateName);
