/*
 * Models chilled-water plant physics: a sensible load capped by what the loop flow can deliver,
 * pump and branch flows for a series or parallel valve hydraulic plan, and a cooling-tower basin
 * temperature solved by bisection. The methods share no state. Each returns its values with an
 * energy residual or derived pressures, and throws InvalidOperationException when a result leaves
 * the finite range.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// A completed tower measurement with its energy balance.
/// </summary>
public sealed record AssemblyTowerSample(
    string OwnerMachineId,
    int TowerNumber,
    double BasinCelsius,
    double ReturnCelsius,
    double FlowKgPerSecond,
    double RejectedKw,
    double StorageKw,
    double EnergyResidualKw,
    double FanPercent,
    double BypassPercent,
    SystemPointQuality Quality);

internal static class AssemblyWaterPhysics
{
    internal static AssemblyLoadBalance SensibleLoad(double requestedKw, double heatToWaterKw, double flow, double cp, double mass, double returnCelsius, double sourceCelsius, double seconds)
    {
        var heat = -heatToWaterKw;
        // Flow heat capacity is reduced by the loop's turnover over the step; e.g. flow 2, cp 4.2,
        // mass 20, seconds 10 gives 8.4 / (1 + 1) = 4.2.
        var conductance = flow * cp / (1 + flow * seconds / mass);
        // With no flow nothing can be delivered, and the clamp keeps the available load from going
        // negative.
        var available = flow > 0d ? Math.Max(0, heat + conductance * (sourceCelsius - returnCelsius)) : 0;
        var actual = Math.Min(requestedKw, available);
        var e = (actual - heat) * seconds;
        var exit = returnCelsius + e / (mass * cp);
        // Exit temperature is derived from e, so the residual only holds the rounding error of
        // that round trip.
        var residual = (exit - returnCelsius) * mass * cp - e;
        if (!double.IsFinite(exit) || !double.IsFinite(residual)) throw new InvalidOperationException("The assembly chilled-water load balance exceeded its finite range.");
        return new AssemblyLoadBalance(requestedKw, actual, heat, sourceCelsius, flow, exit, residual);
    }

    internal static AssemblyPressureSample Pressure(string loop, string arrangement, AssemblyHydraulicPlan plan, double speed, IReadOnlyDictionary<string, double> openings, SystemPointQuality quality)
    {
        // Resistance grows with the inverse square of the opening (half open is four times), and a
        // closed valve becomes infinite.
        var flowResistance = plan.Branches.ToDictionary(b => b.MachineId, b => openings[b.MachineId] > 0 ? b.Resistance / Math.Pow(openings[b.MachineId], 2) : double.PositiveInfinity);
        var parallel = arrangement == "Parallel";
        var conductance = flowResistance.Values.Sum(r => double.IsFinite(r) ? 1 / Math.Sqrt(r) : 0);
        // Parallel branches combine through summed 1/sqrt(R); two branches of 4 give 0.5 + 0.5 =
        // 1, so the total is 1. In series, one closed branch makes the total infinite and the flow
        // zero.
        var totalResistance = parallel ? (conductance > 0 ? 1 / (conductance * conductance) : double.PositiveInfinity) : flowResistance.Values.Sum();
        // Flow balances shutoff pressure, scaled by speed squared, against all quadratic
        // resistances; bad quality forces zero flow.
        var q = double.IsFinite(totalResistance) && quality == SystemPointQuality.Good
            ? Math.Sqrt(plan.ShutoffPressureKpa * speed * speed / (totalResistance + plan.CommonResistance + plan.PumpCurveResistance))
            : 0;
        var common = q > 0 ? totalResistance * q * q : 0;
        var pump = quality == SystemPointQuality.Good ? Math.Max(0, plan.ShutoffPressureKpa * speed * speed - plan.PumpCurveResistance * q * q) : 0;
        // A parallel branch takes a share proportional to 1/sqrt(R); in the two-branch example
        // each gets q/2.
        var branches = flowResistance.ToDictionary(p => p.Key, p => q == 0 ? 0 : parallel ? q / (Math.Sqrt(p.Value) * conductance) : q);
        if (!double.IsFinite(q) || !double.IsFinite(common) || !double.IsFinite(pump) || branches.Values.Any(v => !double.IsFinite(v))) throw new InvalidOperationException("Hydraulic calculation exceeded its finite range. Review the pump and resistance values.");
        return new AssemblyPressureSample(loop, q, common, pump, q > 0 ? pump - common - plan.CommonResistance * q * q : 0, branches, quality);
    }

    internal static (double Basin, double Rejection, double Stored, double Residual) Basin(double old, double heat, double flow, double cp, double mass, double seconds, double target, double conductance, double maximum, double fan, double bypass)
    {
        double Rejection(double t)
        {
            if (flow <= 0 || fan <= 0 || bypass >= 1) return 0;
            var inlet = t + heat / (flow * cp);
            var wet = flow * (1 - bypass);
            var effectiveness = 1 - Math.Exp(-conductance * fan / (wet * cp));
            return Math.Min(maximum * fan, wet * cp * effectiveness * Math.Max(0, inlet - target));
        }
        var capacity = mass * cp / seconds;
        if (capacity <= 0 || !double.IsFinite(capacity) || !double.IsFinite(heat)) throw new InvalidOperationException("Invalid basin energy calculation.");
        // The lower bound assumes fan-capped full rejection and the upper bound assumes none, so
        // the root lies between them.
        var low = old + (heat - maximum * fan) / capacity;
        var high = old + heat / capacity;
        for (var i = 0; i < 70; i++)
        {
            var t = (low + high) / 2;
            // Stored plus rejected heat rises with t, so 70 halvings narrow the bracket to where
            // it matches the incoming heat.
            if (capacity * (t - old) + Rejection(t) > heat) high = t; else low = t;
        }
        var basin = (low + high) / 2;
        var reject = Rejection(basin);
        var stored = capacity * (basin - old);
        if (!double.IsFinite(basin) || !double.IsFinite(reject) || !double.IsFinite(stored)) throw new InvalidOperationException("Basin balance exceeded its finite range.");
        // The residual is the heat that the rejection and the storage leave unexplained.
        return (basin, reject, stored, heat - reject - stored);
    }
}
