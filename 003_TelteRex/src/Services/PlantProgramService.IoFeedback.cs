/*
 * Binds module outputs to I/O feedback points, lowers a plant program into a scoped executable
 * graph, and registers and observes I/O points in the shared registry. BindOutputToIoFeedback
 * edits a clone, adding an Output node tagged with the I/O point. CreateIoExecutableGraph turns
 * each such writer into a published system signal. A SignalBoundary block is placed in front of
 * each writer, and observers of the same point are redirected to that boundary. RegisterIoCatalog
 * needs a registry that holds none of the program's I/O devices or points, and ObserveIoSource
 * reads definitions and state back from that same registry.
 */
using System.IO.Compression;
using TelteRex.Models;
using PidLab.Core;

namespace TelteRex.Services;

public sealed partial class PlantProgramService
{
    /// <summary>
    /// Only the clone is changed; the caller's program is left as it was. The target must be an
    /// IntegrationOutput point, and the output port must match its signal type and unit dimension.
    /// </summary>
    public ProjectPlantProgramDefinition BindOutputToIoFeedback(ProjectPlantProgramDefinition program, string sourceModuleId, string sourcePortName, ProjectIoPointReference reference)
    {
        var target = ResolveIoSource(program, reference);
        if (target.Point.Access != SystemPointAccess.IntegrationOutput) throw new ArgumentException("Select a point explicitly configured as ModelFeedback.", nameof(reference));
        var candidate = Clone(program); var source = candidate.Modules.SingleOrDefault(item => item.InstanceId == sourceModuleId) ?? throw new ArgumentException($"Source module '{sourceModuleId}' is missing.", nameof(sourceModuleId));
        var output = source.Ports.SingleOrDefault(item => item.Direction == "Output" && item.Name == sourcePortName) ?? throw new ArgumentException($"Output port '{sourcePortName}' is missing.", nameof(sourcePortName));
        if (output.SignalType != SignalType(target.Point.DataType) || output.Dimension != target.Point.EngineeringUnit.Dimension) throw new ArgumentException("Module output and I/O feedback point have incompatible types/dimensions.", nameof(reference));
        // The search covers every module, so a program has at most one feedback writer per I/O
        // point.
        if (candidate.Modules.SelectMany(item => item.Graph.Nodes).Any(node => node.Kind == VisualGraphNodeKind.Output && node.SystemPointId == target.Point.Id.Value))
            throw new InvalidOperationException("This I/O point already has a model feedback writer.");
        // Both ids come from the source instance id and the point id, so they are the same each
        // time a given module is bound to a given point.
        var nodeId = ScopedIdentity(source.InstanceId, "io-feedback", target.Point.Id.Value); var linkId = ScopedIdentity(source.InstanceId, "io-feedback-link", target.Point.Id.Value);
        if (candidate.Modules.Any(item => item.Graph.Nodes.Any(node => node.Id == nodeId) || item.Graph.Links.Any(link => link.Id == linkId)) || candidate.Connections.Any(link => link.LinkId == linkId))
            throw new InvalidOperationException("The feedback node/link identity is already used.");
        source.Graph.Nodes.Add(new VisualGraphNode { Id = nodeId, ModuleId = source.InstanceId, Kind = VisualGraphNodeKind.Output, SystemPointId = target.Point.Id.Value, IoPoint = reference, DisplayName = target.DisplayPath });
        // The link starts at the node and port behind the module's output port, and it ends on
        // "Value", the only port CreateIoExecutableGraph reads from a writer.
        source.Graph.Links.Add(new VisualGraphLink { Id = linkId, SourceNodeId = output.NodeId, SourcePort = output.NodePort, TargetNodeId = nodeId, TargetPort = "Value" });
        return candidate;
    }
    internal ScopedIoExecutableGraph CreateIoExecutableGraph(ProjectPlantProgramDefinition program, SystemSignalRegistry signals)
    {
        // The flattened graph is changed in place by each lowering pass below, so the order
        // matters. Some passes also take pins returned by the pass before them.
        var source = Flatten(program);
        var warningPins = LowerSeriesWaterAvailability(program, source);
        var parallelPins = LowerParallelWater(program, source, warningPins);
        var probes = CreateWaterProbes(program, source, parallelPins);
        var energyProbes = CreateCompressorEnergyProbes(program, source);
        var waterProbes = CreateWaterInventoryProbes(program, source);
        var coolingTowerProbes = CreateCoolingTowerProbes(program, source);
        var waterLoops = LowerWaterRecirculations(program, source);
        // This runs after lowering, so only kinds the passes did not remove are rejected.
        // SystemPoint and Output nodes pass only when they carry an I/O or compressor point.
        if (source.Nodes.Any(node =>
            node.Kind is VisualGraphNodeKind.Equipment or VisualGraphNodeKind.RawRegisterInput or VisualGraphNodeKind.RawRegisterOutput || ((node.Kind is VisualGraphNodeKind.SystemPoint or VisualGraphNodeKind.Output) && node.IoPoint is null && node.CompressorPoint is null)))
            throw new InvalidOperationException("Scoped runtime accepts constant/block logic and scoped I/O boundaries. Other equipment/protocol/System Signal dependencies require explicit activation support.");
        var sources = GetIoSources(program).ToDictionary(item => item.Reference);
        // ToDictionary throws on a duplicate key, so two writers for one I/O point stop the build
        // here.
        var writers = source.Nodes.Where(node => node.Kind == VisualGraphNodeKind.Output && node.IoPoint is not null).ToDictionary(node => node.IoPoint!);
        var projections = new List<ScopedIoFeedbackProjection>(); var definitions = new List<SystemSignalDefinition>();
        var module = new SystemObjectDefinition(new("modular-io-feedback"), "Scoped I/O model feedback", SystemObjectKind.Other, null, null, 1);
        // Maps a writer or reader node id to the node and port that supply its value after
        // rewriting.
        var aliases = new Dictionary<string, (string Node, string Port)>(StringComparer.Ordinal);
        foreach (var writer in writers.Values)
        {
            // SingleOrDefault also throws if more than one link feeds the writer's Value port.
            var incoming = source.Links.SingleOrDefault(link => link.TargetNodeId == writer.Id && link.TargetPort == "Value") ?? throw new InvalidOperationException($"Feedback writer '{writer.Id}' has no Value source.");
            var io = sources[writer.IoPoint!]; var boundaryId = ScopedIdentity(writer.ModuleId ?? string.Empty, "io-boundary", io.Point.Id.Value); var boundaryLinkId = ScopedIdentity(writer.ModuleId ?? string.Empty, "io-boundary-link", io.Point.Id.Value);
            if (source.Nodes.Any(node => node.Id == boundaryId) || source.Links.Any(link => link.Id == boundaryLinkId)) throw new InvalidOperationException($"Generated I/O boundary identity for '{io.DisplayPath}' is already used.");
            source.Nodes.Add(new VisualGraphNode { Id = boundaryId, ModuleId = writer.ModuleId, Kind = VisualGraphNodeKind.Block, BlockType = "SignalBoundary", UnitId = io.Point.EngineeringUnit.Id, DisplayName = io.DisplayPath + " effective boundary" });
            // The original feed is rerouted through the boundary. For example, A.Out -> W.Value
            // becomes A.Out -> B.Input plus B.Value -> W.Value.
            source.Links.Add(new VisualGraphLink { Id = boundaryLinkId, SourceNodeId = incoming.SourceNodeId, SourcePort = incoming.SourcePort, TargetNodeId = boundaryId, TargetPort = "Input" });
            incoming.SourceNodeId = boundaryId; incoming.SourcePort = "Value";
            aliases.Add(writer.Id, (boundaryId, "Value"));
            // The signal id is the lowercase hex SHA-256 of the point id's UTF-8 bytes, so it is
            // the same on every build for the same point.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(io.Point.Id.Value))).ToLowerInvariant();
            var id = new SystemSignalId("system/modular-io/" + hash);
            // The signal copies category, data type and unit from the I/O point and is owned by
            // the single modular-io-feedback object.
            definitions.Add(new SystemSignalDefinition(id, module.Id, io.DisplayPath, SystemSignalKind.CalculatedResult, io.Point.Category, io.Point.DataType, io.Point.EngineeringUnit, SystemSignalAccess.Publish, SystemSignalProducerPolicy.SingleActiveProducer, SystemCommandArbitrationPolicy.NotApplicable, SystemPointQuality.Disabled));
            projections.Add(new(id, io, writer.Id, boundaryId));
        }
        // Only observers of points that have a writer are collected. Observers of other I/O points
        // stay in the graph as ordinary inputs.
        var readers = source.Nodes.Where(node => node.Kind == VisualGraphNodeKind.SystemPoint && node.IoPoint is not null && writers.ContainsKey(node.IoPoint)).ToArray();
        foreach (var reader in readers)
        {
            // Readers are removed later, so an incoming edge would be left dangling.
            if (source.Links.Any(link => link.TargetNodeId == reader.Id)) throw new InvalidOperationException($"I/O observation node '{reader.Id}' cannot have an incoming graph edge.");
            // A reader takes the writer's alias, so its consumers read the boundary's Value, the
            // effective value being written.
            aliases.Add(reader.Id, aliases[writers[reader.IoPoint!].Id]);
        }
        foreach (var link in source.Links)
        {
            (string Node, string Port) endpoint = (link.SourceNodeId, link.SourcePort); var seen = new HashSet<string>(StringComparer.Ordinal);
            // Follows the alias chain from each link's source to a node that is not aliased. Links
            // that came from a reader or a writer end up sourced at the boundary.
            while (aliases.TryGetValue(endpoint.Node, out var next))
            {
                if (endpoint.Port != "Value") throw new InvalidOperationException("I/O boundary nodes expose only Value.");
                // The seen set stops an endless loop when aliases point back to a node already
                // visited.
                if (!seen.Add(endpoint.Node)) throw new InvalidOperationException("Direct I/O alias cycle requires an explicit Memory block.");
                endpoint = next;
            }
            link.SourceNodeId = endpoint.Node; link.SourcePort = endpoint.Port;
        }
        // Readers are removed only after every link has been rewritten, so no link still names
        // them.
        var removed = readers.Select(node => node.Id).ToHashSet(StringComparer.Ordinal); source.Nodes.RemoveAll(node => removed.Contains(node.Id));
        foreach (var projection in projections)
        {
            var node = source.Nodes.Single(node => node.Id == projection.WriterNodeId);
            // From here on the writer targets the published signal, not the physical I/O point.
            node.SystemPointId = projection.SignalId.Value; node.IoPoint = null;
        }
        // Every ModelFeedback point must be written by the graph. One unbound point fails the
        // whole build.
        foreach (var feedback in sources.Values.Where(source => source.Point.Access == SystemPointAccess.IntegrationOutput))
            if (!writers.ContainsKey(feedback.Reference)) throw new InvalidOperationException($"Model feedback '{feedback.DisplayPath}' has no graph writer.");
        // Compressor lowering receives the same owner object and definitions list before the
        // catalog is replaced.
        var compressorCommands = LowerCompressorCommands(program, source, module, definitions);
        // The catalog is replaced with one owner object and all definitions collected above.
        signals.ReplaceCatalog([module], definitions);
        return new(source, projections.AsReadOnly(), probes, compressorCommands, energyProbes, waterProbes, coolingTowerProbes, waterLoops);
    }
    /// <summary>
    /// Builds the point id from the instance's device id and type plus index. For example, type AI
    /// with index 3 gives "AI3". An index of 0 or below is rejected.
    /// </summary>
    public static SystemPointId IoPointId(ProjectIoPointReference point) { ArgumentNullException.ThrowIfNull(point); if (!IsIoType(point.Type) || point.Index <= 0) throw new ArgumentException("I/O points require AO/DO/AI/DI/TI and a positive channel index.", nameof(point)); return SystemPointId.Create(IoDeviceId(point.IoInstanceId), $"{point.Type}{point.Index}"); }
    /// <summary>
    /// Whitespace around the id is rejected, not trimmed, so "io1 " can never map to the same
    /// device as "io1".
    /// </summary>
    private static SystemDeviceId IoDeviceId(string id) { ArgumentException.ThrowIfNullOrWhiteSpace(id); if (id != id.Trim()) throw new ArgumentException("I/O identity cannot contain surrounding whitespace.", nameof(id)); return new(IoDevicePrefix + id); }
    public IReadOnlyList<ScopedIoPointSource> GetIoSources(ProjectPlantProgramDefinition program, string? signalType = null, string? dimension = null)
    {
        RequireIoDefinitions(program);
        // A null filter matches all points; the signal type and dimension filters apply together.
        return BuildIoSources(program).Where(source => (signalType is null || SignalType(source.Point.DataType) == signalType) && (dimension is null || source.Point.EngineeringUnit.Dimension == dimension)).ToArray();
    }
    public void RegisterIoCatalog(ProjectPlantProgramDefinition program)
    {
        // Compressor registration runs before the I/O duplicate check.
        RegisterCompressorCatalog(program);
        var sources = GetIoSources(program);
        // Any existing I/O device or point definition rejects the whole call before anything
        // I/O-related is registered.
        if (program.IoInstances.Select(io => IoDeviceId(io.Id)).ToArray().Any(id => _registry.TryGetDevice(id, out _)) || sources.Any(source => _registry.TryGetDefinition(source.Point.Id, out _)))
            throw new InvalidOperationException("The I/O catalog already exists. Register it in a fresh project registry; do not merge active instance state.");
        // One logical connection is shared by every I/O device registered below.
        var connection = new SystemConnectionId("modular-io-signals"); _registry.RegisterConnection(new(connection, "Module I/O signals", "Logical"));
        foreach (var io in program.IoInstances)
        {
            var id = IoDeviceId(io.Id);
            _registry.RegisterDevice(new(id, connection, io.DisplayName, "ScopedIoModule", io.ProfileId, null));
            // Each instance registers only the points whose reference names its own id.
            _registry.RegisterPoints(sources.Where(source => source.Reference.IoInstanceId == io.Id).Select(source => source.Point));
        }
    }
    public ScopedIoPointObservation ObserveIoSource(ProjectPlantProgramDefinition program, ProjectIoPointReference reference) => ObserveIoSource(ResolveIoSource(program, reference));
    internal ScopedIoPointObservation ObserveIoSource(ScopedIoPointSource source)
    {
        // A missing definition, or a registered contract that differs from the program's, reports
        // ConfigurationError. A definition with no state reports Disabled.
        if (!_registry.TryGetDefinition(source.Point.Id, out var live) || !SameIoContract(source.Point, live)) return new(source, null, SystemPointQuality.ConfigurationError, null, null, string.Empty);
        if (!_registry.TryGetState(source.Point.Id, out var state)) return new(source, null, SystemPointQuality.Disabled, null, null, string.Empty);
        // A point counts as observed if it holds a value or its source is neither Default nor
        // Configuration; otherwise timestamp and source are returned as null.
        var observed = state.Value is not null || state.Source is not (SystemPointValueSource.Default or SystemPointValueSource.Configuration);
        // LastWriter is returned from the state even when the point does not count as observed.
        return new(source, state.Value, state.Quality, observed ? state.TimestampUtc : null, observed ? state.Source : null, state.LastWriter);
    }
}
