/*
 * Builds independent copies of plant topology definitions, mostly by routing each source through
 * the class's Normalize helpers, so a clone comes back normalized as well as copied. The Clone
 * overloads call one another for nested parts, such as circuits cloning their economizers. It also
 * turns compressor stable ids into compressor numbers and reads per-device map overrides with a
 * fallback.
 */
using System;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationTopologyService
{
    /// <summary>
    /// A null source still yields a full definition with defaults: Source "NotUsed", every flag
    /// false, empty point ids, an 8 K superheat setpoint, 1 kg/s design injection flow and a 10%
    /// capacity gain. The `== true` tests turn a missing source into false.
    /// </summary>
    private static ProjectCompressorInterstageConnectionDefinition Clone(ProjectCompressorInterstageConnectionDefinition? source) => new()
    {
        Source = source?.Source ?? "NotUsed",
        HasSolenoidValve = source?.HasSolenoidValve == true,
        SolenoidCommandPointId = source?.SolenoidCommandPointId ?? string.Empty,
        ModulatingValveGroup = Clone(source?.ModulatingValveGroup),
        UseTemperatureSource = source?.UseTemperatureSource == true,
        TemperatureSourcePointId = source?.TemperatureSourcePointId ?? string.Empty,
        UsePressureSource = source?.UsePressureSource == true,
        PressureSourcePointId = source?.PressureSourcePointId ?? string.Empty,
        SuperheatSetpointKelvin = source?.SuperheatSetpointKelvin ?? 8d,
        DesignInjectionMassFlowKgPerSecond = source?.DesignInjectionMassFlowKgPerSecond ?? 1d,
        CapacityGainAtDesignFlowPercent = source?.CapacityGainAtDesignFlowPercent ?? 10d
    };
    private static ProjectCompressorStagingValveDefinition Clone(ProjectCompressorStagingValveDefinition source) => NormalizeStagingValve(source);
    /// <summary>
    /// The group's own id and display name are passed back in, and a null source gives empty
    /// strings for both.
    /// </summary>
    private static ProjectValveActuatorGroupDefinition Clone(ProjectValveActuatorGroupDefinition? source) => NormalizeValveGroup(source, source?.Id ?? string.Empty, source?.DisplayName ?? string.Empty, null);
    /// <summary>
    /// Each economizer goes through the economizer Clone overload. Condenser levels and
    /// pressure-ratio relief are normalized with the circuit's number.
    /// </summary>
    private static ProjectRefrigerantCircuitDefinition Clone(ProjectRefrigerantCircuitDefinition source) => new()
    { Number = source.Number, DisplayName = source.DisplayName, Evaporator = NormalizeEvaporator(source.Evaporator),
      CondenserLevels = NormalizeCondenserLevels(source.CondenserLevels, source.Number),
      Economizers = source.Economizers.Select(Clone).ToList(), PressureRatioRelief = NormalizePressureRatioRelief(source.PressureRatioRelief, source.Number) };
    private static ProjectFanBankDefinition Clone(ProjectFanBankDefinition source) => new()
    { Number = source.Number, DisplayName = source.DisplayName, CircuitNumber = source.CircuitNumber, FanCount = source.FanCount,
      SpeedReferencePointId = source.SpeedReferencePointId, ResponseSeconds = source.ResponseSeconds, RatedBankPowerKw = source.RatedBankPowerKw,
      EquipmentDeviceIds = (source.EquipmentDeviceIds ?? []).ToList() };
    private static ProjectCoolingTowerDefinition Clone(ProjectCoolingTowerDefinition source) => NormalizeCoolingTower(source, 8);
    private static ProjectEconomizerDefinition Clone(ProjectEconomizerDefinition source) => new() { Slot = source.Slot, Type = source.Type, ControlStrategy = source.ControlStrategy, HasSolenoidValve = source.HasSolenoidValve, FlashTank = NormalizeFlashTank(source.FlashTank), HeatExchanger = NormalizeHeatExchanger(source.HeatExchanger) };
    /// <summary>
    /// Only the solenoid flag and the normalized settings carry over. Valve-open-proof publishing
    /// is reset to off, with no output point and a zero delay.
    /// </summary>
    private static ProjectCompressorHeatExchangerEconomizerDefinition? Clone(ProjectCompressorHeatExchangerEconomizerDefinition? source) => source is null ? null : new() { HasSolenoidValve = source.HasSolenoidValve, PublishValveOpenProof = false, ValveOpenProofOutputPointId = null, ValveOpenProofDelaySeconds = 0, Settings = NormalizeHeatExchanger(source.Settings) };
    /// <summary>
    /// Returns true only when the compressor carries its own heat-exchanger economizer. The out
    /// value is always null and the topology is not read.
    /// </summary>
    private static bool TryGetAssignedHeatExchanger(ProjectPlantTopologyDefinition topology, ProjectPlantCompressorDefinition compressor, out ProjectEconomizerDefinition? economizer)
    {
        _ = topology;
        economizer = null;
        return compressor.HeatExchangerEconomizer is not null;
    }
    private static ProjectWaterConfirmationDefinition Clone(ProjectWaterConfirmationDefinition source) => NormalizeWaterConfirmation(source);
    /// <summary>
    /// A missing confirmation is replaced by a new default instance before it is cloned, so
    /// Confirmation is never null on the copy.
    /// </summary>
    private static ProjectWaterSystemDefinition Clone(ProjectWaterSystemDefinition source) => new() { Id = source.Id, DisplayName = source.DisplayName, EnteringTemperaturePointId = source.EnteringTemperaturePointId, LeavingTemperaturePointId = source.LeavingTemperaturePointId, Confirmation = Clone(source.Confirmation ?? new ProjectWaterConfirmationDefinition()) };
    private static ProjectAggregateConfirmationDefinition? Clone(ProjectAggregateConfirmationDefinition? source) => NormalizeAggregateConfirmation(source);
    private static AggregateCompressorCoolingSettings Clone(AggregateCompressorCoolingSettings source) => new()
    {
        CompressorDeviceId = source.CompressorDeviceId,
        SpeedCommandPointId = source.SpeedCommandPointId?.Trim() ?? string.Empty,
        InverterCoolingKelvinPerSecond = source.InverterCoolingKelvinPerSecond,
        CavityCoolingKelvinPerSecond = source.CavityCoolingKelvinPerSecond,
        InverterMinimumCelsius = source.InverterMinimumCelsius,
        CavityMinimumCelsius = source.CavityMinimumCelsius,
        MaximumCommandAgeSeconds = source.MaximumCommandAgeSeconds
    };
    private static ProjectIoRoleBindingDefinition Clone(ProjectIoRoleBindingDefinition source) => new() { RoleId = source.RoleId, Direction = source.Direction, SourceKind = source.SourceKind, PointId = source.PointId, ProtocolAdapterId = source.ProtocolAdapterId, DataType = source.DataType, Dimension = source.Dimension };
    private static ProjectProtocolAdapterDefinition Clone(ProjectProtocolAdapterDefinition source) => NormalizeProtocolAdapter(source);
    /// <summary>
    /// Accepts only ids of the form "compressor-N" with N from 1 to 8. The slice at 11 skips the
    /// 11-character prefix. "compressor-3" gives true with 3. "compressor-9" gives false, yet
    /// number is left at 9. "compressor-x" gives false with 0.
    /// </summary>
    private static bool TryGetCompressorNumber(string stableId, out int number)
    {
        number = 0;
        if (!stableId.StartsWith("compressor-", StringComparison.Ordinal)) return false;
        if (!int.TryParse(stableId[11..], out number)) return false;
        return number is >= 1 and <= 8;
    }
    /// <summary>
    /// Ids that do not parse map to int.MaxValue, which puts them after compressors 1–8 in any
    /// ascending order.
    /// </summary>
    private static int CompressorNumber(string stableId) => TryGetCompressorNumber(stableId, out var number)
        ? number
        : int.MaxValue;
    /// <summary>
    /// Returns the device's override for the key when one exists, and otherwise the fallback.
    /// </summary>
    private static string GetOverride(ProjectDeviceDefinition device, string key, string fallback) => device.DeviceMapOverrides.TryGetValue(key, out var value) ? value : fallback;

    internal sealed record NativeEquipmentUnit(string Name, byte UnitId, bool IsCompressor);
}
