using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

/// <summary>One draggable anchor of the behavior-curve spline: data coordinates plus the canvas
/// position they project to. A fixed anchor keeps its X and moves only vertically.</summary>
public partial class AnchorPoint : ObservableObject
{
    [ObservableProperty] private double _dataX;
    [ObservableProperty] private double _dataY;
    [ObservableProperty] private double _cx;
    [ObservableProperty] private double _cy;
    [ObservableProperty] private bool _isFixed;
}
