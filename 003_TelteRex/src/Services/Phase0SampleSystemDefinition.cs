/*
 * Describes a sample system as a tree of plain data: a schema version, name and refrigerant at the
 * top, then connections that each carry a name, a device kind and their own device list, with
 * every list starting empty.
 */
namespace TelteRex.Services;

public sealed class Phase0SampleSystemDefinition
{
    public string SchemaVersion { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Refrigerant { get; set; } = string.Empty;

    public List<Phase0SampleConnectionDefinition> Connections { get; set; } = [];
}

/// <summary>
/// One connection entry from the Phase 0 sample-system definition.
/// </summary>
public sealed class Phase0SampleConnectionDefinition
{
    public string Name { get; set; } = string.Empty;

    public string DeviceKind { get; set; } = string.Empty;

    public List<Phase0SampleDeviceDefinition> Devices { get; set; } = [];
}
