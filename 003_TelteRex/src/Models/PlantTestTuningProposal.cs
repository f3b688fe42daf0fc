/*
 * Serializable result and proposal types for plant-test trend review and parameter tuning studies.
 * A study result gathers ranked candidates, parameter importance and an optional proposal. A
 * proposal lists parameters with their original and proposed values and bounds. An import preview
 * turns those parameters into draft change rows and can carry a draft graph that is never
 * serialized. Members marked JsonIgnore are display values that are neither written nor read.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// One engineering trend retained in an evidence package. The complete run signal
/// catalog remains in the plant_test_signal_catalog artefact; this DTO keeps the UI
/// responsive while still allowing per-index deviation and fill/drain review.
/// </summary>
public sealed class PlantTestVesselTrendResult
{
    public bool Succeeded { get; set; }
    public string Status { get; set; } = string.Empty;
    public string EvidenceDirectory { get; set; } = string.Empty;
    public List<PlantTestVesselTrendOption> AvailableVessels { get; set; } = [];
    public string SelectedSignalId { get; set; } = string.Empty;
    public string SelectedDisplayName { get; set; } = string.Empty;
    public List<PlantTestVesselTrendSample> Samples { get; set; } = [];
    /// <summary>
    /// Kept separately from Samples, so this count can differ from Samples.Count.
    /// </summary>
    public long SourceSampleCount { get; set; }
    public double SaturationPercent { get; set; }
    public int HighLevelDrainMismatchCount { get; set; }
    public int LowLevelFillMismatchCount { get; set; }
    public int ResponsiveDirectionMismatchCount { get; set; }
    public int ResponsiveDirectionEvaluationCount { get; set; }
    public bool HasBoundaryResidual { get; set; }
    public double MaximumBoundaryResidualChangeKg { get; set; }
}
public sealed class PlantTestTuningCandidateResult
{
    public int Rank { get; set; }
    public string StudyId { get; set; } = string.Empty;
    public PlantTestTuningStudyMode StudyMode { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a candidate can carry no single value; per-parameter values are held in
    /// ParameterValues.
    /// </summary>
    public double? OriginalValue { get; set; }
    public double? CandidateValue { get; set; }
    /// <summary>
    /// The score and its calibration, validation and parameter-movement components are stored as
    /// given; nothing here derives one from the others.
    /// </summary>
    public double ObjectiveRmseKw { get; set; }
    public double ObjectiveScore { get; set; }
    public double CalibrationObjectiveComponent { get; set; }
    public double ValidationObjectiveComponent { get; set; }
    public double ParameterMovementObjectiveComponent { get; set; }
    public double? CalibrationRmseKw { get; set; }
    public double? ValidationRmseKw { get; set; }
    public double? CrossRunValidationRmseKw { get; set; }
    /// <summary>
    /// Display copies are not serialized, so after deserialization they stay null until a caller
    /// fills them.
    /// </summary>
    [JsonIgnore]
    public double? CalibrationRmseDisplay { get; set; }
    [JsonIgnore]
    public double? ValidationRmseDisplay { get; set; }
    [JsonIgnore]
    public double? CrossRunValidationRmseDisplay { get; set; }
    public long CalibrationSampleCount { get; set; }
    public long ValidationSampleCount { get; set; }
    public double ImprovementPercent { get; set; }
    public bool IsBaseline { get; set; }
    public bool IsAccepted { get; set; }
    public string EvidenceRunId { get; set; } = string.Empty;
    public string ParameterId { get; set; } = string.Empty;
    public string UnitId { get; set; } = string.Empty;
    /// <summary>
    /// Ignored in JSON, so a deserialized candidate reads "kW" here until the value is reassigned.
    /// </summary>
    [JsonIgnore]
    public string DisplayCapacityUnit { get; set; } = "kW";
    public List<PlantTestTuningParameterValue> ParameterValues { get; set; } = [];
    /// <summary>
    /// Starts as a new instance, so PhysicalGateSummary can read through it unless the property is
    /// later set to null.
    /// </summary>
    public PlantTestCandidatePhysicalGateResult PhysicalGate { get; set; } = new();
    [JsonIgnore]
    public string PhysicalGateSummary => this.PhysicalGate.Summary;
    public string Status { get; set; } = string.Empty;
}

public sealed class PlantTestTuningProposalParameter
{
    public string ParameterId { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    public string MemberName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "unitless", whereas PlantTestTuningDraftChange.UnitId defaults to an empty
    /// string.
    /// </summary>
    public string UnitId { get; set; } = "unitless";
    public double OriginalValue { get; set; }
    public double ProposedValue { get; set; }
    /// <summary>
    /// Nothing in this type checks that OriginalValue or ProposedValue lie between MinimumValue and
    /// MaximumValue.
    /// </summary>
    public double MinimumValue { get; set; }
    public double MaximumValue { get; set; }
}

public sealed class PlantTestTuningProposal
{
    public const string CurrentSchemaVersion = "1.0";

    /// <summary>
    /// A new proposal, or JSON that lacks the field, carries CurrentSchemaVersion, "1.0".
    /// </summary>
    public string SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string ProposalId { get; set; } = string.Empty;
    public DateTime GeneratedUtc { get; set; }
    public string StudyId { get; set; } = string.Empty;
    public string SourceIntegrationPlanSignature { get; set; } = string.Empty;
    public string CalibrationRunId { get; set; } = string.Empty;
    public List<string> ValidationRunIds { get; set; } = [];
    public PlantTestTuningObjectiveProfile ObjectiveProfile { get; set; }
    public string Objective { get; set; } = string.Empty;
    public string ObjectiveWeightSummary { get; set; } = string.Empty;
    public double CandidateObjectiveScore { get; set; }
    /// <summary>
    /// The baseline and candidate calibration values are required here, while the validation values
    /// are nullable; PlantTestTuningStudyResult keeps both baselines nullable.
    /// </summary>
    public double BaselineCalibrationRmseKw { get; set; }
    public double CandidateCalibrationRmseKw { get; set; }
    public double? BaselineValidationRmseKw { get; set; }
    public double? CandidateValidationRmseKw { get; set; }
    /// <summary>
    /// With DraftOnly true and both flags below false by default, a fresh proposal, or one whose
    /// JSON omits these fields, reads as a non-activating draft.
    /// </summary>
    public bool DraftOnly { get; set; } = true;
    public bool ActivationAllowed { get; set; }
    public bool ChangesTestDesign { get; set; }
    public List<PlantTestTuningProposalParameter> Parameters { get; set; } = [];
    public List<string> ReviewWarnings { get; set; } = [];
}

/// <summary>
/// A plain review row in one working integration draft after an explicit,
/// manifest/signature/graph-checked proposal import. Bounds are copied from
/// the design-test evidence and cannot be exceeded by this editor projection.
/// </summary>
public sealed class PlantTestTuningDraftChange
{
    public string ParameterId { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    public string MemberName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string UnitId { get; set; } = string.Empty;
    public double OriginalValue { get; set; }
    public double ProposedValue { get; set; }
    public double MinimumValue { get; set; }
    public double MaximumValue { get; set; }
    [JsonIgnore]
    public double Delta => this.ProposedValue - this.OriginalValue;
    [JsonIgnore]
    public string Bounds => $"{this.MinimumValue:0.###}–{this.MaximumValue:0.###}";
}

public sealed class PlantTestTuningDraftImportPreview
{
    public bool Succeeded { get; set; }
    public string Status { get; set; } = string.Empty;
    public string ProposalPath { get; set; } = string.Empty;
    public string EvidenceDirectory { get; set; } = string.Empty;
    public string ProposalId { get; set; } = string.Empty;
    public string SourceSignature { get; set; } = string.Empty;
    public string CandidateSignature { get; set; } = string.Empty;
    /// <summary>
    /// Each row mirrors one proposal parameter field by field, so Delta and Bounds can be shown
    /// without the proposal.
    /// </summary>
    public List<PlantTestTuningDraftChange> Changes { get; set; } = [];
    public List<string> Diagnostics { get; set; } = [];
    [JsonIgnore]
    public VisualIntegrationGraphDocument? DraftGraph { get; set; }
}
/// <summary>
/// Descriptive result of a completed Design Test design study. It intentionally
/// does not claim a solved inverse problem or a plant-scale identification.
/// </summary>
public sealed class PlantTestTuningStudyResult
{
    public string StudyId { get; set; } = string.Empty;
    public string EvidenceDirectory { get; set; } = string.Empty;
    public List<string> ValidationEvidenceDirectories { get; set; } = [];
    public PlantTestTuningStudyMode Mode { get; set; }
    public string Objective { get; set; } = string.Empty;
    /// <summary>
    /// Starts at Balanced, while Mode and ObjectiveProfile start at their enums' zero value.
    /// </summary>
    public PlantTestTuningSearchProfile SearchProfile { get; set; } = PlantTestTuningSearchProfile.Balanced;
    public string SearchSummary { get; set; } = string.Empty;
    public string ObjectiveWeightSummary { get; set; } = string.Empty;
    public List<PlantTestTuningCandidateResult> Candidates { get; set; } = [];
    public List<PlantTestParameterImportanceResult> ParameterImportance { get; set; } = [];
    public PlantTestTuningObjectiveProfile ObjectiveProfile { get; set; }
    public double? BaselineCalibrationRmseKw { get; set; }
    public double? BaselineValidationRmseKw { get; set; }
    /// <summary>
    /// These counts are stored separately from Candidates, so rejected candidates can be counted
    /// without being listed.
    /// </summary>
    public int EvaluatedCandidateCount { get; set; }
    public int RejectedValidationCandidateCount { get; set; }
    public int RejectedPhysicalCandidateCount { get; set; }
    /// <summary>
    /// Null when the study produced no proposal.
    /// </summary>
    public PlantTestTuningProposal? Proposal { get; set; }
    public DateTime CompletedUtc { get; set; }
    public List<string> Diagnostics { get; set; } = [];
}
