/*
 * Checks a visual integration graph and turns it into a compiled plan of slot-indexed inputs,
 * constants, blocks and outputs that a runtime can evaluate. Compile first validates nodes, raw
 * protocol adapters and links, then orders the executable nodes so each block follows its sources,
 * treating links out of Memory and DelayMemory blocks as breaks in that order. Only when no error
 * diagnostics exist does BuildPlan give each output port a numbered slot and wire inputs and
 * outputs to those slots. Every problem is gathered as a diagnostic rather than stopping at the
 * first one, and any error gives a failed result without a plan. The optional runtime service
 * enables device and register-range checks, and the optional system-signal registry lets "system/"
 * identifiers resolve as named signals.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class ReusableIntegrationGraphCompiler
{
    /// <summary>
    /// Resolves point definitions and their Modbus bindings for SystemPoint and Output nodes and
    /// for register projections.
    /// </summary>
    private readonly SystemPointRegistry _registry;
    /// <summary>
    /// Block definitions by type name; they supply the port lists used for validation, slot
    /// assignment and required-input checks.
    /// </summary>
    private readonly ReusableBlockLibrary _library;
    private readonly ReusableFormulaCompiler _formulaCompiler;
    /// <summary>
    /// When null, ValidateRawInput skips the device-existence and register-range checks.
    /// </summary>
    private readonly SystemIntegrationRuntimeService? _runtime;
    /// <summary>
    /// When null, TryResolveSystemSignal never matches, so every identifier is looked up as a
    /// system point.
    /// </summary>
    private readonly SystemSignalRegistry? _systemSignals;

    /// <summary>
    /// The shorter constructors chain to the full one with nulls, so the runtime and system-signal
    /// checks are simply turned off.
    /// </summary>
    public ReusableIntegrationGraphCompiler(SystemPointRegistry registry, ReusableBlockLibrary library, ReusableFormulaCompiler formulaCompiler) : this(registry, library, formulaCompiler, null, null) { }
    public ReusableIntegrationGraphCompiler(SystemPointRegistry registry, ReusableBlockLibrary library, ReusableFormulaCompiler formulaCompiler, SystemIntegrationRuntimeService? runtime) : this(registry, library, formulaCompiler, runtime, null) { }
    public ReusableIntegrationGraphCompiler(SystemPointRegistry registry, ReusableBlockLibrary library, ReusableFormulaCompiler formulaCompiler, SystemIntegrationRuntimeService? runtime, SystemSignalRegistry? systemSignals)
    {
        _registry = registry;
        _library = library;
        _formulaCompiler = formulaCompiler;
        _runtime = runtime;
        _systemSignals = systemSignals;
    }

    /// <summary>
    /// Runs in stages: node checks, link checks, topological ordering, then plan building. Each
    /// stage adds to one diagnostics list, and plan building starts only if that list holds no
    /// errors.
    /// </summary>
    public ReusableGraphCompileResult Compile(VisualIntegrationGraphDocument document)
    {
        var diagnostics = new List<VisualGraphDiagnostic>();
        var duplicates = document.Nodes.GroupBy(node => node.Id, StringComparer.Ordinal).Where(group => group.Count() > 1).ToArray();
        // Duplicate IDs end the compile at once because the ToDictionary call below would throw on
        // a repeated key.
        foreach (var duplicate in duplicates) diagnostics.Add(Error("DuplicateNode", $"Node ID '{duplicate.Key}' is duplicated.")); if (duplicates.Length > 0) return Failed(diagnostics);
        var nodes = document.Nodes.ToDictionary(node => node.Id, StringComparer.Ordinal);
        foreach (var node in document.Nodes.Where(node => node.Kind == VisualGraphNodeKind.Block))
        {
            // A null or blank block type counts as unknown; the checks below still run, but
            // BuildPlan is never reached for such a graph.
            if (string.IsNullOrWhiteSpace(node.BlockType) || !_library.TryGet(node.BlockType, out _)) diagnostics.Add(Error("UnknownBlock", $"'{node.DisplayName}' uses unknown block type '{node.BlockType}'.", node.Id));
            if (node.BlockType == "SignalBoundary" && string.IsNullOrWhiteSpace(node.UnitId)) diagnostics.Add(Error("BoundaryUnitRequired", $"Signal boundary '{node.Id}' requires an explicit engineering unit.", node.Id));
            // The rating has to be present, finite and above zero; a value of 0, a negative value
            // or NaN each give CoolingRatingRequired.
            if (node.BlockType == "CompressorHeatBalance" && (!node.Parameters.TryGetValue("RatedCapacityKw", out var coolingRating) || !double.IsFinite(coolingRating) || coolingRating <= 0)) diagnostics.Add(Error("CoolingRatingRequired", $"Compressor energy node '{node.Id}' requires an explicit finite positive cooling rating in kW.", node.Id));
            // Any WaterBasin block is rejected, whatever its parameters.
            if (node.BlockType == "WaterBasin") diagnostics.Add(Error("UncompiledWaterBasin", "A basin requires a validated modular recirculation and coupled runtime projection.", node.Id));
            // SupplyCelsius only has to be finite, so it may be zero or negative, but the full
            // flow and the water specific heat must both be finite and above zero.
            if (node.BlockType == "StandaloneCondenserSupply" && (!double.IsFinite(node.Parameters.GetValueOrDefault("SupplyCelsius", double.NaN)) || !node.Parameters.TryGetValue("FullFlowKgPerSecond", out var fullFlow) || !double.IsFinite(fullFlow) || fullFlow <= 0 || !node.Parameters.TryGetValue("WaterHeatCapacityKjPerKgK", out var waterHeatCapacity) || !double.IsFinite(waterHeatCapacity) || waterHeatCapacity <= 0)) diagnostics.Add(Error("InvalidCondenserSupply", "Set the virtual supply temperature, positive full-scale flow and water specific heat.", node.Id));
            if (node.BlockType == "WaterCoolingTower" && !ModularCoolingTowerParameters.Valid(node.Parameters)) diagnostics.Add(Error("InvalidCoolingTowerParameters", $"'{node.DisplayName}' needs finite positive conductance/heat limit and nonnegative approach.", node.Id));
            if (node.BlockType == "WaterInventory" && !ModularWaterInventoryParameters.Valid(node.Parameters)) diagnostics.Add(Error("InvalidWaterInventoryParameters", $"'{node.DisplayName}' requires a finite positive water mass and a finite initial temperature.", node.Id));
            // Called for every block whatever its type, with an empty string passed when BlockType
            // is null.
            if (!ModularPumpParameters.Valid(node.BlockType ?? "", node.Parameters)) diagnostics.Add(Error("InvalidPumpParameters", $"'{node.DisplayName}' has invalid flow, timing or valve-position parameters. Use finite nonnegative times, positive flow, a valve threshold in (0,100] and an initial position in [0,100].", node.Id));
        }
        // Both point inputs and outputs have to name a system signal or a registered system point;
        // these lookups are what BuildPlan relies on later.
        foreach (var node in document.Nodes.Where(node => node.Kind is VisualGraphNodeKind.SystemPoint or VisualGraphNodeKind.Output))
            if (string.IsNullOrWhiteSpace(node.SystemPointId) || !ResolvesNamedSignal(node.SystemPointId)) diagnostics.Add(Error("UnknownPoint", $"'{node.DisplayName}' does not resolve to an available named system point.", node.Id));
        foreach (var rawInput in document.Nodes.Where(node => node.Kind == VisualGraphNodeKind.RawRegisterInput)) ValidateRawInput(rawInput, diagnostics);
        // Any node of the raw output kind is an error; raw adapters may only read.
        foreach (var rawOutput in document.Nodes.Where(node => node.Kind == VisualGraphNodeKind.RawRegisterOutput)) diagnostics.Add(Error("UnsafeRawOutput", $"'{rawOutput.DisplayName}' is a raw write. Complete Chiller Plant accepts read-only protocol adapters; configure raw writes in Advanced Raw Modbus.", rawOutput.Id));
        ValidateLinks(document, nodes, diagnostics);
        // The order is worked out even when errors already exist, so that a cycle diagnostic is
        // reported together with the others.
        var order = TopologicalOrder(document, nodes, diagnostics);
        if (diagnostics.Any(item => item.Severity == VisualGraphDiagnosticSeverity.Error)) return Failed(diagnostics);
        // BuildPlan throws InvalidOperationException for outputs that cannot be driven, and the
        // formula compiler or a slot lookup may also throw; each of these becomes a CompileFailure
        // diagnostic.
        try
        {
            var plan = BuildPlan(document, nodes, order, diagnostics);
            return diagnostics.Any(item => item.Severity == VisualGraphDiagnosticSeverity.Error) ? Failed(diagnostics) : new ReusableGraphCompileResult(true, plan, Array.AsReadOnly(diagnostics.ToArray()));
        }
        catch (Exception exception) { diagnostics.Add(Error("CompileFailure", exception.Message)); return Failed(diagnostics); }
    }

    /// <summary>
    /// Checks that each link has both endpoints and known ports with compatible types, that no
    /// input has two drivers, that raw inputs have no incoming links, and that every required block
    /// input is connected.
    /// </summary>
    private void ValidateLinks(VisualIntegrationGraphDocument document, IReadOnlyDictionary<string, VisualGraphNode> nodes, ICollection<VisualGraphDiagnostic> diagnostics)
    {
        foreach (var link in document.Links)
        {
            // A link with a missing endpoint gets only BrokenLink, and its ports are not checked.
            if (!nodes.TryGetValue(link.SourceNodeId, out var source) || !nodes.TryGetValue(link.TargetNodeId, out var target)) { diagnostics.Add(Error("BrokenLink", $"Link '{link.Id}' references a missing element.", null, link.Id)); continue; }
            var output = OutputPort(source, link.SourcePort); var input = InputPort(target, link.TargetPort);
            if (output is null) diagnostics.Add(Error("UnknownOutputPort", $"'{source.DisplayName}' has no output '{link.SourcePort}'.", source.Id, link.Id));
            if (input is null) diagnostics.Add(Error("UnknownInputPort", $"'{target.DisplayName}' has no input '{link.TargetPort}'.", target.Id, link.Id));
            // Port compatibility is judged only when both ports resolved, so an unknown port
            // reports just one error for that link.
            if (output is not null && input is not null && !Compatible(output, input)) diagnostics.Add(Error("UnitMismatch", $"Cannot connect {source.DisplayName} ({Friendly(output.Dimension)}) to {target.DisplayName} · {input.Name} ({Friendly(input.Dimension)}).", target.Id, link.Id));
        }
        // Grouping uses the exact node ID and port name, so two links into "Input" on the same
        // node are flagged as MultipleDrivers.
        foreach (var group in document.Links.GroupBy(link => (link.TargetNodeId, link.TargetPort)).Where(group => group.Count() > 1)) diagnostics.Add(Error("MultipleDrivers", $"Input '{group.Key.TargetPort}' on '{group.Key.TargetNodeId}' has multiple sources.", group.Key.TargetNodeId));
        foreach (var rawInput in document.Nodes.Where(node => node.Kind == VisualGraphNodeKind.RawRegisterInput).Where(node => document.Links.Any(link => link.TargetNodeId == node.Id))) diagnostics.Add(Error("RawInputDriven", $"Raw protocol input '{rawInput.DisplayName}' cannot have an incoming signal.", rawInput.Id));
        foreach (var block in document.Nodes.Where(node => node.Kind == VisualGraphNodeKind.Block && !string.IsNullOrWhiteSpace(node.BlockType)))
        {
            if (!_library.TryGet(block.BlockType!, out var definition)) continue;
            // Connected port names are compared ignoring case, the same way the library's port
            // lookup matches names.
            var connected = document.Links.Where(link => link.TargetNodeId == block.Id).Select(link => link.TargetPort).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Optional ports may stay unconnected; for example, a block whose only required input
            // is "Input" gets MissingInput when nothing links to that port.
            foreach (var input in definition.Inputs.Where(port => !port.Optional && !connected.Contains(port.Name))) diagnostics.Add(Error("MissingInput", $"{block.DisplayName} requires input '{input.Name}'.", block.Id));
        }
    }

    /// <summary>
    /// Expects a graph with no error diagnostics and an order covering every executable node.
    /// Builds the slot table, then the input, constant, block and output lists, then
    /// output-conflict checks and the plan fingerprint.
    /// </summary>
    private CompiledReusableGraphPlan BuildPlan(VisualIntegrationGraphDocument document, IReadOnlyDictionary<string, VisualGraphNode> nodes, IReadOnlyList<string> order, ICollection<VisualGraphDiagnostic> diagnostics)
    {
        // Each output port gets one integer slot, numbered in document order. For example, a
        // constant followed by a block with outputs Value and Alarm gives the constant slot 0,
        // Value slot 1 and Alarm slot 2, which leaves next at 3, the slot count handed to the
        // plan.
        var slots = new Dictionary<(string NodeId, string Port), int>(); var next = 0;
        foreach (var node in document.Nodes.Where(node => node.Kind is not VisualGraphNodeKind.Comment))
        {
            // Get is safe to call here because validation already rejected unknown block types;
            // non-block nodes have a single "Value" slot.
            if (node.Kind == VisualGraphNodeKind.Block) { var definition = _library.Get(node.BlockType); foreach (var output in definition.Outputs) slots[(node.Id, output.Name)] = next++; }
            else slots[(node.Id, "Value")] = next++;
        }
        var inputs = new List<CompiledReusablePointInput>(); var systemSignalInputs = new List<CompiledReusableSystemSignalInput>(); var rawInputs = new List<CompiledReusableRawInput>(); var compiledConstants = new List<CompiledReusableConstant>(); var compiledNodes = new List<CompiledReusableNode>(); var outputs = new List<CompiledReusablePointOutput>(); var systemSignalOutputs = new List<CompiledReusableSystemSignalOutput>();
        foreach (var node in document.Nodes)
        {
            if (node.Kind == VisualGraphNodeKind.SystemPoint)
            {
                // A "system/" identifier that resolves as a system signal is bound directly; any
                // other value is treated as a registry point with an optional register projection.
                if (TryResolveSystemSignal(node.SystemPointId, out var signalId, out var signal))
                    systemSignalInputs.Add(new(node.Id, node.DisplayName, signalId, signal!, slots[(node.Id, "Value")]));
                else
                {
                    var pointId = new SystemPointId(node.SystemPointId!);
                    // Validation confirmed that this point resolves, so the definition found here
                    // is the one the plan reads.
                    _registry.TryGetDefinition(pointId, out var definition);
                    var projection = ResolveRegisterProjection(pointId);
                    inputs.Add(new(node.Id, node.DisplayName, pointId, definition, slots[(node.Id, "Value")], projection.Target, projection.Encoding, projection.BitIndex));
                }
            }
            else if (node.Kind == VisualGraphNodeKind.Constant) { var unit = ResolveUnit(node.UnitId); compiledConstants.Add(new CompiledReusableConstant(node.Id, node.DisplayName, slots[(node.Id, "Value")], new ReusableSignalValue(node.Value.GetValueOrDefault(), SignalType(unit), unit.Id, unit.Dimension, SystemPointQuality.Good, $"Configured constant {node.DisplayName}."))); }
            else if (node.Kind == VisualGraphNodeKind.RawRegisterInput)
            {
                // ValidateRawInput already rejected a missing binding or codec and any non-integer
                // BitIndex, so the null-forgiving reads and Convert.ToInt32 operate on checked
                // values. The node's own unit wins over the codec's unit.
                var binding = node.RawBinding!; var raw = node.RawCodec!; var unit = ResolveUnit(node.UnitId ?? raw.UnitId); var bit = node.Parameters.TryGetValue("BitIndex", out var configuredBit) ? (int?)Convert.ToInt32(configuredBit) : null;
                // The 4xxxx address becomes a zero-based offset, so 40001 maps to 0. When a bit
                // index is set, the value is typed as a Boolean with "boolean" unit and dimension,
                // whatever the codec's unit.
                rawInputs.Add(new(node.Id, node.DisplayName, new SystemDeviceId(binding.StableDeviceId), binding.Address - 40001, RawModbusCodec.WordCount(binding.ValueType), binding.ValueType, binding.ByteOrder, binding.WordOrder, new RawCodecConfiguration { Kind = raw.Kind, Scale = raw.Scale, Offset = raw.Offset, Precision = raw.Precision, UnitId = raw.UnitId }, bit, bit.HasValue ? ReusableSignalType.Boolean : SignalType(unit), bit.HasValue ? "boolean" : unit.Id, bit.HasValue ? "Boolean" : unit.Dimension, slots[(node.Id, "Value")]));
            }
        }
        // Blocks are added in topological order, so compiledNodes is already in evaluation order
        // and each block follows the blocks that feed it.
        foreach (var nodeId in order)
        {
            var node = nodes[nodeId];
            if (node.Kind == VisualGraphNodeKind.Block)
            {
                var definition = _library.Get(node.BlockType);
                // Each incoming link becomes a pair of the target port name and the source's slot,
                // which tells the block where to read that input.
                var gatheredInputs = document.Links.Where(link => link.TargetNodeId == node.Id).Select(link => new CompiledReusableInput(link.TargetPort, slots[(link.SourceNodeId, link.SourcePort)])).ToArray();
                var local = definition.Outputs.ToDictionary(port => port.Name, port => slots[(node.Id, port.Name)], StringComparer.OrdinalIgnoreCase);
                // The unit for the block's output is the node's configured UnitId when set, and
                // otherwise the default unit for the resolved dimension.
                var outputDimension = ResolveOutputDimension(node, definition, gatheredInputs, document, nodes);
                var unit = !string.IsNullOrWhiteSpace(node.UnitId) ? node.UnitId : UnitForDimension(outputDimension);
                // A StatePolicy string on the node, parsed ignoring case, overrides the
                // definition's default; a missing or unparsable value keeps the default.
                var statePolicy = Enum.TryParse<ReusableBlockStatePolicy>(node.StatePolicy, true, out var configuredPolicy) ? configuredPolicy : definition.StatePolicy;
                if (definition.Type is "Memory" or "DelayMemory" && statePolicy == ReusableBlockStatePolicy.Stateless)
                    diagnostics.Add(Error("InvalidMemoryStatePolicy", $"Memory block '{node.Id}' requires a stateful policy."));
                if (definition.Type == "SignalBoundary" && statePolicy != ReusableBlockStatePolicy.Stateless)
                    diagnostics.Add(Error("InvalidBoundaryStatePolicy", $"Signal boundary '{node.Id}' must be stateless."));
                ICompiledReusableExpression? compiledExpression = null;
                // Formula blocks are compiled with the names of their connected ports as the
                // variables they may use; a missing expression is passed as an empty string.
                if (definition.Type == "Formula") compiledExpression = _formulaCompiler.Compile(node.Expression ?? string.Empty, gatheredInputs.Select(input => input.PortName).ToArray());
                // Parameters are copied into a new case-insensitive dictionary, so later changes
                // to the node do not reach the plan; a missing ResetValue becomes 0.
                compiledNodes.Add(new(node.Id, node.DisplayName, definition, Array.AsReadOnly(gatheredInputs), new ReadOnlyDictionary<string, int>(local), new ReadOnlyDictionary<string, double>(new Dictionary<string, double>(node.Parameters, StringComparer.OrdinalIgnoreCase)), unit, outputDimension, statePolicy, node.ResetValue.GetValueOrDefault(), compiledExpression));
            }
        }
        foreach (var node in document.Nodes.Where(node => node.Kind == VisualGraphNodeKind.Output))
        {
            // ValidateLinks already rejects two links into the same node and port, so at most one
            // link matches here; having none at all throws and becomes CompileFailure.
            var link = document.Links.SingleOrDefault(link => link.TargetNodeId == node.Id && link.TargetPort == "Value") ?? throw new InvalidOperationException($"Output '{node.DisplayName}' has no source.");
            if (TryResolveSystemSignal(node.SystemPointId, out var signalId, out var signal))
            {
                // Only Publish or ReadWrite system signals may be targets; any other access
                // throws.
                if (signal!.Access is not SystemSignalAccess.Publish and not SystemSignalAccess.ReadWrite) throw new InvalidOperationException($"Output '{node.DisplayName}' is {signal.Access}; only Publish or ReadWrite System Signals can be driven by a plan.");
                systemSignalOutputs.Add(new(node.Id, node.DisplayName, signalId, signal, slots[(link.SourceNodeId, link.SourcePort)]));
            }
            else
            {
                var pointId = new SystemPointId(node.SystemPointId!); _registry.TryGetDefinition(pointId, out var definition);
                // A registry output must have a Modbus binding with a non-blank encoding to know
                // which register it writes.
                var projection = ResolveRegisterProjection(pointId); if (projection.Target is null || string.IsNullOrWhiteSpace(projection.Encoding)) throw new InvalidOperationException($"Output '{node.DisplayName}' has no Modbus register projection.");
                // The definition is non-null here because ResolveRegisterProjection returned a
                // target only after TryGetDefinition succeeded.
                if (definition!.Access is not SystemPointAccess.ReadWrite and not SystemPointAccess.IntegrationOutput) throw new InvalidOperationException($"Output '{node.DisplayName}' is {definition.Access}; only Integration Output or Read/Write points can be driven by a plan.");
                outputs.Add(new(node.Id, node.DisplayName, pointId, definition, slots[(link.SourceNodeId, link.SourcePort)], projection.Target.Value, projection.Encoding, projection.BitIndex));
            }
        }
        // Two outputs conflict when they share both the register and the bit index, or when one
        // writes the whole register and another writes a bit of it. Different bits of the same
        // register are allowed.
        foreach (var conflict in outputs.GroupBy(item => (item.RegisterTarget, item.BitIndex)).Where(group => group.Count() > 1)) diagnostics.Add(Error("ConflictingPhysicalOutput", $"Physical output {conflict.Key.RegisterTarget}{(conflict.Key.BitIndex is int bit ? $" bit {conflict.Key.BitIndex}" : string.Empty)} is driven by {string.Join(", ", conflict.Select(item => item.DisplayName))}."));
        // This catches a whole-register write mixed with bit writes. For example, one output
        // writing register R whole and another writing R bit 3 give the distinct bit indexes
        // {null, 3}, which is two values, so it is an error. Two whole-register writes give only
        // {null} and are caught by the check above.
        foreach (var overlap in outputs.GroupBy(item => item.RegisterTarget).Where(group => group.Any(item => item.BitIndex is null) && group.Select(item => item.BitIndex).Distinct().Count() > 1)) diagnostics.Add(Error("ConflictingPhysicalOutput", $"Physical output {overlap.Key} is driven as a whole register and by bit writes from {string.Join(", ", overlap.Select(item => item.DisplayName))}."));
        // The fingerprint text joins the document name, revision, execution order and each node's
        // identifying settings. Doubles use the round-trip "R" format, and parameters are sorted
        // by key so dictionary order cannot change the result.
        var hashSource = $"{document.Name}|{document.Revision}|{string.Join("|", order)}|{string.Join("|", document.Nodes.Select(node => $"{node.Id}:{node.BlockType}:{node.Expression}:{node.Value}:{node.SystemPointId}:{node.ProtocolAdapterId}:{node.RawBinding?.StableDeviceId}:{node.RawBinding?.Address}:{node.RawBinding?.ValueType}:{node.RawCodec?.Kind}:{node.RawCodec?.Scale:R}:{node.RawCodec?.Offset:R}:{string.Join(',', node.Parameters.OrderBy(p => p.Key).Select(p => $"{p.Key}={p.Value:R}"))}"))}";
        // Keeps the first 16 hex characters, which are the first 8 bytes of the SHA-256 digest.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hashSource)))[..16];
        // The compile time is taken in UTC, and next is passed as the total number of slots.
        return new CompiledReusableGraphPlan(document.Name, document.Revision, hash, DateTime.UtcNow, next, Array.AsReadOnly(inputs.ToArray()), Array.AsReadOnly(rawInputs.ToArray()), Array.AsReadOnly(compiledConstants.ToArray()), Array.AsReadOnly(compiledNodes.ToArray()), Array.AsReadOnly(outputs.ToArray()), Array.AsReadOnly(systemSignalInputs.ToArray()), Array.AsReadOnly(systemSignalOutputs.ToArray()), order);
    }

    /// <summary>
    /// Checks one raw holding-register input: its binding, table, address, read-only flag, codec,
    /// bit index and, when a runtime is present, that the device exists and the register range fits
    /// in it.
    /// </summary>
    private void ValidateRawInput(VisualGraphNode node, ICollection<VisualGraphDiagnostic> diagnostics)
    {
        var binding = node.RawBinding;
        // Returns early because every later check reads the binding.
        if (binding is null || string.IsNullOrWhiteSpace(binding.StableDeviceId)) { diagnostics.Add(Error("MissingRawBinding", $"Protocol adapter '{node.DisplayName}' requires a stable device binding.", node.Id)); return; }
        if (binding.Table != RawModbusTable.HoldingRegister) diagnostics.Add(Error("UnsupportedRawTable", $"Protocol adapter '{node.DisplayName}' currently supports Holding Registers only.", node.Id));
        if (binding.Address < 40001) diagnostics.Add(Error("InvalidRawAddress", $"Protocol adapter '{node.DisplayName}' requires a 4xxxx holding-register address.", node.Id));
        if (binding.AllowWrite) diagnostics.Add(Error("UnsafeRawOutput", $"Protocol adapter '{node.DisplayName}' must be read-only.", node.Id));
        if (node.RawCodec is null) diagnostics.Add(Error("MissingRawCodec", $"Protocol adapter '{node.DisplayName}' requires an engineering codec.", node.Id));
        else if (node.RawCodec.Kind == RawCodecKind.Linear && Math.Abs(node.RawCodec.Scale) < 1e-12) diagnostics.Add(Error("InvalidRawScale", $"Protocol adapter '{node.DisplayName}' has a zero linear scale.", node.Id));
        // For example, a value type that spans two words allows bits 0 through 31.
        var maxBit = RawModbusCodec.WordCount(binding.ValueType) * 16 - 1;
        // A bit index of 2.5, -1 or one above maxBit each fail this check.
        if (node.Parameters.TryGetValue("BitIndex", out var configuredBit) && (configuredBit != Math.Truncate(configuredBit) || configuredBit < 0 || configuredBit > maxBit)) diagnostics.Add(Error("InvalidBitIndex", $"Protocol adapter '{node.DisplayName}' bit index must be an integer from 0 through {maxBit} for {binding.ValueType}.", node.Id));
        // The device check needs a runtime, and the range check needs a valid 4xxxx address;
        // without either, validation ends here.
        if (_runtime is null || binding.Address < 40001) return;
        var deviceId = new SystemDeviceId(binding.StableDeviceId);
        if (!_runtime.CaptureRegisterSnapshot().Devices.TryGetValue(deviceId, out var image)) { diagnostics.Add(Error("UnknownRawDevice", $"Protocol adapter '{node.DisplayName}' refers to unavailable device '{binding.StableDeviceId}'.", node.Id)); return; }
        var start = binding.Address - 40001; var count = RawModbusCodec.WordCount(binding.ValueType);
        // For example, address 40010 with a two-word type gives start 9 and needs 9 + 2 = 11
        // registers, so a device image holding 10 registers fails.
        if (start < 0 || start + count > image.Count) diagnostics.Add(Error("RawRangeOutsideDevice", $"Protocol adapter '{node.DisplayName}' needs {binding.Address}..{binding.Address + count - 1}, outside '{binding.StableDeviceId}' ({image.Count} holding registers).", node.Id));
    }

    /// <summary>
    /// Returns all nulls unless the point has both a definition and a Modbus binding, so callers
    /// test Target for null.
    /// </summary>
    private (RegisterTarget? Target, string? Encoding, int? BitIndex) ResolveRegisterProjection(SystemPointId pointId)
    {
        if (!_registry.TryGetDefinition(pointId, out var definition) || !_registry.TryGetModbusBinding(pointId, out var binding)) return (null, null, null);
        // Addresses of 40001 or more become zero-based offsets, so 40001 maps to 0, while lower
        // values are used as they are; an address of 12 stays 12.
        var start = binding.RegisterAddress >= 40001 ? binding.RegisterAddress - 40001 : binding.RegisterAddress;
        return (new RegisterTarget(definition.DeviceId, start), binding.Encoding, binding.BitIndex);
    }

    /// <summary>
    /// Gives the type and dimension of the output a link reads from, so link compatibility can be
    /// checked and "Same:" dimensions resolved.
    /// </summary>
    private ReusableBlockPortDefinition? OutputPort(VisualGraphNode node, string name)
    {
        // A Memory, DelayMemory or SignalBoundary block with a configured unit takes its "Value"
        // port type from that unit instead of the library definition.
        if (node.Kind == VisualGraphNodeKind.Block && node.BlockType is "Memory" or "DelayMemory" or "SignalBoundary" && !string.IsNullOrWhiteSpace(node.UnitId) && name.Equals("Value", StringComparison.OrdinalIgnoreCase))
        {
            var unit = ResolveUnit(node.UnitId);
            return new ReusableBlockPortDefinition(name, SignalType(unit), unit.Dimension, false);
        }
        if (node.Kind is VisualGraphNodeKind.SystemPoint or VisualGraphNodeKind.Output && !string.IsNullOrWhiteSpace(node.SystemPointId))
        {
            // System signals are tried before registry points; a registry point without an
            // engineering unit has dimension "None" and number type.
            if (TryResolveSystemSignal(node.SystemPointId, out _, out var signal)) return new(name, SignalType(signal!.DataType), signal.EngineeringUnit.Dimension, false);
            if (_registry.TryGetDefinition(new SystemPointId(node.SystemPointId), out var definition)) return new(name, SignalType(definition.EngineeringUnit), definition.EngineeringUnit?.Dimension ?? "None", false);
        }
        // Any BitIndex parameter makes the output Boolean; otherwise the node's unit, then the
        // codec's unit, decides, with Unitless as the fallback.
        if (node.Kind == VisualGraphNodeKind.RawRegisterInput) { var isBit = node.Parameters.ContainsKey("BitIndex"); var unit = ResolveUnit(isBit ? "boolean" : node.UnitId ?? node.RawCodec?.UnitId); return new(name, isBit ? ReusableSignalType.Boolean : SignalType(unit), isBit ? "Boolean" : unit.Dimension, false); }
        if (node.Kind == VisualGraphNodeKind.Constant) { var unit = ResolveUnit(node.UnitId); return new(name, SignalType(unit), unit.Dimension, false); }
        // Library output ports are matched ignoring case; an unknown port or a node kind not
        // handled above gives null.
        return node.Kind == VisualGraphNodeKind.Block && _library.TryGet(node.BlockType ?? "", out var blockDefinition) ? blockDefinition.Outputs.FirstOrDefault(port => string.Equals(port.Name, name, StringComparison.OrdinalIgnoreCase)) : null;
    }
    /// <summary>
    /// Gives the expected type and dimension of a link's target port; only blocks and Output nodes
    /// take inputs, so any other kind returns null.
    /// </summary>
    private ReusableBlockPortDefinition? InputPort(VisualGraphNode node, string name)
    {
        // Mirrors the unit override in OutputPort, applied to the "Input" port.
        if (node.Kind == VisualGraphNodeKind.Block && node.BlockType is "Memory" or "DelayMemory" or "SignalBoundary" && !string.IsNullOrWhiteSpace(node.UnitId) && name.Equals("Input", StringComparison.OrdinalIgnoreCase))
        {
            var unit = ResolveUnit(node.UnitId);
            return new(name, SignalType(unit), unit.Dimension, false);
        }
        if (node.Kind == VisualGraphNodeKind.Output && !string.IsNullOrWhiteSpace(node.SystemPointId))
        {
            if (TryResolveSystemSignal(node.SystemPointId, out _, out var signal)) return new(name, SignalType(signal!.DataType), signal.EngineeringUnit.Dimension, false);
            if (_registry.TryGetDefinition(new SystemPointId(node.SystemPointId), out var definition)) return new(name, SignalType(definition.EngineeringUnit), definition.EngineeringUnit?.Dimension ?? "None", false);
        }
        return node.Kind == VisualGraphNodeKind.Block && _library.TryGet(node.BlockType ?? "", out var blockDefinition) ? blockDefinition.Inputs.FirstOrDefault(port => string.Equals(port.Name, name, StringComparison.OrdinalIgnoreCase)) : null;
    }
    /// <summary>
    /// Signal types must match exactly, while dimensions also match when either side is "Any",
    /// "Configured" or "Same:…". For example, a Number Temperature port may feed a Number "Any"
    /// port, but a Boolean port may never feed a Number port.
    /// </summary>
    private static bool Compatible(ReusableBlockPortDefinition source, ReusableBlockPortDefinition target) => source.Type == target.Type && (source.Dimension == target.Dimension || source.Dimension == "Any" || target.Dimension == "Any" || source.Dimension.StartsWith("Same:") || target.Dimension.StartsWith("Same:") || source.Dimension == "Configured" || target.Dimension == "Configured");
    /// <summary>
    /// Orders executable nodes with Kahn's algorithm: nodes whose count of incoming links is zero
    /// are queued, and each one taken from the queue lowers the counts of its targets.
    /// </summary>
    private static IReadOnlyList<string> TopologicalOrder(VisualIntegrationGraphDocument document, IReadOnlyDictionary<string, VisualGraphNode> nodes, ICollection<VisualGraphDiagnostic> diagnostics)
    {
        // Comment nodes are left out of the order and out of slot assignment.
        var executable = nodes.Values.Where(node => node.Kind != VisualGraphNodeKind.Comment).Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
        var indegree = executable.ToDictionary(id => id, _ => 0, StringComparer.Ordinal); var edges = executable.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        foreach (var link in document.Links.Where(link => executable.Contains(link.SourceNodeId) && executable.Contains(link.TargetNodeId)))
        { var type = nodes[link.SourceNodeId].BlockType; if (type is "Memory" or "DelayMemory") continue; edges[link.SourceNodeId].Add(link.TargetNodeId); indegree[link.TargetNodeId]++; }
        // The starting nodes are sorted by ordinal ID, and targets are visited in sorted order, so
        // the same graph always gives the same order and the same fingerprint.
        var queue = new Queue<string>(indegree.Where(item => item.Value == 0).Select(item => item.Key).OrderBy(id => id, StringComparer.Ordinal)); var result = new List<string>();
        while (queue.Count > 0) { var id = queue.Dequeue(); result.Add(id); foreach (var target in edges[id].OrderBy(item => item, StringComparer.Ordinal)) if (--indegree[target] == 0) queue.Enqueue(target); }
        // When some nodes never reach a count of zero, they are all listed in the message by ID
        // and display name, and only the nodes already ordered are returned.
        if (result.Count != executable.Count) { var cycle = indegree.Where(item => item.Value > 0).Select(item => $"{item.Key} ({nodes[item.Key].DisplayName})"); diagnostics.Add(Error("DirectCycle", $"Direct signal cycle involves {string.Join(" → ", cycle)}. Insert an explicit Memory block.")); }
        return Array.AsReadOnly(result.ToArray());
    }
    /// <summary>
    /// Uses the block's first output port to decide its dimension, which picks the default unit and
    /// is stored on the compiled node.
    /// </summary>
    private string ResolveOutputDimension(VisualGraphNode node, ReusableBlockDefinition definition, IReadOnlyList<CompiledReusableInput> inputs, VisualIntegrationGraphDocument document, IReadOnlyDictionary<string, VisualGraphNode> nodes)
    {
        // A Memory, DelayMemory or SignalBoundary block with a configured unit takes that unit's
        // dimension.
        if (definition.Type is "Memory" or "DelayMemory" or "SignalBoundary" && !string.IsNullOrWhiteSpace(node.UnitId)) return ResolveUnit(node.UnitId).Dimension;
        var authored = definition.Outputs[0].Dimension;
        // "Same:X" copies the dimension of whatever feeds input X. For example, "Same:Input" fed
        // from a Temperature point gives Temperature, and a source port that does not resolve
        // gives "None".
        if (authored.StartsWith("Same:", StringComparison.Ordinal)) { var port = authored[5..]; var link = document.Links.Single(item => item.TargetNodeId == node.Id && string.Equals(item.TargetPort, port, StringComparison.OrdinalIgnoreCase)); return OutputPort(nodes[link.SourceNodeId], link.SourcePort)?.Dimension ?? "None"; }
        // "Configured" uses the node's unit, so a missing or unknown UnitId gives the Unitless
        // dimension; any other value is returned as it is.
        if (authored == "Configured") return ResolveUnit(node.UnitId).Dimension; return authored;
    }
    /// <summary>
    /// Maps a unit ID to its definition by exact, case-sensitive match; null or any unlisted ID
    /// gives Unitless.
    /// </summary>
    private static EngineeringUnitDefinition ResolveUnit(string? id) => id switch { "boolean" => EngineeringUnits.Boolean, "enumeration" => EngineeringUnits.Enumeration, "percent" => EngineeringUnits.Percent, "ratio" => EngineeringUnits.Ratio, "psig" => EngineeringUnits.PoundsPerSquareInchGauge, "degC" => EngineeringUnits.DegreesCelsius, "deltaK" => EngineeringUnits.KelvinDifference, "kW" => EngineeringUnits.Kilowatt, "s" => EngineeringUnits.Second, "kg_s" => EngineeringUnits.KilogramsPerSecond, "kg" => EngineeringUnits.Kilogram, "count" => EngineeringUnits.Count, "rpm" => EngineeringUnits.RevolutionsPerMinute, _ => EngineeringUnits.Unitless };
    /// <summary>
    /// Only the Boolean and Enumeration dimensions change the type; a null unit or any other
    /// dimension counts as Number.
    /// </summary>
    private static ReusableSignalType SignalType(EngineeringUnitDefinition? unit) => unit?.Dimension switch { "Boolean" => ReusableSignalType.Boolean, "Enumeration" => ReusableSignalType.Enumeration, _ => ReusableSignalType.Number };
    private static ReusableSignalType SignalType(SystemPointDataType type) => type switch { SystemPointDataType.Boolean => ReusableSignalType.Boolean, SystemPointDataType.Enumeration => ReusableSignalType.Enumeration, _ => ReusableSignalType.Number };
    /// <summary>
    /// Gives the default unit for a dimension; Ratio defaults to "percent", and an unlisted
    /// dimension gives "unitless".
    /// </summary>
    private static string UnitForDimension(string dimension) => dimension switch { "Boolean" => "boolean", "Enumeration" => "enumeration", "Ratio" => "percent", "Pressure" => "psig", "Temperature" => "degC", "TemperatureDifference" => "deltaK", "Power" => "kW", "Time" => "s", "MassFlow" => "kg_s", "Mass" => "kg", "RotationalSpeed" => "rpm", _ => "unitless" };
    /// <summary>
    /// Builds readable dimension names for the UnitMismatch message; unlisted dimensions are shown
    /// unchanged.
    /// </summary>
    private static string Friendly(string dimension) => dimension switch { "Boolean" => "on/off signal", "Enumeration" => "equipment state", "Ratio" => "percentage / ratio", "Pressure" => "pressure", "Temperature" => "temperature", "TemperatureDifference" => "temperature difference", "Power" => "capacity / power", "Time" => "simulation time", _ => dimension };
    private static VisualGraphDiagnostic Error(string code, string message, string? nodeId = null, string? linkId = null) => new(VisualGraphDiagnosticSeverity.Error, code, message, nodeId, linkId);
    /// <summary>
    /// A failed result always carries a null plan together with a snapshot of the diagnostics so
    /// far.
    /// </summary>
    private static ReusableGraphCompileResult Failed(IReadOnlyCollection<VisualGraphDiagnostic> diagnostics) => new(false, null, new ReadOnlyCollection<VisualGraphDiagnostic>(diagnostics.ToArray()));
    /// <summary>
    /// An invalid point identifier makes the SystemPointId constructor throw ArgumentException,
    /// which is reported as "does not resolve" instead of ending the compile.
    /// </summary>
    private bool ResolvesNamedSignal(string value)
    {
        if (TryResolveSystemSignal(value, out _, out _)) return true;
        try { return _registry.TryGetDefinition(new SystemPointId(value), out _); }
        catch (ArgumentException) { return false; }
    }
    /// <summary>
    /// Only values starting with "system/", checked case-sensitively, are tried, and only when a
    /// system-signal registry was supplied; every other value, or a malformed signal ID, returns
    /// false so callers fall back to system points.
    /// </summary>
    private bool TryResolveSystemSignal(string? value, out SystemSignalId signalId, out SystemSignalDefinition? definition)
    {
        signalId = default; definition = null;
        if (_systemSignals is null || !(value?.StartsWith("system/", StringComparison.Ordinal) ?? false)) return false;
        try { signalId = new SystemSignalId(value); } catch (ArgumentException) { return false; }
        return _systemSignals.TryGetDefinition(signalId, out definition);
    }
}
