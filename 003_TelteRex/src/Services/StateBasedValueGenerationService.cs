/*
 * Turns a per-state set of lookup tables and a per-tick context into a dictionary of simulated
 * variable values, either as plain numbers or wrapped with source metadata. Both generators follow
 * the same order: a synthetic STARTING blend when it is enabled and the STARTING table is missing
 * or too slow, then the context's effective table, then per-state fallback formulas. The plain
 * path then rescales STOPPING values against entry snapshots and derives the two status variables
 * from the base table's events. Both paths finish by setting Demand from the actual input demand.
 * No instance fields are kept, so the caller supplies all timing and entry snapshots through the
 * context on each tick.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Service for generating simulated values based on compressor state tables.
/// Thread Safety: This class holds no mutable state; all methods operate only
/// on the provided parameters.
/// Single Responsibility: This class is responsible only for value generation logic.
/// </summary>
public sealed class StateBasedValueGenerationService
{
    /// <summary>
    /// Variables that are rescaled during STOPPING so the STOPPING table continues
    /// from the values the compressor had when it entered STOPPING.
    /// </summary>
    private static readonly HashSet<string> StoppingScaleKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "ActualSpeedRPM",
        "ActualPowerKW",
        "RequestedPower",
        "SuctionPressure",
        "DischargePressure"
    };

    /// <summary>
    /// Return the IDLE table's values at the given demand. Time-based IDLE tables
    /// are read at their last sample (the largest <c>TimeInState</c>); other tables
    /// are read at time zero. Returns an empty dictionary when no IDLE table is loaded.
    /// </summary>
    public Dictionary<string, double> GetIdleDefaults(
        StateSimulationTableSet tableSet,
        double demand = 0)
    {
        // The null-conditional call means a null table set is handled the same way as a missing
        // IDLE table: the method returns an empty dictionary.
        StateSimulationTable? idleTable = tableSet?.GetTable(CompressorState.IDLE);

        if (idleTable is null || idleTable.DataPoints.Count == 0)
        {
            return new Dictionary<string, double>();
        }

        // Reading a time-based IDLE script at its largest TimeInState gives its settled end. For
        // example, samples at 0, 5 and 12 seconds are looked up at 12.
        double lookupTiS = idleTable.LookupMode == LookupMode.TimeBasedInterpolation
            ? idleTable.DataPoints.Max(p => p.TimeInState)
            : 0.0;
        return idleTable.GetValues(demand, lookupTiS);
    }

    /// <summary>
    /// Decide whether STARTING on this tick should keep using the uploaded STARTING
    /// table or fall back to the synthetic energized-startup path.
    /// A missing STARTING table, or a time-based one whose peak speed stays below the
    /// minimum running RPM or well below the expected running RPM, uses the synthetic path.
    /// </summary>
    public bool ShouldUseSyntheticStarting(StateBasedValueGenerationContext context)
    {
        // A missing or empty STARTING table has nothing to replay, so the synthetic path is
        // chosen.
        StateSimulationTable? startingTable = context.TableSet.GetTable(CompressorState.STARTING);
        if (startingTable is null || startingTable.DataPoints.Count == 0)
        {
            return true;
        }

        // Only time-based scripts are checked for reaching running speed. A demand-based STARTING
        // table is kept as it is.
        if (startingTable.LookupMode != LookupMode.TimeBasedInterpolation)
        {
            return false;
        }

        // Inspect every time-based sample to find the peak speed of the table.
        double peakRunningRpm = 0.0;
        // Samples without ActualSpeedRPM are skipped. If no sample has it, the peak stays 0, which
        // is below any positive MinimumRunningRPM, so the synthetic path is forced.
        foreach (StateDataPoint dp in startingTable.DataPoints)
        {
            if (dp.Values.TryGetValue("ActualSpeedRPM", out double rpm)
                && rpm > peakRunningRpm)
            {
                peakRunningRpm = rpm;
            }
        }

        if (peakRunningRpm < context.TableSet.Configuration.MinimumRunningRPM)
        {
            return true;
        }

        // The table is rejected when its peak is under 90% of the expected speed. For example,
        // with 20000 expected, a peak of 17500 is below 18000 and goes synthetic, while 18500
        // keeps the table. A missing or non-positive expected speed keeps the table.
        return context.ExpectedRunningRpm.HasValue
               && context.ExpectedRunningRpm.Value > 0
               && peakRunningRpm < context.ExpectedRunningRpm.Value * 0.9;
    }

    /// <summary>
    /// Generate simulated values for the current state.
    /// </summary>
    /// <param name="context">State-based generation context.</param>
    /// <returns>Dictionary of variable names and their simulated values.</returns>
    public Dictionary<string, double> GenerateValues(StateBasedValueGenerationContext context)
    {
        // ShouldUseSyntheticStarting runs only when the state is STARTING and synthetic starting
        // is enabled, because the && operator short-circuits.
        if (context.State == CompressorState.STARTING
            && context.SyntheticStartingEnabled
            && ShouldUseSyntheticStarting(context))
        {
            var syntheticValues = GetSyntheticStartingValues(context);
            syntheticValues["Demand"] = context.ActualDemand;
            // Returning here skips STOPPING scaling and the status-word computation. Status
            // entries appear in this result only if a baseline table supplied them.
            return syntheticValues;
        }

        // The lookup uses the context's EffectiveTable rather than the table set's table for the
        // state. The status words further down use BaseTable instead.
        StateSimulationTable? effectiveTable = context.EffectiveTable;
        Dictionary<string, double> result;

        if (effectiveTable is null || effectiveTable.DataPoints.Count == 0)
        {
            result = GetFallbackValues(context);
        }
        else
        {
            // For time-based tables, if we've exceeded the table duration, hold the last sample
            // and overlay the fallback values for speed, power and voltage.
            if (effectiveTable.LookupMode == LookupMode.TimeBasedInterpolation &&
                context.TimeInState > effectiveTable.DataPoints.Max(p => p.TimeInState))
            {
                // Past the end of a time-based script, every variable is held at the last sample.
                // For example, with a script ending at 30 s and TimeInState at 45 s, all values
                // are read at 30 s, and the four overlay keys then take the fallback value for 45
                // s.
                double maxTime = effectiveTable.DataPoints.Max(p => p.TimeInState);
                Dictionary<string, double> scriptedValues = effectiveTable.GetValues(context.LookupDemand, maxTime);

                Dictionary<string, double> fallbackValues = GetFallbackValues(context);
                // Copying with a case-insensitive comparer lets the overlay keys match whatever
                // casing the table used, and leaves the table's own dictionary unchanged.
                result = new Dictionary<string, double>(scriptedValues, StringComparer.OrdinalIgnoreCase);
                string[] overlayKeys = { "ActualSpeedRPM", "ActualPowerKW", "RequestedPower", "MainVoltage" };
                foreach (var key in overlayKeys)
                {
                    // An overlay key that the fallback dictionary lacks keeps the held scripted
                    // value.
                    if (fallbackValues.TryGetValue(key, out double fbVal))
                    {
                        result[key] = fbVal;
                    }
                }
            }
            else
            {
                // Demand-based tables, and time-based tables still within their duration, are
                // looked up directly. LookupDemand can differ from ActualDemand when demand is
                // being held.
                result = effectiveTable.GetValues(context.LookupDemand, context.TimeInState);
            }
        }

        // Always set Demand from the actual input demand
        result = new Dictionary<string, double>(result, StringComparer.OrdinalIgnoreCase)
        {
            ["Demand"] = context.ActualDemand
        };

        // Scaling runs on this tick's fresh copy after Demand is set and before the status words
        // are added, so status values are never rescaled.
        ApplyStoppingScaling(context, result);

        // Always compute discrete status variables from scheduler state and time
        result["CompressorStatus"] = ComputeCompressorStatus(
            context.State, context.TimeInState, context.ActualDemand, context.BaseTable);
        // Both status values are driven by BaseTable events and ActualDemand, not by the effective
        // table or LookupDemand.
        result["VtCapacityStatus"] = ComputeVtCapacityStatus(
            context.State, context.TimeInState, context.ActualDemand, context.BaseTable);

        return result;
    }

    /// <summary>
    /// Generate simulated values with source metadata for each value.
    /// </summary>
    public Dictionary<string, SimulatedValue> GenerateValuesWithMetadata(
        StateBasedValueGenerationContext context)
    {
        if (context.State == CompressorState.STARTING
            && context.SyntheticStartingEnabled
            && ShouldUseSyntheticStarting(context))
        {
            var syntheticValues = GetSyntheticStartingValues(context);
            var syntheticResult = new Dictionary<string, SimulatedValue>(StringComparer.OrdinalIgnoreCase);
            // Progress is computed the same way as in GetSyntheticStartingValues, so the label
            // matches the blend. For example, t = 3 s with a 10 s duration gives progress=0.30. A
            // zero duration is floored to 0.001 to avoid dividing by zero.
            double progress = Math.Clamp(context.TimeInState / Math.Max(context.SyntheticStartingDurationSeconds, 0.001), 0.0, 1.0);
            foreach (var kvp in syntheticValues)
            {
                // Demand is left out here and added once below, labelled as controller input.
                if (!string.Equals(kvp.Key, "Demand", StringComparison.OrdinalIgnoreCase))
                {
                    syntheticResult[kvp.Key] = new SimulatedValue(
                        kvp.Value,
                        ValueSource.StateMachineDefault,
                        lookupParameter: $"SyntheticStarting, progress={progress:F2}");
                }
            }
            syntheticResult["Demand"] = new SimulatedValue(
                context.ActualDemand, ValueSource.ModbusInput,
                lookupParameter: "External Controller");
            return syntheticResult;
        }

        StateSimulationTable? effectiveTable = context.EffectiveTable;
        Dictionary<string, SimulatedValue> result;

        // Check if time-based and exceeded duration
        bool exceededDuration = effectiveTable is not null &&
                               effectiveTable.LookupMode == LookupMode.TimeBasedInterpolation &&
                               effectiveTable.DataPoints.Count > 0 &&
                               context.TimeInState > effectiveTable.DataPoints.Max(p => p.TimeInState);

        // On this path, going past the end of a time-based script makes every value come from the
        // fallback formulas, not only speed, power, requested power and voltage.
        if (effectiveTable is null || effectiveTable.DataPoints.Count == 0 || exceededDuration)
        {
            // Fallback mode: physics and static
            Dictionary<string, double> fallbackValues = GetFallbackValues(context);
            // Each fallback entry is wrapped in a fresh SimulatedValue. The FAULT and
            // POWER_INTERRUPTING labels include the elapsed time, for example "Script=FAULT,
            // t=4.2s".
            result = new Dictionary<string, SimulatedValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in fallbackValues)
            {
                // FAULT and POWER_INTERRUPTING fallbacks are labelled StateMachineDefault with the
                // elapsed time; every other state is labelled as a table lookup by state.
                result[kvp.Key] = new SimulatedValue(
                    kvp.Value,
                    context.State == CompressorState.FAULT || context.State == CompressorState.POWER_INTERRUPTING
                        ? ValueSource.StateMachineDefault
                        : ValueSource.StateTableLookup,
                    lookupParameter: context.State == CompressorState.FAULT || context.State == CompressorState.POWER_INTERRUPTING
                        ? $"Script={context.State}, t={context.TimeInState:F1}s"
                        : $"State={context.State}");
            }
        }
        else
        {
            // Normal table lookup
            result = effectiveTable.GetValuesWithMetadata(context.LookupDemand, context.TimeInState);

            // Check if demand is held (different from actual input demand) for any value
            if (context.State == CompressorState.RUNNING && effectiveTable.LookupMode == LookupMode.DemandBasedInterpolation)
            {
                // The check uses exact double equality, so any difference at all counts as
                // holding. For example, LookupDemand 60 with input 75 gives "DemandHeld=60.0%
                // (Input=75.0%)".
                double heldDemand = context.LookupDemand;
                if (!heldDemand.Equals(context.ActualDemand))
                {
                    // Update lookup parameter to show demand hold
                    foreach (var kvp in result)
                    {
                        // Only demand-interpolated table lookups are relabelled. Values from other
                        // sources keep their own parameter text.
                        if (kvp.Value.Source == ValueSource.StateTableLookup
                            && kvp.Value.InterpolationMethod == InterpolationMethod.DemandBased)
                        {
                            // Setting a property on the value object does not change the
                            // dictionary's structure, so the enumeration stays valid while the
                            // loop runs.
                            kvp.Value.LookupParameter = $"DemandHeld={context.LookupDemand:F1}% (Input={context.ActualDemand:F1}%)";
                        }
                    }
                }
            }
        }

        // Every entry labelled StateTableLookup gets the regime appended, including RUNNING
        // fallback entries. For example, "State=RUNNING" becomes "State=RUNNING, Regime=Eco", and
        // a held entry becomes "DemandHeld=…, Regime=Eco".
        if (context.State == CompressorState.RUNNING
            && !string.IsNullOrWhiteSpace(context.CurrentRunningRegimeName))
        {
            foreach (var kvp in result)
            {
                if (kvp.Value.Source == ValueSource.StateTableLookup)
                {
                    kvp.Value.LookupParameter = string.IsNullOrEmpty(kvp.Value.LookupParameter)
                        ? $"Regime={context.CurrentRunningRegimeName}"
                        : $"{kvp.Value.LookupParameter}, Regime={context.CurrentRunningRegimeName}";
                }
            }
        }

        // Always add Demand metadata (this is external controller input)
        result["Demand"] = new SimulatedValue(
            context.ActualDemand,
            ValueSource.ModbusInput,
            lookupParameter: "External Controller");

        return result;
    }

    /// <summary>
    /// Build a one-line description of the table currently in use for diagnostics.
    /// </summary>
    public string GetDiagnosticInfo(
        StateSimulationTableSet tableSet,
        CompressorState currentState,
        double timeInState,
        bool usesSyntheticStarting,
        string? currentRunningRegimeName,
        double? blendAlpha)
    {
        if (tableSet is null)
        {
            return "[No tables loaded]";
        }

        // The description uses the state's own table from the set, not any effective table the
        // generators used. A missing table reports LookupMode=N/A and DataPoints=0.
        StateSimulationTable? table = tableSet.GetTable(currentState);
        string lookupMode = table?.LookupMode.ToString() ?? "N/A";
        int dataPointCount = table?.DataPoints.Count ?? 0;

        var extras = new List<string>();
        if (currentState == CompressorState.STARTING && usesSyntheticStarting)
        {
            extras.Add("StartingMode=Synthetic");
        }

        if (currentState == CompressorState.RUNNING && !string.IsNullOrWhiteSpace(currentRunningRegimeName))
        {
            extras.Add($"Regime={currentRunningRegimeName}");
        }

        // The blend extra is added for any state whenever a value is supplied.
        if (blendAlpha.HasValue)
        {
            extras.Add($"Blend={blendAlpha.Value:F2}");
        }

        // An example output is "State=RUNNING, TimeInState=12.3s,
        // LookupMode=DemandBasedInterpolation, DataPoints=5, Regime=Eco, Blend=0.40". The comma
        // and extras are appended only when at least one extra exists.
        return $"State={currentState}, TimeInState={timeInState:F1}s, LookupMode={lookupMode}, DataPoints={dataPointCount}"
               + (extras.Count > 0 ? ", " + string.Join(", ", extras) : "");
    }

    /// <summary>
    /// Blends from the IDLE baseline at zero demand toward the RUNNING baseline at the actual
    /// demand, in proportion to elapsed STARTING time.
    /// </summary>
    private Dictionary<string, double> GetSyntheticStartingValues(StateBasedValueGenerationContext context)
    {
        Dictionary<string, double> idleBaseline = GetBaselineValues(context.TableSet, CompressorState.IDLE, 0.0, context.DiscreteKeys);
        Dictionary<string, double> runningBaseline = GetBaselineValues(context.TableSet, CompressorState.RUNNING, context.ActualDemand, context.DiscreteKeys);
        // Flooring the duration at 0.001 s avoids dividing by zero. With a zero duration, progress
        // reaches 1 almost immediately.
        double duration = Math.Max(context.SyntheticStartingDurationSeconds, 0.001);
        // For example, idle speed 0, running speed 22500, a 10 s duration and t = 4 s give
        // progress 0.4, so the blended speed is 9000 RPM.
        double progress = Math.Clamp(context.TimeInState / duration, 0.0, 1.0);
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // The union covers variables that only one baseline defines. Because it is
        // case-insensitive, differently cased keys merge into one.
        var allKeys = new HashSet<string>(idleBaseline.Keys, StringComparer.OrdinalIgnoreCase);
        allKeys.UnionWith(runningBaseline.Keys);

        foreach (string key in allKeys)
        {
            if (string.Equals(key, "Demand", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            bool hasIdle = idleBaseline.TryGetValue(key, out double idleValue);
            bool hasRunning = runningBaseline.TryGetValue(key, out double runningValue);

            // A variable that has no counterpart to ramp from or to is passed through unchanged.
            if (!hasIdle && hasRunning)
            {
                result[key] = runningValue;
                continue;
            }

            if (hasIdle && !hasRunning)
            {
                result[key] = idleValue;
                continue;
            }

            // Discrete variables are not interpolated. They switch from the idle value to the
            // running value at the halfway point, so progress 0.49 still reports idle and 0.5
            // reports running.
            if (context.DiscreteKeys.Contains(key))
            {
                result[key] = progress < 0.5 ? idleValue : runningValue;
                continue;
            }

            result[key] = idleValue + ((runningValue - idleValue) * progress);
        }

        result["Demand"] = context.ActualDemand;
        return result;
    }

    private Dictionary<string, double> GetBaselineValues(
        StateSimulationTableSet tableSet,
        CompressorState state,
        double demand,
        IReadOnlyCollection<string> discreteKeys)
    {
        // Baselines are always read at time zero. A missing table falls back to GetDefaultValues,
        // so a RUNNING baseline at demand 50 would give 22500 RPM.
        StateSimulationTable? table = tableSet.GetTable(state);
        if (table is null || table.DataPoints.Count == 0)
        {
            return GetDefaultValues(state, demand, 0.0);
        }

        // Re-wrapping with a case-insensitive comparer keeps the later union and TryGetValue calls
        // insensitive to key casing.
        return new Dictionary<string, double>(
            table.GetValues(demand, 0.0),
            StringComparer.OrdinalIgnoreCase);
    }

    private void ApplyStoppingScaling(StateBasedValueGenerationContext context, Dictionary<string, double> values)
    {
        // Scaling needs both snapshots: the real values when STOPPING was entered and the STOPPING
        // table's values at that moment. Without either one, the table output is left untouched.
        if (context.State != CompressorState.STOPPING
            || context.StoppingEntryValues is null
            || context.StoppingTableBaseline is null)
        {
            return;
        }

        foreach (var key in StoppingScaleKeys)
        {
            // A key is rescaled only when all three dictionaries have it. The magnitude guard of
            // more than 1 keeps a near-zero table value from producing a huge or undefined ratio.
            if (context.StoppingEntryValues.TryGetValue(key, out double entryVal)
                && context.StoppingTableBaseline.TryGetValue(key, out double tableAtEntry)
                && values.TryGetValue(key, out double tableNow)
                && Math.Abs(tableAtEntry) > 1.0)
            {
                // For example, entry speed 20000, table speed at entry 18000 and table speed now
                // 9000 give 9000 × 20000 / 18000 = 10000. The table's curve keeps its shape but
                // continues from the real entry level.
                values[key] = tableNow * (entryVal / tableAtEntry);
            }
        }
    }

    private static ushort ComputeCompressorStatus(CompressorState state, double timeInState, double demand, StateSimulationTable? table)
    {
        ushort statusWord;

        if (table is not null && table.StatusEvents is not null && table.StatusEvents.Count > 0)
        {
            IEnumerable<StatusEventDefinition> applicable;
            if (table.LookupMode == LookupMode.TimeBasedInterpolation)
            {
                // Time-based tables apply events at or before the current time, in time order.
                // Later events therefore override earlier ones on the same bit.
                applicable = table.StatusEvents
                    .Where(e => e.TimeInState <= timeInState)
                    .OrderBy(e => e.TimeInState);
            }
            else
            {
                // Demand-based tables apply every event whose demand threshold is at or below the
                // current demand, from the lowest threshold upward.
                applicable = table.StatusEvents
                    .Where(e => e.Demand <= demand)
                    .OrderBy(e => e.Demand);
            }

            // The per-state word is the starting point, and events only set or clear individual
            // bits on top of it.
            statusWord = state switch
            {
                CompressorState.IDLE => 0x8008,
                CompressorState.STARTING => 0x0088,
                CompressorState.RUNNING => 0x0208,
                CompressorState.STOPPING => 0x0048,
                CompressorState.FAULT => 0x2008,
                CompressorState.POWER_INTERRUPTING => 0x0008,
                _ => 0x0008
            };

            foreach (var evt in applicable)
            {
                // For example, BitNumber 3 gives mask 0x0008. An event at 5 s clearing bit 3 and
                // another at 10 s setting it leave the bit cleared at t = 7 s and set from 10 s.
                int bitMask = 1 << evt.BitNumber;
                statusWord = evt.IsOn
                    ? (ushort)(statusWord | bitMask)
                    : (ushort)(statusWord & ~bitMask);
            }

            return statusWord;
        }

        // Without any status events, the word depends only on the state. Time and demand are
        // ignored.
        return state switch
        {
            CompressorState.IDLE => 0x8008,
            CompressorState.STARTING => 0x0088,
            CompressorState.RUNNING => 0x0208,
            CompressorState.STOPPING => 0x0048,
            CompressorState.FAULT => 0x2008,
            CompressorState.POWER_INTERRUPTING => 0x0008,
            _ => 0x0008
        };
    }

    private static int ComputeVtCapacityStatus(CompressorState state, double timeInState, double demand, StateSimulationTable? table)
    {
        int value;

        // Unlike the status word, this value is replaced whole, not bit by bit, so the last
        // applicable event wins.
        if (table is not null && table.VtCapacityStatusEvents is not null && table.VtCapacityStatusEvents.Count > 0)
        {
            IEnumerable<VtCapacityStatusEvent> applicable;
            if (table.LookupMode == LookupMode.TimeBasedInterpolation)
            {
                applicable = table.VtCapacityStatusEvents
                    .Where(e => e.TimeInState <= timeInState)
                    .OrderBy(e => e.TimeInState);
            }
            else
            {
                applicable = table.VtCapacityStatusEvents
                    .Where(e => e.Demand <= demand)
                    .OrderBy(e => e.Demand);
            }

            value = state switch
            {
                CompressorState.IDLE => 0,
                CompressorState.STARTING => 1,
                CompressorState.RUNNING => 3,
                CompressorState.STOPPING => 20,
                CompressorState.FAULT => 0,
                CompressorState.POWER_INTERRUPTING => 0,
                _ => 0
            };

            // For example, with events at demand 0→2 and 50→4, a demand of 60 yields 4 and a
            // demand of 40 yields 2. A demand below every threshold keeps the per-state default.
            // OrderBy is stable, so among equal thresholds the later event in the list wins.
            foreach (var evt in applicable)
            {
                value = evt.StatusValue;
            }

            return value;
        }

        return state switch
        {
            CompressorState.IDLE => 0,
            CompressorState.STARTING => 1,
            CompressorState.RUNNING => 3,
            CompressorState.STOPPING => 20,
            CompressorState.FAULT => 0,
            CompressorState.POWER_INTERRUPTING => 0,
            _ => 0
        };
    }

    private Dictionary<string, double> GetFallbackValues(StateBasedValueGenerationContext context)
    {
        // FAULT and POWER_INTERRUPTING use coast-down models that start from their entry
        // snapshots. Every other state uses the fixed formulas at the actual demand.
        return context.State switch
        {
            CompressorState.FAULT => GetSyntheticFaultValues(context),
            CompressorState.POWER_INTERRUPTING => GetSyntheticPowerInterruptValues(context),
            _ => GetDefaultValues(context.State, context.ActualDemand, context.TimeInState)
        };
    }

    private Dictionary<string, double> GetSyntheticPowerInterruptValues(StateBasedValueGenerationContext context)
    {
        // Starting from a copy of the entry snapshot means variables not modelled below keep their
        // entry values, and the snapshot itself is not modified.
        Dictionary<string, double> v = context.PowerInterruptEntryValues != null
            ? new Dictionary<string, double>(context.PowerInterruptEntryValues, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // When the snapshot lacks a speed or voltage, a positive value from Conditions is used.
        // Otherwise 18000 RPM or 480 V is assumed.
        double rpmEntry = v.GetValueOrDefault("ActualSpeedRPM", context.Conditions.RPM > 0 ? context.Conditions.RPM : 18000.0);
        double vacEntry = v.GetValueOrDefault("MainVoltage", context.Conditions.VAC > 0 ? context.Conditions.VAC : 480.0);

        // Power and current drop to zero immediately
        v["ActualPowerKW"] = 0.0;
        v["RequestedPower"] = 0.0;
        v["Amps"] = 0.0;

        // Exponential decay of speed as the drive coasts down
        double newRpm = rpmEntry * Math.Exp(-context.TimeInState / 2.5);
        // Speed decays with a 2.5 s time constant, so after 2.5 s about 36.8% remains, for example
        // 20000 to about 7358 RPM.
        v["ActualSpeedRPM"] = Math.Max(0.0, newRpm);

        // Linear decay of voltage to zero (DC bus sags linearly towards zero, lasting 3 seconds)
        double newVac = Math.Max(0.0, vacEntry * Math.Max(0.0, 1.0 - context.TimeInState / 3.0));
        // The cap applies only when Conditions supplies a positive voltage. For example, an entry
        // of 480 V at t = 1.5 s gives 240 V, which is lowered to 200 V if Conditions.VAC is 200.
        double baseVac = context.Conditions.VAC > 0 ? context.Conditions.VAC : newVac;
        double finalVac = Math.Min(newVac, baseVac);
        v["MainVoltage"] = finalVac;

        // Pressures converge towards their equilibrium
        if (v.TryGetValue("SuctionPressure", out double suc) && v.TryGetValue("DischargePressure", out double disc))
        {
            // Both pressures move toward their midpoint, and only when both are present. For
            // example, suction 300 and discharge 600 at t = 6 s give a blend of about 0.632, so
            // suction becomes about 394.8 and discharge about 505.2.
            double eq = (suc + disc) / 2.0;
            double blendFactor = 1.0 - Math.Exp(-context.TimeInState / 6.0);
            v["SuctionPressure"] = suc + (eq - suc) * blendFactor;
            v["DischargePressure"] = disc + (eq - disc) * blendFactor;
        }

        // Temperatures converge towards their average
        if (v.TryGetValue("SuctionTemperature", out double sucT) && v.TryGetValue("DischargeTemperature", out double discT))
        {
            // Temperatures use the same midpoint model with a slower 10 s time constant.
            double eq = (sucT + discT) / 2.0;
            double blendFactor = 1.0 - Math.Exp(-context.TimeInState / 10.0);
            v["SuctionTemperature"] = sucT + (eq - sucT) * blendFactor;
            v["DischargeTemperature"] = discT + (eq - discT) * blendFactor;
        }

        // Inverter internal temperature decay
        if (v.TryGetValue("InverterTemperature", out double invT))
        {
            // The inverter relaxes toward a fixed 25 ambient with a 30 s time constant.
            double ambient = 25.0;
            v["InverterTemperature"] = invT - (invT - ambient) * (1.0 - Math.Exp(-context.TimeInState / 30.0));
        }

        return v;
    }

    private Dictionary<string, double> GetSyntheticFaultValues(StateBasedValueGenerationContext context)
    {
        // The fault model also works on a copy of its own entry snapshot, so unmodelled variables
        // hold their entry values.
        Dictionary<string, double> v = context.FaultEntryValues != null
            ? new Dictionary<string, double>(context.FaultEntryValues, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        double rpmEntry = v.GetValueOrDefault("ActualSpeedRPM", context.Conditions.RPM > 0 ? context.Conditions.RPM : 18000.0);
        // Speed decays faster here, with a 1.5 s time constant.
        double newRpm = rpmEntry * Math.Exp(-context.TimeInState / 1.5);
        // Speeds under 100 RPM are snapped to zero. From an entry of 18000 RPM, this happens after
        // about 7.8 s, since 1.5 × ln(180) ≈ 7.79.
        v["ActualSpeedRPM"] = newRpm < 100 ? 0.0 : newRpm;

        v["ActualPowerKW"] = 0.0;
        v["RequestedPower"] = 0.0;
        v["Amps"] = 0.0;
        // Unlike the power-interrupt model, voltage is held at its entry value instead of
        // decaying.
        v["MainVoltage"] = v.GetValueOrDefault("MainVoltage", context.Conditions.VAC > 0 ? context.Conditions.VAC : 480.0);

        // Pressure decay bleed
        if (v.TryGetValue("SuctionPressure", out double fSuc) && v.TryGetValue("DischargePressure", out double fDisc))
        {
            double eq = (fSuc + fDisc) / 2.0;
            // Pressures converge to their midpoint with an 8 s time constant, and only when both
            // are present.
            double blendFactor = 1.0 - Math.Exp(-context.TimeInState / 8.0);
            v["SuctionPressure"] = fSuc + (eq - fSuc) * blendFactor;
            v["DischargePressure"] = fDisc + (eq - fDisc) * blendFactor;
        }

        // Interlock is forced to zero whatever the entry snapshot held.
        v["Interlock"] = 0.0;
        return v;
    }

    private Dictionary<string, double> GetDefaultValues(CompressorState state, double demand, double timeInState)
    {
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["Demand"] = demand
        };

        // A state not listed in this switch returns only the Demand entry.
        switch (state)
        {
            case CompressorState.IDLE:
                values["ActualSpeedRPM"] = 0;
                values["ActualPowerKW"] = 0;
                values["RequestedPower"] = 0;
                values["SuctionPressure"] = 400;
                values["DischargePressure"] = 400;
                values["SuctionTemperature"] = 25;
                values["DischargeTemperature"] = 25;
                values["MainVoltage"] = 480;
                break;

            case CompressorState.RUNNING:
                // Running values are linear in demand. For example, demand 50 gives 22500 RPM,
                // 82.5 kW, a requested power of 84.5, suction 425, discharge 500, suction
                // temperature 30 and discharge temperature 55.
                values["ActualSpeedRPM"] = 18000 + (demand / 100.0 * 9000);
                values["ActualPowerKW"] = 55 + (demand / 100.0 * 55);
                values["RequestedPower"] = values["ActualPowerKW"] + 2;
                values["SuctionPressure"] = 400 + (demand * 0.5);
                values["DischargePressure"] = 450 + (demand * 1.0);
                values["SuctionTemperature"] = 25 + (demand * 0.1);
                values["DischargeTemperature"] = 30 + (demand * 0.5);
                values["MainVoltage"] = 480;
                break;

            case CompressorState.STARTING:
                // Simple ramp based on time (20 seconds to reach full speed)
                double startingProgress = Math.Min(timeInState / 20.0, 1.0);
                // For example, t = 10 s at demand 100 gives progress 0.5, so speed is 13500 RPM
                // and power is 55 kW. Pressures and temperatures are not set in this state.
                values["ActualSpeedRPM"] = startingProgress * (18000 + (demand / 100.0 * 9000));
                values["ActualPowerKW"] = startingProgress * (55 + (demand / 100.0 * 55));
                values["RequestedPower"] = values["ActualPowerKW"] + 2;
                values["MainVoltage"] = 480;
                break;

            case CompressorState.STOPPING:
                // Gradual decrease (15 second decay)
                double stoppingProgress = Math.Max(1.0 - (timeInState / 15.0), 0.0);
                values["ActualSpeedRPM"] = stoppingProgress * 18000;
                values["ActualPowerKW"] = stoppingProgress * 55;
                values["RequestedPower"] = 0;
                values["SuctionPressure"] = 400;
                values["DischargePressure"] = 400 + (stoppingProgress * 50);
                values["MainVoltage"] = 480;
                break;

            case CompressorState.POWER_INTERRUPTING:
                // Speed fades out over 5 seconds
                double fadeOutProgress = Math.Max(1.0 - (timeInState / 5.0), 0.0);
                values["ActualSpeedRPM"] = fadeOutProgress * 18000;
                values["ActualPowerKW"] = 0;
                values["RequestedPower"] = 0;
                // Voltage starts at 300 and falls 50 per second, for example 200 at t = 2 s.
                values["MainVoltage"] = 300 - (timeInState * 50);  // Voltage drops
                break;

            case CompressorState.FAULT:
                // Immediate shutdown
                values["ActualSpeedRPM"] = 0;
                values["ActualPowerKW"] = 0;
                values["RequestedPower"] = 0;
                values["MainVoltage"] = 480;
                break;
        }

        return values;
    }
}
