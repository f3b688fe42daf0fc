/*
 * Overlays named I/O point bindings onto a plant topology and checks economizer engineering
 * values. ApplyNamedRoleOverrides turns NamedPoint and SystemSignal bindings into a lookup keyed
 * by role id. It then walks water systems, aggregate confirmations, circuits, economizers,
 * compressors, cooling towers, pressure relief and compressor heat-exchanger economizers. Each
 * point-id field whose role id is found in the lookup is overwritten in place.
 * NormalizeProtocolAdapter builds a trimmed copy of an adapter definition with writes disabled,
 * and the validation helpers report problems as diagnostics or error callbacks instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationTopologyService
{
    /// <summary>
    /// Mutates the topology in place. Each role id is built from PlantIoRoles plus an equipment
    /// number or id and a suffix, then looked up in the bindings. Roles with no binding leave the
    /// existing point id untouched, so this only ever overrides configured values and never clears
    /// them.
    /// </summary>
    private static void ApplyNamedRoleOverrides(
        ProjectPlantTopologyDefinition topology,
        IEnumerable<ProjectIoRoleBindingDefinition> sourceBindings)
    {
        // A binding counts only when SourceKind is exactly NamedPoint or SystemSignal
        // (case-sensitive) and PointId has non-whitespace text. When several bindings share a
        // RoleId, the first in source order wins, and its point id is stored trimmed, so every
        // value in this dictionary is non-empty.
        var namedBindings = (sourceBindings ?? Array.Empty<ProjectIoRoleBindingDefinition>())
            .Where(item => (string.Equals(item.SourceKind, "NamedPoint", StringComparison.Ordinal) ||
                            string.Equals(item.SourceKind, "SystemSignal", StringComparison.Ordinal)) &&
                           !string.IsNullOrWhiteSpace(item.PointId))
            .GroupBy(item => item.RoleId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().PointId.Trim(), StringComparer.Ordinal);
        // Returning here leaves the topology completely unchanged, including the null sub-objects
        // that the passes below would otherwise create with ??=.
        if (namedBindings.Count == 0)
        {
            return;
        }

        foreach (var waterSystem in topology.WaterSystems ?? new List<ProjectWaterSystemDefinition>())
        {
            // The confirmation is created even when no water-system role matches, so after this
            // pass every water system has a non-null Confirmation.
            var confirmation = waterSystem.Confirmation ??= new ProjectWaterConfirmationDefinition();
            // An enable-request binding whose point id equals ModuleEnableTcpEndpoint.Signal.Value
            // is ignored, so EnableRequestPointId keeps its previous value in that case.
            if (namedBindings.TryGetValue(PlantIoRoles.WaterSystem(waterSystem.Id, "EnableRequest"), out var enableRequestPointId) &&
                enableRequestPointId != ModuleEnableTcpEndpoint.Signal.Value)
            {
                confirmation.EnableRequestPointId = enableRequestPointId;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.WaterSystem(waterSystem.Id, "PumpEnableRequest"), out var pumpEnablePointId))
            {
                confirmation.PumpEnablePointId = pumpEnablePointId;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.WaterSystem(waterSystem.Id, "FlowSwitch"), out var flowSwitchPointId))
            {
                confirmation.DigitalProofOutputPointId = flowSwitchPointId;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.WaterSystem(waterSystem.Id, "FlowSensor"), out var flowSensorPointId))
            {
                confirmation.AnalogFlowOutputPointId = flowSensorPointId;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.WaterSystem(waterSystem.Id, "Proven"), out var provenPointId))
            {
                confirmation.ReadyOutputPointId = provenPointId;
            }
        }

        // This runs after the water-system overrides so that the topology-level WaterConfirmation
        // takes the Evaporator system's updated confirmation via Clone. If no water system has the
        // exact Id Evaporator, WaterConfirmation is left as it was.
        var primaryEvaporatorSystem = topology.WaterSystems?.FirstOrDefault(item => string.Equals(item.Id, "Evaporator", StringComparison.Ordinal));
        if (primaryEvaporatorSystem is not null)
        {
            topology.WaterConfirmation = Clone(primaryEvaporatorSystem.Confirmation);
        }

        foreach (var confirmation in topology.AggregateConfirmations ?? new List<ProjectAggregateConfirmationDefinition>())
        {
            if (namedBindings.TryGetValue(PlantIoRoles.AggregateConfirmation(confirmation.Id, "Command"), out var commandPointId))
            {
                confirmation.CommandPointId = commandPointId;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.AggregateConfirmation(confirmation.Id, "Confirmed"), out var confirmedPointId))
            {
                confirmation.ConfirmationOutputPointId = confirmedPointId;
            }
        }

        // Creates a missing Evaporator for every circuit. Valve roles are numbered from 1, so list
        // index 0 maps to EXVCommand1.
        foreach (var circuit in topology.Circuits)
        {
            var evaporator = circuit.Evaporator ??= new ProjectEvaporatorLevelSettings();
            // Only slots already present in ValveCommandPointIds are replaced. A binding for
            // EXVCommand5 is ignored when the list holds four entries.
            for (var valveIndex = 0; valveIndex < evaporator.ValveCommandPointIds.Count; valveIndex++)
            {
                if (namedBindings.TryGetValue(PlantIoRoles.Evaporator(circuit.Number, $"EXVCommand{valveIndex + 1}"), out var pointId))
                {
                    evaporator.ValveCommandPointIds[valveIndex] = pointId;
                }
            }

            if (namedBindings.TryGetValue(PlantIoRoles.Evaporator(circuit.Number, "RefrigerantLevel"), out var levelPointId))
            {
                evaporator.LevelOutputPointId = levelPointId;
            }

            foreach (var condenser in circuit.CondenserLevels ?? new List<ProjectCondenserLevelSettings>())
            {
                var downstreamValves = condenser.DownstreamValveGroup?.Valves ?? new List<ProjectPhysicalExvDefinition>();
                // Numbering follows the valve's position in the full list, disabled valves
                // included. For valves [enabled, disabled, enabled], only DownstreamValveCommand1
                // and DownstreamValveCommand3 are consulted.
                for (var valveIndex = 0; valveIndex < downstreamValves.Count; valveIndex++)
                {
                    if (!downstreamValves[valveIndex].Enabled)
                    {
                        continue;
                    }

                    // The circuit refrigerant-level role is tried first and the condenser-level
                    // role is the fallback. If both are missing, TryGetValue leaves commandPointId
                    // null, and the whitespace test below skips the assignment.
                    if (!namedBindings.TryGetValue(PlantIoRoles.CircuitRefrigerantLevel(circuit.Number, condenser.Side, $"DownstreamValveCommand{valveIndex + 1}"), out var commandPointId))
                    {
                        _ = namedBindings.TryGetValue(PlantIoRoles.CondenserLevel(circuit.Number, condenser.Side, $"DownstreamValveCommand{valveIndex + 1}"), out commandPointId);
                    }
                    if (!string.IsNullOrWhiteSpace(commandPointId))
                    {
                        downstreamValves[valveIndex].CommandPointId = commandPointId;
                    }

                    // Same preference order as the command. A failed lookup yields null, which the
                    // null test below treats as no override.
                    if (!namedBindings.TryGetValue(PlantIoRoles.CircuitRefrigerantLevel(circuit.Number, condenser.Side, $"DownstreamValvePositionFeedback{valveIndex + 1}"), out var positionFeedbackPointId))
                    {
                        _ = namedBindings.TryGetValue(PlantIoRoles.CondenserLevel(circuit.Number, condenser.Side, $"DownstreamValvePositionFeedback{valveIndex + 1}"), out positionFeedbackPointId);
                    }
                    if (positionFeedbackPointId is not null)
                    {
                        downstreamValves[valveIndex].PositionFeedbackPointId = positionFeedbackPointId;
                    }
                }

                // The || short-circuits, so the condenser-level role is only consulted when the
                // circuit refrigerant-level role has no binding.
                if (namedBindings.TryGetValue(PlantIoRoles.CircuitRefrigerantLevel(circuit.Number, condenser.Side, "Level"), out var condenserLevelPointId) ||
                    namedBindings.TryGetValue(PlantIoRoles.CondenserLevel(circuit.Number, condenser.Side, "Level"), out condenserLevelPointId))
                {
                    condenser.LevelOutputPointId = condenserLevelPointId;
                }
            }
        }

        foreach (var circuit in topology.Circuits)
        {
            foreach (var economizer in circuit.Economizers)
            {
                if (namedBindings.TryGetValue(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, "LevelValveCommand"), out var levelCommand))
                {
                    // The level command goes to the flash tank and to the first enabled evaporator
                    // feed valve. The tank value is then recomputed after the per-valve loop.
                    economizer.FlashTank.ValveCommandPointId = levelCommand;
                    var leveling = EnabledValves(economizer.FlashTank.EvaporatorFeedValveGroup).FirstOrDefault();
                    if (leveling is not null)
                    {
                        leveling.CommandPointId = levelCommand;
                    }
                }

                var valves = economizer.FlashTank.EvaporatorFeedValveGroup?.Valves ?? new List<ProjectPhysicalExvDefinition>();
                // Indexes cover disabled valves as well, so a valve's role suffix matches its
                // position in the whole group list.
                for (var valveIndex = 0; valveIndex < valves.Count; valveIndex++)
                {
                    if (!valves[valveIndex].Enabled)
                    {
                        continue;
                    }

                    // A per-valve command overrides the LevelValveCommand just written to the
                    // first enabled valve, because this loop runs after it.
                    if (namedBindings.TryGetValue(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, $"EvaporatorFeedValveCommand{valveIndex + 1}"), out var command))
                    {
                        valves[valveIndex].CommandPointId = command;
                    }

                    if (namedBindings.TryGetValue(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, $"EvaporatorFeedValvePositionFeedback{valveIndex + 1}"), out var feedback))
                    {
                        valves[valveIndex].PositionFeedbackPointId = feedback;
                    }
                }
                // The tank command ends up equal to the first enabled valve's command, or empty
                // when no valve is enabled or the group is null. This holds even if
                // LevelValveCommand was bound, so the per-valve binding wins. Example:
                // LevelValveCommand=A and EvaporatorFeedValveCommand1=B on an enabled first valve
                // gives B.
                economizer.FlashTank.ValveCommandPointId = valves.FirstOrDefault(item => item.Enabled)?.CommandPointId ?? string.Empty;

                if (namedBindings.TryGetValue(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, "SolenoidCommand"), out var solenoidCommand))
                {
                    economizer.FlashTank.SolenoidCommandPointId = solenoidCommand;
                }

                if (namedBindings.TryGetValue(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, "Level"), out var level))
                {
                    economizer.FlashTank.LevelOutputPointId = level;
                }

                if (namedBindings.TryGetValue(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, "Pressure"), out var pressure))
                {
                    economizer.FlashTank.PressureOutputPointId = pressure;
                }

                if (namedBindings.TryGetValue(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, "Temperature"), out var temperature))
                {
                    economizer.FlashTank.TemperatureOutputPointId = temperature;
                }

                if (namedBindings.TryGetValue(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, "StepperCommand"), out var stepperCommand))
                {
                    economizer.HeatExchanger.StepperCommandPointId = stepperCommand;
                }

                // The SolenoidCommand role is the same key used for the flash tank above, so one
                // binding fills the solenoid point of both economizer settings objects.
                if (namedBindings.TryGetValue(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, "SolenoidCommand"), out var heatExchangerSolenoidCommand))
                {
                    economizer.HeatExchanger.SolenoidCommandPointId = heatExchangerSolenoidCommand;
                }

                if (namedBindings.TryGetValue(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, "InterstagePressure"), out var interstagePressure))
                {
                    economizer.HeatExchanger.PressureOutputPointId = interstagePressure;
                }

                if (namedBindings.TryGetValue(PlantIoRoles.Economizer(circuit.Number, economizer.Slot, "InterstageTemperature"), out var interstageTemperature))
                {
                    economizer.HeatExchanger.TemperatureOutputPointId = interstageTemperature;
                }
            }
        }

        foreach (var compressor in topology.Compressors)
        {
            // Unlike the condenser and economizer loops, numbering counts enabled valves only. For
            // [enabled, disabled, enabled], the two enabled valves get DirectValveCommand1 and
            // DirectValveCommand2. ToArray materialises the lazy filter so it can be indexed.
            var direct = EnabledValves(compressor.DirectLiquidValveGroup).ToArray();
            for (var valveIndex = 0; valveIndex < direct.Length; valveIndex++)
            {
                if (namedBindings.TryGetValue(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, $"DirectValveCommand{valveIndex + 1}"), out var command))
                {
                    direct[valveIndex].CommandPointId = command;
                }

                if (namedBindings.TryGetValue(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, $"DirectValvePositionFeedback{valveIndex + 1}"), out var feedback))
                {
                    direct[valveIndex].PositionFeedbackPointId = feedback;
                }
            }

            // Created for every compressor, even without matching bindings, because the modulating
            // group and the solenoid and source fields below hang off it.
            var interstage = compressor.InterstageConnection ??= new ProjectCompressorInterstageConnectionDefinition();
            var modulating = EnabledValves(interstage.ModulatingValveGroup).ToArray();
            for (var valveIndex = 0; valveIndex < modulating.Length; valveIndex++)
            {
                if (namedBindings.TryGetValue(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, $"InterstageValveCommand{valveIndex + 1}"), out var command))
                {
                    modulating[valveIndex].CommandPointId = command;
                }

                if (namedBindings.TryGetValue(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, $"InterstageValvePositionFeedback{valveIndex + 1}"), out var feedback))
                {
                    modulating[valveIndex].PositionFeedbackPointId = feedback;
                }
            }

            if (namedBindings.TryGetValue(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, "InterstageSolenoidCommand"), out var solenoidCommand))
            {
                interstage.SolenoidCommandPointId = solenoidCommand;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, "InterstageTemperatureSource"), out var temperatureSource))
            {
                interstage.TemperatureSourcePointId = temperatureSource;
                // Every stored point id passed the non-whitespace filter, so a found binding
                // always turns the temperature source on. The flag is never turned off by this
                // code.
                interstage.UseTemperatureSource = !string.IsNullOrWhiteSpace(temperatureSource);
            }

            if (namedBindings.TryGetValue(PlantIoRoles.CompressorRefrigerantPath(compressor.Number, "InterstagePressureSource"), out var pressureSource))
            {
                interstage.PressureSourcePointId = pressureSource;
                // Same as the temperature source: a bound pressure source always enables
                // UsePressureSource.
                interstage.UsePressureSource = !string.IsNullOrWhiteSpace(pressureSource);
            }
            // Like the interstage connection, the staging valve object is created for every
            // compressor before the lookup.
            var stagingValve = compressor.StagingValve ??= new ProjectCompressorStagingValveDefinition();
            if (namedBindings.TryGetValue(PlantIoRoles.CompressorStagingValve(compressor.Number, "Command"), out var stagingCommand))
            {
                stagingValve.CommandPointId = stagingCommand;
            }
        }

        foreach (var tower in topology.CoolingTowers ?? new List<ProjectCoolingTowerDefinition>())
        {
            if (namedBindings.TryGetValue(PlantIoRoles.CoolingTower(tower.Number, "EnableCommand"), out var enableCommand))
            {
                tower.EnableCommandPointId = enableCommand;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.CoolingTower(tower.Number, "CapacityCommand"), out var capacityCommand))
            {
                tower.CapacityCommandPointId = capacityCommand;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.CoolingTower(tower.Number, "WetBulbTemperature"), out var wetBulbTemperature))
            {
                tower.WetBulbTemperaturePointId = wetBulbTemperature;
            }

            // The bypass valve object is created for every tower so that both bypass roles have a
            // target.
            var bypass = tower.BypassValve ??= new ProjectTowerBypassValveDefinition();
            if (namedBindings.TryGetValue(PlantIoRoles.CoolingTower(tower.Number, "BypassCommand"), out var bypassCommand))
            {
                bypass.CommandPointId = bypassCommand;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.CoolingTower(tower.Number, "BypassPositionFeedback"), out var bypassFeedback))
            {
                bypass.PositionFeedbackPointId = bypassFeedback;
            }
        }

        foreach (var circuit in topology.Circuits)
        {
            // Every circuit gains a PressureRatioRelief object here, whether or not any relief
            // role is bound.
            var relief = circuit.PressureRatioRelief ??= new ProjectPressureRatioReliefDefinition();
            if (namedBindings.TryGetValue(PlantIoRoles.PressureRelief(circuit.Number, "ExternalCommand"), out var externalCommand))
            {
                relief.ExternalCommandPointId = externalCommand;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.PressureRelief(circuit.Number, "CommandPublication"), out var commandPublication))
            {
                relief.CommandOutputPointId = commandPublication;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.PressureRelief(circuit.Number, "PositionFeedback"), out var positionFeedback))
            {
                relief.PositionFeedbackPointId = positionFeedback;
            }
        }

        foreach (var compressor in topology.Compressors)
        {
            // Compressors without a heat-exchanger economizer are skipped rather than given one.
            // Only the Settings object is created on demand.
            var heatExchangerEconomizer = compressor.HeatExchangerEconomizer;
            if (heatExchangerEconomizer is null)
            {
                continue;
            }

            var settings = heatExchangerEconomizer.Settings ??= new ProjectHeatExchangerEconomizerSettings();
            if (namedBindings.TryGetValue(PlantIoRoles.CompressorEconomizer(compressor.Number, "StepperCommand"), out var stepperCommand))
            {
                settings.StepperCommandPointId = stepperCommand;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.CompressorEconomizer(compressor.Number, "SolenoidCommand"), out var solenoidCommand))
            {
                settings.SolenoidCommandPointId = solenoidCommand;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.CompressorEconomizer(compressor.Number, "InterstagePressure"), out var pressureOutput))
            {
                settings.PressureOutputPointId = pressureOutput;
            }

            if (namedBindings.TryGetValue(PlantIoRoles.CompressorEconomizer(compressor.Number, "InterstageTemperature"), out var temperatureOutput))
            {
                settings.TemperatureOutputPointId = temperatureOutput;
            }
        }
    }

    /// <summary>
    /// Returns a new definition and does not change source. Only null text gets a default. Example:
    /// a UnitId of "  degF " becomes degF, null becomes unitless, and "   " becomes an empty
    /// string.
    /// </summary>
    private static ProjectProtocolAdapterDefinition NormalizeProtocolAdapter(ProjectProtocolAdapterDefinition source)
    {
        var binding = source.RawBinding ?? new RawRegisterBinding();
        var codec = source.Codec ?? new RawCodecConfiguration();
        // AllowWrite is forced to false whatever the source binding says, so a normalized
        // adapter's raw register binding is never writable.
        return new ProjectProtocolAdapterDefinition
        {
            Id = source.Id?.Trim() ?? string.Empty,
            DisplayName = source.DisplayName?.Trim() ?? string.Empty,
            RoleId = source.RoleId?.Trim() ?? string.Empty,
            RawBinding = new RawRegisterBinding
            {
                StableDeviceId = binding.StableDeviceId?.Trim() ?? string.Empty,
                Table = binding.Table,
                Address = binding.Address,
                ValueType = binding.ValueType,
                ByteOrder = binding.ByteOrder,
                WordOrder = binding.WordOrder,
                AllowWrite = false
            },
            Codec = new RawCodecConfiguration
            {
                Kind = codec.Kind,
                Scale = codec.Scale,
                Offset = codec.Offset,
                Precision = codec.Precision,
                UnitId = codec.UnitId?.Trim() ?? "unitless"
            },
            DataType = source.DataType,
            Dimension = source.Dimension?.Trim() ?? "None",
            BitIndex = source.BitIndex
        };
    }
    /// <summary>
    /// Returns Error-severity diagnostics only, collected without throwing. Any Type other than the
    /// exact strings FlashTank or HeatExchanger produces an empty list.
    /// </summary>
    private static IReadOnlyList<PlantTopologyDiagnostic> ValidateEconomizerEngineering(
        int circuitNumber,
        ProjectEconomizerDefinition economizer,
        string? instanceName = null)
    {
        var diagnostics = new List<PlantTopologyDiagnostic>();
        // Every diagnostic from this method and from ValidateValveGroup goes through this local
        // sink, so all share the Error severity.
        void Add(string code, string message) => diagnostics.Add(new PlantTopologyDiagnostic(PlantTopologyDiagnosticSeverity.Error, code, message));
        // Bounds are inclusive, and NaN or infinity always fails. For example, a design flow of
        // 0.001 passes and 0 fails against the 0.001 minimum.
        bool InRange(double value, double minimum, double maximum) =>
            double.IsFinite(value) && value >= minimum && value <= maximum;
        // With no instance name, circuit 2 and a Slot that renders as A give the label Circuit 2A.
        var label = instanceName ?? $"Circuit {circuitNumber}{economizer.Slot}";
        if (economizer.Type == "FlashTank")
        {
            // A missing FlashTank block is validated as a default instance, so its default values
            // decide which diagnostics appear.
            var flash = economizer.FlashTank ?? new ProjectFlashTankEconomizerSettings();
            if (!PlantRefrigerantVesselModelModes.All.Contains(flash.VesselModelMode, StringComparer.Ordinal))
            {
                Add("InvalidVesselModelMode", label + " has an unsupported vessel model mode.");
            }

            // Only the StatefulInventory mode needs a liquid mass span, which must lie between
            // 0.001 and 100000 kg.
            if (flash.VesselModelMode == "StatefulInventory" &&
                !InRange(flash.EffectiveLiquidMassSpanKg, 0.001, 100000))
            {
                Add("InvalidVesselMassSpan", label + " stateful liquid mass span must be greater than zero and no more than 100000 kg.");
            }

            // Either an analog valve command or a solenoid valve with a solenoid point satisfies
            // this check. With a solenoid valve but no solenoid point and no valve command, both
            // this diagnostic and the next one are added.
            if (string.IsNullOrWhiteSpace(flash.ValveCommandPointId))
            {
                if (!economizer.HasSolenoidValve || string.IsNullOrWhiteSpace(flash.SolenoidCommandPointId))
                {
                    Add("MissingFlashTankCommandPoint", label + " requires an analog stepper/level-valve command or a digital solenoid command.");
                }
            }

            if (economizer.HasSolenoidValve && string.IsNullOrWhiteSpace(flash.SolenoidCommandPointId))
            {
                Add("MissingFlashTankSolenoidPoint", label + " requires a digital solenoid-command point.");
            }

            if (string.IsNullOrWhiteSpace(flash.LevelOutputPointId))
            {
                Add("MissingFlashTankLevelPoint", label + " requires an analog refrigerant-level output point.");
            }

            if (flash.PublishPressureOutput && string.IsNullOrWhiteSpace(flash.PressureOutputPointId))
            {
                Add("MissingFlashTankPressurePoint", label + " pressure publication requires an analog or TT Spare Pressure point.");
            }

            if (flash.PublishTemperatureOutput && string.IsNullOrWhiteSpace(flash.TemperatureOutputPointId))
            {
                Add("MissingFlashTankTemperaturePoint", label + " temperature publication requires a TI or TT Spare Temperature point.");
            }

            if (!InRange(flash.DesignMassFlowKgPerSecond, 0.001, 10000))
            {
                Add("InvalidEconomizerDesignFlow", label + " design mass flow must be greater than zero.");
            }

            // Minimum must be strictly below maximum, and nominal must lie between them
            // inclusively. Example: 20/50/80 passes, 20/10/80 fails on the nominal, and 50/50/50
            // fails because minimum equals maximum.
            if (!InRange(flash.NominalLevelPercent, 0, 100) ||
                !InRange(flash.MinimumLevelPercent, 0, 100) ||
                !InRange(flash.MaximumLevelPercent, 0, 100) ||
                flash.MinimumLevelPercent >= flash.MaximumLevelPercent ||
                flash.NominalLevelPercent < flash.MinimumLevelPercent ||
                flash.NominalLevelPercent > flash.MaximumLevelPercent)
            {
                Add("InvalidFlashTankLevelLimits", label + " level limits must satisfy 0 ≤ minimum ≤ nominal ≤ maximum ≤ 100.");
            }

            if (!InRange(flash.MassFlowGainPercent, 0, 1000) || !InRange(flash.ValveGainPercent, 0, 1000))
            {
                Add("InvalidFlashTankGain", label + " mass-flow and valve gains must be between 0 and 1000 percent.");
            }

            if (!InRange(flash.LevelResponseSeconds, 0, 3600))
            {
                Add("InvalidFlashTankResponse", label + " response time must be between 0 and 3600 seconds.");
            }

            // Base, gain and relief may be zero, but the full scale must be at least 0.001,
            // presumably because it is used as a divisor.
            if (!InRange(flash.BasePressurePsig, 0, 10000) ||
                !InRange(flash.MassFlowPressureGainPsig, 0, 10000) ||
                !InRange(flash.ValvePressureReliefPsig, 0, 10000) ||
                !InRange(flash.PressureFullScalePsig, 0.001, 10000))
            {
                Add("InvalidFlashTankPressureParameters", label + " pressure parameters must be finite, non-negative, and use a positive full scale.");
            }

            // Feed-valve problems are reported through the same Add sink, labelled with an
            // evaporator feed suffix.
            ValidateValveGroup(
                flash.EvaporatorFeedValveGroup,
                label + " evaporator feed",
                false,
                Add,
                null);
        }
        else if (economizer.Type == "HeatExchanger")
        {
            // A missing HeatExchanger block is validated as a default instance, just as a missing
            // FlashTank block is.
            var heatExchanger = economizer.HeatExchanger ?? new ProjectHeatExchangerEconomizerSettings();
            // A stepper command is only required when the economizer has no solenoid valve. With a
            // solenoid valve, the solenoid point check below applies instead.
            if (string.IsNullOrWhiteSpace(heatExchanger.StepperCommandPointId) && !economizer.HasSolenoidValve)
            {
                Add("MissingStepperCommandPoint", label + " requires an analog stepper-command point.");
            }

            if (economizer.HasSolenoidValve && string.IsNullOrWhiteSpace(heatExchanger.SolenoidCommandPointId))
            {
                Add("MissingSolenoidCommandPoint", label + " requires a digital solenoid-command point.");
            }

            if (heatExchanger.PublishPressureOutput && string.IsNullOrWhiteSpace(heatExchanger.PressureOutputPointId))
            {
                Add("MissingInterstagePressurePoint", label + " pressure publication requires an analog output point.");
            }

            if (heatExchanger.PublishTemperatureOutput && string.IsNullOrWhiteSpace(heatExchanger.TemperatureOutputPointId))
            {
                Add("MissingInterstageTemperaturePoint", label + " temperature publication requires a temperature output point.");
            }

            if (!InRange(heatExchanger.DesignMassFlowKgPerSecond, 0.001, 10000))
            {
                Add("InvalidEconomizerDesignFlow", label + " design mass flow must be greater than zero.");
            }

            if (!InRange(heatExchanger.BaseInterstagePressurePsig, 0, 10000) ||
                !InRange(heatExchanger.MassFlowPressureGainPsig, 0, 10000) ||
                !InRange(heatExchanger.ValvePressureReliefPsig, 0, 10000) ||
                !InRange(heatExchanger.PressureFullScalePsig, 0.001, 10000))
            {
                Add("InvalidInterstagePressureParameters", label + " pressure parameters must be finite, non-negative, and use a positive full scale.");
            }

            // All superheat values share the 0 to 500 K range, and the full scale must be at least
            // 0.001.
            if (!InRange(heatExchanger.BaseSuperheatKelvin, 0, 500) ||
                !InRange(heatExchanger.MassFlowSuperheatGainKelvin, 0, 500) ||
                !InRange(heatExchanger.ValveCoolingGainKelvin, 0, 500) ||
                !InRange(heatExchanger.SuperheatSetpointKelvin, 0, 500) ||
                !InRange(heatExchanger.SuperheatFullScaleKelvin, 0.001, 500))
            {
                Add("InvalidInterstageSuperheatParameters", label + " superheat parameters must be finite and use a positive full scale.");
            }

            if (!InRange(heatExchanger.StepperResponseSeconds, 0, 3600))
            {
                Add("InvalidStepperResponse", label + " stepper response time must be between 0 and 3600 seconds.");
            }

            if (!InRange(heatExchanger.CapacityGainAtFullOpenPercent, 0, 100))
            {
                Add("InvalidEconomizerCapacityGain", label + " capacity gain at full-open stepper position must be between 0 and 100 percent.");
            }
        }

        return diagnostics;
    }
    /// <summary>
    /// A null group or null Valves list yields an empty sequence, and null entries and disabled
    /// valves are filtered out. The result is a lazy query, so callers that index it materialise it
    /// first.
    /// </summary>
    private static IEnumerable<ProjectPhysicalExvDefinition> EnabledValves(ProjectValveActuatorGroupDefinition? group)
    {
        return (group?.Valves ?? new List<ProjectPhysicalExvDefinition>())
            .Where(item => item is not null && item.Enabled);
    }
    /// <summary>
    /// A blank device id is treated as not configured and is accepted. Otherwise validity is
    /// decided by whether the SystemDeviceId constructor accepts the text.
    /// </summary>
    private static void ValidateOptionalEquipmentIdentity(string? deviceId, string label, Action<string, string> error)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        try
        {
            // The constructed value is discarded; the constructor is called only for its
            // validation.
            _ = new SystemDeviceId(deviceId);
        }
        catch (ArgumentException exception)
        {
            // Only ArgumentException (and its subclasses) is turned into an
            // InvalidEquipmentIdentity error carrying the exception message. Any other exception
            // from the constructor propagates to the caller.
            error("InvalidEquipmentIdentity", label + " equipment identity is invalid: " + exception.Message);
        }
    }
}
