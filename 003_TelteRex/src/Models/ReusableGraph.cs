/*
 * Immutable records that carry a reusable graph's compile outcome, its runtime state and per-node
 * state between callers. A runtime snapshot bundles outputs, node values, an ordered trace and the
 * active node set for one moment, with Empty standing in when nothing runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace TelteRex.Models;

public sealed record ReusableGraphCompileResult(
    bool Succeeded,
    CompiledReusableGraphPlan Plan,
    IReadOnlyList<VisualGraphDiagnostic> Diagnostics);

public sealed record ReusableBlockTraceEntry(
    int Order,
    string NodeId,
    string Element,
    string Value,
    SystemPointQuality Quality,
    string Explanation);

public sealed record ReusableGraphRuntimeSnapshot(
    string ActiveSignature,
    int ActiveRevision,
    DateTime? SimulationTimestampUtc,
    long ExecutedCycles,
    bool IsPaused,
    IReadOnlyDictionary<string, ReusableSignalValue> Outputs,
    IReadOnlyDictionary<string, ReusableSignalValue> NodeValues,
    IReadOnlyList<ReusableBlockTraceEntry> Trace,
    IReadOnlySet<string> ActiveNodeIds,
    string LastAction)
{
    /// <summary>
    /// Starts as an empty dictionary, so a snapshot built without setting it still yields a
    /// non-null map.
    /// </summary>
    public IReadOnlyDictionary<string, double> InjectionFactors { get; init; } = new Dictionary<string, double>();

    /// <summary>
    /// One shared instance, with signature "none", revision 0, no timestamp and empty collections.
    /// </summary>
    public static ReusableGraphRuntimeSnapshot Empty { get; } = new(
        "none",
        0,
        null,
        0,
        false,
        new Dictionary<string, ReusableSignalValue>(),
        new Dictionary<string, ReusableSignalValue>(),
        Array.Empty<ReusableBlockTraceEntry>(),
        new HashSet<string>(),
        "No reusable graph is active.");
}

/// <summary>
/// MemoryValue and ThermalValues default to null, so callers may omit them.
/// </summary>
public sealed record ReusableNodeStateSnapshot(
    bool Initialized,
    double Value,
    double Auxiliary,
    bool Boolean,
    DateTime? TimestampUtc,
    ReusableSignalValue? MemoryValue = null,
    IReadOnlyList<double>? ThermalValues = null);
