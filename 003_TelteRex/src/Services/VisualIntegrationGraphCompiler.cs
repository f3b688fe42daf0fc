/*
 * Turns a visual integration graph into a compiled water-loop plan, or into a failed result that
 * carries diagnostics. Compile works in stages. First it rejects duplicate or blank IDs. Next it
 * checks named points, links, port units and single drivers, and orders the signal nodes
 * topologically. Last, BuildPlan resolves compressors, register targets and loop constants. Every
 * stage adds to one shared diagnostics list, and any Error in it stops compilation at the next
 * checkpoint. Exceptions thrown while building the plan are caught and turned into a
 * CompileFailure diagnostic, so callers get a result rather than an exception for a bad graph.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Compiles the visual reference graph into the immutable plan consumed by the generic water-loop runtime.
/// </summary>
public sealed class VisualIntegrationGraphCompiler
{
    /// <summary>
    /// Registry used to check that named points exist, to look up their units, Modbus bindings and
    /// device IDs, and to read live values for numeric inputs.
    /// </summary>
    private readonly SystemPointRegistry _registry;

    public VisualIntegrationGraphCompiler(SystemPointRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    /// <summary>
    /// Returns Success=true with a plan only when no Error diagnostic was recorded; otherwise the
    /// plan is null and the result carries all diagnostics gathered so far.
    /// </summary>
    public VisualGraphCompileResult Compile(VisualIntegrationGraphDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var diagnostics = new List<VisualGraphDiagnostic>();

        // Grouping is ordinal, so IDs that differ only in case count as distinct nodes.
        foreach (var duplicateNode in document.Nodes.GroupBy(node => node.Id, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
        {
            diagnostics.Add(Error("DuplicateNode", $"Node ID '{duplicateNode.Key}' is used more than once."));
        }

        foreach (var duplicateLink in document.Links.GroupBy(link => link.Id, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
        {
            diagnostics.Add(Error("DuplicateLink", $"Link ID '{duplicateLink.Key}' is used more than once."));
        }

        foreach (var node in document.Nodes.Where(node =>
            string.IsNullOrWhiteSpace(node.Id) || string.IsNullOrWhiteSpace(node.DisplayName)))
        {
            diagnostics.Add(Error("InvalidNode", "Every visual element requires a stable ID and display name.", nodeId: node.Id));
        }

        // This first checkpoint must pass before the dictionary is built below, because duplicate
        // or null IDs would make ToDictionary throw.
        if (diagnostics.Any(item => item.Severity == VisualGraphDiagnosticSeverity.Error))
        {
            return Failed(diagnostics);
        }

        var nodes = document.Nodes.ToDictionary(node => node.Id, StringComparer.Ordinal);
        // These three checks all run before the next checkpoint, so one compile reports every
        // point, link and cycle problem together rather than only the first.
        ValidatePoints(document, diagnostics);
        ValidateLinks(document, nodes, diagnostics);
        var executionOrder = ValidateCycles(document, nodes, diagnostics);

        if (diagnostics.Any(item => item.Severity == VisualGraphDiagnosticSeverity.Error))
        {
            return Failed(diagnostics);
        }

        try
        {
            // BuildPlan can add diagnostics and then throw, or throw on a configuration problem;
            // in either case the exception ends up as a failed result here.
            var plan = BuildPlan(document, nodes, executionOrder, diagnostics);
            return diagnostics.Any(item => item.Severity == VisualGraphDiagnosticSeverity.Error)
                ? Failed(diagnostics)
                : new VisualGraphCompileResult(true, plan, Array.AsReadOnly(diagnostics.ToArray()));
        }
        catch (Exception ex)
        {
            // The exception message becomes the diagnostic text, which is why BuildPlan's
            // exceptions carry user-facing wording.
            diagnostics.Add(Error("CompileFailure", ex.Message));
            return Failed(diagnostics);
        }
    }

    /// <summary>
    /// Only SystemPoint and Output nodes bind to registry points; a node with no point ID gets
    /// MissingPoint and is not looked up.
    /// </summary>
    private void ValidatePoints(VisualIntegrationGraphDocument document, ICollection<VisualGraphDiagnostic> diagnostics)
    {
        foreach (var node in document.Nodes.Where(node =>
            node.Kind is VisualGraphNodeKind.SystemPoint or VisualGraphNodeKind.Output))
        {
            if (string.IsNullOrWhiteSpace(node.SystemPointId))
            {
                diagnostics.Add(Error("MissingPoint", $"'{node.DisplayName}' does not select a named system point.", nodeId: node.Id));
                continue;
            }

            var pointId = new SystemPointId(node.SystemPointId);
            if (!_registry.TryGetDefinition(pointId, out _))
            {
                diagnostics.Add(Error("UnknownPoint",
                    $"Named point '{node.SystemPointId}' is not available in the current system.", nodeId: node.Id));
            }
        }
    }

    /// <summary>
    /// A link whose source or target node is missing skips its port checks, so a dangling link
    /// yields one diagnostic rather than several.
    /// </summary>
    private void ValidateLinks(
        VisualIntegrationGraphDocument document,
        IReadOnlyDictionary<string, VisualGraphNode> nodes,
        ICollection<VisualGraphDiagnostic> diagnostics)
    {
        foreach (var link in document.Links)
        {
            if (!nodes.TryGetValue(link.SourceNodeId, out var source))
            {
                diagnostics.Add(Error("MissingSource", $"Link '{link.Id}' has no source element.", linkId: link.Id));
                continue;
            }

            if (!nodes.TryGetValue(link.TargetNodeId, out var target))
            {
                diagnostics.Add(Error("MissingTarget", $"Link '{link.Id}' has no target element.", linkId: link.Id));
                continue;
            }

            // A null dimension means the port is unknown for that node kind or block type; both
            // ends are checked so that each bad end is reported.
            var outputDimension = ResolveOutputDimension(source, link.SourcePort);
            var inputDimension = ResolveInputDimension(target, link.TargetPort);
            if (outputDimension is null)
            {
                diagnostics.Add(Error("UnknownOutputPort",
                    $"'{source.DisplayName}' has no output named '{link.SourcePort}'.", nodeId: source.Id, linkId: link.Id));
            }

            if (inputDimension is null)
            {
                diagnostics.Add(Error("UnknownInputPort",
                    $"'{target.DisplayName}' has no input named '{link.TargetPort}'.", nodeId: target.Id, linkId: link.Id));
            }

            // Dimensions are compared as plain strings, so "Power" from a Cooling output only
            // matches an input that also resolves to "Power".
            if (outputDimension is not null && inputDimension is not null && outputDimension != inputDimension)
            {
                diagnostics.Add(Error("UnitMismatch",
                    $"Cannot connect {source.DisplayName} ({FriendlyDimension(outputDimension)}) to " +
                    $"{target.DisplayName} · {link.TargetPort} ({FriendlyDimension(inputDimension)}). " +
                    "Choose a point with compatible HVAC units.", nodeId: target.Id, linkId: link.Id));
            }
        }

        // Groups on target node and port; for example two links both feeding WaterLoop.Flow form
        // one group of two and raise MultipleDrivers. SourceNode later depends on this to find at
        // most one link per input.
        foreach (var inputGroup in document.Links.GroupBy(link => (link.TargetNodeId, link.TargetPort)))
        {
            if (inputGroup.Count() > 1)
            {
                diagnostics.Add(Error("MultipleDrivers",
                    $"Input '{inputGroup.Key.Item2}' on '{inputGroup.Key.TargetNodeId}' has multiple sources.",
                    nodeId: inputGroup.Key.TargetNodeId));
            }
        }
    }

    /// <summary>
    /// Kahn's topological sort over every non-equipment node. It returns the nodes reached in
    /// dependency order and records DirectCycle when some nodes can never reach zero incoming
    /// edges.
    /// </summary>
    private static IReadOnlyList<string> ValidateCycles(
        VisualIntegrationGraphDocument document,
        IReadOnlyDictionary<string, VisualGraphNode> nodes,
        ICollection<VisualGraphDiagnostic> diagnostics)
    {
        // Equipment nodes are left out, so links to or from equipment are ignored by the ordering.
        var vertices = new HashSet<string>(
            nodes.Values.Where(node => node.Kind != VisualGraphNodeKind.Equipment).Select(node => node.Id),
            StringComparer.Ordinal);
        var incoming = vertices.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);
        var outgoing = vertices.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);

        foreach (var link in document.Links)
        {
            // Links that touch equipment or reference unknown nodes are skipped here;
            // ValidateLinks reports the unknown ones.
            if (!vertices.Contains(link.SourceNodeId) || !vertices.Contains(link.TargetNodeId))
            {
                continue;
            }

            // Edges leaving a DelayMemory block are not counted, which cuts a feedback loop at
            // that block. For example A→Delay→A orders as A then Delay with no cycle error.
            if (nodes[link.SourceNodeId].BlockType == "DelayMemory")
            {
                continue; // break explicit feedback explicitly identified by the user
            }

            outgoing[link.SourceNodeId].Add(link.TargetNodeId);
            incoming[link.TargetNodeId]++;
        }

        // Ordinal sorting of the starting set and of each node's targets makes the order
        // deterministic for the same graph, which the plan fingerprint relies on.
        var ready = new Queue<string>(incoming.Where(item => item.Value == 0).Select(item => item.Key)
            .OrderBy(id => id, StringComparer.Ordinal));
        var order = new List<string>();

        while (ready.Count > 0)
        {
            var id = ready.Dequeue();
            order.Add(id);
            foreach (var target in outgoing[id].OrderBy(value => value, StringComparer.Ordinal))
            {
                incoming[target]--;
                if (incoming[target] == 0)
                {
                    ready.Enqueue(target);
                }
            }
        }

        // Example: with only A→B and B→A, neither node starts with zero incoming edges, so the
        // order stays empty, 0 ≠ 2, and both names are listed. Nodes downstream of a cycle also
        // keep positive counts, so they appear in the message too.
        if (order.Count != vertices.Count)
        {
            var involved = incoming.Where(item => item.Value > 0).Select(item => nodes[item.Key].DisplayName);
            diagnostics.Add(Error("DirectCycle",
                "Direct signal cycle detected through " + string.Join(" → ", involved) +
                ". Insert an explicit Delay / Memory block for controlled feedback."));
        }

        return Array.AsReadOnly(order.ToArray());
    }

    /// <summary>
    /// Expects a graph that already passed validation. It records ReferenceGraph diagnostics and
    /// then throws, or throws directly on a bad value; Compile turns either case into a failed
    /// result.
    /// </summary>
    private CompiledVisualWaterLoopPlan BuildPlan(
        VisualIntegrationGraphDocument document,
        IReadOnlyDictionary<string, VisualGraphNode> nodes,
        IReadOnlyList<string> executionOrder,
        ICollection<VisualGraphDiagnostic> diagnostics)
    {
        // Contributions are sorted by ordinal ID, so compressor order in the plan and in the
        // fingerprint does not depend on the order of nodes in the document.
        var contributions = document.Nodes
            .Where(node => node.BlockType == "CoolingContribution")
            .OrderBy(node => node.Id, StringComparer.Ordinal)
            .ToArray();
        // SingleOrDefault throws if there are two Water Loop blocks or two Output nodes; Compile's
        // catch reports that as CompileFailure.
        var waterLoop = document.Nodes.SingleOrDefault(node =>
            node.BlockType == "WaterLoop");
        var output = document.Nodes.SingleOrDefault(node => node.Kind == VisualGraphNodeKind.Output);
        // Allowed range is 1 to 8 inclusive, matching the Contribution1 to Contribution8 input
        // ports accepted by IsContributionPort.
        if (contributions.Length is < 1 or > 8)
        {
            diagnostics.Add(Error("ReferenceGraph",
                $"The water loop requires between 1 and {8} Cooling Contribution blocks."));
        }

        if (waterLoop is null)
        {
            diagnostics.Add(Error("ReferenceGraph", "The graph requires one Water Loop block."));
        }

        if (output is null)
        {
            diagnostics.Add(Error("ReferenceGraph", "The graph requires one named leaving-water output."));
        }

        // All three structural checks are recorded before the single throw, so each missing
        // element appears as its own diagnostic.
        if (diagnostics.Any(item => item.Severity == VisualGraphDiagnosticSeverity.Error))
        {
            throw new InvalidOperationException("Required reference graph elements are missing.");
        }

        var compressors = new List<CompiledVisualCompressorInput>();
        foreach (var contribution in contributions)
        {
            // Each contribution must name an Equipment node through ParentNodeId; that node
            // supplies the model, refrigerant and rated capacity.
            var equipment = nodes.Values.SingleOrDefault(node =>
                node.Kind == VisualGraphNodeKind.Equipment && node.Id == contribution.ParentNodeId)
                ?? throw new InvalidOperationException(contribution.DisplayName + " is not assigned to named equipment.");
            if (equipment.RatedCapacityKw is null or <= 0)
            {
                throw new InvalidOperationException(
                    equipment.DisplayName + " requires a rated cooling capacity greater than zero.");
            }

            // Demand and OnlineState are followed back through their links to the driving nodes,
            // which must be named points with register bindings.
            var demandSource = SourceNode(document, nodes, contribution.Id, "Demand");
            var stateSource = SourceNode(document, nodes, contribution.Id, "OnlineState");
            var demandTarget = ResolveRegisterTarget(demandSource);
            var stateTarget = ResolveRegisterTarget(stateSource);
            // Both registers must sit on the same device ID, which then becomes the compressor's
            // device ID in the plan.
            if (demandTarget.DeviceId != stateTarget.DeviceId)
            {
                throw new InvalidOperationException(contribution.DisplayName + " demand and state must come from the same compressor.");
            }

            compressors.Add(new CompiledVisualCompressorInput(
                equipment.Id,
                equipment.DisplayName,
                equipment.Model ?? throw new InvalidOperationException(equipment.DisplayName + " is missing a model."),
                equipment.Refrigerant ?? string.Empty,
                equipment.RatedCapacityKw ?? throw new InvalidOperationException(equipment.DisplayName + " is missing rated capacity."),
                demandTarget.DeviceId!.Value,
                demandTarget,
                stateTarget,
                Array.AsReadOnly(new ushort[] { 6 })));
        }

        // The entering temperature comes from whatever feeds the loop's EnteringTemperature input;
        // the leaving temperature is the Output node's own point.
        var entering = ResolveRegisterTarget(SourceNode(document, nodes, waterLoop!.Id, "EnteringTemperature"));
        var leaving = ResolveRegisterTarget(output!);
        if (entering.DeviceId != leaving.DeviceId)
        {
            throw new InvalidOperationException("Entering-water and leaving-water points must belong to the same I/O module.");
        }

        // These three inputs may be constants or named points; ResolveNumericValue reads a point's
        // current registry state once, at compile time.
        var flowNode = SourceNode(document, nodes, waterLoop.Id, "Flow");
        var responseTimeNode = SourceNode(document, nodes, waterLoop.Id, "ResponseTime");
        var noFlowLimitNode = SourceNode(document, nodes, waterLoop.Id, "MinimumTemperature");
        var flow = ResolveNumericValue(flowNode, "water flow");
        var responseTime = ResolveNumericValue(responseTimeNode, "response time");
        var noFlowLimit = ResolveNumericValue(noFlowLimitNode, "minimum leaving-water temperature");
        if (flow < 0)
        {
            throw new InvalidOperationException("Water flow cannot be negative.");
        }

        // Bounds are inclusive: 0 and 3600 seconds pass, 3601 throws. The same holds for -50 and
        // 100 °C below.
        if (responseTime is < 0 or > 3600)
        {
            throw new InvalidOperationException("Response time must be between 0 and 3600 seconds.");
        }

        if (noFlowLimit is < -50 or > 100)
        {
            throw new InvalidOperationException("Minimum leaving-water temperature must be between -50 and 100 °C.");
        }

        // The fingerprint covers execution order, the loop constants and each compressor's model,
        // capacity and targets. It leaves out the generation time, so recompiling an unchanged
        // graph gives the same value.
        var fingerprintMaterial = string.Join("|", executionOrder)
            + $"|{flow:R}|{responseTime:R}|{noFlowLimit:R}|"
            + string.Join("|", compressors.Select(item =>
                $"{item.Model}:{item.RatedCapacityKw:R}:{item.DemandTarget}:{item.SystemStateTarget}"));
        // The SHA-256 of the UTF-8 material is hex-encoded to 64 characters and cut to the first
        // 16, which is 8 bytes of the hash.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprintMaterial)))[..16];

        return new CompiledVisualWaterLoopPlan(
            document.Name,
            document.Revision,
            fingerprint,
            DateTime.UtcNow,
            executionOrder,
            Array.AsReadOnly(compressors.ToArray()),
            entering,
            leaving,
            flow,
            flowNode.DisplayName,
            4.186,
            responseTime,
            noFlowLimit,
            WaterLoopNoFlowBehavior.HoldLastGood,
            WaterLoopAllCompressorsOffBehavior.TrackEnteringTemperature,
            WaterLoopInvalidInputBehavior.HoldLastGood);
    }

    /// <summary>
    /// Finds the single link feeding the given input port and returns its source node. It throws
    /// when the input is not connected; the earlier MultipleDrivers check rules out more than one
    /// match.
    /// </summary>
    private VisualGraphNode SourceNode(
        VisualIntegrationGraphDocument document,
        IReadOnlyDictionary<string, VisualGraphNode> nodes,
        string targetNodeId,
        string targetPort)
    {
        var link = document.Links.SingleOrDefault(item =>
            item.TargetNodeId == targetNodeId && item.TargetPort == targetPort)
            ?? throw new InvalidOperationException($"Required input '{targetPort}' is not connected.");
        return nodes[link.SourceNodeId];
    }

    /// <summary>
    /// Maps a node's named point to a device ID and a zero-based register address, throwing when
    /// the point, its definition or its Modbus binding is missing.
    /// </summary>
    private RegisterTarget ResolveRegisterTarget(VisualGraphNode node)
    {
        if (string.IsNullOrWhiteSpace(node.SystemPointId))
        {
            throw new InvalidOperationException($"'{node.DisplayName}' does not reference a named point.");
        }

        var pointId = new SystemPointId(node.SystemPointId);
        if (!_registry.TryGetDefinition(pointId, out var definition))
        {
            throw new InvalidOperationException($"Named point '{pointId}' is not available.");
        }

        if (!_registry.TryGetModbusBinding(pointId, out var binding))
        {
            throw new InvalidOperationException($"Named point '{node.DisplayName}' has no runtime register projection.");
        }

        // All simulator runtime mappings intentionally share the project's zero-based register model.
        var registerAddress = binding.RegisterAddress >= 40001
            ? binding.RegisterAddress - 40001
            : binding.RegisterAddress;
        return new RegisterTarget(definition.DeviceId, registerAddress);
    }

    /// <summary>
    /// A Constant node with a value wins; otherwise the node's named point is read from live
    /// registry state and converted with invariant culture. Any path that cannot produce a number
    /// ends at the throw below.
    /// </summary>
    private double ResolveNumericValue(VisualGraphNode node, string role)
    {
        if (node.Kind == VisualGraphNodeKind.Constant && node.Value is { } literal)
        {
            return literal;
        }

        if (!string.IsNullOrWhiteSpace(node.SystemPointId)
            && _registry.TryGetState(new SystemPointId(node.SystemPointId), out var state))
        {
            try
            {
                return Convert.ToDouble(state.Value, CultureInfo.InvariantCulture);
            }
            catch (Exception) when (state.Value is not null)
            {
                // The explicit exception below reports the configuration problem.
            }
        }

        throw new InvalidOperationException($"{node.DisplayName} cannot supply a numeric {role} value.");
    }

    /// <summary>
    /// For SystemPoint and Output nodes the dimension comes from the registered point's engineering
    /// unit. Constants use their UnitId, and blocks use the fixed port table below. Null means no
    /// matching output.
    /// </summary>
    private string? ResolveOutputDimension(VisualGraphNode node, string port)
    {
        if (node.Kind is VisualGraphNodeKind.SystemPoint or VisualGraphNodeKind.Output)
        {
            return !string.IsNullOrWhiteSpace(node.SystemPointId)
                && _registry.TryGetDefinition(new SystemPointId(node.SystemPointId), out var pointDefinition)
                ? pointDefinition.EngineeringUnit?.Dimension
                : null;
        }

        if (node.Kind == VisualGraphNodeKind.Constant)
        {
            return ResolveUnit(node.UnitId)?.Dimension;
        }

        // DelayMemory passes through whatever unit it is configured with, on any port name, so
        // feedback keeps its dimension across the delay.
        return (node.BlockType, port) switch
        {
            ("CoolingContribution", "Cooling") => "Power",
            ("WaterLoop", "TargetTemperature" or "LeavingTemperature")
                => "Temperature",
            ("DelayMemory", _) => ResolveUnit(node.UnitId)?.Dimension,
            _ => null
        };
    }

    /// <summary>
    /// The fixed port table for block inputs. Block type is matched before node kind, so the Output
    /// Value arm is reached only for nodes whose block type and port match none of the arms above
    /// it.
    /// </summary>
    private static string? ResolveInputDimension(VisualGraphNode node, string port)
    {
        return (node.BlockType, port) switch
        {
            ("CoolingContribution", "Demand") => "Ratio",
            ("CoolingContribution", "OnlineState") => "Enumeration",
            ("WaterLoop", _) when IsContributionPort(port) => "Power",
            ("WaterLoop", "EnteringTemperature") => "Temperature",
            ("WaterLoop", "Flow") => "MassFlow",
            ("WaterLoop", "ResponseTime") => "Time",
            ("WaterLoop", "MinimumTemperature") => "Temperature",
            ("WaterLoop", "FeedbackDiagnostic") => "Temperature",
            ("DelayMemory", "Input") => ResolveUnit(node.UnitId)?.Dimension,
            _ when node.Kind == VisualGraphNodeKind.Output && port == "Value" => "Temperature",
            _ => null
        };
    }

    /// <summary>
    /// The slice starts after the 12 characters of "Contribution": "Contribution3" gives 3 and
    /// passes, "Contribution9" fails the range, and a bare "Contribution" leaves an empty string
    /// that does not parse.
    /// </summary>
    private static bool IsContributionPort(string port)
    {
        return port.StartsWith("Contribution", StringComparison.Ordinal)
            && int.TryParse(port[12..], out var number)
            && number is >= 1 and <= 8;
    }

    /// <summary>
    /// Maps a node's UnitId text to a known unit definition; an unrecognised or null ID gives null,
    /// which makes the port's dimension unknown.
    /// </summary>
    private static EngineeringUnitDefinition? ResolveUnit(string? id) => id switch
    {
        "percent" => EngineeringUnits.Percent,
        "psig" => EngineeringUnits.PoundsPerSquareInchGauge,
        "degC" => EngineeringUnits.DegreesCelsius,
        "deltaK" => EngineeringUnits.KelvinDifference,
        "kW" => EngineeringUnits.Kilowatt,
        "s" => EngineeringUnits.Second,
        "kg_s" => EngineeringUnits.KilogramsPerSecond,
        "kg" => EngineeringUnits.Kilogram,
        "enumeration" => EngineeringUnits.Enumeration,
        _ => null
    };

    /// <summary>
    /// Used only for UnitMismatch messages; unmapped dimensions are shown as their raw names.
    /// </summary>
    private static string FriendlyDimension(string dimension) => dimension switch
    {
        "Ratio" => "percentage / ratio",
        "Temperature" => "temperature",
        "Power" => "cooling power",
        "MassFlow" => "water mass flow",
        "Time" => "time",
        "Enumeration" => "equipment state",
        _ => dimension
    };

    /// <summary>
    /// Every diagnostic this compiler creates has Error severity, so any added diagnostic fails the
    /// next checkpoint.
    /// </summary>
    private static VisualGraphDiagnostic Error(
        string code,
        string message,
        string? nodeId = null,
        string? linkId = null) => new(VisualGraphDiagnosticSeverity.Error, code, message, nodeId, linkId);

    /// <summary>
    /// Copies the diagnostics into a new array, so the result does not change if the working list
    /// is modified afterwards.
    /// </summary>
    private static VisualGraphCompileResult Failed(IReadOnlyCollection<VisualGraphDiagnostic> diagnostics)
        => new(false, null, new ReadOnlyCollection<VisualGraphDiagnostic>(diagnostics.ToArray()));
}
