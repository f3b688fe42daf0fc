using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// The modular-signals project profile: a .quavodor package that carries one scoped plant program
/// and its system identity, and none of the main HVAC preparation.
/// </summary>
public static class ModularSignalPackageService
{
    public const string ProjectKind = "modular-signals";
    public const string SchemaVersion = "1.0";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static bool IsModular(SystemIntegrationProjectPackage package) =>
        string.Equals(package.ProjectKind, ProjectKind, StringComparison.Ordinal);

    public static ProjectSystemIdentity NewIdentity()
    {
        var now = DateTime.UtcNow;
        return new ProjectSystemIdentity { Id = Guid.NewGuid().ToString("N"), Name = "Modular project", CreatedUtc = now, ModifiedUtc = now };
    }

    /// <summary>The package holds copies, so later draft edits never reach it.</summary>
    public static SystemIntegrationProjectPackage Create(ProjectPlantProgramDefinition program, ProjectSystemIdentity identity)
    {
        RequireDraftProgram(program);
        var system = Copy(identity);
        if (string.IsNullOrWhiteSpace(system.Name)) system.Name = program.Name;
        return new SystemIntegrationProjectPackage
        {
            SchemaVersion = SchemaVersion,
            ProjectKind = ProjectKind,
            System = system,
            PlantProgram = Copy(program)
        };
    }

    public static string Serialize(SystemIntegrationProjectPackage package) => JsonSerializer.Serialize(package, JsonOptions);

    public static SystemIntegrationProjectPackage Parse(string json)
    {
        var package = JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(json, JsonOptions)
            ?? throw new InvalidDataException("The modular project is empty.");
        var diagnostics = Diagnostics(package);
        if (diagnostics.Count > 0) throw new InvalidDataException(diagnostics[0].Message);
        return package;
    }

    public static ProjectPackageValidationResult Validate(SystemIntegrationProjectPackage package)
    {
        var diagnostics = Diagnostics(package);
        return new ProjectPackageValidationResult(diagnostics.Count == 0, diagnostics);
    }

    /// <summary>Throws unless every collection of the program is present and holds no null record.</summary>
    public static void RequireDraftProgram(ProjectPlantProgramDefinition program)
    {
        ArgumentNullException.ThrowIfNull(program);
        if (program.Modules is null || program.Connections is null || program.IoInstances is null ||
            program.WaterConnections is null || program.WaterRecirculations is null || program.Communication is null ||
            program.LocalIoStimuli is null ||
            program.Modules.Any(module => module is null || module.Graph is null || module.Ports is null || module.WaterPorts is null || module.Equipment is null) ||
            program.IoInstances.Any(io => io is null || io.Points is null) ||
            program.Connections.Any(connection => connection is null) ||
            program.WaterConnections.Any(connection => connection is null))
            throw new InvalidDataException("The modular plant program is incomplete.");
    }

    private static IReadOnlyList<ProjectPackageDiagnostic> Diagnostics(SystemIntegrationProjectPackage package)
    {
        var diagnostics = new List<ProjectPackageDiagnostic>();
        if (!IsModular(package) || package.SchemaVersion != SchemaVersion)
            diagnostics.Add(new(ProjectDiagnosticSeverity.Error, "UnsupportedModularProject", $"This file is not a supported {ProjectKind} {SchemaVersion} project."));
        if (package.System is null || string.IsNullOrWhiteSpace(package.System.Id))
            diagnostics.Add(new(ProjectDiagnosticSeverity.Error, "MissingSystemIdentity", "The modular project has no system identity."));
        if (package.PlantProgram is null)
            diagnostics.Add(new(ProjectDiagnosticSeverity.Error, "MissingPlantProgram", "The modular project has no plant program."));
        else
        {
            try { RequireDraftProgram(package.PlantProgram); }
            catch (InvalidDataException exception) { diagnostics.Add(new(ProjectDiagnosticSeverity.Error, "IncompletePlantProgram", exception.Message)); }
        }
        return diagnostics.AsReadOnly();
    }

    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonOptions), JsonOptions)!;
}
