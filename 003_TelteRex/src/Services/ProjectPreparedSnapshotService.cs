/*
 * Builds a fingerprint string for a project package. It clears file paths and training file lists
 * in the environment and puts runtime limits in a fixed order. It then serializes selected package
 * parts into one JSON tree, rewrites that tree without indentation and with object keys in ordinal
 * order, and passes the UTF-8 text to ProjectPortableEnvironment.Digest. Create adds the assembly
 * version, or "unknown", and the current UTC time to that fingerprint.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Computes the canonical portable fingerprint of a prepared simulation project.
/// </summary>
public static class ProjectPreparedSnapshotService
{
    /// <summary>Creates a prepared-state record for a portable package.</summary>
    public static ProjectPreparedSnapshot Create(SystemIntegrationProjectPackage package) => new()
    {
        ContentSha256 = Fingerprint(package),
        ApplicationVersion = typeof(ProjectPreparedSnapshotService).Assembly.GetName().Version?.ToString() ?? "unknown",
        SavedUtc = DateTime.UtcNow
    };

    /// <summary>Computes the SHA-256 fingerprint of the portable prepared configuration.</summary>
    public static string Fingerprint(SystemIntegrationProjectPackage package)
    {
        // A package with no environment leaves this null, and it is serialized as a JSON null
        // value.
        var environment = package.EquipmentEnvironment is null ? null : ProjectSystemDesignService.Copy(package.EquipmentEnvironment);
        if (environment is not null)
        {
            // Paths and training file lists are blanked, so the same configuration stored in
            // different folders gives the same fingerprint.
            if (environment.IoPointConfiguration is { } points)
                points.SourceFilePath = string.Empty;
            environment.TrainingCsvFiles?.Clear();
            if (environment.SimulationConfiguration is { } simulation)
            {
                simulation.TableDataSource = string.Empty;
                if (simulation.TableSimulation is { } table)
                    table.CsvFilePath = string.Empty;
                if (simulation.StateBasedSimulation is { } stateBased)
                {
                    stateBased.TrainedTablesPath = string.Empty;
                    stateBased.TrainingCsvFiles = [];
                    if (stateBased.RuntimeLogging is { } logging)
                        logging.OutputPath = string.Empty;
                }
            }
            // Array order enters the hash, so limits are sorted by compressor number, then AlertId
            // ordinally, then IsAlarmLimit (false first), with null entries dropped; for example
            // (2,"B"), (1,"Z"), (1,"A") becomes (1,"A"), (1,"Z"), (2,"B"). A null list becomes
            // empty, so null and empty hash alike.
            environment.RuntimeLimits = (environment.RuntimeLimits ?? [])
                .Where(limit => limit is not null)
                .OrderBy(limit => limit.CompressorNumber)
                .ThenBy(limit => limit.AlertId, StringComparer.Ordinal)
                .ThenBy(limit => limit.IsAlarmLimit)
                .ToList();
        }

        // The anonymous property names become JSON keys, so renaming any of them changes every
        // fingerprint.
        var root = JsonSerializer.SerializeToNode(new
            {
                environment,
                design = package.SystemDesign?.Basis,
                model = package.SystemModel,
                topology = package.PlantTopology,
                program = package.PlantProgram,
                monitor = package.ControlQualityMonitor,
                integration = package.Integration,
                devices = package.Devices,
                bindings = package.EquipmentBindings,
                protocol = package.Protocol,
                protocolInputs = package.ProtocolInitialInputs,
                scenario = package.SavedScenarioInputs,
                timing = package.TimingPolicy,
                ownership = package.Ownership,
                legacy = package.LegacySimulation,
                test = package.PlantTest
            })!;

        using var buffer = new MemoryStream();
        // The writer is disposed in this inner block so its output is flushed before the buffer is
        // read below.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false }))
            WriteCanonical(writer, root);
        return ProjectPortableEnvironment.Digest(System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            writer.WriteStartObject();
            // Sorting keys ordinally makes the text independent of property declaration order.
            // Array items below keep their order.
            foreach (var property in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Key);
                WriteCanonical(writer, property.Value);
            }
            writer.WriteEndObject();
            return;
        }
        if (node is JsonArray arr)
        {
            writer.WriteStartArray();
            foreach (var item in arr)
                WriteCanonical(writer, item);
            writer.WriteEndArray();
            return;
        }
        // Null property values and array items are written as JSON null. Any other leaf value is
        // written unchanged.
        if (node is null)
            writer.WriteNullValue();
        else
            node.WriteTo(writer);
    }
}
