/*
 * Keeps two first-order filtered offsets, one for discharge cooling in kelvin and one for
 * discharge pressure change, and moves them toward targets scaled by the injection fraction before
 * applying them to a baseline point. The state lives in the instance, so each compressor needs its
 * own instance. The baseline is not changed; a new dictionary is returned.
 */
namespace TelteRex.Services;

using TelteRex.Models;

/// <summary>
/// Applies first-order economizer-injection discharge response relative to the
/// commanded compressor reference operating point.
/// </summary>
public sealed class CompressorInjectionResponse
{
    private double _cooling;
    private double _pressure;

    public IReadOnlyDictionary<string, double> Apply(IReadOnlyDictionary<string, double> baseline,
        double fraction, CompressorInjectionResponseSettings settings, double seconds)
    {
        if (!baseline.TryGetValue("DischargePressure", out var discharge) ||
            !baseline.TryGetValue("DischargeTemperature", out var temperature))
        {
            return baseline;
        }
        fraction = double.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) : 0;
        var liquidFraction = Math.Clamp(settings.LiquidFraction, 0, 1);
        // Target cooling mixes vapor and liquid cooling by the liquid fraction and scales the
        // result by the injection fraction.
        var temperatureTarget = fraction * (settings.VaporCoolingKelvin * (1 - liquidFraction) +
            settings.LiquidCoolingKelvin * liquidFraction);
        _cooling = Approach(_cooling, temperatureTarget, settings.ResponseSeconds,
            settings.MaximumTemperatureRateKelvinPerSecond, seconds);
        _pressure = Approach(_pressure, fraction * settings.PressureChangePsig, settings.ResponseSeconds,
            settings.MaximumPressureRatePsiPerSecond, seconds);
        // Discharge pressure is floored just above suction, but never above the baseline
        // discharge, or at a fixed floor when there is no suction value.
        var suctionPressure = baseline.TryGetValue("SuctionPressure", out var suction)
            ? Math.Min(discharge, suction + 0.1d) : -14.6d;
        return new Dictionary<string, double>(baseline)
        {
            ["DischargePressure"] = Math.Max(suctionPressure, discharge + _pressure),
            ["DischargeTemperature"] = temperature - _cooling
        };
    }

    private static double Approach(double current, double target, double tau, double rate, double seconds)
    {
        var elapsed = Math.Max(0, seconds);
        // Each step moves exponentially toward the target and is limited by rate times elapsed
        // time. Going from 0 toward 10 with a 5 s time constant over 1 s requests 1.81, which a 1
        // K/s rate caps at 1. Time constants below 0.1 s count as 0.1 s.
        var requested = (target - current) * (1 - Math.Exp(-elapsed / Math.Max(0.1, tau)));
        return current + Math.Clamp(requested, -Math.Max(0, rate) * elapsed, Math.Max(0, rate) * elapsed);
    }
}
