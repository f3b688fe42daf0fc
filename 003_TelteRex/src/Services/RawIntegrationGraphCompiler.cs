/*
 * Turns a visual graph of raw register inputs, bit and codec blocks, constants and raw register
 * outputs into a compiled plan. Compile first gathers diagnostics without stopping: node kinds,
 * device bindings checked against one register snapshot from the runtime, link integrity, single
 * drivers per port, required ports, output ownership against the runtime's owners and the
 * named-point registry, and a topological order. Only when no error-severity diagnostic exists
 * does BuildPlan run, which gives each non-comment node a value slot and emits inputs, constants,
 * operations and outputs in dependency order with a short configuration hash.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class RawIntegrationGraphCompiler
{
    /// <summary>
    /// Block types allowed in a raw graph, each with the input ports that must be linked. Keys
    /// match case-insensitively, so "bitextract" is accepted, and ValidateOperation uses these keys
    /// as the canonical spellings.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> RequiredPorts =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["BitExtract"] = new[] { "Input" },
            ["BitCompose"] = new[] { "Base", "Bit" },
            ["RawToEngineering"] = new[] { "Raw" },
            ["EngineeringToRaw"] = new[] { "Value" }
        };
    private readonly SystemIntegrationRuntimeService _runtime;
    private readonly SystemPointRegistry _registry;

    public RawIntegrationGraphCompiler(SystemIntegrationRuntimeService runtime, SystemPointRegistry registry)
    {
        _runtime = runtime;
        _registry = registry;
    }

    public RawGraphCompileResult Compile(VisualIntegrationGraphDocument document)
    {
        var diagnostics = new List<VisualGraphDiagnostic>();

        // Only the first duplicated ID is reported. Compilation still carries on so that other
        // problems are collected too.
        var duplicate = document.Nodes.GroupBy(node => node.Id, StringComparer.Ordinal).FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            diagnostics.Add(Error("DuplicateNode", $"Node ID '{duplicate.Key}' is duplicated."));
        }

        // When IDs repeat, the first node wins, and every link lookup by ID resolves to that node.
        var nodes = document.Nodes
            .GroupBy(node => node.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        // The snapshot is taken once, so every binding is checked against the same device images.
        var snapshot = _runtime.CaptureRegisterSnapshot();
        // A device's index is its position among snapshot device IDs sorted ordinally. For
        // example, devices "B", "A" and "C" get A=0, B=1 and C=2, so indexes shift when the
        // snapshot's device set changes.
        var deviceIndexes = snapshot.Devices.Keys
            .OrderBy(id => id.Value, StringComparer.Ordinal)
            .Select((id, index) => (id, index))
            .ToDictionary(item => item.id, item => item.index);

        foreach (var node in document.Nodes)
        {
            switch (node.Kind)
            {
                case VisualGraphNodeKind.RawRegisterInput:
                case VisualGraphNodeKind.RawRegisterOutput:
                    ValidateBinding(node, snapshot, deviceIndexes, diagnostics);
                    break;
                // A null BlockType becomes the empty string, which matches no key. This guarded
                // case must stay before the plain Block case, or unsupported blocks would reach
                // ValidateOperation and match no case there.
                case VisualGraphNodeKind.Block when !RequiredPorts.ContainsKey(node.BlockType ?? string.Empty):
                    diagnostics.Add(Error("UnsupportedRawOperation", $"'{node.DisplayName}' uses '{node.BlockType}', which is not an advanced raw operation.", node.Id));
                    break;
                case VisualGraphNodeKind.Block:
                    ValidateOperation(node, diagnostics);
                    break;
                case VisualGraphNodeKind.Equipment:
                case VisualGraphNodeKind.Constant:
                    break;
                // Every kind not listed above falls here and fails compilation.
                default:
                    diagnostics.Add(Error("NamedPointInRawGraph", $"'{node.DisplayName}' is a named engineering node. Keep named-point and advanced raw projects separate.", node.Id));
                    break;
            }
        }

        // Raw inputs get their value only from registers, so any link into one is an error.
        foreach (var link in document.Links)
        {
            if (!nodes.ContainsKey(link.SourceNodeId) || !nodes.ContainsKey(link.TargetNodeId))
            {
                diagnostics.Add(Error("BrokenLink", $"Link '{link.Id}' references a missing node.", null, link.Id));
            }
            else if (nodes[link.TargetNodeId].Kind == VisualGraphNodeKind.RawRegisterInput)
            {
                diagnostics.Add(Error("RawInputDriven", $"Raw input '{nodes[link.TargetNodeId].DisplayName}' cannot have an incoming link.", link.TargetNodeId, link.Id));
            }
        }

        // The tuple key compares port names exactly. Two links into the same node and port
        // spelling mean two drivers.
        foreach (var group in document.Links.GroupBy(link => (link.TargetNodeId, link.TargetPort)).Where(group => group.Count() > 1))
        {
            diagnostics.Add(Error("MultipleDrivers", $"Input '{group.Key.TargetPort}' on '{group.Key.TargetNodeId}' has multiple sources.", group.Key.TargetNodeId));
        }

        foreach (var node in document.Nodes.Where(node => node.Kind == VisualGraphNodeKind.Block && RequiredPorts.ContainsKey(node.BlockType ?? string.Empty)))
        {
            // Connected ports are compared case-insensitively. For example, a BitCompose node with
            // only "Base" linked reports a missing "Bit".
            var connected = document.Links.Where(link => link.TargetNodeId == node.Id).Select(link => link.TargetPort).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var port in RequiredPorts[node.BlockType!].Where(port => !connected.Contains(port)))
            {
                diagnostics.Add(Error("MissingInput", $"{node.DisplayName} requires input '{port}'.", node.Id));
            }
        }

        // All is true for an output with no incoming links, so such an output is reported as
        // missing its Value input.
        foreach (var output in document.Nodes.Where(node => node.Kind == VisualGraphNodeKind.RawRegisterOutput &&
                                                             document.Links.All(link => link.TargetNodeId != node.Id || !string.Equals(link.TargetPort, "Value", StringComparison.OrdinalIgnoreCase))))
        {
            diagnostics.Add(Error("MissingInput", $"{output.DisplayName} requires input 'Value'.", output.Id));
        }

        // Both steps run even after earlier errors, so ownership conflicts and cycles are reported
        // together with everything else.
        ValidateOutputOwnership(document, diagnostics);
        var order = TopologicalOrder(document, nodes, diagnostics);

        // Any error stops compilation here, so BuildPlan can rely on present bindings, parsable
        // and known devices, and an acyclic order.
        if (diagnostics.Any(item => item.Severity == VisualGraphDiagnosticSeverity.Error))
        {
            return Failed(diagnostics);
        }

        // An exception thrown while building the plan becomes a RawCompileFailure diagnostic
        // carrying the exception message, instead of propagating to the caller.
        try
        {
            return new RawGraphCompileResult(true, BuildPlan(document, nodes, order, deviceIndexes), Array.AsReadOnly(diagnostics.ToArray()));
        }
        catch (Exception ex)
        {
            diagnostics.Add(Error("RawCompileFailure", ex.Message));
            return Failed(diagnostics);
        }
    }

    private static void ValidateOperation(VisualGraphNode node, ICollection<VisualGraphDiagnostic> diagnostics)
    {
        // The stored block type is mapped to its canonical key case-insensitively, so the case
        // labels below match any casing. An unknown type maps to null and matches no case.
        switch (RequiredPorts.Keys.FirstOrDefault(key => string.Equals(key, node.BlockType, StringComparison.OrdinalIgnoreCase)))
        {
            case "BitExtract":
                // A missing BitIndex defaults to bit 0. The index must be whole to within 1e-9:
                // 3.5 and 32 fail, while 3.0000000001 passes.
                if (!node.Parameters.TryGetValue("BitIndex", out var index)) index = 0d;
                if (index is < 0 or > 31 || Math.Abs(index - Math.Round(index)) > 1e-9)
                {
                    diagnostics.Add(Error("InvalidBitIndex", $"'{node.DisplayName}' bit index must be a whole number from 0 through 31.", node.Id));
                }
                break;
            case "BitCompose":
                if (!node.Parameters.TryGetValue("BitIndex", out var composeIndex)) composeIndex = 0d;
                if (composeIndex is < 0 or > 31 || Math.Abs(composeIndex - Math.Round(composeIndex)) > 1e-9)
                {
                    diagnostics.Add(Error("InvalidBitIndex", $"'{node.DisplayName}' bit index must be a whole number from 0 through 31.", node.Id));
                }
                break;
            case "RawToEngineering":
            case "EngineeringToRaw":
                // These checks are exclusive, so only the first failing rule is reported. A scale
                // whose magnitude is below 1e-12 counts as zero for a linear codec, so 1e-13
                // fails.
                if (node.RawCodec is null)
                {
                    diagnostics.Add(Error("MissingRawCodec", $"'{node.DisplayName}' requires an explicit codec configuration.", node.Id));
                }
                else if (node.RawCodec.Kind == RawCodecKind.Linear && Math.Abs(node.RawCodec.Scale) < 1e-12)
                {
                    diagnostics.Add(Error("InvalidRawCodec", $"'{node.DisplayName}' linear codec scale cannot be zero.", node.Id));
                }
                else if (node.RawCodec.Precision <= 0 || double.IsNaN(node.RawCodec.Precision) || double.IsInfinity(node.RawCodec.Precision))
                {
                    diagnostics.Add(Error("InvalidRawCodecPrecision", $"'{node.DisplayName}' codec precision must be finite and greater than zero.", node.Id));
                }
                break;
        }
    }

    /// <summary>
    /// An empty binding, an unparsable device or an unknown device returns early, because the later
    /// checks need the device image. The table, range and write checks each run and can each add an
    /// error.
    /// </summary>
    private void ValidateBinding(VisualGraphNode node, SystemRegisterSnapshot snapshot, IReadOnlyDictionary<SystemDeviceId, int> indexes, ICollection<VisualGraphDiagnostic> diagnostics)
    {
        var binding = node.RawBinding;
        if (binding is null || string.IsNullOrWhiteSpace(binding.StableDeviceId))
        {
            diagnostics.Add(Error("MissingRawBinding", $"'{node.DisplayName}' is missing its explicit device/register binding.", node.Id));
            return;
        }

        SystemDeviceId deviceId;
        // The SystemDeviceId constructor can throw, and its message becomes the diagnostic text.
        try { deviceId = new SystemDeviceId(binding.StableDeviceId); }
        catch (Exception ex) { diagnostics.Add(Error("InvalidRawDevice", ex.Message, node.Id)); return; }

        if (!indexes.ContainsKey(deviceId) || !snapshot.Devices.TryGetValue(deviceId, out var image))
        {
            diagnostics.Add(Error("UnknownRawDevice", $"'{node.DisplayName}' refers to unavailable device '{binding.StableDeviceId}'.", node.Id));
            return;
        }

        if (binding.Table != RawModbusTable.HoldingRegister)
        {
            diagnostics.Add(Error("UnsupportedRawTable", $"'{node.DisplayName}' requests {binding.Table}; the current versioned image exposes HoldingRegister only.", node.Id));
        }

        // Addresses use 4xxxx numbering, where 40001 is offset 0. For example, address 40010 with
        // a two-word type has offset 9 and needs an image of at least 11 words.
        var offset = binding.Address - 40001;
        var words = RawModbusCodec.WordCount(binding.ValueType);
        if (offset < 0 || offset + words > image.Count)
        {
            diagnostics.Add(Error("RawAddressOutOfRange", $"'{node.DisplayName}' address {binding.Address} ({words} word(s)) is outside {deviceId}'s 40001..{40000 + image.Count} image.", node.Id));
        }

        // Only outputs need AllowWrite. Inputs are read-only and pass without it.
        if (node.Kind == VisualGraphNodeKind.RawRegisterOutput && !binding.AllowWrite)
        {
            diagnostics.Add(Error("RawWriteAccessRequired", $"'{node.DisplayName}' must explicitly enable AllowWrite before compilation.", node.Id));
        }
    }

    /// <summary>
    /// Checks each register word a raw output would write against other raw outputs, runtime owners
    /// and named integration outputs. Bindings below 40001, with blank devices or with unparsable
    /// device IDs are skipped, since ValidateBinding already reports them.
    /// </summary>
    private void ValidateOutputOwnership(VisualIntegrationGraphDocument document, ICollection<VisualGraphDiagnostic> diagnostics)
    {
        var targets = new HashSet<RegisterTarget>();
        foreach (var output in document.Nodes.Where(node => node.Kind == VisualGraphNodeKind.RawRegisterOutput && node.RawBinding is not null))
        {
            var binding = output.RawBinding!;
            if (binding.Address < 40001 || string.IsNullOrWhiteSpace(binding.StableDeviceId)) continue;
            SystemDeviceId deviceId;
            try { deviceId = new SystemDeviceId(binding.StableDeviceId); } catch { continue; }
            var offset = binding.Address - 40001;
            // Each word of a multi-word value is claimed separately. For example, a two-word
            // output at 40010 claims offsets 9 and 10, so it collides with an output at 40011.
            for (var word = 0; word < RawModbusCodec.WordCount(binding.ValueType); word++)
            {
                var target = new RegisterTarget(deviceId, offset + word);
                // A collision is reported once per shared word and is charged to the later output
                // in document order.
                if (!targets.Add(target))
                {
                    diagnostics.Add(Error("DuplicateRawOutput", $"Multiple raw outputs target {target}.", output.Id));
                }

                var owner = _runtime.Ownership.Resolve(target);
                // Only owners at system-integration level or higher block the claim. The id
                // "phase7-raw" is exempt because compiled outputs take that id as owner, so a plan
                // does not conflict with its own earlier claim.
                if (owner is not null && owner.Kind >= OutputOwnerKind.SystemIntegration && !string.Equals(owner.Id, "phase7-raw", StringComparison.Ordinal))
                {
                    diagnostics.Add(Error("RawOwnershipConflict", $"'{output.DisplayName}' cannot claim {target}; active owner is '{owner.Id}' ({owner.Kind}).", output.Id));
                }

                // The registry snapshot is rebuilt for each word. Any integration-output point on
                // the same device whose Modbus register address maps to this offset blocks the raw
                // output.
                foreach (var point in _registry.CreateSnapshot().Points.Where(point => point.Definition.DeviceId == deviceId && point.Definition.Access == SystemPointAccess.IntegrationOutput))
                {
                    if (_registry.TryGetModbusBinding(point.Definition.Id, out var namedBinding) && namedBinding.RegisterAddress - 40001 == target.RegisterOffset)
                    {
                        diagnostics.Add(Error("NamedOutputProtection", $"'{output.DisplayName}' cannot bypass named integration output '{point.Definition.DisplayName}' at {target}.", output.Id));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uses Kahn's algorithm over non-comment nodes. The starting nodes and each node's successors
    /// are taken in ordinal ID order, so the same graph always yields the same order whatever its
    /// document order.
    /// </summary>
    private static IReadOnlyList<string> TopologicalOrder(VisualIntegrationGraphDocument document, IReadOnlyDictionary<string, VisualGraphNode> nodes, ICollection<VisualGraphDiagnostic> diagnostics)
    {
        var ids = nodes.Values.Where(node => node.Kind != VisualGraphNodeKind.Comment).Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
        var indegree = ids.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);
        var edges = ids.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        // Links touching missing or comment nodes are ignored here, since broken links are already
        // reported. A duplicated link counts twice in both indegree and edges.
        foreach (var link in document.Links.Where(link => ids.Contains(link.SourceNodeId) && ids.Contains(link.TargetNodeId)))
        {
            indegree[link.TargetNodeId]++;
            edges[link.SourceNodeId].Add(link.TargetNodeId);
        }

        var ready = new Queue<string>(indegree.Where(item => item.Value == 0).Select(item => item.Key).OrderBy(id => id, StringComparer.Ordinal));
        var order = new List<string>();
        while (ready.Count > 0)
        {
            var id = ready.Dequeue();
            order.Add(id);
            foreach (var target in edges[id].OrderBy(id => id, StringComparer.Ordinal))
            {
                if (--indegree[target] == 0) ready.Enqueue(target);
            }
        }

        // Nodes still holding a positive indegree sit on a cycle or downstream of one. For
        // example, A→B→A with B→C lists A, B and C. The partial order is still returned.
        if (order.Count != ids.Count)
        {
            diagnostics.Add(Error("RawCycle", "Raw graph cycle involves " + string.Join(", ", indegree.Where(item => item.Value > 0).Select(item => item.Key)) + "."));
        }
        return order.AsReadOnly();
    }

    private static CompiledRawIntegrationPlan BuildPlan(VisualIntegrationGraphDocument document, IReadOnlyDictionary<string, VisualGraphNode> nodes, IReadOnlyList<string> order, IReadOnlyDictionary<SystemDeviceId, int> deviceIndexes)
    {
        var slots = new Dictionary<string, int>(StringComparer.Ordinal);
        var next = 0;
        // Slots follow document order, not topological order. For example, nodes X, a comment and
        // then Y get X=0 and Y=1, and next ends as the slot count passed to the plan.
        foreach (var node in document.Nodes.Where(node => node.Kind != VisualGraphNodeKind.Comment))
        {
            slots[node.Id] = next++;
        }

        var inputs = new List<CompiledRawRegisterInput>();
        var constants = new List<CompiledRawConstant>();
        var operations = new List<CompiledRawOperation>();
        var outputs = new List<CompiledRawRegisterOutput>();

        // Walking in topological order puts every operation after the nodes it reads. Equipment
        // nodes hold a slot but emit no entry.
        foreach (var id in order)
        {
            var node = nodes[id];
            switch (node.Kind)
            {
                case VisualGraphNodeKind.Constant:
                    // A constant with no value contributes 0.
                    constants.Add(new CompiledRawConstant(slots[id], node.Value ?? 0));
                    break;
                case VisualGraphNodeKind.RawRegisterInput:
                    var inputBinding = node.RawBinding!;
                    var inputDevice = new SystemDeviceId(inputBinding.StableDeviceId);
                    inputs.Add(new CompiledRawRegisterInput(id, node.DisplayName, deviceIndexes[inputDevice], inputDevice, inputBinding.Table,
                        inputBinding.Address - 40001, RawModbusCodec.WordCount(inputBinding.ValueType), inputBinding.ValueType, inputBinding.ByteOrder, inputBinding.WordOrder, slots[id]));
                    break;
                case VisualGraphNodeKind.Block:
                    // Maps each input port, case-insensitively, to the slot of the node linked
                    // into it. Two links whose port names differ only by case would throw here and
                    // become RawCompileFailure.
                    var sources = document.Links.Where(link => link.TargetNodeId == id).ToDictionary(link => link.TargetPort, link => slots[link.SourceNodeId], StringComparer.OrdinalIgnoreCase);
                    operations.Add(new CompiledRawOperation(id, node.DisplayName, node.BlockType!, new ReadOnlyDictionary<string, int>(sources), slots[id], new ReadOnlyDictionary<string, double>(node.Parameters), node.RawCodec));
                    break;
                case VisualGraphNodeKind.RawRegisterOutput:
                    var outputBinding = node.RawBinding!;
                    var outputDevice = new SystemDeviceId(outputBinding.StableDeviceId);
                    // Each output reads the slot of the node feeding its Value port. The output
                    // records "phase7-raw" as its owner, the same ID that ValidateOutputOwnership
                    // exempts.
                    var source = document.Links.Single(link => link.TargetNodeId == id && string.Equals(link.TargetPort, "Value", StringComparison.OrdinalIgnoreCase));
                    outputs.Add(new CompiledRawRegisterOutput(id, node.DisplayName, deviceIndexes[outputDevice], outputDevice, outputBinding.Table,
                        outputBinding.Address - 40001, RawModbusCodec.WordCount(outputBinding.ValueType), outputBinding.ValueType, outputBinding.ByteOrder, outputBinding.WordOrder, slots[source.SourceNodeId], "phase7-raw"));
                    break;
            }
        }

        // The signature covers the name, the revision and each node's binding and codec fields.
        // Scale and Offset use round-trip "R" formatting, so distinct doubles give distinct text.
        // Links, parameters and codec precision are not included.
        var signature = document.Name + "|" + document.Revision + "|" + string.Join("|", document.Nodes.Select(node => $"{node.Id}:{node.BlockType}:{node.RawBinding?.StableDeviceId}:{node.RawBinding?.Address}:{node.RawBinding?.ValueType}:{node.RawBinding?.ByteOrder}:{node.RawBinding?.WordOrder}:{node.RawCodec?.Kind}:{node.RawCodec?.Scale:R}:{node.RawCodec?.Offset:R}"));
        // Keeps the first 16 hex characters, which are the first 64 bits of the SHA-256 digest.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(signature)))[..16];
        // The timestamp differs on each compile, while the hash stays the same for an unchanged
        // signature.
        return new CompiledRawIntegrationPlan(document.Name, document.Revision, hash, DateTime.UtcNow, next, inputs.AsReadOnly(), constants.AsReadOnly(), operations.AsReadOnly(), outputs.AsReadOnly(), order);
    }

    private static VisualGraphDiagnostic Error(string code, string message, string? nodeId = null, string? linkId = null) =>
        new(VisualGraphDiagnosticSeverity.Error, code, message, nodeId, linkId);

    /// <summary>
    /// A failed result carries no plan, only a read-only copy of every diagnostic collected so far.
    /// </summary>
    private static RawGraphCompileResult Failed(IReadOnlyCollection<VisualGraphDiagnostic> diagnostics) =>
        new(false, null, new ReadOnlyCollection<VisualGraphDiagnostic>(diagnostics.ToArray()));
}
