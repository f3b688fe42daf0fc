/*
 * Immutable records describe a parallel water module split into branches, and a water loop's path
 * from supply through basin and segments to tower.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// The pressure and resistance settings default to false and zero, so callers may leave them out.
/// </summary>
public sealed record ModularParallelWaterDefinition(
    string ModuleId,
    string DisplayPath,
    string SplitNodeId,
    string MixNodeId,
    ModuleWaterSide Side,
    ModuleWaterPortReference Supply,
    ModuleWaterPortReference MixedReturn,
    IReadOnlyList<ModularParallelBranch> Branches,
    bool PressureLimited = false,
    double ShutoffPressureKpa = 0,
    double PumpCurveResistance = 0,
    double CommonResistance = 0);

internal sealed record ParallelBranchPath(
    ModularParallelBranch Branch,
    IReadOnlyList<ModuleWaterPortReference> Inlets);

/// <summary>
/// Manifold and Branches default to null, so a loop can be described without parallel branches.
/// </summary>
internal sealed record WaterLoopPath(
    ModuleWaterPortReference Supply,
    VisualGraphNode Basin,
    IReadOnlyList<VisualGraphNode> Segments,
    VisualGraphNode Tower,
    ModularParallelWaterDefinition? Manifold = null,
    IReadOnlyList<IReadOnlyList<VisualGraphNode>>? Branches = null);

internal sealed record ScopedWaterLoopProbe(
    ModularWaterLoopDefinition Definition,
    string Flow,
    string Heat,
    string Rejection,
    string BasinStorage,
    string Storage,
    string Residual);
