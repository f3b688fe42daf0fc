/*
 * Dialog that shows a message built from the given communication resource issues. Its maximum size
 * is the work area minus 32 px, but never below 240×180, and its button simply closes it.
 */
using System.Collections.Generic;
using System.Windows;
using TelteRex.Services;

namespace TelteRex.Views;

public partial class CommunicationResourceDialog : Window
{
    public CommunicationResourceDialog(IReadOnlyList<CommunicationResourceIssue> issues)
    {
        InitializeComponent();
        MessageText.Text = CommunicationResourceNotification.Message(issues);
        MaxWidth = Math.Max(240, SystemParameters.WorkArea.Width - 32);
        MaxHeight = Math.Max(180, SystemParameters.WorkArea.Height - 32);
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();
}
