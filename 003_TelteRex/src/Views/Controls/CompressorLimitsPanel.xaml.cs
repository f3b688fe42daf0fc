/*
 * Displays the limits panel, with a code-behind that only loads its markup.
 */
using System.Windows.Controls;

namespace TelteRex.Views.Controls;

public partial class CompressorLimitsPanel : UserControl
{
    public CompressorLimitsPanel() => InitializeComponent();
}
