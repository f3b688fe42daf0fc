/*
 * Module control whose whole layout is declared in its XAML.
 */
using System.Windows.Controls;

namespace TelteRex.Views.Controls;

public partial class AssemblyModuleControlView : UserControl
{
    public AssemblyModuleControlView() => InitializeComponent();
}
