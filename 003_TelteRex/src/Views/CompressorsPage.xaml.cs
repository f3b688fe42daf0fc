/*
 * Code-behind for a WPF page that shows a compressor fleet beside the live editor of the selected
 * compressor. The constructor binds the compressor view model. When a system integration view
 * model is supplied, the workspace is wrapped in a scroll viewer, and on each integration property
 * change the page's DataContext switches between that view model and the active assembly's
 * equipment, rebinding the fleet list and selected content. After a selection change, editor
 * permissions are reapplied by walking the visual tree, which disables or rebinds controls of
 * assembly-presented compressors. Size handlers switch layouts between wide and narrow forms, and
 * click handlers navigate by license feature or open and close per-compressor popup panels.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace TelteRex.Views;

public partial class CompressorsPage : Page
{
    private readonly ILicenseService _licenseService;
    private readonly INavigationService _navigationService;

    /// <summary>
    /// The integration argument is optional; without it the page keeps the layout and DataContext
    /// the XAML and the compressor view model give it.
    /// </summary>
    public CompressorsPage(CompressorsViewModel viewModel, ILicenseService licenseService, INavigationService navigationService, SystemIntegrationViewModel? integration = null)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Must follow the DataContext assignment, because AttachAssembly captures the current
        // DataContext as the standalone fallback it restores whenever no assembly is active.
        AttachAssembly(integration);
        _licenseService = licenseService;
        _navigationService = navigationService;
        // Subscribed after AttachAssembly's own Loaded handler, so that handler runs first; if it
        // has switched DataContext to assembly equipment, CompressorsPage_Loaded sees no
        // CompressorsViewModel and skips the connection refresh.
        Loaded += CompressorsPage_Loaded;
    }

    private void AttachAssembly(SystemIntegrationViewModel? integration)
    {
        if (integration is null)
        {
            return;
        }

        // Kept so that leaving assembly mode can restore the compressor view model as the page's
        // DataContext.
        object standalone = DataContext;
        ScrollViewer viewport = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        // Detaches the page's existing content before EquipmentWorkspace is placed in the viewer,
        // since a WPF element can have only one parent.
        Content = null;
        viewport.Content = EquipmentWorkspace;
        Content = viewport;
        // In assembly mode the workspace is never shorter than 780, so a 600-high viewport yields
        // 780 and the viewer scrolls; otherwise it matches the viewport exactly and no vertical
        // scrolling occurs.
        viewport.SizeChanged += (_, _) => EquipmentWorkspace.Height = integration.PlantComposition?.IsAssemblyActive == true
            ? Math.Max(780, viewport.ActualHeight)
            : viewport.ActualHeight;

        // The header sits in row 1 of the workspace grid and stays collapsed until an assembly
        // becomes active.
        Controls.AssemblyEquipmentHeader header = new()
        {
            Visibility = Visibility.Collapsed
        };
        Grid.SetRow(header, 1);
        EquipmentWorkspace.Children.Add(header);

        // The equipment currently bound, or null for the standalone view model; comparing against
        // it avoids rebinding when nothing changed.
        AssemblyEquipmentViewModel? bound = null;
        // Layout and visibility are refreshed on every call, but DataContext and bindings are
        // replaced only when the equipment reference differs from the one last bound.
        void SelectEquipment()
        {
            PlantCompositionViewModel? plan = integration.PlantComposition;
            bool assembly = plan?.IsAssemblyActive == true;
            EquipmentWorkspace.Height = assembly
                ? Math.Max(780, viewport.ActualHeight)
                : viewport.ActualHeight;
            header.Visibility = assembly ? Visibility.Visible : Visibility.Collapsed;
            EquipmentControlsCard.Visibility = assembly ? Visibility.Collapsed : Visibility.Visible;

            // assembly is true only when plan is non-null, so the dereference is reached only with
            // a plan.
            AssemblyEquipmentViewModel? equipment = assembly ? plan!.Equipment : null;
            // On the first call with no active assembly, both are null, so the XAML bindings and
            // standalone context are left untouched.
            if (ReferenceEquals(bound, equipment))
            {
                return;
            }

            bound = equipment;
            header.DataContext = plan;
            DataContext = equipment ?? standalone;
            // These replace whatever bindings the XAML declared on these controls; both contexts
            // are resolved through the same Compressors and SelectedLiveCompressor paths.
            CompressorFleet.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Compressors"));
            CompressorFleet.SetBinding(Selector.SelectedItemProperty, new Binding("SelectedLiveCompressor") { Mode = BindingMode.TwoWay });
            SelectedCompressorContent.SetBinding(ContentControl.ContentProperty, new Binding("SelectedLiveCompressor"));
        }

        void AssemblyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => SelectEquipment();
        // Subscribing on Loaded and unsubscribing on Unloaded means changes are only followed
        // while the page is shown; the immediate SelectEquipment call picks up any change made
        // while it was unloaded.
        Loaded += (_, _) =>
        {
            integration.PropertyChanged += AssemblyChanged;
            SelectEquipment();
        };
        Unloaded += (_, _) => integration.PropertyChanged -= AssemblyChanged;
        // Selection changes bubbling out of the selected compressor's content are deferred to
        // Loaded priority, so newly generated visuals exist before the permission walk runs.
        SelectedCompressorContent.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, _) =>
            Dispatcher.BeginInvoke(ApplyAssemblyEditorPermissions, DispatcherPriority.Loaded)));
        // Run once now so the page is already in the right mode before its first Loaded event.
        SelectEquipment();
    }

    /// <summary>
    /// Reapplies permissions whenever the inspector element loads, covering content whose visuals
    /// did not exist at the last walk.
    /// </summary>
    private void AssemblyInspectorLoaded(object sender, RoutedEventArgs e)
    {
        ApplyAssemblyEditorPermissions();
    }

    private void ApplyAssemblyEditorPermissions()
    {
        // Edits are limited only when the shown content is a compressor presented as part of an
        // assembly; standalone compressors, or content of any other type, have every control
        // returned to what the template defines.
        bool limit = SelectedCompressorContent.Content is CompressorInstanceViewModel { IsAssemblyPresentation: true };

        // Children are visited before the element itself, so the whole subtree of
        // SelectedCompressorContent is processed depth-first.
        void Apply(DependencyObject parent)
        {
            int children = VisualTreeHelper.GetChildrenCount(parent);
            for (int index = 0; index < children; index++)
            {
                Apply(VisualTreeHelper.GetChild(parent, index));
            }

            if (parent is not FrameworkElement element)
            {
                return;
            }

            if (!limit)
            {
                // Only the values the assembly branch below sets are cleared, so a binding a
                // control declares itself, as in CompressorLimitsPanel, stays in place.
                if (element is Slider or TextBox or ComboBox or ListBox or (ButtonBase and not RepeatButton)
                    && (element.ReadLocalValue(UIElement.IsEnabledProperty) is false
                        || BindingOperations.GetBinding(element, UIElement.IsEnabledProperty)?.Path?.Path == "CanCommandAssembly"))
                {
                    element.ClearValue(UIElement.IsEnabledProperty);
                }

                // Only the exact Transparent brush this method assigns is removed, so a background
                // a list sets for itself survives.
                if (element is ListBox && ReferenceEquals(element.ReadLocalValue(Control.BackgroundProperty), Brushes.Transparent))
                {
                    element.ClearValue(Control.BackgroundProperty);
                }

                return;
            }

            // Each TextBlock in an assembly-presented editor is passed to
            // AssemblyEquipmentReadout.Attach.
            if (element is TextBlock readout)
            {
                Controls.AssemblyEquipmentReadout.Attach(readout);
            }

            // Which binding decides the outcome depends on the control's value property: a Slider
            // bound to Demand, for example, stays enabled while CanCommandAssembly is true,
            // whereas one bound to any other path is disabled outright.
            if (element is Slider or TextBox or ComboBox or CheckBox or ListBox)
            {
                DependencyProperty property = element switch
                {
                    Slider => RangeBase.ValueProperty,
                    TextBox => TextBox.TextProperty,
                    CheckBox => ToggleButton.IsCheckedProperty,
                    _ => Selector.SelectedValueProperty
                };
                string? sourcePath = BindingOperations.GetBinding(element, property)?.Path?.Path;
                if (sourcePath is "Demand" or "Interlock")
                {
                    element.SetBinding(UIElement.IsEnabledProperty, new Binding("CanCommandAssembly"));
                }
                else
                {
                    element.IsEnabled = false;
                }
            }

            // RepeatButtons are left alone; the standard ScrollBar and Slider templates are built
            // from them.
            if (element is ButtonBase { Command: not null } command and not RepeatButton)
            {
                command.IsEnabled = false;
            }

            if (element is ListBox list)
            {
                // Also serves as the marker the unrestricted branch looks for when resetting the
                // background.
                list.Background = Brushes.Transparent;
            }

            // Applies to toggles, including CheckBoxes, whose IsChecked binds straight to a
            // DataContext property; a CheckBox reaching here gets the same outcome the
            // value-property branch above already gave it.
            if (element is ToggleButton toggle
                && BindingOperations.GetBinding(toggle, ToggleButton.IsCheckedProperty) is { RelativeSource: null, Source: null } commanded
                && commanded.Path?.Path is string toggledProperty)
            {
                if (toggledProperty == "Interlock")
                {
                    toggle.SetBinding(UIElement.IsEnabledProperty, new Binding("CanCommandAssembly"));
                }
                else
                {
                    toggle.IsEnabled = false;
                }
            }
        }

        Apply(SelectedCompressorContent);
    }

    /// <summary>
    /// Defaults to 4 and is recalculated by FleetWorkspace_SizeChanged from the fleet area's width.
    /// </summary>
    public static readonly DependencyProperty FleetColumnsProperty =
        DependencyProperty.Register(nameof(FleetColumns), typeof(int), typeof(CompressorsPage), new PropertyMetadata(4));

    public int FleetColumns
    {
        get => (int)GetValue(FleetColumnsProperty);
        set => SetValue(FleetColumnsProperty, value);
    }

    /// <summary>
    /// Runs on every load, so the refresh and the lock overlay reflect the license and connection
    /// state each time the page is shown.
    /// </summary>
    private void CompressorsPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is CompressorsViewModel vm)
            vm.RefreshConnectionOptions();

        // Without the LiveSystem feature the overlay covers the page; with it the overlay is
        // hidden again.
        if (!_licenseService.HasFeature("LiveSystem"))
        {
            LockOverlay.Visibility = Visibility.Visible;
        }
        else
        {
            LockOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Selects and shows the live programmer for the compressor with the given
    /// number.
    /// </summary>
    public void RevealCompressor(int number)
    {
        // Deferred to Loaded priority so a page that was just navigated to has bound and generated
        // its fleet list first; nothing happens when DataContext is assembly equipment or no
        // compressor has that number.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (DataContext is not CompressorsViewModel vm)
            {
                return;
            }

            CompressorInstanceViewModel? target = vm.Compressors.FirstOrDefault(c => c.CompressorNumber == number);
            if (target == null)
            {
                return;
            }

            vm.SelectedLiveCompressor = target;
            vm.SelectedLiveTabIndex = 0;

            // Make sure the compressor is visible in the fleet list.
            CompressorFleet.ScrollIntoView(target);
        });
    }

    /// <summary>
    /// The handler can run before every named element is connected, so it returns until all three
    /// exist.
    /// </summary>
    private void EquipmentWorkspace_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (EquipmentControlsCard == null || EquipmentNavigation == null || FleetWorkspace == null)
        {
            return;
        }

        // The card may take half of what remains: a 900 workspace with a 60 navigation bar and
        // margins of 10, 10, 12 and 12 leaves 796, so the card is capped at 398; a negative
        // remainder is clamped to 0.
        double availableHeight = EquipmentWorkspace.ActualHeight
            - EquipmentNavigation.ActualHeight
            - EquipmentControlsCard.Margin.Top
            - EquipmentControlsCard.Margin.Bottom
            - FleetWorkspace.Margin.Top
            - FleetWorkspace.Margin.Bottom;
        EquipmentControlsCard.MaxHeight = Math.Max(0, availableHeight / 2);
    }

    private void FleetWorkspace_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Wide when the area is at least 1040 across, or when it is shorter than 450 and at least
        // 820 across; 900 by 400 is wide, 900 by 600 is not.
        bool wide = FleetWorkspace.ActualWidth >= 1040 || (FleetWorkspace.ActualHeight < 450 && FleetWorkspace.ActualWidth >= 820);
        FleetColumn.Width = new GridLength(wide ? 244 : 0);
        // Narrow layouts fit one column per 200 after a 32 allowance: 900 gives (900 - 32) / 200 =
        // 4.34, truncated to 4; anything under 232 still yields 1.
        FleetColumns = wide ? 1 : Math.Max(1, (int)((FleetWorkspace.ActualWidth - 32) / 200));
        // Wide puts the fleet in its own 244 column with unlimited list height; narrow moves it
        // above the editor, spanning both columns, with the list capped at 170.
        Grid.SetRow(FleetPanel, wide ? 1 : 0);
        Grid.SetColumnSpan(FleetPanel, wide ? 1 : 2);
        FleetPanel.Margin = wide ? new Thickness(0, 0, 12, 0) : new Thickness(0, 0, 0, 10);
        CompressorFleet.MaxHeight = wide ? double.PositiveInfinity : 170;
    }

    private void CompressorFleet_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested in the fleet's items, so only changes
        // raised by the fleet list itself scroll it.
        if (!ReferenceEquals(e.OriginalSource, CompressorFleet))
        {
            return;
        }

        if (CompressorFleet.SelectedItem is { } selected)
        {
            CompressorFleet.ScrollIntoView(selected);
        }
    }

    private void InspectContext_Click(object sender, RoutedEventArgs e)
    {
        // Assembly-presented compressors never open the system context panel.
        if (sender is FrameworkElement element && element.DataContext is CompressorInstanceViewModel { IsAssemblyPresentation: true })
        {
            return;
        }

        if (sender is FrameworkElement fe && fe.DataContext is CompressorInstanceViewModel compressor)
        {
            if (Window.GetWindow(this)?.DataContext is MainWindowViewModel shell)
            {
                // The overview key is built from the compressor number, so compressor 3 is
                // selected as "compressor-3"; nothing happens unless the window's DataContext is
                // MainWindowViewModel.
                shell.SystemContext.SelectForOverview($"compressor-{compressor.CompressorNumber}", shell.SystemContext.HasActiveTopology);
                shell.SystemContext.IsOpen = true;
            }
        }
    }

    private void IpAddressTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is CompressorsViewModel vm)
        {
            // The warning check runs when the address field loses focus rather than on every
            // keystroke.
            vm.ShowIpAddressWarningIfNeeded();
        }
    }

    private void GoToLicense_Click(object sender, RoutedEventArgs e)
    {
        _navigationService.NavigateTo<LicensePage>();
    }

    /// <summary>
    /// Without the BehaviorModel feature the user is sent to the license page instead.
    /// </summary>
    private void OpenBehaviorWorkspace_Click(object sender, RoutedEventArgs e)
    {
        if (_licenseService.HasFeature("BehaviorModel"))
        {
            _navigationService.NavigateTo<TrainedModelPage>();
        }
        else
        {
            _navigationService.NavigateTo<LicensePage>();
        }
    }

    private void OpenIo_Click(object sender, RoutedEventArgs e) => _navigationService.NavigateTo<IoPage>();

    /// <summary>
    /// Under 1200 across, the mode and status block drops to row 1 spanning five columns with a top
    /// gap; otherwise it sits in row 0, column 2, with a left gap.
    /// </summary>
    private void ResponseHeader_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        bool stacked = e.NewSize.Width < 1200;
        Grid.SetRow(ResponseModeAndStatus, stacked ? 1 : 0);
        Grid.SetColumn(ResponseModeAndStatus, stacked ? 0 : 2);
        Grid.SetColumnSpan(ResponseModeAndStatus, stacked ? 5 : 1);
        ResponseModeAndStatus.Margin = stacked ? new Thickness(0, 10, 0, 0) : new Thickness(12, 0, 0, 0);
    }

    private void OpenBehavior_Click(object sender, RoutedEventArgs e)
    {
        // Without the feature, no setup request is made and the license page opens instead.
        if (!_licenseService.HasFeature("BehaviorModel"))
        {
            _navigationService.NavigateTo<LicensePage>();
            return;
        }

        // Request the primary behavior setup before opening the workspace.
        if (DataContext is CompressorsViewModel vm)
        {
            // The request is placed before navigating, so it is already pending when the behavior
            // workspace opens.
            vm.RequestOpenPrimaryBehaviorSetup();
        }
        _navigationService.NavigateTo<TrainedModelPage>();
    }

    private void ToggleBitPanel_Click(object sender, RoutedEventArgs e)
    {
        // The point is carried in the button's Tag, not its DataContext.
        if (sender is Button btn && btn.Tag is CompressorPointViewModel pt)
        {
            pt.IsBitPanelOpen = !pt.IsBitPanelOpen;
        }
    }

    /// <summary>
    /// Open buttons carry their compressor in Tag and toggle a panel; close buttons locate the
    /// compressor through an enclosing Border, each handler passing its own panel key.
    /// </summary>
    private void FaultWord1Button_Click(object sender, RoutedEventArgs e)
    {
        TogglePopupPanel(sender, CompressorPopupPanelKey.FaultWord1);
    }

    private void CloseFaultPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.FaultWord1);
    }

    private void BearingFaultsButton_Click(object sender, RoutedEventArgs e)
    {
        TogglePopupPanel(sender, CompressorPopupPanelKey.BearingFaults);
    }

    private void CloseBearingPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.BearingFaults);
    }

    private void MotorFaultsButton_Click(object sender, RoutedEventArgs e)
    {
        TogglePopupPanel(sender, CompressorPopupPanelKey.MotorFaults);
    }

    private void CloseMotorPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.MotorFaults);
    }

    private void SensorFaultsButton_Click(object sender, RoutedEventArgs e)
    {
        TogglePopupPanel(sender, CompressorPopupPanelKey.SensorFaults);
    }

    private void CloseSensorPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.SensorFaults);
    }

    private void CcAlarmsButton_Click(object sender, RoutedEventArgs e)
    {
        TogglePopupPanel(sender, CompressorPopupPanelKey.CcAlarms);
    }

    private void SensorAlarmsButton_Click(object sender, RoutedEventArgs e)
    {
        TogglePopupPanel(sender, CompressorPopupPanelKey.SensorAlarms);
    }

    private void CloseCcAlarmsPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.CcAlarms);
    }

    private void CloseSensorAlarmsPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.SensorAlarms);
    }

    private void CompressorStatusButton_Click(object sender, RoutedEventArgs e)
    {
        TogglePopupPanel(sender, CompressorPopupPanelKey.CompressorStatus);
    }

    private void CloseCompressorStatusPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.CompressorStatus);
    }

    private void CloseVtControlStatusPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtControlStatus);
    }

    private void CloseVtTFault1Panel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtTFault1);
    }

    private void CloseVtTFault2Panel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtTFault2);
    }

    private void CloseVtTFault3Panel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtTFault3);
    }

    private void CloseVtTWarning1Panel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtTWarning1);
    }

    private void CloseVtTWarning2Panel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtTWarning2);
    }

    private void CloseVtTWarning3Panel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtTWarning3);
    }

    private void CloseVtVfdFault1LowPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtVfdFault1Low);
    }

    private void CloseVtVfdFault1HighPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtVfdFault1High);
    }

    private void CloseVtVfdFault2LowPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtVfdFault2Low);
    }

    private void CloseVtVfdFault2HighPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtVfdFault2High);
    }

    private void CloseVtVfdWarning1LowPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtVfdWarning1Low);
    }

    private void CloseVtVfdWarning1HighPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtVfdWarning1High);
    }

    private void CloseVtVfdWarning2LowPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtVfdWarning2Low);
    }

    private void CloseVtVfdWarning2HighPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtVfdWarning2High);
    }

    private void CloseVtBearingFaultPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtBearingFault);
    }

    private void CloseVtCapacityStatusPanel_Click(object sender, RoutedEventArgs e)
    {
        ClosePopupPanel(sender, CompressorPopupPanelKey.VtCapacityStatus);
    }

    private void CloseAccessPopup_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the other close handlers, this one reads the compressor from the button's own
        // DataContext rather than from an enclosing Border.
        if (sender is Button btn && btn.DataContext is CompressorInstanceViewModel compressor)
        {
            compressor.ClosePopupPanel(CompressorPopupPanelKey.Access);
        }
    }

    private static void TogglePopupPanel(object sender, CompressorPopupPanelKey panel)
    {
        // Does nothing when the sender is not a Button whose Tag is a compressor.
        if (sender is Button { Tag: CompressorInstanceViewModel compressor })
        {
            compressor.TogglePopupPanel(panel);
        }
    }

    private static void ClosePopupPanel(object sender, CompressorPopupPanelKey panel)
    {
        // Only the nearest Border is checked; if its DataContext is not a compressor, the search
        // stops there and nothing is closed.
        if (sender is Button button
            && FindAncestor<Border>(button)?.DataContext is CompressorInstanceViewModel compressor)
        {
            compressor.ClosePopupPanel(panel);
        }
    }

    private void OpenLogsFolder_Click(object sender, RoutedEventArgs e)
    {
        var logsFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelteRex", "Logs");
        // Creating the folder first, which leaves an existing one as it is, ensures Explorer
        // always has a directory to open.
        System.IO.Directory.CreateDirectory(logsFolder);
        Process.Start("explorer.exe", logsFolder);
    }

    /// <summary>
    /// The starting element itself is tested first, then each visual parent in turn; null is
    /// returned when the root is passed without a match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match)
            {
                return match;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
