/*
 * JSON model of a visual integration graph in which each property maps to a fixed camelCase JSON
 * name. A new instance defaults to schema version "5.0", revision 1 and a preset name, with empty
 * description, comments, nodes and links.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public sealed class VisualIntegrationGraphDocument
{
    [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; set; } = "5.0";
    [JsonPropertyName("name")] public string Name { get; set; } = "Water-loop visual integration";
    [JsonPropertyName("revision")] public int Revision { get; set; } = 1;
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("comments")] public List<string> Comments { get; set; } = [];
    [JsonPropertyName("nodes")] public List<VisualGraphNode> Nodes { get; set; } = [];
    [JsonPropertyName("links")] public List<VisualGraphLink> Links { get; set; } = [];
}
