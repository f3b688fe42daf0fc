/*
 * Checks that the runtime validation tool returns 2 without a Phase 0 baseline and 0 once the
 * baseline tool has written one. It deletes any existing baseline and runs the runtime tool. It
 * then writes a two-connection sample system to a temp folder, captures a two-second baseline from
 * it and reruns the runtime tool. Last, it compares the compressor P95 latency in the baseline
 * with the value the Phase 3 report holds.
 */
using System.Text.Json;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// The Phase 3 runtime validation compares its Modbus latency against the Phase 0 baseline it reads
/// from Reports/SystemIntegration/Phase0 under the working directory, where the baseline tool
/// writes it by default.
/// </summary>
public class RuntimeToolTests
{
    [Fact]
    public void The_runtime_validation_needs_the_phase0_baseline_and_passes_against_the_one_the_baseline_tool_writes()
    {
        var baseline = Path.GetFullPath(Path.Combine("Reports", "SystemIntegration", "Phase0", "SystemIntegrationBaseline_20260715.json"));
        // Removing a file left by an earlier run makes the first Run find no baseline.
        if (File.Exists(baseline)) File.Delete(baseline);
        var runtime = new SystemIntegrationRuntimeValidationCliService();
        string[] runtimeArgs = ["--validate-system-integration-runtime"];

        Assert.True(runtime.CanHandle(runtimeArgs));
        // With no baseline present the runtime tool exits with 2, not 0.
        Assert.Equal(2, runtime.Run(runtimeArgs));
        var sample = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sample.json");
        File.WriteAllText(sample, """
            { "Name": "Bench", "Refrigerant": "R134a", "Connections": [
              { "Name": "Compressors", "DeviceKind": "Compressor", "Devices": [ { "Name": "VTX1600", "Model": "VTX1600", "UnitId": 1, "StartAddress": 3900, "RegisterCount": 10 } ] },
              { "Name": "Plant I/O", "DeviceKind": "IoModule", "Devices": [ { "Name": "water-loop-io", "UnitId": 1, "StartAddress": 0, "RegisterCount": 42 } ] } ] }
            """);
        try
        {
            // The sample system is the baseline's one required input; a short run stands in for
            // the thirty-minute default.
            string[] baselineArgs = ["--capture-system-integration-baseline", "--sample-system", sample, "--duration-seconds", "2"];
            var baselineTool = new SystemIntegrationBaselineCliService();
            // Only the baseline tool may claim the baseline switch.
            Assert.True(baselineTool.CanHandle(baselineArgs) && !runtime.CanHandle(baselineArgs));
            Assert.Equal(0, baselineTool.Run(baselineArgs));
            Assert.Equal(0, runtime.Run(runtimeArgs));
            using var written = JsonDocument.Parse(File.ReadAllText(baseline));
            // The Phase 3 report sits under the working directory and is named with the current
            // date in yyyyMMdd form.
            using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine("Reports", "SystemIntegration", "Phase3", $"SystemIntegrationRuntimeValidation_{DateTime.Now:yyyyMMdd}.json")));
            // Matching values show the runtime tool read the baseline this test just wrote.
            Assert.Equal(written.RootElement.GetProperty("CompressorRequestLatencyMs").GetProperty("P95").GetDouble(),
                report.RootElement.GetProperty("Protocol").GetProperty("BaselineCompressorP95Milliseconds").GetDouble());
        }
        finally { File.Delete(baseline); }
    }
}
