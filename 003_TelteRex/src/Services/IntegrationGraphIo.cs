using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Pairs a system signal with the compressor point it drives, keeping SourcePath so the signal's
/// origin is still known after scoping.
/// </summary>
internal sealed record ScopedCompressorCommand(
    SystemSignalId SignalId,
    ModularCompressorPoint Target,
    string SourcePath);

/// <summary>
/// Routes a feedback signal into an IO point, recording the writer node and the boundary node it
/// passes through.
/// </summary>
internal sealed record ScopedIoFeedbackProjection(
    SystemSignalId SignalId,
    ScopedIoPointSource Target,
    string WriterNodeId,
    string BoundaryNodeId);

/// <summary>
/// One graph bundled with every probe and projection scoped to it, so they can be handed on
/// together.
/// </summary>
internal sealed record ScopedIoExecutableGraph(
    VisualIntegrationGraphDocument Graph,
    IReadOnlyList<ScopedIoFeedbackProjection> Feedback,
    IReadOnlyList<ScopedWaterProbe> WaterProbes,
    IReadOnlyList<ScopedCompressorCommand> CompressorCommands,
    IReadOnlyList<ScopedCompressorEnergyProbe> EnergyProbes,
    IReadOnlyList<ScopedWaterInventoryProbe> WaterInventoryProbes,
    IReadOnlyList<ScopedCoolingTowerProbe> CoolingTowerProbes,
    IReadOnlyList<ScopedWaterLoopProbe> WaterLoopProbes);

/// <summary>
/// One branch of a cross-module parallel water group: a supply and a return
/// module port together with the branch's weight and optional resistance.
/// </summary>
public sealed record ModularParallelBranch(
    int Index,
    ModuleWaterPortReference Supply,
    ModuleWaterPortReference Return,
    double Weight,
    double Resistance = 0);
