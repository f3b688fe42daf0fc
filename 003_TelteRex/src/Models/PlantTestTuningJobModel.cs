using System.Collections.Generic;

namespace TelteRex.Models;

/// <summary>Immutable process-model objective policy used by each tuning run.</summary>
/// <remarks>
/// These are diagnostic evidence weights. No profile creates or changes a test
/// design, usage request or OPC value.
/// </remarks>
public sealed record PlantTestTuningObjectiveWeights(
    PlantTestTuningObjectiveProfile Profile,
    double CalibrationWeight,
    double ValidationWeight,
    double ParameterMovementWeight)
{
    /// <summary>
    /// Any profile other than Balanced or ValidationRobust, including an undefined enum value,
    /// displays as "Capacity tracking".
    /// </summary>
    public string DisplayName => Profile switch
    {
        PlantTestTuningObjectiveProfile.Balanced => "Balanced",
        PlantTestTuningObjectiveProfile.ValidationRobust => "Validation robust",
        _ => "Capacity tracking"
    };

    /// <summary>
    /// The P0 format turns each weight into a rounded percentage, so 0.65 shows as "65 %" and the
    /// exact text depends on the current culture.
    /// </summary>
    public string Summary =>
        $"{DisplayName} · calibration {CalibrationWeight:P0} / validation {ValidationWeight:P0} / movement {ParameterMovementWeight:P0}";
}

/// <summary>Deterministic objective weighting policies.</summary>
public static class PlantTestTuningObjectiveProfiles
{
    /// <summary>
    /// Each row's three weights add up to 1.00. Resolve falls back to the first entry, so
    /// CapacityTracking must stay at index 0.
    /// </summary>
    public static readonly IReadOnlyList<PlantTestTuningObjectiveWeights> All =
    [
        new(PlantTestTuningObjectiveProfile.CapacityTracking, 1.00, 0.00, 0.00),
        new(PlantTestTuningObjectiveProfile.Balanced, 0.65, 0.30, 0.05),
        new(PlantTestTuningObjectiveProfile.ValidationRobust, 0.45, 0.45, 0.10)
    ];

    /// <summary>
    /// An unknown profile resolves to CapacityTracking (All[0]), which puts all weight on
    /// calibration.
    /// </summary>
    public static PlantTestTuningObjectiveWeights Resolve(PlantTestTuningObjectiveProfile profile) =>
        All.FirstOrDefault(item => item.Profile == profile) ?? All[0];
}

/// <summary>Immutable resource policy for a tuning job. Identity remains on the job ID.</summary>
public sealed record PlantTestTuningSearchLimits(
    PlantTestTuningSearchProfile Profile,
    int MaximumScreenedParameters,
    int MaximumCoordinateParameters,
    int CoordinatePassCount)
{
    /// <summary>
    /// The estimate counts one baseline, two probes per screened parameter, and two probes per
    /// fitted parameter in each pass. For Balanced that is 1 + 2×16 + 2×8×3 = 81, and for Thorough
    /// it is 1 + 64 + 120 = 185.
    /// </summary>
    public int EstimatedMaximumEvaluations =>
        1 +
        (2 * MaximumScreenedParameters) +
        (2 * MaximumCoordinateParameters * CoordinatePassCount);

    /// <summary>
    /// Any profile other than Quick or Thorough, including an undefined value, displays as
    /// "Balanced". This matches the Resolve fallback.
    /// </summary>
    public string DisplayName => Profile switch
    {
        PlantTestTuningSearchProfile.Quick => "Quick",
        PlantTestTuningSearchProfile.Thorough => "Thorough",
        _ => "Balanced"
    };

    public string Summary =>
        $"{DisplayName} · up to {MaximumScreenedParameters} screened / " +
        $"{MaximumCoordinateParameters} fitted · {CoordinatePassCount} pass(es) · " +
        $"≤{EstimatedMaximumEvaluations} evaluations";
}

/// <summary>Deterministic resource policies and order-of-magnitude effort estimates.</summary>
public static class PlantTestTuningSearchProfiles
{
    /// <summary>
    /// Resolve falls back to the second entry, so Balanced must stay at index 1. Limits grow from
    /// Quick to Thorough.
    /// </summary>
    public static readonly IReadOnlyList<PlantTestTuningSearchLimits> All =
    [
        new(PlantTestTuningSearchProfile.Quick, 8, 4, 2),
        new(PlantTestTuningSearchProfile.Balanced, 16, 8, 3),
        new(PlantTestTuningSearchProfile.Thorough, 32, 12, 5)
    ];

    /// <summary>
    /// An unknown profile resolves to Balanced (All[1]), not to the first entry.
    /// </summary>
    public static PlantTestTuningSearchLimits Resolve(PlantTestTuningSearchProfile profile) =>
        All.FirstOrDefault(item => item.Profile == profile) ?? All[1];
}

