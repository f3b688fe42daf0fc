using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// One timed point: the channel it arrives on, the unit, the table and offset, and whether its
/// writes or its reads are timed.
/// </summary>
public readonly record struct ModbusWriteTimingKey(
    string Channel,
    byte Unit,
    RawModbusTable Table,
    int Offset,
    ModbusTimingOperation Operation);
