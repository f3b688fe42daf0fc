/*
 * Code-behind that only sets the injected accounts view model as the page's DataContext.
 */
using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views;

public partial class AccountsPage : Page
{
    public AccountsPage(AccountsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
