/*
 * Value converter that shows an element only on one composer page.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TelteRex.Views.Controls;

public sealed class PlantComposerPageVisibility : IValueConverter
{
	/// <summary>
	/// Visible only for an int equal to the parameter parsed as an int. Any other case collapses.
	/// </summary>
	public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
		value is int page && int.TryParse(parameter?.ToString(), out var expected) && page == expected
			? Visibility.Visible
			: Visibility.Collapsed;

	public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
		Binding.DoNothing;
}
