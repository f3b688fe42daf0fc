/*
 * Turns the designer's plant configuration items into project definition objects for refrigerant
 * circuits, fan banks, cooling towers and aggregate confirmations. Each method is a static,
 * side-effect-free mapping that copies scalar fields one to one and builds fresh nested definition
 * objects. Circuits pass their condenser levels and economizers through companion mapping methods.
 * Fan banks and cooling towers turn a free-text device id field into a list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;
using System.Linq;
namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Creates a new circuit definition and never reads evaporator settings from the item, so every
    /// circuit starts with a default ProjectEvaporatorLevelSettings. ToList materializes the
    /// condenser and economizer mappings, so the definition holds finished lists rather than lazy
    /// queries over the item's collections. The relief settings are copied field by field into a
    /// new object, so the definition does not share the item's relief instance. A null
    /// PressureRatioRelief throws NullReferenceException, and a null level or economizer collection
    /// makes Select throw ArgumentNullException.
    /// </summary>
    private static ProjectRefrigerantCircuitDefinition CreateCircuitDefinition(
        PlantCircuitConfigurationItem item)
        => new()
        {
            Number = item.Number,
            DisplayName = item.DisplayName,
            Evaporator = new ProjectEvaporatorLevelSettings(),
            CondenserLevels = item.CondenserLevels
                .Select(CreateCondenserLevelDefinition)
                .ToList(),
            Economizers = item.Economizers
                .Select(CreateEconomizerDefinition)
                .ToList(),
            PressureRatioRelief = new ProjectPressureRatioReliefDefinition
            {
                Type = item.PressureRatioRelief.Type,
                CommandMode = item.PressureRatioRelief.CommandMode,
                ExternalCommandPointId =
                    item.PressureRatioRelief.ExternalCommandPointId,
                CommandOutputPointId =
                    item.PressureRatioRelief.CommandOutputPointId,
                PositionFeedbackPointId =
                    item.PressureRatioRelief.PositionFeedbackPointId,
                OpenPressureRatio =
                    item.PressureRatioRelief.OpenPressureRatio,
                ClosePressureRatio =
                    item.PressureRatioRelief.ClosePressureRatio,
                ResponseSeconds =
                    item.PressureRatioRelief.ResponseSeconds,
                ValveCapacityCoefficient =
                    item.PressureRatioRelief.ValveCapacityCoefficient,
                MaximumReliefPercent =
                    item.PressureRatioRelief.MaximumReliefPercent,
                FailPositionPercent =
                    item.PressureRatioRelief.FailPositionPercent,
                EquipmentDeviceId =
                    item.PressureRatioRelief.EquipmentDeviceId
            }
        };

    /// <summary>
    /// Splits EquipmentDeviceIdsText on commas, semicolons, CR and LF, then trims each entry. Empty
    /// and whitespace-only entries are dropped, and duplicates are removed by case-sensitive
    /// ordinal comparison, keeping the first occurrence's position. For example, "FAN-1,
    /// fan-1;\r\nFAN-1" trims to "FAN-1", "fan-1", "FAN-1" and yields ["FAN-1", "fan-1"].
    /// </summary>
    private static ProjectFanBankDefinition CreateFanBankDefinition(
        PlantFanBankConfigurationItem item)
        => new ProjectFanBankDefinition
        {
            Number = item.Number,
            DisplayName = item.DisplayName,
            CircuitNumber = item.CircuitNumber,
            FanCount = item.FanCount,
            SpeedReferencePointId = item.SpeedReferencePointId,
            ResponseSeconds = item.ResponseSeconds,
            RatedBankPowerKw = item.RatedBankPowerKw,
            EquipmentDeviceIds = item.EquipmentDeviceIdsText
                .Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.Ordinal)
                .ToList()
        };

    /// <summary>
    /// Device ids are parsed exactly as for fan banks. The item's flat Bypass* fields are grouped
    /// into a nested bypass valve definition, which is always created. When BypassEnabled is false,
    /// the definition therefore still carries the command point, coefficient and fail position
    /// values.
    /// </summary>
    private static ProjectCoolingTowerDefinition CreateCoolingTowerDefinition(
        PlantCoolingTowerConfigurationItem item)
        => new ProjectCoolingTowerDefinition
        {
            Number = item.Number,
            DisplayName = item.DisplayName,
            Enabled = item.Enabled,
            UseCircuitAssignment = item.UseCircuitAssignment,
            CircuitNumber = item.CircuitNumber,
            EnableCommandPointId = item.EnableCommandPointId,
            CapacityCommandPointId = item.CapacityCommandPointId,
            ResponseSeconds = item.ResponseSeconds,
            RatedHeatRejectionKw = item.RatedHeatRejectionKw,
            HeatRejectionFallbackFactor = item.HeatRejectionFallbackFactor,
            WetBulbTemperaturePointId = item.WetBulbTemperaturePointId,
            DesignWetBulbTemperatureCelsius = item.DesignWetBulbTemperatureCelsius,
            DesignApproachKelvin = item.DesignApproachKelvin,
            TemperatureResponseSeconds = item.TemperatureResponseSeconds,
            MinimumSupplyTemperatureCelsius = item.MinimumSupplyTemperatureCelsius,
            MaximumSupplyTemperatureCelsius = item.MaximumSupplyTemperatureCelsius,
            EquipmentDeviceIds = item.EquipmentDeviceIdsText
                .Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.Ordinal)
                .ToList(),
            BypassValve = new ProjectTowerBypassValveDefinition
            {
                Enabled = item.BypassEnabled,
                CommandPointId = item.BypassCommandPointId,
                PositionFeedbackPointId = item.BypassPositionFeedbackPointId,
                ResponseSeconds = item.BypassResponseSeconds,
                FlowCoefficient = item.BypassFlowCoefficient,
                FailPositionPercent = item.BypassFailPositionPercent,
                EquipmentDeviceId = item.BypassEquipmentDeviceId
            }
        };

    /// <summary>
    /// When CompressorCoolingEnabled is false, CompressorCooling is null and the item's cooling
    /// fields are discarded rather than stored. When it is true, a settings object is built from
    /// those flat fields, including the maximum command age. The command, confirmation, threshold
    /// and delay fields are copied in either case.
    /// </summary>
    private static ProjectAggregateConfirmationDefinition
        CreateAggregateConfirmationDefinition(
            PlantAggregateConfirmationConfigurationItem item)
        => new()
        {
            Id = item.Id,
            DisplayName = item.DisplayName,
            CommandPointId = item.CommandPointId,
            ConfirmationOutputPointId = item.ConfirmationOutputPointId,
            AnalogCommandThresholdPercent =
                item.AnalogCommandThresholdPercent,
            CompressorCooling = item.CompressorCoolingEnabled
                ? new AggregateCompressorCoolingSettings
                {
                    CompressorDeviceId = item.CoolingCompressorDeviceId,
                    SpeedCommandPointId = item.SpeedCommandPointId,
                    InverterCoolingKelvinPerSecond =
                        item.InverterCoolingKelvinPerSecond,
                    CavityCoolingKelvinPerSecond =
                        item.CavityCoolingKelvinPerSecond,
                    InverterMinimumCelsius =
                        item.InverterMinimumCelsius,
                    CavityMinimumCelsius =
                        item.CavityMinimumCelsius,
                    MaximumCommandAgeSeconds =
                        item.MaximumCommandAgeSeconds
                }
                : null,
            ConfirmationDelaySeconds =
                item.ConfirmationDelaySeconds
        };
}
