/*
 * Turns a series string of water segments in the draft plant program into a generated parallel
 * manifold, and edits branch weights and pump or flow-proof settings. ConvertSeriesToParallel
 * works on the project returned by Copy(_draft). It follows the water links from the chosen
 * supply, swaps them for links through a new manifold module, validates the program with a
 * separate PlantProgramService and calls CommitEdit only when validation succeeds. The other edits
 * go through Edit, and the static Pumps and Proofs read block settings from any program.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class ModularSignalWorkspaceService
{
    public string ConvertSeriesToParallel(ModuleWaterPortReference supply)
    {
        var project = Copy(_draft);
        var program = project.Program;
        var module = program.Modules.Single(item => item.InstanceId == supply.ModuleId);
        var sourcePort = module.WaterPorts.Single(port => port.Name == supply.PortName);
        // A supply is refused if another port on its module names it as a series outlet, or if any
        // recirculation's supply or cooled return is on the same module.
        if (module.WaterPorts.Any(port => port.SeriesOutletPort == supply.PortName) ||
            program.WaterRecirculations.Any(recirculation =>
                recirculation.Supply.ModuleId == supply.ModuleId ||
                recirculation.CooledReturn.ModuleId == supply.ModuleId))
            throw new InvalidOperationException("Select an independent open supply. Open its condenser recirculation before changing topology, then close the shared basin again after conversion.");
        var current = supply;
        var inlets = new List<ProjectModuleWaterConnection>();
        var branches = new List<(ModuleWaterPortReference Inlet, ModuleWaterPortReference Outlet)>();
        ModuleWaterPortReference tower = null;
        var visited = new HashSet<ModuleWaterPortReference>();
        // HashSet.Add returns false for a port already seen, so a looped chain ends the walk
        // instead of running forever.
        while (visited.Add(current))
        {
            // SingleOrDefault throws if one port has more than one outgoing connection, so only a
            // single, unbranched path is followed.
            var link = program.WaterConnections.SingleOrDefault(connection => connection.Source.Equals(current));
            if (link == null) break;
            var target = program.Modules.Single(item => item.InstanceId == link.Target.ModuleId);
            var inlet = target.WaterPorts.Single(port => port.Name == link.Target.PortName);
            // The segment's kind comes from the graph node behind the inlet's mass-flow input
            // signal, not from the water port itself.
            var flow = target.Ports.Single(signal => signal.Direction == "Input" && signal.Name == inlet.MassFlowPort);
            var node = target.Graph.Nodes.Single(item => item.Id == flow.NodeId);
            // A cooling tower ends the chain. Its inlet link is still removed, and its port is
            // kept so the manifold's MixedReturn can feed it later.
            if (node.BlockType == "WaterCoolingTower")
            { inlets.Add(link); tower = link.Target; break; }
            if (node.BlockType is not ("WaterStream" or "WaterInventory") ||
                inlet.SeriesOutletPort == null)
                throw new InvalidOperationException("Convert an open series string of water segments. Existing or nested manifolds need explicit water-path editing.");
            inlets.Add(link);
            // The walk moves on from the segment's series outlet. For example, supply→A.In,
            // A.Out→B.In, B.Out→tower gives the branches (A.In, A.Out) and (B.In, B.Out) and three
            // removed links.
            current = new ModuleWaterPortReference(target.InstanceId, inlet.SeriesOutletPort);
            branches.Add((link.Target, current));
        }
        // The Distinct check rejects chains that reach the same segment inlet twice, and fewer
        // than two branches would leave nothing to parallelise.
        if (branches.Count < 2 ||
            branches.Select(branch => branch.Inlet).Distinct().Count() != branches.Count)
            throw new InvalidOperationException("Select a supply feeding at least two distinct series water segments.");

        // Takes the lowest unused suffix. If parallel-water-1 and parallel-water-2 exist, the new
        // id is parallel-water-3.
        int number = 1;
        while (program.Modules.Any(item => item.InstanceId == $"parallel-water-{number}")) number++;
        var id = $"parallel-water-{number}";
        // Each branch starts with weight 1.0, so two branches split flow evenly until
        // ConfigureParallelBranch changes them.
        program.Modules.Add(_builder.CreateInstance(
            ParallelWaterTemplate(sourcePort.Side, Enumerable.Repeat(1.0, branches.Count).ToArray()), id,
            $"{sourcePort.Side} parallel manifold {number}"));
        // The old series links are removed before the manifold links are added, so no port ends up
        // with two connections.
        foreach (var link in inlets) program.WaterConnections.Remove(link);
        Link("supply", supply, new ModuleWaterPortReference(id, "Supply"));
        for (var i = 0; i < branches.Count; i++)
        { Link($"branch-{i}", new(id, $"Branch{i + 1}"), branches[i].Inlet); Link($"return-{i}", branches[i].Outlet, new(id, $"Return{i + 1}")); }
        if (tower != null) Link("mixed", new(id, "MixedReturn"), tower);
        void Link(string suffix, ModuleWaterPortReference from, ModuleWaterPortReference to) => AddWaterConnection(program, id, suffix, from, to);
        // Validation uses a fresh PlantProgramService with the program's IO catalog registered. If
        // it fails, every diagnostic message is joined into the exception and CommitEdit is never
        // reached.
        var builder = new PlantProgramService(new SystemPointRegistry(), new ReusableBlockLibrary());
        builder.RegisterIoCatalog(program);
        var validation = builder.Validate(program);
        if (!validation.Succeeded)
            throw new InvalidOperationException(
                string.Join(Environment.NewLine, validation.Diagnostics.Select(item => item.Message)));
        program.Description = "Parallel water branches with explicit positive allocation weights, isolation availability and flow-weighted return mixing. Initial weights are equal test assumptions. Configure pressure-limited flow on Parallel water, or retain weighted allocation. A shared condenser basin can close the common tower return after each segment has explicit water storage.";
        CommitEdit(project);
        return id;
    }
    public void ConfigureParallelBranch(string moduleId, int branchIndex, double weight)
        => Edit(program =>
        {
            // double.IsFinite rejects NaN and both infinities, and zero is refused as well. Taking
            // a branch out of service is left to the isolation valves.
            if (!double.IsFinite(weight) || weight <= 0)
                throw new ArgumentException("Use a finite positive allocation weight. Isolation valves control branch availability.");
            var definition = PlantProgramService.ParallelManifolds(program).Single(item => item.ModuleId == moduleId);
            if (!definition.Branches.Any(branch => branch.Index == branchIndex))
                throw new ArgumentException("Select an existing branch.");
            program.Modules.Single(module => module.InstanceId == moduleId).Graph.Nodes
                .Single(node => node.Id == definition.SplitNodeId)
                .Parameters[$"Weight{branchIndex}"] = weight;
        });
    public IReadOnlyList<ModularParallelWaterObservation> ParallelWaterObservations(Guid generation)
        => _runtime.CaptureParallelWater(generation);
    /// <summary>
    /// Builds a one-node pump module with defaults of 20 kg/s design flow, 5 s start and 3 s stop.
    /// It has required Command, optional Fault and a Flow output.
    /// </summary>
    public static ProjectPlantModuleTemplate WaterPumpTemplate(double designFlow = 20, double startSeconds = 5,
        double stopSeconds = 3) => new()
    {
        Id = "builtin:open-path-water-pump", DisplayName = "Water pump", ModuleType = "WaterSystem",
        Graph = { Nodes = {
            new VisualGraphNode { Id = "pump", Kind = VisualGraphNodeKind.Block, BlockType = "WaterPump", DisplayName = "Open-path pump", Parameters = new() {
                ["DesignFlowKgPerSecond"] = designFlow, ["StartSeconds"] = startSeconds, ["StopSeconds"] = stopSeconds } } } },
        Ports = {
            new() { Name = "Command", IsAuthored = true, IsRequired = true, NodeId = "pump", NodePort = "Command", SignalType = "Boolean", Dimension = "Boolean" },
            new() { Name = "Fault", IsAuthored = true, IsRequired = false, NodeId = "pump", NodePort = "Fault", SignalType = "Boolean", Dimension = "Boolean" },
            new() { Name = "Flow", IsAuthored = true, Direction = "Output", NodeId = "pump", NodePort = "MassFlow", SignalType = "Number", Dimension = "MassFlow" } } };
    public IReadOnlyList<ModularPumpDefinition> PumpDefinitions() => Pumps(_draft.Program);
    public IReadOnlyList<ModularFlowProofDefinition> FlowProofDefinitions() => Proofs(_draft.Program);
    /// <summary>
    /// Produces one definition for each WaterPump node in every module. Through GetValueOrDefault,
    /// a missing parameter reads as 0.
    /// </summary>
    public static IReadOnlyList<ModularPumpDefinition> Pumps(ProjectPlantProgramDefinition program)
        => program.Modules.SelectMany(module => module.Graph.Nodes
            .Where(node => node.BlockType == "WaterPump")
            .Select(node => new ModularPumpDefinition(
                module.InstanceId, node.Id, $"{module.DisplayName} [{module.InstanceId}] / {node.DisplayName}",
                node.Parameters.GetValueOrDefault("DesignFlowKgPerSecond"), node.Parameters.GetValueOrDefault("StartSeconds"),
                node.Parameters.GetValueOrDefault("StopSeconds"))))
            .ToArray();
    public static IReadOnlyList<ModularFlowProofDefinition> Proofs(ProjectPlantProgramDefinition program)
        => program.Modules.SelectMany(module => module.Graph.Nodes
            .Where(node => node.BlockType == "WaterFlowProof")
            .Select(node => new ModularFlowProofDefinition(
                module.InstanceId, node.Id, $"{module.DisplayName} [{module.InstanceId}] / {node.DisplayName}",
                node.Parameters.GetValueOrDefault("MinimumFlowKgPerSecond"), node.Parameters.GetValueOrDefault("ProofDelaySeconds"))))
            .ToArray();
    public void ConfigurePump(string nodeId, double flow, double start, double stop)
        => ConfigureHydraulicBlock(nodeId, "WaterPump", new Dictionary<string, double> {
            ["DesignFlowKgPerSecond"] = flow, ["StartSeconds"] = start, ["StopSeconds"] = stop });
    public void ConfigureFlowProof(string nodeId, double minimumFlow, double delay)
        => ConfigureHydraulicBlock(nodeId, "WaterFlowProof", new Dictionary<string, double> {
            ["MinimumFlowKgPerSecond"] = minimumFlow, ["ProofDelaySeconds"] = delay });
    /// <summary>
    /// The block's whole Parameters dictionary is replaced, not merged, so keys that are not passed
    /// are dropped. Single throws unless exactly one node across all modules has this id and block
    /// type.
    /// </summary>
    private void ConfigureHydraulicBlock(string nodeId, string type,
        Dictionary<string, double> parameters) => Edit(program =>
        {
            if (!ModularPumpParameters.Valid(type, parameters))
                throw new ArgumentException("Use finite settings: positive flow, nonnegative times, valve threshold in (0,100] and initial position in [0,100].");
            program.Modules.SelectMany(module => module.Graph.Nodes)
                .Single(node => node.Id == nodeId && node.BlockType == type).Parameters = parameters;
        });
}
