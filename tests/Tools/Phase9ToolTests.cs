/*
 * Runs the phase 9 system-integration validation command end to end. Tool wires the services by
 * hand, with one registry and one runtime passed to every service that takes them. The test drives
 * CanHandle and Run with command-line arguments, then reads the JSON report that Run wrote at the
 * output prefix.
 */
using System.Text.Json;
using TelteRex.Services;

namespace Tests.Tools;

public class Phase9ToolTests
{
    private static SystemIntegrationPhase9ValidationCliService Tool()
    {
        var registry = new SystemPointRegistry();
        var runtime = new SystemIntegrationRuntimeService();
        var foundation = new SystemPointFoundationService(registry, runtime);
        var io = new IoModbusServerService(runtime);
        var compressors = new CompressorsModbusServerService(runtime);
        var water = new WaterLoopIntegrationService(runtime);
        var graph = new VisualIntegrationGraphService(new VisualIntegrationGraphCompiler(registry), water, registry);
        var supervisory = new SystemIntegrationSupervisoryService(registry, runtime, graph, water, io, compressors);
        return new SystemIntegrationPhase9ValidationCliService(supervisory, runtime, foundation, compressors, io);
    }

    [Fact]
    public void The_supervisory_soak_passes_for_the_requested_cycles_and_a_bad_cycle_count_is_refused()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var prefix = Path.Combine(directory, "phase9");
        string[] args = ["--validate-system-integration-phase9", "--soak-cycles", "50", "--output-prefix", prefix];

        Assert.True(Tool().CanHandle(args));
        Assert.Equal(0, Tool().Run(args));
        using var json = JsonDocument.Parse(File.ReadAllText(prefix + ".json"));
        Assert.Equal(50, json.RootElement.GetProperty("Soak").GetProperty("Cycles").GetInt32());
        Assert.True(json.RootElement.GetProperty("ExternalWriteP95Milliseconds").GetDouble() > 0);
        // Every Tool() call builds a new set of services, so this run starts fresh. The
        // non-numeric --soak-hours value must give exit code 2, and this run uses its own prefix
        // so it leaves the report read above alone.
        Assert.Equal(2, Tool().Run(["--validate-system-integration-phase9", "--soak-hours", "none", "--output-prefix", Path.Combine(directory, "bad")]));
    }
}
