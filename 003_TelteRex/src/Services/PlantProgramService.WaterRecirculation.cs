/*
 * Traces and validates condenser water recirculation loops across plant modules, then replaces
 * each traced series loop's basin, storage segments and tower in the integration graph with one
 * coupled solver block. TraceWaterLoop walks upstream from a loop's cooled return through series
 * condenser ports until it reaches the supply basin, and both validation and lowering depend on
 * it. ValidateWaterRecirculations turns tracing failures and ownership conflicts into diagnostics.
 * LowerWaterRecirculations rewires links to the coupled block's ports and adds observation probes.
 * Loops that reach a water junction are handed to separate parallel tracing and lowering methods.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantProgramService
{
    internal static WaterLoopPath TraceWaterLoop(ProjectPlantProgramDefinition program, ModuleWaterPortReference cooledReturn)
    {
        // The ascending list holds nodes in reverse flow order, so index 0 is the node that
        // produces the cooled return.
        ModuleWaterPortReference current = cooledReturn; var visited = new HashSet<ModuleWaterPortReference>(); var ascending = new List<VisualGraphNode>();
        // Add returns false when a port repeats, which ends the walk at the cycle error below.
        while (visited.Add(current))
        {
            var module = program.Modules.Single(candidate => candidate.InstanceId == current.ModuleId);
            // Single throws InvalidOperationException on zero or several matches, and validation
            // catches that as a diagnostic.
            var outlet = module.WaterPorts.Single(port => port.Name == current.PortName && port.Direction == "Output" && port.Side == ModuleWaterSide.Condenser);
            var temperature = module.Ports.Single(port => port.Name == outlet.TemperaturePort && port.Direction == "Output");
            var node = module.Graph.Nodes.Single(candidate => candidate.Id == temperature.NodeId);
            // A junction means the loop branches, so the nodes collected so far go to the parallel
            // tracer.
            if (IsWaterJunction(node))
            {
                return TraceParallelWaterLoop(program, current, ascending);
            }
            // An inlet whose SeriesOutletPort names this outlet makes the node a pass-through
            // segment. With no such inlet, the walk has reached the supply end.
            var inlet = module.WaterPorts.SingleOrDefault(port => port.Direction == "Input" && port.Side == ModuleWaterSide.Condenser && port.SeriesOutletPort == outlet.Name);
            if (inlet is null)
            {
                // The supply end needs the tower first and one or more WaterInventory nodes after
                // it. For example, ascending [tower, B, A] returns segments [A, B] in flow order,
                // with this node as the basin.
                if (ascending.Count < 2 || ascending[0].BlockType != "WaterCoolingTower" || ascending.Skip(1).Any(part => part.BlockType != "WaterInventory") || temperature.NodePort != "Value" || module.WaterPorts.Any(port => port.Side == ModuleWaterSide.Condenser && port.Direction == "Input"))
                {
                    throw new InvalidOperationException("A condenser loop requires an explicit supply, one or more filled Water storage segments and one final cooling tower.");
                }
                return new WaterLoopPath(current, node, ascending.Skip(1).Reverse().ToArray(), ascending[0], null, null);
            }
            var inputTemperature = module.Ports.Single(port => port.Name == inlet.TemperaturePort && port.Direction == "Input");
            var inputFlow = module.Ports.Single(port => port.Name == inlet.MassFlowPort && port.Direction == "Input");
            var outputFlow = module.Ports.Single(port => port.Name == outlet.MassFlowPort && port.Direction == "Output");
            bool water = node.BlockType == "WaterInventory" || node.BlockType == "WaterCoolingTower";
            // Each segment must wire its inlet temperature and flow and its outlet flow and
            // temperature to specific ports of one block. Its state policy must be unset or
            // ResetOnActivation.
            if (node.Kind != VisualGraphNodeKind.Block || !water || inputTemperature.NodeId != node.Id || inputTemperature.NodePort != "EnteringTemperature" || inputFlow.NodeId != node.Id || inputFlow.NodePort != "Flow" || outputFlow.NodeId != node.Id || outputFlow.NodePort != "MassFlow" || temperature.NodePort != "LeavingTemperature" || node.StatePolicy is not (null or "ResetOnActivation"))
            {
                throw new InvalidOperationException("Each series segment must expose its own temperature/flow pair and use activation-reset thermal state. Configure explicit Water storage first.");
            }
            // Steps upstream to the port wired into this inlet, and Single demands exactly one
            // such connection.
            ascending.Add(node); current = program.WaterConnections.Single(link => link.Target == new ModuleWaterPortReference(module.InstanceId, inlet.Name)).Source;
        }
        throw new InvalidOperationException("Ordinary water links cannot form a cycle. Declare the cooled return separately.");
    }

    /// <summary>
    /// Checks every loop on its own, so one bad loop yields a diagnostic and does not stop the
    /// others.
    /// </summary>
    private static IReadOnlyList<PlantProgramDiagnostic> ValidateWaterRecirculations(ProjectPlantProgramDefinition program)
    {
        List<PlantProgramDiagnostic> errors = [];
        void Error(string message) { errors.Add(new(PlantTopologyDiagnosticSeverity.Error, "InvalidWaterRecirculation", message, null)); }
        // The nodes set gathers members of all loops to catch overlap and, later, unowned basins.
        // The recirculations set rejects duplicate ids.
        HashSet<string> nodes = [], recirculations = [];
        if (program.WaterRecirculations is null) { Error("Water recirculations cannot be null."); return errors; }
        foreach (var loop in program.WaterRecirculations)
        {
            try
            {
                // The null check on the loop comes first so the short-circuit never reads members
                // of a null entry.
                if (loop is null || string.IsNullOrWhiteSpace(loop.Id) || !recirculations.Add(loop.Id) || loop.Supply is null || loop.CooledReturn is null) { throw new InvalidOperationException("Each recirculation requires a unique identity, supply and cooled return."); }
                var path = TraceWaterLoop(program, loop.CooledReturn);
                // The traced supply must be the declared one, and its basin must pass the
                // inventory parameter check.
                if (path.Supply != loop.Supply || path.Basin.BlockType != "WaterBasin" || path.Basin.Kind != VisualGraphNodeKind.Block || !ModularWaterInventoryParameters.Valid(path.Basin.Parameters)) { throw new InvalidOperationException("The declared supply must be this water path's basin with explicit positive mass and initial temperature."); }
                if (program.WaterConnections.Any(link => link.Source == loop.CooledReturn)) { throw new InvalidOperationException("A recirculating cooled return cannot also supply another water path."); }
                // Nodes added before a duplicate stay in the set, and the remaining checks for
                // this loop are skipped.
                foreach (var node in path.Segments.Append(path.Basin).Append(path.Tower)) { if (!nodes.Add(node.Id)) { throw new InvalidOperationException("A component cannot belong to more than one thermal loop."); } }
                if (path.Segments.Any(node => !ModularWaterInventoryParameters.Valid(node.Parameters)) || !ModularCoolingTowerParameters.Valid(path.Tower.Parameters)) { throw new InvalidOperationException("Loop water volumes and tower require valid model parameters."); }
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException) { Error(exception.Message); }
        }
        foreach (var node in program.Modules.SelectMany(module => module.Graph.Nodes))
        {
            // A basin joins the set only once its loop passes the earlier checks, so a basin of a
            // failed loop also gets this error.
            if (node.BlockType == "WaterBasin" && !nodes.Contains(node.Id)) { Error("Every basin must belong to a declared condenser loop."); }
            // These prefixes are reserved for blocks generated during activation.
            if (node.BlockType?.StartsWith("CoupledWaterLoop/", StringComparison.Ordinal) == true || node.BlockType?.StartsWith("CoupledParallelWaterLoop/", StringComparison.Ordinal) == true || node.BlockType?.StartsWith("WaterAllocation/", StringComparison.Ordinal) == true) { Error("Coupled solver nodes are derived during activation and cannot be authored or saved in a module."); }
        }
        return errors;
    }

    /// <summary>
    /// Missing WaterMassKg or InitialTemperatureC parameters become 0 through GetValueOrDefault.
    /// </summary>
    internal static ModularWaterLoopDefinition WaterLoopDefinition(ProjectPlantProgramDefinition program, ProjectWaterRecirculation loop)
    {
        var path = TraceWaterLoop(program, loop.CooledReturn);
        return new ModularWaterLoopDefinition(loop.Id, $"{loop.Supply.ModuleId}/{loop.Supply.PortName} → {loop.CooledReturn.ModuleId}/{loop.CooledReturn.PortName} → basin", loop.Supply, loop.CooledReturn, path.Basin.Id, path.Basin.Parameters.GetValueOrDefault("WaterMassKg"), path.Basin.Parameters.GetValueOrDefault("InitialTemperatureC"), path.Segments.Select(node => node.Id).ToArray());
    }

    /// <summary>
    /// Mutates the graph in place, loop by loop, and assumes the loops already passed validation.
    /// </summary>
    private IReadOnlyList<ScopedWaterLoopProbe> LowerWaterRecirculations(ProjectPlantProgramDefinition program, VisualIntegrationGraphDocument graph)
    {
        List<ScopedWaterLoopProbe> probes = [];
        (string NodeId, string Port) Source(string nodeId, string port) { VisualGraphLink feed = graph.Links.Single(candidate => candidate.TargetNodeId == nodeId && candidate.TargetPort == port); return (feed.SourceNodeId, feed.SourcePort); }
        foreach (ProjectWaterRecirculation loop in program.WaterRecirculations)
        {
            WaterLoopPath path = TraceWaterLoop(program, loop.CooledReturn);
            // The number of storage segments decides the coupled block type, its per-segment
            // parameters and its ports.
            int n = path.Segments.Count;
            if (path.Manifold is not null) { probes.Add(LowerParallelWaterLoop(program, graph, loop, path)); continue; }
            // The group id is scoped to the supply module, and every link and probe id below is
            // built from it.
            string groupId = ScopedIdentity(loop.Supply.ModuleId, "thermal-loop", loop.Id);
            Dictionary<string, VisualGraphNode> removed = path.Segments.Append(path.Basin).Append(path.Tower).ToDictionary(node => node.Id);
            // Links into removed nodes may target only inputs that the node's library block
            // declares.
            foreach (VisualGraphLink link in graph.Links.Where(candidate => removed.ContainsKey(candidate.TargetNodeId))) { if (_library.Get(removed[link.TargetNodeId].BlockType).Inputs.All(port => port.Name != link.TargetPort)) { throw new InvalidOperationException($"Unsupported coupled water input {link.TargetNodeId}/{link.TargetPort}."); } }
            // Maps original node outputs to coupled block outputs and gains segment entries below.
            // Every segment's MassFlow maps to one shared MassFlow output.
            var mapping = new Dictionary<(string NodeId, string Port), string>
            {
                [(path.Basin.Id, "Value")] = "BasinTemperature",
                [(path.Tower.Id, "EnteringTemperature")] = "TowerEntering",
                [(path.Tower.Id, "LeavingTemperature")] = "TowerLeaving",
                [(path.Tower.Id, "MassFlow")] = "MassFlow",
                [(path.Tower.Id, "RejectedHeat")] = "RejectedHeat",
                [(path.Tower.Id, "TransferredHeat")] = "TowerHeat",
            };
            (string NodeId, string Port) Grouped(string nodeId, string port) => removed.ContainsKey(nodeId) ? (groupId, mapping[(nodeId, port)]) : (nodeId, port);
            // Starts from a copy of the basin parameters, so the graph node's own dictionary is
            // not changed.
            Dictionary<string, double> parameters = new(path.Basin.Parameters) { ["SegmentCount"] = n };
            foreach (string key in new[] { "ConductanceKwPerK", "MaximumRejectionKw", "ApproachK" }) { parameters[key] = path.Tower.Parameters[key]; }
            // Source reads graph.Links, so the feeds must be captured before links into removed
            // nodes are deleted. It requires exactly one feed per port.
            Dictionary<string, (string NodeId, string Port)> requirements = new() { ["Flow"] = Source(path.Segments[0].Id, "Flow") };
            foreach (string input in ModularSignalWorkspaceService.CoolingTowerInputs) { requirements[input] = Source(path.Tower.Id, input); }
            for (int index = 0; index < n; index++)
            {
                // With two segments this adds Mass0, Mass1, Initial0, Initial1 and inputs Heat0
                // and Heat1. Segment 1's LeavingTemperature then maps to Temperature1.
                VisualGraphNode segment = path.Segments[index]; parameters["Mass" + index] = segment.Parameters["WaterMassKg"]; parameters["Initial" + index] = segment.Parameters["InitialTemperatureC"]; requirements["Heat" + index] = Source(segment.Id, "HeatToWater");
                foreach ((string localPort, string outputPort) in new[]{
                    (port:"EnteringTemperature",output:"Entering" + index),(port:"LeavingTemperature",output:"Temperature" + index),
                    (port:"MassFlow",output:"MassFlow"),(port:"TransferredHeat",output:"Heat" + index),
                    (port:"AdvectedHeat",output:"Advection" + index),(port:"StoragePower",output:"Storage" + index)})
                { mapping[(segment.Id, localPort)] = outputPort; }
            }
            // Checked before any mutation, so a collision leaves the graph unchanged.
            if (graph.Nodes.Any(node => node.Id == groupId)) { throw new InvalidOperationException("Thermal loop identity is already used."); }
            graph.Links.RemoveAll(link => removed.ContainsKey(link.TargetNodeId));
            // Redirects consumers of removed outputs to the coupled block. A link from a removed
            // node's port with no mapping entry makes the dictionary lookup throw.
            foreach (VisualGraphLink link in graph.Links) { (link.SourceNodeId, link.SourcePort) = Grouped(link.SourceNodeId, link.SourcePort); }
            graph.Nodes.RemoveAll(node => removed.ContainsKey(node.Id));
            graph.Nodes.Add(new VisualGraphNode { Id = groupId, ModuleId = loop.Supply.ModuleId, Kind = VisualGraphNodeKind.Block, BlockType = _library.RegisterWaterLoop(n), Parameters = parameters });
            // Feed sources are regrouped as well, so a feed that came from a removed node becomes
            // a link from the coupled block's own output.
            foreach ((string inputPort, (string sourceNodeId, string sourcePort)) in requirements) { (string groupedNodeId, string groupedPort) = Grouped(sourceNodeId, sourcePort); graph.Links.Add(new VisualGraphLink { Id = groupId + "/input/" + inputPort, SourceNodeId = groupedNodeId, SourcePort = groupedPort, TargetNodeId = groupId, TargetPort = inputPort }); }
            // Each removed node gets a degC probe under its original id, so observations of that
            // node still resolve. A segment's port index is its position in flow order.
            foreach (VisualGraphNode node in removed.Values) { string localPort = node.Id == path.Basin.Id ? "BasinTemperature" : node.Id == path.Tower.Id ? "TowerLeaving" : $"Temperature{path.Segments.ToList().FindIndex(segment => segment.Id == node.Id)}"; DiagnosticProbe(node.Id, localPort, "degC", node.ModuleId); }
            var definition = WaterLoopDefinition(program, loop);
            // The loop-wide probes get ids derived from the group id and labels that carry the
            // loop id.
            probes.Add(new ScopedWaterLoopProbe(definition, DiagnosticProbe("MassFlow", "kg_s"), DiagnosticProbe("AppliedHeat", "kW"), DiagnosticProbe("RejectedHeat", "kW"), DiagnosticProbe("BasinStorage", "kW"), DiagnosticProbe("TotalStorage", "kW"), DiagnosticProbe("Residual", "kW")));

            // With a unit and module, the first two arguments are the probe id and the coupled
            // block's port; without them, they are the block port and its unit, and the probe id
            // is derived from the loop.
            string DiagnosticProbe(string first, string second, string? unit = null, string? moduleId = null) => unit is null
                ? ObservationNode(graph, groupId + "/probe/" + first, loop.Supply.ModuleId, groupId, first, second, loop.Id + " / " + first)
                : ObservationNode(graph, first, moduleId, groupId, second, unit, first);
        }
        return probes.AsReadOnly();
    }
}
