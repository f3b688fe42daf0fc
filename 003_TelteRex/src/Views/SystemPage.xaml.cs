/*
 * Code-behind that loads the page's XAML and binds it to the supplied view model.
 */
using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views
{
    public partial class SystemPage : Page
    {
        public SystemPage(SystemViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
