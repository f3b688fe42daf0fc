/*
 * Records for plant topology validation results and their diagnostics, for the machine-to-machine
 * signal link that joins a source output to a target input, and for the per-tick observation of a
 * value carried over such a link.
 */
namespace TelteRex.Models;

public sealed record PlantTopologyDiagnostic(
    PlantTopologyDiagnosticSeverity Severity,
    string Code,
    string Message,
    string SectionId = "DesignBasisSection")
{
    /// <summary>
    /// Leaving TargetIds null drops the property from serialized JSON entirely rather than writing
    /// it as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? TargetIds { get; init; }
}

public sealed record PlantTopologyValidationResult(bool Succeeded, IReadOnlyList<PlantTopologyDiagnostic> Diagnostics);

/// <summary>
/// Deserialization throws when the JSON has a property not declared here, and every JsonRequired
/// property must be present, so the initializers below only take effect for links built in code.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed class PlantMachineSignalLink
{
    [System.Text.Json.Serialization.JsonRequired]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [System.Text.Json.Serialization.JsonRequired]
    public string SourceMachineId { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonRequired]
    public string SourceOutputId { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonRequired]
    public string TargetMachineId { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonRequired]
    public string TargetInputId { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonRequired]
    public string Timing { get; set; } = "PreviousPlantTick";
}

public sealed record MachineSignalOutput(string Id, string Name, SystemPointDataType DataType, EngineeringUnitDefinition Unit);
public sealed record MachineSignalLinkObservation(string LinkId, double? Value, SystemPointQuality Quality, DateTime? SourceTimestampUtc, long AppliedPlantTick, string Source, string Target);
