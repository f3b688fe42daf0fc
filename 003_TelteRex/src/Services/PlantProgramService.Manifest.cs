/*
 * Turns one visual integration graph into a plant-program manifest by grouping its nodes by module
 * id, giving each module its own sub-graph, and turning links that cross modules into generated
 * output/input ports plus connection records. Links that the existing manifest treats as water
 * connections are kept out of both. UpdateFromGraph and Load replace the shared current manifest
 * with a copy under _syncRoot. The management-mode methods read and change per-module modes on
 * that shared copy. PreserveDetachedModules uses those modes to carry detached modules' nodes and
 * links from a previous graph into a newly generated one.
 */
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Owns the project's plant-program manifest and its graph projection.
/// </summary>
public sealed partial class PlantProgramService
{
    /// <summary>
    /// Builds the manifest without storing it. Module metadata, water data and authored ports come
    /// from the existing manifest, while nodes, links and generated ports come from the graph. A
    /// null existing manifest means Current, so callers that pass only a graph are compared against
    /// the stored program.
    /// </summary>
    public ProjectPlantProgramDefinition CreateManifest(
        VisualIntegrationGraphDocument graph,
        ProjectPlantProgramDefinition? existing = null,
        bool legacyWrapper = false)
    {
        ArgumentNullException.ThrowIfNull(graph);
        existing ??= Current;
        RequireWaterProjectionUnchanged(graph, existing);

        // These link ids are excluded twice below, from each module's own links and from
        // cross-module connections, so a water link never becomes a signal connection.
        var waterLinkIds = ExpandWaterConnections(existing).Select(connection => connection.LinkId).ToHashSet(StringComparer.Ordinal);
        // ToDictionary throws if the existing manifest repeats an instance id.
        var previousModes = (existing?.Modules ?? []).ToDictionary(
            item => item.InstanceId,
            item => item.ManagementMode,
            StringComparer.Ordinal);
        // Current's modes overwrite those of an explicitly passed manifest, so a mode set through
        // SetManagementMode survives a rebuild against an older definition.
        foreach (var module in Current.Modules)
        {
            previousModes[module.InstanceId] = module.ManagementMode;
        }

        // Also taken for a graph with no nodes, because All is true on an empty sequence.
        if (legacyWrapper ||
            graph.Nodes.All(item => string.IsNullOrWhiteSpace(item.ModuleId)))
        {
            // A single wrapper module has nowhere to put per-module water ports or equipment, so
            // rebuilding such a program as legacy is refused instead of dropping them.
            if (existing is not null &&
                existing.Modules.Any(module => module.WaterPorts.Count > 0 || module.Equipment.Count > 0))
            {
                throw new InvalidOperationException(
                    "Water ports and owned equipment cannot be flattened into an anonymous legacy module.");
            }

            return new ProjectPlantProgramDefinition
            {
                Name = graph.Name,
                Revision = graph.Revision,
                Description = graph.Description,
                Comments = [.. graph.Comments],
                IsLegacyWrapper = true,
                IoInstances = Clone(existing?.IoInstances ?? []),
                WaterConnections = Clone(existing?.WaterConnections ?? []),
                WaterRecirculations = Clone(existing?.WaterRecirculations ?? []),
                Communication = Clone(existing?.Communication ?? new ProjectModuleCommunication()),
                LocalIoStimuli = Clone(existing?.LocalIoStimuli ?? []),
                Modules =
                [
                    new ProjectPlantModuleDefinition
                    {
                        // The wrapper keeps the whole graph, including any water links, because no
                        // split happens on this path.
                        InstanceId = "legacy-main",
                        DisplayName = "Legacy Main",
                        ModuleType = "Legacy",
                        TemplateId = "legacy:single-graph",
                        TemplateRevision = 1,
                        ManagementMode = PlantModuleManagementModes.Legacy,
                        NodeNamespace = "legacy-main",
                        Graph = Clone(graph),
                        RoleBindings = CreateRoleBindings("legacy-main", graph.Nodes)
                    }
                ]
            };
        }

        // Duplicate node ids make ToDictionary throw. This map is also what the link loop uses to
        // find each endpoint's module.
        var nodeModules = graph.Nodes.ToDictionary(
            item => item.Id,
            item => ModuleIdForNode(item),
            StringComparer.Ordinal);
        // Ordered by ModuleOrder first and then by ordinal id as a tie-break, which fixes the
        // order of result.Modules.
        var moduleIds = nodeModules.Values
            .Distinct(StringComparer.Ordinal)
            .OrderBy(ModuleOrder)
            .ThenBy(item => item, StringComparer.Ordinal)
            .ToArray();
        // Only modules that own equipment block removal. A vanished module with water ports but no
        // equipment is dropped without an error.
        if (existing is not null &&
            existing.Modules.Any(module =>
                module.Equipment.Count > 0 &&
                !moduleIds.Contains(module.InstanceId, StringComparer.Ordinal)))
        {
            throw new InvalidOperationException(
                "Removing graph modules cannot silently discard their equipment. Remove or reassign owned equipment explicitly.");
        }

        var result = new ProjectPlantProgramDefinition
        {
            Name = graph.Name,
            Revision = graph.Revision,
            Description = graph.Description,
            Comments = [.. graph.Comments],
            IsLegacyWrapper = false,
            IoInstances = Clone(existing?.IoInstances ?? []),
            WaterConnections = Clone(existing?.WaterConnections ?? []),
            WaterRecirculations = Clone(existing?.WaterRecirculations ?? []),
            Communication = Clone(existing?.Communication ?? new ProjectModuleCommunication()),
            LocalIoStimuli = Clone(existing?.LocalIoStimuli ?? [])
        };
        foreach (var moduleId in moduleIds)
        {
            // Compared with ==, which is ordinal for strings and matches the ordinal keys used
            // above.
            var existingModule = existing?.Modules.FirstOrDefault(item => item.InstanceId == moduleId);
            var moduleNodes = graph.Nodes
                .Where(item => nodeModules[item.Id] == moduleId)
                .Select(Clone)
                .ToList();
            var nodeIds = moduleNodes.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
            // A link counts as internal only when both endpoints belong to this module and it is
            // not a water link. Cross-module links are handled after all modules exist.
            var moduleLinks = graph.Links
                .Where(item => nodeIds.Contains(item.SourceNodeId) &&
                               nodeIds.Contains(item.TargetNodeId) &&
                               !waterLinkIds.Contains(item.Id))
                .Select(Clone)
                .ToList();
            // An existing module keeps its identity, template and parameter data. A new module
            // gets defaults derived from its id, for example TemplateId "builtin:plant/" plus the
            // id, and Wizard mode unless previousModes records another mode. Only authored ports
            // are copied, and the generated ones are rebuilt by the link loop.
            result.Modules.Add(new ProjectPlantModuleDefinition
            {
                InstanceId = moduleId,
                DisplayName = existingModule?.DisplayName ?? ModuleDisplayName(moduleId),
                ModuleType = existingModule?.ModuleType ?? ModuleType(moduleId),
                TemplateId = existingModule?.TemplateId ?? "builtin:plant/" + moduleId,
                TemplateRevision = existingModule?.TemplateRevision ?? 1,
                ManagementMode = previousModes.GetValueOrDefault(moduleId, PlantModuleManagementModes.Wizard),
                NodeNamespace = existingModule?.NodeNamespace ?? moduleId,
                AssemblyOrigin = existingModule?.AssemblyOrigin,
                AppliedParameterValues = existingModule is null
                    ? []
                    : Clone(existingModule.AppliedParameterValues),
                WaterPorts = existingModule is null ? [] : Clone(existingModule.WaterPorts),
                Equipment = existingModule is null ? [] : Clone(existingModule.Equipment),
                CompressorBehaviors = existingModule is null ? [] : Clone(existingModule.CompressorBehaviors),
                Graph = new VisualIntegrationGraphDocument
                {
                    SchemaVersion = graph.SchemaVersion,
                    Name = ModuleDisplayName(moduleId),
                    Revision = graph.Revision,
                    Description = "Module snapshot from " + graph.Name + ".",
                    Nodes = moduleNodes,
                    Links = moduleLinks
                },
                RoleBindings = CreateRoleBindings(moduleId, moduleNodes),
                Ports = existingModule is null
                    ? []
                    : [.. existingModule.Ports.Where(item => item.IsAuthored).Select(Clone)]
            });
        }

        // Each remaining link joins two different modules. A link whose endpoint id is not a graph
        // node throws KeyNotFoundException at the lookup.
        foreach (var link in graph.Links)
        {
            if (waterLinkIds.Contains(link.Id))
            {
                continue;
            }

            var sourceModule = nodeModules[link.SourceNodeId];
            var targetModule = nodeModules[link.TargetNodeId];
            if (sourceModule == targetModule)
            {
                continue;
            }

            // Single is safe to expect here because every module id was added exactly once above.
            var source = result.Modules.Single(item => item.InstanceId == sourceModule);
            var target = result.Modules.Single(item => item.InstanceId == targetModule);
            var sourceNode = graph.Nodes.Single(item => item.Id == link.SourceNodeId);
            var targetNode = graph.Nodes.Single(item => item.Id == link.TargetNodeId);
            var output = ResolveOutputSignal(sourceNode, link.SourcePort);
            var input = ResolveInputSignal(targetNode, link.TargetPort);
            // Ports are matched by direction, node and node port, so links leaving the same node
            // port share one output port. For example, links L1 and L2 both from node A port "q"
            // produce a single port "out.L1" that both connections refer to.
            var sourcePort = source.Ports.FirstOrDefault(item =>
                item.Direction == "Output" &&
                item.NodeId == link.SourceNodeId &&
                item.NodePort == link.SourcePort);
            // Signal type and dimension come from the resolved node port only when the port is
            // first created.
            if (sourcePort is null)
            {
                sourcePort = new ProjectPlantModulePortDefinition
                {
                    Name = "out." + link.Id,
                    Direction = "Output",
                    SignalType = output.Item1,
                    Dimension = output.Item2,
                    NodeId = link.SourceNodeId,
                    NodePort = link.SourcePort
                };
                source.Ports.Add(sourcePort);
            }

            // The same reuse applies on the input side, keyed by the target node and port.
            var targetPort = target.Ports.FirstOrDefault(item =>
                item.Direction == "Input" &&
                item.NodeId == link.TargetNodeId &&
                item.NodePort == link.TargetPort);
            if (targetPort is null)
            {
                targetPort = new ProjectPlantModulePortDefinition
                {
                    Name = "in." + link.Id,
                    Direction = "Input",
                    SignalType = input.Item1,
                    Dimension = input.Item2,
                    NodeId = link.TargetNodeId,
                    NodePort = link.TargetPort
                };
                target.Ports.Add(targetPort);
            }

            // Connections name ports by their Name, so authored ports that were kept keep their
            // names here.
            result.Connections.Add(new ProjectPlantModuleConnectionDefinition
            {
                LinkId = link.Id,
                SourceModuleId = sourceModule,
                SourcePort = sourcePort.Name,
                TargetModuleId = targetModule,
                TargetPort = targetPort.Name,
                Comment = link.Comment
            });
        }

        return result;
    }

