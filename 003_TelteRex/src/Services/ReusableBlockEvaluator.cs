/*
 * Computes the outputs of one reusable simulation block per call, from its compiled node, named
 * input signals, caller-owned state and a timestamp. EvaluateOutputs picks a model by definition
 * type for the multi-output water, tower, compressor and refrigerant-vessel blocks, and sends
 * every other type to Evaluate, whose single value is copied to each declared output. Evaluate
 * returns one chosen output of those models; for the rest it merges input qualities with
 * WorstQuality, stops on bad quality except for the selection blocks, and runs the per-type switch
 * in EvaluateValue. Timed models get elapsed seconds from ReusableNodeState.TimestampUtc, and
 * clearing that timestamp makes the next good call count zero seconds, so time spent with invalid
 * input is not integrated later. The water models use 4.186 kJ/kg/K and mostly report bad input as
 * Invalid-quality values rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Holds no fields, so all persistent behaviour lives in the ReusableNodeState instance the caller
/// passes for each node; the same state object must be passed on every call for a given node, or
/// timers and integrators restart.
/// </summary>
internal static class ReusableBlockEvaluator
{
    /// <summary>
    /// Returns four kW signals that share one quality and one explanation. Cooling is rated
    /// capacity scaled by demand while running, evaporator heat is its negative, and condenser heat
    /// adds the electrical power. For example, rated 200 kW at 75 % demand with 40 kW electrical
    /// gives cooling 150, evaporator -150 and condenser 190 kW.
    /// </summary>
    private static IReadOnlyDictionary<string, ReusableSignalValue> EvaluateCompressorHeatBalance(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs)
    {
        ReusableSignalValue demand = inputs["Demand"], running = inputs["Running"], power = inputs["ElectricalPower"];
        // Starts from the worst quality of all inputs, so one stale input makes every output stale
        // even when all values pass the checks below.
        SystemPointQuality quality = WorstQuality(inputs.Values.Select(input => input.Quality));
        // A missing RatedCapacityKw parameter falls back to 0, which fails the positive-rating
        // test below and yields Invalid outputs.
        double rated = P(node, "RatedCapacityKw", 0);
        double cooling = 0, electrical = 0, condenser = 0;
        string explanation = "Ideal rated-capacity model: cooling = rated kW × effective demand while RUNNING. All " +
                             "electrical input goes to condenser heat; no ambient losses or stored energy.";
        // Any failed unit, type, range or finiteness test overrides the incoming quality with
        // Invalid; demand must lie within 0–100 inclusive, and electrical power may be zero.
        if (!double.IsFinite(rated) || rated <= 0 || demand.UnitId != "percent" ||
            demand.Type != ReusableSignalType.Number || running.Type != ReusableSignalType.Boolean ||
            power.UnitId != "kW" || power.Type != ReusableSignalType.Number ||
            inputs.Values.Any(value => !double.IsFinite(value.Value)) || demand.Value is < 0 or > 100 ||
            power.Value < 0)
        {
            quality = SystemPointQuality.Invalid;
            explanation = "Energy calculation requires percent demand 0–100, Boolean running, nonnegative " +
                         "electrical kW and a positive finite cooling rating.";
        }
        // Only Good quality computes numbers; for any other quality the three values stay 0 and
        // the explanation is prefixed with the quality name.
        if (quality == SystemPointQuality.Good)
        {
            // A stopped compressor gives zero cooling, but its electrical power is still passed
            // through and still appears as condenser heat.
            cooling = running.BooleanValue ? rated * (demand.Value / 100) : 0;
            electrical = power.Value;
            // Condenser heat is the sum of cooling and electrical input, which keeps the block's
            // energy balance closed with no losses.
            condenser = cooling + electrical;
            // Large finite inputs can still overflow the sum; in that case all three values are
            // zeroed together so no partial balance is reported.
            if (!double.IsFinite(condenser))
            {
                (cooling, electrical, condenser) = (0, 0, 0);
                quality = SystemPointQuality.Invalid;
                explanation = "Energy balance exceeds the finite numeric range.";
            }
        }
        else explanation = $"Energy unavailable ({quality}). " + explanation;

        // The local function reads quality and explanation when it is called, which happens after
        // every reassignment above, so all four outputs carry the final values.
        ReusableSignalValue Value(double value) => ReusableSignalValue.Number(
            value, "kW", "Power", quality, explanation);
        return new ReadOnlyDictionary<string, ReusableSignalValue>(new Dictionary<string, ReusableSignalValue>
        {
            ["Cooling"] = Value(cooling),
            ["ElectricalPower"] = Value(electrical),
            ["EvaporatorHeat"] = Value(-cooling),
            ["CondenserHeat"] = Value(condenser)
        });
    }

    /// <summary>
    /// Models a condenser water supply at fixed temperature: flow is the design flow scaled by the
    /// valve percentage while proven, and the return temperature rises by the rejected heat divided
    /// by flow times heat capacity. For example, 20 kg/s design at 50 % gives 10 kg/s; with 418.6
    /// kW demand and 4.186 kJ/kg/K the rise is 10 K, so a 29 °C supply returns at 39 °C.
    /// </summary>
    private static IReadOnlyDictionary<string, ReusableSignalValue> EvaluateStandaloneCondenser(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs)
    {
        // Missing parameters default to NaN, so they fail the finiteness tests below instead of
        // silently becoming zero.
        double supply = node.Parameters.GetValueOrDefault("SupplyCelsius", double.NaN);
        double design = node.Parameters.GetValueOrDefault("FullFlowKgPerSecond", double.NaN);
        double heatCapacity = node.Parameters.GetValueOrDefault("WaterHeatCapacityKjPerKgK", double.NaN);
        ReusableSignalValue demand = inputs["Demand"], proven = inputs["Proven"], valve = inputs["FlowPercent"];
        SystemPointQuality quality = WorstQuality(new[] { demand.Quality, proven.Quality, valve.Quality });
        // Invalid configuration or a demand that is negative or not finite marks the whole result
        // Invalid, together with a valve value rejected by ModularCoolingTowerParameters.Percent
        // or a proven signal that is not a 0/1 Boolean.
        if (!double.IsFinite(supply) || !double.IsFinite(design) || design <= 0 || !double.IsFinite(heatCapacity) ||
            heatCapacity <= 0 || !ModularCoolingTowerParameters.Percent(valve.Value) || !ValidBoolean(proven) ||
            !double.IsFinite(demand.Value) || demand.Value < 0)
        {
            quality = SystemPointQuality.Invalid;
        }
        // Flow is computed even when quality is already Invalid, so the return-temperature branch
        // below still follows the proven state.
        double flow = proven.BooleanValue ? design * (valve.Value / 100) : 0;
        // Heat is rejected only when water flows and quality is Good; otherwise the rejected value
        // is 0 and the whole demand is reported as unmet.
        double heat = flow > 0 && quality == SystemPointQuality.Good ? demand.Value : 0;
        // With no flow the return equals the supply, which avoids dividing by zero flow.
        double returnTemp = flow > 0 ? supply + heat / (flow * heatCapacity) : supply;
        // A tiny flow with large demand can overflow the temperature rise; that case is marked
        // Invalid rather than reported as a huge return temperature.
        if (!double.IsFinite(returnTemp)) quality = SystemPointQuality.Invalid;
        // Supply quality depends only on the supply parameter being finite, Return is Invalid
        // whenever nothing flows, Demand is the input passed through unchanged, and Unmet is
        // demand minus rejected heat.
        return new Dictionary<string, ReusableSignalValue>
        {
            ["Supply"] = ReusableSignalValue.Number(supply, "degC", "Temperature", double.IsFinite(supply) ? SystemPointQuality.Good : SystemPointQuality.Invalid),
            ["Return"] = ReusableSignalValue.Number(returnTemp, "degC", "Temperature", flow > 0 ? quality : SystemPointQuality.Invalid),
            ["Demand"] = demand,
            ["Rejected"] = ReusableSignalValue.Number(heat, "kW", "Power", quality),
            ["Unmet"] = ReusableSignalValue.Number(demand.Value - heat, "kW", "Power", quality)
        };
    }

    /// <summary>
    /// Steady cooling-tower model: the fan speed scales both an exponential effectiveness and the
    /// maximum rejection, the bypass percentage takes its share of water out of the tower stream,
    /// and the leaving temperature cannot be pulled below wet bulb plus approach. Rejected heat is
    /// removed from the full returning stream, so the leaving temperature is the mixed
    /// tower-and-bypass outlet.
    /// </summary>
    private static IReadOnlyDictionary<string, ReusableSignalValue> EvaluateWaterCoolingTower(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs)
    {
        ReusableSignalValue entering = inputs["EnteringTemperature"], flow = inputs["Flow"], enabled = inputs["Enabled"],
            fanSpeed = inputs["FanSpeed"], bypass = inputs["Bypass"], wetBulb = inputs["WetBulb"];
        // Flow quality is kept separately so the MassFlow output reports the flow's own validity,
        // unaffected by tower or temperature problems.
        SystemPointQuality flowQuality = double.IsFinite(flow.Value) &&
                                         flow.Value >= 0 ? flow.Quality : SystemPointQuality.Invalid;
        // The entering temperature is left out here because it carries no energy at zero flow; it
        // is merged below only when flow is nonzero.
        SystemPointQuality quality = WorstQuality(new[] { flowQuality, enabled.Quality, fanSpeed.Quality, bypass.Quality, wetBulb.Quality });
        if (!ValidBoolean(enabled) || !ModularCoolingTowerParameters.Percent(fanSpeed.Value) ||
            !ModularCoolingTowerParameters.Percent(bypass.Value) || !double.IsFinite(wetBulb.Value))
        {
            quality = SystemPointQuality.Invalid;
        }
        // Any nonzero flow requires a finite entering temperature, and its quality then limits the
        // overall result.
        if (flow.Value != 0) quality = WorstQuality(new[] { quality, double.IsFinite(entering.Value)
            ? entering.Quality : SystemPointQuality.Invalid });

        // Default leaving value used when no rejection is computed; a non-finite entering
        // temperature is replaced by 0 under Invalid quality.
        double leaving = double.IsFinite(entering.Value) ? entering.Value : 0;
        double rejected = 0;
        string note;
        SystemPointQuality leavingQuality;
        if (quality == SystemPointQuality.Good && flow.Value > 0)
        {
            // Capacity rate in kW/K: kg/s times 4.186 kJ/kg/K.
            double returningHeatRate = flow.Value * 4.186;
            // Only the non-bypassed share passes through the tower fill; for example, 10 kg/s with
            // 20 % bypass gives 41.86 × 0.8 = 33.49 kW/K.
            double towerFlow = returningHeatRate * (1 - bypass.Value / 100);
            // A disabled tower runs at zero speed, which skips the rejection calculation and
            // leaves the water unchanged.
            double speed = enabled.BooleanValue ? fanSpeed.Value / 100 : 0;
            double leavingFloor = wetBulb.Value + node.Parameters["ApproachK"];
            if (towerFlow > 0 && speed > 0)
            {
                // Effectiveness is 1 − exp(−UA·speed/C). Worked example: 10 kg/s and no bypass
                // gives C = 41.86 kW/K; a 41.86 kW/K conductance at full speed gives effectiveness
                // 1 − e⁻¹ ≈ 0.632. Entering at 35 °C with wet bulb 25 and approach 5 gives a 30 °C
                // floor, so the potential is 41.86 × 5 × 0.632 ≈ 132 kW, unless the speed-scaled
                // maximum is lower.
                double effectiveness = 1 - Math.Exp(-node.Parameters["ConductanceKwPerK"] * speed / towerFlow);
                // The Math.Max(0, …) term stops the tower from adding heat when the entering water
                // is already at or below the wet-bulb-plus-approach floor.
                rejected = Math.Min(node.Parameters["MaximumRejectionKw"] * speed,
                    towerFlow * Math.Max(0, entering.Value - leavingFloor) * effectiveness);
            }
            // Heat is divided by the full returning capacity rate, bypass included; in the example
            // 35 − 132.3/41.86 ≈ 31.84 °C leaving.
            leaving = entering.Value - rejected / returningHeatRate;
            // Non-finite intermediate values reset the result to the entering temperature with no
            // rejection and Invalid quality, rather than passing NaN or infinity downstream.
            if (!double.IsFinite(returningHeatRate) || !double.IsFinite(leavingFloor) || !double.IsFinite(rejected) || !double.IsFinite(leaving))
            {
                quality = SystemPointQuality.Invalid;
                rejected = 0;
                leaving = double.IsFinite(entering.Value) ? entering.Value : 0;
            }
        }
        note = quality != SystemPointQuality.Good
            ? "Tower inputs or numeric range unavailable; no valid heat-rejection result."
            : "Ideal steady tower: fan-scaled conductance and heat limit, wet-bulb plus approach floor, " +
              "prescribed bypass mixing. No basin storage, fan inertia or evaporation mass loss.";
        // At zero flow there is no leaving stream, so the leaving temperature is flagged Invalid
        // even when every input is Good.
        leavingQuality = quality == SystemPointQuality.Good && flow.Value == 0 ? SystemPointQuality.Invalid : quality;

        // Mass is conserved through the tower, so the outlet flow equals the inlet flow when that
        // is valid and 0 otherwise.
        double returnedFlow = flowQuality == SystemPointQuality.Good ? flow.Value : 0;
        return new Dictionary<string, ReusableSignalValue>
        {
            ["LeavingTemperature"] = ReusableSignalValue.Number(
                leaving,
                "degC",
                "Temperature",
                leavingQuality,
                flow.Value == 0
                    ? "No flowing cooled return at zero flow. This tower model has no stored basin temperature."
                    : note),
            ["EnteringTemperature"] = entering,
            ["MassFlow"] = ReusableSignalValue.Number(
                returnedFlow,
                "kg_s",
                "MassFlow",
                flowQuality,
                "Tower conserves prescribed water flow, including the bypass branch."),
            ["RejectedHeat"] = ReusableSignalValue.Number(
                rejected,
                "kW",
                "Power",
                quality,
                note),
            ["TransferredHeat"] = ReusableSignalValue.Number(
                -rejected,
                "kW",
                "Power",
                quality,
                "Signed heat to water is the negative of tower heat rejection.")
        };
    }

    /// <summary>
    /// Splits one water stream into branchCount branches: the flows come from the allocation
    /// calculation and each branch inherits the inlet temperature. A branch that receives no flow
    /// has its temperature marked Invalid even when the rest of the result is Good.
    /// </summary>
    private static IReadOnlyDictionary<string, ReusableSignalValue> EvaluateWaterSplit(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs,
        int branchCount)
    {
        // Copied into a mutable dictionary so the per-branch Temperature entries can be added to
        // the allocation outputs.
        var result = new Dictionary<string, ReusableSignalValue>(EvaluateWaterAllocation(node, inputs, branchCount));
        ReusableSignalValue temperature = inputs["Temperature"];
        // The allocation's mass-flow quality already reflects inlet flow validity, branch
        // availability signals and the pressure-model finiteness check, so temperature quality can
        // never be better than it.
        SystemPointQuality mass = result["MassFlow"].Quality;
        SystemPointQuality temperatureQuality = WorstQuality(new[]
        {
            mass,
            temperature.UnitId == "degC" && double.IsFinite(temperature.Value)
                ? temperature.Quality
                : SystemPointQuality.Invalid
        });
        for (int i = 0; i < branchCount; i++)
        {
            // A non-finite inlet temperature is replaced by 0; its quality is already Invalid
            // through temperatureQuality, so the placeholder is never reported as Good.
            result["Temperature" + i] = ReusableSignalValue.Number(double.IsFinite(temperature.Value) ? temperature.Value : 0,
                "degC", "Temperature",
                result["Flow" + i].Value == 0 && temperatureQuality == SystemPointQuality.Good
                    ? SystemPointQuality.Invalid
                    : temperatureQuality);
        }
        return result;
    }

    /// <summary>
    /// Divides an inlet mass flow among branchCount branches using per-branch weights, where
    /// unavailable branches get zero. When the branch pressure model is enabled, the weights are
    /// replaced by quadratic-resistance shares and the total flow is capped by a pump curve. It
    /// also reports the branch, required and available pump pressures, which are Invalid when the
    /// pressure model is off.
    /// </summary>
    private static IReadOnlyDictionary<string, ReusableSignalValue> EvaluateWaterAllocation(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs,
        int branchCount)
    {
        ReusableSignalValue flow = inputs["Flow"];
        SystemPointQuality quality = flow.UnitId == "kg_s" && double.IsFinite(flow.Value) &&
                                     flow.Value >= 0 ? flow.Quality : SystemPointQuality.Invalid;
        var weights = new double[branchCount];
        double distributedFlow = 0;
        var values = new double[branchCount];
        for (int i = 0; i < branchCount; i++)
        {
            // A missing Available input counts as an available branch with Good quality; a present
            // one must be a 0/1 Boolean or the whole allocation becomes Invalid.
            ReusableSignalValue value = inputs.GetValueOrDefault("Available" + i) ??
                ReusableSignalValue.Boolean(true, SystemPointQuality.Good);
            quality = WorstQuality(new[] { quality, ValidBoolean(value) ? value.Quality : SystemPointQuality.Invalid });
            // Unavailable branches get weight 0, which keeps them out of both the pressure solve
            // and the share calculation.
            weights[i] = value.BooleanValue ? node.Parameters["Weight" + i] : 0;
        }
        // Pressure handling runs only when ModularBranchPressureParameters.Enabled reports it for
        // this node's parameters.
        bool pressureModel = ModularBranchPressureParameters.Enabled(node.Parameters);
        double conductance = 0;
        double branchPressure = 0;
        double requiredPressure = 0;
        double availablePressure = 0;
        double totalFlow = flow.Value;
        if (pressureModel && quality == SystemPointQuality.Good)
        {
            if (weights.Any(weight => weight > 0))
            {
                // For parallel branches with Δp = R·Q², each branch carries flow in proportion to
                // 1/√R. Dividing by the smallest active resistance keeps every weight at or below
                // 1: resistances 4 and 1 give weights 0.5 and 1.
                double numerator = Enumerable.Range(0, branchCount).Where(i => weights[i] > 0)
                    .Min(i => node.Parameters["Resistance" + i]);
                for (int i = 0; i < branchCount; i++)
                {
                    weights[i] = weights[i] > 0 ? Math.Sqrt(numerator / node.Parameters["Resistance" + i]) : 0;
                }
                double sum = weights.Sum();
                // Equivalent parallel resistance Rmin/(Σw)², which equals 1/(Σ1/√Ri)²; for
                // resistances 4 and 1 it is 1/1.5² ≈ 0.444.
                conductance = numerator / (sum * sum);
                // Caps the request at the flow where the shutoff pressure equals all quadratic
                // losses; for example, shutoff 100 kPa with 0.444 + 0.556 common and 0 pump-curve
                // resistance allows √100 = 10 kg/s.
                totalFlow = Math.Min(
                    flow.Value,
                    Math.Sqrt(node.Parameters["ShutoffPressureKpa"]
                        / (conductance + node.Parameters["CommonResistance"]
                            + node.Parameters["PumpCurveResistance"])));
            }
        }
        if (quality == SystemPointQuality.Good)
        {
            // If every branch is unavailable the maximum weight is 0, and all branch flows and the
            // distributed total stay 0.
            double maximum = weights.Max();
            if (maximum > 0)
            {
                double[] normalized = weights.Select(weight => weight / maximum).ToArray();
                double totalWeight = normalized.Sum();
                distributedFlow = totalFlow;
                // The last available branch takes whatever remains, so the branch flows add up
                // exactly to the total despite floating-point rounding.
                int lastAvailable = Array.FindLastIndex(weights, weight => weight > 0);
                var remaining = distributedFlow;
                for (int i = 0; i < branchCount; i++)
                {
                    // For example, weights 1, 1 and 2 normalise to 0.5, 0.5 and 1 with total 2,
                    // giving 25 % and 25 %, with the remaining 50 % going to the last branch;
                    // Math.Min keeps the remainder from going negative.
                    values[i] = i == lastAvailable
                        ? remaining
                        : Math.Min(remaining, distributedFlow * (normalized[i] / totalWeight));
                    remaining -= values[i];
                }
            }
        }
        if (pressureModel && quality == SystemPointQuality.Good)
        {
            // Pressures follow from the actually distributed flow: branch drop Req·Q², required
            // pump pressure adding the common resistance, and available pressure from the pump
            // curve floored at 0, which is 0 when no flow is requested.
            branchPressure = conductance * distributedFlow * distributedFlow;
            requiredPressure = (conductance + node.Parameters["CommonResistance"]) * distributedFlow * distributedFlow;
            availablePressure = flow.Value > 0
                ? Math.Max(0, node.Parameters["ShutoffPressureKpa"] - node.Parameters["PumpCurveResistance"] * distributedFlow * distributedFlow)
                : 0;
            // Any non-finite flow or pressure zeroes all of them and marks the allocation Invalid,
            // so a partial pressure solution is not published.
            if (!new[] { distributedFlow, branchPressure, requiredPressure, availablePressure }.Concat(values).All(double.IsFinite))
            {
                quality = SystemPointQuality.Invalid;
                distributedFlow = availablePressure = requiredPressure = branchPressure = 0;
                Array.Clear(values);
            }
        }
        var result = new Dictionary<string, ReusableSignalValue>
        {
            ["MassFlow"] = ReusableSignalValue.Number(distributedFlow, "kg_s",
                "MassFlow", quality)
        };
        // With the pressure model off, the three pressure outputs stay at 0 and are always
        // reported Invalid, not Good.
        var pressureQuality = pressureModel ? quality : SystemPointQuality.Invalid;
        result["BranchPressure"] = ReusableSignalValue.Number(branchPressure,
            "kPa", "Pressure", pressureQuality);
        result["RequiredPumpPressure"] = ReusableSignalValue.Number(requiredPressure,
            "kPa", "Pressure", pressureQuality);
        result["AvailablePumpPressure"] = ReusableSignalValue.Number(availablePressure,
            "kPa", "Pressure", pressureQuality);
        for (int i = 0; i < branchCount; i++)
        {
            // Every branch flow shares the allocation quality; only the explanation text changes
            // with the pressure model.
            result["Flow" + i] = ReusableSignalValue.Number(values[i], "kg_s",
                "MassFlow", quality,
                pressureModel
                    ? "Resistance distribution limited by the maximum pump curve and requested flow."
                    : "Prescribed weighted allocation.");
        }
        return result;
    }

    /// <summary>
    /// Mixes branchCount incoming streams: total mass flow is the sum of the branch flows, and the
    /// outlet temperature is their flow-weighted average. Temperatures of branches with exactly
    /// zero flow are neither read nor checked, so a stagnant branch with a bad temperature does not
    /// spoil the mix.
    /// </summary>
    private static IReadOnlyDictionary<string, ReusableSignalValue> EvaluateWaterMix(
        IReadOnlyDictionary<string, ReusableSignalValue> inputs,
        int branchCount)
    {
        var flows = Enumerable.Range(0, branchCount).Select(i => inputs["Flow" + i]).ToArray();
        // Every branch flow must be in kg_s, finite and nonnegative; one failing branch makes both
        // the flow and temperature results Invalid.
        SystemPointQuality quality = WorstQuality(flows.Select(flow => flow.UnitId == "kg_s" &&
            double.IsFinite(flow.Value) && flow.Value >= 0 ? flow.Quality : SystemPointQuality.Invalid));
        double totalFlow = quality == SystemPointQuality.Good ? flows.Sum(flow => flow.Value) : 0;
        // The sum of finite flows can still overflow; that case is reset to 0 and marked Invalid.
        if (!double.IsFinite(totalFlow)) { quality = SystemPointQuality.Invalid; totalFlow = 0; }
        // Flow quality is captured before the temperature checks so that MassFlow keeps its own
        // quality when only a temperature is bad.
        var flowQuality = quality;
        double weightedTemperature = 0;
        if (quality == SystemPointQuality.Good && totalFlow > 0)
        {
            for (int i = 0; i < branchCount; i++)
            {
                if (flows[i].Value == 0) continue;
                ReusableSignalValue temperature = inputs["Temperature" + i];
                quality = WorstQuality(new[] { quality, temperature.UnitId == "degC" && double.IsFinite(temperature.Value) ? temperature.Quality : SystemPointQuality.Invalid });
                // Each flowing branch contributes its share of the total; for example, 2 kg/s at
                // 30 °C and 6 kg/s at 34 °C give 0.25 × 30 + 0.75 × 34 = 33 °C.
                weightedTemperature += flows[i].Value / totalFlow * temperature.Value;
            }
            if (!double.IsFinite(weightedTemperature))
            {
                quality = SystemPointQuality.Invalid;
                weightedTemperature = 0;
            }
        }
        else if (quality == SystemPointQuality.Good)
        {
            // With valid but zero total flow there is no outlet stream, so the temperature is
            // Invalid at value 0 while MassFlow stays Good at 0.
            quality = SystemPointQuality.Invalid;
        }
        return new Dictionary<string, ReusableSignalValue>
        {
            ["Temperature"] = ReusableSignalValue.Number(weightedTemperature, "degC",
                "Temperature", quality,
                "Flow-weighted return temperature; stagnant branches carry no enthalpy."),
            ["MassFlow"] = ReusableSignalValue.Number(totalFlow, "kg_s",
                "MassFlow", flowQuality)
        };
    }

    /// <summary>
    /// Coupled implicit model of a shared basin feeding parallel branches of lumped water segments,
    /// whose mixed return passes a cooling tower on its way back to the basin. Segments are
    /// numbered consecutively across branches, in branch order, with each branch holding
    /// BranchLength segments. Each good step first solves the basin temperature change in closed
    /// form, tower included, then marches each branch's segments from the new basin temperature.
    /// The state is committed only when every result is finite; otherwise all temperatures are held
    /// at the last committed values.
    /// </summary>
    private static IReadOnlyDictionary<string, ReusableSignalValue> EvaluateParallelWaterLoop(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs,
        ReusableNodeState state,
        DateTime time)
    {
        // Parameter values are cast to int, truncating any fraction; the BranchLength values are
        // expected to add up to SegmentCount, because the segment index runs across all branches.
        int segments = (int)node.Parameters["SegmentCount"];
        int branches = (int)node.Parameters["BranchCount"];
        // First call only: state.Value holds the basin temperature and ThermalValues holds one
        // temperature per segment, both taken from the initial-temperature parameters.
        if (!state.Initialized)
        {
            state.Value = node.Parameters["InitialTemperatureC"];
            state.ThermalValues = Enumerable.Range(0, segments).Select(i => node.Parameters["Initial" + i]).ToArray();
            state.Initialized = true;
        }
        ReusableSignalValue[] branchFlows = Enumerable.Range(0, branches).Select(i =>
            inputs["BranchFlow" + i]).ToArray();
        // Each branch flow must be in kg_s, finite and nonnegative; flow quality is tracked
        // separately so MassFlow can stay Good when only the thermal inputs fail.
        SystemPointQuality flowQuality = WorstQuality(branchFlows.Select(flow =>
            flow.UnitId == "kg_s" && double.IsFinite(flow.Value) && flow.Value >= 0
                ? flow.Quality : SystemPointQuality.Invalid));
        double totalFlow = flowQuality == SystemPointQuality.Good ? branchFlows.Sum(flow => flow.Value) : 0;
        if (!double.IsFinite(totalFlow)) { totalFlow = 0; flowQuality = SystemPointQuality.Invalid; }
        // Overall quality is the worst of every input's quality and the flow validity.
        SystemPointQuality quality = WorstQuality(inputs.Values.Select(value => value.Quality).Append(flowQuality));
        // Any non-finite input, a wrong unit on fan speed, bypass, wet bulb or any segment heat, a
        // bad Enabled Boolean, or a percentage rejected by ModularCoolingTowerParameters.Percent
        // makes the whole loop Invalid.
        if (inputs.Values.Any(value => !double.IsFinite(value.Value)) ||
            inputs["FanSpeed"].UnitId != "percent" ||
            inputs["Bypass"].UnitId != "percent" ||
            inputs["WetBulb"].UnitId != "degC" ||
            Enumerable.Range(0, segments).Any(i => inputs["Heat" + i].UnitId != "kW") ||
            !ValidBoolean(inputs["Enabled"]) ||
            !ModularCoolingTowerParameters.Percent(inputs["FanSpeed"].Value) ||
            !ModularCoolingTowerParameters.Percent(inputs["Bypass"].Value))
        {
            quality = SystemPointQuality.Invalid;
        }
        // Elapsed seconds since the last committed step; 0 on the first call or after a failure
        // cleared the timestamp, and negative time is floored to 0.
        double intervalSeconds = state.TimestampUtc is { } measuredAt
            ? Math.Max(0, (time - measuredAt).TotalSeconds) : 0;

        // thermal is the committed state array and is never modified; temperature is a working
        // copy that is either committed or thrown away at the end of the step.
        double[] thermal = state.ThermalValues;
        double[] temperature = thermal.ToArray();
        double basin = state.Value;
        var storage = new double[segments];
        var advection = new double[segments];
        var inflow = new double[segments];
        double basinStorage = 0;
        double tower = 0;
        double appliedHeat = 0;
        // Tower references default to the basin temperature; they are replaced below whenever
        // quality is Good.
        double towerEnteringReference = basin;
        double towerLeavingReference = basin;
        bool intervalCompleted = false;
        if (quality == SystemPointQuality.Good)
        {
            // The tower uses the capacity rate of the whole returning flow, with the bypass share
            // removed from its effective stream in the next line.
            double totalCapacityRate = totalFlow * 4.186;
            double towerFlow = totalCapacityRate * (1 - inputs["Bypass"].Value / 100);
            double speed = inputs["Enabled"].BooleanValue ? inputs["FanSpeed"].Value / 100 : 0;
            // Tower conductance in kW/K is the tower stream rate times its effectiveness, so the
            // rejected heat is conductance × (entering − floor), limited below by 0 and above by
            // the speed-scaled maximum.
            double towerConductance = towerFlow > 0 && speed > 0
                ? towerFlow * (1 - Math.Exp(-node.Parameters["ConductanceKwPerK"] * speed / towerFlow)) : 0;
            double maximumReturnedTowerHeat = node.Parameters["MaximumRejectionKw"] * speed;
            double leavingFloor = inputs["WetBulb"].Value + node.Parameters["ApproachK"];
            // Applied heat is the sum of every segment's heat input, used in the energy residual.
            appliedHeat = Enumerable.Range(0, segments).Sum(i => inputs["Heat" + i].Value);
            // With zero elapsed time nothing is integrated; the temperatures stay as committed,
            // and only the tower and advection references are recomputed from them.
            if (intervalSeconds > 0)
            {
                // Backward-Euler segment update: T_new = s·T_old + f·T_in + Q/(S+C), with s =
                // S/(S+C) and f = C/(S+C). Chaining along a branch gives outlet − old basin =
                // recirculation × ΔTbasin + heatFactor, where recirculation is the product of the
                // f values and the capacity factor equals 1 − recirculation.
                double recirculation = 0, weightedCapacityFactor = 0, weightedHeatFactor = 0;
                int segment = 0;
                for (int branch = 0; branch < branches; branch++)
                {
                    double branchCapacityRate = branchFlows[branch].Value * 4.186;
                    double branchRecirculation = 1, branchCapacityFactor = 0, branchHeatFactor = 0;
                    for (int step = 0; step < (int)node.Parameters["BranchLength" + branch]; step++, segment++)
                    {
                        double segmentCapacityRate = node.Parameters["Mass" + segment] * 4.186 / intervalSeconds;
                        double denominator = segmentCapacityRate + branchCapacityRate;
                        double flowRatio = branchCapacityRate / denominator;
                        double storageRatio = segmentCapacityRate / denominator;
                        // With S = C each segment has f = s = 0.5; two such segments give a
                        // recirculation of 0.25 and a capacity factor of 0.75.
                        branchRecirculation *= flowRatio;
                        branchCapacityFactor = storageRatio + flowRatio * branchCapacityFactor;
                        branchHeatFactor = flowRatio * branchHeatFactor + storageRatio *
                            (thermal[segment] - state.Value) + inputs["Heat" + segment].Value / denominator;
                    }
                    // Branch coefficients are weighted by prescribed flow fraction because the
                    // return is the flow-weighted mix of the branch outlets; branches with no flow
                    // do not reach the return.
                    if (totalFlow > 0 && branchFlows[branch].Value > 0)
                    {
                        double prescribedFraction = branchFlows[branch].Value / totalFlow;
                        recirculation += prescribedFraction * branchRecirculation;
                        weightedCapacityFactor += prescribedFraction * branchCapacityFactor;
                        weightedHeatFactor += prescribedFraction * branchHeatFactor;
                    }
                }
                if (totalFlow > 0)
                {
                    // Basin balance: basin capacity/dt × Δ = C × (mixed return − new basin) −
                    // tower, and because return − new basin = heatFactor − capacityFactor × Δ,
                    // this becomes Δ·(basin capacity/dt + C·capacityFactor) = C·heatFactor −
                    // tower.
                    double basinDenominator = node.Parameters["WaterMassKg"] * 4.186 / intervalSeconds +
                                              totalCapacityRate * weightedCapacityFactor;
                    double basinEnergyRate = totalCapacityRate * weightedHeatFactor;
                    // First candidate assumes no tower rejection; the tower terms below are
                    // applied only if the resulting return would lie above the leaving floor.
                    double candidate = basinEnergyRate / basinDenominator;
                    if (towerConductance > 0 && state.Value + recirculation * candidate + weightedHeatFactor > leavingFloor)
                    {
                        // With the tower active, its rejection G·(return − floor) is itself linear
                        // in Δ, so Δ is solved in closed form with G·recirculation added to the
                        // denominator, keeping the step implicit.
                        candidate = (basinEnergyRate - towerConductance * (state.Value + weightedHeatFactor - leavingFloor)) /
                            (basinDenominator + towerConductance * recirculation);
                        // If the implicit tower rejection would exceed the speed-scaled maximum,
                        // the tower is instead treated as a fixed sink at that maximum.
                        if (towerConductance * Math.Max(0, state.Value + recirculation * candidate + weightedHeatFactor - leavingFloor) >
                            maximumReturnedTowerHeat)
                        {
                            candidate = (basinEnergyRate - maximumReturnedTowerHeat) / basinDenominator;
                        }
                    }
                    basin += candidate;
                    // Basin storage power in kW: the temperature change times basin capacity
                    // divided by the interval.
                    basinStorage = candidate * node.Parameters["WaterMassKg"] * 4.186 / intervalSeconds;
                }
                // Second pass uses the same implicit update as the coefficient pass, so each
                // branch outlet matches the value the basin solve assumed.
                segment = 0;
                for (int branch = 0; branch < branches; branch++)
                {
                    double previousOutlet = basin;
                    double branchCapacityRate = branchFlows[branch].Value * 4.186;
                    for (int step = 0; step < (int)node.Parameters["BranchLength" + branch]; step++, segment++)
                    {
                        double segmentCapacityRate = node.Parameters["Mass" + segment] * 4.186 / intervalSeconds;
                        temperature[segment] = thermal[segment] + (
                            inputs["Heat" + segment].Value +
                            branchCapacityRate * (previousOutlet - thermal[segment])) /
                            (segmentCapacityRate + branchCapacityRate);
                        // Segment storage power in kW; the sum over segments plus basin storage
                        // should equal applied heat minus tower heat, which the Residual output
                        // exposes.
                        storage[segment] = (temperature[segment] - thermal[segment]) * segmentCapacityRate;
                        previousOutlet = temperature[segment];
                    }
                }
            }
            // Recomputed as the flow-weighted mix of the branch outlets; at zero elapsed time it
            // uses the committed temperatures.
            towerEnteringReference = 0;
            int index = 0;
            for (int branch = 0; branch < branches; branch++)
            {
                double upstream = basin;
                for (int step = 0; step < (int)node.Parameters["BranchLength" + branch]; step++, index++)
                {
                    // Each segment's inflow is the basin temperature for the branch's first
                    // segment and the upstream segment's new temperature after that; advection is
                    // flow capacity × (inflow − segment temperature).
                    inflow[index] = upstream;
                    advection[index] = branchFlows[branch].Value * 4.186 * (upstream - temperature[index]);
                    upstream = temperature[index];
                }
                if (totalFlow > 0 && branchFlows[branch].Value > 0)
                {
                    towerEnteringReference += branchFlows[branch].Value / totalFlow * upstream;
                }
            }
            if (totalFlow > 0)
            {
                // Tower heat is evaluated from the final mixed return; within a good interval this
                // reproduces the heat assumed by the implicit basin solve.
                tower = Math.Min(maximumReturnedTowerHeat,
                    towerConductance * Math.Max(0, towerEnteringReference - leavingFloor));
                // Leaving temperature drops by tower heat over the full returning capacity rate,
                // because the bypass remixes with the tower stream.
                towerLeavingReference = towerEnteringReference - tower / totalCapacityRate;
            }
            else
            {
                // With no flow there is no return stream, so both references fall back to the
                // basin temperature and are flagged Invalid through the Temperature helper.
                towerEnteringReference = towerLeavingReference = basin;
            }
            // Every scalar, including the energy residual, and every per-segment array must be
            // finite before the step is committed.
            var outputs = new[] { totalCapacityRate, towerConductance, leavingFloor, basin, basinStorage, appliedHeat, tower,
                    towerEnteringReference, towerLeavingReference, storage.Sum() + basinStorage,
                    appliedHeat - tower - storage.Sum() - basinStorage }
                .Concat(temperature).Concat(inflow).Concat(storage).Concat(advection).All(double.IsFinite);
            if (!outputs) quality = SystemPointQuality.Invalid;
            else
            {
                state.Value = basin;
                state.ThermalValues = temperature;
                state.TimestampUtc = time;
                // Interval outputs such as storage and residual are valid only for a committed
                // step with positive elapsed time, so the first sample after start or recovery
                // reports them Invalid.
                intervalCompleted = intervalSeconds > 0;
            }
        }
        // On failure the committed state is reported unchanged and the timestamp is cleared, so
        // the next good call integrates no time across the failure.
        if (quality != SystemPointQuality.Good)
        {
            state.TimestampUtc = default;
            basin = state.Value;
            temperature = thermal;
            towerEnteringReference = towerLeavingReference = basin;
            basinStorage = tower = appliedHeat = 0;
            Array.Clear(storage); Array.Clear(advection); Array.Clear(inflow);
        }
        var intervalQuality = intervalCompleted ? quality : SystemPointQuality.Invalid;
        var note = quality == SystemPointQuality.Good
            ? "Coupled implicit shared-basin/parallel-branch thermal balance."
            : "All loop temperatures held; recovery excludes unavailable time.";
        double total = basinStorage + storage.Sum();

        // Flow-carried references such as tower entering and leaving are forced Invalid at zero
        // total flow while everything else is Good.
        ReusableSignalValue Temperature(double value, bool flowing = false) => ReusableSignalValue.Number(
            value, "degC", "Temperature",
            flowing && totalFlow == 0 && quality == SystemPointQuality.Good ? SystemPointQuality.Invalid : quality, note);
        ReusableSignalValue Power(double value, bool interval = false) => ReusableSignalValue.Number(
            value, "kW", "Power", interval ? intervalQuality : quality, note);

        var result = new Dictionary<string, ReusableSignalValue>
        {
            ["BasinTemperature"] = Temperature(basin), ["MassFlow"] = ReusableSignalValue.Number(totalFlow,
                "kg_s", "MassFlow", flowQuality),
            ["TowerEntering"] = Temperature(towerEnteringReference, true),
            ["TowerLeaving"] = Temperature(towerLeavingReference, true),
            ["RejectedHeat"] = Power(tower), ["TowerHeat"] = Power(-tower), ["AppliedHeat"] = Power(appliedHeat),
            ["BasinStorage"] = Power(basinStorage, true), ["TotalStorage"] = Power(total, true),
            ["Residual"] = Power(appliedHeat - tower - total, true)
        };
        for (int i = 0; i < branches; i++)
        {
            // Every branch enters at the basin temperature; a branch with zero flow reports that
            // temperature with Invalid quality.
            result["BranchEntering" + i] = Temperature(basin) with
            {
                Quality = branchFlows[i].Value == 0 && quality == SystemPointQuality.Good ? SystemPointQuality.Invalid : quality
            };
        }
        for (int i = 0; i < segments; i++)
        {
            result["Entering" + i] = Temperature(inflow[i]);
            result["Temperature" + i] = Temperature(temperature[i]);
            // Segment heat is echoed only when Good, so an Invalid result shows 0 kW rather than
            // the rejected input.
            result["Heat" + i] = Power(quality == SystemPointQuality.Good
                ? inputs["Heat" + i].Value : 0);
            result["Advection" + i] = Power(advection[i]);
            result["Storage" + i] = Power(storage[i], true);
        }
        return result;
    }

    /// <summary>
    /// Ramps pump mass flow linearly toward design flow or zero. state.Value holds the current
    /// flow, state.Boolean holds the running command latched on the previous call, and TimestampUtc
    /// gives the ramp interval.
    /// </summary>
    private static ReusableSignalValue EvaluateWaterPump(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs,
        ReusableNodeState state,
        DateTime time)
    {
        ReusableSignalValue command = inputs["Command"];
        // A missing Fault input counts as no fault with Good quality.
        ReusableSignalValue fault = inputs.GetValueOrDefault("Fault") ??
                                    ReusableSignalValue.Boolean(false, SystemPointQuality.Good);
        SystemPointQuality quality = WorstQuality(new[] { command.Quality, fault.Quality });
        if (!ValidBoolean(command) || !ValidBoolean(fault)) quality = SystemPointQuality.Invalid;
        // Bad command or fault input holds the previous flow and clears the timestamp, so the held
        // period is not counted as ramp time after recovery.
        if (quality != SystemPointQuality.Good)
        {
            state.TimestampUtc = default;
            return ReusableSignalValue.Number(state.Value, "kg_s",
                "MassFlow", quality,
                "Pump command/fault unavailable; flow state held and elapsed time excluded.");
        }
        // Zero on the first call or after recovery, which leaves the flow unchanged by the ramp
        // below.
        double dt = state.TimestampUtc is { } measuredAt ? Math.Max(0, (time - measuredAt).TotalSeconds) : 0;
        double design = node.Parameters["DesignFlowKgPerSecond"];
        // Ramp direction and duration come from the command in force during the elapsed interval,
        // not the new command, which is latched afterwards.
        double duration = node.Parameters[state.Boolean
            ? "StartSeconds"
            : "StopSeconds"];
        // A zero duration completes the ramp in one step; otherwise each elapsed second moves
        // design/duration kg/s. For example, design 10 kg/s and StartSeconds 20 with 5 s elapsed
        // moves 2.5 kg/s, so 4 becomes 6.5.
        double fraction = duration == 0 ? 1 : Math.Min(1, dt / duration);
        state.Value = state.Boolean
            ? Math.Min(design, state.Value + design * fraction)
            : Math.Max(0, state.Value - design * fraction);
        // Running requires the command and no fault; this new state sets the next interval's ramp
        // direction and the zero-duration shortcut below.
        state.Boolean = command.BooleanValue && !fault.BooleanValue;
        // A fault forces zero flow immediately.
        if (fault.BooleanValue) state.Value = 0;
        else if (node.Parameters[state.Boolean
            ? "StartSeconds"
            : "StopSeconds"] == 0)
            state.Value = state.Boolean ? design : 0;
        // Stored only after a good evaluation, so the next ramp interval starts here.
        state.TimestampUtc = time;
        return ReusableSignalValue.Number(state.Value, "kg_s",
            "MassFlow", quality,
            fault.BooleanValue
                ? "Pump fault: zero flow."
                : "Ideal open-path pump response; linear start/stop ramps, no pressure or valve model.");
    }

    /// <summary>
    /// Confirms flow after it stays at or above a minimum for a delay. state.Auxiliary counts
    /// confirmed seconds, capped at the delay; state.Boolean remembers whether the previous sample
    /// was above the threshold.
    /// </summary>
    private static ReusableSignalValue EvaluateWaterFlowProof(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs,
        ReusableNodeState state,
        DateTime time)
    {
        ReusableSignalValue flow = inputs["Flow"];
        SystemPointQuality quality = double.IsFinite(flow.Value) &&
                                     flow.Value >= 0 ? flow.Quality : SystemPointQuality.Invalid;
        // Invalid or negative flow resets the timer, the previous-above flag and the timestamp, so
        // proof restarts from zero after recovery.
        if (quality != SystemPointQuality.Good)
        {
            state.TimestampUtc = default;
            state.Auxiliary = 0;
            state.Boolean = false;
            return ReusableSignalValue.Boolean(false, quality,
                "Flow unavailable; proof confirmation must restart after recovery.");
        }
        // Equality with the minimum counts as flowing.
        bool above = flow.Value >= node.Parameters["MinimumFlowKgPerSecond"];
        double dt = state.TimestampUtc is { } measuredAt ? Math.Max(0, (time - measuredAt).TotalSeconds) : 0;
        // Time accumulates only across intervals that both start and end above the threshold. With
        // a 10 s delay and samples 4 s apart, the counts run 0, 4, 8, then 10 (capped), so proof
        // appears on the fourth consecutive above-threshold sample.
        state.Auxiliary = above && state.Boolean
            ? Math.Min(node.Parameters["ProofDelaySeconds"], state.Auxiliary + dt)
            : 0;
        state.Boolean = above;
        state.TimestampUtc = time;
        // Output is true only while flow is still above the threshold and the full delay has been
        // counted; one below-threshold sample clears it.
        return ReusableSignalValue.Boolean(
            above && state.Auxiliary >= node.Parameters["ProofDelaySeconds"],
            quality,
            "Local flow proof: confirmation starts when flow is first observed at or above its threshold; " +
            "loss clears immediately.");
    }

    /// <summary>
    /// Requires the Boolean signal type and a raw value of exactly 0 or 1, so 0.5 or NaN fails even
    /// if BooleanValue would interpret it.
    /// </summary>
    private static bool ValidBoolean(ReusableSignalValue value) => value.Type == ReusableSignalType.Boolean &&
        (value.Value == 0 || value.Value == 1);

    /// <summary>
    /// Steady, storage-free water segment: leaving temperature = entering + heat/(flow × 4.186).
    /// For example, 2 kg/s with 41.86 kW gives a 5 K rise. Checks run in order: non-finite or
    /// negative input, then near-zero flow, then the energy balance itself.
    /// </summary>
    private static IReadOnlyDictionary<string, ReusableSignalValue> EvaluateWaterStream(
        IReadOnlyDictionary<string, ReusableSignalValue> inputs)
    {
        ReusableSignalValue entering = inputs["EnteringTemperature"], flow = inputs["Flow"], heat = inputs["HeatToWater"];
        // Starts from the worst quality of all three inputs.
        SystemPointQuality quality = WorstQuality(inputs.Values.Select(value => value.Quality));
        double leaving = double.IsFinite(entering.Value) ? entering.Value : 0;
        double transferred = 0;
        string note = "Prescribed-flow water model; heat capacity 4.186 kJ/kg/K. Positive heat warms, negative heat cools.";
        if (inputs.Values.Any(value => !double.IsFinite(value.Value)) || flow.Value < 0)
        {
            // Checked first so a negative or non-finite flow is Invalid regardless of incoming
            // quality.
            quality = SystemPointQuality.Invalid;
            note = "Water stream requires finite inputs and nonnegative flow. Reverse flow needs explicit path reconfiguration.";
        }
        else if (quality == SystemPointQuality.Good && flow.Value <= 1e-9)
        {
            // Flows of 1e-9 kg/s or less count as stagnant, which avoids enormous temperature
            // rises from dividing by a vanishing flow.
            quality = SystemPointQuality.Invalid;
            note = "No flowing outlet temperature is available at zero flow; transferred heat is zero. " +
                   "This model does not store heat in stagnant water.";
        }
        else if (quality == SystemPointQuality.Good)
        {
            // Heat is divided by the flow and then by the heat capacity; a small flow with large
            // heat can still overflow, which is caught next.
            double candidate = entering.Value + heat.Value / flow.Value / 4.186;
            if (!double.IsFinite(candidate))
            {
                quality = SystemPointQuality.Invalid;
                note = "The water energy balance exceeds the finite numeric range.";
            }
            else { leaving = candidate; transferred = heat.Value; }
        }
        else note = $"Water energy balance is unavailable because input quality is {quality}.";

        // Mass-flow quality depends only on the flow signal, so a bad temperature or heat input
        // does not invalidate the conserved flow.
        SystemPointQuality massQuality = double.IsFinite(flow.Value) && flow.Value >= 0 ? flow.Quality
            : SystemPointQuality.Invalid;
        // At exactly zero flow with all inputs Good and finite, the zero transferred heat is
        // reported Good even though the leaving temperature is Invalid; a nonzero flow at or below
        // 1e-9 keeps Invalid.
        SystemPointQuality energyQuality = flow.Value == 0 && inputs.Values.All(value => value.Quality == SystemPointQuality.Good && double.IsFinite(value.Value))
            ? SystemPointQuality.Good : quality;
        return new ReadOnlyDictionary<string, ReusableSignalValue>(new Dictionary<string, ReusableSignalValue>
        {
            ["LeavingTemperature"] = ReusableSignalValue.Number(
                leaving,
                "degC",
                "Temperature",
                quality,
                note),
            ["EnteringTemperature"] = entering,
            ["MassFlow"] = ReusableSignalValue.Number(
                double.IsFinite(flow.Value) ? flow.Value : 0,
                "kg_s",
                "MassFlow",
                massQuality,
                "Prescribed mass flow is conserved across this segment."),
            ["TransferredHeat"] = ReusableSignalValue.Number(
                transferred,
                "kW",
                "Power",
                energyQuality,
                note)
        });
    }

    /// <summary>
    /// Well-mixed water volume with stored temperature in state.Value. Each good call passes the
    /// held temperature, inlet temperature, flow, heat, water mass, heat capacity 4.186 and elapsed
    /// seconds to WaterInventoryBalance.Evaluate, and commits the returned temperature only if that
    /// step is finite.
    /// </summary>
    private static IReadOnlyDictionary<string, ReusableSignalValue> EvaluateWaterInventory(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs,
        ReusableNodeState state,
        DateTime time)
    {
        if (!state.Initialized)
        {
            // First call only: the stored temperature starts at the configured initial value.
            state.Value = node.Parameters["InitialTemperatureC"];
            state.Initialized = true;
        }

        ReusableSignalValue entering = inputs["EnteringTemperature"], flow = inputs["Flow"], heat = inputs["HeatToWater"];
        SystemPointQuality flowQuality = double.IsFinite(flow.Value) && flow.Value >= 0 ? flow.Quality
            : SystemPointQuality.Invalid;
        // Heat must be valid at any flow, because applied heat changes storage even when the water
        // is stagnant.
        SystemPointQuality quality = WorstQuality(new[] { flowQuality, heat.Quality });
        if (!double.IsFinite(heat.Value)) quality = SystemPointQuality.Invalid;
        // Entering temperature matters only when water moves, so at exactly zero flow a missing or
        // bad entering temperature does not invalidate the model.
        if (flow.Value != 0)
            quality = WorstQuality(new[] { quality, double.IsFinite(entering.Value) ? entering.Quality : SystemPointQuality.Invalid });
        double storagePower = 0;
        double advected = 0;
        bool validInterval = false;
        string note;
        if (quality == SystemPointQuality.Good)
        {
            // Zero on the first call or after recovery, so no energy is integrated for that
            // sample.
            double dt = state.TimestampUtc is { } measuredAt ? Math.Max(0, (time - measuredAt).TotalSeconds) : 0;
            var step = WaterInventoryBalance.Evaluate(state.Value, entering.Value, flow.Value,
                heat.Value, node.Parameters["WaterMassKg"],
                4.186, dt);
            storagePower = step.StorageKw;
            advected = step.AdvectionKw;
            // A non-finite step leaves state.Value at its previous temperature; the Invalid branch
            // below then clears the timestamp and zeroes the reported powers.
            if (!step.IsFinite) quality = SystemPointQuality.Invalid;
            else { state.Value = step.TemperatureC; state.TimestampUtc = time; validInterval = dt > 0; }
        }
        if (quality != SystemPointQuality.Good)
        {
            // Clearing the timestamp makes the first good call after recovery count zero elapsed
            // seconds.
            state.TimestampUtc = default;
            storagePower = advected = 0;
        }
        note = quality == SystemPointQuality.Good
            ? "Filled, well-mixed water volume; cp=4.186 kJ/kg/K. Implicit end-of-step inputs; zero flow retains " +
              "local temperature and applied heat still changes storage."
            : "Water temperature held; input or numeric range unavailable. Missing time is excluded on recovery.";
        // LeavingTemperature reports the stored temperature for every quality, so a held value
        // stays visible with its Invalid quality.
        return new Dictionary<string, ReusableSignalValue>
        {
            ["LeavingTemperature"] = ReusableSignalValue.Number(state.Value,
                "degC", "Temperature", quality, note),
            ["EnteringTemperature"] = entering,
            ["MassFlow"] = ReusableSignalValue.Number(
                flowQuality == SystemPointQuality.Good ? flow.Value : 0,
                "kg_s", "MassFlow", flowQuality,
                "Equal inlet and outlet mass flow; volume remains filled."),
            ["TransferredHeat"] = ReusableSignalValue.Number(
                quality == SystemPointQuality.Good ? heat.Value : 0, "kW",
                "Power", quality,
                "Signed heat applied to stored water, including at zero flow."),
            ["AdvectedHeat"] = ReusableSignalValue.Number(
                advected, "kW", "Power", quality,
                "Net heat entering with flow: mass flow × cp × (entering - stored temperature)."),
            ["StoragePower"] = ReusableSignalValue.Number(
                storagePower, "kW", "Power",
                validInterval ? quality : SystemPointQuality.Invalid,
                validInterval
                    ? "Change in stored energy divided by completed interval; equals applied heat plus net advected heat."
                    : "No valid completed interval: activation, unavailable input or first recovery sample.")
        };
    }

    /// <summary>
    /// Coupled implicit model of a basin feeding one series string of lumped water segments, whose
    /// last segment returns through a cooling tower to the basin. It uses the same closed-form
    /// basin solve as the parallel loop, with a single branch. A worked case with no tower: basin
    /// capacity rate 200 kW/K, one segment S = C = 100 kW/K and 100 kW applied, starting level,
    /// gives f = 0.5, heatFactor 0.5 K, denominator 250 and Δbasin = 50/250 = 0.2 K. The segment
    /// reaches 0.6 K above start, and storage 40 + 60 kW matches the heat input.
    /// </summary>
    private static IReadOnlyDictionary<string, ReusableSignalValue> EvaluateWaterLoop(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs,
        ReusableNodeState state,
        DateTime time)
    {
        // The cast truncates any fraction; SegmentCount must match the Initial, Mass and Heat
        // entries indexed below.
        int segments = (int)node.Parameters["SegmentCount"];
        if (!state.Initialized)
        {
            state.Value = node.Parameters["InitialTemperatureC"];
            // ThermalValues holds one temperature per segment; the last entry is the
            // tower-entering temperature.
            state.ThermalValues = Enumerable.Range(0, segments).Select(i => node.Parameters["Initial" + i]).ToArray();
            state.Initialized = true;
        }
        double[] thermal = state.ThermalValues;
        ReusableSignalValue flow = inputs["Flow"];
        SystemPointQuality flowQuality = (double.IsFinite(flow.Value) && flow.Value >= 0) ? flow.Quality : SystemPointQuality.Invalid;
        SystemPointQuality quality = WorstQuality(inputs.Values.Select(value => value.Quality).Append(flowQuality));
        // The unit check applies after the first merge but is folded into overall quality on the
        // next line, so a wrong flow unit still invalidates the whole loop.
        if (flow.UnitId != "kg_s")
            flowQuality = SystemPointQuality.Invalid;
        quality = WorstQuality(new[] { quality, flowQuality });
        if (inputs.Values.Any(value => !double.IsFinite(value.Value)) ||
            inputs["FanSpeed"].UnitId != "percent" ||
            inputs["Bypass"].UnitId != "percent" ||
            inputs["WetBulb"].UnitId != "degC" ||
            Enumerable.Range(0, segments).Any(i => inputs["Heat" + i].UnitId != "kW") ||
            !ValidBoolean(inputs["Enabled"]) ||
            !ModularCoolingTowerParameters.Percent(inputs["FanSpeed"].Value) ||
            !ModularCoolingTowerParameters.Percent(inputs["Bypass"].Value))
        {
            quality = SystemPointQuality.Invalid;
        }

        // Zero on the first call or after recovery, which suppresses integration and marks
        // interval outputs Invalid.
        double dt = state.TimestampUtc is { } measuredAt ? Math.Max(0, (time - measuredAt).TotalSeconds) : 0;
        double[] temperature = thermal.ToArray();
        double basin = state.Value;
        double basinStorage = 0;
        double tower = 0;
        double applied = 0;
        var storage = new double[segments];
        var advective = new double[segments];
        bool intervalCompleted = false;
        // At zero flow, or when held, the tower-leaving value shown is the last segment's
        // temperature.
        double towerLeaving = thermal[^1];

        if (quality == SystemPointQuality.Good)
        {
            double capacityRate = flow.Value * 4.186;
            double towerFlow = capacityRate * (1 - inputs["Bypass"].Value / 100);
            double speed = inputs["Enabled"].BooleanValue ? inputs["FanSpeed"].Value / 100 : 0;
            // Tower conductance in kW/K is the tower stream rate times its exponential
            // effectiveness, and zero when disabled, at zero speed or with full bypass.
            double towerConductance = towerFlow > 0 && speed > 0
                ? towerFlow * (1 - Math.Exp(-node.Parameters["ConductanceKwPerK"] * speed / towerFlow))
                : 0;
            double maximumReturnedTowerHeat = node.Parameters["MaximumRejectionKw"] * speed;
            double leavingFloor = inputs["WetBulb"].Value + node.Parameters["ApproachK"];
            double basinCapacity = node.Parameters["WaterMassKg"] * 4.186;
            // Total heat applied to the segments, used for the residual and the AppliedHeat
            // output.
            applied = Enumerable.Range(0, segments).Sum(i => inputs["Heat" + i].Value);
            if (dt > 0 && flow.Value > 0)
            {
                // recirculation is the product of the segment flow ratios, capacityFactor equals 1
                // − recirculation, and heatFactor is the outlet rise above the old basin
                // temperature when the basin itself does not change.
                double recirculation = 1, capacityFactor = 0, heatFactor = 0;
                for (int i = 0; i < segments; i++)
                {
                    double segmentCapacityRate = node.Parameters["Mass" + i] * 4.186 / dt;
                    double denominator = segmentCapacityRate + capacityRate;
                    double flowRatio = capacityRate / denominator;
                    double storageRatio = segmentCapacityRate / denominator;
                    recirculation *= flowRatio;
                    capacityFactor = storageRatio + flowRatio * capacityFactor;
                    heatFactor = flowRatio * heatFactor + storageRatio * (thermal[i] - state.Value) +
                                 inputs["Heat" + i].Value / denominator;
                }
                // Basin balance: basin capacity/dt × Δ = C × (return − new basin) − tower, and
                // with return − new basin = heatFactor − capacityFactor × Δ this gives Δ =
                // C·heatFactor/denominator before tower effects.
                double basinDenominator = basinCapacity / dt + capacityRate * capacityFactor;
                double basinEnergyRate = capacityRate * heatFactor;
                double candidate = basinEnergyRate / basinDenominator;
                // The tower term is added only if the tower-free return would exceed the
                // wet-bulb-plus-approach floor, because the tower does not heat water below that
                // floor.
                if (towerConductance > 0 && state.Value + recirculation * candidate + heatFactor > leavingFloor)
                {
                    // With the tower active, its rejection G·(return − floor) is linear in Δ, so Δ
                    // is solved in closed form with G·recirculation added to the denominator.
                    candidate = (basinEnergyRate - towerConductance * (state.Value + heatFactor - leavingFloor)) /
                                (basinDenominator + towerConductance * recirculation);
                    if (towerConductance * Math.Max(0, state.Value + recirculation * candidate + heatFactor - leavingFloor) >
                        maximumReturnedTowerHeat)
                    {
                        // When the implicit tower rejection would exceed the speed-scaled maximum,
                        // the tower becomes a fixed sink at that maximum.
                        candidate = (basinEnergyRate - maximumReturnedTowerHeat) / basinDenominator;
                    }
                }
                basin = state.Value + candidate;
                double upstream = basin;
                // March from the new basin through the segments using the same implicit update as
                // the coefficient pass, so the final segment matches the return assumed above.
                for (int i = 0; i < segments; i++)
                {
                    double segmentCapacityRate = node.Parameters["Mass" + i] * 4.186 / dt;
                    temperature[i] = thermal[i] + (inputs["Heat" + i].Value + capacityRate * (upstream - thermal[i])) /
                                     (segmentCapacityRate + capacityRate);
                    storage[i] = (temperature[i] - thermal[i]) * segmentCapacityRate;
                    upstream = temperature[i];
                }
                // Basin storage power in kW for the interval; together with the segment storage it
                // balances applied heat minus tower heat.
                basinStorage = (basin - state.Value) * basinCapacity / dt;
            }
            else if (dt > 0)
            {
                // Without forced convection every segment remains a lumped capacity.
                for (int i = 0; i < segments; i++)
                {
                    // Each stagnant segment stores all its applied heat, so 41.86 kW into 100 kg
                    // for 10 s raises it by 1 K; the basin stays unchanged and the residual stays
                    // 0.
                    storage[i] = inputs["Heat" + i].Value;
                    temperature[i] += storage[i] * dt / (node.Parameters["Mass" + i] * 4.186);
                }
            }
            // Tower heat and leaving temperature are taken from the last segment's final
            // temperature, which also covers zero elapsed time with committed temperatures.
            if (flow.Value > 0)
            {
                tower = Math.Min(maximumReturnedTowerHeat,
                    towerConductance * Math.Max(0, temperature[^1] - leavingFloor));
                // Leaving temperature drops by tower heat over the full loop capacity rate,
                // because the bypass remixes with the tower stream.
                towerLeaving = temperature[^1] - tower / capacityRate;
                for (int i = 0; i < segments; i++)
                {
                    // The first segment is fed by the basin and every later one by its upstream
                    // neighbour; advection is flow capacity × (inflow − own temperature).
                    advective[i] = capacityRate * ((i == 0 ? basin : temperature[i - 1]) - temperature[i]);
                }
            }
            else
            {
                tower = 0;
                towerLeaving = temperature[^1];
            }
            // Every scalar, including the residual, and every segment array must be finite before
            // the step is committed to state.
            var outputs = new[] { capacityRate, towerConductance, leavingFloor, basin,
                basinStorage, applied, tower, towerLeaving, storage.Sum() + basinStorage,
                applied - tower - storage.Sum() - basinStorage
            }.Concat(temperature).Concat(storage).Concat(advective).All(double.IsFinite);
            if (!outputs) quality = SystemPointQuality.Invalid;
            else
            {
                state.Value = basin;
                state.ThermalValues = temperature;
                state.TimestampUtc = time;
                // Interval outputs count only when positive time was integrated in a committed
                // step.
                intervalCompleted = dt > 0;
            }
        }
        // Bad input or a non-finite step reports the committed temperatures, zeroes every power
        // and clears the timestamp so recovery starts with zero elapsed seconds.
        if (quality != SystemPointQuality.Good)
        {
            state.TimestampUtc = default;
            basin = state.Value;
            temperature = thermal;
            towerLeaving = thermal[^1];
            basinStorage = applied = tower = 0;
            Array.Clear(storage); Array.Clear(advective);
        }
        var intervalQuality = intervalCompleted ? quality : SystemPointQuality.Invalid;
        string explanation = quality == SystemPointQuality.Good
            ? "Coupled implicit basin/series-volume balance; current cycle commands, no transport delay."
            : "Entire thermal loop held; input or numeric result unavailable. Recovery excludes missing time.";
        double total = basinStorage + storage.Sum();

        ReusableSignalValue Temperature(double value) => ReusableSignalValue.Number(
            value, "degC", "Temperature", quality, explanation);
        ReusableSignalValue Power(double value, bool interval = false) => ReusableSignalValue.Number(
            value, "kW", "Power", interval ? intervalQuality : quality, explanation);

        var result = new Dictionary<string, ReusableSignalValue>
        {
            ["BasinTemperature"] = Temperature(basin),
            ["MassFlow"] = ReusableSignalValue.Number(flowQuality == SystemPointQuality.Good ? flow.Value : 0, "kg_s", "MassFlow", flowQuality),
            ["TowerEntering"] = Temperature(temperature[^1]),
            ["TowerLeaving"] = Temperature(towerLeaving) with
            {
                // A closed return produces no tower-leaving flow. Hold a valid calculated
                // temperature for HMI continuity, but make its unavailable quality explicit.
                Quality = flow.Value == 0 && quality == SystemPointQuality.Good ? SystemPointQuality.Invalid : quality
            },
            ["RejectedHeat"] = Power(tower), ["TowerHeat"] = Power(-tower), ["AppliedHeat"] = Power(applied),
            ["BasinStorage"] = Power(basinStorage, true), ["TotalStorage"] = Power(total, true),
            ["Residual"] = Power(applied - tower - total, true)
        };
        for (int i = 0; i < segments; i++)
        {
            // The first segment's inflow is the basin; each later segment's inflow is the
            // preceding segment's temperature.
            result["Entering" + i] = Temperature(i == 0 ? basin : temperature[i - 1]);
            result["Temperature" + i] = Temperature(temperature[i]);
            // Segment heat is echoed only when Good, so an Invalid result shows 0 kW.
            result["Heat" + i] = Power(quality == SystemPointQuality.Good ? inputs["Heat" + i].Value : 0);
            result["Advection" + i] = Power(advective[i]);
            result["Storage" + i] = Power(storage[i], true);
        }
        return result;
    }

    /// <summary>
    /// Moves a valve position (percent in state.Value) linearly toward the command latched on the
    /// previous call (state.Boolean). state.Auxiliary is 1 while the previous sample was stuck,
    /// which freezes travel for the next interval. Availability is the position compared with
    /// OpenThresholdPercent.
    /// </summary>
    private static IReadOnlyDictionary<string, ReusableSignalValue> EvaluateWaterIsolationValve(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs,
        ReusableNodeState state,
        DateTime time)
    {
        if (!state.Initialized)
        {
            // First call only: the position starts at the configured initial percentage.
            state.Value = node.Parameters["InitialPositionPercent"];
            state.Initialized = true;
        }
        ReusableSignalValue open = inputs["Open"];
        // A missing Stuck input counts as not stuck with Good quality.
        ReusableSignalValue stuck = inputs.GetValueOrDefault("Stuck") ??
                                    ReusableSignalValue.Boolean(false, SystemPointQuality.Good);
        SystemPointQuality quality = WorstQuality(new[] { open.Quality, stuck.Quality });
        if (!ValidBoolean(open) || !ValidBoolean(stuck)) quality = SystemPointQuality.Invalid;
        if (quality == SystemPointQuality.Good)
        {
            double dt = state.TimestampUtc is { } measuredAt ? Math.Max(0, (time - measuredAt).TotalSeconds) : 0;
            double travel = node.Parameters["TravelSeconds"];
            // The first evaluation after startup or recovery applies no travel time.
            if (state.TimestampUtc is not null && state.Auxiliary == 0)
            {
                // A full stroke takes TravelSeconds; for example, 60 s travel with 15 s elapsed
                // moves 25 %, and the result is clamped to 0–100.
                double travelAmount = travel == 0 ? 100 : 100 * Math.Min(1, dt / travel);
                state.Value = state.Boolean
                    ? Math.Min(100, state.Value + travelAmount) : Math.Max(0, state.Value - travelAmount);
            }
            // With zero travel time an unstuck valve snaps straight to the new command instead of
            // waiting one call for travel.
            if (travel == 0 && !stuck.BooleanValue) state.Value = open.BooleanValue ? 100 : 0;
            // The command is latched after travel, so the next interval moves toward this call's
            // command.
            state.Boolean = open.BooleanValue;
            // Travel is interrupted while stuck; release resumes toward the current command.
            state.Auxiliary = stuck.BooleanValue ? 1 : 0;
            state.TimestampUtc = time;
        }
        else
        {
            // Bad input holds the position and clears the timestamp, which also skips travel on
            // the first good call afterwards.
            state.TimestampUtc = default;
        }
        string note = quality != SystemPointQuality.Good
            ? "Valve input unavailable; position held, unknown path availability, missing time excluded."
            : stuck.BooleanValue
                ? "Valve stuck at its current position; passability still follows physical position."
                : "Linear valve travel; availability follows the configured open-position threshold, not a hydraulic resistance curve.";
        // Position and Available are reported for every quality, with Available computed from the
        // held position even when quality is Invalid.
        return new Dictionary<string, ReusableSignalValue>
        {
            ["Position"] = ReusableSignalValue.Number(state.Value, "percent", "Ratio", quality, note),
            ["Available"] = ReusableSignalValue.Boolean(state.Value >= node.Parameters[
                "OpenThresholdPercent"], quality, note)
        };
    }

    /// <summary>
    /// Passes the supply flow through a series string of valves when Available is true and reports
    /// 0 kg/s when it is false or when either input is bad.
    /// </summary>
    private static ReusableSignalValue EvaluateSeriesFlowGate(
        IReadOnlyDictionary<string, ReusableSignalValue> inputs)
    {
        ReusableSignalValue flow = inputs["Flow"], available = inputs["Available"];
        SystemPointQuality quality = WorstQuality(new[] { flow.Quality, available.Quality });
        // Flow must be finite and nonnegative, and Available must be a 0/1 Boolean, otherwise the
        // gate output is Invalid at 0 kg/s.
        if (!double.IsFinite(flow.Value) || flow.Value < 0 || !ValidBoolean(available))
            quality = SystemPointQuality.Invalid;
        return ReusableSignalValue.Number(quality == SystemPointQuality.Good && available.BooleanValue ? flow.Value : 0,
            "kg_s", "MassFlow", quality,
            quality != SystemPointQuality.Good ? "Series water availability is unknown; flow is unavailable." :
            available.BooleanValue ? "All series valves are passable; supply flow is conserved throughout the string." :
                                     "A series valve blocks this entire string; actual water flow is zero upstream and downstream.");
    }

    /// <summary>
    /// Returns every named output of a node. Prefix and exact type checks run in a fixed order and
    /// the first match wins; the junction types use ReusableBlockLibrary.JunctionCount to recognise
    /// a prefix and obtain the branch count. Types with no multi-output model go through Evaluate,
    /// and that single value is stored under every declared output name.
    /// </summary>
    public static IReadOnlyDictionary<string, ReusableSignalValue> EvaluateOutputs(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs,
        ReusableNodeState state,
        DateTime timestampUtc)
    {
        // JunctionCount also yields the branch count that sizes the allocation loop, so the prefix
        // and the count come from the same type string.
        if (ReusableBlockLibrary.JunctionCount(node.Definition.Type, "WaterAllocation/",
            out int allocationBranches))
        {
            return EvaluateWaterAllocation(node, inputs, allocationBranches);
        }
        if (node.Definition.Type.StartsWith("CoupledParallelWaterLoop/", StringComparison.Ordinal))
        {
            return EvaluateParallelWaterLoop(node, inputs, state, timestampUtc);
        }
        if (ReusableBlockLibrary.JunctionCount(node.Definition.Type, "WaterSplit/", out int branches))
        {
            return EvaluateWaterSplit(node, inputs, branches);
        }
        if (ReusableBlockLibrary.JunctionCount(node.Definition.Type, "WaterMix/", out int mixBranches))
        {
            return EvaluateWaterMix(inputs, mixBranches);
        }
        if (node.Definition.Type.StartsWith("CoupledWaterLoop/", StringComparison.Ordinal))
        {
            return EvaluateWaterLoop(node, inputs, state, timestampUtc);
        }
        if (node.Definition.Type == "StandaloneCondenserSupply")
            return EvaluateStandaloneCondenser(node, inputs);
        if (node.Definition.Type == "WaterCoolingTower")
            return EvaluateWaterCoolingTower(node, inputs);
        if (node.Definition.Type == "WaterInventory")
        {
            return EvaluateWaterInventory(node, inputs, state, timestampUtc);
        }
        if (node.Definition.Type == "WaterStream")
        {
            return EvaluateWaterStream(inputs);
        }
        if (node.Definition.Type == "WaterIsolationValve")
        {
            return EvaluateWaterIsolationValve(node, inputs, state, timestampUtc);
        }
        if (node.Definition.Type == "CompressorHeatBalance")
        {
            return EvaluateCompressorHeatBalance(node, inputs);
        }
        // Only the refrigerant vessel type is matched case-insensitively; every other type
        // comparison above is ordinal and exact.
        if (!string.Equals(node.Definition.Type, "RefrigerantVesselInventory", StringComparison.OrdinalIgnoreCase))
        {
            var value = Evaluate(node, inputs, state, timestampUtc);
            // The lookup uses case-insensitive output names, and each entry holds the same value
            // instance.
            return new ReadOnlyDictionary<string, ReusableSignalValue>(node.Definition.Outputs
                .ToDictionary(output => output.Name, _ => value, StringComparer.OrdinalIgnoreCase));
        }

        // Reached only for the refrigerant vessel type, which returns all four of its inventory
        // outputs.
        return EvaluateRefrigerantVesselInventory(node, inputs, state, timestampUtc);
    }

    /// <summary>
    /// Returns one value for a node. Multi-output models return a representative output, for
    /// example the cooling-tower leaving temperature or the vessel level. Other types pass a
    /// quality gate, then EvaluateValue, and then have their quality chosen by block type.
    /// </summary>
    public static ReusableSignalValue Evaluate(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs,
        ReusableNodeState state,
        DateTime timestampUtc)
    {
        // Boundary nodes return their input unchanged, including its quality and explanation, with
        // no timer update.
        if (node.Definition.Type == "SignalBoundary") return inputs["Input"];
        if (node.Definition.Type == "WaterPump")
            return EvaluateWaterPump(node, inputs, state, timestampUtc);
        if (node.Definition.Type == "WaterFlowProof")
            return EvaluateWaterFlowProof(node, inputs, state, timestampUtc);
        if (node.Definition.Type == "WaterIsolationValve")
            return EvaluateWaterIsolationValve(node, inputs, state, timestampUtc)["Position"];
        if (node.Definition.Type == "SeriesFlowGate")
            return EvaluateSeriesFlowGate(inputs);
        if (node.Definition.Type == "StandaloneCondenserSupply")
            return EvaluateStandaloneCondenser(node, inputs)["Return"];
        if (node.Definition.Type == "WaterCoolingTower")
            return EvaluateWaterCoolingTower(node, inputs)["LeavingTemperature"];
        if (node.Definition.Type == "WaterInventory")
        {
            return EvaluateWaterInventory(node, inputs, state, timestampUtc)["LeavingTemperature"];
        }
        if (node.Definition.Type == "WaterStream")
        {
            return EvaluateWaterStream(inputs)["LeavingTemperature"];
        }
        if (node.Definition.Type == "CompressorHeatBalance")
        {
            return EvaluateCompressorHeatBalance(node, inputs)["Cooling"];
        }
        if (string.Equals(node.Definition.Type, "RefrigerantVesselInventory", StringComparison.OrdinalIgnoreCase))
        {
            return EvaluateRefrigerantVesselInventory(node, inputs, state, timestampUtc)["LevelPercent"];
        }

        // Worst input quality; an empty input set counts as Good.
        SystemPointQuality quality = WorstQuality(inputs.Values.Select(value => value.Quality));
        // Invalid, disabled or configuration-error inputs stop evaluation and clear the timer
        // timestamp, except Fallback, HoldLastGood and the lead/lag selections, which must run on
        // bad inputs.
        if (quality is SystemPointQuality.Invalid or SystemPointQuality.Disabled or SystemPointQuality.ConfigurationError &&
            node.Definition.Type is not "Fallback" and not "HoldLastGood" and not "LeadLag" and not "FirstAvailable" and not "Priority")
        {
            // Clearing the timestamp makes the next good evaluation count zero elapsed seconds, so
            // timers and integrators skip the bad period.
            state.TimestampUtc = null;
            return ReusableSignalValue.Number(0, node.UnitId, node.Dimension, quality,
                $"{node.DisplayName} did not evaluate because an input quality is {quality}.");
        }

        // Zero on the first evaluation or after a cleared timestamp; backwards time is floored to
        // 0.
        double dt = state.TimestampUtc is null ? 0 : Math.Max(0, (timestampUtc - state.TimestampUtc.Value).TotalSeconds);
        string explanation;
        double result = EvaluateValue(node, inputs, state, dt, timestampUtc, out explanation);
        // Set only after EvaluateValue returns, so a Ratio divide-by-zero or an unknown type
        // leaves the previous timestamp in place. In the switch below, HoldLastGood with no good
        // input and no held value yet keeps the merged input quality.
        state.TimestampUtc = timestampUtc;
        // Fallback and the lead/lag selections take the quality of the value they passed on;
        // HoldLastGood reports stale while it holds an earlier good value.
        quality = node.Definition.Type switch
        {
            "Fallback" when inputs.TryGetValue("Primary", out var primary) && primary.Quality == SystemPointQuality.Good => primary.Quality,
            "Fallback" when inputs.TryGetValue("Fallback", out var fallback) => fallback.Quality,
            "LeadLag" or "FirstAvailable" or "Priority" when inputs.TryGetValue(node.Definition.Type == "LeadLag" ? "Lead" : "A", out var lead) && lead.Quality == SystemPointQuality.Good => lead.Quality,
            "LeadLag" or "FirstAvailable" or "Priority" when inputs.TryGetValue(node.Definition.Type == "LeadLag" ? "Lag" : "B", out var lag) => lag.Quality,
            "HoldLastGood" when inputs.TryGetValue("Input", out var held) && held.Quality == SystemPointQuality.Good => held.Quality,
            "HoldLastGood" when state.Initialized => SystemPointQuality.Stale,
            _ => quality
        };
        // Output type comes from the first declared output; Boolean outputs replace the node's
        // unit and dimension with boolean labels.
        var outputType = node.Definition.Outputs[0].Type;
        var outputUnit = outputType == ReusableSignalType.Boolean ? "boolean" : node.UnitId;
        var outputDimension = outputType == ReusableSignalType.Boolean
            ? "Boolean" : node.Dimension;
        return new ReusableSignalValue(result, outputType, outputUnit, outputDimension, quality, explanation);
    }

    /// <summary>
    /// Integrates net refrigerant mass flow into a retained mass kept within the configured level
    /// band. Mass that would pass the band is booked in state.Auxiliary as a cumulative residual
    /// instead of being lost. For example, a 100 kg span with a 90 % maximum, 88 kg held and +1
    /// kg/s for 5 s requests 93 kg, keeps 90 kg and adds 3 kg to the residual.
    /// </summary>
    private static IReadOnlyDictionary<string, ReusableSignalValue> EvaluateRefrigerantVesselInventory(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> inputs,
        ReusableNodeState state,
        DateTime timestampUtc)
    {
        const string NetMassFlowInput = "MassFlowIn";
        const string NetMassOutletInput = "MassFlowOut";
        // The span defaults to 100 kg and is floored at 1e-9 so the level division below cannot
        // divide by zero.
        double specificOperatingMass = Math.Max(
            P(node, "EffectiveLiquidMassSpanKg", 100),
            1e-9);
        // The clamps make 0 ≤ minimum ≤ maximum ≤ 100 and place the initial level inside that
        // band, even for inconsistent parameters.
        double minimum = Math.Clamp(P(node, "MinimumLevelPercent", 0), 0, 100);
        double maximum = Math.Clamp(P(node, "MaximumLevelPercent", 100), minimum, 100);
        double initial = Math.Clamp(P(node, "InitialLevelPercent", 50), minimum, maximum);
        // Level percentages are scaled by the declared inventory span to obtain absolute retained mass.
        double minimumMass = specificOperatingMass * minimum / 100;
        double maximumMass = specificOperatingMass * maximum / 100;
        if (!state.Initialized)
        {
            // First call only: retained mass starts at the initial level share of the span, with a
            // zero residual.
            state.Value = specificOperatingMass * initial / 100;
            state.Auxiliary = 0;
            state.Initialized = true;
        }
        var quality = WorstQuality(inputs.Values.Select(value => value.Quality));
        // Both flow inputs must be present and finite; otherwise the outputs are Invalid even when
        // every present input is Good.
        bool hasIn = inputs.TryGetValue(NetMassFlowInput, out var inFlow), hasOut = inputs.TryGetValue(NetMassOutletInput, out var outFlow);
        bool reliable = hasIn && hasOut && double.IsFinite(inFlow.Value) && double.IsFinite(outFlow.Value);
        bool good = quality == SystemPointQuality.Good && reliable;
        double elapsedSeconds = state.TimestampUtc is { } previous
            ? Math.Max(0, (timestampUtc - previous).TotalSeconds) : 0;
        // Updated on every call, good or not, so time during bad input is dropped and the next
        // good call integrates only the interval since the previous call.
        state.TimestampUtc = timestampUtc;
        double netMassFlowKgPerSecond = good ? inFlow.Value - outFlow.Value : 0;
        if (good && elapsedSeconds > 0)
        {
            double requestedMass = state.Value + netMassFlowKgPerSecond * elapsedSeconds;
            // The clamp limits mass to the band; the difference, positive on overflow and negative
            // on underflow, goes to the residual.
            double acceptedMass = Math.Clamp(requestedMass, minimumMass, maximumMass);
            // Record configured storage bounds as a conservation residual instead of removing or
            // fabricating operating mass silently when an external balancing flow is incomplete.
            state.Auxiliary += requestedMass - acceptedMass;
            state.Value = acceptedMass;
        }
        // Level is derived from retained mass and clamped again to the configured band for
        // reporting.
        double level = Math.Clamp(state.Value / specificOperatingMass * 100, minimum, maximum);
        // With reliable flows the reported quality is the merged input quality, so a Stale input
        // shows Stale even though nothing was integrated.
        var reportedQuality = reliable ? quality : SystemPointQuality.Invalid;
        string qualityExplanation = good
            ? $"integrated net flow {netMassFlowKgPerSecond:0.###} kg/s for {elapsedSeconds:0.###} s"
            : $"held inventory because input quality is {reportedQuality}";
        string inventoryExplanation = $"{node.DisplayName}: {qualityExplanation}; retained {state.Value:0.###} kg " +
            $"({level:0.###}% of {specificOperatingMass:0.###} kg span); cumulative boundary residual {state.Auxiliary:0.###} kg.";
        return new ReadOnlyDictionary<string, ReusableSignalValue>(new Dictionary<string, ReusableSignalValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["LevelPercent"] = ReusableSignalValue.Number(level, "percent", "Ratio",
                reportedQuality, inventoryExplanation),
            ["RetainedMass"] = ReusableSignalValue.Number(state.Value, "kg",
                "Mass", reportedQuality, inventoryExplanation),
            ["NetMassFlow"] = ReusableSignalValue.Number(netMassFlowKgPerSecond,
                "kg_s", "MassFlow", reportedQuality,
                inventoryExplanation),
            ["BoundaryResidual"] = ReusableSignalValue.Number(state.Auxiliary, "kg",
                "Mass", reportedQuality, inventoryExplanation)
        });
    }

    /// <summary>
    /// Computes the numeric result of the single-output blocks from named inputs i, persistent
    /// state s and elapsed seconds dt. Missing inputs read as 0 or false through Value and Bool,
    /// Boolean blocks return 1 or 0, and the timer blocks keep their counters in s.Auxiliary and
    /// their flags in s.Boolean. It also builds the explanation text, and throws for a near-zero
    /// Ratio divisor or an unknown type.
    /// </summary>
    private static double EvaluateValue(
        CompiledReusableNode node,
        IReadOnlyDictionary<string, ReusableSignalValue> i,
        ReusableNodeState s,
        double dt,
        DateTime timestamp,
        out string explanation)
    {
        double Value(string name) => i.TryGetValue(name, out var value) ? value.Value : 0;
        bool Bool(string name) => i.TryGetValue(name, out var value) && value.BooleanValue;

        double result;
        switch (node.Definition.Type)
        {
            // Sums every input value, whatever its name.
            case "Sum" : result = i.Values.Sum(value => value.Value); break;
            case "Difference": result = Value("A") - Value("B"); break;
            case "Product": result = Value("A") * Value("B"); break;
            // Divisors smaller than 1e-12 in magnitude throw instead of returning an infinite or
            // huge value.
            case "Ratio": if (Math.Abs(Value("B")) < 1e-12) throw new InvalidOperationException($"{node.DisplayName} cannot divide by zero."); result = Value("A") / Value("B"); break;
            case "Scale": result = Value("A") * P(node, "Scale", 1); break;
            case "Offset": result = Value("A") + P(node, "Offset", 0); break;
            case "Select": result = Bool("Condition") ? Value("A") : Value("B"); break;
            case "LeadLag":
            case "FirstAvailable":
            case "Priority":
                string leadName = node.Definition.Type == "LeadLag" ? "Lead" : "A";
                string lagName = node.Definition.Type == "LeadLag" ? "Lag" : "B";
                // The lead value is used only when its quality is Good; otherwise the lag value,
                // or 0 if it is missing, is passed on whatever its quality.
                result = i.TryGetValue(leadName, out var lead) && lead.Quality == SystemPointQuality.Good ? lead.Value : Value(lagName);
                break;
            case "Minimum": result = Math.Min(Value("A"), Value("B")); break;
            case "Maximum": result = Math.Max(Value("A"), Value("B")); break;
            case "Clamp": result = Math.Clamp(Value("Input"), Value("Minimum"), Value("Maximum")); break;
            case "Deadband": result = Math.Abs(Value("Input")) <= P(node, "Deadband", 0) ? 0 : Value("Input"); break;
            case "AND": result = Bool("A") && Bool("B") ? 1 : 0; break;
            case "OR": result = Bool("A") || Bool("B") ? 1 : 0; break;
            case "NOT": result = Bool("Input") ? 0 : 1; break;
            case "Compare": result = Compare(Value("A"), Value("B"), P(node, "Operator", 0)) ? 1 : 0; break;
            // The state matches when it lies within 0.5 of the expected value, so 2.4 counts as
            // state 2.
            case "StateEquals": result = Math.Abs(Value("State") - P(node, "ExpectedState", 0)) < 0.5 ? 1 : 0; break;
            case "Interlock": result = Bool("Enable") && Bool("Proof") ? 1 : 0; break;
            case "OnDelay":
                // The timer restarts whenever the input is off; with a 5 s delay and 2 s between
                // samples, the counts run 2, 4, 6, and the output turns on at the 6 s sample.
                if (!Bool("Input")) { s.Auxiliary = 0; result = 0; break; }
                s.Auxiliary += dt; result = s.Auxiliary >= Value("Delay") ? 1 : 0; break;
            case "OffDelay":
                // The output holds only after the input has been on since activation or reset.
                if (Bool("Input")) { s.Auxiliary = 0; s.Boolean = true; result = 1; break; }
                // After the input drops, the output stays on until the off time reaches the delay;
                // for example, with a 10 s delay, 4 s off still gives 1 and 12 s off gives 0.
                s.Auxiliary += dt; result = s.Boolean && s.Auxiliary < Value("Delay") ? 1 : 0; break;
            case "Debounce":
                // Any change restarts the timer; the output is 1 only once the input has stayed
                // true for at least Delay seconds.
                if (Bool("Input") != s.Boolean) { s.Boolean = Bool("Input"); s.Auxiliary = 0; }
                else s.Auxiliary += dt;
                result = s.Auxiliary >= Value("Delay") && s.Boolean ? 1 : 0; break;
            case "Hold":
                // Each on-sample reloads the full duration, so the output stays on for Duration
                // seconds after the last on-sample.
                if (Bool("Input")) s.Auxiliary = Value("Duration");
                else s.Auxiliary = Math.Max(0, s.Auxiliary - dt);
                result = s.Auxiliary > 0 ? 1 : 0; break;
            case "Pulse":
                // Only a rising edge loads the duration, and the same sample's dt is subtracted at
                // once; with a 3 s duration and 1 s samples the output is 1, 1, then 0.
                if (Bool("Input") && !s.Boolean) s.Auxiliary = Value("Duration");
                s.Boolean = Bool("Input"); s.Auxiliary = Math.Max(0, s.Auxiliary - dt);
                result = s.Auxiliary > 0 ? 1 : 0; break;
            case "RateLimit":
            case "Ramp":
                double target = Value(node.Definition.Type == "Ramp" ? "Target" : "Input");
                double rate = Math.Max(0, Value("Rate"));
                // Starts from the reset value; since the first call has dt = 0, the first output
                // equals the reset value, after which each call moves at most Rate × dt toward the
                // target.
                if (!s.Initialized) { s.Value = node.ResetValue; s.Initialized = true; }
                s.Value += Math.Clamp(target - s.Value, -rate * dt, rate * dt);
                result = s.Value;
                break;
            case "Lag":
            case "ThermalMass":
            case "SensorResponse":
                double lagTarget = Value(node.Definition.Type == "ThermalMass" ? "Target" : "Input");
                double timeConstant = Math.Max(0, Value("TimeConstant"));
                // A positive InitializeAtReset starts from the reset value; otherwise a zero reset
                // value means start at the current target, so no startup transient appears.
                if (!s.Initialized) { s.Value = P(node, "InitializeAtReset", 0) > 0 ? node.ResetValue : node.ResetValue == 0 ? lagTarget : node.ResetValue; s.Initialized = true; }
                // Exact first-order step: with a 10 s time constant and 10 s elapsed, alpha = 1 −
                // e⁻¹ ≈ 0.632; a nonpositive time constant follows the target at once.
                double alpha = timeConstant <= 0 ? 1 : 1 - Math.Exp(-dt / timeConstant);
                s.Value += (lagTarget - s.Value) * alpha;
                result = s.Value;
                break;
            case "Latch":
                // Reset wins over Set when both are true.
                if (Bool("Reset")) s.Boolean = false;
                else if (Bool("Set")) s.Boolean = true;
                result = s.Boolean ? 1 : 0;
                break;
            case "Memory":
                // Returns the value stored on the previous call, or the reset value on the first
                // call, then stores the current input, giving a one-call delay.
                result = s.Initialized ? s.Value : node.ResetValue;
                s.Value = Value("Input"); s.Initialized = true;
                break;
            case "DelayMemory":
                result = s.Initialized ? s.Value : node.ResetValue;
                s.Value = Value("Input"); s.Initialized = true;
                break;
            case "StateSelector":
                // States within 0.5 of zero select A, and all others select B.
                result = Math.Abs(Value("State")) < 0.5 ? Value("A") : Value("B");
                break;
            case "EquipmentContribution":
                result = Bool("Online") ? P(node, "RatedCapacityKw", 0) * Value("Demand") / 100 : 0;
                break;
            case "CoolingContribution":
                // Counts capacity only when OnlineState lies within 0.5 of the node's OnlineState
                // parameter.
                result = Math.Abs(Value("OnlineState") - P(node, "OnlineState", 6)) < 0.5 ? P(node, "RatedCapacityKw", 0) * Value("Demand") / 100 : 0;
                break;
            case "WaterLoop":
                // Temperature falls by cooling over flow × heat capacity; flows of 1e-9 or less
                // return the entering temperature instead of dividing.
                result = Value("Flow") <= 1e-9 ? Value("EnteringTemperature") : Value("EnteringTemperature") - Value("Cooling") / (Value("Flow") * P(node, "HeatCapacity", 4.186));
                break;
            case "AggregateCapacity": result = Value("A") + Value("B"); break;
            case "CapacitySum": result = i.Values.Sum(value => value.Value); break;
            // The refrigeration-effect divisor is floored at 1e-9 so a zero or negative parameter
            // cannot divide by zero or flip the sign.
            case "RefrigerantMassFlow": result = Value("Capacity") / Math.Max(P(node, "SpecificRefrigerationEffectKjPerKg", 200), 1e-9); break;
            // Linear level target around a nominal level; with the defaults, 8 kg/s at design and
            // a fully open valve give 50 + 35 − 35 = 50 %. The design-flow divisors in these
            // correlations are floored at 1e-9.
            case "FlashTankLevelTarget": result = P(node, "NominalLevelPercent", 50) + Value("MassFlow") / Math.Max(P(node, "DesignMassFlowKgPerSecond", 8), 1e-9) * P(node, "MassFlowGainPercent", 35) - Value("ValvePosition") / 100 * P(node, "ValveGainPercent", 35); break;
            case "ValveMassFlow": result = Math.Clamp(Value("ValvePosition"), 0, 100) / 100 * Math.Max(P(node, "DesignMassFlowKgPerSecond", 8), 0); break;
            case "VesselLevelTarget": result = P(node, "NominalLevelPercent", 50) + Value("MassFlowIn") / Math.Max(P(node, "DesignMassFlowKgPerSecond", 8), 1e-9) * P(node, "InletMassFlowGainPercent", 35) - Value("MassFlowOut") / Math.Max(P(node, "DesignMassFlowKgPerSecond", 8), 1e-9) * P(node, "OutletMassFlowGainPercent", 35); break;
            case "EvaporatorLevelTarget": result = P(node, "NominalLevelPercent", 50) + Value("ValvePosition") / 100 * P(node, "ValveGainPercent", 35) - Value("MassFlow") / Math.Max(P(node, "DesignMassFlowKgPerSecond", 4), 1e-9) * P(node, "MassFlowGainPercent", 35); break;
            // The pressure estimate is floored at 0 psig; flow raises it and valve opening
            // relieves it.
            case "InterstagePressure": result = Math.Max(0, P(node, "BasePressurePsig", 45) + Value("MassFlow") / Math.Max(P(node, "DesignMassFlowKgPerSecond", 8), 1e-9) * P(node, "MassFlowPressureGainPsig", 35) - Value("ValvePosition") / 100 * P(node, "ValvePressureReliefPsig", 25)); break;
            case "RefrigerantSaturationTemperature": result = P(node, "TemperatureOffsetC", -12) + Value("Pressure") * P(node, "TemperaturePerPsigC", 0.35); break;
            // Superheat above saturation is floored at 0, so the result never falls below the
            // saturation temperature.
            case "InterstageTemperature": result = Value("SaturationTemperature") + Math.Max(0, P(node, "BaseSuperheatKelvin", 14) + Value("MassFlow") / Math.Max(P(node, "DesignMassFlowKgPerSecond", 8), 1e-9) * P(node, "MassFlowSuperheatGainKelvin", 8) - Value("ValvePosition") / 100 * P(node, "ValveCoolingGainKelvin", 16)); break;
            case "Superheat": result = Math.Max(0, Value("Temperature") - Value("SaturationTemperature")); break;
            case "RangeToPercent":
                double min = P(node, "Minimum", 0), max = P(node, "Maximum", 100);
                // Maps the input onto 0–100 % of the range and clamps; for example, input 50 over
                // 0–200 gives 25 %. A range narrower than 1e-9 returns 0.
                result = Math.Abs(max - min) < 1e-9 ? 0 : Math.Clamp((Value("Input") - min) / (max - min) * 100, 0, 100);
                break;
            case "PumpFlowAvailability": result = Bool("Command") && Bool("Proof") ? 1 : 0; break;
            case "TowerBypassMixing":
                result = WaterCooledHeatRejectionEngineering.CalculateTowerFlowFractionPercent(
                    Value("ValvePosition"), P(node, "FlowCoefficient", 1));
                break;
            case "CoolingTowerHeatRejection":
                result = WaterCooledHeatRejectionEngineering.CalculateHeatRejectionKw(
                    Value("Demand"), P(node, "RatedHeatRejectionKw", 0),
                    Value("Speed"), Value("TowerFlowFraction"));
                break;
            case "CoolingTowerSupplyTemperature":
                result = WaterCooledHeatRejectionEngineering.CalculateTowerSupplyTemperatureCelsius(
                    Value("WetBulbTemperature"), P(node, "DesignApproachKelvin", 5.5),
                    Value("Demand"), Value("HeatRejection"), Value("Flow"),
                    P(node, "WaterHeatCapacityKjPerKgK", 4.186),
                    P(node, "MinimumSupplyTemperatureCelsius", 4),
                    P(node, "MaximumSupplyTemperatureCelsius", 50));
                break;
            case "CondenserWaterLeavingTemperature":
                result = WaterCooledHeatRejectionEngineering.CalculateCondenserLeavingTemperatureCelsius(
                    Value("EnteringTemperature"), Value("Demand"), Value("Flow"),
                    P(node, "WaterHeatCapacityKjPerKgK", 4.186),
                    P(node, "MaximumTemperatureCelsius", 50));
                break;
            case "PressureRatioRelief":
                result = WaterCooledHeatRejectionEngineering.CalculatePressureRatioAfterRelief(
                    Value("PressureRatio"), Value("ValvePosition"),
                    P(node, "MaximumReliefPercent", 20), P(node, "ValveCapacityCoefficient", 1));
                break;
            case "Fallback":
                // Primary is used only while its quality is Good; otherwise the Fallback value, or
                // 0 if missing, is used.
                result = i.TryGetValue("Primary", out var primary) && primary.Quality == SystemPointQuality.Good ? primary.Value : Value("Fallback");
                break;
            case "HoldLastGood":
                // Only Good input updates the held value; before the first good sample the reset
                // value is returned.
                if (i.TryGetValue("Input", out var held) && held.Quality == SystemPointQuality.Good) { s.Value = held.Value; s.Initialized = true; }
                result = s.Initialized ? s.Value : node.ResetValue;
                break;
            // Indexing Input directly requires that input to exist; without Enable or with
            // non-Good input, the reset value is output.
            case "QualityGate": result = Bool("Enable") && i["Input"].Quality == SystemPointQuality.Good ? Value("Input") : node.ResetValue; break;
            case "Formula":
                // The compiled expression receives every input value keyed by name,
                // case-insensitively, with qualities dropped.
                result = node.CompiledExpression!.Evaluate(i.ToDictionary(item => item.Key, item => item.Value.Value, StringComparer.OrdinalIgnoreCase));
                break;
            default: throw new InvalidOperationException($"Reusable block '{node.Definition.Type}' has no evaluator.");
        }

        // On-delay and off-delay explanations call a result of 0 OPEN and 1 CLOSED, with elapsed
        // time capped at the delay; other types fill the definition's template with the value
        // formatted in invariant culture.
        explanation = node.Definition.Type switch
        {
            "OnDelay" when !Bool("Input") => $"{node.DisplayName}: input is OFF; timer reset to 0 of {Value("Delay"):0.0} s and output is OPEN.",
            "OnDelay" => $"{node.DisplayName}: input is ON; {Math.Min(s.Auxiliary, Value("Delay")):0.0} of {Value("Delay"):0.0} s elapsed; output is {(result == 0 ? "OPEN" : "CLOSED")}.",
            "OffDelay" => $"{node.DisplayName}: off-delay progress {Math.Min(s.Auxiliary, Value("Delay")):0.0} of {Value("Delay"):0.0} s; output is {(result == 0 ? "OPEN" : "CLOSED")}.",
            "SensorResponse" or "ThermalMass" or "Lag" => $"{node.DisplayName}: dynamic value {result:0.###} {UnitSymbol(node.UnitId)} approaches its target using deterministic simulation time.",
            _ => $"{node.DisplayName}: {node.Definition.ExplanationTemplate} → {result.ToString("0.###", CultureInfo.InvariantCulture)} {UnitSymbol(node.UnitId)}".TrimEnd()
        };
        return result;
    }

    /// <summary>
    /// Returns the named parameter if present, otherwise the given fallback, so optional parameters
    /// never cause a lookup failure.
    /// </summary>
    private static double P(CompiledReusableNode node, string name, double fallback) =>
        node.Parameters.TryGetValue(name, out var value) ? value : fallback;

    /// <summary>
    /// Operator code, truncated to int: 1 ≥, 2 &lt;, 3 ≤, 4 equal within 1e-9, 5 not equal within
    /// 1e-9; 0 and every other code mean &gt;.
    /// </summary>
    private static bool Compare(double a, double b, double op) => (int)op switch
    {
        1 => a >= b, 2 => a < b, 3 => a <= b, 4 => Math.Abs(a - b) < 1e-9, 5 => Math.Abs(a - b) >= 1e-9, _ => a > b
    };

    /// <summary>
    /// Unknown unit identifiers map to an empty symbol, and the explanation's TrimEnd then removes
    /// the trailing space.
    /// </summary>
    private static string UnitSymbol(string id) => id switch
    {
        "degC" => "°C", "deltaK" => "K", "psig" => "PSIG",
        "kW" => "kW", "percent" => "%", "s" => "s", "kg_s" => "kg/s", "kg" => "kg",
        _ => string.Empty
    };

    /// <summary>
    /// Returns the most severe quality by rank: ConfigurationError, then Invalid, Disabled and
    /// Stale; Good and any quality not listed share the lowest rank. For example, Stale and Invalid
    /// give Invalid.
    /// </summary>
    internal static SystemPointQuality WorstQuality(IEnumerable<SystemPointQuality> values)
    {
        static int Rank(SystemPointQuality quality) => quality switch
        {
            SystemPointQuality.ConfigurationError => 5, SystemPointQuality.Invalid => 4,
            SystemPointQuality.Disabled => 3, SystemPointQuality.Stale => 2, _ => 1
        };
        // An empty sequence yields Good; with equal ranks, the stable ordering returns the first
        // such quality in the sequence.
        return values.DefaultIfEmpty(SystemPointQuality.Good).OrderByDescending(Rank).First();
    }
}
