using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// The plant a portable project describes: compressors, refrigerant circuits, condenser fan banks
/// or cooling towers, water systems and the I/O roles that connect them. The topology service
/// normalizes every part on load, so the defaults here are the values it falls back to.
/// </summary>
public sealed class ProjectPlantTopologyDefinition
{
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "1.13";

    [JsonPropertyName("designCoolingCapacityKw")]
    public double DesignCoolingCapacityKw { get; set; }

    [JsonPropertyName("protocolEnable")]
    public ModuleEnableTcpEndpoint? ProtocolEnable { get; set; }

    /// <summary>
    /// Null unless a water-cooled plant takes a fixed condenser supply temperature instead of a
    /// condenser water loop.
    /// </summary>
    [JsonPropertyName("standaloneCondenserSupplyCelsius")]
    public double? StandaloneCondenserSupplyCelsius { get; set; }

    [JsonPropertyName("condenserType")]
    public PlantCondenserType CondenserType { get; set; }

    [JsonPropertyName("circuitCount")]
    public int CircuitCount { get; set; } = 1;

    [JsonPropertyName("compressors")]
    public List<ProjectPlantCompressorDefinition> Compressors { get; set; } = [];

    [JsonPropertyName("circuits")]
    public List<ProjectRefrigerantCircuitDefinition> Circuits { get; set; } = [];

    [JsonPropertyName("fanBanks")]
    public List<ProjectFanBankDefinition> FanBanks { get; set; } = [];

    [JsonPropertyName("coolingTowers")]
    public List<ProjectCoolingTowerDefinition> CoolingTowers { get; set; } = [];

    [JsonPropertyName("waterConfirmation")]
    public ProjectWaterConfirmationDefinition? WaterConfirmation { get; set; }

    [JsonPropertyName("waterSystems")]
    public List<ProjectWaterSystemDefinition> WaterSystems { get; set; } = [];

    [JsonPropertyName("alarmOutput")]
    public string? AlarmOutput { get; set; }

    [JsonPropertyName("aggregateConfirmations")]
    public List<ProjectAggregateConfirmationDefinition> AggregateConfirmations { get; set; } = [];

    [JsonPropertyName("ioRoleBindings")]
    public List<ProjectIoRoleBindingDefinition> IoRoleBindings { get; set; } = [];

    [JsonPropertyName("powerProfiles")]
    public List<EquipmentPowerProfile> PowerProfiles { get; set; } = [];

    [JsonPropertyName("protocolAdapters")]
    public List<ProjectProtocolAdapterDefinition> ProtocolAdapters { get; set; } = [];
}

/// <summary>
/// One compressor of the plant, placed on a refrigerant circuit. EconomizerSlot "None",
/// MainLiquidPath "NotUsed" and BehaviorMode "SelectedModel" are the values used when nothing is
/// configured.
/// </summary>
public sealed class ProjectPlantCompressorDefinition
{
    [JsonPropertyName("number")]
    public int Number { get; set; }

    [JsonPropertyName("stableDeviceId")]
    public string StableDeviceId { get; set; } = string.Empty;

    [JsonPropertyName("model")]
    public string Model { get; set; } = string.Empty;

    [JsonPropertyName("refrigerant")]
    public string Refrigerant { get; set; } = string.Empty;

    [JsonPropertyName("behaviorMode")]
    public string BehaviorMode { get; set; } = "SelectedModel";

    [JsonPropertyName("circuitNumber")]
    public int CircuitNumber { get; set; } = 1;

    [JsonPropertyName("economizerSlot")]
    public string EconomizerSlot { get; set; } = "None";

    [JsonPropertyName("mainLiquidPath")]
    public string MainLiquidPath { get; set; } = "NotUsed";

    [JsonPropertyName("directLiquidValveGroup")]
    public ProjectValveActuatorGroupDefinition? DirectLiquidValveGroup { get; set; }

    [JsonPropertyName("mainLiquidDesignMassFlowKgPerSecond")]
    public double MainLiquidDesignMassFlowKgPerSecond { get; set; } = 4;