    /// <summary>
    /// The manifest is built outside the lock and stored as a copy. The returned instance can then
    /// be changed by the caller without affecting _current.
    /// </summary>
    public ProjectPlantProgramDefinition UpdateFromGraph(VisualIntegrationGraphDocument graph)
    {
        var program = CreateManifest(graph);
        lock (_syncRoot)
        {
            _current = Clone(program);
        }

        return program;
    }

    /// <summary>
    /// The stored copy separates the caller's object from the shared state.
    /// </summary>
    public void Load(ProjectPlantProgramDefinition program)
    {
        ArgumentNullException.ThrowIfNull(program);
        lock (_syncRoot)
        {
            _current = Clone(program);
        }
    }

    /// <summary>
    /// Returns false with an explanatory message instead of throwing for an unknown mode, a missing
    /// module or a legacy module. Only a blank module id throws.
    /// </summary>
    public bool SetManagementMode(string moduleId, string mode, out string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        if (!PlantModuleManagementModes.All.Contains(mode, StringComparer.Ordinal))
        {
            message = "Unsupported module management mode '" + mode + "'.";
            return false;
        }

        lock (_syncRoot)
        {
            var module = _current.Modules.FirstOrDefault(item => string.Equals(item.InstanceId, moduleId, StringComparison.Ordinal));
            if (module is null)
            {
                message = "Module '" + moduleId + "' is not present in the current plant program.";
                return false;
            }

            // A legacy wrapper module keeps its mode regardless of the requested one.
            if (module.ManagementMode == PlantModuleManagementModes.Legacy)
            {
                message = "Legacy Main cannot be switched to wizard management.";
                return false;
            }

            module.ManagementMode = mode;
            message = mode == PlantModuleManagementModes.Detached
                ? module.DisplayName + " is detached; Configure Plant will preserve its current graph."
                : module.DisplayName + " is wizard managed again; the next Apply topology may regenerate it.";
            return true;
        }
    }

