using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Pure thermal equations used by the process engine and its laboratory verification.</summary>
public static class PlantThermalModel
{
    /// <summary>Returns heat to be rejected by the machine condenser.</summary>
    public static double MachineHeatRejectionKw(PlantTestPlan plan, double coolingKw, double measuredCompressorPowerKw)
    {
        // With no finite measurement, compressor power is estimated as design electrical power
        // less fans and auxiliaries, scaled by the load fraction; e.g. 120 kW electrical, 10 kW
        // fans, 5 kW auxiliaries at half of full-load cooling gives 52.5 kW. The divisor is held
        // at 1 kW or more so a zero design capacity cannot divide by zero.
        double compressorPowerKw = double.IsFinite(measuredCompressorPowerKw)
            ? Math.Max(0, measuredCompressorPowerKw)
            : Math.Max(0, plan.Design.Sizing.TotalElectricalPowerKw - plan.Design.Sizing.FanPowerKw - plan.Design.Sizing.OtherAuxiliaryPowerKw)
                * Math.Clamp(coolingKw / Math.Max(1, plan.Design.FullLoadCapacityKw), 0, 1);
        // Negative cooling is dropped, so the rejected heat is never below the compressor power
        // and never negative.
        return Math.Max(0, coolingKw) + compressorPowerKw;
    }

    /// <summary>Returns variable evaporator-water flow as a percentage of design.</summary>
    public static double CalculateVariableEvaporatorFlowPercent(double loadPercent, double minimumFlowPercent, bool enableRequested)
    {
        // A machine that is not requested gets no flow, even if a minimum flow is configured.
        if (!enableRequested)
            return 0;
        double minimumPercent = Math.Clamp(minimumFlowPercent, 0, 100);
        double loadFraction = Math.Clamp(loadPercent / 100, 0, 1);
        // Flow follows the square root of load above the minimum; e.g. a 40% minimum at 25% load
        // gives 40 + 60 × 0.5 = 70%.
        return minimumPercent + (100 - minimumPercent) * Math.Sqrt(loadFraction);
    }

    /// <summary>Calculates cooling capacity from a measured flow and water temperature change.</summary>
    public static double CalculateCoolingCapacityKw(
        double flowKgPerSecond,
        double heatCapacityKjPerKgK,
        double enteringCelsius,
        double leavingCelsius)
        => flowKgPerSecond * heatCapacityKjPerKgK * (enteringCelsius - leavingCelsius);

    /// <summary>Calculates the steady-state evaporator entering target from leaving temperature and load.</summary>
    public static double CalculateEvaporatorEnteringTargetCelsius(
        double leavingCelsius,
        double loadKw,
        double flowKgPerSecond,
        double heatCapacityKjPerKgK)
        => leavingCelsius + loadKw / Math.Max(0.000001, flowKgPerSecond * heatCapacityKjPerKgK);

    /// <summary>Calculates a generic condenser leaving target without assuming a fixed ΔT.</summary>
    public static double CalculateCondenserLeavingTargetCelsius(
        PlantTestPlan plan,
        double condenserEnteringCelsius,
        double loadPercent,
        double actualFlowKgPerSecond)
    {
        // The design rise is scaled by load and inversely by flow, so half the design flow doubles
        // the rise; e.g. a 5 K design rise at 100% load and half flow gives a 10 K rise. The flow
        // divisor is floored so zero flow gives a very large rise instead of infinity.
        double designRise = plan.Design.CondenserLeavingCelsius - plan.Design.CondenserEnteringCelsius;
        double flowScale = plan.Design.CondenserFlowKgPerSecond / Math.Max(0.000001, actualFlowKgPerSecond);
        return condenserEnteringCelsius + designRise * Math.Clamp(loadPercent / 100, 0, 1) * flowScale;
    }

    /// <summary>Returns the new value after one first-order time step.</summary>
    public static double FirstOrder(double current, double target, double elapsedSeconds, double timeConstantSeconds)
    {
        // A NaN or infinite current value jumps straight to the target so the filter can start up
        // without carrying a non-finite state.
        if (!double.IsFinite(current))
            return target;
        // A zero or negative time constant means there is no lag, and the value snaps to the
        // target. A zero or negative time step gives an alpha of zero below, so the value holds.
        if (timeConstantSeconds <= 0)
            return target;
        // This is the exact discrete step of a first-order lag, not a linear approximation; e.g. a
        // step equal to one time constant covers 1 − e⁻¹ ≈ 63% of the gap.
        double alpha = 1 - Math.Exp(-elapsedSeconds / timeConstantSeconds);
        return current + (target - current) * Math.Clamp(alpha, 0, 1);
    }
}
