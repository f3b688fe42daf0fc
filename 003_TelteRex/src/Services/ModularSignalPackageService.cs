using System.IO;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// The modular-signals profile of a .quavodor project: a package that names itself with
/// <see cref="Kind"/> and carries only its identity and the scoped plant program. Such a package is
/// opened, checked and saved here, never prepared or activated as a main HVAC project.
/// </summary>
public static class ModularSignalPackageService
{
    public const string Kind = "modular-signals";

    // Modular packages are read and written with the same rules as every other .quavodor file.
    private static JsonSerializerOptions JsonOptions => SystemIntegrationProjectPackageService.JsonOptions;

    public static bool IsModular(SystemIntegrationProjectPackage package)
        => string.Equals(package.ProjectKind, Kind, StringComparison.Ordinal);

    /// <summary>A fresh identity for a modular project that has not been saved as a package yet.</summary>
    public static ProjectSystemIdentity NewIdentity()
    {
        var now = DateTime.UtcNow;
        return new ProjectSystemIdentity
        {
            Id = "modular-" + Guid.NewGuid().ToString("N"),
            Name = "Modular signal project",
            CreatedUtc = now,
            ModifiedUtc = now
        };
    }

    /// <summary>Packages a copy of the program under the given identity; the draft is not shared.</summary>
    public static SystemIntegrationProjectPackage Create(ProjectPlantProgramDefinition program, ProjectSystemIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(identity);
        return new SystemIntegrationProjectPackage
        {
            SchemaVersion = SystemIntegrationProjectPackageService.CurrentSchemaVersion,
            ProjectKind = Kind,
            System = Copy(identity),
            PlantProgram = Copy(program)
        };
    }

    public static string Serialize(SystemIntegrationProjectPackage package)
        => JsonSerializer.Serialize(package, JsonOptions);

    /// <summary>Reads a modular package; anything else, or a package that fails Validate, throws InvalidDataException.</summary>
    public static SystemIntegrationProjectPackage Parse(string json)
    {
        SystemIntegrationProjectPackage? package;
        try { package = JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(json, JsonOptions); }
        catch (JsonException exception) { throw new InvalidDataException("The modular project is not valid JSON: " + exception.Message, exception); }
        if (package is null || !IsModular(package))
            throw new InvalidDataException("This file is not a modular signal project.");
        var validation = Validate(package);
        if (!validation.Succeeded)
            throw new InvalidDataException(string.Join(Environment.NewLine,
                validation.Diagnostics.Where(item => item.Severity == ProjectDiagnosticSeverity.Error).Select(item => item.Message)));
        return package;
    }

    /// <summary>Every problem is reported; only errors make the package invalid.</summary>
    public static ProjectPackageValidationResult Validate(SystemIntegrationProjectPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        var diagnostics = new List<ProjectPackageDiagnostic>();
        void Add(string code, string message) => diagnostics.Add(new(ProjectDiagnosticSeverity.Error, code, message));
        if (!IsModular(package))
            Add("UnsupportedProjectProfile", $"Project kind '{package.ProjectKind}' is not the {Kind} profile.");
        if (!Version.TryParse(package.SchemaVersion, out var schema) || schema.Major != 10)
            Add("UnsupportedModularSchema", $"Modular project schema '{package.SchemaVersion}' is not supported. This build accepts schema 10.x.");
        if (string.IsNullOrWhiteSpace(package.System?.Id))
            Add("MissingProjectIdentity", "A modular project requires a stable system identity.");
        if (package.PlantProgram is not { Modules: not null, IoInstances: not null, Connections: not null } program)
            Add("MissingModularProgram", "A modular project requires a plant program with modules, I/O instances and connections.");
        else
            diagnostics.AddRange(CheckDraftProgram(program).Select(item => new ProjectPackageDiagnostic(
                item.Severity == PlantTopologyDiagnosticSeverity.Error ? ProjectDiagnosticSeverity.Error : ProjectDiagnosticSeverity.Warning,
                item.Code, item.Message)));
        return new(diagnostics.All(item => item.Severity != ProjectDiagnosticSeverity.Error), diagnostics);
    }

    /// <summary>
    /// Applies the checks the workspace applies to every edit, so an opened draft is one the
    /// workspace could have produced; a failing program throws InvalidDataException.
    /// </summary>
    public static void RequireDraftProgram(ProjectPlantProgramDefinition program)
    {
        ArgumentNullException.ThrowIfNull(program);
        var errors = CheckDraftProgram(program).Where(item => item.Severity == PlantTopologyDiagnosticSeverity.Error).ToArray();
        if (errors.Length > 0)
            throw new InvalidDataException(string.Join(Environment.NewLine, errors.Select(item => item.Message)));
    }

    private static IReadOnlyList<PlantProgramDiagnostic> CheckDraftProgram(ProjectPlantProgramDefinition program)
    {
        var builder = new PlantProgramService(new SystemPointRegistry(), new ReusableBlockLibrary());
        try
        {
            // The I/O sources are resolved first; a program whose I/O records cannot be read has
            // nothing the later checks could rely on.
            _ = builder.GetIoSources(program);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return [new PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity.Error, "InvalidModularIo", exception.Message)];
        }
        return [.. ModularEquipmentPlan.Validate(program).Diagnostics, .. builder.ValidateCompressorSignals(program).Diagnostics];
    }

    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonOptions), JsonOptions)!;
}
