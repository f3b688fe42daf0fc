/*
 * Defines JSON-bound project model types whose wire names are fixed by JsonPropertyName. A static
 * helper checks branch pressure-law parameters read from a name-to-value dictionary. Plain records
 * carry compressor test inputs and output samples. The assembly template marks every property
 * JsonRequired, so System.Text.Json rejects input that leaves any of them out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>Origin of a project-owned copy of a template.</summary>
public sealed record ModuleAssemblyOrigin(
    [property: JsonPropertyName("definitionId")] string DefinitionId,
    [property: JsonPropertyName("revision")] int Revision,
    [property: JsonPropertyName("instanceId")] string InstanceId,
    [property: JsonPropertyName("sourceModuleId")] string SourceModuleId);


/// <summary>Value applied to a project-local I/O point.</summary>
public sealed record ProjectLocalIoStimulus(
    [property: JsonPropertyName("point")] ProjectIoPointReference Point,
    [property: JsonPropertyName("value")] double Value);


/// <summary>
/// Branch pressure-law parameters. A zero model value leaves the law inactive.
/// </summary>
public static class ModularBranchPressureParameters
{
    /// <summary>True only for the explicit active schema value 1.</summary>
    public static bool Enabled(IReadOnlyDictionary<string, double> values) =>
        values.GetValueOrDefault("PressureModel") == 1d;

    /// <summary>Valid both for an inactive zero and for a complete active set.</summary>
    public static bool Valid(IReadOnlyDictionary<string, double> values, int branches)
    {
        // GetValueOrDefault returns 0 for a missing key, so an absent PressureModel counts as
        // inactive and valid.
        double model = values.GetValueOrDefault("PressureModel");
        // Only 0 or 1 pass. Model 2 is invalid. When the model is 1, shutoff must be positive,
        // both shared resistances non-negative, and Resistance0 through Resistance{branches-1}
        // positive. With branches 2 and Resistance1 missing, that value reads as 0 and fails. With
        // branches 0 the range is empty and All is true.
        return (model == 0d || model == 1d) && (!Enabled(values) ||
            Positive(values.GetValueOrDefault("ShutoffPressureKpa")) &&
            Nonnegative(values.GetValueOrDefault("PumpCurveResistance")) &&
            Nonnegative(values.GetValueOrDefault("CommonResistance")) &&
            Enumerable.Range(0, branches).All(i => Positive(values.GetValueOrDefault("Resistance" + i))));
    }

    /// <summary>
    /// IsFinite rejects NaN and infinity, so positive infinity cannot pass the &gt; 0 test.
    /// </summary>
    private static bool Positive(double value) => double.IsFinite(value) && value > 0d;
    private static bool Nonnegative(double value) => double.IsFinite(value) && value >= 0d;
}

/// <summary>
/// Strings default to empty rather than null, and EngineContractVersion starts at 1 when the JSON
/// omits it.
/// </summary>
public sealed class ProjectModularCompressorBehavior
{
    [JsonPropertyName("engineContractVersion")]
    public int EngineContractVersion { get; set; } = 1;

    [JsonPropertyName("model")]
    public string Model { get; set; } = string.Empty;

    [JsonPropertyName("refrigerant")]
    public string Refrigerant { get; set; } = string.Empty;

    [JsonPropertyName("sourceName")]
    public string SourceName { get; set; } = string.Empty;

    [JsonPropertyName("tableJson")]
    public string TableJson { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Left out of serialized output while null, so objects without a fallback identity write no
    /// such property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CompressorBehaviorIdentity? EmbeddedFallbackIdentity { get; set; }
}

/// <summary>Compressor test input.</summary>
public sealed record ModularCompressorTestInput(
    double DemandPercent = 0d,
    bool InterlockClosed = false,
    bool OperatingPowerAvailable = true,
    double SupplyVoltage = 480d,
    bool FaultActive = false);

/// <summary>One output value with its source and detail.</summary>
public sealed record ModularCompressorSample(
    double Value,
    string Source,
    string Detail);

/// <summary>
/// The defaults only fill instances built in code. JsonRequired still demands that every property
/// appear in JSON being read.
/// </summary>
public sealed class ProjectPlantAssemblyTemplate
{
    [JsonPropertyName("format")] [JsonRequired] public string Format { get; set; } = "quavodor-module-assembly";
    [JsonPropertyName("schemaVersion")] [JsonRequired] public string SchemaVersion { get; set; } = "1.0";
    [JsonPropertyName("definitionId")] [JsonRequired] public string DefinitionId { get; set; } = string.Empty;
    [JsonPropertyName("revision")] [JsonRequired] public int Revision { get; set; } = 1;
    [JsonPropertyName("displayName")] [JsonRequired] public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Starting with a new instance keeps a constructed template from holding a null Program.
    /// </summary>
    [JsonPropertyName("program")] [JsonRequired] public ProjectPlantProgramDefinition Program { get; set; } = new();
}
