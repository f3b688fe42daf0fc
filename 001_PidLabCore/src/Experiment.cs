/*
 * Runs a fixed-step simulation of three control loops side by side on copies of one plant. All
 * three share the same setpoint, load, gains and noise, and every tick is recorded as a sample.
 * Loop 0 runs with its integral and derivative gains forced to zero, loop 1 with only its
 * derivative gain zeroed, and loop 2 with all three gains. Each tick, either the built-in
 * controller or the Kiltech controller drives each plant. Reset or SelectScenario restarts a run,
 * and StartGuided adds four scripted setpoint and load steps. Samples can be exported as CSV, and
 * a separate mapping turns gains into logarithmic slider positions.
 */
namespace PidLab.Core;

public sealed record ExperimentSample(double Time, double Setpoint, double Load, double Kp, double Ki, double Kd,
 double Filter, double Tau, double Noise, bool AntiWindup, LoopSample[] Loops, ControllerAlgorithm Algorithm = ControllerAlgorithm.Parallel,
 double ControllerSeconds = 0.05, double InputMultiplier = 1.0);
public sealed record ExperimentEvent(double Time, string Label);

public sealed class Experiment
{
    /// <summary>
    /// Each Step advances 0.05 s, and an unguided run stops at 1800 s, which is 36000 ticks.
    /// </summary>
    public const double Dt = 0.05, Limit = 1800;
    /// <summary>
    /// A controllerTicks value of 20 makes the default Kiltech interval 20 × 0.05 = 1 s, which
    /// matches the default seconds of SetAlgorithm.
    /// </summary>
    private int ticks, nextEvent, controllerTicks = 20;
    public HvacScenario Scenario { get; private set; } = HvacScenario.All[0]; public bool AntiWindup { get; set; } = true;
    public ControllerAlgorithm Algorithm { get; private set; } = ControllerAlgorithm.Parallel;
    public double KiltechSeconds => controllerTicks * Dt;
    public double KiltechMultiplier { get; private set; } = 1.0;
    public void SetAlgorithm(ControllerAlgorithm algorithm, double seconds = 1.0, double multiplier = 1.0)
    {
        // The interval must be a whole number of ticks between 0.05 and 60 s, so 0.5 s gives 10
        // ticks, while 0.07 s gives 1.4 ticks and is rejected.
        if (!Enum.IsDefined(algorithm) || !double.IsFinite(seconds) || seconds < Dt || seconds > 60 || Math.Abs(seconds / Dt - Math.Round(seconds / Dt)) > 1e-8
            || !double.IsFinite(multiplier) || multiplier <= 0) throw new ArgumentOutOfRangeException(nameof(seconds));
        // The conversion result is discarded, but the call runs before any field is assigned, so
        // if it throws, the current algorithm and interval stay as they were.
        KiltechPidConversion.Convert(Kp, Ki, Kd, seconds, multiplier, Scenario.Direction);
        // The closing Reset clears recorded samples, so one run never mixes algorithms or
        // intervals.
        Algorithm = algorithm; controllerTicks = (int)Math.Round(seconds / Dt); KiltechMultiplier = multiplier; Reset();
    }
    public double Time => ticks * Dt; public double Setpoint { get; set; } public double Load { get; set; } public double Kp { get; set; }
    public double Ki { get; set; } public double Kd { get; set; } public double Filter { get; set; } public double Tau { get; set; } public double Noise { get; set; }
    readonly PidController[] controllers = Enumerable.Range(0, 3).Select(_ => new PidController()).ToArray();
    readonly KiltechPidController[] kiltechControllers = Enumerable.Range(0, 3).Select(_ => new KiltechPidController()).ToArray();
    readonly Plant[] plants = Enumerable.Range(0, 3).Select(_ => new Plant()).ToArray();
    readonly double[] iae = new double[3], saturation = new double[3], travel = new double[3], previous = new double[3];
    public List<ExperimentSample> Samples { get; } = [];
    public List<ExperimentEvent> Events { get; } = [];
    public bool Guided { get; private set; }
    public bool Finished => Time >= (Guided ? Scenario.Duration : Limit);
    /// <summary>
    /// The fixed seed makes the noise repeatable, and Reset reseeds it so each run replays the same
    /// noise sequence.
    /// </summary>
    Random random = new(7);

    public Experiment() => SelectScenario(HvacScenario.All[0]);

    public void SelectScenario(HvacScenario scenario)
    {
        Scenario = scenario;
        Setpoint = scenario.Target;
        Load = scenario.Load;
        Kp = scenario.Kp;
        Ki = scenario.Ki;
        Kd = scenario.Kd;
        Filter = scenario.Filter;
        Tau = scenario.Tau;
        Noise = 0;
        AntiWindup = true;
        Reset();
    }

