/*
 * Pairs an alert definition with the Modbus register location of one of its limits.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public readonly record struct LimitRegisterBinding(
    AlertDefinition Definition,
    bool IsAlarmLimit,
    int ModbusAddress,
    int RegisterOffset);
