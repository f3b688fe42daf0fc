/*
 * Defines four preset process scenarios, each an immutable record of display labels and units, a
 * delayed first-order model (start value, baseline, actuator and load gains, time constant,
 * delay), setpoint and load ranges with step sizes, starting PID tunings with a filter value, a
 * run length and explanatory text. In every preset the default Target lies inside
 * TargetMin..TargetMax and the default Load inside LoadMin..LoadMax. Direction depends only on the
 * sign of Gain, so the chilled-water preset (Gain -0.12) gives -1 and the other three give +1.
 * Each Model text states an equilibrium that matches Baseline + Gain × output + LoadGain × load.
 * For the heating coil that is 12 + 0.25 × valve − 0.5 × demand, and for chilled water LoadGain
 * 2/30 is the stated 1/15 per kW. Only the chilled-water preset starts away from its baseline, at
 * Initial 14 against Baseline 12.
 */
namespace PidLab.Core;

/// <summary>
/// A conservative local HVAC process model. It is not a compressor, staging,
/// weather or duct-network model: delayed first orders make disturbances and
/// tuning settlement visible while keeping operator sign conventions explicit.
/// </summary>
public sealed record HvacScenario(
    string Name,
    string Unit, string LoadUnit, string Actuator,
    string LoadName, double Initial, double Baseline, double Gain,
    double LoadGain, double Tau, double Delay, double Target,
    double TargetMin, double TargetMax, double TargetStep,
    double Load, double LoadMin, double LoadMax, double LoadStep,
    double Kp, double Ki, double Kd, double Filter,
    double Duration,
    string Recommendation,
    string Explanation,
    string Model)
{
    /// <summary>
    /// +1 for actuator outputs that raise the measurement; -1 for lowering
    /// actuators such as cooling, chilled water, or airflow.
    /// </summary>
    public int Direction => Gain < 0 ? -1 : 1;

    /// <summary>
    /// Returns just the scenario name, so anything that shows the record through ToString displays
    /// that name rather than the record's default listing of every member.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Preset HVAC scenarios.
    /// </summary>
    public static IReadOnlyList<HvacScenario> All { get; } = new[]
    {
        new HvacScenario(
        "Chilled-water leaving temperature", "°C", "kW", "Cooling capacity", "Heat load",
        Initial: 14, Baseline: 12, Gain: -0.12, LoadGain: 2d/30, Tau: 30, Delay: 3,
        Target: 7, TargetMin: 4, TargetMax: 12, TargetStep: 1,
        Load: 30, LoadMin: 0, LoadMax: 90, LoadStep: 15,
        Kp: 18, Ki: 0.6, Kd: 18, Filter: 1, Duration: 750,
        Recommendation: "Start with PI",
        Explanation:
            "More cooling lowers water temperature. P alone leaves warm offset; I builds the sustained cooling command. Try D with sensor noise to see why PI is a useful starting point here.",
        Model:
            "180 kW cooling at 100%; water heat-capacity flow 15 kW/K. Equilibrium = 12 + heat load/15 − 0.12 × output. Fixed flow and inlet reference; no compressor staging."),

        new HvacScenario(
        "Duct static pressure / supply fan", "Pa", "Pa", "Fan speed", "Demand pressure loss",
        Initial: 0, Baseline: 0, Gain: 6, LoadGain: -1, Tau: 3, Delay: .3,
        Target: 250, TargetMin: 100, TargetMax: 400, TargetStep: 50,
        Load: 30, LoadMin: 0, LoadMax: 120, LoadStep: 30,
        Kp: .35, Ki: .12, Kd: .12, Filter: .3, Duration: 150,
        Recommendation: "Start with PI",
        Explanation:
            "More fan speed raises pressure. Increasing demand loss pulls pressure down; I restores the target. A noisy pressure sensor makes derivative action move the fan command more.",
        Model:
            "Local linear approximation: equilibrium = 6 × fan command − demand loss, in Pa. Time constant 3 s; delay 0.3 s. Does not model the full fan curve or duct network."),

        new HvacScenario(
        "Supply-air heating coil", "°C", "kW", "Heating valve", "Heating demand",
        Initial: 12, Baseline: 12, Gain: .25, LoadGain: -.5, Tau: 20, Delay: 3,
        Target: 22, TargetMin: 16, TargetMax: 30, TargetStep: 2,
        Load: 6, LoadMin: 0, LoadMax: 16, LoadStep: 4,
        Kp: 8, Ki: .4, Kd: 16, Filter: 1, Duration: 600,
        Recommendation: "PI baseline · evaluate filtered PID",
        Explanation:
            "More valve opening warms the air. Start with PI; compare filtered PID for damping during load changes. Keep D only if the measured response improves without excessive valve motion.",
        Model:
            "50 kW heating at 100%; air heat-capacity flow 2 kW/K. Equilibrium = 12 + 0.25 × valve − demand/2. Linear valve and coil, fixed airflow; no valve travel limits."),

        new HvacScenario(
        "Room heating / comfort band", "°C", "kW", "Heating command", "Room heat loss",
        Initial: 18, Baseline: 18, Gain: .12, LoadGain: -.8, Tau: 90, Delay: 5,
        Target: 22, TargetMin: 19, TargetMax: 25, TargetStep: 1,
        Load: 2, LoadMin: 0, LoadMax: 6, LoadStep: 1,
        Kp: 30, Ki: .33, Kd: 90, Filter: 3, Duration: 1800,
        Recommendation: "P for a loose band · PI for exact tracking",
        Explanation:
            "P is simple when a comfort band permits offset. This zero-bias P example stays below target while heating is needed. Choose PI when that offset is unacceptable; D often adds little to a slow room loop.",
        Model:
            "15 kW heating at 100%; heat-loss conductance 1.25 kW/K. Equilibrium = 18 + 0.12 × output − 0.8 × heat loss. Lumped room model; no weather or occupancy schedule beyond the load steps.")
    };
}
