namespace TelteRex.Models;

/// <summary>
/// One assembly-owned operational role. Its data type follows its unit:
/// "boolean" and "count" map to their own types, anything else is analog.
/// </summary>
public sealed record AssemblyControlSignalDefinition(
    string Role,
    string DisplayName,
    AssemblyControlSignalScope Scope,
    AssemblyControlSignalDirection Direction,
    string UnitId,
    string Description)
{
    /// <summary>
    /// Matching is exact and case-sensitive: "Boolean" or "counts" fall to FloatingPoint, as does
    /// an empty UnitId.
    /// </summary>
    public SystemPointDataType DataType => UnitId switch
    {
        "boolean" => SystemPointDataType.Boolean,
        "count" => SystemPointDataType.UnsignedInteger,
        _ => SystemPointDataType.FloatingPoint,
    };
}
