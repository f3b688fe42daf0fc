/*
 * Scrolls the lifecycle guidance view to its top on load and whenever the bound workspace raises
 * its readiness request. The subscription follows the data context while the panel is loaded and
 * is dropped on unload.
 */
using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

/// <summary>
/// Returns lifecycle guidance to its top when the workspace requests readiness.
/// </summary>
public partial class ModularReadinessPanel : UserControl
{
    private ModularSignalWorkspaceViewModel? _workspace;

    public ModularReadinessPanel()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            Attach();
            ScrollToStart();
        };
        Unloaded += (_, _) => Detach();
        DataContextChanged += (_, _) =>
        {
            // Before load, the Loaded handler does the attaching instead.
            if (IsLoaded)
            {
                Attach();
            }
        };
    }

    private void Attach()
    {
        // Unsubscribing first keeps repeated Attach calls from stacking handlers on one workspace.
        Detach();
        _workspace = DataContext as ModularSignalWorkspaceViewModel;
        if (_workspace is not null)
        {
            _workspace.ReadinessRequested += ScrollToStart;
        }
    }

    private void Detach()
    {
        if (_workspace is not null)
        {
            _workspace.ReadinessRequested -= ScrollToStart;
        }

        _workspace = null;
    }

    private void ScrollToStart() => LifecycleScroll.ScrollToTop();
}
