using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// One module-owned I/O address declaration. It is the only Project configuration authority for an
/// XML I/O point's unit/instance assignment; raw connectivity type and one-based XML address remain
/// in XML and are interpreted here only as the typed projection needed by the driver lifecycle.
/// </summary>
public sealed class ProjectIoPointDefinition
{
    /// <summary>
    /// One-based position within its type, matching the XML address; zero or negative never names a
    /// point.
    /// </summary>
    [JsonPropertyName("index")]
    public int Index { get; set; }
    [JsonPropertyName("role")]
    public ProjectIoPointRole Role { get; set; }
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;
    [JsonPropertyName("unitId")]
    public string UnitId { get; set; } = string.Empty;
    [JsonPropertyName("observationWriterId")]
    public string ObservationWriterId { get; set; } = string.Empty;
    /// <summary>
    /// Omitted from JSON when null, so a file written without an age limit round-trips unchanged.
    /// </summary>
    [JsonPropertyName("maxObservationAgeSeconds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? MaxObservationAgeSeconds { get; set; }
}

/// <summary>One bus-scoped XML selector: type plus one-based index, never leveling/cell/Global Name.</summary>
public sealed record ProjectIoPointReference(
    [property: JsonPropertyName("ioInstanceId")] string IoInstanceId,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("index")] int Index);

/// <summary>Built-in runtime-only XML mapping, separate from Project resource addressing.</summary>
public sealed record PointConfigMapEntry(string Type, int Index, string RawFunction, string RawName);

/// <summary>
/// Pairs a bus-scoped reference with its owner module and the hash of the XML it was read from.
/// </summary>
public sealed record ScopedIoPointSource(
    ProjectIoPointReference Reference,
    string OwnerModuleId,
    string DisplayPath,
    string RawFunction,
    string RawName,
    string XmlContentSha256,
    SystemPointDefinition Point);

/// <summary>
/// Value and SourceTimestampUtc may be null; Quality and ValueSource say how far the value can be
/// relied on.
/// </summary>
public sealed record ScopedIoPointObservation(
    ScopedIoPointSource Source,
    object? Value,
    SystemPointQuality Quality,
    DateTime? SourceTimestampUtc,
    SystemPointValueSource? ValueSource,
    string LastWriter);

/// <summary>
/// ActiveGeneration is nullable so a failed activation can still carry its Diagnostics.
/// </summary>
public sealed record ScopedPlantActivationResult(
    bool Succeeded,
    Guid? ActiveGeneration,
    IReadOnlyList<PlantProgramDiagnostic> Diagnostics);

/// <summary>
/// Code gives a short result key and Message the readable text for the same outcome.
/// </summary>
public sealed record ScopedIoWriteResult(
    bool Accepted,
    string Code,
    string Message);
