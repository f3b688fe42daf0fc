namespace TelteRex.Services;

/// <summary>
/// Shared electrical invariant for a balanced three-phase compressor test model.
/// </summary>
public static class CompressorElectricalConsistency
{
    public const double ComparisonPowerFactor = 0.9d;

    public static double? CalculateCurrent(double powerKw, double voltage)
    {
        if (!double.IsFinite(powerKw) || powerKw < 0 ||
            !double.IsFinite(voltage) || voltage < 0)
        {
            return null;
        }
        // Zero power means zero current even when voltage is zero.
        if (powerKw == 0)
        {
            return 0;
        }
        if (voltage <= 0)
        {
            return null;
        }

        // Balanced three-phase current at fixed 0.9 power factor, e.g. 100 kW at 460 V ≈ 139.5 A.
        return powerKw * 1000d / (Math.Sqrt(3) * voltage * ComparisonPowerFactor);
    }

    /// <summary>
    /// Selects the compressor model current using a deterministic precedence.
    /// The amp registers are direct model outputs; ActualCurrent is only legacy
    /// fallback memory and must not reintroduce a second current source.
    /// </summary>
    public static bool TryGetModelCurrent(
        IReadOnlyDictionary<string, double> values,
        out double amps)
    {
        // Order sets precedence; the first finite non-negative value wins.
        foreach (var key in new[] { "Amps", "ActualCurrent_A", "ActualCurrent" })
        {
            if (values.TryGetValue(key, out amps) &&
                double.IsFinite(amps) && amps >= 0)
            {
                return true;
            }
        }

        amps = 0;
        return false;
    }

    public static bool IsCritical(double amps, double calculated, double? faultLimit = null)
    {
        var error = Math.Abs(amps - calculated);
        // Critical when the gap is both at least 5 A and 20% of the larger value, or when the two
        // disagree about exceeding the fault limit.
        return (error >= 5 && error / Math.Max(1, Math.Max(amps, calculated)) >= 0.20) ||
               (faultLimit is > 0 && (amps > faultLimit.Value) != (calculated > faultLimit.Value));
    }
}
