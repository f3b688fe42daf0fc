namespace PidLab.Core;

/// <summary>
/// Order must match PreviewCapacityMode because values are cast across by number.
/// </summary>
public enum TelrirelDemandEventMode
{
    Cap,
    HoldLast,
    HoldFixed
}

public enum TelrirelRecoveryMode
{
    LabSupervisor,
    LegacyTemperatureGate,
    EnhancedAutoRelease
}
