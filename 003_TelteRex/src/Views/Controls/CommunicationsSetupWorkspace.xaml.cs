/*
 * Registers the workspace with CommunicationFieldNavigation under the Communications area. It also
 * keeps the selected endpoint scrolled into view when the selection or the list's size changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TelteRex.Views.Controls;

public partial class CommunicationsSetupWorkspace : UserControl
{
    public CommunicationsSetupWorkspace()
    {
        InitializeComponent();
        CommunicationFieldNavigation.Attach(this, "Communications");
    }

    private void OnEndpointSelectionChanged(object sender, SelectionChangedEventArgs e) => BringSelectionIntoView();

    private void OnEndpointListSizeChanged(object sender, SizeChangedEventArgs e) => BringSelectionIntoView();

    /// <summary>
    /// Deferred to Loaded priority so scrolling uses the list's updated layout.
    /// </summary>
    private void BringSelectionIntoView() => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
    {
        if (ProtocolEndpointList.SelectedItem is { } selected)
            ProtocolEndpointList.ScrollIntoView(selected);
    });
}
