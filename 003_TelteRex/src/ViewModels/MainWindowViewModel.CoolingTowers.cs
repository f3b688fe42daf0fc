/*
 * Holds the editable settings for one numbered cooling tower bank as a view-model item. The
 * CommunityToolkit source generator turns each private field marked ObservableProperty into a
 * public property that raises change notifications when its value changes, so bound views stay in
 * sync. Number is fixed at creation, and the two labels are derived from it.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class PlantCoolingTowerConfigurationItem : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private bool _enabled = true;

    /// <summary>
    /// Number must be set when the item is created and cannot change after that, so StableId and
    /// BankLabel stay stable even though they are computed on every read; Number 3 gives
    /// "cooling-tower-3" and "Cooling tower bank 3".
    /// </summary>
    public required int Number { get; init; }

    public string StableId => $"cooling-tower-{Number}";

    public string BankLabel => $"Cooling tower bank {Number}";

    /// <summary>
    /// Circuit assignment is off by default, while CircuitNumber still starts at 1.
    /// </summary>
    [ObservableProperty]
    private bool _useCircuitAssignment;

    [ObservableProperty]
    private int _circuitNumber = 1;

    [ObservableProperty]
    private string _enableCommandPointId = string.Empty;

    [ObservableProperty]
    private string _capacityCommandPointId = string.Empty;

    [ObservableProperty]
    private double _responseSeconds = 10;

    [ObservableProperty]
    private double _ratedHeatRejectionKw = 1000;

    [ObservableProperty]
    private double _heatRejectionFallbackFactor = 1.25;

    [ObservableProperty]
    private string _wetBulbTemperaturePointId = string.Empty;

    [ObservableProperty]
    private double _designWetBulbTemperatureCelsius = 24;

    [ObservableProperty]
    private double _designApproachKelvin = 5.5;

    [ObservableProperty]
    private double _temperatureResponseSeconds = 30;

    [ObservableProperty]
    private double _minimumSupplyTemperatureCelsius = 4;

    [ObservableProperty]
    private double _maximumSupplyTemperatureCelsius = 50;

    /// <summary>
    /// Device ids are kept as one raw text value; this class does not split or check it.
    /// </summary>
    [ObservableProperty]
    private string _equipmentDeviceIdsText = string.Empty;

    /// <summary>
    /// Bypass starts disabled, with empty point ids and a fail position of 0.
    /// </summary>
    [ObservableProperty]
    private bool _bypassEnabled;

    [ObservableProperty]
    private string _bypassCommandPointId = string.Empty;

    [ObservableProperty]
    private string _bypassPositionFeedbackPointId = string.Empty;

    [ObservableProperty]
    private double _bypassResponseSeconds = 5;

    [ObservableProperty]
    private double _bypassFlowCoefficient = 1.0;

    [ObservableProperty]
    private double _bypassFailPositionPercent;

    [ObservableProperty]
    private string _bypassEquipmentDeviceId = string.Empty;
}
