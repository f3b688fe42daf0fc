/*
 * Models the leaving-water temperature as a first-order lag toward a target. The target comes from
 * an energy balance or, when there is no flow or no running compressor, from configured fallback
 * behaviors. The node creates one block and calls Evaluate only on cycles with valid inputs. It
 * reads IsInitialized and CurrentLeavingTemperatureCelsius to pick a held value, and calls Reset
 * when runtime state is cleared. Each Evaluate returns the chosen status, target and new
 * temperature in a WaterLoopBlockResult.
 */
namespace TelteRex.Services;

public sealed record WaterLoopBlockResult(
    TelteRex.Models.WaterLoopIntegrationStatus Status,
    double TargetLeavingTemperatureCelsius,
    double SimulatedLeavingTemperatureCelsius,
    bool MinimumLimitActive,
    string Explanation);

public sealed class WaterLoopBlock
{
    private readonly TelteRex.Models.WaterLoopIntegrationConfiguration _configuration;
    private bool _initialized;
    /// <summary>
    /// Null until the first Evaluate; it sets the elapsed time used by the next one.
    /// </summary>
    private DateTime? _lastTimestampUtc;
    private double _leavingTemperatureCelsius;

    public WaterLoopBlock(TelteRex.Models.WaterLoopIntegrationConfiguration configuration) => _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    public bool IsInitialized => _initialized;
    public double CurrentLeavingTemperatureCelsius => _leavingTemperatureCelsius;

    public void Reset()
    {
        _initialized = false;
        _lastTimestampUtc = null;
        _leavingTemperatureCelsius = 0.0;
    }

    public WaterLoopBlockResult Evaluate(DateTime simulationTimestampUtc, double enteringTemperatureCelsius, double totalCoolingKw, bool allCompressorsOff, double waterFlowKgPerSecond)
    {
        // Seeding from the entering value starts the lag at the inlet temperature instead of at
        // 0.0.
        if (!_initialized)
        {
            _leavingTemperatureCelsius = enteringTemperatureCelsius;
            _initialized = true;
        }

        // The first call uses a fixed 0.1 s step. A timestamp that moves backwards gives 0 s,
        // which leaves the temperature unchanged whenever the response time is positive.
        double dt = _lastTimestampUtc is null ? 0.1 : Math.Max(0.0, (simulationTimestampUtc - _lastTimestampUtc.Value).TotalSeconds);
        _lastTimestampUtc = simulationTimestampUtc;
        TelteRex.Models.WaterLoopIntegrationStatus status;
        double target;
        bool minimumLimited = false;
        string explanation;

        // No-flow is tested first, so zero flow with every compressor off reports NoFlow.
        if (waterFlowKgPerSecond <= 1e-6)
        {
            status = TelteRex.Models.WaterLoopIntegrationStatus.NoFlow;
            // Holding sets the target to the current temperature, so the lag step below changes
            // nothing.
            target = _configuration.NoFlowBehavior == TelteRex.Models.WaterLoopNoFlowBehavior.TrackEnteringTemperature
                ? enteringTemperatureCelsius : _leavingTemperatureCelsius;
            explanation = _configuration.NoFlowBehavior == TelteRex.Models.WaterLoopNoFlowBehavior.TrackEnteringTemperature
                ? "Water flow is zero; configured behavior tracks entering-water temperature."
                : "Water flow is zero; configured behavior holds the last leaving-water value.";
        }
        else if (allCompressorsOff)
        {
            status = TelteRex.Models.WaterLoopIntegrationStatus.AllCompressorsOff;
            target = _configuration.AllCompressorsOffBehavior == TelteRex.Models.WaterLoopAllCompressorsOffBehavior.TrackEnteringTemperature
                ? enteringTemperatureCelsius : _leavingTemperatureCelsius;
            explanation = _configuration.AllCompressorsOffBehavior == TelteRex.Models.WaterLoopAllCompressorsOffBehavior.TrackEnteringTemperature
                ? "All compressors are offline; leaving water returns toward entering-water temperature."
                : "All compressors are offline; configured behavior holds the last leaving-water value.";
        }
        else
        {
            // Example: 12 °C entering, 100 kW, 5 kg/s and 4.186 kJ/kg·K gives 12 − 100/20.93 ≈
            // 7.22 °C.
            double rawEnthalpyTarget = enteringTemperatureCelsius - totalCoolingKw / (waterFlowKgPerSecond * _configuration.WaterHeatCapacityKjPerKgK);
            target = Math.Max(_configuration.MinimumLeavingTemperatureCelsius, rawEnthalpyTarget);
            // The small tolerance keeps rounding noise from flagging the limit when the raw target
            // already sits at the minimum.
            minimumLimited = target > rawEnthalpyTarget + 1e-7;
            status = minimumLimited ? TelteRex.Models.WaterLoopIntegrationStatus.MinimumLeavingTemperatureLimited : TelteRex.Models.WaterLoopIntegrationStatus.NormalCooling;
            explanation = minimumLimited
                ? $"Calculated target {rawEnthalpyTarget:0.00} °C is limited to {_configuration.MinimumLeavingTemperatureCelsius:0.00} °C."
                : $"{enteringTemperatureCelsius:0.00} °C - {totalCoolingKw:0.0} kW / ({waterFlowKgPerSecond:0.0} kg/s × {_configuration.WaterHeatCapacityKjPerKgK:0.###} kJ/kg·K) = {target:0.00} °C.";
        }

        double response = Math.Max(0.0, _configuration.ResponseTimeSeconds);
        // Example: dt 0.1 s and a 10 s response give alpha ≈ 0.00995. From 12 °C toward 7.22 °C,
        // that moves about 0.048 °C to 11.95 °C. A response of zero or less jumps straight to the
        // target.
        double alpha = response <= 0.0 ? 1.0 : 1.0 - Math.Exp(-dt / response);
        _leavingTemperatureCelsius += (target - _leavingTemperatureCelsius) * alpha;
        // The minimum is applied after every branch, so even tracking an entering value below the
        // minimum is clamped.
        _leavingTemperatureCelsius = Math.Max(_configuration.MinimumLeavingTemperatureCelsius, _leavingTemperatureCelsius);
        return new WaterLoopBlockResult(status, target, _leavingTemperatureCelsius, minimumLimited, explanation);
    }
}
