namespace TelteRex.ViewModels;

/// <summary>One axis tick label placed at a canvas position.</summary>
public class ChartAxisLabel
{
    public string Text { get; init; } = string.Empty;
    public double X { get; init; }
    public double Y { get; init; }
}
