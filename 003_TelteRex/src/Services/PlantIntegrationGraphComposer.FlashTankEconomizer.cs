/*
 * Builds the graph nodes and links that simulate one flash-tank economizer on a refrigerant
 * circuit and publishes its level, flows and optional pressure and temperature. A level model
 * takes inlet and outlet mass flow, its level is clamped to the configured window, and a
 * first-order response smooths it before it reaches the IO and system outputs. Outlet flow follows
 * a measured evaporator-feed valve group when one is produced; otherwise it follows a solenoid
 * command turned into a 0% or 100% position. Inlet flow is the assigned flow, gated by the
 * solenoid when configured, unless per-side condenser-outlet valve groups supply flows that
 * replace it.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationGraphComposer
{
    /// <summary>
    /// Every node and link id is built from the same edge prefix, and links refer to nodes only by
    /// these id strings, so a renamed id must be changed at each use. The y argument is the layout
    /// origin, and every node sits at a fixed offset from it. The result carries the inlet flow
    /// signal that was chosen and the per-side inlet flows, which stay empty when no inlet route
    /// group yields a valve position.
    /// </summary>
    private static FlashTankInletFlowResult AddFlashTankEconomizer(
        VisualIntegrationGraphDocument graph,
        ProjectPlantTopologyDefinition topology,
        int circuitNumber,
        ProjectEconomizerDefinition economizer,
        SignalSource assignedFlow,
        IReadOnlyList<SignalSource> interstageFlows,
        IReadOnlyList<CircuitLiquidRouteGroup> inletRouteGroups,
        double y)
    {
        // For circuit 2 and slot "A", prefix is "economizer-2a", edgePrefix is "econ-2a" and name
        // is "Economizer 2A". The slot is lower-cased only in the ids, not in the display name.
        // The prefix is passed to every node, and edgePrefix makes up the node and link ids.
        var prefix = $"economizer-{circuitNumber}{economizer.Slot.ToLowerInvariant()}";
        var flashTank = economizer.FlashTank;
        var edgePrefix = $"econ-{circuitNumber}{economizer.Slot.ToLowerInvariant()}";
        var name = $"Economizer {circuitNumber}{economizer.Slot}";
        // Uses the first non-blank refrigerant among this circuit's compressors whose main liquid
        // path slot or interstage source slot matches this economizer. When no compressor matches,
        // the fallback label is used. The value feeds only the saturation curve and the
        // temperature block's comment.
        var refrigerant = topology.Compressors
            .Where(item => item.CircuitNumber == circuitNumber &&
                           (PlantMainLiquidPathTypes.Slot(item.MainLiquidPath) == economizer.Slot ||
                            PlantInterstageSourceTypes.Slot(item.InterstageConnection?.Source) == economizer.Slot))
            .Select(item => item.Refrigerant)
            .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)) ?? "Configured Refrigerant";
        // The curve is resolved even when no temperature output is published. It is read only when
        // the temperature block is built near the end.
        var saturationCurve = ResolveSaturationCurve(refrigerant);
        // The comparison is exact and case-sensitive. Any other mode string, including null,
        // selects the legacy equilibrium target.
        var stateful = flashTank.VesselModelMode == "StatefulInventory";
        // Names the output port of the level-target block that feeds the clamp in the wiring
        // below. It must match the port of whichever block type is chosen: LevelPercent for
        // RefrigerantVesselInventory, LevelTarget for VesselLevelTarget.
        var levelKey = stateful ? "LevelPercent" : "LevelTarget";
        // The two block types take different parameter sets. Inventory mode starts from the
        // nominal level and integrates within the level bounds, while legacy mode uses design flow
        // and the two gains. Keys are matched case-insensitively.
        Dictionary<string, double> targetParameters = stateful
            ? new(StringComparer.OrdinalIgnoreCase)
            {
                ["EffectiveLiquidMassSpanKg"] = flashTank.EffectiveLiquidMassSpanKg,
                ["InitialLevelPercent"] = flashTank.NominalLevelPercent,
                ["MinimumLevelPercent"] = flashTank.MinimumLevelPercent,
                ["MaximumLevelPercent"] = flashTank.MaximumLevelPercent
            }
            : new(StringComparer.OrdinalIgnoreCase)
            {
                ["DesignMassFlowKgPerSecond"] = flashTank.DesignMassFlowKgPerSecond,
                ["NominalLevelPercent"] = flashTank.NominalLevelPercent,
                ["InletMassFlowGainPercent"] = flashTank.MassFlowGainPercent,
                ["OutletMassFlowGainPercent"] = flashTank.ValveGainPercent
            };
        // Lays out the level chain: target at x 500, minimum and maximum constants under it, clamp
        // at 750 and response at 1000. The links between them are added further down, after the
        // inlet and outlet flow signals are known. Only the stateful target gets the
        // PreserveOnReload policy, and the response block is always tagged ResetOnActivation.
        graph.Nodes.AddRange(
        [
            EconomizerBlock(
                $"block-{edgePrefix}-level-target",
                $"{name} Mass-balance Level Target",
                stateful ? "RefrigerantVesselInventory" : "VesselLevelTarget",
                500,
                y,
                prefix,
                targetParameters,
                stateful
                    ? $"Stateful inventory integrates inlet minus outlet flow across {flashTank.EffectiveLiquidMassSpanKg:0.###} kg; boundary residual remains visible."
                    : $"Legacy equilibrium target: design flow {flashTank.DesignMassFlowKgPerSecond:0.###} kg/s; nominal {flashTank.NominalLevelPercent:0.###}%; inlet-flow gain {flashTank.MassFlowGainPercent:0.###}%; outlet-flow gain {flashTank.ValveGainPercent:0.###}%.",
                stateful ? ReusableBlockStatePolicy.PreserveOnReload.ToString() : null),
            Constant($"constant-{edgePrefix}-minimum-level", $"Minimum Level · {flashTank.MinimumLevelPercent:0.###}%",
                flashTank.MinimumLevelPercent, "percent", 500, y + 78, prefix),
            Constant($"constant-{edgePrefix}-maximum-level", $"Maximum Level · {flashTank.MaximumLevelPercent:0.###}%",
                flashTank.MaximumLevelPercent, "percent", 500, y + 145, prefix),
            EconomizerBlock(
                $"block-{edgePrefix}-level-limits",
                $"{name} Level Limits", "Clamp", 750, y, prefix,
                comment: $"Configured operating window {flashTank.MinimumLevelPercent:0.###}–{flashTank.MaximumLevelPercent:0.###}%."),
            Constant($"constant-{edgePrefix}-level-response", $"Level Response · {flashTank.LevelResponseSeconds:0.###} s",
                flashTank.LevelResponseSeconds, "s", 750, y + 78, prefix),
            EconomizerBlock(
                $"block-{edgePrefix}-level-response", $"{name} Level Response", "SensorResponse",
                1000, y, prefix,
                comment: "Deterministic first-order flash-tank level response; runtime quality follows the assigned flow and valve command.",
                statePolicy: ReusableBlockStatePolicy.ResetOnActivation.ToString())
        ]);

        // Returns a position signal for the evaporator-feed valve group, or null. The index passed
        // to the role lambdas numbers each valve's command and feedback role within the group.
        var feedValve = AddValveGroupPosition(
            graph,
            topology,
            flashTank.EvaporatorFeedValveGroup,
            $"{edgePrefix}-evaporator-feed",
            $"{name} Evaporator Feed",
            prefix,
            x: 10,
            y: y + 70,
            commandRoleId: index => PlantIoRoles.Economizer(circuitNumber, economizer.Slot, $"EvaporatorFeedValveCommand{index}"),
            feedbackRoleId: index => PlantIoRoles.Economizer(
                circuitNumber, economizer.Slot, $"EvaporatorFeedValvePositionFeedback{index}"));
        // The solenoid is used only when the economizer has one and a non-blank command point id
        // is configured.
        var hasFeedValveGroup = feedValve is not null;
        var hasSolenoidCommand = economizer.HasSolenoidValve &&
                                 !string.IsNullOrWhiteSpace(flashTank.SolenoidCommandPointId);
        SignalSource valvePosition;
        // A feed-valve group, when present, is the outlet valve position, and no solenoid Select
        // is built.
        if (hasFeedValveGroup)
        {
            valvePosition = feedValve!;
        }
        else
        {
            // The fallback Select picks constant A (100%) when its Condition input, the solenoid
            // command point, selects A, and constant B (0%) otherwise. The solenoid command node
            // is added here, and the node added further down under the same id is added only when
            // a feed-valve group exists, so that id is added once at most.
            graph.Nodes.AddRange(
            [
                RoleInput(topology,
                    PlantIoRoles.Economizer(circuitNumber, economizer.Slot, "SolenoidCommand"),
                    $"point-{edgePrefix}-solenoid-command", $"{name} Solenoid Command",
                    flashTank.SolenoidCommandPointId, 250, y + 70, prefix),
                Constant($"constant-{edgePrefix}-valve-open", "Valve Open · 100%", 100, "percent",
                    250, y + 145, prefix),
                Constant($"constant-{edgePrefix}-valve-closed", "Valve Closed · 0%", 0, "percent",
                    250, y + 212, prefix),
                EconomizerBlock(
                    $"block-{edgePrefix}-solenoid-position", $"{name} Solenoid Valve Position",
                    "Select", 500, y + 70, prefix,
                    comment: "VT flash tanks convert the discrete solenoid command to a 0% or 100% valve position.")
            ]);
            graph.Links.AddRange(
            [
                Link($"link-{edgePrefix}-solenoid-condition", $"point-{edgePrefix}-solenoid-command", "Value",
                    $"block-{edgePrefix}-solenoid-position", "Condition"),
                Link($"link-{edgePrefix}-solenoid-open", $"constant-{edgePrefix}-valve-open", "Value",
                    $"block-{edgePrefix}-solenoid-position", "A"),
                Link($"link-{edgePrefix}-solenoid-closed", $"constant-{edgePrefix}-valve-closed", "Value",
                    $"block-{edgePrefix}-solenoid-position", "B")
            ]);
            // Downstream consumers (outlet flow and pressure) read the Select's Value port as the
            // valve position.
            valvePosition = new($"block-{edgePrefix}-solenoid-position", "Value");
        }

        // A generated solenoid position is a command, not proof that a
        // field valve or solenoid coil is physically open. Once a measured
        // feed-valve group exists it becomes the process position authority.
        var assignedPath = assignedFlow;
        if (hasSolenoidCommand)
        {
            if (hasFeedValveGroup)
            {
                // With a feed-valve group, the solenoid command node was not created above, so it
                // is added here, level with the permissive block it enables.
                graph.Nodes.Add(RoleInput(topology,
                    PlantIoRoles.Economizer(circuitNumber, economizer.Slot, "SolenoidCommand"),
                    $"point-{edgePrefix}-solenoid-command", $"{name} Solenoid Command",
                    flashTank.SolenoidCommandPointId, 250, y + 225, prefix));
            }
            // The QualityGate passes the assigned flow on its Input only while its Enable input,
            // the solenoid command, permits it. Its Value output then replaces the assigned path.
            graph.Nodes.Add(EconomizerBlock(
                $"block-{edgePrefix}-solenoid-permissive", $"{name} Solenoid Flow Permissive",
                "QualityGate", 500, y + 225, prefix,
                comment: "The solenoid must be commanded open before assigned refrigerant flow reaches the flash-tank process."));
            graph.Links.AddRange(
            [
                Link($"link-{edgePrefix}-solenoid-flow", assignedFlow.NodeId, assignedFlow.Port,
                    $"block-{edgePrefix}-solenoid-permissive", "Input"),
                Link($"link-{edgePrefix}-solenoid-enable", $"point-{edgePrefix}-solenoid-command", "Value",
                    $"block-{edgePrefix}-solenoid-permissive", "Enable")
            ]);
            assignedPath = new($"block-{edgePrefix}-solenoid-permissive", "Value");
        }
        // The gated or raw assigned flow is the inlet flow unless at least one inlet route group
        // below yields a valve flow.
        var inletMassFlow = assignedPath;
        // Keyed by each route group's Side as given. Assigning through the indexer means a later
        // group with the same Side replaces the earlier entry instead of throwing.
        var inletSourceFlows = new Dictionary<string, SignalSource>(StringComparer.Ordinal);
        for (var groupIndex = 0; groupIndex < inletRouteGroups.Count; groupIndex++)
        {
            var routeGroup = inletRouteGroups[groupIndex];
            var side = routeGroup.Side.ToLowerInvariant();
            // Each route group gets its own band 360 units tall: group 0 at y+420, group 1 at
            // y+780. Groups monitored at "Evaporator" use circuit refrigerant-level role ids, and
            // every other location uses condenser-level role ids.
            var sourceValve = AddValveGroupPosition(
                graph,
                topology,
                routeGroup.Group,
                $"{edgePrefix}-inlet-{side}",
                $"{name} Inlet · Circuit Side {routeGroup.Side}",
                prefix,
                x: 10,
                y: y + 420 + groupIndex * 360,
                commandRoleId: index => routeGroup.MonitoringLocation == "Evaporator"
                    ? PlantIoRoles.CircuitRefrigerantLevel(
                        circuitNumber, routeGroup.Side, $"DownstreamValveCommand{index}")
                    : PlantIoRoles.CondenserLevel(
                        circuitNumber, routeGroup.Side, $"DownstreamValveCommand{index}"),
                feedbackRoleId: index => routeGroup.MonitoringLocation == "Evaporator"
                    ? PlantIoRoles.CircuitRefrigerantLevel(
                        circuitNumber, routeGroup.Side, $"DownstreamValvePositionFeedback{index}")
                    : PlantIoRoles.CondenserLevel(
                        circuitNumber, routeGroup.Side, $"DownstreamValvePositionFeedback{index}"));
            // A group that yields no valve position adds no flow block and no entry, so it
            // contributes nothing to the inlet flow.
            if (sourceValve is null)
            {
                continue;
            }

            // The inlet flow block uses the same design mass flow as the outlet flow block, so
            // both sides of the mass balance share one scale.
            graph.Nodes.Add(EconomizerBlock(
                $"block-{edgePrefix}-inlet-{side}-flow",
                $"{name} Inlet Mass Flow · Side {routeGroup.Side}", "ValveMassFlow", 1120,
                y + 420 + groupIndex * 360, prefix,
                parameters: new(StringComparer.OrdinalIgnoreCase)
                {
                    ["DesignMassFlowKgPerSecond"] = flashTank.DesignMassFlowKgPerSecond
                },
                comment: "Capacity-weighted flow from the circuit-owned condenser-outlet EXVs routed through this flash tank."));
            graph.Links.Add(Link(
                $"link-{edgePrefix}-inlet-{side}-valve-flow",
                sourceValve.NodeId,
                sourceValve.Port,
                $"block-{edgePrefix}-inlet-{side}-flow",
                "ValvePosition"));
            // Records this side's MassFlow port for the result and for the inlet total.
            inletSourceFlows[routeGroup.Side] = new($"block-{edgePrefix}-inlet-{side}-flow", "MassFlow");
        }

        // With zero side flows, the assigned path stays as the inlet. With one, it is used
        // directly without a sum block. With two or more, such as sides A and B, a sum block at x
        // 1340 adds them.
        if (inletSourceFlows.Count == 1)
        {
            inletMassFlow = inletSourceFlows.Values.Single();
        }
        else if (inletSourceFlows.Count > 1)
        {
            inletMassFlow = AddSignalSum(
                graph,
                $"block-{edgePrefix}-inlet-flow-sum",
                $"{name} Total Inlet Mass Flow",
                [.. inletSourceFlows.Values],
                1340,
                y + 420,
                prefix,
                "Sum of circuit-side condenser outlet flows routed through this flash tank.");
        }

        // Outlet liquid flow is derived from the valve position chosen earlier: either the
        // feed-valve group or the solenoid Select's 0%/100% output.
        graph.Nodes.Add(EconomizerBlock(
            $"block-{edgePrefix}-outlet-flow", $"{name} Evaporator-feed Mass Flow", "ValveMassFlow",
            1120, y + 300, prefix,
            parameters: new(StringComparer.OrdinalIgnoreCase)
            {
                ["DesignMassFlowKgPerSecond"] = flashTank.DesignMassFlowKgPerSecond
            },
            comment: "Capacity-weighted FTE-to-evaporator flow; repeated EXVs contribute by configured valve capacity."));
        graph.Links.Add(Link(
            $"link-{edgePrefix}-outlet-valve-flow",
            valvePosition.NodeId,
            valvePosition.Port,
            $"block-{edgePrefix}-outlet-flow",
            "ValvePosition"));
        var totalOutletMassFlow = new SignalSource($"block-{edgePrefix}-outlet-flow", "MassFlow");
        // The total outlet always goes through a sum block. With no interstage flows, that block
        // has the evaporator-feed flow as its only input. Interstage gas drawn from the tank
        // counts as outflow alongside liquid to the evaporator.
        var outletMassFlow = AddSignalSum(
            graph,
            $"block-{edgePrefix}-total-outlet-flow",
            $"{name} Total Outlet Mass Flow",
            [totalOutletMassFlow, .. interstageFlows],
            1340,
            y + 300,
            prefix,
            "Evaporator-feed liquid flow plus every compressor-specific interstage gas branch supplied by this FTE.");
        // Completes the level chain. Inlet and outlet flows drive the target, the port chosen by
        // levelKey feeds the clamp's Input, the minimum and maximum constants bound it, and the
        // clamped value feeds the response with its time constant.
        graph.Links.AddRange(
        [
            Link($"link-{edgePrefix}-level-flow-in", inletMassFlow.NodeId, inletMassFlow.Port,
                $"block-{edgePrefix}-level-target", "MassFlowIn"),
            Link($"link-{edgePrefix}-level-flow-out", outletMassFlow.NodeId, outletMassFlow.Port,
                $"block-{edgePrefix}-level-target", "MassFlowOut"),
            Link($"link-{edgePrefix}-level-target", $"block-{edgePrefix}-level-target", levelKey,
                $"block-{edgePrefix}-level-limits", "Input"),
            Link($"link-{edgePrefix}-level-minimum", $"constant-{edgePrefix}-minimum-level", "Value",
                $"block-{edgePrefix}-level-limits", "Minimum"),
            Link($"link-{edgePrefix}-level-maximum", $"constant-{edgePrefix}-maximum-level", "Value",
                $"block-{edgePrefix}-level-limits", "Maximum"),
            Link($"link-{edgePrefix}-level-response-input", $"block-{edgePrefix}-level-limits", "Value",
                $"block-{edgePrefix}-level-response", "Input"),
            Link($"link-{edgePrefix}-level-response-time", $"constant-{edgePrefix}-level-response", "Value",
                $"block-{edgePrefix}-level-response", "TimeConstant"),
        ]);
        // The IO level output receives the smoothed response value and is bound to the configured
        // level point and the economizer Level role.
        graph.Nodes.Add(EconomizerOutput($"output-{edgePrefix}-level", $"{name} Refrigerant Level",
            flashTank.LevelOutputPointId, 1260, y, prefix,
            PlantIoRoles.Economizer(circuitNumber, economizer.Slot, "Level")));
        // Canonical system outputs stack at x 1510 in steps of 72: level at y, inlet flow at y+72,
        // outlet flow at y+144. The stateful extras continue the same spacing from y+216.
        graph.Nodes.AddRange(
        [
            CanonicalEconomizerOutput(
                $"output-system-{edgePrefix}-level",
                $"System · {name} Refrigerant Level",
                PlantSystemSignalIds.EconomizerLevel(circuitNumber, economizer.Slot),
                1510,
                y,
                prefix),
            CanonicalEconomizerOutput(
                $"output-system-{edgePrefix}-flow-in",
                $"System · {name} Mass Flow In",
                PlantSystemSignalIds.EconomizerMassFlowIn(circuitNumber, economizer.Slot),
                1510,
                y + 72,
                prefix),
            CanonicalEconomizerOutput(
                $"output-system-{edgePrefix}-flow-out",
                $"System · {name} Mass Flow Out",
                PlantSystemSignalIds.EconomizerMassFlowOut(circuitNumber, economizer.Slot),
                1510,
                y + 144,
                prefix)
        ]);
        // Both level outputs take the smoothed response, not the raw target. The flow outputs take
        // the same inlet and outlet signals wired into the level target, so the published flows
        // match what the level model integrates.
        graph.Links.AddRange(
        [
            Link($"link-{edgePrefix}-level-output", $"block-{edgePrefix}-level-response", "Value",
                $"output-{edgePrefix}-level", "Value"),
            Link($"link-system-{edgePrefix}-level", $"block-{edgePrefix}-level-response", "Value",
                $"output-system-{edgePrefix}-level", "Value"),
            Link($"link-system-{edgePrefix}-flow-in", inletMassFlow.NodeId, inletMassFlow.Port,
                $"output-system-{edgePrefix}-flow-in", "Value"),
            Link($"link-system-{edgePrefix}-flow-out", outletMassFlow.NodeId, outletMassFlow.Port,
                $"output-system-{edgePrefix}-flow-out", "Value"),
        ]);
        // RetainedMass, NetMassFlow and BoundaryResidual are wired from the level target only when
        // it is the stateful inventory block.
        if (stateful)
        {
            graph.Nodes.AddRange(
            [
                CanonicalEconomizerOutput(
                    $"output-system-{edgePrefix}-retained-mass",
                    $"System · {name} Retained Mass",
                    PlantSystemSignalIds.EconomizerRetainedMass(circuitNumber, economizer.Slot),
                    1510,
                    y + 216,
                    prefix),
                CanonicalEconomizerOutput(
                    $"output-system-{edgePrefix}-net-mass-flow",
                    $"System · {name} Net Mass Flow",
                    PlantSystemSignalIds.EconomizerNetMassFlow(circuitNumber, economizer.Slot),
                    1510,
                    y + 288,
                    prefix),
                CanonicalEconomizerOutput(
                    $"output-system-{edgePrefix}-boundary-residual",
                    $"System · {name} Boundary Residual",
                    PlantSystemSignalIds.EconomizerBoundaryResidual(circuitNumber, economizer.Slot),
                    1510,
                    y + 360,
                    prefix)
            ]);
            graph.Links.AddRange(
            [
                Link($"link-system-{edgePrefix}-retained-mass", $"block-{edgePrefix}-level-target", "RetainedMass", $"output-system-{edgePrefix}-retained-mass", "Value"),
                Link($"link-system-{edgePrefix}-net-mass-flow", $"block-{edgePrefix}-level-target", "NetMassFlow", $"output-system-{edgePrefix}-net-mass-flow", "Value"),
                Link($"link-system-{edgePrefix}-boundary-residual", $"block-{edgePrefix}-level-target", "BoundaryResidual", $"output-system-{edgePrefix}-boundary-residual", "Value")
            ]);
        }
        // With neither pressure nor temperature published, no pressure block is built. The early
        // return hands back the same result as the end of the method.
        if (!flashTank.PublishPressureOutput && !flashTank.PublishTemperatureOutput)
        {
            return new FlashTankInletFlowResult(inletMassFlow, inletSourceFlows);
        }

        // One pressure block, driven by inlet mass flow and valve position, serves both the
        // pressure output and the temperature estimate.
        graph.Nodes.Add(EconomizerBlock(
            $"block-{edgePrefix}-pressure", $"{name} Flash-tank Pressure", "InterstagePressure",
            1000, y + 92, prefix,
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["DesignMassFlowKgPerSecond"] = flashTank.DesignMassFlowKgPerSecond,
                ["BasePressurePsig"] = flashTank.BasePressurePsig,
                ["MassFlowPressureGainPsig"] = flashTank.MassFlowPressureGainPsig,
                ["ValvePressureReliefPsig"] = flashTank.ValvePressureReliefPsig
            },
            $"Base {flashTank.BasePressurePsig:0.###} PSIG; pressure follows assigned mass flow and valve position."));
        graph.Links.AddRange(
        [
            Link($"link-{edgePrefix}-pressure-flow", inletMassFlow.NodeId, inletMassFlow.Port,
                $"block-{edgePrefix}-pressure", "MassFlow"),
            Link($"link-{edgePrefix}-pressure-valve", valvePosition.NodeId, valvePosition.Port,
                $"block-{edgePrefix}-pressure", "ValvePosition")
        ]);
        // Publishing pressure is independent of publishing temperature, and the pressure block
        // above exists in either case.
        if (flashTank.PublishPressureOutput)
        {
            var pressurePath = new SignalSource($"block-{edgePrefix}-pressure", "Pressure");
            // When the configured point does not take engineering-unit pressure, the PSIG value is
            // mapped through RangeToPercent over 0 to the configured full scale. The output is
            // then taken from the Percent port instead.
            if (!IsEngineeringPressureOutput(flashTank.PressureOutputPointId))
            {
                graph.Nodes.Add(EconomizerBlock(
                    $"block-{edgePrefix}-pressure-percent",
                    $"{name} Pressure · 0–{flashTank.PressureFullScalePsig:0.###} PSIG",
                    "RangeToPercent", 1250, y + 92, prefix,
                    new(StringComparer.OrdinalIgnoreCase)
                    {
                        ["Minimum"] = 0,
                        ["Maximum"] = flashTank.PressureFullScalePsig
                    }));
                graph.Links.Add(Link($"link-{edgePrefix}-pressure-percent", pressurePath.NodeId, pressurePath.Port,
                    $"block-{edgePrefix}-pressure-percent", "Input"));
                pressurePath = new($"block-{edgePrefix}-pressure-percent", "Percent");
            }
            graph.Nodes.Add(EconomizerOutput($"output-{edgePrefix}-pressure",
                $"{name} Flash-tank Pressure", flashTank.PressureOutputPointId, 1500, y + 92, prefix,
                PlantIoRoles.Economizer(circuitNumber, economizer.Slot, "Pressure")));
            graph.Links.Add(Link($"link-{edgePrefix}-pressure-output", pressurePath.NodeId, pressurePath.Port,
                $"output-{edgePrefix}-pressure", "Value"));
        }
        // The temperature block reads the pressure block's Pressure port directly, never the
        // percent path, so it always receives PSIG. The offset and slope come from the saturation
        // curve resolved for the refrigerant found above.
        if (flashTank.PublishTemperatureOutput)
        {
            graph.Nodes.AddRange(
            [
                EconomizerBlock(
                    $"block-{edgePrefix}-temperature", $"{name} Flash-tank Temperature",
                    "RefrigerantSaturationTemperature", 1250, y + 184, prefix,
                    new(StringComparer.OrdinalIgnoreCase)
                    {
                        ["TemperatureOffsetC"] = saturationCurve.OffsetC,
                        ["TemperaturePerPsigC"] = saturationCurve.SlopeCPerPsig
                    },
                    $"Saturation-temperature estimate for {refrigerant}."),
                EconomizerOutput($"output-{edgePrefix}-temperature",
                    $"{name} Flash-tank Temperature", flashTank.TemperatureOutputPointId, 1500,
                    y + 184, prefix,
                    PlantIoRoles.Economizer(circuitNumber, economizer.Slot, "Temperature"))
            ]);
            graph.Links.AddRange(
            [
                Link($"link-{edgePrefix}-temperature-pressure",
                    $"block-{edgePrefix}-pressure", "Pressure",
                    $"block-{edgePrefix}-temperature", "Pressure"),
                Link($"link-{edgePrefix}-temperature-output",
                    $"block-{edgePrefix}-temperature", "Temperature",
                    $"output-{edgePrefix}-temperature", "Value")
            ]);
        }

        // Both returns carry the same inlet flow and side map. Pressure and temperature publishing
        // do not change the result.
        return new(inletMassFlow, inletSourceFlows);
    }
}
