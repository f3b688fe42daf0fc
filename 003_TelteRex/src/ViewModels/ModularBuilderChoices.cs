/*
 * Sealed, immutable records that pair model enum values or string ids with display strings,
 * comparing by value across all their fields.
 */
namespace TelteRex.ViewModels;

public sealed record ModularRoleChoice(TelteRex.Models.ProjectIoPointRole Value, string Label);

public sealed record ModularInterfaceChoice(TelteRex.Models.ProjectIoInterfaceKind Value, string Label);

/// <summary>
/// Every column is a string, so the values arrive here already formatted for display.
/// </summary>
public sealed record ModularEnergyRow(
    string Coordinate,
    string Rating,
    string Cooling,
    string Power,
    string Evaporator,
    string Condenser,
    string Quality,
    string Timing);

public sealed record ModularEquipmentChoice(string Id, string Name, string Details);

/// <summary>
/// Equality covers Kind as well, so two targets with the same Id but a different Kind are not
/// equal.
/// </summary>
public sealed record ModularEndpointTarget(
    TelteRex.Models.ModularEndpointTargetKind Kind,
    string Id,
    string DisplayPath);

public sealed record ModularChannelChoice(
    string Id,
    string Name,
    TelteRex.Models.ProtocolKind Protocol,
    TelteRex.Models.ProtocolChannelMode Mode);

public sealed record ModularEndpointChoice(string Id, string DisplayPath);
