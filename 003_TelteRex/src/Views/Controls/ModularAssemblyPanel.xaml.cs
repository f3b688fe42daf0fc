/*
 * Scrolls the assembly view to its top on load and whenever the bound workspace raises its reuse
 * request. The subscription follows the data context while the panel is loaded and is dropped on
 * unload.
 */
using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

/// <summary>
/// Scrolls the assembly view back to its start when the workspace requests assembly reuse.
/// </summary>
public partial class ModularAssemblyPanel : UserControl
{
    private ModularSignalWorkspaceViewModel? _workspace;

    public ModularAssemblyPanel()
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
        // Unsubscribing first keeps repeated Attach calls from stacking handlers on the same or a
        // previous workspace.
        Detach();
        _workspace = DataContext as ModularSignalWorkspaceViewModel;
        if (_workspace is not null)
        {
            _workspace.AssemblyReuseRequested += ScrollToStart;
        }
    }

    private void Detach()
    {
        if (_workspace is not null)
        {
            _workspace.AssemblyReuseRequested -= ScrollToStart;
        }

        _workspace = null;
    }

    private void ScrollToStart() => AssemblyScroll.ScrollToTop();
}
