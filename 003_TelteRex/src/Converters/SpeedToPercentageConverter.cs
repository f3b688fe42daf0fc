/*
 * Turns a speed and two range bounds into a fill percentage from 0 to 100, returning 0.0 when
 * inputs are missing, not boxed doubles, the speed isn't positive or the range is empty.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TelteRex.Converters;

/// <summary>
/// Converts speed and range to a fill percentage.
/// </summary>
public class SpeedToPercentageConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 3) return 0.0;

        if (values[0] is not double speed ||
            values[1] is not double firstRange ||
            values[2] is not double secondRange)
        {
            return 0.0;
        }

        if (speed <= 0.0) return 0.0;

        var minimum = Math.Max(0.0, Math.Min(firstRange, secondRange));
        var maximum = Math.Max(0.0, Math.Max(firstRange, secondRange));
        var range = maximum - minimum;
        if (range <= 0.0) return 0.0;

        // With bounds 100 and 20 and speed 60, this gives (60 − 20) / 80 × 100 = 50.
        var boundedSpeed = Math.Max(minimum, Math.Min(maximum, speed));
        return (boundedSpeed - minimum) / range * 100.0;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
