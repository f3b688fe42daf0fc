/*
 * Option records for equipment-binding pickers, one for system signals and one for device points.
 * Each computes its Display text on every read as the display name, a middle dot, then the id.
 */
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed class EquipmentBindingSignalOption
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Kind { get; init; }
    public required string Unit { get; init; }
    /// <summary>
    /// For example, display name "Speed" with id "S1" gives "Speed · S1".
    /// </summary>
    public string Display => DisplayName + " · " + Id;
}

public sealed class EquipmentBindingPointOption
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string DeviceId { get; init; }
    public required string Access { get; init; }
    public required string Unit { get; init; }
    public string Display => DisplayName + " · " + Id;
}
