/*
 * Keeps the privacy page's toggles and writes four of them (telemetry, location, camera,
 * microphone) back to the settings service, saving on every change. The other toggles live only in
 * this view model and are never loaded or saved. The generated setters call the matching
 * OnXChanged hook only when the value actually changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class PrivacyViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;

    [ObservableProperty]
    private bool _telemetryEnabled;

    [ObservableProperty]
    private bool _locationEnabled;

    [ObservableProperty]
    private bool _cameraEnabled;

    [ObservableProperty]
    private bool _microphoneEnabled;

    /// <summary>
    /// These three start on but are never read from or written to the settings service, so they
    /// reset to true for each new view model.
    /// </summary>
    [ObservableProperty]
    private bool _speechRecognitionEnabled = true;

    [ObservableProperty]
    private bool _inkingEnabled = true;

    [ObservableProperty]
    private bool _diagnosticsEnabled = true;

    [ObservableProperty]
    private bool _activityHistoryEnabled;

    public PrivacyViewModel(ISettingsService settingsService)
    {
        _settingsService = settingsService;
        Title = "Privacy and Security";

        // Initialize with current settings
        TelemetryEnabled = _settingsService.TelemetryEnabled;
        LocationEnabled = _settingsService.LocationEnabled;
        CameraEnabled = _settingsService.CameraEnabled;
        MicrophoneEnabled = _settingsService.MicrophoneEnabled;
    }

    partial void OnTelemetryEnabledChanged(bool value)
    {
        _settingsService.TelemetryEnabled = value;
        _settingsService.SaveSettings();
    }

    partial void OnLocationEnabledChanged(bool value)
    {
        _settingsService.LocationEnabled = value;
        _settingsService.SaveSettings();
    }

    partial void OnCameraEnabledChanged(bool value)
    {
        _settingsService.CameraEnabled = value;
        _settingsService.SaveSettings();
    }

    partial void OnMicrophoneEnabledChanged(bool value)
    {
        _settingsService.MicrophoneEnabled = value;
        _settingsService.SaveSettings();
    }

    [RelayCommand]
    private void ClearActivityHistory()
    {
        ActivityHistoryEnabled = false;
    }

    [RelayCommand]
    private void ManageAppPermissions()
    {
    }

    [RelayCommand]
    private void ViewPrivacyDashboard()
    {
    }
}
