/*
 * Sizes a simulated building water loop from a machine's design data and checks building
 * temperatures against that design. Apply can copy the evaporator temperatures into the building's
 * starting supply, return and setpoint. Separately, while InitializeFromMachineDesign is set, it
 * scales load and flow by three, sizes the water volume to hold ten minutes of that flow, and then
 * clears the flag. A later Apply therefore leaves the sizing alone. The two temperature checks
 * first require a valid design.
 */
using TelteRex.Models;
namespace TelteRex.Services;
public static class PlantTestBuildingDesignService
{
    public const double InitialCapacityMultiplier = 3.0;
    public const double InitialCirculationSeconds = 600.0;
    /// <summary>
    /// A design is valid only when entering is strictly warmer than leaving, leaving is at least
    /// -20 °C and entering at most 80 °C; NaN or infinite values fail.
    /// </summary>
    public static bool HasTemperatureDesign(PlantTestDesignDefinition design) =>
        double.IsFinite(design.EvaporatorEnteringCelsius) && double.IsFinite(design.EvaporatorLeavingCelsius)
        && design.EvaporatorEnteringCelsius > design.EvaporatorLeavingCelsius
        && design.EvaporatorLeavingCelsius >= -20 && design.EvaporatorEnteringCelsius <= 80;
    public static void Apply(PlantTestBuildingEnvironment building, PlantTestDesignDefinition design)
    {
        // This step does not depend on Enabled or on the sizing checks below, so temperatures can
        // be copied even when sizing is skipped.
        if (building.UseMachineDesignTemperatures && HasTemperatureDesign(design))
        {
            building.InitialSupplyCelsius = design.EvaporatorLeavingCelsius;
            building.InitialReturnCelsius = design.EvaporatorEnteringCelsius;
            building.SupplySetpointCelsius = design.EvaporatorLeavingCelsius;
        }

        if (!building.Enabled || !building.InitializeFromMachineDesign || !HasTemperatureDesign(design)
            || !Positive(design.FullLoadCapacityKw) || !Positive(design.EvaporatorFlowKgPerSecond)
            || !Positive(design.Sizing?.WaterDensityKgPerM3 ?? 0))
            return;

        building.DesignLoadKw = InitialCapacityMultiplier * design.FullLoadCapacityKw;
        building.FlowKgPerSecond = InitialCapacityMultiplier * design.EvaporatorFlowKgPerSecond;
        // Example: a design flow of 2 kg/s becomes 6 kg/s, and with density 1000 kg/m³ the volume
        // is 600 * 6 / 1000 = 3.6 m³.
        building.WaterVolumeM3 = InitialCirculationSeconds * building.FlowKgPerSecond / design.Sizing.WaterDensityKgPerM3;
        // Clearing the flag makes sizing happen at most once, so user edits to load, flow or
        // volume survive later calls.
        building.InitializeFromMachineDesign = false;
    }
    public static bool ReturnAtOrBelowMachineTarget(PlantTestBuildingEnvironment b, PlantTestDesignDefinition d)
        => HasTemperatureDesign(d) && double.IsFinite(b.InitialReturnCelsius) && b.InitialReturnCelsius <= d.EvaporatorLeavingCelsius;
    /// <summary>
    /// The 0.1 K margin means a setpoint of 6.95 °C against a 7 °C design leaving temperature is
    /// not reported as below design.
    /// </summary>
    public static bool TargetBelowMachineDesign(PlantTestBuildingEnvironment b, PlantTestDesignDefinition d)
        => HasTemperatureDesign(d) && double.IsFinite(b.SupplySetpointCelsius) && b.SupplySetpointCelsius < d.EvaporatorLeavingCelsius - 0.1;
    public static bool TryEstimateFlow(double capacityKw, PlantTestDesignDefinition design, out double flowKgPerSecond)
    {
        flowKgPerSecond = 0;
        if (!double.IsFinite(capacityKw) || capacityKw < 0 || !Positive(design.FullLoadCapacityKw)
            || !Positive(design.EvaporatorFlowKgPerSecond)) return false;
        // Flow scales linearly with capacity: a 500 kW, 20 kg/s design at 250 kW gives 10 kg/s.
        flowKgPerSecond = design.EvaporatorFlowKgPerSecond * (capacityKw / design.FullLoadCapacityKw);
        // Zero capacity may yield zero flow, but a positive capacity must yield a positive finite
        // flow.
        return double.IsFinite(flowKgPerSecond) && (capacityKw == 0 || flowKgPerSecond > 0);
    }
    /// <summary>
    /// Under Ramp the start percent also counts; otherwise only the end percent decides.
    /// </summary>
    public static bool RequestsOtherCooling(PlantTestInterpolation interpolation, double startPercent, double endPercent)
        => endPercent > 0 || (interpolation == PlantTestInterpolation.Ramp && startPercent > 0);
    private static bool Positive(double value) => double.IsFinite(value) && value > 0;
}
