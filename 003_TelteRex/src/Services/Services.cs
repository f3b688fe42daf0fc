/*
 * Builds a test plant project in which one or two identical water modules are fed by a detached
 * fixture module of constant signals. CreateModuleTemplate gives each water side a WaterStream
 * block node with numeric ports and an inlet/outlet water port pair. Create instantiates that
 * template per module and adds the boundary module with supply temperature, mass flow and heat
 * constants. For each side it chains water in series from the boundary supply through the modules,
 * then wires each heat constant to its module. ConnectWater returns a project that replaces the
 * local one, so the boundary is re-read from it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Describes a valve by module, node and inlet name, with its open and stuck input signal names
/// plus travel time, open threshold and initial position.
/// </summary>
public sealed record ModularWaterValveDefinition(
    string ModuleId,
    string NodeId,
    string InletName,
    string DisplayPath,
    string OpenInput,
    string StuckInput,
    double TravelSeconds,
    double OpenThreshold,
    double InitialPosition);

/// <summary>Generic water-in/water-out module plus prescribed boundary fixtures.</summary>
public static class ModularWaterExampleFactory
{
    /// <summary>
    /// Stamped on the boundary module as its TemplateId so it is marked as a fixture rather than a
    /// template instance.
    /// </summary>
    public const string BoundaryTemplateId = "builtin:prescribed-water-boundaries";

    /// <summary>
    /// Returns a new template on each call, so callers may mutate it freely.
    /// </summary>
    public static ProjectPlantModuleTemplate CreateModuleTemplate()
    {
        var template = new ProjectPlantModuleTemplate
        {
            Id = "builtin:two-sided-water-segment",
            DisplayName = "Water module",
            ModuleType = "WaterSystem"
        };
        // The side name serves as both the node Id and the port prefix, so side Evaporator yields
        // node "Evaporator" and ports such as "EvaporatorFlow".
        foreach (ModuleWaterSide side in Enum.GetValues<ModuleWaterSide>())
        {
            var prefix = side.ToString();
            template.Graph.Nodes.Add(
                new VisualGraphNode
                {
                    Id = prefix,
                    Kind = VisualGraphNodeKind.Block,
                    BlockType = "WaterStream",
                    DisplayName = prefix + " water energy balance"
                });
            AddPort("EnteringTemperature", "EnteringTemperature", "Temperature", true);
            AddPort("Flow", "Flow", "MassFlow", true);
            AddPort("HeatToWater", "HeatToWater", "Power", true);
            AddPort("EnteringTemperature", "EnteringTemperature", "Temperature", false);
            AddPort("LeavingTemperature", "LeavingTemperature", "Temperature", false);
            // The public name Flow maps here to the node's MassFlow port, while the input Flow
            // maps to the node's Flow port.
            AddPort("Flow", "MassFlow", "MassFlow", false);
            AddPort("TransferredHeat", "TransferredHeat", "Power", false);
            // The inlet binds to the input ports by their public names and names the outlet as the
            // water port that follows it in series.
            template.WaterPorts.Add(
                new ProjectModuleWaterPort
                {
                    Name = $"{prefix}Inlet",
                    Side = side,
                    TemperaturePort = $"{prefix}EnteringTemperature",
                    MassFlowPort = $"{prefix}Flow",
                    SeriesOutletPort = $"{prefix}Outlet"
                });
            // The outlet is optional and reuses the Flow name, so it reports the entering mass
            // flow.
            template.WaterPorts.Add(
                new ProjectModuleWaterPort
                {
                    Name = $"{prefix}Outlet",
                    Side = side,
                    Direction = "Output",
                    IsRequired = false,
                    TemperaturePort = $"{prefix}LeavingTemperature",
                    MassFlowPort = $"{prefix}Flow"
                });

            // Declared inside the loop, so it captures the current prefix; IsRequired and
            // Direction both follow the input flag.
            void AddPort(string publicName, string nodePort, string dimension, bool input) =>
                template.Ports.Add(
                    new ProjectPlantModulePortDefinition
                    {
                        Name = prefix + publicName,
                        DisplayName = prefix + " " + publicName,
                        IsAuthored = true,
                        IsRequired = input,
                        Direction = input ? "Input" : "Output",
                        NodeId = prefix,
                        NodePort = nodePort,
                        SignalType = "Number",
                        Dimension = dimension
                    });
        }
        return template;
    }

    public static ProjectPlantProgramDefinition Create(int moduleCount, bool reverseCondenser = false)
    {
        // Only one or two modules are supported; any other count throws before anything is built.
        if (moduleCount is not (1 or 2))
        {
            throw new ArgumentOutOfRangeException(nameof(moduleCount));
        }
        var projectService = new PlantProgramService(new SystemPointRegistry(), new ReusableBlockLibrary());
        var template = CreateModuleTemplate();
        var project = new ProjectPlantProgramDefinition
        {
            Name = $"{moduleCount}-module prescribed-flow water test",
            Description =
                "Once-through water paths with explicit inlet temperatures, mass flows and signed " +
                "heat fixtures. Water cp = 4.186 kJ/kg/K. No compressor, pump, pressure, storage or tower dynamics."
        };
        // Instance ids are "module-1" and "module-2"; later connections rebuild these strings and
        // must match them.
        for (int index = 1; index <= moduleCount; index++)
        {
            project.Modules.Add(
                projectService.CreateInstance(template, "module-" + index, "Module " + index));
        }
        var boundary = new ProjectPlantModuleDefinition
        {
            InstanceId = "water-boundaries",
            NodeNamespace = "water-boundaries",
            DisplayName = "Prescribed water boundaries",
            ModuleType = "SignalFixture",
            TemplateId = BoundaryTemplateId,
            ManagementMode = "Detached"
        };
        // Adds a constant node "boundary/<name>" and an output port exposing its Value; it
        // captures the boundary variable, so it writes to whatever instance that variable holds at
        // call time.
        void Constant(string name, double value, string unit, string dimension)
        {
            string nodeId = "boundary/" + name;
            boundary.Graph.Nodes.Add(
                new VisualGraphNode
                {
                    Id = nodeId,
                    ModuleId = boundary.InstanceId,
                    Kind = VisualGraphNodeKind.Constant,
                    DisplayName = name,
                    UnitId = unit,
                    Value = value
                });
            boundary.Ports.Add(
                new ProjectPlantModulePortDefinition
                {
                    Name = name,
                    IsAuthored = true,
                    Direction = "Output",
                    NodeId = nodeId,
                    NodePort = "Value",
                    SignalType = "Number",
                    Dimension = dimension
                });
        }
        // The boundary is added before any water connection so ConnectWater can resolve its Supply
        // ports.
        project.Modules.Add(boundary);
        foreach (ModuleWaterSide side in Enum.GetValues<ModuleWaterSide>())
        {
            var prefix = side.ToString();
            // Evaporator supply is 13 degC at 20 kg/s; every other side gets 28 degC at 25 kg/s.
            Constant(prefix + "SupplyTemperature", side == ModuleWaterSide.Evaporator ? 13 : 28, "degC", "Temperature");
            Constant(prefix + "MassFlow", side == ModuleWaterSide.Evaporator ? 20 : 25, "kg_s", "MassFlow");
            boundary.WaterPorts.Add(
                new ProjectModuleWaterPort
                {
                    Name = prefix + "Supply",
                    Side = side,
                    Direction = "Output",
                    IsRequired = false,
                    TemperaturePort = prefix + "SupplyTemperature",
                    MassFlowPort = prefix + "MassFlow"
                });
            // Series order is ascending; with two modules and reverseCondenser set, condenser
            // water runs supply, then module-2, then module-1.
            var order = Enumerable.Range(1, moduleCount).ToArray();
            if (side == ModuleWaterSide.Condenser && reverseCondenser)
            {
                Array.Reverse(order);
            }
            var upstream = new ModuleWaterPortReference(boundary.InstanceId, prefix + "Supply");
            // Each link feeds the current upstream port into a module's inlet, then that module's
            // outlet becomes upstream, e.g. link "Evaporator-to-1", then "Evaporator-to-2".
            foreach (var index in order)
            {
                project = projectService.ConnectWater(
                    project,
                    prefix + "-to-" + index,
                    upstream,
                    new ModuleWaterPortReference("module-" + index, prefix + "Inlet"));
                upstream = new ModuleWaterPortReference("module-" + index, prefix + "Outlet");
            }
            // Re-reads the boundary from the returned project so later Constant calls and fixture
            // links target the instance that the project holds.
            boundary = project.Modules.Single(module => module.InstanceId == "water-boundaries");
            for (int index = 1; index <= moduleCount; index++)
            {
                var heatName = $"Module{index}{prefix}HeatToWater";
                // The heat scales with the module index: module 2 gets -200 kW on the evaporator
                // side and 250 kW on the condenser side.
                Constant(heatName, index * (side == ModuleWaterSide.Evaporator ? -100 : 125), "kW", "Power");
                // Heat is a plain signal link, e.g. "fixture-Module1EvaporatorHeatToWater", added
                // directly and not through ConnectWater.
                project.Connections.Add(
                    new ProjectPlantModuleConnectionDefinition
                    {
                        LinkId = "fixture-" + heatName,
                        SourceModuleId = boundary.InstanceId,
                        SourcePort = heatName,
                        TargetModuleId = "module-" + index,
                        TargetPort = prefix + "HeatToWater"
                    });
            }
        }
        return project;
    }
}
