using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Text.Json;
using TelteRex.Models;
using Kiltech.Runtime;
namespace TelteRex.Services;

public sealed partial class ModularSignalWorkspaceService
{
    public void AssignModuleEndpoint(ModularEndpointTargetKind kind, string targetId, string channelId, int unitId) => Edit(program =>
    {
        // The existing id is kept so that references to the endpoint stay valid. SingleOrDefault
        // throws if duplicates for this target already exist, and that happens before anything is
        // removed.
        var preserved = program.Communication.Assignments.SingleOrDefault(item => item.TargetKind == kind && item.TargetId == targetId);
        program.Communication.Assignments.RemoveAll(item => item.TargetKind == kind && item.TargetId == targetId);
        program.Communication.Assignments.Add(new() { Id = preserved?.Id ?? "endpoint-" + Guid.NewGuid().ToString("N"), TargetKind = kind, TargetId = targetId, ChannelId = channelId, UnitId = unitId });
    });

    /// <summary>Explicitly disconnects one endpoint without changing model writers, controls, or unrelated communication routes.</summary>
    public void DisconnectModuleEndpoint(string id) => Edit(program => program.Communication.Assignments.RemoveAll(item => item.Id == id));

    /// <summary>Read-only plan for proposed topology.</summary>
    public ModularEquipmentPlan DraftEquipment() => ModularEquipmentPlan.Prepare(_draft.Program);
    public ModularEquipmentPlan ActiveEquipment(Guid generation) => _runtime.CaptureEquipment(generation);

    private static ProjectProtocolChannelDefinition Channel(string id, string name, ProtocolKind protocol, ProtocolChannelMode mode) => new()
    {
        Id = id, DisplayName = name, Protocol = protocol, Mode = mode,
        TransportSettings = new() { ["autoStart"] = "false" }
    };

    /// <summary>Thread-safe copy of the current recorder state.</summary>
    public ModularRunCapture? CaptureRunEvidence()
    {
        // Taken under the same lock as the native hosts. Null is returned before a run has
        // started.
        lock (_nativeGate) return _runEvidence?.Capture();
    }

    /// <summary>
    /// Evidence time is seconds since the Unix epoch of the next scheduled cycle, so every sample
    /// in one cycle shares a single timestamp.
    /// </summary>
    private double EvidenceSeconds => (_nextCycle - DateTime.UnixEpoch).TotalSeconds;

    private void BeginRunEvidence(Guid generation)
    {
        // The program is captured once per run, so delivered cooling and model nodes are evaluated
        // against the topology that was running, not against later draft edits.
        _evidenceProgram = _runtime.CaptureProgram();
        // The serialized program is stored with the evidence. The three numbers are recorder
        // limits passed through unchanged.
        _runEvidence = new(generation, _evidenceProgram.Name,
            JsonSerializer.Serialize(_evidenceProgram, JsonOptions), 3_600, 500_000, 2_000);
    }