    /// <summary>
    /// An unknown module reads as Wizard, which is the same default CreateManifest gives new
    /// modules.
    /// </summary>
    public string ManagementMode(string moduleId)
    {
        lock (_syncRoot)
        {
            return _current.Modules.FirstOrDefault(item => string.Equals(item.InstanceId, moduleId, StringComparison.Ordinal))?.ManagementMode
                ?? PlantModuleManagementModes.Wizard;
        }
    }

    /// <summary>
    /// Reads the detached set under the lock and then works only on copies, so neither input graph
    /// is changed. With nothing detached, the same generated instance is returned without copying.
    /// </summary>
    public VisualIntegrationGraphDocument PreserveDetachedModules(
        VisualIntegrationGraphDocument generated,
        VisualIntegrationGraphDocument previous)
    {
        ArgumentNullException.ThrowIfNull(generated);
        ArgumentNullException.ThrowIfNull(previous);
        string[] detached;
        lock (_syncRoot)
        {
            detached = _current.Modules
                .Where(item => item.ManagementMode == PlantModuleManagementModes.Detached)
                .Select(item => item.InstanceId)
                .ToArray();
        }

        if (detached.Length == 0)
        {
            return generated;
        }

        var result = Clone(generated);
        var detachedSet = detached.ToHashSet(StringComparer.Ordinal);
        // This map throws on duplicate node ids in the previous graph. Both maps are taken before
        // any nodes are removed, so they reflect each graph's own module assignment.
        var previousModuleByNode = previous.Nodes.ToDictionary(item => item.Id, item => item.ModuleId, StringComparer.Ordinal);
        var generatedModuleByNode = result.Nodes.ToDictionary(item => item.Id, item => item.ModuleId, StringComparer.Ordinal);
        var detachedNodes = previous.Nodes
            .Where(item => detachedSet.Contains(item.ModuleId))
            .Select(Clone)
            .ToArray();
        // Every generated node in a detached module is replaced by that module's nodes from the
        // previous graph, even when the node ids match.
        result.Nodes.RemoveAll(item => detachedSet.Contains(item.ModuleId));
        result.Nodes.AddRange(detachedNodes);
        var nodeIds = result.Nodes.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        // Drops generated links that touch a node the generated graph placed in a detached module.
        // A node id missing from the map falls back to an empty module id.
        result.Links.RemoveAll(item => detachedSet.Contains(generatedModuleByNode.GetValueOrDefault(item.SourceNodeId) ?? "") ||
                                       detachedSet.Contains(generatedModuleByNode.GetValueOrDefault(item.TargetNodeId) ?? ""));
        // Previous links touching a detached module are re-added only if both endpoints still
        // exist after the swap and no link with that id is already present. For example, a link to
        // a node the new graph no longer has is dropped.
        foreach (var link in previous.Links.Where(item => detachedSet.Contains(previousModuleByNode.GetValueOrDefault(item.SourceNodeId) ?? "") ||
                                                          detachedSet.Contains(previousModuleByNode.GetValueOrDefault(item.TargetNodeId) ?? "")))
        {
            if (nodeIds.Contains(link.SourceNodeId) && nodeIds.Contains(link.TargetNodeId) && result.Links.All(item => item.Id != link.Id))
            {
                result.Links.Add(Clone(link));
            }
        }

        // Records in the graph itself which modules were carried over.
        result.Comments.Add("Preserved detached module(s): " + string.Join(", ", detached) + ".");
        return result;
    }
}
