/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

public partial class BehaviorDshTuningPanel:UserControl
{
    public BehaviorDshTuningPanel() => InitializeComponent();
}
