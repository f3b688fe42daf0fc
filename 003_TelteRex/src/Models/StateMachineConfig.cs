namespace TelteRex.Models;

/// <summary>
/// Configuration parameters for state machine transitions
/// </summary>
public class StateMachineConfig
{
    /// <summary>
    /// Minimum RPM for transition to RUNNING state (default: 18000)
    /// </summary>
    public double MinimumRunningRPM { get; set; } = 18000.0;

    /// <summary>
    /// RPM stability tolerance - how much RPM can vary to be considered stable (default: 0.05 = 5%)
    /// </summary>
    public double RPMStabilityTolerance { get; set; } = 0.05;

    /// <summary>
    /// Duration in seconds RPM must be stable before transitioning to RUNNING (default: 3s)
    /// </summary>
    public double RPMStabilityDuration { get; set; } = 3.0;

    /// <summary>
    /// Minimum dwell time in STARTING before a sustained RPM drop returns to STANDBY (default: 3s).
    /// This protects real startup attempts from being swallowed by recovery/standby behaviors.
    /// </summary>
    public double RunningUnstableExitDuration { get; set; } = 3.0;

    /// <summary>
    /// Train-derived state durations, in seconds. These are imported from
    /// Training state-transition data and used only as minimum-time fallbacks when the
    /// normal physical transition conditions are not yet satisfied.
    /// </summary>
    public Dictionary<CompressorState, double> MinimumDwellTimesSeconds { get; set; } = new();

    /// <summary>
    /// VAC threshold below which power interruption is detected (default: 400V)
    /// </summary>
    public double PowerInterruptVACThreshold { get; set; } = 400.0;

    /// <summary>
    /// RPM threshold below which compressor is considered stopped (default: 100 RPM)
    /// </summary>
    public double StoppedRPMThreshold { get; set; } = 100.0;

    /// <summary>
    /// Demand threshold below which compressor may enter STOPPING state (default: 1%)
    /// </summary>
    public double StopDemandThreshold { get; set; } = 1.0;

    /// <summary>
    /// A state with no imported duration gives 0, which means no minimum-time fallback for that
    /// state.
    /// </summary>
    public double GetMinimumDwellSeconds(CompressorState state)
    {
        return MinimumDwellTimesSeconds.TryGetValue(state, out var seconds) ? seconds : 0.0;
    }
}
