/*
 * Rebuilds the auto-status bit field from a snapshot of physics state. It starts from the previous
 * value, so bits this method does not manage carry over unchanged. ComputeAutoStatus first clears
 * the bits it owns for the current mode. It then sets the speed-limit, open-interlock and fault
 * flags at TT or VT bit positions, and finally the shared lockout and fault-reset-mode bits.
 */
namespace TelteRex.Services;

/// <summary>
/// Immutable snapshot of the physics state consumed by CompressorStatusRuntimeService.
/// Decoupling from SimulatedMachine lets the service be tested without constructing the
/// full machine context.
/// </summary>
public readonly record struct CompressorStatusRuntimeInput(
    bool IsTtMode,
    ushort PreviousAutoStatus,
    string CurrentStateName,
    bool InterlockClosed,
    double CommandedDemand,
    double Demand,
    bool IsPowerTrackingDemand,
    double SpeedPercentNow,
    bool IsFaultResetModeAvailable,
    bool HasActiveFault,
    bool HasActiveCriticalFault);

/// <summary>
/// Recomputes the compressor status register (bits 0-15) from physics state.
/// </summary>
public sealed class CompressorStatusRuntimeService
{
    private const int LockoutBit = 5;
    private const int FaultResetModeBit = 13;
    private const int VtFaultBit = 10;

    public ushort ComputeAutoStatus(in CompressorStatusRuntimeInput input)
    {
        var autoBits = input.PreviousAutoStatus;
        var tracking = IsTracking(input);

        if (input.IsTtMode)
        {
            // Clears bits 5, 10, 11 and 12 so that each call recomputes them from scratch.
            const ushort clearAutoBits = unchecked((ushort)~(0x0020 | 0x0400 | 0x0800 | 0x1000));
            autoBits = (ushort)(autoBits & clearAutoBits);

            // A speed of 95% or more sets bit 10, and 5% or less sets bit 11. Both need tracking,
            // so an idle machine or one with an open interlock reports neither.
            if (tracking && input.SpeedPercentNow >= 95) autoBits |= 1 << 10;
            if (tracking && input.SpeedPercentNow <= 5) autoBits |= 1 << 11;
            // Commanded demand above 0.1 while the interlock is open raises the flag in any state.
            if (!input.InterlockClosed && input.CommandedDemand > 0.1) autoBits |= 1 << 12;
        }
        else
        {
            // VT mode clears bits 4, 5, 7, 8 and 10 instead.
            const ushort clearAutoBits = unchecked((ushort)~(0x0010 | 0x0020 | 0x0080 | 0x0100 | 0x0400));
            autoBits = (ushort)(autoBits & clearAutoBits);

            if (!input.InterlockClosed && input.CommandedDemand > 0.1) autoBits |= 1 << 4;
            if (tracking && input.SpeedPercentNow >= 95) autoBits |= 1 << 7;
            if (tracking && input.SpeedPercentNow <= 5) autoBits |= 1 << 8;

            if (input.HasActiveFault) autoBits |= 1 << VtFaultBit;
        }

        // Bit 5 was cleared in both branches, so it reflects only the current critical-fault flag.
        if (input.HasActiveCriticalFault) autoBits |= 1 << LockoutBit;

        // Bit 13 is always forced to match availability, so its previous value never carries over.
        return !input.IsFaultResetModeAvailable
            ? (ushort)(autoBits & ~(1 << FaultResetModeBit))
            : (ushort)(autoBits | (1 << FaultResetModeBit));
    }

    /// <summary>
    /// This checks actual Demand, while the interlock flags above use CommandedDemand.
    /// </summary>
    private static bool IsTracking(in CompressorStatusRuntimeInput input) =>
        (string.Equals(input.CurrentStateName, "RUNNING", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(input.CurrentStateName, "STARTING", StringComparison.OrdinalIgnoreCase))
        && input.InterlockClosed
        && input.Demand > 0.1
        && input.IsPowerTrackingDemand;
}
