/*
 * Stateless water-side formulas for a tower, bypass and relief chain. Bypass opening sets the
 * tower flow share. Tower rating, speed and that flow share then cap the heat rejected against the
 * assigned demand. Heat that is not rejected raises the required tower supply temperature.
 * Condenser leaving temperature comes from demand over flow times heat capacity, and a relief
 * valve scales the pressure ratio down. Each input first passes through the private helpers, so
 * NaN or infinite values become zero, a range bound or a fixed fallback instead of propagating.
 */
namespace TelteRex.Services;

/// <summary>
/// Pure water-side helpers for the tower, bypass, and relief heat-rejection chain.
/// </summary>
public static class WaterCooledHeatRejectionEngineering
{
    /// <summary>
    /// Converts bypass-valve opening into the fraction of loop water routed through the tower.
    /// The coefficient is bounded to the validated interface range.
    /// </summary>
    public static double CalculateTowerFlowFractionPercent(
        double bypassValvePositionPercent,
        double bypassFlowCoefficient)
    {
        // For example, a 60% opening with coefficient 0.5 diverts 30%, leaving 70% through the
        // tower. A fully open valve with coefficient 1 gives 0%.
        var opening = ClampFinite(bypassValvePositionPercent, 0, 100);
        var coefficient = ClampFinite(bypassFlowCoefficient, 0, 1);
        return Math.Clamp(100.0 - (opening * coefficient), 0, 100);
    }

    /// <summary>
    /// Calculates effective water-side capacity. Tower speed is linear over its 0..100% range.
    /// The result never exceeds assigned compressor demand.
    /// </summary>
    public static double CalculateHeatRejectionKw(
        double demandKw,
        double ratedHeatRejectionKw,
        double speedPercent,
        double towerFlowFractionPercent)
    {
        // For example, a 500 kW rating at 80% speed and 70% tower flow gives 280 kW. Against 300
        // kW of demand, the result stays 280 kW.
        var demand = Math.Max(0, FiniteOrZero(demandKw));
        var rated = Math.Max(0, FiniteOrZero(ratedHeatRejectionKw));
        var speed = ClampFinite(speedPercent, 0, 100) / 100.0;
        var towerFlow = ClampFinite(towerFlowFractionPercent, 0, 100) / 100.0;
        return Math.Min(demand, rated * speed * towerFlow);
    }

    /// <summary>
    /// Finds the tower supply temperature required by this branch's current rejection.
    /// </summary>
    public static double CalculateTowerSupplyTemperatureCelsius(
        double wetBulbTemperatureCelsius,
        double designApproachKelvin,
        double assignedDemandKw,
        double heatRejectionKw,
        double branchFlowKgPerSecond,
        double waterHeatCapacityKjPerKgK,
        double minimumSupplyTemperatureCelsius,
        double maximumSupplyTemperatureCelsius)
    {
        var minimum = FiniteOrDefault(minimumSupplyTemperatureCelsius, 4);
        var maximum = FiniteOrDefault(maximumSupplyTemperatureCelsius, 50);
        // An inverted or equal range is widened to 1 K above the minimum so the final Math.Clamp
        // has a valid minimum-to-maximum order.
        if (maximum <= minimum)
        {
            maximum = minimum + 1;
        }

        var wetBulb = FiniteOrDefault(wetBulbTemperatureCelsius, 24);
        var approach = Math.Max(0, FiniteOrDefault(designApproachKelvin, 5.5));
        var demand = Math.Max(0, FiniteOrZero(assignedDemandKw));
        // Rejection is capped at demand, so the temperature rise below can never be negative.
        var rejection = Math.Clamp(FiniteOrZero(heatRejectionKw), 0, demand);
        var flow = Math.Max(0, FiniteOrZero(branchFlowKgPerSecond));
        var heatCapacity = Math.Max(0, FiniteOrZero(waterHeatCapacityKjPerKgK));
        // The rise is unrejected heat divided by the water thermal capacity flow. With no flow or
        // heat capacity, the full range is added, which drives the result to the maximum. For
        // example, wet bulb 24, approach 5.5, a 20 kW shortfall, 10 kg/s and 4.186 give a rise of
        // about 0.48, so the supply temperature is about 29.98 °C.
        var rise = flow <= 1e-9 || heatCapacity <= 1e-9
            ? maximum - minimum
            : (demand - rejection) / (flow * heatCapacity);
        return Math.Clamp(wetBulb + approach + rise, minimum, maximum);
    }

