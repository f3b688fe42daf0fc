/*
 * Backs the main window shell. It turns navigation requests into the displayed page, keeps the
 * left-menu selection flags, window title and status chips in step, and sends menu commands either
 * to a standalone page or into an active modular plant workspace. A command goes through the
 * navigation service's NavigationRequested event into OnNavigationRequested. That handler may
 * redirect the page type, moves event subscriptions to the new page's view models, then recomputes
 * selection and title in that order. Compressor, I/O and integration view models push changes
 * through PropertyChanged handlers that rebuild the derived display strings, and settings and
 * license events refresh language and license text the same way.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.Views;
using TelteRex.Helpers;

namespace TelteRex.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Resolves pages by their type during navigation, and fetches the integration, compressor and
    /// I/O view models when a command or handler needs them.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly INavigationService _navigationService;
    private readonly ISettingsService _settingsService;
    private readonly ILocalizationService _localizationService;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Single manual window reused across help requests; its Closed handler resets this to null so
    /// the next request builds a fresh one.
    /// </summary>
    private UserManualWindow? _userManualWindow;
    /// <summary>
    /// Last focused element inside the current page, held weakly so an element that is no longer
    /// shown can still be collected; ShowUserManual reads it to pick a help topic.
    /// </summary>
    private WeakReference<DependencyObject>? _helpContextElement;

    [ObservableProperty]
    private Page? _currentPage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoBackCommand))]
    private bool _canNavigateBack;

    [ObservableProperty]
    private bool _isHomeSelected;

    [ObservableProperty]
    private bool _isMonitorSelected;

    [ObservableProperty]
    private bool _isIoSelected;

    [ObservableProperty]
    private bool _isCompressorsSelected;

    [ObservableProperty]
    private bool _isSystemSelected;

    [ObservableProperty]
    private bool _isPlantTestSelected;

    [ObservableProperty]
    private bool _isSettingsExpanded;

    [ObservableProperty]
    private bool _isPersonalizationSelected;

    [ObservableProperty]
    private bool _isLicenseSelected;

    [ObservableProperty]
    private bool _isAboutSelected;

    // Left Menu
    [ObservableProperty]
    private bool _isMenuExpanded = true;

    [ObservableProperty]
    private string _currentLanguageDisplay = string.Empty;

    // License Info
    [ObservableProperty]
    private bool _hasLicense;

    [ObservableProperty]
    private string _licenseBadge = string.Empty;

    [ObservableProperty]
    private string _licenseStatusText = string.Empty;

    [ObservableProperty]
    private string _licenseUserName = "Unlicensed";

    [ObservableProperty]
    private string _licenseInitials = "MS";

    [ObservableProperty]
    private string _appName = "QuavoDor";

    [ObservableProperty]
    private string _appFullName = "QuavoDor™ — HVAC Compressor & Plant Control Test Platform";

    [ObservableProperty]
    private string _licenseHolderName = string.Empty;

    [ObservableProperty]
    private string _licenseTypeDisplay = string.Empty;

    [ObservableProperty]
    private string _licenseCoverageDisplay = string.Empty;

    [ObservableProperty]
    private string _simulationModeLabel = "Off";

    [ObservableProperty]
    private string _simulationModeState = "Off";

    [ObservableProperty]
    private string _simulationModeColor = "#9E9E9E";

    [ObservableProperty]
    private string _simulationModeIcon = "⏸";

    // Compressors Server Status
    [ObservableProperty]
    private bool _isCompressorsServerRunning;

    [ObservableProperty]
    private string _compressorsConnectionDetails = string.Empty;

    [ObservableProperty]
    private string _compressorsTypes = string.Empty;

    [ObservableProperty]
    private bool _isCompressorsLedOn;

    /// <summary>
    /// Starts as the container's compressor view model and is replaced by the DataContext of each
    /// CompressorsPage navigated to; the chip and the compressor status read from whichever
    /// instance is held here.
    /// </summary>
    private CompressorsViewModel? _compressorsViewModel;

    // IO Server Status
    [ObservableProperty]
    private bool _isIoServerRunning;

    [ObservableProperty]
    private string _ioConnectionDetails = string.Empty;

    [ObservableProperty]
    private bool _isIoLedOn;

    /// <summary>
    /// Null until an IoPage is first shown, so the I/O status fields keep their defaults until
    /// then.
    /// </summary>
    private IoModuleViewModel? _ioModuleViewModel;
    /// <summary>
    /// Page type actually displayed after modular redirection; used to recompute selection and
    /// title when the integration workspace changes without a new navigation.
    /// </summary>
    private Type? _currentPageType;
    /// <summary>
    /// View model of the shown page when it is a SystemIntegrationViewModel, otherwise null; its
    /// PropertyChanged subscription moves with it on each navigation.
    /// </summary>
    private SystemIntegrationViewModel? _integrationNavigation;
    /// <summary>
    /// Last integration view model passed to AttachModularActivation; unlike the navigation field
    /// it is not cleared when another page is shown, so Assembly stays available from any page.
    /// </summary>
    private SystemIntegrationViewModel? _assemblyIntegration;

    public SystemContextViewModel SystemContext { get; }

    /// <summary>
    /// Page Header is reserved for contextual screens. Assembly favorites intentionally
    /// replace it in Home, Control, I/O and Compressors.
    /// </summary>
    public bool ShowSystemContext
    {
        get
        {
            // An active assembly hides the header on every page, before any page-type check runs.
            if (Assembly?.IsAssemblyActive == true)
            {
                return false;
            }

            if (CurrentPage is SystemIntegrationPage systemPage)
            {
                // On the integration page the header shows unless its view model is in a modular
                // workspace; a page whose DataContext is not that view model also shows it.
                return systemPage.DataContext is not SystemIntegrationViewModel integration ||
                       !integration.IsModularWorkspace;
            }

            return CurrentPage is HomePage or CompressorsPage or IoPage or SystemMonitorPage;
        }
    }

    /// <summary>
    /// Records the element only when HelpContext places it within the current page, so focus
    /// outside the page does not replace the last in-page context; when the check passes, a null
    /// element clears the record.
    /// </summary>
    public void TrackHelpContext(DependencyObject? element)
    {
        if (CurrentPage is null || !HelpContext.IsWithin(element, CurrentPage))
        {
            return;
        }

        _helpContextElement = element is null ? null : new WeakReference<DependencyObject>(element);
    }

    [RelayCommand]
    private void ShowUserManual()
    {
        // Keyboard focus at the moment of the request is offered first, so a focused control
        // inside the page replaces whatever was tracked earlier.
        TrackHelpContext(Keyboard.FocusedElement as DependencyObject);
        DependencyObject? trackedElement = null;
        // If nothing is tracked or the element has been collected, trackedElement stays null and
        // Resolve gets only the page.
        _helpContextElement?.TryGetTarget(out trackedElement);
        string topic = HelpContext.Resolve(CurrentPage, trackedElement);

        // An open manual is reused: it switches topic, a minimized window is restored, and it is
        // activated instead of a second copy being opened.
        if (_userManualWindow is not null)
        {
            _userManualWindow.OpenTopic(topic);
            if (_userManualWindow.WindowState == WindowState.Minimized)
            {
                _userManualWindow.WindowState = WindowState.Normal;
            }
            _userManualWindow.Activate();
            return;
        }

        _userManualWindow = new UserManualWindow(_licenseService, _localizationService)
        {
            Owner = Application.Current.MainWindow
        };
        // Clearing the field on close is what lets the reuse branch above tell an open window from
        // a closed one.
        _userManualWindow.Closed += (_, _) => _userManualWindow = null;
        _userManualWindow.OpenTopic(topic);
        _userManualWindow.Show();
    }

    /// <summary>
    /// Computed once per process; every window title built here ends with it.
    /// </summary>
    private static readonly string AppVersion = GetAppVersion();

    private static string GetAppVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "v1.0.0";
    }

    public MainWindowViewModel(
        IServiceProvider serviceProvider,
        INavigationService navigationService,
        ISettingsService settingsService,
        ILocalizationService localizationService,
        ILicenseService licenseService)
    {
        _serviceProvider = serviceProvider;
        _navigationService = navigationService;
        _settingsService = settingsService;
        _localizationService = localizationService;
        _licenseService = licenseService;
        SystemContext = serviceProvider.GetRequiredService<SystemContextViewModel>();

        // Initialize with default from settings
        IsMenuExpanded = _settingsService.IsLeftMenuExpandedByDefault;

        // Initial title before any page is shown; the first handled navigation replaces it through
        // RefreshWindowTitle.
        Title = GetFullAppName() + " " + AppVersion;

        // Handlers are attached before the default navigation at the end of the constructor, so
        // the request raised by that navigation can reach OnNavigationRequested.
        _navigationService.NavigationRequested += OnNavigationRequested;
        _navigationService.CanGoBackChanged += OnCanGoBackChanged;
        _settingsService.SettingsChanged += OnSettingsChanged;

        // Subscribe to settings property changes for real-time menu state updates
        if (_settingsService is INotifyPropertyChanged npc)
        {
            // Only a settings service that raises PropertyChanged gives live menu updates;
            // otherwise the menu keeps the value read above, since OnSettingsChanged does not
            // touch it.
            npc.PropertyChanged += OnSettingsServicePropertyChanged;
        }

        _licenseService.LicenseChanged += OnLicenseChanged;

        // Subscribe to compressors view model property changes
        _compressorsViewModel = _serviceProvider.GetService<CompressorsViewModel>();
        // When the container has no compressor view model, the compressor chip and status keep
        // their field defaults until a CompressorsPage supplies one.
        if (_compressorsViewModel != null)
        {
            _compressorsViewModel.PropertyChanged += OnCompressorsViewModelPropertyChanged;
            UpdateCompressorsStatus();
            UpdateSimulationModeChip();
        }

        // Fills the language and license strings once here; afterwards they change only through
        // the settings and license events.
        UpdateLanguageDisplay();
        UpdateLicenseDisplay();

        // Navigate to System Setup by default
        NavigateToSystemCommand.Execute(null);
    }

    private void OnCanGoBackChanged(object? sender, EventArgs e)
    {
        // GoBackCommand's CanExecute is re-queried through the NotifyCanExecuteChangedFor
        // attribute on this property.
        CanNavigateBack = _navigationService.CanGoBack;
    }

    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        UpdateLicenseDisplay();
    }

    private void OnNavigationRequested(object? sender, Type pageType)
    {
        // Home, I/O, Compressors and Control requests become the integration page here when an
        // active modular plant accepts the destination.
        pageType = ResolveModularNavigation(pageType);
        // A type the container cannot resolve, or one that is not a Page, is ignored and the
        // current page stays.
        if (_serviceProvider.GetService(pageType) is Page page)
        {
            CurrentPage = page;
            OnPropertyChanged(nameof(ShowSystemContext));
            _currentPageType = pageType;
            // The workspace handler moves from the previous integration view model to the new one,
            // so a page no longer shown stops updating selection and title.
            if (_integrationNavigation is not null)
            {
                _integrationNavigation.PropertyChanged -= OnIntegrationWorkspaceChanged;
            }
            _integrationNavigation = page.DataContext as SystemIntegrationViewModel;
            if (_integrationNavigation is not null)
            {
                _integrationNavigation.PropertyChanged += OnIntegrationWorkspaceChanged;
                AttachModularActivation(_integrationNavigation);
            }
            // Must follow the swap of _integrationNavigation, because selection reads its
            // workspace flags, and must come before RefreshWindowTitle, which reads
            // IsPlantTestSelected.
            UpdateNavigationSelection(pageType);
            RefreshWindowTitle();

            // Update status when navigating to compressors page
            if (pageType == typeof(CompressorsPage))
            {
                if (page is CompressorsPage compressorsPage)
                {
                    // Unsubscribe from old view model if it exists
                    if (_compressorsViewModel != null)
                    {
                        _compressorsViewModel.PropertyChanged -= OnCompressorsViewModelPropertyChanged;
                    }
                    
                    // Get the new view model from the page
                    _compressorsViewModel = compressorsPage.DataContext as CompressorsViewModel;
                    
                    // Subscribe to new view model and update status
                    if (_compressorsViewModel != null)
                    {
                        _compressorsViewModel.PropertyChanged += OnCompressorsViewModelPropertyChanged;
                        UpdateCompressorsStatus();
                        UpdateSimulationModeChip();
                    }
                }
            }

            // Update status when navigating to IO page
            if (pageType == typeof(IoPage))
            {
                if (page is IoPage ioPage)
                {
                    // Unsubscribe from old view model if it exists
                    if (_ioModuleViewModel != null)
                    {
                        _ioModuleViewModel.PropertyChanged -= OnIoModuleViewModelPropertyChanged;
                    }
                    
                    // Get the new view model from the page
                    _ioModuleViewModel = ioPage.DataContext as IoModuleViewModel;
                    
                    // Subscribe to new view model and update status
                    if (_ioModuleViewModel != null)
                    {
                        _ioModuleViewModel.PropertyChanged += OnIoModuleViewModelPropertyChanged;
                        UpdateIoModuleStatus();
                    }
                }
            }
        }
    }

    private void OnCompressorsViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Connection fields and the LED rebuild the status text; CompressorCount and Compressors
        // are also in the chip list below, so a change to either runs both updates.
        if (e.PropertyName == nameof(CompressorsViewModel.IsServerRunning) ||
            e.PropertyName == nameof(CompressorsViewModel.ConnectionType) ||
            e.PropertyName == nameof(CompressorsViewModel.IpAddress) ||
            e.PropertyName == nameof(CompressorsViewModel.TcpPort) ||
            e.PropertyName == nameof(CompressorsViewModel.SerialPortName) ||
            e.PropertyName == nameof(CompressorsViewModel.BaudRate) ||
            e.PropertyName == nameof(CompressorsViewModel.CompressorCount) ||
            e.PropertyName == nameof(CompressorsViewModel.IsLedOn) ||
            e.PropertyName == nameof(CompressorsViewModel.Compressors))
        {
            UpdateCompressorsStatus();
        }

        if (e.PropertyName == nameof(CompressorsViewModel.ActiveSimulationMode))
        {
            UpdateSimulationModeChip();
        }

        // The state-based chip depends on the status level and summary, the behavior source mode
        // and the compressor list, so any of these rebuilds it.
        if (e.PropertyName is nameof(CompressorsViewModel.SimulationCardStatusLevel) or
            nameof(CompressorsViewModel.SimulationCardStatusSummary) or
            nameof(CompressorsViewModel.PrimaryBehaviorSourceMode) or
            nameof(CompressorsViewModel.CompressorCount) or
            nameof(CompressorsViewModel.Compressors))
        {
            UpdateSimulationModeChip();
        }
    }

    private void UpdateSimulationModeChip()
    {
        // A modular application plant takes precedence over the compressor simulation mode and is
        // shown even when no compressor view model is held.
        var modularWorkspace = _integrationNavigation?.ModularWorkspace;
        if (modularWorkspace?.IsApplicationPlant == true)
        {
            var modularLabel = $"Modular plant · {modularWorkspace.OperationTitle}";
            SimulationModeState = "Modular";
            SimulationModeLabel = modularLabel;
            SimulationModeColor = "#9575CD";
            SimulationModeIcon = "◈";
            return;
        }

        if (_compressorsViewModel == null)
        {
            return;
        }

        // Each mode maps to a state key, label, color and icon; e.g. Formula yields "Formula" with
        // the localized Home_ModeFormulaTitle text, and any mode outside the three named ones
        // yields the Off tuple.
        var (state, label, color, icon) = _compressorsViewModel.ActiveSimulationMode switch
        {
            SimulationModeType.Formula => ("Formula", GetResourceString("Home_ModeFormulaTitle", "Basic Calculated Model"), "#2196F3", "⚙"),
            SimulationModeType.TableDriven => ("TableDriven", GetResourceString("Home_ModeTableDrivenTitle", "Machine Log Replay"), "#FF9800", "▶"),
            SimulationModeType.StateBased => (GetStateBasedChipState(), GetStateBasedChipLabel(), GetStateBasedChipColor(), "◈"),
            _ => ("Off", GetResourceString("Common_Off", "Off"), "#9E9E9E", "⏸")
        };

        SimulationModeState = state;
        SimulationModeLabel = label;
        SimulationModeColor = color;
        SimulationModeIcon = icon;
    }

    private string GetStateBasedChipState()
    {
        // "Green" maps to the plain state, "Red" to the missing state, and any other level,
        // including a null view model, to the review state.
        return _compressorsViewModel?.SimulationCardStatusLevel switch
        {
            "Green" => "StateBased",
            "Red" => "StateBasedMissing",
            _ => "StateBasedReview"
        };
    }

    private string GetStateBasedChipColor()
    {
        // Uses the same three-way split on SimulationCardStatusLevel as GetStateBasedChipState, so
        // the chip's state key and color always agree.
        return _compressorsViewModel?.SimulationCardStatusLevel switch
        {
            "Green" => "#4CAF50",
            "Red" => "#F44336",
            _ => "#FF9800"
        };
    }

    private string GetStateBasedChipLabel()
    {
        var selectedSummary = GetSelectedBehaviorModelSummary();
        var compressors = _compressorsViewModel?.Compressors;

        // The global prefix is used only when there is at least one compressor and every one uses
        // the global fallback table; an empty list takes the normal branch.
        if (compressors is { Count: > 0 } &&
            compressors.All(compressor => compressor.BehaviorTableSourceMode == CompressorBehaviorTableSourceMode.GlobalFallback))
        {
            // E.g. all compressors global with summary "C1:A/B/Global" gives "CBM-G
            // C1:A/B/Global"; a blank summary falls back to the localized title instead.
            return string.IsNullOrWhiteSpace(selectedSummary)
                ? GetResourceString("Compressor_BehaviorSourceChipGlobal", "Behavior Model - Global")
                : $"CBM-G {selectedSummary}";
        }

        return string.IsNullOrWhiteSpace(selectedSummary)
            ? GetResourceString("Home_ModeStateBasedTitle", "Compressor Behavior Model")
            : $"CBM {selectedSummary}";
    }

    private string GetSelectedBehaviorModelSummary()
    {
        // No view model or no compressors yields an empty summary, which makes the label methods
        // use their localized titles.
        if (_compressorsViewModel == null || _compressorsViewModel.Compressors.Count == 0)
        {
            return string.Empty;
        }

        // Sorted by compressor number so the chip reads C1, C2 and so on whatever the collection
        // order, joined with "; ".
        return string.Join("; ", _compressorsViewModel.Compressors
            .OrderBy(compressor => compressor.CompressorNumber)
            .Select(FormatCompressorModelChip));
    }

    private static string FormatCompressorModelChip(CompressorInstanceViewModel compressor)
    {
        // The selected model is tried before the behavior identity's model; blank or UNKNOWN
        // values are skipped, and the compressor type is the last resort.
        var model = FirstUsefulToken(
            compressor.SelectedModel,
            compressor.BehaviorIdentity.Model);
        if (string.IsNullOrWhiteSpace(model))
        {
            model = compressor.CompressorType;
        }

        // Here the behavior identity is tried before the selected refrigerant, the reverse of the
        // model order.
        var refrigerant = FirstUsefulToken(
            compressor.BehaviorIdentity.Refrigerant,
            compressor.SelectedRefrigerant.ToString());
        // Without a refrigerant the slash is omitted, so the selection is just the model.
        var selection = string.IsNullOrWhiteSpace(refrigerant) ? model : $"{model}/{refrigerant}";

        if (compressor.IsTtMode)
        {
            // In TT mode an unknown lift mode is shown as standard; e.g. compressor 2 with model
            // "ab 12", refrigerant R, TT mode and global fallback gives "C2:ab12/R/Std/Global".
            var liftMode = FormatLiftMode(compressor.BehaviorIdentity.DisplayLiftMode == CompressorLiftMode.Unknown
                ? CompressorLiftMode.Standard
                : compressor.BehaviorIdentity.DisplayLiftMode);
            if (!string.IsNullOrWhiteSpace(liftMode))
            {
                selection += $"/{liftMode}";
            }
        }

        if (compressor.BehaviorTableSourceMode == CompressorBehaviorTableSourceMode.GlobalFallback)
        {
            selection += "/Global";
        }

        return $"C{compressor.CompressorNumber}:{selection}";
    }

    /// <summary>
    /// Returns the first value that is neither blank nor UNKNOWN in any letter case after trimming,
    /// with inner spaces removed; e.g. (" UNKNOWN ", " a b ") gives "ab", and all-unusable input
    /// gives an empty string.
    /// </summary>
    private static string FirstUsefulToken(params string?[] values)
    {
        foreach (var value in values)
        {
            var trimmed = value?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed) ||
                string.Equals(trimmed, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return trimmed.Replace(" ", string.Empty);
        }

        return string.Empty;
    }

    /// <summary>
    /// Any lift mode other than Standard and LowLift returns empty, which makes the caller skip the
    /// lift segment.
    /// </summary>
    private static string FormatLiftMode(CompressorLiftMode liftMode)
    {
        return liftMode switch
        {
            CompressorLiftMode.Standard => "Std",
            CompressorLiftMode.LowLift => "LL",
            _ => string.Empty
        };
    }

    private void OnIoModuleViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any change to a value shown in IoConnectionDetails, or to the LED, refreshes the I/O
        // status.
        if (e.PropertyName == nameof(IoModuleViewModel.IsServerRunning) ||
            e.PropertyName == nameof(IoModuleViewModel.ConnectionType) ||
            e.PropertyName == nameof(IoModuleViewModel.IpAddress) ||
            e.PropertyName == nameof(IoModuleViewModel.TcpPort) ||
            e.PropertyName == nameof(IoModuleViewModel.SerialPortName) ||
            e.PropertyName == nameof(IoModuleViewModel.BaudRate) ||
            e.PropertyName == nameof(IoModuleViewModel.DataBits) ||
            e.PropertyName == nameof(IoModuleViewModel.Parity) ||
            e.PropertyName == nameof(IoModuleViewModel.StopBits) ||
            e.PropertyName == nameof(IoModuleViewModel.IsLedOn))
        {
            UpdateIoModuleStatus();
        }
    }

    private void UpdateCompressorsStatus()
    {
        // Without a view model only the running flag is reset; LED, connection text and types keep
        // their last values.
        if (_compressorsViewModel == null)
        {
            IsCompressorsServerRunning = false;
            return;
        }

        IsCompressorsServerRunning = _compressorsViewModel.IsServerRunning;
        IsCompressorsLedOn = _compressorsViewModel.IsLedOn;

        // TCP shows "address:port"; every other connection type is formatted as a serial line.
        if (_compressorsViewModel.ConnectionType == ModbusConnectionType.Tcp)
        {
            CompressorsConnectionDetails = $"{_compressorsViewModel.IpAddress}:{_compressorsViewModel.TcpPort}";
        }
        else
        {
            // Parity values other than None, Even and Odd have no letter here and show as N.
            var parity = _compressorsViewModel.Parity switch
            {
                System.IO.Ports.Parity.None => "N",
                System.IO.Ports.Parity.Even => "E",
                System.IO.Ports.Parity.Odd => "O",
                _ => "N"
            };
            // Only Two prints "2"; every other stop-bit value prints "1", giving e.g. "COM3
            // 9600/8/E/1".
            var stopBits = _compressorsViewModel.StopBits == System.IO.Ports.StopBits.Two ? "2" : "1";
            CompressorsConnectionDetails = $"{_compressorsViewModel.SerialPortName} {_compressorsViewModel.BaudRate}/{_compressorsViewModel.DataBits}/{parity}/{stopBits}";
        }

        // Generate compressor type string like "Cc1-Cr2"
        if (_compressorsViewModel.Compressors.Count > 0)
        {
            // Kept in collection order, unlike the number-sorted chip summary.
            var compressorTypeStrings = _compressorsViewModel.Compressors
                .Select(c => $"{c.CompressorType}{c.CompressorNumber}")
                .ToArray();
            CompressorsTypes = string.Join("-", compressorTypeStrings);
        }
        else
        {
            CompressorsTypes = string.Empty;
        }
    }

    private void UpdateIoModuleStatus()
    {
        // Mirrors the compressor case: without a view model only the running flag is reset.
        if (_ioModuleViewModel == null)
        {
            IsIoServerRunning = false;
            return;
        }

        IsIoServerRunning = _ioModuleViewModel.IsServerRunning;
        IsIoLedOn = _ioModuleViewModel.IsLedOn;

        if (_ioModuleViewModel.ConnectionType == ModbusConnectionType.Tcp)
        {
            IoConnectionDetails = $"{_ioModuleViewModel.IpAddress}:{_ioModuleViewModel.TcpPort}";
        }
        else
        {
            var parity = _ioModuleViewModel.Parity switch
            {
                System.IO.Ports.Parity.None => "N",
                System.IO.Ports.Parity.Even => "E",
                System.IO.Ports.Parity.Odd => "O",
                _ => "N"
            };
            var stopBits = _ioModuleViewModel.StopBits == System.IO.Ports.StopBits.Two ? "2" : "1";
            IoConnectionDetails = $"{_ioModuleViewModel.SerialPortName} {_ioModuleViewModel.BaudRate}/{_ioModuleViewModel.DataBits}/{parity}/{stopBits}";
        }
    }

    private void UpdateNavigationSelection(Type pageType)
    {
        // Reset all
        IsHomeSelected = pageType == typeof(HomePage);
        IsMonitorSelected = pageType == typeof(SystemMonitorPage);
        IsIoSelected = pageType == typeof(IoPage);
        // The compressors entry is also marked for TrainedModelPage and IoPage, so on the I/O page
        // both the I/O and compressors entries are selected.
        IsCompressorsSelected = pageType == typeof(CompressorsPage) || pageType == typeof(TrainedModelPage) || pageType == typeof(IoPage);
        // Computed before the system flag, because System counts the integration page only when it
        // is not in plant-test mode.
        IsPlantTestSelected = pageType == typeof(SystemIntegrationPage) && _integrationNavigation?.IsPlantTestWorkspace == true;
        IsSystemSelected = pageType == typeof(SystemPage) || pageType == typeof(CsvPlaybackPage) ||
                           pageType == typeof(MathModelPage) || (pageType == typeof(SystemIntegrationPage) && !IsPlantTestSelected);

        // In a modular or assembly workspace the page type alone does not tell which entry is
        // current, so the integration view model's ModularNavigation string overrides the six
        // flags set above; e.g. "Io" marks both Io and Compressors.
        if (pageType == typeof(SystemIntegrationPage) &&
            (_integrationNavigation?.ModularWorkspace?.IsApplicationPlant == true ||
             _integrationNavigation?.PlantComposition?.IsAssemblyActive == true))
        {
            // The condition above guarantees _integrationNavigation is non-null here.
            var destination = _integrationNavigation!.ModularNavigation;
            IsHomeSelected = destination == "Home";
            IsMonitorSelected = destination == "Control";
            IsCompressorsSelected = destination is "Compressors" or "Io";
            IsIoSelected = destination == "Io";
            IsPlantTestSelected = destination == "Plant";
            IsSystemSelected = destination == "System";
        }
        // Settings flags are set after the modular override, which never changes them.
        IsPersonalizationSelected = pageType == typeof(PersonalizationPage);
        IsLicenseSelected = pageType == typeof(LicensePage);
        IsAboutSelected = pageType == typeof(AboutApplicationPage);

        // Auto-expand settings if a settings item is selected
        if (IsPersonalizationSelected || IsLicenseSelected || IsAboutSelected)
        {
            // Only expands; leaving a settings page never collapses the group.
            IsSettingsExpanded = true;
        }
    }

    private void OnIntegrationWorkspaceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only workspace switches matter here; other property changes on the integration view
        // model are ignored.
        if (e.PropertyName != nameof(SystemIntegrationViewModel.WorkspaceIndex))
        {
            return;
        }

        OnPropertyChanged(nameof(ShowSystemContext));
        // Before any handled navigation there is no page type to recompute selection from.
        if (_currentPageType is not null)
        {
            UpdateNavigationSelection(_currentPageType);
        }
        UpdateSimulationModeChip();
        RefreshWindowTitle();
    }

    [RelayCommand]
    private void NavigateToHome()
    {
        // Each menu command first offers its destination to an active modular plant and navigates
        // to the standalone page only when that is declined.
        if (NavigateModularPlant("Home"))
        {
            return;
        }

        _navigationService.NavigateTo<HomePage>();
    }

    [RelayCommand]
    private void NavigateToMonitor()
    {
        if (NavigateModularPlant("Control"))
        {
            return;
        }

        _navigationService.NavigateTo<SystemMonitorPage>();
    }

    [RelayCommand]
    private void NavigateToSystem()
    {
        if (NavigateModularPlant("System"))
        {
            return;
        }

        var integration = _serviceProvider.GetRequiredService<SystemIntegrationViewModel>();
        // Leaves plant-test mode first, so the System entry opens the design workspace rather than
        // plant test.
        if (integration.IsPlantTestWorkspace)
        {
            integration.OpenDesignWorkspaceCommand.Execute(null);
        }
        _navigationService.NavigateTo<SystemIntegrationPage>();
    }

    [RelayCommand]
    private void NavigateToPlantTest()
    {
        if (NavigateModularPlant("Plant"))
        {
            return;
        }

        // Switches the container's integration view model into plant-test mode before the page is
        // shown.
        _serviceProvider.GetRequiredService<SystemIntegrationViewModel>().OpenPlantTestWorkspaceCommand.Execute(null);
        _navigationService.NavigateTo<SystemIntegrationPage>();
    }

    [RelayCommand]
    private void NavigateToPersonalization()
    {
        // Settings pages skip modular routing and always navigate directly.
        _navigationService.NavigateTo<PersonalizationPage>();
    }

    [RelayCommand]
    private void NavigateToLicense()
    {
        _navigationService.NavigateTo<LicensePage>();
    }

    [RelayCommand]
    private void NavigateToPrivacy()
    {
        _navigationService.NavigateTo<PrivacyPage>();
    }

    [RelayCommand]
    private void NavigateToIo()
    {
        if (NavigateModularPlant("Io"))
        {
            return;
        }

        _navigationService.NavigateTo<IoPage>();
    }

    [RelayCommand]
    private void NavigateToCompressors()
    {
        if (NavigateModularPlant("Compressors"))
        {
            return;
        }

        _navigationService.NavigateTo<CompressorsPage>();
    }

    [RelayCommand]
    private void NavigateToAbout()
    {
        _navigationService.NavigateTo<AboutApplicationPage>();
    }

    [RelayCommand]
    private void ToggleMenu()
    {
        IsMenuExpanded = !IsMenuExpanded;
    }

    /// <summary>
    /// Enabled only while CanNavigateBack, which mirrors the navigation service's CanGoBack.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNavigateBack))]
    private void GoBack()
    {
        _navigationService.GoBack();
    }

    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        // A settings change refreshes language, license, chip and title together, since each
        // builds text from localized strings.
        UpdateLanguageDisplay();
        UpdateLicenseDisplay();
        UpdateSimulationModeChip();
        RefreshWindowTitle();
    }

    private void OnSettingsServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Update menu state when settings service property changes
        if (e.PropertyName == nameof(ISettingsService.IsLeftMenuExpandedByDefault))
        {
            // Changing the default setting overwrites whatever state ToggleMenu left the menu in.
            IsMenuExpanded = _settingsService.IsLeftMenuExpandedByDefault;
        }
    }

    private void UpdateLanguageDisplay()
    {
        var lang = _localizationService.CurrentLanguage;
        // Shown as the language code and native name joined by " - ".
        CurrentLanguageDisplay = $"{lang.Code} - {lang.NativeName}";
    }

    private void UpdateLicenseDisplay()
    {
        HasLicense = _licenseService.HasValidLicense;
        AppName = GetShortAppName();
        AppFullName = GetFullAppName();

        if (HasLicense)
        {
            // Badge is the edition name in upper case, with a localized trial suffix after " · "
            // for trial licenses.
            LicenseBadge = _licenseService.EditionName.ToUpperInvariant();
            if (_licenseService.IsTrial)
            {
                LicenseBadge = $"{LicenseBadge} · {GetResourceString("License_TypeTrial", "Trial")}";
            }
            LicenseUserName = _licenseService.CustomerName;
            LicenseHolderName = _licenseService.CustomerName;
            LicenseTypeDisplay = $"{_licenseService.EditionName} · {_licenseService.LicenseType}";
            LicenseCoverageDisplay = TelteRex.Licensing.LicenseEditionPolicy.GetCoverageDescription(_licenseService.Edition);
            // Built from the two values just assigned, so they must be set first.
            LicenseStatusText = $"{LicenseTypeDisplay} · {LicenseCoverageDisplay}";

            // Two or more words take the first letter of the first and last word ("x y z" gives
            // "XZ"); one word of at least two characters gives its first two characters; anything
            // else gets the default.
            var names = _licenseService.CustomerName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (names.Length >= 2)
            {
                LicenseInitials = $"{names[0][0]}{names[^1][0]}".ToUpper();
            }
            else if (names.Length == 1 && names[0].Length >= 2)
            {
                LicenseInitials = names[0][..2].ToUpper();
            }
            else
            {
                LicenseInitials = "MS";
            }
        }
        else
        {
            LicenseBadge = _licenseService.EditionName.ToUpperInvariant();
            // Without a license the user line shows the full app name and the holder name is
            // cleared.
            LicenseUserName = AppFullName;
            LicenseHolderName = string.Empty;
            LicenseTypeDisplay = _licenseService.LicenseType;
            LicenseCoverageDisplay = TelteRex.Licensing.LicenseEditionPolicy.GetCoverageDescription(_licenseService.Edition);
            LicenseStatusText = $"{_licenseService.EditionName} · {LicenseCoverageDisplay}";
            LicenseInitials = "MS";
        }
    }

    private void RefreshWindowTitle()
    {
        // Order of precedence: no page yet gives the full app name, a modular workspace a fixed
        // label, plant-test mode its localized title, otherwise the page type's title; the version
        // is appended in every case.
        var pageTitle = _currentPageType == null
            ? GetFullAppName()
            : _integrationNavigation?.IsModularWorkspace == true
                ? "Modular project"
                : IsPlantTestSelected
                    ? GetResourceString("PlantTest_Title", "Plant Test")
                    : GetLocalizedPageTitle(_currentPageType);

        Title = $"{pageTitle} {AppVersion}";
    }

    private static string GetLocalizedPageTitle(Type pageType)
    {
        // Matches on the type's simple name; types not listed fall back to the full app name.
        return pageType.Name switch
        {
            nameof(HomePage) => GetResourceString("Navigation_Home", "Plant Overview"),
            nameof(SystemMonitorPage) => GetResourceString("Navigation_Monitor", "Control Monitor"),
            nameof(SystemPage) => GetResourceString("System_Title", "Simulation Setup"),
            nameof(CsvPlaybackPage) => GetResourceString("SimPage_CsvPlaybackTitle", "Machine Log Replay"),
            nameof(TrainedModelPage) => $"{GetResourceString("LiveWorkspace_Title", "Live Equipment")} · {GetResourceString("LiveWorkspace_Compressors", "Compressors")} · {GetResourceString("LiveWorkspace_Models", "Behavior models")}",
            nameof(MathModelPage) => GetResourceString("SimPage_MathModelTitle", "Basic Calculated Model"),
            nameof(PersonalizationPage) => GetResourceString("Personalization_Title", "Personalization"),
            nameof(LicensePage) => GetResourceString("Navigation_License", "License"),
            nameof(PrivacyPage) => GetResourceString("Privacy_Title", "Privacy and Security"),
            nameof(AboutApplicationPage) => GetResourceString("About_Title", "About QuavoDor"),
            nameof(IoPage) => $"{GetResourceString("LiveWorkspace_Title", "Live Equipment")} · {GetResourceString("Navigation_Io", "IO Module")}",
            nameof(CompressorsPage) => $"{GetResourceString("LiveWorkspace_Title", "Live Equipment")} · {GetResourceString("LiveWorkspace_Compressors", "Compressors")}",
            nameof(SystemIntegrationPage) => GetResourceString("Navigation_System", "System Setup"),
            _ => GetFullAppName()
        };
    }

    private static string GetShortAppName()
    {
        return GetResourceString("MainWindow_AppNameShort", "QuavoDor");
    }

    private static string GetFullAppName()
    {
        return GetResourceString("About_ApplicationName", "QuavoDor™ — Modular HVAC Testing");
    }

    private static string GetResourceString(string key, string fallback) =>
        LocalizationResourceHelper.GetString(key, fallback);
    /// <summary>
    /// Null until AttachModularActivation has seen an integration view model.
    /// </summary>
    public PlantCompositionViewModel? Assembly => _assemblyIntegration?.PlantComposition;

    [RelayCommand]
    private void OpenAssemblyEquipment(PlantEquipmentTarget target)
    {
        // A null command parameter is ignored.
        if (target is null)
        {
            return;
        }

        // Asks the assembly's equipment to select the target and navigates by the kind it returns;
        // a null result, when no assembly is held, or any other kind leaves the page unchanged.
        var kind = Assembly?.Equipment.SelectTarget(target);
        if (kind is PlantEquipmentKind.Io)
        {
            NavigateToIo();
        }
        else if (kind is PlantEquipmentKind.Compressor)
        {
            NavigateToCompressors();
        }
    }

    private Type ResolveModularNavigation(Type pageType)
    {
        // Only these four page types can be redirected; every other type is returned unchanged.
        var destination = pageType == typeof(HomePage)
            ? "Home"
            : pageType == typeof(IoPage) ? "Io"
            : pageType == typeof(CompressorsPage) ? "Compressors"
            : pageType == typeof(SystemMonitorPage) ? "Control"
            : null;
        if (destination is null)
        {
            return pageType;
        }

        var integration = _serviceProvider.GetRequiredService<SystemIntegrationViewModel>();
        // When the active modular plant accepts the destination, the integration page is shown
        // instead of the requested standalone page.
        return integration.NavigateActiveModular(destination) ? typeof(SystemIntegrationPage) : pageType;
    }

    private void AttachModularActivation(SystemIntegrationViewModel integration)
    {
        // Subscribes only when the instance changes, so returning to the same integration view
        // model does not add another handler.
        if (!ReferenceEquals(_assemblyIntegration, integration))
        {
            _assemblyIntegration = integration;
            integration.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(SystemIntegrationViewModel.PlantComposition) or
                    nameof(SystemIntegrationViewModel.CanUseLegacyWorkspace))
                {
                    // Composition and legacy-workspace changes can change Assembly and therefore
                    // ShowSystemContext, so both are re-announced.
                    OnPropertyChanged(nameof(Assembly));
                    OnPropertyChanged(nameof(ShowSystemContext));
                }
            };
            OnPropertyChanged(nameof(Assembly));
        }

        // Reassigned on every call; the callback stops the container's compressor and I/O servers
        // if running, then throws with a message to stop them first if either still reports
        // running.
        integration.StopLegacyDeviceServers = () =>
        {
            var compressors = _serviceProvider.GetRequiredService<CompressorsViewModel>();
            var io = _serviceProvider.GetRequiredService<IoModuleViewModel>();
            if (compressors.IsServerRunning)
            {
                compressors.StopServerCommand.Execute(null);
            }
            if (io.IsServerRunning)
            {
                io.StopServerCommand.Execute(null);
            }
            if (compressors.IsServerRunning || io.IsServerRunning)
            {
                throw new InvalidOperationException("Stop the existing device servers before activating the modular plant.");
            }
        };
    }

    /// <summary>
    /// Returns false when no active modular plant accepts the destination; on success it shows the
    /// integration page and sets selection from the modular destination right away.
    /// </summary>
    private bool NavigateModularPlant(string destination)
    {
        var integration = _serviceProvider.GetRequiredService<SystemIntegrationViewModel>();
        if (!integration.NavigateActiveModular(destination))
        {
            return false;
        }

        _navigationService.NavigateTo<SystemIntegrationPage>();
        UpdateNavigationSelection(typeof(SystemIntegrationPage));
        return true;
    }
}
