using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>The per-machine enable bindings of one compiled assembly.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class AssemblyModuleControlPlan
{
    /// <summary>
    /// Defaults to "1.0" when the JSON omits it; unknown members anywhere in the plan fail
    /// deserialization rather than being dropped.
    /// </summary>
    public string SchemaVersion { get; set; } = "1.0";
    public List<AssemblyModuleControlBinding> Modules { get; set; } = [];
}

/// <summary>
/// How a compiled assembly presses one machine's enable input.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class AssemblyModuleControlBinding
{
    public string MachineId { get; set; } = "";

    public AssemblyEnableAuthority EnableAuthority { get; set; }

    /// <summary>
    /// Nullable: a binding may carry no enable request point.
    /// </summary>
    public string? EnableRequestPointId { get; set; }

    public Dictionary<string, string> OutOfServiceCompressors { get; set; } = new();
}

/// <summary>A point that belongs to exactly one machine (register ownership is
/// partitioned per unit, so a bare point id is not a unique address).</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class AssemblyScopedPoint
{
    /// <summary>
    /// Both ids are needed to address a point, since the same PointId can exist under several
    /// machines.
    /// </summary>
    public string MachineId { get; set; } = "";
    public string PointId { get; set; } = "";
}
