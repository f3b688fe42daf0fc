/*
 * Holds an immutable view of the advanced-mode runtime for display or tests: the active signature
 * and revision, cycle and version counters, pause state, trace, active nodes and a last-action
 * message.
 */
namespace TelteRex.Models;

/// <summary>Immutable UI/test snapshot of the active advanced-mode runtime.</summary>
public sealed record RawGraphRuntimeSnapshot(
    string ActiveSignature,
    int ActiveRevision,
    DateTime? SimulationTimestampUtc,
    long ExecutedCycles,
    long LastInputVersion,
    long LastPublishedVersion,
    bool IsPaused,
    IReadOnlyList<RawGraphTraceEntry> Trace,
    IReadOnlySet<string> ActiveNodeIds,
    string LastAction)
{
    /// <summary>
    /// A single shared default in which the signature is "none", all counters are zero, there is no
    /// timestamp, and the trace and node set are empty.
    /// </summary>
    public static RawGraphRuntimeSnapshot Empty { get; } = new(
        ActiveSignature: "none",
        ActiveRevision: 0,
        SimulationTimestampUtc: null,
        ExecutedCycles: 0,
        LastInputVersion: 0,
        LastPublishedVersion: 0,
        IsPaused: false,
        Trace: Array.Empty<RawGraphTraceEntry>(),
        ActiveNodeIds: new HashSet<string>(),
        LastAction: "No advanced raw graph is active.");
}
