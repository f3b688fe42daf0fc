namespace PidLab.Core;

public interface ILoopController
{
    double P { get; }
    double I { get; }
    double D { get; }
    double Offset { get; }
    double Output { get; }
    double Unclamped { get; }
    void Reset();
    double Update(double setpoint, double measurement, double dt);
}

public interface IChillerController : ILoopController
{
    /// <summary>Tracks an externally clamped actuator without accumulating integrator windup.</summary>
    void Track(double applied, double dt, double trackingSeconds = 1.0, bool hold = false);
}

/// <summary>
/// At must accept any finite nonnegative time.
/// </summary>
public interface IChillerInputSchedule
{
    double DurationSeconds { get; }
    ChillerScheduledInput At(double seconds);
}
