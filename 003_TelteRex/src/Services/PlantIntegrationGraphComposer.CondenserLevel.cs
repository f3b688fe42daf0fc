/*
 * Adds one circuit side's condenser-level mass-balance model to a visual integration graph.
 * Compressor discharge flow is the inlet. The outlet is the sum of the supplied circuit outlet
 * flows plus an optional capacity-weighted direct liquid valve route, which AddValveGroupPosition
 * builds. The level block's output is clamped to the configured window, filtered by a response
 * block, and then published to system outputs and optionally to a physical point.
 * SelectValveRouteGroup copies a valve group and leaves enabled only the valves routed to one
 * destination, keeping every slot so that valve numbering stays stable. Node and link ids come
 * from the circuit number and the lowercased side, so each link must use exactly the same id
 * strings as the nodes it joins.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Builds the canonical hydrated-plant graph from the authoritative project topology and
/// explicitly configured input/output I/O roles.
/// </summary>
public sealed partial class PlantIntegrationGraphComposer
{
/// <summary>
/// Builds condenser nodes and links in place on graph. If there are no outlet flows and no enabled
/// direct valve, it returns before adding any level node. The x and y arguments anchor the layout,
/// and every node is placed at a fixed offset from them.
/// </summary>
private static void AddCondenserLevelModel(
VisualIntegrationGraphDocument graph,
ProjectPlantTopologyDefinition topology,
int circuitNumber,
ProjectCondenserLevelSettings settings,
ProjectValveActuatorGroupDefinition? directValveGroup,
SignalSource dischargeMassFlow,
IReadOnlyList<SignalSource> circuitOutletMassFlows,
double x,
double y)
{
// Ids use the lowercased side, while display names keep settings.Side as given. For example,
// circuit 2 with side "A" gives condenserId "condenser-2a" and moduleId "condenser-level-2a".
var sideId = settings.Side.ToLowerInvariant();
var condenserId = $"condenser-{circuitNumber}{sideId}";
var moduleId = $"condenser-level-{circuitNumber}{sideId}";
var condenserName = $"Circuit {circuitNumber} Condenser Level {settings.Side}";
// ToList makes a new list, so appending the direct route below does not change the caller's
// collection.
var outletMassFlowSources = circuitOutletMassFlows.ToList();

// Returns null when the group is null or has no enabled valves. The role lambdas receive the
// 1-based slot number, so each role id names the physical valve slot.
var directLiquidMassFlow = AddValveGroupPosition(
graph,
topology,
directValveGroup,
condenserId + "-direct-liquid",
$"Circuit {circuitNumber} Side {settings.Side} Direct Liquid",
moduleId,
x + 20,
y + 230,
index => PlantIoRoles.CondenserLevel(circuitNumber, settings.Side, $"DownstreamValveCommand{index}"),
index => PlantIoRoles.CondenserLevel(circuitNumber, settings.Side, $"DownstreamValvePositionFeedback{index}"));
if (directLiquidMassFlow is not null)
{
// Turns the effective valve position into a mass flow, scaled by the configured design mass flow.
graph.Nodes.Add(EconomizerBlock(
$"block-{condenserId}-direct-outlet-flow",
$"Circuit {circuitNumber} Side {settings.Side} Direct Liquid Mass Flow",
"ValveMassFlow",
x + 650,
y + 230,
moduleId,
new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
{
["DesignMassFlowKgPerSecond"] = settings.DesignMassFlowKgPerSecond
},
"Capacity-weighted flow through up to three parallel physical EXVs on one logical direct liquid route.",
null));
graph.Links.Add(Link(
$"link-{condenserId}-direct-valve-outlet-flow",
directLiquidMassFlow.NodeId,
directLiquidMassFlow.Port,
$"block-{condenserId}-direct-outlet-flow",
"ValvePosition"));
// The direct route joins the outlet sources, so it is summed with the matching circuit outlet
// flows.
outletMassFlowSources.Add(new SignalSource($"block-{condenserId}-direct-outlet-flow", "MassFlow"));
}

SignalSource levelOutletMassFlow;
// A non-null direct flow always adds a source, so the else branch runs only when both the circuit
// outlets and the direct route are absent.
if (outletMassFlowSources.Count > 0)
{
var outletSum = AddSignalSum(
graph,
$"block-{condenserId}-circuit-liquid-outlet-sum",
$"{condenserName} Circuit-owned Liquid-line Outlet Flow",
outletMassFlowSources,
x + 420,
y + 80,
moduleId,
"Sums matching FTE inlet routes and this side's capacity-weighted direct liquid route.");
// A scale of 1 passes the sum through unchanged and gives one "Value" port. Both the level block
// and the flow-out output read that port.
graph.Nodes.Add(EconomizerBlock(
$"block-{condenserId}-outlet-flow",
$"{condenserName} Circuit-owned Outlet Mass Flow",
"Scale",
x + 650,
y + 80,
moduleId,
new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
{
["Scale"] = 1
},
"Condenser inventory falls with total flow through every logical liquid route assigned to this side.",
null));
graph.Links.Add(Link(
$"link-{condenserId}-circuit-liquid-outlet-flow",
outletSum.NodeId,
outletSum.Port,
$"block-{condenserId}-outlet-flow",
"A"));
levelOutletMassFlow = new SignalSource($"block-{condenserId}-outlet-flow", "Value");
}
else
{
// Nothing has been added to the graph at this point, because a null direct flow means the valve
// helper created no nodes.
return;
}

// The mode check is an exact, case-sensitive comparison, and any other value selects the
// equilibrium target block. The two block types expose their level on different ports, so
// targetPort must match the chosen type.
var stateful = settings.VesselModelMode == "StatefulInventory";
var targetPort = stateful ? "LevelPercent" : "LevelTarget";
// The stateful model integrates flow over a liquid mass span and starts at the nominal level. The
// equilibrium model instead uses the design flow and the inlet and outlet gains around the nominal
// level.
var levelParameters = stateful
? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
{
["EffectiveLiquidMassSpanKg"] = settings.EffectiveLiquidMassSpanKg,
["InitialLevelPercent"] = settings.NominalLevelPercent,
["MinimumLevelPercent"] = settings.MinimumLevelPercent,
["MaximumLevelPercent"] = settings.MaximumLevelPercent
}
: new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
{
["DesignMassFlowKgPerSecond"] = settings.DesignMassFlowKgPerSecond,
["NominalLevelPercent"] = settings.NominalLevelPercent,
["InletMassFlowGainPercent"] = settings.InletMassFlowGainPercent,
["OutletMassFlowGainPercent"] = settings.OutletMassFlowGainPercent
};
// Only the stateful inventory block preserves its state on reload, and the response filter resets
// on activation. The configured constant is a boolean 1 with no incoming links.
graph.Nodes.AddRange(new[]
{
Constant($"constant-{condenserId}-configured", $"{condenserName} · Configured", 1, "boolean", x, y,
moduleId, "Water-cooled condenser inventory: compressor discharge flow raises level; circuit liquid-line flow lowers it."),
EconomizerBlock($"block-{condenserId}-level-target", $"{condenserName} Mass-balance Target",
stateful ? "RefrigerantVesselInventory" : "VesselLevelTarget", x + 900, y,
moduleId, levelParameters,
stateful
? $"Stateful inventory integrates inlet minus outlet flow across {settings.EffectiveLiquidMassSpanKg:0.###} kg; boundary residual remains visible."
: "Legacy equilibrium target: opening the circuit outlet EXVs removes condenser inventory and lowers level.",
stateful ? ReusableBlockStatePolicy.PreserveOnReload.ToString() : null),
Constant($"constant-{condenserId}-minimum-level", $"Minimum Level · {settings.MinimumLevelPercent:0.###}%",
settings.MinimumLevelPercent, "percent", x + 900, y + 82, moduleId),
Constant($"constant-{condenserId}-maximum-level", $"Maximum Level · {settings.MaximumLevelPercent:0.###}%",
settings.MaximumLevelPercent, "percent", x + 900, y + 150, moduleId),
EconomizerBlock($"block-{condenserId}-level-limits", $"{condenserName} Limits",
"Clamp", x + 1150, y, moduleId, null,
$"Configured operating window {settings.MinimumLevelPercent:0.###}-{settings.MaximumLevelPercent:0.###}%",
null),
Constant($"constant-{condenserId}-response", $"Level Response · {settings.LevelResponseSeconds:0.###} s",
settings.LevelResponseSeconds, "s", x + 1150, y + 82, moduleId),
EconomizerBlock($"block-{condenserId}-response", $"{condenserName} Response",
"SensorResponse", x + 1400, y, moduleId, null,
"Deterministic bounded response to the explicit inlet-minus-outlet refrigerant mass balance.",
ReusableBlockStatePolicy.ResetOnActivation.ToString()),
CanonicalEconomizerOutput($"output-system-{condenserId}-level",
$"System · {condenserName}", PlantSystemSignalIds.CondenserLevel(circuitNumber, settings.Side), x + 1660, y, moduleId),
CanonicalEconomizerOutput($"output-system-{condenserId}-flow-in",
$"System · {condenserName} Mass Flow In", PlantSystemSignalIds.CondenserMassFlowIn(circuitNumber, settings.Side), x + 1660, y + 70, moduleId),
CanonicalEconomizerOutput($"output-system-{condenserId}-flow-out",
$"System · {condenserName} Mass Flow Out", PlantSystemSignalIds.CondenserMassFlowOut(circuitNumber, settings.Side), x + 1660, y + 140, moduleId)
});
// This condition must stay identical to the one guarding the physical-level link further down.
// Otherwise a link would point at a missing node, or the node would be left unconnected.
if (settings.PublishLevelOutput && !string.IsNullOrWhiteSpace(settings.LevelOutputPointId))
{
graph.Nodes.Add(EconomizerOutput($"output-{condenserId}-level", condenserName,
settings.LevelOutputPointId!, x + 1660, y + 210, moduleId,
PlantIoRoles.CondenserLevel(circuitNumber, settings.Side, "Level")));
}
// The chain runs from flows to the level block, then through its target port into the clamp
// bounded by the min and max constants. The clamp feeds the response filter, which uses the
// response time constant. The system flow outputs take the raw discharge and summed outlet
// signals, not values from the level block.
graph.Links.AddRange(new[]
{
Link($"link-{condenserId}-mass-flow-in", dischargeMassFlow.NodeId, dischargeMassFlow.Port,
$"block-{condenserId}-level-target", "MassFlowIn"),
Link($"link-{condenserId}-mass-flow-out", levelOutletMassFlow.NodeId, levelOutletMassFlow.Port,
$"block-{condenserId}-level-target", "MassFlowOut"),
Link($"link-{condenserId}-target-limit", $"block-{condenserId}-level-target", targetPort,
$"block-{condenserId}-level-limits", "Input"),
Link($"link-{condenserId}-minimum", $"constant-{condenserId}-minimum-level", "Value",
$"block-{condenserId}-level-limits", "Minimum"),
Link($"link-{condenserId}-maximum", $"constant-{condenserId}-maximum-level", "Value",
$"block-{condenserId}-level-limits", "Maximum"),
Link($"link-{condenserId}-response-input", $"block-{condenserId}-level-limits", "Value",
$"block-{condenserId}-response", "Input"),
Link($"link-{condenserId}-response-time", $"constant-{condenserId}-response", "Value",
$"block-{condenserId}-response", "TimeConstant"),
Link($"link-system-{condenserId}-level", $"block-{condenserId}-response", "Value",
$"output-system-{condenserId}-level", "Value"),
Link($"link-system-{condenserId}-flow-in", dischargeMassFlow.NodeId, dischargeMassFlow.Port,
$"output-system-{condenserId}-flow-in", "Value"),
Link($"link-system-{condenserId}-flow-out", levelOutletMassFlow.NodeId, levelOutletMassFlow.Port,
$"output-system-{condenserId}-flow-out", "Value")
});
// The stateful block exposes retained mass, net mass flow and boundary residual as extra ports, so
// those are published only in that mode.
if (stateful)
{
graph.Nodes.AddRange(new[]
{
CanonicalEconomizerOutput($"output-system-{condenserId}-retained-mass",
$"System · {condenserName} Retained Mass", PlantSystemSignalIds.CondenserRetainedMass(circuitNumber, settings.Side), x + 1660, y + 210, moduleId),
CanonicalEconomizerOutput($"output-system-{condenserId}-net-mass-flow",
$"System · {condenserName} Net Mass Flow", PlantSystemSignalIds.CondenserNetMassFlow(circuitNumber, settings.Side), x + 1660, y + 280, moduleId),
CanonicalEconomizerOutput($"output-system-{condenserId}-boundary-residual",
$"System · {condenserName} Boundary Residual", PlantSystemSignalIds.CondenserBoundaryResidual(circuitNumber, settings.Side), x + 1660, y + 350, moduleId)
});
graph.Links.AddRange(new[]
{
Link($"link-system-{condenserId}-retained-mass", $"block-{condenserId}-level-target", "RetainedMass",
$"output-system-{condenserId}-retained-mass", "Value"),
Link($"link-system-{condenserId}-net-mass-flow", $"block-{condenserId}-level-target", "NetMassFlow",
$"output-system-{condenserId}-net-mass-flow", "Value"),
Link($"link-system-{condenserId}-boundary-residual", $"block-{condenserId}-level-target", "BoundaryResidual",
$"output-system-{condenserId}-boundary-residual", "Value")
});
}
if (settings.PublishLevelOutput && !string.IsNullOrWhiteSpace(settings.LevelOutputPointId))
{
graph.Links.Add(Link($"link-{condenserId}-physical-level", $"block-{condenserId}-response", "Value",
$"output-{condenserId}-level", "Value"));
}
}

/// <summary>
/// Returns a single signal for a valve group's effective position. It is null when no valve is
/// enabled, the one valve's weighted node when only one is enabled, and otherwise a Sum block over
/// the weighted nodes.
/// </summary>
private static SignalSource? AddValveGroupPosition(
VisualIntegrationGraphDocument graph,
ProjectPlantTopologyDefinition topology,
ProjectValveActuatorGroupDefinition? group,
string prefix,
string label,
string moduleId,
double x,
double y,
Func<int, string> commandRoleId,
Func<int, string> feedbackRoleId)
{
// The slot index is captured before filtering, so disabled valves keep their place in the
// numbering. If slot 1 is disabled, the enabled valves are still numbered "valve-2" and "valve-3".
var valves = (group?.Valves ?? [])
.Select((valve, slotIndex) => (valve, slotIndex))
.Where(item => item.valve.Enabled)
.ToArray();
if (valves.Length == 0)
return null;

// The total covers enabled valves only, so the shares of the built valves add up to 1. Weights of
// 2 and 1 give scales of 0.667 and 0.333.
var totalCapacityWeight = valves.Sum(item => item.valve.CapacityWeight);
var valveOutputs = new List<SignalSource>(valves.Length);
for (var i = 0; i < valves.Length; i++)
{
var (valve, slotIndex) = valves[i];
var canonicalValveNumber = slotIndex + 1;
var valvePrefix = $"{prefix}-valve-{canonicalValveNumber}";
// Measured position feedback takes precedence whenever a point id is present. Otherwise the
// command point and the command role act as the position source.
var positionIsFeedback = !string.IsNullOrWhiteSpace(valve.PositionFeedbackPointId);
var sourcePointId = positionIsFeedback ? valve.PositionFeedbackPointId! : valve.CommandPointId!;
var sourceRoleId = positionIsFeedback ? feedbackRoleId(canonicalValveNumber) : commandRoleId(canonicalValveNumber);
var sourceDescription = positionIsFeedback ? "Position Feedback" : "Command";

// Each valve gets its own chain: a source input, min/max constants, a clamp, a response filter
// with a time constant, and a capacity-share scale. Each valve's row sits 112 units below the
// previous one.
graph.Nodes.AddRange(new[]
{
RoleInput(
topology,
sourceRoleId,
$"point-{valvePrefix}-position-source",
$"{label} · {valve.DisplayName} {sourceDescription}",
sourcePointId,
x,
y + i * 112,
moduleId),
Constant($"constant-{valvePrefix}-minimum",
$"{valve.DisplayName} Minimum · {valve.MinimumPositionPercent:0.###}%",
valve.MinimumPositionPercent, "percent", x + 210, y + i * 112 + 50, moduleId),
Constant($"constant-{valvePrefix}-maximum",
$"{valve.DisplayName} Maximum · {valve.MaximumPositionPercent:0.###}%",
valve.MaximumPositionPercent, "percent", x + 210, y + i * 112 + 82, moduleId),
EconomizerBlock($"block-{valvePrefix}-limits",
$"{label} · {valve.DisplayName} Limits", "Clamp", x + 420, y + i * 112, moduleId, null,
$"Fail position {valve.FailPositionPercent:0.###}%; source function '{valve.PointConfigFunction}'.",
null),
Constant($"constant-{valvePrefix}-response",
$"{valve.DisplayName} Response · {valve.ResponseSeconds:0.###} s",
valve.ResponseSeconds, "s", x + 420, y + i * 112 + 60, moduleId),
EconomizerBlock($"block-{valvePrefix}-response",
$"{label} · {valve.DisplayName} Position", "SensorResponse", x + 630, y + i * 112, moduleId, null,
positionIsFeedback
? $"Measured physical position feedback with configured filtering; capacity weight {valve.CapacityWeight:0.###}."
: $"Command-based physical actuator response fallback; capacity weight {valve.CapacityWeight:0.###}.",
ReusableBlockStatePolicy.ResetOnActivation.ToString()),
EconomizerBlock($"block-{valvePrefix}-weight", $"{label} · {valve.DisplayName} Capacity Share",
"Scale", x + 840, y + i * 112, moduleId,
new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
{
["Scale"] = valve.CapacityWeight / totalCapacityWeight
},
"Converts physical position into its normalized share of total installed valve capacity.",
null)
});
graph.Links.AddRange(new[]
{
Link($"link-{valvePrefix}-position-source", $"point-{valvePrefix}-position-source", "Value",
$"block-{valvePrefix}-limits", "Input"),
Link($"link-{valvePrefix}-minimum", $"constant-{valvePrefix}-minimum", "Value",
$"block-{valvePrefix}-limits", "Minimum"),
Link($"link-{valvePrefix}-maximum", $"constant-{valvePrefix}-maximum", "Value",
$"block-{valvePrefix}-limits", "Maximum"),
Link($"link-{valvePrefix}-response-input", $"block-{valvePrefix}-limits", "Value",
$"block-{valvePrefix}-response", "Input"),
Link($"link-{valvePrefix}-response-time", $"constant-{valvePrefix}-response", "Value",
$"block-{valvePrefix}-response", "TimeConstant"),
Link($"link-{valvePrefix}-weight", $"block-{valvePrefix}-response", "Value",
$"block-{valvePrefix}-weight", "A")
});
valveOutputs.Add(new SignalSource($"block-{valvePrefix}-weight", "Value"));
}

// With one valve, its share equals 1, so the weighted node already carries the full effective
// position and no sum block is needed.
if (valveOutputs.Count == 1)
return valveOutputs[0];

graph.Nodes.Add(EconomizerBlock($"block-{prefix}-effective-position", $"{label} Effective Position",
"Sum", x + 1060, y, moduleId, null,
"Capacity-weighted normalized position; repeated physical EXVs are not averaged by count.",
null));
// Valve outputs map to ports A, B and C in enabled order.
string[] sumInputPorts = ["A", "B", "C"];
for (var i = 0; i < valveOutputs.Count; i++)
{
graph.Links.Add(Link(
$"link-{prefix}-effective-position-{i + 1}",
valveOutputs[i].NodeId,
valveOutputs[i].Port,
$"block-{prefix}-effective-position",
sumInputPorts[i]));
}

return new SignalSource($"block-{prefix}-effective-position", "Value");
}

/// <summary>
/// Always returns a new group, even when source is null. A null source gives an empty valve list
/// and an id of "-" plus the lowercased destination. Every valve is copied, but a valve stays
/// enabled only if it was already enabled and its route destination matches exactly, including
/// case. Keeping the non-matching valves preserves slot positions for numbering in
/// AddValveGroupPosition.
/// </summary>
private static ProjectValveActuatorGroupDefinition? SelectValveRouteGroup(
ProjectValveActuatorGroupDefinition? source,
string routeDestination)
{
return new ProjectValveActuatorGroupDefinition
{
Id = source?.Id + "-" + routeDestination.ToLowerInvariant(),
DisplayName = source?.DisplayName ?? string.Empty,
Valves = (source?.Valves ?? [])
.Select(valve => new ProjectPhysicalExvDefinition
{
Id = valve.Id,
DisplayName = valve.DisplayName,
Enabled = valve.Enabled && string.Equals(
valve.RouteDestination,
routeDestination,
StringComparison.Ordinal),
CommandPointId = valve.CommandPointId,
PositionFeedbackPointId = valve.PositionFeedbackPointId,
RouteDestination = valve.RouteDestination,
CapacityWeight = valve.CapacityWeight,
ResponseSeconds = valve.ResponseSeconds,
MinimumPositionPercent = valve.MinimumPositionPercent,
MaximumPositionPercent = valve.MaximumPositionPercent,
FailPositionPercent = valve.FailPositionPercent,
PointConfigFunction = valve.PointConfigFunction,
Provenance = valve.Provenance,
EquipmentDeviceId = valve.EquipmentDeviceId
})
.ToList()
};
}
}
