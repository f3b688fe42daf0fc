/*
 * Immutable records that describe compiled register inputs, operations, register outputs and
 * constants, linked only through integer slot numbers that one record fills and another reads.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public sealed record CompiledRawRegisterInput(
    string NodeId,
    string DisplayName,
    int DeviceIndex,
    SystemDeviceId DeviceId,
    RawModbusTable Table,
    int RegisterOffset,
    int WordCount,
    RawRegisterValueType ValueType,
    RawByteOrder ByteOrder,
    RawWordOrder WordOrder,
    int OutputSlot);

/// <summary>
/// InputSlots maps each named operand to a slot, and the result goes to OutputSlot.
/// </summary>
public sealed record CompiledRawOperation(
    string NodeId,
    string DisplayName,
    string Operation,
    IReadOnlyDictionary<string, int> InputSlots,
    int OutputSlot,
    IReadOnlyDictionary<string, double> Parameters,
    RawCodecConfiguration Codec);

/// <summary>
/// SourceSlot names the slot whose value this register output takes.
/// </summary>
public sealed record CompiledRawRegisterOutput(
    string NodeId,
    string DisplayName,
    int DeviceIndex,
    SystemDeviceId DeviceId,
    RawModbusTable Table,
    int RegisterOffset,
    int WordCount,
    RawRegisterValueType ValueType,
    RawByteOrder ByteOrder,
    RawWordOrder WordOrder,
    int SourceSlot,
    string OwnerId);

public sealed record CompiledRawConstant(int Slot, double Value);
