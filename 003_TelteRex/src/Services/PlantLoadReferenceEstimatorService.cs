/*
 * Builds three screening load references (data center, office, production) for a floor area. Each
 * one is scaled from a peak density with fixed base, step and ramp fractions, and carries text
 * describing those assumptions.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class PlantLoadReferenceEstimatorService
{
    /// <summary>
    /// A zero, negative or NaN area falls back to 1000 m². Example: a 1000 m² data center peaks at
    /// 800 kW, with a 720 kW base, an 80 kW step and a 16 kW/min ramp.
    /// </summary>
    public IReadOnlyList<PlantLoadReferenceEstimate> CreateScreeningReferences(double referenceFloorAreaSquareMeters = 1000d)
    {
        var area = referenceFloorAreaSquareMeters > 0d ? referenceFloorAreaSquareMeters : 1000d;
        return
        [
            Create(PlantLoadArchetype.DataCenter, "Data center", area, 800d, .9d, .10d, .02d, 300d, "IT heat is nearly continuous. The default assumes 800 W/m² at peak, 90% base load, a 10% workload step, and a 2%/min sustained ramp. Replace with measured IT power, UPS losses, redundancy, and thermal-storage behavior."),
            Create(PlantLoadArchetype.Office, "Office", area, 90d, .2d, .15d, .05d, 900d, "Occupied sensible and ventilation load is represented by 90 W/m² peak, 20% off-hours base, a 15% schedule step, and a 5%/min morning ramp. Replace with weather, glazing, occupancy, ventilation, and schedule data."),
            Create(PlantLoadArchetype.Production, "Production", area, 250d, .4d, .2d, .1d, 300d, "Process and envelope load is represented by 250 W/m² peak, 40% standby base, a 20% process-line step, and a 10%/min ramp. Replace with equipment heat rejection, batch timing, exhaust/makeup air, and product load.")
        ];
    }

    private static PlantLoadReferenceEstimate Create(PlantLoadArchetype archetype, string displayName, double area, double densityWattsPerSquareMeter, double baseFraction, double stepFraction, double rampFractionPerMinute, double observationSeconds, string assumptions)
    {
        // Peak in kW is area × W/m² / 1000, and base, step and ramp are fractions of that peak.
        // Example: a 1000 m² office has a 90 kW peak, an 18 kW base, a 13.5 kW step and a 4.5
        // kW/min ramp.
        var peak = area * densityWattsPerSquareMeter / 1000d;
        return new()
        {
            Archetype = archetype,
            DisplayName = displayName,
            ReferenceFloorAreaSquareMeters = area,
            PeakLoadDensityWattsPerSquareMeter = densityWattsPerSquareMeter,
            EstimatedBaseLoadKw = peak * baseFraction,
            EstimatedPeakLoadKw = peak,
            ScreeningStepKw = peak * stepFraction,
            ScreeningRampKwPerMinute = peak * rampFractionPerMinute,
            SuggestedObservationWindowSeconds = observationSeconds,
            Assumptions = assumptions
        };
    }
}