    private void RecordRunCycle(Guid generation, ReusableGraphRuntimeSnapshot snapshot)
    {
        // Cycles before BeginRunEvidence are not recorded.
        if (_runEvidence is null || _evidenceProgram is null) return;
        double seconds = EvidenceSeconds;
        var samples = new List<ModularRunValue>();

        foreach (var state in _runtime.CaptureControls(generation))
        {
            var point = state.Effective;
            var reference = point.Source.Reference;
            string path = EvidenceKey("io", reference.IoInstanceId, reference.Type, reference.Index.ToString(CultureInfo.InvariantCulture));
            // The underlying value and its quality are recorded next to the effective value, so a
            // manual override stays visible along with its owner.
            AppendNumeric(path, point.Source.OwnerModuleId, reference.IoInstanceId, point.Source.DisplayPath, point.Source.Point.EngineeringUnit?.Id ?? "unitless", Number(point.Value), point.Quality,
                point.ValueSource?.ToString() ?? "Unobserved", point.LastWriter, point.SourceTimestampUtc, state.Manual?.OwnerId, Number(state.Underlying.Value),
                state.Underlying.Quality, seconds, samples);
        }
        foreach (var compressor in _runtime.CaptureCompressors(generation))
        {
            string path = compressor.DisplayPath;
            string demandSource = compressor.CommandSources.GetValueOrDefault("DemandPercent", compressor.NativeCommandChannel ?? "Local test");
            AppendNumeric(EvidenceKey("compressor", compressor.DeviceId, "state"),
                compressor.ModuleId, compressor.DeviceId, path + " / State", "enumeration", compressor.State is { } state ? (double)state : null,
                compressor.Quality, "Compressor behavior", compressor.DeviceId, compressor.TimestampUtc, null, null, null, seconds, samples);
            AppendNumeric(EvidenceKey("compressor", compressor.DeviceId, "demand"),
                compressor.ModuleId, compressor.DeviceId, path + " / Demand", "percent", compressor.EffectiveCommand?.DemandPercent,
                compressor.Quality, demandSource, compressor.NativeCommandChannel ?? "Test command", compressor.CommandTimestampUtc,
                null, null, null, seconds, samples);
            AppendNumeric(EvidenceKey("compressor", compressor.DeviceId, "interlock"),
                compressor.ModuleId, compressor.DeviceId, path + " / Effective interlock", "boolean", compressor.EffectiveCommand is null ? null : compressor.EffectiveCommand.InterlockClosed ? 1.0 : 0.0,
                compressor.Quality, compressor.CommandSources.GetValueOrDefault("InterlockClosed", compressor.NativeCommandChannel ?? "Local test"),
                compressor.DeviceId, compressor.TimestampUtc, null, null, null, seconds, samples);
            foreach (var observation in new[] { ("ActualSpeedRPM", "rpm"), ("ActualPowerKW", "kW") })
            {
                // A missing reading is still recorded, as Disabled with no value, so the series
                // keeps one entry per cycle.
                compressor.Values.TryGetValue(observation.Item1, out var value);
                AppendNumeric(EvidenceKey("compressor", compressor.DeviceId, observation.Item1),
                    compressor.ModuleId, compressor.DeviceId, path + " / " + observation.Item1, observation.Item2, value?.Value,
                    value is null ? SystemPointQuality.Disabled : compressor.Quality, value?.Source ?? "Unavailable", compressor.DeviceId,
                    compressor.TimestampUtc, null, null, null, seconds, samples);
            }
            _runEvidence.Transition(seconds, "compressor/" + compressor.DeviceId, "Compressor state", path,
                $"{compressor.State?.ToString() ?? "Awaiting command"}; quality={compressor.Quality}; command={demandSource}");
        }

        var waterPorts = _runtime.CaptureWaterPorts(generation);
        // SimulationTimestampUtc must be set by the time a cycle is recorded, or this line throws.
        var delivered = ModularDeliveredCooling.Capture(_evidenceProgram, waterPorts, snapshot.SimulationTimestampUtc!.Value);
        foreach (var module in delivered.Modules) AppendDelivered(module.ModuleId, module.Name, module.Result, false, seconds, samples);
        AppendDelivered("plant", "Plant", delivered.Plant, true, seconds, samples);
        // The through-flow value is only meaningful when the plant forms one series path;
        // otherwise it is recorded with NotAvailable quality.
        AppendNumeric(EvidenceKey("delivered", "plant", "series-flow"), "",
            "plant", "Plant / Common series through-flow", "kg_s", delivered.SingleSeriesPath ? delivered.Plant.MassFlowKgS : null,
            delivered.SingleSeriesPath ? delivered.Plant.Quality : SystemPointQuality.NotAvailable, delivered.Plant.Detail,
            "Water calorimetry", delivered.Plant.SourceTimestampUtc, null, null, null, seconds, samples);
        AppendNumeric(EvidenceKey("delivered", "plant", "series-residual"), "",
            "plant", "Plant / Series cooling reconciliation", "kW", delivered.SeriesBalanceResidualKw,
            delivered.SingleSeriesPath ? delivered.Plant.Quality : SystemPointQuality.NotAvailable,
            "Sum of chiller delivery minus whole-string delivery", "Water calorimetry", delivered.Plant.SourceTimestampUtc,
            null, null, null, seconds, samples);

        foreach (var observation in waterPorts)
        {
            var reference = observation.Reference;
            AppendWater(EvidenceKey("water", reference.ModuleId, reference.PortName, "temperature"), reference.ModuleId, reference.PortName, observation.DisplayPath + " / Temperature", observation.Temperature, "degC", observation.TimestampUtc, seconds, samples);
            AppendWater(EvidenceKey("water", reference.ModuleId, reference.PortName, "flow"), reference.ModuleId, reference.PortName, observation.DisplayPath + " / Flow", observation.MassFlow, "kg_s", observation.TimestampUtc, seconds, samples);
        }
        foreach (var energy in _runtime.CaptureCompressorEnergy(generation))
        {
            var definition = energy.Definition;
            AppendWater(EvidenceKey("energy", definition.DeviceId, "cooling"), definition.ModuleId, definition.DeviceId, definition.DisplayPath + " / Cooling", energy.Cooling, "kW", energy.EvaluationTimestampUtc, seconds, samples);
            AppendWater(EvidenceKey("energy", definition.DeviceId, "condenser"), definition.ModuleId, definition.DeviceId, definition.DisplayPath + " / Condenser heat", energy.CondenserHeat, "kW", energy.EvaluationTimestampUtc, seconds, samples);
        }
        foreach (var tower in _runtime.CaptureCoolingTowers(generation))
            AppendWater(EvidenceKey("tower", tower.Definition.ModuleId, tower.Definition.NodeId), tower.Definition.ModuleId, tower.Definition.NodeId, tower.Definition.DisplayPath + " / Rejected heat", tower.RejectedHeat, "kW", tower.TimestampUtc, seconds, samples);
        foreach (var loop in _runtime.CaptureWaterLoops(generation))
        {
            var definition = loop.Definition;
            AppendWater(EvidenceKey("basin", definition.Id, "temperature"), definition.Supply.ModuleId, definition.Id, definition.DisplayPath + " / Basin temperature", loop.BasinTemperature, "degC", loop.TimestampUtc, seconds, samples);
            AppendWater(EvidenceKey("basin", definition.Id, "residual"), definition.Supply.ModuleId, definition.Id, definition.DisplayPath + " / Balance residual", loop.BalanceResidual, "kW", loop.TimestampUtc, seconds, samples);
        }

        // Comment and business-rule nodes produce no output, so they are excluded. Nodes without a
        // value in this snapshot are skipped.
        foreach (var module in _evidenceProgram.Modules)
            foreach (var node in module.Graph.Nodes.Where(node => node.Type is not VisualNodeType.Comment and not VisualNodeType.BusinessRule))
                if (snapshot.NodeValues.TryGetValue(node.Id, out var output))
                    AppendWater(EvidenceKey("model", node.Id), module.InstanceId, node.Id, module.DisplayName + " / " + node.DisplayName + " / Primary output", output, output.UnitId, snapshot.SimulationTimestampUtc, seconds, samples);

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

    /// <summary>
    /// Converts values to doubles for evidence. NaN, infinities and unsupported types become null,
    /// and booleans become 1 or 0.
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

    public void ApplyNativeModuleChannels() => Edit(program =>
    {
        var previous = program.Communication.Assignments.ToArray();
        var modules = program.Modules.Where(m => !m.IsLegacyDefaultModule).ToArray();
        var devices = program.Modules.SelectMany(m => m.Equipment).ToArray();
        var usedPorts = new HashSet<int>();
        // Channels and assignments are rebuilt from scratch. The earlier assignments are copied
        // first so their ids and unit IDs can be carried over.
        program.Communication.Channels.Clear();
        program.Communication.Assignments.Clear();
        for (int m = 0; m < modules.Length; m++)
        {
            var module = modules[m];
            var ios = program.IoInstances.Where(io => io.ModuleId == module.InstanceId).ToArray();
            foreach (var io in ios) PrepareIo(io);
            // Preferred ports are 1510 + m for I/O and 1520 + m for compressors. From the eleventh
            // module on, the I/O ports overlap the compressor range, and the collision walk above
            // moves them apart.
            AddChannel(ModularEndpointTargetKind.Io, ios.Select(io => io.Id).ToArray(), "native-io", "I/O", 1510 + m);
            // Compressor signals use fixed register offsets: speed at 1 (16-bit), power at 3
            // (32-bit) and state at 9.
            AddChannel(ModularEndpointTargetKind.Equipment, module.Equipment.Select(d => d.StableId).ToArray(), "native-vtx", "compressors", 1520 + m);

            void AddChannel(ModularEndpointTargetKind kind, string[] targets, string idPrefix, string label, int preferredPort)
            {
                // This check runs before the empty check, so any module with more than 64 targets
                // is rejected, including I/O targets, and no batch ever passes 64.
                if (targets.Length > 64) throw new ArgumentException("A #0005 VTX Runtime host may route at most 64 compressors; split this module across native Runtime hosts.");
                if (targets.Length == 0) return;
                int port = preferredPort;
                while (!usedPorts.Add(port))
                {
                    // Steps the port upward, wrapping 65535 to 1; ports below 1024 are skipped
                    // unless the walk returns to the preferred port. For example, 65535 wraps to
                    // 1, then 1 through 1023 are skipped, so the next candidate is 1024.
                    do port = (port % 65_535) + 1; while (port != preferredPort && port < 1024);
                    // Returning to the preferred port means every port from 1024 to 65535 has been
                    // tried and is already taken by an earlier channel in this project.
                    if (port == preferredPort) throw new ArgumentException("Exhausted unique native Modbus/TCP ports for this project.");
                }
                // Each batch of at most 247 targets gets its own channel, matching the unit ID
                // range. All batches of one kind share the one port chosen above. For example, 300
                // targets give batch 1 with 247 and batch 2 with 53.
                for (int start = 0; start < targets.Length; start += 247)
                {
                    string channelId = idPrefix + "-" + (m + 1) + "-" + ((start / 247) + 1);
                    string scope = $"{m}-{(int)kind}-{start}";
                    // Only an I/O assignment found on this channel id is reused, and only when its
                    // kind and target match. So equipment assignments always receive fresh ids and
                    // unit IDs.
                    var channelPrevious = previous.FirstOrDefault(a => a.ChannelId == channelId && a.TargetKind == ModularEndpointTargetKind.Io);
                    program.Communication.Channels.Add(new() { Id = channelId, DisplayName = modules.Length == 1 ? label : module.DisplayName + " " + label + " " + ((start / 247) + 1),
                        Protocol = ProtocolKind.ModbusTcp, Mode = ProtocolChannelMode.Server,
                        TransportSettings = new ModularNativeChannelSettings(ProtocolKind.ModbusTcp, IPAddress.Any.ToString(), port).ToSettings() });
                    foreach (var target in targets.Skip(start).Take(247))
                    {
                        // The scope hash fills the high bits and the target hash the low 32 bits,
                        // so the same target gets a distinct id on each module, kind and batch.
                        // string.GetHashCode is randomized per process, so ids and unit IDs
                        // derived here differ between runs unless a preserved assignment supplies
                        // them.
                        long internalId = (long)(uint)scope.GetHashCode() << 31 | (uint)target.GetHashCode();
                        var preserved = channelPrevious?.TargetKind == kind && channelPrevious.TargetId == target ? channelPrevious : null;
                        // Modbus unit IDs run from 1 to 247, so the masked id is reduced modulo
                        // 247 and shifted by one. For example, masked 500 gives 500 % 247 = 6, so
                        // unit 7. Two targets in one batch can land on the same unit.
                        program.Communication.Assignments.Add(new() { Id = preserved?.Id ?? "native-" + internalId.ToString("X16", CultureInfo.InvariantCulture), ChannelId = channelId,
                            TargetKind = kind, TargetId = target, UnitId = preserved?.UnitId ?? checked((int)((internalId & int.MaxValue) % 247) + 1),
                            Addressing = kind == ModularEndpointTargetKind.Io
                                ? new ModbusPointAddressing { DisableCoils = ModbusAddressComponents.Internal, DiscreteInputs = ModbusAddressComponents.Internal,
                                    HoldingRegisters = ModbusAddressComponents.Internal, InputRegisters = ModbusAddressComponents.Internal }
                                : new ModbusPointAddressing { Signals = ImmutableArray.Create(new ModbusPointSignalAddressing { Key = "ActualSpeedRPM",
                                    RegisterBaseOffset = 1, RawType = ModularNativeRawValueType.UInt16BigEndian }, new ModbusPointSignalAddressing { Key = "ActualPowerKW", RegisterBaseOffset = 3,
                                    RawType = ModularNativeRawValueType.UInt32BigEndian }, new ModbusPointSignalAddressing { Key = "State", RegisterBaseOffset = 9, RawType = ModularNativeRawValueType.UInt16BigEndian }) } });
                    }
                }
            }
        }
    });

    public void ApplyNativePilotChannels() => Edit(program =>
    {
        var devices = program.Modules.SelectMany(module => module.Equipment).ToArray();
        // Unit IDs below are assigned 1..n in list order, so every target must fit within the
        // 1–247 Modbus range on its single shared channel.
        if (program.IoInstances.Count > 247 || devices.Length > 247) throw new ArgumentException("A shared channel supports Unit IDs 1–247; split larger projects across channels.");
        foreach (var io in program.IoInstances) PrepareIo(io);
        program.Communication.Channels.Clear();
        program.Communication.Assignments.Clear();
        foreach (var (id, name, port) in new[] { ("native-io", "Shared Kiltech I/O", 1510), ("native-vtx", "Shared VTX compressors", 1520) })
        {
            program.Communication.Channels.Add(new() { Id = id, DisplayName = name, Protocol = ProtocolKind.ModbusTcp, Mode = ProtocolChannelMode.Server,
                TransportSettings = new ModularNativeChannelSettings(ProtocolKind.ModbusTcp, "192.168.2.1", port, "COM13", 19200, Parity.None, StopBits.One, ModularNativeTemperatureCurve.KiltechCurve0).ToSettings() });
        }
        // Unit IDs follow the list position, so reordering I/O instances or devices renumbers
        // them.
        for (int i = 0; i < program.IoInstances.Count; i++)
            program.Communication.Assignments.Add(new() { Id = "native-io-" + (i + 1), ChannelId = "native-io", TargetKind = ModularEndpointTargetKind.Io,
                TargetId = program.IoInstances[i].Id, UnitId = i + 1 });
        for (int i = 0; i < devices.Length; i++)
            program.Communication.Assignments.Add(new() { Id = "native-vtx-" + (i + 1), ChannelId = "native-vtx", TargetKind = ModularEndpointTargetKind.Equipment,
                TargetId = devices[i].StableId, UnitId = i + 1 });
    });

    private static void PrepareIo(ProjectIoInstanceDefinition io)
    {
        foreach (var point in io.Points.Where(point => point.Enabled))
        {
            // An enabled point must be observation-only before the native channel may write it.
            // The throw can leave earlier instances and points already changed in this edit.
            if (point.Role != ProjectIoPointRole.Observation)
                throw new InvalidOperationException($"Disconnect the model writer for {io.Id}/{point.Type}-{point.Index} before assigning native controller ownership.");
            point.ObservationWriterId = "native-io:" + io.Id;
            // DO points carry on/off values; every other enabled type is treated as a percentage.
            point.UnitId = point.Type == "DO" ? "boolean" : "percent";
        }
    }

    public void ConfigureNativeChannel(string id, ModularNativeChannelSettings settings) => Edit(program =>
    {
        // Settings are validated before the channel is touched. Single throws if the id is absent
        // or duplicated.
        settings.Validate();
        var channel = program.Communication.Channels.Single(channel => channel.Id == id);
        channel.Protocol = settings.Protocol;
        channel.Mode = ProtocolChannelMode.Server;
        channel.TransportSettings = settings.ToSettings();
        // Re-preparing the routed I/O reasserts native writer ownership after the transport
        // changes.
        foreach (var assignment in program.Communication.Assignments.Where(a => a.ChannelId == id && a.TargetKind == ModularEndpointTargetKind.Io))
        {
            var io = program.IoInstances.Single(io => io.Id == assignment.TargetId);
            PrepareIo(io);
        }
    });
}
