/*
 * Checks how two Plant Test editors convert between display units and stored SI values, and how
 * they save what is entered.
 */
using TelteRex.Models;
using TelteRex.ViewModels;

namespace Tests.ViewModels;

/// <summary>
/// The Plant Test editors keep plan values in SI units and only show and accept them in the
/// selected unit system.
/// </summary>
public class PlantTestEditorTests
{
    [Fact]
    public void A_preview_number_keeps_its_metric_value_across_units_and_keeps_unreadable_text()
    {
        var editor = new PreviewNumberEditor("EvaporatorLeavingCelsius", "Leaving water", "°C", "Design", null, false, "Plan");
        editor.SetUnitSystem(SystemPointDisplayUnitSystem.Imperial);

        // 68 °F converts to (68 − 32) × 5 / 9 = 20 °C, the stored value.
        editor.Text = "68";
        Assert.Equal("°F", editor.Unit);
        Assert.True(editor.TryValue(out double celsius));
        Assert.Equal(20, celsius, 9);
        // A suggestion after a typed value leaves that value in place: the metric text reads 20,
        // not 5.
        editor.Suggest(5);
        editor.SetUnitSystem(SystemPointDisplayUnitSystem.Metric);
        Assert.Equal("20", editor.Text);

        // Text that cannot be read survives a unit switch unchanged and is flagged invalid.
        editor.Text = "warm";
        editor.SetUnitSystem(SystemPointDisplayUnitSystem.Imperial);
        Assert.Equal("warm", editor.Text);
        Assert.True(editor.IsInvalid);
        Assert.False(editor.TryValue(out _));
    }

    [Fact]
    public void A_criterion_row_enters_temperature_tolerances_as_differences_and_saves_trimmed_phase_ids()
    {
        var row = new PlantTestCriterionItem(new PlantTestCriterionDefinition
        {
            Id = " lwt ",
            Name = "Leaving water",
            Kind = PlantTestCriterionKind.LeavingTemperatureWithinBand,
            Tolerance = 0.5,
            PhaseIds = ["hold"]
        }, SystemPointDisplayUnitSystem.Imperial);

        // A 0.5 K tolerance is a difference, so it is scaled by 1.8 with no 32 offset, which gives
        // 0.9 °F.
        Assert.Equal(0.9, row.ToleranceDisplay!.Value, 9);
        row.ToleranceDisplay = 1.8;
        // Phase ids are split at commas, trimmed, and empty entries are dropped. The id is trimmed
        // as well.
        row.PhaseIds = "hold, , ramp ";
        var saved = row.ToModel();
        Assert.Equal(1, saved.Tolerance!.Value, 9);
        Assert.Equal(new[] { "hold", "ramp" }, saved.PhaseIds);
        Assert.Equal("lwt", saved.Id);

        // A flow band is a percentage: it passes through in every unit system.
        row.Kind = PlantTestCriterionKind.EvaporatorFlowWithinDesignBand;
        row.ToleranceDisplay = 5;
        Assert.Equal(5, row.ToModel().Tolerance);
    }
}
