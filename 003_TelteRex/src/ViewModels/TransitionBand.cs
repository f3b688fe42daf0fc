namespace TelteRex.ViewModels;

/// <summary>The shaded band between a neighbouring state's min and max boundary values.</summary>
public class TransitionBand
{
    public double TopY { get; init; }
    public double Height { get; init; }
    public bool IsEntry { get; init; }
}
