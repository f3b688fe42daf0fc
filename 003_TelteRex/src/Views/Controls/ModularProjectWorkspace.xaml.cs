/*
 * Holds a multi-value tab visibility converter and a workspace control that refreshes runtime
 * values each second while loaded and running.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

public sealed class ModularWorkflowTabVisibility : IMultiValueConverter
{
    /// <summary>
    /// Reads five bindings by position. Non-bool entries count as false, and values[0] and
    /// values[1] match when their strings are equal, including when both are null.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var active = values[3] is bool runtimeActive && runtimeActive;
        // A fixed runtime tab depends only on values[3]; any other tab shows if active, editing
        // details or matching.
        if (values[4] is bool fixedRuntimeTab && fixedRuntimeTab)
        {
            return active ? Visibility.Visible : Visibility.Collapsed;
        }

        var current = active || values[2] is bool editDetails && editDetails || values[0]?.ToString() == values[1]?.ToString();
        return current ? Visibility.Visible : Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Refreshes runtime values while a session is running.
/// </summary>
public partial class ModularProjectWorkspace : UserControl
{
    private readonly DispatcherTimer _refresh;

    public ModularProjectWorkspace()
    {
        InitializeComponent();
        _refresh = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
        {
            if (DataContext is ModularSignalWorkspaceViewModel workspace && workspace.Session.IsRunning)
            {
                workspace.RefreshRuntime();
            }
        }, Dispatcher);
        // The constructor overload starts the timer; it runs only between Loaded and Unloaded.
        _refresh.Stop();
        Loaded += (_, _) => _refresh.Start();
        Unloaded += (_, _) => _refresh.Stop();
    }
}
