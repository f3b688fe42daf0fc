/*
 * Edits and reads the water side of the draft plant program: a generated water example, water
 * connections, prescribed fixture values, storage segments, condenser recirculation loops and
 * inlet isolation valves. Most edits either work on Copy(_draft) and pass the result to
 * CommitEdit, or hand a lambda to Edit. CommitEdit is reached only after every check has passed,
 * so a throw leaves the edit uncommitted. Read-only queries derive definitions from
 * _draft.Program, and observations come from _runtime for a given run generation. Pausing stops
 * the run clock while holding _nativeGate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class ModularSignalWorkspaceService
{
    /// <summary>
    /// Holds _nativeGate so that stopping the clock and recording the pause run as one step against
    /// other code that takes the same gate. The evidence entry is written only when a _runEvidence
    /// recorder exists.
    /// </summary>
    public void PauseContinuous()
    {
        lock (_nativeGate)
        {
            StopClock();
            _runEvidence?.State(EvidenceSeconds, "Clock paused");
        }
    }

    /// <summary>
    /// Clears the run identity by setting the epoch to Guid.Empty and dropping the generation, then
    /// disposes the timer. It takes no lock itself; PauseContinuous calls it under _nativeGate.
    /// </summary>
    private void StopClock()
    {
        _runEpoch = Guid.Empty;
        _runGeneration = null;
        _runTimer?.Dispose();
        _runTimer = null;
    }

    /// <summary>
    /// Builds a complete example program and replaces the draft outright instead of going through
    /// CommitEdit. For each module index from 1 to moduleCount, an I/O instance is created from the
    /// embedded PointConfig{index}.xml, and TI points 1 to 4 are bound as temperature feedback. For
    /// example, moduleCount 2 yields module-1 with kiltech-1 and module-2 with kiltech-2.
    /// </summary>
    public void CreateWaterExample(int moduleCount, bool reverseCondenser = false)
    {
        var program = ModularWaterExampleFactory.Create(moduleCount, reverseCondenser);
        for (var index = 1; index <= moduleCount; index++)
        {
            var io = PointConfigFunctionService.CreateIoInstanceFromPointMap(
                $"kiltech-{index}",
                $"module-{index}",
                "I/O 1",
                new ProjectPointConfiguration { XmlContent = Embedded($"PointConfig{index}.xml") });
            // Only TI points with Index 1 to 4 become degC model feedback; any other point keeps
            // its role from the point map.
            foreach (var point in io.Points.Where(point => point.Type == "TI" && point.Index <= 4))
            {
                point.UnitId = "degC";
                point.Role = TelteRex.Models.ProjectIoPointRole.ModelFeedback;
            }

            program.IoInstances.Add(io);
            var names = new[] { "EvaporatorEnteringTemperature", "EvaporatorLeavingTemperature", "CondenserEnteringTemperature", "CondenserLeavingTemperature" };
            // The position in names fixes the TI index: names[point] binds to TI point+1, so
            // CondenserEnteringTemperature at position 2 reads TI 3.
            for (var point = 0; point < names.Length; point++)
            {
                // The builder returns a program, and that result is reassigned on every pass so
                // later bindings build on earlier ones.
                program = _builder.BindOutputToIoFeedback(program, $"module-{index}", names[point],
                    new ProjectIoPointReference(io.Id, "TI", point + 1));
            }
        }

        // A fresh package identity is issued, and the path and saved snapshot are reset to empty
        // strings.
        _draft = new ModularSignalProject { Program = program };
        _identity = ModularSignalPackageService.NewIdentity();
        ProjectPath = string.Empty;
        _saved = string.Empty;
    }

    public void ConnectWater(ModuleWaterPortReference source, ModuleWaterPortReference target)
    {
        var next = Copy(_draft);
        // Each connection gets a new id of "water-" followed by the Guid in 32-digit "N" format,
        // so repeated connections between the same ports still get distinct ids.
        next.Program = _builder.ConnectWater(next.Program, "water-" + Guid.NewGuid().ToString("N"), source, target);
        CommitEdit(next);
    }

    public void DisconnectWater(string id)
    {
        var next = Copy(_draft);
        next.Program = _builder.DisconnectWater(next.Program, id);
        CommitEdit(next);
    }

    /// <summary>
    /// The finite check runs inside the Edit lambda, so NaN or an infinity throws before anything
    /// is written.
    /// </summary>
    public void ConfigureWaterFixture(string nodeId, double value)
    {
        Edit(program =>
        {
            if (!double.IsFinite(value)) throw new ArgumentException("Use a finite engineering value.", nameof(value));
            // The target must be a Constant node inside a module built from the
            // prescribed-water-boundaries template. No match throws ArgumentException through ??;
            // SingleOrDefault throws if the id matches in more than one such module.
            var node = program.Modules
                .Where(module => module.TemplateId == "builtin:prescribed-water-boundaries")
                .SelectMany(module => module.Graph.Nodes)
                .SingleOrDefault(node => node.Id == nodeId && node.Kind == VisualGraphNodeKind.Constant)
                ?? throw new ArgumentException("Select a prescribed water fixture value.", nameof(nodeId));
            node.Value = value;
        });
    }

    public IReadOnlyList<ModuleWaterPortObservation> WaterObservations(Guid generation)
        => _runtime.CaptureWaterPorts(generation);

    public IReadOnlyList<ModularWaterInventoryDefinition> WaterInventoryDefinitions()
        => WaterInventories(_draft.Program);

    public static IReadOnlyList<ModularWaterInventoryDefinition> WaterInventories(ProjectPlantProgramDefinition program)
        // Every water segment is listed; only explicit water storage is enabled, and a plain
        // stream becomes storage when it is configured.
        => program.Modules.SelectMany(module => module.Graph.Nodes
            .Where(node => IsWaterSegment(node, node.Id))
            .Select(node => ToWaterInventory(module, node))).ToArray();

    /// <summary>
    /// ConfigureWaterStorage does the validation and writing inside the edit.
    /// </summary>
    public void ConfigureWaterInventory(string nodeId, double mass, double initial)
        => Edit(program => ConfigureWaterStorage(program, nodeId, mass, initial));

    public IReadOnlyList<ModularWaterInventoryObservation> WaterInventoryObservations(Guid generation)
        => _runtime.CaptureWaterInventory(generation);

    /// <summary>
    /// LegacyLoop's result is null-forgiven, so every recirculation is expected to convert.
    /// </summary>
    public IReadOnlyList<ModularWaterLoopDefinition> WaterLoopDefinitions()
        => _draft.Program.WaterRecirculations.Select(loop => LegacyLoop(loop)!).ToArray();

    public IReadOnlyList<ModularWaterLoopObservation> WaterLoopObservations(Guid generation)
        => _runtime.CaptureWaterLoops(generation);

    /// <summary>
    /// Packs mass and initial temperature under the basin parameter keys and rejects combinations
    /// that ModularWaterInventoryParameters.Valid refuses.
    /// </summary>
    private static Dictionary<string, double> BasinParameters(double mass, double initial)
    {
        var parameters = new Dictionary<string, double>
        {
            ["WaterMassKg"] = mass,
            ["InitialTemperatureC"] = initial
        };
        if (!ModularWaterInventoryParameters.Valid(parameters))
            throw new ArgumentException("Specify a finite positive basin water mass and finite initial temperature.");
        return parameters;
    }

    /// <summary>
    /// Turns an open condenser path into a recirculation. It finds the tower's water output, the
    /// port whose temperature signal comes from the tower's LeavingTemperature, and traces the loop
    /// back from there. It converts the supply basin constant into a WaterBasin block, then
    /// validates the whole program. The new recirculation id is returned.
    /// </summary>
    public string CloseCondenserLoop(string towerNodeId, double mass, double initial)
    {
        // Parameters are checked before the draft is copied, so bad mass or temperature fails
        // before any work is done.
        var parameters = BasinParameters(mass, initial);
        var next = Copy(_draft);
        var program = next.Program;
        // Single throws when no tower has this node id or when more than one water output matches.
        var tower = CoolingTowers(program).Single(value => value.NodeId == towerNodeId);
        var module = program.Modules.Single(candidate => candidate.InstanceId == tower.ModuleId);
        var water = module.WaterPorts.Single(port => port.Direction == "Output"
            && module.Ports.Any(signal => signal.Direction == port.Direction && signal.Name == port.TemperaturePort
                && signal.NodeId == towerNodeId && signal.NodePort == "LeavingTemperature"));
        var cooledReturn = new ModuleWaterPortReference(module.InstanceId, water.Name);
        var path = PlantProgramService.TraceWaterLoop(program, cooledReturn);
        // Only a Constant in degC can become the basin; a Block such as an existing WaterBasin is
        // rejected.
        if (path.Basin.Kind != VisualGraphNodeKind.Constant || path.Basin.UnitId != "degC")
            throw new InvalidOperationException("Select a water path starting at an explicit temperature constant in degrees Celsius; an existing loop or authored supply logic cannot be replaced.");
        // The Constant's Value is cleared because the temperature now comes from the basin's
        // InitialTemperatureC parameter.
        path.Basin.Kind = VisualGraphNodeKind.Block;
        path.Basin.BlockType = "WaterBasin";
        path.Basin.Value = null;
        path.Basin.Parameters = parameters;
        var recirculationId = PlantProgramService.ScopedIdentity(path.Supply.ModuleId, "recirculation", path.Supply.PortName);
        program.WaterRecirculations.Add(new ProjectWaterRecirculation
        {
            Id = recirculationId,
            Supply = path.Supply,
            CooledReturn = cooledReturn
        });
        // A new checker with fresh registries and the program's own I/O catalog validates the
        // copy. On failure the diagnostics are joined into one exception and CommitEdit is not
        // reached.
        var checker = new PlantProgramService(new SystemPointRegistry(), new ReusableBlockLibrary());
        checker.RegisterIoCatalog(program);
        var validation = checker.Validate(program);
        if (!validation.Succeeded)
            throw new InvalidOperationException(string.Join(Environment.NewLine, validation.Diagnostics.Select(item => item.Message)));
        program.Description = "Coupled condenser circulation with explicit basin and chiller water masses. Flow and tower commands remain external. Review thermal balance on Condenser loops; pressure networks and physical channels remain pending.";
        CommitEdit(next);
        return recirculationId;
    }

    /// <summary>
    /// Finds the basin by tracing from the loop's cooled return, the same start CloseCondenserLoop
    /// used, and replaces all of its parameters.
    /// </summary>
    public void ConfigureWaterBasin(string loopId, double mass, double initial)
        => Edit(program =>
        {
            var parameters = BasinParameters(mass, initial);
            var loop = program.WaterRecirculations.Single(loop => loop.Id == loopId);
            PlantProgramService.TraceWaterLoop(program, loop.CooledReturn).Basin.Parameters = parameters;
        });

    /// <summary>
    /// Reverses CloseCondenserLoop. It follows the supply water port to its temperature output
    /// node, which must be a WaterBasin. That node becomes a Constant with the given temperature,
    /// its basin parameters are cleared, and the recirculation entry is removed.
    /// </summary>
    public void OpenCondenserLoop(string loopId, double fixedSupplyTemperature)
        => Edit(program =>
        {
            if (!double.IsFinite(fixedSupplyTemperature))
                throw new ArgumentException("Specify a finite fixed supply temperature.");
            var loop = program.WaterRecirculations.Single(a => a.Id == loopId);
            var module = program.Modules.Single(module => module.InstanceId == loop.Supply.ModuleId);
            var water = module.WaterPorts.Single(c => c.Name == loop.Supply.PortName);
            var port = module.Ports.Single(d => d.Name == water.TemperaturePort && d.Direction == "Output");
            var node = module.Graph.Nodes.Single(node => node.Id == port.NodeId && node.BlockType == "WaterBasin");
            node.Kind = VisualGraphNodeKind.Constant;
            node.BlockType = null;
            node.Value = fixedSupplyTemperature;
            node.Parameters.Clear();
            program.WaterRecirculations.Remove(loop);
            program.Description = "Open water paths with explicit supply temperatures. Review remaining recirculations on Condenser loops and individual water masses on Water storage.";
        });

    public IReadOnlyList<ModularWaterValveDefinition> ValveDefinitions()
        => WaterValves(_draft.Program);

    /// <summary>
    /// A valve is listed only if the inlet's IsolationValvePort names an output port on a
    /// WaterIsolationValve node; otherwise the null is dropped by OfType. Missing Open or Stuck
    /// input ports make Single throw. Absent parameters read as 0.
    /// </summary>
    public static IReadOnlyList<ModularWaterValveDefinition> WaterValves(ProjectPlantProgramDefinition program)
        => program.Modules.SelectMany(module => module.WaterPorts
            .Where(inlet => inlet.IsolationValvePort is not null)
            .Select(inlet =>
            {
                var port = module.Ports.FirstOrDefault(a => a.Name == inlet.IsolationValvePort && a.Direction == "Output");
                var node = module.Graph.Nodes.FirstOrDefault(b => b.Id == port?.NodeId && b.BlockType == "WaterIsolationValve");
                if (node is null) return null;
                return new ModularWaterValveDefinition(module.InstanceId, node.Id, inlet.Name,
                    $"{module.DisplayName} [{module.InstanceId}] / {inlet.Name} isolation valve",
                    module.Ports.Single(c => c.NodeId == node.Id && c.NodePort == "Open" && c.Direction == "Input").Name,
                    module.Ports.Single(d => d.NodeId == node.Id && d.NodePort == "Stuck" && d.Direction == "Input").Name,
                    node.Parameters.GetValueOrDefault("TravelSeconds"), node.Parameters.GetValueOrDefault("OpenThresholdPercent"), node.Parameters.GetValueOrDefault("InitialPositionPercent"));
            }))
            .OfType<ModularWaterValveDefinition>().ToArray();

    /// <summary>
    /// Inserts one valve per input water port that has none. Modules are snapshotted with ToArray
    /// while their graphs and ports are extended. If no inlet qualifies, the throw at the end
    /// prevents a commit.
    /// </summary>
    public void AddWaterIsolationValves()
    {
        var next = Copy(_draft);
        var program = next.Program;
        var inserted = 0;
        foreach (var module in program.Modules.ToArray())
        foreach (var inlet in module.WaterPorts.Where(port => port.Direction == "Input"))
        {
            if (inlet.IsolationValvePort is not null) continue;
            var flow = module.Ports.Single(port => port.Name == inlet.MassFlowPort && port.Direction == "Input");
            // Inlets whose flow port feeds an existing node of another block type are skipped. If
            // no node with that id exists, the inlet is not skipped here.
            if (module.Graph.Nodes.Any(node => node.Id == flow.NodeId && node.BlockType != "WaterInventory")) continue;
            var outlet = module.WaterPorts.SingleOrDefault(port => port.Direction == "Output" && port.Side == inlet.Side);
            // The inlet needs exactly one output water port on the same Side and a node named
            // after the flow node plus "-storage". More than one such outlet makes SingleOrDefault
            // throw instead.
            if (outlet is null || !module.Graph.Nodes.Any(node => node.Id == flow.NodeId + "-storage"))
                throw new InvalidOperationException("The valve starter action requires one conserved WaterStream or WaterInventory segment per inlet.");
            var id = PlantProgramService.ScopedIdentity(module.InstanceId, "water-valve", inlet.Name);
            // Interface names derive from the inlet name: an inlet X gets XValveOpen, XValveStuck,
            // XValveAvailable and XValvePosition.
            var open = inlet.Name + "ValveOpen";
            var stuck = inlet.Name + "ValveStuck";
            var available = inlet.Name + "ValveAvailable";
            var position = inlet.Name + "ValvePosition";
            // The node id must be unused in every module, and the four port names and node id must
            // be unused in this module.
            if (program.Modules.Any(candidate => candidate.Graph.Nodes.Any(node => node.Id == id))
                || module.Ports.Any(port => port.NodeId == id || port.Name == open || port.Name == stuck || port.Name == available || port.Name == position))
                throw new InvalidOperationException("A valve node or interface identity is already in use.");
            module.Graph.Nodes.Add(new VisualGraphNode
            {
                Id = id, Kind = VisualGraphNodeKind.Block, ModuleId = module.InstanceId, BlockType = "WaterIsolationValve",
                DisplayName = inlet.Name + " isolation valve",
                Parameters = new Dictionary<string, double> { ["TravelSeconds"] = 3, ["OpenThresholdPercent"] = 95, ["InitialPositionPercent"] = 0 }
            });
            module.Ports.Add(new ProjectPlantModulePortDefinition { Name = open, NodeId = id, NodePort = "Open", Direction = "Input", Role = "Command", PointType = "Boolean", UnitId = "Boolean" });
            module.Ports.Add(new ProjectPlantModulePortDefinition { Name = stuck, NodeId = id, NodePort = "Stuck", Direction = "Input", Role = "Disturbance", PointType = "Boolean", UnitId = "Boolean" });
            module.Ports.Add(new ProjectPlantModulePortDefinition { Name = available, NodeId = id, NodePort = "Available", Direction = "Output", PointType = "Boolean", UnitId = "Boolean" });
            module.Ports.Add(new ProjectPlantModulePortDefinition { Name = position, NodeId = id, NodePort = "Position", Direction = "Output", PointType = "Number", UnitId = "Ratio" });
            inlet.SeriesOutletPort = outlet.Name;
            // IsolationValvePort stores the Available output name, which WaterValves later uses to
            // find the valve node.
            inlet.IsolationValvePort = available;
            // New valves start with the Open fixture true and the Stuck fixture false.
            SetValveFixtureCore(program, module.InstanceId, open, true);
            SetValveFixtureCore(program, module.InstanceId, stuck, false);
            inserted++;
        }
        if (inserted == 0) throw new InvalidOperationException("No unconfigured water inlets remain. Select an existing valve to edit it.");
        program.Description = "Independent evaporator and condenser series paths with local isolation-valve travel and whole-string flow availability. Water supply and heat providers remain explicit. No pressure/resistance solution, parallel split, bypass or tower dynamics. Water storage is configured per segment; physical channels are inactive.";
        next.Program = program;
        CommitEdit(next);
    }
    /// <summary>
    /// ConfigureHydraulicBlock receives the expected block type, WaterIsolationValve, along with
    /// all three parameters, so each edit supplies a full set.
    /// </summary>
    public void ConfigureWaterValve(string nodeId, double travel, double threshold, double initial)
        => ConfigureHydraulicBlock(nodeId, "WaterIsolationValve", new Dictionary<string, double>
        {
            ["TravelSeconds"] = travel, ["OpenThresholdPercent"] = threshold, ["InitialPositionPercent"] = initial
        });

    /// <summary>
    /// The valve is resolved from the current draft, and the stuck flag picks which input to
    /// rebind. Any existing input on that port is cleared on the copy before the I/O source is
    /// bound.
    /// </summary>
    public void BindWaterValveInput(string nodeId, bool stuck, ProjectIoPointReference source)
    {
        var valve = ValveDefinitions().Single(valve => valve.NodeId == nodeId);
        var port = stuck ? valve.StuckInput : valve.OpenInput;
        var next = Copy(_draft);
        ClearValveInput(next.Program, valve.ModuleId, port);
        next.Program = _builder.BindInputToIoSource(next.Program, valve.ModuleId, port, source);
        CommitEdit(next);
    }

    /// <summary>
    /// The valve is looked up before Edit, and both fixtures are set in a single edit.
    /// </summary>
    public void SetWaterValveFixtures(string nodeId, bool open, bool stuck)
    {
        var valve = ValveDefinitions().Single(a => a.NodeId == nodeId);
        Edit(program =>
        {
            SetValveFixtureCore(program, valve.ModuleId, valve.OpenInput, open);
            SetValveFixtureCore(program, valve.ModuleId, valve.StuckInput, stuck);
        });
    }
}
