/*
 * Holds the results of an engineering validation pass: results for each profile, runtime selection
 * and chiller model, each with its own findings, plus a report-level findings list. Passed and
 * Summary are computed on every read from these lists. Their severity checks look only at the
 * report-level Findings, so a finding stored only on a nested result changes neither the pass
 * state nor the counts. Summary is a get-only property, so it is written out when serialized and
 * skipped when read back.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public sealed class EngineeringValidationReport
{
    public string SchemaVersion { get; set; } = "1.0";
    /// <summary>
    /// Local time taken when the object is built; a deserialized report replaces it with the stored
    /// value.
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.Now;
    public string ConfigurationDirectory { get; set; } = string.Empty;
    public List<ProfileValidationResult> Profiles { get; set; } = new();
    public List<RuntimeSelectionValidationResult> RuntimeSelections { get; set; } = new();
    public List<ChillerModelValidationResult> ChillerModels { get; set; } = new();
    public List<EngineeringValidationFinding> Findings { get; set; } = new();

    /// <summary>
    /// Derived on read, so it is kept out of the JSON and cannot drift from Findings.
    /// </summary>
    [JsonIgnore]
    public bool Passed => Findings.All(finding => finding.Severity != EngineeringValidationSeverity.Error);
    /// <summary>
    /// Builds a fresh snapshot on each read, not a live view. Example: findings Info, Warning,
    /// Warning give InfoCount 1, WarningCount 2, ErrorCount 0, and Passed stays true.
    /// </summary>
    public EngineeringValidationSummary Summary => new()
    {
        ProfileCount = Profiles.Count,
        RuntimeSelectionCount = RuntimeSelections.Count,
        ChillerModelCount = ChillerModels.Count,
        InfoCount = Findings.Count(finding => finding.Severity == EngineeringValidationSeverity.Info),
        WarningCount = Findings.Count(finding => finding.Severity == EngineeringValidationSeverity.Warning),
        ErrorCount = Findings.Count(finding => finding.Severity == EngineeringValidationSeverity.Error)
    };
}

public sealed class EngineeringValidationSummary
{
    public int ProfileCount { get; set; }
    public int RuntimeSelectionCount { get; set; }
    public int ChillerModelCount { get; set; }
    public int InfoCount { get; set; }
    public int WarningCount { get; set; }
    public int ErrorCount { get; set; }
}

public sealed class EngineeringValidationFinding
{
    public EngineeringValidationSeverity Severity { get; set; }
    public string Area { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class ProfileValidationResult
{
    public string ProfilePath { get; set; } = string.Empty;
    public CompressorBehaviorIdentity Identity { get; set; } = CompressorBehaviorIdentity.Unknown;
    public int RegisterDefaultCount { get; set; }
    public int AlarmLimitCount { get; set; }
    public int FaultLimitCount { get; set; }
    /// <summary>
    /// Nullable so a missing register value is told apart from a value of zero; the expected value
    /// below follows the same rule.
    /// </summary>
    public ushort? ModelRefrigerantRegisterValue { get; set; }
    public ushort? ExpectedModelRefrigerantRegisterValue { get; set; }
    public List<EngineeringValidationFinding> Findings { get; set; } = new();
}

public sealed class RuntimeSelectionValidationResult
{
    public CompressorBehaviorIdentity Identity { get; set; } = CompressorBehaviorIdentity.Unknown;
    public CompressorModelProfileResolutionLevel ModelProfileLevel { get; set; }
    /// <summary>
    /// Stored separately from ModelProfileLevel so the fallback state is recorded directly rather
    /// than worked out from the level.
    /// </summary>
    public bool IsModelProfileFallback { get; set; }
    public string ModelProfilePath { get; set; } = string.Empty;
    public CompressorBehaviorTableResolutionLevel BehaviorTableLevel { get; set; }
    public bool IsBehaviorTableFallback { get; set; }
    public string BehaviorTablePath { get; set; } = string.Empty;
    public int RegisterDefaultCount { get; set; }
    public int RuntimeLimitCount { get; set; }
    public ushort? ModelRefrigerantRegisterValue { get; set; }
    public ushort? ExpectedModelRefrigerantRegisterValue { get; set; }
    public string BehaviorTableValidationStatus { get; set; } = string.Empty;
    public int BehaviorTableStateCount { get; set; }
    public int BehaviorTableDataPointCount { get; set; }
    public List<EngineeringValidationFinding> Findings { get; set; } = new();
}

public sealed class ChillerModelValidationResult
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ModelPath { get; set; } = string.Empty;
    public bool IsLoaded { get; set; }
    /// <summary>
    /// The declared count and the number of compressor definitions are kept as two fields, so the
    /// two can differ when they disagree.
    /// </summary>
    public int DeclaredCompressorCount { get; set; }
    public int CompressorDefinitionCount { get; set; }
    public string StagingMode { get; set; } = string.Empty;
    /// <summary>
    /// Per-compressor results; each carries its own findings, which Passed and Summary do not read.
    /// </summary>
    public List<ChillerCompressorValidationResult> Compressors { get; set; } = new();
    public List<EngineeringValidationFinding> Findings { get; set; } = new();
}

public sealed class ChillerCompressorValidationResult
{
    public int CompressorNumber { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public CompressorBehaviorIdentity Identity { get; set; } = CompressorBehaviorIdentity.Unknown;
    public CompressorModelProfileResolutionLevel ModelProfileLevel { get; set; }
    public bool IsModelProfileFallback { get; set; }
    public string ModelProfilePath { get; set; } = string.Empty;
    public CompressorBehaviorTableResolutionLevel BehaviorTableLevel { get; set; }
    public bool IsBehaviorTableFallback { get; set; }
    public string BehaviorTablePath { get; set; } = string.Empty;
    public List<EngineeringValidationFinding> Findings { get; set; } = new();
}
