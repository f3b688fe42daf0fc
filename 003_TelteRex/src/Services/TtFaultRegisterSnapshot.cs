namespace TelteRex.Services;

/// <summary>
/// Immutable snapshot of the TT fault signal registers used for change detection.
/// </summary>
public readonly record struct TtFaultRegisterSnapshot(
    ushort FaultWord1,
    ushort BearingFaults,
    ushort MotorFaults,
    ushort SensorFaults,
    ushort CcAlarms,
    ushort SensorAlarms);
