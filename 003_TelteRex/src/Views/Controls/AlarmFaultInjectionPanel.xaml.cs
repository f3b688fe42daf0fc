using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TelteRex.Views.Controls;

public partial class AlarmFaultInjectionPanel : UserControl
{
    /// <summary>
    /// Every time the panel becomes visible, move keyboard focus to its
    /// first focusable element.
    /// </summary>
    public AlarmFaultInjectionPanel()
    {
        InitializeComponent();
        IsVisibleChanged += (_, _) =>
        {
            // Focus moves only once the panel is shown and on the dispatcher, because an element
            // can't take focus until it's visible and laid out.
            if (IsVisible)
                Dispatcher.BeginInvoke(() =>
                {
                    // Checked again because the panel may be hidden before the queued call runs.
                    if (IsVisible)
                        MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                }, DispatcherPriority.Input);
        };
    }
}
