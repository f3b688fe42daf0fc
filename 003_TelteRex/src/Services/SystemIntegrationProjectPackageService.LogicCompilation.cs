/*
 * Turns text logic into a saved project, reads and checks project files, and checks a packaged
 * graph or plant program against registries built from that same package. A compile loads a
 * template package, parses the logic file, writes the parsed graph and the data derived from it
 * into the loaded package in memory, and saves it to the output path. Reading goes through a fixed
 * order of steps: existence check, deserialisation, a shortcut for modular packages, snapshot
 * checks, migration and validation. ClearPending resets the pending selection kept by the service
 * and notifies listeners.
 */
using System.IO;
using System.Text.Json;
using TelteRex.Models;
using static TelteRex.Services.ProjectSystemDesignService;

namespace TelteRex.Services;

/// <summary>Validates, saves, and restores complete System Integration project packages.</summary>
public sealed partial class SystemIntegrationProjectPackageService
{
    /// <summary>
    /// The authoring check runs before the argument checks, so a caller without authoring rights
    /// gets AuthoringDenied even with blank paths. Every failure returns before Save, which is why
    /// each failure message says no output was written.
    /// </summary>
    public ProjectPackageOperationResult CompileLogicToProject(string logicPath, string templateProjectPath,
        string outputProjectPath)
    {
        if (!CanAuthorPreparation) return AuthoringDenied();
        ArgumentException.ThrowIfNullOrWhiteSpace(logicPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(templateProjectPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputProjectPath);
        // The template is read without falling back to its backup. Its loaded package is then
        // changed in memory and written to the output path, so the template file is left as it
        // was.
        var template = Load(templateProjectPath, allowBackupRecovery: false);
        if (!template.Succeeded || template.Package == null)
            return new ProjectPackageOperationResult(false,
                "The template .quavodor project is invalid; no output was written.", template.Diagnostics);
        IntegrationLogicTextParseResult logic;
        // Only read and permission errors are turned into a LogicReadFailed result here; syntax
        // problems in the text come back through logic.Diagnostics instead.
        try { logic = _logicText.Parse(File.ReadAllText(logicPath)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ProjectPackageOperationResult(false,
                "Text logic could not be read; no output was written.",
                [new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "LogicReadFailed", ex.Message)]);
        }
        if (!logic.Succeeded || logic.Document is null)
            return new ProjectPackageOperationResult(false,
                "Text logic contains errors; no output was written.",
                logic.Diagnostics.Select(ToPackageDiagnostic).ToArray());
        // The project id from the logic document replaces whatever id the template carried.
        ApplyGraphToPackage(template.Package, logic.Document.ProjectId, logic.Document.Graph);
        var saved = Save(outputProjectPath, template.Package);
        // On success only the message is replaced; the with expression keeps every other field of
        // the save result.
        return saved.Succeeded
            ? saved with { Message = $"Compiled {Path.GetFileName(logicPath)} into validated project {Path.GetFileName(outputProjectPath)}." }
            : saved;
    }

    /// <summary>
    /// A modular package returns as a success with no diagnostics and skips the snapshot checks,
    /// migration and Validate.
    /// </summary>
    private ProjectPackageLoadResult ReadAndValidate(string path)
    {
        try
        {
            if (!File.Exists(path))
                return Failure(path, "ProjectNotFound", $"Project file '{path}' was not found.");
            var json = File.ReadAllText(path);
            var package = JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(json, JsonOptions);
            if (package is null)
                return Failure(path, "EmptyProject", "The project file did not contain a package.");
            if (ModularSignalPackageService.IsModular(package))
                return new ProjectPackageLoadResult(true, ModularSignalPackageService.Parse(json), [], Path.GetFullPath(path));
            // A schema such as "10.2" must carry a prepared snapshot, while "9.0" need not. A
            // version that does not parse, such as an empty string, skips this check and the
            // migration step below.
            if (Version.TryParse(package.SchemaVersion, out var loadedSchema) && loadedSchema.Major == 10 &&
                package.PreparedSnapshot is null)
            {
                return Failure(path, "MissingPreparedSnapshot", "This prepared project is missing its snapshot identity. Restore an intact project copy.");
            }
            // This runs before Migrate, so the fingerprint is taken over the package as it was
            // stored. Any snapshot schema other than exactly "1.0" also fails.
            if (package.PreparedSnapshot is { } snapshot && (snapshot.SchemaVersion != "1.0" ||
                !string.Equals(snapshot.ContentSha256, ProjectPreparedSnapshotService.Fingerprint(package), StringComparison.Ordinal)))
            {
                return Failure(path, "PreparedSnapshotMismatch", "The saved preparation does not match its fingerprint. Restore an intact project copy.");
            }

            // Majors 8, 9 and 10 are migrated: "9.1" is, while "7.5" and "11.0" are not.
            if (Version.TryParse(package.SchemaVersion, out var schema) &&
                schema.Major is >= 8 and <= 10)
            {
                Migrate(package);
            }

            var result = Validate(package);
            // The package is returned only when validation passed, along with the file's full
            // path.
            return new ProjectPackageLoadResult(result.Succeeded,
                result.Succeeded ? package : null, result.Diagnostics, Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException
                                   or UnauthorizedAccessException)
        {
            // Only JSON, I/O, invalid-data and permission exceptions become ProjectReadFailed; any
            // other exception reaches the caller.
            return Failure(path, "ProjectReadFailed", ex.Message);
        }
    }

    /// <summary>
    /// A package without a SystemModel is checked against an empty model. Registry build errors
    /// come back as one error diagnostic instead of being thrown.
    /// </summary>
    private PlantProgramValidationResult ValidatePackagedPlantProgram(SystemIntegrationProjectPackage package,
        ProjectPlantProgramDefinition program, VisualIntegrationGraphDocument graph)
    {
        try
        {
            var registry = CreatePackageEquipmentRegistry(package);
            var signalRegistry = CreateSystemSignalRegistry(package.SystemModel ??
                new ProjectSystemModelDefinition());
            return new PlantProgramService(registry, new ReusableBlockLibrary(), signalRegistry).Validate(program, graph);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return new PlantProgramValidationResult(false,
                [new PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity.Error,
                    "InvalidPackagedPlantProgramEnvironment", ex.Message)]);
        }
    }

    /// <summary>
    /// The compiler is chosen by project id, and only its diagnostics are kept; any compiled result
    /// is discarded. Each compiler receives Clone(graph) rather than the caller's graph.
    /// </summary>
    private void CompileForValidation(SystemIntegrationProjectPackage package, string projectId,
        VisualIntegrationGraphDocument graph, ICollection<ProjectPackageDiagnostic> diagnostics)
    {
        try
        {
            var registry = CreatePackageEquipmentRegistry(package);
            var signalRegistry = CreateSystemSignalRegistry(package.SystemModel ?? new ProjectSystemModelDefinition());
            void AddDiagnostics(IEnumerable<VisualGraphDiagnostic> graphDiagnostics)
            {
                // Graph diagnostics reach the caller's collection through a DiagnosticScope that
                // is passed by ref to Validate.
                var scope = new DiagnosticScope { diagnostics = diagnostics };
                Validate(graphDiagnostics, ref scope);
            }
            switch (projectId)
            {
                case "water-loop":
                    AddDiagnostics(new VisualIntegrationGraphCompiler(registry).Compile(Clone(graph)).Diagnostics);
                    break;
                case "pump-interlock"
                    or "aggregate-alarm"
                    or "complete-chiller-plant":
                    AddDiagnostics(new ReusableIntegrationGraphCompiler(registry, new ReusableBlockLibrary(),
                        new ReusableFormulaCompiler(), runtime: null, systemSignals: signalRegistry).Compile(Clone(graph)).Diagnostics);
                    break;
                case "advanced-raw":
                    AddDiagnostics(_rawCompiler.Compile(Clone(graph)).Diagnostics);
                    break;
                // The switch compares strings exactly, so "Water-Loop" or an empty id lands here
                // as UnknownIntegrationProject.
                default:
                    diagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "UnknownIntegrationProject",
                        $"Integration project '{projectId}' is not supported."));
                    break;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            diagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "InvalidPackagedGraphEnvironment", ex.Message));
        }
    }

    /// <summary>
    /// The plant program manifest is built from the graph and the package's existing program, then
    /// loaded into the service's _plantProgram. Constants keep only Constant nodes that have a
    /// value, and ToDictionary throws if two of them share an id. Output claims are sorted
    /// ordinally, so the same graph always yields the same order. SystemModel is rebuilt from the
    /// package's PlantTopology, and ActivationSafety is stamped with the current UTC time.
    /// </summary>
    private void ApplyGraphToPackage(SystemIntegrationProjectPackage package, string projectId,
        VisualIntegrationGraphDocument graph)
    {
        package.Integration.ProjectId = projectId;
        package.Integration.Graph = Clone(graph);
        package.PlantProgram = _plantProgram.CreateManifest(graph, package.PlantProgram);
        _plantProgram.Load(package.PlantProgram);
        package.Integration.Constants = graph.Nodes
            .Where(item => item.Kind == VisualGraphNodeKind.Constant && item.Value.HasValue)
            .ToDictionary(item => item.Id, item => item.Value!.Value, StringComparer.Ordinal);
        package.Ownership.OutputClaims = graph.Nodes
            .Where(IsOutputNode)
            .Select(FormatOutputClaim)
            .OrderBy(item => item, StringComparer.Ordinal)
            .ToList();
        package.VisualLayout = graph.Nodes
            .Select(item => new ProjectVisualLayoutEntry
            {
                NodeId = item.Id,
                X = item.X,
                Y = item.Y,
                IsCollapsed = item.IsCollapsed
            })
            .ToList();
        package.SystemModel = CreateSystemModel(package.PlantTopology);
        package.ActivationSafety = CreateActivationSafety(graph, DateTime.UtcNow);
    }

    /// <summary>Discards an unsaved source selection without altering any saved file.</summary>
    public void ClearPending()
    {
        // Every piece of pending state is cleared before ReferenceTestChanged fires, so listeners
        // only see the cleared state. The event is skipped when it has no subscribers.
        PendingPackage = null;
        _latestReferenceTest = null;
        _comparisonReference = null;
        PendingProjectPath = string.Empty;
        WorkspacePaths.ClearProject();
        ReferenceTestChanged?.Invoke();
    }

    /// <summary>
    /// The backup is the project path with ".bak" appended, so "plant.quavodor" becomes
    /// "plant.quavodor.bak".
    /// </summary>
    public static string BackupPath(string projectPath) => projectPath + ".bak";
}
