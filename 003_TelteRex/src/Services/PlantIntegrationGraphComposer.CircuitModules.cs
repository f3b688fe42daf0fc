/*
 * Builds graph nodes and links for each refrigeration circuit. They derive the circuit's cooling
 * capacity and refrigerant mass flow from its assigned compressors, then attach evaporator,
 * flash-tank economizer, condenser-level and heat-exchanger economizer sub-models. The condenser
 * type picks between two mass-flow paths. Water-cooled plants sum the per-compressor discharge
 * flows built by AddCompressorRefrigerantPath; other plants turn summed capacity into mass flow
 * using a specific refrigeration effect. Flash-tank economizers are built before condenser levels
 * because condenser levels read the per-side flows the economizers produce. One counter, carried
 * across all circuits, gives each sub-model its own vertical row below the circuit rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationGraphComposer
{
/// <summary>
/// Returns one CircuitSignal per circuit in ascending circuit number. circuitY is the top of the
/// first module row, and every row and sub-model branch is placed relative to it.
/// </summary>
static IReadOnlyList<CircuitSignal> AddCircuitModules(VisualIntegrationGraphDocument graph, ProjectPlantTopologyDefinition topology, double circuitY)
{
    // Collects each circuit's capacity and mass-flow sources in the order circuits are visited.
    var output = new List<CircuitSignal>();
    // This counter is shared by every circuit and every sub-model (compressor paths, evaporator,
    // economizers, condenser levels). Each one takes the next vertical slot below all earlier ones
    // instead of restarting per circuit.
    var evaporatorBranchIndex = 0;
    foreach (var circuit in topology.Circuits.OrderBy(item => item.Number))
    {
        // Sorting by number keeps the index used for sum ports aligned with the order of the
        // per-compressor signal lists built below.
        var compressors = topology.Compressors
            .Where(item => item.CircuitNumber == circuit.Number)
            .OrderBy(item => item.Number)
            .ToArray();

        var moduleId = $"circuit-{circuit.Number}";
        // Modules are laid out four per row. Circuit 6 gives column 1 and row 1, so its constant
        // sits at x = 40 + 720 = 760 and y = circuitY + 300.
        var moduleColumn = (circuit.Number - 1) % 4;
        var moduleRow = (circuit.Number - 1) / 4;
        var constantX = 40 + (moduleColumn * 720);
        var circuitRowY = circuitY + (moduleRow * 300);
        // The summary constant's value is the compressor count, and its comment lists compressor
        // labels such as C1, C2.
        graph.Nodes.Add(Constant($"constant-circuit-{circuit.Number}-summary", $"Circuit {circuit.Number} · {compressors.Length} Compressor(s)", compressors.Length, "count", constantX, circuitRowY, moduleId, "Configured compressors: " + string.Join(", ", compressors.Select(item => $"C{item.Number}")) + "."));
        // The capacity sum block sits one step right of the summary; its inputs are wired below
        // depending on whether the circuit has compressors.
        graph.Nodes.Add(new VisualGraphNode
        {
            Id = $"block-circuit-{circuit.Number}-capacity",
            Kind = VisualGraphNodeKind.Block,
            DisplayName = $"Circuit {circuit.Number} Capacity SUM",
            ModuleId = moduleId,
            BlockType = "CapacitySum",
            Comment = "Topology-driven sum of the cooling contribution from every compressor assigned to this circuit.",
            X = constantX + 240,
            Y = circuitRowY
        });

        // With no compressors, a 0 kW constant feeds input A, so the sum block receives a zero
        // capacity instead of having no inputs.
        if (compressors.Length == 0)
        {
            graph.Nodes.Add(Constant($"constant-circuit-{circuit.Number}-zero-capacity", "No assigned compressor · 0 kW", 0, "kW", constantX, circuitRowY + 70, moduleId, null));
            graph.Links.Add(Link($"link-circuit-{circuit.Number}-zero-capacity", $"constant-circuit-{circuit.Number}-zero-capacity", "Value", $"block-circuit-{circuit.Number}-capacity", "A"));
        }
        else
        {
            // The compressor at a given position feeds the sum port at the same position, so the
            // sort order decides which port each compressor uses.
            for (var index = 0; index < compressors.Length; index++)
            {
                graph.Links.Add(Link($"link-c{compressors[index].Number}-circuit-{circuit.Number}-capacity", CompressorCoolingNodeId(compressors[index]), CompressorCoolingPort(compressors[index]), $"block-circuit-{circuit.Number}-capacity", SumPorts[index]));
            }
        }

        // The condenser type decides how circuit mass flow is derived. It is reused below for the
        // mass balance, the evaporator outflow and the economizer wiring.
        var waterCooled = topology.CondenserType == PlantCondenserType.WaterCooled;
        var compressorRefrigerantSignals = new List<CompressorRefrigerantSignals>();
        if (waterCooled)
        {
            foreach (var compressor in compressors)
            {
                // Each compressor path takes a 610-unit slot, larger than the 390 units used by
                // the other sub-models. With circuitY 100 and counter 2, the path starts at y =
                // 100 + 420 + 1220 = 1740.
                var contributionY = circuitY + 420 + (evaporatorBranchIndex++ * 610);
                compressorRefrigerantSignals.Add(AddCompressorRefrigerantPath(graph, topology, compressor, compressors, constantX, contributionY));
            }

            // This list is empty only when the circuit has no compressors, because the loop above
            // adds one signal set per compressor.
            if (compressorRefrigerantSignals.Count == 0)
            {
                // The constant keeps the block-style id. The output link and economizer links
                // built later read this id on port Value, so they resolve the same way as in the
                // block case.
                graph.Nodes.Add(Constant($"block-circuit-{circuit.Number}-mass-flow", "No assigned compressor · 0 kg/s", 0, "kg_s", constantX + 480, circuitRowY, moduleId, "Water-cooled condenser inlet is zero when no compressor is assigned."));
            }
            else
            {
                // A single compressor gets a Scale block with factor 1 as a pass-through; several
                // get a Sum block. Either way the result is read on port Value, as
                // circuitMassFlowSource expects for water-cooled plants.
                graph.Nodes.Add(EconomizerBlock($"block-circuit-{circuit.Number}-mass-flow", compressorRefrigerantSignals.Count == 1 ? $"Circuit {circuit.Number} Compressor Discharge Mass Flow" : $"Circuit {circuit.Number} Compressor Discharge Mass Flow SUM", compressorRefrigerantSignals.Count == 1 ? "Scale" : "Sum", constantX + 480, circuitRowY, moduleId, compressorRefrigerantSignals.Count == 1 ? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["Scale"] = 1 } : null, "Water-cooled condenser inlet is the sum of per-compressor suction plus interstage injection mass flow.", null));
                for (var index = 0; index < compressorRefrigerantSignals.Count; index++)
                {
                    // Signals were added in compressor order, so compressors[index] and
                    // compressorRefrigerantSignals[index] refer to the same compressor.
                    graph.Links.Add(Link($"link-c{compressors[index].Number}-circuit-{circuit.Number}-mass-flow", compressorRefrigerantSignals[index].Discharge.NodeId, compressorRefrigerantSignals[index].Discharge.Port, $"block-circuit-{circuit.Number}-mass-flow", SumPorts[index]));
                }
            }
        }
        else
        {
            // The specific refrigeration effect is resolved from the refrigerants of all
            // compressors in the circuit. It is stored as a block parameter and shown in the
            // comment with up to three decimals.
            var specificRefrigerationEffectKjPerKg = ResolveSpecificRefrigerationEffect(compressors.Select(item => item.Refrigerant));
            graph.Nodes.Add(new VisualGraphNode
            {
                Id = $"block-circuit-{circuit.Number}-mass-flow",
                Kind = VisualGraphNodeKind.Block,
                DisplayName = $"Circuit {circuit.Number} Refrigerant Mass Flow",
                ModuleId = moduleId,
                BlockType = "RefrigerantMassFlow",
                Parameters = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["SpecificRefrigerationEffectKjPerKg"] = specificRefrigerationEffectKjPerKg },
                Comment = $"Initial mass-flow estimate uses {specificRefrigerationEffectKjPerKg:0.###} kJ/kg.",
                X = constantX + 480,
                Y = circuitRowY
            });
            // On this path, mass flow is derived from the summed circuit capacity instead of from
            // per-compressor paths.
            graph.Links.Add(Link($"link-circuit-{circuit.Number}-mass-flow", $"block-circuit-{circuit.Number}-capacity", "Capacity", $"block-circuit-{circuit.Number}-mass-flow", "Capacity"));
        }
        // Outputs, economizers and condenser levels all read circuit results from these sources.
        // The mass-flow port differs by condenser type: Value for the water-cooled Scale, Sum or
        // constant node, and MassFlow for the RefrigerantMassFlow block.
        var circuitCapacitySource = new SignalSource($"block-circuit-{circuit.Number}-capacity", "Capacity");
        var circuitMassFlowSource = new SignalSource($"block-circuit-{circuit.Number}-mass-flow", waterCooled ? "Value" : "MassFlow");

        // Both outputs bind to the canonical system point ids for this circuit number and sit just
        // below their source blocks.
        graph.Nodes.AddRange(new[]
        {
            new VisualGraphNode
            {
                Id = $"output-system-circuit-{circuit.Number}-capacity",
                Kind = VisualGraphNodeKind.Output,
                DisplayName = $"System · Circuit {circuit.Number} Cooling Capacity",
                ModuleId = moduleId,
                SystemPointId = PlantSystemSignalIds.CircuitCoolingCapacity(circuit.Number).Value,
                Comment = "Canonical circuit result independent from protocol storage.",
                X = constantX + 240,
                Y = circuitRowY + 95
            },
            new VisualGraphNode
            {
                Id = $"output-system-circuit-{circuit.Number}-mass-flow",
                Kind = VisualGraphNodeKind.Output,
                DisplayName = $"System · Circuit {circuit.Number} Refrigerant Mass Flow",
                ModuleId = moduleId,
                SystemPointId = PlantSystemSignalIds.CircuitRefrigerantMassFlow(circuit.Number).Value,
                Comment = "Canonical circuit result independent from protocol storage.",
                X = constantX + 480,
                Y = circuitRowY + 95
            }
        });
        graph.Links.Add(Link($"link-system-circuit-{circuit.Number}-capacity", circuitCapacitySource.NodeId, circuitCapacitySource.Port, $"output-system-circuit-{circuit.Number}-capacity", "Value"));
        graph.Links.Add(Link($"link-system-circuit-{circuit.Number}-mass-flow", circuitMassFlowSource.NodeId, circuitMassFlowSource.Port, $"output-system-circuit-{circuit.Number}-mass-flow", "Value"));

        // The sources are recorded before sub-models are added, and later code in the loop does
        // not change them.
        output.Add(new CircuitSignal(circuit.Number, circuitCapacitySource, circuitMassFlowSource));

        if (waterCooled)
        {
            // Only water-cooled circuits get a mass balance, because only they have the
            // per-compressor refrigerant signals it consumes.
            AddCircuitMassBalance(graph, circuit.Number, compressorRefrigerantSignals, constantX, circuitRowY + 170, moduleId);
        }

        // Evaporator outflow is needed when the circuit's own evaporator model is enabled, or when
        // any enabled condenser level is monitored at the evaporator. A null evaporator or a null
        // level list counts as not needed.
        var needsEvaporatorOutflow = (circuit.Evaporator?.Enabled ?? false)
            || (circuit.CondenserLevels ?? []).Any(level => level.Enabled && level.MonitoringLocation == "Evaporator");
        // Water-cooled circuits already have per-compressor suction signals, so per-compressor
        // suction blocks are built only for other condenser types.
        if (!waterCooled && needsEvaporatorOutflow)
        {
            foreach (var compressor in compressors)
            {
                var suctionFlowId = $"block-c{compressor.Number}-evaporator-suction-flow";
                graph.Nodes.Add(EconomizerBlock(suctionFlowId, $"C{compressor.Number} Evaporator Suction Mass Flow", "RefrigerantMassFlow", constantX + 720, circuitRowY + 170, moduleId, new Dictionary<string, double> { ["SpecificRefrigerationEffectKjPerKg"] = ResolveSpecificRefrigerationEffect([compressor.Refrigerant]) }, "Base compressor flow excludes the economizer capacity uplift and injection branch.", null));
                // Each suction block turns the Cooling output of that compressor's contribution
                // block into mass flow, using its own refrigerant's refrigeration effect.
                graph.Links.Add(Link($"link-c{compressor.Number}-evaporator-suction-flow", $"block-contribution-{compressor.Number}", "Cooling", suctionFlowId, "Capacity"));
            }
        }

        // There are three cases. Water-cooled circuits sum the compressor suction signals.
        // Otherwise, if an evaporator flow is needed, the per-compressor suction blocks built
        // above are summed. Otherwise the circuit mass flow is used unchanged.
        var airSideEvaporatorOutflow = waterCooled
            ? AddSignalSum(graph, $"block-circuit-{circuit.Number}-evaporator-outflow", $"Circuit {circuit.Number} Evaporator Suction Mass Flow", compressorRefrigerantSignals.Select(item => item.Suction).ToArray(), constantX + 720, circuitRowY + 170, moduleId, "Sum of compressor suction flows; excludes interstage injection.")
            : needsEvaporatorOutflow
                ? AddSignalSum(graph, $"block-circuit-{circuit.Number}-evaporator-outflow", $"Circuit {circuit.Number} Evaporator Suction Mass Flow", compressors.Select(compressor => new SignalSource($"block-c{compressor.Number}-evaporator-suction-flow", "MassFlow")).ToArray(), constantX + 960, circuitRowY + 170, moduleId, "Evaporator draw follows base compressor flow, not economizer injection.")
                : circuitMassFlowSource;
        if (circuit.Evaporator?.Enabled ?? false)
        {
            // Uses the 390-unit slot height and advances the shared counter, so later sub-models
            // of this and following circuits move further down.
            var evaporatorY = circuitY + 420 + (evaporatorBranchIndex++ * 390);
            // publishPhysicalLevel is always true for the circuit's own evaporator.
            // Evaporator-monitored condenser levels below follow PublishLevelOutput instead.
            AddEvaporatorLevelModel(graph, topology, circuit.Number, circuit.Evaporator, airSideEvaporatorOutflow, constantX, evaporatorY, null, null, publishPhysicalLevel: true);
        }

        var economizerFanFlow = new Dictionary<(string Slot, string Side), SignalSource>();
        // Only FlashTank economizers are built here, in slot order, and each takes its own row and
        // module id.
        foreach (var economizer in circuit.Economizers.Where(item => item.Type == "FlashTank").OrderBy(item => item.Slot))
        {
            // A compressor belongs to this flash tank when either its main liquid path or its
            // interstage source maps to the slot.
            var assigned = compressors.Where(item => PlantMainLiquidPathTypes.Slot(item.MainLiquidPath) == economizer.Slot || PlantInterstageSourceTypes.Slot(item.InterstageConnection?.Source) == economizer.Slot).ToArray();
            // Circuit 2 with slot "A" gives the module id economizer-2a.
            var constantId = $"economizer-{circuit.Number}{economizer.Slot.ToLowerInvariant()}";
            var parentY = circuitY + 420 + (evaporatorBranchIndex++ * 390);
            var assignedRatedCapacityKw = compressors.Sum(item => ResolveRatedCapacityKw(item.Model));
            var assignedCapacityKw = assigned.Sum(item => ResolveRatedCapacityKw(item.Model));
            // The fraction is assigned rated capacity over the circuit's total. Compressors rated
            // 300 and 100 kW, with only the 100 kW unit assigned, give 100 / 400 = 0.25. A total
            // of zero or less gives 0.
            var assignedFraction = assignedRatedCapacityKw <= 0 ? 0 : assignedCapacityKw / assignedRatedCapacityKw;
            graph.Nodes.Add(Constant($"constant-{constantId}-configured", $"Economizer {circuit.Number}{economizer.Slot} · {EconomizerName(economizer.Type)}", 1, "boolean", constantX, parentY, constantId, "Mass-flow-based level target, limits, response dynamics, and optional named level output."));
            graph.Nodes.Add(Constant($"constant-{constantId}-assigned-count", $"Assigned Compressors · {assigned.Length}", assigned.Length, "count", constantX + 190, parentY, constantId, assigned.Length == 0 ? "No compressor currently consumes this economizer." : string.Join(", ", assigned.Select(item => $"C{item.Number}"))));
            graph.Nodes.Add(new VisualGraphNode
            {
                Id = $"block-{constantId}-assigned-flow",
                Kind = VisualGraphNodeKind.Block,
                DisplayName = $"Economizer {circuit.Number}{economizer.Slot} Assigned Mass Flow",
                ModuleId = constantId,
                BlockType = "Scale",
                Parameters = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["Scale"] = assignedFraction },
                Comment = $"{assignedFraction:P1} of circuit rated capacity is assigned to this shared flash tank.",
                X = constantX + 480,
                Y = parentY
            });
            // The Scale block multiplies the circuit mass flow by the assigned fraction, giving
            // the flash tank its share of the circuit flow.
            graph.Links.Add(Link($"link-{constantId}-assigned-flow", circuitMassFlowSource.NodeId, circuitMassFlowSource.Port, $"block-{constantId}-assigned-flow", "A"));
            var assignedFlow = new SignalSource($"block-{constantId}-assigned-flow", "Value");
            // Injection signals come only from water-cooled compressor paths whose interstage slot
            // matches this slot by ordinal comparison; for other condenser types the list is
            // empty.
            var circuitInjection = compressorRefrigerantSignals.Where(item => string.Equals(item.InterstageSlot, economizer.Slot, StringComparison.Ordinal)).Select(item => item.Interstage).ToArray();
            var routeDestination = PlantLiquidLineRouteDestinations.ForFlashTankSlot(economizer.Slot);
            // For each enabled condenser level, selects the valve group routed to this flash tank.
            // Levels whose selected group has no enabled valve are dropped.
            var economizerOutputRouteGroups = (circuit.CondenserLevels ?? [])
                .Where(item => item.Enabled)
                .Select(item => new CircuitLiquidRouteGroup(
                    item.Side,
                    item.MonitoringLocation,
                    SelectValveRouteGroup(item.DownstreamValveGroup, routeDestination)))
                .Where(item => item.Group.Valves.Any(valve => valve.Enabled))
                .ToArray();
            var fans = AddFlashTankEconomizer(
                graph,
                topology,
                circuit.Number,
                economizer,
                assignedFlow,
                circuitInjection,
                economizerOutputRouteGroups,
                parentY);
            // The per-side flows returned for the flash tank are keyed by slot and side; a later
            // write with the same key replaces the earlier one.
            foreach (var fan in fans.BySide)
            {
                economizerFanFlow[(economizer.Slot, fan.Key)] = fan.Value;
            }
        }

        // Enabled condenser levels are processed in ordinal side order. Each takes the next
        // vertical slot, even when it is modelled as an evaporator level.
        foreach (var condenserLevel in (circuit.CondenserLevels ?? []).Where(item => item.Enabled).OrderBy(item => item.Side, StringComparer.Ordinal))
        {
            var levelY = circuitY + 420 + (evaporatorBranchIndex++ * 390);
            // A level monitored at the evaporator becomes an evaporator level model. Its settings
            // are copied over, with inlet gain mapped to ValveGainPercent and outlet gain to
            // MassFlowGainPercent, and it is fed the evaporator outflow chosen above.
            if (condenserLevel.MonitoringLocation == "Evaporator")
            {
                AddEvaporatorLevelModel(
                    graph,
                    topology,
                    circuit.Number,
                    new ProjectEvaporatorLevelSettings
                    {
                        Enabled = true,
                        VesselModelMode = condenserLevel.VesselModelMode,
                        EffectiveLiquidMassSpanKg = condenserLevel.EffectiveLiquidMassSpanKg,
                        LevelOutputPointId = condenserLevel.LevelOutputPointId,
                        DesignMassFlowKgPerSecond = condenserLevel.DesignMassFlowKgPerSecond,
                        NominalLevelPercent = condenserLevel.NominalLevelPercent,
                        ValveGainPercent = condenserLevel.InletMassFlowGainPercent,
                        MassFlowGainPercent = condenserLevel.OutletMassFlowGainPercent,
                        MinimumLevelPercent = condenserLevel.MinimumLevelPercent,
                        MaximumLevelPercent = condenserLevel.MaximumLevelPercent,
                        LevelResponseSeconds = condenserLevel.LevelResponseSeconds
                    },
                    airSideEvaporatorOutflow,
                    constantX,
                    levelY,
                    publishPhysicalLevel: condenserLevel.PublishLevelOutput,
                    circuitValveGroup: SelectValveRouteGroup(condenserLevel.DownstreamValveGroup, "DirectEvaporator"),
                    side: condenserLevel.Side);
                // Skips the condenser-level model, so this level yields only the evaporator model.
                continue;
            }
            var levelBranches = new List<SignalSource>();

            // Gathers the flows that flash-tank economizers produced for the same side, matched by
            // ordinal comparison.
            foreach (var source in economizerFanFlow.Where(item => string.Equals(item.Key.Side, condenserLevel.Side, StringComparison.Ordinal)).Select(item => item.Value))
            {
                levelBranches.Add(source);
            }

            // Side A also receives the main liquid signal of every compressor piped directly from
            // condenser to evaporator.
            if (string.Equals(condenserLevel.Side, "A", StringComparison.Ordinal))
            {
                foreach (var compressor in compressors.Where(item => item.MainLiquidPath == "DirectCondenserToEvaporator"))
                {
                    // First picks the per-compressor signal set with this compressor number from
                    // the signals built on the water-cooled path.
                    var ids = compressorRefrigerantSignals.First(item => item.CompressorNumber == compressor.Number);
                    levelBranches.Add(ids.MainLiquid);
                }
            }

            // Like the evaporator branch above, this selects the DirectEvaporator valve route. The
            // circuit mass flow is passed together with the gathered branches.
            AddCondenserLevelModel(graph, topology, circuit.Number, condenserLevel, SelectValveRouteGroup(condenserLevel.DownstreamValveGroup, "DirectEvaporator"), circuitMassFlowSource, levelBranches, constantX, levelY);
        }

        // Heat-exchanger economizers belong to a single compressor, not a shared slot. Each gets
        // its own mass-flow block and row, in compressor order.
        foreach (var compressor in compressors.Where(item => item.HeatExchangerEconomizer is not null).OrderBy(item => item.Number))
        {
            var economizer = compressor.HeatExchangerEconomizer!;
            var constantId = $"economizer-c{compressor.Number}-heat-exchanger";
            var parentY = circuitY + 420 + (evaporatorBranchIndex++ * 390);
            var specificRefrigerationEffectKjPerKg = ResolveSpecificRefrigerationEffect([compressor.Refrigerant]);
            graph.Nodes.AddRange(new[]
            {
                Constant($"constant-{constantId}-configured", $"C{compressor.Number} Heat Exchanger · Circuit {circuit.Number}", 1, "boolean", constantX, parentY, constantId, $"Per-compressor interstage pressure, temperature, superheat, stepper response{(economizer.HasSolenoidValve ? ", solenoid permissive" : string.Empty)}."),
                new VisualGraphNode
                {
                    Id = $"block-{constantId}-compressor-flow",
                    Kind = VisualGraphNodeKind.Block,
                    DisplayName = $"C{compressor.Number} Refrigerant Mass Flow",
                    ModuleId = constantId,
                    BlockType = "RefrigerantMassFlow",
                    Parameters = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["SpecificRefrigerationEffectKjPerKg"] = specificRefrigerationEffectKjPerKg },
                    Comment = "Uses this compressor's live cooling contribution; heat-exchanger economizers are not shared circuit instances.",
                    X = constantX + 480,
                    Y = parentY
                }
            });
            // The compressor's own cooling contribution drives this mass-flow block, whereas flash
            // tanks scale the circuit flow.
            graph.Links.Add(Link($"link-{constantId}-compressor-flow", CompressorCoolingNodeId(compressor), CompressorCoolingPort(compressor), $"block-{constantId}-compressor-flow", "Capacity"));
            var compressorFlow = new SignalSource($"block-{constantId}-compressor-flow", "MassFlow");
            AddHeatExchangerEconomizer(graph, topology, compressor, economizer, compressorFlow, compressor.Refrigerant, parentY);
        }
        }

        // Holds one entry per circuit, in ascending circuit number.
        return output;
    }
}
