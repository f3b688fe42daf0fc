/*
 * Immutable records that pair a compressor module's identity and rated capacity with its observed
 * energy signals.
 */
using System;
namespace TelteRex.Models;
public sealed record ModularCompressorEnergyDefinition( string ModuleId, string DeviceId, string NodeId, string DisplayPath, double RatedCoolingCapacityKw);
/// <summary>
/// Four signal values are carried, and either timestamp may be null.
/// </summary>
public sealed record ModularCompressorEnergyObservation( ModularCompressorEnergyDefinition Definition, ReusableSignalValue Cooling, ReusableSignalValue ElectricalPower, ReusableSignalValue EvaporatorHeat, ReusableSignalValue CondenserHeat, DateTime? EvaluationTimestampUtc, DateTime? BehaviorSampleTimestampUtc);
