/*
 * Contracts for the application's UI and I/O services: theme, navigation, persisted settings and
 * localization for the WPF shell, a Modbus server exposing analog and digital channels over TCP or
 * RTU, and a raw register session that answers requests per unit address. Also declared are a
 * reset hook for integration nodes and a host for the open state of every compressor popup panel.
 * Data leaves the Modbus server as ModbusDataSnapshot values, either pushed through an event or
 * read on demand, and enters through writes, one channel at a time or as whole lists.
 */
using System.Net;
using System.IO.Ports;
using TelteRex.ViewModels;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Kept apart from ISystemIntegrationNode, so only nodes that also implement this can be reset; the
/// argument is a simulation timestamp in UTC.
/// </summary>
public interface IResettableSystemIntegrationNode
{
    void ResetState(DateTime simulationTimestampUtc);
}

/// <summary>
/// One settable open flag per compressor popup panel, in the same order as CompressorPopupPanelKey;
/// nothing here keeps the flags exclusive, so several can be true at once.
/// </summary>
public interface ICompressorPopupStateHost
{
    bool IsAccessPopupOpen { get; set; }
    bool IsFaultPanelOpen { get; set; }
    bool IsBearingPanelOpen { get; set; }
    bool IsMotorPanelOpen { get; set; }
    bool IsSensorPanelOpen { get; set; }
    bool IsCcAlarmsPanelOpen { get; set; }
    bool IsSensorAlarmsPanelOpen { get; set; }
    bool IsCompressorStatusPanelOpen { get; set; }
    bool IsVtControlStatusPanelOpen { get; set; }
    bool IsVtCapacityStatusPanelOpen { get; set; }
    bool IsVtTFault1PanelOpen { get; set; }
    bool IsVtTFault2PanelOpen { get; set; }
    bool IsVtTFault3PanelOpen { get; set; }
    bool IsVtTWarning1PanelOpen { get; set; }
    bool IsVtTWarning2PanelOpen { get; set; }
    bool IsVtTWarning3PanelOpen { get; set; }
    bool IsVtVfdFault1LowPanelOpen { get; set; }
    bool IsVtVfdFault1HighPanelOpen { get; set; }
    bool IsVtVfdFault2LowPanelOpen { get; set; }
    bool IsVtVfdFault2HighPanelOpen { get; set; }
    bool IsVtVfdWarning1LowPanelOpen { get; set; }
    bool IsVtVfdWarning1HighPanelOpen { get; set; }
    bool IsVtVfdWarning2LowPanelOpen { get; set; }
    bool IsVtVfdWarning2HighPanelOpen { get; set; }
    bool IsVtBearingFaultPanelOpen { get; set; }
    bool IsFaultWarningLimitsPanelOpen { get; set; }
}

/// <summary>
/// Colors arrive as hex strings, and ApplyTitleBarTheme acts on one given WPF Window, while the
/// other methods take no window.
/// </summary>
public interface IThemeService
{
    void ApplyTheme(bool isDarkMode);
    void ApplyAccentColor(string colorHex);
    void ApplyAccentForegroundColor(string colorHex);
    void ApplyTitleBarTheme(System.Windows.Window window, bool isDarkMode);
}

/// <summary>
/// Pages are named by Type: NavigateTo&lt;T&gt; fixes it at compile time and NavigateTo(Type) at
/// run time, and NavigationRequested reports a Type to listeners.
/// </summary>
public interface INavigationService
{
    event EventHandler<Type> NavigationRequested;
    event EventHandler CanGoBackChanged;
    bool CanGoBack { get; }
    void NavigateTo<T>() where T : class;
    void NavigateTo(Type pageType);
    void GoBack();
}

/// <summary>
/// Access codes and selections are fetched by compressor number, while their Save methods take only
/// the settings object; I/O and compressor Modbus connections are stored as separate settings.
/// </summary>
public interface ISettingsService
{
    bool IsDarkMode { get; set; }
    string AccentColor { get; set; }
    string AccentForegroundColor { get; set; }
    bool UseAutomaticAccentForegroundColor { get; set; }
    bool IsLeftMenuExpandedByDefault { get; set; }
    WindowPlacementSettings MainWindowPlacement { get; set; }
    bool ShowNotifications { get; set; }
    bool AutoStart { get; set; }
    bool MinimizeToTray { get; set; }
    string WallpaperPath { get; set; }
    double Transparency { get; set; }
    string Language { get; set; }
    bool AutoConnect { get; set; }
    bool MeteredConnection { get; set; }
    bool TelemetryEnabled { get; set; }
    bool LocationEnabled { get; set; }
    bool CameraEnabled { get; set; }
    bool MicrophoneEnabled { get; set; }
    bool AdvancedMode { get; set; }
    int LiveCompressorCount { get; set; }

