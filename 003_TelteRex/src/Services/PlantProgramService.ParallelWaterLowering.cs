/*
 * Lowers parallel water manifolds of a plant program into the integration graph, changing graph
 * Nodes and Links in place. LowerParallelWater builds one availability signal per branch from the
 * inlet isolation-valve outputs, wires it to the manifold split, and moves consumers of the
 * split's flow source onto the split's MassFlow. It also records the split as the flow node for
 * the manifold supply. For condenser basin loops, TraceParallelWaterLoop checks that each branch
 * segment is a WaterInventory block and that the basin is an independent supply; the WaterLoopPath
 * it returns is what LowerParallelWaterLoop takes. LowerParallelWaterLoop then swaps those nodes
 * for a coupled loop block plus an allocation block, remaps links, and leaves observation nodes
 * under the old ids.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentModbus;
using Microsoft.Win32;
using TelteRex.Models;
using NCalc;
using PidLab.Core;
using SerialPorts;

namespace TelteRex.Services;

public sealed partial class PlantProgramService
{
    /// <summary>
    /// Matching uses ==, so a reference counts if it equals the Supply of any branch in any
    /// manifold; IsParallelReturn below does the same test against Return.
    /// </summary>
    private static bool IsParallelBranchSupply(ProjectPlantProgramDefinition program, ModuleWaterPortReference reference) =>
        ParallelManifolds(program).Any(manifold => manifold.Branches.Any(branch => branch.Supply == reference));
    private static bool IsParallelReturn(ProjectPlantProgramDefinition program, ModuleWaterPortReference reference) =>
        ParallelManifolds(program).Any(manifold => manifold.Branches.Any(branch => branch.Return == reference));
    /// <summary>
    /// Returns a copy of seriesFlows extended so that, for each manifold, both the upstream source
    /// and the manifold supply map to the split node id.
    /// </summary>
    private IReadOnlyDictionary<ModuleWaterPortReference, string> LowerParallelWater(
        ProjectPlantProgramDefinition program,
        VisualIntegrationGraphDocument graph,
        IReadOnlyDictionary<ModuleWaterPortReference, string> seriesFlows)
    {
        // Add further down throws ArgumentException if the incoming source or the supply is
        // already a key, for example one already assigned by series lowering.
        var flows = new Dictionary<ModuleWaterPortReference, string>(seriesFlows);
        foreach (var manifold in ParallelManifolds(program))
        {
            foreach (var branch in TraceParallelBranches(program, manifold))
            {
                // Only inlets whose water port names an IsolationValvePort contribute; each
                // resolves to that module's Output port of the same name, and Single throws unless
                // exactly one matches.
                var ports = branch.Inlets
                    .Select(reference => (Module: program.Modules.Single(item => item.InstanceId == reference.ModuleId),
                        Port: FindWaterPort(program, reference)))
                    .Where(pair => pair.Port.IsolationValvePort is not null)
                    .Select(pair => pair.Module.Ports.Single(port => port.Name == pair.Port.IsolationValvePort && port.Direction == "Output"))
                    .ToArray();
                // The identity is scoped per manifold and branch index and also prefixes the gate
                // and link ids built below.
                var availability = ScopedIdentity(manifold.ModuleId, "branch-availability", branch.Branch.Index.ToString(CultureInfo.InvariantCulture));
                (string NodeId, string NodePort) source = (availability, "Value");
                // With no valves the branch is always available: a constant boolean 1 node is
                // created under the availability id itself.
                if (ports.Length == 0)
                    AddNode(availability, new VisualGraphNode { Kind = VisualGraphNodeKind.Constant, Value = 1, UnitId = "boolean" });
                else
                {
                    // Valves are folded into a chain of AND gates. With three valves, gate /1 ANDs
                    // valves 0 and 1, gate /2 ANDs gate /1 with valve 2, and gate /2 feeds the
                    // split. With one valve the port connects directly and no gate or availability
                    // node is added.
                    source = (ports[0].NodeId, ports[0].NodePort);
                    for (var index = 1; index < ports.Length; index++)
                    {
                        var gate = availability + "/" + index;
                        AddNode(gate, new VisualGraphNode { Kind = VisualGraphNodeKind.Block, BlockType = "AND" });
                        ConnectScoped(gate + "/a", source.NodeId, source.NodePort, gate, "A");
                        ConnectScoped(gate + "/b", ports[index].NodeId, ports[index].NodePort, gate, "B");
                        source = (gate, "Value");
                    }
                }
                // The split receives each branch on an input named "Available" plus the branch
                // index, e.g. Available0.
                ConnectScoped(availability + "/input", source.NodeId, source.NodePort, manifold.SplitNodeId, "Available" + branch.Branch.Index);
            }
            // Single throws unless exactly one water connection feeds the manifold supply and
            // exactly one graph link feeds the split's Flow input.
            var incoming = program.WaterConnections.Single(link => link.Target == manifold.Supply).Source;
            // Single throws unless exactly one link feeds the split's Flow. Every other link
            // reading the same source port is moved to the split's MassFlow output, while the
            // boundary link itself keeps feeding the split.
            VisualGraphLink boundary = graph.Links.Single(link => link.TargetNodeId == manifold.SplitNodeId && link.TargetPort == "Flow");
            foreach (var downstream in graph.Links.Where(link => !ReferenceEquals(link, boundary) && link.SourceNodeId == boundary.SourceNodeId && link.SourcePort == boundary.SourcePort))
            {
                downstream.SourceNodeId = manifold.SplitNodeId;
                downstream.SourcePort = "MassFlow";
            }
            // Both the upstream source port and the manifold supply resolve to the split node in
            // the returned map.
            flows.Add(incoming, manifold.SplitNodeId);
            flows.Add(manifold.Supply, manifold.SplitNodeId);

            // Stamps the id, the manifold's module and a display name, and throws on an id
            // collision; only constant and gate nodes go through here.
            void AddNode(string id, VisualGraphNode node)
            {
                if (graph.Nodes.Any(existing => existing.Id == id))
                    throw new InvalidOperationException("Branch availability identity is already used.");
                node.Id = id;
                node.ModuleId = manifold.ModuleId;
                node.DisplayName = "Branch availability";
                graph.Nodes.Add(node);
            }
            // Adds the link without checking whether its id is already present.
            void ConnectScoped(string id, string sourceNodeId, string sourcePort, string targetNodeId, string targetPort) =>
                graph.Links.Add(new VisualGraphLink { Id = id, SourceNodeId = sourceNodeId, SourcePort = sourcePort, TargetNodeId = targetNodeId, TargetPort = targetPort });
        }
        return flows;
    }
    // Confirms that every parallel branch segment is explicit water storage and returns
    // the shared basin, the branch segments, the common tower and the manifold.
    private static WaterLoopPath TraceParallelWaterLoop(
        ProjectPlantProgramDefinition program,
        ModuleWaterPortReference mixedReturn,
        IReadOnlyList<VisualGraphNode> tail)
    {
        // Single throws unless exactly one manifold has this mixed return.
        var manifold = ParallelManifolds(program).Single(item => item.MixedReturn == mixedReturn);
        // tail holds the nodes after the mixed return; it must be exactly one cooling tower on a
        // condenser-side manifold.
        if (manifold.Side != ModuleWaterSide.Condenser || tail.Count != 1 || tail[0].BlockType != "WaterCoolingTower")
            throw new InvalidOperationException("A parallel basin loop requires one final common tower immediately after the mixed return.");
        var branches = TraceParallelBranches(program, manifold)
            .Select(branch => (IReadOnlyList<VisualGraphNode>)branch.Inlets.Select(reference =>
            {
                // For each inlet, the input temperature port and the series outlet's output
                // temperature port must bind the same WaterInventory node, entering on
                // EnteringTemperature and leaving on LeavingTemperature. That node is what is
                // returned as the branch segment.
                var module = program.Modules.Single(item => item.InstanceId == reference.ModuleId);
                var inlet = FindWaterPort(program, reference);
                var input = module.Ports.Single(port => port.Name == inlet.TemperaturePort && port.Direction == "Input");
                var outlet = FindWaterPort(program, new ModuleWaterPortReference(module.InstanceId, inlet.SeriesOutletPort));
                var output = module.Ports.Single(port => port.Name == outlet.TemperaturePort && port.Direction == "Output");
                var basin = module.Graph.Nodes.Single(node => node.Id == input.NodeId);
                // Allowed state policies are null or ResetOnActivation, and the parameters must
                // pass ModularWaterInventoryParameters.Valid.
                if (basin.Kind != VisualGraphNodeKind.Block || basin.BlockType != "WaterInventory" ||
                    basin.StatePolicy is not (null or "ResetOnActivation") ||
                    (input.NodePort != "EnteringTemperature" ||
                        output.NodeId != basin.Id || output.NodePort != "LeavingTemperature" ||
                        !ModularWaterInventoryParameters.Valid(basin.Parameters)))
                    throw new InvalidOperationException("Configure explicit Water storage on every parallel branch segment before closing its basin loop.");
                return basin;
            }).ToArray()).ToArray();
        // A branch may have no inlets and so no segments, but at least one branch must hold a
        // segment.
        if (!branches.Any(branch => branch.Count > 0))
            throw new InvalidOperationException("A condenser basin loop requires at least one filled chiller water segment.");
        // The basin is the module whose water port feeds the manifold supply. Its temperature
        // output must come from a node's Value port, and it must take no water input on the same
        // side, so that it starts the loop.
        var supply = program.WaterConnections.Single(link => link.Target == manifold.Supply).Source;
        var module = program.Modules.Single(module => module.InstanceId == supply.ModuleId);
        var water = FindWaterPort(program, supply);
        var signal = module.Ports.Single(port => port.Name == water.TemperaturePort && port.Direction == "Output");
        if (signal.NodePort != "Value" || module.WaterPorts.Any(port => port.Side == manifold.Side && port.Direction == "Input"))
            throw new InvalidOperationException("The parallel basin must be an independent supply boundary.");
        // Segments are flattened in branch order, which fixes the global segment indices used when
        // lowering.
        return new WaterLoopPath(supply, module.Graph.Nodes.Single(node => node.Id == signal.NodeId), branches.SelectMany(branch => branch).ToArray(), tail[0], manifold, branches);
    }
    // Replaces the parallel segments, shared basin, split, mixed return and tower with
    // one coupled loop block whose branch flows come from a water allocation block.
    private ScopedWaterLoopProbe LowerParallelWaterLoop(
        ProjectPlantProgramDefinition program,
        VisualIntegrationGraphDocument graph,
        ProjectWaterRecirculation loop,
        WaterLoopPath path)
    {
        var manifold = path.Manifold;
        var branches = path.Branches;
        // The coupled block is scoped to the loop's supply module and loop id; the allocation
        // block id is nested under it.
        var group = ScopedIdentity(loop.Supply.ModuleId, "thermal-loop", loop.Id);
        var allocation = group + "/allocation";
        // Split and mixed-return nodes are looked up by id in the manifold module's own graph, not
        // in the integration graph.
        var module = program.Modules.Single(module => module.InstanceId == manifold.ModuleId);
        var split = module.Graph.Nodes.Single(node => node.Id == manifold.SplitNodeId);
        var mixedReturn = module.Graph.Nodes.Single(node => node.Id == manifold.MixNodeId);
        // ToDictionary throws if any two of these nodes share an id.
        var removed = path.Segments.Append(path.Basin).Append(path.Tower).Append(split).Append(mixedReturn)
            .ToDictionary(node => node.Id);
        // Every link into a removed node must target an input declared by the library definition
        // of that node's block type; otherwise this throws before anything is changed.
        foreach (var link in graph.Links.Where(link => removed.ContainsKey(link.TargetNodeId)))
        {
            if (!_library.Get(removed[link.TargetNodeId].BlockType).Inputs.Any(port => port.Name == link.TargetPort))
                throw new InvalidOperationException($"Unsupported coupled parallel input {link.TargetNodeId}/{link.TargetPort}.");
        }
        // inputs maps coupled-block input names to their feeding (node, port); mapping redirects
        // old (node, port) outputs to ports of the group or allocation block.
        var inputs = new Dictionary<string, (string Node, string Port)>();
        var mapping = new Dictionary<(string Node, string Port), (string Node, string Port)>();
        // Starts from the basin parameters. The tower indexer below throws KeyNotFoundException if
        // a named parameter is absent.
        var values = new Dictionary<string, double>(path.Basin.Parameters)
        {
            ["SegmentCount"] = path.Segments.Count,
            ["BranchCount"] = branches.Count
        };
        foreach (var name in new[] { "ConductanceKwPerK", "MaximumRejectionKw", "ApproachK" })
            values[name] = path.Tower.Parameters[name];
        // Tower inputs keep their current feeds, looked up while the original links are still
        // present.
        foreach (var input in ModularSignalWorkspaceService.CoolingTowerInputs)
            inputs[input] = InputSource(path.Tower.Id, input);
        mapping[(path.Basin.Id, "Value")] = (group, "BasinTemperature");
        foreach (var port in new[] { ("EnteringTemperature", "TowerEntering"), ("LeavingTemperature", "TowerLeaving"), ("RejectedHeat", "RejectedHeat"), ("TransferredHeat", "TowerHeat") })
            mapping[(path.Tower.Id, port.Item1)] = (group, port.Item2);
        // The tower, split and mixed-return flow outputs all collapse onto the allocation block's
        // single MassFlow.
        mapping[(path.Tower.Id, "MassFlow")] = mapping[(split.Id, "MassFlow")] = mapping[(mixedReturn.Id, "MassFlow")] = (allocation, "MassFlow");
        foreach (var port in new[] { "BranchPressure", "RequiredPumpPressure", "AvailablePumpPressure" })
            mapping[(split.Id, port)] = (allocation, port);
        // The mixed-return temperature becomes the tower entering temperature.
        mapping[(mixedReturn.Id, "Temperature")] = (group, "TowerEntering");
        // Segment indices run across branches. With branches of 2 and 1 segments, branch 0 holds
        // segments 0 and 1 (BranchLength0 = 2) and branch 1 holds segment 2 (BranchLength1 = 1),
        // giving Mass0..Mass2, Initial0..Initial2 and Heat0..Heat2.
        var segmentIndex = 0;
        for (var branchIndex = 0; branchIndex < branches.Count; branchIndex++)
        {
            values["BranchLength" + branchIndex] = branches[branchIndex].Count;
            // Each branch's flow input reads allocation output FlowN, and the split's own FlowN
            // output is redirected there too.
            inputs["BranchFlow" + branchIndex] = (allocation, "Flow" + branchIndex);
            mapping[(split.Id, "Flow" + branchIndex)] = (allocation, "Flow" + branchIndex);
            mapping[(split.Id, "Temperature" + branchIndex)] = (group, "BranchEntering" + branchIndex);
            foreach (var segment in branches[branchIndex])
            {
                values["Mass" + segmentIndex] = segment.Parameters["WaterMassKg"];
                values["Initial" + segmentIndex] = segment.Parameters["InitialTemperatureC"];
                inputs["Heat" + segmentIndex] = InputSource(segment.Id, "HeatToWater");
                // Every segment in a branch reads that branch's allocated flow.
                mapping[(segment.Id, "MassFlow")] = (allocation, "Flow" + branchIndex);
                foreach (var port in new[] { ("EnteringTemperature", "Entering"), ("LeavingTemperature", "Temperature"), ("TransferredHeat", "Heat"), ("AdvectedHeat", "Advection"), ("StoragePower", "Storage") })
                    mapping[(segment.Id, port.Item1)] = (group, port.Item2 + segmentIndex);
                segmentIndex++;
            }
        }
        // Captured before any removal: links leaving the removed nodes for the rest of the graph
        // are later re-added with rescoped sources, keeping their original targets.
        var externalLinks = graph.Links.Where(link => removed.ContainsKey(link.SourceNodeId) && !removed.ContainsKey(link.TargetNodeId)).ToArray();
        // Checked after the feed lookups but before the first change to the graph, so a collision
        // leaves the graph untouched.
        if (graph.Nodes.Any(node => node.Id == group || node.Id == allocation))
            throw new InvalidOperationException("Coupled parallel identity is already used.");
        // Links leaving the removed set are dropped before the remaining links are rescoped,
        // so only links with outside sources get remapped through ScopedSignal here.
        graph.Links.RemoveAll(link => removed.ContainsKey(link.SourceNodeId));
        foreach (var link in graph.Links)
        {
            var scoped = ScopedSignal(link.SourceNodeId, link.SourcePort);
            link.SourceNodeId = scoped.Item1;
            link.SourcePort = scoped.Item2;
        }
        graph.Nodes.RemoveAll(node => removed.ContainsKey(node.Id));
        // The loop block type comes from the library, registered for this branch and segment
        // count, and carries the collected parameters.
        graph.Nodes.Add(new VisualGraphNode { Id = group, ModuleId = loop.Supply.ModuleId, Kind = VisualGraphNodeKind.Block, BlockType = _library.RegisterParallelWaterLoop(branches.Count, path.Segments.Count), Parameters = values });
        // The allocation block type name carries the branch count, and it takes a copy of the
        // split's parameters.
        graph.Nodes.Add(new VisualGraphNode { Id = allocation, ModuleId = manifold.ModuleId, Kind = VisualGraphNodeKind.Block, BlockType = "WaterAllocation/" + branches.Count, Parameters = new Dictionary<string, double>(split.Parameters) });
        // External links keep their targets; a source port with no mapping entry keeps its
        // original node and port.
        foreach (var link in externalLinks)
        {
            var source = ScopedSignal(link.SourceNodeId, link.SourcePort);
            link.SourceNodeId = source.Item1;
            link.SourcePort = source.Item2;
            graph.Links.Add(link);
        }
        // Input links get ids group/input/name, and their sources are remapped in case they came
        // from a removed node.
        foreach (var pair in inputs)
        {
            var source = ScopedSignal(pair.Value.Node, pair.Value.Port);
            graph.Links.Add(new VisualGraphLink { Id = group + "/input/" + pair.Key, SourceNodeId = source.Item1, SourcePort = source.Item2, TargetNodeId = group, TargetPort = pair.Key });
        }
        // Each removed node id is reused for an observation node bound to its mapped output, so
        // the old id still names a signal. The basin uses Value, the split MassFlow in kg_s, the
        // mixed return Temperature, and the tower and segments LeavingTemperature, all in degC
        // except the split.
        foreach (var node in removed.Values)
        {
            var output = node.Id == path.Basin.Id ? "Value" : node.Id == split.Id ? "MassFlow" : node.Id == mixedReturn.Id ? "Temperature" : "LeavingTemperature";
            var binding = ScopedSignal(node.Id, output);
            AddSignal(node.Id, binding.Item1, binding.Item2, node.Id == split.Id ? "kg_s" : "degC", node.ModuleId);
        }
        // Every probe signal reads a port of the coupled group block.
        return new ScopedWaterLoopProbe(WaterLoopDefinition(program, loop), Signal("MassFlow", "kg_s"), Signal("AppliedHeat", "kW"), Signal("RejectedHeat", "kW"), Signal("BasinStorage", "kW"), Signal("TotalStorage", "kW"), Signal("Residual", "kW"));

        (string Node, string Port) InputSource(string nodeId, string port)
        {
            // Single throws unless exactly one link feeds the port.
            var feed = graph.Links.Single(link => link.TargetNodeId == nodeId && link.TargetPort == port);
            return (feed.SourceNodeId, feed.SourcePort);
        }
        (string Node, string Port) ScopedSignal(string nodeId, string port) =>
            mapping.TryGetValue((nodeId, port), out var mapped) ? mapped : (nodeId, port);
        // The observation node's display name is the removed node's id.
        void AddSignal(string id, string nodeId, string port, string unit, string? moduleId) =>
            ObservationNode(graph, id, moduleId, nodeId, port, unit, id);
        // Probe ids take the form group/probe/port, and display names take the form "loop id /
        // port".
        string Signal(string port, string unit) =>
            ObservationNode(graph, group + "/probe/" + port, loop.Supply.ModuleId, group, port, unit, loop.Id + " / " + port);
    }
}
