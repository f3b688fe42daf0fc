/*
 * Helpers for slider values: rounding to a step within bounds, choosing a 1-2-5 step, building a
 * display format with the step's decimals, and giving per-setting steps for the Kiltech fields.
 */
namespace PidLab.Core;

public static class SliderRounding
{
    public static double Round(double value, double step, double minimum, double maximum)
    {
        if (value <= minimum) return minimum;
        if (value >= maximum) return maximum;
        // Rounding to 10 digits first clears floating-point noise, so 0.35 / 0.1 =
        // 3.4999999999999996 becomes 3.5, which rounds away from zero to 4, giving 0.4.
        var scaled = Math.Round(value / step, 10);
        var quantized = Math.Round(Math.Round(scaled, MidpointRounding.AwayFromZero) * step, 12, MidpointRounding.AwayFromZero);
        return Math.Clamp(quantized, minimum, maximum);
    }

    public static double NiceStep(double approximate)
    {
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(approximate)));
        var mantissa = approximate / magnitude;
        // Example: 0.037 has magnitude 0.01 and mantissa 3.7, so the step is 5 × 0.01 = 0.05.
        var value = mantissa < 1.5 ? 1 : mantissa < 3.5 ? 2 : mantissa < 7.5 ? 5 : 10;
        return value * magnitude;
    }

    public static string Format(double step)
    {
        // Gives the step's decimal places; for example, 0.01 gives "0.##", 1 or more gives "0",
        // and the count is capped at 8.
        var digits = (int)Math.Ceiling(-Math.Log10(step) - 1e-9);
        digits = Math.Clamp(digits, 0, 8);
        return digits == 0 ? "0" : "0." + new string('#', digits);
    }

    public static double KiltechStep(string name) => name switch { "IntegralGain" or "DerivativeGain" or "StartTime" => 1.0, "MaxSlewRate" => .01, _ => .1 };

    // Step derived from the value's magnitude, capped at the arrow step.
    public static double DivisorStep(string name, double value)
    {
        var arrowStep = KiltechStep(name);
        // Example: PBand 0.5 gives 10^(−1−2) = 0.001, below its 0.1 arrow step; zero, negative or
        // out-of-range values use the arrow step.
        if (!(value > 0 && value < (name == "PBand" ? 1 : 100))) return arrowStep;
        return Math.Min(arrowStep, Math.Pow(10, Math.Floor(Math.Log10(value)) - 2));
    }
}