    [JsonPropertyName("injectionResponse")]
    public CompressorInjectionResponseSettings InjectionResponse { get; set; } = new();

    [JsonPropertyName("interstageConnection")]
    public ProjectCompressorInterstageConnectionDefinition? InterstageConnection { get; set; } = new();

    [JsonPropertyName("stagingValve")]
    public ProjectCompressorStagingValveDefinition? StagingValve { get; set; }

    /// <summary>
    /// Null when the compressor has no heat-exchanger economizer of its own.
    /// </summary>
    [JsonPropertyName("heatExchangerEconomizer")]
    public ProjectCompressorHeatExchangerEconomizerDefinition? HeatExchangerEconomizer { get; set; }
}

/// <summary>
/// A named group of electronic expansion valves driven together.
/// </summary>
public sealed class ProjectValveActuatorGroupDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("valves")]
    public List<ProjectPhysicalExvDefinition> Valves { get; set; } = [];
}

/// <summary>
/// One physical expansion valve; RouteDestination holds one of PlantLiquidLineRouteDestinations and
/// defaults to DirectEvaporator.
/// </summary>
public sealed class ProjectPhysicalExvDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("commandPointId")]
    public string CommandPointId { get; set; } = string.Empty;

    [JsonPropertyName("positionFeedbackPointId")]
    public string PositionFeedbackPointId { get; set; } = string.Empty;

    [JsonPropertyName("routeDestination")]
    public string RouteDestination { get; set; } = "DirectEvaporator";

    [JsonPropertyName("capacityWeight")]
    public double CapacityWeight { get; set; } = 1;

    [JsonPropertyName("responseSeconds")]
    public double ResponseSeconds { get; set; }

    [JsonPropertyName("minimumPositionPercent")]
    public double MinimumPositionPercent { get; set; }

    [JsonPropertyName("maximumPositionPercent")]
    public double MaximumPositionPercent { get; set; } = 100;

    [JsonPropertyName("failPositionPercent")]
    public double FailPositionPercent { get; set; }

    [JsonPropertyName("pointConfigFunction")]
    public string PointConfigFunction { get; set; } = string.Empty;

    [JsonPropertyName("provenance")]
    public string Provenance { get; set; } = string.Empty;

    [JsonPropertyName("equipmentDeviceId")]
    public string EquipmentDeviceId { get; set; } = string.Empty;
}

/// <summary>
/// How a compressor's interstage port is fed. Source holds one of PlantInterstageSourceTypes; an
/// enabled temperature or pressure source without a point falls back to the compressor's own
/// LeaveTemperature or DischargePressure point.
/// </summary>
public sealed class ProjectCompressorInterstageConnectionDefinition
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = "NotUsed";

    [JsonPropertyName("hasSolenoidValve")]
    public bool HasSolenoidValve { get; set; }

    [JsonPropertyName("solenoidCommandPointId")]
    public string SolenoidCommandPointId { get; set; } = string.Empty;

    [JsonPropertyName("modulatingValveGroup")]
    public ProjectValveActuatorGroupDefinition? ModulatingValveGroup { get; set; }

    [JsonPropertyName("useTemperatureSource")]
    public bool UseTemperatureSource { get; set; }

    [JsonPropertyName("temperatureSourcePointId")]
    public string TemperatureSourcePointId { get; set; } = string.Empty;

    [JsonPropertyName("usePressureSource")]
    public bool UsePressureSource { get; set; }

    [JsonPropertyName("pressureSourcePointId")]
    public string PressureSourcePointId { get; set; } = string.Empty;

    [JsonPropertyName("superheatSetpointKelvin")]
    public double SuperheatSetpointKelvin { get; set; }

    [JsonPropertyName("designInjectionMassFlowKgPerSecond")]
    public double DesignInjectionMassFlowKgPerSecond { get; set; }

    [JsonPropertyName("capacityGainAtDesignFlowPercent")]
    public double CapacityGainAtDesignFlowPercent { get; set; }
}

