/*
 * Holds the editable settings for one compressor interstage solenoid and one compressor staging
 * relief valve, exposing each field as an observable property for UI binding. Change handlers keep
 * dependent settings consistent. Switching a feature off clears its point id. Switching it on with
 * a blank id picks the first option whose Id is non-blank from the matching options collection.
 * The options collections must be filled before a feature is switched on, or the auto-selected id
 * stays empty.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>
/// One compressor interstage solenoid for user-configurable serial compressor trains.
/// </summary>
public sealed partial class PlantCompressorInterstageConfigurationItem : ObservableObject
{
    /// <summary>
    /// These collections supply the candidates that the change handlers choose from when a point id
    /// needs filling.
    /// </summary>
    public ObservableCollection<PlantSystemPointOption> SolenoidCommandPointOptions { get; } = new();
    public ObservableCollection<PlantSystemPointOption> TemperatureSourcePointOptions { get; } = new();
    public ObservableCollection<PlantSystemPointOption> PressureSourcePointOptions { get; } = new();

    [ObservableProperty]
    private string _source = "NotUsed";

    [ObservableProperty]
    private bool _hasSolenoidValve;

    [ObservableProperty]
    private string _solenoidCommandPointId = string.Empty;

    [ObservableProperty]
    private bool _useModulatingValve;

    public PlantCompressorInterstageConfigurationItem()
    {
        // The group is created once, and ModulatingValve always reads its Valves[0], so it relies
        // on the group holding at least one valve.
        ModulatingValveGroup = new PlantValveGroupConfigurationItem(
            "compressor-interstage",
            "Interstage gas-branch modulating valve");
    }

    public PlantValveGroupConfigurationItem ModulatingValveGroup { get; }
    public PlantValveActuatorConfigurationItem ModulatingValve => ModulatingValveGroup.Valves[0];

    [ObservableProperty]
    private bool _useTemperatureSource;

    [ObservableProperty]
    private string _temperatureSourcePointId = string.Empty;

    [ObservableProperty]
    private bool _usePressureSource;

    [ObservableProperty]
    private string _pressureSourcePointId = string.Empty;

    [ObservableProperty]
    private double _superheatSetpointKelvin = 8.0;

    [ObservableProperty]
    private double _designInjectionMassFlowKgPerSecond = 1.0;

    [ObservableProperty]
    private double _capacityGainAtDesignFlowPercent = 10.0;

    /// <summary>
    /// These two values are derived from Source, so OnSourceChanged raises their change
    /// notifications by hand.
    /// </summary>
    public bool IsEnabled => Source != "NotUsed";
    public string SourceDisplay => PlantInterstageSourceTypes.DisplayName(Source);

    partial void OnSourceChanged(string value)
    {
        // Setting HasSolenoidValve to false also runs its handler, which clears
        // SolenoidCommandPointId. The generated handlers run only on a real value change, so the
        // point ids are also cleared explicitly here.
        if (!IsEnabled)
        {
            HasSolenoidValve = false;
            UseModulatingValve = false;
            UseTemperatureSource = false;
            UsePressureSource = false;
            TemperatureSourcePointId = string.Empty;
            PressureSourcePointId = string.Empty;
        }
        OnPropertyChanged(nameof(IsEnabled));
        OnPropertyChanged(nameof(SourceDisplay));
    }

    partial void OnHasSolenoidValveChanged(bool value)
    {
        if (!value)
        {
            SolenoidCommandPointId = string.Empty;
            return;
        }
        // An existing selection is kept. For example, with options whose Ids are "" and "P2", the
        // blank Id is skipped and "P2" is chosen. With no usable option, the id stays empty.
        if (string.IsNullOrWhiteSpace(SolenoidCommandPointId))
            SolenoidCommandPointId = SolenoidCommandPointOptions
                .FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id ?? string.Empty;
    }

    partial void OnUseModulatingValveChanged(bool value)
    {
        // Turning the valve on enables only the first valve and disables any further ones in the
        // group. Turning it off disables every valve in the group.
        if (value)
        {
            ModulatingValve.Enabled = true;
            foreach (var redundant in ModulatingValveGroup.Valves.Skip(1))
                redundant.Enabled = false;
            return;
        }
        foreach (var valve in ModulatingValveGroup.Valves)
            valve.Enabled = false;
    }

    partial void OnUseTemperatureSourceChanged(bool value)
    {
        if (!value)
        {
            TemperatureSourcePointId = string.Empty;
            return;
        }
        // This uses the same fill-if-blank rule as the solenoid command point, drawn from the
        // temperature options.
        if (string.IsNullOrWhiteSpace(TemperatureSourcePointId))
            TemperatureSourcePointId = TemperatureSourcePointOptions
                .FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id ?? string.Empty;
    }

    partial void OnUsePressureSourceChanged(bool value)
    {
        if (!value)
        {
            PressureSourcePointId = string.Empty;
            return;
        }
        // This uses the same rule again, drawn from the pressure options.
        if (string.IsNullOrWhiteSpace(PressureSourcePointId))
            PressureSourcePointId = PressureSourcePointOptions
                .FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id ?? string.Empty;
    }
}

/// <summary>
/// One serial, startup-back-pressure relief valve for a user-configurable compressor train.
/// </summary>
public sealed partial class PlantCompressorStagingValveConfigurationItem : ObservableObject
{
    [ObservableProperty]
    private bool _enabled;

    public ObservableCollection<PlantSystemPointOption> CommandPointOptions { get; } = new();

    [ObservableProperty]
    private string _commandLabel = "Stepper Output command";

    [ObservableProperty]
    private string _commandPointId = string.Empty;

    [ObservableProperty]
    private double _responseSeconds = 5.0;

    [ObservableProperty]
    private double _valveCapacityCoefficient = 1.0;

    [ObservableProperty]
    private double _maximumReliefPercent = 20.0;
    partial void OnEnabledChanged(bool value)
    {
        if (!value)
        {
            CommandPointId = string.Empty;
            return;
        }
        // Enabling the relief valve keeps a non-blank CommandPointId. Otherwise it takes the first
        // option with a non-blank Id, or empty if there is none.
        if (string.IsNullOrWhiteSpace(CommandPointId))
            CommandPointId = CommandPointOptions
                .FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id ?? string.Empty;
    }
}
