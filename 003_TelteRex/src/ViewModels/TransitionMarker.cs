namespace TelteRex.ViewModels;

/// <summary>A dashed line showing a neighbouring state's boundary value; IsEntry marks the previous
/// state (entry side), otherwise the next state (exit side).</summary>
public class TransitionMarker
{
    public double LineY { get; init; }
    public double LabelY { get; init; }
    public string Label { get; init; } = string.Empty;
    public bool IsEntry { get; init; }
}
