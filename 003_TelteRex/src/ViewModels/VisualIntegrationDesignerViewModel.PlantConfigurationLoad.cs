/*
 * Copies a saved plant topology definition into the designer's editable fields and observable
 * collections. LoadPlantConfiguration does the work in a fixed order: scalar enable settings
 * first, then compressors, the circuit count, circuits, fan banks, cooling towers, both water
 * systems, aggregate confirmations, protocol adapter role options and adapters. After that it
 * raises change notifications for derived display properties, refreshes SystemDesignEditor and
 * resumes dependency watching. LoadWaterSystemEditor and UnitForRole are helpers for that load.
 * ProjectTopologySource picks which topology to read, preferring the pending package over the
 * topology service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using PidLab.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Each collection is cleared and rebuilt rather than merged, so editor items from a previous
    /// load are discarded. ConfiguredCircuitCount is assigned before circuits and cooling towers
    /// are built, because the tower circuit numbers below are clamped against it.
    /// </summary>
    private void LoadPlantConfiguration(ProjectPlantTopologyDefinition topology)
    {
        ClearDesignErrors();
        // Stays true for the whole rebuild and is cleared only after
        // SystemDesignEditor.RefreshTopology, immediately before WatchDesignDependencies is
        // called.
        _loadingDesignDependencies = true;
        var endpoint = topology.ProtocolEnable;
        // The checkbox follows whether a standalone temperature is stored. The text falls back to
        // the pending package's design-basis condenser entering temperature, then to 29.5. It is
        // formatted with the current culture, so 29.5 shows as "29,5" under a comma-decimal
        // culture.
        UseStandaloneCondenserSupply = topology.StandaloneCondenserSupplyCelsius.HasValue;
        StandaloneCondenserSupplyTemperature =
            (topology.StandaloneCondenserSupplyCelsius
             ?? _projectPackages?.PendingPackage?.SystemDesign?.Basis.CondenserEnteringCelsius
             ?? 29.5)
            .ToString(CultureInfo.CurrentCulture);
        // The endpoint's digital enable contact is kept in a field of its own rather than in a
        // bound editor property.
        _savedEnableContact = endpoint?.DigitalEnableContact;
        // Source index 0 means no protocol endpoint and 1 means one is configured. The address,
        // port, unit and register fields below fall back to empty, 502, 1 and 40001 when the
        // endpoint is null.
        ModuleEnableSourceIndex = endpoint is null ? 0 : 1;
        EnableControllerAddress = endpoint?.Address ?? string.Empty;
        EnableControllerPort = (endpoint?.Port ?? 502).ToString();
        EnableControllerUnit = (endpoint?.UnitId ?? 1).ToString();
        EnableHoldingRegister = (endpoint?.HoldingRegister ?? 40001).ToString();
        // The water confirmation point options are filled before the water system editors are
        // loaded further down.
        LoadWaterConfirmationPointOptions(topology);
        SelectedCondenserType = topology.CondenserType;
        // Handlers are detached before Clear so that discarded compressor items no longer reach
        // OnCompressorConfigurationChanged if anything still changes them.
        foreach (var compressor in PlantCompressors)
        {
            compressor.PropertyChanged -= OnCompressorConfigurationChanged;
        }
        PlantCompressors.Clear();
        // Compressors are rebuilt in Number order, and only compressor 1 starts expanded.
        // EconomizerAssignment is the literal "HeatExchanger" when a heat-exchanger economizer
        // exists; otherwise it is the stored EconomizerSlot.
        foreach (var active in topology.Compressors.OrderBy(item => item.Number))
        {
            var compressor = new PlantCompressorConfigurationItem
            {
                InjectionResponse = active.InjectionResponse.Copy(),
                Number = active.Number,
                StableDeviceId = active.StableDeviceId,
                Model = active.Model,
                Refrigerant = active.Refrigerant,
                BehaviorMode = active.BehaviorMode,
                CircuitNumber = active.CircuitNumber,
                IsConfigurationExpanded = active.Number == 1,
                MainLiquidDesignMassFlowKgPerSecond = active.MainLiquidDesignMassFlowKgPerSecond,
                EconomizerAssignment = active.HeatExchangerEconomizer is null ? active.EconomizerSlot : "HeatExchanger"
            };
            // PromoteFirstEnabledValve runs only after the saved valve group has been loaded into
            // the editor.
            LoadValveGroup(compressor.DirectLiquidValveGroup, active.DirectLiquidValveGroup);
            PromoteFirstEnabledValve(compressor.DirectLiquidValveGroup);
            compressor.MainLiquidPath = active.MainLiquidPath;
            LoadCompressorInterstageEditor(compressor.Interstage, active.InterstageConnection);
            LoadCompressorStagingValveEditor(compressor.StagingValve, active.StagingValve);
            LoadCompressorHeatExchangerEditor(compressor.HeatExchanger, active.HeatExchangerEconomizer, null);
            ConfigureCompressorStepperCommandOptions(compressor);
            ConfigureCompressorRefrigerantPathOptions(compressor);
            // The handler is attached only after every property and option above is set, so the
            // initializing assignments do not reach OnCompressorConfigurationChanged.
            compressor.PropertyChanged += OnCompressorConfigurationChanged;
            PlantCompressors.Add(compressor);
        }
        // The suppression flag wraps only this one assignment and is reset straight after it.
        _suppressCircuitCountChange = true;
        ConfiguredCircuitCount = topology.CircuitCount;
        _suppressCircuitCountChange = false;
        PlantCircuits.Clear();
        foreach (var circuit in topology.Circuits.OrderBy(item => item.Number))
        {
            // A missing evaporator becomes a default settings object, and a missing command point
            // list becomes empty. With one stored ID, EXV A receives it and EXV B gets an empty
            // string, because ElementAtOrDefault returns null past the end.
            var evaporator = circuit.Evaporator ?? new ProjectEvaporatorLevelSettings();
            var valveCommandPoints = evaporator.ValveCommandPointIds ?? new List<string>();
            var item = new PlantCircuitConfigurationItem
            {
                Number = circuit.Number,
                EvaporatorLevelEnabled = evaporator.Enabled,
                EvaporatorExvACommandPointId = valveCommandPoints.ElementAtOrDefault(0) ?? string.Empty,
                EvaporatorExvBCommandPointId = valveCommandPoints.ElementAtOrDefault(1) ?? string.Empty,
                EvaporatorLevelOutputPointId = evaporator.LevelOutputPointId,
                EvaporatorDesignMassFlowKgPerSecond = evaporator.DesignMassFlowKgPerSecond,
                EvaporatorNominalLevelPercent = evaporator.NominalLevelPercent,
                EvaporatorValveGainPercent = evaporator.ValveGainPercent,
                EvaporatorMassFlowGainPercent = evaporator.MassFlowGainPercent,
                EvaporatorMinimumLevelPercent = evaporator.MinimumLevelPercent,
                EvaporatorMaximumLevelPercent = evaporator.MaximumLevelPercent,
                EvaporatorLevelResponseSeconds = evaporator.LevelResponseSeconds
            };
            // The editors come from the new item itself and are matched to saved economizers by
            // Slot. When no saved economizer has that slot, LoadEconomizerEditor receives null.
            foreach (var economizerEditor in item.Economizers)
            {
                economizerEditor.CircuitNumber = circuit.Number;
                LoadEconomizerEditor(economizerEditor, circuit.Economizers.FirstOrDefault(items => items.Slot == economizerEditor.Slot));
                ConfigureFlashTankPointOptions(economizerEditor);
            }
            foreach (var condenserLevelEditor in item.CondenserLevels)
            {
                condenserLevelEditor.CircuitNumber = circuit.Number;
                // A null CondenserLevels list is treated as empty. Sides are matched with ordinal
                // comparison, so "a" does not match "A".
                LoadCondenserLevelEditor(
                    condenserLevelEditor,
                    (circuit.CondenserLevels ?? [])
                        .FirstOrDefault(items => string.Equals(items.Side, condenserLevelEditor.Side, StringComparison.Ordinal)));
                ConfigureCondenserLevelPointOptions(condenserLevelEditor);
            }
            if (evaporator.Enabled && !item.CondenserLevels.Any(level => level.Enabled))
            {
                // Old topology snapshots stored this as the active shared condenser
                // controller. Preserve the operator's configured point IDs while
                // using the lead side so the next save cannot fail on a blank output.
                var lead = item.CondenserLevels.First(level => level.Side == "A");
                lead.Enabled = true;
                lead.MonitoringLocation = "Evaporator";
                // Enabling the lead side must happen before its point options are reconfigured
                // below. PublishLevelOutput is true only when the evaporator has a non-blank level
                // output ID.
                lead.VesselModelMode = PlantRefrigerantVesselModelModes.Normalize(evaporator.VesselModelMode);
                lead.EffectiveLiquidMassSpanKg = evaporator.EffectiveLiquidMassSpanKg;
                lead.PublishLevelOutput = !string.IsNullOrWhiteSpace(evaporator.LevelOutputPointId);
                lead.LevelOutputPointId = evaporator.LevelOutputPointId;
                lead.DesignMassFlowKgPerSecond = evaporator.DesignMassFlowKgPerSecond;
                lead.NominalLevelPercent = evaporator.NominalLevelPercent;
                // The evaporator's valve gain maps to the inlet mass flow gain, and its mass flow
                // gain maps to the outlet gain.
                lead.InletMassFlowGainPercent = evaporator.ValveGainPercent;
                lead.OutletMassFlowGainPercent = evaporator.MassFlowGainPercent;
                lead.MinimumLevelPercent = evaporator.MinimumLevelPercent;
                lead.MaximumLevelPercent = evaporator.MaximumLevelPercent;
                lead.LevelResponseSeconds = evaporator.LevelResponseSeconds;
                // Copies only as many points as both lists allow. For example, three stored
                // command points and two downstream valves on circuit 2 enable two valves, named
                // "EXV 2A-1" and "EXV 2A-2"; the third point is dropped.
                for (var index = 0; index < Math.Min(valveCommandPoints.Count, lead.DownstreamValveGroup.Valves.Count); index++)
                {
                    var valve = lead.DownstreamValveGroup.Valves[index];
                    valve.Enabled = true;
                    valve.CommandPointId = valveCommandPoints[index];
                    valve.DisplayName = $"EXV {circuit.Number}{lead.Side}-{index + 1}";
                }
                ConfigureCondenserLevelPointOptions(lead);
            }
            // A missing relief definition is replaced by a default one, so the editor always
            // receives the default values rather than nulls.
            var relief = circuit.PressureRatioRelief ?? new ProjectPressureRatioReliefDefinition();
            item.PressureRatioRelief.Type = relief.Type;
            item.PressureRatioRelief.CommandMode = relief.CommandMode;
            item.PressureRatioRelief.ExternalCommandPointId = relief.ExternalCommandPointId;
            item.PressureRatioRelief.CommandOutputPointId = relief.CommandOutputPointId;
            item.PressureRatioRelief.PositionFeedbackPointId = relief.PositionFeedbackPointId;
            item.PressureRatioRelief.OpenPressureRatio = relief.OpenPressureRatio;
            item.PressureRatioRelief.ClosePressureRatio = relief.ClosePressureRatio;
            item.PressureRatioRelief.ResponseSeconds = relief.ResponseSeconds;
            item.PressureRatioRelief.ValveCapacityCoefficient = relief.ValveCapacityCoefficient;
            item.PressureRatioRelief.MaximumReliefPercent = relief.MaximumReliefPercent;
            item.PressureRatioRelief.FailPositionPercent = relief.FailPositionPercent;
            item.PressureRatioRelief.EquipmentDeviceId = relief.EquipmentDeviceId;
            // The second argument is true only for an air-cooled condenser on a circuit whose
            // evaporator level control is disabled.
            ConfigureEvaporatorPointOptions(item, IsAirCooledCondenser && !evaporator.Enabled);
            PlantCircuits.Add(item);
        }
        // Runs after the loop with the configured count rather than the number of stored circuits.
        // Flash tank options are then reconfigured for every economizer of every circuit now in
        // PlantCircuits.
        EnsurePlantCircuitEditors(ConfiguredCircuitCount);
        foreach (var economizerEditor in PlantCircuits.SelectMany(item => item.Economizers))
        {
            ConfigureFlashTankPointOptions(economizerEditor);
        }
        OnPropertyChanged(nameof(ShowCircuitEconomizers));

        // Equipment device IDs are flattened to comma-separated text. For example, ["F1","F2"]
        // becomes "F1, F2", and a null list becomes an empty string.
        PlantFanBanks.Clear();
        foreach (var active in (topology.FanBanks ?? [])
            .OrderBy(item => item.Number))
        {
            PlantFanBanks.Add(new PlantFanBankConfigurationItem
            {
                Number = active.Number,
                DisplayName = active.DisplayName,
                CircuitNumber = active.CircuitNumber,
                FanCount = active.FanCount,
                SpeedReferencePointId = active.SpeedReferencePointId,
                ResponseSeconds = active.ResponseSeconds,
                RatedBankPowerKw = active.RatedBankPowerKw,
                EquipmentDeviceIdsText = string.Join(", ", active.EquipmentDeviceIds ?? [])
            });
        }

        PlantCoolingTowers.Clear();
        foreach (var active in (topology.CoolingTowers ?? [])
            .OrderBy(item => item.Number))
        {
            // A missing bypass valve is replaced by a default definition so that each Bypass field
            // gets a value.
            var bypass = active.BypassValve ?? new ProjectTowerBypassValveDefinition();
            PlantCoolingTowers.Add(new PlantCoolingTowerConfigurationItem
            {
                Number = active.Number,
                DisplayName = active.DisplayName,
                Enabled = active.Enabled,
                UseCircuitAssignment = active.UseCircuitAssignment,
                CircuitNumber = Math.Clamp(active.CircuitNumber, 1, ConfiguredCircuitCount),
                EnableCommandPointId = active.EnableCommandPointId,
                CapacityCommandPointId = active.CapacityCommandPointId,
                ResponseSeconds = active.ResponseSeconds,
                RatedHeatRejectionKw = active.RatedHeatRejectionKw,
                HeatRejectionFallbackFactor = active.HeatRejectionFallbackFactor,
                WetBulbTemperaturePointId = active.WetBulbTemperaturePointId,
                DesignWetBulbTemperatureCelsius = active.DesignWetBulbTemperatureCelsius,
                DesignApproachKelvin = active.DesignApproachKelvin,
                TemperatureResponseSeconds = active.TemperatureResponseSeconds,
                MinimumSupplyTemperatureCelsius = active.MinimumSupplyTemperatureCelsius,
                MaximumSupplyTemperatureCelsius = active.MaximumSupplyTemperatureCelsius,
                EquipmentDeviceIdsText = string.Join(", ", active.EquipmentDeviceIds ?? []),
                BypassEnabled = bypass.Enabled,
                BypassCommandPointId = bypass.CommandPointId,
                BypassPositionFeedbackPointId = bypass.PositionFeedbackPointId,
                BypassResponseSeconds = bypass.ResponseSeconds,
                BypassFlowCoefficient = bypass.FlowCoefficient,
                BypassFailPositionPercent = bypass.FailPositionPercent,
                BypassEquipmentDeviceId = bypass.EquipmentDeviceId
            });
        }
        OnPropertyChanged(nameof(ShowCoolingTowerConfiguration));

        // The chilled water system is found by the exact Id "Evaporator". When it is absent, the
        // confirmation falls back to topology.WaterConfirmation or a new default definition.
        var chilledWater = (topology.WaterSystems ?? [])
            .FirstOrDefault(item => string.Equals(item.Id, "Evaporator", StringComparison.Ordinal));
        LoadWaterSystemEditor(
            WaterConfirmation,
            chilledWater,
            topology.WaterConfirmation ?? new ProjectWaterConfirmationDefinition(),
            "water-loop-io/points/EnteringWaterTemperature",
            "water-loop-io/points/LeavingWaterTemperature");

        // The condenser water system is matched by Id "Condenser". Unlike chilled water, it has no
        // topology-level fallback, so its default point IDs are built here.
        var condenserWater = (topology.WaterSystems ?? [])
            .FirstOrDefault(item => string.Equals(item.Id, "Condenser", StringComparison.Ordinal));
        LoadWaterSystemEditor(
            CondenserWaterConfirmation,
            condenserWater,
            new ProjectWaterConfirmationDefinition
            {
                EnableRequestPointId = "water-loop-io/points/DigitalInput4",
                PumpEnablePointId = "water-loop-io/points/DigitalOutput2",
                DigitalProofOutputPointId = "water-loop-io/points/DigitalInput5",
                AnalogFlowOutputPointId = "water-loop-io/points/AnalogInput2",
                ReadyOutputPointId = "water-loop-io/points/DigitalInput6"
            },
            "water-loop-io/points/EnteringCondenserWaterTemperature",
            "water-loop-io/points/LeavingCondenserWaterTemperature");

        // Rebuilt in ordinal Id order. When CompressorCooling is null, the cooling flag is false,
        // the device and speed IDs are empty, and the numeric fields take the inline defaults 0.1,
        // 0.05, 30, 30 and 30.
        AggregateConfirmations.Clear();
        foreach (var active in (topology.AggregateConfirmations ?? [])
            .OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            var item = new PlantAggregateConfirmationConfigurationItem
            {
                Id = active.Id,
                DisplayName = active.DisplayName,
                CommandPointId = active.CommandPointId,
                ConfirmationOutputPointId = active.ConfirmationOutputPointId,
                AnalogCommandThresholdPercent = active.AnalogCommandThresholdPercent,
                CompressorCoolingEnabled = active.CompressorCooling is not null,
                CoolingCompressorDeviceId = active.CompressorCooling?.CompressorDeviceId ?? string.Empty,
                SpeedCommandPointId = active.CompressorCooling?.SpeedCommandPointId ?? string.Empty,
                InverterCoolingKelvinPerSecond = active.CompressorCooling?.InverterCoolingKelvinPerSecond ?? 0.1,
                CavityCoolingKelvinPerSecond = active.CompressorCooling?.CavityCoolingKelvinPerSecond ?? 0.05,
                InverterMinimumCelsius = active.CompressorCooling?.InverterMinimumCelsius ?? 30,
                CavityMinimumCelsius = active.CompressorCooling?.CavityMinimumCelsius ?? 30,
                MaximumCommandAgeSeconds = active.CompressorCooling?.MaximumCommandAgeSeconds ?? 30,
                ConfirmationDelaySeconds = active.ConfirmationDelaySeconds
            };
            ConfigureAggregateCommandOptions(item);
            AggregateConfirmations.Add(item);
        }

        // Lists only input-direction roles that are not aggregate commands, sorted ordinally.
        // Labels replace dots with spaces, so "a.b" shows as "a b", and the unit comes from
        // UnitForRole.
        ProtocolAdapterRoleOptions.Clear();
        foreach (var role in PlantIntegrationTopologyService.BuildIoRoleBindings(topology)
            .Where(item => item.Direction == "Input" && !PlantIoRoles.IsAggregateCommand(item.RoleId))
            .OrderBy(item => item.RoleId, StringComparer.Ordinal))
        {
            ProtocolAdapterRoleOptions.Add(new PlantProtocolRoleOption(
                role.RoleId, role.RoleId.Replace('.', ' '), role.DataType, role.Dimension,
                UnitForRole(role.DataType, role.Dimension)));
        }
        // The bindings are built a second time. Grouping keeps only the first binding per role ID,
        // so duplicate role IDs do not make ToDictionary throw.
        var bindingsByRole = PlantIntegrationTopologyService.BuildIoRoleBindings(topology)
            .GroupBy(item => item.RoleId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // Aggregate commands deliberately no longer appear as generic raw adapter
        // rows. Any existing adapter for them is shown as stale.
        foreach (var staleRole in (topology.ProtocolAdapters ?? [])
            .Select(item => item.RoleId)
            .Where(PlantIoRoles.IsAggregateCommand)
            .Distinct(StringComparer.Ordinal))
        {
            // When no binding exists for a stale role, the option falls back to the Boolean data
            // type and dimension.
            var binding = bindingsByRole.GetValueOrDefault(staleRole);
            // These entries intentionally surface stale rows for visibility and
            // diagnostics rather than silently omitting them from the GUI.
            ProtocolAdapterRoleOptions.Add(new PlantProtocolRoleOption(
                staleRole,
                staleRole.Replace('.', ' ') + " — remove; use Communication coil map",
                binding?.DataType ?? SystemPointDataType.Boolean,
                binding?.Dimension ?? "Boolean",
                "boolean"));
        }
        // Adapters are sorted by ordinal Id. A null raw binding or codec is replaced by a default
        // object, and a null BitIndex becomes 0.
        ProtocolAdapters.Clear();
        foreach (var adapter in (topology.ProtocolAdapters ?? [])
            .OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            var binding = adapter.RawBinding ?? new RawRegisterBinding();
            var codec = adapter.Codec ?? new RawCodecConfiguration();
            ProtocolAdapters.Add(new PlantProtocolAdapterConfigurationItem
            {
                Id = adapter.Id,
                DisplayName = adapter.DisplayName,
                RoleId = adapter.RoleId,
                StableDeviceId = binding.StableDeviceId,
                Address = binding.Address,
                ValueType = binding.ValueType,
                ByteOrder = binding.ByteOrder,
                WordOrder = binding.WordOrder,
                CodecKind = codec.Kind,
                Scale = codec.Scale,
                Offset = codec.Offset,
                Precision = codec.Precision,
                UnitId = codec.UnitId,
                BitIndex = adapter.BitIndex ?? 0
            });
        }
        // These notifications are raised only after every collection has been rebuilt, so the
        // derived properties read the loaded state.
        OnPropertyChanged(nameof(CompressorReadinessText));
        OnPropertyChanged(nameof(CompressorReadinessBrush));
        OnPropertyChanged(nameof(ShowFanBankConfiguration));
        OnPropertyChanged(nameof(ShowAggregateConfirmationConfiguration));
        OnPropertyChanged(nameof(ShowHeatExchangerEconomizers));
        // RefreshTopology runs before the loading flag is cleared and before
        // WatchDesignDependencies resumes watching.
        SystemDesignEditor.RefreshTopology(topology);
        _loadingDesignDependencies = false;
        WatchDesignDependencies();
    }

    /// <summary>
    /// When waterSystem is null, both the confirmation and the temperature point IDs come from the
    /// caller's fallbacks. The pump enable and ready output point IDs are blanked whenever their
    /// Use or Write flag is off, even if an ID is stored.
    /// </summary>
    private static void LoadWaterSystemEditor(PlantWaterConfirmationConfigurationItem editor,
        ProjectWaterSystemDefinition? waterSystem,
        ProjectWaterConfirmationDefinition fallback,
        string enteringTemperaturePointId, string leavingTemperaturePointId)
    {
        var confirmation = waterSystem?.Confirmation ?? fallback;
        editor.EnteringTemperaturePointId = waterSystem?.EnteringTemperaturePointId ?? enteringTemperaturePointId;
        editor.LeavingTemperaturePointId = waterSystem?.LeavingTemperaturePointId ?? leavingTemperaturePointId;
        editor.Mode = confirmation.Mode;
        editor.UseEnableRequest = confirmation.UseEnableRequest;
        editor.EnableRequestPointId = confirmation.EnableRequestPointId;
        editor.UsePumpEnable = confirmation.UsePumpEnable;
        editor.PumpEnablePointId = confirmation.UsePumpEnable ? confirmation.PumpEnablePointId : string.Empty;
        editor.PumpEquipmentDeviceIdsText = string.Join(", ", confirmation.PumpEquipmentDeviceIds ?? []);
        editor.DigitalProofOutputPointId = confirmation.DigitalProofOutputPointId;
        editor.AnalogFlowOutputPointId = confirmation.AnalogFlowOutputPointId;
        editor.WriteReadyOutput = confirmation.WriteReadyOutput; editor.ReadyOutputPointId = confirmation.WriteReadyOutput ? confirmation.ReadyOutputPointId : string.Empty;
        editor.ProofDelaySeconds = confirmation.ProofDelaySeconds;
        editor.NormalFlowKgPerSecond = confirmation.NormalFlowKgPerSecond;
        editor.AnalogFullScaleKgPerSecond = confirmation.AnalogFullScaleKgPerSecond;
        editor.MinimumFlowKgPerSecond = confirmation.MinimumFlowKgPerSecond;
        editor.WaterHeatCapacityKjPerKgK = confirmation.WaterHeatCapacityKjPerKgK;
    }

    /// <summary>
    /// A pending package's topology takes precedence; the topology service's current definition is
    /// used only when there is no package, pending package or package topology.
    /// </summary>
    private ProjectPlantTopologyDefinition ProjectTopologySource() =>
        _projectPackages?.PendingPackage?.PlantTopology ?? _topologyService.Current;
    /// <summary>
    /// A Boolean type always maps to "boolean" whatever its dimension. Any other type maps by
    /// dimension, so "Pressure" gives "psig" and an unlisted dimension gives "unitless".
    /// </summary>
    private static string UnitForRole(SystemPointDataType type, string dimension) => type switch
    {
        SystemPointDataType.Boolean => "boolean",
        _ => dimension switch
        {
            "Ratio" => "percent",
            "Pressure" => "psig",
            "Temperature" => "degC",
            "TemperatureDifference" => "deltaK",
            "MassFlow" => "kg_s",
            _ => "unitless"
        }
    };
}
