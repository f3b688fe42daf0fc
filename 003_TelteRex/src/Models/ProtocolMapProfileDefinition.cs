/*
 * Describes a map profile: a revision number and its entries, plus an optional target system
 * object kind and compatible equipment profile contracts, both null unless given.
 */
namespace TelteRex.Models;

public sealed record ProtocolMapProfileDefinition(
    ProtocolMapProfileId Id,
    string DisplayName,
    int Revision,
    IReadOnlyList<ProtocolMapEntryDefinition> Entries,
    SystemObjectKind? TargetSystemObjectKind = null,
    IReadOnlyList<EquipmentProfileCompatibilityContract>? CompatibleEquipmentProfiles = null);
