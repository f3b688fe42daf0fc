/*
 * Validates a plant program and returns error and warning diagnostics rather than stopping at the
 * first problem; apart from the null check, a flattening failure is also turned into a diagnostic.
 * Sub-validators for I/O sources, compressor signals, equipment and water run first. Their
 * diagnostics then feed per-module identity, node, link, port and role checks. Module-to-module
 * connections are checked next, followed by input-driver rules and, if no error exists yet, a
 * comparison of the flattened program against an optional compatibility graph. The result succeeds
 * only when no Error-severity diagnostic was collected.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantProgramService
{
    public PlantProgramValidationResult Validate(
        ProjectPlantProgramDefinition program,
        VisualIntegrationGraphDocument? compatibilityGraph = null)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Runs for each module before any check, even when the program later fails validation; a
        // null WaterPorts list is passed as zero ports.
        foreach (ProjectPlantModuleDefinition module in program.Modules) _library.RegisterWaterJunctions(module.Graph.Nodes, module.WaterPorts?.Count ?? 0);
        var diagnostics = new List<PlantProgramDiagnostic>();
        // Both helpers append to the shared diagnostics list. Add records an error with an
        // optional module ID, while Warn records a warning with none.
        void Add(string code, string message, string? moduleId = null) => diagnostics.Add(new PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity.Error, code, message, moduleId));
        void Warn(string code, string message) => diagnostics.Add(new PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity.Warning, code, message));
        // Version.TryParse needs at least major.minor, so "1.0" and "1.4.2" pass, but "1", "2.0"
        // and a null schema are reported.
        if (!Version.TryParse(program.SchemaVersion, out Version? parsedSchema) || parsedSchema.Major != 1)
            Add("UnsupportedPlantProgramSchema", $"Plant-program schema '{program.SchemaVersion}' is not supported.");
        if (program.Modules.Count == 0)
            Add("MissingPlantModules", "The plant program does not contain any module instances.");

        // Sub-validator diagnostics are merged here. Only the water result's success flag is used,
        // and it gates recirculation checks and water-connection expansion.
        diagnostics.AddRange(ValidateIoSources(program).Diagnostics);
        diagnostics.AddRange(ValidateCompressorSignals(program).Diagnostics);
        diagnostics.AddRange(ModularEquipmentPlan.Validate(program).Diagnostics);
        var waterValidation = ValidateWater(program);
        diagnostics.AddRange(waterValidation.Diagnostics);
        if (waterValidation.Succeeded)
            diagnostics.AddRange(ValidateWaterRecirculations(program));

        // Expanded water connections are added only when water validation succeeded. Otherwise
        // only authored connections go through the connection and driver checks below.
        ProjectPlantModuleConnectionDefinition[] allConnections = program.Connections
            .Concat(waterValidation.Succeeded ? ExpandWaterConnections(program) : Array.Empty<ProjectPlantModuleConnectionDefinition>())
            .ToArray();
        foreach (var duplicate in program.Modules.GroupBy(module => module.InstanceId, StringComparer.Ordinal).Where(group => group.Count() > 1))
            Add("DuplicateModuleInstance", $"Module instance '{duplicate.Key}' is duplicated.");
        foreach (var duplicate in program.Modules.GroupBy(module => module.NodeNamespace, StringComparer.Ordinal).Where(group => group.Count() > 1))
            Add("DuplicateModuleNamespace", $"Module namespace '{duplicate.Key}' is duplicated.");

        // When instance IDs repeat, the first module with that ID is used for connection lookups;
        // the repeat itself is already reported above.
        Dictionary<string, ProjectPlantModuleDefinition> moduleById = program.Modules
            .GroupBy(module => module.InstanceId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // Maps each node ID across the whole program to the first module that claimed it, so
        // duplicate messages name that first owner.
        Dictionary<string, string> nodeOwner = new(StringComparer.Ordinal);
        foreach (ProjectPlantModuleDefinition module in program.Modules)
        {
            if (string.IsNullOrWhiteSpace(module.InstanceId) || string.IsNullOrWhiteSpace(module.NodeNamespace))
                Add("InvalidModuleIdentity", "Every module requires a stable instance ID and node namespace.", module.InstanceId);
            if (!PlantModuleManagementModes.All.Contains(
                    module.ManagementMode,
                    StringComparer.Ordinal))
            {
                Add(
                    "InvalidModuleManagementMode",
                    $"Module '{module.InstanceId}' has unsupported management mode '{module.ManagementMode}'.",
                    module.InstanceId);
            }

            if (module.TemplateRevision < 1)
            {
                Add(
                    "InvalidModuleTemplateRevision",
                    $"Module '{module.InstanceId}' has invalid template revision {module.TemplateRevision}.",
                    module.InstanceId);
            }

            foreach (VisualGraphNode node in module.Graph.Nodes)
            {
                if (!nodeOwner.TryAdd(node.Id, module.InstanceId))
                    Add("DuplicateProgramNode", $"Node '{node.Id}' occurs in both '{nodeOwner[node.Id]}' and '{module.InstanceId}'.", module.InstanceId);
                // Legacy wrappers skip the node ownership check.
                if (!program.IsLegacyWrapper
                    && !string.Equals(ModuleIdForNode(node), module.InstanceId, StringComparison.Ordinal))
                {
                    Add(
                        "ModuleNodeOwnershipMismatch",
                        $"Node '{node.Id}' declares module '{node.ModuleId}', but is stored in '{module.InstanceId}'.",
                        module.InstanceId);
                }
            }

            // This module's node IDs serve for link boundary checks, port node checks and role
            // binding validation.
            HashSet<string> localNodes = module.Graph.Nodes.Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
            foreach (VisualGraphLink link in module.Graph.Links)
            {
                // A link is reported if either endpoint is not one of this module's nodes, which
                // also catches a link to a node that exists nowhere.
                if (!localNodes.Contains(link.SourceNodeId) || !localNodes.Contains(link.TargetNodeId))
                    Add("CrossLinkStoredInsideModule", $"Link '{link.Id}' crosses a module boundary and must be stored as a plant-program connection.", module.InstanceId);
            }

            // The tuple key compares direction and name ordinally, so one name may appear once as
            // Input and once as Output.
            foreach (var duplicate in module.Ports
                         .GroupBy(port => (port.Direction, port.Name))
                         .Where(group => group.Count() > 1)) {
                Add("DuplicateModulePort", $"Module '{module.InstanceId}' repeats {duplicate.Key.Direction} port '{duplicate.Key.Name}'.", module.InstanceId);
            }
            // Only authored ports count here: two authored names for the same direction and node
            // port are ambiguous, while non-authored ports may share a node port.
            foreach (var duplicate in module.Ports
                         .Where(port => port.IsAuthored)
                         .GroupBy(port => (port.Direction, port.NodeId, port.NodePort))
                         .Where(group => group.Count() > 1)) {
                Add("AmbiguousModuleInterface", $"Module '{module.InstanceId}' exposes multiple authored names for {duplicate.Key.NodeId}:{duplicate.Key.NodePort}.", module.InstanceId);
            }
            foreach (ProjectPlantModulePortDefinition port in module.Ports)
            {
                if (string.IsNullOrWhiteSpace(port.Name) || string.IsNullOrWhiteSpace(port.NodePort))
                    Add("InvalidModulePortIdentity", "Every module port requires a stable name and node port.", module.InstanceId);
                if (!PlantModulePortDirections.All.Contains(port.Direction, StringComparer.Ordinal))
                    Add("InvalidModulePortDirection", $"Port '{port.Name}' has unsupported direction '{port.Direction}'.", module.InstanceId);
                if (!localNodes.Contains(port.NodeId))
                    Add("UnknownModulePortNode", $"Port '{port.Name}' refers to missing node '{port.NodeId}'.", module.InstanceId);
                // Authored ports get further checks that write straight into the shared
                // diagnostics list, as ValidateRoleBindings does below.
                if (port.IsAuthored)
                    ValidateAuthoredPort(module, port, diagnostics);
            }

            ValidateRoleBindings(module, localNodes, diagnostics);
        }

        // Because the grouping includes expanded water connections, a generated link ID that
        // collides with an authored one is reported here too.
        foreach (var duplicate in allConnections.GroupBy(link => link.LinkId, StringComparer.Ordinal).Where(group => group.Count() > 1))
            Add("DuplicateModuleConnection", $"Module connection link '{duplicate.Key}' is duplicated.");

        foreach (var connection in allConnections)
        {
            // A missing module ends the checks for that connection, and a missing source also
            // skips the target lookup, so each connection yields at most one unknown-module error.
            if (!moduleById.TryGetValue(connection.SourceModuleId, out ProjectPlantModuleDefinition? source))
            {
                Add("UnknownConnectionModule", $"Connection '{connection.LinkId}' refers to missing source module '{connection.SourceModuleId}'.");
                continue;
            }
            if (!moduleById.TryGetValue(connection.TargetModuleId, out ProjectPlantModuleDefinition? target))
            {
                Add("UnknownConnectionModule", $"Connection '{connection.LinkId}' refers to missing target module '{connection.TargetModuleId}'.");
                continue;
            }
            // The existence check matches the port name in any direction.
            if (source.Ports.All(port => !string.Equals(port.Name, connection.SourcePort, StringComparison.Ordinal)))
                Add("UnknownConnectionPort", $"Connection '{connection.LinkId}' refers to missing output '{connection.SourcePort}'.", source.InstanceId);
            if (target.Ports.All(port => !string.Equals(port.Name, connection.TargetPort, StringComparison.Ordinal)))
                Add("UnknownConnectionPort", $"Connection '{connection.LinkId}' refers to missing input '{connection.TargetPort}'.", target.InstanceId);

            // An output is any port whose direction is not Input, while an input must be exactly
            // Input. A name that only matches a port of the other kind resolves to null here.
            ProjectPlantModulePortDefinition? output = source.Ports.FirstOrDefault(port => string.Equals(port.Name, connection.SourcePort, StringComparison.Ordinal)
                && !string.Equals(port.Direction, PlantModulePortDirections.Input, StringComparison.Ordinal));
            ProjectPlantModulePortDefinition? input = target.Ports.FirstOrDefault(port => string.Equals(port.Name, connection.TargetPort, StringComparison.Ordinal)
                && string.Equals(port.Direction, PlantModulePortDirections.Input, StringComparison.Ordinal));
            // Type and dimension checks need both ends resolved and at least one of them authored,
            // so links between two non-authored ports are not compared.
            if (output is null || input is null || (!output.IsAuthored && !input.IsAuthored)) continue;
            if (output.SignalType != input.SignalType)
                Add("ModuleConnectionTypeMismatch", $"Connection '{connection.LinkId}' connects {output.SignalType} to {input.SignalType}.", target.InstanceId);
            if (!CompatibleDimensions(output.Dimension, input.Dimension))
                Add("ModuleConnectionDimensionMismatch", $"Connection '{connection.LinkId}' connects {output.Dimension} to {input.Dimension}.", target.InstanceId);
        }

        foreach (ProjectPlantModuleDefinition module in program.Modules)
        {
            // Drivers start with the targets of this module's internal links. They then gain the
            // node port behind each Input port that a program connection feeds.
            List<(string TargetNodeId, string TargetPort)> drivers = module.Graph.Links
                .Select(link => (link.TargetNodeId, link.TargetPort)).ToList();
            foreach (ProjectPlantModuleConnectionDefinition connection in allConnections.Where(
                         item => string.Equals(item.TargetModuleId, module.InstanceId, StringComparison.Ordinal)))
            {
                ProjectPlantModulePortDefinition? input = module.Ports.FirstOrDefault(
                    port => string.Equals(port.Name, connection.TargetPort, StringComparison.Ordinal)
                        && string.Equals(port.Direction, PlantModulePortDirections.Input, StringComparison.Ordinal));
                // Connections whose target port is missing or not Input add no driver.
                if (input is not null) drivers.Add((input.NodeId, input.NodePort));
            }
            // For example, an internal link into N1:in plus a connection into an Input port mapped
            // to N1:in yields two entries for N1:in and an error. Two connections into the same
            // port do likewise.
            foreach (var duplicate in drivers.GroupBy(driver => driver).Where(group => group.Count() > 1))
                Add("MultipleModuleInputDrivers", $"Input '{duplicate.Key.TargetNodeId}:{duplicate.Key.TargetPort}' has multiple providers; use an explicit combining or selector block.", module.InstanceId);
            // Every required Input-direction port needs at least one driver reaching its node port.
            foreach (ProjectPlantModulePortDefinition required in module.Ports.Where(port => port.IsRequired && string.Equals(port.Direction, PlantModulePortDirections.Input, StringComparison.Ordinal)))
            {
                // An internal link into the port's node port also satisfies the requirement, not
                // only a program connection.
                if (!drivers.Contains((required.NodeId, required.NodePort)))
                    Add("MissingRequiredModuleInput", $"Required input '{required.Name}' has no provider in this program.", module.InstanceId);
            }
        }

        // Output point IDs are grouped across all modules. Two output bindings to the same point
        // conflict even when they sit in different modules.
        foreach (var duplicate in program.Modules.SelectMany(module => module.RoleBindings.Where(binding => binding.Direction == PlantModulePortDirections.Output).Select(binding => (module.InstanceId, binding)))
                     .GroupBy(item => item.binding.PointId, StringComparer.Ordinal)
                     .Where(group => group.Count() > 1))
        {
            // The diagnostic carries no module ID because the group can span modules; it lists the
            // role ID of each conflicting binding.
            Add("ConflictingRoleOutput", $"Point '{duplicate.Key}' is driven by multiple logical output roles: {string.Join(", ", duplicate.Select(item => item.binding.RoleId))}.");
        }

        // The comparison runs only when a graph is supplied and no error has been collected so
        // far; warnings do not block it.
        if (compatibilityGraph is not null && diagnostics.All(item => item.Severity != PlantTopologyDiagnosticSeverity.Error))
        {
            try
            {
                VisualIntegrationGraphDocument flattened = Flatten(program);
                // Sorting both sides ordinally before SequenceEqual ignores order but keeps
                // repeats, so [b, a] matches [a, b], while [a, a] does not match [a].
                IOrderedEnumerable<string> packageNodes = compatibilityGraph.Nodes.Select(node => node.Id).Order(StringComparer.Ordinal);
                IOrderedEnumerable<string> flattenNodes = flattened.Nodes.Select(node => node.Id).Order(StringComparer.Ordinal);
                // Links are compared by the string LinkIdentity produces for each link, not by
                // their objects.
                IOrderedEnumerable<string> packageLinks = compatibilityGraph.Links.Select(LinkIdentity).Order(StringComparer.Ordinal);
                IOrderedEnumerable<string> flattenLinks = flattened.Links.Select(LinkIdentity).Order(StringComparer.Ordinal);
                if (!packageNodes.SequenceEqual(flattenNodes) || !packageLinks.SequenceEqual(flattenLinks))
                    Add("PlantProgramGraphMismatch", "The plant-program modules do not flatten to the package compatibility graph.");
            }
            catch (Exception exception)
            {
                Add("PlantProgramFlattenFailed", exception.Message);
            }
        }
        // Added last as a warning, so a legacy wrapper alone never makes the result fail.
        if (program.IsLegacyWrapper)
        {
            Warn(
                "LegacyPlantProgram",
                "The project uses a legacy-main wrapper. Detach and module-level regeneration are unavailable until it is reconfigured.");
        }
        // Success means no Error-severity diagnostic; a list holding only warnings still succeeds.
        // The list is returned through a read-only wrapper.
        return new PlantProgramValidationResult(diagnostics.All(item => item.Severity != PlantTopologyDiagnosticSeverity.Error), diagnostics.AsReadOnly());
    }
}
