/*
 * Holds register-default settings, a global list plus per-model override lists, and a staging
 * runtime that models a staging position moving linearly over time. A caller starts a move with
 * BeginMotion, which captures the start time and position. It then passes that state to
 * UpdatePosition on each tick to get an interpolated position until the update reports completion.
 * SyncRegisters writes the position in tenths of a percent, the form DecodeScaledPercent reads
 * back, and writes steps and speeds as whole numbers.
 */
namespace TelteRex.Services;

public sealed class VtRegisterDefaultsConfiguration
{
    public List<VtRegisterDefaultEntry> GlobalRegisters { get; set; }
    public List<VtModelRegisterDefaults> ModelOverrides { get; set; }
}

public sealed class VtModelRegisterDefaults
{
    public string Model { get; set; } = string.Empty;
    public List<VtRegisterDefaultEntry> Registers { get; set; }
}

public sealed class VtRegisterDefaultEntry
{
    public string Name { get; set; } = string.Empty;
    public int ModbusAddress { get; set; }
    public ushort Value { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// The start time and position are captured once per move, and UpdatePosition measures both the
/// travel and the elapsed time from them.
/// </summary>
public readonly record struct VtStagingMotionState(DateTime StartTime, double StartPosition);

public readonly record struct VtStagingPositionUpdate(double Position, bool IsComplete);

public sealed class VtStagingRuntimeService
{
    public VtStagingMotionState BeginMotion(double currentPosition, DateTime? now = null)
    {
        // The optional timestamp lets a caller supply its own clock. Without one, local time is
        // used, and UpdatePosition must then be given times on the same clock.
        var timestamp = now ?? DateTime.Now;
        return new VtStagingMotionState(timestamp, currentPosition);
    }

    public double DecodeScaledPercent(ushort rawValue)
    {
        // The register holds tenths of a percent, so a raw value of 475 decodes to 47.5.
        return rawValue / 10.0;
    }

    public void SyncRegisters(
        CompressorRegisterRuntime registerRuntime,
        int stagingPositionRegisterOffset,
        double stagingPositionPercent,
        int stagingMaxStepsRegisterOffset,
        double stagingMaxSteps,
        int stagingOpenSpeedRegisterOffset,
        double stagingOpenSpeed,
        int stagingCloseSpeedRegisterOffset,
        double stagingCloseSpeed)
    {
        // The position is scaled by 10 to match DecodeScaledPercent. For example, 47.53% becomes
        // 475.3 and rounds to 475. Negative results clamp to 0 and large ones to 65535.
        registerRuntime[stagingPositionRegisterOffset] = (ushort)Math.Clamp((int)Math.Round(stagingPositionPercent * 10), 0, ushort.MaxValue);
        // Steps and speeds are rounded to whole units with no scaling, and they share the same
        // 0..65535 clamp.
        registerRuntime[stagingMaxStepsRegisterOffset] = (ushort)Math.Clamp((int)Math.Round(stagingMaxSteps), 0, ushort.MaxValue);
        registerRuntime[stagingOpenSpeedRegisterOffset] = (ushort)Math.Clamp((int)Math.Round(stagingOpenSpeed), 0, ushort.MaxValue);
        registerRuntime[stagingCloseSpeedRegisterOffset] = (ushort)Math.Clamp((int)Math.Round(stagingCloseSpeed), 0, ushort.MaxValue);
    }

    public VtStagingPositionUpdate UpdatePosition(
        VtStagingMotionState motionState,
        double currentPosition,
        double targetPosition,
        double maxSteps,
        double openingSpeed,
        double closingSpeed,
        DateTime? now = null)
    {
        // A position within 0.1 of the target ends the move and snaps exactly to the target.
        if (Math.Abs(currentPosition - targetPosition) <= 0.1)
        {
            return new VtStagingPositionUpdate(targetPosition, IsComplete: true);
        }

        // Travel is measured from the position at the start of the move, not the current one, so
        // each tick interpolates along the same path.
        var travel = targetPosition - motionState.StartPosition;
        if (Math.Abs(travel) <= 0.1)
        {
            return new VtStagingPositionUpdate(targetPosition, IsComplete: true);
        }

        var opening = travel > 0;
        // Duration is the share of a full stroke times maxSteps, divided by the speed for that
        // direction. Both maxSteps and speed are floored at 1. For example, maxSteps 500 and
        // travel +40 give 200 steps. At an opening speed of 50 that takes 4 s, and at 1 s the
        // fraction is 0.25, so the position is start + 10.
        var steps = Math.Max(maxSteps, 1) * (Math.Abs(travel) / 100.0);
        var speed = Math.Max(opening ? openingSpeed : closingSpeed, 1);
        var totalDurationSeconds = steps / speed;
        var elapsedSeconds = ((now ?? DateTime.Now) - motionState.StartTime).TotalSeconds;
        if (totalDurationSeconds <= 0.001 || elapsedSeconds >= totalDurationSeconds)
        {
            return new VtStagingPositionUpdate(targetPosition, IsComplete: true);
        }

        // The clamp turns a timestamp earlier than StartTime into fraction 0 instead of moving
        // backwards.
        var fraction = Math.Clamp(elapsedSeconds / totalDurationSeconds, 0.0, 1.0);
        return new VtStagingPositionUpdate(motionState.StartPosition + (travel * fraction), IsComplete: false);
    }
}
