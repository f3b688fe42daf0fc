/*
 * Runs one machine's logic test in simulation time. The constructor reads the machine package and
 * can rewrite its System Setup graph for plant-assembly operation. It then registers devices,
 * points and signals, compiles the graph and equipment bindings with hardware register targets
 * cleared, and works out which points are external inputs. Each input has one kind of writer
 * (manual test, plant signal link, external controller session, water feedback or Module Enable
 * authority), tracked in its own set. Callers must Activate before writing inputs or stepping.
 * Each Step publishes the previous compressor sample, runs one clock cycle, then advances the
 * embedded compressor behavior from that cycle's commands.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Dispose releases the protocol enable input, the binding and graph runtimes and the clock. The
/// constructor calls Dispose itself when any setup step inside its try block throws, so a failed
/// construction does not keep those runtimes.
/// </summary>
public sealed class PlantMachineLogicRuntime : IDisposable
{
    /// <summary>
    /// Prefix for the module-scope assembly control signals offered as machine outputs;
    /// SignalOutputs sorts IDs with this prefix ahead of every other output.
    /// </summary>
    public const string ModuleSignalPrefix = "assembly-module/";
    /// <summary>
    /// Virtual points collected while the graph is rewritten for assembly operation. They are
    /// registered under the reserved assembly device only after BuildCatalog, and each point's
    /// local ID and display name are its role string.
    /// </summary>
    private readonly List<SystemPointDefinition> _assemblyPoints = [];
    /// <summary>
    /// Water boundary points keyed by assembly role, for example EvaporatorInlet or
    /// CondenserFlowPercent. Each is claimed as water feedback, so PublishAssemblyWater is the path
    /// that writes them.
    /// </summary>
    private readonly Dictionary<string, SystemPointDefinition> _assemblyWaterPoints = [];
    /// <summary>
    /// Points written each Step from the embedded compressor behavior. They are removed from the
    /// external inputs, so manual, replay and controller writers cannot compete with the engine.
    /// </summary>
    private readonly HashSet<SystemPointId> _assemblyEnginePoints = [];
    /// <summary>
    /// Compressor device ID to its startup-capacity role. An entry exists only when the device's
    /// graph has a CoolingContribution block whose OnlineState is fed from that device's
    /// SystemState point.
    /// </summary>
    private readonly Dictionary<string, string> _startupCapacityRoles = [];
    private readonly List<CompressorAdapter> _compressors = [];
    private readonly SystemPointRegistry _points = new();
    private readonly SystemSignalRegistry _signals = new();
    /// <summary>
    /// Analog full-scale flow per water loop ID. It is filled only for loops with a service plan,
    /// which are also the only loops that get a FlowPercent point.
    /// </summary>
    private readonly Dictionary<string, double> _assemblyFlowFullScales = [];
    /// <summary>
    /// Flow mode per water loop ID, used only to label the writer text of published flow feedback.
    /// </summary>
    private readonly Dictionary<string, AssemblyFlowMode> _assemblyFlowModes = [];
    /// <summary>
    /// Device ID to the module I/O point that now drives the device's Interlock through an inserted
    /// graph output.
    /// </summary>
    private readonly Dictionary<string, string> _assemblyInterlockSources = [];
    /// <summary>
    /// Module-scope control values, replaced wholesale by SetModuleSignals and read first by
    /// ReadSignalOutput and SignalOutputTime.
    /// </summary>
    private readonly Dictionary<string, AssemblyControlValue> _moduleSignals = [];
    /// <summary>
    /// External controller ownership per input. Release stores Guid.Empty instead of removing the
    /// key, so a released point can be claimed again but still counts as controller-owned for
    /// manual writes.
    /// </summary>
    private readonly Dictionary<SystemPointId, Guid> _nativeOwners = [];
    /// <summary>
    /// Readback points of I/O bridge devices that nothing in the machine produces; they are
    /// simulated locally and seeded by SeedIoStimuli.
    /// </summary>
    private readonly HashSet<SystemPointId> _assemblyIoStimuli = [];
    /// <summary>
    /// Inputs owned by a plant signal link; PublishLinkedInput is their only writer, and manual,
    /// native and replay paths refuse them.
    /// </summary>
    private readonly HashSet<SystemPointId> _linkedInputs = [];
    /// <summary>
    /// Points owned by water feedback; PublishWaterFeedback refuses any point not in this set.
    /// </summary>
    private readonly HashSet<SystemPointId> _waterFeedback = [];
    /// <summary>
    /// Water loop roles exposed as machine outputs. The set is filled by
    /// ConfigureWaterSignalCatalog at the end of construction, after the compressor command outputs
    /// have been checked.
    /// </summary>
    private readonly List<MachineSignalOutput> _waterSignalOutputs = [];
    private readonly Dictionary<string, AssemblyControlValue> _waterControlSignals = [];
    /// <summary>
    /// Set by ConfigureAssemblyOperation before the catalog, compressors and feedback are prepared,
    /// all of which read it.
    /// </summary>
    private bool _assemblyOperation;
    private readonly SystemIntegrationRuntimeService _clock;
    private readonly ReusableIntegrationRuntimeService _graph;
    private readonly EquipmentBindingRuntimeService _bindings;
    private readonly CompiledEquipmentBindingPlan _bindingPlan;
    /// <summary>
    /// External boundary points that a writer outside the graph must publish: graph point inputs
    /// and ToSystem binding points, minus everything the graph or FromSystem bindings produce.
    /// Compressor, feedback, controller-output and water setup add or remove entries afterwards.
    /// </summary>
    private readonly Dictionary<SystemPointId, SystemPointDefinition> _inputs;
    /// <summary>
    /// Set by Activate and cleared by Dispose; every write path and Step check it first.
    /// </summary>
    private bool _active;

    /// <summary>
    /// The public constructor never enables assembly operation, so the package graph is used
    /// exactly as authored.
    /// </summary>
    public PlantMachineLogicRuntime(PlantMachineSnapshot machine)
        : this(machine, assemblyOperation: false)
    {
    }

    /// <summary>
    /// Assembly operation rewrites the graph and builds the compressor execution list from the
    /// plant topology. Without it, the snapshot's own CompressorExecution list is used. The water
    /// plan only matters in assembly operation.
    /// </summary>
    internal PlantMachineLogicRuntime(PlantMachineSnapshot machine, bool assemblyOperation,
        PlantAssemblyWaterPlan? waterPlan = null, bool useStartupCapacityFeedback = true)
    {
        InstanceId = machine.InstanceId;
        Name = machine.Name;
        var package = PlantCompositionService.ReadMachine(machine.ProjectJson);
        // Only these three reusable project templates are accepted. Any other project ID rejects
        // the machine before anything is registered.
        if (package.Integration.ProjectId is not "complete-chiller-plant" and not "pump-interlock"
            and not "aggregate-alarm")
        {
            throw new InvalidDataException(Name + ": local machine logic tests require a reusable System Setup graph.");
        }

        // The cycle is bounded to 10 to 10000 milliseconds inclusive, so 5 ms or 20000 ms throws.
        // A package that does not use simulation time is refused whatever its cycle.
        if (!package.TimingPolicy.UsesSimulationTime ||
            package.TimingPolicy.CycleMilliseconds is < 10 or > 10000)
        {
            throw new InvalidDataException(Name + ": use simulation time with a cycle between 10 and 10000 milliseconds.");
        }

        if (assemblyOperation)
        {
            // Graph rewriting must run before BuildCatalog, because BuildCatalog reads
            // _assemblyInterlockSources to make rewired Interlock points writable. The returned
            // snapshot replaces the machine, so its generated execution list drives
            // PrepareCompressors.
            machine = ConfigureAssemblyOperation(machine, package, waterPlan, useStartupCapacityFeedback);
        }
        BuildCatalog(package);
        if (assemblyOperation)
        {
            // The virtual assembly points exist only after the rewriting has queued them, and they
            // must be registered before the graph is compiled against the point registry.
            RegisterAssemblyPoints();
        }
        BuildSignals(package.SystemModel);
        _clock = new SystemIntegrationRuntimeService(
            TimeSpan.FromMilliseconds(package.TimingPolicy.CycleMilliseconds),
            externalWriteCapacity: 4096);
        _graph = new ReusableIntegrationRuntimeService(_points, _clock, _signals);
        _bindings = new EquipmentBindingRuntimeService(_clock, _points, _signals, trackPreparationChanges: false);
        try
        {
            // Machine logic tests execute graph and equipment-point behavior directly.
            // A machine may contain multiple devices, so give each registered device a
            // disjoint local register window before clock validation requires an
            // endpoint for the device's point contract.
            foreach (var device in _points.CreateSnapshot().Devices)
            {
                // A device's register window is the highest Modbus address among its bound points
                // minus 40000, so a highest binding of 40012 gives 12. Unbound points count as 0,
                // and DefaultIfEmpty makes a device with no points yield 0.
                var requiredRegisters = _points.CreateSnapshot().Points
                    .Where(point => point.Definition.DeviceId == device.Id)
                    .Select(point => _points.TryGetModbusBinding(point.Definition.Id, out var binding)
                        ? binding.RegisterAddress - 40000
                        : 0).DefaultIfEmpty().Max();
                // A device whose points have no register binding above that base is not registered
                // with the clock at all.
                if (requiredRegisters > 0)
                {
                    _clock.RegisterDevice(device.Id, requiredRegisters);
                }
            }

            var graphCompilation = new ReusableIntegrationGraphCompiler(
                _points, new ReusableBlockLibrary(), new ReusableFormulaCompiler(), _clock, _signals
            ).Compile(package.Integration.Graph);
            // A failed compilation throws with every diagnostic message joined by newlines; a plan
            // reported as successful but null is treated as failure too.
            if (!graphCompilation.Succeeded || graphCompilation.Plan is null)
            {
                throw new InvalidDataException(string.Join("\n",
                    graphCompilation.Diagnostics.Select(d => d.Message)));
            }

            // A graph that reads raw registers is rejected outright; inputs can only be written
            // through the named point paths of this runtime.
            if (graphCompilation.Plan.RawInputs.Count > 0)
            {
                throw new InvalidDataException("Raw register inputs are not supported by this engineering-input test. Use named equipment points in System Setup.");
            }
            // Every point input keeps its definition but loses register target, encoding and bit
            // index, so the local plan carries no hardware register mapping for its inputs.
            Plan = graphCompilation.Plan with
            {
                PointInputs = graphCompilation.Plan.PointInputs.Select(p => p with
                {
                    RegisterTarget = null,
                    RegisterEncoding = null,
                    BitIndex = null
                }).ToArray()
            };
            // Package bindings map one-to-one into binding definitions, with scale and offset
            // carried as the signal transform and priority and enabled flag kept as authored.
            var bindings = new EquipmentBindingCompiler(_signals, _points).Compile(
                package.EquipmentBindings.Select(b => new EquipmentBindingDefinition(
                    b.Id, new SystemSignalId(b.SignalId), new SystemPointId(b.EquipmentPointId),
                    b.Direction, new EquipmentSignalTransform(b.Scale, b.Offset), b.Priority, b.Enabled,
                    b.Description)));
            if (!bindings.Succeeded || bindings.Plan is null)
            {
                throw new InvalidDataException(string.Join("\n",
                    bindings.Diagnostics.Select(d => d.Message)));
            }
            // Local runs drive simulated equipment points directly. Their hardware
            // register maps are part of System Integration, not independently required
            // engineering state for a machine-logic test.
            _bindingPlan = bindings.Plan with
            {
                ToSystem = bindings.Plan.ToSystem.Select(b => b with
                {
                    RegisterTarget = null,
                    RegisterEncoding = null,
                    BitIndex = null
                }).ToArray()
            };

            // Graph point inputs and ToSystem binding points are merged by point ID; when both
            // name the same point, the graph's definition is kept because it comes first.
            _inputs = Plan.PointInputs.Select(p => p.Definition)
                .Concat(_bindingPlan.ToSystem.Select(b => b.EquipmentPoint))
                .GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
            // Points written by graph outputs or FromSystem bindings; later setup uses this set to
            // reject competing writers.
            var produced = Plan.Outputs.Select(o => o.PointId)
                .Concat(_bindingPlan.FromSystem.Select(b => b.EquipmentPoint.Id))
                .ToHashSet();
            // A point the graph or a FromSystem binding writes is never an external input, even
            // when the graph also reads it.
            foreach (var id in produced) _inputs.Remove(id);
            // PrepareCompressors needs the trimmed inputs and the produced set, and it must run
            // before assembly feedback, which reads the created adapters.
            PrepareCompressors(machine, package, produced);
            if (assemblyOperation)
            {
                PrepareAssemblyFeedback(produced);
            }
            // Seeding runs after every input adjustment, so saved values are published only for
            // points that are still external inputs.
            SeedInputs(package);
            if (assemblyOperation)
            {
                // Assembly controls are published after the saved inputs, so for a shared point
                // they are the later write.
                SeedAssemblyControls(package);
            }
            if (assemblyOperation)
            {
                ConfigureWaterSignalCatalog(package, waterPlan);
            }

        }
        catch
        {
            // Dispose here releases the binding, graph and clock runtimes created above before the
            // original exception is rethrown unchanged.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds a virtual point ID: role EvaporatorInlet gives
    /// assembly-runtime/points/EvaporatorInlet, under the assembly device.
    /// </summary>
    internal static string AssemblyPoint(string role)
        => "assembly-runtime/points/" + role;
    /// <summary>
    /// Reserved ID used for the virtual connection and device; a package device with this stable ID
    /// is rejected in assembly operation.
    /// </summary>
    private const string AssemblyDevice = "assembly-runtime";

    /// <summary>
    /// Mutates the package graph in place and returns a snapshot that carries only the instance ID,
    /// the name and the generated compressor execution list. Every topology compressor gets five
    /// command sources. Each water loop is rewired so its temperature boundaries and flow proof are
    /// driven by virtual assembly points.
    /// </summary>
    private PlantMachineSnapshot ConfigureAssemblyOperation(
        PlantMachineSnapshot machine, SystemIntegrationProjectPackage package,
        PlantAssemblyWaterPlan? waterPlan, bool useStartupCapacityFeedback)
    {
        if (package.Integration.ProjectId != "complete-chiller-plant")
        {
            throw new InvalidDataException("Local plant operation requires a complete System Setup chiller.");
        }
        if (package.Devices.Any(d => d.StableId == AssemblyDevice))
        {
            throw new InvalidDataException("The machine uses the reserved assembly runtime identity.");
        }
        _assemblyOperation = true;
        var execution = new List<PlantCompressorExecution>();
        foreach (var compressor in package.PlantTopology.Compressors)
        {
            // Single throws unless exactly one package device matches the topology compressor's
            // stable device ID.
            var device = package.Devices.Single(d => d.StableId == compressor.StableDeviceId);
            if (useStartupCapacityFeedback)
            {
                ConnectStartupCapacity(package.Integration.Graph, device.StableId);
            }
            ModularCompressorBehaviorService.Family(device);
            // The asset must match both the compressor number and the topology's behavior mode,
            // compared by the mode's string name; zero or several matches throw.
            var embeddedAssets = (package.EquipmentEnvironment.BehaviorAssets ?? [])
                .Where(a => a.CompressorNumber == compressor.Number &&
                    a.SourceMode.ToString() == compressor.BehaviorMode).ToArray();
            if (embeddedAssets.Length != 1)
            {
                throw new InvalidDataException(Name + $": compressor {compressor.Number} needs exactly one embedded selected behavior asset.");
            }
            var commands = new Dictionary<string, PlantCompressorCommandSource>();
            // True when the graph already writes this device's Interlock point, or when a module
            // I/O interlock was wired into it here.
            var interlockOutput = ConfigureAssemblyInterlock(package, device.StableId);
            foreach (var (role, unit) in CompressorCommandUnits)
            {
                // Demand and Interlock use the device's own points. Every other role gets a
                // virtual point named device-role, so device C1 with role PowerAvailable gives
                // assembly-runtime/points/C1-PowerAvailable.
                var point = role switch
                {
                    nameof(ModularCompressorTestInput.DemandPercent) => device.StableId + "/points/Demand",
                    nameof(ModularCompressorTestInput.InterlockClosed) => device.StableId + "/points/Interlock",
                    _ => AssemblyPoint(device.StableId + "-" + role)
                };
                if (point.StartsWith("assembly-runtime/", StringComparison.Ordinal))
                {
                    AddAssemblyPoint(device.StableId + "-" + role, unit);
                }
                // With a graph-written interlock, InterlockClosed is an Output source and is read
                // from the graph snapshot under the Interlock point ID instead of from the point
                // registry.
                commands.Add(role, new PlantCompressorCommandSource
                {
                    Kind = role == nameof(ModularCompressorTestInput.InterlockClosed) && interlockOutput ? "Output" : "Input",
                    Id = point
                });
            }
            // The asset is recorded by compressor number, source mode and table hash;
            // PrepareCompressors matches the embedded asset again by these three keys.
            execution.Add(new PlantCompressorExecution
            {
                DeviceId = device.StableId,
                AssetCompressorNumber = compressor.Number,
                AssetSourceMode = embeddedAssets[0].SourceMode,
                AssetSha256 = embeddedAssets[0].TableSha256,
                Commands = commands
            });
        }
        var graph = package.Integration.Graph;
        // When the topology fixes a standalone condenser supply temperature, every node of the
        // standalone-condenser-supply module is removed, together with any link that touches one
        // of them.
        if (package.PlantTopology.StandaloneCondenserSupplyCelsius != null)
        {
            var standalone = graph.Nodes.Where(n => n.ModuleId == "standalone-condenser-supply")
                .Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
            graph.Links.RemoveAll(l => standalone.Contains(l.SourceNodeId) || standalone.Contains(l.TargetNodeId));
            graph.Nodes.RemoveAll(n => standalone.Contains(n.Id));
        }
        foreach (var water in package.PlantTopology.WaterSystems)
        {
            // Only a water-cooled condenser has a condenser water loop.
            if (water.Id == "Condenser" &&
                package.PlantTopology.CondenserType != PlantCondenserType.WaterCooled)
            {
                continue;
            }
            // A service plan takes precedence over hydraulics. With neither, no flow proof is
            // added for the loop, but its temperature boundaries are still rewired.
            var loop = water.Id == "Condenser" ? waterPlan?.Condenser : waterPlan?.Evaporator;
            if (loop?.Service is not null)
            {
                AddAssemblyServiceFlowProof(graph, water, loop.Service.FlowMode);
            }
            else if (loop?.Hydraulics is { } hydraulic)
            {
                AddAssemblyFlowProof(graph, water.Id, hydraulic.MinimumProofFlowKgPerSecond);
            }
            // Each loop is processed twice: the entering pass handles the Inlet role and entering
            // point, the leaving pass the Outlet role and leaving point.
            foreach (var entering in new[] { true, false })
            {
                var assemblyRole = water.Id + (entering ? "Inlet" : "Outlet");
                AddAssemblyPoint(assemblyRole, EngineeringUnits.DegreesCelsius);
                var assemblySource = "assembly-source-" + assemblyRole;
                var physicalId = entering ? water.EnteringTemperaturePointId : water.LeavingTemperaturePointId;
                if (string.IsNullOrWhiteSpace(physicalId))
                {
                    throw new InvalidDataException(Name + ": configure the " + water.Id + " temperature points in System Setup.");
                }
                // A water temperature point must not also have an enabled FromSystem binding,
                // because the assembly source becomes its writer through the graph outputs rewired
                // below.
                if (package.EquipmentBindings.Any(b => b.Enabled &&
                        b.EquipmentPointId == physicalId &&
                        b.Direction == EquipmentBindingDirection.FromSystem))
                {
                    throw new InvalidDataException(Name + ": water temperature " + physicalId + " has an additional equipment-binding writer.");
                }
                // Graph nodes that read the physical sensor are pointed at the virtual assembly
                // point, so the graph consumes the assembly's water temperature instead of the
                // sensor.
                foreach (var link in graph.Nodes.Where(n => n.Kind == VisualGraphNodeKind.SystemPoint && n.SystemPointId == physicalId))
                    link.SystemPointId = AssemblyPoint(assemblyRole);
                graph.Nodes.Add(new()
                {
                    Id = assemblySource,
                    Kind = VisualGraphNodeKind.SystemPoint,
                    DisplayName = "Assembly " + assemblyRole,
                    SystemPointId = AssemblyPoint(assemblyRole)
                });
                // Output nodes that write this boundary: the physical sensor, the loop's system
                // water temperature point, or, on the evaporator leaving side, any circuit's
                // evaporator leaving-water point.
                var links = graph.Nodes.Where(n => n.Kind == VisualGraphNodeKind.Output &&
                    (n.SystemPointId == physicalId ||
                        n.SystemPointId == "system/water-systems/" + water.Id.ToLowerInvariant() +
                        (entering ? "/entering-water-temperature" : "/leaving-water-temperature") ||
                        (!entering && water.Id == "Evaporator" &&
                            n.SystemPointId is { } circuitPoint &&
                            circuitPoint.StartsWith("system/circuits/", StringComparison.Ordinal) &&
                            circuitPoint.EndsWith("/evaporator/leaving-water-temperature", StringComparison.Ordinal))))
                    .ToList();
                if (!links.Any(n => n.SystemPointId == physicalId))
                {
                    // Project templates identify water boundaries by authored location and
                    // exact sensor purpose. Add an execution boundary even when a template
                    // currently names an intermediate loop or calibration point.
                    var authoredOutput = new VisualGraphNode
                    {
                        Id = "assembly-output-" + assemblyRole,
                        Kind = VisualGraphNodeKind.Output,
                        DisplayName = "Assembly " + assemblyRole,
                        SystemPointId = physicalId
                    };
                    graph.Nodes.Add(authoredOutput);
                    links.Add(authoredOutput);
                }
                // Each collected output loses all its incoming links and is fed from the assembly
                // source instead. Link IDs are derived from the output node ID, so each output
                // gets one assembly link.
                foreach (var output in links)
                {
                    graph.Links.RemoveAll(l => l.TargetNodeId == output.Id);
                    graph.Links.Add(new()
                    {
                        Id = "assembly-link-" + output.Id,
                        SourceNodeId = assemblySource,
                        SourcePort = "Value",
                        TargetNodeId = output.Id,
                        TargetPort = "Value"
                    });
                }
            }
        }
        return new PlantMachineSnapshot
        {
            InstanceId = machine.InstanceId,
            Name = machine.Name,
            CompressorExecution = execution
        };
    }

    /// <summary>
    /// Queues a read-write virtual point under the assembly device. The Boolean unit selects a
    /// Boolean data type, and every other unit a floating-point one.
    /// </summary>
    private void AddAssemblyPoint(string role, EngineeringUnitDefinition unit)
        => _assemblyPoints.Add(new(
            new(AssemblyPoint(role)), new(AssemblyDevice),
            role, role, SystemPointCategory.Other,
            unit == EngineeringUnits.Boolean ? SystemPointDataType.Boolean : SystemPointDataType.FloatingPoint,
            unit, SystemPointAccess.ReadWrite));

    /// <summary>
    /// Registers a virtual connection and device under the reserved ID, with unit ID 0 and no
    /// equipment profile, and then the queued virtual points; it runs after BuildCatalog.
    /// </summary>
    private void RegisterAssemblyPoints()
    {
        _points.RegisterConnection(new SystemConnectionDefinition(
            new SystemConnectionId(AssemblyDevice), "Local assembly", "Virtual"));
        _points.RegisterDevice(new SystemDeviceDefinition(
            new SystemDeviceId(AssemblyDevice), new SystemConnectionId(AssemblyDevice),
            "Local assembly controls", "Virtual", "Assembly", (byte)0, null));
        _points.RegisterPoints(_assemblyPoints);
    }

    /// <summary>
    /// Scales compressor demand by a startup fraction. For every CoolingContribution block whose
    /// OnlineState is fed from this device's SystemState point, the existing Demand link is moved
    /// into a new Product block's A input. The block's B input comes from a virtual fraction point,
    /// and the product feeds Demand. When there is no such block, nothing is added and no role is
    /// recorded.
    /// </summary>
    private void ConnectStartupCapacity(VisualIntegrationGraphDocument graph, string deviceId)
    {
        var stateSources = graph.Nodes.Where(n =>
            n.Kind == VisualGraphNodeKind.SystemPoint && n.SystemPointId == deviceId + "/points/SystemState")
            .Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        var targets = graph.Links.Where(l => l.TargetPort == "OnlineState" &&
                stateSources.Contains(l.SourceNodeId))
            .Select(l => l.TargetNodeId).ToHashSet(StringComparer.Ordinal);
        var contributions = graph.Nodes.Where(n => targets.Contains(n.Id) &&
                n.BlockType == "CoolingContribution").ToArray();
        if (contributions.Length == 0)
        {
            return;
        }
        var role = deviceId + "-StartupCapacityFraction";
        var source = "assembly-source-" + role;
        AddAssemblyPoint(role, EngineeringUnits.Ratio);
        _startupCapacityRoles.Add(deviceId, role);
        graph.Nodes.Add(new()
        {
            Id = source,
            Kind = VisualGraphNodeKind.SystemPoint,
            DisplayName = role,
            SystemPointId = AssemblyPoint(role)
        });
        foreach (var node in contributions)
        {
            // Single throws unless the contribution block has exactly one Demand link.
            var demand = graph.Links.Single(l => l.TargetNodeId == node.Id && l.TargetPort == "Demand");
            var product = "assembly-startup-" + node.Id;
            graph.Nodes.Add(new()
            {
                Id = product,
                Kind = VisualGraphNodeKind.Block,
                BlockType = "Product",
                DisplayName = "Available compressor demand",
                UnitId = EngineeringUnits.Percent.Id
            });
            // The existing link keeps its source and ID; only its target changes, so the authored
            // demand now reaches the block through the product.
            demand.TargetNodeId = product;
            demand.TargetPort = "A";
            graph.Links.Add(new()
            {
                Id = product + "-fraction",
                SourceNodeId = source,
                SourcePort = "Value",
                TargetNodeId = product,
                TargetPort = "B"
            });
            graph.Links.Add(new()
            {
                Id = product + "-demand",
                SourceNodeId = product,
                SourcePort = "Value",
                TargetNodeId = node.Id,
                TargetPort = "Demand"
            });
        }
    }

    /// <summary>
    /// Decides which compressor points the embedded behavior writes in assembly operation. It then
    /// opens unproduced controller outputs and I/O readback as inputs, and claims the virtual water
    /// points as water feedback.
    /// </summary>
    private void PrepareAssemblyFeedback(HashSet<SystemPointId> produced)
    {
        // Startup capacity fractions are written by the embedded compressor feedback.
        foreach (var role in _startupCapacityRoles.Values)
        {
            var id = new SystemPointId(AssemblyPoint(role));
            _assemblyEnginePoints.Add(id);
            _inputs.Remove(id);
        }
        foreach (var adapter in _compressors)
        {
            var catalog = ModularCompressorBehaviorService.Catalog(
                adapter.Runtime.Tables.Metadata.CompressorType);
            // TT compressors also publish these transient roles, whether or not the graph reads
            // them; other compressor types add none.
            var transientRoles = adapter.Runtime.Tables.Metadata.CompressorType == "TT"
                ? new[]
                {
                    "DemandFeedback", "Stepper2", "ChokeSpeed", "SurgeSpeed",
                    "SuctionSatTemperature", "DischargeSatTemperature", "SuctionSuperheat",
                    "DischargeSuperheat"
                }
                : Array.Empty<string>();
            // Candidate roles are every catalog definition with a chart variable, plus SystemState
            // and PressureRatio, plus the TT transient roles, with duplicates removed.
            foreach (var role in catalog.GetAllDefinitions()
                .Where(d => d.ChartVariableName is not null)
                .Select(d => d.RuntimeId)
                .Concat(["SystemState", "PressureRatio"]).Concat(transientRoles).Distinct())
            {
                var id = SystemPointId.Create(new(adapter.Runtime.DeviceId), role);
                // A candidate becomes engine feedback if it is currently an external input, a TT
                // transient role, or one of SystemState, SpeedFromDemand and ActualPower. Such a
                // point that the graph or a binding also produces throws instead.
                if (_inputs.ContainsKey(id) ||
                    transientRoles.Contains(role) ||
                    role is "SystemState" or "SpeedFromDemand" or "ActualPower")
                {
                    if (produced.Contains(id))
                    {
                        throw new InvalidDataException($"{Name}: {id} conflicts with compressor behavior feedback.");
                    }
                    _assemblyEnginePoints.Add(id);
                    _inputs.Remove(id);
                }
            }
        }
        // Runs after engine points are known, so engine feedback is never reopened as a
        // controller-output input.
        PrepareAssemblyNativeInputs(produced);
        // Claims every virtual point whose local ID ends with Inlet, Outlet, Flow or FlowPercent.
        // RequireWaterInput with feedback true removes each one from the inputs, so only
        // PublishAssemblyWater writes it.
        foreach (var point in _assemblyPoints.Where(p => p.LocalPointId.EndsWith("Inlet", StringComparison.Ordinal) ||
            p.LocalPointId.EndsWith("Outlet", StringComparison.Ordinal) ||
            p.LocalPointId.EndsWith("Flow", StringComparison.Ordinal) ||
            p.LocalPointId.EndsWith("FlowPercent", StringComparison.Ordinal)))
        {
            _assemblyWaterPoints.Add(point.LocalPointId, RequireWaterInput(point.Id.Value, true));
        }
    }

    private void SeedAssemblyControls(SystemIntegrationProjectPackage package)
    {
        SeedIoStimuli(package);
        // Every non-assembly controller output still counted as an input starts at 0 as
        // configuration: DigitalOutput and AnalogOutput points by prefix, and StagingTarget
        // exactly.
        foreach (var native in _inputs.Values.Where(p => p.DeviceId.Value != AssemblyDevice &&
            (p.LocalPointId.StartsWith("DigitalOutput") || p.LocalPointId.StartsWith("AnalogOutput") ||
             p.LocalPointId == "StagingTarget")))
        {
            PublishInput(native.Id, 0, SystemPointValueSource.Configuration,
                "Local controller command initialized off", DateTime.UnixEpoch);
        }
        foreach (var adapter in _compressors)
        {
            // The configured voltage of the matching environment compressor is used when set.
            // Otherwise the engine's idle MainVoltage default is used, or 0 if that key is absent,
            // which then throws below.
            var voltage = package.EquipmentEnvironment.Compressors.Single(
                    c => c.CompressorNumber == adapter.Configuration.AssetCompressorNumber)
                .ConfiguredVoltage ??
                adapter.Runtime.Engine.GetIdleDefaults(0).GetValueOrDefault("MainVoltage");
            if (voltage <= 0 || !double.IsFinite(voltage))
            {
                throw new InvalidDataException("The embedded compressor has no valid supply voltage.");
            }
            foreach (var (role, _) in CompressorCommandUnits)
            {
                var source = adapter.Configuration.Commands[role];
                // Output-kind commands come from the graph each cycle, so only Input-kind sources
                // are seeded here.
                if (source.Kind != "Input")
                {
                    continue;
                }
                // PowerAvailable starts at 1, SupplyVoltage at the resolved voltage, and Demand,
                // InterlockClosed and FaultActive at 0.
                var value = role switch
                {
                    "PowerAvailable" => 1,
                    nameof(ModularCompressorTestInput.SupplyVoltage) => voltage,
                    _ => 0
                };
                PublishInput(new(source.Id), value, SystemPointValueSource.Configuration,
                    "Local plant command initialized", DateTime.UnixEpoch);
            }
        }
    }

    /// <summary>
    /// Publishes engine-derived points from each compressor's latest frame, plus the startup
    /// fractions on the assembly device; outside assembly operation it does nothing.
    /// </summary>
    private void PublishAssemblyCompressorFeedback()
    {
        if (!_assemblyOperation)
        {
            return;
        }
        var startupCapacities = new Dictionary<string, SystemPointValueObservation>();
        foreach (var adapter in _compressors)
        {
            var runtime = adapter.Runtime;
            var values = runtime.Frame?.Values;
            if (_startupCapacityRoles.TryGetValue(runtime.DeviceId, out var role))
            {
                // While STARTING with positive power, the fraction is actual speed over minimum
                // running speed, clamped to 0 to 1, so 1500 rpm against a 3000 rpm minimum gives
                // 0.5. STARTING without power gives 0, RUNNING gives 1, and any other or missing
                // state gives 0.
                var fraction = runtime.Frame?.State is CompressorState.STARTING
                    ? values!["ActualPowerKW"] > 0
                        ? Math.Clamp(values["ActualSpeedRPM"] /
                            runtime.Tables.Configuration.MinimumRunningRPM, 0, 1)
                        : 0
                    : runtime.Frame?.State is CompressorState.RUNNING ? 1 : 0;
                // The fraction is published with the runtime's quality, and its value is withheld
                // unless that quality is Good.
                startupCapacities[role] = new(
                    runtime.Quality == SystemPointQuality.Good ? fraction : null, runtime.Quality,
                    SystemPointValueSource.Derived, "Embedded compressor startup capacity",
                    runtime.SampleTime ?? DateTime.UnixEpoch);
            }
            var catalog = ModularCompressorBehaviorService.Catalog(
                runtime.Tables.Metadata.CompressorType);
            var observations = new Dictionary<string, SystemPointValueObservation>();
            // Only engine points under this device's /points/ prefix are published here.
            foreach (var id in _assemblyEnginePoints.Where(id =>
                id.Value.StartsWith(runtime.DeviceId + "/points/", StringComparison.Ordinal)))
            {
                // Removes the device ID and the eight-character /points/ separator, leaving the
                // role name that the filter above matched.
                var name = id.Value[(runtime.DeviceId.Length + 8)..];
                double? value = null;
                if (name == "SystemState" &&
                    runtime.Frame?.State is { } compressorState)
                {
                    // STARTING and RUNNING publish 6, FAULT and POWER_INTERRUPTING publish 8, and
                    // every other state publishes 0.
                    value = compressorState is CompressorState.STARTING or CompressorState.RUNNING ? 6
                        : compressorState is CompressorState.FAULT or CompressorState.POWER_INTERRUPTING ? 8
                        : 0;
                }
                else if (name == "PressureRatio" && values is not null &&
                    values.TryGetValue("SuctionPressure", out var suction) &&
                    values.TryGetValue("DischargePressure", out var discharge) &&
                    suction > -14.6959)
                {
                    // The same constant is added to both pressures before dividing, and the guard
                    // keeps the shifted suction positive. Suction 35.3041 and discharge 135.3041
                    // shift to 50 and 150, giving a ratio of 3.
                    value = (discharge + 14.6959) / (suction + 14.6959);
                }
                else if (values is not null &&
                    values.TryGetValue(catalog.GetDefinition(name).ChartVariableName ?? name, out var variable))
                {
                    value = variable;
                }
                // A missing or non-finite value becomes Uncertain with no value, and a Good
                // SystemState is published as an integer.
                var quality = value is not null && double.IsFinite(value.Value)
                    ? runtime.Quality : SystemPointQuality.Uncertain;
                observations[name] = new(
                    quality == SystemPointQuality.Good
                        ? name == "SystemState" ? (int)value!.Value : value
                        : null, quality, SystemPointValueSource.Derived,
                    "Embedded behavior: " + runtime.Hash, runtime.SampleTime ?? DateTime.UnixEpoch);
            }
            _points.PublishDeviceObservations(new(runtime.DeviceId), observations);
        }
        if (startupCapacities.Count > 0)
        {
            _points.PublishDeviceObservations(new(AssemblyDevice), startupCapacities);
        }
    }

    /// <summary>
    /// True only for an external input that no plant link, controller session or Module Enable
    /// authority owns. A released controller point still has its Guid.Empty entry, so it stays
    /// excluded.
    /// </summary>
    internal bool CanSetAssemblyInput(SystemPointId id)
        => _inputs.ContainsKey(id) && !_linkedInputs.Contains(id) && !_nativeOwners.ContainsKey(id) &&
            !IsOwnedModuleEnable(id) && !IsExternalModuleEnable(id);

    /// <summary>
    /// Flow and flow percent are published only when the loop has those points. Inlet and outlet
    /// lookups use the indexer, so a loop without them throws.
    /// </summary>
    internal void PublishAssemblyWater(string loop, double? inlet, double? outlet,
        SystemPointQuality quality, DateTime time, double flow, SystemPointQuality flowQuality)
    {
        // Loops with a service plan label flow with their flow mode; other loops are labeled as
        // pressure flow.
        var source = _assemblyFlowModes.TryGetValue(loop, out var flowMode)
            ? "Assembly " + flowMode + " flow: " + loop
            : "Assembly pressure flow: " + loop;
        if (_assemblyWaterPoints.TryGetValue(loop + "Flow", out var flowPoint))
        {
            PublishWaterFeedback(flowPoint, flow, flowQuality, time, source);
        }
        if (_assemblyWaterPoints.TryGetValue(loop + "FlowPercent", out var flowPercent))
        {
            // Percent is flow over the loop's full scale, clamped to 0 to 100, so 12 kg/s against
            // 40 kg/s gives 30; any flow at or above full scale gives 100.
            PublishWaterFeedback(flowPercent,
                Math.Clamp(flow / _assemblyFlowFullScales[loop] * 100, 0, 100),
                flowQuality, time, source);
        }
        PublishWaterFeedback(_assemblyWaterPoints[loop + "Inlet"], inlet,
            quality, time, "Assembly water balance: " + loop);
        PublishWaterFeedback(_assemblyWaterPoints[loop + "Outlet"], outlet,
            quality, time, "Assembly water balance: " + loop);
    }

    /// <summary>
    /// Builds one behavior runtime per compressor execution entry. The first pass validates assets
    /// and the exclusive speed and power feedback points; the second validates every command source
    /// against its expected unit.
    /// </summary>
    private void PrepareCompressors(PlantMachineSnapshot machine,
        SystemIntegrationProjectPackage package, HashSet<SystemPointId> produced)
    {
        if (machine.CompressorExecution is null)
        {
            throw new InvalidDataException("Compressor execution must be a list, optionally empty.");
        }
        var points = _points.CreateSnapshot().Points
            .ToDictionary(p => p.Definition.Id, p => p.Definition);
        var claimed = new HashSet<SystemPointId>();
        foreach (var item in machine.CompressorExecution)
        {
            // Commands must carry exactly the five roles of CompressorCommandUnits. The age limit
            // may be null but not zero, negative, infinite or NaN.
            if (item is null || string.IsNullOrWhiteSpace(item.DeviceId) ||
                item.Commands is null ||
                item.Commands.Count != CompressorCommandUnits.Count ||
                item.Commands.Keys.Any(k => !CompressorCommandUnits.ContainsKey(k)) ||
                item.MaximumCommandAgeSeconds is <= 0 or double.PositiveInfinity or double.NaN)
            {
                // Null is the explicit latched-software-command policy. Any finite
                // value must be a positive age; there is no implicit default.
                throw new InvalidDataException("Each compressor requires five explicit command sources and a positive maximum age, or null for latched software commands.");
            }
            var device = package.Devices.SingleOrDefault(d => d.StableId == item.DeviceId) ??
                throw new InvalidDataException("Compressor device is outside this machine.");
            // The asset must match compressor number, source mode and table hash exactly once, and
            // it must carry table JSON.
            var assets = (package.EquipmentEnvironment.BehaviorAssets ?? [])
                .Where(a => a.CompressorNumber == item.AssetCompressorNumber &&
                    a.SourceMode == item.AssetSourceMode && a.TableSha256 == item.AssetSha256).ToArray();
            if (assets.Length != 1 || string.IsNullOrWhiteSpace(assets[0].TableJson))
            {
                throw new InvalidDataException("Select exactly one embedded behavior asset by compressor number, source mode and SHA-256.");
            }
            var definition = ModularCompressorBehaviorService.ImportEmbedded(assets[0], device);
            // Importing must reproduce the selected hash, so an asset whose table does not hash as
            // recorded is refused.
            if (definition.Sha256 != item.AssetSha256)
            {
                throw new InvalidDataException("Embedded behavior asset hash differs.");
            }
            var runtimeData = ModularCompressorBehaviorService.Read(definition, device);
            // Each compressor's SpeedFromDemand (rpm) and ActualPower (kW) points must exist as
            // floating point with exactly these units and dimensions. Neither may be produced by
            // the graph or a binding, and no other entry may claim them, since claimed rejects a
            // second Add.
            foreach (var (role, expectedUnit) in new[]
            {
                ("SpeedFromDemand", EngineeringUnits.RevolutionsPerMinute),
                ("ActualPower", EngineeringUnits.Kilowatt)
            })
            {
                var id = SystemPointId.Create(new(item.DeviceId), role);
                if (!points.TryGetValue(id, out var p) ||
                    p.DataType != SystemPointDataType.FloatingPoint ||
                    p.EngineeringUnit?.Id != expectedUnit.Id ||
                    p.EngineeringUnit.Dimension != expectedUnit.Dimension ||
                    produced.Contains(id) || !claimed.Add(id))
                {
                    throw new InvalidDataException("Compressor feedback requires exclusive RPM and kW points; graph, binding or duplicate writers conflict.");
                }
            }

            var adapter = new CompressorBehaviorRuntime
            {
                DeviceId = item.DeviceId,
                ModuleId = InstanceId,
                DisplayPath = Name + " / " + device.DisplayName,
                Hash = definition.Sha256,
                Tables = runtimeData,
                Engine = ModularCompressorBehaviorService.CreateEngine(definition, runtimeData)
            };
            // SingleOrDefault throws if two aggregates name the same compressor. Only TT
            // compressors get cooling settings and a callback that reads cooling speed percent
            // from points and signals at a given time.
            var coolingAggregate = package.PlantTopology.AggregateConfirmations.SingleOrDefault(
                a => a.CompressorCooling?.CompressorDeviceId == item.DeviceId);
            if (coolingAggregate is not null &&
                runtimeData.Metadata.CompressorType == "TT")
            {
                adapter.CoolingSettings = coolingAggregate.CompressorCooling;
                adapter.CoolingSpeedPercent = time =>
                    AggregateCompressorCoolingService.ReadCoolingSpeedPercent(
                        coolingAggregate, _points, _signals, time);
            }
            // TT runtimes are created only in assembly operation, and they need the matching
            // environment compressor and the runtime limits.
            if (_assemblyOperation && runtimeData.Metadata.CompressorType == "TT")
            {
                adapter.Tt = new(adapter, assets[0],
                    package.EquipmentEnvironment.Compressors.Single(
                        c => c.CompressorNumber == item.AssetCompressorNumber),
                    package.EquipmentEnvironment.RuntimeLimits);
            }
            // The JSON round trip stores a separate copy of the execution entry, so later edits to
            // the snapshot's object do not reach the adapter.
            _compressors.Add(new()
            {
                Configuration = JsonSerializer.Deserialize<PlantCompressorExecution>(
                    JsonSerializer.Serialize(item))!,
                Runtime = adapter
            });
        }

        // Runs after every adapter exists, so claimed holds every compressor's feedback points
        // before any command input is checked against them.
        foreach (var adapter in _compressors)
        {
            foreach (var (role, source) in adapter.Configuration.Commands)
            {
                var expectedUnit = CompressorCommandUnits[role];
                // Each source needs Input or Output kind and a non-blank ID, and inversion is
                // allowed only on Boolean roles.
                if (source is null ||
                    string.IsNullOrWhiteSpace(source.Id) ||
                    source.Kind is not ("Input" or "Output") ||
                    (source.Invert && expectedUnit != EngineeringUnits.Boolean))
                {
                    throw new InvalidDataException(
                        "Command sources require Input/Output, a local ID and boolean-only inversion.");
                }

                SystemPointDataType dataType;
                EngineeringUnitDefinition? unit;
                // An Input source must be a registered point that is neither produced nor claimed
                // as feedback; it becomes an external input if it is not one already.
                if (source.Kind == "Input")
                {
                    var id = new SystemPointId(source.Id);
                    if (!points.TryGetValue(id, out var definition) ||
                        produced.Contains(id) || claimed.Contains(id))
                    {
                        throw new InvalidDataException(
                            "A command input must be an external point, not a graph output or engine feedback. Bind the named Output to preserve its gates.");
                    }
                    dataType = definition.DataType;
                    unit = definition.EngineeringUnit;
                    _inputs.TryAdd(id, definition);
                }
                else
                {
                    // An Output source must match exactly one declared machine output ID. Water
                    // outputs are cataloged only later in construction, so here it can name graph,
                    // system-signal or module outputs.
                    var output = SignalOutputs.SingleOrDefault(o => o.Id == source.Id) ??
                        throw new InvalidDataException("Command output is not declared by this machine graph.");
                    dataType = output.DataType;
                    unit = output.Unit;
                }

                // Boolean roles need the Boolean type and the others floating point, with
                // identical unit ID and dimension; a SupplyVoltage point in another voltage unit
                // is rejected.
                if (dataType != (expectedUnit == EngineeringUnits.Boolean
                        ? SystemPointDataType.Boolean : SystemPointDataType.FloatingPoint) ||
                    unit?.Id != expectedUnit.Id || unit.Dimension != expectedUnit.Dimension)
                {
                    throw new InvalidDataException(
                        $"{role} needs exact {expectedUnit.Id}/{expectedUnit.Dimension} units and type; implicit conversion is not supported.");
                }
            }
        }
        // Claimed speed and power points are engine feedback, so they are removed from inputs even
        // if the graph reads them.
        foreach (var aggregated in claimed)
        {
            _inputs.Remove(aggregated);
        }
    }

    /// <summary>
    /// Runs before the clock cycle, so the graph computes against the speed and power of the
    /// previous completed sample. Consumed time and quality record what was fed in for
    /// CaptureCompressors.
    /// </summary>
    private void PublishCompressorFeedback()
    {
        foreach (var adapter in _compressors)
        {
            var runtime = adapter.Runtime;
            SystemPointValueObservation Observation(string name)
            {
                var value = runtime.Quality == SystemPointQuality.Good
                    ? (double?)runtime.Frame?.Values[name]
                    : null;
                return new SystemPointValueObservation(value, runtime.Quality,
                    SystemPointValueSource.Derived,
                    "Previous completed compressor sample: " + runtime.Hash,
                    runtime.SampleTime ?? DateTime.UnixEpoch);
            }
            adapter.ConsumedTime = runtime.SampleTime;
            adapter.ConsumedQuality = runtime.Quality;
            _points.PublishDeviceObservations(new(runtime.DeviceId),
                new Dictionary<string, SystemPointValueObservation>
                {
                    ["SpeedFromDemand"] = Observation("ActualSpeedRPM"),
                    ["ActualPower"] = Observation("ActualPowerKW")
                });
        }
    }

    private void AdvanceCompressors(DateTime timestamp)
    {
        // One point snapshot, taken after the cycle, serves every compressor, so all command
        // inputs are read as of the same moment.
        var values = _points.CreateSnapshot().Points.ToDictionary(p => p.Definition.Id, p => p.State);
        foreach (var adapter in _compressors)
        {
            var samples = new List<MachineCompressorCommandSample>();
            foreach (var (role, source) in adapter.Configuration.Commands)
            {
                double? value = null;
                DateTime? time = null;
                var quality = SystemPointQuality.Disabled;
                var writer = "Uncomputed graph output";
                // Input sources read registry state; Output sources read this cycle's graph
                // snapshot. An output missing from the snapshot keeps Disabled quality and the
                // uncomputed writer text.
                if (source!.Kind == "Input")
                {
                    var state = values[new(source.Id)];
                    quality = state.Quality;
                    time = state.TimestampUtc;
                    writer = state.LastWriter;
                    if (state.Value is not null)
                    {
                        value = Convert.ToDouble(state.Value);
                    }
                }
                else if (Snapshot.Outputs.TryGetValue(source.Id, out var output))
                {
                    value = output.Value;
                    quality = output.Quality;
                    time = Snapshot.SimulationTimestampUtc;
                    writer = "Machine graph: " + source.Id;
                }
                // A Good sample becomes Invalid when it is missing or non-finite, not stamped in
                // UTC, stamped after the step time, or a Boolean other than 0 or 1. Demand outside
                // 0 to 100 and voltage outside 0 to 1000 also make it Invalid.
                if (quality == SystemPointQuality.Good &&
                    (value is not { } finiteValue || !double.IsFinite(finiteValue) ||
                     time is not { Kind: DateTimeKind.Utc } || time > timestamp ||
                     CompressorCommandUnits[role] == EngineeringUnits.Boolean &&
                     value is not (0 or 1) ||
                     role == nameof(ModularCompressorTestInput.DemandPercent) &&
                     value is (< 0 or > 100) ||
                     role == nameof(ModularCompressorTestInput.SupplyVoltage) &&
                     value is (< 0 or > 1000)))
                {
                    quality = SystemPointQuality.Invalid;
                }
                else if (quality == SystemPointQuality.Good &&
                    adapter.Configuration.MaximumCommandAgeSeconds is { } maximumAge &&
                    (timestamp - time!.Value).TotalSeconds > maximumAge)
                {
                    quality = SystemPointQuality.Stale;
                }
                // Inversion flips any 0 or 1 value, whatever its quality; validation has already
                // limited inversion to Boolean roles.
                if (source.Invert && value is (0 or 1))
                {
                    value = 1 - value;
                }
                samples.Add(new(role, source.Kind, source.Id, source.Invert,
                    quality == SystemPointQuality.Good ? value : null, quality, time, writer));
            }
            adapter.Commands = samples.AsReadOnly();
            // When every role is Good, a fresh command is built and latched with the newest source
            // time. Otherwise the engine advances with the last latched command and allGood false,
            // and the runtime quality becomes that of the first bad sample in command order.
            var allGood = samples.All(s => s.Quality == SystemPointQuality.Good);
            double V(string role) => samples.Single(s => s.Role == role).Value!.Value;
            var command = allGood ? new ModularCompressorTestInput(
                V(nameof(ModularCompressorTestInput.DemandPercent)),
                V(nameof(ModularCompressorTestInput.InterlockClosed)) == 1,
                V("PowerAvailable") == 1,
                V(nameof(ModularCompressorTestInput.SupplyVoltage)),
                V(nameof(ModularCompressorTestInput.FaultActive)) == 1) :
                adapter.Runtime.Command;
            if (allGood)
            {
                adapter.Runtime.Command = command;
                adapter.Runtime.CommandTime = samples.Max(s => s.SourceTimeUtc);
            }
            adapter.Runtime.Advance(command, allGood, timestamp);
            if (!allGood)
            {
                adapter.Runtime.Quality = samples.First(s => s.Quality != SystemPointQuality.Good).Quality;
            }
        }
    }

    /// <summary>
    /// State, speed and power are reported only while the runtime quality is Good; table origin
    /// falls back to Unknown when there is no frame.
    /// </summary>
    public IReadOnlyList<MachineCompressorSample> CaptureCompressors() =>
        _compressors.Select(a => new MachineCompressorSample(a.Runtime.DeviceId, a.Runtime.Hash,
            a.Runtime.Quality == SystemPointQuality.Good ? a.Runtime.Frame?.State?.ToString() : null,
            a.Runtime.Frame?.TableOrigin.ToString() ?? TableOrigin.Unknown.ToString(),
            a.Runtime.Quality == SystemPointQuality.Good ? a.Runtime.Frame?.Values["ActualSpeedRPM"] : null,
            a.Runtime.Quality == SystemPointQuality.Good ? a.Runtime.Frame?.Values["ActualPowerKW"] : null,
            a.Runtime.Quality, a.Runtime.SampleTime, a.ConsumedTime, a.ConsumedQuality, a.Commands)).ToArray();
    /// <summary>
    /// The five command roles and the exact unit each needs. PrepareCompressors requires exactly
    /// these keys, and AdvanceCompressors uses the Boolean entries to enforce 0 or 1 values.
    /// </summary>
    public static IReadOnlyDictionary<string, EngineeringUnitDefinition> CompressorCommandUnits { get; } =
        new ReadOnlyDictionary<string, EngineeringUnitDefinition>(
            new Dictionary<string, EngineeringUnitDefinition>
            {
                [nameof(ModularCompressorTestInput.DemandPercent)] = EngineeringUnits.Percent,
                [nameof(ModularCompressorTestInput.InterlockClosed)] = EngineeringUnits.Boolean,
                ["PowerAvailable"] = EngineeringUnits.Boolean,
                [nameof(ModularCompressorTestInput.SupplyVoltage)] = EngineeringUnits.Volt,
                [nameof(ModularCompressorTestInput.FaultActive)] = EngineeringUnits.Boolean
            });
    /// <summary>
    /// Pairs a compressor's copied execution entry with its behavior runtime. Consumed time and
    /// quality record the sample last fed into the graph, and Commands holds the samples read by
    /// the last advance.
    /// </summary>
    private sealed class CompressorAdapter
    {
        public required PlantCompressorExecution Configuration { get; init; }
        public required CompressorBehaviorRuntime Runtime { get; init; }
        public DateTime? ConsumedTime { get; set; }
        public IReadOnlyList<MachineCompressorCommandSample> Commands { get; set; } = [];
        public SystemPointQuality ConsumedQuality { get; set; } = SystemPointQuality.Disabled;
    }

    public string InstanceId { get; }
    public string Name { get; }
    public TimeSpan Period => _clock.Period;
    public CompiledReusableGraphPlan Plan { get; }
    public ReusableGraphRuntimeSnapshot Snapshot => _graph.Snapshot;
    /// <summary>
    /// Sorted by ordinal point ID into a new array on every read.
    /// </summary>
    public IReadOnlyList<SystemPointDefinition> Inputs => _inputs.Values.OrderBy(p => p.Id.Value, StringComparer.Ordinal).ToArray();
    public SystemPointSnapshot CapturePoints() => _points.CreateSnapshot();
    public SystemRegisterSnapshot CaptureRegisters() => _clock.CaptureRegisterSnapshot();

    /// <summary>
    /// Saved values for points that are no longer external inputs are skipped. A data type mismatch
    /// or a JSON value that is neither number nor boolean throws; true and false become 1 and 0.
    /// </summary>
    private void SeedInputs(SystemIntegrationProjectPackage package)
    {
        foreach (var saved in package.SavedScenarioInputs)
        {
            var id = new SystemPointId(saved.SystemPointId);
            if (!_inputs.TryGetValue(id, out var definition))
            {
                continue;
            }
            if (definition.DataType != saved.DataType)
            {
                throw new InvalidDataException($"Saved input type differs for {id}.");
            }
            var value = saved.Value.ValueKind switch
            {
                JsonValueKind.True => 1d,
                JsonValueKind.False => 0d,
                JsonValueKind.Number => saved.Value.GetDouble(),
                _ => throw new InvalidDataException($"Saved input {id} must be a numeric or boolean engineering value.")
            };
            PublishInput(id, value, SystemPointValueSource.Configuration,
                "Saved machine test input", DateTime.UnixEpoch);
        }
    }

    /// <summary>
    /// Compressor devices get their points and Modbus bindings from the behavior catalog first.
    /// Profile roles are then added only where that point ID is not yet defined, so catalog
    /// definitions win. Profile registers are bound only for the default register table.
    /// </summary>
    private void BuildCatalog(SystemIntegrationProjectPackage package)
    {
        foreach (var connection in package.Connections)
        {
            _points.RegisterConnection(new SystemConnectionDefinition(
                new SystemConnectionId(connection.StableId), connection.DisplayName, connection.Transport));
        }
        foreach (var device in package.Devices)
        {
            // A profile reference is built only when the device has both a profile ID and a
            // revision; otherwise the device has no profile.
            var profile = !string.IsNullOrWhiteSpace(device.EquipmentProfileId) &&
                device.EquipmentProfileRevision.HasValue
                    ? new EquipmentProfileReference(new EquipmentProfileId(device.EquipmentProfileId),
                        device.EquipmentProfileRevision.Value)
                    : null;
            var deviceId = new SystemDeviceId(device.StableId);
            _points.RegisterDevice(new SystemDeviceDefinition(deviceId,
                new SystemConnectionId(device.ConnectionId), device.DisplayName, device.DeviceKind,
                device.Model, device.UnitId, profile));
            var definitions = new Dictionary<SystemPointId, SystemPointDefinition>();
            var modbusBindings = new Dictionary<SystemPointId, ModbusPointBinding>();
            if (device.DeviceKind == "Compressor")
            {
                var compressorPoints = new CompressorSystemPointAdapter(deviceId,
                    ModularCompressorBehaviorService.Catalog(ModularCompressorBehaviorService.Family(device)));
                foreach (var point in compressorPoints.Definitions)
                {
                    definitions.Add(point.Id, point);
                }
                foreach (var (pointId, binding) in compressorPoints.ModbusBindings)
                {
                    modbusBindings.Add(pointId, binding);
                }
            }
            if (profile is not null)
            {
                if (!EquipmentProfileCatalog.Default.TryGet(profile, out var profileDefinition))
                {
                    throw new InvalidDataException(
                        $"Equipment profile {device.EquipmentProfileId} revision {device.EquipmentProfileRevision} is unavailable.");
                }
                foreach (var role in profileDefinition.PointRoles)
                {
                    var rolePointId = SystemPointId.Create(deviceId, role.Role);
                    definitions.TryAdd(rolePointId, new SystemPointDefinition(rolePointId, deviceId, role.Role,
                        role.DisplayName, role.Category, role.DataType, role.EngineeringUnit, role.Access,
                        role.Description));
                    if (role.NativeRegister is { } register && register.Table == default)
                    {
                        modbusBindings.TryAdd(rolePointId,
                            new ModbusPointBinding(register.Address, register.Encoding, register.BitIndex));
                    }
                }
            }
            // A device whose interlock is driven from module I/O gets a read-write Interlock
            // point, so the inserted graph output can write it.
            var interlock = SystemPointId.Create(deviceId, "Interlock");
            if (_assemblyInterlockSources.ContainsKey(device.StableId) &&
                definitions.TryGetValue(interlock, out var interlockPoint))
            {
                definitions[interlock] = interlockPoint with { Access = SystemPointAccess.ReadWrite };
            }
            _points.RegisterPoints(definitions.Values);
            _points.RegisterModbusBindings(modbusBindings);
        }
    }

    /// <summary>
    /// Replaces the signal catalog with the model's objects, signals and legacy aliases. A blank
    /// parent ID makes an object a root, and each signal's unit is rebuilt from its ID, symbol and
    /// dimension with initial quality Disabled.
    /// </summary>
    private void BuildSignals(ProjectSystemModelDefinition model)
        => _signals.ReplaceCatalog(
            model.Objects.Select(o => new SystemObjectDefinition(
                new SystemObjectId(o.Id), o.DisplayName, o.Kind,
                string.IsNullOrWhiteSpace(o.ParentId) ? (SystemObjectId?)null : new SystemObjectId(o.ParentId),
                o.Description, o.PhysicalMemberCount)),
            model.Signals.Select(s => new SystemSignalDefinition(
                new SystemSignalId(s.Id), new SystemObjectId(s.OwnerId), s.DisplayName, s.Kind,
                s.Category, s.DataType, new EngineeringUnitDefinition(s.UnitId, s.UnitSymbol, s.Dimension, true),
                s.Access, s.ProducerPolicy, s.CommandPolicy, SystemPointQuality.Disabled, s.Description,
                s.LogicalRole)),
            model.CompatibilityAliases.Select(a => new SystemSignalCompatibilityAlias(
                new SystemPointId(a.LegacyPointId), new SystemSignalId(a.SignalId), a.Direction,
                a.Description)));

    /// <summary>
    /// Validates the loop's flow confirmation and adds the flow proof. It also records the loop's
    /// full scale and flow mode, and feeds a virtual FlowPercent point into the flow select block
    /// by moving that block's existing A link.
    /// </summary>
    private void AddAssemblyServiceFlowProof(VisualIntegrationGraphDocument graph,
        ProjectWaterSystemDefinition water, AssemblyFlowMode mode)
    {
        var confirmation = water.Confirmation;
        // The mode must be DigitalSwitch, AnalogFlow or Combined, the minimum finite and at least
        // 0, and the delay finite and at least 0. Full scale must be finite and above the minimum,
        // so a minimum of 5 with a full scale of 5 throws.
        if (confirmation.Mode is not ("DigitalSwitch" or "AnalogFlow" or "Combined") ||
            !double.IsFinite(confirmation.MinimumFlowKgPerSecond) ||
            confirmation.MinimumFlowKgPerSecond < 0 ||
            !double.IsFinite(confirmation.AnalogFullScaleKgPerSecond) ||
            confirmation.AnalogFullScaleKgPerSecond <= confirmation.MinimumFlowKgPerSecond ||
            !double.IsFinite(confirmation.ProofDelaySeconds) ||
            confirmation.ProofDelaySeconds < 0)
        {
            throw new InvalidDataException(Name + ": select digital, analog or combined flow proof with valid minimum, full scale and delay.");
        }
        AddAssemblyFlowProof(graph, water.Id, confirmation.MinimumFlowKgPerSecond);
        // Dictionary Add throws if the same loop is configured twice.
        _assemblyFlowFullScales.Add(water.Id, confirmation.AnalogFullScaleKgPerSecond);
        _assemblyFlowModes.Add(water.Id, mode);
        var role = water.Id + "FlowPercent";
        AddAssemblyPoint(role, EngineeringUnits.Percent);
        var source = "assembly-" + role;
        graph.Nodes.Add(new()
        {
            Id = source,
            Kind = VisualGraphNodeKind.SystemPoint,
            SystemPointId = AssemblyPoint(role),
            DisplayName = "Actual assembly flow %"
        });
        // Condenser adapter blocks carry a condenser- prefix, while evaporator blocks use the bare
        // name.
        var prefix = water.Id == "Condenser" ? "condenser-" : "";
        var link = graph.Links.SingleOrDefault(l =>
                l.TargetNodeId == prefix + "block-water-flow-select" && l.TargetPort == "A") ??
            throw new InvalidDataException(Name + ": the water flow output adapter is missing.");
        link.SourceNodeId = source;
        link.SourcePort = "Value";
    }

    /// <summary>
    /// Replaces whatever fed the proof-delay timer's input with a Compare block. Its A input is a
    /// virtual Flow point and its B input a constant holding the loop's minimum flow, so proof
    /// follows the assembly flow.
    /// </summary>
    private void AddAssemblyFlowProof(VisualIntegrationGraphDocument graph, string loop, double minimum)
    {
        var timer = (loop == "Condenser" ? "condenser-" : "") + "block-water-proof-delay";
        var timerInput = graph.Links.SingleOrDefault(l => l.TargetNodeId == timer && l.TargetPort == "Input") ??
            throw new InvalidDataException(Name + ": the water proof timer is missing.");
        var role = loop + "Flow";
        var id = "assembly-" + role;
        AddAssemblyPoint(role, EngineeringUnits.KilogramsPerSecond);
        graph.Nodes.Add(new()
        {
            Id = id,
            Kind = VisualGraphNodeKind.SystemPoint,
            DisplayName = role,
            SystemPointId = AssemblyPoint(role)
        });
        graph.Nodes.Add(new()
        {
            Id = id + "-minimum",
            Kind = VisualGraphNodeKind.Constant,
            Value = minimum,
            UnitId = "kg_s"
        });
        graph.Nodes.Add(new()
        {
            Id = id + "-valid",
            Kind = VisualGraphNodeKind.Block,
            BlockType = "Compare",
            Parameters = new Dictionary<string, double> { ["Operator"] = 0 }
        });
        graph.Links.Remove(timerInput);
        Link(id, "Value", id + "-valid", "A");
        Link(id + "-minimum", "Value", id + "-valid", "B");
        Link(id + "-valid", "Value", timer, "Input");

        // Link IDs append the current link count, which grows with each Add; after the timer link
        // is removed from 41 links, the new IDs end in 41, 42 and 43.
        void Link(string source, string port, string target, string input) =>
            graph.Links.Add(new()
            {
                Id = id + "-" + graph.Links.Count,
                SourceNodeId = source,
                SourcePort = port,
                TargetNodeId = target,
                TargetPort = input
            });
    }

    /// <summary>
    /// Returns the module I/O point that drives the device's interlock, or the device's own
    /// Interlock point when none was wired.
    /// </summary>
    internal string AssemblyInterlockInput(string device)
        => _assemblyInterlockSources.GetValueOrDefault(device, device + "/points/Interlock");

    /// <summary>
    /// Returns true when the graph already writes the device's Interlock point, or after wiring a
    /// module I/O point to a new Interlock output. It returns false when neither applies, leaving
    /// InterlockClosed as a plain input.
    /// </summary>
    private bool ConfigureAssemblyInterlock(SystemIntegrationProjectPackage package, string device)
    {
        var graph = package.Integration.Graph;
        var target = device + "/points/Interlock";
        if (graph.Nodes.Any(n => n.Kind == VisualGraphNodeKind.Output && n.SystemPointId == target))
        {
            return true;
        }
        var source = AssemblyModuleIoRoles.Find(package, "DO", "ilock");
        if (source is null)
        {
            return false;
        }
        var node = "assembly-interlock-" + device;
        graph.Nodes.Add(new()
        {
            Id = node,
            Kind = VisualGraphNodeKind.SystemPoint,
            SystemPointId = source,
            DisplayName = "Module I/O interlock"
        });
        graph.Nodes.Add(new()
        {
            Id = node + "-output",
            Kind = VisualGraphNodeKind.Output,
            SystemPointId = target,
            DisplayName = device + " / I/O interlock"
        });
        graph.Links.Add(new()
        {
            Id = node + "-link",
            SourceNodeId = node,
            SourcePort = "Value",
            TargetNodeId = node + "-output",
            TargetPort = "Value"
        });
        _assemblyInterlockSources.Add(device, source);
        return true;
    }

    /// <summary>
    /// Reports each compressor's availability from the last accepted commands and runtime sample.
    /// Before the first Step there are no command samples, so a compressor that is not excluded and
    /// not in FAULT reports unknown.
    /// </summary>
    internal IReadOnlyList<AssemblyCompressorAvailability> CaptureAvailability(
        IReadOnlyDictionary<string, string> excluded, DateTime time) => _compressors.Select(c =>
        {
            var runtime = c.Runtime;
            var demand = c.Commands.FirstOrDefault(p =>
                p.Role == nameof(ModularCompressorTestInput.DemandPercent));
            var power = c.Commands.FirstOrDefault(p =>
                p.Role == "PowerAvailable");
            var fault = c.Commands.FirstOrDefault(p =>
                p.Role == nameof(ModularCompressorTestInput.FaultActive));
            // Runtime status counts as Good only if its quality is Good and it was sampled no
            // later than the given time and within two periods; with a 100 ms period, a sample 250
            // ms old is Invalid.
            var quality = runtime.Quality == SystemPointQuality.Good &&
                runtime.SampleTime is { } sampleTime && sampleTime <= time &&
                (time - sampleTime).TotalMilliseconds <= Period.TotalMilliseconds * 2
                ? SystemPointQuality.Good : SystemPointQuality.Invalid;
            var state = quality == SystemPointQuality.Good
                ? runtime.Frame?.State?.ToString() : null;
            bool? available;
            string reason;
            // The checks run in a fixed order: out-of-service exclusion, then a Good power sample
            // of 0, then a Good fault sample of 1 or a FAULT state. Only after those does missing
            // status, power or fault quality make availability unknown.
            if (excluded.TryGetValue(runtime.DeviceId, out var exclusion))
            {
                available = false;
                reason = "Out of service: " + exclusion;
            }
            else if (power?.Quality == SystemPointQuality.Good && power.Value == 0d)
            {
                available = false;
                reason = "Operating power unavailable.";
            }
            else if (fault?.Quality == SystemPointQuality.Good && fault.Value == 1d ||
                state == CompressorState.FAULT.ToString())
            {
                available = false;
                reason = "Fault lockout.";
            }
            else if (quality != SystemPointQuality.Good || power?.Quality != SystemPointQuality.Good ||
                fault?.Quality != SystemPointQuality.Good)
            {
                available = null;
                reason = "Availability/status unknown.";
            }
            else
            {
                available = true;
                reason = "In service, power available, no fault lockout.";
            }
            // The effective demand is reported only when runtime status is Good; the requested
            // demand comes from the command sample whatever its quality.
            return new AssemblyCompressorAvailability(
                runtime.DeviceId, available, reason, state, demand?.Value,
                quality == SystemPointQuality.Good
                    ? runtime.EffectiveCommand?.DemandPercent : null,
                quality, runtime.SampleTime, demand?.Writer ?? "No accepted command");
        }).ToArray();

    /// <summary>
    /// Replaces all module signals; when two values share an ID, the later one wins.
    /// </summary>
    internal void SetModuleSignals(IEnumerable<AssemblyControlValue> values)
    {
        _moduleSignals.Clear();
        foreach (var value in values)
        {
            _moduleSignals[value.Id] = value;
        }
    }

    /// <summary>
    /// Module signals are checked first, then water control signals, then the graph snapshot. An
    /// override's null value becomes 0, and its unit ID selects the unit, with unrecognized IDs
    /// treated as unitless.
    /// </summary>
    internal ReusableSignalValue? ReadSignalOutput(string id)
    {
        if (!_moduleSignals.TryGetValue(id, out var signal) &&
            !_waterControlSignals.TryGetValue(id, out signal))
        {
            return Snapshot.Outputs.GetValueOrDefault(id);
        }
        var boolean = signal.UnitId == "boolean";
        var unit = signal.UnitId switch
        {
            "boolean" => EngineeringUnits.Boolean,
            "count" => EngineeringUnits.Count,
            "kg_s" => EngineeringUnits.KilogramsPerSecond,
            "percent" => EngineeringUnits.Percent,
            _ => EngineeringUnits.Unitless
        };
        return new(signal.Value ?? 0,
            boolean ? ReusableSignalType.Boolean : ReusableSignalType.Number,
            signal.UnitId, unit.Dimension, signal.Quality, signal.Reason);
    }

    /// <summary>
    /// Override signals report their own timestamp; graph outputs report the simulation time of the
    /// last cycle.
    /// </summary>
    internal DateTime? SignalOutputTime(string id)
        => _moduleSignals.TryGetValue(id, out var signal) ||
            _waterControlSignals.TryGetValue(id, out signal) ? signal.TimestampUtc : Snapshot.SimulationTimestampUtc;

    /// <summary>
    /// Offered only in assembly operation. Boolean roles use the Boolean unit, and every other role
    /// is reported in counts.
    /// </summary>
    private IEnumerable<MachineSignalOutput> ModuleSignalOutputs => _assemblyOperation
        ? AssemblyControlSignals.Definitions.Where(d => d.Scope == AssemblyControlSignalScope.Module)
            .Select(d => new MachineSignalOutput(ModuleSignalPrefix + d.Role,
                d.DisplayName, d.DataType, d.UnitId == "boolean"
                    ? EngineeringUnits.Boolean : EngineeringUnits.Count))
        : [];

    /// <summary>
    /// Names the owner checked first: module I/O interlock, then Module Enable, controller session,
    /// plant link, manual input, and finally the machine or plant model for everything else.
    /// </summary>
    internal string AssemblyInputOwner(SystemPointId id)
    {
        if (id.Value.EndsWith("/points/Interlock", StringComparison.Ordinal) &&
            _assemblyInterlockSources.TryGetValue(
                id.Value[..^"/points/Interlock".Length], out var owner))
        {
            return "Module I/O interlock: " + owner;
        }
        return _moduleEnableInput == id ? "Module Enable / " + _moduleEnableAuthority :
            _nativeOwners.ContainsKey(id) ? "External controller" :
            _linkedInputs.Contains(id) ? "Plant signal link" :
            CanSetAssemblyInput(id) ? "Manual test input" : "Machine / plant model";
    }

    /// <summary>
    /// Unlike CanSetAssemblyInput, this ignores controller ownership and an external-supervisor
    /// enable, so those points can be offered to a controller.
    /// </summary>
    internal bool CanBeNativeInput(SystemPointId id)
        => _inputs.ContainsKey(id) && !_linkedInputs.Contains(id) && !IsOwnedModuleEnable(id);

    /// <summary>
    /// True for points written by the graph, bindings, compressor or water feedback, or by a plant
    /// link.
    /// </summary>
    internal bool HasAssemblyProducer(SystemPointId id)
        => HasInternalWriter(id) || _linkedInputs.Contains(id);

    /// <summary>
    /// True only for points written by a graph output or a FromSystem binding.
    /// </summary>
    internal bool HasAssemblyGraphProducer(SystemPointId id)
        => Plan.Outputs.Any(o => o.PointId == id) ||
            _bindingPlan.FromSystem.Any(b => b.EquipmentPoint.Id == id);

    /// <summary>
    /// Lists the device's points that have a Modbus binding, with the offset taken as the register
    /// address minus 40001; address 40017 gives offset 16.
    /// </summary>
    internal IReadOnlyList<AssemblyNativePoint> NativePoints(string device)
    {
        return _points.CreateSnapshot().Points.Where(p => p.Definition.DeviceId.Value == device &&
            _points.TryGetModbusBinding(p.Definition.Id, out _)).Select(p =>
        {
            _points.TryGetModbusBinding(p.Definition.Id, out var binding);
            return new AssemblyNativePoint(p.Definition, binding.RegisterAddress - 40001,
                binding.Encoding, binding.BitIndex);
        }).ToArray();
    }

    // Controller outputs without a producer become local inputs.
    private void PrepareAssemblyNativeInputs(HashSet<SystemPointId> produced)
    {
        PrepareIoStimuli(produced);
        // Applies to every registered device: controller output points that nothing produces and
        // that are not engine feedback become external inputs.
        foreach (var point in _points.CreateSnapshot().Points.Select(p => p.Definition)
            .Where(p => p.LocalPointId.StartsWith("AnalogOutput") ||
                p.LocalPointId.StartsWith("DigitalOutput") || p.LocalPointId == "StagingTarget"))
        {
            if (!produced.Contains(point.Id) && !_assemblyEnginePoints.Contains(point.Id))
            {
                _inputs.TryAdd(point.Id, point);
            }
        }
    }

    /// <summary>
    /// For devices using the generic I/O bridge profile, readback points at offsets 16 to 35,
    /// except 24, that nothing produces become inputs and are tracked as I/O stimuli.
    /// </summary>
    private void PrepareIoStimuli(HashSet<SystemPointId> produced)
    {
        foreach (var device in _points.CreateSnapshot().Devices.Where(d =>
            d.EquipmentProfile?.Id.Value == "quavodor.io-bridge.generic"))
        {
            // Bridge feedback/status registers are locally simulated for an
            // unattached module.
            var readback = NativePoints(device.Id.Value)
                .Where(p => p.Offset is >= 16 and <= 35 and not 24);
            foreach (var point in readback.Select(p => p.Definition))
            {
                if (!produced.Contains(point.Id))
                {
                    _inputs.TryAdd(point.Id, point);
                    _assemblyIoStimuli.Add(point.Id);
                }
            }
        }
    }

    /// <summary>
    /// A saved module I/O initial state is published when one exists. Otherwise only points still
    /// Disabled are seeded, with 25 for points in degC and 0 for all others.
    /// </summary>
    private void SeedIoStimuli(SystemIntegrationProjectPackage package)
    {
        var points = _points.CreateSnapshot().Points.ToDictionary(p => p.Definition.Id);
        foreach (var id in _assemblyIoStimuli)
        {
            if (_points.TryGetModbusBinding(id, out var binding) && AssemblyIoInitialState.TryGet(
                    package,
                    new AssemblyNativePoint(points[id].Definition, binding.RegisterAddress - 40001,
                        binding.Encoding, binding.BitIndex),
                    out var value))
            {
                PublishInput(id, value, SystemPointValueSource.Configuration,
                    "Saved module I/O input", DateTime.UnixEpoch);
            }
            else if (points[id].State.Quality == SystemPointQuality.Disabled)
            {
                PublishInput(id, points[id].Definition.EngineeringUnit?.Id == "degC" ? 25 : 0,
                    SystemPointValueSource.Configuration, "Unconnected I/O test input", DateTime.UnixEpoch);
            }
        }
    }
    private const string AssemblyEnableSource = "Assembly enable inputs";
    private SystemPointId? _moduleEnableInput;
    private AssemblyEnableAuthority? _moduleEnableAuthority;
    private ModuleEnableProtocolInput? _protocolInput;
    /// <summary>
    /// Null unless a protocol enable input exists and the signal registry holds a state for its
    /// signal.
    /// </summary>
    internal SystemSignalState? ProtocolEnableState =>
        _protocolInput is not null &&
        _signals.TryGetState(ModuleEnableTcpEndpoint.Signal, out var state) ? state : null;
    internal string? ProtocolEnableStatus => _protocolInput?.Status;
    /// <summary>
    /// Creates the TCP enable input bound to the signal registry; StartProtocolEnable and
    /// ApplyProtocolEnable do nothing until this has run.
    /// </summary>
    internal void PrepareProtocolEnable(ModuleEnableTcpEndpoint endpoint) =>
        _protocolInput = new(endpoint, _signals, DateTime.UnixEpoch);
    internal void StartProtocolEnable() => _protocolInput?.Start();
    internal void ApplyProtocolEnable(DateTime time) => _protocolInput?.Apply(time);
    public IReadOnlyList<AssemblyControlValue> ModuleSignals => _moduleSignals.Values.ToArray();
    internal bool IsExternalModuleEnable(SystemPointId id) => _moduleEnableInput == id &&
        _moduleEnableAuthority == AssemblyEnableAuthority.ExternalSupervisor;
    private bool IsOwnedModuleEnable(SystemPointId id) => _moduleEnableInput == id &&
        _moduleEnableAuthority is AssemblyEnableAuthority.Manual or AssemblyEnableAuthority.PlantTest;

    /// <summary>
    /// Binds Module Enable to one authority. Every out-of-service device must be one of this
    /// machine's compressors. With a TCP enable, only ExternalSupervisor on the TCP signal is
    /// accepted, and no point is bound.
    /// </summary>
    internal void ConfigureModuleEnable(AssemblyModuleControlBinding binding)
    {
        if (binding.OutOfServiceCompressors.Keys.Any(device =>
            !_compressors.Any(c => c.Runtime.DeviceId == device)))
        {
            throw new InvalidDataException(Name + ": unknown compressor in the out-of-service list.");
        }
        if (_protocolInput is not null)
        {
            if (binding.EnableAuthority != AssemblyEnableAuthority.ExternalSupervisor ||
                binding.EnableRequestPointId != ModuleEnableTcpEndpoint.Signal.Value)
            {
                throw new InvalidDataException(Name + ": the module uses a controller TCP enable. Apply its module enable mapping on page 3.");
            }
            _moduleEnableAuthority = binding.EnableAuthority;
            return;
        }
        var id = new SystemPointId(binding.EnableRequestPointId ?? throw new InvalidDataException(
            Name + ": map Module Enable before activation."));
        var point = CapturePoints().Points.FirstOrDefault(p => p.Definition.Id == id)?.Definition;
        // The enable must be an existing Boolean point with the boolean unit and a DigitalInput
        // local ID, still an external input, and without an internal writer.
        if (point is null || point.DataType != SystemPointDataType.Boolean ||
            point.EngineeringUnit?.Id != "boolean" ||
            !point.LocalPointId.StartsWith("DigitalInput", StringComparison.Ordinal) ||
            !_inputs.ContainsKey(id) || HasInternalWriter(id))
        {
            throw new InvalidDataException(Name + ": Module Enable needs an existing free Boolean input contact; preserve the actual PointConfig mapping.");
        }
        // A plant link may have claimed this boundary before module configuration.
        // Fail closed instead of leaving a manual enable and linked status owner.
        if (_linkedInputs.Contains(id) !=
            (binding.EnableAuthority == AssemblyEnableAuthority.SignalLink))
        {
            throw new InvalidDataException(Name + ": select SignalLink authority exactly when an explicit plant link owns this enable.");
        }
        _moduleEnableInput = id;
        _moduleEnableAuthority = binding.EnableAuthority;
        // Manual and PlantTest authorities start the enable off; other authorities leave the point
        // to their own writer.
        if (binding.EnableAuthority is AssemblyEnableAuthority.Manual
            or AssemblyEnableAuthority.PlantTest)
        {
            PublishInput(id, 0d, SystemPointValueSource.Configuration,
                "Module Enable / " + binding.EnableAuthority, DateTime.UnixEpoch);
        }
    }

    internal void WriteModuleEnable(bool enabled, AssemblyEnableAuthority authority, DateTime time)
    {
        // Only the active runtime and the configured Manual or PlantTest authority may write the
        // enable point.
        if (!(_active && authority == _moduleEnableAuthority &&
            authority is AssemblyEnableAuthority.Manual or AssemblyEnableAuthority.PlantTest &&
            _moduleEnableInput is { } id))
        {
            throw new InvalidOperationException(Name + ": this source does not own Module Enable.");
        }
        // Accepted writes are published as system integration values at the caller's time.
        PublishInput(id, enabled ? 1d : 0d, SystemPointValueSource.SystemIntegration,
            "Module Enable / " + authority, time);
    }

    /// <summary>
    /// Adds the point to the linked set without checking other owners; ConfigureModuleEnable later
    /// requires SignalLink authority for a linked enable point.
    /// </summary>
    internal void ClaimLinkedInput(SystemPointId id)
    {
        _linkedInputs.Add(id);
    }

    /// <summary>
    /// A Good sample is accepted only with a UTC time, a finite value, and a unit ID, dimension and
    /// type matching the point, with a missing unit compared as unitless and None. Booleans must be
    /// 0 or 1, and a value that fails conversion makes the sample Invalid.
    /// </summary>
    internal void PublishLinkedInput(SystemPointId id, ReusableSignalValue? sample,
        DateTime? sourceTime, string source)
    {
        if (!_active || !_linkedInputs.Contains(id))
        {
            throw new InvalidOperationException("The machine signal link is not active.");
        }

        var point = _inputs[id];
        var quality = sample?.Quality ?? SystemPointQuality.Disabled;
        object? value = null;
        if (quality == SystemPointQuality.Good &&
            sourceTime is { Kind: DateTimeKind.Utc } &&
            double.IsFinite(sample!.Value) &&
            sample.UnitId == (point.EngineeringUnit?.Id ?? "unitless") &&
            sample.Dimension == (point.EngineeringUnit?.Dimension ?? "None") &&
            sample.Type == (point.DataType == SystemPointDataType.Boolean
                ? ReusableSignalType.Boolean : ReusableSignalType.Number) &&
            (point.DataType != SystemPointDataType.Boolean || sample.Value is 0 or 1))
        {
            try
            {
                value = ConvertInput(point, sample.Value);
            }
            catch (ArgumentException)
            {
                quality = SystemPointQuality.Invalid;
            }
            catch (OverflowException)
            {
                quality = SystemPointQuality.Invalid;
            }
        }
        else if (quality == SystemPointQuality.Good)
        {
            quality = SystemPointQuality.Invalid;
        }

        _points.PublishDeviceObservations(point.DeviceId, new Dictionary<string, SystemPointValueObservation>
        {
            [point.LocalPointId] = new(value, quality, SystemPointValueSource.SystemIntegration,
                "Plant signal link: " + source, sourceTime ?? DateTime.UnixEpoch)
        });
    }

    /// <summary>
    /// Combines graph point outputs, system signal outputs, module signals and water outputs. False
    /// sorts before true, so module-prefixed IDs come first, and each group is in ordinal ID order.
    /// </summary>
    public IReadOnlyList<MachineSignalOutput> SignalOutputs =>
        Plan.Outputs.Select(o => new MachineSignalOutput(
                o.PointId.Value, o.DisplayName, o.Definition.DataType, o.Definition.EngineeringUnit))
            .Concat(Plan.SystemSignalOutputs.Select(o => new MachineSignalOutput(
                o.SignalId.Value, o.DisplayName, o.Definition.DataType, o.Definition.EngineeringUnit)))
            .Concat(ModuleSignalOutputs)
            .Concat(_waterSignalOutputs)
            .OrderBy(o => !o.Id.StartsWith(ModuleSignalPrefix, StringComparison.Ordinal))
            .ThenBy(o => o.Id, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// True for water feedback, engine points, graph outputs, FromSystem bindings, and every
    /// compressor's speed and power feedback points.
    /// </summary>
    private bool HasInternalWriter(SystemPointId id) =>
        _waterFeedback.Contains(id) || _assemblyEnginePoints.Contains(id) ||
        Plan.Outputs.Any(o => o.PointId == id) ||
        _bindingPlan.FromSystem.Any(b => b.EquipmentPoint.Id == id) ||
        _compressors.Any(c => id == SystemPointId.Create(
            new(c.Runtime.DeviceId), "SpeedFromDemand") ||
            id == SystemPointId.Create(new(c.Runtime.DeviceId), "ActualPower"));

    /// <summary>
    /// With feedback true, the point becomes water feedback and leaves the inputs, and plant-link
    /// or controller ownership also refuses it. With feedback false, it becomes an external input.
    /// A point with an internal writer is refused in both cases.
    /// </summary>
    internal SystemPointDefinition RequireWaterInput(string pointId, bool feedback)
    {
        var id = new SystemPointId(pointId);
        var d = CapturePoints().Points
            .SingleOrDefault(p => p.Definition.Id == id)?.Definition ??
            throw new InvalidDataException(Name + ": water point " + pointId + " is outside this machine.");
        if (HasInternalWriter(id) || feedback && (_linkedInputs.Contains(id) || _nativeOwners.ContainsKey(id)))
        {
            throw new InvalidDataException(
                Name + ": " + pointId + " already has a graph, binding, compressor or water writer. " +
                "Expose an external input explicitly; existing writers cannot be taken over.");
        }
        if (feedback) { _waterFeedback.Add(id); _inputs.Remove(id); }
        else _inputs.TryAdd(id, d);
        return d;
    }

    internal void SeedWaterInputs(PlantMachineSnapshot machine)
    {
        // Assembly-produced water/plant signals must not be seeded or reserved as
        // module inputs, otherwise the producing graph output would fail to bind.
        if (!_assemblyOperation)
        {
            SeedInputs(PlantCompositionService.ReadMachine(machine.ProjectJson));
        }
    }

    /// <summary>
    /// Only points claimed as water feedback can be published here. A Good quality with a missing
    /// or non-finite value becomes Invalid, and a missing time is stamped with the Unix epoch.
    /// </summary>
    internal void PublishWaterFeedback(SystemPointDefinition point, double? value,
        SystemPointQuality quality, DateTime? time, string writer)
    {
        if (!_waterFeedback.Contains(point.Id))
        {
            throw new InvalidOperationException("Water feedback does not own this input.");
        }
        if (quality == SystemPointQuality.Good && (value is not { } finiteValue || !double.IsFinite(finiteValue)))
        {
            quality = SystemPointQuality.Invalid;
        }
        _points.PublishDeviceObservations(point.DeviceId,
            new Dictionary<string, SystemPointValueObservation>
            {
                [point.LocalPointId] = new(quality == SystemPointQuality.Good
                        ? ConvertInput(point, value!.Value) : null, quality,
                    SystemPointValueSource.Derived, writer, time ?? DateTime.UnixEpoch)
            });
    }

    /// <summary>
    /// Replaces all water control values; when two values share an ID, the later one wins.
    /// </summary>
    internal void SetWaterControlSignals(IEnumerable<AssemblyControlValue> values)
    {
        _waterControlSignals.Clear();
        foreach (var value in values)
        {
            _waterControlSignals[value.Id] = value;
        }
    }

    /// <summary>
    /// Catalogs water outputs as assembly-water/loop/role, so valve V1 on the evaporator gives
    /// assembly-water/evaporator/valve/V1/command. Flow and flow-proven are added for every
    /// cataloged loop. Pump roles are added when the pump's machine, or else the first branch's
    /// machine, is this instance, and branch roles when a branch belongs here.
    /// </summary>
    private void ConfigureWaterSignalCatalog(SystemIntegrationProjectPackage package,
        PlantAssemblyWaterPlan? water)
    {
        foreach (var (loop, assembly) in new[]
        {
            ("Evaporator", water?.Evaporator),
            ("Condenser", water?.Condenser)
        })
        {
            if (loop == "Condenser" && package.PlantTopology.CondenserType !=
                PlantCondenserType.WaterCooled)
            {
                continue;
            }
            Add("water-flow", EngineeringUnits.KilogramsPerSecond);
            Add("flow-proven", EngineeringUnits.Boolean);
            if (assembly?.Service is not null)
            {
                var firstBranch = assembly.Service.Branches.FirstOrDefault();
                if ((assembly.Service.PumpEnableRequest?.MachineId ?? firstBranch?.MachineId) == InstanceId)
                {
                    Add("pump-enable-request", EngineeringUnits.Boolean);
                }
                if ((assembly.Service.PumpCommandApplied?.MachineId ?? firstBranch?.MachineId) == InstanceId)
                {
                    Add("pump-command-applied", Unit(assembly.Service.PumpCommandApplied?.PointId));
                }
                if ((assembly.Service.PumpRunningProof?.MachineId ?? firstBranch?.MachineId) == InstanceId)
                {
                    Add("pump-running-proof", EngineeringUnits.Boolean);
                }
                var branch = assembly.Service.Branches.FirstOrDefault(b => b.MachineId == InstanceId);
                if (branch is not null)
                {
                    Add("water-request", EngineeringUnits.Boolean);
                    Add("water-path-open-request", EngineeringUnits.Boolean);
                    foreach (var valve in branch.Valves)
                    {
                        Add("valve/" + valve.Id + "/command", Unit(valve.CommandPointId));
                        Add("valve/" + valve.Id + "/position", EngineeringUnits.Percent);
                        Add("valve/" + valve.Id + "/open", EngineeringUnits.Boolean);
                    }
                }
            }
            continue;

            void Add(string role, EngineeringUnitDefinition unit) =>
                _waterSignalOutputs.Add(new("assembly-water/" + loop.ToLowerInvariant() +
                    "/" + role, loop + " / " + role,
                    unit.Id == "boolean" ? SystemPointDataType.Boolean : SystemPointDataType.FloatingPoint,
                    unit));
            // Uses the unit of the named point, or Boolean when no point has that ID.
            EngineeringUnitDefinition Unit(string? id) =>
                CapturePoints().Points.FirstOrDefault(p => p.Definition.Id.Value == id)?.Definition.EngineeringUnit ??
                EngineeringUnits.Boolean;
        }
    }

    /// <summary>
    /// Single throws unless exactly one compressor has this device ID; the write goes to the
    /// runtime's discharge protection handler.
    /// </summary>
    internal void WriteDshProtection(string id, int address, ushort value) =>
        _compressors.Single(c => c.Runtime.DeviceId == id).Runtime.DshWrite(address, value);

    internal AssemblyTtCompressorRuntime TtCompressor(string id) =>
        _compressors.Single(c => c.Runtime.DeviceId == id).Runtime.Tt ??
        throw new InvalidOperationException("The selected device does not have a TT runtime.");

    /// <summary>
    /// Builds the compressor snapshot for a controller view. Quality becomes Invalid when any
    /// controller-owned Demand or Interlock point is not Good. When the interlock has a logical
    /// source, InterlockClosed is read from the Interlock point and its owner is reported.
    /// </summary>
    internal ModularCompressorSnapshot CaptureNativeCompressor(string id)
    {
        var runtime = _compressors.Single(c => c.Runtime.DeviceId == id).Runtime;
        var points = _points.CreateSnapshot().Points.ToDictionary(p => p.Definition.Id, p => p.State);
        var compressorQuality = new[] { "Demand", "Interlock" }
            .Select(role => new SystemPointId(id + "/points/" + role))
            .Where(_nativeOwners.ContainsKey).Select(point => points[point].Quality).ToArray();
        var quality = compressorQuality.Any(q => q != SystemPointQuality.Good)
            ? SystemPointQuality.Invalid : runtime.Quality;
        var interlock = new SystemPointId(id + "/points/Interlock");
        var logicalInterlockSource = _assemblyInterlockSources.ContainsKey(id) ||
            HasInternalWriter(interlock) || _linkedInputs.Contains(interlock);
        var interlockState = points[interlock];
        return new(runtime.DeviceId, InstanceId, runtime.DisplayPath, runtime.Hash,
            runtime.Command, runtime.CommandTime, runtime.SampleTime, runtime.Frame?.State,
            runtime.Frame?.TimeInStateSeconds, runtime.Frame?.TableOrigin ?? TableOrigin.Unknown,
            runtime.Frame?.Values.ToDictionary(p => p.Key,
                p => new ModularCompressorSample(p.Value, "Embedded behavior", runtime.Hash)) ??
                new Dictionary<string, ModularCompressorSample>())
        {
            Quality = quality,
            EffectiveCommand = !logicalInterlockSource ? runtime.EffectiveCommand :
                (runtime.EffectiveCommand ?? runtime.Command) with
                {
                    InterlockClosed = interlockState.Quality == SystemPointQuality.Good &&
                        interlockState.Value is not null && Convert.ToDouble(interlockState.Value) == 1
                },
            CommandSources = !logicalInterlockSource ? new Dictionary<string, string>() :
                new Dictionary<string, string> { ["InterlockClosed"] = AssemblyInputOwner(interlock) }
        };
    }

    /// <summary>
    /// The protocol enable state comes first, then every point that is a replay input.
    /// </summary>
    internal IEnumerable<AssemblyReplayInput> CaptureReplayInputs()
    {
        if (ProtocolEnableState is { } enable)
        {
            yield return new(InstanceId, enable.SignalId.Value,
                enable.Value is true ? 1 : enable.Value is false ? 0 : null,
                enable.Quality, enable.Source, enable.LastWriter, enable.TimestampUtc);
        }
        foreach (var state in _points.CreateSnapshot().Points
            .Where(p => IsReplayInput(p.Definition.Id)))
        {
            yield return new(InstanceId, state.Definition.Id.Value,
                state.State.Value is null ? null : Convert.ToDouble(state.State.Value),
                state.State.Quality, state.State.Source, state.State.LastWriter,
                state.State.TimestampUtc);
        }
    }

    /// <summary>
    /// Replay covers external inputs, except plant-linked, engine and assembly water points.
    /// </summary>
    private bool IsReplayInput(SystemPointId id)
        => _inputs.ContainsKey(id) && !_linkedInputs.Contains(id) &&
           !_assemblyEnginePoints.Contains(id) &&
           !_assemblyWaterPoints.Values.Any(p => p.Id == id);

    /// <summary>
    /// The TCP enable value must be absent, 0 or 1, and present exactly when quality is Good. Other
    /// replay entries must target this module's replay inputs with a finite value, and are
    /// republished with their recorded source, writer and time.
    /// </summary>
    internal void RestoreReplayInput(AssemblyReplayInput input)
    {
        if (_protocolInput is not null && input.ModuleId == InstanceId &&
            input.PointId == ModuleEnableTcpEndpoint.Signal.Value)
        {
            if (input.Value is { } enableValue && enableValue is not (0 or 1) ||
                (input.Quality == SystemPointQuality.Good) != input.Value.HasValue)
            {
                throw new InvalidOperationException("Invalid recorded controller enable.");
            }
            _protocolInput.Publish(
                input.Value is null ? null : input.Value == 1, input.Quality, input.TimestampUtc);
            return;
        }
        var id = new SystemPointId(input.PointId);
        if (input.ModuleId != InstanceId || !IsReplayInput(id) ||
            input.Value is { } value && !double.IsFinite(value))
        {
            throw new InvalidOperationException("Replay input is not an external boundary of this module.");
        }
        var point = _inputs[id];
        _points.PublishDeviceObservations(point.DeviceId, new Dictionary<string, SystemPointValueObservation>
        {
            [point.LocalPointId] = new(input.Value is null ? null : ConvertInput(point, input.Value.Value),
                input.Quality, input.Source, input.Writer, input.TimestampUtc)
        });
    }

    /// <summary>
    /// Boolean maps 1 to true and any other value to false. Integer types need whole numbers in
    /// range: 3.5 for SignedInteger throws ArgumentException, and -1 for UnsignedInteger throws
    /// OverflowException. Any other type throws ArgumentException.
    /// </summary>
    private static object ConvertInput(SystemPointDefinition definition, double value) => definition.DataType switch
    {
        SystemPointDataType.Boolean => value == 1,
        SystemPointDataType.SignedInteger or SystemPointDataType.Enumeration
            when value == Math.Truncate(value) => checked((int)value),
        SystemPointDataType.UnsignedInteger or SystemPointDataType.Bitfield
            when value == Math.Truncate(value) => checked((uint)value),
        SystemPointDataType.FloatingPoint => value,
        _ => throw new ArgumentException("Enter a value matching the input data type.")
    };

    /// <summary>
    /// The graph is activated before the bindings; a second call throws, and only Dispose clears
    /// the active flag.
    /// </summary>
    public void Activate()
    {
        if (_active)
        {
            throw new InvalidOperationException("Machine logic test is already active.");
        }
        _graph.Activate(Plan, false);
        _bindings.Activate(_bindingPlan);
        _active = true;
    }

    /// <summary>
    /// Refuses points owned by Module Enable, a controller session (including a released one) or a
    /// plant link; other external inputs are published as manual overrides.
    /// </summary>
    public void SetInput(SystemPointId id, double value, DateTime timestamp)
    {
        if (!_active)
        {
            throw new InvalidOperationException("Activate the local machine logic test first.");
        }
        if (IsOwnedModuleEnable(id) || IsExternalModuleEnable(id))
        {
            throw new InvalidOperationException("Use the selected Module Enable authority; this input has an explicit owner.");
        }
        if (_nativeOwners.ContainsKey(id))
        {
            throw new InvalidOperationException("This input belongs to an external controller. Stop and activate a fresh local run to use manual commands.");
        }
        if (_linkedInputs.Contains(id))
        {
            throw new InvalidOperationException("This input is owned by a plant signal link. Stop the test and remove the link to use a manual input.");
        }
        PublishInput(id, value, SystemPointValueSource.ManualOverride, "Local machine test input", timestamp);
    }

    /// <summary>
    /// Shared by manual, seeding and enable writes. It requires an external input and a finite
    /// value, and Booleans must be exactly 0 or 1. Values are always published with Good quality.
    /// </summary>
    private void PublishInput(SystemPointId id, double value,
        SystemPointValueSource source, string writer, DateTime timestamp)
    {
        if (!_inputs.TryGetValue(id, out var definition))
        {
            throw new InvalidOperationException("Select an external input of this machine graph.");
        }
        if (!double.IsFinite(value))
        {
            throw new ArgumentException("Enter a finite input value.");
        }
        if (definition.DataType == SystemPointDataType.Boolean && value is not (0d or 1d))
        {
            throw new ArgumentException("Digital inputs require 0 or 1.");
        }
        var typedValue = ConvertInput(definition, value);
        _points.PublishDeviceObservations(definition.DeviceId, new Dictionary<string, SystemPointValueObservation>
        {
            [definition.LocalPointId] = new(typedValue, SystemPointQuality.Good, source, writer, timestamp)
        });
    }

    /// <summary>
    /// Order matters: the previous compressor sample is published, the clock cycle runs the graph
    /// and bindings, and only then do compressors read this cycle's commands. A failed cycle throws
    /// before compressors advance.
    /// </summary>
    public void Step(DateTime timestamp)
    {
        if (!_active)
        {
            throw new InvalidOperationException("Activate the local machine logic test first.");
        }
        PublishCompressorFeedback();
        PublishAssemblyCompressorFeedback();
        var result = _clock.ExecuteCycle(timestamp);
        if (!result.Succeeded)
            throw new InvalidOperationException(Name + ": " + result.Failure);
        AdvanceCompressors(timestamp);
    }

    public void Dispose()
    {
        _protocolInput?.Dispose();
        _bindings.Dispose();
        _graph.Dispose();
        _clock.Dispose();
        _active = false;
    }

    /// <summary>
    /// Walks the compiled plan backwards from a point or signal through output slots, node inputs
    /// and graph inputs. It returns true when any path reaches a loop's virtual Flow or FlowPercent
    /// point. The visited sets stop cycles in the graph.
    /// </summary>
    internal bool AssemblyDependsOnFlow(SystemPointId point)
    {
        return Visit(point.Value, new HashSet<int>(), new HashSet<string>(StringComparer.Ordinal));
        bool Visit(string id, HashSet<int> visitedSlots, HashSet<string> visitedPoints)
        {
            if (_assemblyFlowFullScales.Keys.Any(loop =>
                id == AssemblyPoint(loop + "Flow") || id == AssemblyPoint(loop + "FlowPercent"))) return true;
            if (!visitedPoints.Add(id)) return false;
            return Plan.Outputs.Where(p => p.PointId.Value == id).Any(p => VisitSlot(p.SourceSlot, visitedSlots, visitedPoints)) ||
                Plan.SystemSignalOutputs.Where(p => p.SignalId.Value == id).Any(p => VisitSlot(p.SourceSlot, visitedSlots, visitedPoints));
        }
        bool VisitSlot(int slot, HashSet<int> visitedSlots, HashSet<string> visitedPoints)
        {
            if (!visitedSlots.Add(slot)) return false;
            return Plan.PointInputs.Where(p => p.Slot == slot).Any(p => Visit(p.PointId.Value, visitedSlots, visitedPoints)) ||
                Plan.SystemSignalInputs.Where(p => p.Slot == slot).Any(p => Visit(p.SignalId.Value, visitedSlots, visitedPoints)) ||
                Plan.Nodes.Where(n => n.OutputSlots.Values.Contains(slot))
                    .Any(n => n.Inputs.Any(i => VisitSlot(i.SourceSlot, visitedSlots, visitedPoints)));
        }
    }
    /// <summary>
    /// Every value is checked for session ownership, finiteness and conversion before any is
    /// published, so a batch is written in full or not at all.
    /// </summary>
    internal void WriteNativeInputs(Guid session,
        IReadOnlyDictionary<SystemPointId, double> values, DateTime time)
    {
        if (!_active) throw new InvalidOperationException("Machine is not active.");
        foreach (var (id, value) in values)
        {
            if (!_nativeOwners.TryGetValue(id, out var owner) || owner != session ||
                !double.IsFinite(value))
            {
                throw new InvalidOperationException("Stale native command ownership.");
            }
            ConvertInput(_inputs[id], value);
        }
        foreach (var (id, value) in values)
        {
            PublishNative(id, ConvertInput(_inputs[id], value), SystemPointQuality.Good, time);
        }
    }

    private void PublishNative(SystemPointId id, object? value,
        SystemPointQuality quality, DateTime time)
    {
        var point = _inputs[id];
        _points.PublishDeviceObservations(point.DeviceId,
            new Dictionary<string, SystemPointValueObservation>
            {
                [point.LocalPointId] = new(value, quality,
                    SystemPointValueSource.ExternalProtocol,
                    "External controller / " + InstanceId, time)
            });
    }

    /// <summary>
    /// Duplicate IDs are collapsed, and every point is checked before any is claimed. A point held
    /// by any non-empty session, including this one, throws. Newly claimed points are published
    /// Disabled until the controller writes.
    /// </summary>
    internal void ClaimNativeInputs(IEnumerable<SystemPointId> ids, Guid session,
        DateTime time)
    {
        var selected = ids.Distinct().ToArray();
        foreach (var id in selected)
        {
            if (!_inputs.ContainsKey(id) || _linkedInputs.Contains(id) ||
                _nativeOwners.TryGetValue(id, out var owner) && owner != Guid.Empty)
            {
                throw new InvalidOperationException(
                    Name + ": " + id + " already has another command owner.");
            }
        }
        foreach (var id in selected)
        {
            _nativeOwners[id] = session;
            PublishNative(id, null, SystemPointQuality.Disabled, time);
        }
    }

    /// <summary>
    /// Released points keep their map entry with Guid.Empty and are published Invalid. Manual
    /// writes stay refused for them, while a new session may claim them.
    /// </summary>
    internal void ReleaseNativeInputs(Guid session, DateTime time)
    {
        foreach (var id in _nativeOwners.Where(p => p.Value == session)
            .Select(p => p.Key).ToArray())
        {
            _nativeOwners[id] = Guid.Empty;
            PublishNative(id, null, SystemPointQuality.Invalid, time);
        }
    }
}
