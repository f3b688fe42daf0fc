/*
 * Code-behind for a WPF page that turns page size, wheel and mouse input into calls on two view
 * models reached through the DataContext. Page height sets the behavior trend chart's canvas
 * height. In focus mode it also queues fit passes that resize the canvas until the page's content
 * fits its viewport. A version counter lets only the latest queued pass act. Presses, drags and
 * right-clicks on the chart canvas pick the nearest limit line, anchor or event marker and move or
 * remove it; drag state lives in the _drag* fields between MouseLeftButtonDown and
 * MouseLeftButtonUp. A separate CSV overlay canvas has its own drag for selecting a region.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelteRex.ViewModels;

namespace TelteRex.Views;

public partial class TrainedModelPage : Page
{
    /// <summary>
    /// Below this grid width the CSV trend list column is collapsed to zero; at or above it the
    /// column is 340 wide.
    /// </summary>
    private const double CsvTrendListCollapseWidth = 1180d;
    /// <summary>
    /// Normal-mode canvas height range; growth from tall viewports is added to the base and capped
    /// at the max.
    /// </summary>
    private const double BehaviorTrendBaseCanvasHeight = 320d;
    private const double BehaviorTrendMaxCanvasHeight = 520d;
    /// <summary>
    /// Focus-mode canvas height range used to clamp the first estimate of viewport height minus
    /// BehaviorTrendFocusReservedHeight.
    /// </summary>
    private const double BehaviorTrendFocusMinCanvasHeight = 240d;
    private const double BehaviorTrendFocusMaxCanvasHeight = 720d;
    /// <summary>
    /// Only viewport height above 860 adds height, at 0.55 per pixel: a 1000 high viewport gives
    /// 320 + 140 * 0.55 = 397, and 1300 gives 562, clamped to 520.
    /// </summary>
    private const double BehaviorTrendGrowthViewportHeight = 860d;
    private const double BehaviorTrendHeightGrowthRatio = 0.55d;
    /// <summary>
    /// Focus estimate: a 900 high viewport gives 900 - 390 = 510; 500 gives 110, raised to 240.
    /// </summary>
    private const double BehaviorTrendFocusReservedHeight = 390d;
    /// <summary>
    /// Pixels left free below the content when fitting focus mode, so the fit targets an extent
    /// just under the viewport.
    /// </summary>
    private const double BehaviorTrendFocusViewportSafetyMargin = 2d;
    /// <summary>
    /// Pixel tolerance passed to FindLimitLineAt for grabbing a limit line.
    /// </summary>
    private const double LimitLineHitTolerance = 7d;
    /// <summary>
    /// Kept so the PropertyChanged handler is removed from the same instance it was added to, even
    /// after the DataContext changes.
    /// </summary>
    private TrainingDataVisualizerViewModel? _subscribedVisualizer;
    /// <summary>
    /// Each queued fit captures the value current when it was scheduled and runs only if it still
    /// matches; any later increment (a new schedule, a normal-mode resize, unload) turns earlier
    /// queued fits into no-ops.
    /// </summary>
    private int _behaviorTrendFocusFitVersion;
    /// <summary>
    /// MouseLeftButtonDown sets at most one of these per press; MouseMove checks them in a fixed
    /// order and MouseLeftButtonUp clears them.
    /// </summary>
    private AnchorPoint? _dragAnchor;
    private FaultEventMarker? _dragFaultEvent;
    private StatusEventMarker? _dragStatusEvent;
    private VtCapacityStatusMarker? _dragVtCapacityEvent;
    private LimitLine? _dragLimitLine;
    /// <summary>
    /// True from a left press on the CSV overlay canvas until button release or mouse leave;
    /// MouseMove ignores the canvas while false.
    /// </summary>
    private bool _isCsvRegionDrag;

    public TrainedModelPage(SystemViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Subscription and first sizing wait for Loaded; size changes afterwards keep the canvas
        // height in step with the page.
        Loaded += TrainedModelPage_Loaded;
        Unloaded += TrainedModelPage_Unloaded;
        SizeChanged += TrainedModelPage_SizeChanged;
    }

    /// <summary>
    /// Navigation runs only when the DataContext is a SystemViewModel; otherwise the click does
    /// nothing.
    /// </summary>
    private void OpenLiveCompressors_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SystemViewModel system)
            system.NavigateToLiveSystemCommand.Execute(null);
    }

    private void OpenIo_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SystemViewModel system)
            system.NavigateToIoCommand.Execute(null);
    }

    private void TrainedModelPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Subscribes before sizing so later focus-mode toggles are seen; sizing uses the loaded
        // page height.
        SubscribeToVisualizer();
        UpdateBehaviorTrendCanvasHeight(ActualHeight);
        CsvPreview?.NotifyLocalizedTextChanged();
    }

    /// <summary>
    /// Removing the handler keeps the visualizer's event from holding a reference to this page
    /// after it leaves the tree.
    /// </summary>
    private void TrainedModelPage_Unloaded(object sender, RoutedEventArgs e)
    {
        // Invalidate any queued focus-fit work from this page instance.
        _behaviorTrendFocusFitVersion++;

        if (_subscribedVisualizer != null)
        {
            _subscribedVisualizer.PropertyChanged -= Visualizer_PropertyChanged;
            _subscribedVisualizer = null;
        }
    }

    /// <summary>
    /// Idempotent: returns if the current visualizer is already subscribed, otherwise moves the
    /// handler from the old instance to the new one; a null visualizer just clears the
    /// subscription.
    /// </summary>
    private void SubscribeToVisualizer()
    {
        var visualizer = Viz;
        if (ReferenceEquals(_subscribedVisualizer, visualizer))
            return;

        if (_subscribedVisualizer != null)
            _subscribedVisualizer.PropertyChanged -= Visualizer_PropertyChanged;

        _subscribedVisualizer = visualizer;
        if (_subscribedVisualizer != null)
            _subscribedVisualizer.PropertyChanged += Visualizer_PropertyChanged;
    }

    /// <summary>
    /// Only focus-mode toggles matter here; the work is queued on the dispatcher instead of running
    /// inside the notification, then scrolls to the top and recomputes the height for the new mode.
    /// </summary>
    private void Visualizer_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TrainingDataVisualizerViewModel.IsBehaviorEditorFocusMode))
            return;

        Dispatcher.BeginInvoke(() =>
        {
            PageScrollViewer.ScrollToTop();
            UpdateBehaviorTrendCanvasHeight(ActualHeight);
        });
    }

    /// <summary>
    /// Scrolls the page manually unless a nested scroller, an open combo box or the focused open
    /// combo box should get the wheel. For example, Delta 120 with 3 wheel lines gives -(1) * 3 *
    /// 16 = -48, moving the view up 48 pixels; the Max guards a zero or negative system setting.
    /// </summary>
    private void PageScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer || scrollViewer.ScrollableHeight <= 0)
            return;

        if (ShouldDeferWheelToChild(e.OriginalSource, scrollViewer)
            || ShouldDeferWheelToChild(Mouse.DirectlyOver, scrollViewer)
            || IsOpenComboBoxSource(Keyboard.FocusedElement, scrollViewer))
        {
            return;
        }

        var lines = Math.Max(SystemParameters.WheelScrollLines, 1);
        var deltaY = -(e.Delta / 120.0) * lines * 16d;
        scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + deltaY);
        e.Handled = true;
    }

    /// <summary>
    /// In focus mode, extent or viewport changes over half a pixel queue another fit; offset-only
    /// scrolling is ignored. Each fit changes the canvas height and so the extent, so this repeats
    /// until FitBehaviorTrendToFocusViewport finds the gap within 1 pixel.
    /// </summary>
    private void PageScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (Viz?.IsBehaviorEditorFocusMode != true)
            return;

        if (Math.Abs(e.ExtentHeightChange) > 0.5d || Math.Abs(e.ViewportHeightChange) > 0.5d)
            ScheduleBehaviorTrendFocusFit();
    }

    /// <summary>
    /// Defers when the source is in an open combo box or inside a nested ScrollViewer that can
    /// scroll. The ancestor walk returns the page ScrollViewer itself when it reaches it, because
    /// the type match is tested before the stop check, so that result is excluded by reference.
    /// </summary>
    private static bool ShouldDeferWheelToChild(object? source, ScrollViewer pageScrollViewer)
    {
        if (source is not DependencyObject current)
            return false;

        if (IsOpenComboBoxSource(current, pageScrollViewer))
            return true;

        var nestedScrollViewer = FindAncestorOrSelf<ScrollViewer>(current, pageScrollViewer);
        return nestedScrollViewer != null
            && !ReferenceEquals(nestedScrollViewer, pageScrollViewer)
            && nestedScrollViewer.ScrollableHeight > 0;
    }

    /// <summary>
    /// A ComboBoxItem finds its owning ComboBox through ItemsControlFromItemContainer; otherwise an
    /// enclosing ComboBox is searched. Only an open dropdown counts.
    /// </summary>
    private static bool IsOpenComboBoxSource(object? source, DependencyObject stopAt)
    {
        if (source is not DependencyObject current)
            return false;

        if (FindAncestorOrSelf<ComboBoxItem>(current, stopAt) is { } comboBoxItem
            && ItemsControl.ItemsControlFromItemContainer(comboBoxItem) is ComboBox ownerComboBox)
        {
            return ownerComboBox.IsDropDownOpen;
        }

        return FindAncestorOrSelf<ComboBox>(current, stopAt)?.IsDropDownOpen == true;
    }

    /// <summary>
    /// Walks parents from current upward, returning the first element of type T. It returns null on
    /// reaching stopAt, unless stopAt is itself a T, or when the chain ends.
    /// </summary>
    private static T? FindAncestorOrSelf<T>(DependencyObject? current, DependencyObject stopAt)
        where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match)
                return match;

            if (ReferenceEquals(current, stopAt))
                return null;

            current = GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements go straight to
    /// their logical parent; when a visual parent is null the logical parent is used instead.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject current)
    {
        DependencyObject? parent = current switch
        {
            Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(current),
            _ => null
        };

        return parent
            ?? (current as FrameworkElement)?.Parent
            ?? (current as FrameworkContentElement)?.Parent;
    }

    /// <summary>
    /// Resolved from the DataContext on each access, so it is null whenever the DataContext is not
    /// a SystemViewModel; callers all null-check it.
    /// </summary>
    private TrainingDataVisualizerViewModel? Viz =>
        (DataContext as SystemViewModel)?.Visualizer;

    private BehaviorCsvTrendPreviewViewModel? CsvPreview =>
        (DataContext as SystemViewModel)?.CsvTrendPreview;

    private void TrainedModelPage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateBehaviorTrendCanvasHeight(e.NewSize.Height);
    }

    /// <summary>
    /// Ignores non-finite or non-positive heights. Focus mode sets a clamped estimate and queues a
    /// fit pass to refine it. Normal mode first bumps the version so queued focus fits do nothing,
    /// then applies the growth formula from the constants.
    /// </summary>
    private void UpdateBehaviorTrendCanvasHeight(double viewportHeight)
    {
        if (!double.IsFinite(viewportHeight) || viewportHeight <= 0d)
            return;

        if (Viz?.IsBehaviorEditorFocusMode ?? false)
        {
            var targetHeight = Math.Clamp(
                viewportHeight - BehaviorTrendFocusReservedHeight,
                BehaviorTrendFocusMinCanvasHeight,
                BehaviorTrendFocusMaxCanvasHeight);

            Viz!.SetChartCanvasHeight(targetHeight, allowFocusCompactHeight: true);
            ScheduleBehaviorTrendFocusFit();
            return;
        }

        _behaviorTrendFocusFitVersion++;

        var growth = Math.Max(0d, viewportHeight - BehaviorTrendGrowthViewportHeight)
            * BehaviorTrendHeightGrowthRatio;
        var normalTargetHeight = Math.Clamp(
            BehaviorTrendBaseCanvasHeight + growth,
            BehaviorTrendBaseCanvasHeight,
            BehaviorTrendMaxCanvasHeight);
        Viz?.SetChartCanvasHeight(normalTargetHeight);
    }

    /// <summary>
    /// Loaded priority runs after pending layout work, so the fit reads ExtentHeight after the new
    /// canvas height has taken effect.
    /// </summary>
    private void ScheduleBehaviorTrendFocusFit()
    {
        var fitVersion = ++_behaviorTrendFocusFitVersion;
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            () => FitBehaviorTrendToFocusViewport(fitVersion));
    }

    /// <summary>
    /// Skips stale versions, normal mode and a zero viewport. Otherwise it adds the gap to the
    /// current height: a viewport of 800 with extent 850 gives 800 - 850 - 2 = -52, so the canvas
    /// shrinks by 52; an extent of 700 gives +98. A gap within 1 pixel stops the resize loop.
    /// </summary>
    private void FitBehaviorTrendToFocusViewport(int fitVersion)
    {
        var visualizer = Viz;
        if (fitVersion != _behaviorTrendFocusFitVersion
            || visualizer?.IsBehaviorEditorFocusMode != true
            || PageScrollViewer.ViewportHeight <= 0d)
        {
            return;
        }

        var remainingOffset = PageScrollViewer.ViewportHeight
            - PageScrollViewer.ExtentHeight
            - BehaviorTrendFocusViewportSafetyMargin;

        if (Math.Abs(remainingOffset) <= 1d)
            return;

        visualizer.SetChartCanvasHeight(visualizer.ChartCanvasHeight + remainingOffset, allowFocusCompactHeight: true);
    }

    private void CsvTrendLayoutGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var narrow = e.NewSize.Width < CsvTrendListCollapseWidth;
        CsvTrendListPanel.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        CsvTrendListColumn.Width = narrow ? new GridLength(0) : new GridLength(340);
    }

    /// <summary>
    /// Capturing the mouse keeps move and release events on this canvas while the pointer is
    /// outside it; only the X coordinate feeds the selection.
    /// </summary>
    private void CsvOverlayTrendCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Canvas canvas)
            return;

        _isCsvRegionDrag = true;
        canvas.CaptureMouse();
        CsvPreview?.BeginOverlayRegionSelection(e.GetPosition(canvas).X);
        e.Handled = true;
    }

    private void CsvOverlayTrendCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isCsvRegionDrag || sender is not Canvas canvas)
            return;

        CsvPreview?.UpdateOverlayRegionSelection(e.GetPosition(canvas).X);
        e.Handled = true;
    }

    /// <summary>
    /// Sends the release X before ending, so the final pointer position is part of the selection.
    /// </summary>
    private void CsvOverlayTrendCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isCsvRegionDrag || sender is not Canvas canvas)
            return;

        CsvPreview?.UpdateOverlayRegionSelection(e.GetPosition(canvas).X);
        CsvPreview?.EndOverlayRegionSelection();
        _isCsvRegionDrag = false;
        canvas.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Ends the selection without a final position update and releases capture.
    /// </summary>
    private void CsvOverlayTrendCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        if (!_isCsvRegionDrag)
            return;

        CsvPreview?.EndOverlayRegionSelection();
        _isCsvRegionDrag = false;
        if (sender is Canvas canvas)
            canvas.ReleaseMouseCapture();
    }

    /// <summary>
    /// Chart hosts report their width to their view models so drawing can scale to the available
    /// width.
    /// </summary>
    private void CsvOverlayTrendChartHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        CsvPreview?.SetOverlayChartWidth(e.NewSize.Width);
    }

    /// <summary>
    /// Each separated channel chart reports its width to the channel bound as its own DataContext.
    /// </summary>
    private void CsvSeparatedTrendChartHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BehaviorCsvTrendChannelVm channel })
            channel.SetChartWidth(e.NewSize.Width);
    }

    private void BehaviorTrendChartHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Viz?.SetChartCanvasWidth(e.NewSize.Width);
    }

    private void StatusBitTimelineChartHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Viz?.SetStatusBitTimelineCanvasWidth(e.NewSize.Width);
    }

    /// <summary>
    /// Marking the event handled keeps the wheel from also reaching the slider's or ancestors'
    /// default handling; the view model interprets the raw Delta.
    /// </summary>
    private void CsvVisibleWindowSlider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        CsvPreview?.AdjustVisibleWindowByWheel(e.Delta);
        e.Handled = true;
    }

    private void CsvRegionStartSlider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        CsvPreview?.AdjustSelectionStartByWheel(e.Delta);
        e.Handled = true;
    }

    private void CsvRegionEndSlider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        CsvPreview?.AdjustSelectionEndByWheel(e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Order decides what a press grabs. With tuning disabled the press is swallowed. A limit line
    /// wins first. In anchor-edit mode an anchor is dragged; an empty spot adds an anchor, but a
    /// spot near a status or fault marker falls through so the marker can be dragged. Then VT
    /// capacity markers (VT type only), status markers, and fault markers (fault or power state
    /// only).
    /// </summary>
    private void ChartCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var viz = Viz;
        if (viz == null)
            return;

        var pos = e.GetPosition(ChartCanvas);
        if (!viz.IsEngineeringTuningEnabled)
        {
            e.Handled = true;
            return;
        }

        var nearLimitLine = viz.FindLimitLineAt(pos.X, pos.Y, LimitLineHitTolerance);
        if (nearLimitLine != null)
        {
            _dragLimitLine = nearLimitLine;
            ChartCanvas.CaptureMouse();
            e.Handled = true;
            return;
        }

        if (viz.AnchorEditMode)
        {
            var anchor = FindAnchorAt(viz, pos.X, pos.Y);
            if (anchor != null)
            {
                _dragAnchor = anchor;
                ChartCanvas.CaptureMouse();
                e.Handled = true;
                return;
            }

            var nearEvent = FindStatusEventAt(viz, pos.X, pos.Y) != null
                || FindFaultEventAt(viz, pos.X, pos.Y) != null;

            if (!nearEvent)
            {
                viz.AddAnchorAt(pos.X, pos.Y);
                e.Handled = true;
                return;
            }
        }

        // Keep VT capacity status bars draggable even when anchor-edit mode is off.
        if (viz.IsVtType)
        {
            var capacityEvent = FindVtCapacityEventAt(viz, pos.X, pos.Y);
            if (capacityEvent != null)
            {
                _dragVtCapacityEvent = capacityEvent;
                ChartCanvas.CaptureMouse();
                e.Handled = true;
                return;
            }
        }

        var statusEvent = FindStatusEventAt(viz, pos.X, pos.Y);
        if (statusEvent != null)
        {
            _dragStatusEvent = statusEvent;
            ChartCanvas.CaptureMouse();
            e.Handled = true;
            return;
        }

        if (viz.IsFaultOrPowerState)
        {
            var faultEvent = FindFaultEventAt(viz, pos.X, pos.Y);
            if (faultEvent != null)
            {
                _dragFaultEvent = faultEvent;
                ChartCanvas.CaptureMouse();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// While dragging, hover is cleared and the dragged item moves. Limit lines use only Y, anchors
    /// both coordinates, and event markers only X. With no drag active, the hover readout follows
    /// the pointer.
    /// </summary>
    private void ChartCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(ChartCanvas);

        if (_dragLimitLine != null)
        {
            Viz?.ClearChartHover();
            Viz?.MoveLimitLine(_dragLimitLine, pos.Y);
            return;
        }

        if (_dragAnchor != null)
        {
            Viz?.ClearChartHover();
            Viz?.MoveAnchor(_dragAnchor, pos.X, pos.Y);
            return;
        }

        if (_dragVtCapacityEvent != null)
        {
            Viz?.ClearChartHover();
            Viz?.MoveVtCapacityStatusEvent(_dragVtCapacityEvent, pos.X);
            return;
        }

        if (_dragStatusEvent != null)
        {
            Viz?.ClearChartHover();
            Viz?.MoveStatusEvent(_dragStatusEvent, pos.X);
            return;
        }

        if (_dragFaultEvent != null)
        {
            Viz?.ClearChartHover();
            Viz?.MoveFaultEvent(_dragFaultEvent, pos.X);
            return;
        }

        Viz?.UpdateChartHover(pos.X, pos.Y);
    }

    private void ChartCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        Viz?.ClearChartHover();
    }

    /// <summary>
    /// A limit line drag returns early after release. Other drags refresh status event positions
    /// after a status drag and hide the anchor popup after an anchor drag, then clear every drag
    /// field.
    /// </summary>
    private void ChartCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragLimitLine != null)
        {
            _dragLimitLine = null;
            ChartCanvas.ReleaseMouseCapture();
            return;
        }
        if (_dragAnchor != null || _dragStatusEvent != null || _dragFaultEvent != null || _dragVtCapacityEvent != null)
        {
            if (_dragStatusEvent != null)
                Viz?.RefreshStatusEventPositions();
            if (_dragAnchor != null)
                Viz?.HideAnchorDragPopup();
            _dragAnchor = null;
            _dragStatusEvent = null;
            _dragFaultEvent = null;
            _dragVtCapacityEvent = null;
            ChartCanvas.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Re-positions status markers after a time is typed into the box.
    /// </summary>
    private void StatusEventTimeBox_LostFocus(object sender, RoutedEventArgs e)
    {
        Viz?.RefreshStatusEventPositions();
    }

    /// <summary>
    /// Hover is per mini trend; the panel comes from the canvas's DataContext.
    /// </summary>
    private void MiniTrendCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not Canvas canvas || canvas.DataContext is not StateVariablePanel panel)
            return;

        var pos = e.GetPosition(canvas);
        panel.UpdateHover(pos.X, pos.Y);
    }

    private void MiniTrendCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Canvas canvas && canvas.DataContext is StateVariablePanel panel)
            panel.ClearHover();
    }

    /// <summary>
    /// Removes the item under the pointer. Anchors are removed only in anchor-edit mode, and status
    /// markers are checked before VT capacity markers, the reverse of the press order. Limit lines
    /// are not removable here.
    /// </summary>
    private void ChartCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var viz = Viz;
        if (viz == null)
            return;

        var pos = e.GetPosition(ChartCanvas);

        if (!viz.IsEngineeringTuningEnabled)
        {
            e.Handled = true;
            return;
        }

        if (viz.AnchorEditMode)
        {
            var anchor = FindAnchorAt(viz, pos.X, pos.Y);
            if (anchor != null)
            {
                viz.RemoveAnchorCommand.Execute(anchor);
                e.Handled = true;
                return;
            }
        }

        var statusEvent = FindStatusEventAt(viz, pos.X, pos.Y);
        if (statusEvent != null)
        {
            viz.RemoveStatusEventCommand.Execute(statusEvent);
            e.Handled = true;
            return;
        }

        if (viz.IsVtType)
        {
            var capacityEvent = FindVtCapacityEventAt(viz, pos.X, pos.Y);
            if (capacityEvent != null)
            {
                viz.RemoveVtCapacityStatusEventCommand.Execute(capacityEvent);
                e.Handled = true;
                return;
            }
        }

        if (viz.IsFaultOrPowerState)
        {
            var faultEvent = FindFaultEventAt(viz, pos.X, pos.Y);
            if (faultEvent != null)
            {
                viz.RemoveFaultEventCommand.Execute(faultEvent);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Picks the nearest anchor within a 10 pixel radius using squared distances, so no square root
    /// is taken. An anchor at (100, 50) clicked at (106, 58) gives 36 + 64 = 100, not below 100, so
    /// it misses; (105, 57) gives 74 and hits.
    /// </summary>
    private static AnchorPoint? FindAnchorAt(TrainingDataVisualizerViewModel viz, double x, double y)
    {
        const double tolerance = 10;
        AnchorPoint? best = null;
        var bestDist = double.MaxValue;

        foreach (var a in viz.AnchorPoints)
        {
            var dx = a.Cx - x;
            var dy = a.Cy - y;
            var dist = dx * dx + dy * dy;
            if (dist < tolerance * tolerance && dist < bestDist)
            {
                bestDist = dist;
                best = a;
            }
        }

        return best;
    }

    /// <summary>
    /// Hits only inside the plot's vertical band, then the marker whose CanvasX is nearest and
    /// within 9 pixels. OrderBy is stable, so on equal distance the earlier marker in the
    /// collection wins.
    /// </summary>
    private static StatusEventMarker? FindStatusEventAt(TrainingDataVisualizerViewModel viz, double x, double y)
    {
        const double tolerance = 9;
        if (y < viz.ChartPlotTop || y > viz.ChartPlotBottom)
            return null;

        return viz.StatusEvents
            .Where(s => Math.Abs(s.CanvasX - x) <= tolerance)
            .OrderBy(s => Math.Abs(s.CanvasX - x))
            .FirstOrDefault();
    }

    /// <summary>
    /// Same band and 9 pixel nearest-X test as FindStatusEventAt, over fault markers.
    /// </summary>
    private static FaultEventMarker? FindFaultEventAt(TrainingDataVisualizerViewModel viz, double x, double y)
    {
        const double tolerance = 9;
        if (y < viz.ChartPlotTop || y > viz.ChartPlotBottom)
            return null;

        return viz.FaultEvents
            .Where(f => Math.Abs(f.CanvasX - x) <= tolerance)
            .OrderBy(f => Math.Abs(f.CanvasX - x))
            .FirstOrDefault();
    }

    /// <summary>
    /// Same band and nearest-X test over VT capacity markers.
    /// </summary>
    private static VtCapacityStatusMarker? FindVtCapacityEventAt(TrainingDataVisualizerViewModel viz, double x, double y)
    {
        const double tolerance = 9;
        if (y < viz.ChartPlotTop || y > viz.ChartPlotBottom)
            return null;

        return viz.VtCapacityStatusEvents
            .Where(c => Math.Abs(c.CanvasX - x) <= tolerance)
            .OrderBy(c => Math.Abs(c.CanvasX - x))
            .FirstOrDefault();
    }
}
