/*
 * Simulates a first-order process with dead time: each Step queues the input, releases it after
 * Delay, and moves Value toward Gain × delayed input plus disturbance with time constant Tau.
 */
namespace PidLab.Core;

public sealed class Plant
{
    private readonly Queue<double> history = new();
    public double Value { get; private set; }
    public double Gain { get; set; } = 1;
    public double Tau { get; set; } = 10;
    public double Delay { get; set; } = 1;

    public void Reset(double initialValue = 0)
    {
        Value = initialValue;
        history.Clear();
    }

    public double Step(double input, double disturbance, double dt)
    {
        if (dt <= 0 || Tau <= 0 || Delay < 0) throw new ArgumentOutOfRangeException(nameof(dt));
        // Delay in whole steps; for example, Delay 1 s at dt 0.1 s is 10 steps, during which the
        // delayed input reads 0.
        var steps = (int)Math.Round(Delay / dt);
        history.Enqueue(input);
        var delayed = history.Count > steps ? history.Dequeue() : 0;
        Value += (Gain * delayed + disturbance - Value) * (1 - Math.Exp(-dt / Tau));
        return Value;
    }
}
