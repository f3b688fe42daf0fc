/*
 * JSON-serializable migration records for legacy routes. A definition holds a schema version, an
 * optional timestamp and a list of decisions. Each decision identifies one route by id,
 * fingerprint, kind, source and legacy target, then records its disposition, canonical signal,
 * replacement and reason.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public sealed class ProjectLegacyRouteMigrationDefinition
{
    /// <summary>
    /// Stays "1.0" when the JSON omits the property or the object is built in code.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "1.0";

    /// <summary>
    /// Left out of written JSON while null, and read back as null when absent.
    /// </summary>
    [JsonPropertyName("lastReviewedUtc")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? LastReviewedUtc { get; set; }

    [JsonPropertyName("decisions")]
    public List<ProjectLegacyRouteMigrationDecision> Decisions { get; set; } = new();
}

public sealed class ProjectLegacyRouteMigrationDecision
{
    [JsonPropertyName("routeId")]
    public string RouteId { get; set; } = string.Empty;

    [JsonPropertyName("fingerprintSha256")]
    public string FingerprintSha256 { get; set; } = string.Empty;

    [JsonPropertyName("routeKind")]
    public LegacyRouteKind RouteKind { get; set; }

    [JsonPropertyName("sourceId")]
    public string SourceId { get; set; } = string.Empty;

    [JsonPropertyName("legacyTarget")]
    public string LegacyTarget { get; set; } = string.Empty;

    [JsonPropertyName("disposition")]
    public LegacyRouteMigrationDisposition Disposition { get; set; }

    [JsonPropertyName("canonicalSignalId")]
    public string CanonicalSignalId { get; set; } = string.Empty;

    [JsonPropertyName("replacementId")]
    public string ReplacementId { get; set; } = string.Empty;

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Set to the current UTC time on construction; deserialization overwrites it only when the
    /// JSON carries the property.
    /// </summary>
    [JsonPropertyName("reviewedUtc")]
    public DateTime ReviewedUtc { get; set; } = DateTime.UtcNow;
}
