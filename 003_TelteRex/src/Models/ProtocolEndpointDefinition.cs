/*
 * Describes one endpoint, linked by id to a channel and map profile, with its unit id and register
 * counts; it is enabled with zero coils and no linked system object or equipment device unless
 * those are given.
 */
namespace TelteRex.Models;

public sealed record ProtocolEndpointDefinition(
    ProtocolEndpointId Id,
    ProtocolChannelId ChannelId,
    string DisplayName,
    byte UnitId,
    ProtocolMapProfileId MapProfileId,
    int HoldingRegisterCount,
    int InputRegisterCount,
    bool Enabled = true,
    SystemObjectId? SystemObjectId = null,
    SystemDeviceId? EquipmentDeviceId = null,
    int CoilCount = 0);
