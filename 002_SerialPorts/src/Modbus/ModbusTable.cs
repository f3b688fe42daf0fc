namespace SerialPorts.Modbus;

/// <summary>The four Modbus data tables a <see cref="RegisterBank"/> holds.</summary>
public enum ModbusTable
{
    Coils,
    DiscreteInputs,
    InputRegisters,
    HoldingRegisters,
}
