/*
 * Builds the graph nodes and links that model the refrigerant level of one evaporator circuit, or
 * of one side of it, inside a shared graph document. It first picks a single valve-position
 * source: a valve group's position, one EXV command, the mean of several EXV commands, or a zero
 * constant. That source drives an inlet mass-flow block, which feeds either a stateful inventory
 * block or an equilibrium target block. The result is clamped, smoothed by a first-order response
 * and published as system signals. Every node id comes from the same route slug, so each link must
 * spell its endpoint ids exactly as the nodes were named.
 */
using TelteRex.Models;
using System;
using System.Collections.Generic;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationGraphComposer
{
	/// <summary>
	/// Appends the evaporator level chain for one circuit at layout origin (x, y). circuitMassFlow
	/// is the outgoing refrigerant flow source, reused for the vessel outflow and the flow-out
	/// signal. publishPhysicalLevel and a non-blank LevelOutputPointId together decide whether a
	/// physical output point is also written.
	/// </summary>
	private static void AddEvaporatorLevelModel(VisualIntegrationGraphDocument graph, ProjectPlantTopologyDefinition topology,
		int circuitNumber, ProjectEvaporatorLevelSettings settings, SignalSource circuitMassFlow, double x, double y,
		ProjectValveActuatorGroupDefinition? circuitValveGroup = null, string? side = null, bool publishPhysicalLevel = true)
	{
		// A blank side gives no suffix; side "B" on circuit 2 gives the suffix "-b" and the prefix
		// "evaporator-circuit-2-b", so the two sides of one circuit get distinct node ids.
		var sideSuffix = string.IsNullOrWhiteSpace(side) ? string.Empty : "-" + side!.ToLowerInvariant();
		var sideLabel = string.IsNullOrWhiteSpace(side) ? string.Empty : " Side " + side;
		// circuitNodePrefix is passed to every node as its group prefix, while routeSlug builds
		// the node and link ids; both currently hold the same text.
		var circuitNodePrefix = $"evaporator-circuit-{circuitNumber}{sideSuffix}";
		var routeSlug = $"evaporator-circuit-{circuitNumber}{sideSuffix}";
		var valveFeeds = new List<SignalSource>();
		SignalSource? valveFeed = null;
		// A supplied valve group takes priority: its position output becomes the only feed, and
		// the EXV loop below does not run. Its I/O roles fall back to side "A" when side is null.
		if (circuitValveGroup is not null)
		{
			valveFeed = AddValveGroupPosition(graph, topology, circuitValveGroup, routeSlug + "-direct-liquid",
				$"Circuit {circuitNumber}{sideLabel} Direct Liquid", circuitNodePrefix, x, y,
				index => PlantIoRoles.CircuitRefrigerantLevel(circuitNumber, side ?? "A", $"DownstreamValveCommand{index}"),
				index => PlantIoRoles.CircuitRefrigerantLevel(circuitNumber, side ?? "A", $"DownstreamValvePositionFeedback{index}"));
		}
		// The valveFeed-is-null test stops this loop from adding any EXV inputs when a valve group
		// was used. Command inputs are numbered from 1 and stacked 62 units apart, so the third
		// input sits at y + 124.
		for (var index = 0; valveFeed is null && index < settings.ValveCommandPointIds.Count; index++)
		{
			var displayIndex = index + 1;
			var nodeId = $"point-{routeSlug}-exv-{displayIndex}";
			graph.Nodes.Add(RoleInput(topology, PlantIoRoles.Evaporator(circuitNumber, $"EXVCommand{displayIndex}"), nodeId,
				$"Circuit {circuitNumber} EXV {displayIndex} Command", settings.ValveCommandPointIds[index], x, y + index * 62, circuitNodePrefix));
			valveFeeds.Add(new SignalSource(nodeId, "Value"));
		}
		SignalSource valveSource;
		// Reduces the feeds to exactly one valveSource, because both the inlet-flow link and the
		// equilibrium link below need a single source.
		if (valveFeed is not null)
		{
			valveSource = valveFeed;
		}
		else if (valveFeeds.Count == 0)
		{
			// With no valve group and no command points, a zero-percent constant stands in as the
			// feed, so the downstream valve links still have a node to connect to.
			graph.Nodes.Add(Constant("constant-" + routeSlug + "-no-direct-feed",
				$"Circuit {circuitNumber}{sideLabel} No Direct EXV Feed", 0, "percent", x, y, circuitNodePrefix,
				"No EXV is assigned to the direct evaporator route; direct liquid feed is zero."));
			valveSource = new SignalSource("constant-" + routeSlug + "-no-direct-feed", "Value");
		}
		else if (valveFeeds.Count == 1)
		{
			valveSource = valveFeeds[0];
		}
		else
		{
			// For several parallel EXVs, their commands are summed and then scaled by 1/count to
			// give the mean. For example, 30, 60 and 90 percent sum to 180, and with a scale of
			// 1/3 give 60 percent.
			graph.Nodes.AddRange(new[]
			{
				EconomizerBlock("block-" + routeSlug + "-exv-sum", $"Circuit {circuitNumber} Parallel EXV Sum", "Sum", x + 250, y, circuitNodePrefix, null,
					"Sums the parallel evaporator expansion-valve commands.", null),
				EconomizerBlock("block-" + routeSlug + "-exv-mean", $"Circuit {circuitNumber} Mean EXV Position", "Scale", x + 500, y, circuitNodePrefix,
					new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["Scale"] = 1d / valveFeeds.Count },
					"Averages the assigned parallel EXV commands so one circuit level is not multiplied by valve count.", null)
			});
			// Each feed goes to the sum port at its own index, so SumPorts must have at least as
			// many entries as there are EXV command points.
			for (var index = 0; index < valveFeeds.Count; index++)
			{
				graph.Links.Add(Link($"link-{routeSlug}-exv-{index + 1}-sum", valveFeeds[index].NodeId, valveFeeds[index].Port,
					"block-" + routeSlug + "-exv-sum", SumPorts[index]));
			}
			graph.Links.Add(Link("link-" + routeSlug + "-exv-sum-mean", "block-" + routeSlug + "-exv-sum", "Value",
				"block-" + routeSlug + "-exv-mean", "A"));
			valveSource = new SignalSource("block-" + routeSlug + "-exv-mean", "Value");
		}
		// System signal ids always need a side, so a blank side is published as side "A".
		var instrumentSide = string.IsNullOrWhiteSpace(side) ? "A" : side!;
		// Only the exact, case-sensitive text "StatefulInventory" selects the stateful vessel. Any
		// other value, including null, builds the equilibrium target instead.
		var dynamicVessel = settings.VesselModelMode == "StatefulInventory";
		// The clamp reads LevelPercent from the inventory block, or LevelTarget from the
		// equilibrium block, to match the block type chosen below.
		var levelPort = dynamicVessel ? "LevelPercent" : "LevelTarget";
		// This block turns the chosen valve position into an inlet mass flow scaled by the design
		// mass flow. Its MassFlow port is reused as the vessel inflow and as the flow-in signal.
		graph.Nodes.Add(EconomizerBlock("block-" + routeSlug + "-inlet-flow", $"Circuit {circuitNumber}{sideLabel} Evaporator Inlet Mass Flow", "ValveMassFlow", x + 500, y + 220, circuitNodePrefix,
			parameters: new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["DesignMassFlowKgPerSecond"] = settings.DesignMassFlowKgPerSecond },
			comment: "Capacity-weighted liquid feed through the circuit evaporator EXVs."));
		graph.Links.Add(Link("link-" + routeSlug + "-inlet-valve-flow", valveSource.NodeId, valveSource.Port,
			"block-" + routeSlug + "-inlet-flow", "ValvePosition"));
		var levelInput = new SignalSource("block-" + routeSlug + "-inlet-flow", "MassFlow");
		// The stateful mode starts with an empty parameter set that is filled just below. The
		// equilibrium mode takes the design flow, nominal level and the two gains that weight
		// valve opening against compressor flow.
		var levelTargetParameters = dynamicVessel
			? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
			: new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
			{
				["DesignMassFlowKgPerSecond"] = settings.DesignMassFlowKgPerSecond,
				["NominalLevelPercent"] = settings.NominalLevelPercent,
				["ValveGainPercent"] = settings.ValveGainPercent,
				["MassFlowGainPercent"] = settings.MassFlowGainPercent
			};
		if (dynamicVessel)
		{
			levelTargetParameters["EffectiveLiquidMassSpanKg"] = settings.EffectiveLiquidMassSpanKg;
			// The inventory starts at the nominal level, and its own min/max bounds repeat the
			// clamp limits.
			levelTargetParameters["InitialLevelPercent"] = settings.NominalLevelPercent;
			levelTargetParameters["MinimumLevelPercent"] = settings.MinimumLevelPercent;
			levelTargetParameters["MaximumLevelPercent"] = settings.MaximumLevelPercent;
		}
		// The inventory block keeps its state across reloads, whereas the response block resets
		// whenever it is activated.
		graph.Nodes.AddRange(new[]
		{
			EconomizerBlock("block-" + routeSlug + "-level-target", $"Circuit {circuitNumber} Evaporator Level Target", dynamicVessel ? "RefrigerantVesselInventory" : "EvaporatorLevelTarget", x + 750, y, circuitNodePrefix,
				parameters: levelTargetParameters,
				comment: dynamicVessel
					? $"Stateful evaporator inventory integrates liquid feed minus compressor suction flow across {settings.EffectiveLiquidMassSpanKg:0.###} kg."
					: "Legacy equilibrium target: opening the circuit EXVs raises evaporator level; compressor refrigerant mass flow lowers it.",
				statePolicy: dynamicVessel ? ReusableBlockStatePolicy.PreserveOnReload.ToString() : null),
			Constant("constant-" + routeSlug + "-level-min", $"Minimum Level · {settings.MinimumLevelPercent:0.###}%", settings.MinimumLevelPercent, "percent", x + 750, y + 78, circuitNodePrefix, null),
			Constant("constant-" + routeSlug + "-level-max", $"Maximum Level · {settings.MaximumLevelPercent:0.###}%", settings.MaximumLevelPercent, "percent", x + 750, y + 145, circuitNodePrefix, null),
			EconomizerBlock("block-" + routeSlug + "-level-limit", $"Circuit {circuitNumber} Evaporator Level Limits", "Clamp", x + 1000, y, circuitNodePrefix,
				comment: $"Configured operating window {settings.MinimumLevelPercent:0.###}-{settings.MaximumLevelPercent:0.###}%."),
			Constant("constant-" + routeSlug + "-level-response", $"Level Response · {settings.LevelResponseSeconds:0.###} s", settings.LevelResponseSeconds, "s", x + 1000, y + 78, circuitNodePrefix, null),
			EconomizerBlock("block-" + routeSlug + "-level-response", $"Circuit {circuitNumber} Evaporator Level Response", "SensorResponse", x + 1250, y, circuitNodePrefix,
				comment: "Deterministic first-order evaporator level response driven by the circuit EXVs and refrigerant mass flow.",
				statePolicy: ReusableBlockStatePolicy.ResetOnActivation.ToString()),
			CanonicalEconomizerOutput("output-system-" + routeSlug + "-level", $"System · Circuit {circuitNumber} Refrigerant Level",
				PlantSystemSignalIds.CircuitRefrigerantLevel(circuitNumber), x + 1510, y + 92, circuitNodePrefix),
			CanonicalEconomizerOutput("output-system-" + routeSlug + "-vessel-level", $"System · Circuit {circuitNumber}{sideLabel} Evaporator Level",
				PlantSystemSignalIds.EvaporatorLevel(circuitNumber, instrumentSide), x + 1760, y, circuitNodePrefix),
			CanonicalEconomizerOutput("output-system-" + routeSlug + "-flow-in", $"System · Circuit {circuitNumber}{sideLabel} Evaporator Mass Flow In",
				PlantSystemSignalIds.EvaporatorMassFlowIn(circuitNumber, instrumentSide), x + 1760, y + 70, circuitNodePrefix),
			CanonicalEconomizerOutput("output-system-" + routeSlug + "-flow-out", $"System · Circuit {circuitNumber}{sideLabel} Evaporator Mass Flow Out",
				PlantSystemSignalIds.EvaporatorMassFlowOut(circuitNumber, instrumentSide), x + 1760, y + 140, circuitNodePrefix)
		});
		// The physical level output is added only when publishing is enabled and a point id is
		// set. The same test at the end adds its link, so both tests must stay identical.
		if (publishPhysicalLevel && !string.IsNullOrWhiteSpace(settings.LevelOutputPointId))
		{
			graph.Nodes.Add(EconomizerOutput("output-" + routeSlug + "-level", $"Circuit {circuitNumber}{sideLabel} Evaporator Refrigerant Level", settings.LevelOutputPointId, x + 1510, y, circuitNodePrefix,
				string.IsNullOrWhiteSpace(side) ? PlantIoRoles.Evaporator(circuitNumber, "RefrigerantLevel") : PlantIoRoles.CircuitRefrigerantLevel(circuitNumber, side!, "Level")));
		}
		// The stateful vessel integrates inlet flow minus circuit outflow, while the equilibrium
		// target takes the valve position directly together with the circuit mass flow.
		if (dynamicVessel)
		{
			graph.Links.AddRange(new[]
			{
				Link("link-" + routeSlug + "-level-flow-in", levelInput.NodeId, levelInput.Port, "block-" + routeSlug + "-level-target", "MassFlowIn"),
				Link("link-" + routeSlug + "-level-flow-out", circuitMassFlow.NodeId, circuitMassFlow.Port, "block-" + routeSlug + "-level-target", "MassFlowOut")
			});
		}
		else
		{
			graph.Links.AddRange(new[]
			{
				Link("link-" + routeSlug + "-level-valve", valveSource.NodeId, valveSource.Port, "block-" + routeSlug + "-level-target", "ValvePosition"),
				Link("link-" + routeSlug + "-level-flow", circuitMassFlow.NodeId, circuitMassFlow.Port, "block-" + routeSlug + "-level-target", "MassFlow")
			});
		}
		// Both modes share one chain: target to clamp (fed by the min and max constants), then
		// clamp to response (fed by the time constant), then to the circuit and vessel level
		// outputs. The flow-in and flow-out signals bypass the clamp and response, so they are
		// published unsmoothed.
		graph.Links.AddRange(new[]
		{
			Link("link-" + routeSlug + "-level-target", "block-" + routeSlug + "-level-target", levelPort, "block-" + routeSlug + "-level-limit", "Input"),
			Link("link-" + routeSlug + "-level-min", "constant-" + routeSlug + "-level-min", "Value", "block-" + routeSlug + "-level-limit", "Minimum"),
			Link("link-" + routeSlug + "-level-max", "constant-" + routeSlug + "-level-max", "Value", "block-" + routeSlug + "-level-limit", "Maximum"),
			Link("link-" + routeSlug + "-level-response-input", "block-" + routeSlug + "-level-limit", "Value", "block-" + routeSlug + "-level-response", "Input"),
			Link("link-" + routeSlug + "-level-response-time", "constant-" + routeSlug + "-level-response", "Value", "block-" + routeSlug + "-level-response", "TimeConstant"),
			Link("link-system-" + routeSlug + "-level", "block-" + routeSlug + "-level-response", "Value", "output-system-" + routeSlug + "-level", "Value"),
			Link("link-system-" + routeSlug + "-vessel-level", "block-" + routeSlug + "-level-response", "Value", "output-system-" + routeSlug + "-vessel-level", "Value"),
			Link("link-system-" + routeSlug + "-flow-in", levelInput.NodeId, levelInput.Port, "output-system-" + routeSlug + "-flow-in", "Value"),
			Link("link-system-" + routeSlug + "-flow-out", circuitMassFlow.NodeId, circuitMassFlow.Port, "output-system-" + routeSlug + "-flow-out", "Value")
		});
		// Only the inventory block has the retained-mass, net-flow and residual ports, so these
		// diagnostic outputs and their links exist only in stateful mode.
		if (dynamicVessel)
		{
			graph.Nodes.AddRange(new[]
			{
				CanonicalEconomizerOutput("output-system-" + routeSlug + "-retained-mass", $"System · Circuit {circuitNumber}{sideLabel} Evaporator Retained Mass",
					PlantSystemSignalIds.EvaporatorRetainedMass(circuitNumber, instrumentSide), x + 1760, y + 210, circuitNodePrefix),
				CanonicalEconomizerOutput("output-system-" + routeSlug + "-net-mass-flow", $"System · Circuit {circuitNumber}{sideLabel} Evaporator Net Mass Flow",
					PlantSystemSignalIds.EvaporatorNetMassFlow(circuitNumber, instrumentSide), x + 1760, y + 280, circuitNodePrefix),
				CanonicalEconomizerOutput("output-system-" + routeSlug + "-boundary-residual", $"System · Circuit {circuitNumber}{sideLabel} Evaporator Boundary Residual",
					PlantSystemSignalIds.EvaporatorBoundaryResidual(circuitNumber, instrumentSide), x + 1760, y + 350, circuitNodePrefix)
			});
			graph.Links.AddRange(new[]
			{
				Link("link-system-" + routeSlug + "-retained-mass", "block-" + routeSlug + "-level-target", "RetainedMass", "output-system-" + routeSlug + "-retained-mass", "Value"),
				Link("link-system-" + routeSlug + "-net-mass-flow", "block-" + routeSlug + "-level-target", "NetMassFlow", "output-system-" + routeSlug + "-net-mass-flow", "Value"),
				Link("link-system-" + routeSlug + "-boundary-residual", "block-" + routeSlug + "-level-target", "BoundaryResidual", "output-system-" + routeSlug + "-boundary-residual", "Value")
			});
		}
		// Connects the smoothed level to the physical output node added under the identical
		// condition above.
		if (publishPhysicalLevel && !string.IsNullOrWhiteSpace(settings.LevelOutputPointId))
		{
			graph.Links.Add(Link("link-" + routeSlug + "-level-output", "block-" + routeSlug + "-level-response", "Value", "output-" + routeSlug + "-level", "Value"));
		}
	}
}
