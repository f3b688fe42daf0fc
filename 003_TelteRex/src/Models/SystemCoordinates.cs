/*
 * Describes connections, the devices on a connection and the points on a device as immutable
 * records. Each device holds its connection's id and each point holds its device's id, which links
 * them into a hierarchy. A Modbus binding gives a point's register address, encoding and optional
 * bit index.
 */
namespace TelteRex.Models;

public sealed record SystemConnectionDefinition(
    SystemConnectionId Id,
    string DisplayName,
    string Transport);

public sealed record SystemDeviceDefinition(
    SystemDeviceId Id,
    SystemConnectionId ConnectionId,
    string DisplayName,
    string DeviceKind,
    string Model,
    byte? UnitId = null,
    EquipmentProfileReference? EquipmentProfile = null);

public sealed record SystemPointDefinition(
    SystemPointId Id,
    SystemDeviceId DeviceId,
    string LocalPointId,
    string DisplayName,
    SystemPointCategory Category,
    SystemPointDataType DataType,
    EngineeringUnitDefinition EngineeringUnit,
    SystemPointAccess Access,
    string? Description = null);

internal sealed record ModbusPointBinding(
    int RegisterAddress,
    string Encoding,
    int? BitIndex = null);
