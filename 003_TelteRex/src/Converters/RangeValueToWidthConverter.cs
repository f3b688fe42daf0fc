using System;

namespace TelteRex.Converters;

/// <summary>
/// Number reading shared by the range converters.
/// </summary>
public static class RangeValueToWidthConverter
{
    /// <summary>
    /// Reads a finite number from any boxed numeric type; anything else (null, text, NaN,
    /// infinity) is rejected.
    /// </summary>
    public static bool TryGetDouble(object? input, out double value)
    {
        value = input switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            decimal m => (double)m,
            _ => double.NaN
        };
        return double.IsFinite(value);
    }
}
