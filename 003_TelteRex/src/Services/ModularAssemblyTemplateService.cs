/*
 * Turns a checked draft plant program into a portable assembly template, reads such templates
 * back, and stamps out renamed copies of them into a project. Create deep-copies the program
 * through a JSON round trip, clears its communication settings and any assembly origin, and gives
 * it a fresh definition id. Serialize and Parse move a template to and from indented JSON with
 * enums as strings, and Parse refuses a file whose format marker, schema version, definition id or
 * program is missing or different. Instantiate rewrites every id of another copy under an instance
 * id, and Append merges that result into a copy of a project after checking for module and I/O id
 * clashes. Create and Parse both run the workspace draft checks, so a template holds only a
 * program that passed them.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// A reusable .modbusassembly: a complete configured plant program with its embedded assets and
/// local test inputs, but without channel settings (IP/COM) or live state. Each instantiation
/// rescopes every identity under a new instance id, so two instances never share a module, node,
/// I/O record or compressor.
/// </summary>
public static class ModularAssemblyTemplateService
{
    /// <summary>
    /// Marker written into every template and compared exactly by Parse; a file carrying any other
    /// value is refused.
    /// </summary>
    private const string Format = "quavodor-modular-assembly";
    /// <summary>
    /// Parse accepts only this exact string, so a template with another schema version is rejected,
    /// not migrated.
    /// </summary>
    private const string SchemaVersion = "1.0";

    /// <summary>
    /// Shared by Serialize, Parse and the deep copies in Copy, so a copy follows the same
    /// enum-as-string and case-insensitive rules as a file on disk.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// JSON shape of the template file. Format and SchemaVersion default to the values Parse
    /// expects, so a new Template already carries a valid header.
    /// </summary>
    public sealed class Template
    {
        [JsonPropertyName("format")] public string Format { get; set; } = ModularAssemblyTemplateService.Format;
        [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; set; } = ModularAssemblyTemplateService.SchemaVersion;
        [JsonPropertyName("definitionId")] public string DefinitionId { get; set; } = string.Empty;
        /// <summary>
        /// Copied with the definition id into each instance's ModuleAssemblyOrigin; Create leaves
        /// it at 1.
        /// </summary>
        [JsonPropertyName("revision")] public int Revision { get; set; } = 1;
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        [JsonPropertyName("program")] public ProjectPlantProgramDefinition Program { get; set; } = new();
    }

    /// <summary>
    /// A blank name throws ArgumentException and a failing program throws InvalidDataException from
    /// RequireDraftProgram, both before anything is copied. Only the copy is changed; the caller's
    /// program keeps its communication and origins.
    /// </summary>
    public static Template Create(ProjectPlantProgramDefinition program, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name the assembly before exporting it.");
        ModularSignalPackageService.RequireDraftProgram(program);
        var copy = Copy(program);
        // Replacing the communication object with an empty one drops the channel settings from the
        // exported template.
        copy.Communication = new ProjectModuleCommunication();
        // A module that was itself instantiated from an assembly loses that origin here;
        // Instantiate later sets one that points at this template.
        foreach (var module in copy.Modules) module.AssemblyOrigin = null;
        // Each export gets a new 32-hex-digit id, so exporting the same program twice yields two
        // distinct definitions.
        return new Template { DefinitionId = Guid.NewGuid().ToString("N"), Name = name.Trim(), Program = copy };
    }

    public static string Serialize(Template template) => JsonSerializer.Serialize(template, JsonOptions);

    public static Template Parse(string json)
    {
        // Deserialize returns null for the JSON literal null, which is reported as an empty file;
        // malformed JSON surfaces as the serializer's JsonException instead.
        var template = JsonSerializer.Deserialize<Template>(json, JsonOptions)
            ?? throw new InvalidDataException("The assembly file is empty.");
        // All four header conditions share one message, so the caller is not told which of them
        // failed.
        if (template.Format != Format || template.SchemaVersion != SchemaVersion || string.IsNullOrWhiteSpace(template.DefinitionId) || template.Program is null)
            throw new InvalidDataException("Choose a reusable QuavoDor assembly (.modbusassembly).");
        // The program is checked again after reading, so a hand-edited file is held to the same
        // draft rules as one made by Create.
        ModularSignalPackageService.RequireDraftProgram(template.Program);
        return template;
    }

    /// <summary>
    /// Returns a standalone program whose modules carry the assembly origin. Module and equipment
    /// ids become "instance-id", I/O ids "instance-io-id", and node, link and water ids are
    /// prefixed with the instance id.
    /// </summary>
    public static ProjectPlantProgramDefinition Instantiate(Template template, string instanceId, string name)
    {
        // Every scoped id below is built from this value, so a blank one is refused before any
        // copying.
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        // Works on a deep copy, so the same template can be instantiated again unchanged.
        var program = Copy(template.Program);
        // Three id schemes: with instance id "a1", a module or device id "m" becomes "a1-m", an
        // I/O id "x" becomes "a1-io-x", and a node, link or water id "n" becomes "a1/n".
        string Module(string id) => instanceId + "-" + id;
        string Io(string id) => instanceId + "-io-" + id;
        string Scoped(string id) => instanceId + "/" + id;
        // Maps each I/O or compressor system point id before rescoping to its id after it. IoPoint
        // and CompressorPoint fill it as they run, and the role bindings read it at the end, so
        // that step must come after every point has been rewritten.
        var pointIds = new Dictionary<string, string>(StringComparer.Ordinal);
        ProjectIoPointReference IoPoint(ProjectIoPointReference reference)
        {
            // The with expression copies the record with only the I/O instance id changed; the
            // original reference is left as it was.
            var scoped = reference with { IoInstanceId = Io(reference.IoInstanceId) };
            // Records the old-to-new point id pair, both computed by PlantProgramService from the
            // reference before and after rescoping.
            pointIds[PlantProgramService.IoPointId(reference).Value] = PlantProgramService.IoPointId(scoped).Value;
            return scoped;
        }
        ProjectCompressorPointReference CompressorPoint(ProjectCompressorPointReference reference)
        {
            // Compressor points take the module scheme on their device id, the same scheme the
            // equipment StableId rewrite uses further down.
            var scoped = reference with { DeviceId = Module(reference.DeviceId) };
            pointIds[PlantProgramService.CompressorPointId(reference).Value] = PlantProgramService.CompressorPointId(scoped).Value;
            return scoped;
        }
        // Only the module id of a water port reference is rescoped; its other fields are kept.
        ModuleWaterPortReference Water(ModuleWaterPortReference reference) => reference with { ModuleId = Module(reference.ModuleId) };

        program.Name = string.IsNullOrWhiteSpace(name) ? template.Name : name.Trim();
        foreach (var module in program.Modules)
        {
            // The module id before rescoping is kept for the assembly origin, which records the
            // template module this one came from.
            var source = module.InstanceId;
            module.InstanceId = Module(source);
            // The node namespace is rebuilt from the new module id rather than prefixed, so it
            // follows the instance.
            module.NodeNamespace = PlantProgramService.ScopedIdentity(module.InstanceId, "nodes", string.Empty);
            module.DisplayName = program.Name + " / " + module.DisplayName;
            module.AssemblyOrigin = new ModuleAssemblyOrigin(template.DefinitionId, template.Revision, instanceId, source);
            foreach (var node in module.Graph.Nodes)
            {
                node.Id = Scoped(node.Id);
                // Null references stay null; optional links to parents, modules and compressors
                // are rewritten only when present.
                if (node.ModuleId is not null) node.ModuleId = Module(node.ModuleId);
                if (node.ParentNodeId is not null) node.ParentNodeId = Scoped(node.ParentNodeId);
                if (node.CompressorEnergyDeviceId is not null) node.CompressorEnergyDeviceId = Module(node.CompressorEnergyDeviceId);
                if (node.IoPoint is not null)
                {
                    node.IoPoint = IoPoint(node.IoPoint);
                    // The I/O system point id is replaced only when the node already had one. The
                    // compressor branch below sets it unconditionally, so on a node carrying both
                    // references the compressor id wins.
                    if (node.SystemPointId is not null) node.SystemPointId = PlantProgramService.IoPointId(node.IoPoint).Value;
                }
                if (node.CompressorPoint is not null)
                {
                    node.CompressorPoint = CompressorPoint(node.CompressorPoint);
                    node.SystemPointId = PlantProgramService.CompressorPointId(node.CompressorPoint).Value;
                }
            }
            // Links use the node scheme, so their source and target ids still match the rewritten
            // node ids.
            foreach (var link in module.Graph.Links)
            {
                link.Id = Scoped(link.Id);
                link.SourceNodeId = Scoped(link.SourceNodeId);
                link.TargetNodeId = Scoped(link.TargetNodeId);
            }
            foreach (var port in module.Ports) port.NodeId = Scoped(port.NodeId);
            foreach (var device in module.Equipment) device.StableId = Module(device.StableId);
            // Behaviour keys are equipment ids and take the module scheme. Every key gets the same
            // prefix, so distinct keys stay distinct and ToDictionary meets no duplicates.
            module.CompressorBehaviors = module.CompressorBehaviors.ToDictionary(pair => Module(pair.Key), pair => pair.Value);
        }
        foreach (var io in program.IoInstances)
        {
            io.Id = Io(io.Id);
            // An empty or null owner means no owning module and is left as it is.
            if (!string.IsNullOrEmpty(io.OwnerModuleId)) io.OwnerModuleId = Module(io.OwnerModuleId);
        }
        foreach (var connection in program.Connections)
        {
            connection.LinkId = Scoped(connection.LinkId);
            connection.SourceModuleId = Module(connection.SourceModuleId);
            connection.TargetModuleId = Module(connection.TargetModuleId);
        }
        foreach (var connection in program.WaterConnections)
        {
            connection.Id = Scoped(connection.Id);
            connection.Source = Water(connection.Source);
            connection.Target = Water(connection.Target);
        }
        foreach (var loop in program.WaterRecirculations)
        {
            loop.Id = Scoped(loop.Id);
            loop.Supply = Water(loop.Supply);
            loop.CooledReturn = Water(loop.CooledReturn);
        }
        // Stimuli are records, so each one is replaced rather than edited; IoPoint also adds their
        // points to pointIds.
        program.LocalIoStimuli = program.LocalIoStimuli.Select(stimulus => stimulus with { Point = IoPoint(stimulus.Point) }).ToList();
        // Role bindings name system points; each is moved to the rescoped point it referred to.
        foreach (var binding in program.Modules.SelectMany(module => module.RoleBindings))
            if (pointIds.TryGetValue(binding.PointId, out var scoped)) binding.PointId = scoped;
        return program;
    }

    /// <summary>Adds an instance beside the existing program; refuses any identity that is already used.</summary>
    public static ProjectPlantProgramDefinition Append(ProjectPlantProgramDefinition program, ProjectPlantProgramDefinition instance)
    {
        // The project is copied, but the instance's items are added by reference, so the returned
        // program shares those objects with instance.
        var result = Copy(program);
        // Clashes are looked for only among module instance ids and I/O ids.
        if (instance.Modules.Any(module => result.Modules.Any(existing => existing.InstanceId == module.InstanceId)) ||
            instance.IoInstances.Any(io => result.IoInstances.Any(existing => existing.Id == io.Id)))
            throw new InvalidOperationException("The assembly instance identity is already used in this project.");
        result.Modules.AddRange(instance.Modules);
        result.IoInstances.AddRange(instance.IoInstances);
        result.Connections.AddRange(instance.Connections);
        result.WaterConnections.AddRange(instance.WaterConnections);
        result.WaterRecirculations.AddRange(instance.WaterRecirculations);
        result.LocalIoStimuli.AddRange(instance.LocalIoStimuli);
        return result;
    }

    /// <summary>
    /// Deep copy by a JSON round trip with the shared options; only state the serializer writes and
    /// reads survives the copy.
    /// </summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonOptions), JsonOptions)!;
}
