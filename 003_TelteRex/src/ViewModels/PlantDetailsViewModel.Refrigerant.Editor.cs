/*
 * Holds the editable settings for one refrigerant level on one side of a plant circuit, as
 * observable properties a view can bind to. The side letter passed to the constructor fixes the
 * item's downstream valve group id and title. Later changes to the circuit number or monitoring
 * location raise change notices for the derived display texts. The records below pair option ids
 * with text that is localized each time it is read.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class PlantCondenserLevelConfigurationItem : ObservableObject
{
    public PlantCondenserLevelConfigurationItem(string side)
    {
        Side = side;
        // Only side "A" starts expanded, and the match is ordinal, so "a" starts collapsed.
        _isExpanded = string.Equals(side, "A", StringComparison.Ordinal);
        // For side "B" this builds the id "circuit-b-liquid-route" and the title "Circuit Side B
        // Condenser Outlet EXVs"; the group is set once here and never replaced.
        DownstreamValveGroup = new PlantValveGroupConfigurationItem(
            "circuit-" + side.ToLowerInvariant() + "-liquid-route",
            "Circuit Side " + side + " Condenser Outlet EXVs");
    }

    public string Side { get; }

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private bool _isExpanded;

    public string DisplayName => $"Circuit {CircuitNumber} Refrigerant Level {Side}";

    /// <summary>
    /// With circuit 2 and side "B", this gives "circuit-2/level-B".
    /// </summary>
    public string ValidationScope => $"circuit-{CircuitNumber}/level-{Side}";

    [ObservableProperty]
    private bool _publishLevelOutput;

    [ObservableProperty]
    private int _circuitNumber = 1;

    public ObservableCollection<PlantSystemPointOption> LevelOutputPointOptions { get; } = [];

    [ObservableProperty]
    private string _monitoringLocation = "Condenser";

    public string MonitoringLocationDisplay =>
        PlantRefrigerantLevelLocations.DisplayName(MonitoringLocation);

    [ObservableProperty]
    private string _vesselModelMode = "StatefulInventory";

    [ObservableProperty]
    private double _effectiveLiquidMassSpanKg = 100.0d;

    [ObservableProperty]
    private string _levelOutputPointId = string.Empty;

    public PlantValveGroupConfigurationItem DownstreamValveGroup { get; }

    [ObservableProperty]
    private double _designMassFlowKgPerSecond = 8.0d;

    [ObservableProperty]
    private double _nominalLevelPercent = 50.0d;

    [ObservableProperty]
    private double _inletMassFlowGainPercent = 35.0d;

    [ObservableProperty]
    private double _outletMassFlowGainPercent = 35.0d;

    [ObservableProperty]
    private double _minimumLevelPercent = 10.0d;

    [ObservableProperty]
    private double _maximumLevelPercent = 90.0d;

    [ObservableProperty]
    private double _levelResponseSeconds = 20.0d;

    /// <summary>
    /// DisplayName and ValidationScope are computed from CircuitNumber, so without these notices
    /// bound text would keep showing the old number.
    /// </summary>
    partial void OnCircuitNumberChanged(int value)
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(ValidationScope));
    }

    /// <summary>
    /// Enabling the item expands it, while disabling it leaves IsExpanded unchanged.
    /// </summary>
    partial void OnEnabledChanged(bool value)
    {
        if (value)
        {
            IsExpanded = true;
        }
    }

    partial void OnMonitoringLocationChanged(string value)
    {
        OnPropertyChanged(nameof(MonitoringLocationDisplay));
    }
}

/// <summary>
/// Function defaults to an empty string when it is not given.
/// </summary>
public sealed record PlantSystemPointOption(
    string Id,
    string DisplayName,
    string Detail,
    string Function = "")
{
    public string LocalizedDisplayName => IntegrationDisplayText.Localize(DisplayName);

    public string LocalizedDetail => IntegrationDisplayText.Localize(Detail);
}

public sealed record PlantEconomizerAssignmentOption(string Id, string DisplayName)
{
    public string LocalizedDisplayName => IntegrationDisplayText.Localize(DisplayName);
}

public sealed record PlantPressureReliefTypeOption(string Id, string DisplayName)
{
    public string LocalizedDisplayName => IntegrationDisplayText.Localize(DisplayName);
}
