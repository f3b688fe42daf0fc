namespace TelteRex.ViewModels;

/// <summary>One plotted sample: X/Y are the canvas position of its 10 px dot, DataX/DataY the values.</summary>
public class ChartDataPoint
{
    public double X { get; init; }
    public double Y { get; init; }
    public double DataX { get; init; }
    public double DataY { get; init; }
    public string Tooltip { get; init; } = string.Empty;
}
