/*
 * Hosts the privacy page and binds the injected view model as its data context.
 */
using System.Windows;
using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views;

public partial class PrivacyPage : Page
{
    public PrivacyPage(PrivacyViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
