/*
 * Option enums for Kiltech demand-event handling and recovery; PreviewSchedule casts into the
 * first.
 */
namespace PidLab.Core;

public enum KiltechDemandEventMode
{
    Cap,
    HoldLast,
    HoldFixed
}

public enum KiltechRecoveryMode
{
    LabSupervisor,
    LegacyTemperatureGate,
    EnhancedAutoRelease
}
