/*
 * Keeps two plant topologies under one lock: an editor draft, and the active topology that live
 * services run, plus a list of native equipment units taken from project devices. Apply, Load and
 * SyncFromLiveSystem replace the draft and raise TopologyChanged. MarkActive and MarkCurrentActive
 * copy a topology into the active slot and raise ActiveTopologyChanged. Both events fire after the
 * lock is released and carry clones, and Current and Active also return clones, so callers never
 * hold the stored instances. DeriveFromProjectDevices builds a draft from a device list, keeping
 * per-compressor settings from an existing topology where the compressor number matches.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Canonical editor-time and live topology facade.
/// </summary>
public sealed partial class PlantIntegrationTopologyService
{
    /// <summary>Selects the active native equipment units from the given project devices.</summary>
    private static System.Collections.Generic.IReadOnlyList<NativeEquipmentUnit> SelectNativeUnits(System.Collections.Generic.IReadOnlyList<ProjectDeviceDefinition> devices)
    {
        // Keeps two kinds of device and skips the rest: compressors, found by connection id plus a
        // parseable compressor number in the stable id, and IO bridge devices. A blank display
        // name falls back to the stable id. Units keep the input order.
        var units = new System.Collections.Generic.List<NativeEquipmentUnit>();
        foreach (var device in devices)
        {
            var name = string.IsNullOrWhiteSpace(device.DisplayName)
                ? device.StableId
                : device.DisplayName;
            // Without an explicit UnitId, a compressor's unit id is its compressor number, so
            // compressor 3 becomes unit 3. Compressors are flagged true; the IO bridge is flagged
            // false.
            if (device.ConnectionId == SystemPointFoundationService.CompressorConnectionId.Value
                && TryGetCompressorNumber(device.StableId, out var number))
            {
                units.Add(new NativeEquipmentUnit(name, device.UnitId ?? (byte)number, true));
                // Stops a device that already matched as a compressor from also being tested as
                // the IO bridge.
                continue;
            }

            // The IO bridge device defaults to unit 1.
            if (device.ConnectionId == SystemPointFoundationService.IoConnectionId.Value &&
                (device.StableId == SystemPointFoundationService.IoDeviceId.Value
                 || device.EquipmentProfileId == "quavodor.io-bridge.generic"))
            {
                units.Add(new NativeEquipmentUnit(name, device.UnitId ?? (byte)1, false));
            }
        }

        // Wraps the list read-only, so later readers of ActiveNativeUnits cannot add to it.
        return units.AsReadOnly();
    }

    internal System.Collections.Generic.IReadOnlyList<NativeEquipmentUnit> ActiveNativeUnits
    {
        // The list is cleared by MarkCurrentActive and is replaced only when MarkActive receives a
        // device list.
        get { lock (_syncRoot) { return _activeNativeUnits; } }
    }

    /// <summary>
    /// DeriveFromProjectDevices keeps at most MaximumCompressors compressors, and it clamps the
    /// circuit count to MaximumCircuits.
    /// </summary>
    public const int MaximumCompressors = 8;
    public const int MaximumCircuits = 8;
    public const int MaximumFanBanks = 8;
    public const int MaximumFansPerBank = 32;
    public const int MaximumCoolingTowers = 2;
    public const int MaximumValvesPerLiquidSegment = 3;
    public const int MaximumAggregateConfirmations = 32;

    private readonly ISettingsService? _settings;
    /// <summary>
    /// _current is the editable draft and _active is the executing copy. Both are read and written
    /// only under _syncRoot.
    /// </summary>
    private ProjectPlantTopologyDefinition _current;
    private ProjectPlantTopologyDefinition _active;
    private readonly object _syncRoot = new();
    private System.Collections.Generic.IReadOnlyList<NativeEquipmentUnit> _activeNativeUnits = System.Array.Empty<NativeEquipmentUnit>();

    public event EventHandler<ProjectPlantTopologyDefinition>? TopologyChanged;
    public event EventHandler<ProjectPlantTopologyDefinition>? ActiveTopologyChanged;

    public PlantIntegrationTopologyService()
    {
        // With no settings service, the draft starts empty, and the active topology is a separate
        // clone of it.
        _current = CreateEmpty();
        _active = Clone(_current);
    }

    public PlantIntegrationTopologyService(ISettingsService settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Seeds the draft from the live system with no prior draft to merge. Water-cooled
        // inference from VTX models is off for this initial build.
        _current = CreateFromLiveSystem(null, preserveAssignments: false, inferWaterCooledFromVtx: false);
        _active = Clone(_current);
    }

    public ProjectPlantTopologyDefinition Current
    {
        get { lock (_syncRoot) return Clone(_current); }
    }

    /// <summary>Immutable topology currently executed by background services and protocol adapters.</summary>
    public ProjectPlantTopologyDefinition Active
    {
        get { lock (_syncRoot) return Clone(_active); }
    }

    public void MarkCurrentActive()
    {
        ProjectPlantTopologyDefinition active;
        lock (_syncRoot)
        {
            // Promotes the draft without normalizing or validating it again. No device list is
            // given, so the native units reset to empty.
            _active = Clone(_current);
            _activeNativeUnits = System.Array.Empty<NativeEquipmentUnit>();
            active = Clone(_active);
        }

        // Handlers run outside the lock, so a slow handler cannot block other threads reading
        // Current or Active.
        ActiveTopologyChanged?.Invoke(this, active);
    }

    /// <summary>Transactionally publishes a validated draft as the topology executed by live services.</summary>
    public void MarkActive(ProjectPlantTopologyDefinition topology)
    {
        // Passes no devices, so the previously selected native units stay in place.
        MarkActive(topology, devices: null);
    }

    internal void MarkActive(ProjectPlantTopologyDefinition topology, System.Collections.Generic.IReadOnlyList<ProjectDeviceDefinition>? devices)
    {
        ArgumentNullException.ThrowIfNull(topology);
        // Normalizing and validating happen before the lock is taken. On failure, only
        // error-severity messages are joined with spaces into the exception, and the stored state
        // is left unchanged.
        var normalized = Normalize(topology);
        var validation = Validate(normalized);
        if (!validation.Succeeded)
        {
            throw new InvalidOperationException("Cannot mark an invalid plant topology active: " + string.Join(" ", validation.Diagnostics.Where(item => item.Severity == PlantTopologyDiagnosticSeverity.Error).Select(item => item.Message)));
        }

        ProjectPlantTopologyDefinition active;
        lock (_syncRoot)
        {
            _active = Clone(normalized);
            if (devices is not null)
            {
                _activeNativeUnits = SelectNativeUnits(devices);
            }
            active = Clone(_active);
        }

        ActiveTopologyChanged?.Invoke(this, active);
    }

    /// <summary>Rebuilds plant intent from live native protocol adapters, preserving operator assignments where possible.</summary>
    public ProjectPlantTopologyDefinition SyncFromLiveSystem(bool preserveAssignments = true)
    {
        ProjectPlantTopologyDefinition current;
        lock (_syncRoot)
        {
            // Passes the existing draft so that operator assignments can carry over when
            // preserveAssignments is true. The rebuilt draft is stored without being validated.
            _current = CreateFromLiveSystem(_current, preserveAssignments, inferWaterCooledFromVtx: true);
            current = Clone(_current);
        }

        // Sends a second clone, so a handler that changes its argument cannot affect the instance
        // returned to the caller.
        TopologyChanged?.Invoke(this, Clone(current));

        return current;
    }

    /// <summary>Returns the editor-time live-system reconstruction without altering the project draft or events.</summary>
    public ProjectPlantTopologyDefinition PreviewFromLiveSystem(bool preserveAssignments = true)
    {
        lock (_syncRoot)
        {
            // Builds the same reconstruction as SyncFromLiveSystem, but neither stores it nor
            // raises an event.
            return CreateFromLiveSystem(_current, preserveAssignments, inferWaterCooledFromVtx: true);
        }
    }

    /// <summary>Preserves unsaved editor intent while projecting current native live devices into the topology model.</summary>
    public ProjectPlantTopologyDefinition PreviewFromLiveSystem(ProjectPlantTopologyDefinition editorDraft, bool preserveAssignments = true)
    {
        ArgumentNullException.ThrowIfNull(editorDraft);
        lock (_syncRoot)
        {
            // Merges against the caller's draft instead of the stored one, so unsaved edits shape
            // the preview.
            return CreateFromLiveSystem(editorDraft, preserveAssignments, inferWaterCooledFromVtx: true);
        }
    }

    /// <summary>
    /// An invalid topology returns its diagnostics and leaves the draft unchanged. A valid one is
    /// stored and announced, and its warnings are still returned.
    /// </summary>
    public PlantTopologyValidationResult Apply(ProjectPlantTopologyDefinition topology)
    {
        ArgumentNullException.ThrowIfNull(topology);
        var normalized = Normalize(topology);
        var validation = Validate(normalized);
        if (!validation.Succeeded)
        {
            return validation;
        }

        ProjectPlantTopologyDefinition current;
        lock (_syncRoot)
        {
            _current = Clone(normalized);
            current = Clone(_current);
        }

        TopologyChanged?.Invoke(this, current);

        return validation;
    }

    /// <summary>Loads an already persisted project topology, falling back to the live system when it holds no compressors.</summary>
    public PlantTopologyValidationResult Load(ProjectPlantTopologyDefinition topology)
    {
        ProjectPlantTopologyDefinition normalized;
        PlantTopologyValidationResult result;
        ProjectPlantTopologyDefinition loaded;
        // Rescue applies only to a legacy schema that lacks a condenser type, defaulted to air
        // cooled, with at least one compressor and a configured flash tank. Such a project would
        // otherwise fail with AirCooledFlashTankNotAllowed.
        var rescueLegacyFlashTank = topology is { Compressors.Count: > 0 } && IsLegacyTopologyWithoutCondenserType(topology.SchemaVersion) && topology.CondenserType == PlantCondenserType.AirCooled && HasConfiguredFlashTank(topology);
        // A null topology, or one with no compressors, falls back to a live-system build without
        // VTX inference instead of being normalized.
        normalized = topology is { Compressors.Count: > 0 } ? Normalize(topology) : CreateFromLiveSystem(null, preserveAssignments: false, inferWaterCooledFromVtx: false);
        result = Validate(normalized);
        if (rescueLegacyFlashTank)
        {
            // Downgrades only the flash-tank diagnostic to a warning that asks the operator to
            // review the condenser type, leaving the other diagnostics untouched. Success is then
            // recomputed, so if that was the only error the load now succeeds.
            var diagnostics = result.Diagnostics.Select(item => item.Code == "AirCooledFlashTankNotAllowed"
                ? new PlantTopologyDiagnostic(PlantTopologyDiagnosticSeverity.Warning, "LegacyFlashTankRequiresCondenserReview", "This legacy project contains a flash tank and defaulted to air cooled. Select water cooled in Configure Plant before applying or activating the topology.", "DesignBasisSection")
                : item).ToArray();
            result = new PlantTopologyValidationResult(!diagnostics.Any(item => item.Severity == PlantTopologyDiagnosticSeverity.Error), diagnostics);
        }
        if (!result.Succeeded)
        {
            return result;
        }

        lock (_syncRoot)
        {
            _current = Clone(normalized);
            loaded = Clone(_current);
        }

        TopologyChanged?.Invoke(this, loaded);
        return result;
    }

    public ProjectPlantTopologyDefinition DeriveFromProjectDevices(IEnumerable<ProjectDeviceDefinition> devices, ProjectPlantTopologyDefinition? existing = null)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // Indexes old compressors by number for the merge. ToDictionary throws if the existing
        // topology repeats a compressor number.
        var preserved = existing?.Compressors.ToDictionary(item => item.Number) ?? new Dictionary<int, ProjectPlantCompressorDefinition>();
        // Keeps devices whose stable id yields a compressor number, sorts them by that number and
        // takes the lowest eight. With compressors 1 to 10, numbers 9 and 10 are dropped.
        var compressors = devices.Where(item => TryGetCompressorNumber(item.StableId, out _))
            .OrderBy(item => CompressorNumber(item.StableId))
            .Take(MaximumCompressors)
            .Select(device =>
            {
                var number = CompressorNumber(device.StableId);
                // A compressor with no previous entry gets defaults: circuit 1, economizer "None",
                // main liquid path "NotUsed" and 4 kg/s design flow. Model, refrigerant and
                // behavior mode come from device overrides.
                preserved.TryGetValue(number, out var old);
                return new ProjectPlantCompressorDefinition
                {
                    Number = number,
                    StableDeviceId = device.StableId,
                    Model = GetOverride(device, "selectedModel", device.Model),
                    Refrigerant = GetOverride(device, "selectedRefrigerant", string.Empty),
                    BehaviorMode = GetOverride(device, "behaviorTableSourceMode", "SelectedModel"),
                    CircuitNumber = old?.CircuitNumber ?? 1,
                    EconomizerSlot = old?.EconomizerSlot ?? "None",
                    MainLiquidPath = old?.MainLiquidPath ?? "NotUsed",
                    DirectLiquidValveGroup = Clone(old?.DirectLiquidValveGroup),
                    InjectionResponse = old?.InjectionResponse.Copy() ?? new CompressorInjectionResponseSettings(),
                    MainLiquidDesignMassFlowKgPerSecond = old?.MainLiquidDesignMassFlowKgPerSecond ?? 4,
                    InterstageConnection = Clone(old?.InterstageConnection),
                    StagingValve = Clone(old?.StagingValve),
                    HeatExchangerEconomizer = Clone(old?.HeatExchangerEconomizer)
                };
            })
            .ToList();
        // With no compressor devices, the result is an empty topology and all existing settings
        // are discarded.
        if (compressors.Count == 0)
        {
            return CreateEmpty();
        }

        // Clamps the carried-over circuit count to the range 1 to 8. An existing 12 becomes 8, and
        // a missing value becomes 1.
        var circuitCount = Math.Clamp(existing?.CircuitCount ?? 1, 1, MaximumCircuits);
        // Any VTX compressor model forces water cooled. Otherwise the existing condenser type is
        // kept, or air cooled when there is none.
        var selectedCondenserType = compressors.Any(item => IsVtxModel(item.Model))
            ? PlantCondenserType.WaterCooled
            : existing?.CondenserType ?? PlantCondenserType.AirCooled;
        // Other sections are cloned from the existing topology. AlarmOutput is always reset to
        // null, and power profiles are copied with a record with-expression. The result is
        // normalized but not validated.
        return Normalize(new ProjectPlantTopologyDefinition
        {
            CondenserType = selectedCondenserType,
            ProtocolEnable = existing?.ProtocolEnable,
            StandaloneCondenserSupplyCelsius = existing?.StandaloneCondenserSupplyCelsius,
            DesignCoolingCapacityKw = existing?.DesignCoolingCapacityKw ?? 0,
            CircuitCount = circuitCount,
            Compressors = compressors,
            Circuits = existing?.Circuits.Select(Clone).ToList() ?? new List<ProjectRefrigerantCircuitDefinition>(),
            FanBanks = existing?.FanBanks?.Select(Clone).ToList() ?? new List<ProjectFanBankDefinition>(),
            CoolingTowers = existing?.CoolingTowers?.Select(Clone).ToList() ?? new List<ProjectCoolingTowerDefinition>(),
            WaterConfirmation = Clone(existing?.WaterConfirmation ?? new ProjectWaterConfirmationDefinition()),
            WaterSystems = existing?.WaterSystems?.Select(Clone).ToList() ?? new List<ProjectWaterSystemDefinition>(),
            AlarmOutput = null,
            AggregateConfirmations = existing?.AggregateConfirmations?.Select(Clone).ToList() ?? new List<ProjectAggregateConfirmationDefinition>(),
            IoRoleBindings = existing?.IoRoleBindings?.Select(Clone).ToList() ?? new List<ProjectIoRoleBindingDefinition>(),
            PowerProfiles = existing?.PowerProfiles?.Select(p => p with { }).ToList() ?? [],
            ProtocolAdapters = existing?.ProtocolAdapters?.Select(Clone).ToList() ?? []
        });
    }
}
