using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

/// <summary>
/// Shows "—" in place of a readout while any of the properties it binds
/// is listed as unavailable; otherwise defers to the original binding.
/// </summary>
internal sealed class AssemblyEquipmentReadout : IMultiValueConverter
{
    private readonly string[] _properties;
    private readonly IMultiValueConverter? _original;
    private readonly object? _parameter;

    private AssemblyEquipmentReadout(
        string[] properties,
        IMultiValueConverter? original = null,
        object? parameter = null)
    {
        _properties = properties;
        _original = original;
        _parameter = parameter;
    }

    internal static void Attach(TextBlock text)
    {
        var existing = BindingOperations.GetBindingBase(
            text, TextBlock.TextProperty);
        // A binding this converter already wraps is left as it is, so Attach can be called more
        // than once.
        if (existing is MultiBinding { Converter: AssemblyEquipmentReadout })
            return;

        // Only bindings with a path against the data context are rebuilt;
        // anything declaring its own source, element or relative source
        // stays untouched.
        Binding[]? readouts = existing is Binding single ? [single]
            : (existing as MultiBinding)
                ?.Bindings.OfType<Binding>().ToArray();
        // Nothing is changed when there is no binding, or when any binding has no path or uses its
        // own source.
        if (readouts == null || readouts.Length == 0
            || readouts.Any(b =>
                b.Path == null || b.Source != null
                || b.RelativeSource != null
                || !string.IsNullOrEmpty(b.ElementName)))
            return;

        var original = existing as MultiBinding;
        var binding = new MultiBinding
        {
            Mode = BindingMode.OneWay,
            StringFormat = existing!.StringFormat,
            Converter = new AssemblyEquipmentReadout(
                readouts
                    .Select(b => b.Path.Path.Replace("Display", ""))
                    .ToArray(),
                original?.Converter, original?.ConverterParameter)
        };
        foreach (var readout in readouts)
            binding.Bindings.Add(readout);
        // The unavailable set is added last, which Convert depends on.
        binding.Bindings.Add(new Binding(
            nameof(CompressorInstanceViewModel.AssemblyUnavailable))
        {
            Mode = BindingMode.OneWay
        });
        text.SetBinding(TextBlock.TextProperty, binding);
    }

    public object Convert(object[] values, Type targetType,
        object parameter, CultureInfo culture)
    {
        // The unavailable property set is the last value; the readouts
        // come before it.
        if (values.LastOrDefault() is IReadOnlySet<string> names
            && _properties.Any(names.Contains))
            return "—";
        // Without a wrapped converter the first readout value is shown as it is; the StringFormat
        // carried over still applies to it.
        return _original?.Convert(
            values.Take(values.Length - 1).ToArray(), targetType,
            _parameter, culture) ?? values[0];
    }

    public object[] ConvertBack(object value, Type[] targetTypes,
        object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
