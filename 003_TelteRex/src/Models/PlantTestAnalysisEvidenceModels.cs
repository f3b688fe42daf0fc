/*
 * Data shapes for plant test evidence analysis: a per-run summary, original and candidate values
 * for tuning parameters, parameter importance, a physical acceptance gate, and a replay result.
 * Replay results carry the parameters that were applied as PlantTestTuningParameterValue entries,
 * and their output series as PlantTestReplayOutputPoint values. Strings default to empty and lists
 * to empty collections, so a new instance has no null members except the nullable capacity bounds.
 * Computed text and the replay output series are marked JsonIgnore, so they are left out of
 * serialized output.
 */
namespace TelteRex.Models;

public sealed class PlantTestEvidenceRunSummary
{
    public string EvidenceDirectory { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    public string IntegrationPlanSignature { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public double DurationSeconds { get; set; }
    public PlantTestOutcome Outcome { get; set; }
    public PlantTestEvidenceCompatibility Compatibility { get; set; }
    public long SampleCount { get; set; }
    public long KeyedSignalSampleCount { get; set; }
    public List<PlantTestAnalysisMetric> Metrics { get; set; } = [];
    public List<PlantTestAnalysisFinding> Findings { get; set; } = [];
    public List<PlantTestTuningParameterDescriptor> Parameters { get; set; } = [];
    /// <summary>
    /// Initialized with new() so the acceptance result can be read without a null check on a
    /// freshly constructed summary.
    /// </summary>
    public PlantTestExternalControllerAcceptanceResult
        ExternalControllerAcceptance
    { get; set; } = new();
    public List<PlantTestExternalControllerCorrelationItem>
        ExternalControllerCorrelations
    { get; set; } = [];
    public List<CoordinatedInjectionEventState> InjectionEvents { get; set; } = [];
}

public sealed class PlantTestTuningParameterValue
{
    public string ParameterId { get; set; } = string.Empty;
    public double OriginalValue { get; set; }
    public double CandidateValue { get; set; }
}

public sealed class PlantTestParameterImportanceResult
{
    public string ParameterId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the other string fields, the unit defaults to "unitless" rather than an empty string.
    /// </summary>
    public string UnitId { get; set; } = "unitless";
    public double BaselineValue { get; set; }
    public double NormalizedSensitivity { get; set; }
    public double ImportancePercent { get; set; }
    public double ConfidencePercent { get; set; }
    public string Direction { get; set; } = string.Empty;
    public string Interpretation { get; set; } = string.Empty;
    public bool IsObservable { get; set; }
}

public sealed class PlantTestCandidatePhysicalGateResult
{
    public bool Evaluated { get; set; }
    public bool Passed { get; set; }
    public int RunCount { get; set; }
    public long RequiredSampleCount { get; set; }
    public long GoodFiniteSampleCount { get; set; }
    public long MissingOutputSampleCount { get; set; }
    public long UnacceptableQualitySampleCount { get; set; }
    public long NonFiniteSampleCount { get; set; }
    public long OutOfRangeLeavingTemperatureSampleCount { get; set; }
    public long NegativeCoolingSampleCount { get; set; }
    public long ExcessiveCoolingSampleCount { get; set; }
    public int DirectionEventCount { get; set; }
    public int OppositeDirectionEventCount { get; set; }
    public double UsableQualityPercent { get; set; }
    /// <summary>
    /// Null when no capacity bound was set, as opposed to a bound of zero kW.
    /// </summary>
    public double? MinimumCapacityKw { get; set; }
    public double? MaximumCapacityKw { get; set; }
    public int RefrigerantVesselCount { get; set; }
    public long RefrigerantRequiredSampleCount { get; set; }
    public long RefrigerantGoodFiniteSampleCount { get; set; }
    public long RefrigerantUnacceptableQualitySampleCount { get; set; }
    public long RefrigerantSaturatedSampleCount { get; set; }
    public int RefrigerantSaturatedVesselCount { get; set; }
    public int RefrigerantBoundaryViolationCount { get; set; }
    public double RefrigerantUsableQualityPercent { get; set; }
    public double MaximumBoundaryResidualChangeKg { get; set; }
    public List<string> RejectionReasons { get; set; } = [];

    /// <summary>
    /// Rebuilt on every read and excluded from JSON. Evaluated is checked before Passed, so an
    /// unevaluated result reads "Not evaluated" even if Passed is true.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Summary
    {
        get
        {
            if (!Evaluated)
                return "Not evaluated";
            // The text joins the reasons with "; ". With an empty RejectionReasons list, the text
            // ends right after "Rejected · ".
            if (!Passed)
                return "Rejected · " + string.Join("; ", RejectionReasons);
            // Example: UsableQualityPercent 97.24 and RefrigerantVesselCount 0 give "Passed ·
            // 97.2% water usable · no stateful vessel gate". With 2 vessels at 88 percent, the
            // tail reads "88% vessel usable · 2 vessel(s)".
            return
                $"Passed · {UsableQualityPercent:0.#}% water usable · " +
                (RefrigerantVesselCount == 0
                    ? "no stateful vessel gate"
                    : $"{RefrigerantUsableQualityPercent:0.#}% vessel usable · {RefrigerantVesselCount} vessel(s)");
        }
    }
}

public sealed class PlantTestReplayResult
{
    public bool Succeeded { get; set; }
    public string Status { get; set; } = string.Empty;
    public long FrameCount { get; set; }
    public long ComparedOutputCount { get; set; }
    public long MissingInputCount { get; set; }
    public double MeanAbsoluteError { get; set; }
    public double RootMeanSquareError { get; set; }
    public double MaximumAbsoluteError { get; set; }
    public string RecordedSignature { get; set; } = string.Empty;
    public string ReplaySignature { get; set; } = string.Empty;
    public List<PlantTestTuningParameterValue> AppliedParameters { get; set; } = [];
    public List<string> Diagnostics { get; set; } = [];
    /// <summary>
    /// Keys use OrdinalIgnoreCase, so "Flow" and "flow" refer to the same series. The dictionary is
    /// not serialized, and after deserialization it comes back empty.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Dictionary<string, List<PlantTestReplayOutputPoint>> OutputSeries { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A positional record, so two points with the same time, value and quality compare equal.
/// </summary>
public sealed record PlantTestReplayOutputPoint(
    double ElapsedSeconds,
    double Value,
    SystemPointQuality Quality);
