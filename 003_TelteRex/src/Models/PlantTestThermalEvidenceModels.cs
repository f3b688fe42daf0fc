/*
 * Results of thermal evidence analysis. The result holds run-wide stale and conflict counts plus a
 * list of events. Each event records before and after values for load, entering temperature and
 * flow, peak setpoint deviations, and final capacity errors for the recorded and candidate runs.
 * The before → after text properties are marked JsonIgnore and exist only for display.
 */
namespace TelteRex.Models;

public sealed class PlantTestThermalEvidenceResult
{
    public bool Succeeded { get; set; }
    public string Status { get; set; } = string.Empty;
    public int StaleSystemSampleCount { get; set; }
    public int ConflictSampleCount { get; set; }
    public int MaximumConflictCount { get; set; }
    public List<PlantTestThermalEventResult> Events { get; set; } = [];
}

public sealed class PlantTestThermalEventResult
{
    public int Sequence { get; set; }
    public string PhaseId { get; set; } = string.Empty;
    public string ChangeType { get; set; } = string.Empty;
    public double StartElapsedSeconds { get; set; }
    public double StimulusCompleteElapsedSeconds { get; set; }
    public double LoadBeforeKw { get; set; }
    public double LoadAfterKw { get; set; }
    public double BaselineEnteringCelsius { get; set; }
    public double FinalEnteringCelsius { get; set; }
    public double BaselineFlowKgPerSecond { get; set; }
    public double FinalFlowKgPerSecond { get; set; }
    public string EnteringInitialDirection { get; set; } = string.Empty;
    public string FlowInitialDirection { get; set; } = string.Empty;
    public double PeakRecordedSetpointDeviationKelvin { get; set; }
    public double PeakCandidateSetpointDeviationKelvin { get; set; }
    public double RecordedFinalCapacityErrorKw { get; set; }
    public double CandidateFinalCapacityErrorKw { get; set; }
    public int StaleSystemSampleCount { get; set; }
    public int ConflictSampleCount { get; set; }
    public int MaximumConflictCount { get; set; }

    /// <summary>
    /// Load uses two decimals, so 100 and 150.5 give "100 → 150.5 kW".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string LoadChangeText =>
        $"{LoadBeforeKw:0.##} → {LoadAfterKw:0.##} kW";
    /// <summary>
    /// Temperature and flow use three decimals. For example, 12 and 6.6667 give "12 → 6.667 °C".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string EnteringChangeText =>
        $"{BaselineEnteringCelsius:0.###} → {FinalEnteringCelsius:0.###} °C";
    [System.Text.Json.Serialization.JsonIgnore]
    public string FlowChangeText =>
        $"{BaselineFlowKgPerSecond:0.###} → {FinalFlowKgPerSecond:0.###} kg/s";
}
