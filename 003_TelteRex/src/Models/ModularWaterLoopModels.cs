using System;
using System.Collections.Generic;

namespace TelteRex.Models;

/// <summary>
/// Describes one physical modular water-loop path.
/// </summary>
public sealed record ModularWaterLoopDefinition(
    string Id,
    string DisplayPath,
    ModuleWaterPortReference Supply,
    ModuleWaterPortReference CooledReturn,
    string BasinNodeId,
    double WaterMassKg,
    double InitialTemperatureC,
    IReadOnlyList<string> SegmentNodeIds);

/// <summary>Observed state for one shared modular water-loop storage node.</summary>
public sealed record ModularWaterLoopObservation(
    ModularWaterLoopDefinition Definition,
    ReusableSignalValue BasinTemperature,
    ReusableSignalValue Flow,
    ReusableSignalValue AppliedHeat,
    ReusableSignalValue RejectedHeat,
    ReusableSignalValue BasinStoragePower,
    ReusableSignalValue TotalStoragePower,
    ReusableSignalValue BalanceResidual,
    DateTime? TimestampUtc);

/// <summary>
/// Identifies one water-loop connector on a module by module id and port name.
/// </summary>
public sealed record ModuleWaterPortReference(
    [property: System.Text.Json.Serialization.JsonPropertyName("moduleId")]
    string ModuleId,
    [property: System.Text.Json.Serialization.JsonPropertyName("portName")]
    string PortName);

/// <summary>
/// Observed modular water-loop connector state. Side identifies whether this is the delivered
/// supply leg or the cooled-return leg.
/// </summary>
public sealed record ModuleWaterPortObservation(
    ModuleWaterPortReference Reference,
    string DisplayPath,
    ModuleWaterSide Side,
    string Direction,
    ReusableSignalValue Temperature,
    ReusableSignalValue MassFlow,
    DateTime? TimestampUtc);
