/*
 * A self-contained PID with derivative on a filtered measurement rate, conditional-integration
 * anti-windup and output clamping. Update computes one step, and Track pulls the internal state
 * toward an output applied elsewhere. Reset clears every term, and the next Update seeds the
 * measurement history.
 */
namespace PidLab.Core;

public sealed class PidController : IChillerController, ILoopController
{
    private double previousMeasurement, filteredRate;
    private bool initialized;

    public double Kp { get; set; } = 2;
    public double Ki { get; set; } = 0.2;
    public double Kd { get; set; } = 2;
    public double FilterSeconds { get; set; } = .5;
    public double Minimum { get; set; }
    public double Maximum { get; set; } = 100;
    public bool AntiWindup { get; set; } = true;
    public int Direction { get; set; } = 1;
    public double P { get; private set; }
    public double I { get; private set; }
    public double D { get; private set; }
    public double Output { get; private set; }
    public double Offset { get; private set; }
    public double Unclamped => Offset + P + I + D;

    public void Reset()
    {
        P = I = D = Offset = Output = previousMeasurement = filteredRate = 0;
        initialized = false;
    }

    public double Update(double setpoint, double measurement, double dt)
    {
        if (!double.IsFinite(dt) || dt <= 0 || !double.IsFinite(setpoint) || !double.IsFinite(measurement) || !double.IsFinite(Kp) || Kp < 0 || !double.IsFinite(Ki) || Ki < 0 || !double.IsFinite(Kd) || Kd < 0 || !double.IsFinite(FilterSeconds) || FilterSeconds < 0 || !double.IsFinite(Minimum) || !double.IsFinite(Maximum) || Minimum >= Maximum || Direction is not (1 or -1))
            throw new ArgumentOutOfRangeException(nameof(dt), "Invalid PID input or configuration.");
        // Seeding with the first measurement makes the first rate zero, so the derivative gives no
        // kick at start.
        if (!initialized) { previousMeasurement = measurement; initialized = true; }
        var error = Direction * (setpoint - measurement);
        P = Kp * error;
        var rate = (measurement - previousMeasurement) / dt;
        // First-order low-pass on the rate; for example, dt 0.1 s with FilterSeconds 0.5 gives
        // alpha 1/6, and FilterSeconds 0 passes the raw rate through.
        var alpha = dt / (FilterSeconds + dt);
        filteredRate += alpha * (rate - filteredRate);
        D = -Direction * Kd * filteredRate;
        previousMeasurement = measurement;
        // Setting Ki to zero drops any accumulated integral.
        if (Ki == 0) I = 0;
        var integral = Ki * error * dt;
        // With anti-windup on, the step is skipped only when adding it would push the unclamped
        // sum past a limit in the direction the step moves.
        if (!AntiWindup || !((Offset + P + I + integral + D) > Maximum && integral > 0 || (Offset + P + I + integral + D) < Minimum && integral < 0)) I += integral;
        Output = Math.Clamp(Unclamped, Minimum, Maximum);
        return Output;
    }

    public void Track(double applied, double dt, double trackingSeconds = 1.0, bool hold = false)
    {
        if (!double.IsFinite(applied) || applied < Minimum || applied > Maximum || !double.IsFinite(dt) || dt <= 0 || !double.IsFinite(trackingSeconds) || trackingSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(applied));
        // Moves Unclamped toward applied by 1 − e^(−dt/trackingSeconds) of the gap, or the whole
        // gap with hold; the correction goes into I, or into Offset when there is no integral
        // action.
        var correction = (applied - Unclamped) * (hold ? 1 : 1 - Math.Exp(-dt / trackingSeconds));
        if (Ki > 0) I += correction; else Offset += correction;
        Output = applied;
    }
}
