using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// Describes one Plant Test evidence bundle: the run and plan it records, the integration plan it
/// ran against, whether it can be replayed, and every file in the bundle with its SHA-256.
/// FinalizedUtc stays null until the run is closed.
/// </summary>
public sealed class PlantTestEvidenceManifest
{
    public string SchemaVersion { get; set; } = "2.0";
    public string ApplicationVersion { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public string PlanId { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    public string IntegrationPlanSignature { get; set; } = string.Empty;
    public int IntegrationSourceRevision { get; set; }
    public PlantTestEvidenceCompatibility Compatibility { get; set; }
    public List<string> CompatibilityNotes { get; set; } = [];
    public string ReplayCaptureMode { get; set; } = "none";
    public string CompletionState { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime? FinalizedUtc { get; set; }
    public List<PlantTestEvidenceArtifact> Artifacts { get; set; } = [];
}

/// <summary>
/// One file of an evidence bundle; RecordCount is null for files that are not record streams.
/// </summary>
public sealed class PlantTestEvidenceArtifact
{
    public string RelativePath { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long ByteLength { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public long? RecordCount { get; set; }
}

/// <summary>
/// A parameter of the integration graph that a tuning study may change: a constant, a block
/// parameter or a block reset value. IsTunable is false when SafetyReason forbids changing it.
/// </summary>
public sealed class PlantTestTuningParameterDescriptor
{
    public string Id { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string BlockType { get; set; } = string.Empty;
    public PlantTestTuningParameterKind Kind { get; set; }
    public string MemberName { get; set; } = string.Empty;
    public string UnitId { get; set; } = string.Empty;
    public double CurrentValue { get; set; }
    public double MinimumValue { get; set; }
    public double MaximumValue { get; set; }
    public double SuggestedStep { get; set; }
    public bool IsTunable { get; set; }
    public string SafetyReason { get; set; } = string.Empty;
    public List<string> AffectedNodeIds { get; set; } = [];
    /// <summary>
    /// The catalog lists the parameters of the integration graph only, so every descriptor is
    /// owned by the system integration.
    /// </summary>
    [JsonIgnore]
    public TuningParameterOwnerKind OwnerKind => TuningParameterOwnerKind.SystemIntegration;
}

public enum TuningParameterOwnerKind { SystemIntegration }

/// <summary>
/// One recorded signal value of a replay frame, with its quality, owner and last writer.
/// </summary>
public sealed class PlantTestReplaySignalValue
{
    public double Value { get; set; }
    public ReusableSignalType Type { get; set; }
    public string UnitId { get; set; } = string.Empty;
    public string Dimension { get; set; } = string.Empty;
    public SystemPointQuality Quality { get; set; }
    public string? Source { get; set; }
    public string? Writer { get; set; }
    public PlantTestReplayOwnershipSnapshot? Ownership { get; set; }
}

/// <summary>
/// A finding of the evidence analysis; findings are shown most severe first.
/// </summary>
public sealed class PlantTestAnalysisFinding
{
    public PlantTestAnalysisSeverity Severity { get; set; }
    public string Title { get; set; } = string.Empty;
    [JsonIgnore]
    public string Message => Title;
    public string Code { get; set; } = string.Empty;
    public double? ObservedValue { get; set; }
}

/// <summary>
/// A metric computed from a run's evidence, with how to read it.
/// </summary>
public sealed class PlantTestAnalysisMetric
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    [JsonIgnore]
    public string Name => DisplayName;
    public double Value { get; set; }
    public string UnitId { get; set; } = string.Empty;
    public string Interpretation { get; set; } = string.Empty;
}