/// <summary>
/// A compressor staging valve; a disabled valve keeps no command point. Response time outside
/// [0, ∞) falls back to 5 s, the capacity coefficient to 1 and the relief to 20 %.
/// </summary>
public sealed class ProjectCompressorStagingValveDefinition
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("commandPointId")]
    public string CommandPointId { get; set; } = string.Empty;

    [JsonPropertyName("responseSeconds")]
    public double ResponseSeconds { get; set; } = 5;

    [JsonPropertyName("valveCapacityCoefficient")]
    public double ValveCapacityCoefficient { get; set; } = 1;

    [JsonPropertyName("maximumReliefPercent")]
    public double MaximumReliefPercent { get; set; } = 20;
}

/// <summary>
/// A compressor's own heat-exchanger economizer; its settings come from the circuit template when
/// the compressor stores none.
/// </summary>
public sealed class ProjectCompressorHeatExchangerEconomizerDefinition
{
    [JsonPropertyName("hasSolenoidValve")]
    public bool HasSolenoidValve { get; set; }

    [JsonPropertyName("publishValveOpenProof")]
    public bool PublishValveOpenProof { get; set; }

    [JsonPropertyName("valveOpenProofOutputPointId")]
    public string? ValveOpenProofOutputPointId { get; set; }

    [JsonPropertyName("valveOpenProofDelaySeconds")]
    public double ValveOpenProofDelaySeconds { get; set; }

    [JsonPropertyName("settings")]
    public ProjectHeatExchangerEconomizerSettings Settings { get; set; } = new();
}

/// <summary>
/// One refrigerant circuit with its evaporator, condenser level sides, economizer slots and
/// pressure-ratio relief.
/// </summary>
public sealed class ProjectRefrigerantCircuitDefinition
{
    [JsonPropertyName("number")]
    public int Number { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("evaporator")]
    public ProjectEvaporatorLevelSettings Evaporator { get; set; } = new();

    [JsonPropertyName("condenserLevels")]
    public List<ProjectCondenserLevelSettings> CondenserLevels { get; set; } = [];

    [JsonPropertyName("economizers")]
    public List<ProjectEconomizerDefinition> Economizers { get; set; } = [];

    [JsonPropertyName("pressureRatioRelief")]
    public ProjectPressureRatioReliefDefinition? PressureRatioRelief { get; set; } = new();
}

/// <summary>
/// Economizer in one circuit slot. Type holds one of PlantEconomizerTypes ("None" when not
/// fitted); only the settings block of that type applies.
/// </summary>
public sealed class ProjectEconomizerDefinition
{
    [JsonPropertyName("slot")]
    public string Slot { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = "None";

    [JsonPropertyName("controlStrategy")]
    public string ControlStrategy { get; set; } = string.Empty;

    [JsonPropertyName("hasSolenoidValve")]
    public bool HasSolenoidValve { get; set; }

    [JsonPropertyName("flashTank")]
    public ProjectFlashTankEconomizerSettings? FlashTank { get; set; } = new();

    [JsonPropertyName("heatExchanger")]
    public ProjectHeatExchangerEconomizerSettings? HeatExchanger { get; set; } = new();
}

/// <summary>
/// Refrigerant level model on one condenser side. The defaults are those the topology service
/// gives a side that was never saved.
/// </summary>
public sealed class ProjectCondenserLevelSettings
{
    [JsonPropertyName("side")]
    public string Side { get; set; } = string.Empty;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("monitoringLocation")]
    public string MonitoringLocation { get; set; } = "Condenser";

    [JsonPropertyName("vesselModelMode")]
    public string VesselModelMode { get; set; } = "StatefulInventory";

    [JsonPropertyName("effectiveLiquidMassSpanKg")]
    public double EffectiveLiquidMassSpanKg { get; set; } = 100.0;

    [JsonPropertyName("downstreamValveGroup")]
    public ProjectValveActuatorGroupDefinition DownstreamValveGroup { get; set; } = new();

    [JsonPropertyName("publishLevelOutput")]
    public bool PublishLevelOutput { get; set; }

    [JsonPropertyName("levelOutputPointId")]
    public string LevelOutputPointId { get; set; } = string.Empty;

    [JsonPropertyName("designMassFlowKgPerSecond")]
    public double DesignMassFlowKgPerSecond { get; set; } = 8.0;

