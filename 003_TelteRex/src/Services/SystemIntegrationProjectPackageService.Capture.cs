/*
 * Builds a project package from the live registry snapshot, draft graph, topology, settings and
 * runtime period, and carries forward fields from the pending package where one exists, cloning
 * them so the result shares no mutable objects with it. Injected provider delegates, when set,
 * take precedence over pending values. After the package is assembled, later steps mutate it in a
 * fixed order: legacy migration record, portable environment, design migration, optional test
 * plan, point identity refresh, reference and comparison data, and validation. Validation runs
 * last so it sees every earlier change.
 */
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationProjectPackageService
{
    /// <summary>
    /// A blank name becomes "My Chiller Plant", but a blank stableSystemId falls back to the
    /// pending system id and only then to CreateStableId, which receives the untrimmed original
    /// name.
    /// </summary>
    public SystemIntegrationProjectPackage CaptureCurrent(string name, string description, string? stableSystemId = null)
    {
        // One timestamp is shared by ModifiedUtc, CreatedUtc when there is no pending package, the
        // migration record, activation safety and the validation time, so they all match.
        var timestamp = DateTime.UtcNow;
        var pending = PendingPackage;
        var snapshot = _registry.CreateSnapshot();
        var graph = _graph.GetDraftSnapshot();
        var topology = _topology.Current;
        // The manifest is built from the draft graph, seeded with the pending plant program, and
        // is loaded into the plant program service before the package exists, so capture has this
        // side effect even though it returns a new object.
        var plantProgram = _plantProgram.CreateManifest(graph, pending?.PlantProgram, false);
        _plantProgram.Load(plantProgram);
        // Connections and devices are sorted ordinally by id, so repeated captures of the same
        // state list them in the same order.
        var connections = snapshot.Connections.OrderBy(item => item.Id.Value, StringComparer.Ordinal).Select(CreateConnection).ToList();
        // The live compressor count is clamped to 1–8, so a setting of 0 yields 1 and a setting of
        // 12 yields 8.
        var activeCompressors=Math.Clamp(_settings.LiveCompressorCount,1,8);
        // Devices whose id parses to a compressor number above the active count are dropped; with
        // 2 active, compressor-3 is excluded, while devices that are not compressors always pass.
        var devices = snapshot.Devices.Where(item=>!TryGetCompressorNumber(item.Id.Value,out var compressorNumber)||compressorNumber<=activeCompressors).OrderBy(item => item.Id.Value, StringComparer.Ordinal).Select(CreateDevice).ToList();
        // Each active compressor without a device whose StableId is compressor-N is built from its
        // settings selection and appended after the sorted list, so these added devices are not in
        // ordinal order.
        for(var number=1;number<=activeCompressors;number++)if(!devices.Any(item=>item.StableId==$"compressor-{number}")){var selection=_settings.GetCompressorSelection(number);devices.Add(CreateDevice(new SystemDeviceDefinition(SystemPointFoundationService.GetCompressorDeviceId(number),SystemPointFoundationService.CompressorConnectionId,$"Compressor {number}","Compressor",selection.SelectedModel,(byte)number)));}
        // This set limits SystemPointIdentities and SavedScenarioInputs to points owned by devices
        // that made it into the package.
        var packagedDeviceIds = devices.Select(item => item.StableId).ToHashSet(StringComparer.Ordinal);
        var liveMode = LoadLegacyMode();
        // A pending legacy choice that still awaits the user is kept; otherwise a fresh selection
        // is derived from the live mode.
        var legacySelection = pending?.LegacySimulation.RequiresUserChoice == true
            ? CloneValue(pending.LegacySimulation)
            : CreateLegacySelection(liveMode);
        // Within the initializer, provider results override pending values, and DisplayUnitSystem
        // defaults to "Engineering". Saved scenario inputs include only points with a non-null
        // state, each serialized using its runtime type. The cycle time uses a checked cast, so a
        // period too large for int throws OverflowException instead of wrapping.
        var package = new SystemIntegrationProjectPackage
        {
            SchemaVersion = CurrentSchemaVersion,
               SystemDesign=pending?.SystemDesign is null ? null : CloneValue(pending.SystemDesign), PlantTest=pending?.PlantTest is null ? null : CloneValue(pending.PlantTest),
            DisplayUnitSystem = DisplayUnitSystemProvider?.Invoke()
                ?? pending?.DisplayUnitSystem
                ?? "Engineering",
            TrendPreferences = TrendPreferencesProvider?.Invoke() ?? (pending?.TrendPreferences is { } trendPreferences
                ? CloneValue(trendPreferences)
                : null),
            ProtocolInitialInputs = CaptureProtocolInitialInputs(usePendingDraft: true),
            EquipmentEnvironment = new ProjectEquipmentEnvironment
            {
                Compressors = Enumerable.Range(1, activeCompressors).Select(number => CloneValue(_settings.GetCompressorSelection(number))).ToList(),
                SimulationMode = SimulationModeProvider?.Invoke() ?? liveMode,
                RuntimeLimits = RuntimeLimitsProvider?.Invoke()
                    ?? CloneValue(pending?.EquipmentEnvironment?.RuntimeLimits
                        ?? new List<ProjectCompressorRuntimeLimit>()),
                IoInitialInputs = IoInitialInputsProvider?.Invoke()
                    ?? pending?.EquipmentEnvironment?.IoInitialInputs,
                IoPointConfiguration = _pointConfigFunctions.CaptureProjectConfiguration()
            },
            System = new ProjectSystemIdentity
            {
                Id = string.IsNullOrWhiteSpace(stableSystemId) ? pending?.System.Id ?? CreateStableId(name) : stableSystemId.Trim(),
                Name = string.IsNullOrWhiteSpace(name) ? "My Chiller Plant" : name.Trim(),
                Description = description?.Trim() ?? string.Empty,
                CreatedUtc = pending?.System.CreatedUtc ?? timestamp,
                ModifiedUtc = timestamp
            },
            SystemModel = CreateSystemModel(topology), Connections = connections, Devices = devices,
            EquipmentBindings = pending?.EquipmentBindings?.Select(CloneValue).ToList() ?? new List<ProjectEquipmentBindingDefinition>(),
            Protocol = pending?.Protocol is null ? new ProjectProtocolConfiguration() : CloneValue(pending.Protocol),
            PlantTopology = topology,
            PlantProgram = plantProgram,
            ControlQualityMonitor = _controlQualityMonitor?.CaptureForDraft(topology,graph,pending?.ControlQualityMonitor)
                ?? pending?.ControlQualityMonitor
                ?? PlantControlQualityMonitorService.CreateRecommended(topology,graph),
            SystemPointIdentities = snapshot.Points.Where(item => PointBelongsToPackagedDevice(item.Definition.Id.Value, packagedDeviceIds))
                .Select(item => item.Definition.Id.Value).OrderBy(item => item, StringComparer.Ordinal).ToList(),
            Integration = new ProjectIntegrationDefinition
            {
                ProjectId = _graph.ProjectId, Graph = graph,
                Constants = graph.Nodes.Where(item => item.Kind == VisualGraphNodeKind.Constant && item.Value.HasValue)
                    .ToDictionary(item => item.Id, item => item.Value!.Value, StringComparer.Ordinal)
            },
            TimingPolicy = new ProjectTimingPolicy
            {
                CycleMilliseconds = checked((int)Math.Round(_runtime.Period.TotalMilliseconds)),
                UsesSimulationTime = true, PhysicalDelaysRequireBlocks = true
            },
            Ownership = new ProjectOwnershipConfiguration
            {
                OwnerId = "SystemIntegration", OwnerKind = OutputOwnerKind.SystemIntegration,
                OutputClaims = graph.Nodes.Where(IsOutputNode).Select(FormatOutputClaim)
                    .OrderBy(item => item, StringComparer.Ordinal).ToList()
            },
            VisualLayout = graph.Nodes.Select(item => new ProjectVisualLayoutEntry
            { NodeId = item.Id, X = item.X, Y = item.Y, IsCollapsed = item.IsCollapsed }).ToList(),
            SavedScenarioInputs = snapshot.Points.Where(item => item.State.Value != null
                && PointBelongsToPackagedDevice(item.Definition.Id.Value, packagedDeviceIds))
                .Select(item => new ProjectScenarioInput
                {
                    SystemPointId = item.Definition.Id.Value, DataType = item.Definition.DataType,
                    Value = JsonSerializer.SerializeToElement(item.State.Value, item.State.Value!.GetType(), JsonOptions)
                }).ToList(),
            LegacySimulation = legacySelection,
            ActivationSafety = CreateActivationSafety(graph, timestamp),
            MigrationHistory = pending?.MigrationHistory.Select(CloneValue).ToList() ?? new List<ProjectMigrationRecord>(),
            LegacyRouteMigration = pending?.LegacyRouteMigration is null ? new ProjectLegacyRouteMigrationDefinition() : CloneValue(pending.LegacyRouteMigration),
            ExtensionData = pending?.ExtensionData?.ToDictionary(
                item => item.Key,
                item => item.Value.Clone(),
                StringComparer.Ordinal) ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        };
        // The record is added only when no existing entry has the same message, so capturing
        // repeatedly does not duplicate it.
        if (package.LegacySimulation.RequiresUserChoice && !package.MigrationHistory.Any(
                item => string.Equals(item.Message, package.LegacySimulation.MigrationMessage, StringComparison.Ordinal)))
        {
            package.MigrationHistory.Add(new ProjectMigrationRecord
            {
                TimestampUtc = timestamp, FromSchema = "legacy-settings",
                ToSchema = CurrentSchemaVersion, Message = package.LegacySimulation.MigrationMessage
            });
        }
        // Copies the simulation settings into the environment after it has been built, so this
        // overwrites whatever the initializer set.
        ProjectPortableEnvironment.Capture(package.EquipmentEnvironment,_simulationSettings);
ProjectSystemDesignService.Migrate(package);
        // The test plan provider is optional; when it is unset or returns null, the test is not
        // captured.
        var plan = PlantTestPlanProvider?.Invoke();
        if (plan is not null)
            ProjectSystemDesignService.CaptureTest(package, plan, false);
        // Point identities are refreshed after design migration and test capture, because both can
        // change the packaged equipment.
        RefreshPackagedEquipmentPointIdentities(package);
        var reference = LatestReferenceTest;
        // The latest reference test is attached only when it was taken on a project with the same
        // system id.
        if (reference?.TestedProject?.System.Id == package.System.Id)
            package.ReferenceTest = CloneValue(reference);
        AttachComparisonReference(package);
        // Design consistency results are merged into the validation result, and each diagnostic is
        // stored as "Severity: Code: Message", with Passed copied from Succeeded.
        var packageValidation = IncludeDesignConsistency(package, Validate(package));
        package.Validation = new ProjectValidationStatus
        {
            ValidatedUtc = timestamp,
            Passed = packageValidation.Succeeded,
            Diagnostics = packageValidation.Diagnostics
                .Select(item => $"{item.Severity}: {item.Code}: {item.Message}").ToList()
        };
        return package;
    }
}
