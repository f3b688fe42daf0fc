/*
 * Lets XAML pass a bound value through IntegrationDisplayText.Localize and repeat that conversion
 * whenever a shared revision counter changes. The extension returns a one-way MultiBinding that
 * pairs the requested path with IntegrationLanguageRevision.Value. Calling Refresh bumps the
 * counter and raises PropertyChanged, so every such binding converts its text again.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace TelteRex.Helpers;

[MarkupExtensionReturnType(typeof(object))]
public sealed class IntegrationTextExtension : MarkupExtension
{
    /// <summary>
    /// The default "." binds to the data context itself.
    /// </summary>
    public string Path { get; set; } = ".";
    public IntegrationTextExtension() { }
    public IntegrationTextExtension(string path) => Path = path;

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new MultiBinding
        {
            Mode = BindingMode.OneWay,
            Converter = DisplayConverter.Instance,
            Bindings =
            {
                new Binding(Path) { Mode = BindingMode.OneWay },
                new Binding(nameof(IntegrationLanguageRevision.Value))
                {
                    Source = IntegrationLanguageRevision.Instance,
                    Mode = BindingMode.OneWay
                }
            }
        }.ProvideValue(serviceProvider);

    private sealed class DisplayConverter : IMultiValueConverter
    {
        public static DisplayConverter Instance { get; } = new();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
            IntegrationDisplayText.Localize(values[0] == DependencyProperty.UnsetValue ? string.Empty : values[0]?.ToString());

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}

internal sealed class IntegrationLanguageRevision : INotifyPropertyChanged
{
    public static IntegrationLanguageRevision Instance { get; } = new();
    public int Value { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The converter never reads the counter's value. Only the change notification matters, because
    /// it forces each binding built above to convert again.
    /// </summary>
    public void Refresh()
    {
        Value++;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
    }
}
