/*
 * Tests two internal pieces of the plant test report through reflection: how durations are
 * formatted and how a signal file with a cut-off last line is loaded.
 */
using System.Collections;
using System.Reflection;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

public class PlantTestReportTests
{
    /// <summary>
    /// Both types under test are internal, so they are found in the assembly that holds
    /// PlantTestRunResult.
    /// </summary>
    private static readonly Assembly App = typeof(PlantTestRunResult).Assembly;

    [Fact]
    public void Durations_of_a_day_or_more_keep_their_whole_hours()
    {
        var format = App.GetType("TelteRex.Services.PlantTestPdfWriter")!.GetMethod("FormatDuration", BindingFlags.NonPublic | BindingFlags.Static)!;

        // 90005 s is 25 h and 5 s (25 × 3600 + 5), and the hours are not wrapped into days.
        Assert.Equal("25:00:05", format.Invoke(null, [90005d]));
    }

    [Fact]
    public void A_partly_written_last_signal_line_keeps_the_complete_lines()
    {
        var path = Path.GetTempFileName();
        try
        {
            // The second JSON line stops mid-property, like a file still being written.
            File.WriteAllText(path,
                "{\"elapsedSeconds\":1,\"signals\":[{\"signalId\":\"p1\",\"unitId\":\"kW\",\"logicalRole\":\"plant.power\",\"displayName\":\"Plant power\",\"quality\":\"Good\",\"value\":12.5}]}\n" +
                "{\"elapsedSeconds\":2,\"signals\":[{\"signalId\":\"p1\",\"unitId\":\"kW\",\"log");
            var load = App.GetType("TelteRex.Services.PlantTestReportEvidence")!.GetMethod("Load", BindingFlags.Public | BindingFlags.Static)!;

            var evidence = load.Invoke(null, [new PlantTestRunResult { KeyedSignalsPath = path }])!;

            var power = (ICollection)evidence.GetType().GetProperty("AggregatePower")!.GetValue(evidence)!;
            // Only the complete first line, with 12.5 kW, gives a power sample, and the cut-off
            // line is skipped without an exception.
            Assert.Single(power);
        }
        finally { File.Delete(path); }
    }
}
