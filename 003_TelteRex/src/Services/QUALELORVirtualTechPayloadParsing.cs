/*
 * Defines small immutable value records that carry register values as typed fields, so they can be
 * passed around and compared by value.
 */
namespace TelteRex.Services;

public readonly record struct VtAccessResolution(
    ushort UserId,
    ushort AccessCode,
    int? AccessLevelValue);

/// <summary>
/// Each delay is nullable, so any subset of the three can be present independently.
/// </summary>
public readonly record struct VtDelayRegisterUpdates(
    double? SuctionPressureFaultDelaySeconds,
    double? SuctionSuperheatStartupDelaySeconds,
    double? LowDischargeSuperheatFaultDelaySeconds);

public readonly record struct VtExtendedFaultRegisterValues(
    ushort VtTFault1,
    ushort VtTFault2,
    ushort VtTFault3,
    ushort VtVfdFault1Low,
    ushort VtVfdFault1High,
    ushort VtVfdFault2Low,
    ushort VtVfdFault2High,
    ushort VtBearingFault);

public readonly record struct VtExtendedWarningRegisterValues(
    ushort VtTWarning1,
    ushort VtTWarning2,
    ushort VtTWarning3,
    ushort VtVfdWarning1Low,
    ushort VtVfdWarning1High,
    ushort VtVfdWarning2Low,
    ushort VtVfdWarning2High);
