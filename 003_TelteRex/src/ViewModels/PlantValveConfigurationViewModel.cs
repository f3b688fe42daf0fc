/*
 * Holds editable, change-notifying settings for valve actuators and groups them under an id and
 * display name. Each group starts with three valves. Each valve keeps its own option lists for
 * command points, feedback points and route destinations. Choosing a command point copies that
 * point's function from the matching command option, so the options must be filled before the id
 * is set for the lookup to find anything.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public sealed partial class PlantValveActuatorConfigurationItem : ObservableObject
{
    /// <summary>
    /// Required and init-only, so each valve gets a fixed number when it is created; the group
    /// constructor assigns 1 to 3.
    /// </summary>
    public required int Number { get; init; }

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _commandPointId = string.Empty;

    [ObservableProperty]
    private string _positionFeedbackPointId = string.Empty;

    [ObservableProperty]
    private string _routeDestination = "DirectEvaporator";

    [ObservableProperty]
    private bool _showRouteDestination;

    [ObservableProperty]
    private double _capacityWeight = 1.0;

    [ObservableProperty]
    private double _responseSeconds = 5.0;

    [ObservableProperty]
    private double _minimumPositionPercent;

    [ObservableProperty]
    private double _maximumPositionPercent = 100.0;

    [ObservableProperty]
    private double _failPositionPercent;

    [ObservableProperty]
    private string _pointConfigFunction = string.Empty;

    [ObservableProperty]
    private string _provenance = string.Empty;

    [ObservableProperty]
    private string _equipmentDeviceId = string.Empty;

    public ObservableCollection<PlantSystemPointOption> CommandPointOptions { get; } = new();

    public ObservableCollection<PlantSystemPointOption> FeedbackPointOptions { get; } = new();

    public ObservableCollection<PlantLiquidLineRouteOption> RouteDestinationOptions { get; } = new();

    /// <summary>
    /// Runs after CommandPointId takes a new value. Matching is exact and case-sensitive. A missing
    /// option or a blank function leaves PointConfigFunction as it was. Provenance is filled only
    /// when it is empty, so a source that is already set is kept.
    /// </summary>
    partial void OnCommandPointIdChanged(string value)
    {
        var option = CommandPointOptions.FirstOrDefault(item => string.Equals(item.Id, value, StringComparison.Ordinal));
        if (option is null || string.IsNullOrWhiteSpace(option.Function))
            return;

        PointConfigFunction = option.Function;
        if (string.IsNullOrWhiteSpace(Provenance))
            Provenance = "PointConfig function discovery";
    }
}

public sealed class PlantValveGroupConfigurationItem
{
    public PlantValveGroupConfigurationItem(string id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
        // Numbers 1, 2 and 3 give the ids valve-1 to valve-3 and the names EXV 1 to EXV 3.
        Valves = new ObservableCollection<PlantValveActuatorConfigurationItem>(
            Enumerable.Range(1, 3).Select(number => new PlantValveActuatorConfigurationItem
            {
                Number = number,
                Id = $"valve-{number}",
                DisplayName = $"EXV {number}"
            }));
    }

    public string Id { get; set; }

    public string DisplayName { get; set; }

    public ObservableCollection<PlantValveActuatorConfigurationItem> Valves { get; }
}