    [JsonPropertyName("nominalLevelPercent")]
    public double NominalLevelPercent { get; set; } = 50.0;

    [JsonPropertyName("inletMassFlowGainPercent")]
    public double InletMassFlowGainPercent { get; set; } = 35.0;

    [JsonPropertyName("outletMassFlowGainPercent")]
    public double OutletMassFlowGainPercent { get; set; } = 35.0;

    [JsonPropertyName("minimumLevelPercent")]
    public double MinimumLevelPercent { get; set; } = 10.0;

    [JsonPropertyName("maximumLevelPercent")]
    public double MaximumLevelPercent { get; set; } = 90.0;

    [JsonPropertyName("levelResponseSeconds")]
    public double LevelResponseSeconds { get; set; } = 20.0;
}

/// <summary>
/// Refrigerant level model of a circuit evaporator, fed by the listed valve command points.
/// </summary>
public sealed class ProjectEvaporatorLevelSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("vesselModelMode")]
    public string VesselModelMode { get; set; } = "StatefulInventory";

    [JsonPropertyName("effectiveLiquidMassSpanKg")]
    public double EffectiveLiquidMassSpanKg { get; set; } = 100.0;

    [JsonPropertyName("valveCommandPointIds")]
    public List<string> ValveCommandPointIds { get; set; } = [];

    [JsonPropertyName("levelOutputPointId")]
    public string LevelOutputPointId { get; set; } = string.Empty;

    [JsonPropertyName("designMassFlowKgPerSecond")]
    public double DesignMassFlowKgPerSecond { get; set; } = 8.0;

    [JsonPropertyName("nominalLevelPercent")]
    public double NominalLevelPercent { get; set; } = 50.0;

    [JsonPropertyName("valveGainPercent")]
    public double ValveGainPercent { get; set; } = 35.0;

    [JsonPropertyName("massFlowGainPercent")]
    public double MassFlowGainPercent { get; set; } = 35.0;

    [JsonPropertyName("minimumLevelPercent")]
    public double MinimumLevelPercent { get; set; } = 10.0;

    [JsonPropertyName("maximumLevelPercent")]
    public double MaximumLevelPercent { get; set; } = 90.0;

    [JsonPropertyName("levelResponseSeconds")]
    public double LevelResponseSeconds { get; set; } = 20.0;
}

/// <summary>
/// Pressure-ratio relief of a circuit. The valve opens at OpenPressureRatio and closes again at
/// ClosePressureRatio; the defaults are the topology service's fallbacks.
/// </summary>
public sealed class ProjectPressureRatioReliefDefinition
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "NotUsed";

    [JsonPropertyName("commandMode")]
    public string CommandMode { get; set; } = "AutomaticPressureRatio";

    [JsonPropertyName("externalCommandPointId")]
    public string ExternalCommandPointId { get; set; } = string.Empty;

    [JsonPropertyName("commandOutputPointId")]
    public string CommandOutputPointId { get; set; } = string.Empty;

    [JsonPropertyName("positionFeedbackPointId")]
    public string PositionFeedbackPointId { get; set; } = string.Empty;

    [JsonPropertyName("openPressureRatio")]
    public double OpenPressureRatio { get; set; } = 4.0;

    [JsonPropertyName("closePressureRatio")]
    public double ClosePressureRatio { get; set; } = 3.6;

    [JsonPropertyName("responseSeconds")]
    public double ResponseSeconds { get; set; } = 5;

    [JsonPropertyName("valveCapacityCoefficient")]
    public double ValveCapacityCoefficient { get; set; } = 1;

    [JsonPropertyName("maximumReliefPercent")]
    public double MaximumReliefPercent { get; set; } = 20;

    [JsonPropertyName("failPositionPercent")]
    public double FailPositionPercent { get; set; }

    [JsonPropertyName("equipmentDeviceId")]
    public string EquipmentDeviceId { get; set; } = string.Empty;
}

