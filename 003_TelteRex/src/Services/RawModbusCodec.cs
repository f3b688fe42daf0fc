/*
 * Converts between numeric values and 16-bit Modbus register words, and between raw and
 * engineering units. Decode and Encode are inverses: byte order applies within each word, and word
 * order across the two words of a 32-bit value. The engineering methods apply a codec kind on top,
 * with matching inverse formulas. It keeps no state.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Pure raw Modbus and explicit IO codec conversion.</summary>
public static class RawModbusCodec
{
    /// <summary>
    /// The two 16-bit types use one word; every other type uses two.
    /// </summary>
    public static int WordCount(RawRegisterValueType type) => type is RawRegisterValueType.Unsigned16 or RawRegisterValueType.Signed16 ? 1 : 2;

    public static double Decode(IReadOnlyList<ushort> words, RawRegisterValueType type, RawByteOrder byteOrder, RawWordOrder wordOrder)
    {
        int count = WordCount(type);
        // Words beyond the required count are ignored.
        if (words.Count < count) throw new ArgumentException($"{type} requires {count} register word(s).", nameof(words));
        var first = NormalizeByteOrder(words[0], byteOrder);
        // Signed16 reinterprets the bits, so 0xFFFF decodes to -1.
        if (count == 1) return type == RawRegisterValueType.Signed16 ? unchecked((short)first) : first;
        var second = NormalizeByteOrder(words[1], byteOrder);
        // With words 0x0001 and 0x0002, HighWordFirst gives 0x00010002 (65538); the other order
        // gives 0x00020001.
        var high = wordOrder == RawWordOrder.HighWordFirst ? first : second;
        var low = wordOrder == RawWordOrder.HighWordFirst ? second : first;
        uint combined = (uint)high << 16 | low;
        return type switch
        {
            RawRegisterValueType.Signed32 => unchecked((int)combined),
            RawRegisterValueType.Float32 => (double)BitConverter.Int32BitsToSingle(unchecked((int)combined)),
            _ => combined
        };
    }

    public static ushort[] Encode(double value, RawRegisterValueType type, RawByteOrder byteOrder, RawWordOrder wordOrder)
    {
        // Integer types check the range before rounding, so 65535.6 throws for Unsigned16. Signed
        // values keep their two's-complement bits: -1 as Signed16 becomes 0xFFFF. Float32 has no
        // range check.
        uint raw = type switch
        {
            RawRegisterValueType.Unsigned16 => value is < 0 or > ushort.MaxValue ? throw Range(type, value) : (ushort)Math.Round(value),
            RawRegisterValueType.Signed16 => value is < short.MinValue or > short.MaxValue ? throw Range(type, value) : unchecked((ushort)(short)Math.Round(value)),
            RawRegisterValueType.Unsigned32 => value is < 0 or > uint.MaxValue ? throw Range(type, value) : (uint)Math.Round(value),
            RawRegisterValueType.Signed32 => value is < int.MinValue or > int.MaxValue ? throw Range(type, value) : unchecked((uint)(int)Math.Round(value)),
            RawRegisterValueType.Float32 => unchecked((uint)BitConverter.SingleToInt32Bits((float)value)),
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };
        if (WordCount(type) == 1) return new[] { NormalizeByteOrder((ushort)raw, byteOrder) };
        var high = (ushort)(raw >> 16);
        var low = (ushort)raw;
        // The reverse of Decode's word selection, so Decode(Encode(x)) with the same orders
        // returns x for in-range integers.
        var logicalHigh = wordOrder == RawWordOrder.HighWordFirst ? high : low;
        var logicalLow = wordOrder == RawWordOrder.HighWordFirst ? low : high;
        return new[] { NormalizeByteOrder(logicalHigh, byteOrder), NormalizeByteOrder(logicalLow, byteOrder) };
    }

    /// <summary>
    /// Linear gives raw × Scale + Offset: 200 × 0.1 + 5 = 25. For Adam6217Percent, raw 0 means 100
    /// and 32768..65535 maps linearly from 0 toward 100 (49152 gives 50); any other raw throws. The
    /// temperature kind rounds raw and passes its 16-bit two's-complement pattern.
    /// </summary>
    public static double DecodeEngineering(double raw, RawCodecConfiguration codec, IoTemperatureProfile temperatureProfile = IoTemperatureProfile.LegacyPolynomial) =>
        codec.Kind switch
        {
            RawCodecKind.None => raw,
            RawCodecKind.Linear => raw * codec.Scale + codec.Offset,
            RawCodecKind.Adam6217Percent => raw == 0 ? 100 :
                raw is >= 32_768 and <= 65_535 ? (raw - 32_768) * 100 / 32_768 : throw Range(RawRegisterValueType.Unsigned16, raw),
            RawCodecKind.IoTemperaturePolynomial => IoRegisterCodec.DecodeTemperatureCelsius(unchecked((ushort)(short)Math.Round(raw)), temperatureProfile),
            _ => throw new ArgumentOutOfRangeException(nameof(codec.Kind))
        };

    /// <summary>
    /// Linear inverts the decode formula and rejects a scale within 1e-12 of zero. For
    /// Adam6217Percent, 100 gives 0 and 50 gives 49152, capped at 65535, while values outside 0–100
    /// or non-finite throw. The temperature result is cast to a signed 16-bit value.
    /// </summary>
    public static double EncodeEngineering(double engineering, RawCodecConfiguration codec, IoTemperatureProfile temperatureProfile = IoTemperatureProfile.LegacyPolynomial) =>
        codec.Kind switch
        {
            RawCodecKind.None => engineering,
            RawCodecKind.Linear => Math.Abs(codec.Scale) < 1e-12 ? throw new InvalidOperationException("Raw codec scale cannot be zero.") : (engineering - codec.Offset) / codec.Scale,
            RawCodecKind.Adam6217Percent => engineering == 100 ? 0 : double.IsFinite(engineering) && engineering >= 0 && engineering < 100 ? Math.Min(65_535, Math.Round(32_768 + engineering * 32_768 / 100)) : throw new ArgumentOutOfRangeException(nameof(engineering), "ADAM-6217 percentage must be 0–100."),
            RawCodecKind.IoTemperaturePolynomial => unchecked((short)IoRegisterCodec.EncodeTemperatureCelsius(engineering, temperatureProfile)),
            _ => throw new ArgumentOutOfRangeException(nameof(codec.Kind))
        };

    /// <summary>
    /// Big-endian words pass unchanged; any other order swaps bytes, so 0x1234 becomes 0x3412.
    /// </summary>
    private static ushort NormalizeByteOrder(ushort value, RawByteOrder order) => order == RawByteOrder.BigEndian ? value : (ushort)((value >> 8) | (value << 8));
    private static ArgumentOutOfRangeException Range(RawRegisterValueType type, double value) => new(nameof(value), value, $"Value is outside the {type} range.");
}
