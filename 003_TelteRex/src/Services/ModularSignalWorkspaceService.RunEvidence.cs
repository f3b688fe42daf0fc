/*
 * Keeps a workspace program's communication routing in step and records run evidence while the
 * program runs. Routing edits go through Edit: single endpoints are assigned or removed, and
 * native channel setups rebuild the channel and assignment lists from the modules, I/O instances
 * and equipment. Recording starts with BeginRunEvidence, which snapshots the running program into
 * a recorder. After that, each RecordRunCycle call gathers one time-stamped batch of samples and
 * status transitions from runtime captures, delivered cooling, model node outputs and channel
 * counters. CaptureRunEvidence and HasRunningNativeChannels read shared state under _nativeGate.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Text.Json;
using TelteRex.Models;
namespace TelteRex.Services;

public sealed partial class ModularSignalWorkspaceService
{
    /// <summary>
    /// Replaces the route for one target, keyed by target kind plus target id. If the target
    /// already had an assignment, its Id is kept, so a later DisconnectModuleEndpoint call with
    /// that id still finds it. Otherwise the Id is "endpoint-" plus a 32-hex-digit GUID.
    /// </summary>
    public void AssignModuleEndpoint(ModularEndpointTargetKind kind, string targetId, string channelId, int unitId) => Edit(program =>
    {
        // SingleOrDefault throws if two or more assignments already match, so the code assumes
        // each target has at most one assignment; the remove-then-add below keeps it that way.
        var preserved = program.Communication.Assignments.SingleOrDefault(item => item.TargetKind == kind && item.TargetId == targetId);
        program.Communication.Assignments.RemoveAll(item => item.TargetKind == kind && item.TargetId == targetId);
        program.Communication.Assignments.Add(new() { Id = preserved?.Id ?? "endpoint-" + Guid.NewGuid().ToString("N"), TargetKind = kind, TargetId = targetId, ChannelId = channelId, UnitId = unitId });
    });

    /// <summary>Explicitly disconnects one endpoint without changing model writers, controls, or unrelated communication routes.</summary>
    public void DisconnectModuleEndpoint(string id) => Edit(program => program.Communication.Assignments.RemoveAll(item => item.Id == id));

    /// <summary>Read-only plan for proposed topology.</summary>
    public ModularEquipmentPlan DraftEquipment() => ModularEquipmentPlan.Prepare(_draft.Program);
    /// <summary>
    /// Unlike DraftEquipment, which plans from the draft program, this reads the topology the
    /// runtime holds for the given generation.
    /// </summary>
    public ModularEquipmentPlan ActiveEquipment(Guid generation) => _runtime.CaptureEquipment(generation);

    /// <summary>
    /// The only transport setting is autoStart set to "false", so a channel built here holds no
    /// address or port settings.
    /// </summary>
    private static ProjectProtocolChannelDefinition Channel(string id, string name, ProtocolKind protocol, ProtocolChannelMode mode) => new()
    {
        Id = id, DisplayName = name, Protocol = protocol, Mode = mode,
        TransportSettings = new() { ["autoStart"] = "false" }
    };

    /// <summary>Thread-safe copy of the current recorder state.</summary>
    public ModularRunCapture? CaptureRunEvidence()
    {
        // Returns null until BeginRunEvidence has created a recorder.
        lock (_nativeGate) return _runEvidence?.Capture();
    }

    /// <summary>
    /// The time of the scheduled cycle as seconds since the Unix epoch; a _nextCycle 90 seconds
    /// after the epoch gives 90.0. Every sample and transition in one RecordRunCycle call shares
    /// this value.
    /// </summary>
    private double EvidenceSeconds => (_nextCycle - DateTime.UnixEpoch).TotalSeconds;

    private void BeginRunEvidence(Guid generation)
    {
        // The program is taken from the runtime, not the draft, so the evidence describes what
        // actually runs even if the draft is edited later; it is also kept for RecordRunCycle's
        // delivered-cooling and model-node passes.
        _evidenceProgram = _runtime.CaptureProgram();
        _runEvidence = new(generation, _evidenceProgram.Name,
            JsonSerializer.Serialize(_evidenceProgram, JsonOptions), 3_600, 500_000, 2_000);
    }

    /// <summary>
    /// Does nothing unless BeginRunEvidence has run. It fills one sample list and hands it to the
    /// recorder in a single Append at the end, together with the executed cycle count.
    /// </summary>
    private void RecordRunCycle(Guid generation, ReusableGraphRuntimeSnapshot snapshot)
    {
        if (_runEvidence is null || _evidenceProgram is null) return;
        double seconds = EvidenceSeconds;
        var samples = new List<ModularRunValue>();

        // Each control records its effective value along with the underlying value, its quality
        // and any manual owner, so a manual override shows up next to the value it hides.
        foreach (var state in _runtime.CaptureControls(generation))
        {
            var point = state.Effective;
            var reference = point.Source.Reference;
            string path = EvidenceKey("io", reference.IoInstanceId, reference.Type, reference.Index.ToString(CultureInfo.InvariantCulture));
            // A point with no engineering unit is recorded as "unitless", and Number turns
            // non-numeric or non-finite values into null.
            AppendNumeric(path, point.Source.OwnerModuleId, reference.IoInstanceId, point.Source.DisplayPath, point.Source.Point.EngineeringUnit?.Id ?? "unitless", Number(point.Value), point.Quality,
                point.ValueSource?.ToString() ?? "Unobserved", point.LastWriter, point.SourceTimestampUtc, state.Manual?.OwnerId, Number(state.Underlying.Value),
                state.Underlying.Quality, seconds, samples);
        }
        // Each compressor adds five numeric series (state, demand, interlock, speed, power) and
        // one status transition.
        foreach (var compressor in _runtime.CaptureCompressors(generation))
        {
            string path = compressor.DisplayPath;
            // The demand source falls back from the DemandPercent command source to the native
            // command channel, then to "Local test".
            string demandSource = compressor.CommandSources.GetValueOrDefault("DemandPercent", compressor.NativeCommandChannel ?? "Local test");
            // The state enum is stored as its numeric value, or null while the compressor has no
            // state yet.
            AppendNumeric(EvidenceKey("compressor", compressor.DeviceId, "state"),
                compressor.ModuleId, compressor.DeviceId, path + " / State", "enumeration", compressor.State is { } state ? (double)state : null,
                compressor.Quality, "Compressor behavior", compressor.DeviceId, compressor.TimestampUtc, null, null, null, seconds, samples);
            AppendNumeric(EvidenceKey("compressor", compressor.DeviceId, "demand"),
                compressor.ModuleId, compressor.DeviceId, path + " / Demand", "percent", compressor.EffectiveCommand?.DemandPercent,
                compressor.Quality, demandSource, compressor.NativeCommandChannel ?? "Test command", compressor.CommandTimestampUtc,
                null, null, null, seconds, samples);
            // The interlock is stored as 1.0 for closed and 0.0 for open, or null when there is no
            // effective command.
            AppendNumeric(EvidenceKey("compressor", compressor.DeviceId, "interlock"),
                compressor.ModuleId, compressor.DeviceId, path + " / Effective interlock", "boolean", compressor.EffectiveCommand is null ? null : compressor.EffectiveCommand.InterlockClosed ? 1.0 : 0.0,
                compressor.Quality, compressor.CommandSources.GetValueOrDefault("InterlockClosed", compressor.NativeCommandChannel ?? "Local test"),
                compressor.DeviceId, compressor.TimestampUtc, null, null, null, seconds, samples);
            foreach (var observation in new[] { ("ActualSpeedRPM", "rpm"), ("ActualPowerKW", "kW") })
            {
                // If the observation is missing, value stays null and the series is still written,
                // with Disabled quality and source "Unavailable", so the series keeps its place in
                // every cycle.
                compressor.Values.TryGetValue(observation.Item1, out var value);
                AppendNumeric(EvidenceKey("compressor", compressor.DeviceId, observation.Item1),
                    compressor.ModuleId, compressor.DeviceId, path + " / " + observation.Item1, observation.Item2, value?.Value,
                    value is null ? SystemPointQuality.Disabled : compressor.Quality, value?.Source ?? "Unavailable", compressor.DeviceId,
                    compressor.TimestampUtc, null, null, null, seconds, samples);
            }
            // The transition text combines state, quality and demand source, for example "Awaiting
            // command; quality=…; command=Local test" before the first command arrives.
            _runEvidence.Transition(seconds, "compressor/" + compressor.DeviceId, "Compressor state", path,
                $"{compressor.State?.ToString() ?? "Awaiting command"}; quality={compressor.Quality}; command={demandSource}");
        }

        var waterPorts = _runtime.CaptureWaterPorts(generation);
        // The simulation timestamp must be present here; on a null timestamp, .Value throws
        // InvalidOperationException.
        var delivered = ModularDeliveredCooling.Capture(_evidenceProgram, waterPorts, snapshot.SimulationTimestampUtc!.Value);
        foreach (var module in delivered.Modules) AppendDelivered(module.ModuleId, module.Name, module.Result, false, seconds, samples);
        // The whole-plant result is added after the per-module results and flagged with plant set
        // to true.
        AppendDelivered("plant", "Plant", delivered.Plant, true, seconds, samples);
        // The through-flow value is only meaningful when the plant forms one series path;
        // otherwise it is recorded with Disabled quality.
        AppendNumeric(EvidenceKey("delivered", "plant", "series-flow"), "",
            "plant", "Plant / Common series through-flow", "kg_s", delivered.SingleSeriesPath ? delivered.Plant.MassFlowKgS : null,
            delivered.SingleSeriesPath ? delivered.Plant.Quality : SystemPointQuality.Disabled, delivered.Plant.Detail,
            "Water calorimetry", delivered.Plant.SourceTimestampUtc, null, null, null, seconds, samples);
        // The residual value is always passed on, but its quality is Disabled whenever the plant
        // is not a single series path.
        AppendNumeric(EvidenceKey("delivered", "plant", "series-residual"), "",
            "plant", "Plant / Series cooling reconciliation", "kW", delivered.SeriesBalanceResidualKw,
            delivered.SingleSeriesPath ? delivered.Plant.Quality : SystemPointQuality.Disabled,
            "Sum of chiller delivery minus whole-string delivery", "Water calorimetry", delivered.Plant.SourceTimestampUtc,
            null, null, null, seconds, samples);

        // Each water port gives a temperature series and a mass-flow series, keyed by module and
        // port name.
        foreach (var observation in waterPorts)
        {
            var reference = observation.Reference;
            AppendWater(EvidenceKey("water", reference.ModuleId, reference.PortName, "temperature"), reference.ModuleId, reference.PortName, observation.DisplayPath + " / Temperature", observation.Temperature, "degC", observation.TimestampUtc, seconds, samples);
            AppendWater(EvidenceKey("water", reference.ModuleId, reference.PortName, "flow"), reference.ModuleId, reference.PortName, observation.DisplayPath + " / Flow", observation.MassFlow, "kg_s", observation.TimestampUtc, seconds, samples);
        }
        // Cooling and condenser heat are keyed by device id and stamped with the energy evaluation
        // time, not the port time.
        foreach (var energy in _runtime.CaptureCompressorEnergy(generation))
        {
            var definition = energy.Definition;
            AppendWater(EvidenceKey("energy", definition.DeviceId, "cooling"), definition.ModuleId, definition.DeviceId, definition.DisplayPath + " / Cooling", energy.Cooling, "kW", energy.EvaluationTimestampUtc, seconds, samples);
            AppendWater(EvidenceKey("energy", definition.DeviceId, "condenser"), definition.ModuleId, definition.DeviceId, definition.DisplayPath + " / Condenser heat", energy.CondenserHeat, "kW", energy.EvaluationTimestampUtc, seconds, samples);
        }
        foreach (var tower in _runtime.CaptureCoolingTowers(generation))
            AppendWater(EvidenceKey("tower", tower.Definition.ModuleId, tower.Definition.NodeId), tower.Definition.ModuleId, tower.Definition.NodeId, tower.Definition.DisplayPath + " / Rejected heat", tower.RejectedHeat, "kW", tower.TimestampUtc, seconds, samples);
        // Basin series are keyed by loop id, but the module recorded is the one owning the loop's
        // supply side.
        foreach (var loop in _runtime.CaptureWaterLoops(generation))
        {
            var definition = loop.Definition;
            AppendWater(EvidenceKey("basin", definition.Id, "temperature"), definition.Supply.ModuleId, definition.Id, definition.DisplayPath + " / Basin temperature", loop.BasinTemperature, "degC", loop.TimestampUtc, seconds, samples);
            AppendWater(EvidenceKey("basin", definition.Id, "residual"), definition.Supply.ModuleId, definition.Id, definition.DisplayPath + " / Balance residual", loop.BalanceResidual, "kW", loop.TimestampUtc, seconds, samples);
        }

        // Comment nodes produce no output, so they are excluded. Nodes without a
        // value in this snapshot are skipped.
        foreach (var module in _evidenceProgram.Modules)
            foreach (var node in module.Graph.Nodes.Where(node => node.Kind is not VisualGraphNodeKind.Comment))
                if (snapshot.NodeValues.TryGetValue(node.Id, out var output))
                    AppendWater(EvidenceKey("model", node.Id), module.InstanceId, node.Id, module.DisplayName + " / " + node.DisplayName + " / Primary output", output, output.UnitId, snapshot.SimulationTimestampUtc, seconds, samples);

        // Request and rejection counters are always recorded with Good quality and the simulation
        // timestamp, and each channel also adds a status transition.
        foreach (var channel in NativeChannels())
        {
            AppendNumeric(EvidenceKey("channel", channel.Id, "requests"), "", channel.Id,
                channel.Name + " / Requests", "count", channel.Requests, SystemPointQuality.Good, "Channel counter", channel.Id,
                snapshot.SimulationTimestampUtc, null, null, null, seconds, samples);
            AppendNumeric(EvidenceKey("channel", channel.Id, "rejected"), "", channel.Id,
                channel.Name + " / Rejected requests", "count", channel.Rejected, SystemPointQuality.Good, "Channel counter", channel.Id,
                snapshot.SimulationTimestampUtc, null, null, null, seconds, samples);
            _runEvidence.Transition(seconds, "channel/" + channel.Id, "Channel status", channel.Name, channel.Status);
        }
        _runEvidence.Append(snapshot.ExecutedCycles, seconds, samples);
    }

    // The evidence helpers below write through the shared signal scope of the current recorder.
    private static string EvidenceKey(params string[] parts) => SignalPath(parts);
    /// <summary>
    /// Each append builds a fresh scope that points at the cycle's shared sample list and time,
    /// then passes it by ref to the writer helper.
    /// </summary>
    private void AppendNumeric(string id, string module, string component, string name, string unit, double? value, SystemPointQuality quality, string source, string writer, DateTime? timestamp, string? owner, double? underlying, SystemPointQuality? underlyingQuality, double seconds, List<ModularRunValue> samples)
    {
        var scope = EvidenceScope(seconds, samples);
        XWrite(ref scope, id, module, component, name, unit, value, quality, source, writer, timestamp, owner, underlying, underlyingQuality);
    }
    private void AppendWater(string id, string module, string component, string name, ReusableSignalValue? value, string unit, DateTime? timestamp, double seconds, List<ModularRunValue> samples)
    {
        var scope = EvidenceScope(seconds, samples);
        XSignal(ref scope, id, module, component, name, value, unit, timestamp);
    }
    private void AppendDelivered(string module, string name, WaterCoolingResult result, bool plant, double seconds, List<ModularRunValue> samples)
    {
        var scope = EvidenceScope(seconds, samples);
        XWater(ref scope, module, name, result, plant);
    }
    /// <summary>
    /// The null-forgiving operator relies on callers running only after RecordRunCycle has checked
    /// that _runEvidence is set.
    /// </summary>
    private RunSignalScope EvidenceScope(double seconds, List<ModularRunValue> samples) =>
        new() { recorder = _runEvidence!, samples = samples, seconds = seconds };

    /// <summary>
    /// Converts boxed numeric values to double. A NaN or infinite double or float fails its guard
    /// and falls to the default case, giving null; true gives 1, 3m gives 3.0, and strings or other
    /// types give null.
    /// </summary>
    private static double? Number(object? value) => value switch
    {
        null => null,
        bool b => b ? 1 : 0,
        double d when double.IsFinite(d) => d,
        float f when float.IsFinite(f) => f,
        int i => i,
        long l => l,
        uint u => u,
        ushort u => u,
        short s => s,
        byte b => b,
        decimal d => (double)d,
        _ => null
    };

    public bool HasRunningNativeChannels { get { lock (_nativeGate) return _nativeHosts.Values.Any(host => host.Running); } }

    /// <summary>
    /// Gives every non-Legacy module its own I/O channel and compressor channel. The old
    /// assignments are copied first because both lists are cleared, and AddEndpointChannel receives
    /// the copy.
    /// </summary>
    public void ApplyNativeModuleChannels() => Edit(program =>
    {
        var previous = program.Communication.Assignments.ToArray();
        // Legacy modules get no channels, but the device list below is still built from every
        // module.
        var modules = program.Modules.Where(m => m.ModuleType != "Legacy").ToArray();
        var devices = program.Modules.SelectMany(m => m.Equipment).ToArray();
        // One port set is shared by all modules. With eleven modules, module 10 prefers 1520 for
        // I/O, but module 0's compressor channel already took that port, so module 10's I/O
        // channel moves up.
        var usedPorts = new HashSet<int>();
        program.Communication.Channels.Clear();
        program.Communication.Assignments.Clear();
        for (int m = 0; m < modules.Length; m++)
        {
            var module = modules[m];
            // PrepareIo runs before the module's channels are added and throws if any of its
            // points is still model-written.
            var ios = program.IoInstances.Where(io => io.OwnerModuleId == module.InstanceId).ToArray();
            foreach (var io in ios) PrepareIo(io);
            // Preferred ports are 1510 + m for I/O and 1520 + m for compressors; a port already
            // taken by an earlier channel moves up to the next free one.
            AddEndpointChannel(program, module, usedPorts, previous, devices, m, ModularEndpointTargetKind.Io, ios.Select(io => io.Id).ToArray(), "native-io", "I/O", 1510 + m);
            AddEndpointChannel(program, module, usedPorts, previous, devices, m, ModularEndpointTargetKind.Equipment, module.Equipment.Select(d => d.StableId).ToArray(), "native-vtx", "compressors", 1520 + m);
        }
    });

    /// <summary>
    /// Builds exactly two shared Modbus TCP server channels, one for all I/O instances and one for
    /// all equipment, on ports 1510 and 1520. Apart from the port, both use the same fixed address,
    /// serial port and curve settings.
    /// </summary>
    public void ApplyNativePilotChannels() => Edit(program =>
    {
        var devices = program.Modules.SelectMany(module => module.Equipment).ToArray();
        // Modbus unit addresses run from 1 to 247, and unit IDs here are position plus one, so a
        // larger list cannot fit. The check runs before anything is cleared.
        if (program.IoInstances.Count > 247 || devices.Length > 247) throw new ArgumentException("A shared channel supports Unit IDs 1–247; split larger projects across channels.");
        // Points are prepared before the lists are cleared, so a model-written point throws while
        // the old channels are still in place.
        foreach (var io in program.IoInstances) PrepareIo(io);
        program.Communication.Channels.Clear();
        program.Communication.Assignments.Clear();
        foreach (var (id, name, port) in new[] { ("native-io", "Shared Kiltech I/O", 1510), ("native-vtx", "Shared VTX compressors", 1520) })
        {
            program.Communication.Channels.Add(new() { Id = id, DisplayName = name, Protocol = ProtocolKind.ModbusTcp, Mode = ProtocolChannelMode.Server,
                TransportSettings = new ModularNativeChannelSettings(ProtocolKind.ModbusTcp, "192.168.2.1", port, "COM13", 19200, Parity.None, StopBits.One, ModularNativeTemperatureCurve.KiltechCurve0).ToSettings() });
        }
        // Unit IDs follow list order: the third I/O instance gets unit 3 and id "native-io-3".
        for (int i = 0; i < program.IoInstances.Count; i++)
            program.Communication.Assignments.Add(new() { Id = "native-io-" + (i + 1), ChannelId = "native-io", TargetKind = ModularEndpointTargetKind.Io,
                TargetId = program.IoInstances[i].Id, UnitId = i + 1 });
        for (int i = 0; i < devices.Length; i++)
            program.Communication.Assignments.Add(new() { Id = "native-vtx-" + (i + 1), ChannelId = "native-vtx", TargetKind = ModularEndpointTargetKind.Equipment,
                TargetId = devices[i].StableId, UnitId = i + 1 });
    });

    /// <summary>
    /// Hands every point of an I/O instance to the native controller: each point must be an
    /// external observation, and its observation writer becomes "native-io:" plus the instance id.
    /// DO points get the unit "boolean" and every other point type gets "percent".
    /// </summary>
    private static void PrepareIo(ProjectIoInstanceDefinition io)
    {
        foreach (var point in io.Points)
        {
            // The loop throws on the first point that is not an external observation, and points
            // before it have already been changed.
            if (point.Role != ProjectIoPointRole.ExternalObservation)
                throw new InvalidOperationException($"Disconnect the model writer for {io.Id}/{point.Type}-{point.Index} before assigning native controller ownership.");
            point.ObservationWriterId = "native-io:" + io.Id;
            point.UnitId = point.Type == "DO" ? "boolean" : "percent";
        }
    }

    /// <summary>
    /// Validates the settings before touching the channel, then forces Server mode and re-prepares
    /// each I/O instance routed to this channel; equipment assignments are left as they are.
    /// </summary>
    public void ConfigureNativeChannel(string id, ModularNativeChannelSettings settings) => Edit(program =>
    {
        settings.Validate();
        // Single throws if no channel has this id or more than one does.
        var channel = program.Communication.Channels.Single(channel => channel.Id == id);
        channel.Protocol = settings.Protocol;
        channel.Mode = ProtocolChannelMode.Server;
        channel.TransportSettings = settings.ToSettings();
        foreach (var assignment in program.Communication.Assignments.Where(a => a.ChannelId == id && a.TargetKind == ModularEndpointTargetKind.Io))
        {
            // Single throws if the assignment points to an I/O instance that no longer exists or
            // whose id is duplicated.
            var io = program.IoInstances.Single(io => io.Id == assignment.TargetId);
            PrepareIo(io);
        }
    });
}
