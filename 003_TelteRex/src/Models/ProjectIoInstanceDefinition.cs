/*
 * Holds one project I/O instance as a JSON-mapped definition, with fixed JSON key names, the
 * owning module, interface kind, profile, point configuration and point list.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public sealed class ProjectIoInstanceDefinition
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("ownerModuleId")] public string OwnerModuleId { get; set; } = string.Empty;
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = string.Empty;
    [JsonPropertyName("interfaceKind")] public ProjectIoInterfaceKind InterfaceKind { get; set; }
    [JsonPropertyName("profileId")] public string ProfileId { get; set; } = string.Empty;
    /// <summary>
    /// A key missing from the JSON keeps these empty defaults instead of null.
    /// </summary>
    [JsonPropertyName("pointConfiguration")] public ProjectPointConfiguration PointConfiguration { get; set; } = new();
    [JsonPropertyName("points")] public List<ProjectIoPointDefinition> Points { get; set; } = new();
}
