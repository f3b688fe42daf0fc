/*
 * Refreshes the workspace view model's operation state once per second while loaded, and once
 * immediately on load before the first tick.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

/// <summary>
/// Refreshes live states while the diagram is loaded.
/// </summary>
public partial class ModularOperatingPlant : UserControl
{
    private readonly DispatcherTimer _refresh;

    public ModularOperatingPlant()
    {
        InitializeComponent();
        _refresh = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => (DataContext as ModularSignalWorkspaceViewModel)?.RefreshOperation(), Dispatcher);
        // This constructor overload starts the timer, so it is stopped here until Loaded.
        _refresh.Stop();
        Loaded += (_, _) =>
        {
            (DataContext as ModularSignalWorkspaceViewModel)?.RefreshOperation();
            _refresh.Start();
        };
        Unloaded += (_, _) => _refresh.Stop();
    }
}
