/*
 * Core of the I/O module view model: fixed channel layouts and register maps, injected services,
 * connection settings and their persistence, IP-address checks, and project capture and restore of
 * input values. The constructor wires service events, loads stored settings and builds the channel
 * collections. It seeds sample input values before the change handlers are attached, then creates
 * the LED timer. Several flags guard re-entrancy: _suppressWrites blocks echoing values to the
 * service, _suppressConnectionPersistence blocks saving while settings load, and
 * _suppressErrorSimulationApply batches simulation changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public partial class IoModuleViewModel : ViewModelBase
    {
        /// <summary>
        /// Channel counts per group, used with the register starts below when the channels are
        /// created.
        /// </summary>
        private const int AnalogOutputCount = 12;
        private const int DigitalOutputCount = 12;
        private const int TemperatureCount = 8;
        private const int AnalogInputCount = 8;
        private const int DigitalInputCount = 24;
        /// <summary>
        /// Limits and steps in display units, applied after rounding to one decimal.
        /// </summary>
        private const double AnalogInputMinimum = 0;
        private const double AnalogInputMaximum = 100;
        private const double AnalogInputStep = 0.1;
        private const double TemperatureMinimum = -40;
        private const double TemperatureMaximum = 200;
        private const double TemperatureStep = 0.1;

        /// <summary>
        /// Base register for each group. Analog channels take one register each, while digital
        /// channels pack eight per register, so the 12 digital outputs use 12 and 13 and the 24
        /// digital inputs use 33 to 35.
        /// </summary>
        private const int AnalogOutputRegisterStart = 0;
        private const int DigitalOutputRegisterStart = 12;
        private const int TemperatureRegisterStart = 16;
        private const int AnalogInputRegisterStart = 25;
        private const int DigitalInputRegisterStart = 33;

        private readonly IoModbusServerService _modbusService;
        private readonly ISettingsService _settingsService;
        private readonly ILicenseService _licenseService;
        private readonly ILocalizationService _localizationService;
        private readonly SystemPointFoundationService _systemPointFoundation;
        private readonly PointConfigFunctionService _pointConfigFunctions;
        private readonly DispatcherTimer _ledTimer;
        private bool _suppressWrites;
        /// <summary>
        /// Volatile because OnSnapshotUpdated reads it on the service's thread while StartServer
        /// sets it on the UI thread.
        /// </summary>
        private volatile bool _suppressSnapshotUpdates;
        /// <summary>
        /// Guards _pendingDisplaySnapshot and _snapshotDisplayQueued, which are shared between the
        /// service thread and the dispatcher callback.
        /// </summary>
        private readonly object _snapshotDispatchGate = new();
        private ModbusDataSnapshot? _pendingDisplaySnapshot;
        private bool _snapshotDisplayQueued;
        /// <summary>
        /// Unit the temperatures were last shown in, used as the conversion source when the unit
        /// changes.
        /// </summary>
        private TemperatureUnit _lastTemperatureUnit;
        /// <summary>
        /// Cached list, refreshed before the IP address is validated or warned about.
        /// </summary>
        private IReadOnlyList<System.Net.IPAddress> _assignedIpAddresses = ModbusConnectionOptionsService.GetAssignedIPv4Addresses();
        /// <summary>
        /// The address last shown in a warning dialog, so the dialog is not repeated for the same
        /// address.
        /// </summary>
        private string? _lastWarnedIpAddress;
        /// <summary>
        /// Starts true, so property changes during construction before the stored settings are
        /// applied are not saved.
        /// </summary>
        private bool _suppressConnectionPersistence = true;
        private bool _suppressErrorSimulationApply;

        /// <summary>
        /// The setter passes the value to the service and reports rejected changes in the status.
        /// It always raises the change notification, so the bound control rereads the service's
        /// actual profile and a rejected choice reverts.
        /// </summary>
        public int SelectedTemperatureProfile
        {
            get => (int)_modbusService.TemperatureProfile;
            set
            {
                try
                {
                    _modbusService.SetTemperatureProfile((IoTemperatureProfile)value);
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException)
                {
                    StatusMessage = ex.Message;
                }

                OnPropertyChanged(nameof(SelectedTemperatureProfile));
            }
        }

        /// <summary>
        /// Re-notified on each LED timer tick and whenever IsServerRunning changes.
        /// </summary>
        public bool CanChangeTemperatureProfile => _modbusService.CanChangeTemperatureProfile;

        /// <summary>
        /// Maps a boolean to TemperatureUnit; the unit's change handler raises this property's
        /// notification.
        /// </summary>
        public bool IsMetricTemperature
        {
            get => TemperatureUnit == TemperatureUnit.Metric;
            set => TemperatureUnit = value ? TemperatureUnit.Metric : TemperatureUnit.Imperial;
        }

        public ObservableCollection<IoAnalogChannel> AnalogOutputs { get; }
        public ObservableCollection<IoDigitalChannel> DigitalOutputs { get; }
        public ObservableCollection<IoAnalogChannel> TemperatureInputs { get; }
        public ObservableCollection<IoAnalogChannel> AnalogInputs { get; }
        public ObservableCollection<IoDigitalChannel> DigitalInputs { get; }
        public ObservableCollection<int> BaudRates { get; }
        public ObservableCollection<int> DataBitsOptions { get; }
        public ObservableCollection<Parity> ParityOptions { get; }
        public ObservableCollection<StopBits> StopBitsOptions { get; }
        public ObservableCollection<string> SerialPortOptions { get; }

        [ObservableProperty]
        private ModbusConnectionType _connectionType = ModbusConnectionType.Rtu;

        [ObservableProperty]
        private string _ipAddress = ModbusConnectionOptionsService.GetPreferredIPv4AddressString();

        /// <summary>
        /// Default used until stored settings replace it.
        /// </summary>
        [ObservableProperty]
        private int _tcpPort = 1510;

        [ObservableProperty]
        private string _serialPortName = "COM13";

        [ObservableProperty]
        private int _baudRate = 19200;

        [ObservableProperty]
        private int _dataBits = 8;

        [ObservableProperty]
        private Parity _parity = Parity.None;

        [ObservableProperty]
        private StopBits _stopBits = StopBits.One;

        [ObservableProperty]
        private TemperatureUnit _temperatureUnit;

        [ObservableProperty]
        private bool _isServerRunning;

        [ObservableProperty]
        private bool _isLedOn;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private bool _hasIpAddressWarning;

        [ObservableProperty]
        private string _ipAddressWarningMessage = string.Empty;

        /// <summary>
        /// Order matters. Error-simulation options are built after the stored settings, so they
        /// match the connection type. Sample values are set before HookChannelHandlers, so they are
        /// neither written to the service nor counted as revisions.
        /// </summary>
        public IoModuleViewModel(
            IoModbusServerService modbusService,
            ISettingsService settingsService,
            ILicenseService licenseService,
            ILocalizationService localizationService,
            SystemPointFoundationService systemPointFoundation,
            PointConfigFunctionService pointConfigFunctions)
        {
            _modbusService = modbusService;
            _settingsService = settingsService;
            _licenseService = licenseService;
            _localizationService = localizationService;
            _systemPointFoundation = systemPointFoundation;
            _pointConfigFunctions = pointConfigFunctions;
            _modbusService.ErrorSimulationInjected += OnErrorSimulationInjected;
            _pointConfigFunctions.FunctionsChanged += OnPointConfigFunctionsChanged;
            _localizationService.LanguageChanged += (_, _) => RefreshErrorSimulationLocalization();
            Title = "IO Module";
            // Only a settings service that raises PropertyChanged can update IsAdvancedMode live.
            if (_settingsService is INotifyPropertyChanged settingsChanged)
            {
                settingsChanged.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ISettingsService.AdvancedMode))
                    {
                        OnPropertyChanged(nameof(IsAdvancedMode));
                    }
                };
            }
            _licenseService.LicenseChanged += (_, _) => RefreshLicenseAccess();

            BaudRates = new ObservableCollection<int>(new[] { 9600, 19200, 38400, 57600, 115200 });
            DataBitsOptions = new ObservableCollection<int>(new[] { 7, 8 });
            ParityOptions = new ObservableCollection<Parity>(new[] { Parity.None, Parity.Even, Parity.Odd });
            StopBitsOptions = new ObservableCollection<StopBits>(new[] { StopBits.One, StopBits.Two });
            SerialPortOptions = new ObservableCollection<string>();
            // May set IpAddress and SerialPortName; their handlers do not save yet because
            // persistence is still suppressed.
            RefreshConnectionOptions();
            ApplyStoredConnectionSettings();
            InitializeErrorSimulationOptions();
            ErrorSimulationStatus = OffText();

            AnalogOutputs = CreateAnalogChannels("AO", AnalogOutputRegisterStart, AnalogOutputCount, isReadOnly: true);
            DigitalOutputs = CreateDigitalChannels("DO", DigitalOutputRegisterStart, DigitalOutputCount, isReadOnly: true);
            TemperatureInputs = CreateAnalogChannels("TI", TemperatureRegisterStart, TemperatureCount, isReadOnly: false);
            AnalogInputs = CreateAnalogChannels("AI", AnalogInputRegisterStart, AnalogInputCount, isReadOnly: false);
            DigitalInputs = CreateDigitalChannels("DI", DigitalInputRegisterStart, DigitalInputCount, isReadOnly: false);
            InitializeIoPresentation();

            ApplyPointConfigFunctions();

            // Sample starting values, assigned before the handlers are hooked.
            AnalogInputs[4].Value = 10;
            AnalogInputs[5].Value = 20;
            TemperatureInputs[0].Value = 65;
            TemperatureInputs[1].Value = 60;
            TemperatureInputs[2].Value = 85;
            TemperatureInputs[3].Value = 95;
            DigitalInputs[1].State = true;
            DigitalInputs[2].State = true;
            DigitalInputs[3].State = true;
            DigitalInputs[5].State = true;
            DigitalInputs[6].State = true;

            HookChannelHandlers();

            _modbusService.SnapshotUpdated += OnSnapshotUpdated;
            // Bound to the application dispatcher when one exists, otherwise to the current
            // thread's dispatcher; ticks every 600 ms.
            _ledTimer = new DispatcherTimer(
                DispatcherPriority.Background,
                Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(600)
            };
            // Toggles the LED while the server runs, so it blinks with a 1.2 s period.
            _ledTimer.Tick += (_, _) =>
            {
                OnPropertyChanged(nameof(CanChangeTemperatureProfile));

                if (IsServerRunning)
                {
                    IsLedOn = !IsLedOn;
                }
                else
                {
                    IsLedOn = false;
                }
            };
            StatusMessage = GetResourceString("Io_ServerStopped", "Server stopped");
        }

        public void RefreshConnectionOptions()
        {
            RefreshAssignedIpAddresses(selectAssignedDefaultIfNeeded: true);
            RefreshSerialPortOptions();
        }

        /// <summary>
        /// Shows a dialog only when the warning is active, the address parses, it is still
        /// unassigned after a fresh lookup, and it differs from the last address warned about.
        /// </summary>
        public void ShowIpAddressWarningIfNeeded()
        {
            RefreshAssignedIpAddresses(selectAssignedDefaultIfNeeded: false);

            if (!HasIpAddressWarning ||
                !ModbusConnectionOptionsService.TryParseIPv4(IpAddress, out var ipAddress) ||
                ModbusConnectionOptionsService.IsAssignedIPv4(ipAddress, _assignedIpAddresses) ||
                string.Equals(_lastWarnedIpAddress, IpAddress, StringComparison.Ordinal))
            {
                return;
            }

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

            // Only a blank address is replaced with the preferred assigned one; a typed address is
            // kept even if unassigned.
            if (selectAssignedDefaultIfNeeded && string.IsNullOrWhiteSpace(IpAddress))
            {
                IpAddress = ModbusConnectionOptionsService.GetPreferredIPv4AddressString(_assignedIpAddresses);
            }

            UpdateIpAddressWarningState();
        }

        /// <summary>
        /// Rebuilds the port list from the system but keeps the current name selectable even when
        /// that port is absent. Because a non-blank previous name is always added, the COM13 and
        /// first-port fallbacks are reached only when the previous name is blank.
        /// </summary>
        private void RefreshSerialPortOptions()
        {
            var previous = SerialPortName;
            var availablePorts = ModbusConnectionOptionsService.GetSerialPortNames();
            SerialPortOptions.Clear();
            foreach (var portName in availablePorts)
            {
                SerialPortOptions.Add(portName);
            }

            if (!string.IsNullOrWhiteSpace(previous) && !SerialPortOptions.Contains(previous))
            {
                SerialPortOptions.Add(previous);
            }

            if (SerialPortOptions.Contains(previous))
            {
                SerialPortName = previous;
            }
            else if (SerialPortOptions.Contains("COM13"))
            {
                SerialPortName = "COM13";
            }
            else
            {
                SerialPortName = SerialPortOptions.FirstOrDefault() ?? string.Empty;
            }
        }

        /// <summary>
        /// Sets the warning for an unparseable or unassigned address. A valid assigned address
        /// clears it and resets the warned address, so a later change back can warn again.
        /// </summary>
        private void UpdateIpAddressWarningState()
        {
            if (!ModbusConnectionOptionsService.TryParseIPv4(IpAddress, out var ipAddress))
            {
                HasIpAddressWarning = true;
                IpAddressWarningMessage = "Enter a valid IPv4 address assigned to this computer.";
                return;
            }

            if (!ModbusConnectionOptionsService.IsAssignedIPv4(ipAddress, _assignedIpAddresses))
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
        /// Lists each assigned address on its own line after a dash.
        /// </summary>
        private string BuildUnassignedIpWarningMessage(string ipAddress)
        {
            var assigned = string.Join(Environment.NewLine, _assignedIpAddresses.Select(address => $"- {address}"));
            return $"The IP address {ipAddress} is not assigned to this computer." +
                Environment.NewLine + Environment.NewLine +
                "Select an assigned address:" + Environment.NewLine + assigned;
        }

        public string LoadedPointConfigPath => _pointConfigFunctions.LoadedFilePath;

        /// <summary>
        /// The summary depends on the source of the functions: an XML file, the project, or nothing
        /// loaded.
        /// </summary>
        public string PointConfigSourceSummary => _pointConfigFunctions.SourceKind switch
        {
            PointConfigSourceKind.File => FormatText("Io_Functions_FileSource", "{0} I/O functions loaded from XML: {1}", _pointConfigFunctions.FunctionCount, Path.GetFileName(LoadedPointConfigPath)),
            PointConfigSourceKind.Project => FormatText("Io_Functions_ProjectSource", "{0} I/O functions loaded from project: {1}", _pointConfigFunctions.FunctionCount, Path.GetFileName(_pointConfigFunctions.LoadedProjectPath)),
            _ => Text("Io_Functions_None", "No I/O functions loaded")
        };

        public string PointConfigSourceDetail => _pointConfigFunctions.SourceKind == PointConfigSourceKind.Project
            ? Text("Io_Functions_EmbeddedDetail", "Using the copy saved inside the project. The original XML file is not required.")
            : LoadedPointConfigPath;

        public string PointConfigSourceToolTip => _pointConfigFunctions.SourceKind == PointConfigSourceKind.Project
            ? _pointConfigFunctions.LoadedProjectPath + (string.IsNullOrWhiteSpace(LoadedPointConfigPath)
                ? string.Empty
                : Environment.NewLine + FormatText("Io_Functions_OriginalSource", "Original XML source (reference only): {0}", LoadedPointConfigPath))
            : LoadedPointConfigPath;

        /// <summary>
        /// Stops a running server and drops any queued snapshot before a project's environment is
        /// restored.
        /// </summary>
        public void PrepareForProjectEnvironmentRestore()
        {
            if (IsServerRunning)
            {
                StopServer();
            }

            ClearPendingDisplaySnapshot();
        }

        /// <summary>
        /// Temperatures are stored in Celsius whatever the display unit, so 149 shown in Imperial
        /// is saved as 65.
        /// </summary>
        public ProjectIoInitialInputs CaptureProjectInitialInputs() => new()
        {
            TemperatureProfile = _modbusService.TemperatureProfile,
            TemperatureCelsius = TemperatureInputs.Select(channel => TemperatureUnit == TemperatureUnit.Imperial
                ? (channel.Value - 32.0) * 5.0 / 9.0
                : channel.Value).ToList(),
            AnalogPercent = AnalogInputs.Select(channel => channel.Value).ToList(),
            Digital = DigitalInputs.Select(channel => channel.State).ToList()
        };

        /// <summary>
        /// Reapplies the stored connection settings and point functions and sets the temperature
        /// profile, defaulting to LegacyPolynomial when no inputs are given. If inputs exist, it
        /// then loads them with writes suppressed, so they reach neither the service nor the
        /// revision counter.
        /// </summary>
        public void RestoreProjectEnvironment(ProjectIoInitialInputs? inputs = null)
        {
            ClearPendingDisplaySnapshot();
            ApplyStoredConnectionSettings();
            ApplyPointConfigFunctions();
            _modbusService.SetTemperatureProfile(inputs?.TemperatureProfile ?? IoTemperatureProfile.LegacyPolynomial);
            OnPropertyChanged(nameof(SelectedTemperatureProfile));

            if (inputs is null)
            {
                return;
            }

            _suppressWrites = true;
            try
            {
                // Each loop covers the shorter of the channel collection and the saved list.
                // Non-finite saved numbers are skipped, leaving that channel unchanged, and saved
                // values are not coerced.
                for (var i = 0; i < Math.Min(TemperatureInputs.Count, inputs.TemperatureCelsius.Count); i++)
                {
                    if (double.IsFinite(inputs.TemperatureCelsius[i]))
                    {
                        TemperatureInputs[i].Value = ConvertTemperatureForDisplay(inputs.TemperatureCelsius[i]);
                    }
                }

                for (var i = 0; i < Math.Min(AnalogInputs.Count, inputs.AnalogPercent.Count); i++)
                {
                    if (double.IsFinite(inputs.AnalogPercent[i]))
                    {
                        AnalogInputs[i].Value = inputs.AnalogPercent[i];
                    }
                }

                for (var i = 0; i < Math.Min(DigitalInputs.Count, inputs.Digital.Count); i++)
                {
                    DigitalInputs[i].State = inputs.Digital[i];
                }
            }
            finally
            {
                _suppressWrites = false;
            }
        }

        /// <summary>
        /// Loads saved connection settings with persistence suppressed, so each assignment does not
        /// save again. Unparseable enums, a blank IP and an out-of-range port keep the current
        /// values. The serial name, baud rate and data bits are added to their option lists if
        /// missing, so the selection can be displayed.
        /// </summary>
        private void ApplyStoredConnectionSettings()
        {
            var settings = _settingsService.GetIoConnectionSettings();
            _suppressConnectionPersistence = true;
            try
            {
                if (Enum.TryParse<ModbusConnectionType>(settings.ConnectionType, true, out var connectionType))
                {
                    ConnectionType = connectionType;
                }

                if (!string.IsNullOrWhiteSpace(settings.IpAddress))
                {
                    IpAddress = settings.IpAddress;
                }
                if (settings.TcpPort is >= 1 and <= 65535)
                {
                    TcpPort = settings.TcpPort;
                }
                EnsureSerialPortOption(settings.SerialPortName);
                SerialPortName = settings.SerialPortName;
                EnsureNumericOption(BaudRates, settings.BaudRate);
                BaudRate = settings.BaudRate;
                EnsureNumericOption(DataBitsOptions, settings.DataBits);
                DataBits = settings.DataBits;
                if (Enum.TryParse<Parity>(settings.Parity, true, out var parity))
                {
                    Parity = parity;
                }
                if (Enum.TryParse<StopBits>(settings.StopBits, true, out var stopBits))
                {
                    StopBits = stopBits;
                }
            }
            finally
            {
                _suppressConnectionPersistence = false;
            }

            // Runs after the IP may have changed, so the warning matches the loaded address.
            UpdateIpAddressWarningState();
        }

        /// <summary>
        /// Enums are saved by name, which ApplyStoredConnectionSettings parses back
        /// case-insensitively.
        /// </summary>
        private void PersistConnectionSettings()
        {
            if (_suppressConnectionPersistence)
            {
                return;
            }

            _settingsService.SaveIoConnectionSettings(new ModbusConnectionSettings
            {
                ConnectionType = ConnectionType.ToString(),
                IpAddress = IpAddress,
                TcpPort = TcpPort,
                SerialPortName = SerialPortName,
                BaudRate = BaudRate,
                DataBits = DataBits,
                Parity = Parity.ToString(),
                StopBits = StopBits.ToString(),
                SavedUtc = DateTime.UtcNow
            });
        }

        private void EnsureSerialPortOption(string portName)
        {
            if (!string.IsNullOrWhiteSpace(portName) && !SerialPortOptions.Contains(portName))
            {
                SerialPortOptions.Add(portName);
            }
        }

        /// <summary>
        /// Non-positive values are not added to the list.
        /// </summary>
        private static void EnsureNumericOption(ObservableCollection<int> options, int value)
        {
            if (value > 0 && !options.Contains(value))
            {
                options.Add(value);
            }
        }

        /// <summary>
        /// Names are 1-based, such as AI-1, while indexes are 0-based; each channel takes the next
        /// register.
        /// </summary>
        private static ObservableCollection<IoAnalogChannel> CreateAnalogChannels(string prefix, int registerStart, int count, bool isReadOnly)
        {
            var channels = new ObservableCollection<IoAnalogChannel>();
            for (var i = 0; i < count; i++)
            {
                channels.Add(new IoAnalogChannel($"{prefix}-{i + 1}", i, registerStart + i, isReadOnly));
            }

            return channels;
        }

        /// <summary>
        /// Eight channels share a register: DI-10 has index 9, register 33 + 9/8 = 34 and bit 9 % 8
        /// = 1.
        /// </summary>
        private static ObservableCollection<IoDigitalChannel> CreateDigitalChannels(string prefix, int registerStart, int count, bool isReadOnly)
        {
            var channels = new ObservableCollection<IoDigitalChannel>();
            for (var i = 0; i < count; i++)
            {
                channels.Add(new IoDigitalChannel($"{prefix}-{i + 1}", i, registerStart + i / 8, i % 8, isReadOnly));
            }

            return channels;
        }
    }
}
