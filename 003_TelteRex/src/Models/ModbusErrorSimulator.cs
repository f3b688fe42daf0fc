/*
 * Declares the options for simulated Modbus errors: the action taken, what triggers it, which
 * requests it covers, and which connection types it applies to.
 */
namespace TelteRex.Models;

public enum ModbusErrorSimulationAction
{
    ExceptionResponse,
    DelayedResponse,
    TcpReconnect,
    ExceptionAndTcpReconnect
}

public enum ModbusErrorSimulationTriggerMode
{
    NextRequest,
    RequestCount,
    Continuous
}

public enum ModbusErrorSimulationScope
{
    AllRequests,
    ReadsOnly,
    WritesOnly
}

public enum ModbusErrorSimulationConnectionApplicability
{
    Common,
    Rtu,
    Tcp
}
