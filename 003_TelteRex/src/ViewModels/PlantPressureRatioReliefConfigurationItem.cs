/*
 * Holds one pressure-ratio relief entry's settings as bindable observable properties; Type and
 * CommandMode changes also notify the computed IsUsed and UsesExternalCommand flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class PlantPressureRatioReliefConfigurationItem : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    private string _type = "NotUsed";

    [ObservableProperty]
    private string _commandMode = "AutomaticPressureRatio";

    [ObservableProperty]
    private string _externalCommandPointId = string.Empty;

    [ObservableProperty]
    private string _commandOutputPointId = string.Empty;

    [ObservableProperty]
    private string _positionFeedbackPointId = string.Empty;

    [ObservableProperty]
    private double _openPressureRatio = 4.0;

    [ObservableProperty]
    private double _closePressureRatio = 3.6;

    [ObservableProperty]
    private double _responseSeconds = 5.0;

    [ObservableProperty]
    private double _valveCapacityCoefficient = 1.0;

    [ObservableProperty]
    private double _maximumReliefPercent = 20.0;

    [ObservableProperty]
    private double _failPositionPercent;

    [ObservableProperty]
    private string _equipmentDeviceId = string.Empty;

    /// <summary>
    /// "NotUsed" must match _type's default and the check in OnTypeChanged.
    /// </summary>
    public bool IsUsed => Type != "NotUsed";

    public bool UsesExternalCommand =>
        PlantPressureReliefCommandModes.UsesExternal(CommandMode);

    /// <summary>
    /// Called by the generated setter only when the value actually changes; IsUsed has no backing
    /// field, so without this notification bindings would keep its old value.
    /// </summary>
    partial void OnTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsUsed));

        // Only expands; returning to "NotUsed" leaves IsExpanded unchanged.
        if (value != "NotUsed")
            IsExpanded = true;
    }

    /// <summary>
    /// UsesExternalCommand is likewise derived, here from CommandMode, so it needs its own
    /// notification.
    /// </summary>
    partial void OnCommandModeChanged(string value) =>
        OnPropertyChanged(nameof(UsesExternalCommand));
}
