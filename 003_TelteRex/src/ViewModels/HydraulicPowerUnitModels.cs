/*
 * Records carrying display data for plant summary gauges and small trend series.
 */
namespace TelteRex.ViewModels;

public sealed record PlantSummaryIndicator(
    string Label,
    double Value,
    double Minimum,
    double Maximum,
    string ValueText,
    string ScaleText,
    double Target = double.NaN);

public sealed record PlantMiniTrendSeries(
    string Label,
    System.Windows.Media.PointCollection Points,
    System.Windows.Media.SolidColorBrush Brush,
    bool IsTarget = false,
    string CurrentValueText = "—")
{
    /// <summary>
    /// Shows only the current value when Label is empty, otherwise the label, a space, then the
    /// value.
    /// </summary>
    public string LegendText => string.IsNullOrEmpty(Label) ? CurrentValueText : $"{Label} {CurrentValueText}";
}
