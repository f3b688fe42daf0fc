/*
 * Holds the project-level commands of ModularSignalWorkspaceService: creating, opening and saving
 * the draft, and editing its modules, IO records, bindings and tower test inputs. Each edit
 * command here either passes a lambda to Edit or copies _draft into a candidate, changes the
 * candidate through _builder or a local helper, and hands it to CommitEdit. The static helpers
 * SetTowerFixtureCore and ClearTowerInput change only the program they are given. Dirty tracking
 * compares the serialized draft with _saved, which Open, OpenPackage and Save set and
 * CreateExample clears. Review activates the draft on a separate runtime, while the live _runtime
 * supplies generations, snapshots and observations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Bounded project command facade for existing IO, module graphs and connections.
/// No device communication, register writes, sampling or plant execution is started.
/// Every mutation is staged as an entire candidate document and committed atomically
/// only after it validates.  MainWindow therefore updates one consistent model.
/// </summary>
public sealed partial class ModularSignalWorkspaceService
{
    /// <summary>
    /// Replaces whatever feeds one tower input with a constant test value held in a fixture module.
    /// For example, input "WetBulb" with value 25 adds a Constant node with unit degC and a
    /// Number/Temperature output port, plus a connection from that port to the tower's WetBulb
    /// port.
    /// </summary>
    private static void SetTowerFixtureCore(
        ProjectPlantProgramDefinition program, string moduleId, string input, double value)
    {
        ValidateTowerInput(input, value);
        // Looks for a fixture that already feeds this input, so the new constant goes into the
        // same fixture module. Ordering descending on a bool puts the link whose id is "-" plus
        // the input first. Single throws if a connection's source module is missing or appears
        // twice.
        var consumer = program.Connections.Where(link => link.TargetModuleId == moduleId && link.TargetPort == input)
            .OrderByDescending(link => link.LinkId == "-" + input)
            .Select(link => program.Modules.Single(module => module.InstanceId == link.SourceModuleId))
            .FirstOrDefault(module => module.TemplateId == TowerFixtureTemplate);
        // The fixture is found before clearing because ClearTowerInput may strip its nodes and
        // ports. It never removes the module from program.Modules, so the reference stays usable.
        ClearTowerInput(program, moduleId, input);
        if (consumer == null)
        {
            // With no linked fixture, the command falls back to one fixture per tower, named after
            // the tower's id.
            string fixtureId = moduleId + "-test-inputs";
            consumer = program.Modules.SingleOrDefault(module =>
                module.InstanceId == fixtureId && module.TemplateId == TowerFixtureTemplate);
            if (consumer == null)
            {
                // The fixture id may already belong to a module with a different template; reusing
                // it would put test nodes into unrelated logic.
                if (program.Modules.Any(module => module.InstanceId == fixtureId))
                    throw new InvalidOperationException("Tower test-input identity is already used.");
                consumer = new ProjectPlantModuleDefinition
                {
                    InstanceId = fixtureId,
                    NodeNamespace = fixtureId,
                    DisplayName = "Tower test inputs",
                    TemplateId = TowerFixtureTemplate,
                    ModuleType = "SignalFixture",
                    ManagementMode = "Detached",
                    AssemblyOrigin = program.Modules
                    .Single(module => module.InstanceId == moduleId).AssemblyOrigin is { } origin
                        ? origin with { SourceModuleId = fixtureId } : null
                };
                program.Modules.Add(consumer);
            }
        }

        // The scoped id is used as the node id, the port name and the link id. It must therefore
        // be unused by any graph node in any module and by every connection.
        string id = PlantProgramService.ScopedIdentity(moduleId, "tower-fixture", input);
        if (program.Modules.Any(module => module.Graph.Nodes.Any(node => node.Id == id)) ||
            program.Connections.Any(link => link.LinkId == id))
            throw new InvalidOperationException("Tower fixture identity is already used.");
        // Only "Enabled" and "WetBulb" are singled out. Any other input is treated as a percent
        // ratio, both here and in the port's Dimension below.
        string unit = input == "Enabled" ? "boolean"
            : input == "WetBulb" ? "degC" : "percent";
        consumer.Graph.Nodes.Add(new VisualGraphNode
        {
            Id = id, ModuleId = consumer.InstanceId, Kind = VisualGraphNodeKind.Constant,
            UnitId = unit, Value = value, DisplayName = moduleId + " / " + input + " test input"
        });
        // The authored output port exposes the constant node's "Value" pin under the same id. The
        // connection below addresses the fixture through this port.
        consumer.Ports.Add(new ProjectPlantModulePortDefinition
        {
            Name = id, NodeId = id, NodePort = "Value", IsAuthored = true,
            Direction = "Output", SignalType = input == "Enabled" ? "Boolean" : "Number",
            Dimension = input == "Enabled" ? "Boolean" : input == "WetBulb" ? "Temperature" : "Ratio"
        });
        program.Connections.Add(new ProjectPlantModuleConnectionDefinition
        {
            LinkId = id, SourceModuleId = consumer.InstanceId, SourcePort = id,
            TargetModuleId = moduleId, TargetPort = input
        });
    }

    /// <summary>
    /// Detaches every provider of one input, but only when each provider is a fixture constant.
    /// Single throws unless the module and an input port with this name each exist exactly once.
    /// </summary>
    private static void ClearTowerInput(
        ProjectPlantProgramDefinition program, string moduleId, string input)
    {
        var module = program.Modules.Single(module => module.InstanceId == moduleId);
        var port = module.Ports.Single(port => port.Direction == "Input" && port.Name == input);
        // ToArray snapshots the matches so that connections can be removed while looping.
        foreach (var connection in program.Connections.Where(link =>
            link.TargetModuleId == moduleId && link.TargetPort == input).ToArray())
        {
            var fixture = program.Modules.Single(module => module.InstanceId == connection.SourceModuleId);
            var source = fixture.Ports.Single(port => port.Name == connection.SourcePort);
            // A provider counts as a test fixture only if it uses the fixture template and its
            // source port matches a Constant node of the same id owned by that module. Anything
            // else is treated as authored logic and refused.
            if (fixture.TemplateId != TowerFixtureTemplate || !fixture.Graph.Nodes.Any(node =>
                    node.Kind == VisualGraphNodeKind.Constant && node.Id == connection.SourcePort &&
                    node.ModuleId == fixture.InstanceId))
                throw new InvalidOperationException(
                    "This tower input has authored module logic. Disconnect it explicitly on Connections before replacing its provider.");
            program.Connections.Remove(connection);
            // The fixture port and its constant are kept while another connection still reads the
            // same port.
            if (!program.Connections.Any(link => link.SourceModuleId == fixture.InstanceId &&
                                                 link.SourcePort == connection.SourcePort))
            {
                fixture.Ports.Remove(source);
                // The constant node behind the dropped port goes with it unless a graph link still uses it.
                fixture.Graph.Nodes.RemoveAll(node => node.Id == connection.SourcePort &&
                    node.Kind == VisualGraphNodeKind.Constant && node.ModuleId == fixture.InstanceId &&
                    !fixture.Graph.Links.Any(link => link.SourceNodeId == node.Id || link.TargetNodeId == node.Id));
                // Once a fixture has neither ports nor graph links, all of its remaining nodes are
                // cleared. The empty module itself stays in the program.
                if (!fixture.Ports.Any() && !fixture.Graph.Links.Any())
                    fixture.Graph.Nodes.RemoveAll(node => node.ModuleId == fixture.InstanceId);
            }
        }
        // DisconnectInputCore runs after the fixture links are gone and handles whatever else is
        // bound to the input.
        DisconnectInputCore(program, moduleId, input);
    }

    /// <summary>
    /// Reads tower observations for the given generation from the live runtime, not from the draft.
    /// </summary>
    public IReadOnlyList<ModularCoolingTowerObservation> CoolingTowerObservations(Guid generation)
        => _runtime.CaptureCoolingTowers(generation);

    /// <summary>
    /// Dirty state is a text comparison of the serialized draft with the last saved or opened
    /// serialization.
    /// </summary>
    public bool IsDirty => Serialize(_draft) != _saved;
    /// <summary>
    /// Reports false whenever no generation is active, however much the draft differs from
    /// _activated.
    /// </summary>
    public bool HasUnactivatedChanges
        => _runtime.ActiveGeneration is not null && Serialize(_draft) != _activated;
    public Guid? ActiveGeneration => _runtime.ActiveGeneration;
    public ReusableGraphRuntimeSnapshot Snapshot => _runtime.Snapshot;

    /// <summary>
    /// Callers get a copy, so changes to it do not reach _draft.
    /// </summary>
    public ModularSignalProject CaptureDraft() => Copy(_draft);
    public SystemIntegrationProjectPackage CaptureProjectPackage() => ModularSignalPackageService.Create(_draft.Program, _identity);

    public ProjectPlantProgramDefinition CaptureActiveProgram() => _runtime.CaptureProgram();

    /// <summary>Create a deterministic W1-size signal fixture; it has no device IDs or physical units.</summary>
    public void CreateExample(int moduleCount)
    {
        // Only one or two modules are accepted, matching the PointConfig1 and PointConfig2
        // resources read below.
        if (moduleCount is not (1 or 2)) throw new ArgumentOutOfRangeException(nameof(moduleCount));
        var program = new ProjectPlantProgramDefinition
        {
            Name = $"{moduleCount}-module water-proof signal check",
            Description = "Signal fixture only: independent proof delays driven by Module 1 DO-2. No hydraulic flow or compressor model."
        };
        // The proof-delay template is read from an embedded resource; the null-forgiving operator
        // assumes the resource deserializes.
        var template = System.Text.Json.JsonSerializer.Deserialize<ProjectPlantModuleTemplate>(
            Embedded("proof-delay.modbusmodule.json"), JsonOptions)!;
        for (int i = 1; i <= moduleCount; i++)
        {
            program.Modules.Add(_builder.CreateInstance(template, $"module-{i}", $"Module {i}",
                new Dictionary<string, double> { ["ProofDelaySeconds"] = i == 1 ? 3 : 5 }));
            var io = PointConfigFunctionService.CreateIoInstanceFromPointMap($"kiltech-{i}", $"module-{i}", "I/O 1",
                new ProjectPointConfiguration { XmlContent = Embedded($"PointConfig{i}.xml") });
            // DI 2 on each IO record is marked as model feedback, the point each module's Proof
            // output is bound to below.
            io.Points.Single(point => point.Type == "DI" && point.Index == 2).Role
                = ProjectIoPointRole.ModelFeedback;
            // Only module 1's DO 2 gets the "test-input" writer, because every module's WaterStart
            // reads that one point.
            if (i == 1)
                io.Points.Single(point => point.Type == "DO" && point.Index == 2)
                    .ObservationWriterId = "test-input";
            program.IoInstances.Add(io);
        }
        // Binding runs in a second loop, so every module and IO record exists first. Each builder
        // call returns a new program, which replaces the local variable.
        for (int i = 1; i <= moduleCount; i++)
        {
            // Every module's WaterStart is bound to kiltech-1 DO 2, so with two modules both are
            // driven by the same point.
            program = _builder.BindInputToIoSource(program, $"module-{i}", "WaterStart",
                new ProjectIoPointReference("kiltech-1", "DO", 2));
            program = _builder.BindOutputToIoFeedback(program, $"module-{i}", "Proof",
                new ProjectIoPointReference($"kiltech-{i}", "DI", 2));
        }
        // The example gets a fresh identity and no path.
        _draft = new ModularSignalProject { Program = program };
        _identity = ModularSignalPackageService.NewIdentity();
        ProjectPath = string.Empty;
        // An empty saved text means the new example has no saved baseline.
        _saved = string.Empty;
    }

    public void Open(string path)
    {
        string text = File.ReadAllText(path);
        using var document = JsonDocument.Parse(text);
        // Any root object with a "projectKind" property is handed over whole to the package parser
        // and loader.
        if (document.RootElement.ValueKind == JsonValueKind.Object &&
            document.RootElement.TryGetProperty("projectKind", out _))
        {
            OpenPackage(ModularSignalPackageService.Parse(text), path);
            return;
        }
        // Checks the raw JSON before deserializing; GetString throws if format or schemaVersion is
        // not a string or null.
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("format", out var format) ||
            format.GetString() != "quavodor-modular-signals" ||
            !document.RootElement.TryGetProperty("schemaVersion", out var schema) ||
            schema.GetString() != "1.0" ||
            !document.RootElement.TryGetProperty("program", out _))
            throw new InvalidDataException("Choose a modular signal project (.quavodor) or standalone signal draft (.modbusmodules).");
        var loaded = JsonSerializer.Deserialize<ModularSignalProject>(text, JsonOptions)
            ?? throw new InvalidDataException("The modular project is empty.");
        // Deserialization can still produce null collections, so the same format and schema fields
        // are checked again on the typed object.
        if (loaded.Format != "quavodor-modular-signals" || loaded.SchemaVersion != "1.0" ||
            loaded.Program is null || loaded.Program.Modules is null || loaded.Program.IoInstances is null ||
            loaded.Program.Connections is null)
            throw new InvalidDataException("This file is not a supported standalone modular signal project.");
        ModularSignalPackageService.RequireDraftProgram(loaded.Program);
        // State changes only after every check has passed, so a rejected file leaves the current
        // draft, path and identity unchanged.
        _draft = Copy(loaded);
        ProjectPath = Path.GetFullPath(path);
        // Setting _saved from the loaded draft makes a freshly opened file report clean.
        _saved = Serialize(_draft);
        // A standalone draft carries no identity, so each open gets a new one; a later .quavodor
        // save writes it.
        _identity = ModularSignalPackageService.NewIdentity();
    }

    /// <summary>Open the same graph and plant-module source as the main project, with no second IO record.</summary>
    public void OpenPackage(SystemIntegrationProjectPackage package, string path)
    {
        // Serializing and reparsing gives a program graph detached from the caller's package
        // object.
        var parsed = ModularSignalPackageService.Parse(ModularSignalPackageService.Serialize(package));
        string full = Path.GetFullPath(path);
        _draft = new ModularSignalProject { Program = parsed.PlantProgram };
        _identity = parsed.System;
        ProjectPath = full;
        _saved = Serialize(_draft);
    }

    public void Save(string path)
    {
        string full = Path.GetFullPath(path);
        string payload = Serialize(_draft);
        var package = CaptureProjectPackage();
        package.System.ModifiedUtc = DateTime.UtcNow;
        // A .quavodor target, in any letter case, gets the package format; any other extension
        // gets the plain draft serialization.
        string finalPayload = Path.GetExtension(full).Equals(".quavodor", StringComparison.OrdinalIgnoreCase)
            ? ModularSignalPackageService.Serialize(package)
            : payload;
        // Writing to a uniquely named temp file beside the target means an existing file is only
        // touched by the final Replace or Move.
        string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, finalPayload);
            // Replace keeps the previous file as a ".bak" beside the target; a new target is
            // simply moved into place.
            if (File.Exists(full)) File.Replace(temp, full, full + ".bak");
            else File.Move(temp, full);
            ProjectPath = full;
            // _saved always holds the draft serialization, not the written package text, so
            // IsDirty compares like with like whatever the extension.
            _saved = payload;
            // The stored identity now carries the ModifiedUtc stamped for this save.
            _identity = package.System;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public void Rename(string name) =>
        Edit(program => program.Name = string.IsNullOrWhiteSpace(name) ? "Modular signal project" : name.Trim());

    public void AddModule(ProjectPlantModuleTemplate template, string id, string name) =>
        Edit(program =>
        {
            if (program.Modules.Any(module => module.InstanceId == id))
                throw new ArgumentException("Module ID is already used.");
            // Passing null for the parameter dictionary creates the instance without the overrides
            // CreateExample supplies.
            program.Modules.Add(_builder.CreateInstance(template, id, name, null));
        });

    /// <summary>Import a parsed External PointConfig as a standalone IO record for SCADA and modules.</summary>
    public void AddIo(string ownerModuleId, string id, string name, string xml,
        ProjectIoInterfaceKind kind) =>
        Edit(program =>
        {
            if (!program.Modules.Any(module => module.InstanceId == ownerModuleId))
                throw new ArgumentException("Select an existing module.");
            if (program.IoInstances.Any(io => io.Id == id)) throw new ArgumentException("I/O ID is already used.");
            var io = PointConfigFunctionService.CreateIoInstanceFromPointMap(
                id, ownerModuleId, name, new ProjectPointConfiguration { XmlContent = xml });
            // The interface kind is set after creation, so it overrides whatever
            // CreateIoInstanceFromPointMap assigned.
            io.InterfaceKind = kind;
            program.IoInstances.Add(io);
        });

    /// <summary>Set one physical point's safe-unit label and observation role without changing its data type.</summary>
    public void ConfigurePoint(ProjectIoPointReference reference, string unit, ProjectIoPointRole role,
        string writer, double? maxObservationAgeSeconds = null) =>
        Edit(program =>
        {
            // Single throws if the IO record or the typed, indexed point is missing or duplicated.
            var point = program.IoInstances.Single(io => io.Id == reference.IoInstanceId).Points
                .Single(point => point.Type == reference.Type && point.Index == reference.Index);
            point.UnitId = unit;
            point.Role = role;
            // Model-feedback points never keep an observation writer; for other roles the writer
            // is trimmed.
            point.ObservationWriterId = role == ProjectIoPointRole.ModelFeedback ? string.Empty : writer.Trim();
            // The maximum age is always overwritten, so omitting it clears any earlier limit.
            point.MaxObservationAgeSeconds = maxObservationAgeSeconds;
        });

    public void DisconnectInput(string moduleId, string portName) =>
        Edit(program => DisconnectInputCore(program, moduleId, portName));
    public void BindInput(string moduleId, string portName, ProjectIoPointReference source)
    {
        var candidate = Copy(_draft);
        // Disconnecting first makes the new source replace the old binding rather than sit beside
        // it.
        DisconnectInputCore(candidate.Program, moduleId, portName);
        candidate.Program = _builder.BindInputToIoSource(candidate.Program, moduleId, portName, source);
        CommitEdit(candidate);
    }
    public void BindFeedback(string moduleId, string portName, ProjectIoPointReference target)
    {
        var candidate = Copy(_draft);
        // Unlike BindInput, no prior disconnect is done here; the builder receives the candidate
        // as it is.
        candidate.Program = _builder.BindOutputToIoFeedback(candidate.Program, moduleId, portName, target);
        CommitEdit(candidate);
    }

    /// <summary>Remove only the selected authored output mapping. It never writes any IO value.</summary>
    public void DisconnectFeedback(ProjectIoPointReference target) => Edit(program =>
    {
        foreach (var module in program.Modules)
        {
            // Collects, per module, the Output nodes mapped to the target point.
            var ids = module.Graph.Nodes.Where(node =>
                node.Kind == VisualGraphNodeKind.Output && node.IoPoint == target)
                .Select(node => node.Id).ToHashSet();
            // If an authored port exposes one of these nodes, the whole edit throws and nothing is
            // removed.
            if (module.Ports.Any(port => ids.Contains(port.NodeId)))
                throw new InvalidOperationException("An authored interface uses this output. Edit the module definition first.");
            // Links are removed before nodes, so no link is left pointing at a removed node.
            module.Graph.Links.RemoveAll(link => ids.Contains(link.SourceNodeId) || ids.Contains(link.TargetNodeId));
            module.Graph.Nodes.RemoveAll(node => ids.Contains(node.Id));
        }
    });

    /// <summary>
    /// Passing null for both filters asks the builder for IO sources across the whole draft.
    /// </summary>
    public IReadOnlyList<ScopedIoPointSource> Sources() => _builder.GetIoSources(_draft.Program, null, null);
    public IReadOnlyList<ScopedIoSignalRoute> IoRoutes() => _builder.GetIoRoutes(_draft.Program);
    public void BindIoRoute(string hostModuleId, ProjectIoPointReference source,
        ProjectIoPointReference target, bool inverted)
    {
        var candidate = Copy(_draft);
        candidate.Program = _builder.BindIoToIo(candidate.Program, hostModuleId, source, target, inverted);
        CommitEdit(candidate);
    }
    public void DisconnectIoRoute(ProjectIoPointReference target)
    {
        var candidate = Copy(_draft);
        candidate.Program = _builder.DisconnectIoRoute(candidate.Program, target);
        CommitEdit(candidate);
    }

    public ScopedPlantActivationResult Review()
    {
        // An empty draft returns the MissingModules result without activating anything.
        if (_draft.Program.Modules.Count == 0) return MissingModules();
        // Activation is tried on a separate throwaway runtime, so reviewing never changes
        // _runtime.
        var preview = new ScopedPlantRuntimeService();
        var result = preview.Activate(_draft.Program);
        // A successful preview generation is stopped straight away.
        if (result.Succeeded) preview.Stop(result.ActiveGeneration!.Value);
        // The preview's generation id is replaced with the live runtime's, which may be null.
        return result with { ActiveGeneration = _runtime.ActiveGeneration };
    }

    /// <summary>Serialize module execution against physical IO observation and target output writes.</summary>
    public ScopedPlantActivationResult ActivateTest()
    {
        // _nativeGate serializes test activations; a second caller waits until the first
        // ActivateTestCore returns.
        lock (_nativeGate) return ActivateTestCore();
    }
}
