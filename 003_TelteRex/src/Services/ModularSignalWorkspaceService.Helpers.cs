/*
 * Builds parts of a modular chiller plant program: Modbus TCP server channels with per-target
 * endpoint assignments, visible commissioning fixtures for input points, local test stimuli, plant
 * descriptions, water storage settings, and water and signal connections. The channel helper gets
 * a port set shared by its callers, so each new channel takes a port not already used. The fixture
 * helper rewrites input roles before it reads I/O sources and then adds one constant, output and
 * link per point. The remaining small predicates match graph nodes, module ports and connections
 * by id, direction and block type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;
using System.IO.Ports;

namespace TelteRex.Services;
public sealed partial class ModularSignalWorkspaceService
{
    /// <summary>
    /// Adds one server channel for the given targets and one assignment per target, keeping unit
    /// ids within the Modbus range of 1 to 247.
    /// </summary>
    static void AddEndpointChannel(ProjectPlantProgramDefinition program, ProjectPlantModuleDefinition module, HashSet<int> usedPorts, IEnumerable<ProjectModuleEndpointAssignment> previous, ProjectDeviceDefinition[] devices, int moduleIndex, ModularEndpointTargetKind kind, string[] targets, string stem, string label, int port)
    {
        // With no targets, no channel is added and no port is taken.
        if (targets.Length == 0) return;
        if (targets.Length > 247) throw new ArgumentException(module.DisplayName + ": split more than 247 " + label + " devices across additional channels.");
        while (!usedPorts.Add(port)) port++;
        // The first module uses the bare stem as its channel id. Later modules prefix their
        // instance id so the ids stay distinct.
        string channelId = moduleIndex == 0 ? stem : module.InstanceId + "-" + stem;
        program.Communication.Channels.Add(new ProjectProtocolChannelDefinition
        {
            Id = channelId,
            DisplayName = module.DisplayName + " · " + label,
            Protocol = ProtocolKind.ModbusTcp,
            Mode = ProtocolChannelMode.Server,
            TransportSettings = new ModularNativeChannelSettings(ProtocolKind.ModbusTcp, "192.168.2.1", port, "COM13", 19200, Parity.None, StopBits.One, ModularNativeTemperatureCurve.KiltechCurve0).ToSettings(),
        });
        for (int i = 0; i < targets.Length; i++)
        {
            string target = targets[i];
            // An earlier assignment for the same kind and target keeps its unit id across
            // rebuilds.
            var existing = previous.FirstOrDefault(e => e.TargetKind == kind && e.TargetId == target);
            // Yields the 1-based position of the target among the I/O instances or the devices.
            // For example, a target at index 2 gives position 3.
            int position = kind == ModularEndpointTargetKind.Io
                ? program.IoInstances.FindIndex(io => io.Id == target) + 1
                : Array.FindIndex(devices, d => d.StableId == target) + 1;
            // The unit id comes from the earlier assignment if there is one, otherwise from the
            // position when it is at most 247, otherwise from the target's 1-based order in this
            // channel.
            program.Communication.Assignments.Add(new ProjectModuleEndpointAssignment { Id = channelId + "-" + (i + 1), ChannelId = channelId, TargetKind = kind, TargetId = target, UnitId = existing?.UnitId ?? (position <= 247 ? position : i + 1) });
        }
    }
    void AddCommissioningFixtures(ProjectPlantProgramDefinition program)
    {
        // Materialized before the roles change. Otherwise the filter would drop these points once
        // they become model feedback, and the second loop would find nothing.
        var inputs = program.IoInstances.SelectMany(io => io.Points.Where(p => (p.Type == "AI" || p.Type == "DI" || p.Type == "TI") && p.Role != ProjectIoPointRole.ModelFeedback).Select(point => (io, point))).ToArray();
        foreach (var (_, point) in inputs)
        {
            point.Role = ProjectIoPointRole.ModelFeedback;
            // Clears the writer and sets a unit that matches the point type before the sources are
            // read.
            point.ObservationWriterId = "";
            point.UnitId = point.Type == "DI" ? "boolean" : point.Type == "TI" ? "degC" : "percent";
        }
        // The lookup below throws if any rewritten point has no source with the same reference.
        var sources = _builder.GetIoSources(program, null, null).ToDictionary(source => source.Reference);
        foreach (var (io, point) in inputs)
        {
            // `Single` throws unless exactly one module owns the I/O instance.
            var module = program.Modules.Single(m => m.InstanceId == io.OwnerModuleId);
            var reference = new ProjectIoPointReference(io.Id, point.Type, point.Index);
            var source = sources[reference];
            string id = PlantProgramService.ScopedIdentity(module.InstanceId, "commissioning", $"{io.Id}/{point.Type}-{point.Index}");
            // TI gets 25 and AI gets 50. DI 11 to 14 get 1 only when the raw function starts with
            // "!". DI 4, 6, 7 and 9 get 1, and every other DI gets 0.
            int value = point.Type == "TI" ? 25
                : point.Type == "AI" ? 50
                : point.Index is >= 11 and <= 14 ? (source.RawFunction.StartsWith("!", StringComparison.Ordinal) ? 1 : 0)
                : point.Index is 4 or 6 or 7 or 9 ? 1 : 0;
            string name = $"{io.DisplayName} / {point.Type}-{point.Index} / {source.RawFunction}";
            // The constant carries the point's unit. The output node below binds the I/O point and
            // its system point id, and the link joins their Value ports.
            module.Graph.Nodes.Add(new VisualGraphNode { Id = id, ModuleId = module.InstanceId, Kind = VisualGraphNodeKind.Constant, UnitId = point.UnitId, Value = value, DisplayName = name + " commissioning fixture" });
            module.Graph.Nodes.Add(new VisualGraphNode { Id = id + "/output", ModuleId = module.InstanceId, Kind = VisualGraphNodeKind.Output, IoPoint = reference, SystemPointId = source.Point.Id.Value, DisplayName = name });
            module.Graph.Links.Add(new VisualGraphLink { Id = id + "/link", SourceNodeId = id, SourcePort = "Value", TargetNodeId = id + "/output", TargetPort = "Value" });
        }
    }
    /// <summary>
    /// Builds the description from fixed text. The sentence about water loops is included only when
    /// there are exactly two modules.
    /// </summary>
    static void DescribeChillerPlant(ProjectPlantProgramDefinition program, int moduleCount)
    {
        program.Description = string.Concat(
            $"{moduleCount} chiller(s), two VTX1600 behaviors at 200 kW rated cooling each and one Kiltech I/O per chiller. ",
            moduleCount == 2 ? "Both water loops flow from Chiller 1 to Chiller 2. The tower receives Chiller 2 condenser outlet water. " : "",
            "Each chiller's own DO1 drives its two compressor interlocks. Chiller 1 / kiltech-1 / DO2 and DO3 command the shared evaporator and condenser pumps; DO12 and AO1/AO2 command the shared tower. Each chiller has independent DI2/DI3 water proof and TI1–TI4 temperatures. Water flow does not enable compressors. Each water segment contains 500 kg; the condenser recirculates through a 2000 kg basin. Evaporator entering water is a fixed 12 °C load boundary. Unconnected sensors and protection contacts are visible commissioning fixtures. External control owns enable, demand and protection; local scenario is an explicit test stimulus.");
    }
    static ProjectLocalIoStimulus CreateLocalStimulus(ProjectIoInstanceDefinition io, ProjectIoPointDefinition point)
    {
        var reference = new ProjectIoPointReference(io.Id, point.Type, point.Index);
        double value;
        // The AO value is 60 only for AO1 on kiltech-1; every other AO is 0.
        if (point.Type == "AO") value = io.Id == "kiltech-1" && point.Index == 1 ? 60d : 0d;
        else value = point.Index == 1 || io.Id == "kiltech-1" && point.Index is 2 or 3 or 12 ? 1d : 0d;
        return new ProjectLocalIoStimulus(reference, value);
    }
    /// <summary>
    /// The flag is true only for WaterInventory blocks. A parameter that is missing reads as 0.
    /// </summary>
    static ModularWaterInventoryDefinition ToWaterInventory(ProjectPlantModuleDefinition module, VisualGraphNode node) =>
        new(module.InstanceId, node.Id, $"{module.DisplayName} [{module.InstanceId}] / {node.DisplayName}", node.BlockType == "WaterInventory", node.Parameters.GetValueOrDefault("WaterMassKg"), node.Parameters.GetValueOrDefault("InitialTemperatureC"));
    static bool IsWaterSegment(VisualGraphNode node, string nodeId) =>
        node.Id == nodeId && node.Kind == VisualGraphNodeKind.Block && (node.BlockType == "WaterStream" || node.BlockType == "WaterInventory");
    /// <summary>
    /// Turns one existing water segment into a storage inventory with the given mass and initial
    /// temperature, then replaces the program description.
    /// </summary>
    static void ConfigureWaterStorage(ProjectPlantProgramDefinition program, string nodeId, double mass, double initial)
    {
        var parameters = new Dictionary<string, double> { ["WaterMassKg"] = mass, ["InitialTemperatureC"] = initial };
        // Validated before any change, so invalid input leaves the graph untouched.
        if (!ModularWaterInventoryParameters.Valid(parameters)) throw new ArgumentException("Specify a finite positive water mass and finite initial temperature.");
        // Searches across all modules and throws unless exactly one stream or inventory block has
        // this id.
        var segment = program.Modules.SelectMany(module => module.Graph.Nodes).Single(candidate => IsWaterSegment(candidate, nodeId));
        segment.BlockType = "WaterInventory";
        segment.Parameters = parameters;
        program.Description = "Modular water project with configured water storage. Review each segment's thermal model on Water storage. Pressure/resistance, phase change, ambient losses are not modeled; condenser circulation is configured separately; physical channels remain inactive.";
    }
    /// <summary>
    /// The connection id is the given id plus "/" plus the suffix.
    /// </summary>
    static void AddWaterConnection(ProjectPlantProgramDefinition program, string id, string suffix, ModuleWaterPortReference from, ModuleWaterPortReference to) =>
        program.WaterConnections.Add(new ProjectModuleWaterConnection { Id = id + "/" + suffix, Source = from, Target = to });
    /// <summary>
    /// Ports added here are marked as authored. The direction string is "Input" or "Output", and
    /// the other predicates compare against those same strings.
    /// </summary>
    static void AddSignalPort(ProjectPlantModuleDefinition module, string nodeId, string name, string nodePort, bool input, bool required, string type, string dimension) =>
        module.Ports.Add(new ProjectPlantModulePortDefinition { Name = name, NodeId = nodeId, NodePort = nodePort, IsAuthored = true, IsRequired = required, SignalType = type, Dimension = dimension, Direction = input ? "Input" : "Output" });
    /// <summary>
    /// With no water port, the name is compared with null.
    /// </summary>
    static bool IsTemperatureOutput(ProjectPlantModulePortDefinition port, ProjectModuleWaterPort? water) =>
        port.Direction == "Output" && port.Name == water?.TemperaturePort;
    /// <summary>
    /// Only cooling towers and water junctions count as flow sources.
    /// </summary>
    static bool IsFlowSource(VisualGraphNode node, string nodeId) =>
        node.Id == nodeId && (node.BlockType == "WaterCoolingTower" || PlantProgramService.IsWaterJunction(node));
    /// <summary>
    /// The outlet must be on the inlet's side, and the module must expose a matching output signal
    /// bound to the flow node's MassFlow port.
    /// </summary>
    static bool IsMatchingOutlet(ProjectPlantModuleDefinition module, ProjectModuleWaterPort inlet, ProjectModuleWaterPort port, string flowNodeId) =>
        port.Side == inlet.Side && port.Direction == "Output" && module.Ports.Any(signal => signal.Name == port.MassFlowPort && signal.Direction == port.Direction && signal.NodeId == flowNodeId && signal.NodePort == "MassFlow");
    /// <summary>
    /// True when the connection targets this module through an input alias bound to the same node
    /// and node port as the given port.
    /// </summary>
    static bool TargetsInputAlias(ProjectPlantModuleConnectionDefinition connection, string moduleId, ProjectPlantModuleDefinition module, ProjectPlantModulePortDefinition port) =>
        connection.TargetModuleId == moduleId && module.Ports.Any(alias => alias.Direction == "Input" && alias.Name == connection.TargetPort && alias.NodeId == port.NodeId && alias.NodePort == port.NodePort);
    static bool IsBooleanFixtureConstant(VisualGraphNode node, ProjectPlantModulePortDefinition source) =>
        node.Id == source.NodeId && node.Kind == VisualGraphNodeKind.Constant && node.UnitId == "boolean";
    /// <summary>
    /// Needs both the fixture id and the tower fixture template to match.
    /// </summary>
    static bool IsTowerFixture(ProjectPlantModuleDefinition module, string fixtureId) =>
        module.InstanceId == fixtureId && module.TemplateId == TowerFixtureTemplate;
}
