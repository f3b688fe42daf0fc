using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views;

/// <summary>
/// Page bound to the system view model.
/// </summary>
public partial class MathModelPage : Page
{
    /// <summary>
    /// Initializes a new instance of the MathModelPage class.
    /// </summary>
    public MathModelPage(SystemViewModel viewModel)
    {
        // The view model comes from the caller; the page does not create or dispose it.
        InitializeComponent();
        DataContext = viewModel;
    }
}
