/*
 * Runs a signal test and edits the draft program's equipment and communication settings. Test
 * activation hands the draft program to _runtime and stores the serialized draft. It then opens
 * one plant-test adapter session per external observation writer and starts run evidence. Step,
 * SubmitTestValue, manual overrides and Stop then take the activation generation and share the
 * _nextCycle clock under _nativeGate. Edits work on a JSON deep copy of _draft, and CommitEdit
 * validates that copy, bumps its revision and only then replaces _draft, so a failed edit leaves
 * the draft untouched.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class ModularSignalWorkspaceService
{
    /// <summary>
    /// Returns the runtime's result as is, and its side effects happen only on success. An empty
    /// module list returns the MissingModules diagnostic before the runtime is called.
    /// </summary>
    private ScopedPlantActivationResult ActivateTestCore()
    {
        if (_draft.Program.Modules.Count == 0)
            return MissingModules();
        var result = _runtime.Activate(_draft.Program);
        if (result.Succeeded)
        {
            // Clock and native channels are stopped only after the new activation succeeded, so a
            // failed activation does not stop them.
            StopClock();                StopNativeChannels();
            RunError = string.Empty;
            // The test clock restarts at the Unix epoch. Step advances it by one second per cycle,
            // and adapter clock offsets are measured from this origin.
            _nextCycle = DateTime.UnixEpoch;
            // _activated keeps the JSON of the draft exactly as it was activated.
            _activated = Serialize(_draft);
            var generation = result.ActiveGeneration!.Value;
            // These are the points the runtime observes in this generation. Writers whose points
            // are not in this set get no session.
            var active = _runtime.CaptureObservations(generation).Select(row => row.Source.Reference).ToHashSet();
            // Collects distinct, non-blank writer ids of active external-observation points and
            // skips ids with the native-io: prefix. For example, two points sharing writer w1 open
            // one session.
            foreach (var writer in _draft.Program.IoInstances.SelectMany(io => io.Points.Where(point => point.Role == ProjectIoPointRole.ExternalObservation && active.Contains(new ProjectIoPointReference(io.Id, point.Type, point.Index))).Select(point => point.ObservationWriterId)).Where(writer => !string.IsNullOrWhiteSpace(writer) && !writer.StartsWith("native-io:", StringComparison.Ordinal)).Distinct())
            {
                var open = _runtime.OpenAdapterSession(generation, writer, SystemPointValueSource.PlantTest, new ScopedIoAdapterClock(TimeSpan.Zero, _nextCycle));
                // A rejected session throws with the runtime's message, so BeginRunEvidence is not
                // reached.
                if (!open.Accepted) throw new InvalidOperationException(open.Message);
            }
            BeginRunEvidence(generation);
        }
        return result;
    }
    /// <summary>
    /// Rejects a stale generation, then finds the single plant-test adapter whose points include
    /// the reference. SingleOrDefault throws if two adapters list the point. The sample is sent as
    /// a one-item batch with the next sequence number and the offset of _nextCycle from the epoch,
    /// so after three Steps the offset is 3 s.
    /// </summary>
    public ScopedIoWriteResult SubmitTestValue(Guid generation, ProjectIoPointReference reference, object? value, SystemPointQuality quality)
        { lock (_nativeGate) { if (_runtime.ActiveGeneration != generation) return new(false, "StaleActivation", "The selected signal test is no longer active."); var adapter = _runtime.CaptureAdapters(generation).SingleOrDefault(item => item.Points.Contains(reference)); if (adapter is null || adapter.Source != SystemPointValueSource.PlantTest) return new(false, "NotObservationPoint", "Select an active observation point with a declared writer."); return _runtime.SubmitAdapterBatch(adapter.Handle, adapter.LastSequence + 1, _nextCycle - DateTime.UnixEpoch, [new ScopedIoInputSample(reference, value, quality)]); } }
    /// <summary>
    /// Only plant-test adapters are listed; adapters from other sources are filtered out.
    /// </summary>
    public IReadOnlyList<ScopedIoAdapterSnapshot> TestChannels(Guid generation) => _runtime.CaptureAdapters(generation).Where(a => a.Source == SystemPointValueSource.PlantTest).ToArray();
    /// <summary>
    /// The disconnect is stamped with the current test cycle time.
    /// </summary>
    public ScopedIoWriteResult DisconnectTestChannel(ScopedIoAdapterHandle handle) { lock (_nativeGate) return _runtime.DisconnectAdapter(handle, _nextCycle, "Disconnected by the signal test operator."); }
    /// <summary>
    /// Reopens with the same writer and session id, using a clock whose offset is taken from the
    /// current _nextCycle rather than from zero.
    /// </summary>
    public ScopedIoAdapterOpenResult ReconnectTestChannel(ScopedIoAdapterHandle handle) { lock (_nativeGate) return _runtime.OpenAdapterSession(handle.Generation, handle.WriterId, SystemPointValueSource.PlantTest, new(_nextCycle - DateTime.UnixEpoch, _nextCycle), handle.SessionId); }
    /// <summary>
    /// Runs one cycle at _nextCycle and records it in run evidence, then advances the clock by one
    /// second. The returned snapshot therefore belongs to the time before the increment.
    /// </summary>
    public ReusableGraphRuntimeSnapshot Step(Guid generation)
        { lock (_nativeGate) { var snapshot = _runtime.Step(generation, _nextCycle); RecordRunCycle(generation, snapshot); _nextCycle = _nextCycle.AddSeconds(1); return snapshot; } }
    public IReadOnlyList<ScopedIoPointObservation> Observations(Guid generation) =>
        _runtime.CaptureObservations(generation);
    public IReadOnlyList<ScopedIoPointControlState> Controls(Guid generation) =>
        _runtime.CaptureControls(generation);
    /// <summary>
    /// Only an accepted override is logged, naming the point as instance/type-index and formatting
    /// the value with the invariant culture. When _runEvidence is null, nothing is recorded.
    /// </summary>
    public ScopedIoManualResult ApplyManual(Guid generation, ProjectIoPointReference reference, object? value, string owner, Guid? expectedToken = null)
        { lock (_nativeGate) { var result = _runtime.ApplyManual(generation, reference, value, owner, _nextCycle, expectedToken); if (result.Accepted) _runEvidence?.Event(EvidenceSeconds, "Manual applied", $"{reference.IoInstanceId}/{reference.Type}-{reference.Index}", "Owner=" + owner + "; value=" + Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)); return result; } }
    /// <summary>
    /// As with ApplyManual, a rejected release leaves no evidence event.
    /// </summary>
    public ScopedIoManualResult ReleaseManual(Guid generation, ProjectIoPointReference reference, string owner, Guid token)
        { lock (_nativeGate) { var result = _runtime.ReleaseManual(generation, reference, owner, token, _nextCycle); if (result.Accepted) _runEvidence?.Event(EvidenceSeconds, "Manual released", $"{reference.IoInstanceId}/{reference.Type}-{reference.Index}", "Owner=" + owner); return result; } }
    /// <summary>
    /// Throws when the generation is not the active one, so a stale Stop cannot halt a newer
    /// activation. The clock and native channels are stopped before the runtime.
    /// </summary>
    public void Stop(Guid generation)
        { lock (_nativeGate) { if (ActiveGeneration != generation) throw new InvalidOperationException("Stale activation."); StopClock();                StopNativeChannels();                _runtime.Stop(generation); _runEvidence?.State(EvidenceSeconds, "Stopped"); } }
    /// <summary>
    /// Reports the current ActiveGeneration, so callers keep whatever activation already exists.
    /// </summary>
    private ScopedPlantActivationResult MissingModules() =>
        new(false, ActiveGeneration, [new PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity.Error,
            "MissingModules", "Add at least one module before starting a signal test.")]);
    /// <summary>
    /// The callback mutates a deep copy. If it throws or validation fails, _draft is unchanged.
    /// </summary>
    private void Edit(Action<ProjectPlantProgramDefinition> edit)
    {
        var candidate = Copy(_draft);
        edit(candidate.Program);
        CommitEdit(candidate);
    }
    private void CommitEdit(ModularSignalProject candidate)
    {
        // The return value is discarded. Any exception from this call aborts the commit before
        // _draft changes.
        _ = _builder.GetIoSources(candidate.Program);
        // Two validators run in turn, and each joins its diagnostic messages with newlines into
        // one exception.
        var legacy = ModularEquipmentPlan.Validate(candidate.Program);
        if (!legacy.Succeeded)
            throw new InvalidOperationException(string.Join(Environment.NewLine, legacy.Diagnostics.Select(item => item.Message)));
        var signals = _builder.ValidateCompressorSignals(candidate.Program);
        if (!signals.Succeeded)
            throw new InvalidOperationException(string.Join(Environment.NewLine, signals.Diagnostics.Select(item => item.Message)));
        // The revision is bumped on the candidate only after both validations pass.
        candidate.Program.Revision++;
        _draft = candidate;
    }
    /// <summary>
    /// Removes the links feeding one input port, but only when each link comes from a system-point
    /// node with an I/O point and no program connection targets an alias of that port. Otherwise it
    /// throws before changing anything. Single throws if the module or input port is missing or
    /// duplicated.
    /// </summary>
    private static void DisconnectInputCore(ProjectPlantProgramDefinition program,
        string moduleId, string portName)
    {
        var module = program.Modules.Single(a => a.InstanceId == moduleId);
        var port = module.Ports.Single(d => d.Direction == "Input" && d.Name == portName);
        var links = module.Graph.Links.Where(link => link.TargetNodeId == port.NodeId
            && link.TargetPort == port.NodePort).ToArray();
        if (links.Any(link => !module.Graph.Nodes.Any(node => node.Id == link.SourceNodeId
            && node.Kind == VisualGraphNodeKind.SystemPoint && node.IoPoint is not null))
            || program.Connections.Any(link => link.TargetModuleId == moduleId
            && module.Ports.Any(alias => alias.Name == link.TargetPort && alias.NodeId == port.NodeId && alias.NodePort == port.NodePort)))
            throw new InvalidOperationException("This input uses module logic or a module" +
                " connection. Edit that graph explicitly before replacing it with I/O.");
        foreach (var link in links)
        {
            module.Graph.Links.Remove(link);
            // A source node is deleted only when no remaining link touches it and no port maps to
            // it, so a node still shared by other links survives.
            if (!module.Graph.Links.Any(other => other.SourceNodeId == link.SourceNodeId
                || other.TargetNodeId == link.SourceNodeId) && !module.Ports.Any(item => item.NodeId == link.SourceNodeId))
                module.Graph.Nodes.RemoveAll(node => node.Id == link.SourceNodeId);
        }
    }
    /// <summary>
    /// Reads the text of the one manifest resource whose name ends with suffix. Zero or several
    /// matches make Single throw.
    /// </summary>
    private static string Embedded(string suffix)
    {
        var assembly = typeof(ModularSignalWorkspaceService).Assembly;
        using var stream = assembly.GetManifestResourceStream(
            assembly.GetManifestResourceNames().Single(name => name.EndsWith(suffix, StringComparison.Ordinal)))!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
    /// <summary>
    /// A JSON null deserializes to null, which is turned into InvalidDataException.
    /// </summary>
    public static ProjectPlantModuleTemplate ReadTemplate(string path) =>
        JsonSerializer.Deserialize<ProjectPlantModuleTemplate>(File.ReadAllText(path), JsonOptions)
        ?? throw new InvalidDataException("Empty module definition.");
    private static string Serialize(ModularSignalProject project) =>
        JsonSerializer.Serialize(project, JsonOptions);
    /// <summary>
    /// Deep copy by JSON round-trip with the shared options, so only serialized members carry over.
    /// </summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(
        JsonSerializer.Serialize(value, JsonOptions), JsonOptions)!;
    public IReadOnlyList<ModularCompressorEnergyDefinition> CompressorEnergyDefinitions() =>
        _builder.GetCompressorEnergy(_draft.Program);
    /// <summary>
    /// The builder returns a program that replaces the copy's program, and CommitEdit then
    /// validates it.
    /// </summary>
    public void ConfigureCompressorEnergy(string deviceId, double ratedCoolingKw)
    {
        var candidate = Copy(_draft);
        candidate.Program = _builder.ConfigureCompressorEnergy(candidate.Program, deviceId,
            ratedCoolingKw);
        CommitEdit(candidate);
    }
    public void RemoveCompressorEnergy(string deviceId)
    {
        var candidate = Copy(_draft);
        candidate.Program = _builder.RemoveCompressorEnergy(candidate.Program, deviceId);
        CommitEdit(candidate);
    }
    public void ConnectCompressorEnergyToWater(string moduleId)
    {
        var candidate = Copy(_draft);
        candidate.Program = _builder.ConnectCompressorEnergyToWater(candidate.Program, moduleId);
        CommitEdit(candidate);
    }
    public void DisconnectCompressorEnergyFromWater(string moduleId)
    {
        var candidate = Copy(_draft);
        candidate.Program = _builder.DisconnectCompressorEnergyFromWater(candidate.Program, moduleId);
        CommitEdit(candidate);
    }
    public IReadOnlyList<ModularCompressorEnergyObservation> CompressorEnergyObservations(Guid generation) =>
        _runtime.CaptureCompressorEnergy(generation);
    /// <summary>
    /// Every device built here shares the same profile id, revision 1 and four capabilities; only
    /// id and name vary.
    /// </summary>
    public static ProjectDeviceDefinition VtxDevice(string id, string name) => new()
    {
        StableId = id, DisplayName = name, DeviceKind = "Compressor", Model = "VTX1600",
        EquipmentProfileId = "quavodor.compressor.vt", EquipmentProfileRevision = 1,
        Capabilities = [EquipmentDeviceCapability.Behavior,
            EquipmentDeviceCapability.Command,
            EquipmentDeviceCapability.Measurement,
            EquipmentDeviceCapability.ProtocolServer]
    };
    /// <summary>
    /// Starts from the water example module template and replaces its id, names, type and equipment
    /// with two compressors.
    /// </summary>
    public static ProjectPlantModuleTemplate ChillerEquipmentTemplate()
    {
        var template = ModularWaterExampleFactory.CreateModuleTemplate();
        template.Id = "builtin:water-cooled-chiller-equipment-draft";
        template.DisplayName = "Water-cooled chiller draft";
        template.ModuleType = "Chiller";
        template.Equipment = [VtxDevice("compressor-1", "Compressor 1"),
            VtxDevice("compressor-2", "Compressor 2")];
        return template;
    }
    /// <summary>
    /// Builds the water example in a separate workspace, then turns modules module-1 to
    /// module-count into chillers, each with a server channel and a client channel. For example,
    /// count 2 gives four channels and six assignments: two compressor units, numbered 1 and 2,
    /// plus one I/O endpoint per chiller.
    /// </summary>
    public void CreateChillerEquipmentExample(int count, bool reverseCondenser = false)
    {
        // The separate workspace keeps this instance's _draft unchanged until CommitEdit succeeds.
        var workspace = new ModularSignalWorkspaceService(null);
        workspace.CreateWaterExample(count, reverseCondenser);
        var draft = workspace.CaptureDraft();
        var program = draft.Program;
        program.Name = $"{count}-chiller equipment draft";
        program.Description =
            "Two VTX1600 compressors and one Kiltech I/O map per chiller. Water loops" +
            " start with prescribed heat and flow. Attach behavior tables, then configure" +
            " cooling ratings and water heat connections on Energy balance. Physical" +
            " channels are not active.";
        var template = ChillerEquipmentTemplate();
        for (var i = 1; i <= count; i++)
        {
            // Relies on the water example naming its modules module-1 onward; Single throws
            // otherwise.
            var target = program.Modules.Single(item => item.InstanceId == $"module-{i}");
            // Only the name, type, template id and equipment of the created instance are copied,
            // so the water example's graph and ports stay in place.
            var legacy = _builder.CreateInstance(template, target.InstanceId,
                $"Chiller {i}");
            target.DisplayName = legacy.DisplayName;
            target.ModuleType = legacy.ModuleType;
            target.TemplateId = legacy.TemplateId;
            target.Equipment = legacy.Equipment;
            var compressorChannel = $"module-{i}-compressors";
            var ioChannel = $"module-{i}-io";
            program.Communication.Channels.Add(Channel(compressorChannel,
                $"Chiller {i} · compressors", ProtocolKind.ModbusTcp,
                ProtocolChannelMode.Server));
            program.Communication.Channels.Add(Channel(ioChannel, $"Chiller {i} · I/O",
                ProtocolKind.ModbusRtu, ProtocolChannelMode.Client));
            // Unit ids count from 1 in equipment order on the chiller's compressor channel.
            for (var a = 0; a < target.Equipment.Count; a++)
                program.Communication.Assignments.Add(new()
                {
                    Id = $"endpoint-{i}-compressor-{a + 1}", ChannelId = compressorChannel,
                    TargetKind = ModularEndpointTargetKind.Equipment,
                    TargetId = target.Equipment[a].StableId, UnitId = a + 1
                });
            program.Communication.Assignments.Add(new()
            {
                Id = $"endpoint-{i}-io", ChannelId = ioChannel,
                TargetKind = ModularEndpointTargetKind.Io, TargetId = $"kiltech-{i}", UnitId = 1
            });
        }
        // Validation runs before the identity reset, so a failed commit keeps the old identity and
        // path.
        CommitEdit(draft);
        _identity = ModularSignalPackageService.NewIdentity();
        // Clearing the path and saved snapshot unlinks the example from the previous project's
        // file.
        ProjectPath = string.Empty; _saved = string.Empty;
    }
    public void AddVtxCompressor(string moduleId) => Edit(program =>
    {
        var module = program.Modules.Single(item => item.InstanceId == moduleId);
        // The stable id is a fresh GUID, and the number is the current count plus one, so a module
        // with two devices gets Compressor 3.
        module.Equipment.Add(VtxDevice("equipment-" + Guid.NewGuid().ToString("N"),
            $"Compressor {module.Equipment.Count + 1}"));
    });
    public void RemoveModuleEquipment(string deviceId) => Edit(program =>
    {
        // Single throws unless exactly one module owns the device. The device's behavior entry and
        // equipment endpoint assignments are removed with it.
        var module = program.Modules.Single(item => item.Equipment.Any(device => device.StableId == deviceId));
        module.Equipment.RemoveAll(device => device.StableId == deviceId);
        module.CompressorBehaviors.Remove(deviceId);
        program.Communication.Assignments.RemoveAll(item =>
            item.TargetKind == ModularEndpointTargetKind.Equipment && item.TargetId == deviceId);
    });
    public void AddModuleChannel(string id, string name, ProtocolKind protocol, ProtocolChannelMode mode)
        => Edit(program => program.Communication.Channels.Add(Channel(id, name, protocol, mode)));
    public void ConfigureModuleChannel(string id, string name, ProtocolKind protocol, ProtocolChannelMode mode) =>
        Edit(program =>
        {
            // Single throws for an unknown or duplicated channel id.
            var channel = program.Communication.Channels.Single(item => item.Id == id);
            channel.DisplayName = name; channel.Protocol = protocol; channel.Mode = mode;
        });
    public void RemoveModuleChannel(string id) => Edit(program =>
    {
        // Keeps assignments from pointing at a missing channel. The throw happens inside Edit, so
        // nothing is committed.
        if (program.Communication.Assignments.Any(item => item.ChannelId == id))
            throw new InvalidOperationException("Disconnect this channel's device" +
                " assignments before removing it.");
        program.Communication.Channels.RemoveAll(channel => channel.Id == id);
    });
}