    event EventHandler SettingsChanged;
    /// <summary>
    /// Compressor working configuration changes have their own event with typed arguments, apart
    /// from the general SettingsChanged.
    /// </summary>
    event EventHandler<CompressorWorkingConfigurationChangedEventArgs>? CompressorWorkingConfigurationChanged;
    void SaveSettings();
    void LoadSettings();
    void ResetToDefaults();
    CompressorAccessCodeSettings GetCompressorAccessCodes(int compressorNumber);
    void SaveCompressorAccessCodes(CompressorAccessCodeSettings settings);
    CompressorSelectionSettings GetCompressorSelection(int compressorNumber);
    void SaveCompressorSelection(CompressorSelectionSettings settings);
    ModbusConnectionSettings GetIoConnectionSettings();
    void SaveIoConnectionSettings(ModbusConnectionSettings settings);

    /// <summary>
    /// Last-used point configuration file/folder pickers.
    /// </summary>
    string? LastPointConfigFilePath { get; set; }
    string? LastPointConfigDirectory { get; set; }
    string? LastSystemIntegrationDirectory { get; set; }
    string? LastSystemIntegrationApplicationDirectory { get; set; }
    ModbusConnectionSettings GetCompressorConnectionSettings();
    void SaveCompressorConnectionSettings(ModbusConnectionSettings settings);
    int SelectedBehaviorSourceCompressorNumber { get; set; }
    /// <summary>
    /// Monitor layouts come back as a read-only list and are saved or deleted one profile at a
    /// time.
    /// </summary>
    IReadOnlyList<MonitorLayoutProfileSettings> GetMonitorLayouts();
    void SaveMonitorLayout(MonitorLayoutProfileSettings layout);
    void DeleteMonitorLayout(MonitorLayoutProfileSettings layout);
}

/// <summary>
/// A language can be applied by its code or by a LanguageOption; LanguageChanged notifies
/// listeners.
/// </summary>
public interface ILocalizationService
{
    event EventHandler LanguageChanged;
    IReadOnlyList<LanguageOption> Languages { get; }
    LanguageOption DefaultLanguage { get; }
    LanguageOption CurrentLanguage { get; }
    void ApplyLanguage(string code);
    void ApplyLanguage(LanguageOption language);
}

public enum ModbusConnectionType
{
  Tcp,
  Rtu
}

/// <summary>
/// Both start methods default the unit identifier to 1. Analog outputs are written as percentages,
/// the other channels as values or on/off states.
/// </summary>
public interface IModbusServerService : IDisposable
{
    event EventHandler<ModbusDataSnapshot>? SnapshotUpdated;
    ModbusConnectionType? CurrentConnection { get; }
    bool IsRunning { get; }
    void StartTcp(IPAddress address, int port, byte unitIdentifier = 1);
    void StartRtu(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits, byte unitIdentifier = 1);
    void Stop();
    /// <summary>
    /// ReadSnapshot pulls the current data when asked, while SnapshotUpdated pushes snapshots to
    /// subscribers.
    /// </summary>
    ModbusDataSnapshot ReadSnapshot();
    void WriteAnalogOutput(int channel, double percent);
    void WriteAnalogOutputs(IReadOnlyList<double> percents);
    void WriteDigitalOutput(int channel, bool state);
    void WriteDigitalOutputs(IReadOnlyList<bool> states);
    void WriteTemperatureInput(int channel, double value);
    void WriteAnalogInput(int channel, double value);
    void WriteAnalogInputs(IReadOnlyList<double> values);
    void WriteDigitalInput(int channel, bool state);
    void WriteDigitalInputs(IReadOnlyList<bool> states);
}

/// <summary>
/// Process takes a unit address, a Modbus protocol data unit and a time, and returns response
/// bytes; HasUnit tells whether the session serves that unit.
/// </summary>
public interface INativeRegisterSession : IDisposable
{
    bool HasUnit(byte unit);
    byte[] Process(byte unit, ReadOnlySpan<byte> pdu, DateTime time);
    string? LastRequest { get; }
}
