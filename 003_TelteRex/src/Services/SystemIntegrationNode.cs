/*
 * A node contract for the system integration cycle, each node carrying an Id and running via
 * Execute with a cycle context, plus enums for Modbus timing, write targets, temperature curves,
 * thresholds, lockouts and point-config sources.
 */
using TelteRex.Models;
using System.IO.Ports;

namespace TelteRex.Services;

public interface ISystemIntegrationNode
{
    string Id { get; }

    void Execute(SystemIntegrationCycleContext context);
}

public enum ModbusTimingOperation
{
    Write,
    Read
}

public enum ModbusWritePointKind
{
    Demand,
    SuctionAlarm,
    SuctionFault,
    Output,
    Input,
    StagingValve,
    Stepper1,
    Stepper2
}

public enum IoTemperatureProfile
{
    LegacyPolynomial,
    KiltechCurve0,
    KiltechCurve1,
    KiltechCurve2
}

public enum ThresholdDirection
{
    Rising,
    Falling
}

public enum LockoutTriggerKind
{
    None,
    Accumulated,
    Instantaneous
}

public enum PointConfigSourceKind
{
    None,
    File,
    Project
}

/// <summary>
/// Same curves as IoTemperatureProfile, but with Unspecified as zero, so a default value means no
/// curve rather than LegacyPolynomial.
/// </summary>
public enum ModularNativeTemperatureCurve
{
    Unspecified = 0,
    LegacyPolynomial,
    KiltechCurve0,
    KiltechCurve1,
    KiltechCurve2,
}
