/*
 * Wires compressor energy models into a module's water-side heat inputs, and exposes each
 * compressor with a behavior table as a set of typed signal points that can be registered,
 * validated and bound to I/O. ConnectCompressorEnergyToWater starts from the copy returned by
 * DisconnectCompressorEnergyFromWater, so any chain generated earlier is dropped and rebuilt
 * rather than stacked. That works because every generated node and link id starts with the same
 * scoped "energy-water" prefix, which the disconnect removes. GetCompressorPoints is the single
 * source of point ids, which the registry, validation and both binding methods all reuse.
 */
using System.Globalization;
using System.Text;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantProgramService
{
    /// <summary>
    /// Returns the changed copy with one summing chain per water side feeding that side's
    /// HeatToWater port. It throws when the module is not a compressor energy module, when the
    /// energy models do not match its compressors one to one, when a heat port is missing or
    /// already fed by internal logic, or when an external heat provider is anything other than the
    /// starter fixture.
    /// </summary>
    public ProjectPlantProgramDefinition ConnectCompressorEnergyToWater(
        ProjectPlantProgramDefinition program,
        string moduleId)
    {
        var reconstructed = DisconnectCompressorEnergyFromWater(program, moduleId);
        // Single throws unless exactly one module has this instance id and the compressor energy
        // template.
        var module = reconstructed.Modules.Single(candidate =>
            string.Equals(candidate.InstanceId, moduleId, StringComparison.Ordinal) &&
            string.Equals(
                candidate.TemplateId,
                ModularCompressorEnergyPhysics.TemplateId,
                StringComparison.Ordinal));
        // Sorting by NodeId makes the chain order, and so the generated sum node numbering, the
        // same on every run. energy[0] becomes the head of the chain.
        var energy = GetCompressorEnergy(reconstructed)
            .Where(candidate => string.Equals(
                candidate.ModuleId,
                moduleId,
                StringComparison.Ordinal))
            .OrderBy(candidate => candidate.NodeId, StringComparer.Ordinal)
            .ToArray();
        // Only equipment of the compressor kind counts, so other devices in the module need no
        // energy model.
        var compressorIds = module.Equipment
            .Where(candidate => string.Equals(
                candidate.DeviceKind,
                ModularCompressorEnergyPhysics.CompressorKindId,
                StringComparison.Ordinal))
            .Select(candidate => candidate.StableId)
            .ToHashSet(StringComparer.Ordinal);
        // Each compressor owned by the module needs exactly one energy model, and no model may
        // point at a compressor the module lacks. Otherwise the summed heat would leave some units
        // out or count unknown ones. The count check catches a second model for one compressor,
        // which SetEquals alone would miss because it ignores duplicates.
        if (energy.Length == 0 || energy.Length != compressorIds.Count || !compressorIds.SetEquals(
            energy.Select(candidate => candidate.DeviceId)))
        {
            throw new InvalidOperationException(
                "Configure one energy model for every compressor owned by this module before connecting water heat.");
        }

        // The empty third part makes this a bare prefix that all generated ids in both water sides
        // share.
        var identityPrefix = ScopedIdentity(
            moduleId,
            "energy-water",
            "");
        // The enum name is concatenated into the port names, so each side's input port must be
        // named exactly side + "HeatToWater" and each energy node must output side + "Heat".
        foreach (var side in Enum.GetValues<ModuleWaterSide>())
        {
            var heatPortId = side + "HeatToWater";
            var target = module.Ports.SingleOrDefault(candidate =>
                string.Equals(
                    candidate.Name,
                    heatPortId,
                    StringComparison.Ordinal))
                ?? throw new InvalidOperationException(
                    "The module needs an explicit " + side + "HeatToWater input in kW.");
            // The disconnect above has already removed the generated links, so any link still
            // reaching this port was added by hand and is not replaced.
            if (module.Graph.Links.Any(candidate =>
                string.Equals(
                    candidate.TargetNodeId,
                    target.NodeId,
                    StringComparison.Ordinal) &&
                string.Equals(
                    candidate.TargetPort,
                    target.NodePort,
                    StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    "This heat input already has internal logic. Disconnect its provider explicitly.");
            }

            // A connection aimed at the heat input carries heat from outside, and the generated
            // chain replaces it.
            var incomingHeat = reconstructed.Connections.Where(connection =>
                string.Equals(connection.TargetModuleId, moduleId, StringComparison.Ordinal) &&
                string.Equals(connection.TargetPort, target.Name, StringComparison.Ordinal))
                .ToArray();
            // The starter fixture qualifies only when the source module uses the prescribed water
            // boundaries template and the source node is a Constant in kW. Any other provider
            // aborts the whole call.
            foreach (var connection in incomingHeat)
            {
                var sourceModule = reconstructed.Modules.Single(candidate =>
                    string.Equals(
                        candidate.InstanceId,
                        connection.SourceModuleId,
                        StringComparison.Ordinal));
                var sourcePort = sourceModule.Ports.Single(candidate =>
                    string.Equals(
                        candidate.Name,
                        connection.SourcePort,
                        StringComparison.Ordinal));
                var sourceNode = sourceModule.Graph.Nodes.Single(candidate =>
                    string.Equals(
                        candidate.Id,
                        sourcePort.NodeId,
                        StringComparison.Ordinal));
                if (!string.Equals(
                        sourceModule.TemplateId,
                        "builtin:prescribed-water-boundaries",
                        StringComparison.Ordinal) ||
                    sourceNode.Kind != VisualGraphNodeKind.Constant ||
                    !string.Equals(
                        sourceNode.UnitId,
                        "kW",
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "This heat input uses an authored provider. Only the prescribed starter heat fixture can be replaced automatically.");
                }

                reconstructed.Connections.Remove(connection);
                // The port is removed only when no other connection still reads it, so a fixture
                // port shared with another consumer stays in place.
                if (!reconstructed.Connections.Any(remaining =>
                        string.Equals(
                            remaining.SourceModuleId,
                            sourceModule.InstanceId,
                            StringComparison.Ordinal) &&
                        string.Equals(
                            remaining.SourcePort,
                            sourcePort.Name,
                            StringComparison.Ordinal)))
                {
                    sourceModule.Ports.Remove(sourcePort);
                    // The constant node is removed only when no remaining port or link refers to
                    // it. Example: two ports on one constant keep the node until both ports are
                    // gone.
                    if (!sourceModule.Ports.Any(remaining =>
                            string.Equals(
                                remaining.NodeId,
                                sourceNode.Id,
                                StringComparison.Ordinal)) &&
                        !sourceModule.Graph.Links.Any(remaining =>
                            string.Equals(
                                remaining.SourceNodeId,
                                sourceNode.Id,
                                StringComparison.Ordinal) ||
                            string.Equals(
                                remaining.TargetNodeId,
                                sourceNode.Id,
                                StringComparison.Ordinal)))
                    {
                        sourceModule.Graph.Nodes.Remove(sourceNode);
                    }
                }
            }

            // Builds a left-leaning chain of Sum blocks. With models n1, n2 and n3, sum/1 adds n1
            // (A) and n2 (B), and sum/2 adds sum/1's Value (A) and n3 (B). sum/2's Value then
            // feeds the target. With a single model the loop never runs and n1 links straight to
            // the input.
            var root = (NodeId: energy[0].NodeId, Port: side + "Heat");
            for (var i = 1; i < energy.Length; i++)
            {
                // The side name and index keep the sum ids of the two sides apart, and the prefix
                // lets the disconnect find them.
                var sumNodeId = identityPrefix + side + "/sum/" + i;
                module.Graph.Nodes.Add(new VisualGraphNode
                {
                    Id = sumNodeId,
                    ModuleId = moduleId,
                    Kind = VisualGraphNodeKind.Block,
                    BlockType = "Sum",
                    DisplayName = side + " compressor heat sum"
                });
                module.Graph.Links.Add(new VisualGraphLink
                {
                    Id = sumNodeId + "/a",
                    SourceNodeId = root.NodeId,
                    SourcePort = root.Port,
                    TargetNodeId = sumNodeId,
                    TargetPort = "A"
                });
                module.Graph.Links.Add(new VisualGraphLink
                {
                    Id = sumNodeId + "/b",
                    SourceNodeId = energy[i].NodeId,
                    SourcePort = side + "Heat",
                    TargetNodeId = sumNodeId,
                    TargetPort = "B"
                });
                // The sum block's Value output becomes the left operand of the next sum, or the
                // final source.
                root = (sumNodeId, "Value");
            }

            // Exactly one link per side reaches the heat input. It carries the prefix like the
            // sums so the disconnect removes it too.
            module.Graph.Links.Add(new VisualGraphLink
            {
                Id = identityPrefix + side + "/out",
                SourceNodeId = root.NodeId,
                SourcePort = root.Port,
                TargetNodeId = target.NodeId,
                TargetPort = target.NodePort
            });
        }

        return reconstructed;
    }

    /// <summary>
    /// Creates four kW observation nodes per energy model, one each for Cooling, ElectricalPower,
    /// EvaporatorHeat and CondenserHeat, all read from the model's own graph node.
    /// </summary>
    private IReadOnlyList<ScopedCompressorEnergyProbe> CreateCompressorEnergyProbes(
        ProjectPlantProgramDefinition program,
        VisualIntegrationGraphDocument graph)
    {
        return GetCompressorEnergy(program)
            .Select(energy => new ScopedCompressorEnergyProbe(
                energy,
                Probe(energy, "Cooling"),
                Probe(energy, "ElectricalPower"),
                Probe(energy, "EvaporatorHeat"),
                Probe(energy, "CondenserHeat"))).ToArray();

        // The probe identity combines the module with device id and port, so every probe of every
        // model gets a distinct id.
        string Probe(ModularCompressorEnergyDefinition energy, string port)
        {
            // Single throws when a model's NodeId is absent from the graph, or appears twice.
            graph.Nodes.Single(node => string.Equals(node.Id, energy.NodeId, StringComparison.Ordinal));
            return ObservationNode(graph, ScopedIdentity(energy.ModuleId, "compressor-energy-probe", energy.DeviceId + "/" + port),
                energy.ModuleId, energy.NodeId, port, "kW", energy.DisplayPath + " / " + port);
        }
    }

    /// <summary>
    /// Removes the generated heat chain of both water sides, leaving the heat inputs without a
    /// provider. Returns a changed copy; the program passed in is never modified.
    /// </summary>
    public ProjectPlantProgramDefinition DisconnectCompressorEnergyFromWater(
        ProjectPlantProgramDefinition program,
        string moduleId)
    {
        var updated = Clone(program);
        // Single throws when no module or several modules carry this instance id.
        var module = updated.Modules.Single(candidate => string.Equals(candidate.InstanceId, moduleId, StringComparison.Ordinal));
        var identityPrefix = ScopedIdentity(moduleId, "energy-water", "");
        // Links go first, then nodes. Only ids starting with the prefix are touched, so authored
        // nodes, authored links and the heat input ports stay. A module with no generated chain
        // comes back unchanged.
        module.Graph.Links.RemoveAll(link => link.Id.StartsWith(identityPrefix, StringComparison.Ordinal));
        module.Graph.Nodes.RemoveAll(node => node.Id.StartsWith(identityPrefix, StringComparison.Ordinal));
        return updated;
    }

    /// <summary>
    /// The device part is the prefix plus the uppercase hex of the stable id's UTF-8 bytes, so "c1"
    /// becomes prefix + "6331". Every character turns into hex digits, and distinct stable ids give
    /// distinct device ids. The role becomes the point name.
    /// </summary>
    public static SystemPointId CompressorPointId(ProjectCompressorPointReference reference)
    {
        return SystemPointId.Create(
            new SystemDeviceId(
                CompressorPointPrefix +
                Convert.ToHexString(Encoding.UTF8.GetBytes(reference.DeviceId))),
            reference.Role);
    }

    /// <summary>
    /// Any device listed in the module's CompressorBehaviors table yields six points, whatever its
    /// device kind. The first two roles are writable commands and the other four are read-only
    /// feedback. The order follows modules, then equipment, then roles.
    /// </summary>
    public IReadOnlyList<ModularCompressorPoint> GetCompressorPoints(
        ProjectPlantProgramDefinition program)
    {
        var points = new List<ModularCompressorPoint>();
        foreach (var module in program.Modules)
        {
            foreach (var device in module.Equipment.Where(device =>
                module.CompressorBehaviors.ContainsKey(device.StableId)))
            {
                var roles = new (string Role, EngineeringUnitDefinition Unit, bool Writable)[]
                {
                    ("DemandPercent",
                        EngineeringUnits.Percent, true),
                    ("InterlockClosed",
                        EngineeringUnits.Boolean, true),
                    ("SpeedRPM",
                        EngineeringUnits.RevolutionsPerMinute, false),
                    ("ElectricalPowerKW",
                        EngineeringUnits.Kilowatt, false),
                    ("Running",
                        EngineeringUnits.Boolean, false),
                    ("EffectiveDemandPercent",
                        EngineeringUnits.Percent, false)
                };
                foreach (var role in roles)
                {
                    var reference = new ProjectCompressorPointReference(
                        device.StableId,
                        role.Role);
                    var id = CompressorPointId(reference);
                    // The invariant culture keeps the path independent of locale, for example
                    // "Plant [m1] / Comp [c1] / SpeedRPM".
                    var displayPath = string.Format(
                        CultureInfo.InvariantCulture,
                        "{0} [{1}] / {2} [{3}] / {4}",
                        module.DisplayName,
                        module.InstanceId,
                        device.DisplayName,
                        device.StableId,
                        role.Role);
                    // The device id is built the same way as in CompressorPointId, so a point's Id
                    // and DeviceId always agree. Writable roles are Command with IntegrationOutput
                    // access. Read-only roles are Analog even when boolean, such as Running. Only
                    // the Boolean unit gives a Boolean data type.
                    points.Add(new ModularCompressorPoint(
                        reference,
                        module.InstanceId,
                        displayPath,
                        new SystemPointDefinition(
                            id,
                            new SystemDeviceId(
                                CompressorPointPrefix +
                                Convert.ToHexString(Encoding.UTF8.GetBytes(device.StableId))),
                            role.Role,
                            displayPath,
                            role.Writable
                                ? SystemPointCategory.Command
                                : SystemPointCategory.Analog,
                            role.Unit == EngineeringUnits.Boolean
                                ? SystemPointDataType.Boolean
                                : SystemPointDataType.FloatingPoint,
                            role.Unit,
                            role.Writable
                                ? SystemPointAccess.IntegrationOutput
                                : SystemPointAccess.ReadOnly)));
                }
            }
        }

        return points.AsReadOnly();
    }

    /// <summary>
    /// Registers one logical connection, then one device per compressor, followed by that device's
    /// six points. The device takes its name from the first point's display path, which ends in the
    /// DemandPercent role.
    /// </summary>
    private void RegisterCompressorCatalog(ProjectPlantProgramDefinition program)
    {
        var connectionId = new SystemConnectionId("modular-compressor-behavior");
        _registry.RegisterConnection(new SystemConnectionDefinition(
            connectionId,
            "Compressor behavior signals",
            "Logical"));
        foreach (var group in GetCompressorPoints(program).GroupBy(
            point => point.Point.DeviceId))
        {
            // Any device already present aborts registration, and the devices registered before
            // it, along with the connection, stay in place.
            if (_registry.TryGetDevice(group.Key, out _))
            {
                throw new InvalidOperationException(
                    "Compressor catalog requires a fresh project registry.");
            }

            _registry.RegisterDevice(new SystemDeviceDefinition(
                group.Key,
                connectionId,
                group.First().DisplayPath,
                "ScopedCompressorBehavior",
                ""));
            _registry.RegisterPoints(
                group.Select(point => point.Point));
        }
    }

    /// <summary>
    /// Collects the energy model diagnostics, then checks every graph node that refers to a
    /// compressor point, then checks for competing writers. ToDictionary needs each compressor
    /// reference to occur once among the points.
    /// </summary>
    public PlantProgramValidationResult ValidateCompressorSignals(
        ProjectPlantProgramDefinition program)
    {
        var points = GetCompressorPoints(program)
            .ToDictionary(point => point.Reference);
        var diagnostics = new List<PlantProgramDiagnostic>();
        diagnostics.AddRange(ValidateCompressorEnergy(program));
        foreach (var node in program.Modules.SelectMany(module => module.Graph.Nodes))
        {
            // A node with no typed reference is reported only when its raw point id still carries
            // the compressor prefix, since that id would bypass the typed reference.
            if (node.CompressorPoint is null)
            {
                if (node.SystemPointId?.StartsWith(
                    CompressorPointPrefix,
                    StringComparison.Ordinal) == true)
                {
                    diagnostics.Add(
                        new PlantProgramDiagnostic(
                            PlantTopologyDiagnosticSeverity.Error,
                            "MissingCompressorReference",
                            "Node '" + node.Id + "' needs an explicit compressor reference."));
                }

                continue;
            }
            // A node is accepted only when its reference resolves to a known point and its stored
            // id matches the generated one. It must also be a SystemPoint for read-only roles and
            // an Output for writable ones, with no I/O point, raw binding, codec or protocol
            // adapter set.
            if (points.TryGetValue(node.CompressorPoint, out var point) &&
                node.SystemPointId == point.Point.Id.Value &&
                node.Kind == (point.Point.Access == SystemPointAccess.ReadOnly
                    ? VisualGraphNodeKind.SystemPoint
                    : VisualGraphNodeKind.Output) &&
                node.IoPoint is null &&
                node.RawBinding is null &&
                node.RawCodec is null &&
                string.IsNullOrEmpty(node.ProtocolAdapterId))
            {
                continue;
            }

            diagnostics.Add(
                new PlantProgramDiagnostic(
                    PlantTopologyDiagnosticSeverity.Error,
                    "InvalidCompressorReference",
                    "Node '" + node.Id +
                    "' needs a supported typed role on an owned compressor with an attached behavior table."));
        }

        // Only Output nodes count as writers. Two of them commanding the same compressor role,
        // even across modules, yield one error per role.
        foreach (var group in program.Modules
            .SelectMany(module => module.Graph.Nodes)
            .Where(node => node.Kind == VisualGraphNodeKind.Output &&
                node.CompressorPoint is not null)
            .GroupBy(node => node.CompressorPoint!)
            .Where(group => group.Count() > 1))
        {
            diagnostics.Add(
                new PlantProgramDiagnostic(
                    PlantTopologyDiagnosticSeverity.Error,
                    "MultipleCompressorWriters",
                    $"Compressor command '{group.Key}' has multiple writers."));
        }

        // Valid means no diagnostics at all, whatever their severity.
        return new PlantProgramValidationResult(
            diagnostics.Count == 0,
            diagnostics.AsReadOnly());
    }

    /// <summary>
    /// Binds an I/O source to a writable compressor command. Single throws unless the target names
    /// a role with IntegrationOutput access. The reference slots passed on mark the I/O side as
    /// source and the compressor as target.
    /// </summary>
    public ProjectPlantProgramDefinition BindIoToCompressor(
        ProjectPlantProgramDefinition program,
        ProjectIoPointReference source,
        ProjectCompressorPointReference target)
    {
        var resolved = ResolveIoSource(program, source);
        var compressor = GetCompressorPoints(program).Single(point =>
            point.Reference == target &&
            point.Point.Access == SystemPointAccess.IntegrationOutput);
        return AddCompressorConnection(
            program,
            compressor.ModuleId,
            resolved.Point,
            compressor.Point,
            source,
            null,
            null,
            target,
            resolved.DisplayPath,
            compressor.DisplayPath);
    }

    /// <summary>
    /// Mirrors BindIoToCompressor. A read-only compressor role feeds an I/O point, and the
    /// reference slots mark the compressor as source and the I/O point as target.
    /// </summary>
    public ProjectPlantProgramDefinition BindCompressorToIo(
        ProjectPlantProgramDefinition program,
        ProjectCompressorPointReference source,
        ProjectIoPointReference target)
    {
        var compressor = GetCompressorPoints(program).Single(point =>
            point.Reference == source &&
            point.Point.Access == SystemPointAccess.ReadOnly);
        var resolved = ResolveIoSource(program, target);
        // The target must accept writes from the model. IntegrationOutput access is what the
        // message calls ModelFeedback.
        if (resolved.Point.Access != SystemPointAccess.IntegrationOutput)
        {
            throw new InvalidOperationException(
                "Select an I/O point configured as ModelFeedback.");
        }

        return AddCompressorConnection(
            program,
            compressor.ModuleId,
            compressor.Point,
            resolved.Point,
            null,
            source,
            target,
            null,
            compressor.DisplayPath,
            resolved.DisplayPath);
    }
}
