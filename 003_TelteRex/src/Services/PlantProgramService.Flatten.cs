/*
 * Flattens a modular plant program into one graph document. A lone legacy-wrapper module's graph
 * is returned cloned; otherwise every module's nodes and links are cloned into one graph, and each
 * module-to-module connection, plus those from ExpandWaterConnections, becomes a link between the
 * internal nodes its ports map to.
 */
using System;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantProgramService
{
    public VisualIntegrationGraphDocument Flatten(ProjectPlantProgramDefinition program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // The shortcut applies only with exactly one module flagged as a legacy wrapper.
        if (program.Modules.Count == 1 && program.IsLegacyWrapper)
        {
            return Clone(program.Modules[0].Graph);
        }

        var graph = new VisualIntegrationGraphDocument
        {
            SchemaVersion = program.Modules.Select(item => item.Graph.SchemaVersion).FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)) ?? "8.1",
            Name = program.Name,
            Revision = program.Revision,
            Description = program.Description,
            Comments = program.Comments.ToList()
        };

        foreach (var module in program.Modules)
        {
            graph.Nodes.AddRange(module.Graph.Nodes.Select(Clone));
            graph.Links.AddRange(module.Graph.Links.Select(Clone));
        }

        foreach (var connection in program.Connections.Concat(ExpandWaterConnections(program)))
        {
            // Single throws unless exactly one module has the id, and likewise unless exactly one
            // port matches direction and name.
            var source = program.Modules.Single(item => item.InstanceId == connection.SourceModuleId);
            var target = program.Modules.Single(item => item.InstanceId == connection.TargetModuleId);
            var sourcePort = source.Ports.Single(item => item.Direction == "Output" && item.Name == connection.SourcePort);
            var targetPort = target.Ports.Single(item => item.Direction == "Input" && item.Name == connection.TargetPort);
            // Module ports resolve to internal node ids and node ports.
            graph.Links.Add(new VisualGraphLink
            {
                Id = connection.LinkId,
                SourceNodeId = sourcePort.NodeId,
                SourcePort = sourcePort.NodePort,
                TargetNodeId = targetPort.NodeId,
                TargetPort = targetPort.NodePort,
                Comment = connection.Comment
            });
        }

        return graph;
    }
}