/// <summary>
/// A bank of air-cooled condenser fans on one circuit, driven by one speed reference.
/// </summary>
public sealed class ProjectFanBankDefinition
{
    [JsonPropertyName("number")]
    public int Number { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("circuitNumber")]
    public int CircuitNumber { get; set; } = 1;

    [JsonPropertyName("fanCount")]
    public int FanCount { get; set; } = 1;

    [JsonPropertyName("speedReferencePointId")]
    public string SpeedReferencePointId { get; set; } = string.Empty;

    [JsonPropertyName("responseSeconds")]
    public double ResponseSeconds { get; set; } = 5;

    [JsonPropertyName("ratedBankPowerKw")]
    public double RatedBankPowerKw { get; set; }

    [JsonPropertyName("equipmentDeviceIds")]
    public List<string> EquipmentDeviceIds { get; set; } = [];
}

/// <summary>
/// A cooling tower bank of a water-cooled plant. The defaults are the topology service's
/// fallbacks: 1000 kW rated rejection, 24 °C design wet bulb, 5.5 K approach.
/// </summary>
public sealed class ProjectCoolingTowerDefinition
{
    [JsonPropertyName("number")]
    public int Number { get; set; } = 1;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("useCircuitAssignment")]
    public bool UseCircuitAssignment { get; set; }

    [JsonPropertyName("circuitNumber")]
    public int CircuitNumber { get; set; } = 1;

    [JsonPropertyName("enableCommandPointId")]
    public string EnableCommandPointId { get; set; } = string.Empty;

    [JsonPropertyName("capacityCommandPointId")]
    public string CapacityCommandPointId { get; set; } = string.Empty;

    [JsonPropertyName("responseSeconds")]
    public double ResponseSeconds { get; set; } = 10;

    [JsonPropertyName("ratedHeatRejectionKw")]
    public double RatedHeatRejectionKw { get; set; } = 1000;

    [JsonPropertyName("heatRejectionFallbackFactor")]
    public double HeatRejectionFallbackFactor { get; set; } = 1.25;

    [JsonPropertyName("wetBulbTemperaturePointId")]
    public string WetBulbTemperaturePointId { get; set; } = string.Empty;

    [JsonPropertyName("designWetBulbTemperatureCelsius")]
    public double DesignWetBulbTemperatureCelsius { get; set; } = 24;

    [JsonPropertyName("designApproachKelvin")]
    public double DesignApproachKelvin { get; set; } = 5.5;

    [JsonPropertyName("temperatureResponseSeconds")]
    public double TemperatureResponseSeconds { get; set; } = 30;

    [JsonPropertyName("minimumSupplyTemperatureCelsius")]
    public double MinimumSupplyTemperatureCelsius { get; set; } = 4;

    [JsonPropertyName("maximumSupplyTemperatureCelsius")]
    public double MaximumSupplyTemperatureCelsius { get; set; } = 50;

    [JsonPropertyName("equipmentDeviceIds")]
    public List<string> EquipmentDeviceIds { get; set; } = [];

    [JsonPropertyName("bypassValve")]
    public ProjectTowerBypassValveDefinition? BypassValve { get; set; }
}

/// <summary>
/// Bypass valve of a cooling tower; a missing valve is a disabled one.
/// </summary>
public sealed class ProjectTowerBypassValveDefinition
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("commandPointId")]
    public string CommandPointId { get; set; } = string.Empty;

    [JsonPropertyName("positionFeedbackPointId")]
    public string PositionFeedbackPointId { get; set; } = string.Empty;

    [JsonPropertyName("responseSeconds")]
    public double ResponseSeconds { get; set; } = 5;

    [JsonPropertyName("flowCoefficient")]
    public double FlowCoefficient { get; set; } = 1;

    [JsonPropertyName("failPositionPercent")]
    public double FailPositionPercent { get; set; }

    [JsonPropertyName("equipmentDeviceId")]
    public string EquipmentDeviceId { get; set; } = string.Empty;
}

