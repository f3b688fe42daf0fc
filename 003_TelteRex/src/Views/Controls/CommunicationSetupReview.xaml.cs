/*
 * Loads the control's XAML-defined content and has no other logic.
 */
using System.Windows.Controls;

namespace TelteRex.Views.Controls;

public partial class CommunicationSetupReview : UserControl
{
    public CommunicationSetupReview()
    {
        InitializeComponent();
    }
}
