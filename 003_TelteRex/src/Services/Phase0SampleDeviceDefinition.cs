namespace TelteRex.Services;

/// <summary>
/// One device of a Phase 0 sample-system connection. The baseline polls RegisterCount holding
/// registers from StartAddress on the device's unit.
/// </summary>
public sealed class Phase0SampleDeviceDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public byte UnitId { get; set; } = 1;
    public int StartAddress { get; set; }
    public int RegisterCount { get; set; } = 10;
}
