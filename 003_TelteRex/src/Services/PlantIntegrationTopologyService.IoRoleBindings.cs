/*
 * Turns a plant topology into a flat list of I/O role bindings. Each binding ties a role id and a
 * direction to a source: a protocol adapter, a "system/" signal or a named point, along with a
 * data type and dimension. BuildIoRoleBindings walks the topology's sections in a fixed order:
 * water systems, aggregate confirmations, circuit levels, flash-tank economizers, compressor
 * refrigerant paths, cooling towers, pressure relief and heat-exchanger economizers. Every section
 * appends through one local helper, which chooses the source kind and shares the adapter lookup
 * and the growing list. Small static helpers supply a strategy name per economizer type and the
 * dimension for pressure outputs.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationTopologyService
{
    /// <summary>
    /// True only when the last "/points/AnalogOutput" occurs after position 0 and the whole
    /// remainder parses as an int above zero. For example, "dev/points/AnalogOutput3" gives true,
    /// while "dev/points/AnalogOutputRaw" and "dev/points/AnalogOutput0" give false.
    /// </summary>
    private static bool IsIoAnalogOutputCommand(string pointId)
    {
        var marker = pointId.LastIndexOf("/points/AnalogOutput", StringComparison.Ordinal);
        return marker > 0 && int.TryParse(pointId[(marker + "/points/AnalogOutput".Length)..], out var index) && index > 0;
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "flashtank", any other type and a null value all
    /// fall to the discard arm and give "None".
    /// </summary>
    public static string StrategyFor(string economizerType) => economizerType switch
    {
        "FlashTank" => "MassFlowLevel",
        "HeatExchanger" => "InterstageSuperheat",
        _ => "None"
    };

    public static IReadOnlyList<ProjectIoRoleBindingDefinition> BuildIoRoleBindings(ProjectPlantTopologyDefinition topology)
    {
        // Fails fast on a null topology; the nested collections below are null-coalesced where the
        // code allows it.
        ArgumentNullException.ThrowIfNull(topology);
        // Adapters with a blank role id are ignored. When several adapters share a role id, the
        // first in list order wins, and the lookup is ordinal.
        var adapters = (topology.ProtocolAdapters ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item.RoleId))
            .GroupBy(item => item.RoleId!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // Filled in the section order below, so the returned order follows the topology sections
        // and then each collection's own order.
        var bindings = new List<ProjectIoRoleBindingDefinition>();
        // An input role that a protocol adapter supplies binds to that adapter. Every other role
        // binds to its point: a canonical System Signal when the id has the "system/" prefix,
        // otherwise a named point. A missing point id is kept as an empty one.
        void AddBinding(string roleId, string direction, string? pointId, SystemPointDataType dataType, string dimension)
        {
            // Only input roles consult the adapters. An output role whose id matches an adapter
            // still binds to its point.
            var adapter = direction == "Input" ? adapters.GetValueOrDefault(roleId) : null;
            // When an adapter supplies the role, the point id is blanked so the binding refers to
            // the adapter alone.
            var point = adapter is null ? pointId ?? string.Empty : string.Empty;
            bindings.Add(new ProjectIoRoleBindingDefinition
            {
                RoleId = roleId,
                Direction = direction,
                SourceKind = adapter is not null ? PlantIoRoleSourceKinds.ProtocolAdapter
                    : point.StartsWith("system/", StringComparison.Ordinal) ? PlantIoRoleSourceKinds.SystemSignal
                    : PlantIoRoleSourceKinds.NamedPoint,
                PointId = point,
                ProtocolAdapterId = adapter?.Id ?? string.Empty,
                DataType = dataType,
                Dimension = dimension
            });
        }
        // An empty or null WaterSystems collection falls back to systems derived from the topology
        // and its condenser type.
        foreach (var waterSystem in topology.WaterSystems is { Count: > 0 } ? topology.WaterSystems : NormalizeWaterSystems(topology, topology.CondenserType))
        {
            // A water system without confirmation settings uses a default instance, so that
            // instance's defaults decide which roles appear.
            var confirmation = waterSystem.Confirmation ?? new ProjectWaterConfirmationDefinition();
            // A disabled confirmation drops every role for this water system, the enable request
            // included.
            if (confirmation.Mode == "Disabled")
            {
                continue;
            }
            if (confirmation.UseEnableRequest)
            {
                // The enable request point is computed from the topology and water system rather
                // than read from the confirmation settings.
                var enableEndpoint = ModuleEnableTcpEndpoint.WaterEnableInput(topology, waterSystem);
                AddBinding(PlantIoRoles.WaterSystem(waterSystem.Id, "EnableRequest"), "Input", enableEndpoint,
                    SystemPointDataType.Boolean, "Boolean");
            }
            if (confirmation.UsePumpEnable)
            {
                AddBinding(PlantIoRoles.WaterSystem(waterSystem.Id, "PumpEnableRequest"), "Input", confirmation.PumpEnablePointId,
                    SystemPointDataType.Boolean, "Boolean");
            }
            // The digital-proof and analog-flow checks are independent, so one mode can add both
            // the flow switch and the flow sensor roles.
            if (PlantWaterConfirmationModes.HasDigitalProof(confirmation.Mode))
            {
                AddBinding(PlantIoRoles.WaterSystem(waterSystem.Id, "FlowSwitch"), "Output", confirmation.DigitalProofOutputPointId,
                    SystemPointDataType.Boolean, "Boolean");
            }
            if (PlantWaterConfirmationModes.HasAnalogFlow(confirmation.Mode))
            {
                AddBinding(PlantIoRoles.WaterSystem(waterSystem.Id, "FlowSensor"), "Output", confirmation.AnalogFlowOutputPointId,
                    SystemPointDataType.FloatingPoint, "Ratio");
            }
            if (confirmation.WriteReadyOutput)
            {
                AddBinding(PlantIoRoles.WaterSystem(waterSystem.Id, "Proven"), "Output", confirmation.ReadyOutputPointId,
                    SystemPointDataType.Boolean, "Boolean");
            }
        }
        // Each aggregate confirmation always adds exactly two bindings: a command input and a
        // confirmed output.
        foreach (var confirmation in topology.AggregateConfirmations ?? [])
        {
            // A threshold makes the command floating point; otherwise it is Boolean. A raw analog
            // output point overrides the dimension to "None". For example, threshold 50 on
            // "x/points/AnalogOutputRaw" gives FloatingPoint with "None", and threshold 50 on
            // "x/points/AnalogOutput1" gives FloatingPoint with "Ratio".
            AddBinding(PlantIoRoles.AggregateConfirmation(confirmation.Id, "Command"), "Input", confirmation.CommandPointId,
                confirmation.AnalogCommandThresholdPercent.HasValue ? SystemPointDataType.FloatingPoint : SystemPointDataType.Boolean,
                confirmation.CommandPointId.EndsWith("/points/AnalogOutputRaw", StringComparison.Ordinal)
                    ? "None"
                    : confirmation.AnalogCommandThresholdPercent.HasValue ? "Ratio" : "Boolean");
            AddBinding(PlantIoRoles.AggregateConfirmation(confirmation.Id, "Confirmed"), "Output", confirmation.ConfirmationOutputPointId,
                SystemPointDataType.Boolean, "Boolean");
        }
        foreach (var circuit in topology.Circuits ?? [])
        {
            // A circuit with no evaporator settings uses a default instance; only an enabled
            // evaporator adds roles.
            var evaporator = circuit.Evaporator ?? new ProjectEvaporatorLevelSettings();
            if (evaporator.Enabled)
            {
                // Every listed valve point id is bound, blank ones included, as EXVCommand1,
                // EXVCommand2 and so on, by list position.
                for (var valveIndex = 0; valveIndex < evaporator.ValveCommandPointIds.Count; valveIndex++)
                {
                    AddBinding(PlantIoRoles.Evaporator(circuit.Number, $"EXVCommand{valveIndex + 1}"), "Input", evaporator.ValveCommandPointIds[valveIndex],
                        SystemPointDataType.FloatingPoint, "Ratio");
                }
                // An enabled evaporator always publishes its refrigerant level output.
                AddBinding(PlantIoRoles.Evaporator(circuit.Number, "RefrigerantLevel"), "Output",
                    evaporator.LevelOutputPointId, SystemPointDataType.FloatingPoint, "Ratio");
            }
            // Only enabled condenser level entries contribute; a null list behaves as empty.
            foreach (var condenserLevel in (circuit.CondenserLevels ?? []).Where(item => item.Enabled))
            {
                // A monitoring location of "Evaporator" places the roles under the circuit
                // refrigerant-level namespace; any other location uses the condenser-level
                // namespace with the same side and signal.
                string LevelRole(string signal) => condenserLevel.MonitoringLocation == "Evaporator"
                    ? PlantIoRoles.CircuitRefrigerantLevel(circuit.Number, condenserLevel.Side, signal)
                    : PlantIoRoles.CondenserLevel(circuit.Number, condenserLevel.Side, signal);
                var valves = condenserLevel.DownstreamValveGroup?.Valves ?? [];
                // Numbering uses the position in the full valve list, so disabled valves leave
                // gaps. Valves [enabled, disabled, enabled] give DownstreamValveCommand1 and
                // DownstreamValveCommand3.
                for (var valveIndex = 0; valveIndex < valves.Count; valveIndex++)
                {
                    if (!valves[valveIndex].Enabled)
                    {
                        continue;
                    }
                    AddBinding(LevelRole($"DownstreamValveCommand{valveIndex + 1}"), "Input", valves[valveIndex].CommandPointId,
                        SystemPointDataType.FloatingPoint, "Ratio");
                    // The command role is bound even with a blank point id; the position feedback
                    // role appears only when a feedback id is set.
                    if (!string.IsNullOrWhiteSpace(valves[valveIndex].PositionFeedbackPointId))
                    {
                        AddBinding(LevelRole($"DownstreamValvePositionFeedback{valveIndex + 1}"), "Input",
                            valves[valveIndex].PositionFeedbackPointId!, SystemPointDataType.FloatingPoint, "Ratio");
                    }
                }
                // The level output role is optional here, unlike the evaporator level.
                if (condenserLevel.PublishLevelOutput)
                {
                    AddBinding(LevelRole("Level"), "Output", condenserLevel.LevelOutputPointId,
                        SystemPointDataType.FloatingPoint, "Ratio");
                }
            }
        }
        // A second pass over the circuits handles economizers. "None" types are skipped, and only
        // "FlashTank" adds bindings in this loop.
        foreach (var circuit in topology.Circuits ?? [])
        {
            foreach (var economizer in circuit.Economizers.Where(item => item.Type != "None"))
            {
                if (economizer.Type == "FlashTank")
                {
                    // Like the condenser valves, numbering follows the full list, so skipped
                    // disabled valves leave gaps in the role names.
                    var valves = economizer.FlashTank.EvaporatorFeedValveGroup?.Valves ?? [];
                    for (var valveIndex = 0; valveIndex < valves.Count; valveIndex++)
                    {
                        if (!valves[valveIndex].Enabled)
                        {
                            continue;
                        }
                        AddBinding(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, $"EvaporatorFeedValveCommand{valveIndex + 1}"),
                            "Input", valves[valveIndex].CommandPointId, SystemPointDataType.FloatingPoint, "Ratio");
                        if (!string.IsNullOrWhiteSpace(valves[valveIndex].PositionFeedbackPointId))
                        {
                            AddBinding(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, $"EvaporatorFeedValvePositionFeedback{valveIndex + 1}"),
                                "Input", valves[valveIndex].PositionFeedbackPointId!, SystemPointDataType.FloatingPoint, "Ratio");
                        }
                    }
                    if (economizer.HasSolenoidValve)
                    {
                        AddBinding(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, "SolenoidCommand"), "Input",
                            economizer.FlashTank.SolenoidCommandPointId, SystemPointDataType.Boolean, "Boolean");
                    }
                    // A flash tank always publishes its level; its pressure and temperature
                    // outputs depend on their publish flags.
                    AddBinding(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, "Level"), "Output",
                        economizer.FlashTank.LevelOutputPointId, SystemPointDataType.FloatingPoint, "Ratio");
                    if (economizer.FlashTank.PublishPressureOutput)
                    {
                        // The pressure dimension depends on which point receives the value; see
                        // PressureOutputDimension.
                        AddBinding(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, "Pressure"), "Output",
                            economizer.FlashTank.PressureOutputPointId, SystemPointDataType.FloatingPoint, PressureOutputDimension(economizer.FlashTank.PressureOutputPointId));
                    }
                    if (economizer.FlashTank.PublishTemperatureOutput)
                    {
                        AddBinding(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, "Temperature"), "Output",
                            economizer.FlashTank.TemperatureOutputPointId, SystemPointDataType.FloatingPoint, "Temperature");
                    }
                }
            }
        }
        foreach (var compressor in topology.Compressors)
        {
            // Direct liquid valves count only when the main liquid path goes straight from
            // condenser to evaporator. Numbering runs over the array EnabledValves returns, not
            // the original group.
            var directValves = compressor.MainLiquidPath == "DirectCondenserToEvaporator"
                ? EnabledValves(compressor.DirectLiquidValveGroup).ToArray()
                : [];
            for (var valveIndex = 0; valveIndex < directValves.Length; valveIndex++)
            {
                AddBinding(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, $"DirectValveCommand{valveIndex + 1}"),
                    "Input", directValves[valveIndex].CommandPointId, SystemPointDataType.FloatingPoint, "Ratio");
                if (!string.IsNullOrWhiteSpace(directValves[valveIndex].PositionFeedbackPointId))
                {
                    AddBinding(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, $"DirectValvePositionFeedback{valveIndex + 1}"),
                        "Input", directValves[valveIndex].PositionFeedbackPointId!, SystemPointDataType.FloatingPoint, "Ratio");
                }
            }
            // A missing interstage connection uses a default definition, and its Source decides
            // whether any interstage roles appear.
            var interstage = compressor.InterstageConnection ?? new ProjectCompressorInterstageConnectionDefinition();
            // A Source of "NotUsed" gives no interstage valve roles, even if a valve group is
            // configured.
            var valveRows = interstage.Source != "NotUsed"
                ? EnabledValves(interstage.ModulatingValveGroup).ToArray()
                : [];
            for (var valveIndex = 0; valveIndex < valveRows.Length; valveIndex++)
            {
                AddBinding(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, $"InterstageValveCommand{valveIndex + 1}"),
                    "Input", valveRows[valveIndex].CommandPointId, SystemPointDataType.FloatingPoint, "Ratio");
                if (!string.IsNullOrWhiteSpace(valveRows[valveIndex].PositionFeedbackPointId))
                {
                    AddBinding(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, $"InterstageValvePositionFeedback{valveIndex + 1}"),
                        "Input", valveRows[valveIndex].PositionFeedbackPointId!, SystemPointDataType.FloatingPoint, "Ratio");
                }
            }
            // The solenoid, temperature source and pressure source roles share the same "NotUsed"
            // gate as the interstage valves.
            if (interstage.Source != "NotUsed")
            {
                if (interstage.HasSolenoidValve)
                {
                    AddBinding(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, "InterstageSolenoidCommand"),
                        "Input", interstage.SolenoidCommandPointId, SystemPointDataType.Boolean, "Boolean");
                }
                if (!string.IsNullOrWhiteSpace(interstage.TemperatureSourcePointId))
                {
                    AddBinding(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, "InterstageTemperatureSource"),
                        "Input", interstage.TemperatureSourcePointId, SystemPointDataType.FloatingPoint, "Temperature");
                }
                if (!string.IsNullOrWhiteSpace(interstage.PressureSourcePointId))
                {
                    AddBinding(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, "InterstagePressureSource"),
                        "Input", interstage.PressureSourcePointId, SystemPointDataType.FloatingPoint, "Pressure");
                }
            }
            // A staging valve adds its command role only when it exists and is enabled.
            if (compressor.StagingValve is { Enabled: true } stagingValve)
            {
                AddBinding(PlantIoRoles.CompressorStagingValve(compressor.Number, "Command"),
                    "Input", stagingValve.CommandPointId, SystemPointDataType.FloatingPoint, "Ratio");
            }
        }
        // Only enabled towers contribute. The capacity command is always bound, while the enable
        // command and wet-bulb input need their point ids.
        foreach (var tower in (topology.CoolingTowers ?? []).Where(item => item.Enabled))
        {
            if (!string.IsNullOrWhiteSpace(tower.EnableCommandPointId))
            {
                AddBinding(PlantIoRoles.CoolingTower(tower.Number, "EnableCommand"), "Input", tower.EnableCommandPointId,
                    SystemPointDataType.Boolean, "Boolean");
            }
            AddBinding(PlantIoRoles.CoolingTower(tower.Number, "CapacityCommand"), "Input", tower.CapacityCommandPointId,
                SystemPointDataType.FloatingPoint, "Ratio");
            if (!string.IsNullOrWhiteSpace(tower.WetBulbTemperaturePointId))
            {
                AddBinding(PlantIoRoles.CoolingTower(tower.Number, "WetBulbTemperature"), "Input",
                    tower.WetBulbTemperaturePointId, SystemPointDataType.FloatingPoint, "Temperature");
            }
            // A bypass valve that is missing or disabled adds no roles, and its feedback role also
            // needs a feedback id.
            if (tower.BypassValve?.Enabled == true)
            {
                AddBinding(PlantIoRoles.CoolingTower(tower.Number, "BypassCommand"),
                    "Input", tower.BypassValve.CommandPointId, SystemPointDataType.FloatingPoint, "Ratio");
                if (!string.IsNullOrWhiteSpace(tower.BypassValve.PositionFeedbackPointId))
                {
                    AddBinding(PlantIoRoles.CoolingTower(tower.Number, "BypassPositionFeedback"), "Input",
                        tower.BypassValve.PositionFeedbackPointId!, SystemPointDataType.FloatingPoint, "Ratio");
                }
            }
        }
        foreach (var circuit in topology.Circuits)
        {
            // A circuit with no relief settings, or with type "NotUsed", adds no relief roles.
            var relief = circuit.PressureRatioRelief;
            if (relief is null || relief.Type == "NotUsed")
            {
                continue;
            }
            // An external command input appears only for command modes that take an external
            // command.
            if (PlantPressureReliefCommandModes.UsesExternal(relief.CommandMode))
            {
                AddBinding(PlantIoRoles.PressureRelief(circuit.Number, "ExternalCommand"), "Input",
                    relief.ExternalCommandPointId, SystemPointDataType.FloatingPoint, "Ratio");
            }
            if (!string.IsNullOrWhiteSpace(relief.CommandOutputPointId))
            {
                // Publishing the relief command is an output role and is added only when a target
                // point id is set.
                AddBinding(PlantIoRoles.PressureRelief(circuit.Number, "CommandPublication"), "Output",
                    relief.CommandOutputPointId, SystemPointDataType.FloatingPoint, "Ratio");
            }
            if (!string.IsNullOrWhiteSpace(relief.PositionFeedbackPointId))
            {
                AddBinding(PlantIoRoles.PressureRelief(circuit.Number, "PositionFeedback"), "Input",
                    relief.PositionFeedbackPointId, SystemPointDataType.FloatingPoint, "Ratio");
            }
        }
        foreach (var compressor in topology.Compressors)
        {
            // Only compressors with an assigned heat exchanger contribute heat-exchanger
            // economizer roles.
            if (!TryGetAssignedHeatExchanger(topology, compressor, out var assignedHeatExchanger))
            {
                continue;
            }
            // Missing attachment or settings objects fall back to defaults, so later checks read
            // default values rather than nulls.
            var attachment = compressor.HeatExchangerEconomizer ?? new ProjectCompressorHeatExchangerEconomizerDefinition();
            var settings = attachment.Settings ?? new ProjectHeatExchangerEconomizerSettings();
            if (!string.IsNullOrWhiteSpace(settings.StepperCommandPointId))
            {
                AddBinding(PlantIoRoles.CompressorEconomizer(compressor.Number, "StepperCommand"), "Input",
                    settings.StepperCommandPointId, SystemPointDataType.FloatingPoint, "Ratio");
            }
            if (attachment.HasSolenoidValve)
            {
                AddBinding(PlantIoRoles.CompressorEconomizer(compressor.Number, "SolenoidCommand"), "Input",
                    settings.SolenoidCommandPointId, SystemPointDataType.Boolean, "Boolean");
            }
            // Either publish flag adds both discharge sources, with ids built from the
            // compressor's device id. For example, device "C1" gives "C1/points/DischargePressure"
            // and "C1/points/DischargeTemperature".
            if (settings.PublishPressureOutput || settings.PublishTemperatureOutput)
            {
                AddBinding(PlantIoRoles.CompressorEconomizer(compressor.Number, "DischargePressureSource"), "Input",
                    compressor.StableDeviceId + "/points/DischargePressure", SystemPointDataType.FloatingPoint, "Pressure");
                AddBinding(PlantIoRoles.CompressorEconomizer(compressor.Number, "DischargeTemperatureSource"), "Input",
                    compressor.StableDeviceId + "/points/DischargeTemperature", SystemPointDataType.FloatingPoint, "Temperature");
            }
            // The settings decide, given the compressor's device id, whether the interstage
            // pressure is written out; the dimension follows the target point.
            if (settings.WritesPressureOutput(compressor.StableDeviceId))
            {
                AddBinding(PlantIoRoles.CompressorEconomizer(compressor.Number, "InterstagePressure"), "Output",
                    settings.PressureOutputPointId, SystemPointDataType.FloatingPoint, PressureOutputDimension(settings.PressureOutputPointId));
            }
            if (settings.WritesTemperatureOutput(compressor.StableDeviceId))
            {
                AddBinding(PlantIoRoles.CompressorEconomizer(compressor.Number, "InterstageTemperature"), "Output",
                    settings.TemperatureOutputPointId, SystemPointDataType.FloatingPoint, "Temperature");
            }
        }
        // The caller gets a read-only wrapper around the list built above.
        return bindings.AsReadOnly();
    }

    /// <summary>
    /// Gives "Pressure" when the point ends with SparePressure or DischargePressure, and "Ratio"
    /// otherwise, null included. For example, "C2/points/SparePressure" gives "Pressure", while
    /// "C2/points/AnalogOutput1" gives "Ratio".
    /// </summary>
    private static string PressureOutputDimension(string? pointId) =>
        pointId?.EndsWith("/points/SparePressure", StringComparison.Ordinal) == true ||
        pointId?.EndsWith("/points/DischargePressure", StringComparison.Ordinal) == true
            ? "Pressure" : "Ratio";
}
