/*
 * Lets plant-program modules draw values from configured I/O points and checks that those bindings
 * still agree with the I/O configuration. BuildIoSources turns each I/O instance's points into
 * scoped sources, each carrying a generated system-point definition, a display path and a hash of
 * the point-configuration XML. BindInputToIoSource resolves one such source and adds a source node
 * and link into a module graph. ValidateIoSources runs ValidateIoDefinitions first and checks
 * graph nodes against the built sources and the registry only when that pass is clean.
 * RequireIoDefinitions turns the same definition errors into one exception.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantProgramService
{
    /// <summary>
    /// Resolves the source before cloning, so an unknown reference throws without any copy being
    /// made; all edits go to the returned clone. A module or port name that matches more than once
    /// makes SingleOrDefault throw InvalidOperationException.
    /// </summary>
    public ProjectPlantProgramDefinition BindInputToIoSource(ProjectPlantProgramDefinition program, string targetModuleId, string targetPortName, ProjectIoPointReference reference)
    {
        ScopedIoPointSource source = ResolveIoSource(program, reference);
        ProjectPlantProgramDefinition clone = Clone(program);
        ProjectPlantModuleDefinition module = clone.Modules.SingleOrDefault(item => item.InstanceId == targetModuleId) ?? throw new ArgumentException($"Target module '{targetModuleId}' is missing.", nameof(targetModuleId));
        ProjectPlantModulePortDefinition port = module.Ports.SingleOrDefault(item => item.Name == targetPortName && item.Direction == "Input") ?? throw new ArgumentException($"Target input '{targetPortName}' is missing.", nameof(targetPortName));
        // The port must match the point on both signal type and unit dimension; either mismatch
        // rejects the binding.
        if (port.SignalType != SignalType(source.Point.DataType) || port.Dimension != source.Point.EngineeringUnit.Dimension)
        {
            throw new ArgumentException($"Source '{source.DisplayPath}' does not match {port.SignalType}/{port.Dimension}.", nameof(reference));
        }
        // An input already has a provider if a graph link targets its node and port, or if a
        // module-level connection targets any input alias that maps to the same node and port, so
        // two port names for one node input count as one.
        if (module.Graph.Links.Any(link => link.TargetNodeId == port.NodeId && link.TargetPort == port.NodePort)
            || clone.Connections.Any(link => link.TargetModuleId == targetModuleId && module.Ports.Any(alias => alias.Direction == "Input" && alias.Name == link.TargetPort && alias.NodeId == port.NodeId && alias.NodePort == port.NodePort)))
        {
            throw new InvalidOperationException($"Input '{targetModuleId}/{targetPortName}' already has a provider.");
        }

        // Reuses an existing system-point node for the same reference and point id, so several
        // inputs bound to one I/O point share a single source node.
        VisualGraphNode? existingSource = module.Graph.Nodes.FirstOrDefault(item => item.IoPoint == reference && item.Kind == VisualGraphNodeKind.SystemPoint && item.SystemPointId == source.Point.Id.Value);
        if (existingSource is null)
        {
            // The node id is scoped by module instance and point id, and it is checked against the
            // nodes of every module, not just this one.
            string nodeId = ScopedIdentity(module.InstanceId, "io-source", source.Point.Id.Value);
            if (clone.Modules.Any(item => item.Graph.Nodes.Any(existing => existing.Id == nodeId))) throw new InvalidOperationException($"Graph identity '{nodeId}' is already in use.");
            existingSource = new VisualGraphNode { Id = nodeId, ModuleId = module.InstanceId, Kind = VisualGraphNodeKind.SystemPoint, SystemPointId = source.Point.Id.Value, IoPoint = reference, DisplayName = source.DisplayPath, UnitId = source.Point.EngineeringUnit.Id };
            module.Graph.Nodes.Add(existingSource);
        }
        // The link id is derived from the module and target port name and checked against both
        // module connections and every graph link.
        string linkId = ScopedIdentity(module.InstanceId, "io-binding", targetPortName);
        if (clone.Connections.Any(link => link.LinkId == linkId) || clone.Modules.Any(item => item.Graph.Links.Any(link => link.Id == linkId))) throw new InvalidOperationException($"Graph link identity '{linkId}' is already in use.");
        module.Graph.Links.Add(new VisualGraphLink { Id = linkId, SourceNodeId = existingSource.Id, SourcePort = "Value", TargetNodeId = port.NodeId, TargetPort = port.NodePort });
        return clone;
    }

    /// <summary>
    /// Reports every problem as an Error diagnostic; the result is valid only when none were added.
    /// </summary>
    public PlantProgramValidationResult ValidateIoSources(ProjectPlantProgramDefinition program)
    {
        ArgumentNullException.ThrowIfNull(program);
        var diagnostics = ValidateIoDefinitions(program);
        // Node checks run only on clean definitions, because BuildIoSources parses point maps and
        // builds dictionaries that would throw on unparsable maps or duplicate instances and
        // points.
        if (diagnostics.Count == 0)
        {
            Dictionary<ProjectIoPointReference, ScopedIoPointSource> sources = BuildIoSources(program).ToDictionary(source => source.Reference);
            foreach (ProjectPlantModuleDefinition module in program.Modules)
            {
                foreach (VisualGraphNode node in module.Graph.Nodes)
                {
                    if (node.IoPoint is null)
                    {
                        // A node without a reference whose point id still carries the I/O device
                        // prefix has lost its scoped reference, so it is reported; other
                        // unreferenced nodes are ignored.
                        if (node.SystemPointId?.StartsWith(IoDevicePrefix, StringComparison.Ordinal) == true) Error("MissingIoSourceIdentity", $"Node '{node.Id}' is missing its scoped I/O source reference.");
                        continue;
                    }
                    // BuildIoSources omits points whose unit does not resolve, so such points also
                    // land here as unknown.
                    if (!sources.TryGetValue(node.IoPoint, out ScopedIoPointSource? source)) { Error("UnknownIoSource", $"Node '{node.Id}' refers to a removed or unconfigured I/O point."); continue; }
                    // Only system-point and output nodes may carry an I/O reference, and they must
                    // use the canonical point id with no raw binding, codec or protocol adapter.
                    if (node.Kind is not (VisualGraphNodeKind.SystemPoint or VisualGraphNodeKind.Output)
                        || node.SystemPointId != source.Point.Id.Value || node.RawBinding is not null || node.RawCodec is not null || !string.IsNullOrEmpty(node.ProtocolAdapterId))
                    {
                        Error("IoSourceIdentityMismatch", $"Node '{node.Id}' does not reference its declared canonical I/O point.");
                    }
                    // Only model-feedback points get IntegrationOutput access in BuildIoSources,
                    // so writing any other point is rejected.
                    if (node.Kind == VisualGraphNodeKind.Output && source.Point.Access != SystemPointAccess.IntegrationOutput) Error("IoFeedbackNotDeclared", $"Node '{node.Id}' cannot write an externally observed point. Declare model feedback explicitly.");
                    // The registry copy must exist and agree on id, device, local id, data type,
                    // unit and access; display text and raw names are not compared.
                    if (!_registry.TryGetDefinition(source.Point.Id, out SystemPointDefinition? sourcePoint) || !SameIoContract(source.Point, sourcePoint)) Error("IoSourceCatalogMismatch", $"Node '{node.Id}' requires its scoped, typed I/O catalog before compilation.");
                }
            }
            // Output nodes from all modules are grouped by reference, giving one diagnostic per
            // I/O point written by two or more nodes.
            foreach (var group in program.Modules.SelectMany(module => module.Graph.Nodes).Where(node => node.Kind == VisualGraphNodeKind.Output && node.IoPoint is not null).GroupBy(node => node.IoPoint!).Where(group => group.Count() > 1))
                diagnostics.Add(new PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity.Error, "MultipleIoFeedbackWriters", $"I/O point '{group.Key}' has multiple model writers.", null));
        }
        return new PlantProgramValidationResult(diagnostics.Count == 0, diagnostics.AsReadOnly());

        void Error(string code, string message) => diagnostics.Add(new PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity.Error, code, message, null));
    }

    /// <summary>
    /// A reference matching more than one source makes SingleOrDefault throw
    /// InvalidOperationException rather than the ArgumentException.
    /// </summary>
    private ScopedIoPointSource ResolveIoSource(ProjectPlantProgramDefinition program, ProjectIoPointReference reference) => GetIoSources(program).SingleOrDefault(source => source.Reference == reference) ?? throw new ArgumentException("Selected I/O instance/point is missing or its engineering unit is unresolved.", nameof(reference));

    /// <summary>
    /// Collects every definition error without stopping early; an instance with an unreadable point
    /// map skips its remaining checks.
    /// </summary>
    private static List<PlantProgramDiagnostic> ValidateIoDefinitions(ProjectPlantProgramDefinition program)
    {
        var diagnostics = new List<PlantProgramDiagnostic>();
        void Error(string code, string message) => diagnostics.Add(new PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity.Error, code, message, null));
        // Each duplicated instance id is reported once, however many copies exist.
        foreach (var group in program.IoInstances.GroupBy(io => io.Id).Where(group => group.Count() > 1)) Error("DuplicateIoInstance", $"I/O instance '{group.Key}' is duplicated.");
        foreach (ProjectIoInstanceDefinition io in program.IoInstances)
        {
            // The returned id is discarded; the call serves only to surface an invalid identity
            // through its ArgumentException message.
            try { IoDeviceId(io.Id); } catch (ArgumentException exception) { Error("InvalidIoIdentity", exception.Message); }
            // An empty owner is allowed and means the instance is plant-common, as BuildIoSources
            // labels it.
            if (!string.IsNullOrEmpty(io.OwnerModuleId) && !program.Modules.Any(module => module.InstanceId == io.OwnerModuleId)) Error("UnknownIoOwner", $"I/O instance '{io.Id}' has missing owner '{io.OwnerModuleId}'.");
            if (!Enum.IsDefined(io.InterfaceKind)) Error("InvalidIoKind", $"I/O instance '{io.Id}' has an unsupported kind.");
            IReadOnlyList<PointConfigMapEntry> pointMap;
            // Only InvalidDataException and XmlException are turned into diagnostics; any other
            // exception propagates to the caller.
            try { pointMap = PointConfigFunctionService.ReadPointMap(io.PointConfiguration); }
            catch (Exception exception) when (exception is InvalidDataException or System.Xml.XmlException) { Error("InvalidIoPointMap", $"I/O instance '{io.Id}': {exception.Message}"); continue; }
            if (io.InterfaceKind == ProjectIoInterfaceKind.PhysicalProfile && pointMap.Count == 0) Error("MissingIoPointMap", $"Physical-profile instance '{io.Id}' needs its embedded point map.");
            // Points are keyed by type and index, so two AI/3 entries are one duplicate group.
            foreach (var duplicate in io.Points.GroupBy(point => (point.Type, point.Index)).Where(group => group.Count() > 1)) Error("DuplicateIoPoint", $"I/O instance '{io.Id}' repeats {duplicate.Key}.");
            foreach (ProjectIoPointDefinition point in io.Points)
            {
                if (!Enum.IsDefined(point.Role)) Error("InvalidIoPointRole", $"I/O point '{io.Id}/{point.Type}/{point.Index}' has an unsupported role.");
                // Example: an age of 0, NaN or infinity fails, and so does 5 on a model-feedback
                // point, because a freshness limit is allowed only on externally observed inputs.
                if (point.MaxObservationAgeSeconds is { } age && (!double.IsFinite(age) || age <= 0d || point.Role != ProjectIoPointRole.ExternalObservation)) Error("InvalidIoFreshness", $"I/O point '{io.Id}/{point.Type}/{point.Index}' requires a finite positive observation age, only for observed inputs.");
                if (point.Role == ProjectIoPointRole.ModelFeedback && !string.IsNullOrEmpty(point.ObservationWriterId)) Error("ConflictingIoPointRole", $"Model feedback point '{io.Id}/{point.Type}/{point.Index}' cannot also have an external observation writer.");
                // Other roles with an unknown unit are not flagged here; BuildIoSources just
                // leaves them out.
                if (point.Role == ProjectIoPointRole.ModelFeedback && IoUnit(point.UnitId) is null) Error("UnresolvedIoFeedbackUnit", $"Model feedback point '{io.Id}/{point.Type}/{point.Index}' requires an explicit engineering unit.");
                // Indexes start at 1, so index 0 fails alongside an unknown type.
                if (!IsIoType(point.Type) || point.Index < 1) Error("InvalidIoPoint", $"I/O instance '{io.Id}' has invalid point '{point.Type}/{point.Index}'.");
                if (io.InterfaceKind == ProjectIoInterfaceKind.PhysicalProfile && !pointMap.Any(entry => entry.Type == point.Type && entry.Index == point.Index)) Error("IoPointMissingFromMap", $"I/O point '{io.Id}/{point.Type}/{point.Index}' is absent from its embedded map.");
                // And binds tighter than or here. DI or DO must use exactly "boolean", so a DI
                // with "" fails. AI, AO or TI may leave the unit empty, but a non-empty unit must
                // resolve and must not be "boolean" or "enumeration", so AI with "degC" passes and
                // AI with "boolean" fails.
                if ((point.Type is "DI" or "DO") && point.UnitId != "boolean" || (point.Type is "AI" or "AO" or "TI") && point.UnitId.Length > 0 && (IoUnit(point.UnitId) is null || point.UnitId is "boolean" or "enumeration")) Error("InvalidIoPointUnit", $"I/O point '{io.Id}/{point.Type}/{point.Index}' has invalid engineering unit '{point.UnitId}'.");
            }
        }
        return diagnostics;
    }

    /// <summary>
    /// Joins every diagnostic as "Code: Message" on its own line into a single ArgumentException.
    /// </summary>
    private static void RequireIoDefinitions(ProjectPlantProgramDefinition program)
    {
        ArgumentNullException.ThrowIfNull(program);
        var diagnostics = ValidateIoDefinitions(program);
        if (diagnostics.Count > 0) throw new ArgumentException(string.Join(Environment.NewLine, diagnostics.Select(item => $"{item.Code}: {item.Message}")), nameof(program));
    }

    /// <summary>
    /// Expects definitions that already passed validation; ToDictionary throws if a point map
    /// repeats a type and index.
    /// </summary>
    private static IReadOnlyList<ScopedIoPointSource> BuildIoSources(ProjectPlantProgramDefinition program)
    {
        var sources = new List<ScopedIoPointSource>();
        foreach (ProjectIoInstanceDefinition io in program.IoInstances)
        {
            Dictionary<(string Type, int Index), PointConfigMapEntry> metadata = PointConfigFunctionService.ReadPointMap(io.PointConfiguration).ToDictionary(entry => (entry.Type, entry.Index));
            // The hash is SHA-256 over the UTF-8 XML text in uppercase hex; empty XML yields an
            // empty hash.
            string documentHash = string.IsNullOrEmpty(io.PointConfiguration.XmlContent) ? string.Empty : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(io.PointConfiguration.XmlContent)));
            ProjectPlantModuleDefinition? module = program.Modules.FirstOrDefault(module => module.InstanceId == io.OwnerModuleId);
            // An owner id that matches no module, including an empty one, falls back to the
            // plant-common label.
            string ownerLabel = module is null ? "Plant common" : $"{module.DisplayName} [{module.InstanceId}]";
            foreach (ProjectIoPointDefinition point in io.Points)
            {
                EngineeringUnitDefinition? unit = IoUnit(point.UnitId);
                // Points whose unit does not resolve get no source and cannot be bound.
                if (unit is null) continue;
                var reference = new ProjectIoPointReference(io.Id, point.Type, point.Index);
                metadata.TryGetValue((point.Type, point.Index), out PointConfigMapEntry? metadataEntry);
                // Example path: "Pump [m1] → Rack [io1] → AI-3", with the map's raw function
                // appended when present.
                string display = $"{ownerLabel} → {io.DisplayName} [{io.Id}] → {point.Type}-{point.Index}";
                if (!string.IsNullOrEmpty(metadataEntry?.RawFunction)) display += $" → {metadataEntry.RawFunction}";
                // DI and DO become digital booleans and the others analog floating-point; model
                // feedback gets IntegrationOutput and every other role ReadOnly; the local id
                // joins type and index, such as "AI3".
                var definition = new SystemPointDefinition(IoPointId(reference), IoDeviceId(io.Id), $"{point.Type}{point.Index}", display, point.Type is "DI" or "DO" ? SystemPointCategory.Digital : SystemPointCategory.Analog, point.Type is "DI" or "DO" ? SystemPointDataType.Boolean : SystemPointDataType.FloatingPoint, unit, point.Role == ProjectIoPointRole.ModelFeedback ? SystemPointAccess.IntegrationOutput : SystemPointAccess.ReadOnly, metadataEntry?.RawName);
                sources.Add(new ScopedIoPointSource(reference, io.OwnerModuleId, display, metadataEntry?.RawFunction ?? string.Empty, metadataEntry?.RawName, documentHash, definition));
            }
        }
        return sources.AsReadOnly();
    }

    private static bool SameIoContract(SystemPointDefinition expected, SystemPointDefinition actual) => expected.Id == actual.Id && expected.DeviceId == actual.DeviceId && expected.LocalPointId == actual.LocalPointId && expected.DataType == actual.DataType && expected.EngineeringUnit == actual.EngineeringUnit && expected.Access == actual.Access;
    /// <summary>
    /// The five accepted point type codes; any other string is an invalid point.
    /// </summary>
    private static bool IsIoType(string type) => type is "AO" or "DO" or "AI" or "DI" or "TI";
    /// <summary>
    /// Maps configured unit names to unit definitions; any unlisted name, "enumeration" included,
    /// returns null.
    /// </summary>
    private static EngineeringUnitDefinition? IoUnit(string unit) => unit switch { "boolean" => EngineeringUnits.Boolean, "unitless" => EngineeringUnits.Unitless, "percent" => EngineeringUnits.Percent, "ratio" => EngineeringUnits.Ratio, "psig" => EngineeringUnits.PoundsPerSquareInchGauge, "degC" => EngineeringUnits.DegreesCelsius, "deltaK" => EngineeringUnits.KelvinDifference, "kW" => EngineeringUnits.Kilowatt, "s" => EngineeringUnits.Second, "kg_s" => EngineeringUnits.KilogramsPerSecond, "kg" => EngineeringUnits.Kilogram, "count" => EngineeringUnits.Count, "rpm" => EngineeringUnits.RevolutionsPerMinute, _ => null };
}
