/*
 * Sets up the compressor simulator's main view model: it checks and stores its required services,
 * subscribes to service events, fills the connection and compressor-count option lists, and starts
 * the timers that blink the status LED and log compressors. The constructor order matters. Options
 * are built and refreshed before stored connection settings are applied, and the compressor count
 * is clamped to the option range before the compressors are created. The IP address helpers share
 * `_assignedIpAddresses`, so each check first re-reads the machine's IPv4 addresses and then works
 * out the inline warning state and whether to show a one-time popup. Serial port refresh keeps the
 * user's current choice even when the port is not currently listed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Licensing;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class CompressorsViewModel : ViewModelBase
{
    private const string BehaviorModelsDirectoryName = "BehaviorModels";
    private const string BehaviorBackupManifestFileName = "behavior-backup-manifest.json";

    private readonly EquationEngine _equationEngine;
    private readonly SimulationEngine _advancedSimulationEngine;
    private readonly SimulationSettingsLoader _simulationSettingsLoader;
    private readonly TableDrivenSimulationEngine _tableDrivenSimulationEngine;
    private readonly CompressorsModbusServerService _modbusService;
    private readonly ISettingsService _settingsService;
    private readonly ILicenseService _licenseService;
    private readonly ILocalizationService _localizationService;
    private readonly SystemPointFoundationService _systemPointFoundation;
    private readonly CompressorEconomizerResponseService? _economizerResponse;
    private readonly AggregateCompressorCoolingService? _aggregateCooling;
    private readonly CommunicationStopOperation _serverStop = new();
    private readonly DispatcherTimer _ledTimer;
    private readonly DispatcherTimer _modbusSyncTimer;
    private readonly DispatcherTimer _logTimer;
    private readonly CompressorLogger _compressorLogger;
    private BehaviorTableAnalysis _primaryBehaviorAnalysis = BehaviorTableAnalysis.Empty;
    private string? _lastWarnedIpAddress;
    /// <summary>
    /// Snapshot of this computer's IPv4 addresses, taken at construction and replaced on every
    /// RefreshAssignedIpAddresses call; both the warning state and the popup text read this list.
    /// </summary>
    private IReadOnlyList<IPAddress> _assignedIpAddresses = ModbusConnectionOptionsService.GetAssignedIPv4Addresses();
    private bool _suppressErrorSimulationApply;
    private bool _suppressMatchingBehaviorSourceAlignment;
    private bool _suppressConnectionPersistence = true;
    private bool _suppressWorkingConfigurationSynchronization;
    private readonly object _workingConfigurationChangeGate = new();
    private readonly HashSet<int> _pendingWorkingConfigurationCompressorNumbers = [];
    private bool _pendingWorkingConfigurationCountChange;
    private bool _pendingWorkingConfigurationRefreshAll;
    private bool _workingConfigurationRefreshQueued;

    /// <summary>
    /// A change to the stopping flag re-evaluates the Start, Stop and serial capture commands and
    /// raises a change for CanSelectFastSerial, so the UI locks those actions while a stop is in
    /// progress.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartServerCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopServerCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartSerialCaptureCommand))]
    [NotifyPropertyChangedFor(nameof(CanSelectFastSerial))]
    private bool _isServerStopping;
    /// <summary>
    /// Default of one compressor; the constructor overwrites the backing field with the stored
    /// count clamped to CompressorCountOptions.
    /// </summary>
    [ObservableProperty] private int _compressorCount = 1;
    [ObservableProperty] private ModbusConnectionType _connectionType = ModbusConnectionType.Rtu;
    [ObservableProperty] private string _ipAddress = ModbusConnectionOptionsService.GetPreferredIPv4AddressString();
    [ObservableProperty] private int _tcpPort = 1520;
    /// <summary>
    /// Default port name; RefreshSerialPortOptions also prefers this name when nothing is selected.
    /// </summary>
    [ObservableProperty] private string _serialPortName = "COM14";
    [ObservableProperty] private int _baudRate = 19200;
    [ObservableProperty] private int _dataBits = 8;
    [ObservableProperty] private StopBits _stopBits = StopBits.One;
    [ObservableProperty] private Parity _parity;
    [ObservableProperty] private bool _isServerRunning;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isLedOn;
    [ObservableProperty] private bool _isApplicationMetricUnit;
    [ObservableProperty] private bool _hasIpAddressWarning;
    [ObservableProperty] private string _ipAddressWarningMessage = string.Empty;
    [ObservableProperty] private bool _isErrorSimulationPanelOpen;
    [ObservableProperty] private bool _isErrorSimulationEnabled;
    [ObservableProperty] private ModbusErrorSimulationExceptionOption _selectedErrorSimulationException = null!;
    [ObservableProperty] private ModbusErrorSimulationScopeOption _selectedErrorSimulationScope = null!;
    [ObservableProperty] private ModbusErrorSimulationTriggerOption _selectedErrorSimulationTrigger = null!;
    [ObservableProperty] private ModbusErrorSimulationActionOption _selectedErrorSimulationAction = null!;
    [ObservableProperty] private int _errorSimulationRequestCount = 1;
    [ObservableProperty] private int _errorSimulationDelayMilliseconds;
    [ObservableProperty] private string _errorSimulationUnitId = string.Empty;
    [ObservableProperty] private string _errorSimulationAddressStart = string.Empty;
    [ObservableProperty] private string _errorSimulationAddressEnd = string.Empty;
    /// <summary>
    /// Replaced in the constructor by the localized OffText() value.
    /// </summary>
    [ObservableProperty] private string _errorSimulationStatus = "Off";
    [ObservableProperty] private bool _stateBasedSimulationEnabled;
    [ObservableProperty] private SimulationModeType _activeSimulationMode;
    /// <summary>
    /// Display labels for the simulation modes; SimulationModeOptions offers only "Off" and the
    /// behavior-model label.
    /// </summary>
    private const string ModeOffLabel = "Off";
    private const string ModeFormulaLabel = "Basic Calculated Model";
    private const string ModeTableDrivenLabel = "Machine Log Replay";
    private const string ModeStateBasedLabel = "Compressor Behavior Model";
    [ObservableProperty] private SimulationModeType _selectedSimulationModeType;
    [ObservableProperty] private bool _isTrainingCardExpanded;
    [ObservableProperty] private bool _isSimulationCardExpanded;
    [ObservableProperty] private bool _isConnectionSettingsExpanded;

    public ObservableCollection<CompressorInstanceViewModel> Compressors { get; } = [];
    public ObservableCollection<int> BaudRates { get; } = [];
    public ObservableCollection<int> DataBitsOptions { get; } = [];
    public ObservableCollection<Parity> ParityOptions { get; } = [];
    public ObservableCollection<StopBits> StopBitsOptions { get; } = [];
    public ObservableCollection<string> SerialPortOptions { get; } = [];
    public ObservableCollection<int> CompressorCountOptions { get; } = [];
    public ObservableCollection<ModbusErrorSimulationExceptionOption> ErrorSimulationExceptionOptions { get; } = [];
    public ObservableCollection<ModbusErrorSimulationScopeOption> ErrorSimulationScopeOptions { get; } = [];
    public ObservableCollection<ModbusErrorSimulationTriggerOption> ErrorSimulationTriggerOptions { get; } = [];
    public ObservableCollection<ModbusErrorSimulationActionOption> ErrorSimulationActionOptions { get; } = [];

    /// <summary>
    /// Holds at most one stored override per compressor type, alert id and alarm/warning flag,
    /// because the dictionary key is that triple.
    /// </summary>
    private readonly Dictionary<(string CompressorType, string AlertId, bool IsAlarmLimit), StoredRuntimeLimitOverride> _storedLimitOverrides = [];
    private List<ProjectCompressorRuntimeLimit> _projectRuntimeLimits = [];

    public ObservableCollection<string> SimulationModeOptions { get; } = ["Off", ModeStateBasedLabel];
    [ObservableProperty] private string _selectedSimulationMode = "Off";
    [ObservableProperty] private string _selectedTrainingType = "TT";
    public ObservableCollection<string> TrainingTypeOptions { get; } = ["TT", "VT"];
    [ObservableProperty] private string _ttTrainingInfo = "";
    [ObservableProperty] private string _vtTrainingInfo = "";
    public ObservableCollection<StateStatusItem> TtStateStatuses { get; } = [];
    public ObservableCollection<StateStatusItem> VtStateStatuses { get; } = [];
    public ObservableCollection<StateStatusItem> PrimaryBehaviorStateStatuses { get; } = [];
    [ObservableProperty] private string _csvPlaybackFileName = "";
    [ObservableProperty] private string _csvPlaybackFileInfo = "";
    [ObservableProperty] private string _ttCsvStatus = "";
    [ObservableProperty] private string _vtCsvStatus = "";
    [ObservableProperty] private bool _ttTrainingExists;
    [ObservableProperty] private bool _vtTrainingExists;
    [ObservableProperty] private bool _isTraining;
    [ObservableProperty] private bool _hasTtCompressors;
    [ObservableProperty] private bool _hasVtCompressors;
    [ObservableProperty] private string _trainingStatusLevel = "Red";
    [ObservableProperty] private string _trainingStatusSummary = "";
    [ObservableProperty] private CompressorInstanceViewModel? _selectedBehaviorCompressor;
    [ObservableProperty] private bool _ttHasIncompleteStates;
    [ObservableProperty] private bool _vtHasIncompleteStates;
    [ObservableProperty] private bool _isCsvFileLoaded;
    private bool _suppressModeValidation;
    private bool _suppressModeSelectionSync;

    /// <summary>
    /// TT Serial performance profile for the whole simulator. This is a serial
    /// transport setting, not a TT application register.
    /// </summary>
    [ObservableProperty] private bool _useFastSerial;

    private (string Key, string Fallback, object[] Args)? _captureMessage;
    private FastModbusRtuSerialPort.Recording? _recording;
    private string? _lastCapturePath;
    [ObservableProperty] private CompressorInstanceViewModel? _selectedLiveCompressor;
    [ObservableProperty] private int _selectedLiveTabIndex;

    /// <summary>
    /// CanStartServer and CanStopServer are both false while a stop is in progress, so neither
    /// command can run until the stop completes.
    /// </summary>
    private bool CanStartServer() => !IsServerRunning && !IsServerStopping;

    private bool CanStopServer() => IsServerRunning && !IsServerStopping;

    /// <summary>
    /// Button caption flips with the panel state; each caption is looked up by localization key,
    /// and the English fallback is used if the key is missing.
    /// </summary>
    public string ErrorSimulationButtonText => IsErrorSimulationPanelOpen
        ? Text("ErrorSim_ButtonHide", "Hide Error Sim")
        : Text("ErrorSim_ButtonShow", "Error Sim");

    public bool HasBehaviorModelAccess => _licenseService.HasFeature("BehaviorModel");

    public bool HasErrorSimulationAccess => _licenseService.HasFeature("EngineeringTuning");

    /// <summary>
    /// Stricter than HasErrorSimulationAccess: the license feature alone is not enough, and
    /// preparation authoring must also be allowed.
    /// </summary>
    public bool HasEngineeringTuningAccess =>
        _licenseService.HasFeature("EngineeringTuning") && _licenseService.CanAuthorPreparation;

    /// <summary>
    /// Engineering actions are also blocked while training is running, even when licensed.
    /// </summary>
    public bool CanRunBehaviorEngineeringActions => HasEngineeringTuningAccess && !IsTraining;

    public string ErrorSimulationAccessToolTip => HasErrorSimulationAccess
        ? Text("ErrorSim_ButtonTooltip", "Open or hide the Modbus error simulation panel. Use it to inject exception responses, delayed responses, or TCP drops for controller error-handling tests.")
        : Text("ErrorSim_LockedEngineeringTuning", "Error Simulation requires the Engineering Tuning license feature.");

    public string BehaviorEngineeringAccessToolTip => HasEngineeringTuningAccess
        ? Text("TrainedPage_EngineeringTuningUnlocked", "Engineering Tuning is active.")
        : LicenseEditionPolicy.AuthoringRequiredMessage;

    private bool IsTcpErrorSimulationConnection => ConnectionType == ModbusConnectionType.Tcp;

    /// <summary>
    /// Required services are null-checked and throw ArgumentNullException; the economizer and
    /// aggregate cooling services are optional and stored as given, possibly null.
    /// </summary>
    public CompressorsViewModel(
        EquationEngine equationEngine,
        SimulationEngine advancedSimulationEngine,
        SimulationSettingsLoader simulationSettingsLoader,
        TableDrivenSimulationEngine tableDrivenSimulationEngine,
        CompressorsModbusServerService modbusService,
        ISettingsService settingsService,
        ILicenseService licenseService,
        ILocalizationService localizationService,
        SystemPointFoundationService systemPointFoundation,
        CompressorEconomizerResponseService? economizerResponse = null,
        AggregateCompressorCoolingService? aggregateCooling = null)
    {
        _economizerResponse = economizerResponse;
        _aggregateCooling = aggregateCooling;
        _equationEngine = equationEngine ?? throw new ArgumentNullException(nameof(equationEngine));
        _advancedSimulationEngine = advancedSimulationEngine ?? throw new ArgumentNullException(nameof(advancedSimulationEngine));
        _simulationSettingsLoader = simulationSettingsLoader ?? throw new ArgumentNullException(nameof(simulationSettingsLoader));
        _tableDrivenSimulationEngine = tableDrivenSimulationEngine ?? throw new ArgumentNullException(nameof(tableDrivenSimulationEngine));
        _modbusService = modbusService ?? throw new ArgumentNullException(nameof(modbusService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));
        _systemPointFoundation = systemPointFoundation ?? throw new ArgumentNullException(nameof(systemPointFoundation));
        // These handlers are attached as lambdas and never detached here, so the services keep
        // this view model alive for as long as they live.
        _modbusService.ErrorSimulationInjected += OnErrorSimulationInjected;
        _settingsService.CompressorWorkingConfigurationChanged += OnCompressorWorkingConfigurationChanged;
        // A language change re-localizes the error simulation texts and raises a change for
        // SerialCaptureStatus so bound captions update.
        _localizationService.LanguageChanged += (_, _) =>
        {
            RefreshErrorSimulationLocalization();
            OnPropertyChanged(nameof(SerialCaptureStatus));
        };
        _licenseService.LicenseChanged += (_, _) => RefreshLicenseAccess();
        // InitializeOptions must run first so the option lists exist before stored connection
        // settings and the compressor count are applied to them.
        InitializeOptions();
        ApplyStoredConnectionSettings();
        InitializeErrorSimulationOptions();
        // Replaces the literal "Off" field default with the localized text.
        ErrorSimulationStatus = OffText();

        // Enumerable.Min and Max throw on an empty sequence, so the clamp runs only when options
        // exist. With options 1..8, a stored count of 12 becomes 8 and 0 becomes 1. The backing
        // field is written directly, so no property-change notification is raised during
        // construction.
        if (CompressorCountOptions.Count > 0)
        {
            _compressorCount = Math.Clamp(
                _settingsService.LiveCompressorCount,
                CompressorCountOptions.Min(),
                CompressorCountOptions.Max());
        }

        // Compressors are created only after the count has been clamped.
        InitializeCompressors();
        LoadStateBasedSimulationEnabled();

        // Uses the application dispatcher when one exists, otherwise the current thread's
        // dispatcher, so the timers tick on a UI-capable thread.
        _ledTimer = new DispatcherTimer(DispatcherPriority.Background, Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(600)
        };
        // Toggles every 600 ms, so a running server blinks the LED with a 1.2 s on/off cycle; when
        // the server is not running, each tick forces the LED off.
        _ledTimer.Tick += (_, _) =>
        {
            if (IsServerRunning)
                IsLedOn = !IsLedOn;
            else
                IsLedOn = false;
        };
        
        // Copies compressor state into the Modbus service every 100 ms once started; the
        // constructor creates this timer but does not start it.
        _modbusSyncTimer = new DispatcherTimer(DispatcherPriority.Background, Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _modbusSyncTimer.Tick += (_, _) => SyncCompressorsToModbus();

        _compressorLogger = new CompressorLogger();
        _logTimer = new DispatcherTimer(DispatcherPriority.Background, Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Logging starts at once and ticks every second, whether or not the server is running.
        _logTimer.Tick += (_, _) => LogEnabledCompressors();
        _logTimer.Start();

        StatusMessage = "Server stopped";
    }

    /// <summary>
    /// Fills the fixed serial option lists, then refreshes IP and port choices from the machine.
    /// </summary>
    private void InitializeOptions()
    {
        foreach (var baudRate in new[] { 9600, 19200, 38400, 57600, 115200 })
        {
            BaudRates.Add(baudRate);
        }

        foreach (var dataBits in new[] { 7, 8 })
        {
            DataBitsOptions.Add(dataBits);
        }

        ParityOptions.Add(Parity.None);
        ParityOptions.Add(Parity.Even);
        ParityOptions.Add(Parity.Odd);
        StopBitsOptions.Add(StopBits.One);
        StopBitsOptions.Add(StopBits.Two);
        RefreshConnectionOptions();

        // Counts 1 through 8; these bounds are the clamp range used in the constructor.
        for (var count = 1; count <= 8; count++)
        {
            CompressorCountOptions.Add(count);
        }
    }

    /// <summary>
    /// Re-reads the IP addresses and serial ports. Unlike the warning check, it also fills in a
    /// preferred address when the IP field is blank.
    /// </summary>
    public void RefreshConnectionOptions()
    {
        RefreshAssignedIpAddresses(selectAssignedDefaultIfNeeded: true);
        RefreshSerialPortOptions();
    }

    public void ShowIpAddressWarningIfNeeded()
    {
        // Passes false so this check never rewrites the user's IP entry.
        RefreshAssignedIpAddresses(selectAssignedDefaultIfNeeded: false);

        if (!HasIpAddressWarning ||
            !ModbusConnectionOptionsService.TryParseIPv4(IpAddress, out var address) ||
            ModbusConnectionOptionsService.IsAssignedIPv4(address, _assignedIpAddresses) ||
            string.Equals(_lastWarnedIpAddress, IpAddress, StringComparison.Ordinal))
        {
            return;
        }

        // The address is recorded before the modal box is shown, so a repeated check during or
        // after the dialog does not warn again for the same text.
        _lastWarnedIpAddress = IpAddress;
        MessageBox.Show(
            BuildUnassignedIpWarningMessage(IpAddress),
            "IP Address Not Assigned",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private void RefreshAssignedIpAddresses(bool selectAssignedDefaultIfNeeded)
    {
        _assignedIpAddresses = ModbusConnectionOptionsService.GetAssignedIPv4Addresses();

        // A default is chosen only for a blank or whitespace address; a typed address, even an
        // invalid one, is kept.
        if (selectAssignedDefaultIfNeeded && string.IsNullOrWhiteSpace(IpAddress))
        {
            IpAddress = ModbusConnectionOptionsService.GetPreferredIPv4AddressString(_assignedIpAddresses);
        }

        UpdateIpAddressWarningState();
    }

    /// <summary>
    /// The current selection is appended if the system no longer lists it, so any non-blank
    /// selection survives the refresh. The fallbacks apply only to a blank selection: COM14 if
    /// present, otherwise the second listed port, otherwise the only port, otherwise an empty
    /// string. For example, ports COM1 and COM3 with a blank selection select COM3.
    /// </summary>
    private void RefreshSerialPortOptions()
    {
        var selectedPort = SerialPortName;
        var ports = ModbusConnectionOptionsService.GetSerialPortNames();
        SerialPortOptions.Clear();
        foreach (var port in ports)
        {
            SerialPortOptions.Add(port);
        }

        if (!string.IsNullOrWhiteSpace(selectedPort) &&
            !SerialPortOptions.Contains(selectedPort))
        {
            SerialPortOptions.Add(selectedPort);
        }

        if (SerialPortOptions.Contains(selectedPort))
        {
            SerialPortName = selectedPort;
        }
        else if (SerialPortOptions.Contains("COM14"))
        {
            SerialPortName = "COM14";
        }
        else if (SerialPortOptions.Count > 1)
        {
            SerialPortName = SerialPortOptions[1];
        }
        else
        {
            SerialPortName = SerialPortOptions.FirstOrDefault() ?? string.Empty;
        }
    }

    /// <summary>
    /// Sets one of three states: unparsable text, a valid address not assigned here, or an assigned
    /// address. Only the assigned case clears the warning and forgets the last warned address,
    /// which re-arms the popup for later bad entries.
    /// </summary>
    private void UpdateIpAddressWarningState()
    {
        if (!ModbusConnectionOptionsService.TryParseIPv4(IpAddress, out var address))
        {
            HasIpAddressWarning = true;
            IpAddressWarningMessage = "Enter a valid IPv4 address assigned to this computer.";
            return;
        }

        if (!ModbusConnectionOptionsService.IsAssignedIPv4(address, _assignedIpAddresses))
        {
            HasIpAddressWarning = true;
            IpAddressWarningMessage = BuildUnassignedIpWarningMessage(IpAddress);
            return;
        }

        HasIpAddressWarning = false;
        IpAddressWarningMessage = string.Empty;
        _lastWarnedIpAddress = null;
    }

    /// <summary>
    /// Lists each assigned address on its own line prefixed by "- ". If no addresses are assigned,
    /// the message ends right after the "Select an assigned address:" line.
    /// </summary>
    private string BuildUnassignedIpWarningMessage(string ipAddress)
    {
        var assignedList = string.Join(
            Environment.NewLine,
            _assignedIpAddresses.Select(address => $"- {address}"));

        return $"The IP address {ipAddress} is not assigned to this computer.{Environment.NewLine}{Environment.NewLine}" +
               $"Select an assigned address:{Environment.NewLine}{assignedList}";
    }
}
