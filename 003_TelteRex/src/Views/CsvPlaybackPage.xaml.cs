/*
 * Builds the page's markup and binds it to the system view model it is given.
 */
using TelteRex.ViewModels;
using System.Windows.Controls;

namespace TelteRex.Views;

public partial class CsvPlaybackPage : Page
{
    public CsvPlaybackPage(SystemViewModel viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;
    }
}
