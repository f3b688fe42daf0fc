/*
 * Immutable records bundle a parallel water arrangement's observed values: supply, mixed return,
 * each branch's port readings and residuals; internal probe records pair model definitions or port
 * references with string node names.
 */
using TelteRex.Models;

namespace TelteRex.Services;
/// <summary>
/// MixingResidual and TimestampUtc may be null but must still be passed; only the two trailing
/// pressures default to null and can be omitted.
/// </summary>
public sealed record ModularParallelWaterObservation(ModularParallelWaterDefinition Definition,ModuleWaterPortObservation Supply,
    ModuleWaterPortObservation MixedReturn,IReadOnlyList<ModularParallelBranchObservation> Branches,ReusableSignalValue FlowResidual,ReusableSignalValue? MixingResidual,DateTime? TimestampUtc,
    ReusableSignalValue? BranchPressure=null,ReusableSignalValue? RequiredPumpPressure=null);
internal sealed record ScopedWaterProbe(ModuleWaterPortReference Reference,string DisplayPath,ModuleWaterSide Side,string Direction,string TemperatureNode,string FlowNode);
internal sealed record ScopedWaterInventoryProbe(ModularWaterInventoryDefinition Definition,string Flow,string Heat,string Advection,string Storage);
internal sealed record ScopedCoolingTowerProbe(ModularCoolingTowerDefinition Definition,string Entering,string Flow,string Heat);
public sealed record ModularParallelBranchObservation(ModularParallelBranch Definition,ModuleWaterPortObservation Supply,ModuleWaterPortObservation Return);
