/*
 * Rebuilds a saved project's plant-hosted equipment topology into a consistent form.
 * ApplySurroundingDevices runs the schema migration first. It then derives the compressors, the
 * two condenser level sides, the water-side operating-point settings, the IO role bindings and the
 * protocol adapters, and passes the rebuilt record to FitterProjectNormalizer.Normalize. The
 * condenser type decides throughout whether level sensors, the remote pump amperage device and
 * their adapters are included, so an air-cooled plant gets none of them. Compressors and condenser
 * levels are built first because the equipment device list and the adapter merge read their
 * identifiers. The private helpers each repair one nested definition with defaults and clamps.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Produces deterministic plant-hosted ownership for saved projects and source fixtures.
/// </summary>
public sealed partial class PlantIntegrationTopologyService
{
    public ProjectDocument ApplySurroundingDevices(ProjectDocument document)
    {
        // All later reads use the migrated copy, except the condenser type, which is read from the
        // incoming document.
        var source = PlantHostedIntegrationTopologyMigration.Normalize(document);
        // Keyed by circuit number and used twice: to find each compressor's circuit economizer and
        // to rebuild the circuit list. ToDictionary throws if two circuits share a number.
        var existingCircuits = source.Plant.Circuits.ToDictionary(circuit => circuit.Number);
        var condenserType = document.WaterSystem.Type;
        // Limits circuits to 1..16, so 0 becomes 1 and 20 becomes 16. Circuits numbered above the
        // clamped count are dropped when the circuit list is rebuilt.
        var circuitCount = Math.Clamp(source.Plant.CircuitCount, 1, 16);

        var compressors = source.Plant.Compressors.Select(item =>
        {
            // Finds the heat-exchanger economizer in the same circuit and slot as the compressor.
            // A missing circuit or a missing match gives null.
            var existingEconomizer = existingCircuits.GetValueOrDefault(item.CircuitNumber)?.Economizers
                .FirstOrDefault(candidate => candidate.Slot == item.EconomizerSlot && candidate.Type == "HeatExchanger");
            // Gives null when the circuit has no matching heat exchanger, so the compressor's own
            // heat-exchanger definition is then discarded.
            var heatExchanger = NormalizeCompressorHeatExchanger(item.HeatExchangerEconomizer, existingEconomizer);
            // The slot survives only when there is no heat exchanger and the slot is one of the
            // installed ones, compared ordinally. Anything else becomes "None".
            var economizerSlot = heatExchanger is null && PlantEconomizerSlots.Installed.Contains(item.EconomizerSlot, StringComparer.Ordinal)
                ? item.EconomizerSlot
                : "None";
            // Unknown liquid-path names fall back to "NotUsed".
            var mainLiquidPath = PlantMainLiquidPathTypes.All.Contains(item.MainLiquidPath, StringComparer.Ordinal)
                ? item.MainLiquidPath
                : "NotUsed";
            // For water-cooled plants saved before schema 1.13, a compressor with no liquid path
            // but slot A or B gets the path that belongs to that slot. An unparsable schema
            // version never counts as older, so those documents skip this step.
            if (condenserType == PlantCondenserType.WaterCooled &&
                mainLiquidPath == "NotUsed" &&
                IsSchemaOlderThan(source.SchemaVersion, 1, 13) &&
                economizerSlot is "A" or "B")
            {
                mainLiquidPath = PlantMainLiquidPathTypes.ForSlot(economizerSlot);
            }

            // Hot-gas migration runs for every schema version except exactly "1.13", including a
            // null version.
            var interstage = NormalizeInterstageConnection(
                item.InterstageConnection,
                item.Number,
                item.Model,
                item.StableDeviceId,
                migrateHotGasV114: !string.Equals(source.SchemaVersion, "1.13", StringComparison.Ordinal));
            // These two slots, together with the heat exchanger, decide the stored EconomizerSlot
            // below. The local economizerSlot only feeds the liquid-path migration above.
            string interstageSlot = PlantInterstageSourceTypes.Slot(interstage.Source);
            string liquidSlot = PlantMainLiquidPathTypes.Slot(mainLiquidPath);

            // EconomizerSlot precedence: a heat exchanger forces "None". Otherwise the interstage
            // source's slot wins unless it is "None", and then the liquid path's slot is used. A
            // blank device id becomes "compressor-{Number}".
            return new ProjectPlantCompressorDefinition
            {
                Number = item.Number,
                StableDeviceId = string.IsNullOrWhiteSpace(item.StableDeviceId) ? $"compressor-{item.Number}" : item.StableDeviceId,
                Model = item.Model,
                Refrigerant = item.Refrigerant,
                BehaviorMode = string.IsNullOrWhiteSpace(item.BehaviorMode) ? "SelectedModel" : item.BehaviorMode,
                CircuitNumber = item.CircuitNumber,
                EconomizerSlot = heatExchanger is not null
                    ? "None"
                    : interstageSlot != "None" ? interstageSlot : liquidSlot,
                MainLiquidPath = mainLiquidPath,
                DirectLiquidValveGroup = NormalizeValveGroup(
                    item.DirectLiquidValveGroup,
                    $"compressor-{item.Number}-direct-liquid",
                    $"C{item.Number} Direct TT Condenser-to-Evaporator EXV",
                    null),
                MainLiquidDesignMassFlowKgPerSecond = item.MainLiquidDesignMassFlowKgPerSecond,
                InterstageConnection = interstage,
                StagingValve = NormalizeStagingValve(item.StagingValve),
                InjectionResponse = (item.InjectionResponse ?? new()).Copy(),
                HeatExchangerEconomizer = heatExchanger
            };
        }).ToList();

        // A second pass, because it must look at all normalized compressors together. A
        // DirectValveY compressor with no design flow gets 1 kg/s, but only when no other
        // compressor on its circuit is also DirectValveY without a positive flow.
        for (var index = 0; index < compressors.Count; index++)
        {
            if (compressors[index].MainLiquidPath != PlantMainLiquidPathTypes.DirectValveY ||
                compressors[index].MainLiquidDesignMassFlowKgPerSecond.HasValue)
            {
                // Only DirectValveY compressors with no design flow value go on to the peer scan.
                continue;
            }

            var circuitNumber = compressors[index].CircuitNumber;
            // Always true at this point because of the check above. It only becomes false during
            // the scan.
            var hasNormalLiquidPeer = compressors[index].MainLiquidPath == PlantMainLiquidPathTypes.DirectValveY &&
                !compressors[index].MainLiquidDesignMassFlowKgPerSecond.HasValue;
            // The scan stops at the first same-circuit DirectValveY peer whose flow is missing or
            // not above zero. Example: compressors 1 and 2 on circuit 1, both DirectValveY with no
            // flow, block each other and both stay unset. A lone such compressor gets 1.
            for (var compressorIndex = 0; compressorIndex < compressors.Count && hasNormalLiquidPeer; compressorIndex++)
            {
                if (compressorIndex == index)
                {
                    continue;
                }
                var candidate = compressors[compressorIndex];
                // A peer is harmless if it is on another circuit, uses another path, or has a
                // positive flow. A peer with flow 0 still blocks.
                hasNormalLiquidPeer = candidate.CircuitNumber != circuitNumber ||
                    candidate.MainLiquidPath != PlantMainLiquidPathTypes.DirectValveY ||
                    (candidate.MainLiquidDesignMassFlowKgPerSecond.HasValue &&
                        candidate.MainLiquidDesignMassFlowKgPerSecond!.Value > 0d);
            }
            if (!hasNormalLiquidPeer)
            {
                continue;
            }

            // Rebuilds the definition with every field carried over except
            // MainLiquidDesignMassFlowKgPerSecond. InjectionResponse goes through Copy().
            compressors[index] = new ProjectPlantCompressorDefinition
            {
                Number = compressors[index].Number,
                StableDeviceId = compressors[index].StableDeviceId,
                Model = compressors[index].Model,
                Refrigerant = compressors[index].Refrigerant,
                BehaviorMode = compressors[index].BehaviorMode,
                CircuitNumber = compressors[index].CircuitNumber,
                EconomizerSlot = compressors[index].EconomizerSlot,
                MainLiquidPath = compressors[index].MainLiquidPath,
                DirectLiquidValveGroup = compressors[index].DirectLiquidValveGroup,
                MainLiquidDesignMassFlowKgPerSecond = 1d,
                InterstageConnection = compressors[index].InterstageConnection,
                StagingValve = compressors[index].StagingValve,
                InjectionResponse = compressors[index].InjectionResponse.Copy(),
                HeatExchangerEconomizer = compressors[index].HeatExchangerEconomizer
            };
        }

        // Always yields exactly two sides, Receiver then Collection, for every condenser type. A
        // side missing from the source starts as a new entry holding only its Side.
        var condenserLevels = (new[] { PlantCondenserTankSides.Receiver, PlantCondenserTankSides.Collection }).Select(side =>
        {
            var item = source.Plant.CondenserLevels.FirstOrDefault(value => value.Side == side) ?? new() { Side = side };
            // The closed-loop level controller is built first because the motor normalization
            // takes its pump speed limits and the vessel normalization also receives it. A blank
            // sensor id defaults to "condenser-{side}-level-transmitter".
            var level = NormalizeSettings(item.LevelController, new WaterLevelControlSettings(), ensureClosedLoop: true);
            return new ProjectCondenserLevelSettings
            {
                Side = side,
                LevelSensorDeviceId = string.IsNullOrWhiteSpace(item.LevelSensorDeviceId) ? $"condenser-{side}-level-transmitter" : item.LevelSensorDeviceId,
                LevelController = level,
                Motor = NormalizeSettings(item.Motor, new PlantMotorSettings(), level),
                Vessel = NormalizeSettings(item.Vessel, new PlantVesselSettings(), level)
            };
        }).ToList();

        // Works on a copy, so the source settings stay unchanged until they are stored in the new
        // Plant.
        PlantWaterSideOperatingPointSettings plantSettings = source.Plant.WaterSideOperatingPoint.Copy();
        // Plant-hosted generation is authoritative before any topology use.
        // Legacy linking retained useful settings; never preserve externally disabled, stale, v1.7, or invalid generation.
        if (source.Plant.Generation is null)
        {
            // Without generation settings, both the operating point and its physical calculations
            // are switched off.
            plantSettings.Enabled = false;
            plantSettings.PhysicalCalculations.Enabled = false;
        }
        else
        {
            // With generation present, both switches follow Generation.Enabled. Legacy v1.7
            // defaults are cleared only in this branch.
            plantSettings.Enabled = source.Plant.Generation.Enabled;
            plantSettings.PhysicalCalculations.Enabled = source.Plant.Generation.Enabled;
            plantSettings.Advanced.UseLegacyV17Defaults = false;
        }
        // Water-cooled and heat-pump plants get a fixed source device. Air-cooled or any other
        // type gets an empty string.
        plantSettings.PlantBasedWaterSourceDeviceId = condenserType switch
        {
            PlantCondenserType.WaterCooled => "CWS:1:TT1",
            PlantCondenserType.HeatPump => "HWS:1:TT1",
            _ => string.Empty
        };
        // Order is compressor ids, then (unless air-cooled) both level sensors and the remote pump
        // amperage device, then the flow meter in every case. Blank ids are dropped. Ordinal
        // Distinct keeps the first occurrence of each duplicate, so the order stays stable.
        plantSettings.EquipmentDeviceIds = compressors.Select(compressor => compressor.StableDeviceId)
            .Concat(condenserType == PlantCondenserType.AirCooled ? Array.Empty<string>() : condenserLevels.Select(level => level.LevelSensorDeviceId))
            .Concat(condenserType == PlantCondenserType.AirCooled ? Array.Empty<string>() : new[] { PlantConstants.RemotePumpAmperageDeviceId })
            .Concat(new[] { PlantConstants.FlowMeterDeviceId })
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Roles in retiredLegacyFteSolenoidRoles are removed before the identity migration, so the
        // migration never sees them.
        var ioRoleBindings = source.IoRoleBindings
            .Where(item => !retiredLegacyFteSolenoidRoles.Contains(item.RoleId))
            .ToList();
        // Receives the filtered list, which is later stored as IoRoleBindings. Its return value is
        // not used.
        BacnetIdentityStrategyMigration.MigrateSourceBindingIdentity(source.SchemaVersion, ioRoleBindings);

        // Reads the migrated adapter list together with the two condenser level sides built above.
        var protocolAdapters = MergeProtocolAdapters(source.ProtocolAdapterTopology.ProtocolAdapters, condenserType, condenserLevels);
        // The final record keeps the migrated document's other fields. Plant.Enabled is always
        // true. Circuits run 1..circuitCount: unknown numbers get a bare definition, and known
        // circuits get one normalized economizer per installed slot. Fan-bank circuits are clamped
        // to that count, fan counts to 1..32, and bad response times become 5 s.
        return FitterProjectNormalizer.Normalize(source with
        {
            // The source version is intentionally preserved.  This method owns only
            // equipment identity/topology projected onto the compatibility collections.
            CapturedCreatedWithAppVersion = ProductVersion.Normalize(source.CapturedCreatedWithAppVersion, null),
            ProductMetadata = (source.ProductMetadata ?? new()) with
            {
                CreatedWithAppVersion = ProductVersion.Normalize(source.ProductMetadata?.CreatedWithAppVersion, null)
            },
            IoRoleBindings = ioRoleBindings,
            ProtocolAdapterTopology = (source.ProtocolAdapterTopology ?? new()) with
            {
                // This method derives the compatibility adapter collection below.
                // Copy any path-owned adapters supplied by the to-disk normalizer
                // without letting stale input erase new protocol services.
                ProtocolAdapters = protocolAdapters
            },
            WaterSystem = (source.WaterSystem ?? new()) with
            {
                PumpSystem = (source.WaterSystem.PumpSystem ?? new()) with
                {
                    EquipmentDeviceIds = condenserType == PlantCondenserType.AirCooled
                        ? new List<string>()
                        : (source.WaterSystem.PumpSystem.EquipmentDeviceIds ?? new List<string>())
                            .Select(id => id?.Trim() ?? string.Empty)
                            .Where(id => !string.IsNullOrWhiteSpace(id))
                            .Distinct(StringComparer.Ordinal)
                            .ToList()
                },
                CondenserLevels = condenserLevels
            },
            Plant = new PlantEquipmentTopology
            {
                Enabled = true,
                CircuitCount = circuitCount,
                CompressorCount = Math.Clamp(source.Plant.CompressorCount, PlantConstants.MinimumCompressors, PlantConstants.MaximumCompressors),
                Circuits = Enumerable.Range(1, circuitCount).Select(number => existingCircuits.GetValueOrDefault(number) switch
                {
                    null => new ProjectRefrigerantCircuitDefinition { Number = number },
                    var item => item with
                    {
                        Economizers = PlantEconomizerSlots.Installed.Select(slot =>
                            NormalizeEconomizer(existingCircuits.GetValueOrDefault(number)?.Economizers.FirstOrDefault(candidate => candidate.Slot == slot), slot, number)).ToList()
                    }
                }).ToList(),
                CondenserLevels = condenserLevels,
                Compressors = compressors,
                FanBanks = (source.Plant.FanBanks ?? new()).Select(item => new ProjectFanBankDefinition
                {
                    Number = item.Number,
                    DisplayName = string.IsNullOrWhiteSpace(item.DisplayName) ? $"Condenser Fan Bank {item.Number}" : item.DisplayName.Trim(),
                    CircuitNumber = Math.Clamp(item.CircuitNumber, 1, circuitCount),
                    FanCount = Math.Clamp(item.FanCount, 1, 32),
                    SpeedReferencePointId = string.IsNullOrWhiteSpace(item.SpeedReferencePointId)
                        ? $"water-loop-io/points/AnalogOutput{Math.Clamp(item.Number, 1, 8)}"
                        : item.SpeedReferencePointId.Trim(),
                    ResponseSeconds = double.IsFinite(item.ResponseSeconds) && item.ResponseSeconds >= 0d ? item.ResponseSeconds : 5d,
                    RatedBankPowerKw = double.IsFinite(item.RatedBankPowerKw) && item.RatedBankPowerKw >= 0d ? item.RatedBankPowerKw : 0d,
                    EquipmentDeviceIds = (item.EquipmentDeviceIds ?? new List<string>())
                        .Select(id => id?.Trim() ?? string.Empty)
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.Ordinal)
                        .ToList()
                }).ToList(),
                CoolingTowers = (source.Plant.CoolingTowers ?? new()).Select(item => NormalizeCoolingTower(item, circuitCount)).ToList(),
                Generation = NormalizeGeneration(source.Plant.Generation),
                WaterSideOperatingPoint = plantSettings
            }
        });
    }

    /// <summary>
    /// Null stays null, meaning no generation; ApplySurroundingDevices then disables the operating
    /// point. Otherwise only the listed fields are copied into a new object.
    /// </summary>
    private static PlantGenerationSettings? NormalizeGeneration(PlantGenerationSettings? settings)
    {
        if (settings is null)
            return null;
        var normalized = new PlantGenerationSettings
        {
            Enabled = settings.Enabled,
            ModelVersion = settings.ModelVersion,
            GeneratorBehaviorVersion = settings.GeneratorBehaviorVersion,
            FloorAreaM2 = settings.FloorAreaM2,
            WattPerM2 = settings.WattPerM2,
            PrimaryLoadKw = settings.PrimaryLoadKw
        };
        // When the new object's Profile is None and the primary load equals the default,
        // PrimaryLoadKw is cleared to null, so the default is not stored explicitly.
        return normalized.Profile == PlantGenerationProfileCatalog.None && normalized.PrimaryLoadKw == PlantGenerationDefaults.PrimaryLoadKw
            ? normalized with { PrimaryLoadKw = null }
            : normalized;
    }

    /// <summary>
    /// Compares major and minor only. "1.12" against (1, 13) is older. "1.13", "2.0", null, and
    /// single-number strings such as "1" that Version.TryParse rejects are not older.
    /// </summary>
    private static bool IsSchemaOlderThan(string? schemaVersion, int major, int minor) =>
        Version.TryParse(schemaVersion, out var version) && (version.Major < major || version.Major == major && version.Minor < minor);

    /// <summary>
    /// Clears the plant-based source id unless all of these hold: the settings are enabled; the
    /// settings' source id matches the original operating point's; every equipment id is non-blank
    /// and already trimmed; and binding succeeds. Short-circuiting means binding is attempted only
    /// when the earlier checks pass. The earlier plant-based flow points are always removed first.
    /// </summary>
    internal static ProjectWaterSystemDefinition ProjectWaterSideOperatingPoint(ProjectWaterSystemDefinition waterSystem, PlantWaterSideOperatingPointSettings settings)
    {
        var points = waterSystem.OperatingPoint.Copy();

        points.RemovePlantBasedFlowSourcePoints(waterSystem.Type);
        if (!settings.Enabled ||
            settings.PlantBasedWaterSourceDeviceId != waterSystem.OperatingPoint.PlantBasedWaterSourceDeviceId ||
            settings.EquipmentDeviceIds.Any(id => string.IsNullOrWhiteSpace(id) || id != id.Trim()) ||
            !points.TryBindPlantBasedFlowSources(waterSystem.Type))
        {
            points.PlantBasedWaterSourceDeviceId = string.Empty;
        }
        return waterSystem with { OperatingPoint = points };
    }

    /// <summary>
    /// Keyed by device id, with null treated as empty. Duplicate ids in the existing list make
    /// ToDictionary throw. Every fixed adapter below replaces any existing entry with the same key.
    /// </summary>
    private static List<ProjectProtocolAdapterDefinition> MergeProtocolAdapters(
        IEnumerable<ProjectProtocolAdapterDefinition> existing,
        PlantCondenserType condenserType,
        IReadOnlyList<ProjectCondenserLevelSettings> levels)
    {
        var adapters = existing.ToDictionary(item => item.DeviceId ?? string.Empty, StringComparer.Ordinal);
        // The remote pump amperage adapter is only added for condenser types other than
        // air-cooled.
        if (condenserType != PlantCondenserType.AirCooled)
            adapters[PlantConstants.RemotePumpAmperageDeviceId] = new(ProjectProtocolAdapterTypes.Bacnet,
                $"EH:COMPRESSOR-PUMP:{ProjectProtocolAdapterTypes.Bacnet}:2049", PlantConstants.RemotePumpAmperageDeviceId);
        // The flow meter adapter is added for every condenser type, using a fixed serial-port
        // settings string.
        adapters[PlantConstants.FlowMeterDeviceId] = new(ProjectProtocolAdapterTypes.FlowMeter, "COM2,1,9600,8,N,1", PlantConstants.FlowMeterDeviceId);
        // Side 0 is Receiver and side 1 is Collection. Example: Collection gets tank 2, with
        // instance 2061 for the level sensor and 2063 for the vessel.
        for (var side = 0; side < levels.Count; side++)
        {
            var level = levels[side];
            if (condenserType != PlantCondenserType.AirCooled)
                adapters[level.LevelSensorDeviceId] = new(ProjectProtocolAdapterTypes.Bacnet,
                    $"EH:WATER-TANK-{side + 1}:{ProjectProtocolAdapterTypes.Bacnet}:{2060 + side}", level.LevelSensorDeviceId);
            adapters[level.Vessel.StableDeviceId] = new(ProjectProtocolAdapterTypes.Bacnet,
                $"EH:WATER-TANK-{side + 1}:{ProjectProtocolAdapterTypes.Bacnet}:{2062 + side}", level.Vessel.StableDeviceId);
            // The key is the text before the first '/', so "water-loop-io/points/AnalogOutput1"
            // keys as "water-loop-io". Motor points sharing a prefix overwrite one another, and
            // the last one written wins.
            adapters[level.Motor.SpeedReferencePointId.Split('/', 2)[0]] = new(ProjectProtocolAdapterTypes.Bacnet, level.Motor.SpeedReferenceSocket);
            adapters[level.Motor.SpeedFeedbackPointId.Split('/', 2)[0]] = new(ProjectProtocolAdapterTypes.Bacnet, level.Motor.SpeedFeedbackSocket);
            adapters[level.Motor.StartStopPointId.Split('/', 2)[0]] = new(ProjectProtocolAdapterTypes.Bacnet, level.Motor.StartStopSocket);
        }

        // Sorting by device id, then case-insensitively by InheritsFrom, keeps the output order
        // independent of dictionary order.
        return adapters.Values.OrderBy(item => item.DeviceId, StringComparer.Ordinal)
            .ThenBy(item => item.InheritsFrom, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Blank ids and sockets fall back to the defaults. Speed limits always come from the level
    /// controller. A flow that is not above zero, including NaN, becomes 1. A response outside (0,
    /// 300] becomes 5 s.
    /// </summary>
    private static PlantMotorSettings NormalizeSettings(PlantMotorSettings item, PlantMotorSettings defaults, WaterLevelControlSettings level) => item with
    {
        StableDeviceId = string.IsNullOrWhiteSpace(item.StableDeviceId) ? defaults.StableDeviceId : item.StableDeviceId,
        SpeedFeedbackPointId = string.IsNullOrWhiteSpace(item.SpeedFeedbackPointId) ? defaults.SpeedFeedbackPointId : item.SpeedFeedbackPointId,
        SpeedReferencePointId = string.IsNullOrWhiteSpace(item.SpeedReferencePointId) ? defaults.SpeedReferencePointId : item.SpeedReferencePointId,
        StartStopPointId = string.IsNullOrWhiteSpace(item.StartStopPointId) ? defaults.StartStopPointId : item.StartStopPointId,
        SpeedFeedbackSocket = string.IsNullOrWhiteSpace(item.SpeedFeedbackSocket) ? defaults.SpeedFeedbackSocket : item.SpeedFeedbackSocket,
        SpeedReferenceSocket = string.IsNullOrWhiteSpace(item.SpeedReferenceSocket) ? defaults.SpeedReferenceSocket : item.SpeedReferenceSocket,
        StartStopSocket = string.IsNullOrWhiteSpace(item.StartStopSocket) ? defaults.StartStopSocket : item.StartStopSocket,
        MaximumSpeedRpm = level.PumpMaximumSpeedRpm,
        MinimumSpeedRpm = level.PumpMinimumSpeedRpm,
        RatedFlowKgPerSecond = item.RatedFlowKgPerSecond > 0 ? item.RatedFlowKgPerSecond : 1d,
        ResponseSeconds = item.ResponseSeconds is > 0 and <= 300 ? item.ResponseSeconds : 5d
    };

    /// <summary>
    /// Circuit is clamped to 1..circuitCount; circuitCount is at least 1 here. Unknown slots become
    /// A. Type and the fan and response behavior are forced to fixed values. Non-finite heat
    /// values, or values outside 0..100000, become 0.
    /// </summary>
    private static ProjectCoolingTowerDefinition NormalizeCoolingTower(ProjectCoolingTowerDefinition item, int circuitCount) => item with
    {
        CircuitNumber = Math.Clamp(item.CircuitNumber, 1, circuitCount),
        EconomizerSlot = PlantEconomizerSlots.Installed.Contains(item.EconomizerSlot, StringComparer.Ordinal) ? item.EconomizerSlot : PlantEconomizerSlots.A,
        Type = CoolingTowerTypes.TwoStage,
        StableDeviceId = string.IsNullOrWhiteSpace(item.StableDeviceId) ? $"cooling-tower-{item.Number}" : item.StableDeviceId,
        PreheatSetpointC = PlantTemperatureLimits.ClampOptionalC(item.PreheatSetpointC),
        PreheatEnableWhenOutdoorWetBulbTemperatureBelowC = PlantTemperatureLimits.ClampOptionalC(item.PreheatEnableWhenOutdoorWetBulbTemperatureBelowC),
        FanPowerExponent = PlantCoolingTowerBehavior.FanPowerExponent,
        MinimumFanSpeedPercent = PlantCoolingTowerBehavior.MinimumFanSpeedPercent,
        FluidSetpointC = PlantTemperatureLimits.ClampRequiredC(item.FluidSetpointC),
        ResponseSeconds = PlantCoolingTowerBehavior.ResponseTimeSeconds,
        HeatRejectionKw = double.IsFinite(item.HeatRejectionKw) && item.HeatRejectionKw is >= 0 and <= 100000 ? item.HeatRejectionKw : 0d,
        FullLoadDrainageKw = double.IsFinite(item.FullLoadDrainageKw) && item.FullLoadDrainageKw is >= 0 and <= 100000 ? item.FullLoadDrainageKw : 0d
    };

    /// <summary>
    /// Slot and type are forced. Blank ids default per circuit and slot: circuit 2, slot "B" gives
    /// "c2-economizer-b" and "c2-economizer-b-relay". A relay delay outside (0, 300] becomes 1 s.
    /// </summary>
    private static ProjectEconomizerDefinition NormalizeEconomizer(ProjectEconomizerDefinition? existing, string slot, int number)
    {
        var item = existing ?? new ProjectEconomizerDefinition();
        return item with
        {
            Slot = slot,
            Type = CircuitEconomizerTypes.WaterPlateExchanger,
            StableDeviceId = string.IsNullOrWhiteSpace(item.StableDeviceId) ? $"c{number}-economizer-{slot.ToLowerInvariant()}" : item.StableDeviceId,
            AirRelay = item.AirRelay with
            {
                StableDeviceId = string.IsNullOrWhiteSpace(item.AirRelay.StableDeviceId) ? $"c{number}-economizer-{slot.ToLowerInvariant()}-relay" : item.AirRelay.StableDeviceId,
                DelaySeconds = item.AirRelay.DelaySeconds is > 0 and <= 300 ? item.AirRelay.DelaySeconds : 1d
            },
            Pid = PlantAdvancedPidDefaults.Normalize(item.Pid, PlantAdvancedPidDefaults.DefaultEconomizer()),
            Physical = NormalizePhysical(item.Physical, PlantTemperatureLimits.DefaultEconomizerSetpointC),
            Water = ProjectPlantBehaviorDefaults.NormalizeWater(item.Water),
            Refrigerant = ProjectPlantBehaviorDefaults.NormalizeRefrigerant(item.Refrigerant),
            Auxiliary = ProjectPlantBehaviorDefaults.NormalizeAuxiliary(item.Auxiliary),
            Geometry = ProjectPlantNormalizer.NormalizeLegacyPlateGeometry(item.Geometry),
            Solenoid = item.Solenoid is null ? null : ProjectPlantNormalizer.NormalizeSolenoid(item.Solenoid),
            UsesBypassValve = item.UsesBypassValve
        };
    }

    /// <summary>
    /// After the shared normalization, each flag is re-read from the original input, so a null
    /// input leaves every flag false. Each schedule is normalized as a one-element list and taken
    /// with Single(), which throws unless exactly one schedule comes back.
    /// </summary>
    private static CompressorStagingValveSettings NormalizeStagingValve(CompressorStagingValveSettings? existing)
    {
        var item = ProjectPlantNormalizer.NormalizeStagingValve(existing, false);
        return item with
        {
            StagingValveEnabled = existing?.StagingValveEnabled ?? false,
            Enabled = existing?.Enabled ?? false,
            OperationScheduleEnabled = existing?.OperationScheduleEnabled ?? false,
            FlowScheduleEnabled = existing?.FlowScheduleEnabled ?? false,
            DischargeTemperatureScheduleEnabled = existing?.DischargeTemperatureScheduleEnabled ?? false,
            ZeroSpeedBelowCompressorSpeedPercent = PlantStagingValveBehavior.ClampZeroSpeedBelowCompressorSpeedPercent(
                existing?.ZeroSpeedBelowCompressorSpeedPercent ?? PlantStagingValveBehavior.DefaultZeroSpeedBelowCompressorSpeedPercent),
            OperatingSchedule = ProjectPlantNormalizer.NormalizeSchedules(
                [(item.OperatingSchedule with { StableDeviceId = string.IsNullOrWhiteSpace(item.OperatingSchedule.StableDeviceId) ? "staging-valve-operation" : item.OperatingSchedule.StableDeviceId })],
                "staging-valve-operation", "Staging Valve Operation Day", PlantOperatingScheduleBehavior.DefaultSetpointValue, 0, 100, "%").Single(),
            FlowSchedule = ProjectPlantNormalizer.NormalizeSchedules(
                [(item.FlowSchedule with { StableDeviceId = string.IsNullOrWhiteSpace(item.FlowSchedule.StableDeviceId) ? "staging-valve-flow" : item.FlowSchedule.StableDeviceId })],
                "staging-valve-flow", "Staging Valve Flow Day", 0d, 0d, 1.386083456d, "kg/s").Single(),
            DischargeTemperatureSchedule = ProjectPlantNormalizer.NormalizeSchedules(
                [(item.DischargeTemperatureSchedule with { StableDeviceId = string.IsNullOrWhiteSpace(item.DischargeTemperatureSchedule.StableDeviceId) ? "staging-valve-discharge-temperature" : item.DischargeTemperatureSchedule.StableDeviceId })],
                "staging-valve-discharge-temperature", "Staging Valve Discharge Temperature Day", 80d, -80, 150, "°C").Single(),
            OpenSingleStageInterstageValveWhenCondenserDischargePressureBelowInterstagePressure = existing?.OpenSingleStageInterstageValveWhenCondenserDischargePressureBelowInterstagePressure ?? false,
            Symbol = existing?.Symbol ?? PlantStagingValveBehavior.DefaultSymbol,
            DesignPressureDroppedToCondenserSupplyT1OrWaterLoopPressureKpa = existing?.DesignPressureDroppedToCondenserSupplyT1OrWaterLoopPressureKpa ?? 200d,
            HeatLossPercent = PlantStagingValveBehavior.ClampHeatLossPercent(existing?.HeatLossPercent ?? PlantStagingValveBehavior.DefaultHeatLossPercent),
            PumpPowerPerTonHp = PlantStagingValveBehavior.ClampPumpPowerPerTonHp(existing?.PumpPowerPerTonHp ?? PlantStagingValveBehavior.DefaultPumpPowerPerTonHp),
            UseValveToUnloadCapacity = existing?.UseValveToUnloadCapacity ?? false
        };
    }

    /// <summary>
    /// The economizer valve is installed only for source None with HasEconomizerValve set. The
    /// second device is installed for either hot-gas source. It is taken from SolenoidValve for
    /// active defrost and from HotGasValve otherwise, and its id is prefixed with the compressor's
    /// stable id as passed in.
    /// </summary>
    private static ProjectCompressorInterstageConnectionDefinition NormalizeInterstageConnection(
        ProjectCompressorInterstageConnectionDefinition? existing,
        int compressorNumber,
        string? compressorModel,
        string? compressorStableDeviceId,
        bool migrateHotGasV114)
    {
        existing ??= new ProjectCompressorInterstageConnectionDefinition();
        // With migration on, a Manifold source that has a solenoid valve becomes active hot-gas
        // defrost. Otherwise, unknown sources fall back to None.
        var source = migrateHotGasV114 &&
                string.Equals(existing.Source, PlantInterstageSourceTypes.Manifold, StringComparison.Ordinal) &&
                existing.HasSolenoidValve
                    ? PlantInterstageSourceTypes.HotGasActiveDefrost
                    : NormalizeCurrentInterstageSource(existing.Source) ?? PlantInterstageSourceTypes.None;
        var devices = (new[] {
                new InterstageDeviceNormalizationSpecification(
                    source == PlantInterstageSourceTypes.None && existing.HasEconomizerValve,
                    existing.EconomizerValve,
                    $"{compressorStableDeviceId}-interstage-economizer",
                    $"C{compressorNumber} {compressorModel} INT ECON Valve"),
                new InterstageDeviceNormalizationSpecification(
                    source is PlantInterstageSourceTypes.HotGasActiveDefrost or PlantInterstageSourceTypes.HotGasPassiveDefrost,
                    source == PlantInterstageSourceTypes.HotGasActiveDefrost ? existing.SolenoidValve : existing.HotGasValve,
                    $"{compressorStableDeviceId}-{(source == PlantInterstageSourceTypes.HotGasPassiveDefrost ? "interstage-hot-gas-valve" : "interstage-solenoid")}",
                    $"C{compressorNumber} {(source == PlantInterstageSourceTypes.HotGasPassiveDefrost ? "INT-HOT-GAS" : "INT-SOL")} Valve")
            }).Select((item, index) => NormalizeDevice(item.Installed, item.SourceDevice, item.Id, item.Name)).ToArray();
        // The existing valet is copied only for Manifold or None sources. Every other source
        // starts from a fresh valet.
        ProjectInterstageValetDefinition? valet = source == PlantInterstageSourceTypes.Manifold || string.Equals(source, PlantInterstageSourceTypes.None, StringComparison.Ordinal)
            ? existing.Valet?.Copy() ?? new ProjectInterstageValetDefinition()
            : new ProjectInterstageValetDefinition();
        var visual = PlantIntegrationTopologyService.NormalizeVisual(existing.Visual, devices);
        // The visual is mirrored only when the valet is a motor valve and the crossover runs left
        // to right.
        var motorVisual = PlantCircuitMotorValetCatalog.IsMotorValve(valet.Type) && visual.CrossoverLeftToRight
            ? PlantCircuitMotorValetCatalog.CreateMirroredVisual(visual)
            : visual;

        // The second device is always stored as SolenoidValve. For passive hot-gas defrost it is
        // also stored as HotGasValve.
        return new ProjectCompressorInterstageConnectionDefinition
        {
            Source = source,
            EconomizerValve = devices[0],
            SolenoidValve = devices[1],
            HotGasValve = source == PlantInterstageSourceTypes.HotGasPassiveDefrost ? devices[1] : null,
            Valet = valet,
            Visual = motorVisual
        };
    }

    /// <summary>
    /// Returns the value only when it ordinally matches one of the six known sources, otherwise
    /// null.
    /// </summary>
    private static string? NormalizeCurrentInterstageSource(string? value) =>
        string.Equals(value, PlantInterstageSourceTypes.EconomizerA, StringComparison.Ordinal) ||
        string.Equals(value, PlantInterstageSourceTypes.EconomizerB, StringComparison.Ordinal) ||
        string.Equals(value, PlantInterstageSourceTypes.Manifold, StringComparison.Ordinal) ||
        string.Equals(value, PlantInterstageSourceTypes.HotGasActiveDefrost, StringComparison.Ordinal) ||
        string.Equals(value, PlantInterstageSourceTypes.HotGasPassiveDefrost, StringComparison.Ordinal) ||
        string.Equals(value, PlantInterstageSourceTypes.None, StringComparison.Ordinal)
            ? value : null;

    /// <summary>
    /// A compressor's own definition counts only when its circuit has a heat exchanger in that
    /// slot. A missing compressor definition then starts empty.
    /// </summary>
    private static ProjectCompressorHeatExchangerEconomizerDefinition? NormalizeCompressorHeatExchanger(
        ProjectCompressorHeatExchangerEconomizerDefinition? existing,
        ProjectEconomizerDefinition? circuitHeatExchanger)
    {
        if (circuitHeatExchanger is null)
            return null;

        existing ??= new ProjectCompressorHeatExchangerEconomizerDefinition();
        // Without arrangement-2 valves the list is empty. When an arrangement-3 valve is present,
        // only the retained arrangement-3 ids and the P1 id are kept. Otherwise only the retired
        // reverse-flow bypass is removed.
        var valves = existing.HasArrangement2Valves
            ? existing.Valves.HasArrangement3Valve
                ? existing.Valves
                    .Where(valve => PlantCompressorHeatExchangerEconomizerDevices.RetainedArrangement3Ids.Contains(valve.Id) || valve.Id == PlantCompressorHeatExchangerEconomizerDevices.RetainedArrangement2P1Id)
                    .ToList()
                : existing.Valves
                    .Where(valve => valve.Id != PlantCompressorHeatExchangerEconomizerDevices.RetiredArrangement2ReverseFlowBypassId)
                    .ToList()
            : new List<ProjectPlantPipingDeviceDefinition>();
        if (valves.Count == 0)
        {
            // With no valves left, only HasArrangement23Valves and the visual change. Rows and
            // columns stay as they were.
            return existing with
            {
                HasArrangement23Valves = false,
                Visual = NormalizeVisual(existing.Visual, valves)
            };
        }

        for (var valveIndex = 0; valveIndex < valves.Count; valveIndex++)
        {
            // Entries with the retired bypass id are left as they are.
            if (valves[valveIndex].Id == PlantCompressorHeatExchangerEconomizerDevices.RetiredArrangement2ReverseFlowBypassId)
                continue;
            // Each remaining valve is marked installed. Arrangement-3 ids are mapped through
            // ArrangementThreeId, and other ids are kept.
            valves[valveIndex] = NormalizeDevice(true, valves[valveIndex],
                PlantCompressorHeatExchangerEconomizerDevices.RetainedArrangement3Ids.Contains(valves[valveIndex].Id) ?
                    PlantCompressorHeatExchangerEconomizerDevices.ArrangementThreeId(valves[valveIndex].Id) :
                    valves[valveIndex].Id,
                valves[valveIndex].Name);
        }

        // Rows and columns are rebuilt from the final valve list, so their counts match it.
        return existing with
        {
            HasArrangement2Valves = true,
            HasArrangement23Valves = false,
            Rows = NormalizeRows(existing.Rows, valves),
            Columns = NormalizeColumns(existing.Columns, valves.Count),
            Valves = valves,
            Visual = NormalizeVisual(existing.Visual, valves)
        };
    }

    /// <summary>
    /// Delegates to the one-argument NormalizeVisual overload.
    /// </summary>
    private static ProjectChecksEquipmentVisual NormalizeVisual(ProjectChecksEquipmentVisual? visual, IReadOnlyList<ProjectPlantPipingDeviceDefinition> devices) =>
        NormalizeVisual(visual);
}
