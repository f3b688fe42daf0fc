using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>
/// One catalogued model parameter of a calibration run, with the user's selection and candidate
/// value for an explicit study.
/// </summary>
public sealed partial class AssemblyParameterItem : ObservableObject
{
    public AssemblyParameterItem(AssemblyTuningParameter source)
    {
        Source = source;
        // The candidate starts at the recorded value, so evaluating without typing reproduces it.
        _candidateValue = source.Parameter.CurrentValue.ToString(CultureInfo.CurrentCulture);
    }

    public AssemblyTuningParameter Source { get; }
    public string Module => Source.ModuleName;
    public string Name => Source.Parameter.DisplayName;
    public bool IsTunable => Source.Parameter.IsTunable;
    public double Minimum => Source.Parameter.MinimumValue;
    public double Maximum => Source.Parameter.MaximumValue;

    [ObservableProperty] private bool _selected;
    [ObservableProperty] private string _candidateValue;
}
