/*
 * Hosts the overview page: it wires the hover, pin, pan, zoom and range events of each trend plot
 * and of the history navigator to the overview view model, and it starts and stops that model as
 * the page loads and unloads. A preview mouse-down handler on the whole window sets
 * IsTrendInteractionActive only when a press lands inside the trends card. Until then, wheel input
 * over the card is passed to the page scroll viewer. On size and layout changes, the code
 * recomputes column counts, whether phase durations are shown, and plot heights from the content
 * width and the viewport height.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TelteRex.ViewModels;

namespace TelteRex.Views;

public partial class HomePage : Page
{
    /// <summary>
    /// Defaults to false and is set only from this class.
    /// </summary>
    public static readonly DependencyProperty IsTrendInteractionActiveProperty =
        DependencyProperty.Register(nameof(IsTrendInteractionActive), typeof(bool), typeof(HomePage), new PropertyMetadata(false));

    /// <summary>
    /// The window the handlers went onto, kept so that the same instance can be detached; null
    /// while detached.
    /// </summary>
    private Window _inputWindow;

    public bool IsTrendInteractionActive
    {
        get => (bool)GetValue(IsTrendInteractionActiveProperty);
        private set => SetValue(IsTrendInteractionActiveProperty, value);
    }

    public HomePage(HomeViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Window-level hooks need the page to sit inside a window, so they are attached on Loaded
        // and not in the constructor.
        Loaded += (_, _) =>
        {
            AttachTrendInput();
            viewModel.Overview.Start();
            OverviewContent.LayoutUpdated += Overview_LayoutUpdated;
            UpdateOverviewLayout();
        };
        Unloaded += (_, _) =>
        {
            DetachTrendInput();
            OverviewContent.LayoutUpdated -= Overview_LayoutUpdated;
            viewModel.Overview.Stop();
        };
        // Hover inspects a time without pinning it. These subscriptions last as long as the page
        // and are not undone on Unloaded.
        foreach (var plot in new[] { UpperTrend, LowerTrend, PowerTrend, PidTrend })
        {
            plot.TimeHovered += seconds => viewModel.Overview.InspectHistory(seconds, pin: false);
            plot.TimePinned += seconds => viewModel.Overview.InspectHistory(seconds, pin: true);
            plot.EventSelected += viewModel.Overview.SelectEvent;
            plot.PanRequested += viewModel.Overview.PanHistory;
            plot.ZoomRequested += viewModel.Overview.ZoomHistory;
            plot.RangeRequested += viewModel.Overview.SetHistoryRange;
            plot.FullRangeRequested += () => viewModel.Overview.FullHistoryCommand.Execute(null);
        }
        HistoryNavigator.RangeRequested += viewModel.Overview.SetHistoryRange;
        HistoryNavigator.ZoomRequested += viewModel.Overview.ZoomHistory;
        HistoryNavigator.FullRangeRequested += () => viewModel.Overview.FullHistoryCommand.Execute(null);
    }

    private void AttachTrendInput()
    {
        // Detaching first avoids a second subscription if Loaded fires again.
        DetachTrendInput();
        _inputWindow = Window.GetWindow(this);
        if (_inputWindow is null) return;

        // handledEventsToo makes presses that a plot already handled still update the flag.
        _inputWindow.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(Window_PreviewMouseDown), handledEventsToo: true);
        _inputWindow.Deactivated += Window_Deactivated;
    }

    private void DetachTrendInput()
    {
        if (_inputWindow is not null)
        {
            // Delegates compare by target and method, so this new delegate removes the one added
            // earlier.
            _inputWindow.RemoveHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(Window_PreviewMouseDown));
            _inputWindow.Deactivated -= Window_Deactivated;
            _inputWindow = null;
        }
        IsTrendInteractionActive = false;
    }

    /// <summary>
    /// Losing window focus ends trend interaction, so the wheel scrolls the page again.
    /// </summary>
    private void Window_Deactivated(object sender, EventArgs e) => IsTrendInteractionActive = false;

    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e) =>
        IsTrendInteractionActive = IsInsideTrendsCard(e.OriginalSource as DependencyObject);

    /// <summary>
    /// Walks up from the pressed element: visuals and 3D visuals go to their visual parent, and
    /// content elements go to their logical parent. It returns false once the chain runs out.
    /// </summary>
    private bool IsInsideTrendsCard(DependencyObject source)
    {
        while (source is not null)
        {
            if (ReferenceEquals(source, TrendsCard)) return true;
            source = source switch
            {
                Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(source),
                _ => source is FrameworkContentElement content ? content.Parent : LogicalTreeHelper.GetParent(source),
            };
        }
        return false;
    }

    private void TrendsCard_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Once the card is active, the plots keep wheel input.
        if (IsTrendInteractionActive) return;
        // Otherwise the event is stopped and raised again on the scroll viewer with the same
        // delta, so the page scrolls.
        e.Handled = true;
        OverviewScroll.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = Mouse.MouseWheelEvent,
            Source = OverviewScroll,
        });
    }

    private void Overview_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateOverviewLayout();

    private void Overview_LayoutUpdated(object sender, EventArgs e) => UpdateOverviewLayout();

    private void UpdateOverviewLayout()
    {
        // Skipped before a view model is set or before the first measure gives a width.
        if (DataContext is not HomeViewModel viewModel || OverviewContent.ActualWidth <= 0) return;
        var width = OverviewContent.ActualWidth;
        // For example, a width of 800 gives 2 columns, and 1050 or more gives 4.
        SummaryValues.Columns = width switch { < 600 => 1, < 1050 => 2, _ => 4 };
        var phases = viewModel.Overview.PhaseItems;
        var totalPhase = phases.Sum(p => p.Duration);
        // A total of zero skips the per-phase share check.
        var proportionallyTooNarrow = totalPhase > 0 && phases.Any(p => p.Duration / totalPhase * width < 150);
        PhaseDurations.Visibility = width < 900 || proportionallyTooNarrow ? Visibility.Visible : Visibility.Collapsed;

        var plots = new[] { UpperTrend, LowerTrend, PowerTrend, PidTrend }.Where(p => p.IsVisible).ToArray();
        // Height used by everything except the visible plots, from the last measure.
        var fixedHeight = OverviewContent.DesiredSize.Height - plots.Sum(p => p.DesiredSize.Height);
        var weight = plots.Sum(p => ReferenceEquals(p, UpperTrend) ? 1.5 : 1.0);
        // The viewport height left for the plots, less 2 units of slack, and never negative.
        var available = Math.Max(0, OverviewScroll.ActualHeight - fixedHeight - 2);
        foreach (var plot in plots)
        {
            var limit = ReferenceEquals(plot, UpperTrend) ? 1400 : 1400;
            var minimum = ReferenceEquals(plot, UpperTrend) ? 190 : 140;
            // For example, with UpperTrend and PowerTrend visible the weight is 2.5, so 500
            // available gives 300 and 200, each then clamped to its minimum.
            var exactHeight = Math.Clamp(available / Math.Max(1, weight) * (ReferenceEquals(plot, UpperTrend) ? 1.5 : 1.0), minimum, limit);
            // Setting Height causes another layout pass, which calls this method again; the
            // half-unit tolerance stops that loop.
            if (Math.Abs(plot.Height - exactHeight) > 0.5) plot.Height = exactHeight;
        }
        viewModel.Overview.SetViewportWidth(width);
    }

    private void SavedRun_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click opens a run only when it lands on a list item; presses on empty space
        // find no container.
        if (DataContext is HomeViewModel viewModel && viewModel.Overview.CanOpenSavedRun
            && ItemsControl.ContainerFromElement((ListBox)sender, e.OriginalSource as DependencyObject) is ListBoxItem)
        {
            viewModel.Overview.OpenSavedRunCommand.Execute(null);
        }
    }

    private void EventHistory_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Gives a list selection the same effect as choosing the event on a plot.
        if (DataContext is HomeViewModel viewModel && ((ListBox)sender).SelectedItem is OverviewEventItem item)
            viewModel.Overview.SelectEvent(item.Event);
    }
}
