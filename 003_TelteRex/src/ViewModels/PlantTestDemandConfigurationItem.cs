using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

/// <summary>
/// The Plant Test demand settings shown in the designer's test drawer. The designer only holds the
/// current item (VisualIntegrationDesignerViewModel.PlantTestDemand); no member is read yet.
/// </summary>
public sealed class PlantTestDemandConfigurationItem : ObservableObject
{
}