    /// <summary>
    /// Restarts the run without touching setpoint, load or gains. It clears controller state and
    /// running totals and reapplies the scenario's plant gain, delay and initial value to all three
    /// plants.
    /// </summary>
    public void Reset(bool guided = false)
    {
        ticks = nextEvent = 0;
        Guided = guided;
        random = new Random(7);
        Samples.Clear();
        Events.Clear();
        Array.Clear(iae);
        Array.Clear(saturation);
        Array.Clear(travel);
        Array.Clear(previous);
        for (var i = 0; i < 3; i++)
        {
            controllers[i].Reset();
            kiltechControllers[i].Reset();
            plants[i].Gain = Scenario.Gain;
            plants[i].Delay = Scenario.Delay;
            plants[i].Reset(Scenario.Initial);
        }
    }

    /// <summary>
    /// SelectScenario restores the scenario's original setpoint, load and gains. Reset(true) then
    /// sets Guided, which the inner Reset had cleared.
    /// </summary>
    public void StartGuided()
    {
        SelectScenario(Scenario);
        Reset(true);
        Events.Add(new(0, "Start"));
    }

    public void Mark(string label) => Events.Add(new(Time, label));
    public ExperimentSample? Step()
    {
        // Returns null once the run has finished, so callers can step until null.
        if (Finished) return null;
        // Each of the four scripted changes fires once, at successive fifths of the duration. For
        // a 600 s scenario that is 120, 240, 360 and 480 s. The 1e-8 absorbs rounding in ticks ×
        // Dt.
        if (Guided && nextEvent < 4 && Time + 1e-8 >= (nextEvent + 1) * Scenario.Duration / 5)
            switch (nextEvent++)
            {
                case 0: Setpoint = Scenario.Target + Scenario.TargetStep; Mark("SP ↑"); break;
                case 1: Setpoint = Scenario.Target - Scenario.TargetStep; Mark("SP ↓"); break;
                case 2: Load = Scenario.Load + Scenario.LoadStep; Mark("Load ↑"); break;
                case 3: Load = Scenario.Load - Scenario.LoadStep; Mark("Load ↓"); break;
            }
        // One noise value in [-Noise, Noise) is drawn per tick and added to all three loops, so
        // they see identical measurement noise.
        var noise = Noise * (2 * random.NextDouble() - 1);
        var loops = new LoopSample[3];
        for (var i = 0; i < 3; i++)
        {
            var plant = plants[i];
            // Tau is copied into each plant on every tick, so an edit takes effect mid-run.
            plant.Tau = Tau;
            var actual = plant.Value;
            var measured = actual + noise;
            ILoopController controller;
            double output;
            if (Algorithm == ControllerAlgorithm.Kiltech)
            {
                var kiltech = kiltechControllers[i];
                // The Kiltech controller is recomputed only every controllerTicks ticks, starting
                // at tick 0. Between updates its previous output is reused, while the plant still
                // steps every Dt.
                if (ticks % controllerTicks == 0)
                {
                    kiltech.Points = KiltechPidConversion.Convert(Kp, i == 0 ? 0 : Ki, i == 2 ? Kd : 0, KiltechSeconds, KiltechMultiplier, Scenario.Direction);
                    kiltech.Update(Setpoint, measured, KiltechSeconds);
                }
                controller = kiltech;
            }
            else
            {
                var pid = controllers[i];
                pid.Kp = Kp; pid.Ki = i == 0 ? 0 : Ki; pid.Kd = i == 2 ? Kd : 0; pid.FilterSeconds = Filter; pid.AntiWindup = AntiWindup; pid.Direction = Scenario.Direction;
                pid.Update(Setpoint, measured, Dt);
                controller = pid;
            }
            output = controller.Output;
            // IAE integrates the error against the true plant value, not the noisy measurement.
            iae[i] += Math.Abs(Setpoint - actual) * Dt;
            // Saturation time grows by Dt on every tick where clamping changed the output.
            if (Math.Abs(controller.Unclamped - output) > 1e-8) saturation[i] += Dt;
            // After Reset, previous starts at 0, so the first tick adds the whole initial output
            // to travel.
            travel[i] += Math.Abs(output - previous[i]);
            previous[i] = output;
            loops[i] = new(actual, measured, output, controller.P, controller.I, controller.D, iae[i], saturation[i], travel[i], controller.Offset);
            // Load enters the plant as a disturbance equal to Baseline + LoadGain × Load.
            plant.Step(output, Scenario.Baseline + Scenario.LoadGain * Load, Dt);
        }
        var usesKiltech = Algorithm == ControllerAlgorithm.Kiltech;
        // For Kiltech, filter and anti-windup are recorded as 0 and false, and the controller
        // interval and multiplier are recorded instead of Dt and 1.
        var sample = new ExperimentSample(Time, Setpoint, Load, Kp, Ki, Kd, usesKiltech ? 0 : Filter, Tau, Noise, !usesKiltech && AntiWindup, loops,
         Algorithm, usesKiltech ? KiltechSeconds : Dt, usesKiltech ? KiltechMultiplier : 1);
        Samples.Add(sample);
        // Time is read before ticks increments, so the first sample is at 0 s.
        ticks++;
        return sample;
    }
    /// <summary>
    /// Yields a header and then three rows per sample, one per loop, with values converted through
    /// the display context (English and metric by default). Rows are read lazily from Samples, so
    /// Step must not be called while the lines are being enumerated.
    /// </summary>
    public IEnumerable<string> CsvLines(DisplayContext? context = null)
    {
        var c = context ?? new("en", UnitSystem.Metric);
        var model = Scenario;
        yield return "scenario,pv_unit,load_unit,mode,time_s,setpoint,pv_true,pv_measured,output_pct,p_pct,i_pct,d_pct,load,kp,ki,kd,filter_s,tau_s,noise_amplitude,antiwindup,iae_unit_s,saturation_s,output_travel_pct,direction,plant_gain,load_gain,baseline,delay_s,algorithm,controller_interval_s,input_multiplier,offset_pct,kiltech_pband,kiltech_integral,kiltech_derivative";
        foreach (var s in Samples)
        for (var i = 0; i < 3; i++)
        {
            var loop = s.Loops[i];
            // Ki and Kd are zeroed per loop in the same way that Step zeroes them.
            double[] values = [s.Time, c.Value(model, s.Setpoint), c.Value(model, loop.Value), c.Value(model, loop.Measured), loop.Output, loop.P, loop.I, loop.D, c.Load(model, s.Load), c.Gain(model, s.Kp), i == 0 ? 0 : c.Gain(model, s.Ki), i == 2 ? c.Gain(model, s.Kd) : 0, s.Filter, s.Tau, c.Delta(model, s.Noise), s.AntiWindup ? 1 : 0, c.Delta(model, loop.Iae), loop.SaturationSeconds, loop.Travel, model.Direction, c.Delta(model, model.Gain), c.Delta(model, model.LoadGain) / c.LoadScale(model), c.Value(model, model.Baseline), model.Delay];
            // Kiltech settings are derived from the display-unit gains. For other algorithms this
            // stays null, and the last three columns are written empty.
            var kiltech = s.Algorithm == ControllerAlgorithm.Kiltech
                ? KiltechPidConversion.Convert(c.Gain(model, s.Kp), i == 0 ? 0 : c.Gain(model, s.Ki), i == 2 ? c.Gain(model, s.Kd) : 0, s.ControllerSeconds, s.InputMultiplier, model.Direction) : null;
            // G17 with the invariant culture writes round-trippable numbers with a dot decimal
            // separator, so commas stay free to act as delimiters.
            yield return string.Join(",", new[] { Quote(Scenario.Name), Quote(c.Unit(model)), Quote(c.LoadUnit(model)), ((ControlMode)i).ToString() }.Concat(values.Select(v => v.ToString("G17", System.Globalization.CultureInfo.InvariantCulture))).Concat(new[] {
             s.Algorithm.ToString(), FormatValue(s.ControllerSeconds), FormatValue(s.InputMultiplier), FormatValue(loop.Offset),
             FormatValue(kiltech?.PBand), FormatValue(kiltech?.IntegralGain), FormatValue(kiltech?.DerivativeGain) }));
        }
    }
    /// <summary>
    /// Wraps the text in quotes and doubles any embedded quote, so a"b becomes "a""b".
    /// </summary>
    internal static string Quote(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    internal static string FormatValue(double? value) => value?.ToString("G17", System.Globalization.CultureInfo.InvariantCulture) ?? "";
}

/// <summary>
/// Maps gains to slider positions in [0, 1] on a log scale, with Position = ln(1 + 10000·g/max) /
/// ln(10001), and Gain as its inverse. A gain of 1% of the maximum sits near position 0.5, since
/// ln(101)/ln(10001) ≈ 0.501.
/// </summary>
public static class GainSliderMapping
{
    const double Span = 10_000;
    /// <summary>
    /// The endpoints return exactly 0 and 1 instead of values that floating-point rounding could
    /// shift.
    /// </summary>
    public static double Position(double gain, double maximum) { Validate(gain, maximum); return gain == 0 ? 0 : gain == maximum ? 1 : Math.Log(1 + Span * (gain / maximum)) / Math.Log(Span + 1); }
    /// <summary>
    /// Validate(position, 1) confines the position to [0, 1]. At mid-slider, 10001^0.5 ≈ 100 gives
    /// about 0.0099 × maximum.
    /// </summary>
    public static double Gain(double position, double maximum) { Validate(position, 1); if (!double.IsFinite(maximum) || maximum <= 0) throw new ArgumentOutOfRangeException(nameof(maximum)); return position == 0 ? 0 : position == 1 ? maximum : maximum * ((Math.Exp(position * Math.Log(Span + 1)) - 1) / Span); }
    /// <summary>
    /// Rejects non-finite values, a maximum that is not positive, and any value outside [0,
    /// maximum].
    /// </summary>
    static void Validate(double value, double maximum) { if (!double.IsFinite(value) || !double.IsFinite(maximum) || maximum <= 0 || value < 0 || value > maximum) throw new ArgumentOutOfRangeException(nameof(value)); }
}
