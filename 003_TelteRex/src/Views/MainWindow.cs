using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TelteRex.Licensing;
using TelteRex.Services;
using TelteRex.ViewModels;
using TelteRex.Helpers;

namespace TelteRex.Views;

/// <summary>
/// Main application window that serves as the container for navigation and content.
/// Provides sidebar navigation menu with animated expand/collapse functionality.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Navigation menu expanded width in pixels.
    /// </summary>
    private const double ExpandedWidth = 228;

    /// <summary>
    /// Navigation menu collapsed width in pixels.
    /// </summary>
    private const double CollapsedWidth = 76;

    /// <summary>
    /// Window width at or below which the navigation menu is collapsed automatically.
    /// </summary>
    private const double AutoCollapseMenuWidth = 1280.0;

    /// <summary>
    /// Animation duration for menu width transitions.
    /// </summary>
    private static readonly Duration AnimationDuration = new Duration(TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// Tracks a collapse caused by window width. Manual menu changes while narrow are
    /// deliberately remembered as well, so a resize cannot prevent reversal after restore.
    /// </summary>
    private bool _isMenuCollapsedByWindowWidth;

    /// <summary>
    /// Set while the window width changes the menu state, so the change is only
    /// animated and not coerced again.
    /// </summary>
    private bool _isApplyingWindowMenuState;

    /// <summary>
    /// Page transition animation offset in pixels.
    /// </summary>
    private const double PageSlideOffset = 30;

    /// <summary>
    /// Release shown in the banner; read again when the banner action is clicked.
    /// </summary>
    private PublishedRelease? _offeredRelease;
    /// <summary>
    /// Settings from the last release check, used only for the language of the pricing page.
    /// </summary>
    private ISettingsService? _releaseSettings;

    /// <summary>
    /// Initializes a new instance of the MainWindow class.
    /// </summary>
    public MainWindow() : this(null) { }

    /// <summary>
    /// The parameterless constructor passes null here, so settings may be null in design mode.
    /// </summary>
    public MainWindow(ISettingsService settings)
    {
        InitializeComponent();

        // Placement is only applied at runtime; the designer has no settings to read or write.
        if (!DesignerProperties.GetIsInDesignMode(this))
        {
            new MainWindowPlacement(this, settings);
        }

        #region Event Handlers

        // handledEventsToo lets help context follow focus and clicks even when a control already
        // handled the event.
        AddHandler(PreviewGotKeyboardFocusEvent,
            new System.Windows.Input.KeyboardFocusChangedEventHandler((_, e) =>
                (DataContext as MainWindowViewModel)?.TrackHelpContext(e.NewFocus as DependencyObject)),
            handledEventsToo: true);
        AddHandler(PreviewMouseDownEvent,
            new System.Windows.Input.MouseButtonEventHandler((_, e) =>
                (DataContext as MainWindowViewModel)?.TrackHelpContext(e.OriginalSource as DependencyObject)),
            handledEventsToo: true);

        DataContextChanged += OnDataContextChanged;
        // Runs before the handler below, so the menu is coerced before the context layout is first
        // computed.
        Loaded += (_, _) => CoerceMenuForWindowWidth();
        Loaded += (_, _) =>
        {
            (DataContext as MainWindowViewModel)?.SystemContext.Start();
            UpdateContextLayout();
        };
        Closed += (_, _) => (DataContext as MainWindowViewModel)?.SystemContext.Stop();
        // Escape closes only an open context panel and returns focus to its toggle; otherwise the
        // key passes through.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape && DataContext is MainWindowViewModel viewModel &&
                viewModel.SystemContext.IsOpen)
            {
                viewModel.SystemContext.IsOpen = false;
                ContextToggle.Focus();
                e.Handled = true;
            }
        };
        #endregion
    }

    internal async Task CheckForReleaseAsync(ISettingsService settings)
    {
        // Checked before the network lookup, so disabled notifications cost no request.
        if (!settings.ShowNotifications)
            return;

        PublishedRelease release = await ReleaseNoticeService.FindAsync();
        // The window may have closed or the setting changed while awaiting, so both are checked
        // again.
        if (release is null || !IsVisible || !settings.ShowNotifications)
            return;

        // Inspecting the license runs off the UI thread; the tuple carries the out value back.
        var inspected = await Task.Run(() =>
        {
            var coverage = ReleaseNoticeService.Inspect(
                release,
                out var license,
                App.LicenseManager.EffectiveKeyPath);
            return (coverage, license);
        });

        // Checked again after the background inspection, for the same reason as above.
        if (!IsVisible || !settings.ShowNotifications)
            return;

        _offeredRelease = release;
        _releaseSettings = settings;
        // Falls back to the running edition when inspection yields no license.
        var activeEdition = inspected.license?.Edition
            ?? App.LicenseManager.Edition.ToString();
        // The resource key is formed from the coverage value, so each UpdateCoverage member needs
        // a matching "Release_" string; ExpirationDate may be null.
        ReleaseText.Text = string.Format(
            (string)FindResource("Release_" + inspected.coverage),
            release.Version,
            activeEdition,
            inspected.license?.ExpirationDate?.ToLocalTime().ToString("d"));
        ReleaseAction.SetResourceReference(
            ContentControl.ContentProperty,
            NeedsReview(inspected.coverage) ? "Release_Review" : "Release_Download");
        ReleaseBanner.Visibility = Visibility.Visible;
        // Marked seen only once the banner is actually visible.
        ReleaseNoticeService.MarkSeen(release);
    }

    /// <summary>
    /// Unknown coverage is treated like lapsed coverage, so the user is sent to pricing instead of
    /// a download.
    /// </summary>
    private static bool NeedsReview(UpdateCoverage status)
    {
        return status == UpdateCoverage.OutsideCoverage || status == UpdateCoverage.Unknown;
    }

    private void DismissRelease_Click(object sender, RoutedEventArgs e)
    {
        ReleaseBanner.Visibility = Visibility.Collapsed;
    }

    private async void OpenRelease_Click(object sender, RoutedEventArgs e)
    {
        if (_offeredRelease is not { } release)
            return;

        // Coverage is inspected again on click, so the outcome reflects any license change since
        // the banner appeared.
        var coverage = await Task.Run(() => ReleaseNoticeService.Inspect(
            release, out _, App.LicenseManager.EffectiveKeyPath));

        // Any language outside the five listed, or no setting at all, uses "en".
        var culture = _releaseSettings?.Language?.ToLowerInvariant() ?? "en";
        if (culture is not ("en" or "de" or "es" or "fr" or "zh"))
            culture = "en";
        var destination = NeedsReview(coverage)
            ? new Uri($"https://product-site.example/{culture}/pricing/")
            : release.Download;
        try
        {
            Process.Start(new ProcessStartInfo(destination.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Show the address when no browser could be started.
            ReleaseText.Text = destination.AbsoluteUri;
        }
    }

    /// <summary>
    /// Handles DataContext changes to connect property change notifications.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments containing old and new DataContext values.</param>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is MainWindowViewModel oldVm)
        {
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
            oldVm.SystemContext.PropertyChanged -= OnContextPropertyChanged;
        }

        if (e.NewValue is MainWindowViewModel newVm)
        {
            newVm.PropertyChanged += OnViewModelPropertyChanged;
            newVm.SystemContext.PropertyChanged += OnContextPropertyChanged;
            // Coercion runs before the width is set, so a narrow window never shows the menu at
            // expanded width at first.
            CoerceMenuForWindowWidth();
            // Set directly without animation so a new view model does not animate from a stale
            // width.
            NavigationPanel.Width = newVm.IsMenuExpanded ? ExpandedWidth : CollapsedWidth;
        }
    }

    /// <summary>
    /// Handles property changes from the ViewModel to trigger navigation width animations.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Property changed event arguments.</param>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.IsMenuExpanded))
        {
            if (sender is MainWindowViewModel viewModel)
            {
                // A state applied for the window width is only animated; coercing it again would
                // re-enter the setter.
                if (_isApplyingWindowMenuState)
                {
                    AnimateMenuWidth(viewModel.IsMenuExpanded);
                    return;
                }

                // While narrow, a manual expand is reverted straight to collapsed.
                if (viewModel.IsMenuExpanded && IsNarrowWindow())
                {
                    SetMenuExpandedForWindow(viewModel, false);
                    return;
                }

                // A manual expand, or a collapse on a wide window, clears the flag so a later
                // widening does not re-expand it.
                if (viewModel.IsMenuExpanded)
                {
                    _isMenuCollapsedByWindowWidth = false;
                }
                else if (!IsNarrowWindow())
                {
                    _isMenuCollapsedByWindowWidth = false;
                }

                AnimateMenuWidth(viewModel.IsMenuExpanded);
            }
        }
        else if (e.PropertyName == nameof(MainWindowViewModel.CurrentPage))
        {
            AnimatePageTransition();
        }

        // Checked separately from the chain above so it is handled whatever the property.
        if (e.PropertyName == nameof(MainWindowViewModel.ShowSystemContext))
        {
            UpdateContextLayout();
        }
    }

    private void OnContextPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SystemContextViewModel.IsOpen))
            return;

        UpdateContextLayout();
        // Focus moves into the panel when it opens and back to the toggle when it closes, keeping
        // keyboard users in place.
        if (sender is SystemContextViewModel { IsOpen: true })
            ContextPanel.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First));
        else
            ContextToggle.Focus();
    }

    /// <summary>
    /// Updates the workspace for docked or overlay presentation.
    /// </summary>
    private void ContextWorkspace_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateContextLayout();
    }

    /// <summary>
    /// Dismisses the overlay without altering the application's active page.
    /// </summary>
    private void ContextScrim_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
            viewModel.SystemContext.IsOpen = false;
    }

    private void UpdateContextLayout()
    {
        // SizeChanged can fire during InitializeComponent, before named parts or a view model
        // exist.
        if (ContextPanel is null || DataContext is not MainWindowViewModel viewModel)
            return;

        var isOpen = viewModel.ShowSystemContext && viewModel.SystemContext.IsOpen;
        // Docked only when the workspace is at least 1600 px wide; below that the panel overlays
        // the page.
        var isDocked = isOpen && ContextWorkspace.ActualWidth >= 1600;

        ContextPanel.Visibility = isOpen ? Visibility.Visible : Visibility.Collapsed;
        ContextScrim.Visibility = isOpen && !isDocked ? Visibility.Visible : Visibility.Collapsed;
        ContextDockColumn.Width = new GridLength(isDocked ? 380 : 0);
        // Overlay spans both columns over the page; docked it sits alone in the 380 px column.
        Grid.SetColumn(ContextPanel, isDocked ? 1 : 0);
        Grid.SetColumnSpan(ContextPanel, isDocked ? 1 : 2);

        // Page content is disabled while the panel is an overlay. Docked on wide
        // windows, the page stays interactive beside the panel.
        ContentContainer.IsEnabled = !isOpen || isDocked;
    }

    private void MainWindow_SizeChanged(object _, SizeChangedEventArgs __)
    {
        CoerceMenuForWindowWidth();
    }

    private bool IsNarrowWindow()
    {
        // ActualWidth is 0 before layout, which counts as wide so nothing collapses early.
        return ActualWidth > 0 && ActualWidth <= AutoCollapseMenuWidth;
    }

    private void CoerceMenuForWindowWidth()
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // Remembers that the width caused the collapse, so widening past 1280 px restores the
        // menu.
        if (IsNarrowWindow())
        {
            if (viewModel.IsMenuExpanded)
            {
                _isMenuCollapsedByWindowWidth = true;
                SetMenuExpandedForWindow(viewModel, false);
            }

            return;
        }

        // Re-expands only a menu that the width collapsed and that is still collapsed.
        if (_isMenuCollapsedByWindowWidth && !viewModel.IsMenuExpanded)
        {
            _isMenuCollapsedByWindowWidth = false;
            SetMenuExpandedForWindow(viewModel, true);
            return;
        }

        if (viewModel.IsMenuExpanded)
        {
            _isMenuCollapsedByWindowWidth = false;
        }
    }

    private void SetMenuExpandedForWindow(MainWindowViewModel viewModel, bool isExpanded)
    {
        if (viewModel.IsMenuExpanded == isExpanded)
        {
            return;
        }

        // The flag marks the change as window-driven for OnViewModelPropertyChanged; finally
        // resets it even if a handler throws.
        _isApplyingWindowMenuState = true;
        try
        {
            viewModel.IsMenuExpanded = isExpanded;
        }
        finally
        {
            _isApplyingWindowMenuState = false;
        }
    }

    /// <summary>
    /// Animates navigation menu width transition between expanded and collapsed states.
    /// </summary>
    /// <param name="isExpanded">Target state of the navigation menu.</param>
    private void AnimateMenuWidth(bool isExpanded)
    {
        var targetWidth = isExpanded ? ExpandedWidth : CollapsedWidth;

        // Create smooth animation for menu width
        var animation = new DoubleAnimation
        {
            To = targetWidth,
            Duration = AnimationDuration,
            EasingFunction = new QuadraticEase
            {
                EasingMode = EasingMode.EaseInOut
            }
        };

        // The animation keeps holding Width afterwards, so later direct Width assignments are
        // overridden by it.
        NavigationPanel.BeginAnimation(WidthProperty, animation);
    }

    /// <summary>
    /// Animates page content transition with slide and fade effects.
    /// </summary>
    private void AnimatePageTransition()
    {
        // Animate content: slide up from bottom (30px offset) and fade in
        var slideAnimation = new DoubleAnimation
        {
            From = PageSlideOffset,
            To = 0,
            Duration = AnimationDuration,
            EasingFunction = new QuadraticEase
            {
                EasingMode = EasingMode.EaseOut
            }
        };

        var fadeAnimation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = AnimationDuration,
            EasingFunction = new QuadraticEase
            {
                EasingMode = EasingMode.EaseOut
            }
        };

        // Slide and fade share the same duration, so both finish together.
        ContentTransform.BeginAnimation(TranslateTransform.YProperty, slideAnimation);
        ContentContainer.BeginAnimation(OpacityProperty, fadeAnimation);
    }
}
