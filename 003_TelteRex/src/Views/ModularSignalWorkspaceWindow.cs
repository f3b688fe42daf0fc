/*
 * Window hosting a modular project workspace for its view model; closing is cancelled unless the
 * view model confirms discarding.
 */
using System.Windows;
using TelteRex.ViewModels;

namespace TelteRex.Views;

public partial class ModularSignalWorkspaceWindow : Window
{
    public TelteRex.Views.Controls.ModularProjectWorkspace Workspace => WorkspaceView;

    public ModularSignalWorkspaceWindow(ModularSignalWorkspaceViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Closing += (_, args) =>
        {
            if (!viewModel.ConfirmDiscard()) args.Cancel = true;
        };
        // Closed fires only when Closing was not cancelled, so the test ends just once, after the
        // window is really gone.
        Closed += (_, _) => viewModel.CloseTest();
    }
}
