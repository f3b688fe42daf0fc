/*
 * Stages Configure Plant edits into a pending project package without changing the active runtime,
 * and wires up the service's dependencies. Staging clones the pending package, or captures the
 * current runtime when nothing is staged yet, then replaces the topology-owned parts and stores
 * the result in PendingPackage. Later draft captures, catalog previews and migration analysis read
 * from that same pending package. Compressor device overrides are folded into the package's
 * equipment environment, and a behavior asset is added when a compressor's identity or table
 * source mode changes and no matching asset exists. Every public or internal constructor forwards
 * to one private constructor, which rejects missing required dependencies and fills some optional
 * ones with defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationProjectPackageService
{
    private readonly IntegrationLogicTextService _logicText = new();
    /// <summary>
    /// The same catalog instance is passed to the legacy route migration service in the
    /// constructor, so both work from one set of profiles.
    /// </summary>
    private readonly EquipmentProfileCatalog _equipmentProfiles = EquipmentProfileCatalog.Default;

    /// <summary>
    /// Holds the full path of the draft document, or an empty string when no draft location is set;
    /// RestoreDraftLocation assigns it.
    /// </summary>
    public string PendingProjectPath { get; private set; } = string.Empty;
    private string _activatedReferenceSignature = string.Empty;
    /// <summary>
    /// Folds one compressor device's string overrides into the matching CompressorSelectionSettings
    /// entry, matched by compressor number. It also appends a behavior asset when the selection is
    /// new or its identity or source mode changed and no suitable asset already exists. If the
    /// package has no equipment environment, nothing happens.
    /// </summary>
    private static void SynchronizeStagedCompressorBehavior(
        SystemIntegrationProjectPackage package,
        int number,
        ProjectDeviceDefinition device)
    {
        var environment = package.EquipmentEnvironment;
        if (environment is null)
        {
            return;
        }

        // Compressor numbers must be unique in this list, because SingleOrDefault throws
        // InvalidOperationException when two entries share a number.
        var existing = environment.Compressors.SingleOrDefault(c => c.CompressorNumber == number);
        // The existing entry is cloned rather than edited, so it keeps its old values for the
        // identity and mode comparison below.
        var selection = existing is null
            ? new CompressorSelectionSettings { CompressorNumber = number }
            : CloneValue(existing);
        selection.CompressorType = GetOverride(device, "compressorType", selection.CompressorType);
        // Unlike the other fields, the model falls back to the device's own Model rather than the
        // previous selection when no override is present.
        selection.SelectedModel = GetOverride(device, "selectedModel", device.Model);
        selection.SelectedRefrigerant = GetOverride(device, "selectedRefrigerant", selection.SelectedRefrigerant);
        selection.LiftMode = GetOverride(device, "liftMode", selection.LiftMode);
        selection.BehaviorTableSourceMode = GetOverride(device, "behaviorTableSourceMode", selection.BehaviorTableSourceMode);
        // Parsed with invariant culture, so "230.5" gives 230.5 whatever the UI locale is; missing
        // or unparseable text keeps the earlier voltage.
        if (device.DeviceMapOverrides.TryGetValue("configuredVoltage", out var voltage)
            && double.TryParse(voltage, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            selection.ConfiguredVoltage = value;
        }

        // This uses the default integer parse, so "60" gives 60, while "60.0" fails and leaves the
        // earlier frequency in place.
        if (device.DeviceMapOverrides.TryGetValue("frequencyHz", out var frequency)
            && int.TryParse(frequency, out var frequencyHz))
        {
            selection.FrequencyHz = frequencyHz;
        }

        var identity = ProjectPortableEnvironment.Identity(selection);
        // For example, an existing entry switched from "Trained" to "trained" is not a change,
        // because the mode comparison ignores case; a changed model that alters the identity is a
        // change.
        var modeChanged = existing is null
            || ProjectPortableEnvironment.Identity(existing) != identity
            || !string.Equals(existing.BehaviorTableSourceMode, selection.BehaviorTableSourceMode,
                System.StringComparison.OrdinalIgnoreCase);
        // Replacing the entry at its own index keeps the list order stable for callers that
        // enumerate compressors.
        if (existing is null)
        {
            environment.Compressors.Add(selection);
        }
        else
        {
            environment.Compressors[environment.Compressors.IndexOf(existing)] = selection;
        }

        // The mode string parses ignoring case, and IsDefined rejects numeric strings such as "7"
        // that parse but name no member. An asset counts as already present when it has the same
        // identity and mode and belongs to this compressor or to no compressor.
        if (modeChanged
            && System.Enum.TryParse<CompressorBehaviorTableSourceMode>(
                selection.BehaviorTableSourceMode, true, out var mode)
            && System.Enum.IsDefined(mode)
            && (environment.BehaviorAssets is null || !environment.BehaviorAssets.Any(a =>
                a.Identity == identity && a.SourceMode == mode
                && (a.CompressorNumber == number || !a.CompressorNumber.HasValue))))
        {
            // Looks up a library table for this identity and mode, using the trained-tables folder
            // from the simulation settings when one is configured.
            var resolution = new CompressorBehaviorTableResolver().ResolveLibrary(
                identity,
                environment.SimulationConfiguration?.StateBasedSimulation?.TrainedTablesPath,
                mode);
            // When no table file exists, the asset stores no JSON and an empty digest, instead of
            // failing.
            var json = resolution.Exists ? File.ReadAllText(resolution.TablePath) : null;
            // Profile lookup order: an asset for this identity and this compressor, then a shared
            // asset for the identity, then the library profile for the identity.
            var inheritedProfile = environment.BehaviorAssets?.FirstOrDefault(a =>
                    a.Identity == identity && a.CompressorNumber == number)?.ModelProfile
                ?? environment.BehaviorAssets?.FirstOrDefault(a =>
                    a.Identity == identity && !a.CompressorNumber.HasValue)?.ModelProfile
                ?? new CompressorModelProfileService().ResolveLibrary(identity).Profile;
            // The asset list is created lazily on the first asset added.
            environment.BehaviorAssets ??= [];
            // The profile is cloned so that the new asset does not share a profile instance with
            // the asset it was inherited from.
            environment.BehaviorAssets.Add(new ProjectBehaviorAsset
            {
                CompressorNumber = number,
                Identity = identity,
                SourceMode = mode,
                TableJson = json,
                TableSha256 = json is null ? string.Empty : ProjectPortableEnvironment.Digest(json),
                ModelProfile = CloneValue(inheritedProfile)
            });
        }
    }

    /// <summary>
    /// Runs the communication setup review over the package's connections and protocol channels,
    /// treating a missing protocol as having no channels. It returns a new result that succeeds
    /// only if the earlier validation succeeded and the review found zero issues, with review
    /// diagnostics appended after the existing ones.
    /// </summary>
    private static ProjectPackageValidationResult IncludeCommunicationConsistency(
        SystemIntegrationProjectPackage package,
        ProjectPackageValidationResult validation)
    {
        var issues = CommunicationSetupValidation.Review(
            package.Connections,
            package.Protocol?.Channels ?? []);
        return new ProjectPackageValidationResult(
            validation.Succeeded && issues.Count == 0,
            validation.Diagnostics.Concat(issues.Select(i => i.ToDiagnostic())).ToArray());
    }

    /// <summary>Saves staged or retained runtime changes while keeping the active runtime unchanged.</summary>
    public ProjectPackageOperationResult SaveMachineEditorCheckpoint(string path, string name, string description)
        => SavePending(path, CaptureModuleEditorDraft(name, description));

    /// <summary>
    /// Captures the current runtime as a package. When a plain draft is staged (ProjectKind null),
    /// the runtime's devices and connections are replaced with clones of the staged ones. When
    /// nothing is staged, or the staged package has a kind, the runtime capture is returned as it
    /// is.
    /// </summary>
    public SystemIntegrationProjectPackage CaptureModuleEditorDraft(string name, string description)
    {
        var staged = PendingPackage;
        var package = CaptureCurrent(name, description, null);
        if (staged is not null && staged.ProjectKind is null)
        {
            // Keep exactly the equipment that Configure Plant decided to stage or retain.
            // This prevents a new sidecar/block from being baked in as permanent state.
            package.Devices = staged.Devices.Select(CloneValue).ToList();
            package.Connections = staged.Connections.Select(CloneValue).ToList();
            // Point identities are rebuilt after the device list is swapped, so they describe the
            // staged devices instead of the runtime's devices.
            RefreshPackagedEquipmentPointIdentities(package);
        }
        return package;
    }

    /// <summary>
    /// Builds a registry from the pending plain draft, replays its saved scenario inputs into it,
    /// and installs the resulting catalog in the live registry. When nothing is staged, or the
    /// staged package has a kind, the method returns without touching the registry.
    /// </summary>
    public void UsePendingMachineEditorCatalog()
    {
        var package = PendingPackage;
        if (package is null || package.ProjectKind is not null)
        {
            return;
        }

        var candidate = CreatePackageEquipmentRegistry(package);
        foreach (var preparedInput in package.SavedScenarioInputs)
        {
            var pointId = new SystemPointId(preparedInput.SystemPointId);
            // Inputs whose point no longer exists, or whose stored data type differs from the
            // point's current type, are dropped silently.
            if (!candidate.TryGetDefinition(pointId, out var definition)
                || definition.DataType != preparedInput.DataType)
            {
                continue;
            }
            // Converts the JSON value to a CLR value. Floating-point points get a double. Other
            // numbers try Int64 first and then UInt64, so 18446744073709551615, which exceeds the
            // long range, becomes a ulong; GetUInt64 throws FormatException for a number that is
            // not an unsigned integer. Null, object and array values map to null.
            object? value = preparedInput.Value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => preparedInput.Value.GetString(),
                JsonValueKind.Number when preparedInput.DataType == SystemPointDataType.FloatingPoint
                    => preparedInput.Value.GetDouble(),
                JsonValueKind.Number when preparedInput.Value.TryGetInt64(out var integer)
                    => integer,
                JsonValueKind.Number => preparedInput.Value.GetUInt64(),
                _ => null
            };
            // A null value is skipped here rather than published as an empty value.
            if (value is not null)
            {
                // Each input is published one point at a time, with Configuration as its source.
                candidate.PublishDeviceValues(definition.DeviceId,
                    new Dictionary<string, object?> { [definition.LocalPointId] = value },
                    SystemPointValueSource.Configuration,
                    "Embedded machine preparation");
            }
        }
        // The catalog snapshot replaces the live registry's catalog even when no input was
        // applied, so the registry always reflects the pending package's equipment.
        _registry.RestoreCatalog(candidate.CaptureCatalog());
    }

    /// <summary>
    /// Null or whitespace clears the draft location; any other path is normalized with
    /// Path.GetFullPath, so a relative path resolves against the current directory.
    /// </summary>
    public void RestoreDraftLocation(string? path)
    {
        PendingProjectPath = string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : Path.GetFullPath(path);
        // The workspace folders follow the draft location: no path clears the project workspace,
        // and a path selects that project's workspace.
        if (PendingProjectPath.Length == 0) WorkspacePaths.ClearProject();
        else WorkspacePaths.UseProject(PendingProjectPath);
    }

    /// <summary>Raised on the engineering UI thread before a saved/new/rolled-back catalog replaces the runtime registry.</summary>
    public event Action? EquipmentEnvironmentRestoring;

    /// <summary>Raised on the engineering UI thread after a saved package catalog has been installed.</summary>
    public event Action<ProjectEquipmentEnvironment>? EquipmentEnvironmentRestored;

    /// <summary>Optional provider for the UI's current physical or simulation mode.</summary>
    public Func<string>? SimulationModeProvider { get; set; }

    /// <summary>Optional save veto supplied by the desktop shell.</summary>
    public Func<string?>? PreparationSaveBlockReasonProvider { get; set; }
    /// <summary>
    /// When this provider is not set, authoring is allowed.
    /// </summary>
    public Func<bool>? CanAuthorPreparationProvider { get; set; }
    private bool CanAuthorPreparation => CanAuthorPreparationProvider?.Invoke() ?? true;
    /// <summary>
    /// Builds the failure result returned to callers who may not author, with one error diagnostic
    /// coded "EngineeringRequired" that repeats the license message.
    /// </summary>
    private static ProjectPackageOperationResult AuthoringDenied()
        => new(false, TelteRex.Licensing.LicenseEditionPolicy.AuthoringRequiredMessage,
            [new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "EngineeringRequired",
                TelteRex.Licensing.LicenseEditionPolicy.AuthoringRequiredMessage)]);

    /// <summary>Returns the compressor limits chosen in Configure Plant before controller attachment assigns addresses.</summary>
    public Func<System.Collections.Generic.List<ProjectCompressorRuntimeLimit>>? RuntimeLimitsProvider { get; set; }

    /// <summary>Optional callback that supplies the complete Plant Test planner state.</summary>
    public Func<PlantTestPlan>? PlantTestPlanProvider { get; set; }

    /// <summary>Optional callback that supplies the UI's user-selected display unit scheme.</summary>
    public Func<string>? DisplayUnitSystemProvider { get; set; }

    /// <summary>Optional UI-safe callback invoked after draft document paths change.</summary>
    public event Action<SystemIntegrationProjectPackage>? ProjectDraftOpened;

    /// <summary>Optional UI-safe callback invoked after a draft document has been written.</summary>
    public event Action<string>? ProjectDraftSaved;

    /// <summary>
    /// Each public overload adds one more dependency and forwards the rest as null to the private
    /// constructor. This one builds a default topology service from the settings.
    /// </summary>
    public SystemIntegrationProjectPackageService(
        SystemPointRegistry registry,
        SystemIntegrationRuntimeService runtime,
        VisualIntegrationGraphService graph,
        VisualIntegrationGraphCompiler visualCompiler,
        ReusableIntegrationGraphCompiler reusableCompiler,
        RawIntegrationGraphCompiler rawCompiler,
        ISettingsService settings,
        SimulationSettingsLoader simulationSettings)
        : this(registry, runtime, graph, visualCompiler, reusableCompiler, rawCompiler,
            settings, simulationSettings, new PlantIntegrationTopologyService(settings), null, null, null, null,
            null, null)
    {
    }

    /// <summary>
    /// Same as the simplest overload, except that the caller supplies the topology service.
    /// </summary>
    public SystemIntegrationProjectPackageService(
        SystemPointRegistry registry,
        SystemIntegrationRuntimeService runtime,
        VisualIntegrationGraphService graph,
        VisualIntegrationGraphCompiler visualCompiler,
        ReusableIntegrationGraphCompiler reusableCompiler,
        RawIntegrationGraphCompiler rawCompiler,
        ISettingsService settings,
        SimulationSettingsLoader simulationSettings,
        PlantIntegrationTopologyService topology)
        : this(registry, runtime, graph, visualCompiler, reusableCompiler, rawCompiler,
            settings, simulationSettings, topology, null, null, null, null, null, null)
    {
    }

    /// <summary>
    /// Adds a caller-supplied plant program service; without one, the private constructor builds a
    /// default service.
    /// </summary>
    public SystemIntegrationProjectPackageService(
        SystemPointRegistry registry,
        SystemIntegrationRuntimeService runtime,
        VisualIntegrationGraphService graph,
        VisualIntegrationGraphCompiler visualCompiler,
        ReusableIntegrationGraphCompiler reusableCompiler,
        RawIntegrationGraphCompiler rawCompiler,
        ISettingsService settings,
        SimulationSettingsLoader simulationSettings,
        PlantIntegrationTopologyService topology,
        PlantProgramService plantProgram)
        : this(registry, runtime, graph, visualCompiler, reusableCompiler, rawCompiler,
            settings, simulationSettings, topology, null, plantProgram, null, null, null, null)
    {
    }

    /// <summary>
    /// Adds the control quality monitor, which is otherwise left null.
    /// </summary>
    public SystemIntegrationProjectPackageService(
        SystemPointRegistry registry,
        SystemIntegrationRuntimeService runtime,
        VisualIntegrationGraphService graph,
        VisualIntegrationGraphCompiler visualCompiler,
        ReusableIntegrationGraphCompiler reusableCompiler,
        RawIntegrationGraphCompiler rawCompiler,
        ISettingsService settings,
        SimulationSettingsLoader simulationSettings,
        PlantIntegrationTopologyService topology,
        PlantProgramService plantProgram,
        PlantControlQualityMonitorService controlQualityMonitor)
        : this(registry, runtime, graph, visualCompiler, reusableCompiler, rawCompiler,
            settings, simulationSettings, topology, null, plantProgram, controlQualityMonitor,
            null, null, null)
    {
    }

    /// <summary>
    /// Adds the system signal registry, which is also passed to the default plant program service
    /// when none is supplied.
    /// </summary>
    public SystemIntegrationProjectPackageService(
        SystemPointRegistry registry,
        SystemIntegrationRuntimeService runtime,
        VisualIntegrationGraphService graph,
        VisualIntegrationGraphCompiler visualCompiler,
        ReusableIntegrationGraphCompiler reusableCompiler,
        RawIntegrationGraphCompiler rawCompiler,
        ISettingsService settings,
        SimulationSettingsLoader simulationSettings,
        PlantIntegrationTopologyService topology,
        PlantProgramService plantProgram,
        PlantControlQualityMonitorService controlQualityMonitor,
        SystemSignalRegistry systemSignals)
        : this(registry, runtime, graph, visualCompiler, reusableCompiler, rawCompiler,
            settings, simulationSettings, topology, null, plantProgram,
            controlQualityMonitor, systemSignals, null, null)
    {
    }

    /// <summary>
    /// Adds the equipment binding compiler and runtime; the protocol services stay null.
    /// </summary>
    public SystemIntegrationProjectPackageService(
        SystemPointRegistry registry,
        SystemIntegrationRuntimeService runtime,
        VisualIntegrationGraphService graph,
        VisualIntegrationGraphCompiler visualCompiler,
        ReusableIntegrationGraphCompiler reusableCompiler,
        RawIntegrationGraphCompiler rawCompiler,
        ISettingsService settings,
        SimulationSettingsLoader simulationSettings,
        PlantIntegrationTopologyService topology,
        PlantProgramService plantProgram,
        PlantControlQualityMonitorService controlQualityMonitor,
        SystemSignalRegistry systemSignals,
        EquipmentBindingCompiler equipmentBindingCompiler,
        EquipmentBindingRuntimeService equipmentBindingRuntime)
        : this(registry, runtime, graph, visualCompiler, reusableCompiler, rawCompiler,
            settings, simulationSettings, topology, null, plantProgram,
            controlQualityMonitor, systemSignals, equipmentBindingCompiler,
            equipmentBindingRuntime)
    {
    }

    /// <summary>
    /// The only overload that passes the protocol projection and transport services, plus optional
    /// point-config functions and workspace paths.
    /// </summary>
    public SystemIntegrationProjectPackageService(
        SystemPointRegistry registry,
        SystemIntegrationRuntimeService runtime,
        VisualIntegrationGraphService graph,
        VisualIntegrationGraphCompiler visualCompiler,
        ReusableIntegrationGraphCompiler reusableCompiler,
        RawIntegrationGraphCompiler rawCompiler,
        ISettingsService settings,
        SimulationSettingsLoader simulationSettings,
        PlantIntegrationTopologyService topology,
        PlantProgramService plantProgram,
        PlantControlQualityMonitorService controlQualityMonitor,
        SystemSignalRegistry systemSignals,
        EquipmentBindingCompiler equipmentBindingCompiler,
        EquipmentBindingRuntimeService equipmentBindingRuntime,
        ProtocolProjectionCompiler protocolProjectionCompiler,
        ProtocolProjectionRuntimeService protocolProjectionRuntime,
        ProtocolEndpointTransportService protocolEndpointTransport,
        PointConfigFunctionService? pointConfigFunctions = null,
        ProjectWorkspacePaths? workspacePaths = null)
        : this(registry, runtime, graph, visualCompiler, reusableCompiler, rawCompiler,
            settings, simulationSettings, topology, null, plantProgram,
            controlQualityMonitor, systemSignals, equipmentBindingCompiler,
            equipmentBindingRuntime, protocolProjectionCompiler,
            protocolProjectionRuntime, protocolEndpointTransport, pointConfigFunctions, workspacePaths)
    { }

    /// <summary>
    /// The only overload that supplies saveStageHook; every other overload passes null for it.
    /// </summary>
    internal SystemIntegrationProjectPackageService(
        SystemPointRegistry registry,
        SystemIntegrationRuntimeService runtime,
        VisualIntegrationGraphService graph,
        VisualIntegrationGraphCompiler visualCompiler,
        ReusableIntegrationGraphCompiler reusableCompiler,
        RawIntegrationGraphCompiler rawCompiler,
        ISettingsService settings,
        SimulationSettingsLoader simulationSettings,
        Action<string> saveStageHook)
        : this(registry, runtime, graph, visualCompiler, reusableCompiler, rawCompiler,
            settings, simulationSettings, new PlantIntegrationTopologyService(settings),
            saveStageHook, null, null, null, null, null)
    {
    }

    /// <summary>
    /// Required dependencies throw ArgumentNullException when null. The plant program, point-config
    /// functions and workspace paths fall back to new instances. The monitor, signal, binding and
    /// protocol services may stay null.
    /// </summary>
    private SystemIntegrationProjectPackageService(
        SystemPointRegistry registry,
        SystemIntegrationRuntimeService runtime,
        VisualIntegrationGraphService graph,
        VisualIntegrationGraphCompiler visualCompiler,
        ReusableIntegrationGraphCompiler reusableCompiler,
        RawIntegrationGraphCompiler rawCompiler,
        ISettingsService settings,
        SimulationSettingsLoader simulationSettings,
        PlantIntegrationTopologyService topology,
        Action<string>? saveStageHook,
        PlantProgramService? plantProgram,
        PlantControlQualityMonitorService? controlQualityMonitor,
        SystemSignalRegistry? systemSignals,
        EquipmentBindingCompiler? equipmentBindingCompiler,
        EquipmentBindingRuntimeService? equipmentBindingRuntime,
        ProtocolProjectionCompiler? protocolProjectionCompiler = null,
        ProtocolProjectionRuntimeService? protocolProjectionRuntime = null,
        ProtocolEndpointTransportService? protocolEndpointTransport = null,
        PointConfigFunctionService? pointConfigFunctions = null,
        ProjectWorkspacePaths? workspacePaths = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        _visualCompiler = visualCompiler ?? throw new ArgumentNullException(nameof(visualCompiler));
        _reusableCompiler = reusableCompiler ?? throw new ArgumentNullException(nameof(reusableCompiler));
        _rawCompiler = rawCompiler ?? throw new ArgumentNullException(nameof(rawCompiler));
        _topology = topology ?? throw new ArgumentNullException(nameof(topology));
        // The default program service shares the injected registry and whatever system signal
        // registry was passed, which may be null.
        _plantProgram = plantProgram ?? new PlantProgramService(registry, new ReusableBlockLibrary(), systemSignals);
        _controlQualityMonitor = controlQualityMonitor;
        _systemSignals = systemSignals;
        _equipmentBindingCompiler = equipmentBindingCompiler;
        _equipmentBindingRuntime = equipmentBindingRuntime;
        _protocolProjectionCompiler = protocolProjectionCompiler;
        _protocolProjectionRuntime = protocolProjectionRuntime;
        _protocolEndpointTransport = protocolEndpointTransport;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _simulationSettings = simulationSettings ?? throw new ArgumentNullException(nameof(simulationSettings));
        // Built after _registry is assigned, because it needs the registry and the profile
        // catalog.
        _legacyRouteMigration = new LegacyRouteMigrationService(_registry, _equipmentProfiles);
        _saveStageHook = saveStageHook;
        _pointConfigFunctions = pointConfigFunctions ?? new PointConfigFunctionService(settings);
        WorkspacePaths = workspacePaths ?? new ProjectWorkspacePaths(settings);
    }

    /// <summary>
    /// Null means nothing is staged. StagePlantTopologyDraft sets it only after all of its steps
    /// succeed.
    /// </summary>
    public SystemIntegrationProjectPackage? PendingPackage { get; private set; }

    /// <summary>Global per-project working folders.</summary>
    public ProjectWorkspacePaths WorkspacePaths { get; }
    /// <summary>Stages a Configure Plant save until the engineer validates and activates it.</summary>
    public ProjectPackageOperationResult StagePlantTopologyDraft(
        ProjectPlantTopologyDefinition topology,
        string projectId,
        VisualIntegrationGraphDocument graph)
    {
        // The authoring check runs before argument validation, so a denied caller gets a failure
        // result even when the arguments are null.
        if (!CanAuthorPreparation)
            return AuthoringDenied();
        ArgumentNullException.ThrowIfNull(topology);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        ArgumentNullException.ThrowIfNull(graph);

        // Preserve any already-staged equipment/wiring.  Configure Plant owns only the
        // topology, graph and compressor authority that it explicitly saves.
        var package = PendingPackage is null
            ? CaptureCurrent("System Integration Project", "Draft captured from Configure Plant.", null)
            : CloneValue(PendingPackage);

        // Aggregate references are pruned against the incoming topology before it replaces the
        // package's own topology, because afterwards the deleted aggregates could no longer be
        // identified.
        RemoveDeletedAggregateReferences(package, topology);
        package.PlantTopology = CloneValue(topology);
        package.SystemModel = CreateSystemModel(package.PlantTopology);
        // Compressor devices are synchronized from the new topology first, point identities are
        // refreshed for those devices next, and the graph is applied last, against the updated
        // devices.
        SynchronizeCompressorDevicesFromTopology(package);
        RefreshPackagedEquipmentPointIdentities(package);
        ApplyGraphToPackage(package, projectId, graph);
        package.ControlQualityMonitor = PlantControlQualityMonitorService
            .CreateRecommended(package.PlantTopology, graph);
        package.System.ModifiedUtc = DateTime.UtcNow;
        // All the work above is done on a clone, so an exception before this line leaves the
        // previous pending package unchanged.
        PendingPackage = package;

        // For example, a topology with 2 circuits, 3 compressors, 1 fan bank and 0 aggregates
        // reports "2 circuit(s), 3 compressor(s), 1 fan bank(s), and 0 aggregate(s)".
        return new ProjectPackageOperationResult(true,
            $"Staged Configure Plant topology with {package.PlantTopology.CircuitCount} circuit(s), {package.PlantTopology.Compressors.Count} compressor(s), {package.PlantTopology.FanBanks.Count} fan bank(s), and {package.PlantTopology.AggregateConfirmations.Count} aggregate(s). " +
            "Compressor identity was refreshed from Configure Plant; other equipment and communication settings were retained for revalidation. The active runtime was not changed.");
    }

    public bool HasPendingPackage => PendingPackage is not null;

    /// <summary>Non-mutating read of the currently staged/runtime wire model for deliberate migration review.</summary>
    public LegacyRouteMigrationAnalysis CaptureLegacyRouteMigrationAnalysis()
    {
        // The pending package is cloned, so the analysis cannot change staged state; without a
        // staged package, the live runtime is captured instead.
        var package = PendingPackage is null
            ? CaptureCurrent("System Integration Project", "Draft captured to review legacy routes.", null)
            : CloneValue(PendingPackage);
        return _legacyRouteMigration.Analyze(package);
    }
}
