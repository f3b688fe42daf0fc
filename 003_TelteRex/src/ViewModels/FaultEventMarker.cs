using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

/// <summary>One fault-bit event on a FAULT or POWER_INTERRUPTING chart. TimeX (seconds in state)
/// is what is saved; CanvasX is where the marker is drawn and dragged.</summary>
public partial class FaultEventMarker : ObservableObject
{
    [ObservableProperty] private string _bitName = string.Empty;
    [ObservableProperty] private double _timeX;
    [ObservableProperty] private double _canvasX;
}
