/*
 * Bundles connection, device, point definition, state and Modbus binding tables with a version
 * number into one record, so they are passed around as a single value.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TelteRex.Models;
namespace TelteRex.Services
{
    /// <summary>
    /// Only the outer maps are typed read-only; PointIdsByDevice holds mutable inner Dictionary
    /// instances.
    /// </summary>
    internal sealed record SystemPointRegistryCatalogSnapshot(
        IReadOnlyDictionary<SystemConnectionId, SystemConnectionDefinition> Connections,
        IReadOnlyDictionary<SystemDeviceId, SystemDeviceDefinition> Devices,
        IReadOnlyDictionary<SystemPointId, SystemPointDefinition> Definitions,
        IReadOnlyDictionary<SystemPointId, SystemPointState> States,
        IReadOnlyDictionary<SystemPointId, ModbusPointBinding> ModbusBindings,
        IReadOnlyDictionary<SystemDeviceId, Dictionary<string, SystemPointId>> PointIdsByDevice,
        long SystemVersion);
}
