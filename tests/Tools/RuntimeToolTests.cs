using System.Text.Json;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// The Phase 3 runtime validation compares its Modbus latency against the Phase 0 baseline it reads
/// from Reports/SystemIntegration/Phase0 under the working directory.
/// </summary>
public class RuntimeToolTests
{
    [Fact]
    public void The_runtime_validation_needs_the_phase0_baseline_and_passes_against_it()
    {
        var baseline = Path.GetFullPath(Path.Combine("Reports", "SystemIntegration", "Phase0", "SystemIntegrationBaseline_20260715.json"));
        if (File.Exists(baseline)) File.Delete(baseline);
        var prefix = Path.Combine(Directory.CreateTempSubdirectory().FullName, "runtime");
        string[] args = ["--validate-system-integration-runtime", "--soak-cycles", "200", "--output-prefix", prefix];
        var tool = new SystemIntegrationRuntimeValidationCliService();

        Assert.True(tool.CanHandle(args));
        Assert.Equal(2, tool.Run(args));
        try
        {
            // A generous baseline, so the 10 percent latency allowance does not depend on this
            // machine's load.
            Directory.CreateDirectory(Path.GetDirectoryName(baseline)!);
            File.WriteAllText(baseline, """{ "CompressorRequestLatencyMs": { "P95": 500 }, "IoRequestLatencyMs": { "P95": 500 } }""");
            Assert.Equal(0, tool.Run(args));
            using var json = JsonDocument.Parse(File.ReadAllText(prefix + ".json"));
            Assert.Equal(200, json.RootElement.GetProperty("Performance").GetProperty("CycleCount").GetInt32());
            Assert.Equal(500, json.RootElement.GetProperty("Protocol").GetProperty("BaselineCompressorP95Milliseconds").GetDouble());
        }
        finally { File.Delete(baseline); }
    }
}
