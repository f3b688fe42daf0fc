/*
 * Runs the baseline CLI on a one-second sample system written to a temp folder. It checks that
 * latency statistics are written to JSON for both devices and that a missing sample system gives
 * exit code 2.
 */
using System.Text.Json;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// The Phase 0 baseline over a sample system of one compressor and one I/O module, as the later
/// runtime validation reads it.
/// </summary>
public class BaselineToolTests
{
    [Fact]
    public void A_short_baseline_records_request_latency_and_a_missing_sample_system_is_refused()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var sample = Path.Combine(directory, "sample.json");
        // One compressor connection reading 10 registers from 3900 and one I/O module reading 42
        // registers from 0, each at unit 1.
        File.WriteAllText(sample, """
            { "Name": "Bench", "Refrigerant": "R134a", "Connections": [
              { "Name": "Compressors", "DeviceKind": "Compressor", "Devices": [ { "Name": "VTX1600", "Model": "VTX1600", "UnitId": 1, "StartAddress": 3900, "RegisterCount": 10 } ] },
              { "Name": "Plant I/O", "DeviceKind": "IoModule", "Devices": [ { "Name": "water-loop-io", "UnitId": 1, "StartAddress": 0, "RegisterCount": 42 } ] } ] }
            """);
        var prefix = Path.Combine(directory, "baseline");
        var tool = new SystemIntegrationBaselineCliService();
        // A one-second run, written under the given prefix.
        string[] args = ["--capture-system-integration-baseline", "--sample-system", sample, "--duration-seconds", "1", "--output-prefix", prefix];

        Assert.True(tool.CanHandle(args));
        Assert.Equal(0, tool.Run(args));
        // The report is written to the prefix with .json added.
        using var json = JsonDocument.Parse(File.ReadAllText(prefix + ".json"));
        var compressor = json.RootElement.GetProperty("CompressorRequestLatencyMs");
        // At least one compressor request must be timed with a nonzero P95.
        Assert.True(compressor.GetProperty("SampleCount").GetInt32() > 0 && compressor.GetProperty("P95").GetDouble() > 0);
        Assert.True(json.RootElement.GetProperty("IoRequestLatencyMs").GetProperty("P95").GetDouble() > 0);
        // A one-second run is not flagged as a full thirty-minute run.
        Assert.False(json.RootElement.GetProperty("IsFullThirtyMinuteRun").GetBoolean());
        // A sample system path that does not exist ends with exit code 2.
        Assert.Equal(2, tool.Run(["--capture-system-integration-baseline", "--sample-system", Path.Combine(directory, "none.json")]));
    }
}
