/*
 * Holds the JSON-mapped building environment settings for a plant test: an enabled flag, pump
 * heat, other chillers' capacity and flow, design load, water volume, flow, starting supply and
 * return temperatures, supply setpoint and machine flow percent. Two flags say whether values come
 * from the machine design.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// The guarded in-memory buildingEnvironment object. It is bounded editor state,
/// not a DLL or executable code.
/// </summary>
public sealed class PlantTestBuildingEnvironment
{
    /// <summary>
    /// WhenWritingDefault drops a false value from the JSON, and a missing property reads back as
    /// false, so only true appears in the output.
    /// </summary>
    [JsonPropertyName("initializeFromMachineDesign")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool InitializeFromMachineDesign { get; set; }

    [JsonPropertyName("useMachineDesignTemperatures")]
    public bool UseMachineDesignTemperatures { get; set; }

    /// <summary>
    /// Sets both machine-design flags to true and leaves every other property at its initializer,
    /// so Enabled stays false and the numbers take the defaults below.
    /// </summary>
    public static PlantTestBuildingEnvironment CreateUnconfigured() =>
        new() { InitializeFromMachineDesign = true, UseMachineDesignTemperatures = true };


    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("pumpHeatKw")]
    public double PumpHeatKw { get; set; }

    [JsonPropertyName("otherChillersCapacityKw")]
    public double OtherChillersCapacityKw { get; set; }

    [JsonPropertyName("otherChillersFlowKgPerSecond")]
    public double OtherChillersFlowKgPerSecond { get; set; }

    /// <summary>
    /// A deserialized object also keeps these initializers when the JSON omits a property: a
    /// missing designLoadKw leaves 6300 kW, while PumpHeatKw and both other-chiller values default
    /// to 0.
    /// </summary>
    [JsonPropertyName("designLoadKw")]
    public double DesignLoadKw { get; set; } = 6300d;

    [JsonPropertyName("waterVolumeM3")]
    public double WaterVolumeM3 { get; set; } = 100d;

    [JsonPropertyName("flowKgPerSecond")]
    public double FlowKgPerSecond { get; set; } = 180d;

    [JsonPropertyName("initialSupplyCelsius")]
    public double InitialSupplyCelsius { get; set; } = 12d;

    [JsonPropertyName("initialReturnCelsius")]
    public double InitialReturnCelsius { get; set; } = 15d;

    [JsonPropertyName("supplySetpointCelsius")]
    public double SupplySetpointCelsius { get; set; } = 6.67d;

    [JsonPropertyName("machineFlowPercent")]
    public double MachineFlowPercent { get; set; } = 100d;
}
