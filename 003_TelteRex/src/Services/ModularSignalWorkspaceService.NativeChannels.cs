/*
 * Opens, stops and lists the controller channels of the activated modular project, and builds and
 * drives a local commissioning chiller scenario. Every channel and local-scenario entry point
 * takes the _nativeGate lock, and the same lock object is handed to each channel host.
 * _nativeHosts keeps at most one host per channel id. The local-stimulus methods refuse to run
 * while controller channels are running, so the two ways of driving the plant do not overlap. The
 * parallel water helpers read existing manifold modules or build a new manifold template.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;
using System.Linq;

namespace TelteRex.Services;

public sealed partial class ModularSignalWorkspaceService
{
    /// <summary>
    /// Starts a channel only when a generation is active and the draft has no unactivated edits. A
    /// host that is already running makes the call a no-op. A stopped host is disposed and
    /// replaced.
    /// </summary>
    public void StartNativeChannel(string id)
    {
        lock (_nativeGate)
        {
            if (ActiveGeneration is not { } generation) throw new InvalidOperationException("Activate the modular project first.");
            if (HasUnactivatedChanges) throw new InvalidOperationException("Activate the edited draft before starting its channels.");
            if (_nativeHosts.TryGetValue(id, out var current))
            {
                if (current.Running) return;
                current.Dispose();
            }
            // Single throws when the id matches no channel in the captured program, or matches
            // more than one.
            var channel = _runtime.CaptureProgram()!.Communication.Channels.Single(channel => channel.Id == id);
            var settings = ModularNativeChannelSettings.FromChannel(channel);
            // Resources are checked before the host is built, so a missing resource fails without
            // creating a host.
            CommunicationChannelResources.Require(channel.DisplayName, settings, _resourceInventory());
            try
            {
                // The session factory reads _nextCycle each time it is invoked, not once at start.
                // The host also gets a separate delegate that returns the current _nextCycle.
                _nativeHosts[id] = new ModularNativeChannelHost(
                    settings, _nativeGate,
                    () => new ModularNativeRegisterSession(_runtime, generation, id, _nextCycle, settings.TemperatureCurve),
                    () => _nextCycle);
            }
            catch (Exception exception) when (CommunicationChannelResources.IsResourceError(exception))
            {
                // Only resource errors are logged and rethrown as an open failure that names the
                // endpoint. Any other exception propagates unchanged and is not logged here.
                _runEvidence?.Event(EvidenceSeconds, "Channel failure", channel.Id, exception.Message);
                throw CommunicationChannelResources.OpenFailure(channel.DisplayName, CommunicationChannelResources.Endpoint(settings), exception);
            }
            _runEvidence?.State(EvidenceSeconds, "Listening", "External controller");
            _runEvidence?.Event(EvidenceSeconds, "Channel opened", channel.Id, CommunicationChannelResources.Endpoint(settings));
        }
    }
    /// <summary>
    /// The disposed host stays in _nativeHosts, so NativeChannels still reports its last status and
    /// counters until a later start replaces it. An unknown id does nothing and records no event.
    /// </summary>
    public void StopNativeChannel(string id)
    {
        lock (_nativeGate)
            if (_nativeHosts.TryGetValue(id, out var host))
            {
                host.Dispose();
                _runEvidence?.Event(EvidenceSeconds, "Channel closed", id, "Stopped by operator.");
            }
    }
    /// <summary>
    /// Unlike StopNativeChannel, this also empties the map, so afterwards every channel reports as
    /// Stopped with zero counts.
    /// </summary>
    private void StopNativeChannels() { foreach (var host in _nativeHosts.Values) host.Dispose(); _nativeHosts.Clear(); }
    /// <summary>
    /// Reads channels from the active runtime program and falls back to the draft when no program
    /// is captured. A channel with no host reports "Stopped", not running, zero requests and zero
    /// rejections.
    /// </summary>
    public IReadOnlyList<ModularNativeChannelSnapshot> NativeChannels()
    {
        lock (_nativeGate)
            return (_runtime.CaptureProgram()?.Communication.Channels ?? _draft.Program.Communication.Channels).Select(channel =>
            {
                _nativeHosts.TryGetValue(channel.Id, out var host);
                return new ModularNativeChannelSnapshot(channel.Id, channel.DisplayName, host?.Status ?? "Stopped",
                    host?.Running == true, host?.Requests ?? 0, host?.Rejected ?? 0, host?.LastRequest ?? "No controller request.");
            }).ToArray();
    }

    /// <summary>
    /// The example is built on a separate service instance, so this service's draft and identity
    /// change only in the last statement. Only one or two modules are accepted.
    /// </summary>
    public void CreateOperatingChiller(int moduleCount = 1)
    {
        if (moduleCount is not (1 or 2)) throw new ArgumentOutOfRangeException(nameof(moduleCount));
        var plant = new ModularSignalWorkspaceService(null);
        plant.CreateChillerEquipmentExample(moduleCount);
        plant.ConfigureWaterFixture("boundary/EvaporatorSupplyTemperature", 12);
        plant.AttachBundledVtxBehaviors();
        foreach (var module in plant.CaptureDraft().Program.Modules.SelectMany(module => module.Equipment))
            plant.ConfigureCompressorEnergy(module.StableId, 200);
        // Module instance ids follow the pattern module-1 … module-N. For two modules, both
        // module-1 and module-2 get their compressor energy connected to water.
        for (var moduleIndex = 1; moduleIndex <= moduleCount; moduleIndex++) plant.ConnectCompressorEnergyToWater($"module-{moduleIndex}");
        plant.AddSharedWaterPumps();
        plant.ApplyNativePilotChannels();
        foreach (var inventory in plant.WaterInventoryDefinitions())
            plant.ConfigureWaterInventory(inventory.NodeId, 500, inventory.DisplayPath.Contains("Evaporator") ? 12 : 28);
        // The tower hangs off the condenser outlet of the last module. With two chillers in
        // series, that is module-2.
        var towerId = plant.AddCoolingTower(new ModuleWaterPortReference($"module-{moduleCount}", "CondenserOutlet"), 80, 800, 3, 20);
        var tower = plant.CoolingTowerDefinitions().Single(tower => tower.NodeId == towerId);
        plant.CloseCondenserLoop(tower.NodeId, 2000, 28);
        plant.BindCoolingTowerInput(tower.NodeId, "FanSpeed", new("kiltech-1", "AO", 1));
        plant.BindCoolingTowerInput(tower.NodeId, "Bypass", new("kiltech-1", "AO", 2));
        plant.BindCoolingTowerInput(tower.NodeId, "Enabled", new("kiltech-1", "DO", 12));
        var houseProgram = plant.CaptureDraft().Program;
        // Each chiller's own DO1 drives its compressor interlocks.
        foreach (var module in houseProgram.Modules.Where(module => module.ModuleType == "Chiller"))
        {
            // Single requires exactly one I/O instance owned by each chiller module. Zero or
            // several instances throw.
            foreach (var device in module.Equipment)
                plant.BindIoToCompressor(new ProjectIoPointReference(houseProgram.IoInstances.Single(io => io.OwnerModuleId == module.InstanceId).Id, "DO", 1),
                    new(device.StableId, "InterlockClosed"));
        }
        plant.ApplyNativePilotChannels();
        plant.ApplyNativeModuleChannels();
        plant.Rename(moduleCount == 1 ? "One operating water-cooled chiller" : "Two operating water-cooled chillers in series");
        // Channels are cleared after the pilot and module channels are applied, so the saved
        // example runs only the local scenario: every observed DO and AO gets a test stimulus,
        // and unconnected inputs become visible commissioning fixtures.
        plant.Edit(program =>
        {
            plant.AddCommissioningFixtures(program);
            DescribeChillerPlant(program, moduleCount);
            // A stimulus is created for each DO and AO point whose role is ExternalObservation.
            // These are the only points that RequireLocalStimuli later accepts.
            program.LocalIoStimuli = program.IoInstances.SelectMany(io => io.Points
                .Where(point => point.Type is "DO" or "AO" && point.Role == ProjectIoPointRole.ExternalObservation)
                .Select(point => CreateLocalStimulus(io, point))).ToList();
            program.Communication.Channels.Clear();
        });
        // The built draft is adopted with a fresh package identity, and ProjectPath and _saved are
        // reset.
        _draft = plant.CaptureDraft(); _identity = ModularSignalPackageService.NewIdentity(); ProjectPath = ""; _saved = "";
    }
    /// <summary>
    /// Drives every stored local stimulus as a manual value, then sets each compressor's test
    /// demand. Stimuli are applied one at a time, so a rejected write throws after the earlier ones
    /// have already been applied.
    /// </summary>
    public void ApplyLocalChillerStimulus(Guid generation, bool enabled, double demand = 60, string owner = "Local commissioning scenario")
    {
        lock (_nativeGate)
        {
            // NaN, infinities and values outside 0 to 100 are rejected before any state is
            // touched.
            if (!double.IsFinite(demand) || demand is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(demand), "Demand must be between 0 and 100 percent.");
            if (HasRunningNativeChannels) throw new InvalidOperationException("Stop controller channels and reactivate before using the local scenario.");
            var program = CaptureActiveProgram() ?? throw new InvalidOperationException("Activate the chiller first.");
            RequireLocalStimuli(program);
            _runEvidence?.State(EvidenceSeconds, "Local stimuli", "Local scenario");
            foreach (var stimulus in program.LocalIoStimuli)
            {
                var reference = stimulus.Point;
                // A DO becomes true only when enabled and its stored value is 1. An AO stored at
                // 45 becomes 45 when enabled and 0.0 when disabled.
                object value = reference.Type == "DO" ? enabled && stimulus.Value == 1 : enabled ? stimulus.Value : 0d;
                // Single requires exactly one control whose effective source is this point. The
                // existing manual override's token, if any, is passed along with the new value.
                var manual = Controls(generation).Single(control => control.Effective.Source.Reference == reference).Manual;
                var result = ApplyManual(generation, reference, value, owner, manual?.Token);
                if (!result.Accepted) throw new InvalidOperationException(result.Message);
            }
            // Disabling submits a demand of 0 instead of the requested demand.
            foreach (var compressor in CompressorSnapshots(generation))
                SubmitCompressorTestInput(generation, compressor.DeviceId, new(enabled ? demand : 0, false, true, 480, false));
        }
    }

    /// <summary>
    /// Validates the stored scenario before use. The list must be non-empty, each stimulus must
    /// carry a complete and distinct point, and each point must exist as an observed DO holding 0
    /// or 1, or an observed percent AO holding 0 to 100. For example, an AO in percent with value
    /// 120 throws.
    /// </summary>
    internal static void RequireLocalStimuli(TelteRex.Models.ProjectPlantProgramDefinition program)
    {
        if (program.LocalIoStimuli is null || program.LocalIoStimuli.Count <= 0)
            throw new InvalidOperationException("This project has no local I/O scenario. Use an operating starter or configure its test inputs before Run local.");
        // Because || short-circuits, the Distinct check only runs once no stimulus or point is
        // null. Distinct relies on the equality of the point reference type.
        if (program.LocalIoStimuli.Any(static stimulus => stimulus?.Point is null) ||
            program.LocalIoStimuli.Select(static stimulus => stimulus.Point).Distinct().Count() != program.LocalIoStimuli.Count)
            throw new InvalidOperationException("Local scenario inputs must have unique, complete I/O coordinates.");
        foreach (var stimulus in program.LocalIoStimuli)
        {
            // SingleOrDefault returns null for a missing I/O instance, which then fails the
            // point-is-null test below.
            var io = program.IoInstances.SingleOrDefault(io => io.Id == stimulus.Point.IoInstanceId);
            var point = io?.Points.SingleOrDefault(p => p.Type == stimulus.Point.Type && p.Index == stimulus.Point.Index);
            if (point is null || point.Role != ProjectIoPointRole.ExternalObservation || !double.IsFinite(stimulus.Value) ||
                !((point.Type == "DO" && stimulus.Value is 0 or 1) ||
                (point.Type == "AO" && point.UnitId == "percent" && stimulus.Value is >= 0 and <= 100)))
                throw new InvalidOperationException($"Local scenario target {stimulus.Point.IoInstanceId}/{stimulus.Point.Type}-{stimulus.Point.Index} requires an observed DO contact or percent AO value.");
        }
    }
    /// <summary>
    /// Changes only the DemandPercent of each compressor in the module and keeps the rest of its
    /// current command through the with expression.
    /// </summary>
    public void ApplyLocalModuleDemand(Guid generation, string moduleId, double demand)
    {
        lock (_nativeGate)
        {
            if (!double.IsFinite(demand) || demand is < 0 or > 100)
                throw new ArgumentOutOfRangeException(nameof(demand), "Demand must be between 0 and 100 percent.");
            if (HasRunningNativeChannels)
                throw new InvalidOperationException("Local demand is unavailable while controller channels are running.");
            var compressors = CompressorSnapshots(generation).Where(c => c.ModuleId == moduleId).ToArray();
            if (compressors.Length == 0) throw new InvalidOperationException("Select an active chiller with compressor behaviors.");
            // Demand is refused when any compressor in the module has a native command channel or
            // a graph source bound to DemandPercent, because the test input would compete with
            // that owner.
            if (compressors.Any(c => c.NativeCommandChannel != null || c.CommandSources.ContainsKey(nameof(ModularCompressorTestInput.DemandPercent))))
                throw new InvalidOperationException("This module's demand is owned by a controller or graph signal. Reactivate a local scenario before changing its test demand.");
            foreach (var compressor in compressors)
                SubmitCompressorTestInput(generation, compressor.DeviceId, compressor.Command with { DemandPercent = demand });
        }
    }

    /// <summary>
    /// Lists only modules whose graph contains a water junction node. A module whose manifold
    /// cannot be read still appears, through the fallback below, instead of failing the whole list.
    /// </summary>
    public IReadOnlyList<ModularParallelWaterDefinition> ParallelWaterDefinitions() =>
        _draft.Program.Modules.Where(module => module.Graph.Nodes.Any(PlantProgramService.IsWaterJunction)).Select(module =>
        {
            try
            {
                return PlantProgramService.ReadParallelManifold(module);
            }
            catch (InvalidOperationException)
            {
                // A sealed or hand-imported package can use its water ports as
                // the only reliable public interface. Keep that module visible
                // and unverified so the operator can correct its manifold.
                var supply = module.WaterPorts.FirstOrDefault();
                // The fallback takes its side from the first water port, or Evaporator when the
                // module has none. Its Supply and MixedReturn references point at the module
                // itself.
                return new ModularParallelWaterDefinition(module.InstanceId, module.DisplayName + " / Review manifold interface", "", "",
                    supply?.Side ?? ModuleWaterSide.Evaporator, new(module.InstanceId, "Supply"),
                    new(module.InstanceId, "MixedReturn"), [], false, 0, 0, 0);
            }
        }).ToArray();

    /// <summary>
    /// Builds a manifold with one split node and one mix node, sized by the weight count. For
    /// weights [1, 3], the split is "WaterSplit/2" with Weight0 = 1 and Weight1 = 3, and ports
    /// Supply, MixedReturn, Branch1, Branch2, Return1 and Return2 are created.
    /// </summary>
    public static ProjectPlantModuleTemplate ParallelWaterTemplate(ModuleWaterSide side, IReadOnlyList<double> weights)
    {
        if (!Enum.IsDefined(side) || weights.Count < 2 || weights.Any(weight => !double.IsFinite(weight) || weight <= 0))
            throw new ArgumentException("Choose a water side and at least two finite positive branch weights.");
        var template = new ProjectPlantModuleTemplate { Id = "builtin:parallel-water-manifold", DisplayName = $"{side} parallel manifold", ModuleType = "WaterSystem" };
        // Adds a temperature signal port and a flow signal port on the given node, plus a water
        // port that pairs them. Only input ports are marked required.
        void Water(string name, string node, string temperature, string flow, bool input)
        {
            var direction = input ? "Input" : "Output";
            template.Ports.Add(new ProjectPlantModulePortDefinition { Name = name + "Temperature", IsAuthored = true, IsRequired = input, Direction = direction, NodeId = node, NodePort = temperature, SignalType = "Number", Dimension = "Temperature" });
            template.Ports.Add(new ProjectPlantModulePortDefinition { Name = name + "Flow", IsAuthored = true, IsRequired = input, Direction = direction, NodeId = node, NodePort = flow, SignalType = "Number", Dimension = "MassFlow" });
            template.WaterPorts.Add(new ProjectModuleWaterPort { Name = name, Side = side, Direction = direction, IsRequired = input, TemperaturePort = name + "Temperature", MassFlowPort = name + "Flow" });
        }
        template.Graph.Nodes.Add(new VisualGraphNode { Id = "split", Kind = VisualGraphNodeKind.Block, BlockType = "WaterSplit/" + weights.Count, DisplayName = "Prescribed branch allocation", Parameters = weights.Select((weight, index) => (weight, index)).ToDictionary(pair => "Weight" + pair.index, pair => pair.weight) });
        template.Graph.Nodes.Add(new VisualGraphNode { Id = "mix", Kind = VisualGraphNodeKind.Block, BlockType = "WaterMix/" + weights.Count, DisplayName = "Return water mixing" });
        Water("Supply", "split", "Temperature", "Flow", true);
        // The mixed return exposes the mix node's MassFlow port, while the supply uses the split
        // node's Flow port.
        Water("MixedReturn", "mix", "Temperature", "MassFlow", false);
        for (var index = 0; index < weights.Count; index++)
        {
            // Branch and return numbering starts at 1, while node port suffixes start at 0.
            // Branch1 therefore maps to the split's Temperature0 and Flow0, and Return1 maps to
            // the mix's Temperature0 and Flow0.
            Water("Branch" + (index + 1), "split", "Temperature" + index, "Flow" + index, false);
            Water("Return" + (index + 1), "mix", "Temperature" + index, "Flow" + index, true);
        }
        return template;
    }
}
