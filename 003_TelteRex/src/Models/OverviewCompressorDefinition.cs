/*
 * Immutable compressor description with optional labels set through init-only properties.
 */
namespace TelteRex.Models;

public sealed record OverviewCompressorDefinition(
    int Number,
    int Circuit,
    string DeviceId,
    string Model,
    string Refrigerant)
{
    public string MachineLabel { get; init; } = "";
    public string ModuleId { get; init; } = "";
    /// <summary>
    /// Null means unset, whereas the string labels default to empty.
    /// </summary>
    public int? LocalCircuit { get; init; }
}
