/*
 * Runs the point foundation validation command with only an output prefix. It checks for exit code
 * 0, a passing JSON report with a non-empty sample point inventory, and a Markdown report at the
 * same prefix containing PASS.
 */
using System.Text.Json;
using TelteRex.Services;

namespace Tests.Tools;

public class PointFoundationToolTests
{
    [Fact]
    public void The_point_foundation_check_passes_and_writes_its_inventory()
    {
        var prefix = Path.Combine(Directory.CreateTempSubdirectory().FullName, "foundation");
        string[] args = ["--validate-system-point-foundation", "--output-prefix", prefix];
        var tool = new SystemPointFoundationValidationCliService();

        Assert.True(tool.CanHandle(args));
        Assert.Equal(0, tool.Run(args));
        using var json = JsonDocument.Parse(File.ReadAllText(prefix + ".json"));
        Assert.True(json.RootElement.GetProperty("Passed").GetBoolean());
        Assert.True(json.RootElement.GetProperty("SamplePointInventory").GetArrayLength() > 0);
        Assert.Contains("PASS", File.ReadAllText(prefix + ".md"));
    }
}
