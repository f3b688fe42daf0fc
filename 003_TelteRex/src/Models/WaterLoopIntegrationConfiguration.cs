/*
 * Describes the water-loop JSON section: the loop's physical settings and its no-flow,
 * all-compressors-off and invalid-input choices, a list of compressor inputs, and one IO device
 * for the entering and leaving temperature registers. Each property's JSON name comes from its
 * JsonPropertyName attribute, so renaming a C# property keeps the stored format but editing the
 * attribute string changes it. Initializer values are used when a property is absent from the
 * JSON, and the three behavior enums then hold their zero value.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// Water-loop integration stored as one named simulator JSON section.
/// The section owns only physical loop settings and explicit link references;
/// device profiles remain source-of-truth for configurable Modbus mappings.
/// </summary>
public sealed class WaterLoopIntegrationConfiguration
{
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "4.0";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "Phase 4 mixed-compressor water loop";

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("refrigerant")]
    public string Refrigerant { get; set; } = "R134a";

    /// <summary>
    /// With the defaults, flow times heat capacity is 60 × 4.186 = 251.16 kW per kelvin of water
    /// temperature change.
    /// </summary>
    [JsonPropertyName("waterFlowKgPerSecond")]
    public double WaterFlowKgPerSecond { get; set; } = 60d;

    [JsonPropertyName("waterHeatCapacityKjPerKgK")]
    public double WaterHeatCapacityKjPerKgK { get; set; } = 4.186d;

    [JsonPropertyName("responseTimeSeconds")]
    public double ResponseTimeSeconds { get; set; } = 20d;

    [JsonPropertyName("minimumLeavingTemperatureCelsius")]
    public double MinimumLeavingTemperatureCelsius { get; set; } = 4d;

    [JsonPropertyName("noFlowBehavior")]
    public WaterLoopNoFlowBehavior NoFlowBehavior { get; set; }

    [JsonPropertyName("allCompressorsOffBehavior")]
    public WaterLoopAllCompressorsOffBehavior AllCompressorsOffBehavior { get; set; }

    [JsonPropertyName("invalidInputBehavior")]
    public WaterLoopInvalidInputBehavior InvalidInputBehavior { get; set; }

    /// <summary>
    /// Starts as an empty list on a new instance, but a JSON null would still set it to null.
    /// </summary>
    [JsonPropertyName("compressors")]
    public List<WaterLoopCompressorInputConfiguration> Compressors { get; set; } = [];

    [JsonPropertyName("io")]
    public WaterLoopIoConfiguration Io { get; set; } = new();
}

public sealed class WaterLoopCompressorInputConfiguration
{
    [JsonPropertyName("stableDeviceId")]
    public string? StableDeviceId { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("model")]
    public string? Model { get; set; }

    /// <summary>
    /// Has no initializer, so it reads 0 when the JSON omits it; the two register offsets below
    /// behave the same way.
    /// </summary>
    [JsonPropertyName("ratedCapacityKw")]
    public double RatedCapacityKw { get; set; }

    [JsonPropertyName("demandRegisterOffset")]
    public int DemandRegisterOffset { get; set; }

    [JsonPropertyName("systemStateRegisterOffset")]
    public int SystemStateRegisterOffset { get; set; }

    /// <summary>
    /// Has no initializer, so it stays null when omitted, unlike Compressors, which starts empty.
    /// </summary>
    [JsonPropertyName("onlineSystemStateValues")]
    public List<ushort>? OnlineSystemStateValues { get; set; }
}

public sealed class WaterLoopIoConfiguration
{
    [JsonPropertyName("stableDeviceId")]
    public string StableDeviceId { get; set; } = "water-loop-io";

    /// <summary>
    /// The defaults put the entering and leaving temperatures in adjacent registers, 16 and 17.
    /// </summary>
    [JsonPropertyName("enteringTemperatureRegisterOffset")]
    public int EnteringTemperatureRegisterOffset { get; set; } = 16;

    [JsonPropertyName("leavingTemperatureRegisterOffset")]
    public int LeavingTemperatureRegisterOffset { get; set; } = 17;
}
