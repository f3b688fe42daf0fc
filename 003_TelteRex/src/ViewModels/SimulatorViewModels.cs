/*
 * Holds observable view-model state for the simulator and plant configuration screens.
 * AssemblyWaterMachine passes edits of its resistance text or selected valve to a single Changed
 * callback that its owner assigns. The choice records are plain values used to fill lists such as
 * ValveChoices. PlantLogicViewItem is a tree node whose fields cannot change after construction,
 * and its management mode decides its badge. PlantCompressorConfigurationItem holds editable
 * compressor settings. Its change hooks raise notifications for the computed display properties
 * and switch the direct-liquid valves to match the chosen liquid path.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public sealed partial class AssemblyWaterMachine : ObservableObject
{
    [ObservableProperty]
    private string _resistance = "0.004";

    public AssemblyWaterMachine(string id, string label, string design)
    {
        Id = id;
        Label = label;
        Design = design;
        ValveChoices = [];
        // Changed starts as a no-op, so the generated setters can call it before an owner assigns
        // a real callback.
        Changed = () => { };
    }

    public string Id { get; }

    public string Label { get; }

    public string Design { get; }

    public IReadOnlyList<AssemblyPointChoice> ValveChoices { get; set; }

    internal Action Changed { get; set; }

    [ObservableProperty]
    private AssemblyPointChoice _selectedValve;

    /// <summary>
    /// The toolkit's generated setter calls these hooks only after it stores a different value.
    /// Setting an equal value again does not call Changed.
    /// </summary>
    partial void OnResistanceChanged(string value) => Changed();

    partial void OnSelectedValveChanged(AssemblyPointChoice value) => Changed();
}

public sealed record AssemblyPointChoice(string MachineId, string PointId, string Label);

public sealed record AssemblyTowerChoice(
    string MachineId,
    int Number,
    string Label,
    string Details
);


public sealed class PlantLogicViewItem
{
    public PlantLogicViewItem(
        string id,
        string displayName,
        string description = "",
        string managementMode = "Wizard",
        bool isModuleInstance = false)
    {
        Id = id;
        DisplayName = displayName;
        Description = description;
        ManagementMode = managementMode;
        IsModuleInstance = isModuleInstance;
    }

    public string Id { get; }

    public string DisplayName { get; }

    public string Description { get; }

    public string ManagementMode { get; }

    public bool IsModuleInstance { get; }

    /// <summary>
    /// Only the exact, case-sensitive string "Detached" counts. The badge maps it to CUSTOM and
    /// "Legacy" to LEGACY. Every other mode, including the default "Wizard", gets an empty badge.
    /// </summary>
    public bool IsDetached => ManagementMode == "Detached";

    public string ManagementBadge => ManagementMode switch
    {
        "Detached" => "CUSTOM",
        "Legacy" => "LEGACY",
        _ => string.Empty
    };

    public ObservableCollection<PlantLogicViewItem> Children { get; } = [];
}

public sealed partial class PlantCompressorConfigurationItem : ObservableObject
{
    [ObservableProperty]
    private int _circuitNumber = 1;

    [ObservableProperty]
    private string _economizerAssignment = "None";

    [ObservableProperty]
    private string _mainLiquidPath = "NotUsed";

    [ObservableProperty]
    private double _mainLiquidDesignMassFlowKgPerSecond = 4d;

    [ObservableProperty]
    private bool _isConfigurationExpanded;

    /// <summary>
    /// Required init members must be set in the object initializer and cannot change after that, so
    /// these identity fields stay fixed.
    /// </summary>
    public required int Number { get; init; }

    public required string StableDeviceId { get; init; }

    public required string Model { get; init; }

    public required string Refrigerant { get; init; }

    public string DisplayName => $"C{Number}";

    public string ConfigurationDisplayName =>
        $"Compressor {Number} · Circuit {CircuitNumber}";

    public required string BehaviorMode { get; init; }

    public TelteRex.Models.CompressorInjectionResponseSettings InjectionResponse { get; set; } = new();

    public PlantCompressorHeatExchangerConfigurationItem HeatExchanger { get; } = new();

    public PlantValveGroupConfigurationItem DirectLiquidValveGroup { get; } =
        new(
            "compressor-direct-liquid",
            "Direct TT Condenser-to-Evaporator EXV");

    /// <summary>
    /// This reads the first valve in the group. The path hook below treats that valve as the
    /// primary one and any later valves as alternatives.
    /// </summary>
    public PlantValveActuatorConfigurationItem DirectLiquidValve =>
        DirectLiquidValveGroup.Valves[0];

    public bool IsHeatExchangerEconomizer =>
        EconomizerAssignment == "HeatExchanger";

    public bool UsesDirectLiquidPath =>
        MainLiquidPath == "DirectCondenserToEvaporator";

    public string MainLiquidPathDisplay =>
        TelteRex.Models.PlantMainLiquidPathTypes.DisplayName(MainLiquidPath);

    public string EconomizerAssignmentDisplay => EconomizerAssignment switch
    {
        "HeatExchanger" => "Heat exchanger",
        "A" => "Flash tank A",
        "B" => "Flash tank B",
        "C" => "Flash tank C",
        "D" => "Flash tank D",
        _ => "Not used",
    };

    public string ModelDisplay =>
        string.IsNullOrWhiteSpace(Model) ? "Not configured" : Model;

    public string RefrigerantDisplay =>
        string.IsNullOrWhiteSpace(Refrigerant) ? "Not configured" : Refrigerant;

    public PlantCompressorInterstageConfigurationItem Interstage { get; } = new();

    public PlantCompressorStagingValveConfigurationItem StagingValve { get; } = new();

    /// <summary>
    /// Computed properties have no setter of their own, so bound views refresh them only when their
    /// names are raised here.
    /// </summary>
    partial void OnEconomizerAssignmentChanged(string value)
    {
        OnPropertyChanged(nameof(IsHeatExchangerEconomizer));
        OnPropertyChanged(nameof(EconomizerAssignmentDisplay));
    }

    /// <summary>
    /// When the path is "DirectCondenserToEvaporator", a group of three valves ends up enabled,
    /// disabled, disabled. Any other path disables all three. UsesDirectLiquidPath already reads
    /// the new value when this hook runs.
    /// </summary>
    partial void OnMainLiquidPathChanged(string value)
    {
        if (UsesDirectLiquidPath)
        {
            DirectLiquidValve.Enabled = true;
            foreach (var alternative in DirectLiquidValveGroup.Valves.Skip(1))
            {
                alternative.Enabled = false;
            }
        }
        else
        {
            foreach (var alternative in DirectLiquidValveGroup.Valves)
            {
                alternative.Enabled = false;
            }
        }

        OnPropertyChanged(nameof(UsesDirectLiquidPath));
        OnPropertyChanged(nameof(MainLiquidPathDisplay));
    }

    /// <summary>
    /// This keeps the title in step with the circuit; for example, Number 2 with circuit 3 shows
    /// "Compressor 2 · Circuit 3".
    /// </summary>
    partial void OnCircuitNumberChanged(int value) =>
        OnPropertyChanged(nameof(ConfigurationDisplayName));
}