/// <summary>
/// External command and confirmation handshake for an aggregate of equipment. A null
/// AnalogCommandThresholdPercent means the command point is digital.
/// </summary>
public sealed class ProjectAggregateConfirmationDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("commandPointId")]
    public string CommandPointId { get; set; } = string.Empty;

    [JsonPropertyName("confirmationOutputPointId")]
    public string ConfirmationOutputPointId { get; set; } = string.Empty;

    [JsonPropertyName("analogCommandThresholdPercent")]
    public double? AnalogCommandThresholdPercent { get; set; }

    [JsonPropertyName("ttAnalogOutputFullScaleRaw")]
    public double TtAnalogOutputFullScaleRaw { get; set; }

    [JsonPropertyName("compressorCooling")]
    public AggregateCompressorCoolingSettings? CompressorCooling { get; set; }

    [JsonPropertyName("confirmationDelaySeconds")]
    public double ConfirmationDelaySeconds { get; set; }
}

/// <summary>
/// Binds a plant I/O role to a point or protocol adapter; Direction and SourceKind are stored as
/// text, like ProjectLogicalRoleBinding.
/// </summary>
public sealed class ProjectIoRoleBindingDefinition
{
    [JsonPropertyName("roleId")]
    public string RoleId { get; set; } = string.Empty;

    [JsonPropertyName("direction")]
    public string Direction { get; set; } = PlantModulePortDirections.Input;

    [JsonPropertyName("sourceKind")]
    public string SourceKind { get; set; } = string.Empty;

    [JsonPropertyName("pointId")]
    public string PointId { get; set; } = string.Empty;

    [JsonPropertyName("protocolAdapterId")]
    public string ProtocolAdapterId { get; set; } = string.Empty;

    [JsonPropertyName("dataType")]
    public SystemPointDataType DataType { get; set; }

    [JsonPropertyName("dimension")]
    public string Dimension { get; set; } = "None";
}

/// <summary>
/// A signal port of a plant module, mapped to a port of one node of the module graph.
/// </summary>
public sealed class ProjectPlantModulePortDefinition
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("direction")]
    public string Direction { get; set; } = PlantModulePortDirections.Input;

    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; } = string.Empty;

    [JsonPropertyName("nodePort")]
    public string NodePort { get; set; } = string.Empty;

    [JsonPropertyName("signalType")]
    public string SignalType { get; set; } = string.Empty;

    [JsonPropertyName("dimension")]
    public string Dimension { get; set; } = string.Empty;

    [JsonPropertyName("unitId")]
    public string UnitId { get; set; } = string.Empty;

    [JsonPropertyName("pointType")]
    public string PointType { get; set; } = string.Empty;

    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;

    [JsonPropertyName("isRequired")]
    public bool IsRequired { get; set; }

    [JsonPropertyName("isAuthored")]
    public bool IsAuthored { get; set; }
}

/// <summary>
/// A water port of a plant module, naming the module signal ports that carry its temperature and
/// mass flow. An inlet with a SeriesOutletPort passes its water on to that outlet.
/// </summary>
public sealed class ProjectModuleWaterPort
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("side")]
    public ModuleWaterSide Side { get; set; }

    [JsonPropertyName("direction")]
    public string Direction { get; set; } = PlantModulePortDirections.Input;

    [JsonPropertyName("fluidId")]
    public string FluidId { get; set; } = "water";

    [JsonPropertyName("isRequired")]
    public bool IsRequired { get; set; } = true;

    [JsonPropertyName("temperaturePort")]
    public string? TemperaturePort { get; set; }

    [JsonPropertyName("massFlowPort")]
    public string? MassFlowPort { get; set; }

    [JsonPropertyName("seriesOutletPort")]
    public string? SeriesOutletPort { get; set; }

    [JsonPropertyName("isolationValvePort")]
    public string? IsolationValvePort { get; set; }

    [JsonPropertyName("temperatureValveInterlockPort")]
    public string? TemperatureValveInterlockPort { get; set; }
}

/// <summary>
/// A water pipe from one module water port to another.
/// </summary>
public sealed class ProjectModuleWaterConnection
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("source")]
    public ModuleWaterPortReference Source { get; set; } = new(string.Empty, string.Empty);

    [JsonPropertyName("target")]
    public ModuleWaterPortReference Target { get; set; } = new(string.Empty, string.Empty);
}
