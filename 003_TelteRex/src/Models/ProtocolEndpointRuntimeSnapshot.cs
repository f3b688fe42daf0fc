/*
 * Immutable runtime description of one protocol endpoint: channel, unit id, map profile, register
 * and coil counts, and optional system links.
 */
namespace TelteRex.Models;

public sealed record ProtocolEndpointRuntimeSnapshot(
    ProtocolEndpointId EndpointId,
    ProtocolChannelId ChannelId,
    string DisplayName,
    byte UnitId,
    ProtocolMapProfileId MapProfileId,
    int HoldingRegisterCount,
    int InputRegisterCount,
    int CoilCount,
    SystemObjectId? SystemObjectId,
    SystemDeviceId? EquipmentDeviceId);
