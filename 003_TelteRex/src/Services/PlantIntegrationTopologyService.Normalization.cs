/*
 * Rebuilds a plant topology definition into the 1.13 shape. Circuits are rebuilt one per number up
 * to a clamped count, and compressors are normalized against the source circuits. Later passes
 * then edit the new circuits to move direct condenser-to-evaporator EXVs and enabled flash-tank
 * inlet EXVs into a condenser-level side's downstream valve group, and to retire flash-tank
 * solenoids that a compressor's interstage connection already commands. Fan banks, cooling towers,
 * water systems and the other lists are cleaned and copied. I/O role bindings are built last,
 * after the source overrides minus the retired roles have been applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationTopologyService
{
    /// <summary>
    /// Pass order matters: the compressor pass reads the raw source circuits, the migration passes
    /// edit the normalized circuits and compressors, and role bindings are built only once the
    /// result is complete.
    /// </summary>
    private static ProjectPlantTopologyDefinition Normalize(ProjectPlantTopologyDefinition source)
    {
        var condenserType = source.CondenserType;
        // Counts outside 1 to 8 are pinned, so 0 yields one circuit and 12 yields eight.
        var circuitCount = Math.Clamp(source.CircuitCount, 1, 8);
        // Source circuits numbered outside 1 to 8 are ignored, and if two share a number the first
        // in list order wins. Circuits above circuitCount stay in the dictionary, so the
        // compressor pass can still find them.
        var existingCircuits = source.Circuits
            .Where(item => item.Number is >= 1 and <= 8)
            .GroupBy(item => item.Number)
            .ToDictionary(group => group.Key, group => group.First());

        var circuits = new List<ProjectRefrigerantCircuitDefinition>(circuitCount);
        // Circuit numbers always run densely from 1 to circuitCount. A number with no source
        // circuit passes null to each Normalize helper and is named "Circuit n".
        for (var number = 1; number <= circuitCount; number++)
        {
            existingCircuits.TryGetValue(number, out var existingCircuit);
            // Only economizers in an installed slot are kept, the first per slot by ordinal match.
            // With no source circuit the lookup is empty.
            var existingEconomizers = existingCircuit?.Economizers
                .Where(item => PlantEconomizerSlots.Installed.Contains(item.Slot, StringComparer.Ordinal))
                .GroupBy(item => item.Slot, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal)
                ?? new Dictionary<string, ProjectEconomizerDefinition>();

            // Economizers always come out one per installed slot, in
            // PlantEconomizerSlots.Installed order, and GetValueOrDefault passes null for a slot
            // the source lacks.
            circuits.Add(new ProjectRefrigerantCircuitDefinition
            {
                Number = number,
                DisplayName = string.IsNullOrWhiteSpace(existingCircuit?.DisplayName)
                    ? $"Circuit {number}"
                    : existingCircuit.DisplayName,
                Evaporator = NormalizeEvaporator(existingCircuit?.Evaporator),
                CondenserLevels = NormalizeCondenserLevels(existingCircuit?.CondenserLevels, number),
                Economizers = PlantEconomizerSlots.Installed
                    .Select(slot => NormalizeEconomizer(
                        existingEconomizers.GetValueOrDefault(slot),
                        slot,
                        number))
                    .ToList(),
                PressureRatioRelief = NormalizePressureRatioRelief(existingCircuit?.PressureRatioRelief, number)
            });
        }

        // Compressors are only sorted. Their numbers and circuit numbers are kept as given, not
        // renumbered or clamped to circuitCount.
        var compressors = source.Compressors
            .OrderBy(item => item.Number)
            .Select(item =>
            {
                // The lookup uses the raw source circuits, so the heat-exchanger economizer is
                // read as stored in the input, before circuit normalization.
                var circuit = existingCircuits.GetValueOrDefault(item.CircuitNumber);
                // Only an economizer in the compressor's own slot with Type exactly
                // "HeatExchanger" is passed along with the compressor's own setting to decide the
                // integrated heat exchanger.
                var heatExchangerEconomizer = circuit?.Economizers
                    .FirstOrDefault(candidate =>
                        candidate.Slot == item.EconomizerSlot &&
                        candidate.Type == "HeatExchanger");
                var integratedHeatExchanger = NormalizeCompressorHeatExchanger(
                    item.HeatExchangerEconomizer,
                    heatExchangerEconomizer);
                // When an integrated heat exchanger exists, the slot is dropped to "None".
                // Otherwise the slot survives only if it names an installed slot.
                var legacyEconomizerSlot = integratedHeatExchanger == null &&
                    PlantEconomizerSlots.Installed.Contains(item.EconomizerSlot, StringComparer.Ordinal)
                        ? item.EconomizerSlot
                        : "None";
                // Unknown main liquid path values fall back to "NotUsed".
                var mainLiquidPath = PlantMainLiquidPathTypes.All.Contains(item.MainLiquidPath, StringComparer.Ordinal)
                    ? item.MainLiquidPath
                    : "NotUsed";
                // For a water-cooled plant whose schema reads as older than 1.13, a missing path
                // is derived from the slot. For example, slot "B" with "NotUsed" becomes
                // PlantMainLiquidPathTypes.ForSlot("B"), while slot "None" leaves "NotUsed".
                if (condenserType == PlantCondenserType.WaterCooled &&
                    mainLiquidPath == "NotUsed" &&
                    IsSchemaOlderThan(source.SchemaVersion, 1, 13))
                {
                    if (legacyEconomizerSlot is "A" or "B")
                        mainLiquidPath = PlantMainLiquidPathTypes.ForSlot(legacyEconomizerSlot);
                }
                // The final flag is true for any schema string other than exactly "1.13",
                // including null or a later version. This differs from the older-than test above.
                var interstageConnection = NormalizeInterstageConnection(
                    item.InterstageConnection,
                    item.Number,
                    item.Model,
                    item.StableDeviceId,
                    !string.Equals(
                        source.SchemaVersion,
                        "1.13",
                        StringComparison.Ordinal));
                // The stored slot prefers the one named by the interstage source. Only when that
                // is "None" is the slot implied by the main liquid path used; for example,
                // interstage "None" with a slot-A path gives "A".
                var legacyInterstageSlot = PlantInterstageSourceTypes.Slot(interstageConnection.Source);
                var injectionLegacySlot = legacyInterstageSlot != "None"
                    ? legacyInterstageSlot
                    : PlantMainLiquidPathTypes.Slot(mainLiquidPath);
                // Blank device ids and behavior modes get defaults, so compressor 3 with no id
                // becomes "compressor-3".
                return new ProjectPlantCompressorDefinition
                {
                    Number = item.Number,
                    StableDeviceId = string.IsNullOrWhiteSpace(item.StableDeviceId)
                        ? $"compressor-{item.Number}"
                        : item.StableDeviceId,
                    Model = item.Model,
                    Refrigerant = item.Refrigerant,
                    BehaviorMode = string.IsNullOrWhiteSpace(item.BehaviorMode)
                        ? "SelectedModel"
                        : item.BehaviorMode,
                    CircuitNumber = item.CircuitNumber,
                    EconomizerSlot = integratedHeatExchanger != null
                        ? "None"
                        : injectionLegacySlot,
                    MainLiquidPath = mainLiquidPath,
                    DirectLiquidValveGroup = NormalizeValveGroup(
                        item.DirectLiquidValveGroup,
                        $"compressor-{item.Number}-direct-liquid",
                        $"C{item.Number} Direct TT Condenser-to-Evaporator EXV",
                        null),
                    MainLiquidDesignMassFlowKgPerSecond = item.MainLiquidDesignMassFlowKgPerSecond,
                    InterstageConnection = interstageConnection,
                    StagingValve = NormalizeStagingValve(item.StagingValve),
                    InjectionResponse = (item.InjectionResponse ?? new CompressorInjectionResponseSettings()).Copy(),
                    HeatExchangerEconomizer = integratedHeatExchanger
                };
            })
            .ToList();

        // A compressor still on the direct condenser-to-evaporator path has its enabled EXVs moved
        // into side A of its circuit's condenser levels. This pass edits the normalized circuits
        // and compressors, so it must run after both are built.
        foreach (var compressor in compressors.Where(item =>
                     item.MainLiquidPath == "DirectCondenserToEvaporator"))
        {
            var valves = EnabledValves(compressor.DirectLiquidValveGroup).ToArray();
            // If there are no enabled valves, no normalized circuit or no side A, the compressor
            // keeps its direct path untouched.
            if (valves.Length == 0)
                continue;
            var circuit = circuits.FirstOrDefault(item => item.Number == compressor.CircuitNumber);
            var sideA = circuit?.CondenserLevels.FirstOrDefault(item => item.Side == "A");
            if (sideA is null)
                continue;
            // Side A is padded with disabled placeholders to at least three entries. The padding
            // stays even if the move is abandoned below.
            while (sideA.DownstreamValveGroup.Valves.Count < 3)
            {
                var number = sideA.DownstreamValveGroup.Valves.Count + 1;
                sideA.DownstreamValveGroup.Valves.Add(new ProjectPhysicalExvDefinition
                {
                    Id = $"valve-{number}",
                    DisplayName = $"EXV {number}",
                    Enabled = false,
                    CapacityWeight = 1.0,
                    ResponseSeconds = 5.0,
                    MaximumPositionPercent = 100.0
                });
            }
            // Moved valves may land only on disabled entries. For example, with side A holding one
            // enabled valve and a compressor holding two, padding adds valves 2 and 3, the free
            // indices are [1, 2], and both fit. With three compressor valves, the move is skipped.
            var freeIndices = sideA.DownstreamValveGroup.Valves
                .Select((valve, index) => (valve, index))
                .Where(item => !item.valve.Enabled)
                .Select(item => item.index)
                .ToArray();
            if (freeIndices.Length < valves.Length)
                continue;
            // Valves fill the free slots in order, overwriting the placeholders.
            for (var valveIndex = 0; valveIndex < valves.Length; valveIndex++)
                sideA.DownstreamValveGroup.Valves[freeIndices[valveIndex]] = valves[valveIndex];
            sideA.Enabled = true;
            sideA.MonitoringLocation = "Condenser";
            // Side A's design flow becomes the larger of its own and the compressor's, so it can
            // be raised but is never lowered.
            sideA.DesignMassFlowKgPerSecond = Math.Max(
                sideA.DesignMassFlowKgPerSecond,
                compressor.MainLiquidDesignMassFlowKgPerSecond);
            // The compressor leaves the direct path, and its valve group is rebuilt from null
            // under a legacy name so the moved valves are not listed twice.
            compressor.MainLiquidPath = "NotUsed";
            compressor.DirectLiquidValveGroup = NormalizeValveGroup(
                null,
                $"compressor-{compressor.Number}-direct-liquid",
                $"C{compressor.Number} Legacy Direct Liquid EXVs",
                null);
        }

        // Enabled flash-tank inlet EXVs move to the downstream group of the condenser-level side
        // named by the economizer slot. Slots other than A or B use side A.
        foreach (var circuit in circuits)
        foreach (var economizer in circuit.Economizers.Where(item =>
                     item.Type == "FlashTank"))
        {
            var inletValveGroup = economizer.FlashTank.InletValveGroup;
            var inletValves = EnabledValves(inletValveGroup).ToArray();
            if (inletValves.Length == 0)
                continue;
            var preferredSide = economizer.Slot is "A" or "B"
                ? economizer.Slot
                : "A";
            var sideSettings = circuit.CondenserLevels.FirstOrDefault(item => item.Side == preferredSide)
                ?? circuit.CondenserLevels.First(item => item.Side == "A");
            // Placeholders added here set only Id, DisplayName and Enabled. The direct-liquid pass
            // also sets capacity, response and maximum position.
            while (sideSettings.DownstreamValveGroup.Valves.Count < 3)
            {
                var number = sideSettings.DownstreamValveGroup.Valves.Count + 1;
                sideSettings.DownstreamValveGroup.Valves.Add(new ProjectPhysicalExvDefinition
                {
                    Id = $"valve-{number}",
                    DisplayName = $"EXV {number}",
                    Enabled = false
                });
            }

            var destination = PlantLiquidLineRouteDestinations.ForFlashTankSlot(economizer.Slot);
            var displaced = new List<ProjectPhysicalExvDefinition>();
            foreach (var inletValve in inletValves)
            {
                // An inlet valve whose non-blank CommandPointId matches an enabled downstream
                // valve is merged into it: only the route destination is set on that existing
                // valve, and the inlet valve is not added. Otherwise the inlet valve takes the
                // first disabled slot.
                var preferredReplacement = sideSettings.DownstreamValveGroup.Valves.FirstOrDefault(item =>
                    item.Enabled &&
                    !string.IsNullOrWhiteSpace(inletValve.CommandPointId) &&
                    string.Equals(
                        item.CommandPointId,
                        inletValve.CommandPointId,
                        StringComparison.Ordinal));
                var replacement = preferredReplacement ??
                    sideSettings.DownstreamValveGroup.Valves.FirstOrDefault(item => !item.Enabled);
                // With no match and no free slot, the valve is kept as displaced and stays on the
                // inlet group.
                if (replacement is null)
                {
                    displaced.Add(inletValve);
                    continue;
                }
                // A disabled slot is overwritten by the inlet valve itself, so the route
                // destination below lands on the moved valve.
                if (!replacement.Enabled)
                {
                    var index = sideSettings.DownstreamValveGroup.Valves.IndexOf(replacement);
                    sideSettings.DownstreamValveGroup.Valves[index] = inletValve;
                    replacement = inletValve;
                }
                replacement.RouteDestination = destination;
                sideSettings.Enabled = true;
                sideSettings.MonitoringLocation = "Condenser";
            }
            // The inlet group keeps only displaced valves, so disabled inlet valves are dropped.
            // The group is renamed even if it ends up empty; for example, circuit 2 slot "A" gives
            // "fte-2a-legacy-inlet".
            inletValveGroup.Valves = displaced;
            inletValveGroup.Id = $"fte-{circuit.Number}{economizer.Slot.ToLowerInvariant()}-legacy-inlet";
            inletValveGroup.DisplayName = "Legacy condenser-to-FTE EXVs awaiting circuit-side migration";
        }

        // Role ids of retired solenoids are collected so their source I/O bindings can be filtered
        // out at the end.
        var retiredLegacyFteSolenoidRoles = new HashSet<string>(StringComparer.Ordinal);
        // Skipped when the source already reads exactly "1.13".
        if (!string.Equals(source.SchemaVersion, "1.13", StringComparison.Ordinal))
        {
            foreach (var circuit in circuits)
            foreach (var economizer in circuit.Economizers.Where(item =>
                         item.Type == "FlashTank" && item.HasSolenoidValve))
            {
                var legacyPointId = economizer.FlashTank.SolenoidCommandPointId;
                // A solenoid counts as moved when a compressor on the same circuit has an
                // interstage source in the same slot, its own solenoid, and the same command point
                // id, compared ordinally.
                var movedToInjection = compressors.Any(compressor =>
                    compressor.CircuitNumber == circuit.Number &&
                    string.Equals(
                        PlantInterstageSourceTypes.Slot(compressor.InterstageConnection.Source),
                        economizer.Slot,
                        StringComparison.Ordinal) &&
                    compressor.InterstageConnection.HasSolenoidValve &&
                    string.Equals(
                        compressor.InterstageConnection.SolenoidCommandPointId,
                        legacyPointId,
                        StringComparison.Ordinal));
                if (!movedToInjection)
                    continue;
                // The flash tank's solenoid is cleared, so that command point stays only on the
                // compressor's interstage connection.
                economizer.HasSolenoidValve = false;
                economizer.FlashTank.SolenoidCommandPointId = string.Empty;
                retiredLegacyFteSolenoidRoles.Add(PlantIoRoles.Economizer(
                    circuit.Number,
                    economizer.Slot,
                    "SolenoidCommand"));
            }
        }

        // Every flash-tank economizer in the result publishes its level output, whether it was
        // migrated or not.
        foreach (var circuit in circuits)
        foreach (var economizer in circuit.Economizers.Where(item => item.Type == "FlashTank"))
            economizer.FlashTank.PublishLevelOutput = true;

        var waterSystems = NormalizeWaterSystems(source, condenserType);
        // Single requires exactly one water system with id "Evaporator". Its confirmation is
        // cloned into WaterConfirmation below.
        var evaporatorWater = waterSystems.Single(item => string.Equals(
            item.Id,
            "Evaporator",
            StringComparison.Ordinal));

        // The result is always stamped "1.13", so normalizing it again meets the exactly-1.13
        // checks above. Fan banks drop nulls, clamp the circuit to 1..circuitCount and the fan
        // count to 1..32, and replace a non-finite or negative response with 5 s and power with 0.
        // A blank speed reference is derived from the bank number clamped to 1..8. Power profiles
        // become shallow record copies via with {}.
        var normalized = new ProjectPlantTopologyDefinition
        {
            SchemaVersion = "1.13",
            DesignCoolingCapacityKw = source.DesignCoolingCapacityKw,
            ProtocolEnable = source.ProtocolEnable,
            StandaloneCondenserSupplyCelsius = source.StandaloneCondenserSupplyCelsius,
            CondenserType = condenserType,
            CircuitCount = circuitCount,
            Compressors = compressors,
            Circuits = circuits,
            FanBanks = (source.FanBanks ?? new List<ProjectFanBankDefinition>())
                .Where(item => item is not null)
                .OrderBy(item => item.Number)
                .Select(item => new ProjectFanBankDefinition
                {
                    Number = item.Number,
                    DisplayName = string.IsNullOrWhiteSpace(item.DisplayName)
                        ? $"Condenser Fan Bank {item.Number}"
                        : item.DisplayName.Trim(),
                    CircuitNumber = Math.Clamp(item.CircuitNumber, 1, circuitCount),
                    FanCount = Math.Clamp(item.FanCount, 1, 32),
                    SpeedReferencePointId = string.IsNullOrWhiteSpace(item.SpeedReferencePointId)
                        ? $"water-loop-io/points/AnalogOutput{Math.Clamp(item.Number, 1, 8)}"
                        : item.SpeedReferencePointId.Trim(),
                    ResponseSeconds = double.IsFinite(item.ResponseSeconds) && item.ResponseSeconds >= 0 ? item.ResponseSeconds : 5.0,
                    RatedBankPowerKw = double.IsFinite(item.RatedBankPowerKw) && item.RatedBankPowerKw >= 0 ? item.RatedBankPowerKw : 0.0,
                    EquipmentDeviceIds = (item.EquipmentDeviceIds ?? new List<string>())
                        .Select(id => id?.Trim() ?? string.Empty)
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.Ordinal)
                        .ToList()
                })
                .ToList(),
            CoolingTowers = (source.CoolingTowers ?? new List<ProjectCoolingTowerDefinition>())
                .Where(item => item is not null)
                .OrderBy(item => item.Number)
                .Select(item => NormalizeCoolingTower(item, circuitCount))
                .ToList(),
            WaterConfirmation = Clone(evaporatorWater.Confirmation),
            WaterSystems = waterSystems,
            AlarmOutput = null,
            AggregateConfirmations = (source.AggregateConfirmations ?? new List<ProjectAggregateConfirmationDefinition>())
                .Where(item => item is not null)
                .Select(NormalizeAggregateConfirmation)
                .ToList(),
            PowerProfiles = (source.PowerProfiles ?? [])
                .Select(p => p with { })
                .ToList(),
            ProtocolAdapters = (source.ProtocolAdapters ?? [])
                .Where(item => item is not null)
                .Select(NormalizeProtocolAdapter)
                .ToList(),
        };
        // Source bindings, minus the retired roles, are applied to the finished topology first.
        // BuildIoRoleBindings then reads that topology, so its output reflects the overrides.
        ApplyNamedRoleOverrides(
            normalized,
            (source.IoRoleBindings ?? [])
                .Where(item => !retiredLegacyFteSolenoidRoles.Contains(item.RoleId)));
        normalized.IoRoleBindings = BuildIoRoleBindings(normalized).ToList();
        return normalized;
    }
}
