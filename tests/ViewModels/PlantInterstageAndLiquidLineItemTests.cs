/*
 * Covers two linked configuration rules. For interstage injection, turning on the solenoid or
 * temperature source picks the first option with a non-empty id. Turning on the modulating valve
 * leaves only the first valve enabled, and setting the source to NotUsed clears all of these
 * choices. A flash-tank liquid line is tied to two valves of one group. Enabling one valve makes
 * the line in use but incomplete, enabling the line turns on both valves, and disabling it reports
 * it as not used.
 */
using TelteRex.Models;
using TelteRex.ViewModels;

namespace Tests.ViewModels;

public class PlantInterstageAndLiquidLineItemTests
{
    [Fact]
    public void Interstage_injection_preselects_points_drives_one_valve_and_is_cleared_when_unused()
    {
        var interstage = new PlantCompressorInterstageConfigurationItem { Source = PlantInterstageSourceTypes.FlashTankA };
        // The empty-id "None" option comes first, so the preselection skips it and picks do-3.
        interstage.SolenoidCommandPointOptions.Add(new PlantSystemPointOption("", "None", ""));
        interstage.SolenoidCommandPointOptions.Add(new PlantSystemPointOption("do-3", "DO 3", "Digital output"));
        interstage.TemperatureSourcePointOptions.Add(new PlantSystemPointOption("ai-7", "AI 7", "Suction temperature"));
        // The third valve starts enabled and is switched off when the modulating valve is turned
        // on.
        interstage.ModulatingValveGroup.Valves[2].Enabled = true;

        interstage.HasSolenoidValve = true;
        interstage.UseTemperatureSource = true;
        interstage.UseModulatingValve = true;

        Assert.True(interstage.IsEnabled);
        Assert.Equal("do-3", interstage.SolenoidCommandPointId);
        Assert.Equal("ai-7", interstage.TemperatureSourcePointId);
        Assert.Equal(new[] { true, false, false }, interstage.ModulatingValveGroup.Valves.Select(valve => valve.Enabled));

        interstage.Source = PlantInterstageSourceTypes.NotUsed;

        Assert.False(interstage.IsEnabled);
        Assert.False(interstage.HasSolenoidValve);
        Assert.Equal("", interstage.SolenoidCommandPointId);
        Assert.Equal("", interstage.TemperatureSourcePointId);
        Assert.All(interstage.ModulatingValveGroup.Valves, valve => Assert.False(valve.Enabled));
    }

    [Fact]
    public void A_half_selected_flash_tank_liquid_line_shows_incomplete_and_enabling_completes_the_pair()
    {
        var group = new PlantValveGroupConfigurationItem("flash-tank", "Flash tank liquid lines");
        var line = new PlantFlashTankLiquidLineConfigurationItem(1, group.Valves[0], group.Valves[1]);

        // Only the second valve of the pair is on, so the line counts as in use but incomplete.
        group.Valves[1].Enabled = true;

        Assert.True(line.Enabled);
        Assert.False(line.IsComplete);
        Assert.StartsWith("Incomplete pair", line.Status);

        line.Enabled = true;

        Assert.True(group.Valves[0].Enabled && group.Valves[1].Enabled);
        Assert.Equal("Condenser → FTE → evaporator", line.Status);

        line.Enabled = false;

        Assert.Equal("Not used", line.Status);
    }
}
