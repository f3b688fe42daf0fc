/*
 * Connects a Boolean test constant to a module input through one shared detached fixture module,
 * and removes such fixture links again. It also records run signals and builds a fallback water
 * loop. SetValveFixtureCore first calls ClearValveInput, which throws on any incoming link that is
 * not this input's own fixture link. It then creates the fixture module if needed and adds a
 * constant node, an output port and a connection that all share one scoped id. The X helpers take
 * a RunSignalScope by ref; each write describes the signal, adds a sample and logs a quality
 * transition at the scope's time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;
using PidLab.Core;

namespace TelteRex.Services;

public sealed partial class ModularSignalWorkspaceService
{
    /// <summary>
    /// Fixed input names, wrapped read-only so callers cannot replace entries.
    /// </summary>
    public static IReadOnlyList<string> CoolingTowerInputs { get; } = Array.AsReadOnly(new[] { "Enabled", "FanSpeed", "Bypass", "WetBulb" });

    /// Adds a declared drawing test fixture as another provider for a detached
    /// Boolean valve enable, never for already owned input evidence.
    private static void SetValveFixtureCore(ProjectPlantProgramDefinition program, string moduleId, string input, bool value)
    {
        // Clearing first removes any earlier fixture link for this input, and throws before
        // anything is added if the input has a non-fixture provider.
        ClearValveInput(program, moduleId, input);
        // SingleOrDefault throws if more than one module uses the fixture template, so at most one
        // fixture module is expected.
        var fixture = program.Modules.SingleOrDefault(module => module.TemplateId == ValveFixtureTemplate);
        if (fixture is null)
        {
            // Another module already holding the fixture id blocks creation instead of producing
            // two modules with the same instance id.
            if (program.Modules.Any(module => module.InstanceId == "water-valve-fixtures")) throw new InvalidOperationException("Valve fixture identity is already used.");
            fixture = new ProjectPlantModuleDefinition
            {
                InstanceId = "water-valve-fixtures",
                NodeNamespace = "water-valve-fixtures",
                DisplayName = "Valve test commands",
                TemplateId = ValveFixtureTemplate,
                ModuleType = "SignalFixture",
                ManagementMode = "Detached"
            };
            program.Modules.Add(fixture);
        }
        // One scoped id names the node, the port and the link, which is how ClearValveInput later
        // recognises a fixture link as its own.
        var id = PlantProgramService.ScopedIdentity(moduleId, "valve-fixture", input);
        if (program.Modules.Any(module => module.Graph.Nodes.Any(node => node.Id == id)) || program.Connections.Any(connection => connection.LinkId == id))
        {
            throw new InvalidOperationException("Valve fixture node/link identity is already used.");
        }
        // The constant stores true as 1 and false as 0.
        fixture.Graph.Nodes.Add(new VisualGraphNode
        {
            Id = id,
            ModuleId = fixture.InstanceId,
            Kind = VisualGraphNodeKind.Constant,
            UnitId = "boolean",
            Value = value ? 1 : 0,
            DisplayName = moduleId + " / " + input + " test fixture"
        });
        fixture.Ports.Add(new ProjectPlantModulePortDefinition
        {
            Name = id,
            IsAuthored = true,
            Direction = "Output",
            NodeId = id,
            NodePort = "Value",
            SignalType = "Boolean",
            Dimension = "Boolean"
        });
        program.Connections.Add(new ProjectPlantModuleConnectionDefinition
        {
            LinkId = id,
            SourceModuleId = fixture.InstanceId,
            SourcePort = id,
            TargetModuleId = moduleId,
            TargetPort = input
        });
    }

    /// <summary>
    /// Single throws if the module or its input port is missing or appears more than once.
    /// </summary>
    private static void ClearValveInput(ProjectPlantProgramDefinition program, string moduleId, string input)
    {
        var module = program.Modules.Single(candidate => candidate.InstanceId == moduleId);
        var port = module.Ports.Single(candidate => candidate.Direction == "Input" && candidate.Name == input);
        // ToArray takes a snapshot, because matching connections are removed from the same list
        // inside the loop.
        foreach (var connection in program.Connections
            .Where(link => link.TargetModuleId == moduleId && link.TargetPort == input).ToArray())
        {
            var fixture = program.Modules.Single(candidate => candidate.InstanceId == connection.SourceModuleId);
            var source = fixture.Ports.Single(candidate => candidate.Name == connection.SourcePort);
            // A link counts as a fixture link only if its source uses the fixture template, its
            // link id equals the scoped id for this input, and its source port names a node in the
            // fixture graph.
            if (fixture.TemplateId != ValveFixtureTemplate
                || connection.LinkId != PlantProgramService.ScopedIdentity(moduleId, "valve-fixture", input)
                || !fixture.Graph.Nodes.Any(node => node.Id == source.Name))
            {
                throw new InvalidOperationException("This valve input has authored module logic. Disconnect it explicitly on Connections before choosing another provider.");
            }
            program.Connections.Remove(connection);
            // A source port that still feeds another link keeps its port and node.
            if (program.Connections.Any(link => link.SourceModuleId == fixture.InstanceId && link.SourcePort == source.Name)) continue;
            fixture.Ports.Remove(source);
            // The removed port's own constant node goes with it when the fixture has no graph links.
            if (!fixture.Graph.Links.Any()) fixture.Graph.Nodes.RemoveAll(node => node.Id == source.NodeId);
            // All nodes are dropped only when the fixture has no ports and no graph links left, so a
            // fixture still wired elsewhere keeps its other constants.
            if (!fixture.Ports.Any() && !fixture.Graph.Links.Any()) fixture.Graph.Nodes.RemoveAll(node => node.ModuleId == fixture.InstanceId);
        }
        // DisconnectInputCore runs only after every incoming link has passed the fixture check and
        // been removed.
        DisconnectInputCore(program, moduleId, input);
    }

    /// <summary>
    /// Enums are written as their names rather than numbers, and output is indented.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// Passed by ref, so every helper in one call chain adds to the same recorder and sample list
    /// and uses the same time.
    /// </summary>
    private struct RunSignalScope
    {
        public ModularRunRecorder recorder;
        public List<ModularRunValue> samples;
        public double seconds;
    }

    /// <summary>
    /// Inputs are marked required; a Boolean dimension gives a Boolean signal type and any other
    /// dimension gives Number.
    /// </summary>
    private static void TowerPort(string name, string dimension, bool input, ProjectPlantModuleTemplate template) => template.Ports.Add(new ProjectPlantModulePortDefinition { Name = name, NodeId = "tower", NodePort = name, IsAuthored = true, IsRequired = input, Direction = input ? "Input" : "Output", SignalType = dimension is "Boolean" ? "Boolean" : "Number", Dimension = dimension });

    /// <summary>
    /// Each part is URI-escaped before joining, so a slash inside a part cannot add a path level:
    /// "a/b", "c" gives "a%2Fb/c".
    /// </summary>
    internal static string SignalPath(params string[] parts) => string.Join("/", parts.Select(Uri.EscapeDataString));
    /// <summary>
    /// A NaN or infinite value is stored as null with Invalid quality; the transition text still
    /// shows the quality passed in.
    /// </summary>
    private static void XWrite(ref RunSignalScope s, string id, string module, string component, string name, string unit, double? value, SystemPointQuality quality, string source, string writer, DateTime? timestamp, string? owner = null, double? underlying = null, SystemPointQuality? underlyingQuality = null) { s.recorder.Describe(new ModularRunSignal(id, module, component, name, unit)); s.samples.Add(new ModularRunValue(id, value is { } v && double.IsFinite(v) ? v : null, value is { } finite && !double.IsFinite(finite) ? SystemPointQuality.Invalid : quality, source, writer, timestamp, owner, underlying, underlyingQuality)); s.recorder.Transition(s.seconds, "quality/" + id, "Signal status", name, $"{quality}; source={source}; manual={owner ?? "none"}; underlying={underlyingQuality?.ToString() ?? "n/a"}"); }
    /// <summary>
    /// A missing value gives Disabled quality and a null reading.
    /// </summary>
    private static void XSignal(ref RunSignalScope s, string id, string module, string component, string name, ReusableSignalValue? value, string unit, DateTime? time) => XWrite(ref s, id, module, component, name, unit, value?.Value, value?.Quality ?? SystemPointQuality.Disabled, "Plant model", component, time);
    /// <summary>
    /// Writes two samples, one in kW and one in TR. The plant total goes under
    /// delivered/plant/&lt;unit&gt; with an empty module id.
    /// </summary>
    private static void XWater(ref RunSignalScope s, string module, string name, WaterCoolingResult result, bool plant = false) { foreach (var unit in new[] { "kW", "TR" }) XWrite(ref s, plant ? SignalPath("delivered", "plant", unit) : SignalPath("delivered", "module", module, unit), plant ? "" : module, module, name + " / Delivered water cooling", unit, unit is "kW" ? result.CoolingKw : result.CoolingTr, result.Quality, "Model water ports; " + result.Detail, "Water calorimetry", result.SourceTimestampUtc); }
    /// <summary>
    /// Returns the program's loop definition, or a placeholder when building it throws
    /// InvalidOperationException or ArgumentException.
    /// </summary>
    private ModularWaterLoopDefinition? LegacyLoop(ProjectWaterRecirculation loop)
    {
        try { return PlantProgramService.WaterLoopDefinition(_draft.Program, loop); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Each lookup tolerates a missing piece. If the supply module, water port, output port
            // or node is absent, the node id is empty and the water mass and initial temperature
            // are 0.
            var tower = _draft.Program.Modules.FirstOrDefault(module => module.InstanceId == loop.Supply.ModuleId);
            var water = tower?.WaterPorts.FirstOrDefault(a => a.Name == loop.Supply.PortName);
            var port = tower?.Ports.FirstOrDefault(d => d.Direction == "Output" && d.Name == water?.TemperaturePort);
            var node = tower?.Graph.Nodes.FirstOrDefault(node => node.Id == port?.NodeId);
            // The display name ends with a prompt to review the water connections, and the
            // placeholder has no further entries.
            return new ModularWaterLoopDefinition(loop.Id, loop.Supply.ModuleId + "/" + loop.Supply.PortName + " · Review water connections", loop.Supply, loop.CooledReturn, node?.Id ?? "", node?.Parameters.GetValueOrDefault("WaterMassKg") ?? 0, node?.Parameters.GetValueOrDefault("InitialTemperatureC") ?? 0, Array.Empty<string>());
        }
    }
}
