/*
 * Chooses a frozen brush colour for a displayed value by checking it against engineering limit
 * markers. Convert reads the value, its range minimum and maximum, and a marker collection. Each
 * marker can raise a shared severity from 0 (normal) to 3 (fault), and the highest severity
 * reached picks the brush. Unreadable input, no markers, or an empty or inverted range all fall
 * back to the normal brush.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using TelteRex.ViewModels;

namespace TelteRex.Converters;

public class LimitAwareValueBrushConverter : IMultiValueConverter
{
    /// <summary>
    /// Every instance shares these four brushes, which are ordered by severity: normal 0,
    /// near-limit 1, warning 2, fault 3.
    /// </summary>
    private static readonly Brush NormalBrush = CreateBrush(Color.FromRgb(102, 217, 239));
    private static readonly Brush NearLimitBrush = CreateBrush(Color.FromRgb(249, 168, 37));
    private static readonly Brush WarningBrush = CreateBrush(Color.FromRgb(255, 112, 67));
    private static readonly Brush FaultBrush = CreateBrush(Color.FromRgb(209, 52, 56));

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Expects the value, minimum, maximum and markers in that order; fewer than four inputs,
        // or a first three that don't read as numbers, give the normal brush.
        if (values.Length < 4 ||
            !RangeValueToWidthConverter.TryGetDouble(values[0], out var value) ||
            !RangeValueToWidthConverter.TryGetDouble(values[1], out var minimum) ||
            !RangeValueToWidthConverter.TryGetDouble(values[2], out var maximum))
        {
            return NormalBrush;
        }

        // Materialised once so the marker source is enumerated only a single time.
        var markers = GetMarkers(values[3]).ToArray();
        if (markers.Length == 0 || maximum <= minimum)
        {
            return NormalBrush;
        }

        // Keep the transition meaningful even for narrow configured bands.
        var nearBand = Math.Max((maximum - minimum) * 0.08, 0.1);
        // Worked near band: a 0 to 50 range gives 4, while a 0 to 1 range gives 0.08, so the 0.1
        // floor applies instead.
        var highestSeverity = 0;
        foreach (var marker in markers)
        {
            // Only "Fault", in any letter case, scores 3; every other severity, null included,
            // scores 2.
            var configuredSeverity = string.Equals(
                marker.Severity,
                "Fault",
                StringComparison.OrdinalIgnoreCase) ? 3 : 2;

            // A triggered marker counts at full severity whatever the current value is.
            if (marker.IsTriggered)
            {
                highestSeverity = Math.Max(highestSeverity, configuredSeverity);
                continue;
            }
            // Being equal to the marker counts as beyond it; falling markers are crossed from
            // above, every other direction from below.
            var beyondMarker = marker.Direction == Services.ThresholdDirection.Falling
                ? value <= marker.DisplayValue
                : value >= marker.DisplayValue;
            if (beyondMarker)
            {
                highestSeverity = Math.Max(highestSeverity, configuredSeverity);
                continue;
            }

            // Example: a rising marker at 80 with value 77 is 3 away, which is inside a band of 4,
            // so it counts as near.
            var approachDistance = marker.Direction == Services.ThresholdDirection.Falling
                ? value - marker.DisplayValue
                : marker.DisplayValue - value;
            if (approachDistance <= nearBand)
            {
                // Nearing a fault marker only reaches warning, and nearing any other marker
                // reaches near-limit.
                highestSeverity = Math.Max(
                    highestSeverity,
                    configuredSeverity == 3 ? 2 : 1);
            }
        }

        return highestSeverity switch
        {
            >= 3 => FaultBrush,
            2 => WarningBrush,
            1 => NearLimitBrush,
            _ => NormalBrush
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// A typed collection is used as is; an untyped one is filtered to markers; a null or
    /// non-enumerable input yields no markers.
    /// </summary>
    private static IEnumerable<EngineeringLimitMarker> GetMarkers(object value)
    {
        if (value is IEnumerable<EngineeringLimitMarker> typed)
        {
            return typed;
        }

        return value is IEnumerable enumerable
            ? enumerable.OfType<EngineeringLimitMarker>()
            : [];
    }

    /// <summary>
    /// A frozen brush can't change and can be shared across threads; freezing is skipped when the
    /// brush reports that it can't be frozen.
    /// </summary>
    private static Brush CreateBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        if (brush.CanFreeze)
        {
            brush.Freeze();
        }

        return brush;
    }
}
