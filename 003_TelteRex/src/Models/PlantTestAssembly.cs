/*
 * Holds the JSON-serializable model of a chiller plant test plan, plus the record that carries one
 * capacity-evidence sample. PlantTestPlan is the root: it owns the fluid, design, point-mapping,
 * thermal-response, phase, criterion and evidence sections, each created with working defaults so
 * a freshly constructed plan is already populated. Capacity actions are kept in a property the
 * serializer ignores and are exposed through paired Serialized* properties. Those return null when
 * they hold nothing worth writing, and their setters turn a missing or null value back into the
 * defaults, so the in-memory list is never null after reading.
 */
using System.Text.Json.Serialization;
using PidLab.Core.Preview;

namespace TelteRex.Models;

/// <summary>
/// Immutable record of one capacity event. It pairs the request and acknowledged sequence numbers,
/// the scheduled, captured, requested and selected percentages, the measured and target
/// temperatures, the controller state and scan, and both the simulation and readback timestamps.
/// ScheduledPercent and CapturedPercent are nullable and may be absent for an event.
/// </summary>
public sealed record PlantTestCapacityEvidence(
    string RunId,
    string ControllerId,
    string ScopeId,
    string ActionId,
    string PhaseId,
    string Event,
    double ElapsedSeconds,
    DateTime SimulationUtc,
    long RequestSequence,
    long AcknowledgedSequence,
    double? ScheduledPercent,
    double? CapturedPercent,
    double RequestedPercent,
    double SelectedPercent,
    double MeasuredCelsius,
    double TargetCelsius,
    string ControllerState,
    string LimitingReason,
    string Detail,
    long ControllerScan,
    DateTime ReadbackUtc);

/// <summary>
/// Sizing inputs carry no JsonPropertyName attributes, so their JSON names depend on the serializer
/// options in use; both lists start empty rather than null.
/// </summary>
public sealed class PlantTestDesignSizing
{
    public double WaterDensityKgPerM3 { get; set; } = 1000.0;

    public double TotalElectricalPowerKw { get; set; }
    public double FanPowerKw { get; set; }
    public double OtherAuxiliaryPowerKw { get; set; }
    public double EvaporatorFlowUsGpm { get; set; }
    public bool CalibrateCoolingCapacity { get; set; }
    public List<PlantTestCircuitSizing> Circuits { get; set; } = new();
    public List<PlantTestFlashTankSizing> FlashTanks { get; set; } = new();
}

/// <summary>
/// Per-circuit sizing values keyed by CircuitNumber.
/// </summary>
public sealed class PlantTestCircuitSizing
{
    public int CircuitNumber { get; set; }
    public double CoolingDutyKw { get; set; }
    public double RefrigeratingEffectKjPerKg { get; set; }
    public double DesignFlowKgPerSecond { get; set; }
}

/// <summary>
/// Flash-tank sizing for one slot of a circuit; Slot defaults to "A" when not supplied.
/// </summary>
public sealed class PlantTestFlashTankSizing
{
    public string Slot { get; set; } = "A";
    public int CircuitNumber { get; set; }
    public double LiquidOutletKgPerSecond { get; set; }
    public double VaporMassFraction { get; set; }

    public double InletKgPerSecond { get; set; }

    /// <summary>
    /// Calculated values are left out of the output while they are 0.0, the default for double, so
    /// unsaved results do not appear as zeros.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CalculatedLiquidOutletKgPerSecond { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CalculatedInjectionKgPerSecond { get; set; }
}

/// <summary>
/// Root of a test plan; defaults describe a complete chiller plant design-load test.
/// </summary>
public sealed class PlantTestPlan
{
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "10.0";

