/*
 * Converts between engineering values and 16-bit holding-register words, choosing the conversion
 * by an encoding name. Decode maps a raw word to a double, Encode maps back, and WriteMask gives
 * the bits a write may change. Unknown encodings pass the number through unchanged. Encode rounds
 * and clamps to 0..65535, and for "Bit" it merges into `existingRaw` so the other bits survive.
 */
using System;
using System.Numerics;
using NCalc;

namespace TelteRex.Services;

/// <summary>
/// Converts between engineering values and holding-register words for named points.
/// </summary>
internal static class NamedPointRegisterCodec
{
    private const double AtmosphericPsi = 14.6959;
    private const double PsiToKpa = 6.894757;
    /// <summary>
    /// Linear input scale, raw = value × 6.6631 + 166.51: 50 encodes to 499.665, rounded to 500;
    /// 500 decodes to about 50.05, clamped to 0..100.
    /// </summary>
    private const double IoAnalogInputSlope = 6.6631;
    private const double IoAnalogInputIntercept = 166.51;
    /// <summary>
    /// 920 raw counts equal 100 %, so 460 decodes to 50.
    /// </summary>
    private const double IoAnalogOutputScale = 920;

    /// <summary>
    /// Bit index defaults to 0 and is clamped to 0..15. The pressure case treats raw as kPa
    /// absolute × 10 and returns gauge psi: 1013 gives 101.3 / 6.894757 ≈ 14.69, minus 14.6959,
    /// which is about 0.
    /// </summary>
    public static double Decode(ushort raw, string encoding, int? bitIndex, IoTemperatureProfile profile = IoTemperatureProfile.LegacyPolynomial) => encoding switch
    {
        "Bit" => (raw & (1 << Math.Clamp(bitIndex ?? 0, 0, 15))) != 0 ? 1 : 0,
        "CelsiusToRawPolynomial" => IoRegisterCodec.DecodeTemperatureCelsius(raw, profile),
        "EngineeringToRawLinear" => Math.Clamp((raw - IoAnalogInputIntercept) / IoAnalogInputSlope, 0, 100),
        "PercentToRaw920" => Math.Clamp(raw * 100.0 / IoAnalogOutputScale, 0, 100),
        "ScaledBy10" => raw / 10.0,
        "ScaledBy100" => raw / 100.0,
        "ScaledBy1000" => raw / 1000.0,
        "PressurePsiToKpaAbsoluteTimes10" => raw / 10.0 / PsiToKpa - AtmosphericPsi,
        "TemperatureCelsiusToKelvinTimes10" => raw / 10.0 - 273.15,
        "TemperatureCelsiusTimes10" => raw / 10.0,
        _ => raw
    };

    /// <summary>
    /// For "Bit", any value whose magnitude exceeds 1e-7 sets the bit, so 0.5 sets it and 0 clears
    /// it.
    /// </summary>
    public static ushort Encode(double engineeringValue, string encoding, int? bitIndex, ushort existingRaw, IoTemperatureProfile profile = IoTemperatureProfile.LegacyPolynomial) => encoding switch
    {
        "Bit" => ComposeBit(existingRaw, bitIndex ?? 0, Math.Abs(engineeringValue) > 1E-7),
        "CelsiusToRawPolynomial" => IoRegisterCodec.EncodeTemperatureCelsius(engineeringValue, profile),
        "EngineeringToRawLinear" => ClampWord(engineeringValue * IoAnalogInputSlope + IoAnalogInputIntercept),
        "PercentToRaw920" => ClampWord(engineeringValue * IoAnalogOutputScale / 100.0),
        "ScaledBy10" => ClampWord(engineeringValue * 10),
        "ScaledBy100" => ClampWord(engineeringValue * 100),
        "ScaledBy1000" => ClampWord(engineeringValue * 1000),
        "PressurePsiToKpaAbsoluteTimes10" => ClampWord((engineeringValue + AtmosphericPsi) * PsiToKpa * 10),
        "TemperatureCelsiusToKelvinTimes10" => ClampWord((engineeringValue + 273.15) * 10),
        "TemperatureCelsiusTimes10" => ClampWord(engineeringValue * 10),
        _ => ClampWord(engineeringValue)
    };

    /// <summary>
    /// "Bit" writes touch only the selected bit; every other encoding owns the whole word.
    /// </summary>
    public static ushort WriteMask(string encoding, int? bitIndex)
        => string.Equals(encoding, "Bit", StringComparison.Ordinal)
            ? (ushort)(1 << Math.Clamp(bitIndex ?? 0, 0, 15))
            : (ushort)0xFFFF;

    private static ushort ComposeBit(ushort existing, int bitIndex, bool state)
    {
        var mask = (ushort)(1 << Math.Clamp(bitIndex, 0, 15));
        return state ? (ushort)(existing | mask) : (ushort)(existing & ~mask);
    }

    /// <summary>
    /// Math.Round rounds halves to even by default, so 2.5 gives 2; negative results clamp to 0.
    /// </summary>
    private static ushort ClampWord(double value) => (ushort)Math.Clamp(Math.Round(value), 0, 65535);

}
