/*
 * Turns plant topology definitions that may be partly blank into new normalized objects. Point ids
 * are trimmed, id lists lose blanks and duplicates, unlisted mode or type strings get a fixed
 * default, and many numeric settings fall back to fixed defaults when non-finite or out of range.
 * NormalizeWaterSystems calls NormalizeWaterSystem, which passes the chosen confirmation to
 * NormalizeWaterConfirmation, and NormalizeCoolingTower hands its clamped tower number to
 * NormalizeTowerBypassValve. The schema-version and model-prefix predicates are pure checks, and
 * no state is shared between the methods.
 */
using TelteRex.Models;
using System.IO.Compression;
using System.Text.Json;
using PidLab.Core;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationTopologyService
{
    /// <summary>
    /// True for blank schema versions and for parsable versions below 1.2. For example "1.1" gives
    /// true and "1.2" gives false, while text that Version.TryParse rejects, such as "abc", gives
    /// false because the parse fails before the comparison.
    /// </summary>
    private static bool IsLegacyTopologyWithoutCondenserType(string schemaVersion) =>
        string.IsNullOrWhiteSpace(schemaVersion)
        || Version.TryParse(schemaVersion, out var version) && version < new Version(1, 2);

    /// <summary>
    /// Applies the same test with any major.minor cutoff: ("1.4", 1, 5) is true and ("1.5", 1, 5)
    /// is false. Blank text counts as older and unparsable text as not older.
    /// </summary>
    private static bool IsSchemaOlderThan(string schemaVersion, int major, int minor) =>
        string.IsNullOrWhiteSpace(schemaVersion)
        || Version.TryParse(schemaVersion, out var version) && version < new Version(major, minor);

    /// <summary>
    /// A flash tank counts as configured if any compressor names an economizer slot other than
    /// blank or "None", or if any circuit lists an economizer whose Type is exactly "FlashTank".
    /// Null compressor, circuit or economizer lists are read as empty, so a topology with none of
    /// them yields false.
    /// </summary>
    private static bool HasConfiguredFlashTank(ProjectPlantTopologyDefinition topology) =>
        (topology.Compressors ?? new List<ProjectPlantCompressorDefinition>()).Any(item =>
            !string.IsNullOrWhiteSpace(item.EconomizerSlot)
            && item.EconomizerSlot != "None")
        || (topology.Circuits ?? new List<ProjectRefrigerantCircuitDefinition>())
            .SelectMany(item => item.Economizers ?? new List<ProjectEconomizerDefinition>())
            .Any(item => item.Type == "FlashTank");

    /// <summary>
    /// This is a case-insensitive prefix test that returns false for null. Because "VTX" starts
    /// with "VT", a VTX model also satisfies IsVtModel, so IsVtxModel has to be tested first to
    /// tell the two apart.
    /// </summary>
    private static bool IsVtModel(string? model) =>
        model?.StartsWith("VT", StringComparison.OrdinalIgnoreCase) == true;

    private static bool IsVtxModel(string? model) =>
        model?.StartsWith("VTX", StringComparison.OrdinalIgnoreCase) == true;

    private static bool IsTtModel(string? model) =>
        model?.StartsWith("TT", StringComparison.OrdinalIgnoreCase) == true;

    private static ProjectWaterConfirmationDefinition NormalizeWaterConfirmation(
        ProjectWaterConfirmationDefinition? source)
    {
        // A null source is replaced by a default instance, so the property reads below need no
        // null checks and the result is never null.
        source ??= new ProjectWaterConfirmationDefinition();
        return new()
        {
            Mode = PlantWaterConfirmationModes.All.Contains(source.Mode, StringComparer.Ordinal)
                ? source.Mode
                : "Disabled",
            UseEnableRequest = source.UseEnableRequest,
            EnableRequestPointId = source.EnableRequestPointId?.Trim() ?? string.Empty,
            UsePumpEnable = source.UsePumpEnable,
            PumpEnablePointId = source.PumpEnablePointId?.Trim() ?? string.Empty,
            PumpEquipmentDeviceIds = (source.PumpEquipmentDeviceIds ?? new List<string>())
                .Select(id => id?.Trim() ?? string.Empty)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToList(),
            DigitalProofOutputPointId = source.DigitalProofOutputPointId?.Trim() ?? string.Empty,
            AnalogFlowOutputPointId = source.AnalogFlowOutputPointId?.Trim() ?? string.Empty,
            WriteReadyOutput = source.WriteReadyOutput,
            ReadyOutputPointId = source.ReadyOutputPointId?.Trim() ?? string.Empty,
            ProofDelaySeconds = source.ProofDelaySeconds,
            NormalFlowKgPerSecond = source.NormalFlowKgPerSecond,
            AnalogFullScaleKgPerSecond = source.AnalogFullScaleKgPerSecond,
            MinimumFlowKgPerSecond = source.MinimumFlowKgPerSecond,
            WaterHeatCapacityKjPerKgK = source.WaterHeatCapacityKjPerKgK
        };
    }

    private static ProjectCoolingTowerDefinition NormalizeCoolingTower(
        ProjectCoolingTowerDefinition source,
        int circuitCount = 8)
    {
        // Only tower numbers 1 and 2 are allowed: 0 becomes 1 and 5 becomes 2. The clamped number
        // drives the default name and the default point ids below.
        var number = Math.Clamp(source.Number, 1, 2);
        return new ProjectCoolingTowerDefinition
        {
            Number = number,
            DisplayName = string.IsNullOrWhiteSpace(source.DisplayName)
                ? $"Cooling Tower Bank {number}"
                : source.DisplayName.Trim(),
            Enabled = source.Enabled,
            UseCircuitAssignment = source.UseCircuitAssignment,
            CircuitNumber = Math.Clamp(source.CircuitNumber, 1, Math.Max(1, circuitCount)),
            EnableCommandPointId = source.EnableCommandPointId?.Trim() ?? string.Empty,
            CapacityCommandPointId = string.IsNullOrWhiteSpace(source.CapacityCommandPointId)
                ? $"water-loop-io/points/AnalogOutput{Math.Clamp(number + 2, 1, 8)}"
                : source.CapacityCommandPointId.Trim(),
            ResponseSeconds = double.IsFinite(source.ResponseSeconds) &&
                source.ResponseSeconds >= 0d
                    ? source.ResponseSeconds
                    : 10d,
            RatedHeatRejectionKw = double.IsFinite(source.RatedHeatRejectionKw) &&
                source.RatedHeatRejectionKw > 0d
                    ? source.RatedHeatRejectionKw
                    : 1000d,
            HeatRejectionFallbackFactor = double.IsFinite(source.HeatRejectionFallbackFactor) &&
                source.HeatRejectionFallbackFactor >= 1d
                    ? source.HeatRejectionFallbackFactor
                    : 1.25d,
            WetBulbTemperaturePointId = source.WetBulbTemperaturePointId?.Trim() ?? string.Empty,
            DesignWetBulbTemperatureCelsius = double.IsFinite(source.DesignWetBulbTemperatureCelsius) &&
                source.DesignWetBulbTemperatureCelsius is >= -30d and <= 50d
                    ? source.DesignWetBulbTemperatureCelsius
                    : 24d,
            DesignApproachKelvin = double.IsFinite(source.DesignApproachKelvin) &&
                source.DesignApproachKelvin is >= 0d and <= 30d
                    ? source.DesignApproachKelvin
                    : 5.5d,
            TemperatureResponseSeconds = double.IsFinite(source.TemperatureResponseSeconds) &&
                source.TemperatureResponseSeconds is >= 0d and <= 3600d
                    ? source.TemperatureResponseSeconds
                    : 30d,
            MinimumSupplyTemperatureCelsius = double.IsFinite(source.MinimumSupplyTemperatureCelsius) &&
                source.MinimumSupplyTemperatureCelsius is >= -30d and <= 80d
                    ? source.MinimumSupplyTemperatureCelsius
                    : 4d,
            MaximumSupplyTemperatureCelsius = double.IsFinite(source.MaximumSupplyTemperatureCelsius) &&
                source.MaximumSupplyTemperatureCelsius is >= -30d and <= 80d &&
                source.MaximumSupplyTemperatureCelsius > source.MinimumSupplyTemperatureCelsius
                    ? source.MaximumSupplyTemperatureCelsius
                    : 50d,
            EquipmentDeviceIds = (source.EquipmentDeviceIds ?? new List<string>())
                .Select(id => id?.Trim() ?? string.Empty)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToList(),
            BypassValve = NormalizeTowerBypassValve(source.BypassValve, number)
        };
    }

    private static ProjectTowerBypassValveDefinition NormalizeTowerBypassValve(
        ProjectTowerBypassValveDefinition? source,
        int towerNumber)
    {
        // A missing bypass valve is treated as a default instance, so the tower's BypassValve is
        // never null.
        var value = source ?? new ProjectTowerBypassValveDefinition();
        return new ProjectTowerBypassValveDefinition
        {
            Enabled = value.Enabled,
            CommandPointId = !string.IsNullOrWhiteSpace(value.CommandPointId) || !value.Enabled
                ? value.CommandPointId?.Trim() ?? string.Empty
                : $"water-loop-io/points/AnalogOutput{Math.Clamp(towerNumber + 4, 1, 8)}",
            PositionFeedbackPointId = value.PositionFeedbackPointId?.Trim() ?? string.Empty,
            ResponseSeconds = double.IsFinite(value.ResponseSeconds) && value.ResponseSeconds >= 0d
                ? value.ResponseSeconds
                : 5d,
            FlowCoefficient = double.IsFinite(value.FlowCoefficient) &&
                value.FlowCoefficient is >= 0d and <= 1d
                    ? value.FlowCoefficient
                    : 1d,
            FailPositionPercent = double.IsFinite(value.FailPositionPercent)
                ? Math.Clamp(value.FailPositionPercent, 0d, 100d)
                : 0d,
            EquipmentDeviceId = value.EquipmentDeviceId?.Trim() ?? string.Empty
        };
    }

    private static ProjectPressureRatioReliefDefinition NormalizePressureRatioRelief(
        ProjectPressureRatioReliefDefinition? source,
        int circuitNumber)
    {
        var value = source ?? new ProjectPressureRatioReliefDefinition();
        return new ProjectPressureRatioReliefDefinition
        {
            Type = PlantPressureReliefTypes.Normalize(value.Type),
            CommandMode = PlantPressureReliefCommandModes.All.Contains(
                value.CommandMode,
                StringComparer.Ordinal)
                    ? value.CommandMode
                    : "AutomaticPressureRatio",
            ExternalCommandPointId = value.ExternalCommandPointId?.Trim() ?? string.Empty,
            CommandOutputPointId = value.CommandOutputPointId?.Trim() ?? string.Empty,
            PositionFeedbackPointId = value.PositionFeedbackPointId?.Trim() ?? string.Empty,
            OpenPressureRatio = double.IsFinite(value.OpenPressureRatio) &&
                value.OpenPressureRatio > 1d
                    ? value.OpenPressureRatio
                    : 4.0,
            ClosePressureRatio = double.IsFinite(value.ClosePressureRatio) &&
                value.ClosePressureRatio > 1d
                    ? value.ClosePressureRatio
                    : 3.6,
            ResponseSeconds = double.IsFinite(value.ResponseSeconds) && value.ResponseSeconds >= 0d
                ? value.ResponseSeconds
                : 5d,
            ValveCapacityCoefficient = double.IsFinite(value.ValveCapacityCoefficient) &&
                value.ValveCapacityCoefficient >= 0d
                    ? value.ValveCapacityCoefficient
                    : 1d,
            MaximumReliefPercent = double.IsFinite(value.MaximumReliefPercent)
                ? Math.Clamp(value.MaximumReliefPercent, 0d, 100d)
                : 20d,
            FailPositionPercent = double.IsFinite(value.FailPositionPercent)
                ? Math.Clamp(value.FailPositionPercent, 0d, 100d)
                : 0d,
            EquipmentDeviceId = value.EquipmentDeviceId?.Trim() ?? string.Empty
        };
    }

    private static List<ProjectWaterSystemDefinition> NormalizeWaterSystems(
        ProjectPlantTopologyDefinition source,
        PlantCondenserType condenserType)
    {
        // Entries that are null, or whose Id is not in PlantWaterSystemIds.All, are discarded.
        // When an id appears more than once, the first entry wins.
        var existing = (source.WaterSystems ?? new List<ProjectWaterSystemDefinition>())
            .Where(item => item is not null && PlantWaterSystemIds.All.Contains(item.Id, StringComparer.Ordinal))
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        existing.TryGetValue("Evaporator", out var evaporator);
        // The evaporator system is always emitted, even when the source has none. The
        // topology-level WaterConfirmation is passed to it as a legacy fallback.
        var waterSystems = new List<ProjectWaterSystemDefinition>
        {
            NormalizeWaterSystem(
                evaporator,
                "Evaporator",
                source.WaterConfirmation)
        };
        // A condenser system is added for water-cooled plants. For other condenser types it is
        // kept only if the source already defines one, and it is never given the legacy
        // confirmation.
        if (condenserType == PlantCondenserType.WaterCooled || existing.ContainsKey("Condenser"))
        {
            existing.TryGetValue("Condenser", out var condenser);
            waterSystems.Add(NormalizeWaterSystem(condenser, "Condenser", null));
        }

        // The list holds the evaporator first, followed by at most one condenser.
        return waterSystems;
    }

    private static ProjectWaterSystemDefinition NormalizeWaterSystem(
        ProjectWaterSystemDefinition? source,
        string id,
        ProjectWaterConfirmationDefinition? legacyConfirmation)
    {
        // Any id other than "Condenser" gets the evaporator defaults below.
        var condenser = string.Equals(id, "Condenser", StringComparison.Ordinal);
        // Confirmation is taken from the system's own definition, then the legacy topology one,
        // then a new one preset with the default points for this side. Only the point ids are
        // preset, and NormalizeWaterConfirmation then settles the mode.
        var confirmation = source?.Confirmation ?? legacyConfirmation ?? new ProjectWaterConfirmationDefinition
        {
            EnableRequestPointId = condenser ? "water-loop-io/points/DigitalInput4" : "water-loop-io/points/DigitalInput1",
            PumpEnablePointId = condenser ? "water-loop-io/points/DigitalOutput2" : "water-loop-io/points/DigitalOutput1",
            DigitalProofOutputPointId = condenser ? "water-loop-io/points/DigitalInput5" : "water-loop-io/points/DigitalInput2",
            AnalogFlowOutputPointId = condenser ? "water-loop-io/points/AnalogInput2" : "water-loop-io/points/AnalogInput1",
            ReadyOutputPointId = condenser ? "water-loop-io/points/DigitalInput6" : "water-loop-io/points/DigitalInput3"
        };
        return new ProjectWaterSystemDefinition
        {
            Id = id,
            DisplayName = string.IsNullOrWhiteSpace(source?.DisplayName)
                ? condenser ? "Condenser Water System" : "Evaporator Water System"
                : source.DisplayName.Trim(),
            EnteringTemperaturePointId = string.IsNullOrWhiteSpace(source?.EnteringTemperaturePointId)
                ? condenser
                    ? "water-loop-io/points/EnteringCondenserWaterTemperature"
                    : "water-loop-io/points/EnteringWaterTemperature"
                : source.EnteringTemperaturePointId.Trim(),
            LeavingTemperaturePointId = string.IsNullOrWhiteSpace(source?.LeavingTemperaturePointId)
                ? condenser
                    ? "water-loop-io/points/LeavingCondenserWaterTemperature"
                    : "water-loop-io/points/LeavingWaterTemperature"
                : source.LeavingTemperaturePointId.Trim(),
            Confirmation = NormalizeWaterConfirmation(confirmation)
        };
    }

    private static ProjectAggregateConfirmationDefinition NormalizeAggregateConfirmation(
        ProjectAggregateConfirmationDefinition source)
    {
        // Builds a new definition from trimmed strings. CompressorCooling comes from Clone, so the
        // speed-point edits below are made through the object Clone returns.
        var value = new ProjectAggregateConfirmationDefinition
        {
            Id = source.Id?.Trim() ?? string.Empty,
            DisplayName = source.DisplayName?.Trim() ?? string.Empty,
            CommandPointId = source.CommandPointId?.Trim() ?? string.Empty,
            ConfirmationOutputPointId = source.ConfirmationOutputPointId?.Trim() ?? string.Empty,
            AnalogCommandThresholdPercent = source.AnalogCommandThresholdPercent,
            TtAnalogOutputFullScaleRaw = source.TtAnalogOutputFullScaleRaw,
            CompressorCooling = source.CompressorCooling is null
                ? null
                : Clone(source.CompressorCooling),
            ConfirmationDelaySeconds = source.ConfirmationDelaySeconds
        };
        var cooling = value.CompressorCooling;
        // Runs only when cooling exists, has no speed command yet and the aggregate has an id. A
        // definition that already carries a speed command point is left as it is.
        if (cooling is not null &&
            string.IsNullOrWhiteSpace(cooling.SpeedCommandPointId) &&
            !string.IsNullOrWhiteSpace(value.Id))
        {
            // A legacy analog command point becomes the speed command and the
            // command point reverts to the energize command.
            if (value.CommandPointId.EndsWith("/points/AnalogOutputRaw", StringComparison.Ordinal))
            {
                cooling.SpeedCommandPointId = value.CommandPointId;
                // For example, Id "a1" with a CommandPointId ending in "/points/AnalogOutputRaw"
                // moves that point to SpeedCommandPointId. It then sets the command to the
                // energize signal for "a1" and clears the analog threshold.
                value.CommandPointId = PlantSystemSignalIds.AggregateEnergizeCommand(value.Id).Value;
                value.AnalogCommandThresholdPercent = null;
            }
            else
            {
                // Otherwise the existing command point is kept, and the speed command defaults to
                // the speed signal for this aggregate id.
                cooling.SpeedCommandPointId = PlantSystemSignalIds.AggregateSpeedCommand(value.Id).Value;
            }
        }

        return value;
    }

    private static ProjectEconomizerDefinition NormalizeEconomizer(ProjectEconomizerDefinition? source, string slot, int circuitNumber)
    {
        var type = source?.Type;
        // Null or unlisted types, compared ordinally, become "None". The resulting type then
        // selects ControlStrategy through StrategyFor.
        if (!PlantEconomizerTypes.CircuitTypes.Contains(type ?? string.Empty, StringComparer.Ordinal))
            type = "None";

        var flashTank = NormalizeFlashTank(source?.FlashTank);
        // Group ids and names are generated by testing the source values, not the normalized flash
        // tank, so a blank source value is always replaced. Circuit 2 with slot "A" gives
        // "fte-2a-inlet" and "FTE 2A Inlet EXVs".
        if (string.IsNullOrWhiteSpace(source?.FlashTank?.InletValveGroup?.Id))
            flashTank.InletValveGroup.Id = $"fte-{circuitNumber}{slot.ToLowerInvariant()}-inlet";
        if (string.IsNullOrWhiteSpace(source?.FlashTank?.EvaporatorFeedValveGroup?.Id))
            flashTank.EvaporatorFeedValveGroup.Id = $"fte-{circuitNumber}{slot.ToLowerInvariant()}-evaporator-feed";
        // When the source name is not blank, the name NormalizeFlashTank produced is kept.
        flashTank.InletValveGroup.DisplayName = string.IsNullOrWhiteSpace(source?.FlashTank?.InletValveGroup?.DisplayName)
            ? $"FTE {circuitNumber}{slot} Inlet EXVs"
            : flashTank.InletValveGroup.DisplayName;
        flashTank.EvaporatorFeedValveGroup.DisplayName = string.IsNullOrWhiteSpace(source?.FlashTank?.EvaporatorFeedValveGroup?.DisplayName)
            ? $"FTE {circuitNumber}{slot} Evaporator Feed EXVs"
            : flashTank.EvaporatorFeedValveGroup.DisplayName;

        return new ProjectEconomizerDefinition
        {
            Slot = slot,
            Type = type,
            ControlStrategy = StrategyFor(type),
            HasSolenoidValve = source?.HasSolenoidValve ?? false,
            FlashTank = flashTank,
            HeatExchanger = NormalizeHeatExchanger(source?.HeatExchanger)
        };
    }

    private static ProjectEvaporatorLevelSettings NormalizeEvaporator(
        ProjectEvaporatorLevelSettings? source)
    {
        // A null source is treated as a default instance, so the result is never null.
        source ??= new ProjectEvaporatorLevelSettings();
        return new ProjectEvaporatorLevelSettings
        {
            VesselModelMode = PlantRefrigerantVesselModelModes.Normalize(
                source.VesselModelMode),
            EffectiveLiquidMassSpanKg = source.EffectiveLiquidMassSpanKg,
            Enabled = source.Enabled,
            ValveCommandPointIds = (source.ValveCommandPointIds ?? new List<string>())
                .Select(item => item?.Trim() ?? string.Empty)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.Ordinal)
                .ToList(),
            LevelOutputPointId = source.LevelOutputPointId?.Trim() ?? string.Empty,
            DesignMassFlowKgPerSecond = source.DesignMassFlowKgPerSecond,
            NominalLevelPercent = source.NominalLevelPercent,
            ValveGainPercent = source.ValveGainPercent,
            MassFlowGainPercent = source.MassFlowGainPercent,
            MinimumLevelPercent = source.MinimumLevelPercent,
            MaximumLevelPercent = source.MaximumLevelPercent,
            LevelResponseSeconds = source.LevelResponseSeconds
        };
    }
}
