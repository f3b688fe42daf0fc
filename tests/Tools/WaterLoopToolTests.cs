/*
 * Runs the water-loop validation tool with its switch and an output prefix in a fresh temporary
 * folder. It requires exit code 0, then reads the JSON report written at the prefix plus ".json".
 * Both the overall Passed flag and every numerical case's Passed flag must be true.
 */
using System.Text.Json;
using TelteRex.Services;

namespace Tests.Tools;

public class WaterLoopToolTests
{
    [Fact]
    public void The_water_loop_validation_passes_its_checks_and_numerical_cases()
    {
        var prefix = Path.Combine(Directory.CreateTempSubdirectory().FullName, "water-loop");
        string[] args = ["--validate-system-integration-water-loop", "--output-prefix", prefix];
        var tool = new SystemIntegrationPhase4ValidationCliService();

        Assert.True(tool.CanHandle(args));
        Assert.Equal(0, tool.Run(args));
        using var json = JsonDocument.Parse(File.ReadAllText(prefix + ".json"));
        Assert.True(json.RootElement.GetProperty("Passed").GetBoolean());
        Assert.All(json.RootElement.GetProperty("NumericalCases").EnumerateArray(), item => Assert.True(item.GetProperty("Passed").GetBoolean()));
    }
}
