/*
 * Builds normalized copies of plant topology sub-settings: condenser level vessels, flash tank and
 * heat exchanger economizers, valve groups, compressor interstage and staging valves. Identifiers
 * are trimmed, blank names get position-based defaults, and strings outside their allowed lists
 * are swapped for a fixed fallback. NormalizeValveGroup and NormalizeValve are the shared building
 * blocks that the condenser, flash tank and interstage methods route their valve groups through.
 * CreateEmpty seeds a one-compressor, one-circuit topology and hands it to Normalize to fill the
 * rest, while the Clone overloads copy a topology and its compressors member by member.
 */
using System.Runtime.InteropServices;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationTopologyService
{
    /// <summary>
    /// Returns exactly one settings entry per side in PlantVesselSides.All, in that list's order.
    /// Supplied entries that are null or name an unknown side are ignored, and a side with no
    /// supplied entry gets the defaults below.
    /// </summary>
    private static List<ProjectCondenserLevelSettings> NormalizeCondenserLevels(
        IEnumerable<ProjectCondenserLevelSettings>? source,
        int circuitNumber)
    {
        // GroupBy followed by First keeps only the first entry for a repeated side, so
        // ToDictionary never meets a duplicate key and later duplicates are silently dropped.
        var supplied = (source ?? [])
            .Where(item => item is not null && PlantVesselSides.All.Contains(item.Side, StringComparer.Ordinal))
            .GroupBy(item => item.Side, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        return PlantVesselSides.All.Select(side =>
        {
            // When the side was not supplied, existing stays null and every later ?? takes its
            // default.
            supplied.TryGetValue(side, out var existing);
            // Lowercased side feeds the generated ids; for circuit 2 and a side named A, the
            // default group id is circuit-2a-condenser-outlet-liquid.
            var sideId = side.ToLowerInvariant();
            var valveGroup = NormalizeValveGroup(
                existing?.DownstreamValveGroup,
                $"circuit-{circuitNumber}{sideId}-condenser-outlet-liquid",
                $"Circuit {circuitNumber} Side {side} Condenser Outlet Liquid EXVs");
            // Four other generated id patterns, with and without the circuit number, are rewritten
            // to the current condenser-outlet id; any other custom id is left as supplied.
            if (string.Equals(valveGroup.Id, $"condenser-{circuitNumber}{sideId}-downstream", StringComparison.Ordinal)
                || string.Equals(valveGroup.Id, "condenser-" + side.ToLowerInvariant() + "-downstream", StringComparison.Ordinal)
                || string.Equals(valveGroup.Id, $"circuit-{circuitNumber}{sideId}-direct-liquid", StringComparison.Ordinal)
                || string.Equals(valveGroup.Id, "circuit-" + side.ToLowerInvariant() + "-liquid-route", StringComparison.Ordinal))
            {
                valveGroup.Id = $"circuit-{circuitNumber}{sideId}-condenser-outlet-liquid";
            }
            // Unlike the id, the display name is always replaced, so a custom name given in the
            // input does not survive.
            valveGroup.DisplayName = $"Circuit {circuitNumber} Side {side} Condenser Outlet Liquid EXVs";
            // Pads the group to at least three valves, numbered from the current count; a group
            // holding one valve gains disabled valve-2 and valve-3, and a group already holding
            // three or more is untouched.
            while (valveGroup.Valves.Count < 3)
            {
                var valveNumber = valveGroup.Valves.Count + 1;
                valveGroup.Valves.Add(new ProjectPhysicalExvDefinition { Id = $"valve-{valveNumber}", DisplayName = $"EXV {valveNumber}", Enabled = false });
            }
            // Numeric fields are copied without range checks and only take the defaults (100 kg
            // span, 8 kg/s, 50 % nominal, 10 to 90 % limits, 20 s response) when no entry exists
            // for the side. An unrecognized monitoring location becomes Condenser, and the vessel
            // mode is StatefulInventory for a missing entry or the result of
            // PlantRefrigerantVesselModelModes.Normalize otherwise.
            return new ProjectCondenserLevelSettings
            {
                Side = side,
                Enabled = existing?.Enabled ?? false,
                MonitoringLocation = PlantRefrigerantLevelLocations.All.Contains(existing?.MonitoringLocation ?? string.Empty, StringComparer.Ordinal)
                    ? existing!.MonitoringLocation
                    : "Condenser",
                VesselModelMode = existing is null ? "StatefulInventory" : PlantRefrigerantVesselModelModes.Normalize(existing.VesselModelMode),
                EffectiveLiquidMassSpanKg = existing?.EffectiveLiquidMassSpanKg ?? 100.0,
                DownstreamValveGroup = valveGroup,
                PublishLevelOutput = existing?.PublishLevelOutput ?? false,
                LevelOutputPointId = existing?.LevelOutputPointId?.Trim() ?? string.Empty,
                DesignMassFlowKgPerSecond = existing?.DesignMassFlowKgPerSecond ?? 8.0,
                NominalLevelPercent = existing?.NominalLevelPercent ?? 50.0,
                InletMassFlowGainPercent = existing?.InletMassFlowGainPercent ?? 35.0,
                OutletMassFlowGainPercent = existing?.OutletMassFlowGainPercent ?? 35.0,
                MinimumLevelPercent = existing?.MinimumLevelPercent ?? 10.0,
                MaximumLevelPercent = existing?.MaximumLevelPercent ?? 90.0,
                LevelResponseSeconds = existing?.LevelResponseSeconds ?? 20.0
            };
        }).ToList();
    }

    /// <summary>
    /// A null argument is replaced by a default instance, so callers may pass null despite the
    /// non-nullable parameter.
    /// </summary>
    private static ProjectFlashTankEconomizerSettings NormalizeFlashTank(ProjectFlashTankEconomizerSettings source)
    {
        source ??= new ProjectFlashTankEconomizerSettings();
        // Level output publishing is forced on, and the pressure and temperature point ids are
        // cleared whenever their publish flag is off. The evaporator feed group receives the flat
        // ValveCommandPointId as its fallback command point, so a group with no enabled valve
        // gains one carrying that id.
        var normalized = new ProjectFlashTankEconomizerSettings
        {
            VesselModelMode = PlantRefrigerantVesselModelModes.Normalize(source.VesselModelMode),
            EffectiveLiquidMassSpanKg = source.EffectiveLiquidMassSpanKg,
            ValveCommandPointId = source.ValveCommandPointId?.Trim() ?? string.Empty,
            InletValveGroup = NormalizeValveGroup(source.InletValveGroup, "fte-inlet", "FTE Inlet EXVs"),
            EvaporatorFeedValveGroup = NormalizeValveGroup(source.EvaporatorFeedValveGroup, "fte-evaporator-feed", "FTE Evaporator Feed EXVs", source.ValveCommandPointId),
            SolenoidCommandPointId = source.SolenoidCommandPointId?.Trim() ?? string.Empty,
            PublishLevelOutput = true,
            LevelOutputPointId = source.LevelOutputPointId?.Trim() ?? string.Empty,
            PublishPressureOutput = source.PublishPressureOutput,
            PressureOutputPointId = source.PublishPressureOutput ? source.PressureOutputPointId?.Trim() ?? string.Empty : string.Empty,
            PublishTemperatureOutput = source.PublishTemperatureOutput,
            TemperatureOutputPointId = source.PublishTemperatureOutput ? source.TemperatureOutputPointId?.Trim() ?? string.Empty : string.Empty,
            DesignMassFlowKgPerSecond = source.DesignMassFlowKgPerSecond,
            NominalLevelPercent = source.NominalLevelPercent,
            MassFlowGainPercent = source.MassFlowGainPercent,
            ValveGainPercent = source.ValveGainPercent,
            MinimumLevelPercent = source.MinimumLevelPercent,
            MaximumLevelPercent = source.MaximumLevelPercent,
            LevelResponseSeconds = source.LevelResponseSeconds,
            BasePressurePsig = source.BasePressurePsig,
            MassFlowPressureGainPsig = source.MassFlowPressureGainPsig,
            ValvePressureReliefPsig = source.ValvePressureReliefPsig,
            PressureFullScalePsig = source.PressureFullScalePsig
        };
        // Runs after the group is normalized so the flat command point mirrors the first enabled
        // feed valve, including one just added from the fallback id; with no enabled valve it
        // becomes empty.
        normalized.ValveCommandPointId = normalized.EvaporatorFeedValveGroup.Valves.FirstOrDefault(item => item.Enabled)?.CommandPointId ?? string.Empty;
        return normalized;
    }

    /// <summary>
    /// Builds a new group from the supplied one, or an empty group from null, falling back to
    /// defaultId and defaultDisplayName when the supplied values are blank.
    /// </summary>
    private static ProjectValveActuatorGroupDefinition NormalizeValveGroup(
        ProjectValveActuatorGroupDefinition? source,
        string defaultId,
        string defaultDisplayName,
        string? legacyCommandPointId = null)
    {
        // Nulls are removed before indexing, so default numbering counts only real valves: an
        // input of null then an unnamed valve yields valve-1, not valve-2.
        var valves = (source?.Valves ?? [])
            .Where(item => item is not null)
            .Select((item, index) => NormalizeValve(item, index + 1))
            .ToList();
        // A fallback command point is used only when no supplied valve is enabled; an enabled
        // valve-1 with weight 1, 5 s response and 100 % maximum is appended after any disabled
        // valves.
        if (!valves.Any(item => item.Enabled) && !string.IsNullOrWhiteSpace(legacyCommandPointId))
        {
            valves.Add(new ProjectPhysicalExvDefinition
            {
                Id = "valve-1",
                DisplayName = "EXV 1",
                Enabled = true,
                CommandPointId = legacyCommandPointId.Trim(),
                CapacityWeight = 1,
                ResponseSeconds = 5,
                MaximumPositionPercent = 100,
                PointConfigFunction = "Legacy level-valve command",
                Provenance = "Migrated from valveCommandPointId"
            });
        }
        return new ProjectValveActuatorGroupDefinition
        {
            Id = string.IsNullOrWhiteSpace(source?.Id) ? defaultId : source.Id.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(source?.DisplayName) ? defaultDisplayName : source.DisplayName.Trim(),
            Valves = valves
        };
    }

    private static ProjectCompressorInterstageConnectionDefinition NormalizeInterstageConnection(
        ProjectCompressorInterstageConnectionDefinition? source,
        int compressorNumber,
        string model,
        string stableDeviceId,
        bool useLegacyMeasurementDefaults)
    {
        // Converts the raw interstage settings into a new definition, with NotUsed for an unknown
        // source and compressor-N as the device id when the stable id is blank.
        var value = source ?? new ProjectCompressorInterstageConnectionDefinition();
        var usage = PlantInterstageSourceTypes.All.Contains(value.Source, StringComparer.Ordinal) ? value.Source : "NotUsed";
        var deviceId = string.IsNullOrWhiteSpace(stableDeviceId) ? $"compressor-{compressorNumber}" : stableDeviceId.Trim();
        // The flag needs all three: a source other than NotUsed, a model accepted by IsTtModel,
        // and at least one result from EnabledValves on the group as supplied, before
        // normalization.
        var ttControlled = usage != "NotUsed"
                           && IsTtModel(model)
                           && EnabledValves(value.ModulatingValveGroup).Any();
        // A measurement source is on when its flag is set or a point id is given. The third clause
        // adds the flag-based default only when useLegacyMeasurementDefaults is true, the
        // connection is ttControlled and no id was supplied.
        var useTemperature = value.UseTemperatureSource
                             || !string.IsNullOrWhiteSpace(value.TemperatureSourcePointId)
                             || (useLegacyMeasurementDefaults && ttControlled && string.IsNullOrWhiteSpace(value.TemperatureSourcePointId));
        var usePressure = value.UsePressureSource
                          || !string.IsNullOrWhiteSpace(value.PressureSourcePointId)
                          || (useLegacyMeasurementDefaults && ttControlled && string.IsNullOrWhiteSpace(value.PressureSourcePointId));
        // An enabled measurement without an id gets a point under the device; for device
        // compressor-3 the defaults are compressor-3/points/LeaveTemperature and
        // compressor-3/points/DischargePressure. The solenoid point id is kept only when a
        // solenoid valve is declared.
        return new ProjectCompressorInterstageConnectionDefinition
        {
            Source = usage,
            HasSolenoidValve = value.HasSolenoidValve,
            SolenoidCommandPointId = value.HasSolenoidValve ? value.SolenoidCommandPointId?.Trim() ?? string.Empty : string.Empty,
            ModulatingValveGroup = NormalizeValveGroup(value.ModulatingValveGroup, $"compressor-{compressorNumber}-interstage", $"C{compressorNumber} Interstage Gas-branch Modulating Valve"),
            UseTemperatureSource = useTemperature,
            TemperatureSourcePointId = useTemperature && !string.IsNullOrWhiteSpace(value.TemperatureSourcePointId)
                ? value.TemperatureSourcePointId.Trim()
                : useTemperature ? deviceId + "/points/LeaveTemperature" : string.Empty,
            UsePressureSource = usePressure,
            PressureSourcePointId = usePressure && !string.IsNullOrWhiteSpace(value.PressureSourcePointId)
                ? value.PressureSourcePointId.Trim()
                : usePressure ? deviceId + "/points/DischargePressure" : string.Empty,
            SuperheatSetpointKelvin = value.SuperheatSetpointKelvin,
            DesignInjectionMassFlowKgPerSecond = value.DesignInjectionMassFlowKgPerSecond,
            CapacityGainAtDesignFlowPercent = value.CapacityGainAtDesignFlowPercent
        };
    }

    /// <summary>
    /// Non-finite or negative response time falls back to 5 s and capacity coefficient to 1. Relief
    /// is clamped to 0..100, so 150 becomes 100 and -5 becomes 0, while NaN or infinity becomes 20.
    /// The command point is cleared when the valve is disabled.
    /// </summary>
    private static ProjectCompressorStagingValveDefinition NormalizeStagingValve(ProjectCompressorStagingValveDefinition? source)
    {
        source ??= new ProjectCompressorStagingValveDefinition();
        return new ProjectCompressorStagingValveDefinition
        {
            Enabled = source.Enabled,
            CommandPointId = source.Enabled ? source.CommandPointId?.Trim() ?? string.Empty : string.Empty,
            ResponseSeconds = double.IsFinite(source.ResponseSeconds) && source.ResponseSeconds >= 0 ? source.ResponseSeconds : 5,
            ValveCapacityCoefficient = double.IsFinite(source.ValveCapacityCoefficient) && source.ValveCapacityCoefficient >= 0 ? source.ValveCapacityCoefficient : 1,
            MaximumReliefPercent = double.IsFinite(source.MaximumReliefPercent) ? Math.Clamp(source.MaximumReliefPercent, 0, 100) : 20
        };
    }

    /// <summary>
    /// Expects a non-null valve, which NormalizeValveGroup ensures by filtering. index is the
    /// 1-based position used for default ids and names, and an unknown route destination becomes
    /// DirectEvaporator. Numeric limits and weights are copied unchecked.
    /// </summary>
    private static ProjectPhysicalExvDefinition NormalizeValve(ProjectPhysicalExvDefinition source, int index)
    {
        return new ProjectPhysicalExvDefinition
        {
            Id = string.IsNullOrWhiteSpace(source.Id) ? $"valve-{index}" : source.Id.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(source.DisplayName) ? $"EXV {index}" : source.DisplayName.Trim(),
            Enabled = source.Enabled,
            CommandPointId = source.CommandPointId?.Trim() ?? string.Empty,
            PositionFeedbackPointId = source.PositionFeedbackPointId?.Trim() ?? string.Empty,
            RouteDestination = PlantLiquidLineRouteDestinations.All.Contains(source.RouteDestination, StringComparer.Ordinal)
                ? source.RouteDestination
                : "DirectEvaporator",
            CapacityWeight = source.CapacityWeight,
            ResponseSeconds = source.ResponseSeconds,
            MinimumPositionPercent = source.MinimumPositionPercent,
            MaximumPositionPercent = source.MaximumPositionPercent,
            FailPositionPercent = source.FailPositionPercent,
            PointConfigFunction = source.PointConfigFunction?.Trim() ?? string.Empty,
            Provenance = source.Provenance?.Trim() ?? string.Empty,
            EquipmentDeviceId = source.EquipmentDeviceId?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// Discharge measurements are forced on and superheat publishing forced off. Unlike the flash
    /// tank, output point ids are kept even when their publish flag is false, and numeric values
    /// are copied as given.
    /// </summary>
    private static ProjectHeatExchangerEconomizerSettings NormalizeHeatExchanger(ProjectHeatExchangerEconomizerSettings source)
    {
        source ??= new ProjectHeatExchangerEconomizerSettings();
        return new ProjectHeatExchangerEconomizerSettings
        {
            UseCompressorDischargeMeasurements = true,
            StepperCommandPointId = source.StepperCommandPointId?.Trim() ?? string.Empty,
            SolenoidCommandPointId = source.SolenoidCommandPointId?.Trim() ?? string.Empty,
            PublishPressureOutput = source.PublishPressureOutput,
            PressureOutputPointId = source.PressureOutputPointId?.Trim() ?? string.Empty,
            PublishTemperatureOutput = source.PublishTemperatureOutput,
            TemperatureOutputPointId = source.TemperatureOutputPointId?.Trim() ?? string.Empty,
            PublishSuperheatOutput = false,
            SuperheatOutputPointId = source.SuperheatOutputPointId?.Trim() ?? string.Empty,
            DesignMassFlowKgPerSecond = source.DesignMassFlowKgPerSecond,
            BaseInterstagePressurePsig = source.BaseInterstagePressurePsig,
            MassFlowPressureGainPsig = source.MassFlowPressureGainPsig,
            ValvePressureReliefPsig = source.ValvePressureReliefPsig,
            BaseSuperheatKelvin = source.BaseSuperheatKelvin,
            MassFlowSuperheatGainKelvin = source.MassFlowSuperheatGainKelvin,
            ValveCoolingGainKelvin = source.ValveCoolingGainKelvin,
            SuperheatSetpointKelvin = source.SuperheatSetpointKelvin,
            StepperResponseSeconds = source.StepperResponseSeconds,
            CapacityGainAtFullOpenPercent = source.CapacityGainAtFullOpenPercent,
            PressureFullScalePsig = source.PressureFullScalePsig,
            SuperheatFullScaleKelvin = source.SuperheatFullScaleKelvin
        };
    }

    /// <summary>
    /// Returns null only when neither a compressor-level definition nor a circuit template exists.
    /// </summary>
    private static ProjectCompressorHeatExchangerEconomizerDefinition? NormalizeCompressorHeatExchanger(
        ProjectCompressorHeatExchangerEconomizerDefinition? source,
        ProjectEconomizerDefinition? circuitTemplate)
    {
        if (source is null && circuitTemplate is null)
        {
            return null;
        }
        var template = circuitTemplate?.HeatExchanger;
        // The compressor's own settings win, and the template's heat exchanger is used when they
        // are absent; if both are null, NormalizeHeatExchanger supplies defaults. The solenoid
        // flag follows the same source-then-template order, ending at false, and the
        // valve-open-proof fields are always reset.
        var settings = source?.Settings ?? template;
        return new ProjectCompressorHeatExchangerEconomizerDefinition
        {
            HasSolenoidValve = source?.HasSolenoidValve ?? circuitTemplate?.HasSolenoidValve ?? false,
            PublishValveOpenProof = false,
            ValveOpenProofOutputPointId = null,
            ValveOpenProofDelaySeconds = 0,
            Settings = NormalizeHeatExchanger(settings)
        };
    }

    /// <summary>
    /// Seeds the smallest topology Normalize accepts here: one circuit and compressor 1 on circuit
    /// 1, with every other member left for Normalize to fill.
    /// </summary>
    private static ProjectPlantTopologyDefinition CreateEmpty()
    {
        var source = new ProjectPlantTopologyDefinition { CircuitCount = 1 };
        var compressors = new List<ProjectPlantCompressorDefinition>(1);
        // SetCount grows the list to one slot without adding an item, so the slot holds null until
        // the span write below fills it.
        CollectionsMarshal.SetCount(compressors, 1);
        CollectionsMarshal.AsSpan(compressors)[0] = new ProjectPlantCompressorDefinition
        {
            Number = 1,
            StableDeviceId = "compressor-1",
            CircuitNumber = 1
        };
        source.Compressors = compressors;
        return Normalize(source);
    }

    /// <summary>
    /// Copies the topology, replacing null optional collections with empty lists and a null water
    /// confirmation with a default one. Compressors and Circuits are read without a null guard, so
    /// the source must have both set, and AlarmOutput is set to null rather than copied.
    /// </summary>
    private static ProjectPlantTopologyDefinition Clone(ProjectPlantTopologyDefinition source)
        => new()
        {
            SchemaVersion = source.SchemaVersion,
            DesignCoolingCapacityKw = source.DesignCoolingCapacityKw,
            ProtocolEnable = source.ProtocolEnable,
            StandaloneCondenserSupplyCelsius = source.StandaloneCondenserSupplyCelsius,
            CondenserType = source.CondenserType,
            CircuitCount = source.CircuitCount,
            Compressors = source.Compressors.Select(Clone).ToList(),
            Circuits = source.Circuits.Select(Clone).ToList(),
            FanBanks = (source.FanBanks ?? []).Select(Clone).ToList(),
            CoolingTowers = (source.CoolingTowers ?? []).Select(Clone).ToList(),
            WaterConfirmation = Clone(source.WaterConfirmation ?? new ProjectWaterConfirmationDefinition()),
            WaterSystems = (source.WaterSystems ?? []).Select(Clone).ToList(),
            AlarmOutput = null,
            AggregateConfirmations = (source.AggregateConfirmations ?? []).Select(Clone).ToList(),
            IoRoleBindings = (source.IoRoleBindings ?? []).Select(Clone).ToList(),
            PowerProfiles = (source.PowerProfiles ?? []).Select(p => p with { }).ToList(),
            ProtocolAdapters = (source.ProtocolAdapters ?? []).Select(Clone).ToList()
        };

    /// <summary>
    /// Strings and numbers are assigned directly, while the liquid valve group, interstage
    /// connection, staging valve and heat exchanger economizer go through their own Clone
    /// overloads.
    /// </summary>
    private static ProjectPlantCompressorDefinition Clone(ProjectPlantCompressorDefinition source)
        => new()
        {
            Number = source.Number,
            StableDeviceId = source.StableDeviceId,
            Model = source.Model,
            Refrigerant = source.Refrigerant,
            BehaviorMode = source.BehaviorMode,
            CircuitNumber = source.CircuitNumber,
            EconomizerSlot = source.EconomizerSlot,
            MainLiquidPath = source.MainLiquidPath,
            DirectLiquidValveGroup = Clone(source.DirectLiquidValveGroup),
            MainLiquidDesignMassFlowKgPerSecond = source.MainLiquidDesignMassFlowKgPerSecond,
            InterstageConnection = Clone(source.InterstageConnection),
            StagingValve = Clone(source.StagingValve),
            HeatExchangerEconomizer = Clone(source.HeatExchangerEconomizer)
        };
}
