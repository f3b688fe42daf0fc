using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Derives the runtime device identity that hosts a protocol endpoint's raw table.</summary>
internal static class ProtocolProjectionAddressing
{
    public static SystemDeviceId RuntimeDeviceId(ProtocolEndpointId endpointId, RawModbusTable table)
    {
        // Every table outside the three listed ones shares the name "table", so those tables map
        // to the same device ID for an endpoint.
        string tableName = table switch
        {
            RawModbusTable.HoldingRegister => "holding",
            RawModbusTable.InputRegister => "input",
            RawModbusTable.Coil => "coil",
            _ => "table"
        };
        // An endpoint "pump1" with coils gives "protocol.pump1.coil".
        return new SystemDeviceId("protocol." + endpointId.Value + "." + tableName);
    }
}
