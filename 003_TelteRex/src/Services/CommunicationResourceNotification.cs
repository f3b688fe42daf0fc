/*
 * Shows communication resource issues in a modal dialog on the WPF UI thread, and builds the same
 * issues as plain text with a fixed closing hint.
 */
using System.Windows;
using System.Windows.Threading;
using TelteRex.Views;

namespace TelteRex.Services;

/// <summary>Presents actionable communication prerequisite failures without changing protocol contracts.</summary>
public static class CommunicationResourceNotification
{
    public static string Message(IReadOnlyList<CommunicationResourceIssue> issues)
        => string.Join("\n\n", issues) + "\n\nUpdate the connection settings and check resources again. No network adapter settings were changed.";

    public static void Show(IReadOnlyList<CommunicationResourceIssue> issues)
    {
        // Does nothing when there are no issues or no WPF Application object exists.
        if (issues.Count == 0 || Application.Current is not { } app) return;
        void present()
        {
            var dialog = new CommunicationResourceDialog(issues);
            // Prefers the active window as owner and falls back to the main window. If that owner
            // is not visible, the dialog is centered on the screen instead.
            var owner = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;
            if (owner is not null && owner.IsVisible) dialog.Owner = owner;
            else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowDialog();
        }
        // Dispatcher.Invoke blocks the calling thread until the modal dialog closes.
        if (app.Dispatcher.CheckAccess()) present();
        else app.Dispatcher.Invoke(present);
    }
}
