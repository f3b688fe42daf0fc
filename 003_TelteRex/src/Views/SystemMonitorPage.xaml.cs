/*
 * Code-behind for a monitoring page that binds the given view model, handles navigation, shows or
 * hides a view-controls panel, passes a clicked signal to the view model, and lets either of two
 * plot rows fill the page. The maximize state lives in _maximized along with the row heights saved
 * before the first maximize, so restoring brings back the layout the rows had before.
 */
using System.Windows;
using System.Windows.Controls;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace TelteRex.Views
{
    public partial class SystemMonitorPage : Page
    {
        private readonly INavigationService _navigation;
        private readonly SystemIntegrationViewModel? _integration;
        private GridLength _upperHeight = new(1, GridUnitType.Star);
        private GridLength _lowerHeight = new(1, GridUnitType.Star);
        /// <summary>
        /// 0 means both plots shown, 1 means only the upper plot is shown, 2 means only the lower
        /// plot is shown.
        /// </summary>
        private int _maximized;

        public SystemMonitorPage(SystemMonitorViewModel viewModel,
                                 INavigationService? navigation = null,
                                 SystemIntegrationViewModel integration = null!)
        {
            InitializeComponent();
            DataContext = viewModel;
            _navigation = navigation!;
            _integration = integration;
        }

        private void OpenHome_Click(object sender, RoutedEventArgs e) =>
            _navigation?.NavigateTo<HomePage>();

        private void OpenPlantTest_Click(object sender, RoutedEventArgs e)
        {
            if (_integration == null) return;
            // If the active view cannot be moved to "Plant", the plant test workspace is opened
            // instead; either way the page then navigates to the integration page.
            if (!_integration.NavigateActiveModular("Plant"))
                _integration.OpenPlantTestWorkspaceCommand.Execute(null);
            _navigation?.NavigateTo<SystemIntegrationPage>();
        }

        private void ToggleViewControls_Click(object sender, RoutedEventArgs e)
        {
            ViewControls.Visibility = ViewControls.IsVisible ? Visibility.Collapsed : Visibility.Visible;
            // The chevron glyph is swapped so it matches the panel's new state.
            ViewControlsChevron.Text = ViewControls.Visibility == Visibility.Visible ? "\uE70E" : "\uE70D";
        }

        private void SelectSignal_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored unless the page has its expected view model and the clicked
            // element is bound to a signal.
            if (DataContext is not SystemMonitorViewModel vm ||
                sender is not FrameworkElement { DataContext: MonitorWorkspaceSignal signal })
                return;
            // A Plot value of 1 selects the upper plot and any other value selects the lower one,
            // before the signal is chosen and the scale panel is expanded.
            vm.SelectWorkspacePlotCommand.Execute(signal.Plot == 1 ? vm.UpperPlot : vm.LowerPlot);
            vm.WorkspaceSelectedSignal = signal;
            vm.WorkspaceScaleExpanded = true;
        }

        private void MaximizePlot_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must be a boxed int naming the plot to maximize, 1 or 2.
            if (sender is not FrameworkElement { Tag: int target }) return;
            // Heights are saved only when leaving the normal layout, so switching straight from
            // one maximized plot to the other keeps the original heights.
            if (_maximized == 0)
            {
                _upperHeight = UpperRow.Height;
                _lowerHeight = LowerRow.Height;
            }
            // Clicking the maximized plot again restores it: with _maximized 1, target 1 gives 0,
            // while target 2 gives 2.
            _maximized = _maximized == target ? 0 : target;
            UpperRow.Height = _maximized == 2 ? new GridLength(0)
                : _maximized == 1 ? new GridLength(1, GridUnitType.Star) : _upperHeight;
            LowerRow.Height = _maximized == 1 ? new GridLength(0)
                : _maximized == 2 ? new GridLength(1, GridUnitType.Star) : _lowerHeight;
            UpperContent.Visibility = _maximized == 2 ? Visibility.Collapsed : Visibility.Visible;
            LowerContent.Visibility = _maximized == 1 ? Visibility.Collapsed : Visibility.Visible;
            PlotDivider.Visibility = _maximized == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The 8-pixel divider row exists only in the normal two-plot layout.
            DividerRow.Height = new GridLength(_maximized == 0 ? 8 : 0);
        }
    }
}
