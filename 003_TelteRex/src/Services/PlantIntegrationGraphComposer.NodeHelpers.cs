/*
 * Builds the nodes and links of a visual integration graph: outputs tied to canonical system
 * signals, equipment points, blocks, constants and read-only protocol-adapter inputs. Nodes are
 * placed at explicit X/Y coordinates and grouped by a module id. Most helpers only build and
 * return a node for the caller to add. AddStandaloneCondenser instead edits a graph that already
 * holds a water-loop link. It sums evaporator cooling with each compressor's electrical power to
 * get condenser demand, feeds that into a supply block, and then fans the block's ports out to
 * output nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationGraphComposer
{
    /// <summary>
    /// Captures one unsigned integer or decimal number in group 1, e.g. "450.5" from "450.5 kW";
    /// the pattern has no sign or exponent.
    /// </summary>
    private static readonly Regex CapacityToken = new(@"(\d+(?:\.\d+)?)", RegexOptions.Compiled);

    /// <summary>
    /// Eight single-letter port names, A through H.
    /// </summary>
    private static readonly string[] SumPorts = { "A", "B", "C", "D", "E", "F", "G", "H" };
    /// <summary>
    /// Only the module id has a default here; the two variants below it force a caller-given module
    /// and carry their own explanatory comment text.
    /// </summary>
    private static VisualGraphNode CanonicalOutput(string id, string name, SystemSignalId signalId, double x, double y, string moduleId = "water-confirmation") => new() { Id = id, Kind = VisualGraphNodeKind.Output, DisplayName = name, ModuleId = moduleId, SystemPointId = signalId.Value, Comment = "Canonical System result; physical I/O and protocol projections are configured separately.", X = x, Y = y };
    private static VisualGraphNode CanonicalModuleOutput(string id, string name, SystemSignalId signalId, double x, double y, string moduleId) => new() { Id = id, Kind = VisualGraphNodeKind.Output, DisplayName = name, ModuleId = moduleId, SystemPointId = signalId.Value, Comment = "Canonical fan-bank result; protocol endpoints mirror this value independently of fan Unit IDs.", X = x, Y = y };
    /// <summary>
    /// The display name gets the point's tail segment from PointLabel, and the node is nested under
    /// the "equipment-io" parent.
    /// </summary>
    private static VisualGraphNode EconomizerPoint(string id, string name, string pointId, double x, double y, string moduleId) => new() { Id = id, Kind = VisualGraphNodeKind.SystemPoint, DisplayName = name + " · " + PointLabel(pointId), ParentNodeId = "equipment-io", ModuleId = moduleId, SystemPointId = pointId, X = x, Y = y };
    private static VisualGraphNode CanonicalEconomizerOutput(string id, string name, SystemSignalId signalId, double x, double y, string moduleId) => new() { Id = id, Kind = VisualGraphNodeKind.Output, DisplayName = name, ModuleId = moduleId, SystemPointId = signalId.Value, Comment = "Canonical economizer signal; publish it through a protocol map without consuming physical IO.", X = x, Y = y };
    private static VisualGraphNode EconomizerOutput(string id, string name, string pointId, double x, double y, string moduleId, string? logicalRoleId = null) => new() { Id = id, Kind = VisualGraphNodeKind.Output, DisplayName = name + " · " + PointLabel(pointId), ParentNodeId = "equipment-io", ModuleId = moduleId, SystemPointId = pointId, LogicalRoleId = logicalRoleId, X = x, Y = y };
    /// <summary>
    /// Yields a RawRegisterInput node when the topology has a protocol adapter whose RoleId matches
    /// logicalRoleId exactly, ordinal and case-sensitive; otherwise yields a SystemPoint bound to
    /// namedPointId.
    /// </summary>
    private static VisualGraphNode RoleInput(ProjectPlantTopologyDefinition topology, string logicalRoleId, string id, string name, string namedPointId, double x, double y, string consumerModuleId)
    {
        // A null ProtocolAdapters list gives null here, so the named-point fallback is used; if
        // several adapters share the role, the first wins.
        var adapter = topology.ProtocolAdapters?.FirstOrDefault(item => string.Equals(item.RoleId, logicalRoleId, StringComparison.Ordinal));
        if (adapter is null)
        {
            return new VisualGraphNode
            {
                Id = id,
                Kind = VisualGraphNodeKind.SystemPoint,
                DisplayName = name + " · " + PointLabel(namedPointId),
                ParentNodeId = "equipment-io",
                ModuleId = consumerModuleId,
                SystemPointId = namedPointId,
                LogicalRoleId = logicalRoleId,
                X = x,
                Y = y
            };
        }
        // A missing binding or codec becomes a default instance, so the property copies below
        // never dereference null.
        var binding = adapter.RawBinding ?? new RawRegisterBinding();
        var codec = adapter.Codec ?? new RawCodecConfiguration();
        // Binding and codec are copied into new objects rather than shared with the adapter,
        // AllowWrite is forced to false, and the node belongs to "protocol-adapters" with the
        // consumer module recorded only in Comment. With BitIndex 3, UnitId becomes "boolean" and
        // Parameters holds BitIndex = 3; without it, UnitId comes from the codec and Parameters is
        // empty.
        return new VisualGraphNode
        {
            Id = id,
            Kind = VisualGraphNodeKind.RawRegisterInput,
            DisplayName = name + " · " + adapter.DisplayName,
            ParentNodeId = "equipment-io",
            ModuleId = "protocol-adapters",
            LogicalRoleId = logicalRoleId,
            ProtocolAdapterId = adapter.Id,
            UnitId = adapter.BitIndex.HasValue ? "boolean" : codec.UnitId,
            RawBinding = new RawRegisterBinding
            {
                StableDeviceId = binding.StableDeviceId,
                Table = binding.Table,
                Address = binding.Address,
                ValueType = binding.ValueType,
                ByteOrder = binding.ByteOrder,
                WordOrder = binding.WordOrder,
                AllowWrite = false
            },
            RawCodec = new RawCodecConfiguration
            {
                Kind = codec.Kind,
                Scale = codec.Scale,
                Offset = codec.Offset,
                Precision = codec.Precision,
                UnitId = codec.UnitId
            },
            Parameters = adapter.BitIndex.HasValue
                ? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["BitIndex"] = adapter.BitIndex.Value }
                : new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase),
            Comment = $"Read-only protocol adapter for {logicalRoleId}; consumed by {consumerModuleId}.",
            X = x,
            Y = y
        };
    }
    /// <summary>
    /// A null parameters argument becomes a new case-insensitive dictionary, so every block node
    /// carries a non-null Parameters map.
    /// </summary>
    private static VisualGraphNode EconomizerBlock(string id, string name, string type, double x, double y, string moduleId, Dictionary<string, double>? parameters = null, string? comment = null, string? statePolicy = null) => new() { Id = id, Kind = VisualGraphNodeKind.Block, DisplayName = name, ModuleId = moduleId, BlockType = type, Parameters = parameters ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase), Comment = comment, StatePolicy = statePolicy, X = x, Y = y };
    private static VisualGraphNode Constant(string id, string name, double value, string unitId, double x, double y, string moduleId = "water-confirmation", string? comment = null) => new() { Id = id, Kind = VisualGraphNodeKind.Constant, DisplayName = name, ModuleId = moduleId, Value = value, UnitId = unitId, Comment = comment, X = x, Y = y };
    /// <summary>
    /// Always uses the "water-confirmation" module; BlockForModule below builds the same node with
    /// a caller-chosen module.
    /// </summary>
    private static VisualGraphNode Block(string id, string name, string type, double x, double y, string? statePolicy = null, Dictionary<string, double>? parameters = null) => new() { Id = id, Kind = VisualGraphNodeKind.Block, DisplayName = name, ModuleId = "water-confirmation", BlockType = type, StatePolicy = statePolicy, Parameters = parameters ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase), X = x, Y = y };

    private static VisualGraphNode BlockForModule(
        string id,
        string name,
        string type,
        double x,
        double y,
        string moduleId,
        string? statePolicy = null,
        Dictionary<string, double>? parameters = null) =>
        new()
        {
            Id = id,
            Kind = VisualGraphNodeKind.Block,
            DisplayName = name,
            ModuleId = moduleId,
            BlockType = type,
            StatePolicy = statePolicy,
            Parameters = parameters ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase),
            X = x,
            Y = y
        };

    /// <summary>
    /// Returns the text after the last "/points/" marker, e.g. "dev-7/points/SupplyTemp" gives
    /// "SupplyTemp"; an id without the marker comes back whole.
    /// </summary>
    private static string PointLabel(string pointId)
    {
        var marker = pointId.LastIndexOf("/points/", StringComparison.Ordinal);
        return marker < 0 ? pointId : pointId[(marker + "/points/".Length)..];
    }
    /// <summary>
    /// Only these two type names get spaces; any other type is returned unchanged.
    /// </summary>
    private static string EconomizerName(string type) => type switch { "FlashTank" => "Flash Tank", "HeatExchanger" => "Heat Exchanger", _ => type };
    /// <summary>
    /// True only for ids ending in "/points/SparePressure" or "/points/DischargePressure"; a null
    /// id yields false through the "== true" comparison.
    /// </summary>
    private static bool IsEngineeringPressureOutput(string pointId) => pointId?.EndsWith("/points/SparePressure", StringComparison.Ordinal) == true || pointId?.EndsWith("/points/DischargePressure", StringComparison.Ordinal) == true;
    private static SaturationCurve ResolveSaturationCurve(string? refrigerant)
    {
        // Hyphens and spaces are removed and the name is upper-cased, so "r-134a" and "R 134a"
        // both become "R134A".
        var canonical = refrigerant?.Replace("-", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        // Null or unrecognized refrigerants fall back to the same curve as R134A.
        return canonical switch
        {
            "R143A" => new SaturationCurve(-17.5, 0.31),
            "R410A" => new SaturationCurve(-28, 0.24),
            "R1234ZE" => new SaturationCurve(-12, 0.34),
            "R515B" => new SaturationCurve(-12, 0.34),
            "R513A" => new SaturationCurve(-11, 0.34),
            "R134A" => new SaturationCurve(-12, 0.35),
            _ => new SaturationCurve(-12, 0.35)
        };
    }
    /// <summary>
    /// Picks the first node whose Id matches exactly and returns its Value; fallback is used when
    /// the graph is null, no node matches, or the lookup yields no value.
    /// </summary>
    private static double ConstantValue(VisualIntegrationGraphDocument? graph, string id, double fallback) => graph?.Nodes.FirstOrDefault(item => item.Id == id)?.Value ?? fallback;
    private static VisualGraphLink Link(string id, string sourceId, string sourcePort, string targetId, string targetPort) => new() { Id = id, SourceNodeId = sourceId, SourcePort = sourcePort, TargetNodeId = targetId, TargetPort = targetPort };

    /// <summary>
    /// Places the new nodes 180 units below the lowest existing node. Demand is the evaporator
    /// cooling source plus each compressor's ActualPower, summed and linked into a
    /// StandaloneCondenserSupply block whose ports feed seven output nodes.
    /// </summary>
    private static void AddStandaloneCondenser(
        VisualIntegrationGraphDocument graph,
        ProjectPlantTopologyDefinition topology,
        ProjectWaterSystemDefinition condenser,
        SignalSource proof,
        double supply)
    {
        // Max throws on an empty node list, so the graph must already contain nodes.
        var y = graph.Nodes.Max(n => n.Y) + 180;
        // Single throws unless exactly one link enters block-water-loop on its Cooling port, so
        // the water loop must be composed before this call.
        var cooling = graph.Links.Single(l => l.TargetNodeId == "block-water-loop" && l.TargetPort == "Cooling");
        // The cooling signal's source node and port are reused directly as the first demand term.
        var demand = new List<SignalSource> { new(cooling.SourceNodeId, cooling.SourcePort) };
        // Ordering by Number fixes the order of the demand terms; compressor 2 sits at y + 130.
        foreach (var compressor in topology.Compressors.OrderBy(c => c.Number))
        {
            var power = new VisualGraphNode
            {
                Id = $"point-standalone-condenser-power-{compressor.Number}",
                ModuleId = StandaloneCondenserModule,
                Kind = VisualGraphNodeKind.SystemPoint,
                SystemPointId = compressor.StableDeviceId + "/points/ActualPower",
                DisplayName = $"Compressor {compressor.Number} electrical power",
                X = 30,
                Y = y + 65 * compressor.Number
            };
            graph.Nodes.Add(power);
            demand.Add(new SignalSource(power.Id, "Value"));
        }
        // The returned SignalSource names the sum's node and port, which are linked into the
        // supply block's Demand port below.
        var sum = AddSignalSum(graph, "block-standalone-condenser-demand", "Condenser heat demand", demand, 340, y, StandaloneCondenserModule, "Evaporator cooling plus compressor electrical input.");
        // A full-scale flow of zero or less falls back to the normal flow, e.g. 0 kg/s uses
        // NormalFlowKgPerSecond.
        var full = condenser.Confirmation.AnalogFullScaleKgPerSecond;
        graph.Nodes.Add(BlockForModule("block-standalone-condenser", "Standalone condenser-water supply", "StandaloneCondenserSupply", 650, y, StandaloneCondenserModule, parameters: new Dictionary<string, double>
        {
            ["SupplyCelsius"] = supply,
            ["FullFlowKgPerSecond"] = full > 0 ? full : condenser.Confirmation.NormalFlowKgPerSecond,
            ["WaterHeatCapacityKjPerKgK"] = condenser.Confirmation.WaterHeatCapacityKjPerKgK
        }));
        graph.Links.Add(Link("link-standalone-condenser-demand", sum.NodeId, sum.Port, "block-standalone-condenser", "Demand"));
        graph.Links.Add(Link("link-standalone-condenser-proof", proof.NodeId, proof.Port, "block-standalone-condenser", "Proven"));
        // Flow percent is taken from the "condenser-block-water-flow-select" node's Value port,
        // referenced only by id.
        graph.Links.Add(Link("link-standalone-condenser-flow", "condenser-block-water-flow-select", "Value", "block-standalone-condenser", "FlowPercent"));
        // Seven (port, point) pairs; Supply and Return each appear twice, once for the condenser's
        // configured temperature points and once for the canonical entering/leaving signals. The
        // index gives ids output-standalone-condenser-0 to -6 and a 65-unit vertical step.
        foreach (var (pair, index) in new[] { ("Supply", condenser.EnteringTemperaturePointId), ("Return", condenser.LeavingTemperaturePointId), ("Supply", PlantSystemSignalIds.WaterEnteringTemperature(condenser.Id).Value), ("Return", PlantSystemSignalIds.WaterLeavingTemperature(condenser.Id).Value), ("Demand", PlantSystemSignalIds.PlantHeatRejectionDemand().Value), ("Rejected", PlantSystemSignalIds.PlantHeatRejection().Value), ("Unmet", PlantSystemSignalIds.PlantUnmetHeatRejection().Value) }.Select((pair, index) => (pair, index)))
        {
            var (port, pointId) = pair;
            var id = "output-standalone-condenser-" + index;
            graph.Nodes.Add(Output(id, "Standalone condenser · " + port, pointId, 960, y + index * 65, moduleId: StandaloneCondenserModule));
            graph.Links.Add(Link("link-" + id, "block-standalone-condenser", port, id, "Value"));
        }
    }

    /// <summary>
    /// Identifies a link source as a node id and output port pair.
    /// </summary>
    private sealed record SignalSource(string NodeId, string Port);
    private sealed record CircuitLiquidRouteGroup(string Side, string MonitoringLocation, ProjectValveActuatorGroupDefinition Group);
    /// <summary>
    /// Holds a total flow source plus per-side sources keyed by side name.
    /// </summary>
    private sealed record FlashTankInletFlowResult(SignalSource Total, IReadOnlyDictionary<string, SignalSource> BySide);
}
