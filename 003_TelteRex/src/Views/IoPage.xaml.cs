/*
 * Code-behind for a page that shows I/O module settings and switches its data context between a
 * standalone view model and the equipment of an active plant assembly. The constructor sets the
 * standalone view model before AttachAssembly so it can be captured. Visibility and context are
 * rewired on load and whenever the integration raises PropertyChanged. Each load refreshes
 * connection options and shows a lock overlay unless the license grants the feature.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TelteRex.Services;
using TelteRex.ViewModels;
using System.Windows.Input;

namespace TelteRex.Views
{
    public partial class IoPage : Page
    {
        private readonly ILicenseService _licenseService;
        private readonly INavigationService _navigationService;

        /// <summary>
        /// With no integration nothing is wired, so the page keeps the view model given to the
        /// constructor.
        /// </summary>
        private void AttachAssembly(SystemIntegrationViewModel? integration)
        {
            if (integration == null)
            {
                return;
            }

            // Captured before any Wire call replaces DataContext, so leaving assembly mode
            // restores the standalone view model.
            var standalone = DataContext;
            // Subscribing on each Loaded and unsubscribing on Unloaded stops the page from
            // reacting to the integration while it is not shown.
            Loaded += (_, _) =>
            {
                integration.PropertyChanged += OnIntegrationChanged;
                Wire();
            };
            Unloaded += (_, _) => integration.PropertyChanged -= OnIntegrationChanged;
            // Runs once right away so the initial visibility and context match the integration's
            // state before the first load.
            Wire();

            void OnIntegrationChanged(object? sender, PropertyChangedEventArgs args) => Wire();

            void Wire()
            {
                var pc = integration.PlantComposition;
                // A null PlantComposition counts as no active assembly, so the null-forgiving pc!
                // below is only reached when pc is non-null.
                var assembly = pc?.IsAssemblyActive == true;
                IoStandaloneConnection.Visibility = assembly ? Visibility.Collapsed : Visibility.Visible;
                AssemblyIoHeader.Visibility = assembly ? Visibility.Visible : Visibility.Collapsed;
                AssemblyIoSelector.Visibility = assembly ? Visibility.Visible : Visibility.Collapsed;
                AssemblyIoHeader.DataContext = pc;
                DataContext = assembly ? pc!.Equipment : standalone;
            }
        }

        public IoPage(IoModuleViewModel viewModel, ILicenseService licenseService, INavigationService navigationService, SystemIntegrationViewModel? integration = null)
        {
            InitializeComponent();
            DataContext = viewModel;
            AttachAssembly(integration);
            _licenseService = licenseService;
            _navigationService = navigationService;
            // Registered after the Loaded handler that AttachAssembly adds, so Wire has already
            // set DataContext when this handler inspects it.
            Loaded += IoPage_Loaded;
        }

        private void IoPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Skipped whenever DataContext is not an IoModuleViewModel.
            if (DataContext is IoModuleViewModel viewModel)
            {
                viewModel.RefreshConnectionOptions();
            }

            // Premium Feature Check: Use "IOModule" as feature name
            if (!_licenseService.HasFeature("IOModule"))
            {
                LockOverlay.Visibility = Visibility.Visible;
            }
            else
            {
                LockOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private void IpAddressTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (DataContext is IoModuleViewModel viewModel)
            {
                viewModel.ShowIpAddressWarningIfNeeded();
            }
        }

        private void GoToLicense_Click(object sender, RoutedEventArgs e)
        {
            _navigationService.NavigateTo<LicensePage>();
        }

        private void OpenCompressors_Click(object sender, RoutedEventArgs e)
        {
            _navigationService.NavigateTo<CompressorsPage>();
        }

        private void TemperatureInput_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!TryGetWheelStep(out double step)) return;
            // The channel comes from the Tag of the element under the cursor, and a positive Delta
            // means wheel up. Ctrl with wheel up adds 2.0, and Shift with wheel down subtracts
            // 1.0.
            if (sender is not FrameworkElement fe || fe.Tag is not TelteRex.Models.IoAnalogChannel ch) return;
            if (DataContext is not IoModuleViewModel vm) return;
            vm.AdjustTemperature(ch, e.Delta > 0 ? step : -step);
            // Marking the preview event handled keeps the wheel from also scrolling the parent.
            e.Handled = true;
        }

        /// <summary>
        /// Scroll-wheel increments/decrements an analog input value while the cursor is over an analog row.
        /// Only active while a modifier is held: Ctrl for a step of 2.0, Shift for a step of 1.0.
        /// </summary>
        private void AnalogInput_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!TryGetWheelStep(out double step)) return;
            if (sender is not FrameworkElement fe || fe.Tag is not TelteRex.Models.IoAnalogChannel ch) return;
            if (DataContext is not IoModuleViewModel vm) return;
            vm.AdjustAnalogInput(ch, e.Delta > 0 ? step : -step);
            e.Handled = true;
        }

        private static bool TryGetWheelStep(out double step)
        {
            // Ctrl is tested first, so Ctrl+Shift together yields 2.0. With neither key held the
            // step is 0 and the handlers leave the event unhandled.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) { step = 2.0; return true; }
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) { step = 1.0; return true; }
            step = 0; return false;
        }
    }
}
