/*
 * Code-behind whose constructor only loads the control's XAML markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace TelteRex.Views.Controls;

public partial class SystemSetupHeader : UserControl
{
    public SystemSetupHeader()
    {
        InitializeComponent();
    }
}
