using System.Net;
using System.Text.Json.Serialization;
using PidLab.Core;

namespace TelteRex.Models;

/// <summary>
/// Controller-owned Ethernet endpoint which reports plant-room equipment activation.
/// </summary>
public sealed record ModuleEnableTcpEndpoint(string Address, int Port = 502, int UnitId = 1, int HoldingRegister = 40001)
{
    public static readonly SystemSignalId Signal = new("system/module/protocol-enable");

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DigitalEnableContact { get; init; }

    [JsonIgnore] public string Description => $"{Address}:{Port} · unit {UnitId} · HR {HoldingRegister}";

    /// <summary>
    /// Workbook 2.7 uses vendor-neutral DigitalInput1. A hardware edition may
    /// deliberately substitute its own enable point. Unknown or absent project
    /// contacts deny the request rather than silently resolving to another point.
    /// </summary>
    internal static string WaterEnableInput(ProjectPlantTopologyDefinition topology, ProjectWaterSystemDefinition system)
    {
        var requested = system.Confirmation?.EnableRequestPointId ?? "";
        var endpoint = topology.ProtocolEnable;
        if (endpoint is null) return requested;
        // With no contact configured, DigitalInput1 is assumed.
        var configured = endpoint.DigitalEnableContact ?? "water-loop-io/points/DigitalInput1";
        // Only an exact match that is also a DigitalInput point maps to the protocol signal;
        // anything else passes through unchanged, so a mismatch is never silently redirected.
        return requested == configured && requested.Contains("/points/DigitalInput", StringComparison.Ordinal)
            ? Signal.Value : requested;
    }

    public string? Validate()
    {
        if (!IPAddress.TryParse(Address, out var ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
            return "Enter the controller's remote IP address for Module Enable.";
        if (Port is < 1 or > 65535 || UnitId is < 0 or > 255)
            return "Module Enable needs a TCP port from 1 to 65535 and a unit ID from 0 to 255.";
        // The 4xxxx reference is offset 40001, so 40001 to 105536 covers register offsets 0 to
        // 65535.
        if (HoldingRegister is < 40001 or > 105536)
            return "Enter a holding-register reference from 40001 to 105536 (offset 0 to 65535).";
        return null;
    }
}
