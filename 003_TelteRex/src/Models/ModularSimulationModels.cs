/*
 * Immutable records describe modular equipment members, delivered cooling, endpoint routes and run
 * signals, while two mutable classes hold protocol channels and endpoint assignments for
 * System.Text.Json serialization.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// Value equality compares every field, but Points is compared by list reference, not by its
/// contents.
/// </summary>
public sealed record ModularEquipmentMember(
    string ModuleId,
    string ModuleName,
    string DeviceId,
    string DisplayName,
    string Model,
    string ProfileId,
    int ProfileRevision,
    IReadOnlyList<SystemPointDefinition> Points);

public sealed record ModularDeliveredCoolingSnapshot(
    IReadOnlyList<ModuleDeliveredCooling> Modules,
    WaterCoolingResult Plant,
    bool SingleSeriesPath,
    double? SeriesBalanceResidualKw,
    string Limitations);

public sealed record ModularEndpointRoute(
    string AssignmentId,
    string ChannelId,
    string ChannelName,
    ProtocolKind Protocol,
    ProtocolChannelMode Mode,
    int UnitId,
    ModularEndpointTargetKind TargetKind,
    string? TargetId,
    string? OwnerModuleId,
    string TargetPath,
    string ProfileId);

public sealed record ModularRunSignal(
    string Id,
    string ModuleId,
    string ComponentId,
    string Name,
    string Unit);

public sealed class ProjectModuleCommunication
{
    /// <summary>
    /// The empty-list initializer stays when the JSON omits "channels", so callers get a non-null
    /// collection.
    /// </summary>
    [JsonPropertyName("channels")]
    public List<ProjectProtocolChannelDefinition> Channels { get; set; } = [];

    [JsonPropertyName("assignments")]
    public List<ProjectModuleEndpointAssignment> Assignments { get; set; } = [];
}

public sealed class ProjectModuleEndpointAssignment
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("channelId")]
    public string ChannelId { get; set; } = string.Empty;
    [JsonPropertyName("targetKind")]
    public ModularEndpointTargetKind TargetKind { get; set; }
    /// <summary>
    /// An absent targetId leaves an empty string here, not null.
    /// </summary>
    [JsonPropertyName("targetId")]
    public string TargetId { get; set; } = string.Empty;
    /// <summary>
    /// The deserializer assigns only the keys present in the JSON, so a missing unitId keeps the
    /// default of 1.
    /// </summary>
    [JsonPropertyName("unitId")]
    public int UnitId { get; set; } = 1;
}
