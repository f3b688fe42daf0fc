using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public partial class PlantTestAnalysisViewModel : ObservableObject
{
}
