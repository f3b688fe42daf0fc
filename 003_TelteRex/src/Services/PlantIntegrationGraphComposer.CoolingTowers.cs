/*
 * Builds the cooling-tower part of the plant integration graph, but only when the condenser is
 * water-cooled and at least one tower is enabled. It first adds a plant heat-rejection demand
 * block. It then adds one 560-unit-high band of nodes and links per tower, in tower-number order,
 * and finally the plant-level sums and the condenser-water temperature chain. Each tower band
 * turns a speed-reference point into a clamped, enable-gated, lagged speed, and splits
 * heat-rejection demand across towers that share an assignment. From those it computes heat
 * rejection, unmet demand and supply-water temperature. Per-tower sources are gathered in three
 * lists that the plant rows read after the loop, and every link finds its nodes only through
 * string ids built from the tower key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationGraphComposer
{
    /// <summary>
    /// Appends nodes and links to graph in place and returns nothing. When condenserWaterProven is
    /// not null it is ANDed into every tower's enable; when null, towers run on their own enable
    /// alone. X positions are set columns, while Y grows downward from towerRowTop.
    /// </summary>
    private static void AddCoolingTowers(VisualIntegrationGraphDocument graph, ProjectPlantTopologyDefinition topology,
        SignalSource? condenserWaterProven)
    {
        // A null tower list is treated as empty. Disabled towers are dropped before anything is
        // counted, so branch flow, sameAssignment, averages and sum port indexes see only enabled
        // towers. Sorting by Number sets both the band order and which tower supplies
        // heatRejectionScale.
        var towers = (topology.CoolingTowers ?? [])
            .Where(item => item.Enabled)
            .OrderBy(item => item.Number)
            .ToArray();
        // This early return leaves the graph untouched. Plants that are not water-cooled, and
        // water-cooled plants with no enabled tower, get no heat-rejection nodes at all.
        if (topology.CondenserType != PlantCondenserType.WaterCooled || towers.Length == 0)
            return;
        // First throws InvalidOperationException when no water system has the exact,
        // case-sensitive Id "Condenser", including when WaterSystems is null. A water-cooled
        // topology with enabled towers must therefore define that loop.
        var condenserLoop = (topology.WaterSystems ?? []).First(item =>
            string.Equals(item.Id, "Condenser", StringComparison.Ordinal));
        // A missing confirmation falls back to a default-constructed definition, so the flow and
        // heat capacity then come from its default values.
        var water = condenserLoop.Confirmation ?? new ProjectWaterConfirmationDefinition();
        // The 0.001 kg/s floor keeps a zero or negative configured flow from reaching the branch
        // and leaving-temperature calculations as zero flow.
        var designFlow = Math.Max(water.NormalFlowKgPerSecond, 0.001);
        // Flow is split equally across enabled towers, e.g. 30 kg/s over 3 towers gives 10 kg/s
        // per branch. towers.Length is at least 1 here because of the early return.
        var branchFlow = designFlow / towers.Length;
        var waterHeatCapacity = water.WaterHeatCapacityKjPerKgK;
        // Stacks this section under whatever the graph already holds: Y is 40 on an empty graph,
        // otherwise 190 below the largest existing Y. E.g. existing nodes reaching Y 600 put this
        // row at 790.
        var towerRowTop = graph.Nodes.Count == 0 ? 40d : graph.Nodes.Max(item => item.Y) + 190d;
        // Only the lowest-numbered enabled tower's fallback factor is read. Factors set on the
        // other towers affect neither the plant demand block nor the circuit-assigned per-tower
        // scales.
        var heatRejectionScale = towers[0].HeatRejectionFallbackFactor;
        // The plant demand is a Scale block whose Scale parameter is the fallback factor, fed by
        // total cooling through the link below. Its canonical output publishes the plant
        // heat-rejection demand signal.
        graph.Nodes.AddRange([
            BlockForModule("block-plant-heat-rejection-demand", "HEAT REJECTION · Cooling plus configured power fallback",
                "Scale", 300d, towerRowTop, "cooling-towers", null, new(StringComparer.OrdinalIgnoreCase)
                {
                    ["Scale"] = heatRejectionScale
                }),
            CanonicalModuleOutput("output-system-plant-heat-rejection-demand", "System · Plant Heat-rejection Demand",
                PlantSystemSignalIds.PlantHeatRejectionDemand(), 560d, towerRowTop, "cooling-towers")
        ]);
        // Single requires exactly one node with this id in the graph, so the id must not already
        // exist when the method runs. The node is looked up after AddRange to attach its comment.
        graph.Nodes.Single(item => item.Id == "block-plant-heat-rejection-demand").Comment =
            $"Compressor input power is not yet a canonical input, so the visible fallback factor {heatRejectionScale:0.###} is applied to total evaporator cooling.";
        // Port A of the demand block takes block-total-cooling's Capacity. Its Value feeds the
        // canonical output and, later, every common-assigned tower and the condenser
        // leaving-temperature block.
        graph.Links.AddRange([
            Link("link-plant-heat-rejection-cooling", "block-total-cooling", "Capacity",
                "block-plant-heat-rejection-demand", "A"),
            Link("link-system-plant-heat-rejection-demand", "block-plant-heat-rejection-demand", "Value",
                "output-system-plant-heat-rejection-demand", "Value")
        ]);

        // These three lists are filled in tower order with one entry per tower, so index i in each
        // list refers to the same tower when the plant rows are wired after the loop.
        var heatRejectionInputs = new List<SignalSource>();
        var unmetInputs = new List<SignalSource>();
        var supplyTemperatureInputs = new List<SignalSource>();
        for (var index = 0; index < towers.Length; index++)
        {
            var tower = towers[index];
            // key is both the module id and the prefix of every per-tower node and link id, so two
            // enabled towers with the same Number would produce the same ids.
            var key = $"cooling-tower-{tower.Number}";
            var moduleId = key;
            var label = string.IsNullOrWhiteSpace(tower.DisplayName) ? $"Cooling Tower {tower.Number}" : tower.DisplayName;
            // Each tower owns a 560-unit band starting 180 below the demand row, e.g. with
            // towerRowTop 40, tower index 2 starts at Y 1340. Offsets inside the band reach y +
            // 485.
            var y = towerRowTop + 180d + index * 560d;
            // Counts towers with the same assignment mode and, for circuit-assigned towers, the
            // same CircuitNumber. The tower counts itself, so the result is at least 1 and the
            // Math.Max below only guards the divisor.
            var sameAssignment = towers.Count(candidate =>
                candidate.UseCircuitAssignment == tower.UseCircuitAssignment
                && (!tower.UseCircuitAssignment || candidate.CircuitNumber == tower.CircuitNumber));
            // Circuit-assigned towers read the raw circuit capacity port named from CircuitNumber.
            // Common towers read the plant demand block's Value, which already carries the
            // fallback factor.
            var assignedDemand = tower.UseCircuitAssignment
                ? new SignalSource($"block-circuit-{tower.CircuitNumber}-capacity", "Capacity")
                : new SignalSource("block-plant-heat-rejection-demand", "Value");
            // The factor is applied only on the circuit branch because the common source is
            // already scaled. E.g. factor 1.25 with two towers on circuit 2 gives 0.625 each of
            // that circuit's capacity, and three common towers each get 1/3 of the plant demand.
            var towerDemandScale = (tower.UseCircuitAssignment ? heatRejectionScale : 1d) / Math.Max(1, sameAssignment);
            var assignmentLabel = tower.UseCircuitAssignment
                ? $"Circuit {tower.CircuitNumber}"
                : "All Circuits";
            // Built as a variable so its Comment can be set before it is added in the per-tower
            // AddRange below. It then feeds heat rejection, unmet demand and supply temperature.
            var assignedDemandNode = BlockForModule($"block-{key}-assigned-demand",
                $"ASSIGN · {label} · {assignmentLabel} Heat-rejection Demand", "Scale", 1050d, y + 95d, moduleId, null,
                new(StringComparer.OrdinalIgnoreCase) { ["Scale"] = towerDemandScale });
            // Both texts report sameAssignment, the same count used as the divisor in
            // towerDemandScale.
            assignedDemandNode.Comment = tower.UseCircuitAssignment
                ? $"Circuit {tower.CircuitNumber} cooling plus the visible {heatRejectionScale:0.###} power fallback, divided across {sameAssignment} tower bank(s) assigned to that circuit."
                : $"Plant-common heat-rejection demand divided across {sameAssignment} common tower bank(s).";
            SignalSource enabled;
            // A blank enable point means the tower is commanded on by a boolean constant of 1; the
            // condenser-water permissive, when supplied, still applies on top.
            if (string.IsNullOrWhiteSpace(tower.EnableCommandPointId))
            {
                graph.Nodes.Add(Constant($"constant-{key}-configured-enable", label + " Configured Enable · On", 1d,
                    "boolean", 50d, y, moduleId,
                    "No optional physical enable DO is assigned. Condenser-water proof remains an independent permissive."));
                enabled = new($"constant-{key}-configured-enable", "Value");
            }
            else
            {
                // The enable point becomes a SystemPoint node under the equipment-io parent, with
                // the tower's enable point id as its SystemPointId.
                graph.Nodes.Add(new()
                {
                    Id = $"point-{key}-enable", Kind = VisualGraphNodeKind.SystemPoint,
                    DisplayName = label + " Enable · " + PointLabel(tower.EnableCommandPointId), ParentNodeId = "equipment-io",
                    ModuleId = moduleId, SystemPointId = tower.EnableCommandPointId, X = 50d, Y = y
                });
                enabled = new($"point-{key}-enable", "Value");
            }
            // Adds the speed chain: capacity command point, 0% and 100% limits for the Clamp, a
            // QualityGate driven by the enable, and a SensorResponse lag using the tower's
            // response time. The 0 and 100 constants are reused later by the bypass clamp.
            graph.Nodes.AddRange([
                new()
                {
                    // CapacityCommandPointId is used without the blank check that the enable,
                    // wet-bulb and bypass feedback ids get.
                    Id = $"point-{key}-capacity-command", Kind = VisualGraphNodeKind.SystemPoint,
                    DisplayName = label + " Speed Reference · " + PointLabel(tower.CapacityCommandPointId), ParentNodeId = "equipment-io",
                    ModuleId = moduleId, SystemPointId = tower.CapacityCommandPointId, X = 50d, Y = y + 70d
                },
                Constant($"constant-{key}-minimum", "Minimum Command · 0%", 0d, "percent", 300d, y + 60d, moduleId),
                Constant($"constant-{key}-maximum", "Maximum Command · 100%", 100d, "percent", 300d, y + 120d, moduleId),
                BlockForModule($"block-{key}-command-limit", "LIMIT · " + label + " Speed Reference", "Clamp", 300d, y, moduleId),
                BlockForModule($"block-{key}-enable-gate", "INTERLOCK · " + label + " Enable", "QualityGate", 550d, y, moduleId),
                Constant($"constant-{key}-response", $"Tower Response · {tower.ResponseSeconds:0.###} s", tower.ResponseSeconds,
                    "s", 550d, y + 105d, moduleId),
                BlockForModule($"block-{key}-speed", "DYNAMIC · " + label + " Speed", "SensorResponse", 800d, y, moduleId,
                    nameof(ReusableBlockStatePolicy.ResetOnActivation)),
                assignedDemandNode,
                Constant($"constant-{key}-proof-threshold", "Run Proof Threshold · 1%", 1d, "percent", 1050d, y + 175d, moduleId),
                BlockForModule($"block-{key}-run-proof", "COMPARE · " + label + " Running", "Compare", 1300d, y + 155d, moduleId),
                BlockForModule($"block-{key}-heat-rejection", "CALCULATE · " + label + " Heat Rejection",
                    "CoolingTowerHeatRejection", 1300d, y, moduleId, null,
                    new(StringComparer.OrdinalIgnoreCase) { ["RatedHeatRejectionKw"] = tower.RatedHeatRejectionKw }),
                BlockForModule($"block-{key}-unmet", "CALCULATE · " + label + " Unmet Demand", "Difference", 1550d, y + 90d, moduleId),
                CanonicalModuleOutput($"output-system-{key}-speed", "System · " + label + " Speed",
                    PlantSystemSignalIds.CoolingTowerSpeed(tower.Number), 1800d, y, moduleId),
                CanonicalModuleOutput($"output-system-{key}-run-proof", "System · " + label + " Run Proof",
                    PlantSystemSignalIds.CoolingTowerRunProof(tower.Number), 1800d, y + 65d, moduleId),
                CanonicalModuleOutput($"output-system-{key}-heat-rejection", "System · " + label + " Heat Rejection",
                    PlantSystemSignalIds.CoolingTowerHeatRejection(tower.Number), 1800d, y + 130d, moduleId),
                CanonicalModuleOutput($"output-system-{key}-unmet", "System · " + label + " Unmet Demand",
                    PlantSystemSignalIds.CoolingTowerUnmetHeatRejection(tower.Number), 1800d, y + 195d, moduleId)
            ]);

            // When a proof signal exists, an AND block combines the tower enable (A) with the
            // proof (B), and enabled is repointed to its output. This must happen before the links
            // below, because link-{key}-enable reads enabled; otherwise the gate would see the raw
            // enable.
            if (condenserWaterProven is not null)
            {
                var permissive = BlockForModule($"block-{key}-condenser-water-permissive",
                    "AND · " + label + " Enable + Condenser Water Proven", "AND", 550d, y + 165d, moduleId);
                permissive.Comment = "Tower operation is inhibited until the independent condenser-water confirmation is proven. Heat-rejection demand remains visible as unmet load while inhibited.";
                graph.Nodes.Add(permissive);
                graph.Links.AddRange([
                    Link($"link-{key}-condenser-water-permissive-enable", enabled.NodeId, enabled.Port, permissive.Id, "A"),
                    Link($"link-{key}-condenser-water-permissive-proof", condenserWaterProven.NodeId,
                        condenserWaterProven.Port, permissive.Id, "B")
                ]);
                enabled = new(permissive.Id, "Value");
            }

            // Wires command to clamp to enable gate to lagged speed. Speed feeds run proof
            // (compared with the 1% threshold on B), heat rejection and the speed output. Assigned
            // demand feeds heat rejection and the Difference block on A, with heat rejection on B,
            // and each result also drives its canonical output.
            graph.Links.AddRange([
                Link($"link-{key}-command", $"point-{key}-capacity-command", "Value", $"block-{key}-command-limit", "Input"),
                Link($"link-{key}-minimum", $"constant-{key}-minimum", "Value", $"block-{key}-command-limit", "Minimum"),
                Link($"link-{key}-maximum", $"constant-{key}-maximum", "Value", $"block-{key}-command-limit", "Maximum"),
                Link($"link-{key}-enable-command", $"block-{key}-command-limit", "Value", $"block-{key}-enable-gate", "Input"),
                Link($"link-{key}-enable", enabled.NodeId, enabled.Port, $"block-{key}-enable-gate", "Enable"),
                Link($"link-{key}-speed-command", $"block-{key}-enable-gate", "Value", $"block-{key}-speed", "Input"),
                Link($"link-{key}-speed-time", $"constant-{key}-response", "Value", $"block-{key}-speed", "TimeConstant"),
                Link($"link-{key}-assigned-demand", assignedDemand.NodeId, assignedDemand.Port,
                    $"block-{key}-assigned-demand", "A"),
                Link($"link-{key}-proof-speed", $"block-{key}-speed", "Value", $"block-{key}-run-proof", "A"),
                Link($"link-{key}-proof-threshold", $"constant-{key}-proof-threshold", "Value", $"block-{key}-run-proof", "B"),
                Link($"link-{key}-heat-demand", $"block-{key}-assigned-demand", "Value", $"block-{key}-heat-rejection", "Demand"),
                Link($"link-{key}-heat-speed", $"block-{key}-speed", "Value", $"block-{key}-heat-rejection", "Speed"),
                Link($"link-{key}-unmet-demand", $"block-{key}-assigned-demand", "Value", $"block-{key}-unmet", "A"),
                Link($"link-{key}-unmet-rejection", $"block-{key}-heat-rejection", "HeatRejection", $"block-{key}-unmet", "B"),
                Link($"link-system-{key}-speed", $"block-{key}-speed", "Value", $"output-system-{key}-speed", "Value"),
                Link($"link-system-{key}-run-proof", $"block-{key}-run-proof", "Value", $"output-system-{key}-run-proof", "Value"),
                Link($"link-system-{key}-heat-rejection", $"block-{key}-heat-rejection", "HeatRejection",
                    $"output-system-{key}-heat-rejection", "Value"),
                Link($"link-system-{key}-unmet", $"block-{key}-unmet", "Value", $"output-system-{key}-unmet", "Value")
            ]);

            // heatFlowFraction is set on both branches and feeds the heat-rejection block's
            // TowerFlowFraction port, so heat rejection always takes the share of flow passing the
            // tower into account.
            SignalSource heatFlowFraction;
            // A null BypassValve, or one with Enabled false, takes the constant 100% branch.
            if (tower.BypassValve?.Enabled == true)
            {
                var bypass = tower.BypassValve;
                graph.Nodes.AddRange([
                    new()
                    {
                        Id = $"point-{key}-bypass-command", Kind = VisualGraphNodeKind.SystemPoint,
                        DisplayName = label + " Bypass Command · " + PointLabel(bypass.CommandPointId), ParentNodeId = "equipment-io",
                        ModuleId = moduleId, SystemPointId = bypass.CommandPointId, X = 550d, Y = y + 235d
                    },
                    BlockForModule($"block-{key}-bypass-limit", "LIMIT · " + label + " Bypass", "Clamp", 800d, y + 235d, moduleId),
                    Constant($"constant-{key}-bypass-response", $"Bypass Response · {bypass.ResponseSeconds:0.###} s",
                        bypass.ResponseSeconds, "s", 800d, y + 320d, moduleId),
                    BlockForModule($"block-{key}-bypass-position", "DYNAMIC · " + label + " Bypass Position", "SensorResponse",
                        1050d, y + 235d, moduleId, nameof(ReusableBlockStatePolicy.ResetOnActivation)),
                    BlockForModule($"block-{key}-tower-flow-fraction", "MIXING · " + label + " Tower Flow Fraction",
                        "TowerBypassMixing", 1300d, y + 245d, moduleId, null,
                        new(StringComparer.OrdinalIgnoreCase) { ["FlowCoefficient"] = bypass.FlowCoefficient }),
                    CanonicalModuleOutput($"output-system-{key}-bypass-position", "System · " + label + " Bypass Position",
                        PlantSystemSignalIds.TowerBypassPosition(tower.Number), 1550d, y + 245d, moduleId),
                    CanonicalModuleOutput($"output-system-{key}-tower-flow-fraction", "System · " + label + " Tower Flow Fraction",
                        PlantSystemSignalIds.TowerFlowFraction(tower.Number), 1800d, y + 265d, moduleId)
                ]);
                // Starts as the simulated valve position. With a feedback point it is replaced by
                // a Fallback block whose Primary is the measured point and whose Fallback is the
                // simulated position.
                var bypassFeedback = new SignalSource($"block-{key}-bypass-position", "Value");
                if (!string.IsNullOrWhiteSpace(bypass.PositionFeedbackPointId))
                {
                    graph.Nodes.AddRange([
                        new()
                        {
                            Id = $"point-{key}-bypass-feedback", Kind = VisualGraphNodeKind.SystemPoint,
                            DisplayName = label + " Bypass Position Feedback · " + PointLabel(bypass.PositionFeedbackPointId),
                            ParentNodeId = "equipment-io", ModuleId = moduleId,
                            SystemPointId = bypass.PositionFeedbackPointId, X = 1050d, Y = y + 385d
                        },
                        BlockForModule($"block-{key}-bypass-feedback-fallback", "FALLBACK · " + label + " Bypass Position",
                            "Fallback", 1300d, y + 335d, moduleId)
                    ]);
                    graph.Links.AddRange([
                        Link($"link-{key}-bypass-feedback-primary", $"point-{key}-bypass-feedback", "Value",
                            $"block-{key}-bypass-feedback-fallback", "Primary"),
                        Link($"link-{key}-bypass-feedback-simulated", bypassFeedback.NodeId, bypassFeedback.Port,
                            $"block-{key}-bypass-feedback-fallback", "Fallback")
                    ]);
                    bypassFeedback = new($"block-{key}-bypass-feedback-fallback", "Value");
                }
                // The bypass command is clamped with the tower's 0%/100% constants, then lagged by
                // the bypass response time. The resolved position, measured or simulated, drives
                // both the mixing block's ValvePosition and the bypass-position output.
                graph.Links.AddRange([
                    Link($"link-{key}-bypass-command", $"point-{key}-bypass-command", "Value", $"block-{key}-bypass-limit", "Input"),
                    Link($"link-{key}-bypass-minimum", $"constant-{key}-minimum", "Value", $"block-{key}-bypass-limit", "Minimum"),
                    Link($"link-{key}-bypass-maximum", $"constant-{key}-maximum", "Value", $"block-{key}-bypass-limit", "Maximum"),
                    Link($"link-{key}-bypass-target", $"block-{key}-bypass-limit", "Value", $"block-{key}-bypass-position", "Input"),
                    Link($"link-{key}-bypass-time", $"constant-{key}-bypass-response", "Value", $"block-{key}-bypass-position", "TimeConstant"),
                    Link($"link-{key}-bypass-mixing", bypassFeedback.NodeId, bypassFeedback.Port, $"block-{key}-tower-flow-fraction", "ValvePosition"),
                    Link($"link-system-{key}-bypass-position", bypassFeedback.NodeId, bypassFeedback.Port,
                        $"output-system-{key}-bypass-position", "Value"),
                    Link($"link-system-{key}-tower-flow-fraction", $"block-{key}-tower-flow-fraction", "TowerFlowFraction",
                        $"output-system-{key}-tower-flow-fraction", "Value")
                ]);
                heatFlowFraction = new($"block-{key}-tower-flow-fraction", "TowerFlowFraction");
            }
            else
            {
                // With no bypass valve, a set 100 percent flow fraction feeds heat rejection, and
                // this tower gets no bypass-position or tower-flow-fraction outputs.
                graph.Nodes.Add(Constant($"constant-{key}-tower-flow-fraction", "Tower Flow Fraction · 100%",
                    100d, "percent", 1050d, y + 245d, moduleId,
                    "No bypass valve is configured, so all condenser-water flow is routed through the tower."));
                heatFlowFraction = new($"constant-{key}-tower-flow-fraction", "Value");
            }
            graph.Links.Add(Link($"link-{key}-heat-flow-fraction", heatFlowFraction.NodeId, heatFlowFraction.Port,
                $"block-{key}-heat-rejection", "TowerFlowFraction"));

            // The design wet-bulb constant is always added, even when a live point exists, because
            // in that case it is the Fallback input.
            var designWetBulb = $"constant-{key}-design-wet-bulb";
            graph.Nodes.Add(Constant(designWetBulb,
                $"Design Wet Bulb · {tower.DesignWetBulbTemperatureCelsius:0.###} °C", tower.DesignWetBulbTemperatureCelsius,
                "degC", 50d, y + 465d, moduleId,
                "Visible fallback used only when no live wet-bulb point is selected or its quality is unavailable."));
            var wetBulb = new SignalSource(designWetBulb, "Value");
            // With a live wet-bulb point, RoleInput adds it under the tower's WetBulbTemperature
            // role, and a Fallback block takes it as Primary with the design value as Fallback.
            // wetBulb is then repointed so the supply calculation and the wet-bulb output both see
            // the resolved value.
            if (!string.IsNullOrWhiteSpace(tower.WetBulbTemperaturePointId))
            {
                graph.Nodes.AddRange([
                    RoleInput(topology, PlantIoRoles.CoolingTower(tower.Number, "WetBulbTemperature"),
                        $"point-{key}-wet-bulb", label + " Wet Bulb", tower.WetBulbTemperaturePointId, 50d, y + 400d, moduleId),
                    BlockForModule($"block-{key}-wet-bulb-fallback", "FALLBACK · " + label + " Wet Bulb", "Fallback",
                        300d, y + 420d, moduleId)
                ]);
                graph.Links.AddRange([
                    Link($"link-{key}-wet-bulb-primary", $"point-{key}-wet-bulb", "Value", $"block-{key}-wet-bulb-fallback", "Primary"),
                    Link($"link-{key}-wet-bulb-design", designWetBulb, "Value", $"block-{key}-wet-bulb-fallback", "Fallback")
                ]);
                wetBulb = new($"block-{key}-wet-bulb-fallback", "Value");
            }
            // Adds the branch-flow constant, a CoolingTowerSupplyTemperature block with approach,
            // water heat capacity and min/max supply limits, and a SensorResponse lag using the
            // tower's temperature response time. Every tower gets the same branch-flow value.
            graph.Nodes.AddRange([
                Constant($"constant-{key}-condenser-branch-flow",
                    $"Condenser Branch Flow · {branchFlow:0.###} kg/s", branchFlow, "kg_s", 550d, y + 465d, moduleId,
                    $"Configured condenser-water design flow divided equally across {towers.Length} enabled tower branch(es)."),
                BlockForModule($"block-{key}-supply-temperature-target", "CALCULATE · " + label + " Supply Temperature",
                    "CoolingTowerSupplyTemperature", 800d, y + 400d, moduleId, null,
                    new(StringComparer.OrdinalIgnoreCase)
                    {
                        ["DesignApproachKelvin"] = tower.DesignApproachKelvin,
                        ["WaterHeatCapacityKjPerKgK"] = waterHeatCapacity,
                        ["MinimumSupplyTemperatureCelsius"] = tower.MinimumSupplyTemperatureCelsius,
                        ["MaximumSupplyTemperatureCelsius"] = tower.MaximumSupplyTemperatureCelsius
                    }),
                Constant($"constant-{key}-temperature-response", $"Water Temperature Response · {tower.TemperatureResponseSeconds:0.###} s",
                    tower.TemperatureResponseSeconds, "s", 1050d, y + 485d, moduleId),
                BlockForModule($"block-{key}-supply-temperature-response", "DYNAMIC · " + label + " Supply Temperature",
                    "SensorResponse", 1300d, y + 400d, moduleId, nameof(ReusableBlockStatePolicy.ResetOnActivation)),
                CanonicalModuleOutput($"output-system-{key}-wet-bulb", "System · " + label + " Wet-bulb Temperature",
                    PlantSystemSignalIds.CoolingTowerWetBulbTemperature(tower.Number), 1550d, y + 365d, moduleId),
                CanonicalModuleOutput($"output-system-{key}-supply-temperature", "System · " + label + " Supply-water Temperature",
                    PlantSystemSignalIds.CoolingTowerSupplyTemperature(tower.Number), 1800d, y + 420d, moduleId)
            ]);
            // Supply target inputs are the resolved wet bulb, assigned demand, computed heat
            // rejection and branch flow. The lagged SupplyTemperature becomes the tower's
            // supply-temperature output, and the resolved wet bulb goes to the wet-bulb output.
            graph.Links.AddRange([
                Link($"link-{key}-supply-wet-bulb", wetBulb.NodeId, wetBulb.Port, $"block-{key}-supply-temperature-target", "WetBulbTemperature"),
                Link($"link-{key}-supply-demand", $"block-{key}-assigned-demand", "Value", $"block-{key}-supply-temperature-target", "Demand"),
                Link($"link-{key}-supply-rejection", $"block-{key}-heat-rejection", "HeatRejection", $"block-{key}-supply-temperature-target", "HeatRejection"),
                Link($"link-{key}-supply-flow", $"constant-{key}-condenser-branch-flow", "Value", $"block-{key}-supply-temperature-target", "Flow"),
                Link($"link-{key}-supply-response-input", $"block-{key}-supply-temperature-target", "SupplyTemperature",
                    $"block-{key}-supply-temperature-response", "Input"),
                Link($"link-{key}-supply-response-time", $"constant-{key}-temperature-response", "Value",
                    $"block-{key}-supply-temperature-response", "TimeConstant"),
                Link($"link-system-{key}-wet-bulb", wetBulb.NodeId, wetBulb.Port, $"output-system-{key}-wet-bulb", "Value"),
                Link($"link-system-{key}-supply-temperature", $"block-{key}-supply-temperature-response", "Value",
                    $"output-system-{key}-supply-temperature", "Value")
            ]);
            // Each tower contributes its heat rejection, unmet demand and lagged supply
            // temperature for the plant rows.
            heatRejectionInputs.Add(new($"block-{key}-heat-rejection", "HeatRejection"));
            unmetInputs.Add(new($"block-{key}-unmet", "Value"));
            supplyTemperatureInputs.Add(new($"block-{key}-supply-temperature-response", "Value"));
        }

        // Plant rows start just below the last tower band, e.g. towerRowTop 40 with 2 towers gives
        // 40 + 180 + 1120 = 1340.
        var plantRowY = towerRowTop + 180d + towers.Length * 560d;
        graph.Nodes.AddRange([
            BlockForModule("block-plant-total-heat-rejection", "SUM · Plant Heat Rejection", "CapacitySum", 1050d, plantRowY,
                "cooling-towers"),
            BlockForModule("block-plant-unmet-heat-rejection", "SUM · Plant Unmet Heat Rejection", "CapacitySum", 1050d, plantRowY + 80d,
                "cooling-towers"),
            CanonicalModuleOutput("output-system-plant-heat-rejection", "System · Plant Heat Rejection",
                PlantSystemSignalIds.PlantHeatRejection(), 1350d, plantRowY, "cooling-towers"),
            CanonicalModuleOutput("output-system-plant-unmet-heat-rejection", "System · Plant Unmet Heat-rejection Demand",
                PlantSystemSignalIds.PlantUnmetHeatRejection(), 1350d, plantRowY + 80d, "cooling-towers")
        ]);
        // Tower i is wired to SumPorts[i] on both CapacitySum blocks, so SumPorts must have at
        // least as many entries as there are enabled towers.
        for (var index = 0; index < heatRejectionInputs.Count; index++)
        {
            graph.Links.Add(Link($"link-plant-heat-rejection-{index + 1}", heatRejectionInputs[index].NodeId,
                heatRejectionInputs[index].Port, "block-plant-total-heat-rejection", SumPorts[index]));
            graph.Links.Add(Link($"link-plant-unmet-heat-rejection-{index + 1}", unmetInputs[index].NodeId,
                unmetInputs[index].Port, "block-plant-unmet-heat-rejection", SumPorts[index]));
        }
        // Both sums report on their Capacity port, which drives the plant heat-rejection and plant
        // unmet-demand outputs.
        graph.Links.AddRange([
            Link("link-system-plant-heat-rejection", "block-plant-total-heat-rejection", "Capacity", "output-system-plant-heat-rejection", "Value"),
            Link("link-system-plant-unmet-heat-rejection", "block-plant-unmet-heat-rejection", "Capacity",
                "output-system-plant-unmet-heat-rejection", "Value")
        ]);

        // leavingSource is the towers' combined supply temperature, which is what the condenser
        // receives as its entering-water temperature.
        SignalSource leavingSource;
        // With one tower its lagged supply temperature is used directly, and no sum or average
        // nodes are added.
        if (supplyTemperatureInputs.Count == 1)
        {
            leavingSource = supplyTemperatureInputs[0];
        }
        else
        {
            // With several towers, a Sum followed by a Scale of 1/n gives an unweighted mean. E.g.
            // 29 °C and 31 °C sum to 60 and scale by 0.5 to 30 °C, with each tower weighted
            // equally.
            graph.Nodes.AddRange([
                BlockForModule("block-condenser-water-supply-temperature-sum", "SUM · Tower Supply Temperatures",
                    "Sum", 800d, plantRowY + 190d, "cooling-towers"),
                BlockForModule("block-condenser-water-supply-temperature-average", "AVERAGE · Condenser Entering-water Temperature",
                    "Scale", 1050d, plantRowY + 190d, "cooling-towers", null,
                    new(StringComparer.OrdinalIgnoreCase) { ["Scale"] = 1d / supplyTemperatureInputs.Count })
            ]);
            for (var index = 0; index < supplyTemperatureInputs.Count; index++)
            {
                graph.Links.Add(Link($"link-condenser-water-supply-temperature-{index + 1}", supplyTemperatureInputs[index].NodeId,
                    supplyTemperatureInputs[index].Port, "block-condenser-water-supply-temperature-sum", SumPorts[index]));
            }
            graph.Links.Add(Link("link-condenser-water-supply-temperature-average",
                "block-condenser-water-supply-temperature-sum", "Value",
                "block-condenser-water-supply-temperature-average", "A"));
            leavingSource = new("block-condenser-water-supply-temperature-average", "Value");
        }

        // The plant-level lag uses the mean of the enabled towers' temperature response times,
        // e.g. 60 s and 120 s give 90 s.
        var leavingResponse = towers.Average(item => item.TemperatureResponseSeconds);
        // The leaving-temperature ceiling is 20 K above the highest tower supply maximum, capped
        // at 80 °C. E.g. 35 °C gives 55 °C, while 65 °C gives 80 °C.
        var condenserMaximum = Math.Min(80d, towers.Max(item => item.MaximumSupplyTemperatureCelsius) + 20d);
        // Condenser leaving temperature is computed from the combined entering temperature, the
        // plant-wide demand and the full design flow rather than the per-branch flow, then lagged.
        // Output nodes write both temperatures to the condenser loop's configured points, and
        // canonical outputs publish them as system signals.
        graph.Nodes.AddRange([
            Constant("constant-condenser-water-total-flow", $"Condenser Water Design Flow · {designFlow:0.###} kg/s",
                designFlow, "kg_s", 1050d, plantRowY + 280d, "cooling-towers"),
            BlockForModule("block-condenser-water-leaving-temperature-target",
                "CALCULATE · Condenser Leaving-water Temperature", "CondenserWaterLeavingTemperature", 1300d, plantRowY + 190d,
                "cooling-towers", null, new(StringComparer.OrdinalIgnoreCase)
                {
                    ["WaterHeatCapacityKjPerKgK"] = waterHeatCapacity,
                    ["MaximumTemperatureCelsius"] = condenserMaximum
                }),
            Constant("constant-condenser-water-leaving-response",
                $"Condenser Leaving-water Response · {leavingResponse:0.###} s", leavingResponse, "s", 1300d, plantRowY + 300d,
                "cooling-towers"),
            BlockForModule("block-condenser-water-leaving-temperature-response",
                "DYNAMIC · Condenser Leaving-water Temperature", "SensorResponse", 1550d, plantRowY + 190d, "cooling-towers",
                nameof(ReusableBlockStatePolicy.ResetOnActivation)),
            Output("output-condenser-water-entering-temperature", "Condenser Entering-water Temperature",
                condenserLoop.EnteringTemperaturePointId, 1800d, plantRowY + 170d, null, "cooling-towers"),
            Output("output-condenser-water-leaving-temperature", "Condenser Leaving-water Temperature",
                condenserLoop.LeavingTemperaturePointId, 1800d, plantRowY + 250d, null, "cooling-towers"),
            CanonicalModuleOutput("output-system-condenser-water-entering-temperature",
                "System · Condenser Entering-water Temperature",
                PlantSystemSignalIds.WaterEnteringTemperature("Condenser"), 2075d, plantRowY + 170d, "cooling-towers"),
            CanonicalModuleOutput("output-system-condenser-water-leaving-temperature",
                "System · Condenser Leaving-water Temperature",
                PlantSystemSignalIds.WaterLeavingTemperature("Condenser"), 2075d, plantRowY + 250d, "cooling-towers")
        ]);
        // The plant demand block's Value, not the summed tower heat rejection, is the Demand input
        // here, so the leaving calculation does not take the towers' achieved heat rejection as
        // input.
        graph.Links.AddRange([
            Link("link-condenser-water-leaving-entering", leavingSource.NodeId, leavingSource.Port,
                "block-condenser-water-leaving-temperature-target", "EnteringTemperature"),
            Link("link-condenser-water-leaving-demand", "block-plant-heat-rejection-demand", "Value",
                "block-condenser-water-leaving-temperature-target", "Demand"),
            Link("link-condenser-water-leaving-flow", "constant-condenser-water-total-flow", "Value",
                "block-condenser-water-leaving-temperature-target", "Flow"),
            Link("link-condenser-water-leaving-response-input", "block-condenser-water-leaving-temperature-target", "LeavingTemperature",
                "block-condenser-water-leaving-temperature-response", "Input"),
            Link("link-condenser-water-leaving-response-time", "constant-condenser-water-leaving-response", "Value",
                "block-condenser-water-leaving-temperature-response", "TimeConstant"),
            Link("link-condenser-water-entering-output", leavingSource.NodeId, leavingSource.Port,
                "output-condenser-water-entering-temperature", "Value"),
            Link("link-condenser-water-leaving-output", "block-condenser-water-leaving-temperature-response", "Value",
                "output-condenser-water-leaving-temperature", "Value"),
            Link("link-system-condenser-water-entering-temperature", leavingSource.NodeId, leavingSource.Port,
                "output-system-condenser-water-entering-temperature", "Value"),
            Link("link-system-condenser-water-leaving-temperature", "block-condenser-water-leaving-temperature-response", "Value",
                "output-system-condenser-water-leaving-temperature", "Value")
        ]);
    }
}
