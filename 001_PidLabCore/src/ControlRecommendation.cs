/*
 * Turns an HVAC scenario into a recommended controller setup and its localized explanation texts.
 * ControlRecommendation picks the mode, masks the gains by it and can write them into an
 * Experiment. RecommendationReport holds one recommendation and, when created, runs the guided
 * experiment twice, once without and once with measurement noise, and keeps both sample lists for
 * its metric tables.
 */
namespace PidLab.Core;

public sealed record ControlRecommendation(HvacScenario Scenario, ControlMode Mode, DisplayContext Context)
{
    public double Kp => Scenario.Kp;
    /// <summary>
    /// Ki counts in every mode except P, and Kd only in PID, so a PI recommendation leaves out the
    /// scenario's Kd.
    /// </summary>
    public double Ki => Mode != ControlMode.P ? Scenario.Ki : 0;
    public double Kd => Mode == ControlMode.PID ? Scenario.Kd : 0;

    public string Why => Context.T($"recommend.{DisplayContext.Index(Scenario)}");
    /// <summary>
    /// The 1.5 band is converted as a difference with no offset, so 1.5 °C shows as 2.7 °F.
    /// </summary>
    public string Condition => Context.T(Mode == ControlMode.P ? "condition.room" : "condition.normal",
        Context.N(Context.Delta(Scenario, 1.5), "0.###"), Context.Unit(Scenario));

    public static ControlRecommendation For(HvacScenario scenario, DisplayContext? context = null)
        => new(scenario, scenario == HvacScenario.All[3] ? ControlMode.P : ControlMode.PI, context ?? DisplayContext.Current);

    public void Apply(Experiment experiment)
    {
        // Selecting the scenario first means the recommended gains are the last values written.
        experiment.SelectScenario(Scenario);
        experiment.Kp = Kp;
        experiment.Ki = Ki;
        experiment.Kd = Kd;
    }

    /// <summary>
    /// Gains are divided by the display scale because they are percent per unit, while setpoint and
    /// load go through Value and Load.
    /// </summary>
    public string Settings { get { var c = Context; var s = Scenario; var u = c.Unit(s); return
        $"{c.T("settings.mode", Mode)}\n" +
        $"Kp = {c.N(c.Gain(s, Kp))} %/{u}   Ki = {c.N(c.Gain(s, Ki))} %/({u}·s)   Kd = {c.N(c.Gain(s, Kd))} %·s/{u}\n" +
        $"{c.T("setpoint")} = {c.N(c.Value(s, s.Target))} {u}   {c.LoadName(s)} = {c.N(c.Load(s, s.Load))} {c.LoadUnit(s)}\n" +
        $"{c.T("settings.dynamics", c.N(s.Tau), c.N(s.Delay), c.N(s.Filter))}\n{c.T("settings.fixed")}\n{
        c.T(s.Direction < 0 ? "direction.cool" : "direction.heat")}"; } }
    public string Coefficients => Context.T("coefficients");
    public string Alternatives => Context.T("alternatives");
}

public sealed class RecommendationReport
{
    public ControlRecommendation Recommendation { get; }
    public HvacScenario Scenario => Recommendation.Scenario;
    public IReadOnlyList<ExperimentSample> Clean { get; }
    public IReadOnlyList<ExperimentSample> Noisy { get; }
    public IReadOnlyList<ExperimentEvent> Events { get; }
    public double NoiseAmplitude { get; }
    public DateTime Created { get; } = DateTime.Now;
    public DisplayContext Context => Recommendation.Context;
    public string ComparisonMethod => Context.T("comparison.method", Context.N(Context.Gain(Scenario, Scenario.Kp)),
        Context.N(Context.Gain(Scenario, Scenario.Ki)), Context.N(Context.Gain(Scenario, Scenario.Kd)),
        Context.N(Scenario.Filter), Context.Unit(Scenario));
    public string Sequence => Schedule(Scenario, Context);

    /// <summary>
    /// Event times are 20, 40, 60, 80 and 100% of Duration, which is 120 to 600 s for a 600 s run.
    /// The setpoint is stepped up and then down, followed by the load.
    /// </summary>
    public static string Schedule(HvacScenario s, DisplayContext c) => c.T("sequence",
        c.N(c.Value(s, s.Target)), c.Unit(s), c.N(c.Load(s, s.Load)), c.LoadUnit(s),
        c.N(s.Duration * .2), c.N(c.Value(s, s.Target + s.TargetStep)), c.N(s.Duration * .4), c.N(c.Value(s, s.Target - s.TargetStep)),
        c.N(s.Duration * .6), c.N(c.Load(s, s.Load + s.LoadStep)), c.N(s.Duration * .8), c.N(c.Load(s, s.Load - s.LoadStep)), c.N(s.Duration));

    public string Metrics(bool noisy)
    {
        var samples = noisy ? Noisy : Clean;
        var last = samples[^1];
        return string.Join("\n", Enumerable.Range(0, 3).Select(i =>
        {
            var l = last.Loops[i];
            // Steady error is the mean absolute deviation over the last 2% of Duration, for
            // example from 588 s of a 600 s run. An empty sample list throws.
            var error = samples.Where(s => s.Time >= Scenario.Duration - Scenario.Duration / 50).Average(s => Math.Abs(s.Setpoint - s.Loops[i].Value));
            return Context.T("metrics.row", (ControlMode)i, Context.N(Context.Delta(Scenario, l.Iae), "0.0"), Context.Unit(Scenario),
                Context.N(l.Travel, "0.0"), Context.N(l.SaturationSeconds, "0.0"), Context.N(Context.Delta(Scenario, error)));
        }));
    }

    private RecommendationReport(ControlRecommendation recommendation)
    {
        Recommendation = recommendation;
        // Noise is 1 Pa for pressure scenarios and 0.05 native units for all others.
        NoiseAmplitude = Scenario.Unit == "Pa" ? 1 : .05;
        Experiment Run(double noise)
        {
            var experiment = new Experiment();
            experiment.SelectScenario(Scenario);
            experiment.StartGuided();
            experiment.Noise = noise;
            while (!experiment.Finished) experiment.Step();
            return experiment;
        }
        var baseline = Run(0);
        Clean = baseline.Samples.AsReadOnly();
        // Events are taken from the noise-free run only.
        Events = baseline.Events.AsReadOnly();
        Noisy = Run(NoiseAmplitude).Samples.AsReadOnly();
    }

    public static RecommendationReport Create(HvacScenario scenario, DisplayContext? context = null)
        => new(ControlRecommendation.For(scenario, context));
}
