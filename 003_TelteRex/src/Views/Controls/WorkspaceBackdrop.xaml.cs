using System.Windows.Controls;

namespace TelteRex.Views.Controls;

/// <summary>
/// Standardized workspace backdrop, placed behind a page's foreground content.
/// </summary>
public partial class WorkspaceBackdrop : UserControl
{
    /// <summary>
    /// Layout comes entirely from the matching XAML; the control has no properties of its own.
    /// </summary>
    public WorkspaceBackdrop()
    {
        InitializeComponent();
    }
}