    /// <summary>
    /// Leaving temperature is entering temperature plus actual rejection divided by branch water
    /// thermal capacity. A zero-flow state returns the maximum temperature.
    /// </summary>
    public static double CalculateCondenserLeavingTemperatureCelsius(
        double enteringTemperatureCelsius,
        double heatRejectionDemandKw,
        double totalFlowKgPerSecond,
        double waterHeatCapacityKjPerKgK,
        double maximumTemperatureCelsius)
    {
        var entering = FiniteOrDefault(enteringTemperatureCelsius, 29.5);
        var demand = Math.Max(0, FiniteOrZero(heatRejectionDemandKw));
        var flow = Math.Max(0, FiniteOrZero(totalFlowKgPerSecond));
        var heatCapacity = Math.Max(0, FiniteOrZero(waterHeatCapacityKjPerKgK));
        // The maximum is raised to at least the entering temperature so the clamp bounds stay
        // ordered.
        var maximum = Math.Max(entering, FiniteOrDefault(maximumTemperatureCelsius, 50));
        // For example, 29.5 °C entering with 300 kW at 10 kg/s and 4.186 kJ/kg·K adds about 7.17
        // K, giving 36.67 °C inside the clamp range of 29.5 to 50.
        return flow <= 1e-9 || heatCapacity <= 1e-9
            ? maximum
            : Math.Clamp(entering + (demand / (flow * heatCapacity)), entering, maximum);
    }

    /// <summary>
    /// Reduces the pressure ratio by the relief effect. The reduction is capped at 95%, and the
    /// result is never below 1. For example, a ratio of 3 with a 20% effect gives 2.4.
    /// </summary>
    public static double CalculatePressureRatioAfterRelief(
        double pressureRatio,
        double valvePositionPercent,
        double maximumReliefPercent,
        double valveCapacityCoefficient)
    {
        // A ratio below 1, and a non-finite ratio after it becomes 0, is treated as 1.
        var ratio = Math.Max(1, FiniteOrZero(pressureRatio));
        var relief = CalculateReliefEffectPercent(
            valvePositionPercent,
            maximumReliefPercent,
            valveCapacityCoefficient) / 100.0;
        return Math.Max(1, ratio * (1 - Math.Clamp(relief, 0, 0.95)));
    }

    /// <summary>
    /// Multiplies the position fraction, the maximum relief percent and the capacity coefficient.
    /// The coefficient has no upper bound, so the effect can exceed 100%. For example, 50% × 30 ×
    /// 0.8 gives 12%.
    /// </summary>
    public static double CalculateReliefEffectPercent(
        double valvePositionPercent,
        double maximumReliefPercent,
        double valveCapacityCoefficient)
    {
        var position = ClampFinite(valvePositionPercent, 0, 100) / 100.0;
        var maximum = ClampFinite(maximumReliefPercent, 0, 100);
        var coefficient = Math.Max(0, FiniteOrZero(valveCapacityCoefficient));
        return position * maximum * coefficient;
    }

    private static double ClampFinite(double value, double minimum, double maximum)
    {
        // Non-finite values map to the lower bound, not the upper one.
        return Math.Clamp(double.IsFinite(value) ? value : minimum, minimum, maximum);
    }

    private static double FiniteOrZero(double value)
    {
        return double.IsFinite(value) ? value : 0;
    }

    private static double FiniteOrDefault(double value, double fallback)
    {
        return double.IsFinite(value) ? value : fallback;
    }
}
