/*
 * Header control whose whole layout is declared in its XAML.
 */
using System.Windows.Controls;

namespace TelteRex.Views.Controls;

public partial class AssemblyEquipmentHeader : UserControl
{
    public AssemblyEquipmentHeader() => InitializeComponent();
}
