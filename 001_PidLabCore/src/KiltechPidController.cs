namespace PidLab.Core;

/// <summary>
/// Kiltech-compatible PID output path with a fixed output offset and a
/// 0..100 bounded output.
/// </summary>
public sealed class KiltechPidController : ILoopController
{
    private double previousError;
    private bool initialized;

    public double P { get; private set; }
    public double I { get; private set; }
    public double D { get; private set; }
    /// <summary>Fixed 50-point output offset.</summary>
    public double Offset => 50;
    public double Output { get; private set; }
    public double Unclamped => Offset + P + I + D;

    public KiltechPidPoints Points { get; set; } = KiltechPidConversion.Convert(2, .2, 2, 1, 1, 1);

    public void Reset()
    {
        P = I = D = Output = previousError = 0;
        initialized = false;
    }

    public double Update(double setpoint, double measurement, double dt)
    {
        if (!double.IsFinite(dt) || dt <= 0 || !double.IsFinite(setpoint) ||
            !double.IsFinite(measurement) || !double.IsFinite(Points.LoopSeconds) ||
            Points.LoopSeconds <= 0 ||
            Math.Abs(dt - Points.LoopSeconds) > 1e-9 ||
            !double.IsFinite(Points.InputMultiplier) || Points.InputMultiplier <= 0)
            throw new ArgumentOutOfRangeException(nameof(dt));
        foreach (double? value in new[] { Points.PBand, Points.IntegralGain, Points.DerivativeGain })
            if (value is not null && (!double.IsFinite(value.Value) || value.Value <= 0))
                throw new ArgumentOutOfRangeException(nameof(Points));

        // Forward action uses measurement minus setpoint; backward action the reverse.
        double pn = Points.ForwardActing ? measurement - setpoint : setpoint - measurement;
        // The first call seeds the previous error with the current one, so D starts at zero
        // instead of jumping from a zero error.
        if (!initialized)
        {
            previousError = pn;
            initialized = true;
        }

        P = Points.PBand is { } pb ? 50 * (Points.InputMultiplier / pb) * pn : 0;
        I = Points.IntegralGain is { } i ? I + 50 * (Points.InputMultiplier / i) * pn : 0;
        D = Points.DerivativeGain is { } d ? 50 * (Points.InputMultiplier / d) * (pn - previousError) : 0;
        previousError = pn;

        // The output spans only 0..100; Unclamped exposes the raw value.
        Output = Math.Clamp(Unclamped, 0, 100);
        return Output;
    }
}

public sealed record KiltechPidPoints(
    double? PBand, double? IntegralGain, double? DerivativeGain,
    bool ForwardActing, double LoopSeconds, double InputMultiplier);
