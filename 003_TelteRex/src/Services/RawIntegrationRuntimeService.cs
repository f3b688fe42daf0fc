/*
 * Runs a compiled raw integration plan once per runtime cycle and manages its activation. The node
 * fills a fresh slot array in a fixed order: constants, then register inputs decoded from words,
 * then operations in plan order, then outputs encoded back to words and written through the cycle
 * context. Each cycle ends with a replacement snapshot that holds a trace of every node. The
 * service claims every output register word before installing the node as a program segment, and
 * rolls back on failure. It also forwards pause and step requests, and records the published
 * version after each successful cycle. Each type guards its state with its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Deterministic slot evaluator for an accepted generation 3 raw plan.</summary>
internal sealed class RawIntegrationRuntimeNode : ISystemIntegrationNode
{
    /// <summary>
    /// Fixed for the node's lifetime; activating another plan builds a new node.
    /// </summary>
    private readonly CompiledRawIntegrationPlan _plan;
    /// <summary>
    /// Replaced as a whole record under _syncRoot, never mutated in place.
    /// </summary>
    private RawGraphRuntimeSnapshot _snapshot;
    private bool _paused;
    /// <summary>
    /// Number of banked single-step cycles still allowed to run while paused; Resume resets it to
    /// zero.
    /// </summary>
    private int _steps;
    private readonly object _syncRoot = new();

    public RawIntegrationRuntimeNode(CompiledRawIntegrationPlan plan)
    {
        _plan = plan;
        // Starts from the empty snapshot so cycle counts and versions begin at their defaults,
        // with only the plan identity filled in.
        _snapshot = RawGraphRuntimeSnapshot.Empty with
        {
            ActiveSignature = plan.Signature,
            ActiveRevision = plan.SourceRevision,
            LastAction = "Activated raw plan " + plan.Signature + "."
        };
    }

    public string Id => "advanced-raw-integration";
    /// <summary>
    /// Read under the same lock as every writer, so callers get the record from one complete
    /// update.
    /// </summary>
    public RawGraphRuntimeSnapshot Snapshot { get { lock (_syncRoot) return _snapshot; } }
    public void Pause() { lock (_syncRoot) { _paused = true; _snapshot = _snapshot with { IsPaused = true, LastAction = "Paused before the next raw graph cycle." }; } }
    public void Resume() { lock (_syncRoot) { _paused = false; _steps = 0; _snapshot = _snapshot with { IsPaused = false, LastAction = "Continuous raw graph execution resumed." }; } }
    /// <summary>
    /// Only counts while paused, so it returns false otherwise. Each true call banks one cycle: two
    /// calls while paused let the next two Execute calls run and the third is skipped again.
    /// </summary>
    public bool SingleStep() { lock (_syncRoot) { if (!_paused) return false; _steps++; return true; } }

    public void Execute(SystemIntegrationCycleContext context)
    {
        lock (_syncRoot)
        {
            // Paused with nothing banked: only the timestamp and input version are refreshed. No
            // registers are read or written, and the trace and cycle count stay as they were.
            if (_paused && _steps == 0)
            {
                _snapshot = _snapshot with
                {
                    SimulationTimestampUtc = context.SimulationTimestampUtc,
                    LastInputVersion = context.Inputs.SnapshotVersion,
                    LastAction = "Paused; versioned images continued publishing."
                };
                return;
            }

            // Consumes one banked step.
            if (_steps > 0) _steps--;
            // A new array each cycle, so no value carries over between cycles, and a slot nothing
            // writes reads as 0.
            double[] slots = new double[_plan.SlotCount];
            var trace = new List<RawGraphTraceEntry>();
            var executed = new HashSet<string>(StringComparer.Ordinal);

            // Constants are written first so any operation can read them.
            foreach (var constant in _plan.Constants)
                slots[constant.Slot] = constant.Value;

            foreach (var input in _plan.Inputs)
            {
                // The device image is used only to stamp its version into the trace.
                var image = context.Inputs.Devices[input.DeviceId];
                var words = new ushort[input.WordCount];
                for (int word = 0; word < words.Length; word++)
                    words[word] = context.Read(new RegisterTarget(input.DeviceId, input.RegisterOffset + word));
                double rawValue = RawModbusCodec.Decode(words, input.ValueType, input.ByteOrder, input.WordOrder);
                slots[input.OutputSlot] = rawValue;
                executed.Add(input.NodeId);
                // Trace sequence numbers run 1, 2, 3… across inputs, operations and outputs in
                // execution order. The register is shown as 40001 plus the offset, so offset 5
                // appears as 40006.
                trace.Add(new RawGraphTraceEntry(
                    trace.Count + 1,
                    input.NodeId,
                    input.DisplayName,
                    Format(rawValue),
                    SystemPointQuality.Good,
                    context.Inputs.SnapshotVersion,
                    image.SystemVersion,
                    $"Read {input.WordCount} word(s) from device index {input.DeviceIndex}, {input.Table} {40_001 + input.RegisterOffset}; captured image v{image.SystemVersion} in snapshot v{context.Inputs.SnapshotVersion}."));
            }

            // Operations run in plan order, so each can read slots written by earlier inputs or
            // operations.
            foreach (var operation in _plan.Operations)
            {
                double Slot(string port) => slots[operation.InputSlots[port]];
                // BitExtract rounds the input to an integer and returns one bit: input 10 (binary
                // 1010) with bit 1 gives 1. BitCompose sets the bit in Base unless the Bit slot is
                // exactly 0, in which case it clears it: Base 8, bit 0, Bit 1 gives 9. An unknown
                // operation throws before any output is written, and the snapshot is left
                // unchanged.
                double result = operation.Operation switch
                {
                    "BitExtract" => ((ulong)Math.Round(Slot("Input")) >> BitIndex(operation)) & 1UL,
                    "BitCompose" => Slot("Bit") == 0
                        ? (ulong)Math.Round(Slot("Base")) & ~(1UL << BitIndex(operation))
                        : (ulong)Math.Round(Slot("Base")) | (1UL << BitIndex(operation)),
                    "RawToEngineering" => RawModbusCodec.DecodeEngineering(
                        Slot("Raw"), operation.Codec ?? new RawCodecConfiguration(), context.TemperatureProfile),
                    "EngineeringToRaw" => RawModbusCodec.EncodeEngineering(
                        Slot("Value"), operation.Codec ?? new RawCodecConfiguration(), context.TemperatureProfile),
                    _ => throw new InvalidOperationException("Unknown raw operation '" + operation.Operation + "'.")
                };
                slots[operation.OutputSlot] = result;
                executed.Add(operation.NodeId);
                // Operations read no device image, so their image version is recorded as 0.
                trace.Add(new RawGraphTraceEntry(
                    trace.Count + 1,
                    operation.NodeId,
                    operation.DisplayName,
                    Format(result),
                    SystemPointQuality.Good,
                    context.Inputs.SnapshotVersion,
                    0,
                    operation.Operation is "BitExtract" or "BitCompose"
                        ? $"{operation.Operation} used bit {BitIndex(operation)}."
                        : $"{operation.Operation} used compile-time codec {operation.Codec?.Kind ?? RawCodecKind.None}."));
            }

            // Each output encodes its source slot into one or two words and writes them under the
            // output's own owner id.
            foreach (var output in _plan.Outputs)
            {
                var words = RawModbusCodec.Encode(slots[output.SourceSlot], output.ValueType, output.ByteOrder, output.WordOrder);
                var owner = new OutputOwner(output.OwnerId, OutputOwnerKind.SystemIntegration);
                for (int word = 0; word < words.Length; word++)
                {
                    // A refused write that carries a diagnostic aborts the cycle. A refusal
                    // without one is passed over and the next word is still written.
                    if (!context.TryWrite(new RegisterTarget(output.DeviceId, output.RegisterOffset + word), words[word], owner, out var diagnostic) && diagnostic is not null)
                        throw new InvalidOperationException(diagnostic.Message);
                }
                executed.Add(output.NodeId);
                var image = context.Inputs.Devices[output.DeviceId];
                trace.Add(new RawGraphTraceEntry(
                    trace.Count + 1,
                    output.NodeId,
                    output.DisplayName,
                    string.Join(" ", words.Select(word => $"0x{word:X4}")),
                    SystemPointQuality.Good,
                    context.Inputs.SnapshotVersion,
                    image.SystemVersion,
                    $"Staged {words.Length} word(s) for device index {output.DeviceIndex}, {output.Table} {40_001 + output.RegisterOffset}; commit is atomic after graph execution."));
            }

            // Built new rather than with `with`, so every field reflects this cycle. The cycle
            // count increments, the published version carries forward, and a cycle run while
            // paused reports the single-step message.
            _snapshot = new RawGraphRuntimeSnapshot(
                _plan.Signature,
                _plan.SourceRevision,
                context.SimulationTimestampUtc,
                _snapshot.ExecutedCycles + 1,
                context.Inputs.SnapshotVersion,
                _snapshot.LastPublishedVersion,
                _paused,
                trace.AsReadOnly(),
                executed,
                _paused ? "Executed one deterministic raw single-step cycle." : "Executed raw graph from one versioned register snapshot.");
        }
    }

    /// <summary>
    /// Set by the service after a successful runtime cycle; it does not count as an executed cycle.
    /// </summary>
    public void SetPublishedVersion(long version)
    {
        lock (_syncRoot) _snapshot = _snapshot with { LastPublishedVersion = version };
    }

    /// <summary>
    /// Reads the "BitIndex" parameter, defaulting to 0 when absent, and clamps it to 0..31: 40
    /// becomes 31 and -3 becomes 0.
    /// </summary>
    private static int BitIndex(CompiledRawOperation operation) =>
        (int)Math.Clamp(operation.Parameters.TryGetValue("BitIndex", out var value) ? value : 0, 0, 31);

    /// <summary>
    /// Up to three decimals in invariant culture: 12.34567 gives "12.346" and 5 gives "5".
    /// </summary>
    private static string Format(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Owns advanced raw nodes and their resolver claims.</summary>
public sealed class RawIntegrationRuntimeService : IDisposable
{
    /// <summary>
    /// Name of the program segment that Activate replaces and Deactivate removes.
    /// </summary>
    private const string Segment = "advanced-raw";
    private readonly SystemIntegrationRuntimeService _runtime;
    private RawIntegrationRuntimeNode? _node;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Register words held for the active plan; compared with the next plan's words to release the
    /// ones it drops.
    /// </summary>
    private IReadOnlyList<RegisterTarget> _claims = Array.Empty<RegisterTarget>();

    public RawIntegrationRuntimeService(SystemIntegrationRuntimeService runtime)
    {
        _runtime = runtime;
        _runtime.CycleCompleted += OnCycleCompleted;
    }

    public RawGraphRuntimeSnapshot Snapshot { get { lock (_syncRoot) return _node?.Snapshot ?? RawGraphRuntimeSnapshot.Empty; } }

    /// <summary>
    /// Claims first, then installs. Until the segment is configured, the previous node and claims
    /// stay in place, so a failure at any step leaves the old plan running.
    /// </summary>
    public bool Activate(CompiledRawIntegrationPlan plan, out string message)
    {
        lock (_syncRoot)
        {
            // One target per output word, with duplicates collapsed: an output at offset 10 with
            // two words gives offsets 10 and 11.
            var targets = plan.Outputs.SelectMany(output => Enumerable.Range(0, output.WordCount)
                .Select(word => new RegisterTarget(output.DeviceId, output.RegisterOffset + word))).Distinct().ToArray();
            var owner = new OutputOwner("phase7-raw", OutputOwnerKind.SystemIntegration);
            var claimed = new List<RegisterTarget>();
            foreach (var target in targets)
            {
                // Checked before claiming, so a word the current plan already holds is not
                // recorded and a rollback does not release it from that plan.
                bool alreadyOwner = string.Equals(_runtime.Ownership.Resolve(target)?.Id, owner.Id, StringComparison.Ordinal);
                if (!_runtime.Ownership.Activate(target, owner, out var diagnostic))
                {
                    // Rollback releases only words this call newly claimed.
                    foreach (var rollback in claimed) _runtime.Ownership.Release(rollback, owner.Id);
                    message = diagnostic?.Message ?? $"Cannot activate raw output {target}.";
                    return false;
                }
                if (!alreadyOwner) claimed.Add(target);
            }

            try
            {
                var node = new RawIntegrationRuntimeNode(plan);
                _runtime.ConfigureProgramSegment(Segment, [node]);
                // Words the old plan held that the new plan does not are released only after the
                // new segment is installed.
                foreach (var old in _claims.Except(targets))
                    _runtime.Ownership.Release(old, owner.Id);
                _claims = targets;
                _node = node;
                message = $"Activated advanced raw plan {plan.Signature}; {targets.Length} output register word(s) explicitly claimed.";
                return true;
            }
            catch (Exception ex)
            {
                foreach (var rollback in claimed) _runtime.Ownership.Release(rollback, owner.Id);
                message = "Raw activation failed; the previous runtime segment remains active: " + ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Removes the segment before releasing claims, under the same owner id that Activate uses.
    /// </summary>
    public void Deactivate()
    {
        lock (_syncRoot)
        {
            _runtime.RemoveProgramSegment(Segment);
            foreach (var claim in _claims)
                _runtime.Ownership.Release(claim, "phase7-raw");
            _claims = Array.Empty<RegisterTarget>();
            _node = null;
        }
    }

    public void Pause() { lock (_syncRoot) _node?.Pause(); }
    public void Resume() { lock (_syncRoot) _node?.Resume(); }
    /// <summary>
    /// Returns false when no plan is active.
    /// </summary>
    public bool SingleStep() { lock (_syncRoot) return _node?.SingleStep() == true; }

    /// <summary>
    /// Only successful cycles update the published version. The lock keeps this from racing with
    /// Activate or Deactivate swapping _node.
    /// </summary>
    private void OnCycleCompleted(object? sender, SystemIntegrationCycleResult result)
    {
        lock (_syncRoot)
        {
            if (result.Succeeded && _node is not null)
                _node.SetPublishedVersion(result.PublishedVersion);
        }
    }

    public void Dispose()
    {
        // Unsubscribes first so no cycle callback reaches the node while it is being torn down.
        _runtime.CycleCompleted -= OnCycleCompleted;
        Deactivate();
    }
}
