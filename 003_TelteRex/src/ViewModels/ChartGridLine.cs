namespace TelteRex.ViewModels;

/// <summary>One chart grid line in canvas coordinates.</summary>
public class ChartGridLine
{
    public double X1 { get; init; }
    public double Y1 { get; init; }
    public double X2 { get; init; }
    public double Y2 { get; init; }
}
