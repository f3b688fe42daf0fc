/*
 * Validates a reusable plant module template and deploys it as a named instance. ValidateTemplate
 * registers the template's water junctions with the shared block library. It then reuses the
 * equipment and compressor-signal validators by wrapping the template in a one-module program
 * whose instance is "definition". Next it checks nodes, links, ports, parameters and signal
 * fixtures. Only if all of that is clean does it instantiate a probe and run full program
 * validation on it through a separate service that shares the same library. CreateInstance
 * requires a valid template, checks the supplied parameter values, and only then instantiates.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Defines reusable modules and deployment instances explicitly; never infers topology
/// from supplier node names or from the order in which drawing rows were recorded.
/// </summary>
public sealed partial class PlantProgramService
{
    /// <summary>
    /// Validates the curated reusable-module boundary. System bindings, equipment IDs, protocol
    /// addresses, and project details must not occur inside reusable topology; they are bound
    /// explicitly when a module instance is deployed.
    /// </summary>
    public PlantProgramValidationResult ValidateTemplate(ProjectPlantModuleTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        // Registration runs before any check, so it also happens for templates later found
        // invalid; a null WaterPorts list counts as zero ports.
        _library.RegisterWaterJunctions(template.Graph.Nodes, template.WaterPorts?.Count ?? 0);
        var diagnostics = new List<PlantProgramDiagnostic>();
        // Returns at once, marked invalid, with only this diagnostic, because the validators below
        // read every equipment entry.
        if (template.Equipment is null || template.Equipment.Any(device => device == null))
        {
            Add("InvalidTemplateEquipment", "Equipment definitions must be complete records.");
            return new(false, diagnostics.AsReadOnly());
        }
        // The equipment validator gets no Graph here, while the compressor-signal check below
        // receives the graph as well.
        diagnostics.AddRange(ModularEquipmentPlan.Validate(new ProjectPlantProgramDefinition
        {
            Modules = [new ProjectPlantModuleDefinition
            {
                InstanceId = "definition",
                Equipment = template.Equipment,
                CompressorBehaviors = template.CompressorBehaviors
            }]
        }).Diagnostics);
        diagnostics.AddRange(ValidateCompressorSignals(new ProjectPlantProgramDefinition
        {
            Modules = [new ProjectPlantModuleDefinition
            {
                InstanceId = "definition",
                Equipment = template.Equipment,
                CompressorBehaviors = template.CompressorBehaviors,
                Graph = template.Graph
            }]
        }).Diagnostics);
        // Exact string comparison, so "1" or "1.0 " is rejected.
        if (template.SchemaVersion != "1.0") Add("UnsupportedModuleTemplateSchema", $"Module template schema '{template.SchemaVersion}' is not supported.");
        if (string.IsNullOrWhiteSpace(template.Id) || template.Revision < 1) Add("InvalidModuleTemplateIdentity", "A reusable module requires a stable definition ID and positive revision.");
        if (template.Graph.Nodes.Count == 0) Add("EmptyModuleTemplate", "A reusable module must contain a graph.");
        // GroupBy reports each duplicated ID once, so three nodes named "a" give one diagnostic.
        foreach (var duplicate in template.Graph.Nodes.GroupBy(node => node.Id).Where(group => group.Count() > 1)) Add("DuplicateTemplateNode", $"Local node '{duplicate.Key}' is duplicated.");
        foreach (var duplicate in template.Graph.Links.GroupBy(link => link.Id).Where(group => group.Count() > 1)) Add("DuplicateTemplateLink", $"Local link '{duplicate.Key}' is duplicated.");
        foreach (var node in template.Graph.Nodes)
        {
            if (string.IsNullOrWhiteSpace(node.Id)) Add("InvalidTemplateNode", "Each local node requires an ID.");
            // A node without a compressor point passes the first clause only as a Constant or
            // Block with no system point ID. A protocol adapter, raw binding, raw codec or IO
            // point is rejected on any node. For example, a Constant with SystemPointId "p" is
            // flagged, while a node with a CompressorPoint may carry a system point ID.
            if ((node.CompressorPoint is null && (node.Kind is not (VisualGraphNodeKind.Constant or VisualGraphNodeKind.Block) || !string.IsNullOrWhiteSpace(node.SystemPointId))) ||
                !string.IsNullOrWhiteSpace(node.ProtocolAdapterId) || node.RawBinding is not null || node.RawCodec is not null || node.IoPoint is not null)
                Add("DeploymentBindingInTemplate", $"Node '{node.Id}' contains an equipment/point/protocol dependency. Expose it as a public port and bind it in the program.");
            if (!string.IsNullOrEmpty(node.ParentNodeId) && !template.Graph.Nodes.Any(parent => parent.Id == node.ParentNodeId)) Add("UnknownTemplateParent", $"Node '{node.Id}' refers to a parent outside this definition.");
            // The set is seeded with the node's own ID so a self-parent is caught. For A→B→A:
            // start {A}, add B, then re-adding A fails and a cycle is reported. A parent missing
            // from the graph makes FirstOrDefault return null, which ends the walk. Every node on
            // a cycle reports it.
            var parents = new HashSet<string>(StringComparer.Ordinal) { node.Id };
            var current = node.ParentNodeId;
            while (!string.IsNullOrEmpty(current))
            {
                if (!parents.Add(current)) { Add("TemplateParentCycle", $"Node '{node.Id}' has a cyclic parent hierarchy."); break; }
                current = template.Graph.Nodes.FirstOrDefault(parent => parent.Id == current)?.ParentNodeId;
            }
            // A null BlockType is looked up as the empty string, so it is reported as unknown.
            if (node.Kind == VisualGraphNodeKind.Block && !_library.TryGet(node.BlockType ?? string.Empty, out _))
                Add("UnknownTemplateBlock", $"Node '{node.Id}' uses unknown block '{node.BlockType}'.");
            // A Constant with no Value is checked as 0 through GetValueOrDefault.
            if (node.Kind == VisualGraphNodeKind.Constant &&
                (!SupportedTemplateUnit(node.UnitId) || !ValidSignalValue(node.Value.GetValueOrDefault(), node.UnitId)))
                Add("InvalidTemplateConstant", $"Node '{node.Id}' requires a supported canonical unit and finite, type-correct value.");
            // Applies to every node kind, including layout coordinates and all numeric parameters.
            if ((node.Value is not null && !double.IsFinite(node.Value.Value)) ||
                (node.ResetValue is not null && !double.IsFinite(node.ResetValue.Value)) ||
                !double.IsFinite(node.X) || !double.IsFinite(node.Y) || node.Parameters.Values.Any(value => !double.IsFinite(value)))
                Add("InvalidTemplateValue", $"Node '{node.Id}' contains non-finite configuration.");
        }
        foreach (var link in template.Graph.Links.Where(link => string.IsNullOrWhiteSpace(link.Id))) Add("InvalidTemplateLink", "Each local link requires an ID.");
        foreach (var port in template.Ports)
        {
            if (!port.IsAuthored) Add("UnauthoredTemplatePort", $"Port '{port.Name}' must be an authored, stable public interface.");
            // An input that is already the target of an internal link would have two providers
            // once bound. Direction is matched by the exact string "Input".
            if (port.Direction == "Input" && template.Graph.Links.Any(link => link.TargetNodeId == port.NodeId && link.TargetPort == port.NodePort))
                Add("InternallyDrivenTemplateInput", $"Public input '{port.Name}' already has an internal provider.");
        }
        foreach (var duplicate in template.Parameters.GroupBy(parameter => parameter.Id).Where(group => group.Count() > 1)) Add("DuplicateTemplateParameter", $"Parameter '{duplicate.Key}' is duplicated.");
        // Each local constant may be driven by at most one parameter.
        foreach (var duplicate in template.Parameters.GroupBy(parameter => parameter.NodeId).Where(group => group.Count() > 1)) Add("DuplicateParameterTarget", $"Multiple parameters target local constant '{duplicate.Key}'.");
        foreach (var parameter in template.Parameters)
        {
            var node = template.Graph.Nodes.FirstOrDefault(candidate => candidate.Id == parameter.NodeId);
            // When no node matches, node is null and null != Constant holds, so a dangling target
            // is reported here.
            if (string.IsNullOrWhiteSpace(parameter.Id) || node?.Kind != VisualGraphNodeKind.Constant) Add("InvalidTemplateParameterTarget", $"Parameter '{parameter.Id}' must target a local constant.");
            // An absent bound skips the finiteness test, and a lifted comparison with null is
            // false. So Minimum 5 with Maximum null passes the ordering check.
            if ((parameter.Minimum is not null && !double.IsFinite(parameter.Minimum.Value)) || (parameter.Maximum is not null && !double.IsFinite(parameter.Maximum.Value)) ||
                parameter.Minimum > parameter.Maximum || !ValidParameterValue(parameter, parameter.DefaultValue, node?.UnitId))
                Add("InvalidTemplateParameterRange", $"Parameter '{parameter.Id}' has an invalid range or default value.");
        }
        foreach (var duplicate in template.SignalFixtures.GroupBy(fixture => fixture.Id).Where(group => group.Count() > 1)) Add("DuplicateSignalFixture", $"Signal fixture '{duplicate.Key}' is duplicated.");
        foreach (var fixture in template.SignalFixtures)
        {
            if (string.IsNullOrWhiteSpace(fixture.Id)) Add("InvalidSignalFixture", "Each signal fixture requires an ID.");
            // Fixture parameter values use the same routine as CreateInstance, reporting through
            // Add.
            ValidateParameterValues(template, fixture.ParameterValues, Add);
            foreach (var duplicate in fixture.Inputs.GroupBy(input => input.PortName).Where(group => group.Count() > 1))
                Add("DuplicateFixtureInput", $"Fixture '{fixture.Id}' repeats input '{duplicate.Key}'.");
            foreach (var input in fixture.Inputs)
            {
                // Only input ports are matched, by exact name.
                var port = template.Ports.FirstOrDefault(port => port.Direction == "Input" && port.Name == input.PortName);
                // The unit's signal type and dimension must both equal the port's contract.
                var requestedSignal = SignalFromUnit(input.UnitId);
                if (port is null) Add("UnknownFixtureInput", $"Fixture '{fixture.Id}' refers to missing input '{input.PortName}'.");
                else if (!SupportedTemplateUnit(input.UnitId) || requestedSignal.Type != port.SignalType || requestedSignal.Dimension != port.Dimension || !ValidSignalValue(input.Value, input.UnitId))
                    Add("FixtureInputContractMismatch", $"Fixture '{fixture.Id}' input '{input.PortName}' requires a finite {port.SignalType}/{port.Dimension} value in a supported canonical unit.");
            }
            // Every required input port must be supplied by every fixture.
            foreach (var requiredPort in template.Ports.Where(port => port.IsRequired && port.Direction == "Input"))
                if (!fixture.Inputs.Any(input => input.PortName == requiredPort.Name)) Add("MissingFixtureInput", $"Fixture '{fixture.Id}' has no provider for required input '{requiredPort.Name}'.");
        }

        // The probe is built only from templates with no diagnostics so far, so instantiation
        // never sees a structurally broken template.
        if (diagnostics.Count == 0)
        {
            var probe = InstantiateTemplate(template, "definition", template.DisplayName, new Dictionary<string, double>());
            // Required flags are cleared only on the probe's own ports. A definition with no
            // deployment bindings therefore is not failed for unbound public inputs.
            foreach (var requiredPort in probe.Ports.Where(port => port.Direction == "Input")) requiredPort.IsRequired = false;
            foreach (var requiredPort in probe.WaterPorts.Where(port => port.Direction == "Input")) requiredPort.IsRequired = false;
            var probeDefinition = new ProjectPlantProgramDefinition { Modules = [probe] };
            // A fresh registry and service keep the probe's IO catalog out of this service's
            // registry, while the block library is shared.
            var registry = new SystemPointRegistry();
            var service = new PlantProgramService(registry, _library);
            service.RegisterIoCatalog(probeDefinition);
            diagnostics.AddRange(service.Validate(probeDefinition, null).Diagnostics);
        }
        // Only error-severity diagnostics make the result invalid; every template check added
        // here is an error.
        return new(!diagnostics.Any(item => item.Severity == PlantTopologyDiagnosticSeverity.Error), diagnostics.AsReadOnly());

        // Captures diagnostics; every code added through this helper is an Error.
        void Add(string code, string message) => diagnostics.Add(new PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity.Error, code, message));
    }

    /// <summary>Deploys an explicitly versioned module with explicit, namespaced bindings.</summary>
    public ProjectPlantModuleDefinition CreateInstance(ProjectPlantModuleTemplate template, string instanceId,
        string? displayName = null, IReadOnlyDictionary<string, double>? parameterValues = null)
    {
        // Rejects a null, empty or whitespace instance ID before any template work.
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        RequireValidTemplate(template);
        // Null parameter values mean none were supplied.
        var values = parameterValues ?? new Dictionary<string, double>();
        var errors = new List<string>();
        // All problems are collected as "code: message" so one exception reports every problem
        // together.
        ValidateParameterValues(template, values, (code, message) => errors.Add($"{code}: {message}"));
        // Messages are joined by newlines and attributed to parameterValues.
        if (errors.Count > 0) throw new ArgumentException(string.Join(Environment.NewLine, errors), nameof(parameterValues));
        // Falls back to the template's display name when none is given.
        return InstantiateTemplate(template, instanceId, displayName ?? template.DisplayName, values);
    }
}
