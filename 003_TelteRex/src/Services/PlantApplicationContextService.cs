/*
 * Turns a plant composition into a read-only context tree of modules, channels and devices, and
 * throws InvalidDataException when identities are missing, duplicated or dangling. Module ids and
 * the plant id are checked first. Each machine's project JSON is then parsed, its channel and
 * device ids are checked, and each connection becomes a channel with an endpoint text and the
 * devices attached to it.
 */
namespace TelteRex.Services;

using TelteRex.Models;
using System.IO;

public static class PlantApplicationContextService
{
    public static PlantApplicationContext Create(PlantCompositionProject plant)
    {
        // Module ids are checked before the plant id, so a plant with both faults reports the
        // module error.
        RequireIds(plant.Machines.Select(m => m.InstanceId), "Module");
        if (string.IsNullOrWhiteSpace(plant.Id)) throw new InvalidDataException("The plant identity is missing.");
        var modules = new List<PlantModuleContext>();
        foreach (var ordinaryModule in plant.Machines)
        {
            var package = PlantCompositionService.ReadMachine(ordinaryModule.ProjectJson);
            RequireIds(package.Connections.Select(c => c.StableId), ordinaryModule.Name + " channel");
            RequireIds(package.Devices.Select(d => d.StableId), ordinaryModule.Name + " device");
            // A device whose ConnectionId matches no channel would appear under no channel below,
            // so it is rejected here.
            if (package.Devices.Any(d => !package.Connections.Any(c => c.StableId == d.ConnectionId))) throw new InvalidDataException(ordinaryModule.Name + ": a device refers to a missing channel.");
            // A connection type containing "Tcp" in any case gives "IpAddress:TcpPort"; any other
            // gives the serial port name and its baud/data/parity/stop settings. A "Compressor"
            // device kind takes priority over the profile check.
            var channels = package.Connections.Select(connection => new PlantChannelContext(connection.StableId, connection.DisplayName,
                connection.ConnectionType.Contains("Tcp", StringComparison.OrdinalIgnoreCase) ? $"{connection.IpAddress}:{connection.TcpPort}" : $"{connection.SerialPortName} · {connection.BaudRate}/{connection.DataBits}/{connection.Parity}/{connection.StopBits}",
                Array.AsReadOnly(package.Devices.Where(d => d.ConnectionId == connection.StableId).Select(d => new PlantDeviceContext(d.StableId, d.DisplayName,
                    d.DeviceKind == "Compressor" ? PlantEquipmentKind.Compressor : d.EquipmentProfileId == "quavodor.io-bridge.generic" ? PlantEquipmentKind.Io : PlantEquipmentKind.Other, d.UnitId, d.EquipmentProfileId, d.Model)).ToArray()))).ToArray();
            modules.Add(new PlantModuleContext(ordinaryModule.InstanceId, ordinaryModule.Name, ordinaryModule.Revision, ordinaryModule.ContentSha256, Array.AsReadOnly(channels)));
        }
        return new PlantApplicationContext(plant.Id, plant.Name, "", modules.AsReadOnly());
    }
    private static void RequireIds(IEnumerable<string> source, string scope)
    {
        // Comparison is ordinal, so ids differing only in case count as distinct; an empty source
        // passes.
        var ids = source.ToArray(); if (ids.Any(string.IsNullOrWhiteSpace) || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length) throw new InvalidDataException(scope + " identities must be present and unique within their owner.");
    }
}
