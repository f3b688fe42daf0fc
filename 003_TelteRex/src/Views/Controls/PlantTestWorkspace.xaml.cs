/*
 * Code-behind for a WPF control that fits the plant test workspace layout to its width and drives
 * three trend charts that scroll side by side in step. Size handlers move header tools, switch the
 * summary card column count and fold the run pane into a single column below 950 px. Wheel, drag,
 * key and scrollbar input write zoom and start-second values into the view model.
 * QueueTrendViewport then merges those requests into one dispatcher pass that sets plot size and
 * one horizontal offset on every trend viewer and on the external scrollbar. A hover cursor draws
 * a vertical line with value labels that avoid each other, and view model handlers are attached
 * only while the control is loaded.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

public partial class PlantTestWorkspace : UserControl
{
    public PlantTestWorkspace()
    {
        InitializeComponent();
        // Handlers are attached on Loaded and detached on Unloaded. On a DataContext change the
        // old view model's handlers are dropped, and new ones are attached right away only if the
        // control is already loaded; otherwise the next Loaded attaches them. Size changes
        // re-place the hover cursor and the header tools.
        Loaded += (_, _) => SubscribeToTrendUpdates();
        Unloaded += (_, _) => UnsubscribeFromTrendUpdates();
        DataContextChanged += (_, _) =>
        {
            UnsubscribeFromTrendUpdates();
            if (IsLoaded) SubscribeToTrendUpdates();
        };
        SizeChanged += (_, _) =>
        {
            RefreshTrendCursor();
            ApplySharedHeaderLayout();
        };
    }

    private void ApplySharedHeaderLayout()
    {
        // Returns early if the named header elements are not yet available.
        if (SharedHeaderTools is null || TestToolActions is null) return;
        // Below 1120 px the tools drop to row 1, span both columns, gain an 8 px top gap and align
        // left. At or above it they sit in row 0, column 1, aligned right.
        var narrow = ActualWidth < 1120;
        Grid.SetRow(SharedHeaderTools, narrow ? 1 : 0);
        Grid.SetColumn(SharedHeaderTools, narrow ? 0 : 1);
        Grid.SetColumnSpan(SharedHeaderTools, narrow ? 2 : 1);
        SharedHeaderTools.Margin = new Thickness(0, narrow ? 8 : 0, 0, 0);
        Grid.SetColumnSpan(TestPlanIdentity, narrow ? 2 : 1);
        Grid.SetRow(TestToolActions, narrow ? 1 : 0);
        Grid.SetColumn(TestToolActions, narrow ? 0 : 1);
        Grid.SetColumnSpan(TestToolActions, narrow ? 2 : 1);
        TestToolActions.Margin = new Thickness(0, narrow ? 8 : 0, 0, 0);
        TestToolActions.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
    }

    /// <summary>
    /// _showRunDetails is the wide-layout details toggle. _runDetailsWidth is the details column
    /// width restored when details are shown again, starting at 440.
    /// </summary>
    private bool _showRunDetails = true;
    private double _runDetailsWidth = 440;

    private void OnRunPaneSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyRunPaneLayout();
        QueueTrendViewport();
    }

    private void OnAssemblyScenariosClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PlantTestWorkspaceViewModel vm) return;
        // Selects stage 0, then defers BringIntoView to Loaded priority so it runs after the stage
        // change has been laid out.
        vm.SelectedStageIndex = 0;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => AssemblyScenarios.BringIntoView());
    }

    private void OnRunTrendLayoutChanged(object sender, SizeChangedEventArgs e) => QueueTrendViewport();

    private void OnSummaryCardsSizeChanged(object sender, SizeChangedEventArgs e)
        => RunSummaryCards.Columns = e.NewSize.Width < 1100 ? 2 : 4;

    /// <summary>
    /// _compactRunLayout stays null until the first layout pass, so the first ApplyRunPaneLayout
    /// call never matches it and always runs. _compactShowProcess picks whether process or trends
    /// fills the single compact pane.
    /// </summary>
    private bool? _compactRunLayout;
    private bool _compactShowProcess = true;

    private void OnCompactPaneClick(object sender, RoutedEventArgs e)
    {
        // In compact mode the button swaps between process and trends. In wide mode it toggles the
        // details pane, first saving the current details width (at least 340) so it can be
        // restored later.
        if (_compactRunLayout == true)
            _compactShowProcess = !_compactShowProcess;
        else
        {
            if (_showRunDetails) _runDetailsWidth = Math.Max(340, RunProcessColumn.ActualWidth);
            _showRunDetails = !_showRunDetails;
        }
        // force is needed because the compact/wide state has not changed, so an unforced call
        // would return early.
        ApplyRunPaneLayout(force: true);
        QueueTrendViewport();
    }

    private void ApplyRunPaneLayout(bool force = false)
    {
        if (RunPaneGrid is null || RunProcessHost is null) return;
        var compact = RunPaneGrid.ActualWidth < 950d;
        // Unless forced, the method only reapplies when the pane crosses the 950 px threshold, so
        // resizing within one mode leaves the column widths as they are.
        if (!force && _compactRunLayout == compact) return;
        _compactRunLayout = compact;
        // Compact mode shows one pane at a time, driven by _compactShowProcess. Wide mode uses
        // _showRunDetails and gives the details column _runDetailsWidth next to a 6 px splitter
        // column.
        var detailsVisible = compact ? _compactShowProcess : _showRunDetails;
        CompactPaneButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        // The wide button appears only when details are hidden in wide mode, so it is the way to
        // bring them back.
        WideDetailsButton.Visibility = compact || detailsVisible ? Visibility.Collapsed : Visibility.Visible;
        // Resource references keep the button text tied to the string resources by key, rather
        // than copying the text once.
        CompactPaneButton.SetResourceReference(ContentProperty, detailsVisible
            ? nameof(TelteRex.Resources.Strings.PlantTest_HideRunDetails)
            : nameof(TelteRex.Resources.Strings.PlantTest_ShowRunDetails));
        WideDetailsButton.SetResourceReference(ContentProperty, detailsVisible
            ? nameof(TelteRex.Resources.Strings.PlantTest_HideRunDetails)
            : nameof(TelteRex.Resources.Strings.PlantTest_ShowRunDetails));
        RunPaneSplitter.Visibility = compact || !detailsVisible ? Visibility.Collapsed : Visibility.Visible;
        RunSplitterColumn.Width = new GridLength(compact || !detailsVisible ? 0 : 6);
        RunTrendsColumn.MinWidth = compact ? 0d : 340d;
        RunProcessColumn.MinWidth = compact || !detailsVisible ? 0d : 340d;
        RunTrendsColumn.Width = new GridLength(1, GridUnitType.Star);
        RunProcessColumn.Width = compact || !detailsVisible ? new GridLength(0) : new GridLength(_runDetailsWidth);
        // In compact mode the process host moves into column 0 alongside the trends host, and
        // visibility decides which of the two shows.
        Grid.SetColumn(RunProcessHost, compact ? 0 : 2);
        RunProcessHost.Visibility = detailsVisible ? Visibility.Visible : Visibility.Collapsed;
        RunTrendsHost.Visibility = compact && _compactShowProcess ? Visibility.Collapsed : Visibility.Visible;
        // The trend scrollbar follows the trends host visibility.
        TrendHistoryScrollBar.Visibility = RunTrendsHost.Visibility;
    }

    private void OnTrendHeaderSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (TrendHeaderTools is null) return;
        // Below 680 px of header width the trend tools stack under the title in row 1.
        var stack = e.NewSize.Width < 680d;
        Grid.SetRow(TrendHeaderTools, stack ? 1 : 0);
        Grid.SetColumn(TrendHeaderTools, stack ? 0 : 1);
        Grid.SetColumnSpan(TrendHeaderTools, stack ? 2 : 1);
        TrendHeaderTools.Margin = stack ? new Thickness(0, 6, 0, 0) : new Thickness(8, 0, 0, 0);
    }

    private void OnTrendVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Runs only when the trends become visible. An active view model is put back into live
        // following before the viewport is recomputed.
        if (!RunTrendsHost.IsVisible || DataContext is not PlantTestWorkspaceViewModel vm) return;
        if (vm.IsActive)
            vm.ReturnTrendLiveCommand.Execute(null);
        QueueTrendViewport();
    }

    /// <summary>
    /// Set while a viewport pass is pending, so any number of requests in one dispatcher cycle
    /// produce a single pass.
    /// </summary>
    private bool _trendViewportQueued;

    private void QueueTrendViewport()
    {
        // Requests are dropped before the control is loaded. The flag is cleared at the start of
        // the deferred work so later changes can queue again.
        if (_trendViewportQueued || !IsLoaded) return;
        _trendViewportQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            _trendViewportQueued = false;
            if (!IsLoaded || !RunTrendsHost.IsVisible || DataContext is not PlantTestWorkspaceViewModel vm) return;
            // Suppresses the ScrollChanged and scrollbar ValueChanged handlers while this pass
            // scrolls in code, so it does not re-queue itself.
            _synchronizingTrendScroll = true;
            try
            {
                // The first UpdateLayout refreshes DesiredSize and ViewportHeight. Content height
                // minus the three chart heights gives the non-plot height (headers and margins).
                // Example: viewport 700, content 900 and charts 200+200+200 give non-plot 300, so
                // the plot height becomes 400.
                UpdateLayout();
                var chartHeights = vm.TemperatureChartHeight + vm.LoadChartHeight + vm.MonitorChartHeight;
                var nonPlotHeight = Math.Max(0, RunTrendsContent.DesiredSize.Height - chartHeights);
                vm.SetTrendPlotHeight(RunTrendsHost.ViewportHeight - nonPlotHeight);
                vm.SetTrendViewportWidth(TrendHistoryViewer.ViewportWidth);
                // Plot height and viewport width change the chart widths, so layout runs again
                // before ScrollableWidth is read.
                UpdateLayout();
                var maximum = TrendHistoryViewer.ScrollableWidth;
                // Live following pins the offset to the right end. Otherwise the offset is (start
                // − first) seconds × px/s, clamped. Example: start 130, first 100, 4 px/s gives
                // 120 px.
                var offset = vm.TrendFollowingLive
                    ? maximum
                    : Math.Clamp((vm.TrendViewStartSeconds - vm.TrendFirstSeconds) * vm.TrendPixelsPerSecond, 0, maximum);
                // Writes back the start time from the clamped offset so the view model matches
                // what is shown.
                vm.TrendViewStartSeconds = vm.TrendFirstSeconds + offset / vm.TrendPixelsPerSecond;
                foreach (var viewer in GetTrendHistoryViewers())
                    if (Math.Abs(viewer.HorizontalOffset - offset) > 0.5) viewer.ScrollToHorizontalOffset(offset);
                TrendHistoryScrollBar.Maximum = maximum;
                TrendHistoryScrollBar.ViewportSize = TrendHistoryViewer.ViewportWidth;
                // A page step is 80% of the viewport, with a minimum of 60 px.
                TrendHistoryScrollBar.LargeChange = Math.Max(60, TrendHistoryViewer.ViewportWidth * 0.8);
                TrendHistoryScrollBar.Value = offset;
                // The visible range label uses the times at the left and right viewport edges.
                TrendVisibleTime.Text = vm.GetTrendCursorTime(offset) + " – " + vm.GetTrendCursorTime(offset + TrendHistoryViewer.ViewportWidth);
            }
            finally { _synchronizingTrendScroll = false; }
            RefreshTrendCursor();
        });
    }

    private void OnTrendMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (DataContext is not PlantTestWorkspaceViewModel vm) return;
        // The anchor is the pointer x within the viewport, and anchorSeconds is the time under it
        // before the zoom changes.
        var anchor = Math.Clamp(e.GetPosition(TrendHistoryViewer).X, 0, TrendHistoryViewer.ViewportWidth);
        var anchorSeconds = vm.TrendFirstSeconds + (TrendHistoryViewer.HorizontalOffset + anchor) / vm.TrendPixelsPerSecond;
        // Wheel up adds log10(0.8) ≈ −0.097 and wheel down adds log10(1.25) ≈ +0.097, so one step
        // each way cancels out.
        vm.TrendZoom += Math.Log10(e.Delta > 0 ? 0.8 : 1.25);
        if (!vm.TrendFollowingLive)
            vm.TrendViewStartSeconds = anchorSeconds - anchor / vm.TrendPixelsPerSecond;
        QueueTrendViewport();
        e.Handled = true;
    }

    /// <summary>
    /// _trendDragStart is null unless a drag is active. _trendDragOffset is the viewer offset when
    /// the button was pressed.
    /// </summary>
    private Point? _trendDragStart;
    private double _trendDragOffset;
    private bool _synchronizingTrendScroll;
    private bool _synchronizingEvidenceScroll;
    private ScrollViewer? _evidenceSamplesViewer;
    private FrameworkElement? _cursorSurface;
    private PlantTestWorkspaceViewModel? _cursorViewModel;

    private void OnTrendMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement surface) return;
        // Focus routes later key presses to OnTrendKeyDown, and capture keeps move events arriving
        // after the pointer leaves the surface.
        surface.Focus();
        _trendDragStart = e.GetPosition(TrendHistoryViewer);
        _trendDragOffset = TrendHistoryViewer.HorizontalOffset;
        surface.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Returns true while a drag is in progress so the caller skips hover-cursor drawing. Moves
    /// under 3 px are a dead zone that reports a drag but does not scroll.
    /// </summary>
    private bool HandleTrendDrag(FrameworkElement surface, MouseEventArgs e)
    {
        if (!_trendDragStart.HasValue || e.LeftButton != MouseButtonState.Pressed || DataContext is not PlantTestWorkspaceViewModel vm)
            return false;
        var delta = _trendDragStart.Value.X - e.GetPosition(TrendHistoryViewer).X;
        if (Math.Abs(delta) < 3) return true;
        // Dragging left gives a positive delta and moves toward later times. Ending within 1 px of
        // the right end turns live following back on.
        var value = Math.Clamp(_trendDragOffset + delta, 0, TrendHistoryViewer.ScrollableWidth);
        vm.TrendFollowingLive = value >= TrendHistoryViewer.ScrollableWidth - 1;
        vm.TrendViewStartSeconds = vm.TrendFirstSeconds + value / vm.TrendPixelsPerSecond;
        QueueTrendViewport();
        return true;
    }

    private void OnTrendMouseUp(object sender, MouseButtonEventArgs e)
    {
        _trendDragStart = null;
        if (sender is FrameworkElement surface) surface.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Clears the drag if capture is taken away before the button is released.
    /// </summary>
    private void OnTrendLostCapture(object sender, MouseEventArgs e) => _trendDragStart = null;

    private void OnTrendKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not PlantTestWorkspaceViewModel vm) return;
        // Home returns to live. Plus and minus use the same zoom steps as the wheel. The arrow
        // keys leave live mode and shift the view by 10% of the window. Other keys return without
        // marking the event handled.
        switch (e.Key)
        {
            case Key.Home:
                vm.ReturnTrendLiveCommand.Execute(null);
                break;
            case Key.Add:
            case Key.OemPlus:
                vm.TrendZoom += Math.Log10(0.8);
                break;
            case Key.Subtract:
            case Key.OemMinus:
                vm.TrendZoom += Math.Log10(1.25);
                break;
            case Key.Left:
            case Key.Right:
                vm.TrendFollowingLive = false;
                vm.TrendViewStartSeconds += vm.TrendWindowSeconds * (e.Key == Key.Left ? -0.1 : 0.1);
                break;
            default:
                return;
        }
        QueueTrendViewport();
        e.Handled = true;
    }

    private void SubscribeToTrendUpdates()
    {
        // Unsubscribing first keeps a repeated Loaded from attaching handlers twice. The view
        // model is stored so handlers are later removed from that same instance even after
        // DataContext has changed.
        UnsubscribeFromTrendUpdates();
        _cursorViewModel = DataContext as PlantTestWorkspaceViewModel;
        if (_cursorViewModel is not null)
        {
            _cursorViewModel.TrendDataUpdated += OnTrendDataUpdated;
            _cursorViewModel.PropertyChanged += OnPlanPresentationChanged;
            if (_cursorViewModel.IsActive)
                _cursorViewModel.ReturnTrendLiveCommand.Execute(null);
        }
        ApplyPlanColumnVisibility();
        QueueTrendViewport();
    }

    private void UnsubscribeFromTrendUpdates()
    {
        if (_cursorViewModel is not null)
        {
            _cursorViewModel.TrendDataUpdated -= OnTrendDataUpdated;
            _cursorViewModel.PropertyChanged -= OnPlanPresentationChanged;
        }
        _cursorViewModel = null;
        _cursorSurface = null;
        // Also hides the cursor, since the remembered surface has been cleared.
        SetTrendCursorVisibility(Visibility.Collapsed);
    }

    private void OnTrendDataUpdated(object? sender, EventArgs e)
    {
        QueueTrendViewport();
        RefreshTrendCursor();
    }

    private void OnPlanPresentationChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the BuildingEnabled property affects the column layout.
        if (e.PropertyName == nameof(PlantTestWorkspaceViewModel.BuildingEnabled)) ApplyPlanColumnVisibility();
    }

    private void OnPhaseDetailsChanged(object sender, RoutedEventArgs e) => ApplyPlanColumnVisibility();

    private void ApplyPlanColumnVisibility()
    {
        // Returns early if the columns are not yet created. The other-chillers start and end
        // columns show only when building is enabled, and the phase id and notes columns only when
        // ShowPhaseDetails is checked.
        if (PhaseIdColumn is null || OtherChillersStartColumn is null || PhaseNotesColumn is null) return;
        var buildingEnabled = (DataContext as PlantTestWorkspaceViewModel)?.BuildingEnabled == true;
        OtherChillersStartColumn.Visibility = OtherChillersEndColumn.Visibility =
            buildingEnabled ? Visibility.Visible : Visibility.Collapsed;
        PhaseNotesColumn.Visibility = PhaseIdColumn.Visibility = ShowPhaseDetails.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void RefreshTrendCursor()
    {
        // After data or size changes, redraws the cursor at the current mouse position if the
        // pointer is still over the last hovered surface.
        if (_cursorSurface is { IsMouseOver: true } surface)
            SetTrendCursorPosition(Math.Clamp(Mouse.GetPosition(surface).X, 0, surface.ActualWidth));
    }

    private void OnPlanPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Scrolls by the raw wheel delta in pixels. Handling the tunnelling preview event keeps
        // child controls from consuming the wheel.
        if (sender is not ScrollViewer viewer || e.Delta == 0) return;
        viewer.ScrollToVerticalOffset(Math.Clamp(viewer.VerticalOffset - e.Delta, 0, viewer.ScrollableHeight));
        e.Handled = true;
    }

    private void OnTrendHistoryScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Scrolls started by the user queue a pass. Scrolls made by the viewport pass itself are
        // ignored.
        if (!_synchronizingTrendScroll) QueueTrendViewport();
    }

    private void OnTrendHistoryScrollBarValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_synchronizingTrendScroll || DataContext is not PlantTestWorkspaceViewModel vm) return;
        // Reaching within 1 px of the maximum re-enables live following.
        vm.TrendFollowingLive = e.NewValue >= TrendHistoryScrollBar.Maximum - 1;
        vm.TrendViewStartSeconds = vm.TrendFirstSeconds + e.NewValue / vm.TrendPixelsPerSecond;
        QueueTrendViewport();
    }

    /// <summary>
    /// These three viewers are the ones kept at one horizontal offset.
    /// </summary>
    private ScrollViewer[] GetTrendHistoryViewers() => [TrendHistoryViewer, LoadTrendViewer, PowerTrendViewer];

    private void OnTrendSurfaceMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement surface) return;
        // An active drag takes priority over moving the cursor.
        if (HandleTrendDrag(surface, e)) return;
        var x = Math.Clamp(e.GetPosition(surface).X, 0, surface.ActualWidth);
        _cursorSurface = surface;
        SetTrendCursorPosition(x);
    }

    private void OnTrendSurfaceMouseLeave(object sender, MouseEventArgs e)
    {
        _cursorSurface = null;
        SetTrendCursorVisibility(Visibility.Collapsed);
    }

    /// <summary>
    /// The x value is in surface coordinates, which are the same as scrolled content coordinates.
    /// The line, time label and per-chart values all use it.
    /// </summary>
    private void SetTrendCursorPosition(double x)
    {
        SetTrendCursorVisibility(Visibility.Visible);
        foreach (var cursor in new[] { TemperatureTrendCursor, LoadTrendCursor, PowerTrendCursor })
        {
            cursor.X1 = x;
            cursor.X2 = x;
        }

        if (DataContext is PlantTestWorkspaceViewModel vm)
            TrendCursorText.Text = vm.GetTrendCursorTime(x);
        TrendCursorLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var labelWidth = Math.Max(TrendCursorLabel.DesiredSize.Width, 48d);
        Canvas.SetLeft(TrendCursorLabel, CursorLabelLeft(x, labelWidth, TrendHistoryViewer));
        var values = (DataContext as PlantTestWorkspaceViewModel)?.GetTrendCursorValues(x)
            ?? Array.Empty<PlantTestTrendCursorValue>();
        // The temperature chart reserves the time label's area, assumed to sit at top 5, so value
        // labels are not placed over it.
        DrawCursorValues(TemperatureCursorValues, TemperatureTrendSurface, TrendHistoryViewer,
            values.Where(value => value.Chart == PlantTestTrendChart.Temperature),
            x, new Rect(Canvas.GetLeft(TrendCursorLabel), 5, labelWidth, TrendCursorLabel.DesiredSize.Height));
        DrawCursorValues(LoadCursorValues, LoadTrendSurface, LoadTrendViewer,
            values.Where(value => value.Chart == PlantTestTrendChart.Load), x);
        DrawCursorValues(PowerCursorValues, PowerTrendSurface, PowerTrendViewer,
            values.Where(value => value.Chart == PlantTestTrendChart.Power), x);
    }

    /// <summary>
    /// Puts the label 8 px right of x, or flips it to the left when that would pass the visible
    /// right edge, then clamps it inside the viewport with 2 px margins. Example: offset 100,
    /// viewport 500, width 60 and x 560 give right bound 538; 568 is past it, so the label goes to
    /// 492.
    /// </summary>
    private static double CursorLabelLeft(double x, double width, ScrollViewer viewer)
    {
        var visibleLeft = viewer.HorizontalOffset + 2;
        var visibleRight = Math.Max(visibleLeft, viewer.HorizontalOffset + viewer.ViewportWidth - width - 2);
        var rightSide = x + 8;
        var leftSide = x - width - 8;
        return Math.Clamp(rightSide <= visibleRight ? rightSide : leftSide, visibleLeft, visibleRight);
    }

    private static void DrawCursorValues(Canvas overlay, FrameworkElement surface, ScrollViewer viewer,
        IEnumerable<PlantTestTrendCursorValue> values, double x, Rect? reserved = null)
    {
        // Border labels are reused across calls. Extra ones are removed, missing ones are created,
        // and values are sorted by Y so placement runs from top to bottom.
        var items = values.OrderBy(value => value.Y).ToArray();
        while (overlay.Children.Count > items.Length)
            overlay.Children.RemoveAt(overlay.Children.Count - 1);
        static bool Overlaps(Rect candidate, IEnumerable<Rect> occupied) => occupied.Any(candidate.IntersectsWith);
        var occupiedRects = new List<Rect>();
        if (reserved.HasValue) occupiedRects.Add(reserved.Value);

        for (var i = 0; i < items.Length; i++)
        {
            if (i == overlay.Children.Count)
            {
                var newLabel = new Border
                {
                    Padding = new Thickness(4, 1, 4, 1),
                    CornerRadius = new CornerRadius(3),
                    Child = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold }
                };
                newLabel.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
                overlay.Children.Add(newLabel);
            }
            var label = (Border)overlay.Children[i]!;
            var text = (TextBlock)label.Child!;
            text.Text = items[i].Text;
            text.Foreground = items[i].Brush;
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var labelSize = label.DesiredSize;
            var left = CursorLabelLeft(x, labelSize.Width, viewer);
            var chartBottom = Math.Max(2, surface.ActualHeight - labelSize.Height - 2);
            // The first candidate sits 3 px above the value's Y, clamped to 2 px inside the chart
            // height.
            var top = Math.Clamp(items[i].Y - labelSize.Height - 3, 2, chartBottom);
            var rect = new Rect(left, top, labelSize.Width, labelSize.Height);
            var placed = false;
            const double horizontalStep = 6;
            const double verticalStep = 3;
            // Horizontal candidates alternate right and left in label width + 6 steps using
            // integer division: columns 1, 2, 3, 4 give +1, −1, +2, −2 steps. Candidates outside
            // the viewport are skipped.
            for (var column = 0; column <= items.Length * 2 && !placed; column++)
            {
                var offsetX = column == 0 ? 0 : (column + 1) / 2 * (labelSize.Width + horizontalStep) * (column % 2 == 1 ? 1 : -1);
                var candidateLeft = left + offsetX;
                if (candidateLeft < viewer.HorizontalOffset + 2 || candidateLeft + labelSize.Width > viewer.HorizontalOffset + viewer.ViewportWidth - 2) continue;
                for (var attempt = 0; attempt <= items.Length * 2 && !placed; attempt++)
                {
                    // Vertical attempts alternate up then down. With height 16, attempts 1, 2, 3
                    // give −19, +19, −38.
                    var offset = attempt == 0 ? 0 : (attempt + 1) / 2 * (labelSize.Height + verticalStep) * (attempt % 2 == 1 ? -1 : 1);
                    var candidate = new Rect(candidateLeft, Math.Clamp(top + offset, 2, chartBottom), labelSize.Width, labelSize.Height);
                    var occupancy = candidate;
                    // The overlap test uses a copy inflated by 2×1 px to keep a gap between
                    // labels. If no candidate fits, the label stays at its first position even if
                    // it overlaps.
                    occupancy.Inflate(2, 1);
                    if (Overlaps(occupancy, occupiedRects)) continue;
                    rect = candidate;
                    placed = true;
                }
            }
            Canvas.SetLeft(label, rect.Left);
            Canvas.SetTop(label, rect.Top);
            occupiedRects.Add(rect);
        }
    }

    private void SetTrendCursorVisibility(Visibility visibility)
    {
        TemperatureTrendCursor.Visibility = visibility;
        LoadTrendCursor.Visibility = visibility;
        PowerTrendCursor.Visibility = visibility;
        TrendCursorLabel.Visibility = visibility;
        TemperatureCursorValues.Visibility = visibility;
        LoadCursorValues.Visibility = visibility;
        PowerCursorValues.Visibility = visibility;
    }

    private void OnEvidenceSamplesGridLoaded(object sender, RoutedEventArgs e)
    {
        if (_evidenceSamplesViewer is not null) _evidenceSamplesViewer.ScrollChanged -= OnEvidenceSamplesScrollChanged;
        EvidenceSamplesGrid.ApplyTemplate();
        // ApplyTemplate makes sure the template parts exist. The DataGrid's scroll viewer is
        // looked up by part name, falling back to the first ScrollViewer in its visual tree. Any
        // previous viewer is detached first so a reload does not double the handler.
        _evidenceSamplesViewer = EvidenceSamplesGrid.Template.FindName("DG_ScrollViewer", EvidenceSamplesGrid) as ScrollViewer
            ?? FindVisualChild<ScrollViewer>(EvidenceSamplesGrid);
        if (_evidenceSamplesViewer is not null) _evidenceSamplesViewer.ScrollChanged += OnEvidenceSamplesScrollChanged;
        UpdateEvidenceSamplesScrollBar();
    }

    private void OnEvidenceSamplesGridUnloaded(object sender, RoutedEventArgs e)
    {
        if (_evidenceSamplesViewer is not null) _evidenceSamplesViewer.ScrollChanged -= OnEvidenceSamplesScrollChanged;
        _evidenceSamplesViewer = null;
    }

    private void OnEvidenceSamplesGridSizeChanged(object sender, SizeChangedEventArgs e) => UpdateEvidenceSamplesScrollBar();

    private void OnEvidenceSamplesScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateEvidenceSamplesScrollBar();

    private void UpdateEvidenceSamplesScrollBar()
    {
        // Copies the viewer's horizontal range into the separate scrollbar, keeping the value
        // within Maximum. The flag stops the scrollbar's ValueChanged from scrolling the viewer
        // back.
        if (_evidenceSamplesViewer is null || EvidenceSamplesScrollBar is null || _synchronizingEvidenceScroll) return;
        _synchronizingEvidenceScroll = true;
        try
        {
            EvidenceSamplesScrollBar.Maximum = _evidenceSamplesViewer.ScrollableWidth;
            EvidenceSamplesScrollBar.ViewportSize = _evidenceSamplesViewer.ViewportWidth;
            EvidenceSamplesScrollBar.LargeChange = Math.Max(60, _evidenceSamplesViewer.ViewportWidth * 0.8);
            EvidenceSamplesScrollBar.Value = Math.Min(_evidenceSamplesViewer.HorizontalOffset, EvidenceSamplesScrollBar.Maximum);
        }
        finally { _synchronizingEvidenceScroll = false; }
    }

    private void OnEvidenceSamplesScrollBarValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Scrollbar moves drive the viewer. The flag blocks the ScrollChanged update that this
        // scroll raises.
        if (_synchronizingEvidenceScroll || _evidenceSamplesViewer is null) return;
        _synchronizingEvidenceScroll = true;
        try { _evidenceSamplesViewer.ScrollToHorizontalOffset(e.NewValue); }
        finally { _synchronizingEvidenceScroll = false; }
    }

    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first search: a match anywhere under one child is returned before the next sibling
        // is checked. Returns null when nothing matches.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            var nested = FindVisualChild<T>(child);
            if (nested is not null) return nested;
        }
        return null;
    }
}
