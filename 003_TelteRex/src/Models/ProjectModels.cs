/*
 * Holds project configuration models that System.Text.Json reads and writes through fixed
 * camelCase property names, plus static catalogs of string identifiers for plant IO. The settings
 * classes carry defaults for flash-tank and heat-exchanger economizers, water systems, protocol
 * adapters and aggregate compressor cooling, with point IDs in the form "device/points/Point". The
 * catalogs expose constants, "All" lists and small pure mappings between slot letters, route or
 * path identifiers, display names and role IDs. Most mappings fall back to a default value for
 * unrecognized input, including null, instead of throwing, so a bad stored string degrades to
 * "None", "NotUsed", "Direct" or the evaporator case.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.Models;

/// <summary>
/// Settings for one flash-tank economizer. The JsonPropertyName strings, not the C# names, are the
/// stored keys, so changing an attribute string stops existing JSON from filling that property,
/// while renaming the property alone does not.
/// </summary>
public sealed class ProjectFlashTankEconomizerSettings
{
    /// <summary>
    /// Stored as a raw string and not checked here; PlantRefrigerantVesselModelModes.Normalize
    /// turns anything other than an exact "StatefulInventory" into EquilibriumTarget.
    /// </summary>
    [JsonPropertyName("vesselModelMode")]
    public string VesselModelMode { get; set; } = PlantRefrigerantVesselModelModes.EquilibriumTarget;

    [JsonPropertyName("effectiveLiquidMassSpanKg")]
    public double EffectiveLiquidMassSpanKg { get; set; } = 100;

    /// <summary>
    /// Point IDs follow "device/points/PointName"; the heat-exchanger settings below build the same
    /// shape from a compressor device ID.
    /// </summary>
    [JsonPropertyName("valveCommandPointId")]
    public string ValveCommandPointId { get; set; } = "water-loop-io/points/AnalogOutput1";

    /// <summary>
    /// Each instance gets its own group object, so edits to one tank's inlet group never touch
    /// another tank or the feed group.
    /// </summary>
    [JsonPropertyName("inletValveGroup")]
    public ProjectValveActuatorGroupDefinition InletValveGroup { get; set; } = new();

    [JsonPropertyName("evaporatorFeedValveGroup")]
    public ProjectValveActuatorGroupDefinition EvaporatorFeedValveGroup { get; set; } = new();

    [JsonPropertyName("solenoidCommandPointId")]
    public string SolenoidCommandPointId { get; set; } = "water-loop-io/points/DigitalOutput1";

    /// <summary>
    /// Level output is published by default, while pressure and temperature output default to false
    /// and need their flags set before their point IDs matter.
    /// </summary>
    [JsonPropertyName("publishLevelOutput")]
    public bool PublishLevelOutput { get; set; } = true;

    [JsonPropertyName("levelOutputPointId")]
    public string LevelOutputPointId { get; set; } = "water-loop-io/points/AnalogInput1";

    [JsonPropertyName("publishPressureOutput")]
    public bool PublishPressureOutput { get; set; }

    [JsonPropertyName("pressureOutputPointId")]
    public string PressureOutputPointId { get; set; } = "water-loop-io/points/AnalogInput2";

    [JsonPropertyName("publishTemperatureOutput")]
    public bool PublishTemperatureOutput { get; set; }

    [JsonPropertyName("temperatureOutputPointId")]
    public string TemperatureOutputPointId { get; set; } = "water-loop-io/points/EnteringCondenserWaterTemperature";

    [JsonPropertyName("designMassFlowKgPerSecond")]
    public double DesignMassFlowKgPerSecond { get; set; } = 8;

    /// <summary>
    /// The nominal level of 50 sits between the minimum of 10 and the maximum of 90 by default;
    /// nothing in this class keeps the three values ordered or inside 0–100.
    /// </summary>
    [JsonPropertyName("nominalLevelPercent")]
    public double NominalLevelPercent { get; set; } = 50;

    [JsonPropertyName("massFlowGainPercent")]
    public double MassFlowGainPercent { get; set; } = 35;

    [JsonPropertyName("valveGainPercent")]
    public double ValveGainPercent { get; set; } = 35;

    [JsonPropertyName("minimumLevelPercent")]
    public double MinimumLevelPercent { get; set; } = 10;

    [JsonPropertyName("maximumLevelPercent")]
    public double MaximumLevelPercent { get; set; } = 90;

    [JsonPropertyName("levelResponseSeconds")]
    public double LevelResponseSeconds { get; set; } = 20;

    /// <summary>
    /// Pressure values are gauge psi; the 200 psig full scale is the span against which a published
    /// pressure value is scaled.
    /// </summary>
    [JsonPropertyName("basePressurePsig")]
    public double BasePressurePsig { get; set; } = 45;

    [JsonPropertyName("massFlowPressureGainPsig")]
    public double MassFlowPressureGainPsig { get; set; } = 35;

    [JsonPropertyName("valvePressureReliefPsig")]
    public double ValvePressureReliefPsig { get; set; } = 25;

    [JsonPropertyName("pressureFullScalePsig")]
    public double PressureFullScalePsig { get; set; } = 200;
}

/// <summary>
/// Settings for a heat-exchanger economizer, whose pressure and temperature outputs may point at
/// compressor discharge points; the two methods at the end decide when such an output is actually
/// written.
/// </summary>
public sealed class ProjectHeatExchangerEconomizerSettings
{
    [JsonPropertyName("useCompressorDischargeMeasurements")]
    public bool UseCompressorDischargeMeasurements { get; set; } = true;

    [JsonPropertyName("stepperCommandPointId")]
    public string StepperCommandPointId { get; set; } = "water-loop-io/points/AnalogOutput1";

    [JsonPropertyName("solenoidCommandPointId")]
    public string SolenoidCommandPointId { get; set; } = "water-loop-io/points/DigitalOutput1";

    [JsonPropertyName("publishPressureOutput")]
    public bool PublishPressureOutput { get; set; }

    [JsonPropertyName("pressureOutputPointId")]
    public string PressureOutputPointId { get; set; } = "water-loop-io/points/AnalogInput1";

    [JsonPropertyName("publishTemperatureOutput")]
    public bool PublishTemperatureOutput { get; set; }

    [JsonPropertyName("temperatureOutputPointId")]
    public string TemperatureOutputPointId { get; set; } = "water-loop-io/points/EnteringCondenserWaterTemperature";

    [JsonPropertyName("publishSuperheatOutput")]
    public bool PublishSuperheatOutput { get; set; }

    [JsonPropertyName("superheatOutputPointId")]
    public string SuperheatOutputPointId { get; set; } = "water-loop-io/points/AnalogInput2";

    [JsonPropertyName("designMassFlowKgPerSecond")]
    public double DesignMassFlowKgPerSecond { get; set; } = 8;

    /// <summary>
    /// The base interstage pressure of 45 psig and the gains of 35 and 25 psig match the flash-tank
    /// defaults.
    /// </summary>
    [JsonPropertyName("baseInterstagePressurePsig")]
    public double BaseInterstagePressurePsig { get; set; } = 45;

    [JsonPropertyName("massFlowPressureGainPsig")]
    public double MassFlowPressureGainPsig { get; set; } = 35;

    [JsonPropertyName("valvePressureReliefPsig")]
    public double ValvePressureReliefPsig { get; set; } = 25;

    /// <summary>
    /// Superheat values are kelvin differences; the 8 K setpoint lies below the 14 K base value.
    /// </summary>
    [JsonPropertyName("baseSuperheatKelvin")]
    public double BaseSuperheatKelvin { get; set; } = 14;

    [JsonPropertyName("massFlowSuperheatGainKelvin")]
    public double MassFlowSuperheatGainKelvin { get; set; } = 8;

    [JsonPropertyName("valveCoolingGainKelvin")]
    public double ValveCoolingGainKelvin { get; set; } = 16;

    [JsonPropertyName("superheatSetpointKelvin")]
    public double SuperheatSetpointKelvin { get; set; } = 8;

    [JsonPropertyName("stepperResponseSeconds")]
    public double StepperResponseSeconds { get; set; } = 5;

    [JsonPropertyName("capacityGainAtFullOpenPercent")]
    public double CapacityGainAtFullOpenPercent { get; set; } = 10;

    [JsonPropertyName("pressureFullScalePsig")]
    public double PressureFullScalePsig { get; set; } = 200;

    [JsonPropertyName("superheatFullScaleKelvin")]
    public double SuperheatFullScaleKelvin { get; set; } = 40;

    /// <summary>
    /// True only when publishing is on and the target is not the compressor's own discharge
    /// pressure point. For compressorDeviceId "comp1" and PressureOutputPointId
    /// "comp1/points/DischargePressure" this returns false even with PublishPressureOutput set; the
    /// comparison is ordinal and case-sensitive.
    /// </summary>
    public bool WritesPressureOutput(string compressorDeviceId)
        => PublishPressureOutput && PressureOutputPointId != compressorDeviceId + "/points/DischargePressure";

    /// <summary>
    /// Same rule for temperature: a TemperatureOutputPointId equal to the compressor's
    /// "/points/DischargeTemperature" point suppresses the write even when publishing is enabled.
    /// </summary>
    public bool WritesTemperatureOutput(string compressorDeviceId)
        => PublishTemperatureOutput && TemperatureOutputPointId != compressorDeviceId + "/points/DischargeTemperature";
}

/// <summary>
/// Describes how one water loop is proven. Mode selects the proof inputs through
/// PlantWaterConfirmationModes: Combined needs both the digital proof point and the analog flow
/// point, while Disabled needs neither.
/// </summary>
public sealed class ProjectWaterConfirmationDefinition
{
    [JsonPropertyName("usePumpEnable")]
    public bool UsePumpEnable { get; set; }

    /// <summary>
    /// Kept as a string so JSON holds the mode name; an unrecognized value makes both
    /// HasDigitalProof and HasAnalogFlow return false, the same as Disabled.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = PlantWaterConfirmationModes.Disabled;

    [JsonPropertyName("useEnableRequest")]
    public bool UseEnableRequest { get; set; } = true;

    [JsonPropertyName("enableRequestPointId")]
    public string EnableRequestPointId { get; set; } = "water-loop-io/points/DigitalInput1";

    [JsonPropertyName("pumpEnablePointId")]
    public string PumpEnablePointId { get; set; } = "water-loop-io/points/DigitalOutput1";

    /// <summary>
    /// The collection expression gives each instance its own empty list, so adding pump IDs on one
    /// definition leaves the others untouched.
    /// </summary>
    [JsonPropertyName("pumpEquipmentDeviceIds")]
    public List<string> PumpEquipmentDeviceIds { get; set; } = [];

    [JsonPropertyName("digitalProofOutputPointId")]
    public string DigitalProofOutputPointId { get; set; } = "water-loop-io/points/DigitalInput2";

    [JsonPropertyName("analogFlowOutputPointId")]
    public string AnalogFlowOutputPointId { get; set; } = "water-loop-io/points/AnalogInput1";

    [JsonPropertyName("writeReadyOutput")]
    public bool WriteReadyOutput { get; set; } = true;

    [JsonPropertyName("readyOutputPointId")]
    public string ReadyOutputPointId { get; set; } = "water-loop-io/points/DigitalInput3";

    [JsonPropertyName("proofDelaySeconds")]
    public double ProofDelaySeconds { get; set; } = 3;

    /// <summary>
    /// With the defaults, normal flow equals the analog full scale at 60 kg/s, and 1 kg/s is the
    /// minimum flow value.
    /// </summary>
    [JsonPropertyName("normalFlowKgPerSecond")]
    public double NormalFlowKgPerSecond { get; set; } = 60;

    [JsonPropertyName("analogFullScaleKgPerSecond")]
    public double AnalogFullScaleKgPerSecond { get; set; } = 60;

    [JsonPropertyName("minimumFlowKgPerSecond")]
    public double MinimumFlowKgPerSecond { get; set; } = 1;

    /// <summary>
    /// In kJ/(kg·K), so a flow in kg/s times this value times a temperature difference in kelvin
    /// gives kW; 60 kg/s across 5 K gives 1255.8 kW.
    /// </summary>
    [JsonPropertyName("waterHeatCapacityKjPerKgK")]
    public double WaterHeatCapacityKjPerKgK { get; set; } = 4.186;
}

/// <summary>
/// One water loop, identified by Id; PlantIoRoles.WaterSystem and PlantWaterSystemIds.ObjectToken
/// branch on that value, so the default Evaporator ID selects the evaporator naming.
/// </summary>
public sealed class ProjectWaterSystemDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = PlantWaterSystemIds.Evaporator;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "Evaporator Water System";

    [JsonPropertyName("enteringTemperaturePointId")]
    public string EnteringTemperaturePointId { get; set; } = "water-loop-io/points/EnteringWaterTemperature";

    [JsonPropertyName("leavingTemperaturePointId")]
    public string LeavingTemperaturePointId { get; set; } = "water-loop-io/points/LeavingWaterTemperature";

    [JsonPropertyName("confirmation")]
    public ProjectWaterConfirmationDefinition Confirmation { get; set; } = new();
}

/// <summary>
/// Cooling settings for one compressor. Unlike the other classes here, its properties carry no
/// JsonPropertyName attributes. The two rates are kelvin per second, each with a 30 °C floor.
/// </summary>
public sealed class AggregateCompressorCoolingSettings
{
    public string CompressorDeviceId { get; set; } = string.Empty;
    public string SpeedCommandPointId { get; set; } = string.Empty;
    public double InverterCoolingKelvinPerSecond { get; set; } = 0.1;
    public double CavityCoolingKelvinPerSecond { get; set; } = 0.05;
    public double InverterMinimumCelsius { get; set; } = 30;
    public double CavityMinimumCelsius { get; set; } = 30;
    /// <summary>
    /// In seconds; at the default inverter rate of 0.1 K/s, 30 seconds add up to 3 K.
    /// </summary>
    public double MaximumCommandAgeSeconds { get; set; } = 30;
}

/// <summary>
/// Ties one raw register binding and its codec to a plant role ID, such as one built by
/// PlantIoRoles, together with the value's data type and dimension.
/// </summary>
public sealed class ProjectProtocolAdapterDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("roleId")]
    public string RoleId { get; set; } = string.Empty;

    [JsonPropertyName("rawBinding")]
    public RawRegisterBinding RawBinding { get; set; } = new();

    [JsonPropertyName("codec")]
    public RawCodecConfiguration Codec { get; set; } = new();

    [JsonPropertyName("dataType")]
    public SystemPointDataType DataType { get; set; } = SystemPointDataType.FloatingPoint;

    /// <summary>
    /// Stored as a dimension name, as EngineeringUnitDefinition.Dimension holds it; the default is
    /// "Ratio".
    /// </summary>
    [JsonPropertyName("dimension")]
    public string Dimension { get; set; } = EngineeringUnits.Ratio.Dimension;

    /// <summary>
    /// Nullable, so the JSON may omit it or hold null, unlike the value-type fields here.
    /// </summary>
    [JsonPropertyName("bitIndex")]
    public int? BitIndex { get; set; }
}

/// <summary>
/// Builds dot-separated role IDs. The builders put numbers and slot or side letters straight after
/// their prefix, so Economizer(2, "A", "Command") gives "Circuit2.EconomizerA.Command".
/// </summary>
public static class PlantIoRoles
{
    /// <summary>
    /// The evaporator loop uses these fixed, unprefixed roles; WaterSystem maps evaporator signals
    /// onto them.
    /// </summary>
    public const string PlantEnableRequest = "Plant.EnableRequest";
    public const string WaterPumpEnableRequest = "Water.PumpEnableRequest";
    public const string WaterFlowSwitch = "Water.FlowSwitch";
    public const string WaterFlowSensor = "Water.FlowSensor";
    public const string WaterProven = "Water.Proven";
    public const string PlantAggregateAlarm = "Plant.AggregateAlarm";

    public static string Economizer(int circuitNumber, string slot, string signal)
        => $"Circuit{circuitNumber}.Economizer{slot}.{signal}";

    public static string Evaporator(int circuitNumber, string signal)
        => $"Circuit{circuitNumber}.Evaporator.{signal}";

    public static string CondenserLevel(int circuitNumber, string side, string signal)
        => $"Circuit{circuitNumber}.CondenserLevel{side}.{signal}";

    public static string CircuitRefrigerantLevel(int circuitNumber, string side, string signal)
        => $"Circuit{circuitNumber}.RefrigerantLevel{side}.{signal}";

    public static string CompressorEconomizer(int compressorNumber, string signal)
        => $"Compressor{compressorNumber}.Economizer.{signal}";

    public static string CompressorRefrigerantPath(int compressorNumber, string signal)
        => $"Compressor{compressorNumber}.RefrigerantPath.{signal}";

    public static string CompressorStagingValve(int compressorNumber, string signal)
        => $"Compressor{compressorNumber}.StagingValve.{signal}";

    public static string CoolingTower(int towerNumber, string signal)
        => $"CoolingTower{towerNumber}.{signal}";
    public static string PressureRelief(int circuitNumber, string signal)
        => $"Circuit{circuitNumber}.PressureRelief.{signal}";

    /// <summary>
    /// AggregateConfirmation("chiller1", "Command") gives "Aggregate.chiller1.Command", which
    /// IsAggregateCommand accepts.
    /// </summary>
    public static string AggregateConfirmation(string aggregateId, string signal)
        => "Aggregate." + aggregateId + "." + signal;

    /// <summary>
    /// For the evaporator loop, the five known signals map to the fixed constants, with
    /// EnableRequest going to "Plant.EnableRequest"; other signals become "Water." plus the signal.
    /// Any other ID is embedded, so ("Condenser", "Proven") gives "Water.Condenser.Proven". The
    /// check is ordinal, so "evaporator" in lower case takes the second path.
    /// </summary>
    public static string WaterSystem(string waterSystemId, string signal)
    {
        if (string.Equals(waterSystemId, PlantWaterSystemIds.Evaporator, StringComparison.Ordinal))
        {
            return signal switch
            {
                "EnableRequest" => PlantEnableRequest,
                "PumpEnableRequest" => WaterPumpEnableRequest,
                "FlowSwitch" => WaterFlowSwitch,
                "FlowSensor" => WaterFlowSensor,
                "Proven" => WaterProven,
                _ => "Water." + signal
            };
        }

        return "Water." + waterSystemId + "." + signal;
    }

    /// <summary>
    /// Null or whitespace gives false; otherwise both the prefix and suffix checks are ordinal and
    /// case-sensitive, so "aggregate.x.command" is rejected.
    /// </summary>
    public static bool IsAggregateCommand(string roleId)
        => !string.IsNullOrWhiteSpace(roleId)
           && roleId.StartsWith("Aggregate.", StringComparison.Ordinal)
           && roleId.EndsWith(".Command", StringComparison.Ordinal);

}

public static class PlantWaterSystemIds
{
    public const string Evaporator = "Evaporator";
    public const string Condenser = "Condenser";

    public static IReadOnlyList<string> All { get; } = [Evaporator, Condenser];

    /// <summary>
    /// Only an exact "Condenser" yields "condenser"; every other input, null included, yields
    /// "evaporator".
    /// </summary>
    public static string ObjectToken(string id)
        => string.Equals(id, Condenser, StringComparison.Ordinal) ? "condenser" : "evaporator";
}

public static class PlantWaterConfirmationModes
{
    public const string Disabled = "Disabled";
    public const string DigitalSwitch = "DigitalSwitch";
    public const string AnalogFlow = "AnalogFlow";
    public const string Combined = "Combined";

    /// <summary>
    /// Uses string ==, which is ordinal; Combined passes both this check and HasAnalogFlow.
    /// </summary>
    public static bool HasDigitalProof(string mode)
        => mode == DigitalSwitch || mode == Combined;

    public static bool HasAnalogFlow(string mode)
        => mode == AnalogFlow || mode == Combined;

    public static IReadOnlyList<string> All { get; } =
    [
        Disabled,
        DigitalSwitch,
        AnalogFlow,
        Combined
    ];
}

/// <summary>
/// All includes None for selection lists, while Installed holds only the four real slots.
/// </summary>
public static class PlantEconomizerSlots
{
    public const string None = "None";
    public const string A = "A";
    public const string B = "B";
    public const string C = "C";
    public const string D = "D";

    public static IReadOnlyList<string> All { get; } = [None, A, B, C, D];

    public static IReadOnlyList<string> Installed { get; } = [A, B, C, D];
}

public static class PlantLiquidLineRouteDestinations
{
    public const string DirectEvaporator = "DirectEvaporator";
    public const string FlashTankA = "FlashTankA";
    public const string FlashTankB = "FlashTankB";
    public const string FlashTankC = "FlashTankC";
    public const string FlashTankD = "FlashTankD";

    /// <summary>
    /// Maps a slot letter to its flash-tank route; None, an unknown letter or null gives
    /// DirectEvaporator. FlashTankSlot reverses this, so A–D round-trip and DirectEvaporator maps
    /// to None and back to DirectEvaporator.
    /// </summary>
    public static string ForFlashTankSlot(string slot)
        => slot switch
        {
            "A" => FlashTankA,
            "B" => FlashTankB,
            "C" => FlashTankC,
            "D" => FlashTankD,
            _ => DirectEvaporator
        };

    public static string FlashTankSlot(string destination)
        => destination switch
        {
            FlashTankA => "A",
            FlashTankB => "B",
            FlashTankC => "C",
            FlashTankD => "D",
            _ => PlantEconomizerSlots.None
        };

    /// <summary>
    /// Any destination that is not a flash tank, including an unknown string, shows as "Direct".
    /// </summary>
    public static string DisplayName(string destination)
        => destination switch
        {
            FlashTankA => "Via Flash Tank A",
            FlashTankB => "Via Flash Tank B",
            FlashTankC => "Via Flash Tank C",
            FlashTankD => "Via Flash Tank D",
            _ => "Direct"
        };

    public static IReadOnlyList<string> All { get; } =
    [
        DirectEvaporator,
        FlashTankA,
        FlashTankB,
        FlashTankC,
        FlashTankD
    ];
}

/// <summary>
/// Only slots A and B have a main-path value; ForSlot("C") gives NotUsed, not
/// DirectCondenserToEvaporator. ForSlot never returns the direct path, and Slot maps the direct
/// path to None.
/// </summary>
public static class PlantMainLiquidPathTypes
{
    public const string NotUsed = "NotUsed";
    public const string DirectCondenserToEvaporator = "DirectCondenserToEvaporator";
    public const string ViaFlashTankA = "ViaFlashTankA";
    public const string ViaFlashTankB = "ViaFlashTankB";

    public static string ForSlot(string slot)
        => slot switch
        {
            "A" => ViaFlashTankA,
            "B" => ViaFlashTankB,
            _ => NotUsed
        };

    public static string Slot(string path)
        => path switch
        {
            ViaFlashTankA => "A",
            ViaFlashTankB => "B",
            _ => PlantEconomizerSlots.None
        };

    public static string DisplayName(string path)
        => path switch
        {
            DirectCondenserToEvaporator => "Direct condenser to evaporator",
            ViaFlashTankA => "Via flash tank A",
            ViaFlashTankB => "Via flash tank B",
            _ => "Not used"
        };

    public static IReadOnlyList<string> All { get; } =
    [
        NotUsed,
        DirectCondenserToEvaporator,
        ViaFlashTankA,
        ViaFlashTankB
    ];
}

/// <summary>
/// Like the main-path types, this supports only slots A and B; other slots map to NotUsed, and
/// NotUsed maps back to None.
/// </summary>
public static class PlantInterstageSourceTypes
{
    public const string NotUsed = "NotUsed";
    public const string FlashTankA = "FlashTankA";
    public const string FlashTankB = "FlashTankB";

    public static string ForSlot(string slot)
        => slot switch
        {
            "A" => FlashTankA,
            "B" => FlashTankB,
            _ => NotUsed
        };

    public static string Slot(string source)
        => source switch
        {
            FlashTankA => "A",
            FlashTankB => "B",
            _ => PlantEconomizerSlots.None
        };

    public static string DisplayName(string source)
        => source switch
        {
            FlashTankA => "Flash tank A",
            FlashTankB => "Flash tank B",
            _ => "Not used"
        };

    public static IReadOnlyList<string> All { get; } = [NotUsed, FlashTankA, FlashTankB];
}

public static class PlantPressureReliefTypes
{
    public const string NotUsed = "NotUsed";
    public const string HotGasLoadBalance = "HotGasLoadBalance";
    public const string HotGasBypass = "HotGasBypass";
    public const string LoadBalance = "LoadBalance";

    /// <summary>
    /// Collapses HotGasBypass and LoadBalance into HotGasLoadBalance and maps anything else, null
    /// included, to NotUsed. All offers the two normalized choices, while Accepted lists every
    /// value this method recognizes.
    /// </summary>
    public static string Normalize(string type)
        => type is HotGasLoadBalance or HotGasBypass or LoadBalance
            ? HotGasLoadBalance
            : NotUsed;

    public static string DisplayName(string type)
        => type is HotGasLoadBalance or HotGasBypass or LoadBalance
            ? "Hot gas / load balance"
            : "Not used";

    public static IReadOnlyList<string> All { get; } = [NotUsed, HotGasLoadBalance];
    public static IReadOnlyList<string> Accepted { get; } =
    [
        NotUsed,
        HotGasLoadBalance,
        HotGasBypass,
        LoadBalance
    ];
}

public static class PlantPressureReliefCommandModes
{
    public const string External = "External";
    public const string AutomaticPressureRatio = "AutomaticPressureRatio";
    public const string Combined = "Combined";

    /// <summary>
    /// Combined turns on both the external and the automatic pressure-ratio command paths; any
    /// other string turns on neither.
    /// </summary>
    public static bool UsesExternal(string mode)
        => mode == External || mode == Combined;

    public static bool UsesAutomatic(string mode)
        => mode == AutomaticPressureRatio || mode == Combined;

    public static IReadOnlyList<string> All { get; } =
    [
        External,
        AutomaticPressureRatio,
        Combined
    ];
}

public static class PlantVesselSides
{
    public const string A = "A";
    public const string B = "B";
    public static IReadOnlyList<string> All { get; } = [A, B];
}

public static class PlantRefrigerantLevelLocations
{
    public const string Condenser = "Condenser";
    public const string Evaporator = "Evaporator";

    public static IReadOnlyList<string> All { get; } = [Condenser, Evaporator];

    /// <summary>
    /// Returns the constant itself as the label; anything other than an exact "Evaporator", null
    /// included, shows as "Condenser".
    /// </summary>
    public static string DisplayName(string location)
        => location == Evaporator ? Evaporator : Condenser;
}

public static class PlantRefrigerantVesselModelModes
{
    public const string EquilibriumTarget = "EquilibriumTarget";
    public const string StatefulInventory = "StatefulInventory";

    public static IReadOnlyList<string> All { get; } =
    [
        EquilibriumTarget,
        StatefulInventory
    ];

    /// <summary>
    /// Ordinal and case-sensitive: "statefulinventory" or null becomes EquilibriumTarget.
    /// DisplayName uses == and so applies the same rule.
    /// </summary>
    public static string Normalize(string mode)
        => string.Equals(mode, StatefulInventory, StringComparison.Ordinal)
            ? StatefulInventory
            : EquilibriumTarget;

    public static string DisplayName(string mode)
        => mode == StatefulInventory
            ? "Stateful mass inventory"
            : "Legacy equilibrium target";
}

public static class PlantEconomizerTypes
{
    public const string None = "None";
    public const string FlashTank = "FlashTank";
    public const string HeatExchanger = "HeatExchanger";

    /// <summary>
    /// CircuitTypes leaves out HeatExchanger, so only the full list offers that type.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [None, FlashTank, HeatExchanger];
    public static IReadOnlyList<string> CircuitTypes { get; } = [None, FlashTank];
}
