using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public partial class PlantTestWorkspaceViewModel : ObservableObject
{
    private sealed partial record PlantTestCursorSeries;
}
