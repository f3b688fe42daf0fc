using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// One registered point as listed in the Phase 1 report's sample inventory.
/// </summary>
public sealed class Phase1PointInventoryItem
{
    public string StableId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public SystemPointDataType DataType { get; set; }
    public string UnitId { get; set; } = string.Empty;
    public SystemPointQuality Quality { get; set; }
    public object? Value { get; set; }
}