/// <summary>
/// Bounds an evidence set without trusting a directory path: a changed result
/// manifest is a different calibration/validation source.
/// </summary>
public sealed class PlantTestTuningEvidenceFingerprint
{
    public string EvidenceDirectory { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public string IntegrationPlanSignature { get; set; } = string.Empty;
    /// <summary>
    /// Two fingerprints with the same directory but different manifest hashes describe different
    /// evidence sources.
    /// </summary>
    public string ManifestSha256 { get; set; } = string.Empty;
    public bool IsCalibration { get; set; }
}

/// <summary>
/// Immutable, self-contained request bundled with the executing application.
/// It is document-only: it cannot change a test design, start usage, write OPC,
/// or activate a proposal model.
/// </summary>
public sealed class PlantTestTuningJobRequest
{
    /// <summary>
    /// Change this when the serialised shape changes, because new requests are stamped with this
    /// value.
    /// </summary>
    public const string CurrentSchemaVersion = "1.2";

    public string SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string JobId { get; set; } = string.Empty;
    public string AlgorithmVersion { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public string CalibrationEvidenceDirectory { get; set; } = string.Empty;
    public List<string> EvidenceDirectories { get; set; } = [];
    public List<PlantTestTuningEvidenceFingerprint> SourceEvidence { get; set; } = [];
    public double TimeBudgetHours { get; set; } = 6.0;
    public int MaximumWorkerConcurrency { get; set; } = 1;
    /// <summary>
    /// The default profile and the three limits below match the Balanced entry of
    /// PlantTestTuningSearchProfiles, which is 16, 8 and 3.
    /// </summary>
    public PlantTestTuningSearchProfile SearchProfile { get; set; } = PlantTestTuningSearchProfile.Balanced;
    public int MaximumScreenedParameters { get; set; } = 16;
    public int MaximumCoordinateParameters { get; set; } = 8;
    public int CoordinatePassCount { get; set; } = 3;
    /// <summary>
    /// This default of 1.0 with zero validation and movement weights matches the CapacityTracking
    /// weights, and ObjectiveProfile's default enum value is left as it stands.
    /// </summary>
    public double CalibrationObjectiveWeight { get; set; } = 1.0;
    public PlantTestTuningObjectiveProfile ObjectiveProfile { get; set; }
    public double ValidationObjectiveWeight { get; set; }
    public double ParameterMovementObjectiveWeight { get; set; }
    public int InterEvaluationDelayMilliseconds { get; set; }
    /// <summary>
    /// By default a request is a draft that cannot be activated and does not change a test design.
    /// </summary>
    public bool DraftOnly { get; set; } = true;
    public bool ActivationAllowed { get; set; }
    public bool ChangesTestDesign { get; set; }
    public string RequestSha256 { get; set; } = string.Empty;
}

/// <summary>One cost/quality score with its deterministic observation count.</summary>
public sealed class PlantTestTuningScoreSnapshot
{
    public double SumSquaredError { get; set; }
    public long Count { get; set; }
}

/// <summary>
/// One durably completed parameter evaluation. Rejected candidates store the
/// same snapshot with <see cref="Succeeded"/> false and an error.
/// </summary>
public sealed class PlantTestTuningEvaluationSnapshot
{
    public string RequestSha256 { get; set; } = string.Empty;
    public string AlgorithmVersion { get; set; } = string.Empty;
    public string EvaluationKey { get; set; } = string.Empty;
    public string Stage { get; set; } = string.Empty;
    /// <summary>
    /// Parameter names are keyed by ordinal comparison, so names that differ only in case are
    /// separate entries.
    /// </summary>
    public Dictionary<string, double> Values { get; set; } =
        new(StringComparer.Ordinal);
    public PlantTestTuningScoreSnapshot Calibration { get; set; } = new();
    public PlantTestTuningScoreSnapshot Validation { get; set; } = new();
    public PlantTestTuningScoreSnapshot CrossRunValidation { get; set; } = new();
    public PlantTestCandidatePhysicalGateResult PhysicalGate { get; set; } = new();
    public DateTime CompletedUtc { get; set; }
    /// <summary>
    /// A false value means the candidate was rejected. Its scores are still stored, and Error holds
    /// the reason.
    /// </summary>
    public bool Succeeded { get; set; }
    public string Error { get; set; } = string.Empty;
}

/// <summary>One mutation to worker-local document progress.</summary>
public sealed class PlantTestTuningProgressUpdate
{
    public string Stage { get; set; } = string.Empty;
    public string EvaluationKey { get; set; } = string.Empty;
    public int RequestedEvaluationCount { get; set; }
    public int CompletedEvaluationCount { get; set; }
    public int ReusedEvaluationCount { get; set; }
    /// <summary>
    /// This is true when the evaluation was taken from the journal instead of being recomputed.
    /// </summary>
    public bool ReusedFromJournal { get; set; }
    public double? CalibrationRmseKw { get; set; }
    public double? ValidationRmseKw { get; set; }
    public bool PhysicalGatePassed { get; set; }
    public string PhysicalGateSummary { get; set; } = string.Empty;
}
