/*
 * Builds a complete standalone test program from a validated module template. It checks the
 * template, the chosen fixture and the template's water ports, then instantiates the template with
 * the fixture's parameter values; every node, link, port and equipment identifier is rewritten
 * into the instance's scope. When the fixture drives inputs, it adds a detached generator module
 * of constant nodes whose output ports are wired one-to-one to the module's input ports. The
 * remaining helpers check parameter values against declared ranges and unit rules, and add or
 * remove water connections on a cloned program.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Whole-plant authoring boundary for the mandatory graph-native module model. Its methods produce
/// complete project revisions; callers still own activation and rollback through the existing
/// authoritative project model.
/// </summary>
public sealed partial class PlantProgramService
{
    /// <summary>
    /// Creates a complete project containing exactly one disposable instance of a valid template
    /// and, when the fixture drives inputs, one generator made only of that fixture's explicit
    /// constants. Environmental fixture values are not observed controller commands or physical
    /// disturbance boundaries.
    /// </summary>
    public ProjectPlantProgramDefinition CreateStandaloneProgram(
        ProjectPlantModuleTemplate template,
        string instanceId,
        string fixtureId)
    {
        // The instance id is checked first because every scoped identifier below is derived from
        // it.
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        RequireValidTemplate(template);
        // Fixtures are matched by exact id, and duplicate fixture ids make SingleOrDefault throw
        // rather than pick one.
        ProjectPlantModuleSignalFixture fixture = template.SignalFixtures.SingleOrDefault(item => item.Id == fixtureId)
            ?? throw new ArgumentException($"Unknown standalone signal fixture '{fixtureId}'.", nameof(fixtureId));
        // A single declared water port rejects the whole template, whichever fixture is chosen.
        if (template.WaterPorts.Count > 0)
        {
            throw new ArgumentException(
                "This module requires explicit water supply boundaries. A signal-only fixture cannot stand in for its water ports.",
                nameof(template));
        }

        // Parameters the fixture does not supply fall back to their template defaults inside
        // InstantiateTemplate.
        ProjectPlantModuleDefinition module = InstantiateTemplate(
            template, instanceId, template.DisplayName, fixture.ParameterValues);
        // The instantiated module is placed first, and the generator, if any, is appended after
        // it.
        var program = new ProjectPlantProgramDefinition
        {
            Name = template.DisplayName + " / signal fixture " + fixtureId,
            Description = "Standalone signal test. Fixture constants are simulated stimuli, not observed controller commands or physical boundaries.",
            Modules = [module]
        };

        // A fixture with no inputs yields a one-module program with no connections.
        if (fixture.Inputs.Count > 0)
        {
            // The prefixed id is escaped by ScopedIdentity, so "pump1" becomes node ids such as
            // "module/fixture%3Apump1/node/Speed".
            string fixtureInstanceId = "fixture:" + instanceId;
            var generator = new ProjectPlantModuleDefinition
            {
                InstanceId = fixtureInstanceId,
                DisplayName = "Signal fixture: " + fixtureId,
                TemplateId = template.Id + "/fixtures/" + fixtureId,
                TemplateRevision = template.Revision,
                ModuleType = "SignalFixture",
                ManagementMode = "Detached",
                NodeNamespace = ScopedIdentity(fixtureInstanceId, "nodes", string.Empty)
            };
            foreach (ProjectPlantModuleFixtureInput input in fixture.Inputs)
            {
                // Exactly one input port must match, so a fixture input that names an output port
                // or a missing port throws here.
                ProjectPlantModulePortDefinition targetPort = module.Ports.Single(
                    port => port.Direction == "Input" && port.Name == input.PortName);
                string nodeId = ScopedIdentity(generator.InstanceId, "node", input.PortName);
                generator.Graph.Nodes.Add(new VisualGraphNode
                {
                    Id = nodeId,
                    ModuleId = generator.InstanceId,
                    Kind = VisualGraphNodeKind.Constant,
                    DisplayName = "Fixture: " + input.PortName,
                    Value = input.Value,
                    UnitId = input.UnitId
                });
                // The generator's output port copies the signal type and dimension of its target
                // so each connection joins matching signals.
                generator.Ports.Add(new ProjectPlantModulePortDefinition
                {
                    Name = input.PortName,
                    IsAuthored = true,
                    Direction = "Output",
                    NodeId = nodeId,
                    SignalType = targetPort.SignalType,
                    Dimension = targetPort.Dimension
                });
                // The target is the raw instance id, which equals the module's InstanceId set by
                // InstantiateTemplate.
                program.Connections.Add(new ProjectPlantModuleConnectionDefinition
                {
                    LinkId = ScopedIdentity(generator.InstanceId, "link", input.PortName),
                    SourceModuleId = generator.InstanceId,
                    SourcePort = input.PortName,
                    TargetModuleId = instanceId,
                    TargetPort = input.PortName
                });
            }

            program.Modules.Add(generator);
        }

        return program;
    }

    private void RequireValidTemplate(ProjectPlantModuleTemplate template)
    {
        // Each diagnostic becomes one "Code: Message" line of the exception text.
        PlantProgramValidationResult validation = ValidateTemplate(template);
        if (!validation.Succeeded)
            throw new ArgumentException(string.Join(Environment.NewLine, validation.Diagnostics.Select(item => item.Code + ": " + item.Message)), nameof(template));
    }

    private static ProjectPlantModuleDefinition InstantiateTemplate(
        ProjectPlantModuleTemplate template,
        string instanceId,
        string displayName,
        IReadOnlyDictionary<string, double> values)
    {
        // Works on a cloned graph, renaming local ids into the instance scope, and clones ports,
        // water ports, equipment and compressor behaviours from the template.
        VisualIntegrationGraphDocument graph = Clone(template.Graph);
        // The map is built from local ids before any renaming, and a duplicate node id makes
        // ToDictionary throw.
        Dictionary<string, string> nodeMap = graph.Nodes.ToDictionary(
            node => node.Id, node => ScopedIdentity(instanceId, "node", node.Id), StringComparer.Ordinal);
        var appliedValues = new Dictionary<string, double>(StringComparer.Ordinal);
        // Values are written while nodes still carry local ids, since parameter.NodeId refers to
        // them. Supplied keys that match no parameter are ignored here.
        foreach (ProjectPlantModuleParameterDefinition parameter in template.Parameters)
        {
            // A parent can supply domain values from above while the module still owns its own
            // default.
            double value = values.TryGetValue(parameter.Id, out double supplied) ? supplied : parameter.DefaultValue;
            // Single throws if a parameter points at a node the graph lacks.
            graph.Nodes.Single(node => node.Id == parameter.NodeId).Value = value;
            appliedValues.Add(parameter.Id, value);
        }

        foreach (VisualGraphNode node in graph.Nodes)
        {
            node.Id = nodeMap[node.Id];
            node.ModuleId = instanceId;
            // Equipment references use the same hex scoping as the StableIds assigned to the
            // cloned equipment below, so they keep matching.
            if (node.CompressorEnergyDeviceId is not null)
                node.CompressorEnergyDeviceId = ScopedEquipmentIdentity(instanceId, node.CompressorEnergyDeviceId);
            if (node.CompressorPoint is { } compressorPoint)
            {
                node.CompressorPoint = compressorPoint with
                {
                    DeviceId = ScopedEquipmentIdentity(instanceId, compressorPoint.DeviceId)
                };
                // The system point id is recomputed from the rewritten point so it follows the
                // scoped device id.
                node.SystemPointId = CompressorPointId(node.CompressorPoint)!.Value;
            }
            // The indexer throws if a parent id names a node outside this graph.
            if (!string.IsNullOrEmpty(node.ParentNodeId))
                node.ParentNodeId = nodeMap[node.ParentNodeId];
        }

        foreach (VisualGraphLink link in graph.Links)
        {
            link.Id = ScopedIdentity(instanceId, "link", link.Id);
            // The fallback uses the same formula that filled nodeMap, so known and unknown node
            // ids alike come out in the same scoped form.
            link.SourceNodeId = nodeMap.GetValueOrDefault(link.SourceNodeId, ScopedIdentity(instanceId, "node", link.SourceNodeId));
            link.TargetNodeId = nodeMap.GetValueOrDefault(link.TargetNodeId, ScopedIdentity(instanceId, "node", link.TargetNodeId));
        }

        var ports = template.Ports.Select(Clone).ToList();
        foreach (ProjectPlantModulePortDefinition port in ports)
            port.NodeId = nodeMap.GetValueOrDefault(port.NodeId, ScopedIdentity(instanceId, "node", port.NodeId));
        graph.Name = displayName;
        return new ProjectPlantModuleDefinition
        {
            InstanceId = instanceId,
            DisplayName = displayName,
            ModuleType = template.ModuleType,
            TemplateId = template.Id,
            TemplateRevision = template.Revision,
            ManagementMode = "Detached",
            NodeNamespace = ScopedIdentity(instanceId, "nodes", string.Empty),
            Graph = graph,
            Ports = ports,
            WaterPorts = template.WaterPorts.Select(Clone).ToList(),
            AppliedParameterValues = appliedValues,
            Equipment = template.Equipment.Select(
                device =>
                {
                    // Compressor behaviour keys are scoped with the same equipment encoding, so
                    // each still matches its device's new StableId.
                    ProjectDeviceDefinition instanceDevice = Clone(device);
                    instanceDevice.StableId = ScopedEquipmentIdentity(instanceId, device.StableId);
                    return instanceDevice;
                }).ToList(),
            CompressorBehaviors = template.CompressorBehaviors.ToDictionary(
                pair => ScopedEquipmentIdentity(instanceId, pair.Key), pair => Clone(pair.Value))
        };
    }

    /// <summary>
    /// Escaping keeps separators inside ids from colliding; for example ("pump 1", "node", "n/2")
    /// gives "module/pump%201/node/n%2F2", and an empty localId leaves a trailing slash.
    /// </summary>
    internal static string ScopedIdentity(string instanceId, string kind, string localId) =>
        $"module/{Uri.EscapeDataString(instanceId)}/{kind}/{Uri.EscapeDataString(localId)}";

    /// <summary>
    /// For example, instance "a" and local id "b" give "module-61-equipment-62".
    /// </summary>
    private static string ScopedEquipmentIdentity(string instanceId, string localId) =>
        // Hex encoding keeps equipment identifiers unique per instance and free of separator characters.
        "module-" + Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(instanceId)) +
        "-equipment-" + Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(localId));

    /// <summary>
    /// Reports every supplied value that names no declared parameter or violates its parameter's
    /// type or range.
    /// </summary>
    private static void ValidateParameterValues(
        ProjectPlantModuleTemplate template,
        IReadOnlyDictionary<string, double> values,
        Action<string, string> error)
    {
        // Each bad pair is reported through the callback and checking continues, so one call can
        // report several errors.
        foreach (KeyValuePair<string, double> pair in values)
        {
            ProjectPlantModuleParameterDefinition? parameter = template.Parameters.FirstOrDefault(
                item => item.Id == pair.Key);
            if (parameter is null)
            {
                error("UnknownModuleParameter", $"No parameter '{pair.Key}' is declared by '{template.Id}'.");
                continue;
            }

            // The unit comes from the parameter's node in the template graph; if that node is
            // missing, only finiteness and the range are checked.
            VisualGraphNode? node = template.Graph.Nodes.FirstOrDefault(item => item.Id == parameter.NodeId);
            if (!ValidParameterValue(parameter, pair.Value, node?.UnitId))
            {
                error("InvalidModuleParameterValue",
                    $"Value for parameter '{pair.Key}' violates its type or range.");
            }
        }
    }

    /// <summary>
    /// Bounds are inclusive and a null bound is open; with minimum 0 and maximum 100, a value of
    /// 100 passes and 100.5 fails.
    /// </summary>
    private static bool ValidParameterValue(
        ProjectPlantModuleParameterDefinition parameter,
        double value,
        string? unit) =>
        ValidSignalValue(value, unit)
        && (parameter.Minimum is not { } minimum || value >= minimum)
        && (parameter.Maximum is not { } maximum || value <= maximum);

    private static bool ValidSignalValue(double value, string? unit)
    {
        // NaN and infinities fail for every unit, before any unit rule is applied.
        if (!double.IsFinite(value))
            return false;

        // 0/1 is the complete value contract for a boolean.
        if (unit == "boolean")
        {
            if (value == 0 || value == 1)
                return true;
            return false;
        }

        // Enumeration values must be whole, so 2.0 passes and 2.5 fails; sign is not checked here.
        if (unit == "enumeration" && value != Math.Truncate(value))
            return false;
        return true;
    }

    /// <summary>
    /// Units are matched as exact, case-sensitive strings.
    /// </summary>
    private static bool SupportedTemplateUnit(string unit) =>
        unit is "unitless" or "boolean" or "percent" or "enumeration" or "ratio" or "count" or "psig" or "degC" or "kg_s" or "deltaK" or "kW" or "kg" or "s" or "rpm";

    public ProjectPlantProgramDefinition ConnectWater(
        ProjectPlantProgramDefinition program,
        string id,
        ModuleWaterPortReference source,
        ModuleWaterPortReference target)
    {
        // The new connection is validated on the candidate, and only the diagnostic messages,
        // without codes, go into the exception.
        ProjectPlantProgramDefinition candidate = Clone(program);
        candidate.WaterConnections.Add(new ProjectModuleWaterConnection { Id = id, Source = source, Target = target });
        PlantProgramValidationResult validation = ValidateWater(candidate, false);
        if (!validation.Succeeded)
            throw new ArgumentException(string.Join(Environment.NewLine, validation.Diagnostics.Select(item => item.Message)));
        return candidate;
    }

    public ProjectPlantProgramDefinition DisconnectWater(ProjectPlantProgramDefinition program, string id)
    {
        ProjectPlantProgramDefinition candidate = Clone(program);
        // Zero matches or duplicate ids both throw, so a successful call removes exactly one
        // connection.
        if (candidate.WaterConnections.RemoveAll(connection => connection.Id == id) != 1)
            throw new ArgumentException("Select exactly one existing water connection.", nameof(id));
        return candidate;
    }
}
