/*
 * Checks and lowers series water paths in a plant program. Per-module water contracts are
 * validated first. Valve-controlled paths are then traced from each isolation-valve inlet upstream
 * to a supply outlet, and forward again through inlet-to-series-outlet continuations.
 * LowerSeriesWaterAvailability turns those paths into AND chains and a SeriesFlowGate inside the
 * integration graph, and reroutes the supply's flow consumers through the gate. The probe builders
 * add SignalBoundary observation nodes to the same graph. CreateWaterProbes takes the gate map so
 * that a valve-controlled supply's flow is read from its gate and not from the raw node.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Owns the project-scoped module composition and its executable integration entity.
/// </summary>
public sealed partial class PlantProgramService
{
    /// <summary>
    /// Returns one InvalidSeriesWaterContract error per broken rule, tagged with the module
    /// instance. It does not stop at the first failure, so one module can yield several
    /// diagnostics.
    /// </summary>
    private IReadOnlyList<PlantProgramDiagnostic> ValidateSeriesWaterContracts(ProjectPlantProgramDefinition program)
    {
        var diagnostics = new List<PlantProgramDiagnostic>();
        foreach (var module in program.Modules)
        {
            // A local function, so each diagnostic picks up the current loop's module id without
            // passing it in.
            void Error(string message) => diagnostics.Add(new(PlantTopologyDiagnosticSeverity.Error, "InvalidSeriesWaterContract", message, module.InstanceId));

            // Two inlets naming the same series outlet would split one outlet's flow with no
            // mixing. The path builder also keys a dictionary on series outlets, and that
            // dictionary would throw on such a duplicate.
            var shared = module.WaterPorts.Where(p => p.SeriesOutletPort != null)
                .GroupBy(p => p.SeriesOutletPort!).Where(g => g.Count() > 1);
            foreach (var group in shared)
                Error($"Series outlet '{group.Key}' cannot continue more than one inlet without a mixing model.");
            // An inlet with only an isolation valve also enters this loop. Its null series outlet
            // normally matches no port name, so it fails the check below and gets the
            // explicit-outlet error.
            foreach (var inlet in module.WaterPorts.Where(p => p.SeriesOutletPort != null || p.IsolationValvePort != null))
            {
                // The continuation is looked up by name within the same module only; series
                // outlets never cross modules.
                var outlet = module.WaterPorts.FirstOrDefault(port => port.Name == inlet.SeriesOutletPort);
                // The pair must be an Input followed by an Output on the same side and carrying
                // the same fluid. Otherwise the series continuation would not carry the same
                // water.
                if (inlet.Direction != "Input" || outlet == null || outlet.Direction != "Output" ||
                    outlet.Side != inlet.Side || outlet.FluidId != inlet.FluidId)
                {
                    Error($"Water inlet '{inlet.Name}' needs an explicit same-side series outlet.");
                    // The later checks dereference the outlet, so they are skipped once the
                    // pairing itself is invalid.
                    continue;
                }
                // Both mass-flow signals must map to the same graph node: the inlet on its "Flow"
                // input and the outlet on its "MassFlow" output. That makes one conserving block
                // carry the flow through.
                var input = module.Ports.FirstOrDefault(port => port.Name == inlet.MassFlowPort && port.Direction == "Input");
                var output = module.Ports.FirstOrDefault(port => port.Name == outlet.MassFlowPort && port.Direction == "Output");
                var node = module.Graph.Nodes.FirstOrDefault(node => node.Id == input?.NodeId);
                if (input?.NodeId != output?.NodeId || input?.NodePort != "Flow" || output?.NodePort != "MassFlow" ||
                    node?.Kind != VisualGraphNodeKind.Block || node.BlockType is not ("WaterStream" or "WaterInventory" or "WaterCoolingTower"))
                    Error($"Series path '{inlet.Name}' must use one conserved water stream, inventory or cooling-tower flow input/output; other hydraulic components need their own flow contract.");
                // The valve port must be an authored Boolean output. Its node must also resolve
                // that output to a Boolean signal with a Boolean dimension, so it can feed the AND
                // gates added during lowering.
                if (inlet.IsolationValvePort is { } valve)
                {
                    var signal = module.Ports.FirstOrDefault(port => port.Name == valve && port.Direction == "Output");
                    var valveNode = module.Graph.Nodes.FirstOrDefault(node => node.Id == signal?.NodeId);
                    if (signal is not { IsAuthored: true, SignalType: "Boolean", Dimension: "Boolean" } || valveNode == null ||
                        ResolveOutputSignal(valveNode, signal.NodePort) != ("Boolean", "Boolean"))
                        Error($"Isolation valve '{valve}' must expose a concrete authored Boolean availability output.");
                }
            }
        }
        return diagnostics;
    }

    /// <summary>
    /// Resolves the explicit flow continuations and valve-controlled supplies of the committed series water paths.
    /// </summary>
    public IReadOnlyList<ModularSeriesValvePath> SeriesValvePaths(ProjectPlantProgramDefinition program) =>
        BuildSeriesValvePaths(program, allowUnconnectedInputs: false);

    /// <summary>
    /// When allowUnconnectedInputs is true, a valve path that reaches an unconnected optional inlet
    /// is skipped instead of rejected. The public entry always passes false.
    /// </summary>
    private IReadOnlyList<ModularSeriesValvePath> BuildSeriesValvePaths(
        ProjectPlantProgramDefinition program, bool allowUnconnectedInputs)
    {
        // Maps each series outlet to the inlet it continues, within one module. This lets the
        // upstream walk step from an outlet back to the inlet feeding it. ToDictionary throws if
        // two inlets share an outlet.
        var downstream = program.Modules.SelectMany(module => module.WaterPorts
            .Where(port => port.SeriesOutletPort != null)
            .Select(port => (Source: new ModuleWaterPortReference(module.InstanceId, port.SeriesOutletPort!),
                Target: new ModuleWaterPortReference(module.InstanceId, port.Name))))
            .ToDictionary(pair => pair.Source, pair => pair.Target);
        // Both lookups assume each port has at most one water connection; a second connection to
        // or from one port makes ToDictionary throw.
        var incoming = program.WaterConnections.ToDictionary(connection => connection.Target);
        var outgoing = program.WaterConnections.ToDictionary(connection => connection.Source);
        // Several valves on one series chain reach the same supply, so roots are deduplicated here
        // and each supply yields one path.
        var roots = new HashSet<ModuleWaterPortReference>();
        foreach (var module in program.Modules)
        foreach (var valve in module.WaterPorts.Where(port => port.IsolationValvePort != null))
        {
            var current = new ModuleWaterPortReference(module.InstanceId, valve.Name);
            var visited = new HashSet<ModuleWaterPortReference>();
            ProjectModuleWaterConnection? upstreamConnection;
            var unconnected = false;
            // Walks upstream. Example: valve inlet B.in is fed by A.out, and A.out is the series
            // outlet of A.in. The walk moves to A.in. If A.in is fed by S.out, and S.out continues
            // no inlet, then S.out becomes the root.
            while (true)
            {
                // A port seen twice means the upstream chain loops back on itself, and no supply
                // boundary would ever be reached.
                if (!visited.Add(current)) throw new InvalidOperationException("Series valves require an acyclic water path with an explicit supply boundary.");
                if (!incoming.TryGetValue(current, out upstreamConnection))
                {
                    // FindWaterPort may return null; the null-conditional makes an unknown port
                    // fall through to the no-supply error.
                    if (allowUnconnectedInputs && FindWaterPort(program, current)?.IsRequired == false)
                    {
                        unconnected = true;
                        break;
                    }
                    throw new InvalidOperationException($"Valve path '{current}' has no upstream water supply.");
                }
                // Stops when the feeding outlet is not a series continuation of any inlet. That
                // outlet is the supply boundary.
                if (!downstream.TryGetValue(upstreamConnection.Source, out var upstreamInput)) break;
                current = upstreamInput;
            }
            if (unconnected) continue;
            // Reached only when the walk broke on a found connection, so upstreamConnection is set
            // here.
            var upstreamModule = program.Modules.Single(candidate => candidate.InstanceId == upstreamConnection!.Source.ModuleId);
            var rootPort = FindWaterPort(program, upstreamConnection!.Source);
            // Unless the supply is a parallel branch supply, the supply module may not have an
            // optional output on another side. That output could also draw flow that the valve
            // path does not account for.
            if (!IsParallelBranchSupply(program, upstreamConnection.Source) &&
                upstreamModule.WaterPorts.Any(candidate => candidate.Side != rootPort?.Side && candidate.Direction == "Output" && !candidate.IsRequired))
                throw new InvalidOperationException($"'{upstreamConnection.Source}' needs an explicit conserved-flow series continuation before using valves.");
            roots.Add(upstreamConnection.Source);
        }

        var paths = new List<ModularSeriesValvePath>();
        // Ordinal ordering by module then port makes the path list, and the graph ids created from
        // it, independent of hash-set iteration order.
        foreach (var root in roots.OrderBy(root => root.ModuleId, StringComparer.Ordinal).ThenBy(root => root.PortName, StringComparer.Ordinal))
        {
            var inlets = new List<ModuleWaterPortReference>();
            var seen = new HashSet<ModuleWaterPortReference>();
            var current = root;
            // Walks downstream from the supply. Each connection target is an inlet, and its series
            // outlet is the next source. The walk ends at a port with no outgoing connection or at
            // a parallel return.
            while (outgoing.TryGetValue(current, out var connection))
            {
                if (!seen.Add(connection.Target)) throw new InvalidOperationException("A series valve path cannot contain a hydraulic cycle.");
                // A parallel return ends the path before that inlet, so the inlet is not listed as
                // part of this series chain.
                if (IsParallelReturn(program, connection.Target)) break;
                inlets.Add(connection.Target);
                var inlet = FindWaterPort(program, connection.Target);
                if (inlet.SeriesOutletPort == null) throw new InvalidOperationException($"'{connection.Target}' needs an explicit series outlet before using a path valve.");
                current = new ModuleWaterPortReference(connection.Target.ModuleId, inlet.SeriesOutletPort);
            }
            paths.Add(new(root, inlets.AsReadOnly()));
        }
        return paths.AsReadOnly();
    }

    /// <summary>
    /// Mutates the graph: it adds AND nodes, a SeriesFlowGate per supply and their links, and
    /// rewires existing links. The returned map gives each supply's gate node id.
    /// </summary>
    private IReadOnlyDictionary<ModuleWaterPortReference, string> LowerSeriesWaterAvailability(
        ProjectPlantProgramDefinition program, VisualIntegrationGraphDocument graph)
    {
        var published = new Dictionary<ModuleWaterPortReference, string>();
        foreach (var path in SeriesValvePaths(program))
        {
            // Parallel branch supplies keep their flow ungated, so they get no entry in the
            // returned map.
            if (IsParallelBranchSupply(program, path.Supply)) continue;
            var root = program.Modules.Single(module => module.InstanceId == path.Supply.ModuleId);
            var water = FindWaterPort(program, path.Supply);
            var flow = root.Ports.Single(port => port.Name == water!.MassFlowPort);
            // The supply's flow node port must belong to exactly one output water port on the root
            // module; zero or several matches would alias one flow output across paths.
            if (root.WaterPorts.Where(port => port.Direction == "Output").Count(port => root.Ports.Any(signal => signal.Direction == port.Direction
                && signal.Name == port.MassFlowPort && signal.NodeId == flow.NodeId && signal.NodePort == flow.NodePort)) != 1)
                throw new InvalidOperationException("Each valve-controlled water supply needs its own flow boundary; two physical paths cannot alias the same flow output.");
            // Only inlets with an isolation valve add a condition. Each pair is later used as the
            // source node id and source port of the link into the AND chain or the gate.
            var conditions = path.Inlets.Where(inlet => FindWaterPort(program, inlet)?.IsolationValvePort != null).Select(inlet =>
            {
                var port = FindWaterPort(program, inlet)!;
                return (Source: port.TemperatureValveInterlockPort ?? port.TemperaturePort!, Gate: port.TemperatureValveInterlockPort ?? port.IsolationValvePort!);
            }).ToArray();
            var prefix = ScopedIdentity(root.InstanceId, "series-availability", path.Supply.PortName);
            // Folds the conditions left to right. With three conditions, and-1 takes c0 and c1,
            // and-2 takes and-1's Value and c2. The gate then reads and-2's Value. With one
            // condition no AND node is added.
            var combined = conditions[0];
            for (var index = 1; index < conditions.Length; index++)
            {
                var id = prefix + "/and-" + index;
                AddSystemNode(id, "AND");
                AddSystemLink(id + "/a", combined.Source, combined.Gate, id, "A");
                AddSystemLink(id + "/b", conditions[index].Source, conditions[index].Gate, id, "B");
                combined = (id, "Value");
            }
            var gate = prefix + "/flow";
            AddSystemNode(gate, "SeriesFlowGate");
            // Snapshots every link that reads the supply's raw flow and redirects it to the gate's
            // MassFlow output, so consumers see the gated flow.
            foreach (var source in graph.Links.Where(link => link.SourceNodeId == flow!.NodeId && link.SourcePort == flow.NodePort).ToArray())
            {
                source.SourceNodeId = gate;
                source.SourcePort = "MassFlow";
            }
            // Added after the redirect, so this feed from the raw flow into the gate is not itself
            // rewired into a self-loop.
            AddSystemLink(gate + "/supply", flow!.NodeId, flow.NodePort, gate, "Flow");
            AddSystemLink(gate + "/available", combined.Source, combined.Gate, gate, "Available");
            published.Add(path.Supply, gate);

            void AddSystemNode(string id, string blockType)
            {
                // The ids come from the module, the "series-availability" scope and the supply
                // port. A clash means the graph already holds these nodes, and the function throws
                // instead of adding duplicates.
                if (graph.Nodes.Any(node => node.Id == id))
                    throw new InvalidOperationException("Series availability identity is already used.");
                graph.Nodes.Add(new VisualGraphNode { Id = id, ModuleId = root.InstanceId, Kind = VisualGraphNodeKind.Block, BlockType = blockType, DisplayName = path.Supply.PortName + " availability" });
            }
            void AddSystemLink(string id, string sourceNodeId, string sourcePort, string targetNodeId, string targetPort) =>
                graph.Links.Add(new VisualGraphLink { Id = id, SourceNodeId = sourceNodeId, SourcePort = sourcePort, TargetNodeId = targetNodeId, TargetPort = targetPort });
        }
        return published;
    }

    private static IReadOnlyList<ScopedCoolingTowerProbe> CreateCoolingTowerProbes(
        ProjectPlantProgramDefinition program, VisualIntegrationGraphDocument graph)
    {
        // Adds three observation nodes per tower, for entering temperature, mass flow and rejected
        // heat, each scoped by tower module and node.
        return ModularSignalWorkspaceService.CoolingTowers(program).Select(tower => new ScopedCoolingTowerProbe(
            tower, TowerProbe(tower, "EnteringTemperature", "degC"), TowerProbe(tower, "MassFlow", "kg_s"), TowerProbe(tower, "RejectedHeat", "kW"))).ToArray();
        string TowerProbe(ModularCoolingTowerDefinition tower, string port, string unit) => ObservationNode(graph,
            ScopedIdentity(tower.ModuleId, "cooling-tower-probe", tower.NodeId + "/" + port), tower.ModuleId, tower.NodeId, port, unit, tower.DisplayPath + " / " + port);
    }

    /// <summary>
    /// pathFlows is the supply-to-gate map from the availability lowering. Matching mass-flow
    /// boundaries return the gate id, and no new observation node is created for them.
    /// </summary>
    private static IReadOnlyList<ScopedWaterProbe> CreateWaterProbes(
        ProjectPlantProgramDefinition program, VisualIntegrationGraphDocument graph,
        IReadOnlyDictionary<ModuleWaterPortReference, string> pathFlows)
    {
        var result = new List<ScopedWaterProbe>();
        foreach (var module in program.Modules)
        foreach (var port in module.WaterPorts)
        {
            // Returns the id to read for one boundary signal. It is "" when the water port names
            // no signal, the gate id for a gated supply flow, or a new observation node otherwise.
            string Boundary(string? portName, string kind, string unit)
            {
                if (string.IsNullOrWhiteSpace(portName)) return "";
                if (portName == port.MassFlowPort && pathFlows.TryGetValue(
                    new(module.InstanceId, port.Name), out var controlled)) return controlled;
                // An output signal is observed at its node port; an input signal at the one link
                // that feeds it in the committed graph.
                var signal = module.Ports.FirstOrDefault(candidate => candidate.Name == portName && candidate.Direction == port.Direction);
                (string, string)[] feeds = signal is null ? [] : signal.Direction == "Output"
                    ? [(signal.NodeId, signal.NodePort)]
                    : graph.Links.Where(link => link.TargetNodeId == signal.NodeId && link.TargetPort == signal.NodePort)
                        .Select(link => (link.SourceNodeId, link.SourcePort)).ToArray();
                // Exactly one feed is required. An input with no link or with several links, or a
                // signal name with no matching port, throws.
                if (feeds.Length == 1)
                    return ObservationNode(graph, ScopedIdentity(module.InstanceId, "water-" + kind, port.Name), module.InstanceId,
                        feeds[0].Item1, feeds[0].Item2, unit, $"{module.DisplayName} [{module.InstanceId}] / {port.Name} / {kind}");
                throw new InvalidOperationException(
                    $"Authored boundary '{module.InstanceId}/{portName}' is missing from the committed graph.");
            }
            result.Add(new(
                new(module.InstanceId, port.Name),
                $"{module.DisplayName} [{module.InstanceId}] / {port.Name}", port.Side, port.Direction,
                Boundary(port.TemperaturePort, "temperature", "degC"), Boundary(port.MassFlowPort, "mass-flow", "kg_s")));
        }
        return result.AsReadOnly();
    }

    private static IReadOnlyList<ScopedWaterInventoryProbe> CreateWaterInventoryProbes(
        ProjectPlantProgramDefinition program,
        VisualIntegrationGraphDocument graph)
    {
        // Disabled inventories get no probes. Each enabled one gets four observation nodes, for
        // mass flow, transferred heat, advected heat and storage power.
        return ModularSignalWorkspaceService.WaterInventories(program)
            .Where(definition => definition.Enabled)
            .Select(definition => new ScopedWaterInventoryProbe(
                definition,
                Probe(definition, "MassFlow", "kg_s", graph),
                Probe(definition, "TransferredHeat", "kW", graph),
                Probe(definition, "AdvectedHeat", "kW", graph),
                Probe(definition, "StoragePower", "kW", graph))).ToArray();
    }

    /// <summary>
    /// Ids are scoped by module and include the inventory node id and port, so each inventory port
    /// has one distinct probe id.
    /// </summary>
    private static string InventoryProbeId(ModularWaterInventoryDefinition definition, string port) =>
        ScopedIdentity(definition.ModuleId, "water-inventory-probe", definition.NodeId + "/" + port);

    private static string Probe(
        ModularWaterInventoryDefinition definition,
        string port,
        string unit,
        VisualIntegrationGraphDocument graph)
    {
        return ObservationNode(graph, InventoryProbeId(definition, port), definition.ModuleId, definition.NodeId, port, unit, definition.DisplayPath + " / " + port);
    }

    /// <summary>
    /// Adds a signal boundary that republishes one output port as its own node value, so the
    /// runtime snapshot can be read by the returned id.
    /// </summary>
    private static string ObservationNode(VisualIntegrationGraphDocument graph, string id, string? moduleId,
        string sourceNodeId, string sourcePort, string unit, string displayName)
    {
        // The node and its feeding link share one id, so that id must be free among both nodes and
        // links.
        if (graph.Nodes.Any(node => node.Id == id) || graph.Links.Any(link => link.Id == id))
            throw new InvalidOperationException($"Observation identity '{id}' is already used.");
        graph.Nodes.Add(new()
        {
            Id = id,
            ModuleId = moduleId,
            Kind = VisualGraphNodeKind.Block,
            BlockType = "SignalBoundary",
            UnitId = unit,
            DisplayName = displayName
        });
        graph.Links.Add(new()
        {
            Id = id,
            SourceNodeId = sourceNodeId,
            SourcePort = sourcePort,
            TargetNodeId = id,
            TargetPort = "Input"
        });
        return id;
    }

    /// <summary>
    /// Pairs an energy input name with the compressor point id it corresponds to.
    /// </summary>
    private static readonly (string Input, string CompressorPointId)[] EnergyInputs =
    [
        ("Demand", "EffectiveDemandPercent"), ("Running", "Running"), ("ElectricalPower", "ElectricalPowerKW")
    ];

    /// <summary>
    /// Matches "circuit-" followed by digits, capturing the digits.
    /// </summary>
    private static readonly Regex CircuitId = new(@"^circuit-(\d+)$", RegexOptions.Compiled);
    /// <summary>
    /// Captures the digits and a single letter a to d after "economizer-".
    /// </summary>
    private static readonly Regex EconomizerId = new(@"^economizer-(\d+)([a-d])$", RegexOptions.Compiled);
    /// <summary>
    /// Matches ids starting with "point-econ-" or "output-econ-", and captures the number, the
    /// letter a to d and the remaining suffix.
    /// </summary>
    private static readonly Regex EconomizerPointId = new(@"^(?:point|output)-econ-(\d+)([a-d])-(.+)$", RegexOptions.Compiled);
    /// <summary>
    /// Serializer settings with case-insensitive property names and enums read and written as
    /// strings.
    /// </summary>
    private static readonly JsonSerializerOptions CloneOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}
