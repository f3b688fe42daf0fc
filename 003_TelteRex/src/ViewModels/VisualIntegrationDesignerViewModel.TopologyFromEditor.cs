/*
 * Converts the designer's editable plant state into a new ProjectPlantTopologyDefinition, and
 * copies saved economizer, condenser-level, valve-group, heat-exchanger and interstage definitions
 * back into the matching editor items. The build direction reads view-model properties and
 * collections and projects each editor item into a fresh definition object. Which sections get
 * filled depends on the selected condenser type. The load direction works the other way: each Load
 * method overwrites fields of an existing editor item, and substitutes default definitions when
 * the source is null. This lets an editor row always be refreshed, even for a slot that was never
 * saved.
 */
using System;

using System.IO.Ports;



using System.Collections.Generic;

using System.Linq;

using System.Net.Sockets;

using CommunityToolkit.Mvvm.ComponentModel;

using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Builds the topology in a single object initializer, projecting every editor collection with
    /// Select and ToList. The result holds new lists rather than the editor's own collections.
    /// Design cooling capacity is taken from ProjectTopologySource() instead of an editor field.
    /// Fan banks are emitted only for an air-cooled condenser and cooling towers only for a
    /// water-cooled one; the other type gets an empty list. A water-cooled plant gets evaporator
    /// and condenser water systems, any other type only the evaporator one. AlarmOutput is always
    /// null, and every circuit gets a new default ProjectEvaporatorLevelSettings.
    /// </summary>
    private ProjectPlantTopologyDefinition CreatePlantTopologyFromEditor()
    {
        // The standalone supply temperature is null unless the condenser is water cooled and
        // standalone supply is on. Unparsable text becomes NaN, parsed with the current culture,
        // so an entered but invalid value stays distinct from an unused one. The TCP enable
        // endpoint exists only when ModuleEnableSourceIndex is 1, with the address trimmed. For a
        // water-cooled plant, a compressor's economizer slot is its interstage source slot. When
        // that slot is "None" it falls back to the main liquid path slot. Otherwise the slot is
        // kept only if it is an installed flash-tank slot, else "None".
        return new ProjectPlantTopologyDefinition
        {
            StandaloneCondenserSupplyCelsius = !IsWaterCooledCondenser || !UseStandaloneCondenserSupply
                ? null
                : double.TryParse(StandaloneCondenserSupplyTemperature, out var v) ? v : double.NaN,
            ProtocolEnable = ModuleEnableSourceIndex == 1 ? new ModuleEnableTcpEndpoint(EnableControllerAddress.Trim(), EnableNumber(EnableControllerPort), EnableNumber(EnableControllerUnit), EnableNumber(EnableHoldingRegister)){DigitalEnableContact = ModuleDigitalContact} : null,
            CondenserType = SelectedCondenserType,
            DesignCoolingCapacityKw = ProjectTopologySource().DesignCoolingCapacityKw,
            CircuitCount = ConfiguredCircuitCount,
            Compressors = PlantCompressors.Select(item => new ProjectPlantCompressorDefinition
            {
                InjectionResponse = item.InjectionResponse.Copy(),
                Number = item.Number,
                StableDeviceId = item.StableDeviceId,
                Model = item.Model,
                Refrigerant = item.Refrigerant,
                BehaviorMode = item.BehaviorMode,
                CircuitNumber = item.CircuitNumber,
                MainLiquidPath = item.MainLiquidPath,
                DirectLiquidValveGroup = CreateValveGroupDefinition(item.DirectLiquidValveGroup),
                MainLiquidDesignMassFlowKgPerSecond = item.MainLiquidDesignMassFlowKgPerSecond,
                InterstageConnection = CreateCompressorInterstageDefinition(item.Interstage),
                StagingValve = CreateCompressorStagingValveDefinition(item.StagingValve),
                EconomizerSlot = SelectedCondenserType == PlantCondenserType.WaterCooled
                    ? PlantInterstageSourceTypes.Slot(item.Interstage.Source) != "None"
                        ? PlantInterstageSourceTypes.Slot(item.Interstage.Source)
                        : PlantMainLiquidPathTypes.Slot(item.MainLiquidPath)
                    : IsFlashTankAssignment(item.EconomizerAssignment) ? item.EconomizerAssignment : "None",
                HeatExchangerEconomizer = item.EconomizerAssignment == "HeatExchanger" ? CreateCompressorHeatExchangerDefinition(item.HeatExchanger) : null
            }).ToList(),
            Circuits = PlantCircuits.Select(item => new ProjectRefrigerantCircuitDefinition
            {
                Number = item.Number, DisplayName = item.DisplayName, Evaporator = new ProjectEvaporatorLevelSettings(), CondenserLevels = item.CondenserLevels.Select(CreateCondenserLevelDefinition).ToList(),
                Economizers = item.Economizers.Select(CreateEconomizerDefinition).ToList(),
                PressureRatioRelief = new ProjectPressureRatioReliefDefinition
                {
                    Type = item.PressureRatioRelief.Type, CommandMode = item.PressureRatioRelief.CommandMode,
                    ExternalCommandPointId = item.PressureRatioRelief.ExternalCommandPointId, CommandOutputPointId = item.PressureRatioRelief.CommandOutputPointId, PositionFeedbackPointId = item.PressureRatioRelief.PositionFeedbackPointId,
                    OpenPressureRatio = item.PressureRatioRelief.OpenPressureRatio, ClosePressureRatio = item.PressureRatioRelief.ClosePressureRatio,
                    ResponseSeconds = item.PressureRatioRelief.ResponseSeconds, ValveCapacityCoefficient = item.PressureRatioRelief.ValveCapacityCoefficient,
                    MaximumReliefPercent = item.PressureRatioRelief.MaximumReliefPercent, FailPositionPercent = item.PressureRatioRelief.FailPositionPercent,
                    EquipmentDeviceId = item.PressureRatioRelief.EquipmentDeviceId
                }
            }).ToList(),
            FanBanks = IsAirCooledCondenser
                ? PlantFanBanks.Select(item => new ProjectFanBankDefinition
                {
                    Number = item.Number, DisplayName = item.DisplayName, CircuitNumber = item.CircuitNumber, FanCount = item.FanCount,
                    SpeedReferencePointId = item.SpeedReferencePointId, ResponseSeconds = item.ResponseSeconds,
                    RatedBankPowerKw = item.RatedBankPowerKw,
                    EquipmentDeviceIds = item.EquipmentDeviceIdsText.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal).ToList()
                }).ToList()
                : [],
            CoolingTowers = IsWaterCooledCondenser
                ? PlantCoolingTowers.Select(item => new ProjectCoolingTowerDefinition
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
                    EquipmentDeviceIds = item.EquipmentDeviceIdsText.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal).ToList(),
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
                }).ToList()
                : [],
            WaterConfirmation = CreateWaterConfirmationDefinition(WaterConfirmation),
            WaterSystems = SelectedCondenserType == PlantCondenserType.WaterCooled
                ? new List<ProjectWaterSystemDefinition>
                {
                    CreateWaterSystemDefinition("Evaporator", "Evaporator Water System", WaterConfirmation),
                    CreateWaterSystemDefinition("Condenser", "Condenser Water System", CondenserWaterConfirmation)
                }
                : new List<ProjectWaterSystemDefinition>
                {
                    CreateWaterSystemDefinition("Evaporator", "Evaporator Water System", WaterConfirmation)
                },
            AlarmOutput = null,
            AggregateConfirmations = AggregateConfirmations.Select(item => new ProjectAggregateConfirmationDefinition
            {
                Id = item.Id,
                DisplayName = item.DisplayName,
                CommandPointId = item.CommandPointId,
                ConfirmationOutputPointId = item.ConfirmationOutputPointId,
                AnalogCommandThresholdPercent = item.AnalogCommandThresholdPercent,
                CompressorCooling = item.CompressorCoolingEnabled
                    ? new AggregateCompressorCoolingSettings
                    {
                        CompressorDeviceId = item.CoolingCompressorDeviceId,
                        SpeedCommandPointId = item.SpeedCommandPointId,
                        InverterCoolingKelvinPerSecond = item.InverterCoolingKelvinPerSecond,
                        CavityCoolingKelvinPerSecond = item.CavityCoolingKelvinPerSecond,
                        InverterMinimumCelsius = item.InverterMinimumCelsius,
                        CavityMinimumCelsius = item.CavityMinimumCelsius,
                        MaximumCommandAgeSeconds = item.MaximumCommandAgeSeconds
                    }
                    : null,
                ConfirmationDelaySeconds = item.ConfirmationDelaySeconds
            }).ToList(),
            ProtocolAdapters = ProtocolAdapters.Select(CreateProtocolAdapterDefinition).ToList()
        };
    }

    /// <summary>
    /// Wraps one confirmation editor as a named water system. The caller supplies the id and
    /// display name ("Evaporator" or "Condenser"), and the editor supplies the entering and leaving
    /// temperature points. Each call builds its own confirmation object, so the evaporator
    /// confirmation built for WaterConfirmation is a separate instance from the one inside the
    /// water system list.
    /// </summary>
    private static ProjectWaterSystemDefinition CreateWaterSystemDefinition(string id, string displayName, PlantWaterConfirmationConfigurationItem editor)
    {
        return new ProjectWaterSystemDefinition { Id = id, DisplayName = displayName, EnteringTemperaturePointId = editor.EnteringTemperaturePointId, LeavingTemperaturePointId = editor.LeavingTemperaturePointId, Confirmation = CreateWaterConfirmationDefinition(editor) };
    }

    private static ProjectWaterConfirmationDefinition CreateWaterConfirmationDefinition(PlantWaterConfirmationConfigurationItem editor)
    {
        // The pump device list is free text split on commas, semicolons and line breaks. Entries
        // are trimmed, blank ones are dropped, and duplicates are removed case-sensitively in
        // first-seen order, so "P1, P2;P1\n" yields [P1, P2]. Fan-bank and cooling-tower device
        // lists are split the same way. All other fields are copied as they stand, with no range
        // checks.
        return new ProjectWaterConfirmationDefinition
        {
            Mode = editor.Mode,
            UseEnableRequest = editor.UseEnableRequest,
            EnableRequestPointId = editor.EnableRequestPointId,
            UsePumpEnable = editor.UsePumpEnable,
            PumpEnablePointId = editor.PumpEnablePointId,
            PumpEquipmentDeviceIds = editor.PumpEquipmentDeviceIdsText.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal).ToList(),
            DigitalProofOutputPointId = editor.DigitalProofOutputPointId,
            AnalogFlowOutputPointId = editor.AnalogFlowOutputPointId,
            WriteReadyOutput = editor.WriteReadyOutput,
            ReadyOutputPointId = editor.ReadyOutputPointId,
            ProofDelaySeconds = editor.ProofDelaySeconds,
            NormalFlowKgPerSecond = editor.NormalFlowKgPerSecond,
            AnalogFullScaleKgPerSecond = editor.AnalogFullScaleKgPerSecond,
            MinimumFlowKgPerSecond = editor.MinimumFlowKgPerSecond,
            WaterHeatCapacityKjPerKgK = editor.WaterHeatCapacityKjPerKgK
        };
    }

    /// <summary>
    /// Membership is an ordinal, case-sensitive match against PlantEconomizerSlots.Installed. A
    /// differently cased slot name is therefore treated as not installed and becomes "None" for
    /// air-cooled plants.
    /// </summary>
    private static bool IsFlashTankAssignment(string assignment) =>
        PlantEconomizerSlots.Installed.Contains(assignment, StringComparer.Ordinal);

    /// <summary>
    /// Turns one protocol adapter row into a read-only holding-register binding plus its codec. The
    /// row's role decides the data type and dimension and whether the value is read as a single
    /// bit.
    /// </summary>
    private ProjectProtocolAdapterDefinition CreateProtocolAdapterDefinition(PlantProtocolAdapterConfigurationItem item)
    {
        // Roles are matched by ordinal id. If several options share an id, the first wins. An
        // unknown role gives null, which leads to FloatingPoint, dimension "None" and non-boolean
        // handling below.
        var option = ProtocolAdapterRoleOptions.FirstOrDefault(option => string.Equals(option.Id, item.RoleId, StringComparison.Ordinal));
        // A boolean role ignores the row's codec kind and unit: the codec becomes None with unit
        // "boolean", and BitIndex is kept. For every other role BitIndex is cleared to null, while
        // scale, offset and precision are copied either way.
        var boolean = option?.DataType == SystemPointDataType.Boolean;
        // The binding is always the HoldingRegister table with AllowWrite false, whatever the
        // row's other settings.
        return new ProjectProtocolAdapterDefinition
        {
            Id = item.Id,
            DisplayName = item.DisplayName,
            RoleId = item.RoleId,
            RawBinding = new RawRegisterBinding
            {
                StableDeviceId = item.StableDeviceId, Table = RawModbusTable.HoldingRegister, Address = item.Address,
                ValueType = item.ValueType, ByteOrder = item.ByteOrder, WordOrder = item.WordOrder, AllowWrite = false
            },
            Codec = new RawCodecConfiguration
            {
                Kind = boolean ? RawCodecKind.None : item.CodecKind, Scale = item.Scale,
                Offset = item.Offset, Precision = item.Precision, UnitId = boolean ? "boolean" : item.UnitId
            },
            DataType = option?.DataType ?? SystemPointDataType.FloatingPoint,
            Dimension = option?.Dimension ?? "None",
            BitIndex = boolean ? item.BitIndex : null
        };
    }

    /// <summary>
    /// Refreshes an economizer editor from a saved definition. A null source becomes a default
    /// definition that keeps the target's own slot. Missing flash-tank or heat-exchanger sections
    /// become default settings, so every field is assigned. Both the flash and the heat-exchanger
    /// fields are loaded whatever the definition's Type is.
    /// </summary>
    private static void LoadEconomizerEditor(PlantEconomizerConfigurationItem target, ProjectEconomizerDefinition? source)
    {
        source ??= new ProjectEconomizerDefinition { Slot = target.Slot };
        var flash = source.FlashTank ?? new ProjectFlashTankEconomizerSettings();
        var heatExchanger = source.HeatExchanger ?? new ProjectHeatExchangerEconomizerSettings();
        target.Type = source.Type;
        target.HasSolenoidValve = source.HasSolenoidValve;
        target.FlashValveCommandPointId = flash.ValveCommandPointId;
        target.FlashVesselModelMode = PlantRefrigerantVesselModelModes.Normalize(flash.VesselModelMode);
        target.FlashEffectiveLiquidMassSpanKg = flash.EffectiveLiquidMassSpanKg;
        LoadValveGroup(target.EvaporatorFeedValveGroup, flash.EvaporatorFeedValveGroup);
        target.FlashSolenoidCommandPointId = flash.SolenoidCommandPointId;
        // Level output publishing is forced on for the flash tank regardless of the saved value,
        // while the point id is still copied from the source.
        target.PublishFlashLevelOutput = true;
        target.FlashLevelOutputPointId = flash.LevelOutputPointId;
        target.PublishFlashPressureOutput = flash.PublishPressureOutput;
        // A pressure point id is loaded only when publishing is on; otherwise it is cleared to
        // empty, so a stale id is not carried into the editor. Temperature output below follows
        // the same rule.
        target.FlashPressureOutputPointId = flash.PublishPressureOutput ? flash.PressureOutputPointId : string.Empty;
        target.PublishFlashTemperatureOutput = flash.PublishTemperatureOutput;
        target.FlashTemperatureOutputPointId = flash.PublishTemperatureOutput ? flash.TemperatureOutputPointId : string.Empty;
        target.FlashDesignMassFlowKgPerSecond = flash.DesignMassFlowKgPerSecond;
        target.FlashNominalLevelPercent = flash.NominalLevelPercent;
        target.FlashMassFlowGainPercent = flash.MassFlowGainPercent;
        target.FlashValveGainPercent = flash.ValveGainPercent;
        target.FlashMinimumLevelPercent = flash.MinimumLevelPercent;
        target.FlashMaximumLevelPercent = flash.MaximumLevelPercent;
        target.FlashResponseSeconds = flash.LevelResponseSeconds;
        target.FlashBasePressurePsig = flash.BasePressurePsig;
        target.FlashMassFlowPressureGainPsig = flash.MassFlowPressureGainPsig;
        target.FlashValvePressureReliefPsig = flash.ValvePressureReliefPsig;
        target.FlashPressureFullScalePsig = flash.PressureFullScalePsig;

        // Heat-exchanger fields come from the default settings when the source had no
        // HeatExchanger section, so they reset rather than keep earlier editor values.
        target.StepperCommandPointId = heatExchanger.StepperCommandPointId;
        target.SolenoidCommandPointId = heatExchanger.SolenoidCommandPointId;
        target.PublishPressureOutput = heatExchanger.PublishPressureOutput;
        target.PressureOutputPointId = heatExchanger.PressureOutputPointId;
        target.PublishTemperatureOutput = heatExchanger.PublishTemperatureOutput;
        target.TemperatureOutputPointId = heatExchanger.TemperatureOutputPointId;
        // Superheat publishing is forced off on load even though the superheat point id is still
        // copied.
        target.PublishSuperheatOutput = false;
        target.SuperheatOutputPointId = heatExchanger.SuperheatOutputPointId;
        target.HeatDesignMassFlowKgPerSecond = heatExchanger.DesignMassFlowKgPerSecond;
        target.BaseInterstagePressurePsig = heatExchanger.BaseInterstagePressurePsig;
        target.MassFlowPressureGainPsig = heatExchanger.MassFlowPressureGainPsig;
        target.ValvePressureReliefPsig = heatExchanger.ValvePressureReliefPsig;
        target.BaseSuperheatKelvin = heatExchanger.BaseSuperheatKelvin;
        target.MassFlowSuperheatGainKelvin = heatExchanger.MassFlowSuperheatGainKelvin;
        target.ValveCoolingGainKelvin = heatExchanger.ValveCoolingGainKelvin;
        target.SuperheatSetpointKelvin = heatExchanger.SuperheatSetpointKelvin;
        target.StepperResponseSeconds = heatExchanger.StepperResponseSeconds;
        target.CapacityGainAtFullOpenPercent = heatExchanger.CapacityGainAtFullOpenPercent;
        target.PressureFullScalePsig = heatExchanger.PressureFullScalePsig;
        target.SuperheatFullScaleKelvin = heatExchanger.SuperheatFullScaleKelvin;
    }

    /// <summary>
    /// Refreshes a condenser level editor. A null source becomes a default that keeps the target's
    /// Side, so the side never changes on reload.
    /// </summary>
    private static void LoadCondenserLevelEditor(PlantCondenserLevelConfigurationItem target, ProjectCondenserLevelSettings? source)
    {
        source ??= new ProjectCondenserLevelSettings { Side = target.Side };
        target.Enabled = source.Enabled;
        // Only locations listed in PlantRefrigerantLevelLocations.All, matched ordinally, are
        // kept. Any other value, including null, falls back to "Condenser".
        target.MonitoringLocation = PlantRefrigerantLevelLocations.All.Contains(source.MonitoringLocation, StringComparer.Ordinal)
            ? source.MonitoringLocation : "Condenser";
        // The vessel model mode goes through Normalize here and in the flash-tank loader, not
        // copied raw.
        target.VesselModelMode = PlantRefrigerantVesselModelModes.Normalize(source.VesselModelMode);
        target.EffectiveLiquidMassSpanKg = source.EffectiveLiquidMassSpanKg;
        target.PublishLevelOutput = source.PublishLevelOutput;
        target.LevelOutputPointId = source.LevelOutputPointId;
        target.DesignMassFlowKgPerSecond = source.DesignMassFlowKgPerSecond;
        target.NominalLevelPercent = source.NominalLevelPercent;
        target.InletMassFlowGainPercent = source.InletMassFlowGainPercent;
        target.OutletMassFlowGainPercent = source.OutletMassFlowGainPercent;
        target.MinimumLevelPercent = source.MinimumLevelPercent;
        target.MaximumLevelPercent = source.MaximumLevelPercent;
        target.LevelResponseSeconds = source.LevelResponseSeconds;
        // The downstream valve slots are refreshed last through LoadValveGroup, which keeps the
        // editor's fixed slot count.
        LoadValveGroup(target.DownstreamValveGroup, source.DownstreamValveGroup);
    }

    /// <summary>
    /// Fills the editor's existing valve slots by position; the target's slot count never changes.
    /// Extra source valves beyond that count are ignored, and slots without a source valve are
    /// reset to defaults. For example, with 3 slots and 1 saved valve, slot 1 takes the saved
    /// values. Slots 2 and 3 become disabled "valve-2"/"EXV 2" and "valve-3"/"EXV 3", routed to
    /// DirectEvaporator with weight 1.0, 5 s response, a 0–100 % range and a 0 % fail position.
    /// </summary>
    private static void LoadValveGroup(PlantValveGroupConfigurationItem target, ProjectValveActuatorGroupDefinition? source)
    {
        // With a null source the group's Id and DisplayName are left as they were; only the valve
        // slots are reset.
        if (source is not null)
        {
            target.Id = source.Id;
            target.DisplayName = source.DisplayName;
        }

        var valves = source?.Valves ?? new List<ProjectPhysicalExvDefinition>();
        for (var valveIndex = 0; valveIndex < target.Valves.Count; valveIndex++)
        {
            var valve = target.Valves[valveIndex];
            // ElementAtOrDefault returns null past the end of the saved list, which selects the
            // default branch of every ?? below for that slot.
            var physicalValve = valves.ElementAtOrDefault(valveIndex);
            valve.Enabled = physicalValve?.Enabled ?? false;
            valve.Id = physicalValve?.Id ?? $"valve-{valveIndex + 1}";
            valve.DisplayName = physicalValve?.DisplayName ?? $"EXV {valveIndex + 1}";
            valve.CommandPointId = physicalValve?.CommandPointId ?? string.Empty;
            valve.PositionFeedbackPointId = physicalValve?.PositionFeedbackPointId ?? string.Empty;
            valve.RouteDestination = physicalValve?.RouteDestination ?? "DirectEvaporator";
            valve.CapacityWeight = physicalValve?.CapacityWeight ?? 1.0;
            valve.ResponseSeconds = physicalValve?.ResponseSeconds ?? 5.0;
            valve.MinimumPositionPercent = physicalValve?.MinimumPositionPercent ?? 0.0;
            valve.MaximumPositionPercent = physicalValve?.MaximumPositionPercent ?? 100.0;
            valve.FailPositionPercent = physicalValve?.FailPositionPercent ?? 0.0;
            valve.PointConfigFunction = physicalValve?.PointConfigFunction ?? string.Empty;
            valve.Provenance = physicalValve?.Provenance ?? string.Empty;
            valve.EquipmentDeviceId = physicalValve?.EquipmentDeviceId ?? string.Empty;
        }
    }

    /// <summary>
    /// Refreshes a compressor's heat-exchanger economizer editor. Its settings come from the
    /// compressor's own definition first, then the circuit template's heat-exchanger settings, then
    /// defaults.
    /// </summary>
    private static void LoadCompressorHeatExchangerEditor(PlantCompressorHeatExchangerConfigurationItem target, ProjectCompressorHeatExchangerEconomizerDefinition? source, ProjectEconomizerDefinition? circuitTemplate)
    {
        var settings = source?.Settings ?? circuitTemplate?.HeatExchanger ?? new ProjectHeatExchangerEconomizerSettings();
        // Discharge measurements are always switched on for the compressor form, whatever the
        // source holds.
        target.UseCompressorDischargeMeasurements = true;
        // The solenoid flag uses the same precedence as the settings: compressor, then circuit
        // template, then false.
        target.HasSolenoidValve = source?.HasSolenoidValve ?? circuitTemplate?.HasSolenoidValve ?? false;
        target.StepperCommandPointId = settings.StepperCommandPointId;
        // The solenoid point id is cleared when there is no solenoid valve, so a template id does
        // not linger in a form without one.
        target.SolenoidCommandPointId = target.HasSolenoidValve ? settings.SolenoidCommandPointId : string.Empty;
        target.PublishPressureOutput = settings.PublishPressureOutput;
        target.PressureOutputPointId = settings.PressureOutputPointId;
        target.PublishTemperatureOutput = settings.PublishTemperatureOutput;
        target.TemperatureOutputPointId = settings.TemperatureOutputPointId;
        // As in the circuit economizer loader, superheat publishing is forced off while its point
        // id is still loaded.
        target.PublishSuperheatOutput = false;
        target.SuperheatOutputPointId = settings.SuperheatOutputPointId;
        target.DesignMassFlowKgPerSecond = settings.DesignMassFlowKgPerSecond;
        target.BaseInterstagePressurePsig = settings.BaseInterstagePressurePsig;
        target.MassFlowPressureGainPsig = settings.MassFlowPressureGainPsig;
        target.ValvePressureReliefPsig = settings.ValvePressureReliefPsig;
        target.BaseSuperheatKelvin = settings.BaseSuperheatKelvin;
        target.MassFlowSuperheatGainKelvin = settings.MassFlowSuperheatGainKelvin;
        target.ValveCoolingGainKelvin = settings.ValveCoolingGainKelvin;
        target.SuperheatSetpointKelvin = settings.SuperheatSetpointKelvin;
        target.StepperResponseSeconds = settings.StepperResponseSeconds;
        target.CapacityGainAtFullOpenPercent = settings.CapacityGainAtFullOpenPercent;
        target.PressureFullScalePsig = settings.PressureFullScalePsig;
        target.SuperheatFullScaleKelvin = settings.SuperheatFullScaleKelvin;
    }

    /// <summary>
    /// Refreshes a compressor's interstage editor, treating a null source as a default connection
    /// definition.
    /// </summary>
    private static void LoadCompressorInterstageEditor(PlantCompressorInterstageConfigurationItem target, ProjectCompressorInterstageConnectionDefinition? source)
    {
        source ??= new ProjectCompressorInterstageConnectionDefinition();
        target.HasSolenoidValve = source.HasSolenoidValve;
        // The solenoid point id survives only when the source has a solenoid valve; otherwise it
        // is emptied.
        target.SolenoidCommandPointId = source.HasSolenoidValve ? source.SolenoidCommandPointId : string.Empty;
        LoadValveGroup(target.ModulatingValveGroup, source.ModulatingValveGroup);
        // PromoteFirstEnabledValve runs after the slots are loaded and before UseModulatingValve
        // is derived. The flag on the next line therefore reflects the group as that call leaves
        // it.
        PromoteFirstEnabledValve(target.ModulatingValveGroup);
        // The modulating valve is considered in use only if at least one slot is enabled. A source
        // with no saved valves leaves every slot disabled, which gives false.
        target.UseModulatingValve = target.ModulatingValveGroup.Valves.Any(item => item.Enabled);
        target.TemperatureSourcePointId = source.TemperatureSourcePointId;
        target.UseTemperatureSource = source.UseTemperatureSource;
        target.PressureSourcePointId = source.PressureSourcePointId;
        target.UsePressureSource = source.UsePressureSource;
        target.SuperheatSetpointKelvin = source.SuperheatSetpointKelvin;
        target.DesignInjectionMassFlowKgPerSecond = source.DesignInjectionMassFlowKgPerSecond;
        target.CapacityGainAtDesignFlowPercent = source.CapacityGainAtDesignFlowPercent;
        // Source is assigned last. It is the value from which the topology builder derives the
        // compressor's economizer slot for water-cooled plants.
        target.Source = source.Source;
    }
}
