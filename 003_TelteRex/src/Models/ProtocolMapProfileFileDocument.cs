/*
 * Export file wrapper for a protocol map profile, with fixed camelCase JSON names and an export
 * timestamp set at construction.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>Project-independent literal-value profile payload.</summary>
public sealed class ProtocolMapProfileFileDocument
{
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "1.0";
    [JsonPropertyName("exportedUtc")]
    public DateTime ExportedUtc { get; set; } = DateTime.UtcNow;
    [JsonPropertyName("profile")]
    public ProjectProtocolMapProfileDefinition Profile { get; set; } = new();
    /// <summary>
    /// Unrecognised top-level JSON properties are captured here on read and written back out, so
    /// they survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtensionData { get; set; } = new(StringComparer.Ordinal);
}
