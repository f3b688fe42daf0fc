namespace TelteRex.Models;

/// <summary>Stable topology identifiers used across editor, Plant I/O and validation.</summary>
public sealed record PlantEquipmentTarget(
    string PlantId,
    string ActivationId,
    string ModuleId,
    string ChannelId,
    string? DeviceId = null);

/// <summary>Presentation context for a device. Protocol metadata is omitted deliberately.</summary>
public sealed record PlantDeviceContext(
    string Id,
    string Name,
    PlantEquipmentKind Kind,
    byte? UnitId,
    string? ProfileId,
    string? Model);

/// <summary>Presentation context for a channel and its devices.</summary>
public sealed record PlantChannelContext(
    string Id,
    string Name,
    string Endpoint,
    IReadOnlyList<PlantDeviceContext> Devices);
