/*
 * Data for comparing a candidate tuning against recorded plant behaviour. A trend result carries
 * samples that pair recorded and candidate capacity and leaving temperature at each elapsed time.
 * A response analysis lists load events, each with direction, 63 and 90 percent times, overshoot,
 * settling and integrated error measured for both sides. Nullable timings and the ramp rate are
 * turned into fixed fallback text by JsonIgnore display properties.
 */
namespace TelteRex.Models;

public sealed class PlantTestTuningTrendResult
{
    public bool Succeeded { get; set; }
    public string Status { get; set; } = string.Empty;
    public string EvidenceDirectory { get; set; } = string.Empty;
    public string CandidateName { get; set; } = string.Empty;
    public long SourceSampleCount { get; set; }
    public double FluidHeatCapacityKjPerKgK { get; set; }
    public List<PlantTestTuningTrendSample> Samples { get; set; } = [];
    /// <summary>
    /// Excluded from JSON, so only Samples survives serialization. After deserialization,
    /// AnalysisSamples is the empty default list.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<PlantTestTuningTrendSample> AnalysisSamples { get; set; } = [];
}

public sealed class PlantTestTuningTrendSample
{
    public double ElapsedSeconds { get; set; }
    public string PhaseId { get; set; } = string.Empty;
    public double ScheduledLoadPercent { get; set; }
    public double ScheduledLoadKw { get; set; }
    public double EvaporatorFlowPercent { get; set; }
    public double EvaporatorFlowKgPerSecond { get; set; }
    public double EvaporatorEnteringCelsius { get; set; }
    public double LeavingSetpointCelsius { get; set; }
    public double RecordedCapacityKw { get; set; }
    public double CandidateCapacityKw { get; set; }
    public double CandidateErrorKw { get; set; }
    public double RecordedLeavingCelsius { get; set; }
    public double CandidateLeavingCelsius { get; set; }
    public int StalePointCount { get; set; }
    public int ConflictCount { get; set; }
}

public sealed class PlantTestResponseEventAnalysis
{
    public bool Succeeded { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Counts of events whose recorded or candidate initial direction went against the required
    /// direction, kept separately for each side.
    /// </summary>
    public int OppositeRecordedDirectionCount { get; set; }
    public int OppositeCandidateDirectionCount { get; set; }
    public List<PlantTestResponseEventResult> Events { get; set; } = [];
}

public sealed class PlantTestResponseEventResult
{
    public int Sequence { get; set; }
    public string PhaseId { get; set; } = string.Empty;
    public string ChangeType { get; set; } = string.Empty;
    public double StartElapsedSeconds { get; set; }
    public double StimulusCompleteElapsedSeconds { get; set; }
    public double LoadBeforeKw { get; set; }
    public double LoadAfterKw { get; set; }
    public double LoadDeltaKw { get; set; }
    /// <summary>
    /// Null marks a step change, which RampRateText renders as "Step".
    /// </summary>
    public double? RampRateKwPerMinute { get; set; }
    public string RequiredDirection { get; set; } = string.Empty;
    public string RecordedInitialDirection { get; set; } = string.Empty;
    public string CandidateInitialDirection { get; set; } = string.Empty;
    public double? RecordedTime63Seconds { get; set; }
    public double? CandidateTime63Seconds { get; set; }
    public double? RecordedTime90Seconds { get; set; }
    public double? CandidateTime90Seconds { get; set; }
    public double RecordedFinalErrorKw { get; set; }
    public double CandidateFinalErrorKw { get; set; }
    /// <summary>
    /// The band that the settling times are measured against, kept per event.
    /// </summary>
    public double SettlingBandKw { get; set; }
    public double RecordedOvershootKw { get; set; }
    public double CandidateOvershootKw { get; set; }
    public double RecordedOvershootPercent { get; set; }
    public double CandidateOvershootPercent { get; set; }
    public double? RecordedSettlingTimeSeconds { get; set; }
    public double? CandidateSettlingTimeSeconds { get; set; }
    public double RecordedIntegratedAbsoluteErrorKwSeconds { get; set; }
    public double CandidateIntegratedAbsoluteErrorKwSeconds { get; set; }
    /// <summary>
    /// Null means no buffer allowance was set, which is shown as "Not configured".
    /// </summary>
    public double? ThermalBufferAllowanceSeconds { get; set; }
    public string RecordedBufferAssessment { get; set; } = string.Empty;
    public string CandidateBufferAssessment { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonIgnore]
    public string RecordedTime63Text => FormatTime(RecordedTime63Seconds);
    [System.Text.Json.Serialization.JsonIgnore]
    public string CandidateTime63Text => FormatTime(CandidateTime63Seconds);
    [System.Text.Json.Serialization.JsonIgnore]
    public string RecordedTime90Text => FormatTime(RecordedTime90Seconds);
    [System.Text.Json.Serialization.JsonIgnore]
    public string CandidateTime90Text => FormatTime(CandidateTime90Seconds);
    /// <summary>
    /// Example: 4.2 kW at 8.4 percent gives "4.2 kW (8.4%)".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string RecordedOvershootText =>
        $"{RecordedOvershootKw:0.##} kW ({RecordedOvershootPercent:0.##}%)";
    [System.Text.Json.Serialization.JsonIgnore]
    public string CandidateOvershootText =>
        $"{CandidateOvershootKw:0.##} kW ({CandidateOvershootPercent:0.##}%)";
    [System.Text.Json.Serialization.JsonIgnore]
    public string RecordedSettlingTimeText =>
        FormatTime(RecordedSettlingTimeSeconds);
    [System.Text.Json.Serialization.JsonIgnore]
    public string CandidateSettlingTimeText =>
        FormatTime(CandidateSettlingTimeSeconds);
    [System.Text.Json.Serialization.JsonIgnore]
    public string ThermalBufferAllowanceText =>
        ThermalBufferAllowanceSeconds is { } seconds
            ? $"{seconds:0.##} s"
            : "Not configured";
    /// <summary>
    /// Signed sections: 12.5 gives "+12.5 kW/min", -3 gives "-3 kW/min", and 0 gives "0 kW/min".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string RampRateText =>
        RampRateKwPerMinute is { } rate
            ? $"{rate:+0.##;-0.##;0} kW/min"
            : "Step";

    /// <summary>
    /// Every nullable timing here, settling times included, shares the single fallback "Not
    /// reached".
    /// </summary>
    private static string FormatTime(double? seconds) =>
        seconds is { } elapsed ? $"{elapsed:0.##} s" : "Not reached";
}
