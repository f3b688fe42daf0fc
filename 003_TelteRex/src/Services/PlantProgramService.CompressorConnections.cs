/*
 * Edits and lowers compressor wiring in a plant program's per-module visual graphs. The editing
 * methods clone the program, add or remove Output nodes and their "Value" links in one module's
 * graph, and return the clone without changing the input. An Output node whose SystemPointId
 * equals a point's id counts as that point's writer, and both add paths refuse a second writer.
 * GetCompressorConnections reads writer/source pairs back, DisconnectCompressorConnection undoes
 * them, and LowerCompressorCommands rewrites compressor writers onto generated system signals.
 * Current hands out copies of a lock-guarded program snapshot.
 */
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantProgramService
{
    public ProjectPlantProgramDefinition BindModuleOutputToCompressor(
        ProjectPlantProgramDefinition program,
        string sourceModuleId,
        string portName,
        ProjectCompressorPointReference target)
    {
        // Single throws unless exactly one compressor point with IntegrationOutput access has this
        // reference, so the lookup also validates the target.
        var point = GetCompressorPoints(program).Single(a =>
            a.Reference == target &&
            a.Point.Access == SystemPointAccess.IntegrationOutput);
        var updated = Clone(program);
        var module = updated.Modules.Single(module => module.InstanceId == sourceModuleId);
        var port = module.Ports.Single(port => port.Name == portName && port.Direction == "Output");
        // The port must carry the signal type derived from the point's data type and the same unit
        // dimension; units are compared only by dimension here, unlike AddCompressorConnection.
        if (port.SignalType != SignalType(point.Point.DataType) ||
            port.Dimension != point.Point.EngineeringUnit.Dimension)
            throw new InvalidOperationException("Module output does not match the compressor command contract.");
        // The writer check spans every module, not just the source module, so one command can be
        // driven from only one place in the program.
        if (updated.Modules.SelectMany(m => m.Graph.Nodes).Any(node =>
                node.Kind == VisualGraphNodeKind.Output && node.SystemPointId == point.Point.Id.Value))
            throw new InvalidOperationException("This compressor command already has a writer.");
        // The identity is scoped by module, a fixed tag and the point id; the link reuses it with
        // "/link", and both are checked against graph nodes, graph links and program-level
        // Connections.
        var id = ScopedIdentity(sourceModuleId, "compressor-port", point.Point.Id.Value);
        if (updated.Modules.Any(module =>
                module.Graph.Nodes.Any(node => node.Id == id) ||
                module.Graph.Links.Any(link => link.Id == id + "/link")) ||
            updated.Connections.Any(link => link.LinkId == id + "/link"))
            throw new InvalidOperationException("Compressor command identity is already used.");
        // CompressorPoint is set alongside SystemPointId because LowerCompressorCommands and
        // GetCompressorConnections select compressor writers by that reference.
        module.Graph.Nodes.Add(new VisualGraphNode
        {
            Id = id, ModuleId = sourceModuleId, Kind = VisualGraphNodeKind.Output,
            SystemPointId = point.Point.Id.Value, CompressorPoint = target,
            DisplayName = point.DisplayPath
        });
        // The link starts at the port's internal node and port, so the module logic that already
        // feeds the port now also drives the new writer.
        module.Graph.Links.Add(new VisualGraphLink
        {
            Id = id + "/link", SourceNodeId = port.NodeId, SourcePort = port.NodePort,
            TargetNodeId = id, TargetPort = "Value"
        });
        return updated;
    }
    private static ProjectPlantProgramDefinition AddCompressorConnection(ProjectPlantProgramDefinition program,
        string moduleId, SystemPointDefinition source, SystemPointDefinition target,
        ProjectIoPointReference? sourceIo, ProjectCompressorPointReference? sourceCompressor,
        ProjectIoPointReference? targetIo, ProjectCompressorPointReference? targetCompressor,
        string sourcePath, string targetPath)
    {
        // Data type and engineering unit must be equal, not just compatible, so no implicit
        // conversion happens on the route.
        if (source.DataType != target.DataType || source.EngineeringUnit != target.EngineeringUnit)
            throw new InvalidOperationException("Signal types and engineering units must match exactly; use an explicit conversion in module logic otherwise.");
        // This check reads the original program before cloning, which is valid because the clone
        // carries the same nodes.
        if (program.Modules.SelectMany(module => module.Graph.Nodes).Any(node =>
                node.Kind == VisualGraphNodeKind.Output && node.SystemPointId == target.Id.Value))
            throw new InvalidOperationException("The selected destination already has a writer. Disconnect it explicitly first.");
        var updated = Clone(program);
        var module = updated.Modules.Single(module => module.InstanceId == moduleId);
        // One identity yields three graph ids: id for the writer, id + "/source" for the point
        // reader, and id + "/link" between their "Value" ports.
        var id = ScopedIdentity(moduleId, "compressor-route", target.Id.Value);
        if (updated.Modules.Any(item => item.Graph.Nodes.Any(node => node.Id == id || node.Id == id + "/source") ||
                                        item.Graph.Links.Any(link => link.Id == id + "/link")) ||
            updated.Connections.Any(link => link.LinkId == id + "/link"))
            throw new InvalidOperationException("Generated compressor route identity is already used.");
        module.Graph.Nodes.Add(new VisualGraphNode
        {
            Id = id + "/source", ModuleId = moduleId, Kind = VisualGraphNodeKind.SystemPoint,
            SystemPointId = source.Id.Value, IoPoint = sourceIo,
            CompressorPoint = sourceCompressor, DisplayName = sourcePath
        });
        module.Graph.Nodes.Add(new VisualGraphNode
        {
            Id = id, ModuleId = moduleId, Kind = VisualGraphNodeKind.Output,
            SystemPointId = target.Id.Value, IoPoint = targetIo,
            CompressorPoint = targetCompressor,
            DisplayName = targetPath
        });
        module.Graph.Links.Add(new VisualGraphLink
            { Id = id + "/link", SourceNodeId = id + "/source", SourcePort = "Value", TargetNodeId = id, TargetPort = "Value" });
        return updated;
    }
    public IReadOnlyList<ModularCompressorConnection> GetCompressorConnections(
        ProjectPlantProgramDefinition program) => program.Modules
        .SelectMany(module => module.Graph.Nodes
            .Where(node => node.Kind == VisualGraphNodeKind.Output)
            .Select(node =>
            {
                // SingleOrDefault throws if two links feed the same writer's "Value" port, and
                // yields null when none does.
                var link = module.Graph.Links.SingleOrDefault(a =>
                    a.TargetNodeId == node.Id && a.TargetPort == "Value");
                var source = module.Graph.Nodes.SingleOrDefault(item => item.Id == link?.SourceNodeId);
                // This parses as (neither end is a compressor point) || source is null, so writers
                // without a source or without any compressor end become null and OfType drops
                // them.
                return node.CompressorPoint is null && source?.CompressorPoint is null || source is null
                    ? null
                    : new ModularCompressorConnection(node.Id, source.DisplayName, node.DisplayName);
            }))
        .OfType<ModularCompressorConnection>().ToArray();

    public ProjectPlantProgramDefinition DisconnectCompressorConnection(
        ProjectPlantProgramDefinition program, string writerId)
    {
        var updated = Clone(program);
        // Single throws when writerId is missing or appears in more than one module.
        var module = updated.Modules.Single(module => module.Graph.Nodes.Any(node => node.Id == writerId));
        var node = module.Graph.Nodes.Single(node => node.Id == writerId);
        var link = module.Graph.Links.Single(item => item.TargetNodeId == writerId && item.TargetPort == "Value");
        var source = module.Graph.Nodes.Single(node => node.Id == link.SourceNodeId);
        // Only plain routes are removed: the writer must be an Output touching a compressor point,
        // must not be bound to a module port, and must not feed further links.
        if (node.Kind != VisualGraphNodeKind.Output || (node.CompressorPoint is null && source.CompressorPoint is null) ||
            module.Ports.Any(port => port.NodeId == writerId) ||
            module.Graph.Links.Any(item => item.SourceNodeId == writerId))
            throw new InvalidOperationException("This writer participates in module logic. Edit its graph explicitly.");
        module.Graph.Nodes.Remove(node);
        module.Graph.Links.Remove(link);
        // The source node is removed only if it is a SystemPoint reader left with no port or link,
        // such as the "/source" node of AddCompressorConnection; a node still used by module logic
        // stays.
        if (source.Kind == VisualGraphNodeKind.SystemPoint &&
            !module.Ports.Any(port => port.NodeId == source.Id) &&
            !module.Graph.Links.Any(item => item.SourceNodeId == source.Id || item.TargetNodeId == source.Id))
            module.Graph.Nodes.Remove(source);
        return updated;
    }

    /// <summary>
    /// Delegates with no system signal registry.
    /// </summary>
    public PlantProgramService(SystemPointRegistry registry, ReusableBlockLibrary library)
        : this(registry, library, null)
    {
    }

    /// <summary>
    /// Guards every read and replacement of _current.
    /// </summary>
    private readonly object _syncRoot = new();
    private ProjectPlantProgramDefinition _current = new();

    public PlantProgramService(
        SystemPointRegistry registry,
        ReusableBlockLibrary library,
        SystemSignalRegistry? systemSignals)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _systemSignals = systemSignals;
    }

    public ProjectPlantProgramDefinition Current
    {
        get
        {
            lock (_syncRoot)
            {
                // Returning a clone under the lock keeps callers from mutating the shared snapshot
                // or seeing it half-replaced.
                return Clone(_current);
            }
        }
    }

    /// <summary>
    /// Mutates the given graph in place and appends one signal definition per compressor writer to
    /// definitions, returning the matching commands in the same order.
    /// </summary>
    private IReadOnlyList<ScopedCompressorCommand> LowerCompressorCommands(ProjectPlantProgramDefinition program,
        VisualIntegrationGraphDocument graph, SystemObjectDefinition owner,
        List<SystemSignalDefinition> definitions)
    {
        // ToDictionary throws on duplicate references, and the lookup below throws if a writer
        // names a point not in this list.
        var byReference = GetCompressorPoints(program).ToDictionary(point => point.Reference);
        var commands = new List<ScopedCompressorCommand>();
        foreach (var writer in graph.Nodes.Where(node =>
                     node.Kind == VisualGraphNodeKind.Output && node.CompressorPoint is not null))
        {
            var target = byReference[writer.CompressorPoint!];
            var link = graph.Links.Single(a => a.TargetNodeId == writer.Id && a.TargetPort == "Value");
            var source = graph.Nodes.Single(node => node.Id == link.SourceNodeId);
            // The signal id is a lowercase hex SHA-256 of the point id, 64 characters, so the same
            // point always maps to the same "system/modular-compressor/…" id across runs.
            var hash = Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes(target.Point.Id.Value)))
                .ToLowerInvariant();
            var id = new SystemSignalId("system/modular-compressor/" + hash);
            definitions.Add(new SystemSignalDefinition(id, owner.Id, target.DisplayPath,
                SystemSignalKind.CalculatedResult, SystemPointCategory.Command, target.Point.DataType,
                target.Point.EngineeringUnit, SystemSignalAccess.Publish,
                SystemSignalProducerPolicy.SingleActiveProducer,
                SystemCommandArbitrationPolicy.NotApplicable,
                SystemPointQuality.Disabled, null, null));
            // With a blank DisplayName, a source "n3" in module "m1" gives "m1 / n3", and the
            // command label becomes "m1 / n3 / Value" for port "Value".
            var moduleName = string.IsNullOrWhiteSpace(source.DisplayName)
                ? source.ModuleId + " / " + source.Id
                : source.DisplayName;
            commands.Add(new ScopedCompressorCommand(id, target,
                moduleName + " / " + link.SourcePort));
            // Retargeting the writer to the generated signal and clearing CompressorPoint means a
            // second lowering pass no longer treats this node as a compressor writer.
            writer.SystemPointId = id.Value;
            writer.CompressorPoint = null;
        }
        return commands.AsReadOnly();
    }
}
