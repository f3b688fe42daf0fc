namespace TelteRex.ViewModels;

/// <summary>
/// One limit line drawn across a chart strip, in the strip's pixel space.
/// </summary>
public sealed class ChartLimitLineVm
{
    public string Severity { get; init; } = string.Empty;
    public double Y { get; init; }
    public double PlotWidth { get; init; }
    public double PanelHeight { get; init; }
    public double LabelTop { get; init; }
    public string Label { get; init; } = string.Empty;
    public bool IsTriggered { get; init; }
    public bool IsVisible { get; init; }
}
