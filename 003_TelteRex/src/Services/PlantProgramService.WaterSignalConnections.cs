/*
 * Expands each water connection of a plant program into two signal connections, temperature then
 * mass flow, by resolving both endpoints to water ports and pairing their matching port names.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantProgramService
{
    /// <summary>
    /// Lazy iterator: a missing endpoint throws only when enumeration reaches that connection,
    /// after earlier pairs were already yielded.
    /// </summary>
    private static IEnumerable<ProjectPlantModuleConnectionDefinition> WaterSignalConnections(ProjectPlantProgramDefinition program)
    {
        foreach (var connection in program.WaterConnections)
        {
            var source = FindWaterPort(program, connection.Source) ?? throw new InvalidOperationException($"Water source '{connection.Source}' is missing.");
            var target = FindWaterPort(program, connection.Target) ?? throw new InvalidOperationException($"Water target '{connection.Target}' is missing.");
            yield return WaterSignalConnection(connection, "temperature", source.TemperaturePort, target.TemperaturePort);
            yield return WaterSignalConnection(connection, "mass-flow", source.MassFlowPort, target.MassFlowPort);
        }
    }

    private static ProjectPlantModuleConnectionDefinition WaterSignalConnection(ProjectModuleWaterConnection connection, string field, string? from, string? to)
    {
        var context = new WaterConnectionContext { connection = connection };
        // A null port name is passed on as an empty string.
        return CreateWaterPathConnection(field, from ?? string.Empty, to ?? string.Empty, ref context);
    }
}
