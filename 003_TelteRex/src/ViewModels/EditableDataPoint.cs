using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>One editable row of the behavior table: YValue is in display units and is written back
/// to Source in stored units.</summary>
public partial class EditableDataPoint : ObservableObject
{
    public string XLabel { get; init; } = string.Empty;
    public double Demand { get; init; }
    public double TimeInState { get; init; }
    public StateDataPoint? Source { get; init; }
    public string VariableName { get; init; } = string.Empty;

    [ObservableProperty] private double _yValue;
}
