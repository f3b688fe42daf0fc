using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// Validated result of compiling phase 3 visual graph nodes into the normal water-loop plan.
/// </summary>
public sealed record VisualGraphCompileResult(
    bool Succeeded,
    CompiledVisualWaterLoopPlan? Plan,
    IReadOnlyList<VisualGraphDiagnostic> Diagnostics);

/// <summary>
/// One trace row from a visual-control cycle. The node ID identifies the graph node the
/// row belongs to, even when several nodes share a name.
/// </summary>
public sealed record VisualGraphTraceEntry(
    int Order,
    string Element,
    string Value,
    SystemPointQuality Quality,
    bool IsActive,
    string Explanation,
    string? NodeId = null);

/// <summary>
/// Debugger state for visual control: executed and skipped cycle counts, the last run time in UTC,
/// or null before any cycle ran, and the last action taken.
/// </summary>
public sealed record VisualGraphDebuggerSnapshot(
    bool IsPaused,
    long ExecutedCycles,
    long SkippedCycles,
    DateTime? LastExecutionTimestampUtc,
    string LastAction);
