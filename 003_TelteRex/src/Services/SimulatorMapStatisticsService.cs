/*
 * Immutable count records returned by fault-clear commands, for all faults and for critical faults
 * only.
 */
namespace TelteRex.Services;

public readonly record struct FaultClearCommandResult(
    int ActiveFaultCount,
    int ClearedFaultCount,
    int BlockedFaultCount,
    int CriticalFaultCount = 0)
{
    public bool ClearedAny => ClearedFaultCount > 0;
    /// <summary>
    /// Needs active faults and no blocked or critical ones: 2 active, 0 blocked, 1 critical gives
    /// false.
    /// </summary>
    public bool IsFaultResetModeAvailable =>
        ActiveFaultCount > 0 &&
        BlockedFaultCount == 0 &&
        CriticalFaultCount == 0;
}

public readonly record struct CriticalFaultClearCommandResult(
    int ActiveCriticalFaultCount,
    int ClearedCriticalFaultCount);
