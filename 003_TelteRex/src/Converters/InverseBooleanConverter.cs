using System;
using System.Globalization;
using System.Windows.Data;

namespace TelteRex.Converters;

/// <summary>
/// Negates a boolean both ways, so the second of two radio buttons can bind the same flag.
/// </summary>
public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;
}
