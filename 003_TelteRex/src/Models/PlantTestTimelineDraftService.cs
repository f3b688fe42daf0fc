/*
 * Types for drafting a plant load test timeline. A reference estimate describes a load archetype:
 * its typical floor area, load density, base and peak kilowatts, screening step, ramp and
 * observation window. A draft request gives the same kinds of inputs, with the base load, step and
 * ramp expressed as percentages of peak over a chosen floor area. The preview reports success,
 * status, design capacity, estimated and scheduled loads, total duration, source run and plan
 * identity, warnings, phases and the drafted plan.
 */
using System.Text.Json.Serialization;
using PidLab.Core;

namespace TelteRex.Models;

public sealed class PlantLoadReferenceEstimate
{
    public string DisplayName { get; set; } = string.Empty;
    public PlantLoadArchetype Archetype { get; set; }
    public double ReferenceFloorAreaSquareMeters { get; set; }
    public double PeakLoadDensityWattsPerSquareMeter { get; set; }
    public double EstimatedBaseLoadKw { get; set; }
    public double EstimatedPeakLoadKw { get; set; }
    public double ScreeningStepKw { get; set; }
    public double ScreeningRampKwPerMinute { get; set; }
    public double SuggestedObservationWindowSeconds { get; set; }
    public string Assumptions { get; set; } = string.Empty;
}

public sealed class PlantLoadTimelineDraftRequest
{
    public string DisplayName { get; set; } = string.Empty;
    public PlantLoadArchetype Archetype { get; set; }
    /// <summary>
    /// The request starts at 1000 square meters and a 300-second observation window; the density
    /// and percentage fields start at zero until set.
    /// </summary>
    public double FloorAreaSquareMeters { get; set; } = 1000;
    public double PeakLoadDensityWattsPerSquareMeter { get; set; }
    public double BaseLoadPercentOfPeak { get; set; }
    public double ObservationSeconds { get; set; } = 300;
    public double ScreeningStepPercentOfPeak { get; set; }
    public double RampPercentOfPeakPerMinute { get; set; }
    public string Assumptions { get; set; } = string.Empty;
}

public sealed class PlantLoadTimelineDraftPreview
{
    public bool Succeeded { get; set; }
    public string Status { get; set; } = string.Empty;
    public double DesignCapacityKw { get; set; }
    public double EstimatedBaseLoadKw { get; set; }
    public double EstimatedPeakLoadKw { get; set; }
    public double ScheduledBaseLoadKw { get; set; }
    public double ScheduledStepLoadKw { get; set; }
    public double ScheduledPeakLoadKw { get; set; }
    public double ScheduledRampKwPerMinute { get; set; }
    public double TotalDurationSeconds { get; set; }
    public string EvidenceDirectory { get; set; } = string.Empty;
    public string SourceRunId { get; set; } = string.Empty;
    public string SourcePlanId { get; set; } = string.Empty;
    public string SourcePlanSignature { get; set; } = string.Empty;
    public string SuggestedFileName { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = [];
    public List<PlantTestPhaseDefinition> Phases { get; set; } = [];

    /// <summary>
    /// The drafted plan is held in memory only and left out of JSON; it stays null until assigned.
    /// </summary>
    [JsonIgnore]
    public PlantTestPlan? DraftPlan { get; set; }
}
