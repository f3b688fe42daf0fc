/*
 * Carries the inputs of one value-generation step as required init-only properties, so every field
 * must be set in the object initializer and none can change afterwards. These cover the table set,
 * state, base and effective tables, lookup and actual demand, time in state, synthetic-start
 * options, and the values captured on entering stopping, fault and power-interrupt states.
 */
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class StateBasedValueGenerationContext
{
    public required StateSimulationTableSet TableSet { get; init; }
    public required CompressorState State { get; init; }
    public required StateSimulationTable BaseTable { get; init; }
    public required StateSimulationTable EffectiveTable { get; init; }
    public required double LookupDemand { get; init; }
    public required double TimeInState { get; init; }
    public required double ActualDemand { get; init; }
    public required StateConditions Conditions { get; init; }
    public required bool SyntheticStartingEnabled { get; init; }
    public required double SyntheticStartingDurationSeconds { get; init; }
    public required double? ExpectedRunningRpm { get; init; }
    /// <summary>
    /// These collections are exposed through read-only interfaces, which offer consumers no methods
    /// for changing them.
    /// </summary>
    public required IReadOnlyCollection<string> DiscreteKeys { get; init; }
    public required string CurrentRunningRegimeName { get; init; }
    public required IReadOnlyDictionary<string, double> StoppingEntryValues { get; init; }
    public required IReadOnlyDictionary<string, double> StoppingTableBaseline { get; init; }
    public required IReadOnlyDictionary<string, double> FaultEntryValues { get; init; }
    public required IReadOnlyDictionary<string, double> PowerInterruptEntryValues { get; init; }
}
