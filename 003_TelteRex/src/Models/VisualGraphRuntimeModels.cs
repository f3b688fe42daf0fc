/*
 * Immutable records carrying a compiled visual water-loop graph: diagnostics that may point at a
 * node or link, per-compressor register inputs, and a plan bundling execution order, compressors,
 * temperature targets, water properties and fallback behaviors.
 */
namespace TelteRex.Models;

/// <summary>
/// NodeId and LinkId default to null, so a diagnostic can name a node, a link, both or neither.
/// </summary>
public sealed record VisualGraphDiagnostic(VisualGraphDiagnosticSeverity Severity, string Code, string Message, string? NodeId = null, string? LinkId = null);

/// <summary>
/// Record equality compares OnlineSystemStateValues by list reference, not by contents.
/// </summary>
public sealed record CompiledVisualCompressorInput(
    string EquipmentNodeId,
    string DisplayName,
    string Model,
    string Refrigerant,
    double RatedCapacityKw,
    string StableDeviceId,
    RegisterTarget DemandTarget,
    RegisterTarget SystemStateTarget,
    IReadOnlyList<ushort> OnlineSystemStateValues);

/// <summary>
/// Immutable algorithm plan.
/// </summary>
public sealed record CompiledVisualWaterLoopPlan(
    string Name,
    int SourceRevision,
    string Signature,
    DateTime CompiledUtc,
    IReadOnlyList<string> ExecutionOrder,
    IReadOnlyList<CompiledVisualCompressorInput> Compressors,
    RegisterTarget EnteringTemperatureTarget,
    RegisterTarget LeavingTemperatureTarget,
    double WaterFlowKgPerSecond,
    string FlowSourceName,
    double WaterHeatCapacityKjPerKgK,
    double ResponseTimeSeconds,
    double MinimumLeavingTemperatureCelsius,
    WaterLoopNoFlowBehavior NoFlowBehavior,
    WaterLoopAllCompressorsOffBehavior AllCompressorsOffBehavior,
    WaterLoopInvalidInputBehavior InvalidInputBehavior);
