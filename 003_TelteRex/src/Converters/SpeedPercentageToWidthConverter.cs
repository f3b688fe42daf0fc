/*
 * Turns a speed, two range bounds and a track width into the width of a progress fill, returning
 * 0.0 for missing, non-double, non-positive or zero-range input.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TelteRex.Converters;

/// <summary>
/// Converts speed, range, and track width to progress bar fill width.
/// </summary>
public class SpeedPercentageToWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 4) return 0.0;

        if (values[0] is not double speed ||
            values[1] is not double firstRange ||
            values[2] is not double secondRange ||
            values[3] is not double trackWidth)
        {
            return 0.0;
        }

        if (speed <= 0.0) return 0.0;

        // The bounds may come in either order and are clamped at zero, so 100 and 20 give a 20 to
        // 100 range.
        var minimum = Math.Max(0.0, Math.Min(firstRange, secondRange));
        var maximum = Math.Max(0.0, Math.Max(firstRange, secondRange));
        var range = maximum - minimum;
        if (range <= 0.0) return 0.0;

        // Speed is clamped into the range first, so 60 on a 200-wide track fills 100, and 150
        // fills the full 200.
        var boundedSpeed = Math.Max(minimum, Math.Min(maximum, speed));
        var percentage = (boundedSpeed - minimum) / range * 100.0;
        var width = percentage / 100.0 * trackWidth;

        return width;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
