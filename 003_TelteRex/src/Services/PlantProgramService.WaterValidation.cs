/*
 * Checks a plant program's water ports and water connections and collects error diagnostics into
 * one validation result. ValidateWater first registers water junctions for every module's graph
 * and stops early on null records. It then checks each module's ports against the temperature and
 * mass-flow signals that back them, checks connections as a set and one by one, and adds the
 * series contract results. Parallel-water checks and the series valve path build run only while no
 * error has been found. RequireWaterProjectionUnchanged separately throws when a graph no longer
 * carries the expected projected links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantProgramService
{
    /// <summary>
    /// Returns a result that is valid only when no diagnostic was collected. Passing false for
    /// requireConnectedInputs skips the missing-inlet check and the series valve path build, and is
    /// also passed on to the parallel-water check.
    /// </summary>
    private PlantProgramValidationResult ValidateWater(
        ProjectPlantProgramDefinition program,
        bool requireConnectedInputs = true)
    {
        // Registration runs before the null checks below, so WaterPorts may still be null here;
        // the count then falls back to zero. Registration happens even if validation later fails.
        foreach (var module in program.Modules)
            _library.RegisterWaterJunctions(module.Graph.Nodes, module.WaterPorts?.Count ?? 0);

        var errors = new List<PlantProgramDiagnostic>();
        // Every diagnostic raised in this method has Error severity and a null final argument, so
        // any entry here makes the result invalid.
        void Error(string code, string message)
            => errors.Add(new PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity.Error, code, message, null));

        // Later steps dereference ports and connections with the null-forgiving operator, so null
        // records end validation at once with this single error.
        if (program.WaterConnections is null
            || program.WaterConnections.Any(connection => connection is null
                || connection.Source is null || connection.Target is null)
            || program.Modules.Any(module => module.WaterPorts is null || module.WaterPorts.Any(port => port is null)))
        {
            Error("InvalidWaterStructure", "Water port and connection records cannot be null.");
            return new PlantProgramValidationResult(false, errors.AsReadOnly());
        }

        // A legacy wrapper with any water port or connection is reported, but validation continues
        // so that further errors are still listed.
        if (program.IsLegacyWrapper
            && (program.WaterConnections.Count > 0 || program.Modules.Any(module => module.WaterPorts!.Count > 0)))
        {
            Error("LegacyWaterPorts", "Water ports require explicit module ownership, not a legacy graph wrapper.");
        }

        foreach (var module in program.Modules)
        {
            // Names are grouped, so three ports named the same produce one error, not two or
            // three.
            foreach (var duplicate in module.WaterPorts!.GroupBy(port => port.Name).Where(group => group.Count() > 1))
                Error("DuplicateWaterPort", $"Module '{module.InstanceId}' repeats water port '{duplicate.Key}'.");

            // Each port contributes two keys made of its direction and a signal name. An input
            // port whose temperature signal is "T1" and another input port whose mass-flow signal
            // is "T1" fall into one group and are reported. So is a single port whose two fields
            // name the same signal. Identical names with different directions are not counted as
            // aliases.
            foreach (var aliased in module.WaterPorts.SelectMany(port => new[]
                     {
                         (port.Direction, port.TemperaturePort),
                         (port.Direction, port.MassFlowPort)
                     }).GroupBy(key => key).Where(group => group.Count() > 1))
            {
                Error("AliasedWaterPort", $"Module '{module.InstanceId}' uses signal '{aliased.Key.Item2}' in multiple water ports.");
            }

            foreach (var port in module.WaterPorts)
            {
                var prefix = $"{module.InstanceId}/{port.Name}";
                // The direction must appear in PlantModulePortDirections.All, and the side must be
                // a defined enum value.
                if (string.IsNullOrWhiteSpace(port.Name)
                    || !PlantModulePortDirections.All.Contains(port.Direction)
                    || !Enum.IsDefined(port.Side))
                    Error("InvalidWaterPort", $"Water port '{prefix}' requires an identity, direction and supported side.");
                // An outlet marked required is rejected, because only the inlet check further down
                // looks for a providing connection.
                if (port.IsRequired && port.Direction == "Output")
                    Error("InvalidRequiredWaterPort", $"Only water inlets may require a provider; outlet '{prefix}' can remain an exposed assembly outlet.");

                // The physical PID solver currently supports water only. Unknown fluids
                // would otherwise be persisted as contracts that silently behave as water.
                if (port.FluidId != "water")
                    Error("UnsupportedWaterFluid", $"Water port '{prefix}' requires the current water model. Other fluids need their own heat-property contract.");

                // Both fields go through the same contract and bypass checks, so a port can raise
                // each error twice, once per field.
                foreach (var (name, dimension) in new[]
                         {
                             (port.TemperaturePort, "Temperature"),
                             (port.MassFlowPort, "MassFlow")
                         })
                {
                    // The backing signal must have the field's name and the same direction as the
                    // water port. The first match is used.
                    var signal = module.Ports.FirstOrDefault(definition =>
                        definition.Name == name && definition.Direction == port.Direction);
                    if (signal is null || !signal.IsAuthored
                        || signal.SignalType != "Number" || signal.Dimension != dimension)
                    {
                        Error("WaterPortContractMismatch", $"Water port '{prefix}' requires an authored {port.Direction} Number/{dimension} signal '{name}'.");
                    }
                    else
                    {
                        // Enforce the inner signal value, not just its advertised unit.
                        var sourceNode = module.Graph.Nodes.FirstOrDefault(node => node.Id == signal.NodeId);
                        // Works out what the backing node actually carries. A missing node gives
                        // empty strings, which fail the check below. Boundary, memory and
                        // delay-memory blocks take their type from their unit. Other nodes resolve
                        // the signal on the named input or output node port.
                        var (sourceType, sourceDimension) = sourceNode is null
                            ? ("", "")
                            : sourceNode.Kind == VisualGraphNodeKind.Block
                              && sourceNode.BlockType is "SignalBoundary" or "Memory" or "DelayMemory"
                                ? SignalFromUnit(sourceNode.UnitId)
                                : port.Direction == "Input"
                                    ? ResolveInputSignal(sourceNode, signal.NodePort)
                                    : ResolveOutputSignal(sourceNode, signal.NodePort);
                        // When the node owns an IO point that appears as a source in GetIoSources,
                        // the driving point's data type and unit dimension replace the values
                        // resolved above.
                        if (sourceNode?.IoPoint is { } ownedPoint
                            && GetIoSources(program, null, null).FirstOrDefault(source =>
                                source.Reference == ownedPoint) is { } drivingPoint)
                        {
                            (sourceType, sourceDimension) = (
                                SignalType(drivingPoint.Point.DataType),
                                drivingPoint.Point.EngineeringUnit?.Dimension ?? "");
                        }

                        if (sourceType != "Number" || sourceDimension != dimension)
                            Error("UnresolvedWaterField", $"Water field '{prefix}/{name}' needs a concrete {dimension} backing port. Use an explicitly typed boundary for generic graph expressions.");
                    }

                    // A physical inlet supplies both fields as one stream. Forbidding
                    // direct input wires prevents a partial or modified temperature/flow
                    // pair from masquerading as water.
                    if (signal is not null && port.Direction == "Input"
                        && (module.Graph.Links.Any(link =>
                                link.TargetNodeId == signal!.NodeId && link.TargetPort == signal.NodePort)
                            || program.Connections.Any(connection =>
                                connection.TargetModuleId == module.InstanceId
                                && connection.TargetPort == name)))
                        Error("WaterPortSignalBypass", $"'{prefix}' must receive temperature and flow together through a water connection; a signal wire cannot replace one field.");
                }

                // Every required inlet needs a provider.
                var reference = new ModuleWaterPortReference(module.InstanceId, port.Name);
                // A required inlet is satisfied by any water connection whose Target equals this
                // module and port reference.
                if (requireConnectedInputs && port.IsRequired
                    && port.Direction == "Input"
                    && !program.WaterConnections.Any(connection => connection.Target == reference))
                {
                    Error("MissingWaterBoundary", $"Water inlet '{prefix}' needs a module outlet or explicit standalone supply boundary.");
                }
            }
        }

        // Connections are grouped by Id, so repeated IDs are reported once per ID.
        foreach (var duplicate in program.WaterConnections.GroupBy(connection => connection.Id).Where(group => group.Count() > 1))
            Error("DuplicateWaterConnection", $"Water connection '{duplicate.Key}' is duplicated.");
        // One outlet feeding two connections is a split, and it is rejected here. The next loop
        // rejects the mirror case, one inlet fed by two connections.
        foreach (var outlet in program.WaterConnections.GroupBy(connection => connection.Source).Where(group => group.Count() > 1))
            Error("WaterSplitRequiresModel", $"Water outlet '{outlet.Key.ModuleId}/{outlet.Key.PortName}' cannot duplicate its full flow into several paths. Use an explicit parallel manifold.");
        foreach (var inlet in program.WaterConnections.GroupBy(connection => connection.Target).Where(group => group.Count() > 1))
            Error("WaterMergeRequiresModel", $"Water inlet '{inlet.Key.ModuleId}/{inlet.Key.PortName}' cannot merge flows without an explicit mixing model.");
        foreach (var connection in program.WaterConnections)
        {
            // A blank ID skips the port lookup and the generated-ID checks for this connection,
            // since its link IDs would not be stable.
            if (string.IsNullOrWhiteSpace(connection.Id))
            {
                Error("InvalidWaterConnection", "A water connection requires a stable ID.");
                continue;
            }

            var source = FindWaterPort(program, connection.Source);
            var target = FindWaterPort(program, connection.Target);
            if (source is null || target is null)
                Error("UnknownWaterPort", $"Water connection '{connection.Id}' refers to a missing module or water port.");
            else
            {
                // The source must be an outlet and the target an inlet, with equal Side and
                // FluidId. A reversed connection from an inlet to an outlet fails here.
                if (source.Direction != "Output"
                    || target.Direction != "Input"
                    || source.Side != target.Side
                    || source.FluidId != target.FluidId)
                {
                    Error("IncompatibleWaterPorts", $"Water connection '{connection.Id}' requires an outlet and inlet on the same side and fluid.");
                }

                // Generated water link IDs must not already be used by another link.
                foreach (var field in new[] { "temperature", "mass-flow" })
                {
                    // Each connection produces one link ID per field. For connection "a b" these
                    // are "water/a%20b/temperature" and "water/a%20b/mass-flow". Each is compared
                    // with program-level connection link IDs and with every module graph's link
                    // IDs.
                    if (program.Connections.Any(link => link.LinkId == WaterLinkId(connection.Id, field))
                        || program.Modules.SelectMany(module => module.Graph.Links)
                            .Any(link => link.Id == WaterLinkId(connection.Id, field)))
                        Error("WaterProjectionIdentityCollision", $"Generated water link '{WaterLinkId(connection.Id, field)}' collides with an authored graph link.");
                }
            }
        }

        // Series contract diagnostics are always added, even when earlier errors were found.
        errors.AddRange(ValidateSeriesWaterContracts(program));

        // The parallel checks run only on a program that has passed everything above.
        if (errors.Count == 0)
            errors.AddRange(ValidateParallelWater(program, requireConnectedInputs));

        if (errors.Count == 0 && requireConnectedInputs)
        {
            try
            {
                // Building the paths serves as a check. Only InvalidOperationException is turned
                // into a diagnostic; other exceptions propagate to the caller.
                BuildSeriesValvePaths(program, true);
            }
            catch (InvalidOperationException ex)
            {
                Error("InvalidSeriesValvePath", ex.Message);
            }
        }

        return new PlantProgramValidationResult(errors.Count == 0, errors.AsReadOnly());
    }

    /// <summary>
    /// Returns null when no module has the ID or that module has no port of that name. With
    /// duplicates, the first module and the first port win.
    /// </summary>
    private static ProjectModuleWaterPort? FindWaterPort(ProjectPlantProgramDefinition program, ModuleWaterPortReference reference)
        => program.Modules.FirstOrDefault(module => module.InstanceId == reference.ModuleId)
            ?.WaterPorts.FirstOrDefault(port => port.Name == reference.PortName);

    /// <summary>
    /// EscapeDataString encodes "/" as well. An ID of "x/y" becomes "water/x%2Fy/temperature", so
    /// the result always has exactly three slash-separated segments.
    /// </summary>
    private static string WaterLinkId(string connectionId, string field)
        // Arbitrary stable connection IDs must not create graph- or port-address syntax.
        => "water/" + Uri.EscapeDataString(connectionId) + "/" + field;

    /// <summary>
    /// Kept as a named step so that RequireWaterProjectionUnchanged checks exactly the connections
    /// that WaterSignalConnections produces.
    /// </summary>
    private static IEnumerable<ProjectPlantModuleConnectionDefinition> ExpandWaterConnections(
        ProjectPlantProgramDefinition program) => WaterSignalConnections(program);

    /// <summary>
    /// Throws InvalidOperationException when the graph does not match the projection. Calls to
    /// Single also throw that type when a module or port is missing or duplicated.
    /// </summary>
    private void RequireWaterProjectionUnchanged(
        VisualIntegrationGraphDocument graph,
        ProjectPlantProgramDefinition program)
    {
        foreach (var connection in ExpandWaterConnections(program))
        {
            // The ports are resolved by direction and name to find the node and node port that the
            // projected link must join.
            var source = program.Modules.Single(module => module.InstanceId == connection.SourceModuleId)
                .Ports.Single(port => port.Direction == "Output" && port.Name == connection.SourcePort);
            var target = program.Modules.Single(module => module.InstanceId == connection.TargetModuleId)
                .Ports.Single(port => port.Direction == "Input" && port.Name == connection.TargetPort);
            // The graph link is a read-only projection. A graph edit
            // must never be able to keep the temperature bond while replacing or
            // deleting the paired flow bond; that would silently drop heat advection.
            if (graph.Links.Count(link =>
                    link.Id == connection.LinkId
                    && link.SourceNodeId == source.NodeId && link.SourcePort == source.NodePort
                    && link.TargetNodeId == target.NodeId && link.TargetPort == target.NodePort) != 1)
            {
                // The count must be exactly one. Zero means the link was deleted or rewired, and
                // two means it was duplicated.
                throw new InvalidOperationException("Edit water connections through their paired physical ports; graph refresh cannot remove or rewire just temperature or flow.");
            }
        }
    }
}
