/*
 * JSON-serializable models. The project document wraps a plant program definition with a format
 * tag and a schema version, and a recirculation entry pairs an id with a supply port and a
 * cooled-return port.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// Bounded compatibility document for native modular signals and their declarative program.
/// </summary>
public sealed class ModularSignalProject
{
    /// <summary>
    /// These defaults give a freshly constructed document the expected format tag and schema
    /// version, even if the caller sets neither.
    /// </summary>
    [JsonPropertyName("format")] public string Format { get; set; } = "quavodor-modular-signals";
    [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; set; } = "1.0";
    [JsonPropertyName("program")] public ProjectPlantProgramDefinition Program { get; set; } = new();
}

public sealed class ProjectWaterRecirculation
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Both ports start as references built from empty strings, so a new instance serializes them
    /// as objects rather than null.
    /// </summary>
    [JsonPropertyName("supply")] public ModuleWaterPortReference Supply { get; set; } = new("", "");
    [JsonPropertyName("cooledReturn")] public ModuleWaterPortReference CooledReturn { get; set; } = new("", "");
}
