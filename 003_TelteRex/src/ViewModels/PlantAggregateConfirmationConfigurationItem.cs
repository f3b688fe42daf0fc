/*
 * Holds the editable confirmation settings for one plant aggregate, and its generated observable
 * properties raise change notifications. Changing the command point decides whether an analog
 * threshold is kept. Enabling compressor cooling with a speed point ending in
 * "/points/AnalogOutputRaw" pins the cooling compressor device to that point's prefix and locks
 * manual selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace TelteRex.ViewModels;

public sealed partial class PlantAggregateConfirmationConfigurationItem : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _commandPointId = string.Empty;

    [ObservableProperty]
    private string _confirmationOutputPointId = "water-loop-io/points/DigitalInput1";

    [ObservableProperty]
    private double _confirmationDelaySeconds = 5d;

    public ObservableCollection<PlantSystemPointOption> CommandPointOptions { get; } = [];
    public ObservableCollection<PlantSystemPointOption> CoolingCompressorOptions { get; } = [];
    public ObservableCollection<PlantSystemPointOption> SpeedCommandPointOptions { get; } = [];

    [ObservableProperty]
    private double? _analogCommandThresholdPercent;

    [ObservableProperty]
    private string _speedCommandPointId = string.Empty;

    [ObservableProperty]
    private bool _compressorCoolingEnabled;

    [ObservableProperty]
    private string _coolingCompressorDeviceId = string.Empty;

    [ObservableProperty]
    private double _inverterCoolingKelvinPerSecond = 0.1;

    [ObservableProperty]
    private double _cavityCoolingKelvinPerSecond = 0.05;

    [ObservableProperty]
    private double _inverterMinimumCelsius = 30.0;

    [ObservableProperty]
    private double _cavityMinimumCelsius = 30.0;

    [ObservableProperty]
    private double _maximumCommandAgeSeconds = 30.0;

    public required string Id { get; init; }

    /// <summary>
    /// Example: cooling enabled and "pump1/points/AnalogOutputRaw" yields "pump1". A point that is
    /// exactly the suffix yields null, because its length must exceed the suffix length.
    /// </summary>
    private string? AutomaticCoolingCompressorDeviceId =>
        CompressorCoolingEnabled
        && (SpeedCommandPointId ?? string.Empty) is var speedPoint
        && speedPoint.Length > "/points/AnalogOutputRaw".Length
        && speedPoint.EndsWith("/points/AnalogOutputRaw", StringComparison.Ordinal)
            ? speedPoint[..^"/points/AnalogOutputRaw".Length]
            : null;

    /// <summary>
    /// True when no device is derived from the speed point, so the user may choose a compressor.
    /// </summary>
    public bool CanSelectCoolingCompressor => AutomaticCoolingCompressorDeviceId is null;

    private void UpdateCoolingCompressorSelection()
    {
        var assignedDeviceId = AutomaticCoolingCompressorDeviceId;
        if (assignedDeviceId is not null)
            CoolingCompressorDeviceId = assignedDeviceId;
        // This computed property has no generated notification, so it is raised whenever either
        // input changes.
        OnPropertyChanged(nameof(CanSelectCoolingCompressor));
    }

    partial void OnCommandPointIdChanged(string value)
    {
        // IsTtAnalogOutput is derived from CommandPointId, so bindings need this notification.
        OnPropertyChanged(nameof(IsTtAnalogOutput));
        // Any analog output point keeps an existing threshold or starts at 0. Any other point
        // clears the threshold to null.
        if (IsTtAnalogOutput || value.Contains("/points/AnalogOutput", StringComparison.Ordinal))
            AnalogCommandThresholdPercent ??= 0;
        else
            AnalogCommandThresholdPercent = null;
    }

    partial void OnSpeedCommandPointIdChanged(string value) => UpdateCoolingCompressorSelection();
    partial void OnCompressorCoolingEnabledChanged(bool value) => UpdateCoolingCompressorSelection();

    partial void OnCoolingCompressorDeviceIdChanged(string value)
    {
        var assignedDeviceId = AutomaticCoolingCompressorDeviceId;
        // Reverts manual edits while a device is derived. The reassignment re-enters this handler
        // with a matching value and stops there.
        if (assignedDeviceId is not null && value != assignedDeviceId)
            CoolingCompressorDeviceId = assignedDeviceId;
    }

    public bool IsTtAnalogOutput => CommandPointId.EndsWith("/points/AnalogOutputRaw", StringComparison.Ordinal);
}
