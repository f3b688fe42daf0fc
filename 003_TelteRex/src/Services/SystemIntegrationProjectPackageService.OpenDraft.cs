/*
 * Opens a saved project as a pending, compiled draft while the active runtime keeps running. The
 * package is loaded (a backup may be used), modular packages are handed back at once, and other
 * packages go through topology and plant-program checks and several draft-only enrichments, each
 * logged in MigrationHistory. The graph is then compiled against a temporarily extended registry
 * catalog, the topology, program and monitor services are loaded, and any saved equipment
 * environment is restored with a rollback snapshot. Pending state, the fingerprint and the
 * reference tests are only set once all of this succeeds; the result message lists which
 * migrations ran.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationProjectPackageService
{
    public ProjectPackageOperationResult OpenAsCompiledDraft(string path)
    {
        // Backup recovery is allowed here, and when it was used the success message says so
        // through the recovered suffix.
        var load = Load(path, allowBackupRecovery: true);
        if (!load.Succeeded || load.Package is null)
            return new ProjectPackageOperationResult(false, "Project load failed; the active runtime was retained.", load.Diagnostics);
        // Modular packages stop here with success and ModularDraft set, so none of the later steps
        // run and PendingPackage and PendingProjectPath are left as they were.
        if (ModularSignalPackageService.IsModular(load.Package))
            return new ProjectPackageOperationResult(true,
                "Modular project draft validated for the modular workspace. Main HVAC preparation and runtime are unchanged.",
                load.Diagnostics)
            { ModularDraft = load.Package };
        // A topology that is missing or has no compressors is rebuilt from the package devices,
        // and that rebuilt topology is what gets validated next.
        if (load.Package.PlantTopology is null || load.Package.PlantTopology.Compressors.Count == 0)
            load.Package.PlantTopology = _topology.DeriveFromProjectDevices(
                load.Package.Devices, null);
        // Topology problems are mapped to package diagnostics: Error stays Error and every other
        // severity becomes Warning. They are appended after the load diagnostics.
        var topologyCheck = PlantIntegrationTopologyService.Validate(load.Package.PlantTopology);
        if (!topologyCheck.Succeeded)
        {
            var diagnostics = topologyCheck.Diagnostics.Select(item => new ProjectPackageDiagnostic(
                    item.Severity == PlantTopologyDiagnosticSeverity.Error ? ProjectDiagnosticSeverity.Error : ProjectDiagnosticSeverity.Warning,
                    item.Code, item.Message)).ToArray();
            return new ProjectPackageOperationResult(false,
                "Project plant topology is invalid; the active runtime was retained.",
                load.Diagnostics.Concat(diagnostics).ToArray());
        }
        // Each enrichment step reports a count, and a migration record is added only when that
        // count is positive, so a step that changes nothing leaves no history entry.
        int logicalRoleCount = EnrichSystemSignalLogicalRoles(load.Package);
        if (logicalRoleCount > 0)
            load.Package.MigrationHistory.Add(new ProjectMigrationRecord
            {
                TimestampUtc = DateTime.UtcNow,
                FromSchema = "system-model-without-logical-roles",
                ToSchema = "system-model-logical-roles-1.0",
                Message = $"Added {logicalRoleCount} topology-derived logical System Signal role(s) to the pending draft without changing runtime behavior."
            });
        var equipmentCapabilities = EquipmentDeviceClassificationService.EnrichMissingCapabilities(load.Package.Devices);
        if (equipmentCapabilities.DeviceCount > 0)
            load.Package.MigrationHistory.Add(new ProjectMigrationRecord
            {
                TimestampUtc = DateTime.UtcNow,
                FromSchema = "equipment-devices-without-capabilities",
                ToSchema = "equipment-device-capabilities-1.0",
                Message = $"Classified {equipmentCapabilities.DeviceCount} physical equipment device(s) "
                    + $"with {equipmentCapabilities.CapabilityCount} topology-neutral capability declaration(s) in the pending draft. "
                    + "System Signals, communication settings, and active runtime were unchanged."
            });
        // Profile assignment runs after capability classification, on the same device list.
        var equipmentProfiles = _equipmentProfiles.EnrichMissingProfiles(
            load.Package.Devices);
        if (equipmentProfiles.DeviceCount > 0)
            load.Package.MigrationHistory.Add(new ProjectMigrationRecord
            {
                TimestampUtc = DateTime.UtcNow,
                FromSchema = "equipment-devices-without-profiles",
                ToSchema = "equipment-profile-contracts-1.0",
                Message = $"Assigned {equipmentProfiles.DeviceCount} recognized physical equipment device(s) "
                    + $"to versioned profiles containing {equipmentProfiles.PointRoleCount} stable native point-role contracts "
                    + "in the pending draft. Connections, Unit IDs, System Signals, protocol endpoints, and active runtime were unchanged."
            });
        // The flag only drives the legacy-main sentence in the final message.
        bool migratedLegacyPlantTopology = false;
        // Whether the heat-exchanger migration applies is decided now, on the topology as
        // validated. Its history record is written only after compilation succeeds and the
        // topology service has loaded it.
        bool requiresMigration = load.Package.PlantTopology.Compressors.Any(new CompressorSelectionScope { load = load, owner = this }.HasHeatExchangerEconomizer);
        // A missing or empty plant program is built as a manifest around the stored integration
        // graph. That graph is then kept as is instead of being flattened.
        if (load.Package.PlantProgram is null || load.Package.PlantProgram.Modules.Count == 0)
        {
            load.Package.PlantProgram = _plantProgram.CreateManifest(load.Package.Integration.Graph);
            load.Package.MigrationHistory.Add(new ProjectMigrationRecord
            {
                TimestampUtc = DateTime.UtcNow,
                FromSchema = "8.0-single-graph",
                ToSchema = "8.0+plant-program-1.0",
                Message = "Wrapped the compatibility integration graph as legacy-main without changing runtime behavior."
            });
            migratedLegacyPlantTopology = true;
        }
        else
        {
            // An existing program is checked against the package and its stored graph, and
            // failures use the same severity mapping as the topology check.
            var programCheck = ValidatePackagedPlantProgram(
                load.Package, load.Package.PlantProgram, load.Package.Integration.Graph);
            if (!programCheck.Succeeded)
            {
                var diagnostics = programCheck.Diagnostics.Select(item => new ProjectPackageDiagnostic(
                    item.Severity == PlantTopologyDiagnosticSeverity.Error ? ProjectDiagnosticSeverity.Error : ProjectDiagnosticSeverity.Warning,
                    item.Code, item.Message)).ToArray();
                return new ProjectPackageOperationResult(false,
                    "Project plant program is invalid; the active runtime was retained.",
                    load.Diagnostics.Concat(diagnostics).ToArray());
            }

            var graph = load.Package.Integration.Graph;
            // The graph is rebuilt from the program, but nodes and links are sorted back into
            // their order in the stored graph. IDs not found there get int.MaxValue and go last,
            // and OrderBy is stable. For example, stored nodes [b, a] and flattened [a, b, c] give
            // [b, a, c].
            var flattened = _plantProgram.Flatten(load.Package.PlantProgram);
            var nodeOrder = graph.Nodes.Select((node, index) => (node.Id, index)).ToDictionary(item => item.Id, item => item.index, StringComparer.Ordinal);
            var linkOrder = graph.Links.Select((link, index) => (link.Id, index)).ToDictionary(item => item.Id, item => item.index, StringComparer.Ordinal);
            flattened.Nodes = flattened.Nodes.OrderBy(node => nodeOrder.GetValueOrDefault(node.Id, int.MaxValue)).ToList();
            flattened.Links = flattened.Links.OrderBy(link => linkOrder.GetValueOrDefault(link.Id, int.MaxValue)).ToList();
            load.Package.Integration.Graph = flattened;
        }
        // Safety metadata is created only when the fingerprint is null, empty or whitespace.
        // Because this runs after flattening, the fingerprint covers the graph that is about to be
        // compiled.
        bool legacySafetyAdded = string.IsNullOrWhiteSpace(load.Package.ActivationSafety?.GraphFingerprintSha256);
        if (legacySafetyAdded)
        {
            load.Package.ActivationSafety = CreateActivationSafety(load.Package.Integration.Graph, DateTime.UtcNow);
            load.Package.MigrationHistory.Add(new ProjectMigrationRecord
            {
                TimestampUtc = DateTime.UtcNow,
                FromSchema = "8.0-pre-activation-safety",
                ToSchema = "8.0+activation-safety-1.0",
                Message = "Added a graph fingerprint and mandatory pre-activation revalidation. The active runtime was not changed."
            });
        }

        // If the system model cannot be prepared, any previously pending package and path are
        // cleared before the failure is returned.
        var preparationDiagnostics = EnsureSystemModelAvailable(load.Package.SystemModel);
        if (preparationDiagnostics.Count > 0)
        {
            PendingPackage = null;
            PendingProjectPath = string.Empty;
            return new ProjectPackageOperationResult(false,
                "Project System model could not be prepared; the active runtime was retained.",
                load.Diagnostics.Concat(preparationDiagnostics).ToArray());
        }

        // The draft is loaded into the graph service before the registry snapshot is taken. The
        // package's equipment catalog is registered only for the compile, and the finally block
        // restores the catalog even when compilation throws.
        _graph.LoadPackagedDraft(load.Package.Integration.ProjectId, load.Package.Integration.Graph, load.Package.System.Name);
        var snapshot = _registry.CaptureCatalog();
        VisualGraphCompileResult compiled;
        try
        {
            if (load.Package.EquipmentEnvironment is not null)
                EnsurePackageEquipmentCatalogRegistered(load.Package);
            compiled = _graph.CompileDraft();
        }
        finally { _registry.RestoreCatalog(snapshot); }
        // A failed compile also clears pending state. Compiler diagnostics are converted and
        // placed after the load diagnostics.
        if (!compiled.Succeeded)
        {
            PendingPackage = null;
            PendingProjectPath = string.Empty;
            var diagnostics = load.Diagnostics.Concat(compiled.Diagnostics.Select(ToPackageDiagnostic)).ToArray();
            return new ProjectPackageOperationResult(false, "Project graph compilation failed; the active runtime was retained.", diagnostics);
        }

        // The package then keeps the topology service's Current value, not the object that was
        // passed in.
        _topology.Load(load.Package.PlantTopology);
        load.Package.PlantTopology = _topology.Current;
        if (requiresMigration)
            load.Package.MigrationHistory.Add(new ProjectMigrationRecord
            {
                TimestampUtc = DateTime.UtcNow,
                FromSchema = "plant-topology-1.0-shared-heat-exchanger",
                ToSchema = "plant-topology-1.0+per-compressor-heat-exchanger",
                Message = "Seeded one heat-exchanger definition per assigned compressor from the circuit template. The existing compiled graph remains behavior-preserving until Configure Plant is applied."
            });
        _plantProgram.Load(load.Package.PlantProgram);
        // A monitor with null or empty groups is replaced by the recommended one built from the
        // final topology and graph. The monitor service is optional and loads only if present.
        if (load.Package.ControlQualityMonitor?.Groups is not { Count: > 0 })
            load.Package.ControlQualityMonitor =
                PlantControlQualityMonitorService.CreateRecommended(
                    load.Package.PlantTopology, load.Package.Integration.Graph);
        _controlQualityMonitor?.Load(load.Package.ControlQualityMonitor);
        if (load.Package.EquipmentEnvironment is { } environment)
        {
            // Missing initial I/O inputs are filled from the package's legacy data before the
            // environment is restored.
            if (environment.IoInitialInputs is null)
                environment.IoInitialInputs = RestoreLegacyIoInputs(load.Package);

            // This snapshot records the live settings from before the open: compressors 1 through
            // LiveCompressorCount, the simulation mode (or the legacy mode), the I/O inputs,
            // runtime limits and the point configuration. The catch block restores from it.
            var environmentSnapshot = new ProjectEquipmentEnvironment
            {
                Compressors = Enumerable.Range(1, _settings.LiveCompressorCount)
                    .Select(compressor => CloneValue(_settings.GetCompressorSelection(compressor)))
                    .ToList(),
                SimulationMode = SimulationModeProvider?.Invoke() ?? LoadLegacyMode(),
                IoInitialInputs = IoInitialInputsProvider?.Invoke(),
                RuntimeLimits = RuntimeLimitsProvider?.Invoke() ?? new List<ProjectCompressorRuntimeLimit>(),
                IoPointConfiguration = _pointConfigFunctions.CaptureProjectConfiguration()
            };
            // I/O settings, the point-config source and path, and SourceProjectPath are all read
            // before Capture runs, so a rollback returns them to their state from before this
            // open.
            var rollbackIo = CloneValue(_settings.GetIoConnectionSettings());
            var rollbackSource = _pointConfigFunctions.SourceKind;
            var rollbackPath = _pointConfigFunctions.LoadedProjectPath;
            string? rollbackProject = ProjectPortableEnvironment.SourceProjectPath;
            ProjectPortableEnvironment.Capture(environmentSnapshot, _simulationSettings);
            var rollbackCompressors = CloneValue(_settings.GetCompressorConnectionSettings());
            try
            {
                // Listeners are notified first, then connections are imported, then the
                // environment is restored with the project's full path as its source.
                EquipmentEnvironmentRestoring?.Invoke();
                ImportConnections(load.Package);
                RestoreEquipmentEnvironment(environment, Path.GetFullPath(path), PointConfigSourceKind.Project, null);
            }
            catch (Exception exception)
            {
                // A restore failure is reported as an error diagnostic, after which I/O and
                // compressor connection settings and the snapshot environment are put back. If the
                // rollback itself throws, a second diagnostic is added, and the failure is
                // returned either way with pending state untouched.
                var diagnostics = load.Diagnostics.ToList();
                diagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error,
                    "EquipmentEnvironmentRestoreFailed", exception.Message));
                try
                {
                    _settings.SaveIoConnectionSettings(rollbackIo);
                    _settings.SaveCompressorConnectionSettings(rollbackCompressors);
                    RestoreEquipmentEnvironment(environmentSnapshot, rollbackPath, rollbackSource, rollbackProject);
                }
                catch (Exception rollbackException)
                {
                    diagnostics.Add(new ProjectPackageDiagnostic(
                        ProjectDiagnosticSeverity.Error,
                        "EquipmentEnvironmentRollbackFailed",
                        rollbackException.Message));
                }
                return new ProjectPackageOperationResult(false,
                    "Project equipment could not be restored. Communications remain stopped; review the diagnostics.", diagnostics);
            }
        }
        // Commit point. The preparation fingerprint is taken from the fully enriched package,
        // which includes the migration records added above.
        PendingPackage = load.Package;
        _openedPreparationFingerprint = ProjectPreparedSnapshotService.Fingerprint(PendingPackage);
        // Reference tests are stored as clones. When no comparison reference exists, it falls back
        // to its own separate clone of the reference test, or to null if there is none.
        _latestReferenceTest = load.Package.ReferenceTest is null ? null : CloneValue(load.Package.ReferenceTest);
        _comparisonReference = load.Package.ComparisonReference is null
            ? load.Package.ReferenceTest is null ? null : CloneValue(load.Package.ReferenceTest)
            : CloneValue(load.Package.ComparisonReference);
        ReferenceTestChanged?.Invoke();
        // Marks initial protocol inputs as still needing to be applied for the newly pending
        // draft.
        _protocolInitialInputsPending = true;
        // Any stored "activation" review entry is removed from the design before the draft is
        // published.
        PendingPackage.SystemDesign?.Reviews.Remove("activation");
        // The workspace switches to the project's full path before ProjectDraftOpened is raised.
        PendingProjectPath = Path.GetFullPath(path);
        WorkspacePaths.UseProject(PendingProjectPath);
        ProjectDraftOpened?.Invoke(load.Package);
        // Each suffix is empty unless its step actually ran, and they are joined in a fixed order
        // after the environment note.
        string recovered = load.RecoveredFromBackup ? " The validated backup was used." : string.Empty;
        string migrated = migratedLegacyPlantTopology
            ? " Its single graph was wrapped as legacy-main." : string.Empty;
        string safetyAdded = legacySafetyAdded
            ? " Activation safety metadata was added." : string.Empty;
        string perCompressor = requiresMigration
            ? " Per-compressor heat-exchanger settings were seeded without regenerating the graph." : string.Empty;
        string capabilities = equipmentCapabilities.DeviceCount > 0
            ? $" {equipmentCapabilities.DeviceCount} equipment device(s) received draft-only capability classifications." : string.Empty;
        string profiles = equipmentProfiles.DeviceCount > 0
            ? $" {equipmentProfiles.DeviceCount} recognized equipment device(s) "
                + "received draft-only versioned profile references." : string.Empty;
        string environmentSuffix = load.Package.EquipmentEnvironment is null
            ? string.Empty
            : " Saved compressor and I/O settings and XML functions were restored; equipment communications are stopped.";
        return new ProjectPackageOperationResult(true,
            $"Loaded and compiled {load.Package.System.Name} as a pending project.{environmentSuffix}{recovered}{migrated}{safetyAdded}{perCompressor}{capabilities}{profiles} Select Apply / Activate to replace the active runtime.",
            load.Diagnostics);
    }
}
