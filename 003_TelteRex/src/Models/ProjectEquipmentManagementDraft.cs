/*
 * Holds a mutable, JSON-serialized draft of project equipment: connections, devices, aggregate
 * targets, and the assignments that tie devices to aggregates and hosted endpoints to equipment
 * devices. Assignments refer to their targets only by ID strings, so nothing here checks that a
 * referenced device, aggregate or endpoint exists. Every list starts empty and every string starts
 * as an empty string, so a freshly built draft has no null collections.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public sealed class ProjectEquipmentManagementDraft
{
    [JsonPropertyName("connections")]
    public List<ProjectConnectionDefinition> Connections { get; set; } = new();

    [JsonPropertyName("devices")]
    public List<ProjectDeviceDefinition> Devices { get; set; } = new();

    [JsonPropertyName("aggregateAssignments")]
    public List<ProjectEquipmentAggregateAssignment> AggregateAssignments { get; set; } = new();

    [JsonPropertyName("aggregateTargets")]
    public List<ProjectEquipmentAggregateTarget> AggregateTargets { get; set; } = new();

    [JsonPropertyName("hostedEndpointAssignments")]
    public List<ProjectHostedEndpointAssignment> HostedEndpointAssignments { get; set; } = new();
}

public sealed class ProjectEquipmentAggregateTarget
{
    [JsonPropertyName("aggregateId")]
    public string AggregateId { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("requiredDeviceKind")]
    public string RequiredDeviceKind { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, unlike the other fields, so it stays null when no circuit number is given.
    /// </summary>
    [JsonPropertyName("circuitNumber")]
    public int? CircuitNumber { get; set; }
}

public sealed class ProjectEquipmentAggregateAssignment
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("aggregateId")]
    public string AggregateId { get; set; } = string.Empty;
}

public sealed class ProjectHostedEndpointAssignment
{
    [JsonPropertyName("endpointId")]
    public string EndpointId { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("equipmentDeviceId")]
    public string EquipmentDeviceId { get; set; } = string.Empty;
}
