// Stand-in for the outside FluentModbus library: the function and exception codes the program names.
namespace FluentModbus;

public enum ModbusFunctionCode : byte
{
    ReadCoils = 0x01,
    ReadDiscreteInputs = 0x02,
    ReadHoldingRegisters = 0x03,
    ReadInputRegisters = 0x04,
    WriteSingleCoil = 0x05,
    WriteSingleRegister = 0x06,
    ReadExceptionStatus = 0x07,
    WriteMultipleCoils = 0x0F,
    WriteMultipleRegisters = 0x10,
    ReadFileRecord = 0x14,
    WriteFileRecord = 0x15,
    MaskWriteRegister = 0x16,
    ReadWriteMultipleRegisters = 0x17,
    ReadFifoQueue = 0x18
}

/// <summary>
/// OK means no exception: the request is answered normally.
/// </summary>
public enum ModbusExceptionCode : byte
{
    OK = 0x00,
    IllegalFunction = 0x01,
    IllegalDataAddress = 0x02,
    IllegalDataValue = 0x03,
    ServerDeviceFailure = 0x04,
    Acknowledge = 0x05,
    ServerDeviceBusy = 0x06,
    MemoryParityError = 0x08,
    GatewayPathUnavailable = 0x0A,
    GatewayTargetFailedToRespond = 0x0B
}

/// <summary>
/// The byte order of the values a client reads and writes; registers travel big-endian.
/// </summary>
public enum ModbusEndianness
{
    BigEndian
}

/// <summary>
/// Thrown by the client when the server answers a request with an exception reply.
/// </summary>
public sealed class ModbusException(ModbusExceptionCode exceptionCode)
    : Exception($"The server answered with Modbus exception 0x{(byte)exceptionCode:X2} ({exceptionCode}).");
