/*
 * Runs the experiment with the first HVAC scenario, first in guided mode and then in free mode
 * with the Kiltech algorithm. It also checks the display context's translations, the text
 * catalog's English fallback, and a report rendered in French with imperial units.
 */
using PidLab.Core;

namespace Tests.PidLabCore;

public class ExperimentAndCatalogTests
{
    [Fact]
    public void Guided_and_free_experiments_hold_the_setpoint_and_write_a_csv_line_per_loop_and_sample()
    {
        var experiment = new Experiment();
        experiment.SelectScenario(HvacScenario.All[0]);
        experiment.StartGuided();
        while (!experiment.Finished) experiment.Step();
        // The guided run records five labelled events in this order: start, setpoint up and down,
        // then load up and down.
        Assert.Equal(["Start", "SP ↑", "SP ↓", "Load ↑", "Load ↓"], experiment.Events.Select(e => e.Label));
        Assert.Equal(6, experiment.Samples[^1].Loops[1].Value, 1);
        // The CSV has one header line plus three lines per sample, one for each loop.
        Assert.Equal(1 + 3 * experiment.Samples.Count, experiment.CsvLines().Count());

        // SetAlgorithm starts a new run. The earlier Finished state no longer stops the loop, and
        // afterwards the time reaches Experiment.Limit with no events recorded.
        experiment.SetAlgorithm(ControllerAlgorithm.Kiltech, 1.0);
        while (!experiment.Finished) experiment.Step();
        Assert.Equal((Experiment.Limit, 0), (experiment.Time, experiment.Events.Count));
        Assert.Equal(6, experiment.Samples[^1].Loops[1].Value, 2);
        // The expected numbers are compared at full double precision, so any change in the
        // arithmetic order of the controller will break this match.
        Assert.EndsWith(",Kiltech,1,1,50,2.7777777777777777,83.333333333333343,2.7777777777777777", experiment.CsvLines().Last());
    }

    [Fact]
    public void Each_display_language_reads_a_key_in_its_own_language()
    {
        Assert.Equal(["Setpoint", "Consigne", "Sollwert", "Consigna", "设定值"],
            DisplayContext.Languages.Select(language => new DisplayContext(language).T("setpoint")));
    }

    [Fact]
    public void Catalog_falls_back_to_english_and_has_every_text_a_report_asks_for()
    {
        // "ja" is not one of the display languages, so the lookup falls back to English. An
        // unknown key throws ArgumentException instead of returning a placeholder.
        Assert.Equal("Setpoint", TextCatalog.Get("setpoint", "ja"));
        Assert.Throws<ArgumentException>(() => TextCatalog.Get("no.such.key", "en"));

        var report = RecommendationReport.Create(HvacScenario.All[0], new DisplayContext("fr", UnitSystem.Imperial));
        var (context, scenario, recommendation) = (report.Context, report.Scenario, report.Recommendation);
        var text = string.Join("\n", recommendation.Why, recommendation.Condition, recommendation.Settings, recommendation.Coefficients,
            recommendation.Alternatives, report.ComparisonMethod, report.Sequence, report.Metrics(true), context.ScenarioName(scenario),
            context.Actuator(scenario), context.LoadName(scenario), context.Model(scenario));
        // The comma decimal separator comes from the French context, and the degree Fahrenheit
        // unit comes from the imperial unit system.
        Assert.Contains("Consigne = 44,6 °F", text);
        Assert.Contains("fin à 750 s", text);
    }
}
