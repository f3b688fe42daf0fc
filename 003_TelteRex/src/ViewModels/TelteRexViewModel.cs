/*
 * View-model items for editing plant configuration. A liquid line pairs two valve actuator items.
 * It keeps its own Enabled, IsComplete and Status in step with them by listening to the valves and
 * re-raising change notifications. A circuit item builds its economizer, condenser-level and
 * pressure-ratio relief children once in its constructor. It exposes the evaporator-level settings
 * as generated observable properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>Editable liquid line made of an upstream and a downstream valve actuator,
/// enabled and disabled together as a pair.</summary>
public sealed class PlantFlashTankLiquidLineConfigurationItem : ObservableObject
{
    /// <summary>
    /// Set while the Enabled setter writes both valves, so the valve handler stays silent. The
    /// setter then raises each notification once, after both valves hold the new value.
    /// </summary>
    private bool _synchronizing;

    public PlantFlashTankLiquidLineConfigurationItem(
        int number,
        PlantValveActuatorConfigurationItem upstreamValve,
        PlantValveActuatorConfigurationItem downstreamValve)
    {
        Number = number;
        UpstreamValve = upstreamValve;
        DownstreamValve = downstreamValve;
        // Listening to both valves lets a change made directly on either valve refresh this line's
        // derived properties.
        UpstreamValve.PropertyChanged += OnValvePropertyChanged;
        DownstreamValve.PropertyChanged += OnValvePropertyChanged;
    }

    public int Number { get; }
    public string DisplayName => $"Liquid line {Number}";
    public PlantValveActuatorConfigurationItem UpstreamValve { get; }
    public PlantValveActuatorConfigurationItem DownstreamValve { get; }

    public bool Enabled
    {
        // True when either valve is on, so a half-selected pair still counts as enabled and Status
        // reports it as incomplete.
        get => UpstreamValve.Enabled || DownstreamValve.Enabled;
        set
        {
            // Returns early only when nothing would change. With upstream on and downstream off,
            // Enabled is already true but IsComplete is false, so setting true still writes both
            // valves and completes the pair. Setting false when both are off returns at once.
            if (Enabled == value && (!value || IsComplete))
            {
                return;
            }

            _synchronizing = true;
            UpstreamValve.Enabled = value;
            DownstreamValve.Enabled = value;
            _synchronizing = false;
            OnPropertyChanged(nameof(Enabled));
            OnPropertyChanged(nameof(IsComplete));
            OnPropertyChanged(nameof(Status));
        }
    }

    public bool IsComplete => UpstreamValve.Enabled && DownstreamValve.Enabled;
    public string Status => !Enabled
        ? "Not used"
        : IsComplete
            ? "Condenser → FTE → evaporator"
            : "Incomplete pair — select both EXVs";

    private void OnValvePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Enabled matters here, because Enabled, IsComplete and Status read nothing else from
        // the valves.
        if (_synchronizing || e.PropertyName != nameof(PlantValveActuatorConfigurationItem.Enabled))
        {
            return;
        }

        OnPropertyChanged(nameof(Enabled));
        OnPropertyChanged(nameof(IsComplete));
        OnPropertyChanged(nameof(Status));
    }
}

/// <summary>Editable per-circuit configuration.</summary>
public sealed partial class PlantCircuitConfigurationItem : ObservableObject
{
    public required int Number { get; init; }
    public string DisplayName => $"Circuit {Number}";
    public ObservableCollection<PlantEconomizerConfigurationItem> Economizers { get; }
    public ObservableCollection<PlantCondenserLevelConfigurationItem> CondenserLevels { get; }
    public PlantPressureRatioReliefConfigurationItem PressureRatioRelief { get; }
    /// <summary>
    /// These index Economizers by position, so each needs the installed slot sequence to have
    /// produced at least that many items. Otherwise the getter throws ArgumentOutOfRangeException.
    /// </summary>
    public PlantEconomizerConfigurationItem EconomizerA => Economizers[0];
    public PlantEconomizerConfigurationItem EconomizerB => Economizers[1];
    public PlantEconomizerConfigurationItem EconomizerC => Economizers[2];
    public PlantEconomizerConfigurationItem EconomizerD => Economizers[3];

    /// <summary>
    /// Reads and writes pass straight through to the first two economizers, and this circuit raises
    /// no notification for them itself.
    /// </summary>
    public string EconomizerAType { get => EconomizerA.Type; set => EconomizerA.Type = value; }
    public string EconomizerBType { get => EconomizerB.Type; set => EconomizerB.Type = value; }
    public bool EconomizerAHasSolenoid { get => EconomizerA.HasSolenoidValve; set => EconomizerA.HasSolenoidValve = value; }
    public bool EconomizerBHasSolenoid { get => EconomizerB.HasSolenoidValve; set => EconomizerB.HasSolenoidValve = value; }



    public PlantCircuitConfigurationItem()
    {
        // One economizer item is created per installed slot and one condenser-level item per
        // vessel side, in the order those sequences yield.
        Economizers = new ObservableCollection<PlantEconomizerConfigurationItem>(
            PlantEconomizerSlots.Installed.Select(slot => new PlantEconomizerConfigurationItem { Slot = slot }));
        CondenserLevels = new ObservableCollection<PlantCondenserLevelConfigurationItem>(
            PlantVesselSides.All.Select(side => new PlantCondenserLevelConfigurationItem(side)));
        PressureRatioRelief = new PlantPressureRatioReliefConfigurationItem();
    }

    /// <summary>Optional evaporator-level configuration.</summary>
    public ObservableCollection<PlantSystemPointOption> EvaporatorValveCommandPointOptions { get; } = new();
    public ObservableCollection<PlantSystemPointOption> EvaporatorLevelOutputPointOptions { get; } = new();
    /// <summary>
    /// The toolkit generates a public property for each such field, which raises change
    /// notifications and calls a matching partial On…Changed hook.
    /// </summary>
    [ObservableProperty] private bool _evaporatorLevelEnabled;
    [ObservableProperty] private bool _isEvaporatorLevelExpanded = true;



    [ObservableProperty] private string _evaporatorExvACommandPointId = string.Empty;
    [ObservableProperty] private string _evaporatorExvBCommandPointId = string.Empty;
    [ObservableProperty] private string _evaporatorLevelOutputPointId = string.Empty;
    [ObservableProperty] private double _evaporatorDesignMassFlowKgPerSecond = 4d;
    [ObservableProperty] private double _evaporatorNominalLevelPercent = 50d;
    [ObservableProperty] private double _evaporatorValveGainPercent = 35d;
    [ObservableProperty] private double _evaporatorMassFlowGainPercent = 35d;
    [ObservableProperty] private double _evaporatorMinimumLevelPercent = 10d;
    [ObservableProperty] private double _evaporatorMaximumLevelPercent = 90d;
    [ObservableProperty] private double _evaporatorLevelResponseSeconds = 20d;
    /// <summary>
    /// Enabling the evaporator level expands its section so the newly enabled settings show.
    /// Disabling it leaves the expanded state as it was.
    /// </summary>
    partial void OnEvaporatorLevelEnabledChanged(bool value)
    {
        if (value)
        {
            IsEvaporatorLevelExpanded = true;
        }
    }
}
