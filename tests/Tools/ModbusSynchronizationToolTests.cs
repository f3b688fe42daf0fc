using System.Text.Json;
using TelteRex.Services;

namespace Tests.Tools;

public class ModbusSynchronizationToolTests
{
    [Fact]
    public void The_synchronization_validation_passes_and_writes_its_request_evidence()
    {
        var prefix = Path.Combine(Directory.CreateTempSubdirectory().FullName, "synchronization");
        string[] args = ["--validate-modbus-synchronization", "--output-prefix", prefix];
        var tool = new ModbusSynchronizationValidationCliService();

        Assert.True(tool.CanHandle(args));
        Assert.Equal(0, tool.Run(args));
        using var json = JsonDocument.Parse(File.ReadAllText(prefix + ".json"));
        Assert.True(json.RootElement.GetProperty("Passed").GetBoolean());
        Assert.True(File.Exists(json.RootElement.GetProperty("RequestEvidencePath").GetString()));
    }
}
