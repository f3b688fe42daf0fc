/*
 * Builds and removes direct I/O routes inside module graphs, and reads and checks parallel water
 * manifolds built from one split block and one mix block. BindIoToIo and DisconnectIoRoute work on
 * the result of Clone and return it, adding or deleting reader, optional NOT, writer and link
 * records. DisconnectIoRoute relies on FindRoute to accept only the shape writer, optional NOT,
 * then system-point reader. For water, ReadParallelManifold turns a module into a manifold
 * definition or throws. ValidateParallelWater runs that reader and TraceParallelBranches, and
 * turns their exceptions into diagnostics.
 */
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantProgramService
{
    /// <summary>Connects a source to a destination within the selected module's graph, inserting inversion as a node.</summary>
    public ProjectPlantProgramDefinition BindIoToIo(ProjectPlantProgramDefinition program, string hostModuleId, ProjectIoPointReference sourceReference, ProjectIoPointReference targetReference, bool inverted = false)
    {
        // Both ends resolve through ResolveIoSource, so the destination must be a resolvable point
        // as well, and its Access must be IntegrationOutput.
        var source = ResolveIoSource(program, sourceReference);
        var target = ResolveIoSource(program, targetReference);
        if (target.Point.Access != SystemPointAccess.IntegrationOutput)
            throw new ArgumentException("The destination must be explicitly configured as ModelFeedback before connecting it.");
        if (source.Reference == target.Reference)
            throw new ArgumentException("A point cannot directly drive itself. Use explicit logic with Memory for feedback.");
        // No conversion node is inserted, so the type and unit must already match.
        if (source.Point.DataType != target.Point.DataType || source.Point.EngineeringUnit != target.Point.EngineeringUnit)
            throw new ArgumentException("Direct I/O connections require identical types and engineering units. Configure explicit conversion logic for other units.");
        if (inverted && source.Point.DataType != SystemPointDataType.Boolean)
            throw new ArgumentException("Inversion requires a Boolean source and destination.");
        // The search covers every module of the incoming program, not only the host, so each
        // destination has at most one Output writer program-wide.
        if (program.Modules.SelectMany(module => module.Graph.Nodes).Any(node => node.Kind == VisualGraphNodeKind.Output && node.IoPoint == targetReference))
            throw new InvalidOperationException("The destination already has a graph writer. Disconnect that writer explicitly before connecting another source.");
        // All insertions below go into the cloned program.
        var result = Clone(program);
        var module = result.Modules.SingleOrDefault(item => item.InstanceId == hostModuleId)
            ?? throw new ArgumentException("Select an existing module to contain this connection.");
        // Identities depend only on the host module and the destination point. A second route to
        // the same destination from the same host therefore produces the same identities and is
        // rejected by the check below.
        var readerId = ScopedIdentity(hostModuleId, "io-route-source", target.Point.Id.Value);
        var writerId = ScopedIdentity(hostModuleId, "io-route-target", target.Point.Id.Value);
        var invertId = ScopedIdentity(hostModuleId, "io-route-invert", target.Point.Id.Value);
        var sourceLinkId = ScopedIdentity(hostModuleId, "io-route-source-link", target.Point.Id.Value);
        var targetLinkId = ScopedIdentity(hostModuleId, "io-route-target-link", target.Point.Id.Value);
        // The inversion node and source link identities are checked even when no inversion is
        // added.
        if (result.Modules.SelectMany(item => item.Graph.Nodes).Any(node => node.Id == readerId || node.Id == writerId || node.Id == invertId)
            || result.Modules.SelectMany(item => item.Graph.Links).Any(link => link.Id == sourceLinkId || link.Id == targetLinkId)
            || result.Connections.Any(link => link.LinkId == sourceLinkId || link.LinkId == targetLinkId))
            throw new InvalidOperationException("A generated route identity is already used. Repair the existing graph before connecting.");
        // The reader carries the source unit identity. The writer gets none, because the units are
        // already required to match.
        module.Graph.Nodes.Add(new VisualGraphNode
        {
            Id = readerId,
            ModuleId = hostModuleId,
            Kind = VisualGraphNodeKind.SystemPoint,
            SystemPointId = source.Point.Id.Value,
            IoPoint = source.Reference,
            UnitId = source.Point.EngineeringUnit.Id,
            DisplayName = source.DisplayPath
        });
        module.Graph.Nodes.Add(new VisualGraphNode
        {
            Id = writerId,
            ModuleId = hostModuleId,
            Kind = VisualGraphNodeKind.Output,
            SystemPointId = target.Point.Id.Value,
            IoPoint = target.Reference,
            DisplayName = target.DisplayPath
        });
        // With inversion the chain is reader.Value to NOT.Input, then NOT.Value to writer. Without
        // it, sourceLinkId is never used.
        if (inverted)
        {
            module.Graph.Nodes.Add(new VisualGraphNode { Id = invertId, ModuleId = hostModuleId, Kind = VisualGraphNodeKind.Block, BlockType = "NOT", DisplayName = $"Invert {source.DisplayPath}" });
            module.Graph.Links.Add(new VisualGraphLink { Id = sourceLinkId, SourceNodeId = readerId, SourcePort = "Value", TargetNodeId = invertId, TargetPort = "Input" });
        }

        // The writer's Value port is fed either by the NOT block or straight from the reader.
        module.Graph.Links.Add(new VisualGraphLink { Id = targetLinkId, SourceNodeId = inverted ? invertId : readerId, SourcePort = "Value", TargetNodeId = writerId, TargetPort = "Value" });
        return result;
    }

    /// <summary>Names every source-to-writer route in execution order without exposing raw block values.</summary>
    public IReadOnlyList<ScopedIoSignalRoute> GetIoRoutes(ProjectPlantProgramDefinition program)
    {
        // ToDictionary throws on duplicate references. The lookups below throw if a reader or
        // writer point is not among these sources.
        var sources = GetIoSources(program).ToDictionary(source => source.Reference);
        return program.Modules.SelectMany(module =>
        {
            // Node identities must be unique within a module, and every link source must name a
            // node of that module, or the lookup in Walk throws.
            var nodes = module.Graph.Nodes.ToDictionary(node => node.Id);
            List<VisualGraphNode> path = [];
            // Depth-first walk backwards along incoming links. path holds the chain from the
            // writer to the current node, and each node is popped again when its inputs are done.
            void Walk(VisualGraphNode current)
            {
                path.Add(current);
                var inputs = module.Graph.Links.Where(link => link.TargetNodeId == current.Id).ToArray();
                foreach (var input in inputs) Walk(nodes[input.SourceNodeId]);
                path.RemoveAt(path.Count - 1);
            }
            // Only Output nodes that carry an I/O point count as writers, and each module is
            // handled separately.
            return module.Graph.Nodes.Where(node => node.Kind == VisualGraphNodeKind.Output && node.IoPoint is not null)
                .SelectMany(writer =>
                {
                    path.Clear();
                    Walk(writer);
                    return path.Where(node => node.Kind == VisualGraphNodeKind.SystemPoint && node.IoPoint is not null)
                        .Select(reader => new ScopedIoSignalRoute(module.InstanceId, reader.IoPoint!, writer.IoPoint!,
                            path.Any(node => node.Kind == VisualGraphNodeKind.Block && node.BlockType == "NOT"),
                            sources[reader.IoPoint!].DisplayPath, sources[writer.IoPoint!].DisplayPath));
                });
        }).ToArray();
    }

    /// <summary>Removes exactly one graph-owned direct I/O route based on the selected writer.</summary>
    public ProjectPlantProgramDefinition DisconnectIoRoute(ProjectPlantProgramDefinition program, ProjectIoPointReference target)
    {
        var result = Clone(program);
        // Output nodes for the destination are collected from every module of the clone, paired
        // with their owning module.
        var selectedWriters = result.Modules.SelectMany(module => module.Graph.Nodes
            .Where(node => node.Kind == VisualGraphNodeKind.Output && node.IoPoint == target)
            .Select(node => (Module: module, Node: node)))
            .ToArray();
        // Both zero and several writers are rejected, so the caller always names one unambiguous
        // route.
        if (selectedWriters.Length != 1) throw new InvalidOperationException("Select a destination with exactly one direct I/O route.");
        var (module, writer) = selectedWriters[0];
        // FindRoute returns null for anything other than a system-point reader feeding the writer
        // directly or through one NOT block.
        var route = FindRoute(module, writer);
        if (route is null) throw new InvalidOperationException("This destination is driven by model logic. Disconnect its model feedback explicitly instead.");
        var (reader, terminal, invert) = route.Value;
        // A writer that is bound to a module port or feeds another link is left alone.
        if (IsStableRouteWriter(writer)) throw new InvalidOperationException("The writer is part of a public interface or another graph link. Edit that graph explicitly.");
        // The writer goes first, because deleting it drops the NOT-to-writer link. For example, a
        // NOT that fed only this writer then has no outgoing link and passes the check below.
        // Removing it in turn drops reader-to-NOT, so the reader is freed too, unless it feeds
        // other links or a port.
        RemoveLinkedNode(writer);
        if (invert is not null && !IsStableRouteWriter(invert)) RemoveLinkedNode(invert);
        if (!IsStableRouteWriter(reader)) RemoveLinkedNode(reader);
        return result;

        // Uses the module captured from the deconstructed writer pair. A node counts as in use
        // when a module port points at it or any link leaves it.
        bool IsStableRouteWriter(VisualGraphNode node) =>
            module.Ports.Any(port => port.NodeId == node.Id)
            || module.Graph.Links.Any(link => link.SourceNodeId == node.Id);

        // Links on both sides of the node are removed. The ToArray snapshot lets the list be
        // modified while looping.
        void RemoveLinkedNode(VisualGraphNode node)
        {
            foreach (var link in module.Graph.Links.Where(item => item.SourceNodeId == node.Id || item.TargetNodeId == node.Id).ToArray())
                module.Graph.Links.Remove(link);
            module.Graph.Nodes.Remove(node);
        }
    }
    private static (VisualGraphNode Reader, VisualGraphNode Writer, VisualGraphNode? Invert)? FindRoute(ProjectPlantModuleDefinition module, VisualGraphNode writer)
    {
        // Follows the first link into the given port and returns its source node. It returns null
        // when no link exists or the source node is not in the module.
        VisualGraphNode? Source(VisualGraphNode current, string port) =>
            module.Graph.Links.FirstOrDefault(link => link.TargetNodeId == current.Id && link.TargetPort == port) is { } link
                ? module.Graph.Nodes.FirstOrDefault(node => node.Id == link.SourceNodeId)
                : null;

        var terminal = Source(writer, "Value");
        VisualGraphNode? invert = null;
        // Only one NOT level is stepped over. Any other block between reader and writer makes the
        // route unrecognised.
        if (terminal?.Kind == VisualGraphNodeKind.Block && terminal.BlockType == "NOT")
        {
            invert = terminal;
            terminal = Source(invert, "Input");
        }
        return terminal is { Kind: VisualGraphNodeKind.SystemPoint, IoPoint: not null }
            ? (terminal, writer, invert)
            : null;
    }

    /// <summary>
    /// Matching is ordinal on the prefix, and a null BlockType is not a junction.
    /// </summary>
    internal static bool IsWaterJunction(VisualGraphNode node) => node.BlockType?.StartsWith("WaterSplit/", StringComparison.Ordinal) == true
        || node.BlockType?.StartsWith("WaterMix/", StringComparison.Ordinal) == true;

    /// <summary>
    /// ReadParallelManifold throws on a malformed module, and here those exceptions reach the
    /// caller.
    /// </summary>
    internal static IReadOnlyList<ModularParallelWaterDefinition> ParallelManifolds(ProjectPlantProgramDefinition program) =>
        program.Modules.Where(module => module.Graph.Nodes.Any(IsWaterJunction)).Select(ReadParallelManifold).ToArray();

    internal static ModularParallelWaterDefinition ReadParallelManifold(ProjectPlantModuleDefinition module)
    {
        // Single throws when a module has no split or more than one. ValidateParallelWater reports
        // that as a diagnostic.
        var split = module.Graph.Nodes.Single(node => node.BlockType?.StartsWith("WaterSplit/", StringComparison.Ordinal) == true);
        var mix = module.Graph.Nodes.Single(node => node.BlockType?.StartsWith("WaterMix/", StringComparison.Ordinal) == true);
        // Branch counts come from ReusableBlockLibrary.JunctionCount on each block type and must
        // agree. The water port count must be two per branch plus supply and return, for example 3
        // branches need 8 ports. The long arithmetic keeps the product from overflowing int.
        if (split.Kind != VisualGraphNodeKind.Block || mix.Kind != VisualGraphNodeKind.Block
            || !ReusableBlockLibrary.JunctionCount(split.BlockType, "WaterSplit/", out var branchCount)
            || !ReusableBlockLibrary.JunctionCount(mix.BlockType, "WaterMix/", out var mixedBranchCount)
            || branchCount != mixedBranchCount
            || module.WaterPorts.Count != branchCount * 2L + 2)
            throw new InvalidOperationException("A parallel manifold requires matching split/mix counts and exactly one supply, one mixed return and two water ports per branch.");
        // The supply is the Input water port whose temperature and flow signals bind to the
        // split's Temperature and Flow ports. The return is the Output port bound to the mix's
        // Temperature and MassFlow.
        var supply = PortFor(split.Id, "Temperature", "Flow", "Input");
        var mainReturn = PortFor(mix.Id, "Temperature", "MassFlow", "Output");
        if (module.WaterPorts.Any(port => port.SeriesOutletPort is not null || port.IsolationValvePort is not null))
            throw new InvalidOperationException("A manifold has one water side and uses branch valves, not series continuation or isolation on its junction ports.");
        // BranchEnables[0] on the split may not be driven by a graph link or a module port.
        if (module.Graph.Links.Any(link => link.TargetNodeId == split.Id && link.TargetPort == "BranchEnables[0]")
            || module.Ports.Any(port => port.NodeId == split.Id && port.NodePort == "BranchEnables[0]"))
            throw new InvalidOperationException("Branch availability is derived from the connected branches' declared isolation valves; it cannot have an additional junction-input writer.");
        // Branch i pairs split output ports Temperature{i}/Flow{i} with mix input ports
        // Temperature{i}/Flow{i}. Weight and resistance come from split parameters, with the
        // default value when the key is absent.
        var branches = Enumerable.Range(0, branchCount).Select(index => new ModularParallelBranch(index,
            PortReference(PortFor(split.Id, "Temperature" + index, "Flow" + index, "Output")),
            PortReference(PortFor(mix.Id, "Temperature" + index, "Flow" + index, "Input")),
            split.Parameters.GetValueOrDefault("Weight" + index), split.Parameters.GetValueOrDefault("Resistance" + index))).ToArray();
        // The display name joins module name, instance id and supply side. Pressure settings and
        // resistances are read from the split's parameters.
        return new ModularParallelWaterDefinition(module.InstanceId, $"{module.DisplayName} [{module.InstanceId}] / {supply.Side}", split.Id, mix.Id, supply.Side,
            PortReference(supply), PortReference(mainReturn), branches, ModularBranchPressureParameters.Enabled(split.Parameters),
            split.Parameters.GetValueOrDefault("ShutoffPressureKpa"), split.Parameters.GetValueOrDefault("PumpCurveResistance"), split.Parameters.GetValueOrDefault("CommonResistance"));

        // Finds the single water port of the given direction whose temperature and mass-flow
        // signal names are module ports bound to the given node ports. Single throws on none or
        // several.
        ProjectModuleWaterPort PortFor(string nodeId, string temperaturePort, string flowPort, string direction) =>
            module.WaterPorts.Single(port => port.Direction == direction
                && module.Ports.Any(signal => signal.Direction == direction && signal.Name == port.TemperaturePort && signal.NodeId == nodeId && signal.NodePort == temperaturePort)
                && module.Ports.Any(signal => signal.Direction == direction && signal.Name == port.MassFlowPort && signal.NodeId == nodeId && signal.NodePort == flowPort));

        ModuleWaterPortReference PortReference(ProjectModuleWaterPort port) => new(module.InstanceId, port.Name);
    }

    /// <summary>Current allocator parameter contract; every manifold is checked independently without changing ordinary graphs.</summary>
    private static IReadOnlyList<PlantProgramDiagnostic> ValidateParallelWater(ProjectPlantProgramDefinition program, bool requireConnectedInputs)
    {
        // Each manifold module yields at most one diagnostic, holding the first failure met.
        List<PlantProgramDiagnostic> diagnostics = [];
        foreach (var module in program.Modules.Where(module => module.Graph.Nodes.Any(IsWaterJunction)))
        {
            try
            {
                // ReadParallelManifold's structural exceptions land in the catch below like the
                // explicit checks.
                var manifold = ReadParallelManifold(module);
                if (manifold.Branches.Any(branch => !double.IsFinite(branch.Weight) || branch.Weight <= 0))
                    throw new InvalidOperationException("Every parallel branch requires a finite positive allocation weight.");
                if (!ModularBranchPressureParameters.Valid(module.Graph.Nodes.Single(node => node.Id == manifold.SplitNodeId).Parameters, manifold.Branches.Count))
                    throw new InvalidOperationException("Pressure allocation requires a positive finite maximum shutoff pressure and branch resistances, and finite nonnegative pump-curve/common resistances.");
                // The connection checks are skipped for a module with no water connections in two
                // cases: inputs are not required, or all of its Input water ports are optional.
                if ((!requireConnectedInputs || module.WaterPorts.Where(port => port.Direction == "Input").All(port => !port.IsRequired))
                    && !program.WaterConnections.Any(link => link.Source.ModuleId == module.InstanceId || link.Target.ModuleId == module.InstanceId))
                    continue;
                // The traced paths are discarded, and the call is made only for the exceptions it
                // raises.
                TraceParallelBranches(program, manifold);
                // Single throws when the supply has no feeding link or several, and that becomes a
                // diagnostic.
                var supplyLink = program.WaterConnections.Single(link => link.Target == manifold.Supply);
                var provider = program.Modules.Single(item => item.InstanceId == supplyLink.Source.ModuleId);
                // The provider must have no Input water port on the manifold's side, so it is a
                // boundary rather than a pass-through segment.
                if (provider.WaterPorts.Any(port => port.Side == manifold.Side && port.Direction == "Input"))
                    throw new InvalidOperationException("This prescribed allocation requires an independent supply boundary; shared upstream water segments and nested manifolds need a hydraulic network model.");
                var source = FindWaterPort(program, supplyLink.Source);
                var flow = provider.Ports.Single(port => port.Name == source.MassFlowPort && port.Direction == "Output");
                // Counts the provider's Output water ports whose mass-flow signal maps to the same
                // node port as the supply flow. Exactly one is allowed, so two supplies cannot
                // share one flow output.
                if (provider.WaterPorts.Where(port => port.Direction == "Output").Count(port => provider.Ports.Any(signal => signal.Direction == port.Direction
                    && signal.Name == port.MassFlowPort && signal.NodeId == flow.NodeId && signal.NodePort == flow.NodePort)) != 1)
                    throw new InvalidOperationException("Each parallel manifold requires its own flow boundary; separate physical supplies cannot alias the same flow output.");
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                diagnostics.Add(new(PlantTopologyDiagnosticSeverity.Error, "InvalidParallelWater", exception.Message, module.InstanceId));
            }
        }
        return diagnostics;
    }

    internal static IReadOnlyList<ParallelBranchPath> TraceParallelBranches(
        ProjectPlantProgramDefinition program, ModularParallelWaterDefinition manifold)
    {
        List<ParallelBranchPath> paths = [];
        // Shared across branches, so a series segment inlet reached by one branch cannot be used
        // by another.
        HashSet<ModuleWaterPortReference> usedDownstreamPorts = [];
        foreach (var branch in manifold.Branches)
        {
            var current = branch.Supply;
            // Per-branch visited set. Add returns false when a port repeats, which ends the loop
            // without recording a path.
            HashSet<ModuleWaterPortReference> localForwardPath = [];
            List<ModuleWaterPortReference> continuation = [];
            while (localForwardPath.Add(current))
            {
                // SingleOrDefault also throws when two links leave the same port.
                var link = program.WaterConnections.SingleOrDefault(item => item.Source == current)
                    ?? throw new InvalidOperationException($"Branch '{branch.Supply}' must connect to its matching return, directly or through series water segments.");
                // Reaching this branch's own return records the path with the intermediate inlets
                // collected so far.
                if (link.Target == branch.Return)
                {
                    paths.Add(new(branch, continuation.AsReadOnly()));
                    break;
                }
                var module = program.Modules.Single(item => item.InstanceId == link.Target.ModuleId);
                var port = module.WaterPorts.Single(item => item.Name == link.Target.PortName);
                // A segment must not itself be a manifold, must have a series outlet to continue
                // from, and its inlet must not already be used.
                if (module.Graph.Nodes.Any(IsWaterJunction) || port.SeriesOutletPort is null || !usedDownstreamPorts.Add(link.Target))
                    throw new InvalidOperationException("Each parallel branch must reach its own matching return through disjoint series segments. Nested manifolds, crossed returns and shared branch segments require a broader hydraulic network.");
                continuation.Add(link.Target);
                // The walk continues from the same module's series outlet port.
                current = new(module.InstanceId, port.SeriesOutletPort);
            }
            // A branch that ended by repeating a port added no path. For example, after branch 0
            // succeeded, branch 1 needs two paths or it fails here.
            if (paths.Count != branch.Index + 1) throw new InvalidOperationException("A parallel branch cannot contain a water cycle.");
        }
        return paths;
    }
}
