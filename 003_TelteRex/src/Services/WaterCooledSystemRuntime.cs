/*
 * Provides two water-loop runtime pieces. The first is a backward-Euler balance for a mixed water
 * volume. The second is a per-compressor block that turns demand and system-state registers into a
 * cooling contribution. The block validates its configuration and prepares its register targets
 * once in the constructor. Evaluate then runs against each cycle context and returns either a Good
 * snapshot or an Invalid one with zero contribution and a reason.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// IsFinite is false if any output or the thermal capacity is not finite, so callers can reject a
/// degenerate step.
/// </summary>
sealed record WaterInventoryBalanceResult(double TemperatureC, double StorageKw, double AdvectionKw, bool IsFinite);

static class WaterInventoryBalance
{
    /// <summary>
    /// Backward-Euler energy balance of a mixed water inventory with an entering stream and a
    /// heat input; reports the leaving temperature, storage and advection terms.
    /// </summary>
    internal static WaterInventoryBalanceResult Evaluate(
        double previousC,
        double enteringC,
        double flowKgS,
        double heatToWaterKw,
        double massKg,
        double heatCapacityKjKgK,
        double elapsedSeconds)
    {
        // For example, 1000 kg × 4.186 gives 4186 kJ/K. Over 10 s that is 418.6 kW/K of storage.
        // With 2 kg/s (8.372 kW/K), previous 30 °C, entering 25 °C and 50 kW, the leaving
        // temperature is about 30.02 °C. Storage is then about 8 kW and advection about −42 kW, so
        // storage equals heat plus advection.
        var capacityKjPerK = massKg * heatCapacityKjKgK;
        var flowCapacityKwPerK = flowKgS * heatCapacityKjKgK;
        var leavingC = previousC;
        var storageKw = 0.0;
        // When elapsed time is zero or negative, the temperature is held and storage is zero.
        // Advection is still computed from the previous temperature.
        if (elapsedSeconds > 0)
        {
            var storageCapacity = capacityKjPerK / elapsedSeconds;
            // The leaving temperature appears on both sides of the implicit balance and is solved
            // in closed form. Zero mass and zero flow give a zero denominator, which IsFinite
            // reports.
            leavingC = (storageCapacity * previousC + heatToWaterKw + (flowKgS == 0 ? 0 : flowCapacityKwPerK * enteringC)) /
                       (storageCapacity + flowCapacityKwPerK);
            storageKw = (leavingC - previousC) * storageCapacity;
        }
        var advectionKw = flowKgS == 0 ? 0 : flowCapacityKwPerK * (enteringC - leavingC);
        return new(leavingC, storageKw, advectionKw, double.IsFinite(leavingC) && double.IsFinite(storageKw) && double.IsFinite(advectionKw) && double.IsFinite(capacityKjPerK));
    }
}

public sealed class CoolingContributionBlock
{
    private readonly SystemDeviceId _deviceId;
    private readonly RegisterTarget _demandTarget;
    private readonly RegisterTarget _systemStateTarget;
    private readonly HashSet<ushort> _onlineStates;

    public CoolingContributionBlock(WaterLoopCompressorInputConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // A positive rating and at least one online state are required before any contribution can
        // be non-zero.
        if (configuration.RatedCapacityKw <= 0)
        {
            throw new InvalidOperationException($"Rated capacity for '{configuration.DisplayName}' must be greater than zero.");
        }
        if (configuration.OnlineSystemStateValues.Count == 0)
        {
            throw new InvalidOperationException($"At least one online system state is required for '{configuration.DisplayName}'.");
        }
        Configuration = configuration;
        _deviceId = new SystemDeviceId(configuration.StableDeviceId);
        _demandTarget = new RegisterTarget(_deviceId, configuration.DemandRegisterOffset);
        _systemStateTarget = new RegisterTarget(_deviceId, configuration.SystemStateRegisterOffset);
        _onlineStates = configuration.OnlineSystemStateValues.ToHashSet();
    }

    public WaterLoopCompressorInputConfiguration Configuration { get; }

    public CoolingContributionSnapshot Evaluate(SystemIntegrationCycleContext context)
    {
        // No image for the device, or an image still at version 0, is reported as Disabled rather
        // than Invalid.
        if (!context.Inputs.Devices.TryGetValue(_deviceId, out var image) || image.SystemVersion == 0)
        {
            return Invalid("Waiting for the first versioned register image.", SystemPointQuality.Disabled);
        }

        var rawDemand = context.Read(_demandTarget);
        var rawSystemState = context.Read(_systemStateTarget);
        // Demand is in tenths of a percent, so 0..1000 covers 0..100%. System states 0..8 are
        // accepted.
        if (rawDemand > 1000)
        {
            return Invalid($"Demand raw value {rawDemand} is outside 0..1000.", SystemPointQuality.Invalid);
        }
        if (rawSystemState > 8)
        {
            return Invalid($"System-state raw value {rawSystemState} is not recognized.", SystemPointQuality.Invalid);
        }

        var demandPercent = rawDemand / 10.0;
        var online = _onlineStates.Contains(rawSystemState);
        // For example, raw demand 655 is 65.5%, and a 400 kW rating gives 262 kW while online. An
        // offline state gives 0 kW but still Good quality and the decoded demand.
        var sensibleKw = online ? Configuration.RatedCapacityKw * demandPercent / 100.0 : 0.0;
        var explanation = online
            ? $"Online × {Configuration.RatedCapacityKw:0.#} kW × {demandPercent:0.#}% = {sensibleKw:0.#} kW"
            : $"Offline at system state {rawSystemState}; contribution is 0 kW.";
        return new CoolingContributionSnapshot(
            _deviceId.Value,
            Configuration.DisplayName,
            Configuration.Model,
            online,
            demandPercent,
            Configuration.RatedCapacityKw,
            sensibleKw,
            SystemPointQuality.Good,
            explanation);
    }

    /// <summary>
    /// Reports offline, zero demand and zero contribution, and keeps the rated capacity for
    /// display.
    /// </summary>
    private CoolingContributionSnapshot Invalid(string explanation, SystemPointQuality quality) =>
        new(
            _deviceId.Value,
            Configuration.DisplayName,
            Configuration.Model,
            false,
            0.0,
            Configuration.RatedCapacityKw,
            0.0,
            quality,
            explanation);
}
