/*
 * Generates, lists, checks and removes compressor energy-balance nodes inside the module graphs of
 * a plant program. ConfigureCompressorEnergy adds one "CompressorHeatBalance" block per
 * compressor, plus a linked system-point node for each entry in EnergyInputs.
 * ValidateCompressorEnergy checks those nodes one by one, then follows each module's water-heat
 * output chain to confirm that it counts every compressor. Configure and Remove work on the result
 * of Clone and return that value. Both look up the owning module by equipment StableId.
 */
using TelteRex.Models;
using FluentModbus;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Immutable;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
namespace TelteRex.Services;
/// <summary>Validates and owns one editable project plant topology snapshot.</summary>
public sealed partial class PlantProgramService
{
    private const string CompressorPointPrefix = "modular-compressor-";
    private const string IoDevicePrefix = "modular-io-";
    private readonly SystemPointRegistry _registry;
    private readonly SystemSignalRegistry _systemSignals;
    private readonly ReusableBlockLibrary _library;

    /// <summary>
    /// Returns one entry for each graph node that names a compressor energy device, across all
    /// modules. The label joins the module name, the instance id and the equipment's display name,
    /// and uses the raw device id when no equipment matches. A missing rating comes back as 0.
    /// </summary>
    public IReadOnlyList<ModularCompressorEnergyDefinition> GetCompressorEnergy(
        ProjectPlantProgramDefinition program)
        => program.Modules.SelectMany(module => module.Graph.Nodes
                .Where(node => node.CompressorEnergyDeviceId is not null)
                .Select(node => new ModularCompressorEnergyDefinition(
                    module.InstanceId,
                    node.CompressorEnergyDeviceId!,
                    node.Id,
                    $"{module.DisplayName} [{module.InstanceId}] / {module.Equipment.FirstOrDefault(device => device.StableId == node.CompressorEnergyDeviceId)?.DisplayName ?? node.CompressorEnergyDeviceId}",
                    node.Parameters.GetValueOrDefault("RatedCapacityKw"))))
            .ToArray();
    /// <summary>
    /// Runs two passes. The first checks each energy node's ownership, rating and input wiring. The
    /// second checks each module's summed water-side heat chains. Every diagnostic is an error
    /// tagged with the module instance id.
    /// </summary>
    private static IReadOnlyList<PlantProgramDiagnostic> ValidateCompressorEnergy(
        ProjectPlantProgramDefinition program)
    {
        var diagnostics = new List<PlantProgramDiagnostic>();
        // This set is shared across all modules. A device id claimed by energy nodes in two
        // different modules is therefore reported as a duplicate too.
        var reviewed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var module in program.Modules)
        {
            // Picks nodes that either claim a device or have the heat-balance block type. A
            // heat-balance block with no device, or a device id on some other node kind, both fall
            // into the ownership error.
            foreach (var node in module.Graph.Nodes.Where(node =>
                node.CompressorEnergyDeviceId is not null ||
                node.BlockType == "CompressorHeatBalance"))
            {
                var device = node.CompressorEnergyDeviceId;
                // All ownership and shape conditions feed one message. The rating and input checks
                // below still run for the same node.
                if (device is null || !module.Equipment.Any(value => value.StableId == device) ||
                    !module.CompressorBehaviors.ContainsKey(device) ||
                    node.Kind != VisualGraphNodeKind.Block ||
                    node.BlockType != "CompressorHeatBalance" ||
                    node.CompressorPoint is not null || node.IoPoint is not null ||
                    node.RawBinding is not null || node.RawCodec is not null ||
                    !string.IsNullOrEmpty(node.SystemPointId) ||
                    !string.IsNullOrEmpty(node.ProtocolAdapterId)) Error(
                    "Energy node '" + node.Id + "' must belong to one compressor with an attached behavior in the same module.");
                if (device is not null && !reviewed.Add(device))
                    Error("Compressor '" + device + "' has more than one energy model.");
                // A missing rating, NaN, infinity, 0 or a negative value is rejected.
                if (!node.Parameters.TryGetValue(
                        "RatedCapacityKw", out var rated) ||
                    !double.IsFinite(rated) || rated <= 0) Error(
                        "Energy node '" + node.Id + "' requires an explicit positive cooling rating in kW.");
                // Each required input needs exactly one incoming link. That link must leave the
                // Value port of a SystemPoint node referencing this compressor and the matching
                // point. Zero links, two links or any other source gives one error for that input.
                foreach (var (input, pointId) in EnergyInputs)
                {
                    var links = module.Graph.Links
                        .Where(link => link.TargetNodeId == node.Id && link.TargetPort == input)
                        .ToArray();
                    var source = links.Length == 1
                        ? module.Graph.Nodes.SingleOrDefault(source => source.Id == links[0].SourceNodeId)
                        : null;
                    if (source?.Kind is VisualGraphNodeKind.SystemPoint &&
                        source.CompressorPoint == new ProjectCompressorPointReference(device ?? "", pointId) &&
                        links[0].SourcePort is "Value") continue;
                    Error($"Energy node '{node.Id}' requires {input} from the same compressor's completed behavior sample.");
                }
            }
            // Local helper that captures the current module, so each diagnostic carries that
            // module's instance id.
            void Error(string message) => diagnostics.Add(new(
                PlantTopologyDiagnosticSeverity.Error, "InvalidCompressorEnergy", message, module.InstanceId));
        }
        foreach (var module in program.Modules)
        {
            // Output links are recognised by id: the prefix followed by the side's enum name. A
            // side with no such link is not checked.
            var prefix = ScopedIdentity(module.InstanceId, "energy-water", "");
            foreach (var side in Enum.GetValues<ModuleWaterSide>())
            {
                var output = module.Graph.Links.SingleOrDefault(link => link.Id == prefix + side.ToString());
                if (output is null) continue;
                var included = new List<string>();
                var visited = new HashSet<string>(StringComparer.Ordinal);
                var valid = true;
                Walk(output.SourceNodeId, output.SourcePort);
                // The count check catches duplicates that SetEquals ignores. Example: with
                // compressors A and B and a chain that reaches A twice, included is [A, A, B]. Its
                // count is 3, not 2, so the module is reported.
                var compressors = module.Equipment.Where(device => device.DeviceKind == "Compressor")
                    .Select(device => device.StableId).ToHashSet(StringComparer.Ordinal);
                if (!valid || included.Count != compressors.Count || !compressors.SetEquals(included))
                    diagnostics.Add(new(
                        PlantTopologyDiagnosticSeverity.Error, "IncompleteModuleEnergy",
                        $"Module '{module.InstanceId}' {side} heat must include each owned compressor exactly once. Disconnect water heat before editing equipment, then reconnect.",
                        module.InstanceId));

                // Follows the generated chain upstream: Sum nodes fold their A and B inputs, and
                // each energy node's side heat names one compressor; any other provider, a
                // missing or doubled input, or a Sum node reached twice makes the chain invalid.
                void Walk(string nodeId, string port)
                {
                    var node = module.Graph.Nodes.SingleOrDefault(candidate => candidate.Id == nodeId);
                    // A heat-balance node ends the walk only when it is reached through the port
                    // named after the side plus "Heat". Energy nodes are not added to visited, so
                    // reaching one twice adds its device twice.
                    if (node?.BlockType == "CompressorHeatBalance" && node.CompressorEnergyDeviceId is { } device && port == side + "Heat")
                    {
                        included.Add(device);
                        return;
                    }
                    // A link to a missing node also lands here, because node is null.
                    if (node?.BlockType != "Sum" || port != "Value" || !visited.Add(nodeId))
                    {
                        valid = false;
                        return;
                    }
                    foreach (var input in new[] { "A", "B" })
                    {
                        var links = module.Graph.Links.Where(link => link.TargetNodeId == nodeId && link.TargetPort == input).ToArray();
                        // Stops at the first Sum input that lacks exactly one link. The remaining
                        // inputs are not walked.
                        if (links.Length != 1) { valid = false; return; }
                        Walk(links[0].SourceNodeId, links[0].SourcePort);
                    }
                }
            }
        }
        return diagnostics;
    }
    /// <summary>
    /// Rejects a bad rating before cloning. Single throws if the device belongs to no module or to
    /// more than one.
    /// </summary>
    public ProjectPlantProgramDefinition ConfigureCompressorEnergy(
        ProjectPlantProgramDefinition program, string deviceId, double ratedCoolingKw)
    {
        if (!double.IsFinite(ratedCoolingKw) || ratedCoolingKw <= 0)
            throw new ArgumentException("Enter a finite positive rated cooling capacity in kW.");
        var value = Clone(program);
        var module = value.Modules.Single(module =>
            module.Equipment.Any(device => device.StableId == deviceId));
        if (!module.CompressorBehaviors.ContainsKey(deviceId))
            throw new InvalidOperationException("Attach a compressor behavior table before configuring its energy model.");
        // When an energy node already exists, only its rating changes. Its inputs and links are
        // left as they are.
        var existing = module.Graph.Nodes.SingleOrDefault(node => node.CompressorEnergyDeviceId == deviceId);
        if (existing is not null)
        {
            existing.Parameters["RatedCapacityKw"] = ratedCoolingKw;
            return value;
        }
        var id = ScopedIdentity(module.InstanceId, "compressor-energy", deviceId);
        // Each input's node and its link share the id form "id/Input". Checking these ids against
        // nodes, links and program-level connections keeps the generated names from colliding with
        // anything already present.
        var ids = new[] { id }
            .Concat(EnergyInputs.Select(input => id + "/" + input.Input))
            .ToHashSet(StringComparer.Ordinal);
        if (value.Modules.Any(item => item.Graph.Nodes.Any(node => ids.Contains(node.Id)) ||
            item.Graph.Links.Any(link => ids.Contains(link.Id))) ||
            value.Connections.Any(link => ids.Contains(link.LinkId)))
            throw new InvalidOperationException("Generated energy identities are already in use.");
        var name = module.Equipment.Single(device => device.StableId == deviceId).DisplayName;
        module.Graph.Nodes.Add(new()
        {
            Id = id,
            ModuleId = module.InstanceId,
            Kind = VisualGraphNodeKind.Block,
            BlockType = "CompressorHeatBalance",
            CompressorEnergyDeviceId = deviceId,
            DisplayName = name + " ideal energy balance",
            Parameters = new()
            {
                ["RatedCapacityKw"] = ratedCoolingKw
            }
        });
        foreach (var input in EnergyInputs)
        {
            var reference = new ProjectCompressorPointReference(deviceId, input.CompressorPointId);
            // Single throws unless exactly one exposed compressor point matches this device and
            // point id.
            var point = GetCompressorPoints(value).Single(point => point.Reference == reference);
            module.Graph.Nodes.Add(new()
            {
                Id = id + "/" + input.Input,
                ModuleId = module.InstanceId,
                Kind = VisualGraphNodeKind.SystemPoint,
                CompressorPoint = reference,
                SystemPointId = point.Point.Id.Value,
                DisplayName = point.DisplayPath
            });
            // The link takes the same id as its source node. It wires that node's Value port to
            // the matching input port on the energy block.
            module.Graph.Links.Add(new()
            {
                Id = id + "/" + input.Input,
                SourceNodeId = id + "/" + input.Input,
                SourcePort = "Value",
                TargetNodeId = id,
                TargetPort = input.Input
            });
        }
        return value;
    }
    /// <summary>
    /// Returns the cloned program unchanged when the device has no energy node.
    /// </summary>
    public ProjectPlantProgramDefinition RemoveCompressorEnergy(
        ProjectPlantProgramDefinition program, string deviceId)
    {
        var value = Clone(program);
        var module = value.Modules.Single(module =>
            module.Equipment.Any(device => device.StableId == deviceId));
        var node = module.Graph.Nodes.SingleOrDefault(node =>
            node.CompressorEnergyDeviceId == deviceId);
        if (node is null) return value;
        // Refuses removal while a module port points at the node or the node feeds any link. Its
        // heat outputs must be disconnected first.
        if (module.Ports.Any(port => port.NodeId == node.Id) ||
            module.Graph.Links.Any(link => link.SourceNodeId == node.Id))
            throw new InvalidOperationException("Disconnect this energy model from its consumers before removing it.");
        // Input sources are gathered before their links are deleted, because afterwards nothing
        // would tie them to the energy node.
        var inputs = module.Graph.Links.Where(link => link.TargetNodeId == node.Id)
            .Select(link => link.SourceNodeId).ToHashSet(StringComparer.Ordinal);
        module.Graph.Links.RemoveAll(link => link.TargetNodeId == node.Id);
        module.Graph.Nodes.Remove(node);
        // An input node is removed only if it is a SystemPoint with no module port and no
        // remaining links. A point node still used elsewhere survives.
        module.Graph.Nodes.RemoveAll(source => inputs.Contains(source.Id) &&
            source.Kind == VisualGraphNodeKind.SystemPoint &&
            !module.Ports.Any(port => port.NodeId == source.Id) &&
            !module.Graph.Links.Any(link => link.SourceNodeId == source.Id ||
                link.TargetNodeId == source.Id));
        return value;
    }
}
