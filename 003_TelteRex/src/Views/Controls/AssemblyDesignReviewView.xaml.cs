using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

public partial class AssemblyDesignReviewView : UserControl
{
    public AssemblyDesignReviewView() => InitializeComponent();

    /// <summary>
    /// Bring the parameter that drives the finding into view.
    /// </summary>
    private void OnFindingClick(object sender, RoutedEventArgs e)
    {
        // Only buttons whose data context is a finding row react.
        if (sender is Button { DataContext: AssemblyDesignFindingRow row })
        {
            // Deferred until the layout pass that follows this click.
            Dispatcher.InvokeAsync(() =>
            {
                // The view may have been hidden between the click and the deferred call.
                if (!IsVisible)
                    return;
                // The pass input is only targeted while the hydraulic panel is showing; otherwise
                // nothing is scrolled.
                if (row.Field == "EngineeringSetup"
                    && HydraulicPanel.IsVisible)
                {
                    PassInput.BringIntoView();
                    PassInput.Focus();
                }
                else if (row.Field == "Basis.FlowKgPerSecond"
                         || row.Field == "Basis.EnteringCelsius")
                {
                    // The matching value lives in the proposal editor;
                    // scroll to it while it is open, otherwise to the
                    // status line.
                    if (ProposalEditor.IsExpanded)
                        ProposalEditor.BringIntoView(
                            new Rect(0, 0, ProposalEditor.ActualWidth, 60));
                    else
                        FindingStatus.BringIntoView();
                }
                else
                {
                    FindingStatus.BringIntoView();
                }
            }, DispatcherPriority.Loaded);
        }
    }
}
