/*
 * Code-behind for a control that only loads its markup when constructed.
 */
using System.Windows.Controls;

namespace TelteRex.Views.Controls;

public partial class ModularRunTrends : UserControl
{
    public ModularRunTrends()
    {
        InitializeComponent();
    }
}
