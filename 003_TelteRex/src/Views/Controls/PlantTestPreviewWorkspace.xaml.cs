/*
 * Drives the plant-test preview's playback, panel layout and mouse-wheel routing, while the
 * view-model does the simulation itself. A 50 ms DispatcherTimer reads a Stopwatch and passes the
 * elapsed seconds since the last tick to the view-model. While loaded, the control listens for
 * view-model property changes and opens or closes the information and details panels when guidance
 * blocking, a recommendation or a transfer review appears or goes away. One results column shows
 * either the trend charts or the details panel, and the settings column can be collapsed to widen
 * the charts. Loaded restarts the clock before starting the timer and calling Enter, and Unloaded
 * unsubscribes, stops both and pauses playback.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using TelteRex.ViewModels;
using TelteRex.Models;

namespace TelteRex.Views.Controls;

/// <summary>
/// Coordinates playback and pointer-event ownership only; simulation remains in the engine/view-model.
/// </summary>
public partial class PlantTestPreviewWorkspace : UserControl
{
    /// <summary>
    /// Ticks run on the UI thread; playback advances by measured clock time rather than by this
    /// interval, so late ticks do not slow the simulation.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly Stopwatch clock = new();
    /// <summary>
    /// Clock reading at the last tick; a tick at 0.05 s followed by one at 0.12 s advances playback
    /// by 0.07 s.
    /// </summary>
    private double previousSeconds;
    private GridLength savedSettingsWidth = new(420);
    private PlantTestPreviewViewModel? observedPreview;
    /// <summary>
    /// Last observed view-model flags, so UpdateInformationPanel reacts only to false-to-true or
    /// true-to-false changes and not to repeated notifications.
    /// </summary>
    private bool wasBlocked, hadRecommendation, hadTransferReview;
    private bool detailsVisible;
    private bool trendsExpanded;
    private bool savedInformationExpanded;

    /// <summary>
    /// Refreshes the InputGroups view so its items are re-evaluated under the new language; if the
    /// resource is missing or not a CollectionViewSource, nothing happens.
    /// </summary>
    private void OnLanguageChanged()
    {
        (Resources["InputGroups"] as CollectionViewSource)?.View?.Refresh();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == LanguageProperty) OnLanguageChanged();
    }

    public PlantTestPreviewWorkspace()
    {
        InitializeComponent();
        InterpolationColumn.ItemsSource = Enum.GetValues<PlantTestInterpolation>();
        timer.Tick += (_, _) =>
        {
            var now = clock.Elapsed.TotalSeconds;
            // Besides advancing playback, each tick calls CheckSourceState(false).
            if (DataContext is PlantTestPreviewViewModel preview) { preview.AdvancePlayback(now - previousSeconds); preview.CheckSourceState(false); }
            previousSeconds = now;
        };
        // Before Loaded, ObservePreview stores null because IsLoaded is false, so the real
        // subscription is made by the Loaded handler.
        DataContextChanged += (_, _) => ObservePreview();
        Loaded += (_, _) =>
        {
            ObservePreview();
            clock.Restart();
            previousSeconds = 0;
            timer.Start();
            if (DataContext is PlantTestPreviewViewModel preview) preview.Enter();
        };
        Unloaded += (_, _) =>
        {
            StopObservingPreview();
            timer.Stop();
            clock.Stop();
            if (DataContext is PlantTestPreviewViewModel preview) preview.PausePlayback();
        };
        // Keeps a running count of binding validation errors in the view-model: +1 when an error
        // is added and -1 when one is removed.
        AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>((_, e) =>
        {
            if (DataContext is PlantTestPreviewViewModel preview)
                preview.ChangeEditorErrorCount(e.Action == ValidationErrorEventAction.Added ? 1 : -1);
        }));
    }

    private void StopObservingPreview()
    {
        if (observedPreview is not null) observedPreview.PropertyChanged -= PreviewStateChanged;
        observedPreview = null;
    }

    private void ObservePreview()
    {
        StopObservingPreview();
        // Subscribing only while loaded keeps an unloaded control from staying attached to the
        // view-model's PropertyChanged event.
        observedPreview = IsLoaded ? DataContext as PlantTestPreviewViewModel : null;
        // Clearing the flags means a view-model that is already blocked or already has a
        // recommendation still opens the panels when first observed.
        wasBlocked = hadRecommendation = hadTransferReview = false;
        if (observedPreview is not null)
        {
            observedPreview.PropertyChanged += PreviewStateChanged;
            UpdateInformationPanel();
        }
    }

    private void PreviewStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PlantTestPreviewViewModel.IsGuidanceBlocked)
            or nameof(PlantTestPreviewViewModel.HasRecommendation)
            or nameof(PlantTestPreviewViewModel.HasTransferReview))
            UpdateInformationPanel();
    }

    /// <summary>
    /// Opens actionable panels when guidance, a recommendation or a transfer review appears.
    /// </summary>
    private void UpdateInformationPanel()
    {
        if (observedPreview is null) return;
        var blocked = observedPreview.IsGuidanceBlocked;
        var hasRecommendation = observedPreview.HasRecommendation;
        var hasTransferReview = observedPreview.HasTransferReview;

        // On the change to blocked, the expanded charts are restored and the information panel is
        // opened. For a StageThresholdOrder diagnostic, the Inputs tab is selected and focusing is
        // deferred to Loaded priority so the tab's editors exist in the visual tree first.
        if (blocked && !wasBlocked)
        {
            SetExpandedTrends(false);
            InformationPanel.IsExpanded = true;
            if (observedPreview.Diagnostics.Any(d => d.Code == "StageThresholdOrder"))
            {
                InputsTab.IsSelected = true;
                _ = Dispatcher.InvokeAsync(FocusStagingThresholds, DispatcherPriority.Loaded);
            }
        }
        // && binds tighter than ||. Details open when either item newly appears and close only
        // when both are gone after one existed. If the recommendation clears while a transfer
        // review remains, neither branch runs and the panel stays as it is.
        if (hasRecommendation && !hadRecommendation || hasTransferReview && !hadTransferReview)
            SetDetailsVisible(true);
        else if ((hadRecommendation || hadTransferReview) && !hasRecommendation && !hasTransferReview)
            SetDetailsVisible(false);

        wasBlocked = blocked;
        hadRecommendation = hasRecommendation;
        hadTransferReview = hasTransferReview;
    }

    /// <summary>
    /// Moves focus to the invalid threshold boundary, in whichever editor is editable.
    /// </summary>
    private void FocusStagingThresholds()
    {
        // Runs later through the dispatcher, so it re-checks that the control is visible, the
        // Inputs tab is still selected and blocking issues are still shown.
        if (!IsVisible || !InputsTab.IsSelected || observedPreview?.ShowBlockingIssues != true) return;
        GeneralInputFields.UpdateLayout();
        var down = FindThresholdBox(GeneralInputFields, "StageDownRemainingPercent");
        var up = FindThresholdBox(GeneralInputFields, "StageUpPercent");
        // Acts only when the down-threshold editor is invalid and the up box exists; focus goes to
        // the down box unless it is read-only, in which case it goes to the up box.
        if (down?.DataContext is not PreviewNumberEditor { IsInvalid: true } || up is null) return;
        var target = down.IsReadOnly ? up : down;
        target.Focus();
        target.SelectAll();
        // Both boxes' bounds are united so the scroll brings the whole conflicting pair into view.
        var bounds = down.TransformToAncestor(GeneralInputFields).TransformBounds(new Rect(down.RenderSize));
        bounds.Union(up.TransformToAncestor(GeneralInputFields).TransformBounds(new Rect(up.RenderSize)));
        GeneralInputFields.BringIntoView(bounds);
    }

    /// <summary>
    /// Depth-first search of the visual tree for a TextBox bound to a PreviewNumberEditor with the
    /// given key; it returns the first match, or null.
    /// </summary>
    private static TextBox? FindThresholdBox(DependencyObject parent, string key)
    {
        if (parent is TextBox { DataContext: PreviewNumberEditor editor } box && editor.Key == key) return box;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (FindThresholdBox(VisualTreeHelper.GetChild(parent, i), key) is { } found) return found;
        return null;
    }

    /// <summary>
    /// Uses the visual parent for visuals and the logical parent otherwise, so the wheel walk can
    /// start from content elements that are not visuals.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject item)
        => item is Visual or Visual3D ? VisualTreeHelper.GetParent(item)
           : (item as FrameworkContentElement)?.Parent ?? LogicalTreeHelper.GetParent(item);

    /// <summary>
    /// A negative delta means wheel down; the 0.5 tolerance treats fractional offsets near either
    /// end as already at the end.
    /// </summary>
    private static bool CanScroll(ScrollViewer viewer, int delta) => delta < 0
        ? viewer.VerticalOffset < viewer.ScrollableHeight - 0.5
        : viewer.VerticalOffset > 0.5;

    private static void ScrollWheel(ScrollViewer viewer, int delta)
    {
        // A negative setting scrolls a page per notch. Otherwise the line count is ceil(|delta| /
        // 120 × lines) with a minimum of 1, so delta -120 with 3 lines calls LineDown three times.
        var lines = SystemParameters.WheelScrollLines;
        if (lines < 0) (delta < 0 ? (Action)viewer.PageDown : viewer.PageUp)();
        else for (var i = 0; i < Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / 120.0 * lines)); i++)
            (delta < 0 ? (Action)viewer.LineDown : viewer.LineUp)();
    }

    /// <summary>
    /// Routes the wheel exactly one hierarchy step – parent panels excluded, the chart exempt.
    /// Preview-wheel handlers keep the running shell ScrollViewer from scrolling concurrently.
    /// </summary>
    private void SettingsMouseWheel(object sender, MouseWheelEventArgs e) => RouteWheel(e, PhasesViewport);
    private void ResultsMouseWheel(object sender, MouseWheelEventArgs e) => RouteWheel(e, ResultsViewport);
    private void DetailsMouseWheel(object sender, MouseWheelEventArgs e) => RouteWheel(e, DetailsViewport);

    /// <summary>Boundary is the panel's own viewport; native 2D charts keep their native wheel zoom.</summary>
    private void RouteWheel(MouseWheelEventArgs e, ScrollViewer boundary)
    {
        // A zero wheel-lines setting disables wheel scrolling, so the event is left unhandled.
        if (e.Delta == 0 || SystemParameters.WheelScrollLines == 0) return;
        ScrollViewer? nested = null;
        // Walks upward from the element under the pointer. Reaching Trend leaves the event to the
        // chart's zoom. If the innermost ScrollViewer can scroll, native handling is left to do
        // it. If an outer viewer can scroll instead, that viewer is scrolled here and the event is
        // marked handled. The walk stops unhandled at the boundary.
        for (var item = e.OriginalSource as DependencyObject; item is not null; item = ParentOf(item))
        {
            if (ReferenceEquals(item, Trend)) return;
            if (item is not ScrollViewer viewer) continue;
            nested ??= viewer;
            if (CanScroll(viewer, e.Delta))
            {
                if (!ReferenceEquals(viewer, nested)) { ScrollWheel(viewer, e.Delta); e.Handled = true; }
                return;
            }
            if (ReferenceEquals(viewer, boundary)) return;
        }
    }

    private void ShowDetails(object sender, RoutedEventArgs e) => SetDetailsVisible(true);
    private void ShowTrends(object sender, RoutedEventArgs e) => SetDetailsVisible(false);
    private void ToggleDetails(object sender, RoutedEventArgs e) => SetDetailsVisible(!detailsVisible);

    /// <summary>Single-slot switch: charts and review/guidance share one column.</summary>
    private void SetDetailsVisible(bool visible)
    {
        // Details share the column with the charts, so the expanded-charts mode and the
        // information panel are closed first.
        if (visible)
        {
            SetExpandedTrends(false);
            InformationPanel.IsExpanded = false;
        }
        detailsVisible = visible;
        ResultsViewport.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        DetailsPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        DetailsIcon.Text = visible ? "\uE70E" : "\uE70D";
        var key = visible ? "Preview_OpenTrends" : "Preview_OpenDetails";
        // Resource references rather than fixed strings let the label, automation name and tooltip
        // follow language resource changes.
        DetailsLabel.SetResourceReference(TextBlock.TextProperty, key);
        DetailsButton.SetResourceReference(AutomationProperties.NameProperty, key);
        DetailsButton.SetResourceReference(ToolTipProperty, visible ? "Preview_TrendsHelp" : "Preview_DetailsHelp");
        ResultsHeading.SetResourceReference(TextBlock.TextProperty,
            visible ? "Preview_ReviewDetails" : "Preview_Trends");
        if (visible) DetailsViewport.ScrollToTop(); else ResultsViewport.ScrollToTop();
    }

    /// <summary>Temporarily hides the settings to widen the charts; repeating the action restores both states.</summary>
    private void ToggleExpandedTrends(object sender, RoutedEventArgs e)
    {
        // Switches back to the charts before toggling the expansion.
        SetDetailsVisible(false);
        SetExpandedTrends(!trendsExpanded);
    }

    private void SetExpandedTrends(bool expanded)
    {
        // This early return makes repeated calls harmless; without it, expanding twice would save
        // the collapsed zero width as the width to restore.
        if (trendsExpanded == expanded) return;
        trendsExpanded = expanded;
        if (expanded)
        {
            // The settings width and the information panel state are saved here and put back when
            // the charts are restored.
            savedSettingsWidth = SettingsColumn.Width;
            savedInformationExpanded = InformationPanel.IsExpanded;
            InformationPanel.IsExpanded = false;
        }
        else InformationPanel.IsExpanded = savedInformationExpanded;
        SettingsCard.Visibility = SettingsSplitter.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        // MinWidth has to drop to 0 as well, otherwise the 280 minimum would keep the collapsed
        // column visible.
        SettingsColumn.MinWidth = expanded ? 0 : 280;
        SettingsColumn.Width = expanded ? new GridLength(0) : savedSettingsWidth;
        SettingsGap.Width = new GridLength(expanded ? 0 : 10);
        ExpandIcon.Text = expanded ? "\uE73F" : "\uE740";
        var key = expanded ? "Preview_RestorePlot" : "Preview_ExpandPlot";
        ExpandLabel.SetResourceReference(TextBlock.TextProperty, key);
        ExpandTrends.SetResourceReference(AutomationProperties.NameProperty, key);
        ExpandTrends.SetResourceReference(ToolTipProperty, expanded ? "Preview_RestoreHelp" : "Preview_ExpandHelp");
        ResultsViewport.ScrollToTop();
    }
}
