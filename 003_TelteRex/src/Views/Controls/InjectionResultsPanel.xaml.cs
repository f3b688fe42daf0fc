/*
 * Code-behind that only loads the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace TelteRex.Views.Controls
{
    public partial class InjectionResultsPanel : UserControl
    {
        public InjectionResultsPanel()
        {
            InitializeComponent();
        }
    }
}
