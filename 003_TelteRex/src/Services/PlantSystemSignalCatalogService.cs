/*
 * Turns a plant topology definition into a catalog of canonical system objects, canonical signals
 * and compatibility aliases, and hands that catalog to a shared SystemSignalRegistry. The service
 * synchronizes once in its constructor from the topology service's current definition. It
 * synchronizes again on every TopologyChanged event, so the registry follows topology edits.
 * BuildObjects, BuildSignals and BuildCompatibilityAliases are static and depend only on their
 * argument. They walk the topology sections in the same order and use the same identifier string
 * patterns, so each signal's owner id matches an object id built from the same topology. Small
 * factory helpers fix the kind, access, producer policy, arbitration policy and initial Disabled
 * quality for each family of signals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Projects the current plant topology into its separate canonical-object and
/// canonical-signal identities. Hardware protocol maps remain equipment records.
/// </summary>
public sealed class PlantSystemSignalCatalogService
{
    /// <summary>
    /// Supplies the topology used for the first synchronization and raises TopologyChanged for
    /// later ones. The handler attached in the constructor stays attached for the life of this
    /// service.
    /// </summary>
    private readonly PlantIntegrationTopologyService _topology;
    /// <summary>
    /// Receives the complete catalog through a single ReplaceCatalog call on each synchronization.
    /// This service never adds or removes individual entries.
    /// </summary>
    private readonly SystemSignalRegistry _registry;

    /// <summary>
    /// Both arguments are checked before any side effect, so a null argument throws before an event
    /// handler is attached. The handler is attached and then Synchronize runs on Current. The
    /// registry therefore holds a catalog as soon as construction returns, without waiting for the
    /// first change event.
    /// </summary>
    public PlantSystemSignalCatalogService(PlantIntegrationTopologyService topology,
                                           SystemSignalRegistry registry)
    {
        _topology = topology ?? throw new ArgumentNullException(nameof(topology));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        // OnTopologyChanged forwards the event's topology straight to Synchronize. Each change
        // therefore rebuilds the whole catalog rather than patching the affected entries.
        _topology.TopologyChanged += OnTopologyChanged;
        Synchronize(_topology.Current);
    }

    /// <summary>
    /// All three lists are built before the registry is touched. If any builder throws,
    /// ReplaceCatalog is never reached and the registry keeps whatever catalog it held before.
    /// Callers may invoke this directly with a topology other than the service's current one, and
    /// the next TopologyChanged event will replace that catalog again.
    /// </summary>
    public void Synchronize(ProjectPlantTopologyDefinition topology)
    {
        // A null topology throws ArgumentNullException before any list is built, so the registry
        // is left unchanged.
        ArgumentNullException.ThrowIfNull(topology);
        var objects = BuildObjects(topology);
        var signals = BuildSignals(topology);
        var aliases = BuildCompatibilityAliases(topology);
        // The objects, signals and aliases reach the registry together, so signal owners and alias
        // targets are supplied in the same call as the objects and signals they name.
        _registry.ReplaceCatalog(objects, signals, aliases);
    }

    /// <summary>
    /// Builds the object tree. The "plant" root comes first, then water systems, circuits with
    /// their vessels and valves, compressors, fan banks, cooling towers and aggregate
    /// confirmations. Each section is ordered by Number, or by Id for confirmations, so output
    /// order does not depend on list order in the topology. Identifiers are composed from fixed
    /// strings plus numbers, sides and slots. For example, side "B" on circuit 2 gives
    /// "circuit-2-condenser-level-b". Every parent id passed here is the plant id or an id built
    /// earlier in this method by the same pattern.
    /// </summary>
    public static IReadOnlyList<SystemObjectDefinition> BuildObjects(ProjectPlantTopologyDefinition topology)
    {
        // The root object is the only one created with a null parent. Every water system, circuit,
        // compressor, tower and confirmation hangs directly under it.
        var plantId = new SystemObjectId("plant");
        var result = new List<SystemObjectDefinition>
        {
            new(plantId, "Plant System", SystemObjectKind.Plant, null,
                "Canonical machine interface independent from equipment and protocol endpoints.")
        };

        // ActiveWaterSystems substitutes a single synthesized evaporator system when the topology
        // lists none. A plant with no configured water systems still gets one water-system object
        // and one pump aggregate.
        foreach (var system in ActiveWaterSystems(topology))
        {
            // BuildSignals derives its owner ids from the same ObjectToken call. Changing how the
            // token is used here without matching the change there would leave water signals
            // pointing at ids that no object has.
            var token = PlantWaterSystemIds.ObjectToken(system.Id);
            var systemObjectId = new SystemObjectId($"water-system-{token}");
            result.Add(new SystemObjectDefinition(systemObjectId, system.DisplayName,
                SystemObjectKind.WaterSystem, plantId,
                "Functional water-side aggregate; pumps, remote I/O, and protocol endpoints remain separate equipment."));
            // The pump aggregate is a child of its water system, not of the plant. Its display
            // name uses the system Id rather than DisplayName.
            result.Add(new SystemObjectDefinition(new($"water-system-{token}-pump"),
                $"{system.Id} Water Pump", SystemObjectKind.PumpAggregate, systemObjectId,
                "Functional pump aggregate represented by a canonical command; no physical pump map is implied."));
        }

        // OrderBy is a stable sort. Two circuits with the same Number keep their topology order,
        // and both would produce identical object ids.
        foreach (var circuit in topology.Circuits.OrderBy(item => item.Number))
        {
            var circuitId = new SystemObjectId($"circuit-{circuit.Number}");
            result.Add(new SystemObjectDefinition(circuitId, $"Refrigerant Circuit {circuit.Number}",
                SystemObjectKind.RefrigerantCircuit, plantId));
            result.Add(new SystemObjectDefinition(new($"circuit-{circuit.Number}-evaporator"),
                $"Circuit {circuit.Number} Evaporator", SystemObjectKind.Evaporator, circuitId));
            // CondenserLevels carries level entries for both vessel types. Only enabled entries
            // whose MonitoringLocation is exactly "Evaporator" count here, under ordinal and
            // case-sensitive comparison. A null list is treated as empty.
            var evaporatorLevelSides = (circuit.CondenserLevels ?? new())
                .Where(item => item.Enabled && string.Equals(item.MonitoringLocation, "Evaporator", StringComparison.Ordinal))
                .Select(item => item.Side)
                .ToList();
            // When no evaporator-located level is configured but the circuit's Evaporator is
            // enabled, one implicit side "A" is added. Circuit 3 in that state gets
            // "circuit-3-evaporator-level-a". A null or disabled Evaporator with no levels yields
            // no evaporator-level objects.
            if (evaporatorLevelSides.Count == 0 && circuit.Evaporator?.Enabled == true)
            {
                evaporatorLevelSides.Add("A");
            }
            // The side is lowercased only inside the id and kept as written in the display name.
            // Side "B" on circuit 1 gives id "circuit-1-evaporator-level-b" and name "Circuit 1
            // Evaporator Level B". These objects use kind Evaporator and sit under the circuit's
            // evaporator object.
            foreach (var side in evaporatorLevelSides)
            {
                result.Add(new SystemObjectDefinition(
                    new SystemObjectId($"circuit-{circuit.Number}-evaporator-level-{side.ToLowerInvariant()}"),
                    $"Circuit {circuit.Number} Evaporator Level {side}",
                    SystemObjectKind.Evaporator,
                    new SystemObjectId($"circuit-{circuit.Number}-evaporator"),
                    "Circuit-side evaporator liquid inventory with explicit feed and compressor suction paths."));
            }
            // A condenser object is created for every circuit even when it has no condenser
            // levels. Condenser levels use it as their parent, and so do fan banks through their
            // CircuitNumber.
            result.Add(new SystemObjectDefinition(new($"circuit-{circuit.Number}-condenser"),
                $"Circuit {circuit.Number} Condenser", SystemObjectKind.Condenser, circuitId));
            // Condenser-located levels have no implicit fallback side. A circuit with no enabled
            // "Condenser" entries gets no condenser-level objects, and BuildSignals then emits no
            // condenser-level signals.
            foreach (var level in (circuit.CondenserLevels ?? new()).Where(item => item.Enabled && string.Equals(item.MonitoringLocation, "Condenser", StringComparison.Ordinal)))
            {
                result.Add(new SystemObjectDefinition(new SystemObjectId($"circuit-{circuit.Number}-condenser-level-{level.Side.ToLowerInvariant()}"), $"Circuit {circuit.Number} Condenser Level {level.Side}", SystemObjectKind.Condenser, new SystemObjectId($"circuit-{circuit.Number}-condenser"), "Independent water-cooled refrigerant inventory side with downstream liquid-valve control."));
            }

            // Only economizers whose Type is exactly "FlashTank" become objects. They attach
            // directly to the circuit. The Slot is lowercased in the id but shown unchanged in the
            // name.
            foreach (var economizer in circuit.Economizers.Where(item => item.Type == "FlashTank"))
            {
                result.Add(new SystemObjectDefinition(
                    new SystemObjectId($"circuit-{circuit.Number}-economizer-{economizer.Slot.ToLowerInvariant()}"),
                    $"Circuit {circuit.Number} FTE {economizer.Slot}",
                    SystemObjectKind.Economizer,
                    circuitId,
                    "Shared flash-tank economizer vessel; physical valves and compressor memberships remain separate equipment."));
            }

            var relief = circuit.PressureRatioRelief;
            // A relief object exists only when a relief is configured and its Type is not
            // "NotUsed". BuildSignals tests the same condition with a property pattern before
            // emitting relief signals owned by this id.
            if (relief is not null && relief.Type != "NotUsed")
            {
                result.Add(new SystemObjectDefinition(
                    new SystemObjectId($"circuit-{circuit.Number}-pressure-relief"),
                    $"Circuit {circuit.Number} {PlantPressureReliefTypes.DisplayName(relief.Type)}",
                    SystemObjectKind.ModulatingValve,
                    circuitId,
                    "Unified condenser-gas to evaporator-gas valve downstream of compressor check valves; physical equipment and protocol maps remain separate."));
            }
        }

        // Compressors attach to the plant, not to a circuit. The equipment link appears only as
        // StableDeviceId inside the description text.
        foreach (var compressor in topology.Compressors.OrderBy(item => item.Number))
        {
            result.Add(new SystemObjectDefinition(new($"compressor-{compressor.Number}"),
                $"Compressor {compressor.Number}", SystemObjectKind.CompressorAggregate, plantId,
                $"Functional compressor aggregate; equipment device is {compressor.StableDeviceId}."));

            // Comparing with true treats a null StagingValve the same as a disabled one. Both skip
            // the valve object, and BuildSignals skips the five staging signals under the same
            // test.
            if (compressor.StagingValve?.Enabled == true)
            {
                result.Add(new SystemObjectDefinition(
                    new SystemObjectId($"compressor-{compressor.Number}-staging-valve"),
                    $"Compressor {compressor.Number} Staging Valve",
                    SystemObjectKind.ModulatingValve,
                    new SystemObjectId($"compressor-{compressor.Number}"),
                    "Internal discharge-before-check-valve to suction bypass; distinct from circuit hot-gas/load-balance relief."));
            }
        }

        // A null FanBanks list becomes an empty collection. Each bank's parent is the condenser of
        // the circuit named by bank.CircuitNumber. The trailing count argument is floored at 1,
        // while the description shows the raw FanCount. A bank with FanCount 0 reads "0 fan(s)"
        // but is passed 1.
        foreach (var bank in (topology.FanBanks ?? []).OrderBy(item => item.Number))
        {
            result.Add(new SystemObjectDefinition(
                new SystemObjectId($"fan-bank-{bank.Number}"),
                bank.DisplayName,
                SystemObjectKind.FanBank,
                new SystemObjectId($"circuit-{bank.CircuitNumber}-condenser"),
                $"Functional condenser fan bank with {bank.FanCount} fan(s); native equipment and protocol maps remain separate.",
                Math.Max(1, bank.FanCount)));
        }
        // Disabled towers produce neither an object nor any signals. BuildSignals applies the same
        // Enabled filter, and BuildCompatibilityAliases checks for any enabled tower.
        foreach (var tower in (topology.CoolingTowers ?? [])
            .Where(item => item.Enabled)
            .OrderBy(item => item.Number))
        {
            var towerId = new SystemObjectId($"cooling-tower-{tower.Number}");
            result.Add(new SystemObjectDefinition(towerId, tower.DisplayName,
                SystemObjectKind.CoolingTower, plantId,
                "Functional cooling-tower aggregate; native controllers and protocol maps remain separate equipment."));
            // The bypass object is a child of its tower and exists only when the tower is enabled
            // and its BypassValve is enabled.
            if (tower.BypassValve?.Enabled == true)
            {
                result.Add(new SystemObjectDefinition(
                    new SystemObjectId($"cooling-tower-{tower.Number}-bypass"),
                    tower.DisplayName + " Bypass Valve",
                    SystemObjectKind.ModulatingValve,
                    towerId,
                    "Condenser-water bypass function; position changes tower flow fraction without changing total loop flow."));
            }
        }

        // Confirmations are sorted by Id with the ordinal comparer, so their order does not vary
        // with the current culture. The object id comes from
        // PlantSystemSignalIds.AggregateConfirmationObject, the same helper BuildSignals uses for
        // the owners of the confirmation's signals.
        foreach (var confirmation in (topology.AggregateConfirmations ?? [])
                     .OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            result.Add(new SystemObjectDefinition(
                PlantSystemSignalIds.AggregateConfirmationObject(confirmation.Id),
                confirmation.DisplayName,
                SystemObjectKind.Other,
                plantId,
                "External aggregate handshake with a canonical energize command and energized confirmation."));
        }

        // Returns a read-only wrapper over the list that was just built, so callers cannot add or
        // remove entries through it.
        return result.AsReadOnly();
    }

    /// <summary>
    /// Builds the signal list in the same section order as BuildObjects. Owners are rebuilt from
    /// the same id patterns, so each owner names an object produced for the same topology. Every
    /// signal is created with SystemPointQuality.Disabled. Commands are consumed with
    /// explicit-priority arbitration, and calculated results are published by a single active
    /// producer. Measurements are ReadWrite with a single active producer, so an equipment binding
    /// may supply them.
    /// </summary>
    public static IReadOnlyList<SystemSignalDefinition> BuildSignals(ProjectPlantTopologyDefinition topology)
    {
        var result = new List<SystemSignalDefinition>();
        // The module-enable command is emitted only when ProtocolEnable is configured, and it is
        // owned by the plant root. The with-expression copies the Command record and switches its
        // arbitration to SingleWriter, the only signal here that does not use ExplicitPriority or
        // NotApplicable.
        if (topology.ProtocolEnable is not null)
        {
            result.Add(Command(ModuleEnableTcpEndpoint.Signal, new("plant"),
                "Module Protocol Enable", "Module enable request read from the external controller.",
                "module.protocol-enable") with { CommandPolicy = SystemCommandArbitrationPolicy.SingleWriter });
        }

        // The power-interruption, grid-input and backup-input signals are emitted for every
        // topology regardless of its contents. All three hang on the plant root.
        result.Add(BooleanResult(PlantSystemSignalIds.PlantPowerInterruption(), new("plant"),
            "Injected Power Interruption",
            "True while a configured simulated supply group or individual supply is interrupted. Controller backup is modeled separately.",
            "plant.power-interruption"));
        result.Add(Result(PlantSystemSignalIds.PlantGridInput(), new("plant"), "Plant Grid Input",
            SystemPointCategory.Electrical, EngineeringUnits.Kilowatt,
            "Known operating, controller and additional configured loads supplied by the grid; unavailable measurements remain invalid.",
            "plant.grid-input"));
        result.Add(Result(PlantSystemSignalIds.PlantBackupInput(), new("plant"), "Plant Backup Input",
            SystemPointCategory.Electrical, EngineeringUnits.Kilowatt,
            "Known loads supplied by UPS, battery or capacitor; already included in total input, never an additional equipment load.",
            "plant.backup-input"));
        // The three plant heat-rejection results exist only for water-cooled plants. Their ids and
        // roles do not change with the mode. Only the descriptions differ, depending on whether a
        // standalone condenser supply temperature is configured.
        if (topology.CondenserType == PlantCondenserType.WaterCooled)
        {
            var plantObjectId = new SystemObjectId("plant");
            var standalone = topology.StandaloneCondenserSupplyCelsius.HasValue;
            result.Add(Result(PlantSystemSignalIds.PlantHeatRejectionDemand(), plantObjectId, "Plant Heat-rejection Demand",
                SystemPointCategory.Capacity, EngineeringUnits.Kilowatt,
                standalone
                    ? "Standalone condenser duty from simulated evaporator cooling and all compressor electrical inputs."
                    : "Evaporator cooling plus compressor input power when available; otherwise the configured visible fallback factor is used.",
                "plant.heat-rejection-demand"));
            result.Add(Result(PlantSystemSignalIds.PlantHeatRejection(), plantObjectId, "Plant Heat Rejection",
                SystemPointCategory.Capacity, EngineeringUnits.Kilowatt,
                standalone
                    ? "Heat carried to the standalone virtual supply with proven condenser flow."
                    : "Sum of bounded heat rejection from enabled cooling towers.",
                "plant.heat-rejection"));
            result.Add(Result(PlantSystemSignalIds.PlantUnmetHeatRejection(), plantObjectId,
                "Plant Unmet Heat-rejection Demand", SystemPointCategory.Capacity, EngineeringUnits.Kilowatt,
                standalone
                    ? "Condenser duty that the standalone water supply could not accept."
                    : "Demand remaining after the available cooling-tower capacity and bypass mixing are applied.",
                "plant.unmet-heat-rejection"));
        }

        // One set of eleven signals is emitted per active water system, including the synthesized
        // evaporator system. Display names use system.Id, while the matching objects use
        // DisplayName. A system with Id "Condenser" yields "Condenser Water Pump Speed". Owner ids
        // repeat the token-based patterns from BuildObjects.
        foreach (var system in ActiveWaterSystems(topology))
        {
            var token = PlantWaterSystemIds.ObjectToken(system.Id);
            var displayName = system.Id;
            var systemId = new SystemObjectId($"water-system-{token}");
            var pumpId = new SystemObjectId($"water-system-{token}-pump");
            // The enable request and the pump enable request are boolean commands consumed by the
            // model. The speed command is the floating-point variant, in percent.
            result.Add(Command(PlantSystemSignalIds.WaterEnableRequest(system.Id), systemId,
                $"{displayName} Water Enable Request",
                $"Canonical request to enable the {token}-water confirmation sequence.",
                "water.enable-request"));
            result.Add(Command(PlantSystemSignalIds.WaterPumpEnableRequest(system.Id), pumpId,
                $"{displayName} Water Pump Enable Request",
                "Canonical pump request; an equipment binding may target any pump or remote-I/O command point.",
                "pump.enable-request"));
            result.Add(NumericCommand(PlantSystemSignalIds.WaterPumpSpeedCommand(system.Id), pumpId,
                $"{displayName} Water Pump Speed Command", EngineeringUnits.Percent,
                "Canonical pump-speed request independent from drive protocol and register encoding.",
                "pump.speed-command"));
            // Pump speed, run proof and alarm are ReadWrite measurements owned by the pump
            // aggregate. Flow and the two temperatures are owned by the water system itself.
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.WaterPumpSpeed(system.Id), pumpId,
                $"{displayName} Water Pump Speed", SystemPointCategory.Analog,
                SystemPointDataType.FloatingPoint, EngineeringUnits.Percent,
                "Measured or simulated pump speed.", "pump.speed"));
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.WaterPumpRunProof(system.Id), pumpId,
                $"{displayName} Water Pump Run Proof", SystemPointCategory.State,
                SystemPointDataType.Boolean, EngineeringUnits.Boolean,
                "Native or simulated pump running proof.", "pump.run-proof"));
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.WaterPumpAlarm(system.Id), pumpId,
                $"{displayName} Water Pump Alarm", SystemPointCategory.Protection,
                SystemPointDataType.Boolean, EngineeringUnits.Boolean,
                "Native or simulated common pump alarm.", "pump.alarm"));
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.WaterFlowPercent(system.Id), systemId,
                $"{displayName} Water Flow", SystemPointCategory.Analog, SystemPointDataType.FloatingPoint,
                EngineeringUnits.Percent,
                "Canonical simulated or measured " + token + "-water flow as percent of configured full scale.", "water.flow"));
            // Water proven is a published boolean result, not a measurement.
            // BuildCompatibilityAliases may forward it to a legacy digital-proof output and a
            // legacy ready output.
            result.Add(BooleanResult(PlantSystemSignalIds.WaterProven(system.Id), systemId,
                $"{displayName} Water Proven",
                "Canonical result after the configured request, delay, digital proof, and/or analog-flow validation.",
                "water.proven"));
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.WaterEnteringTemperature(system.Id), systemId,
                $"{displayName} Entering Water Temperature", SystemPointCategory.Temperature,
                SystemPointDataType.FloatingPoint, EngineeringUnits.DegreesCelsius,
                "Configured entering-water temperature measurement.", "water.entering-temperature"));
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.WaterLeavingTemperature(system.Id), systemId,
                $"{displayName} Leaving Water Temperature", SystemPointCategory.Temperature,
                SystemPointDataType.FloatingPoint, EngineeringUnits.DegreesCelsius,
                "Configured leaving-water temperature measurement or calculated result.", "water.leaving-temperature"));
        }

        // The circuits are walked again in the same order as in BuildObjects. Each circuit
        // contributes results, optional relief signals, evaporator water and pressure values, then
        // per-vessel and per-economizer signals.
        foreach (var circuit in topology.Circuits.OrderBy(item => item.Number))
        {
            var circuitId = new SystemObjectId($"circuit-{circuit.Number}");
            var evaporatorId = new SystemObjectId($"circuit-{circuit.Number}-evaporator");
            // Capacity, refrigerant mass flow and mass-balance residual are owned by the circuit
            // object. Per the residual's description, a value of zero means the flows balance.
            result.Add(Result(PlantSystemSignalIds.CircuitCoolingCapacity(circuit.Number), circuitId,
                $"Circuit {circuit.Number} Cooling Capacity", SystemPointCategory.Capacity,
                EngineeringUnits.Kilowatt, "Sum of live compressor contributions assigned to this circuit.",
                "circuit.cooling-capacity"));
            result.Add(Result(PlantSystemSignalIds.CircuitRefrigerantMassFlow(circuit.Number), circuitId,
                $"Circuit {circuit.Number} Refrigerant Mass Flow", SystemPointCategory.Other,
                EngineeringUnits.KilogramsPerSecond, "Calculated refrigerant mass-flow estimate.",
                "circuit.refrigerant-mass-flow"));
            result.Add(Result(PlantSystemSignalIds.CircuitMassBalanceResidual(circuit.Number), circuitId,
                $"Circuit {circuit.Number} Refrigerant Mass-balance Residual", SystemPointCategory.Other,
                EngineeringUnits.KilogramsPerSecond,
                "Discharge mass flow minus configured main-liquid and interstage return paths; zero is balanced.",
                "circuit.mass-balance-residual"));
            // The six relief signals are owned by the relief valve object, which exists under the
            // identical condition. The command is built with Result, so it is a published
            // calculated value in the Command category. It is not consumed the way Command or
            // NumericCommand signals are.
            if (circuit.PressureRatioRelief is { Type: not "NotUsed" })
            {
                var valveId = new SystemObjectId($"circuit-{circuit.Number}-pressure-relief");
                result.Add(Result(PlantSystemSignalIds.CircuitPressureRatioBeforeRelief(circuit.Number), valveId,
                    $"Circuit {circuit.Number} Pressure Ratio Before Relief", SystemPointCategory.Other,
                    EngineeringUnits.Ratio,
                    "Maximum live compressor pressure ratio in the circuit before the configured relief effect.",
                    "circuit.pressure-ratio-before-relief"));
                result.Add(Result(PlantSystemSignalIds.CircuitPressureRatioAfterRelief(circuit.Number), valveId,
                    $"Circuit {circuit.Number} Pressure Ratio After Relief", SystemPointCategory.Other,
                    EngineeringUnits.Ratio, "Pressure ratio after the bounded unified hot-gas/load-balance effect.",
                    "circuit.pressure-ratio-after-relief"));
                result.Add(Result(PlantSystemSignalIds.PressureReliefCommand(circuit.Number), valveId,
                    $"Circuit {circuit.Number} Pressure-relief Command", SystemPointCategory.Command,
                    EngineeringUnits.Percent, "Effective external, automatic, or combined valve command.",
                    "pressure-relief.command"));
                result.Add(Result(PlantSystemSignalIds.PressureReliefPosition(circuit.Number), valveId,
                    $"Circuit {circuit.Number} Pressure-relief Position", SystemPointCategory.Analog,
                    EngineeringUnits.Percent, "Simulated or measured valve position after response dynamics.",
                    "pressure-relief.position"));
                result.Add(Result(PlantSystemSignalIds.PressureReliefEffect(circuit.Number), valveId,
                    $"Circuit {circuit.Number} Pressure-ratio Reduction", SystemPointCategory.Other,
                    EngineeringUnits.Ratio,
                    "Bounded pressure-ratio reduction created by valve position and capacity coefficient.",
                    "pressure-relief.effect"));
                result.Add(Result(PlantSystemSignalIds.PressureReliefCapacityEffect(circuit.Number), valveId,
                    $"Circuit {circuit.Number} Relief Capacity Effect", SystemPointCategory.Capacity,
                    EngineeringUnits.Percent,
                    "Bounded capacity or mass-flow effect reported separately from compressor pressure registers.",
                    "pressure-relief.capacity-effect"));
            }
            // The entering water temperature is built explicitly as a ReadWrite Measurement with a
            // single active producer, so a binding can supply it. The leaving temperature that
            // follows is a published Result. Both are owned by the circuit's evaporator object.
            result.Add(new SystemSignalDefinition(PlantSystemSignalIds.CircuitEnteringWaterTemperature(circuit.Number), evaporatorId,
                $"Circuit {circuit.Number} Evaporator Entering Water Temperature", SystemSignalKind.Measurement,
                SystemPointCategory.Temperature, SystemPointDataType.FloatingPoint, EngineeringUnits.DegreesCelsius,
                SystemSignalAccess.ReadWrite, SystemSignalProducerPolicy.SingleActiveProducer,
                SystemCommandArbitrationPolicy.NotApplicable, SystemPointQuality.Disabled,
                "Canonical entering-water temperature; a protocol or equipment binding may supply it.",
                "evaporator.entering-water-temperature"));
            result.Add(Result(PlantSystemSignalIds.CircuitLeavingWaterTemperature(circuit.Number), evaporatorId,
                $"Circuit {circuit.Number} Evaporator Leaving Water Temperature", SystemPointCategory.Temperature,
                EngineeringUnits.DegreesCelsius, "Canonical calculated leaving-water temperature.",
                "evaporator.leaving-water-temperature"));
            result.Add(Result(PlantSystemSignalIds.CircuitEvaporatorPressure(circuit.Number), evaporatorId,
                $"Circuit {circuit.Number} Evaporator Pressure", SystemPointCategory.Pressure,
                EngineeringUnits.PoundsPerSquareInchGauge, "Canonical evaporator pressure result.",
                "evaporator.pressure"));
            // Refrigerant level is owned by the circuit itself, not by any of the circuit's level
            // vessels.
            result.Add(Result(PlantSystemSignalIds.CircuitRefrigerantLevel(circuit.Number), circuitId,
                $"Circuit {circuit.Number} Refrigerant Level", SystemPointCategory.Analog, EngineeringUnits.Percent,
                "Canonical refrigerant-level result when a level-producing aggregate is configured.",
                "circuit.refrigerant-level"));

            // This repeats the side selection of BuildObjects, including the implicit "A"
            // fallback, and also carries each side's VesselModelMode. The two selections must stay
            // identical, or vessel signals would name evaporator-level objects that were never
            // created.
            var evaporatorSides = (circuit.CondenserLevels ?? new())
                .Where(item => item.Enabled && string.Equals(item.MonitoringLocation, "Evaporator", StringComparison.Ordinal))
                .Select(item => (item.Side, item.VesselModelMode))
                .ToList();
            if (evaporatorSides.Count == 0 && circuit.Evaporator?.Enabled == true)
            {
                // The Enabled == true test guarantees circuit.Evaporator is non-null here. The
                // fallback side takes its model mode from the circuit's Evaporator definition, not
                // from a level entry.
                evaporatorSides.Add(("A", circuit.Evaporator.VesselModelMode));
            }
            foreach (var (side, vesselModelMode) in evaporatorSides)
            {
                AddEvaporatorVesselSignals(result, circuit.Number, side,
                    vesselModelMode);
            }

            // Every enabled condenser-side level gets level and in/out mass-flow results. A side
            // whose VesselModelMode is exactly "StatefulInventory" adds retained mass, net flow
            // and boundary residual, for six signals instead of three.
            foreach (var level in (circuit.CondenserLevels ?? new())
                         .Where(item => item.Enabled && string.Equals(item.MonitoringLocation, "Condenser", StringComparison.Ordinal)))
            {
                var levelObjectId = new SystemObjectId($"circuit-{circuit.Number}-condenser-level-{level.Side.ToLowerInvariant()}");
                result.Add(Result(PlantSystemSignalIds.CondenserLevel(circuit.Number, level.Side), levelObjectId, $"Circuit {circuit.Number} Condenser Level {level.Side}", SystemPointCategory.Analog, EngineeringUnits.Percent, "Canonical water-cooled condenser inventory; discharge flow raises level and downstream EXV flow lowers it.", "condenser.level"));
                result.Add(Result(PlantSystemSignalIds.CondenserMassFlowIn(circuit.Number, level.Side), levelObjectId, $"Circuit {circuit.Number} Condenser {level.Side} Mass Flow In", SystemPointCategory.Other, EngineeringUnits.KilogramsPerSecond, "Compressor discharge mass flow entering this condenser side.", "refrigerant-vessel.mass-flow-in"));
                result.Add(Result(PlantSystemSignalIds.CondenserMassFlowOut(circuit.Number, level.Side), levelObjectId, $"Circuit {circuit.Number} Condenser {level.Side} Mass Flow Out", SystemPointCategory.Other, EngineeringUnits.KilogramsPerSecond, "Capacity-weighted downstream liquid-valve mass flow.", "refrigerant-vessel.mass-flow-out"));
                if (level.VesselModelMode == "StatefulInventory")
                {
                    result.Add(Result(PlantSystemSignalIds.CondenserRetainedMass(circuit.Number, level.Side), levelObjectId, $"Circuit {circuit.Number} Condenser {level.Side} Retained Mass", SystemPointCategory.Other, EngineeringUnits.Kilogram, "Integrated liquid mass retained inside the configured vessel bounds.", "refrigerant-vessel.retained-mass"));
                    result.Add(Result(PlantSystemSignalIds.CondenserNetMassFlow(circuit.Number, level.Side), levelObjectId, $"Circuit {circuit.Number} Condenser {level.Side} Net Mass Flow", SystemPointCategory.Other, EngineeringUnits.KilogramsPerSecond, "Signed inlet-minus-outlet derivative used by the stateful inventory.", "refrigerant-vessel.net-mass-flow"));
                    result.Add(Result(PlantSystemSignalIds.CondenserBoundaryResidual(circuit.Number, level.Side), levelObjectId, $"Circuit {circuit.Number} Condenser {level.Side} Boundary Residual", SystemPointCategory.Other, EngineeringUnits.Kilogram, "Cumulative signed mass rejected by the configured inventory boundaries.", "refrigerant-vessel.boundary-residual"));
                }
            }

            // Only "FlashTank" economizers are matched, the same filter BuildObjects uses, so the
            // owner id always has an object. Each gets level and in/out flows. Three inventory
            // signals are added when the flash-tank model mode is "StatefulInventory".
            foreach (var economizer in circuit.Economizers.Where(item => item.Type == "FlashTank"))
            {
                var economizerId = new SystemObjectId($"circuit-{circuit.Number}-economizer-{economizer.Slot.ToLowerInvariant()}");
                result.Add(Result(PlantSystemSignalIds.EconomizerLevel(circuit.Number, economizer.Slot),
                    economizerId, $"Circuit {circuit.Number} FTE {economizer.Slot} Level",
                    SystemPointCategory.Analog, EngineeringUnits.Percent,
                    "Canonical flash-tank economizer liquid level.", "economizer.level"));
                result.Add(Result(PlantSystemSignalIds.EconomizerMassFlowIn(circuit.Number, economizer.Slot),
                    economizerId, $"Circuit {circuit.Number} FTE {economizer.Slot} Mass Flow In",
                    SystemPointCategory.Other, EngineeringUnits.KilogramsPerSecond,
                    "Condenser-side liquid flow entering the flash tank.", "refrigerant-vessel.mass-flow-in"));
                result.Add(Result(PlantSystemSignalIds.EconomizerMassFlowOut(circuit.Number, economizer.Slot),
                    economizerId, $"Circuit {circuit.Number} FTE {economizer.Slot} Mass Flow Out",
                    SystemPointCategory.Other, EngineeringUnits.KilogramsPerSecond,
                    "Total evaporator-feed and compressor-interstage flow leaving the flash tank.",
                    "refrigerant-vessel.mass-flow-out"));
                // A null FlashTank is replaced by a default-constructed definition, so the default
                // VesselModelMode decides whether the inventory signals appear. Configuration
                // without a flash-tank section therefore does not throw here.
                if ((economizer.FlashTank ?? new()).VesselModelMode == "StatefulInventory")
                {
                    result.Add(Result(PlantSystemSignalIds.EconomizerRetainedMass(circuit.Number, economizer.Slot), economizerId, $"Circuit {circuit.Number} FTE {economizer.Slot} Retained Mass", SystemPointCategory.Other, EngineeringUnits.Kilogram, "Integrated liquid mass retained inside the configured flash-tank bounds.", "refrigerant-vessel.retained-mass"));
                    result.Add(Result(PlantSystemSignalIds.EconomizerNetMassFlow(circuit.Number, economizer.Slot), economizerId, $"Circuit {circuit.Number} FTE {economizer.Slot} Net Mass Flow", SystemPointCategory.Other, EngineeringUnits.KilogramsPerSecond, "Signed inlet-minus-outlet derivative used by the stateful inventory.", "refrigerant-vessel.net-mass-flow"));
                    result.Add(Result(PlantSystemSignalIds.EconomizerBoundaryResidual(circuit.Number, economizer.Slot), economizerId, $"Circuit {circuit.Number} FTE {economizer.Slot} Boundary Residual", SystemPointCategory.Other, EngineeringUnits.Kilogram, "Cumulative signed mass rejected by the configured inventory boundaries.", "refrigerant-vessel.boundary-residual"));
                }
            }
        }

        // Each compressor contributes a stepper command, mass-flow and capacity results, and
        // economizer interstage values. Five staging-valve signals are added only when its staging
        // valve is enabled.
        foreach (var compressor in topology.Compressors.OrderBy(item => item.Number))
        {
            var compressorId = new SystemObjectId($"compressor-{compressor.Number}");
            // This explicit definition carries the same field values NumericCommand would produce
            // with Percent. It is a consumed floating-point command under explicit-priority
            // arbitration.
            result.Add(new SystemSignalDefinition(
                PlantSystemSignalIds.CompressorEconomizerStepperCommand(compressor.Number),
                compressorId,
                $"Compressor {compressor.Number} Economizer Stepper Command",
                SystemSignalKind.Command, SystemPointCategory.Command, SystemPointDataType.FloatingPoint,
                EngineeringUnits.Percent, SystemSignalAccess.Consume,
                SystemSignalProducerPolicy.None, SystemCommandArbitrationPolicy.ExplicitPriority,
                SystemPointQuality.Disabled,
                "Canonical command; an equipment binding selects the compressor-native stepper point.",
                "compressor.economizer.stepper-command"));
            result.Add(Result(PlantSystemSignalIds.CompressorCoolingContribution(compressor.Number), compressorId,
                $"Compressor {compressor.Number} Cooling Contribution", SystemPointCategory.Capacity,
                EngineeringUnits.Kilowatt, "Live contribution of this compressor to its assigned circuit.",
                "compressor.cooling-contribution"));
            result.Add(Result(PlantSystemSignalIds.CompressorSuctionMassFlow(compressor.Number), compressorId,
                $"Compressor {compressor.Number} Suction Mass Flow", SystemPointCategory.Other,
                EngineeringUnits.KilogramsPerSecond, "Evaporator/suction mass flow derived from base cooling contribution.",
                "compressor.suction-mass-flow"));
            result.Add(Result(PlantSystemSignalIds.CompressorInterstageMassFlow(compressor.Number), compressorId,
                $"Compressor {compressor.Number} Interstage Injection Mass Flow", SystemPointCategory.Other,
                EngineeringUnits.KilogramsPerSecond,
                "Compressor-specific FTE gas injection after analog modulation and solenoid permissive.",
                "compressor.interstage-mass-flow"));
            // Per the descriptions, discharge flow is suction flow plus interstage injection flow.
            // The circuit mass-balance residual compares discharge flow against the return paths.
            result.Add(Result(PlantSystemSignalIds.CompressorDischargeMassFlow(compressor.Number), compressorId,
                $"Compressor {compressor.Number} Discharge Mass Flow", SystemPointCategory.Other,
                EngineeringUnits.KilogramsPerSecond,
                "Suction mass flow plus interstage injection mass flow.",
                "compressor.discharge-mass-flow"));
            result.Add(Result(PlantSystemSignalIds.CompressorMainLiquidMassFlow(compressor.Number), compressorId,
                $"Compressor {compressor.Number} Main Liquid Mass Flow", SystemPointCategory.Other,
                EngineeringUnits.KilogramsPerSecond,
                "Flow through the selected direct or FTE main-liquid path.",
                "compressor.main-liquid-mass-flow"));
            // The staging signals are owned by the staging-valve object, which BuildObjects
            // creates under the identical Enabled test. The command is again a published Result
            // rather than a consumed command.
            if (compressor.StagingValve?.Enabled == true)
            {
                var valveId = new SystemObjectId($"compressor-{compressor.Number}-staging-valve");
                result.Add(Result(PlantSystemSignalIds.CompressorStagingValveCommand(compressor.Number), valveId,
                    $"Compressor {compressor.Number} Staging-valve Command", SystemPointCategory.Command,
                    EngineeringUnits.Percent,
                    "Native TT Stepper1 or VT StagingTarget command consumed by the staging model.",
                    "compressor.staging-valve.command"));
                result.Add(Result(PlantSystemSignalIds.CompressorStagingValvePosition(compressor.Number), valveId,
                    $"Compressor {compressor.Number} Staging-valve Position", SystemPointCategory.Analog,
                    EngineeringUnits.Percent,
                    "Effective staging bypass position after actuator response dynamics.",
                    "compressor.staging-valve.position"));
                result.Add(Result(PlantSystemSignalIds.CompressorPressureRatioBeforeStaging(compressor.Number), valveId,
                    $"Compressor {compressor.Number} Pressure Ratio Before Staging", SystemPointCategory.Other,
                    EngineeringUnits.Ratio,
                    "Live compressor pressure ratio before its internal staging bypass effect.",
                    "compressor.pressure-ratio-before-staging"));
                result.Add(Result(PlantSystemSignalIds.CompressorPressureRatioAfterStaging(compressor.Number), valveId,
                    $"Compressor {compressor.Number} Pressure Ratio After Staging", SystemPointCategory.Other,
                    EngineeringUnits.Ratio,
                    "Pressure ratio after the bounded compressor-internal staging bypass effect.",
                    "compressor.pressure-ratio-after-staging"));
                result.Add(Result(
                    PlantSystemSignalIds.CompressorStagingPressureRatioReduction(compressor.Number),
                    valveId,
                    $"Compressor {compressor.Number} Staging Pressure-ratio Reduction",
                    SystemPointCategory.Other, EngineeringUnits.Ratio,
                    "Bounded pressure-ratio reduction from staging position and valve capacity.",
                    "compressor.staging-valve.pressure-ratio-reduction"));
            }
            // The economizer stepper position and the four interstage values are emitted for every
            // compressor, whether or not its staging valve or any flash tank is configured.
            result.Add(Result(
                PlantSystemSignalIds.CompressorEconomizerStepperPosition(compressor.Number),
                compressorId,
                $"Compressor {compressor.Number} Economizer Stepper Position",
                SystemPointCategory.Analog, EngineeringUnits.Percent,
                "Simulated actual economizer stepper position after response dynamics.",
                "compressor.economizer.stepper-position"));
            result.Add(Result(
                PlantSystemSignalIds.CompressorEconomizerInterstagePressure(compressor.Number),
                compressorId,
                $"Compressor {compressor.Number} Economizer Interstage Pressure",
                SystemPointCategory.Pressure, EngineeringUnits.PoundsPerSquareInchGauge,
                "Calculated heat-exchanger economizer interstage pressure.",
                "compressor.economizer.interstage-pressure"));
            result.Add(Result(
                PlantSystemSignalIds.CompressorEconomizerInterstageTemperature(compressor.Number),
                compressorId,
                $"Compressor {compressor.Number} Economizer Interstage Temperature",
                SystemPointCategory.Temperature, EngineeringUnits.DegreesCelsius,
                "Calculated heat-exchanger economizer interstage temperature.",
                "compressor.economizer.interstage-temperature"));
            result.Add(Result(
                PlantSystemSignalIds.CompressorEconomizerInterstageSuperheat(compressor.Number),
                compressorId,
                $"Compressor {compressor.Number} Economizer Interstage Superheat",
                SystemPointCategory.Temperature, EngineeringUnits.KelvinDifference,
                "Process variable calculated from interstage temperature minus saturation temperature.",
                "compressor.economizer.interstage-superheat"));
            result.Add(Result(
                PlantSystemSignalIds.CompressorEconomizerSuperheatError(compressor.Number),
                compressorId,
                $"Compressor {compressor.Number} Economizer Superheat Error",
                SystemPointCategory.Temperature, EngineeringUnits.KelvinDifference,
                "Calculated interstage superheat minus the configured setpoint.",
                "compressor.economizer.superheat-error"));
        }

        // A null FanBanks list yields no fan signals. Each bank gets one consumed capacity command
        // plus five ReadWrite measurements, all owned by "fan-bank-N".
        foreach (var bank in (topology.FanBanks ?? []).OrderBy(item => item.Number))
        {
            var bankId = new SystemObjectId($"fan-bank-{bank.Number}");
            // Built explicitly with the same values NumericCommand would give for Percent. Per its
            // description, bindings may fan this single command out to several native controller
            // points.
            result.Add(new SystemSignalDefinition(
                PlantSystemSignalIds.FanBankCapacityCommand(bank.Number), bankId,
                $"{bank.DisplayName} Capacity Command", SystemSignalKind.Command,
                SystemPointCategory.Command, SystemPointDataType.FloatingPoint,
                EngineeringUnits.Percent, SystemSignalAccess.Consume,
                SystemSignalProducerPolicy.None, SystemCommandArbitrationPolicy.ExplicitPriority,
                SystemPointQuality.Disabled,
                "Canonical fan-bank demand; equipment bindings select one or more native fan controller command points.",
                "fan.capacity-command"));
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.FanBankSpeed(bank.Number), bankId,
                $"{bank.DisplayName} Speed", SystemPointCategory.Analog, SystemPointDataType.FloatingPoint,
                EngineeringUnits.Percent, "Measured or simulated aggregate fan speed.", "fan.speed"));
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.FanBankPower(bank.Number), bankId,
                $"{bank.DisplayName} Power", SystemPointCategory.Capacity, SystemPointDataType.FloatingPoint,
                EngineeringUnits.Kilowatt, "Measured or simulated aggregate electrical fan power.", "fan.power"));
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.FanBankRunProof(bank.Number), bankId,
                $"{bank.DisplayName} Run Proof", SystemPointCategory.State, SystemPointDataType.Boolean,
                EngineeringUnits.Boolean, "Aggregate running proof supplied by fan behavior or native equipment.",
                "fan.run-proof"));
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.FanBankAlarm(bank.Number), bankId,
                $"{bank.DisplayName} Alarm", SystemPointCategory.Protection, SystemPointDataType.Boolean,
                EngineeringUnits.Boolean, "Aggregate fan-bank alarm supplied by fan behavior or native equipment.",
                "fan.alarm"));
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.FanBankHeatRejection(bank.Number), bankId,
                $"{bank.DisplayName} Heat Rejection", SystemPointCategory.Capacity, SystemPointDataType.FloatingPoint,
                EngineeringUnits.Kilowatt,
                "Measured or simulated condenser heat rejected by this fan bank.", "fan.heat-rejection"));
        }

        // Only enabled towers get signals, matching the objects. The capacity command's display
        // name reads "Speed Reference" while its id and role stay capacity-command.
        foreach (var tower in (topology.CoolingTowers ?? [])
                     .Where(item => item.Enabled)
                     .OrderBy(item => item.Number))
        {
            var towerId = new SystemObjectId($"cooling-tower-{tower.Number}");
            result.Add(Command(PlantSystemSignalIds.CoolingTowerEnableCommand(tower.Number), towerId,
                $"{tower.DisplayName} Enable Command", "Canonical cooling-tower enable request.",
                "cooling-tower.enable-command"));
            result.Add(NumericCommand(PlantSystemSignalIds.CoolingTowerCapacityCommand(tower.Number), towerId,
                $"{tower.DisplayName} Speed Reference", EngineeringUnits.Percent,
                "Canonical 0-100 percent cooling-tower speed reference. Multiple tower banks may intentionally share one physical AO.",
                "cooling-tower.capacity-command"));
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.CoolingTowerSpeed(tower.Number), towerId,
                $"{tower.DisplayName} Speed", SystemPointCategory.Analog, SystemPointDataType.FloatingPoint,
                EngineeringUnits.Percent, "Measured or simulated cooling-tower fan speed.", "cooling-tower.speed"));
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.CoolingTowerRunProof(tower.Number), towerId,
                $"{tower.DisplayName} Run Proof", SystemPointCategory.State, SystemPointDataType.Boolean,
                EngineeringUnits.Boolean, "Native or simulated cooling-tower running proof.", "cooling-tower.run-proof"));
            // The alarm is a ReadWrite measurement. Like every signal here it starts Disabled, and
            // per its description it stays that way until a producer is bound.
            result.Add(EquipmentMeasurement(PlantSystemSignalIds.CoolingTowerAlarm(tower.Number), towerId,
                $"{tower.DisplayName} Alarm", SystemPointCategory.Protection, SystemPointDataType.Boolean,
                EngineeringUnits.Boolean, "Native cooling-tower controller alarm; remains Disabled when no producer is bound.",
                "cooling-tower.alarm"));
            result.Add(Result(PlantSystemSignalIds.CoolingTowerHeatRejection(tower.Number), towerId,
                $"{tower.DisplayName} Heat Rejection", SystemPointCategory.Capacity, EngineeringUnits.Kilowatt,
                "Bounded tower heat rejection after command, response, and bypass mixing.",
                "cooling-tower.heat-rejection"));
            result.Add(Result(PlantSystemSignalIds.CoolingTowerUnmetHeatRejection(tower.Number), towerId,
                $"{tower.DisplayName} Unmet Heat-rejection Demand", SystemPointCategory.Capacity,
                EngineeringUnits.Kilowatt,
                "Assigned heat-rejection demand remaining after this tower's available capacity.",
                "cooling-tower.unmet-heat-rejection"));
            result.Add(Result(PlantSystemSignalIds.CoolingTowerWetBulbTemperature(tower.Number), towerId,
                $"{tower.DisplayName} Wet-bulb Temperature", SystemPointCategory.Temperature,
                EngineeringUnits.DegreesCelsius,
                "Configured live wet-bulb value with the visible design fallback used only when the live point is unavailable.",
                "cooling-tower.wet-bulb-temperature"));
            result.Add(Result(PlantSystemSignalIds.CoolingTowerSupplyTemperature(tower.Number), towerId,
                $"{tower.DisplayName} Supply-water Temperature", SystemPointCategory.Temperature,
                EngineeringUnits.DegreesCelsius,
                "Ambient-corrected tower branch supply temperature after bounded heat rejection and actuator response.",
                "cooling-tower.supply-water-temperature"));
            // The three bypass signals are owned by the bypass object and exist only for an
            // enabled tower with an enabled bypass valve. Command zero routes full flow through
            // the tower.
            if (tower.BypassValve?.Enabled == true)
            {
                var bypassId = new SystemObjectId($"cooling-tower-{tower.Number}-bypass");
                result.Add(NumericCommand(PlantSystemSignalIds.TowerBypassCommand(tower.Number), bypassId,
                    $"{tower.DisplayName} Bypass Command", EngineeringUnits.Percent,
                    "Canonical bypass-valve request; zero routes full flow through the tower.", "tower-bypass.command"));
                result.Add(Result(PlantSystemSignalIds.TowerBypassPosition(tower.Number), bypassId,
                    $"{tower.DisplayName} Bypass Position", SystemPointCategory.Analog,
                    EngineeringUnits.Percent, "Simulated or measured bypass-valve position.", "tower-bypass.position"));
                result.Add(Result(PlantSystemSignalIds.TowerFlowFraction(tower.Number), bypassId,
                    $"{tower.DisplayName} Tower Flow Fraction", SystemPointCategory.Analog,
                    EngineeringUnits.Percent,
                    "Fraction of total condenser-water flow routed through the tower; total loop flow is unchanged.",
                    "tower-bypass.tower-flow-fraction"));
            }
        }

        // Unlike other roles, these logical roles embed the confirmation Id. A confirmation with
        // Id "P1" gets role "external-aggregate.P1.energize-command". The ordinal Id ordering
        // matches BuildObjects.
        foreach (var confirmation in (topology.AggregateConfirmations ?? [])
                     .OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            var confirmationId = PlantSystemSignalIds.AggregateConfirmationObject(confirmation.Id);
            result.Add(Command(PlantSystemSignalIds.AggregateEnergizeCommand(confirmation.Id), confirmationId,
                $"{confirmation.DisplayName} Energize Command",
                "Canonical external command. A protocol coil can write this signal without consuming an IO Module DO.",
                "external-aggregate." + confirmation.Id + ".energize-command"));
            result.Add(BooleanResult(PlantSystemSignalIds.AggregateEnergizedConfirmation(confirmation.Id),
                confirmationId, $"{confirmation.DisplayName} Energized Confirmation",
                "Canonical delayed energized confirmation for protocol publication or equipment binding.",
                "external-aggregate." + confirmation.Id + ".energized-confirmation"));
            // The separate speed command is emitted only for confirmations with a
            // CompressorCooling section. The energize command and the energized confirmation are
            // emitted for every confirmation.
            if (confirmation.CompressorCooling is not null)
            {
                result.Add(NumericCommand(PlantSystemSignalIds.AggregateSpeedCommand(confirmation.Id), confirmationId,
                    $"{confirmation.DisplayName} Speed Command", EngineeringUnits.Percent,
                    "Independent pump speed reference, 0–100%; assign a protocol analog output or equipment binding.",
                    "external-aggregate." + confirmation.Id + ".speed-command"));
            }
        }

        return result.AsReadOnly();
    }

    /// <summary>
    /// Maps legacy point ids onto canonical signals. ToSystem lets the point supply the signal, and
    /// FromSystem publishes the signal to the point. Aliases are added only where the topology
    /// configures the legacy point or feature. Entries with blank point ids, and entries whose
    /// construction raises ArgumentException, are skipped rather than failing the build.
    /// </summary>
    public static IReadOnlyList<SystemSignalCompatibilityAlias> BuildCompatibilityAliases(ProjectPlantTopologyDefinition topology)
    {
        var result = new List<SystemSignalCompatibilityAlias>();
        // These two fixed legacy points are aliased only when a circuit numbered 1 exists.
        // Entering temperature flows into the circuit, while leaving temperature flows out to the
        // point.
        if (topology.Circuits.Any(item => item.Number == 1))
        {
            result.Add(new SystemSignalCompatibilityAlias(new("water-loop-io/points/EnteringWaterTemperature"),
                PlantSystemSignalIds.CircuitEnteringWaterTemperature(1), SystemSignalAliasDirection.ToSystem,
                "Legacy TI-1 equipment point may supply the Circuit 1 canonical input during migration."));
            result.Add(new SystemSignalCompatibilityAlias(new("water-loop-io/points/LeavingWaterTemperature"),
                PlantSystemSignalIds.CircuitLeavingWaterTemperature(1), SystemSignalAliasDirection.FromSystem,
                "Circuit 1 canonical result may continue to publish to legacy TI-2 during migration."));
        }

        // Captures result from the enclosing method. A null, empty or whitespace point id adds
        // nothing. An ArgumentException raised while building the point id or the alias is
        // swallowed, so one malformed legacy id drops only its own alias.
        void AddAlias(string? pointId, SystemSignalId signalId, SystemSignalAliasDirection direction, string description)
        {
            if (string.IsNullOrWhiteSpace(pointId))
            {
                return;
            }

            try
            {
                result.Add(new SystemSignalCompatibilityAlias(new SystemPointId(pointId), signalId,
                    direction, description));
            }
            catch (ArgumentException)
            {
                // A partial legacy project never prevents canonical startup.
            }
        }

        // Iterates the same active water systems as the other builders, so the synthesized
        // evaporator system can also receive aliases from the topology's top-level
        // WaterConfirmation.
        foreach (var system in ActiveWaterSystems(topology))
        {
            // A missing confirmation is replaced by a default-constructed one, so the Mode and
            // flag checks below run against default values instead of throwing.
            var confirmation = system.Confirmation ?? new ProjectWaterConfirmationDefinition();
            var name = system.Id;
            // Only a system whose Id is exactly "Condenser" gets temperature aliases. These are
            // added before the Disabled check, so they exist even when water confirmation is
            // disabled.
            if (string.Equals(name, "Condenser", StringComparison.Ordinal))
            {
                // Any enabled cooling tower flips both temperature aliases to FromSystem, meaning
                // the model publishes to the points. With no enabled tower, the configured points
                // feed the canonical temperatures instead.
                var towerDriven = (topology.CoolingTowers ?? []).Any(item => item.Enabled);
                AddAlias(system.EnteringTemperaturePointId, PlantSystemSignalIds.WaterEnteringTemperature(name),
                    towerDriven ? SystemSignalAliasDirection.FromSystem : SystemSignalAliasDirection.ToSystem,
                    towerDriven
                        ? "The ambient-corrected tower model publishes canonical condenser entering-water temperature to the configured point."
                        : "The configured condenser entering-water point supplies the canonical water-system temperature.");
                AddAlias(system.LeavingTemperaturePointId, PlantSystemSignalIds.WaterLeavingTemperature(name),
                    towerDriven ? SystemSignalAliasDirection.FromSystem : SystemSignalAliasDirection.ToSystem,
                    towerDriven
                        ? "The condenser-water heat balance publishes canonical leaving-water temperature to the configured point."
                        : "The configured condenser leaving-water point supplies the canonical water-system temperature until the heat-rejection model is activated.");
            }

            // A Disabled confirmation skips every enable, pump, flow and proof alias for this
            // system. The condenser temperature aliases above are unaffected.
            if (confirmation.Mode == "Disabled") continue;
            // The legacy enable alias is added only when enable requests are used and the system's
            // enable input is not the module-enable signal's value. A system driven through the
            // module endpoint therefore gets no second source for its enable request.
            if (confirmation.UseEnableRequest &&
                ModuleEnableTcpEndpoint.WaterEnableInput(topology, system) != ModuleEnableTcpEndpoint.Signal.Value)
            {
                AddAlias(confirmation.EnableRequestPointId, PlantSystemSignalIds.WaterEnableRequest(name),
                    SystemSignalAliasDirection.ToSystem,
                    "The configured legacy enable input may supply the canonical water-system command during migration.");
            }
            if (confirmation.UsePumpEnable)
            {
                AddAlias(confirmation.PumpEnablePointId, PlantSystemSignalIds.WaterPumpEnableRequest(name),
                    SystemSignalAliasDirection.ToSystem,
                    "The configured legacy pump input may supply the canonical pump command during migration.");
            }
            // The analog-flow and digital-proof aliases depend on the confirmation mode, as
            // decided by PlantWaterConfirmationModes. The ready-output alias depends only on
            // WriteReadyOutput.
            if (PlantWaterConfirmationModes.HasAnalogFlow(confirmation.Mode))
            {
                AddAlias(confirmation.AnalogFlowOutputPointId, PlantSystemSignalIds.WaterFlowPercent(name),
                    SystemSignalAliasDirection.FromSystem,
                    "Canonical water flow may continue to publish to the configured legacy analog output.");
            }
            if (PlantWaterConfirmationModes.HasDigitalProof(confirmation.Mode))
            {
                AddAlias(confirmation.DigitalProofOutputPointId, PlantSystemSignalIds.WaterProven(name),
                    SystemSignalAliasDirection.FromSystem,
                    "Canonical water proof may continue to publish to the configured legacy digital output.");
            }
            // Both the digital-proof output and the ready output alias WaterProven. With both
            // configured, one canonical signal publishes to two legacy points.
            if (confirmation.WriteReadyOutput)
            {
                AddAlias(confirmation.ReadyOutputPointId, PlantSystemSignalIds.WaterProven(name),
                    SystemSignalAliasDirection.FromSystem,
                    "Canonical water proof may continue to publish to the configured legacy ready output.");
            }
        }

        return result.AsReadOnly();
    }

    /// <summary>
    /// Returns the configured water systems when the list is non-null and non-empty. Otherwise it
    /// returns a one-element array holding a synthesized "Evaporator" system. That system's
    /// confirmation comes from the topology's top-level WaterConfirmation, or a default one. Each
    /// call builds a new synthesized instance, and all three builders see the same Id.
    /// </summary>
    private static IReadOnlyList<ProjectWaterSystemDefinition> ActiveWaterSystems(ProjectPlantTopologyDefinition topology) =>
        topology.WaterSystems is { Count: > 0 } systems
            ? topology.WaterSystems
            : new[]
            {
                new ProjectWaterSystemDefinition
                {
                    // This Id feeds ObjectToken, the signal id helpers and the display names. It
                    // does not match "Condenser", so the fallback system never receives condenser
                    // temperature aliases.
                    Id = "Evaporator",
                    DisplayName = "Evaporator Water System",
                    Confirmation = topology.WaterConfirmation ?? new ProjectWaterConfirmationDefinition()
                }
            };

    /// <summary>
    /// Builds a boolean command that the model consumes under explicit-priority arbitration with no
    /// producer policy. It starts Disabled. Use NumericCommand for floating-point commands.
    /// </summary>
    private static SystemSignalDefinition Command(SystemSignalId id,
                                                  SystemObjectId owner,
                                                  string displayName,
                                                  string description,
                                                  string logicalRole) =>
        new(id,
            owner,
            displayName,
            SystemSignalKind.Command,
            SystemPointCategory.Command,
            SystemPointDataType.Boolean,
            EngineeringUnits.Boolean,
            SystemSignalAccess.Consume,
            SystemSignalProducerPolicy.None,
            SystemCommandArbitrationPolicy.ExplicitPriority,
            SystemPointQuality.Disabled,
            description,
            logicalRole);

    /// <summary>
    /// Adds the vessel signals for one evaporator side. The vessel id follows the BuildObjects
    /// pattern with the side lowercased. Level and in/out flows are always added, and three
    /// inventory signals only for "StatefulInventory": three or six in total.
    /// </summary>
    private static void AddEvaporatorVesselSignals(ICollection<SystemSignalDefinition> result,
                                                   int circuitNumber,
                                                   string side,
                                                   string modelMode)
    {
        var vesselId = new SystemObjectId($"circuit-{circuitNumber}-evaporator-level-{side.ToLowerInvariant()}");
        result.Add(Result(PlantSystemSignalIds.EvaporatorLevel(circuitNumber, side), vesselId,
            $"Circuit {circuitNumber} Evaporator Level {side}", SystemPointCategory.Analog,
            EngineeringUnits.Percent, "Canonical evaporator liquid inventory level.", "evaporator.level"));
        result.Add(Result(PlantSystemSignalIds.EvaporatorMassFlowIn(circuitNumber, side), vesselId,
            $"Circuit {circuitNumber} Evaporator {side} Mass Flow In", SystemPointCategory.Other,
            EngineeringUnits.KilogramsPerSecond, "Capacity-weighted liquid feed entering the evaporator.",
            "refrigerant-vessel.mass-flow-in"));
        result.Add(Result(PlantSystemSignalIds.EvaporatorMassFlowOut(circuitNumber, side), vesselId,
            $"Circuit {circuitNumber} Evaporator {side} Mass Flow Out", SystemPointCategory.Other,
            EngineeringUnits.KilogramsPerSecond, "Compressor suction mass flow leaving the evaporator inventory.",
            "refrigerant-vessel.mass-flow-out"));
        // The mode comparison is exact and ordinal. Any other value, including a different casing,
        // leaves the side with only its three base signals.
        if (modelMode != "StatefulInventory") return;
        result.Add(Result(PlantSystemSignalIds.EvaporatorRetainedMass(circuitNumber, side), vesselId,
            $"Circuit {circuitNumber} Evaporator {side} Retained Mass", SystemPointCategory.Other,
            EngineeringUnits.Kilogram, "Integrated liquid mass retained inside the configured evaporator bounds.",
            "refrigerant-vessel.retained-mass"));
        result.Add(Result(PlantSystemSignalIds.EvaporatorNetMassFlow(circuitNumber, side), vesselId,
            $"Circuit {circuitNumber} Evaporator {side} Net Mass Flow", SystemPointCategory.Other,
            EngineeringUnits.KilogramsPerSecond,
            "Signed liquid-feed-minus-suction derivative used by the stateful inventory.",
            "refrigerant-vessel.net-mass-flow"));
        result.Add(Result(PlantSystemSignalIds.EvaporatorBoundaryResidual(circuitNumber, side), vesselId,
            $"Circuit {circuitNumber} Evaporator {side} Boundary Residual", SystemPointCategory.Other,
            EngineeringUnits.Kilogram, "Cumulative signed mass rejected by the configured inventory boundaries.",
            "refrigerant-vessel.boundary-residual"));
    }

    /// <summary>
    /// Builds a published boolean result in the State category with a single active producer.
    /// Arbitration does not apply.
    /// </summary>
    private static SystemSignalDefinition BooleanResult(SystemSignalId id,
                                                        SystemObjectId owner,
                                                        string displayName,
                                                        string description,
                                                        string logicalRole) =>
        new(id,
            owner,
            displayName,
            SystemSignalKind.CalculatedResult,
            SystemPointCategory.State,
            SystemPointDataType.Boolean,
            EngineeringUnits.Boolean,
            SystemSignalAccess.Publish,
            SystemSignalProducerPolicy.SingleActiveProducer,
            SystemCommandArbitrationPolicy.NotApplicable,
            SystemPointQuality.Disabled,
            description,
            logicalRole);

    /// <summary>
    /// Builds a consumed floating-point command in the given unit with explicit-priority
    /// arbitration. It is the numeric counterpart of Command.
    /// </summary>
    private static SystemSignalDefinition NumericCommand(SystemSignalId id,
                                                         SystemObjectId owner,
                                                         string displayName,
                                                         EngineeringUnitDefinition unit,
                                                         string description,
                                                         string logicalRole) =>
        new(id,
            owner,
            displayName,
            SystemSignalKind.Command,
            SystemPointCategory.Command,
            SystemPointDataType.FloatingPoint,
            unit,
            SystemSignalAccess.Consume,
            SystemSignalProducerPolicy.None,
            SystemCommandArbitrationPolicy.ExplicitPriority,
            SystemPointQuality.Disabled,
            description,
            logicalRole);

    /// <summary>
    /// Builds a published floating-point calculated result with a single active producer. The
    /// category and unit vary, but the data type is always FloatingPoint, so boolean results must
    /// go through BooleanResult.
    /// </summary>
    private static SystemSignalDefinition Result(SystemSignalId id,
                                                 SystemObjectId owner,
                                                 string displayName,
                                                 SystemPointCategory category,
                                                 EngineeringUnitDefinition unit,
                                                 string description,
                                                 string logicalRole) =>
        new(id,
            owner,
            displayName,
            SystemSignalKind.CalculatedResult,
            category,
            SystemPointDataType.FloatingPoint,
            unit,
            SystemSignalAccess.Publish,
            SystemSignalProducerPolicy.SingleActiveProducer,
            SystemCommandArbitrationPolicy.NotApplicable,
            SystemPointQuality.Disabled,
            description,
            logicalRole);

    /// <summary>
    /// Builds a measurement with the given data type. ReadWrite access and the
    /// single-active-producer policy let either the model or a bound equipment point supply the
    /// value.
    /// </summary>
    private static SystemSignalDefinition EquipmentMeasurement(SystemSignalId id,
                                                               SystemObjectId owner,
                                                               string displayName,
                                                               SystemPointCategory category,
                                                               SystemPointDataType dataType,
                                                               EngineeringUnitDefinition unit,
                                                               string description,
                                                               string logicalRole) =>
        new(id,
            owner,
            displayName,
            SystemSignalKind.Measurement,
            category,
            dataType,
            unit,
            SystemSignalAccess.ReadWrite,
            SystemSignalProducerPolicy.SingleActiveProducer,
            SystemCommandArbitrationPolicy.NotApplicable,
            SystemPointQuality.Disabled,
            description,
            logicalRole);

    /// <summary>
    /// The sender is ignored and the event's topology is passed to Synchronize. The whole catalog
    /// is rebuilt synchronously within the event invocation.
    /// </summary>
    private void OnTopologyChanged(object? sender, ProjectPlantTopologyDefinition topology) => Synchronize(topology);
}
