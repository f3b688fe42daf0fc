/*
 * Static helpers for building plant programs. Small struct wrappers pass a diagnostics list, a
 * module, a water connection or a graph by ref. The methods record module errors, trace graph
 * links back to their sources, and turn one field of a water connection into a module connection.
 */
using System.Linq;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantProgramService
{
    private struct ValidationContext { public List<PlantProgramDiagnostic> diagnostics; }
    private struct ModuleContext { public ProjectPlantModuleDefinition module; }
    private struct ModuleGraphContext { public ProjectPlantModuleDefinition module; }
    private struct WaterConnectionContext { public ProjectModuleWaterConnection connection; }
    private struct GraphContext { public VisualIntegrationGraphDocument graph; }

    private static void AddModuleError(string code, string message, ref PlantProgramService.ValidationContext context, ref PlantProgramService.ModuleContext moduleContext)
    {
        // Every error is tagged with the module's InstanceId, so one diagnostics list can gather
        // errors from many modules.
        context.diagnostics.Add(new PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity.Error, code, message, moduleContext.module.InstanceId));
    }

    private static VisualGraphNode FindSingleValueSource(VisualGraphNode target, string port, ref PlantProgramService.ModuleGraphContext context)
    {
        var links = context.module.Graph.Links.Where(link => link.TargetNodeId == target.Id).ToArray();
        // Returns null unless the target has exactly one incoming link, and that link enters the
        // given port from a port named "Value".
        if (links.Length != 1 || links[0].TargetPort != port || links[0].SourcePort != "Value")
        {
            return null;
        }

        // Null if no node has that id; SingleOrDefault throws if several nodes share it.
        return context.module.Graph.Nodes.SingleOrDefault(node => node.Id == links[0].SourceNodeId);
    }

    private static ProjectPlantModuleConnectionDefinition CreateWaterPathConnection(string field, string from, string to, ref PlantProgramService.WaterConnectionContext context)
    {
        return new ProjectPlantModuleConnectionDefinition
        {
            LinkId = WaterLinkId(context.connection.Id, field),
            SourceModuleId = context.connection.Source.ModuleId,
            SourcePort = from,
            TargetModuleId = context.connection.Target.ModuleId,
            TargetPort = to,
            Comment = "Water path " + context.connection.Id + ": " + field
        };
    }

    private static ValueTuple<string, string> FindLinkSource(string node, string port, ref PlantProgramService.GraphContext context)
    {
        // Single throws unless exactly one link feeds this node and port.
        var link = context.graph.Links.Single(link => link.TargetNodeId == node && link.TargetPort == port);
        return (link.SourceNodeId, link.SourcePort);
    }
}
