/*
 * Edits a modular plant program and relays test input to a running simulation. Most edits pass a
 * lambda to Edit, which changes the program in place; others take a Copy of _draft, rebuild its
 * Program through _builder and hand the result to CommitEdit. The editable areas are local I/O
 * stimuli, assembly templates, compressor behaviors and bindings, parallel-manifold pressure,
 * delivered cooling and cooling towers. Calls that touch _runtime or the run recorder run under
 * _nativeGate.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class ModularSignalWorkspaceService
{
    private const string TowerFixtureTemplate = "builtin:cooling-tower-test-inputs";

    public const string Extension = ".modbusmodules";
    /// <summary>
    /// Recorder for the active run. When it is null, compressor test inputs are not logged and
    /// MarkRunPhase rejects the call.
    /// </summary>
    private ModularRunRecorder? _runEvidence;
    private ProjectPlantProgramDefinition? _evidenceProgram;
    private ModularSignalProject? _fingerprintDraft;
    private readonly Func<CommunicationResourceInventory> _resourceInventory;
    private System.Threading.Timer? _runTimer;
    private Guid? _runGeneration;
    private Guid _runEpoch;
    private const string ValveFixtureTemplate = "builtin:water-valve-test-inputs";

    public void SetLocalIoStimulus(ProjectIoPointReference point, double value)
        => Edit(program =>
        {
            // Removing before adding keeps at most one stimulus per point. For example, setting a
            // point to 1 and then to 3 leaves a single entry of 3.
            program.LocalIoStimuli.RemoveAll(s => s.Point == point);
            program.LocalIoStimuli.Add(new(point, value));
            // Runs after the replacement, so it sees the updated stimulus list.
            RequireLocalStimuli(program);
        });

    public void RemoveLocalIoStimulus(ProjectIoPointReference point)
        => Edit(program => program.LocalIoStimuli.RemoveAll(s => s.Point == point));

    /// <summary>
    /// Writes the serialized template to a temporary file, then swaps it in. If the target already
    /// exists, File.Replace installs the new file and keeps the previous content as
    /// "&lt;target&gt;.bak". Otherwise the temporary file is moved into place.
    /// </summary>
    public void ExportAssembly(string path, string name)
    {
        var content = ModularAssemblyTemplateService.Serialize(ModularAssemblyTemplateService.Create(_draft.Program, name));
        var final = Path.GetFullPath(path);
        // The temporary file gets a unique suffix and sits beside the target, so Replace and Move
        // stay in the same directory.
        var temporary = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, content);
            if (File.Exists(final)) File.Replace(temporary, final, final + ".bak");
            else File.Move(temporary, final);
        }
        finally
        {
            // After a successful replace or move the temporary file is gone, so this deletes it
            // only when writing or swapping failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Parses and instantiates the template under the given instance id and name. A new project
    /// uses it as the whole program; otherwise it is appended to the current program.
    /// </summary>
    public void ImportAssembly(string path, string instanceId, string name, bool newProject)
    {
        var imported = ModularAssemblyTemplateService.Instantiate(
            ModularAssemblyTemplateService.Parse(File.ReadAllText(path)), instanceId, name);
        var draft = new ModularSignalProject
        {
            Program = newProject ? imported : ModularAssemblyTemplateService.Append(_draft.Program, imported)
        };
        CommitEdit(draft);
        // Only a new project gets a fresh identity and loses its project path and saved state, and
        // this happens after the commit.
        if (!newProject) return;
        _identity = ModularSignalPackageService.NewIdentity();
        ProjectPath = ""; _saved = "";
    }
    public static string BundledVtxBehavior()
    {
        // Reads the behavior table embedded in this assembly. A missing resource throws
        // InvalidOperationException instead of returning an empty text.
        using var stream = typeof(ModularSignalWorkspaceService).Assembly.GetManifestResourceStream(
            "TelteRex.Modular.VTX1600_R134a.behavior-table.json")
            ?? throw new InvalidOperationException("Bundled VTX behavior is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
    public void AttachCompressorBehavior(string deviceId, string json, string sourceName)
        => Edit(program =>
        {
            // Single throws when no module holds the device or when more than one does. Because
            // behaviors are keyed by device id, attaching again replaces the earlier behavior.
            var module = program.Modules.Single(module => module.Equipment.Any(device => device.StableId == deviceId));
            module.CompressorBehaviors[deviceId] = ModularCompressorBehaviorService.Import(
                json, sourceName, module.Equipment.Single(device => device.StableId == deviceId));
        });
    public void AttachBundledVtxBehaviors()
        => Edit(program =>
        {
            // The bundled table is read once and imported for every device whose Model is exactly
            // "VTX1600", in every module. Existing behaviors for those devices are replaced.
            var json = BundledVtxBehavior();
            foreach (var module in program.Modules)
            foreach (var device in module.Equipment.Where(device => device.Model == "VTX1600"))
                module.CompressorBehaviors[device.StableId] = ModularCompressorBehaviorService.Import(
                    json, "Bundled VTX1600 R134a", device);
        });
    public void RemoveCompressorBehavior(string deviceId)
        => Edit(program => { foreach (var module in program.Modules) module.CompressorBehaviors.Remove(deviceId); });

    public IReadOnlyList<ModularCompressorSnapshot> CompressorSnapshots(Guid generation) => _runtime.CaptureCompressors(generation);
    public void SubmitCompressorTestInput(Guid generation, string deviceId, ModularCompressorTestInput input)
    {
        // Holding the lock keeps the runtime submission and its evidence event together. The input
        // is tagged with _nextCycle.
        lock (_nativeGate)
        {
            _runtime.SubmitCompressorTestInput(generation, deviceId, input, _nextCycle);
            // The recorder is read once into a local, so the null check and the Event call use the
            // same instance.
            var recorder = _runEvidence;
            recorder?.Event(EvidenceSeconds, "Compressor test input", deviceId, JsonSerializer.Serialize(input, JsonOptions));
        }
    }
    public IReadOnlyList<ModularCompressorPoint> CompressorPoints() => _builder.GetCompressorPoints(_draft.Program);
    public IReadOnlyList<ModularCompressorConnection> CompressorConnections() => _builder.GetCompressorConnections(_draft.Program);
    public void BindIoToCompressor(ProjectIoPointReference source, ProjectCompressorPointReference target)
    {
        // The copy is rebuilt by the builder and then committed. The same pattern is used by the
        // two methods below.
        var draft = Copy(_draft); draft.Program = _builder.BindIoToCompressor(draft.Program, source, target); CommitEdit(draft);
    }
    public void BindCompressorToIo(ProjectCompressorPointReference source, ProjectIoPointReference target)
    {
        var draft = Copy(_draft); draft.Program = _builder.BindCompressorToIo(draft.Program, source, target); CommitEdit(draft);
    }
    public void DisconnectCompressorConnection(string writerId)
    {
        var draft = Copy(_draft);
        draft.Program = _builder.DisconnectCompressorConnection(draft.Program, writerId);
        CommitEdit(draft);
    }
    public void ConfigureParallelPressure(string moduleId, double shutoffPressureKpa,
        double pumpResistance, double commonResistance, IReadOnlyList<double> branchResistances)
        => Edit(program =>
        {
            // Single throws unless the module has exactly one parallel manifold. The resistances
            // must match that manifold's branch count and order.
            var manifold = PlantProgramService.ParallelManifolds(program)
                .Single(item => item.ModuleId == moduleId);
            if (branchResistances.Count != manifold.Branches.Count)
                throw new ArgumentException("Provide one resistance for every branch, in branch order.");
            var node = program.Modules.SelectMany(module => module.Graph.Nodes)
                .Single(node => node.Id == manifold.SplitNodeId);
            // Starts from a copy of the split node's parameters and switches it to the pressure
            // model (PressureModel = 1).
            var values = new Dictionary<string, double>(node.Parameters)
            {
                ["PressureModel"] = 1,
                ["ShutoffPressureKpa"] = shutoffPressureKpa,
                ["PumpCurveResistance"] = pumpResistance,
                ["CommonResistance"] = commonResistance
            };
            // Branch resistances go into keys named by index. For example, [2, 4, 8] becomes
            // Resistance0 = 2, Resistance1 = 4 and Resistance2 = 8.
            for (var index = 0; index < branchResistances.Count; index++)
                values["Resistance" + index] = branchResistances[index];
            // Validation runs on the new dictionary before it is assigned, so a rejected set
            // leaves the node's parameters untouched.
            if (!ModularBranchPressureParameters.Valid(values, manifold.Branches.Count))
                throw new ArgumentException("Use a positive finite pressure limit and branch resistances, with finite nonnegative pump-curve and common-path resistances.");
            node.Parameters = values;
        });
    public void UsePrescribedParallelWeights(string moduleId)
        => Edit(program =>
        {
            var manifold = PlantProgramService.ParallelManifolds(program)
                .Single(item => item.ModuleId == moduleId);
            var node = program.Modules.SelectMany(module => module.Graph.Nodes)
                .Single(node => node.Id == manifold.SplitNodeId);
            // Switches the model off only; the pressure and resistance values stay in the node.
            node.Parameters["PressureModel"] = 0;
        });
    public void ConfigureDeliveredCooling(ProjectDeliveredCoolingBasis? basis)
    {
        // The basis is validated before Edit is called, so an invalid basis throws without
        // starting an edit. A null basis clears the setting.
        if (basis != null) ModularDeliveredCooling.ValidateBasis(basis);
        Edit(program => program.DeliveredCoolingBasis = basis == null ? null : Copy(basis));
    }
    public void MarkRunPhase(Guid generation, string name, string detail)
    {
        lock (_nativeGate)
        {
            // Phases can be marked only for the current run generation while a recorder exists.
            // The name is trimmed; the detail is recorded unchanged.
            if (ActiveGeneration != generation || _runEvidence == null)
                throw new InvalidOperationException("Select the active run.");
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A phase name is required.");
            _runEvidence.Event(EvidenceSeconds, "Test phase", name.Trim(), detail);
        }
    }
    public IReadOnlyList<ModularCoolingTowerDefinition> CoolingTowerDefinitions()
        => CoolingTowers(_draft.Program);
    /// <summary>
    /// Scans every module for WaterCoolingTower blocks. A missing parameter reads as 0 through
    /// GetValueOrDefault. The label combines the display name and instance id, for example "Plant
    /// [cooling-tower-2]".
    /// </summary>
    public static IReadOnlyList<ModularCoolingTowerDefinition> CoolingTowers(ProjectPlantProgramDefinition program)
        => program.Modules.SelectMany(module => module.Graph.Nodes
            .Where(node => node.Kind == VisualGraphNodeKind.Block && node.BlockType == "WaterCoolingTower")
            .Select(node => new ModularCoolingTowerDefinition(module.InstanceId, node.Id,
                module.DisplayName + " [" + module.InstanceId + "]",
                node.Parameters.GetValueOrDefault("ConductanceKwPerK"),
                node.Parameters.GetValueOrDefault("MaximumRejectionKw"),
                node.Parameters.GetValueOrDefault("ApproachK")))).ToArray();
    public static ProjectPlantModuleTemplate CoolingTowerTemplate(double conductance, double maximum, double approach)
    {
        // Parameters are validated first, so invalid values throw before any template is built.
        var parameters = TowerParameters(conductance, maximum, approach);
        var template = new ProjectPlantModuleTemplate
        {
            Id = "builtin:water-cooling-tower", DisplayName = "Cooling tower", ModuleType = "WaterSystem"
        };
        template.Graph.Nodes.Add(new VisualGraphNode
        {
            Id = "tower", Kind = VisualGraphNodeKind.Block, BlockType = "WaterCoolingTower",
            DisplayName = "Tower heat rejection", Parameters = parameters
        });
        // Six inputs (commands and ambient wet bulb) and five outputs are declared on the single
        // tower block.
        Inp("EnteringTemperature", "Temperature"); Inp("Flow", "MassFlow"); Inp("Enabled", "Boolean");
        Inp("FanSpeed", "Ratio"); Inp("Bypass", "Ratio"); Inp("WetBulb", "Temperature");
        Out("EnteringTemperature", "Temperature"); Out("LeavingTemperature", "Temperature");
        Out("MassFlow", "MassFlow"); Out("RejectedHeat", "Power"); Out("TransferredHeat", "Power");
        // ReturnInlet takes the condenser water temperature and flow, and names CooledOutlet as
        // its series outlet. CooledOutlet is an optional output.
        template.WaterPorts.Add(new ProjectModuleWaterPort
        {
            Name = "ReturnInlet", Side = ModuleWaterSide.Condenser, TemperaturePort = "EnteringTemperature",
            MassFlowPort = "Flow", SeriesOutletPort = "CooledOutlet"
        });
        template.WaterPorts.Add(new ProjectModuleWaterPort
        {
            Name = "CooledOutlet", Side = ModuleWaterSide.Condenser, Direction = "Output", IsRequired = false,
            TemperaturePort = "LeavingTemperature", MassFlowPort = "MassFlow"
        });
        return template;

        // These local helpers capture template, so they can be called above their declaration.
        void Inp(string name, string type) => TowerPort(name, type, true, template);
        void Out(string name, string type) => TowerPort(name, type, false, template);
    }
    private static Dictionary<string, double> TowerParameters(double conductance, double maximum, double approach)
    {
        var values = new Dictionary<string, double>
        {
            ["ConductanceKwPerK"] = conductance, ["MaximumRejectionKw"] = maximum, ["ApproachK"] = approach
        };
        if (!ModularCoolingTowerParameters.Valid(values))
            throw new ArgumentException("Specify finite positive conductance and heat limit, and a nonnegative approach.");
        return values;
    }
    public string AddCoolingTower(ModuleWaterPortReference returnSource, double conductance,
        double maximum, double approach, double wetBulb)
    {
        // A non-finite wet bulb is rejected before any copy is made.
        if (!double.IsFinite(wetBulb)) throw new ArgumentException("Specify a finite wet-bulb temperature.");
        var draft = Copy(_draft);
        var program = draft.Program;
        var source = program.Modules.Single(module => module.InstanceId == returnSource.ModuleId)
            .WaterPorts.Single(port => port.Name == returnSource.PortName);
        // The return source must be a condenser output that is not already the source of a water
        // connection or a recirculation's cooled return.
        if (source.Direction != "Output" || source.Side != ModuleWaterSide.Condenser
            || program.WaterConnections.Any(link => link.Source == returnSource)
            || program.WaterRecirculations.Any(loop => loop.CooledReturn == returnSource))
            throw new InvalidOperationException("Select an unconnected condenser outlet. A shared tower receives the last module's return; branch distribution needs an explicit hydraulic model.");
        // Picks the lowest unused number. With cooling-tower-1 and cooling-tower-3 present, the
        // loop stops at 2.
        var number = 1;
        while (program.Modules.Any(module => module.InstanceId == "cooling-tower-" + number)) number++;
        var instance = "cooling-tower-" + number;
        program.Modules.Add(_builder.CreateInstance(CoolingTowerTemplate(conductance, maximum, approach),
            instance, "Cooling tower " + number, null));
        // The connection is named "<instance>/return".
        program = _builder.ConnectWater(program, instance + "/return", returnSource,
            new ModuleWaterPortReference(instance, "ReturnInlet"));
        // Each tower input gets a fixture value: the given wet bulb for WetBulb and 0 for every
        // other input.
        foreach (var input in CoolingTowerInputs)
            SetTowerFixtureCore(program, instance, input, input == "WetBulb" ? wetBulb : 0);
        // Every added tower overwrites the program description with this fixed text.
        program.Description = "Condenser return passes through configured cooling towers. Cooled outlets are exposed boundaries; they do not feed the supply temperature back automatically. Review water storage and command sources separately. Declare thermal recirculation explicitly on Condenser loops; physical channels remain pending.";
        draft.Program = program;
        // All changes are made on the copy and committed only here, after the checks and the
        // connection have succeeded.
        CommitEdit(draft);
        return instance;
    }
    public void ConfigureCoolingTower(string nodeId, double conductance, double maximum, double approach)
        => Edit(program => program.Modules.SelectMany(module => module.Graph.Nodes)
            .Single(node => node.Id == nodeId && node.BlockType == "WaterCoolingTower")
            .Parameters = TowerParameters(conductance, maximum, approach));
    public void SetCoolingTowerTestInput(string nodeId, string input, double value)
    {
        // The input is validated before the tower lookup, so a bad value throws even when the node
        // id is unknown.
        ValidateTowerInput(input, value);
        var tower = CoolingTowerDefinitions().Single(item => item.NodeId == nodeId);
        Edit(program => SetTowerFixtureCore(program, tower.ModuleId, input, value));
    }
    public void BindCoolingTowerInput(string nodeId, string input, ProjectIoPointReference source)
    {
        if (!CoolingTowerInputs.Contains(input)) throw new ArgumentException("Choose a tower control or ambient input.");
        var tower = CoolingTowerDefinitions().Single(item => item.NodeId == nodeId);
        var draft = Copy(_draft);
        // The existing input source is cleared before binding, so the new I/O binding takes its
        // place.
        ClearTowerInput(draft.Program, tower.ModuleId, input);
        draft.Program = _builder.BindInputToIoSource(draft.Program, tower.ModuleId, input, source);
        CommitEdit(draft);
    }
    private static void ValidateTowerInput(string input, double value)
    {
        // && binds tighter than ||, so the 0-or-1 rule applies only to Enabled and the percent
        // rule only to FanSpeed and Bypass. For example, Enabled = 0.5 is rejected.
        if (!CoolingTowerInputs.Contains(input)
            || !double.IsFinite(value)
            || input == "Enabled" && value != 0 && value != 1
            || (input == "FanSpeed" || input == "Bypass") && !ModularCoolingTowerParameters.Percent(value))
            throw new ArgumentException("Enabled is 0 or 1; speed and bypass are 0–100%; wet bulb must be finite.");
    }
}
