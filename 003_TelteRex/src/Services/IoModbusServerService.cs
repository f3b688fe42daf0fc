/*
 * Adds only pass-through constructors to ModbusServerService.
 */
namespace TelteRex.Services;

public class IoModbusServerService : ModbusServerService
{
    public IoModbusServerService()
    {
    }

    public IoModbusServerService(SystemIntegrationRuntimeService integrationRuntime) : base(integrationRuntime)
    {
    }
}
