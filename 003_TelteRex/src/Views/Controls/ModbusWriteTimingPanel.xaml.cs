/*
 * Code-behind for a control whose only work is loading its markup.
 */
using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

public partial class ModbusWriteTimingPanel : UserControl
{
    public ModbusWriteTimingPanel()
    {
        InitializeComponent();
    }
}
