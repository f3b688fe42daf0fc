/*
 * Loads two example project packages from the program's configuration folder and checks each plant
 * end to end. For each one, the plant topology must load, the condenser type must match the
 * expected one, and the graph composed from the loaded topology must accept its recommended
 * control-quality monitor with no error diagnostic. The topology service has to load first,
 * because the composer and the monitor both read its Current state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// The Phase 10 validation reads two example projects, written by Phase 8's reference-example
/// builder, from Configuration/SystemIntegration/Examples beside the program.
/// </summary>
public class ShippedExampleProjectTests
{
    [Fact]
    public void Both_example_projects_ship_and_their_plants_give_a_valid_recommended_monitor()
    {
        foreach (var (file, condenser) in new[]
        {
            ("WaterCooled_3xVTX1600_R134a_FlashTank1A.quavodor", PlantCondenserType.WaterCooled),
            ("AirCooled_4xTTS350_R515B_2Circuits_4HeatExchangers.quavodor", PlantCondenserType.AirCooled)
        })
        {
            // The string enum converter lets enum fields written as names in the package
            // deserialize.
            var package = JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(
                File.ReadAllText(Path.Combine(ConfigPaths.Dir, "SystemIntegration", "Examples", file)),
                new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } })!;
            var topology = new PlantIntegrationTopologyService();

            // The file name is the assertion message, so a failure shows which example broke.
            Assert.True(topology.Load(package.PlantTopology).Succeeded, file);
            Assert.Equal(condenser, topology.Current.CondenserType);
            var graph = new PlantIntegrationGraphComposer().Compose(topology.Current);
            var monitor = PlantControlQualityMonitorService.CreateRecommended(topology.Current, graph);
            Assert.DoesNotContain(PlantControlQualityMonitorService.Validate(monitor, graph), item => item.Severity == PlantTopologyDiagnosticSeverity.Error);
        }
    }
}