    [JsonPropertyName("id")]
    public string Id { get; set; } = "complete-chiller-plant-design-load";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "Complete chiller plant design-load test";

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("requiredIntegrationProjectId")]
    public string RequiredIntegrationProjectId { get; set; } = "complete-chiller-plant";

    [JsonPropertyName("requiredIntegrationPlanSignature")]
    public string RequiredIntegrationPlanSignature { get; set; } = string.Empty;

    [JsonPropertyName("condenserType")]
    public PlantTestCondenserType CondenserType { get; set; } = PlantTestCondenserType.AirCooled;

    [JsonPropertyName("fluid")]
    public PlantTestFluidDefinition Fluid { get; set; } = new();

    [JsonPropertyName("design")]
    public PlantTestDesignDefinition Design { get; set; } = new();

    [JsonPropertyName("pointMappings")]
    public PlantTestPointMappings PointMappings { get; set; } = new();

    [JsonPropertyName("thermalResponse")]
    public PlantTestThermalResponseDefinition ThermalResponse { get; set; } = new();

    /// <summary>
    /// Defaults to whatever CreateUnconfigured returns rather than a plain new instance.
    /// </summary>
    [JsonPropertyName("buildingEnvironment")]
    public PlantTestBuildingEnvironment BuildingEnvironment { get; set; } = PlantTestBuildingEnvironment.CreateUnconfigured();

    /// <summary>
    /// Left out of the JSON entirely when no preview preparation is set.
    /// </summary>
    [JsonPropertyName("previewPreparation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlantTestPreviewPreparation? PreviewPreparation { get; set; }

    /// <summary>
    /// Working list used by code; the serializer ignores it and reads and writes it through
    /// SerializedCapacityActions.
    /// </summary>
    [JsonIgnore]
    public List<PreviewCapacityAction> CapacityActions { get; set; } = new();

    /// <summary>
    /// Defaults to "scope-installed-capacity", which the serialized twin treats as the value not
    /// worth writing.
    /// </summary>
    [JsonIgnore]
    public string CapacityPercentBasis { get; set; } = "scope-installed-capacity";

    [JsonPropertyName("capacityActions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<PreviewCapacityAction>? SerializedCapacityActions
    {
        // Returns null for an empty list and also for a null list, because null?.Count == 0 is
        // false, so "capacityActions" is omitted in both cases.
        get => CapacityActions?.Count == 0 ? null : CapacityActions;
        // A null or missing array restores an empty list, keeping CapacityActions non-null after
        // deserialization.
        set => CapacityActions = value ?? new List<PreviewCapacityAction>();
    }

    [JsonPropertyName("capacityPercentBasis")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SerializedCapacityPercentBasis
    {
        // Written only when it carries information: with at least one action, or with a
        // non-default basis. Example: no actions and the default basis gives null, so the property
        // is omitted; one action gives the basis written out even though it is the default.
        get => CapacityActions?.Count > 0 || CapacityPercentBasis != "scope-installed-capacity"
            ? CapacityPercentBasis
            : null;
        // A JSON null maps back to the default basis; an absent property leaves the initializer
        // value in place.
        set => CapacityPercentBasis = value ?? "scope-installed-capacity";
    }

    [JsonPropertyName("phases")]
    public List<PlantTestPhaseDefinition> Phases { get; set; } = new();

    [JsonPropertyName("injectionDrafts")]
    public List<AlarmFaultInjectionDraft> InjectionDrafts { get; set; } = new();

    /// <summary>
    /// Optional assembly test section, omitted when null.
    /// </summary>
    [JsonPropertyName("assemblyTest")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AssemblyTestDefinition? AssemblyTest { get; set; }

    [JsonPropertyName("acceptanceCriteria")]
    public List<PlantTestCriterionDefinition> AcceptanceCriteria { get; set; } = new();

    [JsonPropertyName("evidence")]
    public PlantTestEvidenceDefinition Evidence { get; set; } = new();
}

/// <summary>
/// Default fluid is water with no glycol, at 4.186 kJ/(kg·K).
/// </summary>
public sealed class PlantTestFluidDefinition
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "Water";

    [JsonPropertyName("glycolPercent")]
    public double GlycolPercent { get; set; }

    [JsonPropertyName("heatCapacityKjPerKgK")]
    public double HeatCapacityKjPerKgK { get; set; } = 4.186;
}

public sealed class PlantTestDesignDefinition
{
    /// <summary>
    /// Shared with AmbientCelsius as its initial value.
    /// </summary>
    public const double DefaultAmbientCelsius = 35.0;

    [JsonPropertyName("sizing")]
    public PlantTestDesignSizing Sizing { get; set; } = new();

    /// <summary>
    /// The defaults agree with each other: 60 kg/s × 4.186 kJ/(kg·K) × (15.03 − 6.67) K ≈ 2099.6
    /// kW, close to this 2100 kW.
    /// </summary>
    [JsonPropertyName("fullLoadCapacityKw")]
    public double FullLoadCapacityKw { get; set; } = 2100.0;

    [JsonPropertyName("evaporatorEnteringCelsius")]
    public double EvaporatorEnteringCelsius { get; set; } = 15.03;

    [JsonPropertyName("evaporatorLeavingCelsius")]
    public double EvaporatorLeavingCelsius { get; set; } = 6.67;

    [JsonPropertyName("evaporatorFlowKgPerSecond")]
    public double EvaporatorFlowKgPerSecond { get; set; } = 60.0;

    [JsonPropertyName("condenserEnteringCelsius")]
    public double CondenserEnteringCelsius { get; set; } = 29.44;

    [JsonPropertyName("condenserLeavingCelsius")]
    public double CondenserLeavingCelsius { get; set; } = 37.44;

    [JsonPropertyName("condenserFlowKgPerSecond")]
    public double CondenserFlowKgPerSecond { get; set; } = 75.0;

    [JsonPropertyName("ambientCelsius")]
    public double AmbientCelsius { get; set; } = DefaultAmbientCelsius;
}

/// <summary>
/// Maps plant quantities to point paths. RefrigerantLevelPercent and CondenserFlowPercent start
/// empty, while every other mapping has a default path.
/// </summary>
public sealed class PlantTestPointMappings
{
    [JsonPropertyName("evaporatorEnteringTemperature")]
    public string EvaporatorEnteringTemperature { get; set; } = "water-loop-io/points/EnteringWaterTemperature";
    [JsonPropertyName("evaporatorLeavingTemperature")]
    public string EvaporatorLeavingTemperature { get; set; } = "water-loop-io/points/LeavingWaterTemperature";
    [JsonPropertyName("evaporatorFlowPercent")]
    public string EvaporatorFlowPercent { get; set; } = "water-loop-io/points/AnalogInput1";

    [JsonPropertyName("refrigerantLevelPercent")]
    public string RefrigerantLevelPercent { get; set; } = string.Empty;
    [JsonPropertyName("condenserEnteringTemperature")]
    public string CondenserEnteringTemperature { get; set; } = "water-loop-io/points/EnteringCondenserWaterTemperature";
    [JsonPropertyName("condenserLeavingTemperature")]
    public string CondenserLeavingTemperature { get; set; } = "water-loop-io/points/LeavingCondenserWaterTemperature";
    [JsonPropertyName("condenserFlowPercent")]
    public string CondenserFlowPercent { get; set; } = string.Empty;
    [JsonPropertyName("ambientTemperature")]
    public string AmbientTemperature { get; set; } = "water-loop-io/points/TemperatureInput7";
    [JsonPropertyName("enableRequest")]
    public string EnableRequest { get; set; } = "water-loop-io/points/DigitalInput1";
    [JsonPropertyName("chillerReady")]
    public string ChillerReady { get; set; } = "water-loop-io/points/DigitalInput4";
}

public sealed class PlantTestThermalResponseDefinition
{
    [JsonPropertyName("initializeEnteringAboveDesign")]
    public bool InitializeEnteringAboveDesign { get; set; } = true;

    /// <summary>
    /// Evaluates to about 1.111 °C, which is a 2 °F difference expressed in Celsius.
    /// </summary>
    [JsonPropertyName("initialEnteringOffsetCelsius")]
    public double InitialEnteringOffsetCelsius { get; set; } = (5.0 / 9.0) * 2.0;

    /// <summary>
    /// Optional override, omitted from the JSON when null.
    /// </summary>
    [JsonPropertyName("assemblyLoadSourceCelsius")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? AssemblyLoadSourceCelsius { get; set; }

    [JsonPropertyName("useDesignFlowWhenMeasurementUnavailable")]
    public bool UseDesignFlowWhenMeasurementUnavailable { get; set; } = true;

    /// <summary>
    /// Expressed in percent, like MinimumEvaporatorFlowPercent below.
    /// </summary>
    [JsonPropertyName("minimumUsableFlowPercent")]
    public double MinimumUsableFlowPercent { get; set; } = 5.0;

    [JsonPropertyName("useVariableEvaporatorFlow")]
    public bool UseVariableEvaporatorFlow { get; set; } = true;

    [JsonPropertyName("minimumEvaporatorFlowPercent")]
    public double MinimumEvaporatorFlowPercent { get; set; } = 85.0;

    /// <summary>
    /// The time constants are given in seconds and are set per response.
    /// </summary>
    [JsonPropertyName("evaporatorFlowTimeConstantSeconds")]
    public double EvaporatorFlowTimeConstantSeconds { get; set; } = 20.0;

    [JsonPropertyName("evaporatorReturnTimeConstantSeconds")]
    public double EvaporatorReturnTimeConstantSeconds { get; set; } = 45.0;
    [JsonPropertyName("condenserLeavingTimeConstantSeconds")]
    public double CondenserLeavingTimeConstantSeconds { get; set; } = 30.0;
}
