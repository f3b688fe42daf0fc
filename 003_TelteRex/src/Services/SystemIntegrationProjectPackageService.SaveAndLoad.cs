/*
 * Saves and loads system integration project packages as JSON files. The engineering-draft path
 * clones the preview, rebuilds its derived data from the topology and program, and validates it
 * with design consistency. Any Error-severity diagnostic stops that path; otherwise it hands the
 * package to SaveCore. Save and SavePending also go through SaveCore, which migrates the package,
 * validates it, snapshots it and writes it, turning exceptions into a failed result. Load reads
 * the primary file and, when that fails, tries the backup copy.
 */
using System.IO;
using System.Text.Json;
using TelteRex.Models;
using PidLab.Core;
using TelteRex.Services;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationProjectPackageService
{
    /// <summary>Prepares the Engineering draft and saves it authoritatively.</summary>
    public ProjectPackageOperationResult SaveEngineeringDraft(string path, SystemIntegrationProjectPackage preview)
    {
        // The permission check comes before any cloning or validation, so a denied caller triggers
        // no preparation work.
        if (!CanAuthorPreparation)
        {
            return AuthoringDenied();
        }
        var package = PrepareEngineeringDraftPackage(preview);
        // Design-consistency diagnostics are merged into the validation result, and any
        // Error-severity entry blocks the save, while warnings do not.
        var validation = IncludeDesignConsistency(package, Validate(package));
        if (validation.Diagnostics.Any(d => d.Severity == ProjectDiagnosticSeverity.Error))
        {
            return new(false, "Resolve the engineering draft validation errors before saving.", validation.Diagnostics);
        }
        // Passing false skips the PreparationSaveBlockReasonProvider check for this draft path.
        return SaveCore(path, package, false);
    }

    /// <summary>
    /// Runs the same preparation and validation as SaveEngineeringDraft, but without the permission
    /// check and without writing anything.
    /// </summary>
    public ProjectPackageValidationResult ReviewEngineeringDraft(SystemIntegrationProjectPackage preview)
    {
        var package = PrepareEngineeringDraftPackage(preview);
        return IncludeDesignConsistency(package, Validate(package));
    }

    private SystemIntegrationProjectPackage PrepareEngineeringDraftPackage(SystemIntegrationProjectPackage preview)
    {
        // Working on a clone leaves the caller's preview unchanged while the derived fields below
        // are overwritten.
        var package = CloneValue(preview);
        RefreshPackagedEquipmentPointIdentities(package);
        package.SystemModel = CreateSystemModel(package.PlantTopology);
        // A signal registry is built only when ProtocolEnable is non-null; otherwise null is
        // passed.
        var program = new PlantProgramService(_registry, new ReusableBlockLibrary(), package.PlantTopology.ProtocolEnable is null ? null : CreateSystemSignalRegistry(package.SystemModel));
        program.Load(package.PlantProgram);
        var currentGraph = package.Integration.Graph;
        // The graph composed from the topology is passed with the previous graph to
        // PreserveDetachedModules. Its result replaces the integration graph and feeds every
        // derived field below.
        var graph = program.PreserveDetachedModules(new PlantIntegrationGraphComposer().Compose(package.PlantTopology, currentGraph), currentGraph);
        package.Integration.Graph = graph;
        package.PlantProgram = program.CreateManifest(graph, package.PlantProgram, false);
        package.Integration.Constants = graph.Nodes
            .Where(n => n.Kind == VisualGraphNodeKind.Constant && n.Value is not null)
            .ToDictionary(n => n.Id, n => n.Value!.Value, StringComparer.Ordinal);
        package.Ownership.OutputClaims = graph.Nodes
            .Where(IsOutputNode)
            .Select(FormatOutputClaim)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();
        package.VisualLayout = graph.Nodes.Select(n => new ProjectVisualLayoutEntry { NodeId = n.Id, X = n.X, Y = n.Y, IsCollapsed = n.IsCollapsed }).ToList();
        package.ControlQualityMonitor = PlantControlQualityMonitorService.CreateRecommended(package.PlantTopology, graph);
        package.ActivationSafety = CreateActivationSafety(graph, DateTime.UtcNow);
        // Constants are keyed by node id with ordinal comparison, and ToDictionary throws if two
        // constant nodes share an id. Output claims are sorted ordinally for a stable order.
        return package;
    }

    public ProjectPackageOperationResult Save(string path, SystemIntegrationProjectPackage package)
    {
        // Passing true makes SaveCore consult the editor's save-block reason.
        if (!CanAuthorPreparation)
        {
            return AuthoringDenied();
        }
        return SaveCore(path, package, true);
    }

    private ProjectPackageOperationResult SaveCore(string path, SystemIntegrationProjectPackage package, bool checkCurrentEditor)
    {
        // These argument checks throw rather than return a failed result.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(package);
        // Plant-extension paths are rejected before anything else, so even modular packages cannot
        // be written there.
        if (PlantCompositionService.HasPlantExtension(path))
            return new(false, "Save a module as .quavodor; save an assembled plant from Plant Assembly as .modbusplant.",
                [new(ProjectDiagnosticSeverity.Error, "ProjectFileKind", "The .modbusplant extension is reserved for assembled plants.")]);
        // Modular packages go to SaveModularProfile and skip the editor check, migration and
        // validation below.
        if (ModularSignalPackageService.IsModular(package))
            return SaveModularProfile(path, package);
        // Only a non-empty reason blocks the save; a null provider or an empty string lets it
        // proceed.
        if (checkCurrentEditor && PreparationSaveBlockReasonProvider?.Invoke() is { Length: > 0 } reason)
        {
            return new(false, reason, [new(ProjectDiagnosticSeverity.Error, "UnsavedPreparation", reason)]);
        }
        // Migration, the schema version and a fresh activation safety are applied to the caller's
        // object before validation, so these changes remain even if validation fails.
        ProjectSystemDesignService.Migrate(package);
        package.SchemaVersion = CurrentSchemaVersion;
        package.ActivationSafety = CreateActivationSafety(package.Integration.Graph, DateTime.UtcNow);
        var validation = Validate(package);
        // This return happens before ModifiedUtc is stamped and before any write.
        if (!validation.Succeeded) return new(false, "Project validation failed; no file was changed.", validation.Diagnostics);
        package.System.ModifiedUtc = DateTime.UtcNow;
        // The recorded validation includes design consistency, but the returned result carries
        // only the basic validation diagnostics.
        RecordValidation(package, IncludeDesignConsistency(package, validation));
        // Any exception from snapshot creation or writing becomes a failed result, with
        // AtomicSaveFailed appended after the validation diagnostics.
        try
        {
            package.PreparedSnapshot = ProjectPreparedSnapshotService.Create(package);
            // The snapshot is assigned before serialization, so it is part of the written JSON.
            AtomicWrite(path, JsonSerializer.Serialize(package, JsonOptions));
            return new(true, "Saved portable project " + Path.GetFileName(path) + " atomically. System design, equipment and the included Plant Test are stored together.", validation.Diagnostics);
        }
        catch (Exception ex) { return new(false, "Atomic project save failed; the previous project file was retained.", [.. validation.Diagnostics, new(ProjectDiagnosticSeverity.Error, "AtomicSaveFailed", ex.Message)]); }
    }

    /// <summary>Keeps a valid, durable draft without changing the active declaration.</summary>
    public ProjectPackageOperationResult SavePending(string path, SystemIntegrationProjectPackage package)
    {
        // Any package with a non-null ProjectKind is refused here.
        if (package.ProjectKind is not null) return ModularWorkspaceRequired();
        var result = Save(path, package);
        if (result.Succeeded)
        {
            // Storing a clone keeps later edits to the caller's package out of the pending copy.
            // The path is made absolute before it is passed to the workspace and the events.
            PendingPackage = CloneValue(package);
            PendingProjectPath = Path.GetFullPath(path);
            WorkspacePaths.UseProject(PendingProjectPath);
            ProjectDraftSaved?.Invoke(PendingProjectPath);
            ReferenceTestChanged?.Invoke();
            return result with { Message = result.Message + " Changed System settings remain a draft until Apply / Activate." };
        }
        return result;
    }

    public ProjectPackageLoadResult Load(string path, bool allowBackupRecovery = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var primary = ReadAndValidate(path);
        // The primary result is returned unchanged when it succeeded or when recovery is disabled.
        if (primary.Succeeded || !allowBackupRecovery) return primary;
        var backupPath = BackupPath(path);
        if (!File.Exists(backupPath)) return primary;
        var backup = ReadAndValidate(backupPath);
        // If the backup also fails, the primary result is kept and the backup's diagnostics are
        // appended after its own.
        if (!backup.Succeeded) return primary with { Diagnostics = [.. primary.Diagnostics, .. backup.Diagnostics] };
        // A successful backup is reported under the original path, with RecoveredFromBackup set
        // and a warning appended.
        return backup with
        {
            SourcePath = path,
            RecoveredFromBackup = true,
            Diagnostics = [.. backup.Diagnostics, new(ProjectDiagnosticSeverity.Warning, "RecoveredFromBackup", "The primary project was invalid; loaded '" + Path.GetFileName(backupPath) + "'." )]
        };
    }
}
