/*
 * Holds the catalogue of typed block definitions that a visual graph can use, and answers lookups
 * by block type string. The constructor builds a fixed set of definitions once, into a
 * case-insensitive dictionary and a sorted public list. The internal Register methods add further
 * definitions for water splits, mixes, allocations and coupled water loops on demand, deriving
 * each port list from a count carried in the type string. TryGet and Get search the fixed set
 * first, then the loop definitions, then the junction definitions, so a junction or loop type
 * resolves only after its Register call has run.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using TelteRex.Models;
namespace TelteRex.Services;

/// <summary>Built-in typed visual blocks for programmable HVAC devices.</summary>
public sealed class ReusableBlockLibrary
{
    /// <summary>
    /// Shared port descriptors reused by many catalogue entries. A and B are required numeric
    /// inputs of any dimension, which is why two-input blocks can take these instances directly.
    /// </summary>
    private static readonly ReusableBlockPortDefinition NumberA = new("A", ReusableSignalType.Number, "Any", false);
    private static readonly ReusableBlockPortDefinition NumberB = new("B", ReusableSignalType.Number, "Any", false);
    /// <summary>
    /// C through H are marked optional, so Sum declares eight inputs of which only A and B must be
    /// connected.
    /// </summary>
    private static readonly ReusableBlockPortDefinition NumberC = new("C", ReusableSignalType.Number, "Any", true);
    private static readonly ReusableBlockPortDefinition NumberD = new("D", ReusableSignalType.Number, "Any", true);
    private static readonly ReusableBlockPortDefinition NumberE = new("E", ReusableSignalType.Number, "Any", true);
    private static readonly ReusableBlockPortDefinition NumberF = new("F", ReusableSignalType.Number, "Any", true);
    private static readonly ReusableBlockPortDefinition NumberG = new("G", ReusableSignalType.Number, "Any", true);
    private static readonly ReusableBlockPortDefinition NumberH = new("H", ReusableSignalType.Number, "Any", true);
    /// <summary>
    /// Single required Boolean input named "Input", shared by NOT and by every timing block.
    /// </summary>
    private static readonly ReusableBlockPortDefinition BooleanInput = new("Input", ReusableSignalType.Boolean, "Boolean", false);
    /// <summary>
    /// Case-insensitive lookup over the fixed catalogue, built once in the constructor and never
    /// changed afterwards.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ReusableBlockDefinition> _definitions;
    /// <summary>
    /// Type-string prefixes for the generated definitions. A full type is a prefix followed by a
    /// count, for example "WaterSplit/3", or for the parallel loop "CoupledParallelWaterLoop/2/3".
    /// </summary>
    internal const string SplitPrefix = "WaterSplit/";
    internal const string MixPrefix = "WaterMix/";
    internal const string AllocationPrefix = "WaterAllocation/";
    internal const string ParallelLoopPrefix = "CoupledParallelWaterLoop/";
    internal const string WaterLoopPrefix = "CoupledWaterLoop/";
    /// <summary>
    /// Generated split, allocation and mix definitions, keyed by full type string. The default
    /// comparer makes these keys case-sensitive, unlike the fixed catalogue. Only
    /// RegisterWaterJunctions writes to it.
    /// </summary>
    private readonly Dictionary<string, ReusableBlockDefinition> _waterJunctionDefinitions = new();
    /// <summary>
    /// Generated coupled-loop definitions for both the series and the parallel form, keyed by full
    /// type string with case-sensitive matching. Only the two Register loop methods write to it.
    /// </summary>
    private readonly Dictionary<string, ReusableBlockDefinition> _waterLoopDefinitions = new();

    /// <summary>
    /// Builds the fixed catalogue. The dictionary and the sorted list are derived from one array,
    /// so both always describe the same definition instances.
    /// </summary>
    public ReusableBlockLibrary()
    {
        // Entries that pass no state policy fall back to Stateless through Def's default. The
        // timing, dynamics and inventory entries ask for ResetOnActivation, and the latch, memory,
        // inventory and hold entries ask for PreserveOnReload. An output dimension of the form
        // "Same:X" always names an input port of the same entry, such as "Same:Lead" in LeadLag.
        // Renaming an input port therefore means updating that string too. WaterPump and
        // WaterIsolationValve build their optional Boolean ports with the constructor directly,
        // because the Bool helper does not pass an optional flag.
        ReusableBlockDefinition[] definitions =
        [
            Def("SignalBoundary", "Signal Boundary", ReusableBlockFamily.Selection, [Port("Input", "Any", ReusableSignalType.Number, false)], [Out("Value", "Same:Input")], "Preserve a typed signal at an explicit boundary", "Inspect and arbitrate a scoped I/O destination without changing its upstream model.", ReusableBlockStatePolicy.Stateless),
            Def("Sum", "Sum", ReusableBlockFamily.Arithmetic, [NumberA, NumberB, NumberC, NumberD, NumberE, NumberF, NumberG, NumberH], [Out("Value", "Same:A")], "A + B + optional C through H", "Add as many as eight compressor cooling contributions."),
            Def("Difference", "Difference", ReusableBlockFamily.Arithmetic, [NumberA, NumberB], [Out("Value", "Same:A")], "A - B", "Calculate supply-to-return temperature difference."),
            Def("Product", "Product", ReusableBlockFamily.Arithmetic, [NumberA, NumberB], [Out("Value", "Configured")], "A × B", "Scale rated capacity by demand ratio."),
            Def("Ratio", "Ratio", ReusableBlockFamily.Arithmetic, [NumberA, NumberB], [Out("Value", "Ratio")], "A ÷ B", "Calculate load as a fraction of design capacity."),
            Def("Scale", "Scale", ReusableBlockFamily.Arithmetic, [NumberA], [Out("Value", "Same:A")], "A × Scale", "Apply a sensor calibration scale."),
            Def("Offset", "Offset", ReusableBlockFamily.Arithmetic, [NumberA], [Out("Value", "Same:A")], "A + Offset", "Apply a temperature sensor offset."),
            Def("Select", "Select", ReusableBlockFamily.Selection, [Bool("Condition"), NumberA, NumberB], [Out("Value", "Same:A")], "Condition selects A or B", "Select occupied or unoccupied setpoint."),
            Def("LeadLag", "Lead / Lag", ReusableBlockFamily.Selection, [Port("Lead", "Any", ReusableSignalType.Number, false), Port("Lag", "Any", ReusableSignalType.Number, false)], [Out("Value", "Same:Lead")], "Use lead when available, otherwise lag", "Select the lead compressor with lag fallback."),
            Def("FirstAvailable", "First Available", ReusableBlockFamily.Selection, [NumberA, NumberB], [Out("Value", "Same:A")], "First good-quality input", "Choose the first available sensor."),
            Def("Priority", "Priority", ReusableBlockFamily.Selection, [NumberA, NumberB], [Out("Value", "Same:A")], "A has priority over B", "Prefer BAS command over local fallback."),
            Def("Minimum", "Minimum", ReusableBlockFamily.Limits, [NumberA, NumberB], [Out("Value", "Same:A")], "Minimum of A and B", "Choose the colder leaving-water target."),
            Def("Maximum", "Maximum", ReusableBlockFamily.Limits, [NumberA, NumberB], [Out("Value", "Same:A")], "Maximum of A and B", "Enforce minimum condenser-water setpoint."),
            Def("Clamp", "Clamp", ReusableBlockFamily.Limits, [Port("Input", "Any", ReusableSignalType.Number, false), Port("Minimum", "Any", ReusableSignalType.Number, false), Port("Maximum", "Any", ReusableSignalType.Number, false)], [Out("Value", "Same:Input")], "Limit Input between Minimum and Maximum", "Limit a valve command to its safe range."),
            Def("Deadband", "Deadband", ReusableBlockFamily.Limits, [Port("Input", "Any", ReusableSignalType.Number, false)], [Out("Value", "Same:Input")], "Suppress values inside the deadband", "Suppress small differential-pressure noise."),
            Def("AND", "AND", ReusableBlockFamily.Logic, [Bool("A"), Bool("B")], [BoolOut()], "A AND B", "Require pump command and permissive."),
            Def("OR", "OR", ReusableBlockFamily.Logic, [Bool("A"), Bool("B")], [BoolOut()], "A OR B", "Aggregate equipment alarms."),
            Def("NOT", "NOT", ReusableBlockFamily.Logic, [BooleanInput], [BoolOut()], "NOT Input", "Invert a normally-closed proof signal."),
            Def("Compare", "Compare", ReusableBlockFamily.Logic, [NumberA, NumberB], [BoolOut()], "Compare A and B", "Detect pressure above a configured limit."),
            Def("StateEquals", "State Equals", ReusableBlockFamily.Logic, [Port("State", "Enumeration", ReusableSignalType.Enumeration, false)], [BoolOut()], "State equals the configured enumeration value", "Detect a compressor Fault state without treating equipment states as analog values."),
            Def("Interlock", "Interlock", ReusableBlockFamily.Logic, [Bool("Enable"), Bool("Proof")], [BoolOut()], "Enable only while proof is present", "Interlock compressor enable with pump proof."),
            Def("OnDelay", "On Delay", ReusableBlockFamily.Timing, [BooleanInput, Time("Delay")], [BoolOut()], "Input must remain on for Delay", "Delay pump enable until flow is proven.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("OffDelay", "Off Delay", ReusableBlockFamily.Timing, [BooleanInput, Time("Delay")], [BoolOut()], "Hold output on for Delay after Input turns off", "Keep a pump running during post-run.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("Debounce", "Debounce", ReusableBlockFamily.Timing, [BooleanInput, Time("Delay")], [BoolOut()], "Accept Input after it remains stable", "Debounce a flow switch.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("Hold", "Hold", ReusableBlockFamily.Timing, [BooleanInput, Time("Duration")], [BoolOut()], "Hold a true event for Duration", "Hold a short alarm for operator visibility.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("Pulse", "Pulse", ReusableBlockFamily.Timing, [BooleanInput, Time("Duration")], [BoolOut()], "Pulse for Duration on a rising edge", "Generate a reset pulse.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("Ramp", "Ramp", ReusableBlockFamily.Dynamics, [Port("Target", "Any", ReusableSignalType.Number, false), Time("Rate")], [Out("Value", "Same:Target")], "Ramp toward Target", "Ramp a compressor demand command.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("RateLimit", "Rate Limit", ReusableBlockFamily.Dynamics, [Port("Input", "Any", ReusableSignalType.Number, false), Time("Rate")], [Out("Value", "Same:Input")], "Limit rate of change", "Limit valve motion per second.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("Lag", "Lag", ReusableBlockFamily.Dynamics, [Port("Input", "Any", ReusableSignalType.Number, false), Time("TimeConstant")], [Out("Value", "Same:Input")], "First-order lag", "Model a temperature sensor response.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("ThermalMass", "Thermal Mass", ReusableBlockFamily.Dynamics, [Port("Target","Temperature", ReusableSignalType.Number,false), Time("TimeConstant")], [Out("Value","Temperature")], "Thermal mass approaches Target","Model loop thermal inertia.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("SensorResponse", "Sensor Response", ReusableBlockFamily.Dynamics, [Port("Input", "Any", ReusableSignalType.Number, false), Time("TimeConstant")], [Out("Value", "Same:Input")], "Sensor follows Input with response time", "Model TI-2 sensor response.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("Latch", "Latch", ReusableBlockFamily.State, [Bool("Set"), Bool("Reset")], [BoolOut()], "Set until Reset", "Latch a shutdown alarm.", ReusableBlockStatePolicy.PreserveOnReload),
            Def("Memory", "Memory", ReusableBlockFamily.State, [Port("Input", "Any", ReusableSignalType.Number, false)], [Out("Value", "Same:Input")], "Previous-cycle Input", "Break a controlled feedback loop.", ReusableBlockStatePolicy.PreserveOnReload),
            Def("DelayMemory", "Delay / Memory", ReusableBlockFamily.State, [Port("Input", "Any", ReusableSignalType.Number, false)], [Out("Value", "Same:Input")], "Previous-cycle Input", "Break a controlled feedback loop.", ReusableBlockStatePolicy.PreserveOnReload),
            Def("StateSelector", "State Selector", ReusableBlockFamily.State, [Port("State", "Enumeration", ReusableSignalType.Enumeration, false), NumberA, NumberB], [Out("Value", "Same:A")], "State chooses A or B", "Choose startup or running setpoint.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("EquipmentContribution", "Equipment Contribution", ReusableBlockFamily.Hvac, [Port("Demand","Ratio", ReusableSignalType.Number,false), Bool("Online")], [Out("Cooling","Power")], "Online × rated capacity × demand", "Calculate each compressor's cooling contribution."),
            Def("CoolingContribution", "Cooling Contribution", ReusableBlockFamily.Hvac, [Port("Demand","Ratio", ReusableSignalType.Number,false),Port("OnlineState","Enumeration", ReusableSignalType.Enumeration,false)], [Out("Cooling","Power")], "Online × rated capacity × demand","Calculate compressor cooling from demand and state."),
            Def("CompressorHeatBalance", "Compressor Heat Balance", ReusableBlockFamily.Hvac, [Port("Demand","Ratio", ReusableSignalType.Number,false), Bool("Running"), Port("ElectricalPower","Power", ReusableSignalType.Number,false)], [Out("Cooling","Power"), Out("ElectricalPower","Power"), Out("EvaporatorHeat","Power"), Out("CondenserHeat","Power")], "Cooling = running × rated cooling × demand; evaporator heat = −cooling; condenser heat = cooling + electrical power", "Ideal rated-capacity energy model. All compressor electrical input is assigned to condenser heat; no ambient losses or stored energy."),
            Def("WaterLoop", "Water Loop", ReusableBlockFamily.Hvac, [Port("EnteringTemperature","Temperature", ReusableSignalType.Number,false), Port("Cooling","Power", ReusableSignalType.Number,false), Port("Flow","MassFlow", ReusableSignalType.Number,false)], [Out("LeavingTemperature","Temperature")], "Entering temperature minus cooling divided by flow and heat capacity", "Calculate leaving-water temperature."),
            Def("WaterStream", "Prescribed-flow Water Stream", ReusableBlockFamily.Hvac, [Port("EnteringTemperature","Temperature", ReusableSignalType.Number,false), Port("HeatToWater","Power", ReusableSignalType.Number,false), Port("Flow","MassFlow", ReusableSignalType.Number,false)], [Out("LeavingTemperature","Temperature"), Out("EnteringTemperature","Temperature"), Out("MassFlow","MassFlow"), Out("TransferredHeat","Power")], "T out = T in + signed heat / (mass flow × 4.186 kJ/kg/K); no valid flowing outlet at zero flow", "Compose water modules in series using prescribed flow. Positive heat warms water; negative heat cools it."),
            Def("StandaloneCondenserSupply", "Standalone condenser-water supply", ReusableBlockFamily.Hvac, [Port("Demand","Power", ReusableSignalType.Number,false), Bool("Proven"), Port("FlowPercent","Ratio", ReusableSignalType.Number,false)], [Out("Return","Temperature"), Out("Supply","Temperature"), Out("Demand","Power"), Out("Rejected","Power"), Out("Unmet","Power")], "Condenser return = fixed supply + rejected heat / (water flow × specific heat)", "An ideal external heat sink for an individual module with proven circulation."),
            Def("WaterCoolingTower", "Water Cooling Tower", ReusableBlockFamily.Hvac, [Port("EnteringTemperature","Temperature", ReusableSignalType.Number,false), Port("Flow","MassFlow", ReusableSignalType.Number,false), Bool("Enabled"), Port("FanSpeed","Ratio", ReusableSignalType.Number,false), Port("Bypass","Ratio", ReusableSignalType.Number,false), Port("WetBulb","Temperature", ReusableSignalType.Number,false)], [Out("LeavingTemperature","Temperature"), Out("EnteringTemperature","Temperature"), Out("MassFlow","MassFlow"), Out("RejectedHeat","Power"), Out("TransferredHeat","Power")], "Fan-scaled conductance and heat-rejection limit above wet bulb plus approach; bypass mixes into the cooled outlet", "Steady prescribed-flow cooling tower. External commands own enable, fan speed and bypass; no basin or automatic circulation."),
            Def("WaterBasin", "Condenser Basin", ReusableBlockFamily.Hvac, [], [Out("Value","Temperature")], "Explicit filled basin in a declared water recirculation","Requires coupled thermal-loop activation."),
            Def("WaterInventory", "Stored Water Volume", ReusableBlockFamily.Hvac, [Port("EnteringTemperature","Temperature", ReusableSignalType.Number,false), Port("HeatToWater","Power", ReusableSignalType.Number,false), Port("Flow","MassFlow", ReusableSignalType.Number,false)], [Out("LeavingTemperature","Temperature"), Out("EnteringTemperature","Temperature"), Out("MassFlow","MassFlow"), Out("TransferredHeat","Power"), Out("AdvectedHeat","Power"), Out("StoragePower","Power")], "M cp dT/dt = signed heat + flow cp (entering - stored temperature)", "Filled well-mixed water volume; implicit end-of-step energy balance. Retains local temperature at zero flow; no phase change or ambient losses.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("AggregateCapacity", "Aggregate Capacity", ReusableBlockFamily.Hvac, [NumberA, NumberB], [Out("Capacity","Power")], "Sum available equipment capacity","Sum enabled compressor capacity."),
            Def("CapacitySum", "Capacity Sum", ReusableBlockFamily.Hvac, [Port("A","Power", ReusableSignalType.Number,false), Port("B","Power", ReusableSignalType.Number,true), Port("C","Power", ReusableSignalType.Number,true), Port("D","Power", ReusableSignalType.Number,true), Port("E","Power", ReusableSignalType.Number,true), Port("F","Power", ReusableSignalType.Number,true), Port("G","Power", ReusableSignalType.Number,true), Port("H","Power", ReusableSignalType.Number,true)], [Out("Capacity","Power")], "Sum one to eight assigned cooling contributions","Aggregate each circuit before calculating the plant total."),
            Def("RefrigerantMassFlow", "Refrigerant Mass Flow", ReusableBlockFamily.Hvac, [Port("Capacity","Power", ReusableSignalType.Number,false)], [Out("MassFlow","MassFlow")], "Capacity divided by configured specific refrigeration effect","Estimate circuit refrigerant mass flow before detailed economizer control is configured."),
            Def("FlashTankLevelTarget", "Flash Tank Level Target", ReusableBlockFamily.Hvac, [Port("MassFlow","MassFlow", ReusableSignalType.Number,false), Port("ValvePosition","Ratio", ReusableSignalType.Number,false)], [Out("LevelTarget","Ratio")], "Nominal level plus normalized mass-flow effect minus valve effect","Calculate a bounded flash-tank liquid-level target from assigned compressor mass flow."),
            Def("ValveMassFlow", "Valve Mass Flow", ReusableBlockFamily.Hvac, [Port("ValvePosition","Ratio", ReusableSignalType.Number,false)], [Out("MassFlow","MassFlow")], "Capacity-weighted group position multiplied by segment design mass flow","Calculate refrigerant flow through a repeated physical EXV group."),
            Def("VesselLevelTarget", "Refrigerant Vessel Level Target", ReusableBlockFamily.Hvac, [Port("MassFlowIn","MassFlow", ReusableSignalType.Number,false), Port("MassFlowOut","MassFlow", ReusableSignalType.Number,false)], [Out("LevelTarget","Ratio")], "Nominal level plus inlet inventory effect minus outlet inventory effect", "Calculate condenser or flash-tank level from an explicit refrigerant mass balance."),
            Def("RefrigerantVesselInventory", "Refrigerant Vessel Inventory", ReusableBlockFamily.Hvac, [Port("MassFlowIn","MassFlow", ReusableSignalType.Number,false), Port("MassFlowOut","MassFlow", ReusableSignalType.Number,false)], [Out("LevelPercent","Ratio"), Out("RetainedMass","Mass"), Out("NetMassFlow","MassFlow"), Out("BoundaryResidual","Mass")], "Integrate inlet minus outlet mass flow over deterministic simulation time", "Preserve condenser or flash-tank liquid inventory so a sustained flow imbalance changes level until a visible boundary is reached.", ReusableBlockStatePolicy.PreserveOnReload),
            Def("EvaporatorLevelTarget", "Evaporator Level Target", ReusableBlockFamily.Hvac, [Port("MassFlow","MassFlow", ReusableSignalType.Number,false), Port("ValvePosition","Ratio", ReusableSignalType.Number,false)], [Out("LevelTarget","Ratio")], "Nominal level plus valve feed minus normalized compressor mass-flow draw", "Calculate a bounded evaporator liquid-level target from the circuit EXV command and refrigerant mass flow."),
            Def("InterstagePressure", "Interstage Pressure", ReusableBlockFamily.Hvac, [Port("MassFlow","MassFlow", ReusableSignalType.Number,false), Port("ValvePosition","Ratio", ReusableSignalType.Number,false)], [Out("Pressure","Pressure")], "Base pressure plus normalized mass-flow rise minus valve relief","Simulate compressor interstage pressure for a heat-exchanger economizer."),
            Def("RefrigerantSaturationTemperature","Refrigerant Saturation Temperature", ReusableBlockFamily.Hvac, [Port("Pressure","Pressure", ReusableSignalType.Number,false)], [Out("Temperature","Temperature")], "Refrigerant-specific saturation curve evaluated from interstage pressure","Convert interstage pressure into saturation temperature."),
            Def("InterstageTemperature","Interstage Temperature", ReusableBlockFamily.Hvac, [Port("SaturationTemperature","Temperature", ReusableSignalType.Number,false), Port("MassFlow","MassFlow", ReusableSignalType.Number,false), Port("ValvePosition","Ratio", ReusableSignalType.Number,false)], [Out("Temperature","Temperature")], "Saturation temperature plus mass-flow load and valve-dependent superheat","Simulate the compressor interstage inlet temperature."),
            Def("Superheat", "Superheat", ReusableBlockFamily.Hvac, [Port("Temperature","Temperature", ReusableSignalType.Number,false), Port("SaturationTemperature","Temperature", ReusableSignalType.Number,false)], [Out("Superheat","TemperatureDifference")], "Interstage temperature minus refrigerant saturation temperature","Calculate economizer interstage superheat in kelvin."),
            Def("RangeToPercent", "Engineering Range to Percent", ReusableBlockFamily.Hvac, [Port("Input","Any", ReusableSignalType.Number,false)], [Out("Percent","Ratio")], "Scale and clamp an engineering value into a 0–100 percent I/O signal","Publish pressure or superheat through a standard analog input."),
            Def("WaterPump", "Open-path Water Pump",ReusableBlockFamily.Hvac, [Bool("Command"), new("Fault",ReusableSignalType.Boolean,"Boolean",true)], [Out("MassFlow","MassFlow")], "Linear start/stop response to a Boolean command; fault stops flow","Drive a series water path from a shared or dedicated pump.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("WaterIsolationValve","Water Isolation Valve", ReusableBlockFamily.Hvac, [Bool("Open"), new("Stuck",ReusableSignalType.Boolean,"Boolean",true)], [Out("Position","Ratio"), BoolOut("Available")], "Linear valve travel with an explicit passable-position threshold","Isolate a series water path; a stuck valve retains its physical position.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("SeriesFlowGate","Series Water Availability", ReusableBlockFamily.Hvac, [Port("Flow","MassFlow", ReusableSignalType.Number,false), Bool("Available")], [Out("MassFlow","MassFlow")], "Actual series flow is supply flow only when every path valve is available","Conserve the same flow upstream and downstream of a closed isolation valve."),
            Def("WaterFlowProof","Local Water Flow Proof", ReusableBlockFamily.Hvac, [Port("Flow","MassFlow", ReusableSignalType.Number,false)], [BoolOut("Proven")], "Confirm observed flow above the configured threshold for the configured delay","Independent evaporator/condenser proof for each module.", ReusableBlockStatePolicy.ResetOnActivation),
            Def("PumpFlowAvailability", "Pump / Flow Availability", ReusableBlockFamily.Hvac, [Bool("Command"), Bool("Proof")], [BoolOut("Available")], "Command AND Proof", "Confirm flow is available before cooling."),
            Def("TowerBypassMixing", "Tower Bypass Mixing", ReusableBlockFamily.Hvac, [Port("ValvePosition","Ratio", ReusableSignalType.Number,false)], [Out("TowerFlowFraction","Ratio")], "Tower flow fraction = 100% minus bounded bypass diversion","Opening the bypass routes less condenser water through the tower."),
            Def("CoolingTowerHeatRejection", "Cooling Tower Heat Rejection", ReusableBlockFamily.Hvac, [Port("Demand","Power", ReusableSignalType.Number,false), Port("Speed","Ratio", ReusableSignalType.Number,false), Port("TowerFlowFraction","Ratio", ReusableSignalType.Number,false)], [Out("HeatRejection","Power")], "Minimum of assigned demand and rated capacity scaled by speed and tower flow","Calculate deterministic bounded tower heat rejection."),
            Def("CoolingTowerSupplyTemperature", "Cooling Tower Supply Temperature", ReusableBlockFamily.Hvac, [Port("WetBulbTemperature","Temperature", ReusableSignalType.Number,false), Port("Demand","Power", ReusableSignalType.Number,false), Port("HeatRejection","Power", ReusableSignalType.Number,false), Port("Flow","MassFlow", ReusableSignalType.Number,false)], [Out("SupplyTemperature","Temperature")], "Wet bulb plus approach and the unrejected-heat water-temperature penalty","Calculate bounded ambient-corrected condenser-water supply temperature."),
            Def("CondenserWaterLeavingTemperature","Condenser Water Leaving Temperature", ReusableBlockFamily.Hvac, [Port("EnteringTemperature","Temperature", ReusableSignalType.Number,false), Port("Demand","Power", ReusableSignalType.Number,false), Port("Flow","MassFlow", ReusableSignalType.Number,false)], [Out("LeavingTemperature","Temperature")], "Entering temperature plus heat-rejection demand divided by water flow and heat capacity","Calculate condenser-water return temperature from the plant heat balance."),
            Def("PressureRatioRelief", "Pressure Ratio Relief", ReusableBlockFamily.Hvac, [Port("PressureRatio","Ratio", ReusableSignalType.Number,false), Port("ValvePosition","Ratio", ReusableSignalType.Number,false)], [Out("PressureRatioAfter","Ratio")], "Apply a bounded configured pressure-ratio reduction","Opening a load-balance or hot-gas-bypass valve reduces modeled circuit pressure ratio."),
            Def("Fallback", "Fallback", ReusableBlockFamily.Reliability, [Port("Primary", "Any", ReusableSignalType.Number, false), Port("Fallback", "Any", ReusableSignalType.Number, false)], [Out("Value", "Same:Primary")], "Use fallback when primary quality is not good", "Fall back from a failed leaving-water sensor."),
            Def("HoldLastGood", "Hold Last Good", ReusableBlockFamily.Reliability, [Port("Input","Any", ReusableSignalType.Number,false)], [Out("Value","Same:Input")], "Hold the last good input","Hold a stable setpoint through brief communication loss.", ReusableBlockStatePolicy.PreserveOnReload),
            Def("QualityGate", "Quality Gate", ReusableBlockFamily.Reliability, [Port("Input", "Any", ReusableSignalType.Number, false), Bool("Enable")], [Out("Value", "Same:Input")], "Publish Input only when enabled and valid", "Block an invalid sensor from a control calculation."),
            Def("Formula", "Formula", ReusableBlockFamily.Advanced, [NumberA, NumberB, Port("C","Any", ReusableSignalType.Number,true)], [Out("Value","Configured")],"Compiled engineering expression","Calculate a custom reset schedule from named inputs.")
        ];
        // ToDictionary throws ArgumentException if two types differ only by letter case. Any new
        // entry must therefore have a type that is unique ignoring case, not just an exact-match
        // unique one.
        _definitions = new ReadOnlyDictionary<string, ReusableBlockDefinition>(definitions.ToDictionary(item => item.Type, StringComparer.OrdinalIgnoreCase));
        // The public list leaves out SignalBoundary and WaterBasin, but both can still be found
        // through TryGet and Get. The rest is sorted by the family enum's order, then by display
        // name. Array.AsReadOnly wraps a fresh array, so callers cannot reorder or replace
        // entries.
        Definitions = Array.AsReadOnly(definitions.Where(item => item.Type is not ("SignalBoundary" or "WaterBasin")).OrderBy(item => item.Family).ThenBy(item => item.DisplayName).ToArray());
    }

    /// <summary>
    /// Holds only fixed definitions; generated junction and loop definitions never appear here,
    /// however many Register calls have run.
    /// </summary>
    public IReadOnlyList<ReusableBlockDefinition> Definitions { get; }

    /// <summary>
    /// Lookup order matters: a type found in the fixed catalogue shadows any generated one. Fixed
    /// types match ignoring case, while generated types must match exactly, so "waterSplit/3" fails
    /// even after "WaterSplit/3" is registered. A null type makes the first dictionary lookup throw
    /// ArgumentNullException.
    /// </summary>
    public bool TryGet(string type, out ReusableBlockDefinition definition)
        => _definitions.TryGetValue(type, out definition!)
            || _waterLoopDefinitions.TryGetValue(type, out definition!)
            || _waterJunctionDefinitions.TryGetValue(type, out definition!);
    /// <summary>
    /// Throwing variant of TryGet. The message quotes the requested type, which helps spot a
    /// junction type that was never registered because its port count did not match.
    /// </summary>
    public ReusableBlockDefinition Get(string type) => TryGet(type, out ReusableBlockDefinition? definition) ? definition : throw new KeyNotFoundException($"Unknown reusable block type '{type}'.");

    /// <summary>
    /// Note that the argument order changes here: state is passed before explanation and example to
    /// the definition constructor. Swapping these would put the wrong text into the wrong field
    /// without any compile error.
    /// </summary>
    private static ReusableBlockDefinition Def(string type, string name, ReusableBlockFamily family, IReadOnlyList<ReusableBlockPortDefinition> inputs, IReadOnlyList<ReusableBlockPortDefinition> outputs, string explanation, string example, ReusableBlockStatePolicy state = ReusableBlockStatePolicy.Stateless)
        => new(type, name, family, inputs, outputs, state, explanation, example);
    /// <summary>
    /// General port factory. Its defaults give a required numeric port, and only the dimension
    /// string must always be given.
    /// </summary>
    private static ReusableBlockPortDefinition Port(string name, string dimension, ReusableSignalType type = ReusableSignalType.Number, bool optional = false) => new(name, type, dimension, optional);
    /// <summary>
    /// Boolean input with dimension "Boolean". The optional flag is left to the constructor's
    /// default, so optional Boolean ports must be created with the constructor directly.
    /// </summary>
    private static ReusableBlockPortDefinition Bool(string name) => new(name, ReusableSignalType.Boolean, "Boolean");
    /// <summary>
    /// Numeric input with dimension "Time", used for delays, durations, rates and time constants.
    /// </summary>
    private static ReusableBlockPortDefinition Time(string name) => new(name, ReusableSignalType.Number, "Time");
    /// <summary>
    /// Output factory, always numeric and never optional. Boolean outputs use BoolOut instead.
    /// </summary>
    private static ReusableBlockPortDefinition Out(string name, string dimension) => new(name, ReusableSignalType.Number, dimension, false);
    /// <summary>
    /// Boolean output, named "Value" unless a name is given, as in "Proven" or "Available".
    /// </summary>
    private static ReusableBlockPortDefinition BoolOut(string name = "Value") => new(name, ReusableSignalType.Boolean, "Boolean");
    /// <summary>
    /// Parses the count that follows the prefix. NumberStyles.None accepts digits only, so signs,
    /// spaces and decimals fail, and an out-of-range number also fails. For example, "WaterSplit/3"
    /// gives 3 and true. "WaterSplit/1" parses but fails the count of at least two. "WaterMix/3"
    /// checked against SplitPrefix, or a null type, passes null to TryParse, which returns false.
    /// </summary>
    internal static bool JunctionCount(string type, string prefix,out int count) =>int.TryParse(type?.StartsWith(prefix,StringComparison.Ordinal)==true?type[prefix.Length..]:null,NumberStyles.None,CultureInfo.InvariantCulture,out count)&&count>=2;
    /// <summary>
    /// Only nodes whose type carries the split prefix trigger registration, and each one registers
    /// all three junction kinds for its count. A mix or allocation node on its own registers
    /// nothing, so its type stays unknown until a matching split node with the same count is seen.
    /// </summary>
    internal void RegisterWaterJunctions(IEnumerable<VisualGraphNode> nodes,int waterPortCount)
    {
        foreach(VisualGraphNode node in nodes)
        {
            // A split node qualifies only when waterPortCount equals 2 × count + 2. For count 3
            // that is 8; with waterPortCount 7 the node is skipped silently. Multiplying as long
            // keeps the check correct even for a huge parsed count. The key check stops
            // Dictionary.Add from throwing when several nodes share a count. Checking only the
            // split key is enough, because the three keys are always added together.
            if(!JunctionCount(node.BlockType,SplitPrefix,out int count)||2L*count+2!=waterPortCount||_waterJunctionDefinitions.ContainsKey(SplitPrefix+count))continue;
            // Base split inputs come first, so port order is Temperature, Flow, then the
            // per-branch ports. For count 3 that gives 5 inputs in total.
            List<ReusableBlockPortDefinition>splitInputs=new(){Port("Temperature","Temperature"),Port("Flow","MassFlow")};
            // Four aggregate outputs precede the per-branch outputs. For count 3 the split ends
            // with 4 + 6 = 10 outputs.
            List<ReusableBlockPortDefinition>splitOutputs=new(){Out("MassFlow","MassFlow"),Out("BranchPressure","Pressure"),Out("RequiredPumpPressure","Pressure"),Out("AvailablePumpPressure","Pressure")};
            // Mixing inputs mirror the split's per-branch outputs by name, so branch i leaves as
            // Temperature{i} and Flow{i} and returns on ports with the same names.
            List<ReusableBlockPortDefinition>returnInputs=new();
            // Branch indices run from 0 to count − 1, so a three-branch split names its ports 0, 1
            // and 2.
            for(int i=0;i<count;i++)
            {
                // Each branch gets its own availability flag. It is created as optional, so an
                // unconnected branch port is allowed by the definition.
                splitInputs.Add(new($"Available{i}",ReusableSignalType.Boolean,"Boolean",true));
                // Temperature and flow outputs are interleaved per branch: Temperature0, Flow0,
                // Temperature1, Flow1, and so on.
                splitOutputs.Add(Out($"Temperature{i}","Temperature"));
                splitOutputs.Add(Out($"Flow{i}","MassFlow"));
                returnInputs.Add(Port($"Temperature{i}","Temperature"));
                returnInputs.Add(Port($"Flow{i}","MassFlow"));
            }
            // Keyed and typed by the same string, for example "WaterSplit/3". The split definition
            // holds the list objects themselves. They are not touched after this loop iteration,
            // because each node gets fresh lists.
            _waterJunctionDefinitions.Add(SplitPrefix+count,Def(SplitPrefix+count,$"Parallel water allocation",ReusableBlockFamily.Hvac,splitInputs,splitOutputs,"Prescribed total flow apportioned by positive weights among passable branches", "Explicit test allocation; no pressure or resistance solution.",ReusableBlockStatePolicy.Stateless));
            // Projects the split ports onto flow only. Inputs drop exactly "Temperature" but keep
            // Available{i}. Outputs drop every name starting with "Temperature", including
            // Temperature{i}. For count 3 that leaves 4 inputs (Flow plus three availability
            // flags) and 7 outputs (the four aggregates plus Flow0 to Flow2). The ports are shared
            // instances with the split definition.
            _waterJunctionDefinitions.Add(AllocationPrefix+count,Def(AllocationPrefix+count,$"Branch flow allocation",ReusableBlockFamily.Hvac,splitInputs.Where(port=>port.Name!="Temperature").ToArray(),splitOutputs.Where(port=>!port.Name.StartsWith("Temperature",StringComparison.Ordinal)).ToArray(),"Derived branch flow calculation independent of thermal state","Activation-only projection.",ReusableBlockStatePolicy.Stateless));
            // The mix definition has 2 × count inputs and exactly two outputs, the combined
            // Temperature and MassFlow.
            _waterJunctionDefinitions.Add(MixPrefix+count,Def(MixPrefix+count,"Parallel water return mixing",ReusableBlockFamily.Hvac,returnInputs,new ReusableBlockPortDefinition[]{Out("Temperature","Temperature"),Out("MassFlow","MassFlow")},"Sum actual flows and mix by transported enthalpy","Zero-flow branches contribute no transported heat.",ReusableBlockStatePolicy.Stateless));
        }
    }
    /// <summary>
    /// Returns the type string so callers can use it as a key, whether the definition was just
    /// built or already existed. Repeated calls with the same arguments create nothing new.
    /// </summary>
    internal string RegisterParallelWaterLoop(int branches,int segments)
    {
        // The type string carries both counts, for example "CoupledParallelWaterLoop/2/3".
        // Different branch and segment pairs therefore get separate definitions. The early return
        // keeps Dictionary.Add from throwing on a repeat call.
        string type=ParallelLoopPrefix+branches+"/"+segments; if(_waterLoopDefinitions.ContainsKey(type)) return type;
        // Four tower command inputs come first. Unlike the series loop, there is no single Flow
        // input; flow arrives per branch instead.
        List<ReusableBlockPortDefinition>inputs=new(){Bool("Enabled"),Port("FanSpeed","Ratio"),Port("Bypass","Ratio"),Port("WetBulb","Temperature")};
        // Ten fixed outputs that come before every per-branch and per-segment output. Both loop
        // kinds share this same fixed list in the same order.
        List<ReusableBlockPortDefinition>outputs=new(){Out("BasinTemperature","Temperature"),Out("MassFlow","MassFlow"),Out("TowerEntering","Temperature"),Out("TowerLeaving","Temperature"),Out("RejectedHeat","Power"),Out("TowerHeat","Power"),Out("AppliedHeat","Power"),Out("BasinStorage","Power"),Out("TotalStorage","Power"),Out("Residual","Power")};
        // One flow input and one entering-temperature output per branch. All branch flow inputs
        // come before every segment heat input in the port order.
        for(int p=0;p<branches;p++){inputs.Add(Port($"BranchFlow{p}","MassFlow"));outputs.Add(Out($"BranchEntering{p}","Temperature"));}
        // Each segment adds one input and five outputs. With 2 branches and 3 segments that is 4 +
        // 2 + 3 = 9 inputs and 10 + 2 + 15 = 27 outputs. Counts of zero or less skip the loops and
        // leave only the fixed ports.
        for(int s=0;s<segments;s++)
        {
            // One signed heat input per segment, named Heat0, Heat1 and so on.
            inputs.Add(Port($"Heat{s}","Power"));
            // Adds two temperature outputs per segment, Entering{s} then Temperature{s}, in that
            // order.
            foreach(string basePort in new[]{"Entering","Temperature"})outputs.Add(Out($"{basePort}{s}","Temperature"));
            // Adds three power outputs per segment, Heat{s}, Advection{s} and Storage{s}. Segment
            // s therefore contributes five consecutive outputs.
            foreach(string energyPort in new[]{"Heat","Advection","Storage"})outputs.Add(Out(energyPort+s,"Power"));
        }
        // Uses ResetOnActivation, so this loop is marked as one that resets on activation, not one
        // preserved on reload.
        _waterLoopDefinitions.Add(type,Def(type,"Coupled parallel condenser loop",ReusableBlockFamily.Hvac,inputs,outputs,"Solve all branch water masses, common tower and shared basin simultaneously","Activation-only thermal projection; independent branch flows.",ReusableBlockStatePolicy.ResetOnActivation));
        // The caller gets the same string that keys the definition, so it can pass it straight to
        // TryGet or Get.
        return type;
    }
    /// <summary>
    /// Series form of the coupled loop with a single prescribed flow. It is keyed by count alone,
    /// for example "CoupledWaterLoop/4", and shares its dictionary with the parallel form; the
    /// distinct prefixes keep the two from colliding.
    /// </summary>
    internal string RegisterWaterLoop(int count)
    {
        // The early return makes repeat calls cheap and stops Dictionary.Add from throwing on a
        // duplicate key.
        string type = WaterLoopPrefix + count; if (_waterLoopDefinitions.ContainsKey(type)) return type;
        // Flow comes first, followed by the same four tower commands the parallel loop takes.
        List<ReusableBlockPortDefinition> inputs = new() { Port("Flow","MassFlow"),Bool("Enabled"),Port("FanSpeed","Ratio"),Port("Bypass","Ratio"),Port("WetBulb","Temperature") };
        // These ten fixed outputs match the parallel loop's fixed outputs name for name and in
        // order.
        List<ReusableBlockPortDefinition> outputs = new() { Out("BasinTemperature","Temperature"),Out("MassFlow","MassFlow"),Out("TowerEntering","Temperature"),Out("TowerLeaving","Temperature"),Out("RejectedHeat","Power"),Out("TowerHeat","Power"),Out("AppliedHeat","Power"),Out("BasinStorage","Power"),Out("TotalStorage","Power"),Out("Residual","Power") };
        // Each segment adds Heat{i} as an input and five outputs in the order Entering,
        // Temperature, Heat, Advection, Storage. For count 4 that is 5 + 4 = 9 inputs and 10 + 20
        // = 30 outputs.
        for (int i = 0; i < count; i++) { inputs.Add(Port($"Heat{i}","Power")); outputs.Add(Out($"Entering{i}","Temperature")); outputs.Add(Out($"Temperature{i}","Temperature")); outputs.Add(Out($"Heat{i}","Power")); outputs.Add(Out($"Advection{i}","Power")); outputs.Add(Out($"Storage{i}","Power")); }
        // Unlike the parallel form, the port lists are passed as read-only wrappers. The
        // definition also uses ResetOnActivation.
        _waterLoopDefinitions.Add(type,Def(type,"Coupled condenser water loop",ReusableBlockFamily.Hvac,inputs.AsReadOnly(),outputs.AsReadOnly(),"Solve basin and all series water volumes together using implicit energy balances","Closed thermal circulation with externally prescribed flow and tower commands.",ReusableBlockStatePolicy.ResetOnActivation));
        // Returns the key whether the definition was just added or already registered.
        return type;
    }
}
