/*
 * Immutable record describing a raw register input on a device: offset, word count, value type,
 * byte and word order, codec, optional bit index, signal type, unit and slot.
 */
using PidLab.Core;

namespace TelteRex.Models;

public sealed record CompiledReusableRawInput(
    string NodeId,
    string DisplayName,
    SystemDeviceId DeviceId,
    int RegisterOffset,
    int WordCount,
    RawRegisterValueType ValueType,
    RawByteOrder ByteOrder,
    RawWordOrder WordOrder,
    RawCodecConfiguration Codec,
    int? BitIndex,
    ReusableSignalType SignalType,
    string UnitId,
    string Dimension,
    int Slot);
