/*
 * Runs a multi-machine plant test from a composition draft. Prepare reads each machine's package,
 * builds evaporator and condenser water circuits, water services, module enable bindings, cooling
 * tower states and Modbus channel definitions, and seeds the water samples. Activate starts the
 * logic runtime. Advance steps it one tick at a time and hands PublishWater and CalculateWater to
 * the runtime as callbacks. CalculateWater derives flows, heat and temperatures, then advances the
 * test loads and refreshes the module signals. Replay recording stores the inputs that changed
 * before each tick and a frame after it. Many public methods lock _gate, and any failure during
 * prepare, controller start or advance disposes the whole run.
 */
using System.IO;
using System.Threading.Channels;
using FluentModbus;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Runs manual logic tests for a validated composition draft.</summary>
public sealed class PlantAssemblyRunService : IDisposable
{
    /// <summary>
    /// Lock object for this class's locked methods; StartControllers passes the same object to
    /// every native channel host it creates.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Pairs each started channel definition with its host. Only StartControllers adds to it and
    /// only StopChannels empties it; CheckChannelResources and CaptureChannels look a host up by
    /// comparing definitions with ==.
    /// </summary>
    private readonly List<(AssemblyChannelDefinition Channel, ModularNativeChannelHost Host)> _channels = [];
    /// <summary>
    /// Channel definitions computed by PrepareChannels. StopChannels resets the list to empty, so
    /// after Dispose no channel is listed until Prepare runs again.
    /// </summary>
    public IReadOnlyList<AssemblyChannelDefinition> Channels { get; private set; } = [];
    private readonly PlantCompositionLogicTestService _logic = new();
    /// <summary>
    /// Water circuits in the order Prepare builds them: every evaporator circuit comes before every
    /// condenser circuit. An Independent loop gives one single-machine circuit per applicable
    /// machine; other arrangements give one circuit holding the machines in water order.
    /// </summary>
    private readonly List<WaterCircuit> _circuits = [];
    /// <summary>
    /// Machine packages keyed by the draft member's InstanceId; filled in Prepare and read by most
    /// of the water and channel logic.
    /// </summary>
    private readonly Dictionary<string, SystemIntegrationProjectPackage> _packages = [];
    /// <summary>
    /// Latest water sample per machine and loop. Prepare seeds it, CalculateWater replaces it every
    /// tick, and zero-flow branches read their previous temperatures back from it.
    /// </summary>
    public IReadOnlyList<AssemblyWaterSample> Water { get; private set; } = [];
    /// <summary>
    /// Forwarded unchanged to the logic runtime's Prepare as its final argument.
    /// </summary>
    internal bool UseStartupCapacityFeedback { get; init; } = true;
    /// <summary>
    /// Per-machine state of a test load on an independent evaporator: the configured input, the
    /// return temperature it produces, the energy residual of the last step, the last sensible
    /// balance and the quality of the last step.
    /// </summary>
    private sealed class IndependentLoad
    {
        public TelteRex.Models.AssemblyReplayIndependentLoad Input;
        public double ReturnCelsius;
        public double ResidualKj;
        public TelteRex.Models.AssemblyLoadBalance? Balance;
        public TelteRex.Models.SystemPointQuality Quality;
        public IndependentLoad(TelteRex.Models.AssemblyReplayIndependentLoad input)
        {
            // The return temperature starts at the input's initial value. Later updates replace
            // only Input, so the simulated return temperature carries over.
            Input = input; ReturnCelsius = input.InitialCelsius;
        }
    }
    /// <summary>
    /// Independent test loads keyed by machine id, at most one per machine.
    /// </summary>
    private readonly Dictionary<string, IndependentLoad> _independentLoads = [];
    public bool UsesExternalControllers { get; private set; }
    public event Action<AssemblyNativeRequest>? NativeRequest;
    /// <summary>
    /// Removes the handler from NativeRequest while holding _gate.
    /// </summary>
    internal void EndNativeRequestCapture(Action<AssemblyNativeRequest> capture)
    { lock (_gate) NativeRequest -= capture; }
    /// <summary>
    /// Copies of module control bindings. Only machines with a binding in the draft, or with
    /// protocol enable, have an entry. Whether an entry exists decides how SetModuleEnable writes.
    /// </summary>
    private readonly Dictionary<string, AssemblyModuleControlBinding> _moduleControls = [];
    /// <summary>
    /// Enable request point id per machine, taken from the binding or from ResolveModuleEnable; it
    /// may be an empty string.
    /// </summary>
    private readonly Dictionary<string, string> _enablePoints = [];
    public IReadOnlyList<AssemblyModuleSample> ModuleStates { get; private set; } = [];
    /// <summary>
    /// Current plant test load with its generation. It is stored in every replay frame, and
    /// AdvanceTestLoad requires it.
    /// </summary>
    private TelteRex.Models.AssemblyReplayLoad? _replayLoad;
    /// <summary>
    /// Generation counter for test loads. It increases when a plant load starts while none is
    /// active, or when a machine gets its first independent load. ResetReplay sets it back to zero.
    /// </summary>
    private long _loadGeneration;
    /// <summary>
    /// Null means no plant test load is active. Otherwise it is the return temperature that
    /// TestEntering feeds into the evaporator entering temperature.
    /// </summary>
    private double? _testReturnCelsius;
    /// <summary>
    /// Replay frames recorded after each tick of the current activation.
    /// </summary>
    private readonly List<TelteRex.Models.AssemblyReplayFrame> _replayFrames = [];
    /// <summary>
    /// Last recorded value of each input, keyed by "module/point", used to detect changes.
    /// </summary>
    private readonly Dictionary<string, TelteRex.Models.AssemblyReplayInput> _replayInputs = [];
    /// <summary>
    /// Inputs that changed before the current tick. A new list is assigned every tick, so a frame
    /// that already holds the previous list is not altered.
    /// </summary>
    private List<TelteRex.Models.AssemblyReplayInput> _replayChanges = [];
    /// <summary>
    /// A non-empty value means recording stopped for this activation. CaptureReplay reports the
    /// text and marks the capture incomplete.
    /// </summary>
    private string _replayUnavailable = "";
    internal bool RecordReplay { get; set; } = true;
    /// <summary>
    /// Running total of changed inputs recorded. Recording stops once it reaches 500000.
    /// </summary>
    private long _replayInputCount;
    public IReadOnlyList<AssemblyPressureSample> Pressure { get; private set; } = [];
    public IReadOnlyList<AssemblyTowerSample> Towers { get; private set; } = [];
    /// <summary>
    /// Simulated state of a shared cooling tower: basin temperature, and fan and bypass positions
    /// as 0–1 fractions.
    /// </summary>
    private sealed class TowerState
    {
        internal ProjectCoolingTowerDefinition Definition = null!;
        internal double Temperature, Fan, Bypass;
        public TowerState(ProjectCoolingTowerDefinition definition, double temperature)
        { Definition = definition; Temperature = temperature; Bypass = definition.BypassValve.Enabled ? definition.BypassValve.FailPositionPercent / 100.0 : 0; }
    }
    /// <summary>
    /// Tower states keyed by loop name. Created in PrepareWaterPhysics only for circuits with a
    /// shared tower.
    /// </summary>
    private readonly Dictionary<string, TowerState> _towerStates = [];
    /// <summary>
    /// Water service runtimes keyed by loop name. Created only for circuits whose loop settings
    /// include a service.
    /// </summary>
    private readonly Dictionary<string, AssemblyWaterServiceRuntime> _waterServices = [];
    /// <summary>
    /// Builds one channel definition per package connection that has at least one device. Tcp and
    /// ModbusTcp map to Modbus TCP, and Rtu and ModbusRtu map to Modbus RTU; any other type throws.
    /// Settings are validated before the definition is added.
    /// </summary>
    private void PrepareChannels()
    {
        var prepared = new List<AssemblyChannelDefinition>();
        foreach (var (id, package) in _packages)
        {
            // Connections with no devices are skipped, so they never get a channel.
            foreach (var connection in package.Connections.Where(c => package.Devices.Any(d => d.ConnectionId == c.StableId)))
            {
                // Type names are compared without regard to case, so "modbustcp" counts as TCP.
                bool tcp = connection.ConnectionType.Equals("Tcp", StringComparison.OrdinalIgnoreCase) || connection.ConnectionType.Equals("ModbusTcp", StringComparison.OrdinalIgnoreCase);
                if (!tcp && !connection.ConnectionType.Equals("Rtu", StringComparison.OrdinalIgnoreCase) && !connection.ConnectionType.Equals("ModbusRtu", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsupported native channel type: " + connection.ConnectionType);
                // RTU connections must use 8 data bits; for TCP, DataBits is not checked.
                if (!tcp && connection.DataBits != 8) throw new InvalidDataException("Native RTU channels require 8 data bits.");
                // Parity and StopBits are stored as text and parsed into the System.IO.Ports
                // enums. Enum.Parse throws when a name does not match.
                var settings = new ModularNativeChannelSettings(tcp ? ProtocolKind.ModbusTcp : ProtocolKind.ModbusRtu, connection.IpAddress, connection.TcpPort, connection.SerialPortName, connection.BaudRate, Enum.Parse<System.IO.Ports.Parity>(connection.Parity), Enum.Parse<System.IO.Ports.StopBits>(connection.StopBits), ModularNativeTemperatureCurve.KiltechCurve0);
                settings.Validate();
                var connected = package.Devices.Where(d => d.ConnectionId == connection.StableId).ToArray();
                // Each connection needs distinct Unit IDs in 1–247. A null ID fails, and two
                // devices both using unit 5 on one connection also fail.
                if (connected.Any(d => d.UnitId is null or < 1 or > 247) || connected.Select(d => d.UnitId).Distinct().Count() != connected.Length) throw new InvalidDataException("Each native channel requires unique Unit IDs 1–247.");
                // The channel name is the machine's 1-based position in Machines, then the system
                // name and the connection name, for example "2. System / Port". Machines is filled
                // by then because Prepare calls this after _logic.Prepare. The device summary
                // reads "Name unit N", joined by commas.
                prepared.Add(new(id, connection.StableId, $"{Machines.ToList().FindIndex(m => m.InstanceId == id) + 1}. {package.System.Name} / {connection.DisplayName}", settings, string.Join(", ", connected.Select(d => d.DisplayName + " unit " + d.UnitId))));
            }
        }
        // The list is published in one assignment at the end. A throw part way leaves Channels
        // unchanged, and Prepare's catch then disposes the run.
        Channels = prepared.AsReadOnly();
    }
    /// <summary>
    /// Collects resource problems for each channel. First come the operating-system checks from
    /// CommunicationChannelResources.Check, which is told whether this channel's own host is
    /// already running. Then come clashes with earlier channels of the same protocol: RTU channels
    /// clash on the same COM port name, ignoring case, and TCP channels clash when Overlaps reports
    /// that their address and port collide.
    /// </summary>
    public IReadOnlyList<CommunicationResourceIssue> CheckChannelResources()
    {
        lock (_gate)
        {
            var issues = new List<CommunicationResourceIssue>();
            var inventory = CommunicationChannelResources.Capture();
            foreach (var channel in Channels)
            {
                if (CommunicationChannelResources.Check(channel.Name, channel.Settings, inventory, _channels.Any(c => c.Channel == channel && c.Host.Running)) is { } issue)
                    issues.Add(issue);
                // TakeWhile yields only the channels listed before the current one, so each pair
                // is checked once and reported against the later channel.
                foreach (var other in Channels.TakeWhile(c => c != channel))
                {
                    var current = channel.Settings; var previous = other.Settings;
                    if (current.Protocol == previous.Protocol && (current.Protocol == ProtocolKind.ModbusRtu
                        ? current.ComPort.Equals(previous.ComPort, StringComparison.OrdinalIgnoreCase)
                        : CommunicationChannelResources.Overlaps(System.Net.IPAddress.Parse(current.Address), current.Port, System.Net.IPAddress.Parse(previous.Address), previous.Port)))
                        issues.Add(new(channel.Name, CommunicationChannelResources.Endpoint(current), "This resource is also assigned to " + other.Name, "Give each machine controller its own COM port or TCP endpoint in System Setup."));
                }
            }
            return issues;
        }
    }
    /// <summary>
    /// Attaches external Modbus controllers to an activated plant. It checks channel resources,
    /// creates one host per channel, forwards every processed request as NativeRequest and then
    /// starts protocol enable on each machine. Any exception disposes the whole run, logic
    /// included, and is rethrown, so the plant must be prepared again.
    /// </summary>
    public void StartControllers(PlantCompositionProject draft)
    {
        lock (_gate)
        {
            // The draft must be the one the logic runtime was prepared with.
            _logic.RequireCurrent(draft);
            // Controllers can attach only while the simulated clock still reads
            // DateTime.UnixEpoch, the origin from which replay ticks are counted, and only once
            // per run.
            if (!IsActive || SimulationTime != DateTime.UnixEpoch || UsesExternalControllers) throw new InvalidOperationException("Activate a fresh plant, then select Run with controllers before advancing local time.");
            // CheckChannelResources takes _gate again; Monitor locks are reentrant, so this does
            // not block.
            var issues = CheckChannelResources();
            if (issues.Count > 0) throw new CommunicationResourceException(issues);
            try
            {
                foreach (var channel in Channels)
                {
                    ModularNativeChannelHost host;
                    try
                    {
                        // The session factory is a lambda, so each new register session reads the
                        // machine, its package, the connection and SimulationTime at the moment
                        // the host calls it. The clock delegate likewise reports the current
                        // simulated time.
                        host = new ModularNativeChannelHost(
                            channel.Settings,
                            _gate,
                            () => new AssemblyNativeRegisterSession(Machines.Single(m => m.InstanceId == channel.MachineId), _packages[channel.MachineId], channel.ConnectionId, SimulationTime, channel.Settings.TemperatureCurve),
                            () => SimulationTime);
                        // Request and response bytes are forwarded as hexadecimal text. The
                        // exception flag is the 0x80 bit of the first response byte, so 0x83 is
                        // flagged and 0x03 is not.
                        host.RequestProcessed += (simulated, captured, unit, request, response) => NativeRequest?.Invoke(new(simulated, captured, channel.MachineId, channel.ConnectionId, unit, Convert.ToHexString(request), Convert.ToHexString(response), (response[0] & 0x80) != 0));
                    }
                    catch (Exception e) when (CommunicationChannelResources.IsResourceError(e))
                    { throw CommunicationChannelResources.OpenFailure(channel.Name, CommunicationChannelResources.Endpoint(channel.Settings), e); }
                    // A host is recorded only after it is built, so the Dispose in the outer catch
                    // stops exactly the hosts that exist.
                    _channels.Add((channel, host));
                }
                // Protocol enable starts only after every channel host has been created.
                foreach (var machine in Machines) machine.StartProtocolEnable();
                UsesExternalControllers = true;
            }
            catch { Dispose(); throw; }
        }
    }
    /// <summary>
    /// Returns one state per defined channel. A channel without a host reports not running,
    /// "Stopped", zero counts and "No request".
    /// </summary>
    public IReadOnlyList<AssemblyChannelState> CaptureChannels()
    {
        lock (_gate)
            return Channels.Select(c =>
            {
                // FirstOrDefault on a tuple list returns the default tuple when nothing matches,
                // so Host is null and the ?? fallbacks below apply.
                var host = _channels.FirstOrDefault(h => h.Channel == c).Host;
                return new AssemblyChannelState(c.Name, CommunicationChannelResources.Endpoint(c.Settings), host?.Running ?? false, host?.Status ?? "Stopped", host?.Requests ?? 0, host?.Rejected ?? 0, host?.LastRequest ?? "No request") { MachineId = c.MachineId, ConnectionId = c.ConnectionId, Devices = c.Devices, LastActivityUtc = host?.LastActivityUtc, ClientConnected = host?.ClientConnected };
            }).ToArray();
    }

    /// <summary>
    /// Disposes every host, clears the list and the external-controller flag, and empties Channels.
    /// A fresh Prepare is needed to rebuild the channel definitions.
    /// </summary>
    private void StopChannels()
    { foreach (var channel in _channels) channel.Host.Dispose(); _channels.Clear(); UsesExternalControllers = false; Channels = []; }
    public PlantApplicationContext? PreparedContext { get; private set; }
    public PlantApplicationContext? ActiveContext { get; private set; }
    /// <summary>
    /// These members read through to the logic runtime, so they reflect whatever state
    /// _logic.Prepare and _logic.Activate leave.
    /// </summary>
    public IReadOnlyList<PlantMachineLogicRuntime> Machines => _logic.Machines;
    public bool IsPrepared => _logic.IsPrepared;
    public bool IsActive => _logic.IsActive;
    public DateTime SimulationTime => _logic.SimulationTime;
    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for a machine id not loaded by Prepare.
    /// </summary>
    internal IReadOnlyList<ProjectWaterSystemDefinition> WaterSystems(string machineId) => _packages[machineId].PlantTopology.WaterSystems;
    internal double? ModuleCoolingCapacityKw(string machineId) => _packages[machineId].SystemDesign?.Basis.CoolingCapacityKw;
    public int TickMilliseconds => _logic.TickMilliseconds;
    public event Action? BeforeTick;
    public event Action? AfterTick;

    /// <summary>
    /// Replaces any previous run with a new prepared plant. The order of steps matters: packages
    /// load before circuits are built; _logic.Prepare must run before anything that walks Machines;
    /// channels use machine positions; water physics resolves machine points. The water samples are
    /// seeded last. Any failure disposes the partial state.
    /// </summary>
    public void Prepare(
        PlantCompositionProject draft,
        Func<SystemIntegrationProjectPackage, ProjectPackageValidationResult> validate)
    {
        // Executability is checked before Dispose, so a non-executable draft leaves the current
        // run untouched.
        AssemblyControlContractService.RequireExecutable(draft, true);
        Dispose();
        try
        {
            if (draft.WaterAssembly is null) throw new InvalidDataException("Choose the water arrangements on page 2 before validating local operation.");
            // Explicit water paths or compressor execution fixtures reject automatic local
            // operation outright.
            if (draft.WaterPaths.Count != 0 || draft.Machines.Any(m => m.CompressorExecution.Count != 0)) throw new InvalidDataException("This plant contains advanced water or compressor test fixtures. Remove those explicit fixtures before using automatic local plant operation.");
            PlantCompositionService.ReviewWaterAssembly(draft);
            AssemblyDesignReviewService.ValidateStoredDesign(draft);
            // Dictionary.Add throws if two draft members share an InstanceId.
            foreach (var member in draft.Machines) _packages.Add(member.InstanceId, PlantCompositionService.ReadMachine(member.ProjectJson));
            // The evaporator loop is processed first, which places every evaporator circuit ahead
            // of the condenser circuits in _circuits.
            foreach (var loopId in new[] { "Evaporator", "Condenser" })
            {
                bool condenser = loopId == "Condenser";
                var loop = condenser ? draft.WaterAssembly.Condenser : draft.WaterAssembly.Evaporator;
                // Every machine takes part in the evaporator loop, but only water-cooled machines
                // take part in the condenser loop.
                var applicable = draft.Machines
                    .Where(m => !condenser || _packages[m.InstanceId].PlantTopology.CondenserType == PlantCondenserType.WaterCooled)
                    .Select(m => m.InstanceId).ToArray();
                // With no water-cooled machine, no condenser circuit is built.
                if (applicable.Length == 0) continue;
                // Connected arrangements need MachineOrder to contain exactly the applicable
                // machines. With applicable A and B, the order [A] throws.
                if (loop.Arrangement != "Independent" && (loop.MachineOrder.Count < 1 || !applicable.ToHashSet().SetEquals(loop.MachineOrder))) throw new InvalidDataException(loopId + ": select every applicable machine once, in water order.");
                // Independent gives one single-machine order per applicable machine; any other
                // arrangement gives one order from MachineOrder.
                foreach (var order in loop.Arrangement == "Independent" ? applicable.Select(id => new[] { id }) : [loop.MachineOrder.ToArray()])
                {
                    // The first machine in the order supplies the design basis for entering
                    // temperature, flow and fluid checks.
                    var b = _packages[order[0]].SystemDesign?.Basis ?? throw new InvalidDataException("Save a complete water design in each machine.");
                    // The loop's own design temperature wins; otherwise the first machine's
                    // evaporator or condenser design value is used.
                    double? c = loop.Design?.EnteringCelsius ?? (condenser ? b.CondenserEnteringCelsius : b.EvaporatorEnteringCelsius);
                    // With hydraulics configured the stored flow is 1.0, and CalculateWater takes
                    // branch flows from the service or pressure model instead. Series uses the
                    // common flow. Other arrangements use the first machine's design flow.
                    var flow = loop.Hydraulics is not null ? 1.0 : loop.Arrangement == "Series" ? loop.CommonFlowKgPerSecond : condenser ? b.CondenserFlowKgPerSecond : b.EvaporatorFlowKgPerSecond;
                    // Rejects a missing, non-finite or non-positive flow, and a missing or
                    // non-finite entering temperature.
                    if (c is null || !double.IsFinite(c.Value) || flow is null || !double.IsFinite(flow.Value) || flow <= 0) throw new InvalidDataException(loopId + ": enter a positive common series flow, or complete the independent machine's design flow and entering temperature.");
                    double cp = _packages[order[0]].PlantTopology.WaterSystems.Single(w => w.Id == loopId).Confirmation.WaterHeatCapacityKjPerKgK;
                    if (!double.IsFinite(cp) || cp <= 0) throw new InvalidDataException(loopId + ": invalid water heat capacity.");
                    var planned = loop.Design;
                    // Values are compared within 1e-9 kJ/kgK, so a design computed with another
                    // fluid's heat capacity is rejected.
                    if (planned != null && Math.Abs(planned.HeatCapacityKjPerKgK - cp) > 1e-9) throw new InvalidDataException(loopId + ": applied design and runtime fluid properties differ; recalculate the design.");
                    foreach (var id in order)
                    {
                        var system = _packages[id].PlantTopology.WaterSystems.Single(w => w.Id == loopId);
                        if (Math.Abs(system.Confirmation.WaterHeatCapacityKjPerKgK - cp) > 1e-9) throw new InvalidDataException(loopId + ": connected machines must use the same water heat capacity.");
                        // Fluid identity is enforced only between machines connected in one loop;
                        // independent machines may differ.
                        if (loop.Arrangement != "Independent" && !AssemblyDesignReviewService.SameFluid(b, _packages[id].SystemDesign!.Basis))
                            throw new InvalidDataException(loopId + ": connected modules must use the same fluid, concentration, heat capacity and density.");
                        if (loop.Arrangement != "Independent" && Math.Abs(_packages[id].SystemDesign!.Basis.Fluid.HeatCapacityKjPerKgK - cp) > 1e-9)
                            throw new InvalidDataException(loopId + ": connected design and runtime water heat capacity must agree.");
                        // Without a water service, the module's flow-proof mode must be
                        // DigitalSwitch, AnalogFlow or Combined, and connected loops accept only
                        // DigitalSwitch. For example, a parallel loop using AnalogFlow without a
                        // service throws.
                        if (loop.Service is null && (!(system.Confirmation.Mode is "DigitalSwitch" or "AnalogFlow" or "Combined") || (loop.Arrangement != "Independent" && system.Confirmation.Mode != "DigitalSwitch")))
                            throw new InvalidDataException(loopId + ": select a valid module flow-proof mode; connected analog/combined flow requires an explicit water service and scaling adapter.");
                    }
                    // A shared tower's initial basin temperature replaces the design entering
                    // temperature as the circuit inlet.
                    _circuits.Add(new(loopId, order, loop.SharedTower?.InitialTemperatureCelsius ?? c.Value, flow.Value, cp, loop));
                }
            }
            _logic.Prepare(draft, validate, true, UseStartupCapacityFeedback);
            // Only machines whose topology defines a protocol enable endpoint are prepared for it.
            foreach (var m in Machines) { var ep = _packages[m.InstanceId].PlantTopology.ProtocolEnable; if (ep is not null) m.PrepareProtocolEnable(ep); }
            PrepareWaterServices();
            PrepareModuleControls(draft);
            // PreparedContext is copied into ActiveContext by Activate.
            PreparedContext = PlantApplicationContextService.Create(draft);
            PrepareChannels();
            PrepareWaterPhysics();
            // Seeds one sample per machine and loop with inlet and outlet both at the circuit
            // inlet, zero flows and heat, Good quality and a UnixEpoch timestamp. Activate
            // publishes these, and the zero-flow path in CalculateWater reads them on the first
            // tick.
            Water = _circuits.SelectMany(c => c.Order.Select(id => new AssemblyWaterSample(c.Loop, id, c.Inlet, c.Inlet, 0, 0, 0, 0, SystemPointQuality.Good, DateTime.UnixEpoch))).ToArray();
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Activates the logic runtime, publishes the seeded water, computes the first module signals,
    /// then derives ActiveContext from PreparedContext with a new ActivationId of 32 hex digits. It
    /// expects Prepare to have succeeded.
    /// </summary>
    public void Activate(PlantCompositionProject draft)
    {
        _logic.Activate(draft);
        PublishWater();
        UpdateModuleSignals();
        ActiveContext = PreparedContext! with
        {
            ActivationId = Guid.NewGuid().ToString("N")
        };
    }

    /// <summary>
    /// Runs 1 to 1000 ticks. Each tick raises BeforeTick, applies protocol enable at the current
    /// time, captures replay inputs, advances the logic one tick with the water callbacks, records
    /// a replay frame and raises AfterTick. An exception from any of these steps, event handlers
    /// included, disposes the run.
    /// </summary>
    public void Advance(PlantCompositionProject draft, int ticks = 1)
    {
        // For example, ticks of 0 or 1001 throw before the lock is taken, and the run is left
        // intact.
        if (ticks is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(ticks));
        lock (_gate)
        {
            try
            {
                // The stopped-channel check runs once per call, before the first tick.
                if (UsesExternalControllers && _channels.Any(c => !c.Host.Running)) throw new InvalidOperationException("A controller channel stopped. The plant has been stopped; check resources and activate again.");
                for (int i = 0; i < ticks; i++)
                {
                    BeforeTick?.Invoke();
                    foreach (var machine in Machines) machine.ApplyProtocolEnable(SimulationTime);
                    CaptureReplayBeforeTick();
                    // Advancing one tick per call lets the replay capture and the events bracket
                    // every tick.
                    _logic.Advance(draft, 1, PublishWater, CalculateWater, verifyDraft: true);
                    CaptureReplayAfterTick();
                    AfterTick?.Invoke();
                }
            }
            catch { Dispose(); throw; }
        }
    }
    /// <summary>
    /// Publishes the water service states, then pushes each machine's sample into that machine.
    /// Single throws if a sample names an unknown machine.
    /// </summary>
    private void PublishWater()
    {
        PublishWaterServices();
        foreach (var w in Water)
        Machines.Single(m => m.InstanceId == w.MachineId).PublishAssemblyWater(w.Loop, w.InletCelsius, w.OutletCelsius, w.Quality, w.TimestampUtc, w.FlowKgPerSecond, w.FlowQuality);
    }

    /// <summary>
    /// Recomputes water for every circuit after stepping the water services. For each circuit it
    /// takes branch flows from the service, the hydraulic pressure model or the design flow; it
    /// then sums each machine's heat, runs the shared tower and chains temperatures through the
    /// machines. Evaporator circuits are processed first, so the condenser side can read each
    /// machine's removed heat from evaporatorLoad.
    /// </summary>
    private void CalculateWater()
    {
        StepWaterServices();
        List<AssemblyWaterSample> result = [];
        Dictionary<string, double> evaporatorLoad = [];
        List<AssemblyPressureSample> pressure = [];
        List<AssemblyTowerSample> towers = [];
        foreach (var circuit in _circuits)
        {
            // In Parallel every machine sees the same entering water; otherwise outlets chain into
            // the next inlet. An Independent circuit has one machine, so both give the same
            // result.
            bool parallel = circuit.Settings.Arrangement == "Parallel";
            SystemPointQuality plantQuality = SystemPointQuality.Good;
            Dictionary<string, double> flow;
            if (_waterServices.TryGetValue(circuit.Loop, out var serviceRuntime))
            {
                // The service flows are copied so later reads are not affected by the service
                // runtime's own dictionary.
                flow = serviceRuntime.Flows.ToDictionary(p => p.Key, p => p.Value);
                plantQuality = serviceRuntime.PumpQuality;
                if (serviceRuntime.Pressure is { } servicePressure) pressure.Add(servicePressure);
            }
            else if (circuit.Settings.Hydraulics is { } hydraulic)
            {
                // Command lowers plantQuality to Invalid when a pump or isolation reading is bad
                // or out of range.
                var pumpCommand = Command(hydraulic.PumpMachineId, hydraulic.PumpPointId, ref plantQuality);
                // A branch without an isolation point is treated as fully open (1.0).
                var isolation = hydraulic.Branches.ToDictionary(b => b.MachineId, b => string.IsNullOrWhiteSpace(b.IsolationPointId) ? 1.0 : Command(b.MachineId, b.IsolationPointId!, ref plantQuality));
                var p = AssemblyWaterPhysics.Pressure(circuit.Loop, circuit.Settings.Arrangement, hydraulic, pumpCommand, isolation, plantQuality);
                pressure.Add(p);
                flow = p.BranchFlows.ToDictionary(x => x.Key, x => x.Value);
            }
            else
            {
                // Flow is all or nothing for the whole circuit: each machine gets the design flow
                // only if every machine in the order proves flow. In series A, B with B unproven,
                // both get 0.
                flow = circuit.Order.ToDictionary(id => id, _ => circuit.Order.All(id => IsProven(id, circuit.Loop)) ? circuit.Flow : 0);
            }
            var quality = plantQuality;
            var demand = new Dictionary<string, double>();
            var heat = new Dictionary<string, double>();
            foreach (var id in circuit.Order)
            {
                var machine = Machines.Single(m => m.InstanceId == id); double kw = 0;
                if (circuit.Loop == "Evaporator")
                {
                    foreach (var number in _packages[id].PlantTopology.Circuits.Select(c => c.Number))
                    {
                        // A circuit capacity that is missing, not Good, non-finite or negative
                        // marks the loop Disabled. Valid capacities are subtracted, so circuits of
                        // 100 and 80 kW give kw = −180, heat taken out of the water.
                        if (!machine.Snapshot.Outputs.TryGetValue($"system/circuits/{number}/cooling-capacity", out var circuitCapacity) || circuitCapacity.Quality != SystemPointQuality.Good || !double.IsFinite(circuitCapacity.Value) || circuitCapacity.Value < 0)
                            quality = SystemPointQuality.Disabled;
                        else kw -= circuitCapacity.Value;
                    }
                    // A water-cooled machine's evaporator heat is zeroed unless each condenser
                    // loop containing it is proven. For parallel loops only that machine must be
                    // proven; for other loops every member must be.
                    if (_packages[id].PlantTopology.CondenserType == PlantCondenserType.WaterCooled &&
                        !_circuits.Where(c => c.Loop == "Condenser" && c.Order.Contains(id)).All(c => c.Settings.Arrangement == "Parallel" ? IsProven(id, c.Loop) : c.Order.All(member => IsProven(member, c.Loop)))) kw = 0;
                }
                else
                {
                    // evaporatorLoad holds removed heat as a positive number, so condenser heat is
                    // that plus compressor power; 180 kW plus 45 kW gives 225 kW.
                    kw = evaporatorLoad.GetValueOrDefault(id);
                    var points = machine.CapturePoints();
                    foreach (var compressor in _packages[id].PlantTopology.Compressors)
                    {
                        // Single throws if a compressor lacks its ActualPower point.
                        var state = points.Points.Single(p => p.Definition.Id.Value == compressor.StableDeviceId + "/points/ActualPower").State;
                        if (state.Quality != SystemPointQuality.Good || state.Value is null || !double.IsFinite(Convert.ToDouble(state.Value))) quality = SystemPointQuality.Disabled;
                        else kw += Convert.ToDouble(state.Value);
                    }
                }
                demand[id] = kw;
                // Demand is always recorded, but heat reaches the water only when the machine has
                // flow and its own flow proof.
                heat[id] = flow[id] > 0 && IsProven(id, circuit.Loop) ? kw : 0;
            }
            // Loop flow is the branch sum for parallel loops (5 + 7 = 12 kg/s) and otherwise the
            // first machine's flow. The entering temperature comes from TestEntering.
            double loopFlow = parallel ? flow.Values.Sum() : flow.Values.First(), entering = TestEntering(circuit);
            if (circuit.Settings.SharedTower is { } tower)
            {
                var ts = _towerStates[circuit.Loop]; var d = ts.Definition;
                // Without an enable point the tower counts as enabled. Capacity is the capacity
                // fraction times the enable value, so a 60 % command with enable on gives 0.6.
                double enable = string.IsNullOrWhiteSpace(d.EnableCommandPointId) ? 1 : Command(tower.OwnerMachineId, d.EnableCommandPointId!, ref quality);
                double capacity = Command(tower.OwnerMachineId, d.CapacityCommandPointId, ref quality) * enable;
                double bypassCommand = d.BypassValve.Enabled ? Command(tower.OwnerMachineId, d.BypassValve.CommandPointId, ref quality) : 0;
                // Without a wet-bulb sensor the design wet-bulb temperature is used.
                double wetBulb = string.IsNullOrWhiteSpace(d.WetBulbTemperaturePointId) ? d.DesignWetBulbTemperatureCelsius : Reading(tower.OwnerMachineId, d.WetBulbTemperaturePointId!, ref quality);
                double dt = TickMilliseconds / 1000.0;
                // Fan and bypass move toward their commands through the first-order lag in
                // Approach, using the configured response times.
                ts.Fan = Approach(ts.Fan, capacity, d.ResponseSeconds, dt);
                ts.Bypass = Approach(ts.Bypass, bypassCommand, d.BypassValve.ResponseSeconds, dt);
                // The basin model runs only when quality is Good. Its target is wet bulb plus
                // design approach, and the effective bypass is the bypass fraction times the valve
                // flow coefficient. Otherwise the basin temperature is held and the supplied,
                // removed and residual values are zero.
                var (leaving, supplied, removed, residual) = quality == SystemPointQuality.Good ? AssemblyWaterPhysics.Basin(ts.Temperature, heat.Values.Sum(), loopFlow, circuit.Cp, tower.BasinMassKg, dt, wetBulb + d.DesignApproachKelvin, tower.ConductanceKwPerKelvin, d.RatedHeatRejectionKw, ts.Fan, ts.Bypass * (d.BypassValve.Enabled ? d.BypassValve.FlowCoefficient : 0)) : (ts.Temperature, 0, 0, 0);
                // The tower's leaving water becomes the circuit's entering water.
                ts.Temperature = leaving; entering = leaving;
                // The tower's return temperature adds heat divided by flow times cp; 225 kW at 10
                // kg/s and cp 4.18 adds about 5.38 K.
                towers.Add(new(tower.OwnerMachineId, tower.TowerNumber, entering, entering + (loopFlow > 0 ? heat.Values.Sum() / (loopFlow * circuit.Cp) : 0), loopFlow, supplied, removed, residual, ts.Fan * 100, ts.Bypass * 100, quality));
            }
            double? chain = entering;
            foreach (var id in circuit.Order)
            {
                double rate = flow[id];
                double contribution = quality == SystemPointQuality.Good ? heat[id] : 0;
                // In parallel loops each machine restarts from the entering temperature instead of
                // the previous outlet.
                if (parallel) chain = entering;
                // Outlet is inlet plus heat divided by flow times cp. For example, −180 kW at 8
                // kg/s and cp 4.18 lowers it by about 5.38 K. Both temperatures are null when the
                // chain is null or quality is not Good.
                double? inlet = chain is null || quality != SystemPointQuality.Good ? null : chain, outlet = inlet is null ? null : rate > 0 ? inlet + contribution / (rate * circuit.Cp) : inlet;
                // A machine with no flow keeps the temperatures from its previous sample instead
                // of null or chained values.
                if (rate == 0)
                {
                    var circulating = Water.Single(w => w.Loop == circuit.Loop && w.MachineId == id);
                    inlet = circulating.InletCelsius; outlet = circulating.OutletCelsius;
                }
                // Reported only for flowing branches with both temperatures known and Good
                // quality: flow times cp times the temperature rise, minus the applied
                // contribution.
                double? heatToWater = rate > 0 && inlet is not null && outlet is not null && quality == SystemPointQuality.Good ? rate * circuit.Cp * (outlet.Value - inlet.Value) - contribution : null;
                // Unmet load is demand minus applied contribution. Flow quality comes from the
                // service per machine, or else from the plant quality.
                result.Add(new(circuit.Loop, id, inlet, outlet, rate, contribution, demand[id] - contribution, heatToWater, quality, SimulationTime) { FlowQuality = serviceRuntime is null ? plantQuality : serviceRuntime.FlowQualities[id] });
                // The sign is flipped so the later condenser circuit sees removed heat as a
                // positive load.
                if (circuit.Loop == "Evaporator") evaporatorLoad[id] = -contribution;
                // In series the next machine's inlet is this machine's outlet; a null outlet makes
                // every later inlet null.
                chain = outlet;
            }
        }
        // All circuits are published together, then the test loads and module signals advance from
        // the new samples.
        Water = result.AsReadOnly(); Pressure = pressure.AsReadOnly(); Towers = towers.AsReadOnly();
        AdvanceTestLoad();
        AdvanceIndependentLoads();
        UpdateModuleSignals();
    }
    /// <summary>
    /// True only when the machine's proven output for the loop exists, has Good quality and is
    /// true. The loop name is lower-cased in the output id, as in
    /// "system/water-systems/evaporator/proven".
    /// </summary>
    private bool IsProven(string machineId, string loop) => Machines.Single(m => m.InstanceId == machineId).Snapshot.Outputs.TryGetValue($"system/water-systems/{loop.ToLowerInvariant()}/proven", out var v) && v.Quality == SystemPointQuality.Good && v.BooleanValue;

    public void SetInput(PlantCompositionProject draft, string machineId, string point, double value)
    {
        lock (_gate)
            _logic.SetInput(draft, machineId, new SystemPointId(point), value);
    }

    /// <summary>
    /// Writes four manual inputs for one compressor: demand, interlock, power available and fault.
    /// It is refused while external controllers own the run, when demand is outside 0–100 %, when
    /// the device is not one of the machine's compressors, or when any of the four points cannot be
    /// set manually.
    /// </summary>
    public void SetCompressor(
        PlantCompositionProject draft,
        string machineId,
        string deviceId,
        double demand,
        bool interlock,
        bool power,
        bool fault)
    {
        lock (_gate)
        {
            if (UsesExternalControllers) throw new InvalidOperationException("External controllers own compressor commands for this run.");
            if (!double.IsFinite(demand) || demand is < 0 or > 100) throw new ArgumentException("Compressor demand must be between 0 and 100 percent.");
            var machine = Machines.Single(m => m.InstanceId == machineId);
            string[] ids = [deviceId + "/points/Demand", machine.AssemblyInterlockInput(deviceId),
                PlantMachineLogicRuntime.AssemblyPoint(deviceId + "-PowerAvailable"),
                PlantMachineLogicRuntime.AssemblyPoint(deviceId + "-FaultActive")];
            if (!machine.CaptureCompressors().Any(c => c.DeviceId == deviceId) ||
                ids.Any(id => !machine.CanSetAssemblyInput(new SystemPointId(id))))
                throw new InvalidOperationException(
                    "Select a local compressor with manual command ownership.");
            // The draft is checked only after the command-ownership checks pass.
            _logic.RequireCurrent(draft);
            // Zip pairs the point ids with their values in the same order: demand as given, then 1
            // or 0 for each flag. SetInput re-enters _gate, which the reentrant lock allows.
            foreach (var x in ids.Zip(new[] { demand, interlock ? 1d : 0d, power ? 1d : 0d,
                fault ? 1d : 0d }))
                SetInput(draft, machineId, x.First, x.Second);
        }
    }

    /// <summary>
    /// Tears the run down under _gate: channel hosts, logic runtime, water services, module
    /// controls, circuits, packages, samples, towers, test loads and replay history. RecordReplay,
    /// UseStartupCapacityFeedback and event subscriptions are left unchanged.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            StopChannels();
            _logic.Dispose();
            _waterServices.Clear();
            _moduleControls.Clear(); _enablePoints.Clear(); ModuleStates = [];
            _circuits.Clear();
            _packages.Clear();
            Water = [];
            _towerStates.Clear(); Pressure = []; Towers = [];
            ClearTestLoad();
            ResetReplay();
            PreparedContext = null;
            ActiveContext = null;
        }
    }

    /// <summary>
    /// Builds a new snapshot array on each read, stamped with the current simulation time.
    /// </summary>
    public IReadOnlyList<AssemblyIndependentLoadSample> IndependentLoads =>
        _independentLoads.Select(p => new AssemblyIndependentLoadSample(p.Key, p.Value.Input.Kilowatts, p.Value.Input.MassKg, p.Value.ReturnCelsius, p.Value.Input.LeavingSetpointCelsius, p.Value.ResidualKj, p.Value.Quality, SimulationTime) { Balance = p.Value.Balance }).ToArray();

    /// <summary>
    /// The source temperature defaults to 35 °C. The generation passed as 0 is overwritten in
    /// ConfigureIndependentLoad.
    /// </summary>
    public void SetIndependentTestLoad(string machineId, double loadKw, double massKg, double initialCelsius, double targetCelsius, double sourceCelsius = 35) =>
        ConfigureIndependentLoad(new(machineId, loadKw, massKg, initialCelsius, targetCelsius, 0, sourceCelsius));

    /// <summary>
    /// Validates the input, requires the machine to sit in an Independent evaporator circuit, then
    /// adds or updates its load. An update keeps the existing generation; a new machine gets the
    /// next one. A first load on A gets 1, a change to A stays 1, and a load on B gets 2.
    /// </summary>
    internal void ConfigureIndependentLoad(TelteRex.Models.AssemblyReplayIndependentLoad input)
    {
        // A null SourceCelsius passes and selects the step in HistoricalLoadStep; a non-finite
        // source throws.
        if (!double.IsFinite(input.Kilowatts) || input.Kilowatts < 0 || !double.IsFinite(input.MassKg) || input.MassKg <= 0 || !double.IsFinite(input.InitialCelsius) || !double.IsFinite(input.LeavingSetpointCelsius) || input.SourceCelsius is double source && !double.IsFinite(source))
            throw new ArgumentException("Independent load, positive mass and temperatures must be finite.");
        // SingleOrDefault throws if the machine appears in more than one evaporator circuit.
        var circuit = _circuits.SingleOrDefault(c => c.Loop == "Evaporator" && c.Order.Contains(input.MachineId)) ?? throw new InvalidOperationException("An independent test load requires that module's independent evaporator boundary.");
        if (circuit.Settings.Arrangement != "Independent") throw new InvalidOperationException("An independent test load requires that module's independent evaporator boundary.");
        long generation = _independentLoads.TryGetValue(input.MachineId, out var existing) ? existing.Input.Generation : ++_loadGeneration;
        input = input with { Generation = generation };
        // An update replaces only the input, so the current return temperature and residual carry
        // over.
        if (existing is null) _independentLoads.Add(input.MachineId, new(input));
        else existing.Input = input;
    }

    /// <summary>
    /// Removing a load does not change the generation counter.
    /// </summary>
    public void ClearIndependentTestLoad(string machineId) => _independentLoads.Remove(machineId);

    /// <summary>
    /// Condenser circuits use their stored inlet. An independent evaporator with a load uses that
    /// load's return temperature. Other evaporator circuits use the plant test return temperature
    /// when one is active, and otherwise the inlet.
    /// </summary>
    private double TestEntering(WaterCircuit circuit)
    {
        if (circuit.Loop != "Evaporator") return circuit.Inlet;
        return circuit.Settings.Arrangement == "Independent" && _independentLoads.TryGetValue(circuit.Order[0], out var load) ? load.ReturnCelsius : _testReturnCelsius ?? circuit.Inlet;
    }
    /// <summary>
    /// Steps each independent load from its machine's new evaporator sample. With a source
    /// temperature it uses the sensible balance model; without one it uses HistoricalLoadStep. Bad
    /// quality skips the step, keeping the return temperature, and in source mode sets the residual
    /// to NaN.
    /// </summary>
    private void AdvanceIndependentLoads()
    {
        foreach (var (id, load) in _independentLoads)
        {
            var circuit = _circuits.Single(c => c.Loop == "Evaporator" && c.Order.Contains(id));
            var water = Water.Single(w => w.Loop == "Evaporator" && w.MachineId == id);
            load.Quality = water.Quality; load.Balance = null;
            // In source mode the flow quality must also be Good, because the balance uses the flow
            // rate.
            if (load.Input.SourceCelsius is { } && load.Quality == SystemPointQuality.Good) load.Quality = water.FlowQuality;
            if (load.Quality != SystemPointQuality.Good)
            {
                if (load.Input.SourceCelsius is not null) load.ResidualKj = double.NaN;
            }
            else if (load.Input.SourceCelsius is double source)
            {
                load.Balance = AssemblyWaterPhysics.SensibleLoad(load.Input.Kilowatts, water.HeatToWaterKw, water.FlowKgPerSecond, circuit.Cp, load.Input.MassKg, load.ReturnCelsius, source, TickMilliseconds / 1000.0);
                load.ReturnCelsius = load.Balance.ReturnCelsius;
                load.ResidualKj = load.Balance.ResidualKj;
            }
            else (load.ReturnCelsius, load.ResidualKj) = HistoricalLoadStep(load.Input.Kilowatts, water.HeatToWaterKw, load.ReturnCelsius, load.Input.MassKg, circuit.Cp);
        }
    }

    public IReadOnlyList<MachineSignalLinkObservation> SignalLinkObservations => _logic.SignalLinkObservations;

    /// <summary>
    /// With protocol enable the TCP endpoint signal is used. Otherwise it uses the DI point with
    /// the Enable role, then the PlantTest scenario's enableRequest mapping, and finally an empty
    /// string.
    /// </summary>
    public static string ResolveModuleEnable(SystemIntegrationProjectPackage package) => package.PlantTopology.ProtocolEnable is null ? AssemblyModuleIoRoles.Find(package, "DI", "Enable") ?? package.PlantTest?.Scenario["pointMappings"]?["enableRequest"]?.GetValue<string>() ?? "" : ModuleEnableTcpEndpoint.Signal.Value;

    /// <summary>
    /// For each machine it takes the draft binding, or creates one with ExternalSupervisor
    /// authority for protocol-enabled machines. It configures the machine with the binding and
    /// stores a copy. Every machine gets an enable point id, bound or not.
    /// </summary>
    private void PrepareModuleControls(PlantCompositionProject draft)
    {
        foreach (var machine in Machines)
        {
            var binding = draft.ModuleControls?.Modules.SingleOrDefault(m => m.MachineId == machine.InstanceId);
            if (machine.ProtocolEnableState is not null && binding is null)
                binding = new() { MachineId = machine.InstanceId, EnableAuthority = AssemblyEnableAuthority.ExternalSupervisor, EnableRequestPointId = ModuleEnableTcpEndpoint.Signal.Value };
            if (binding is not null)
            {
                machine.ConfigureModuleEnable(binding); _moduleControls.Add(machine.InstanceId, ProjectSystemDesignService.Copy(binding));
            }
            _enablePoints[machine.InstanceId] = binding?.EnableRequestPointId ?? ResolveModuleEnable(_packages[machine.InstanceId]);
        }
    }

    /// <summary>
    /// Needs the prepared draft and an active plant. A machine without a binding accepts only
    /// Manual authority and has 1 or 0 written straight to its enable point; a bound machine goes
    /// through WriteModuleEnable with the given authority.
    /// </summary>
    public void SetModuleEnable(PlantCompositionProject draft, string machineId, bool enabled, AssemblyEnableAuthority authority = AssemblyEnableAuthority.Manual)
    {
        lock (_gate)
        {
            _logic.RequireCurrent(draft); if (!IsActive) throw new InvalidOperationException("Activate the assembly first.");
            var machine = Machines.Single(m => m.InstanceId == machineId);
            if (!_moduleControls.ContainsKey(machineId))
            {
                if (authority != AssemblyEnableAuthority.Manual) throw new InvalidOperationException("Configure PlantTest ownership before scheduling this module.");
                machine.SetInput(new(_enablePoints[machineId] ?? ""), enabled ? 1 : 0, SimulationTime); return;
            }
            machine.WriteModuleEnable(enabled, authority, SimulationTime);
        }
    }

    /// <summary>
    /// Rebuilds every machine's module sample and module signals: enable state, compressor
    /// availability, capacity evaluation and running state. It then pushes each machine its own
    /// water control signals.
    /// </summary>
    private void UpdateModuleSignals()
    {
        List<AssemblyModuleSample> samples = [];
        foreach (var machine in Machines)
        {
            var binding = _moduleControls.GetValueOrDefault(machine.InstanceId); var id = _enablePoints.GetValueOrDefault(machine.InstanceId);
            var enable = machine.CapturePoints().Points.FirstOrDefault(p => p.Definition.Id.Value == id)?.State;
            var protocol = machine.ProtocolEnableState;
            // Protocol enable state wins over the mapped enable point. With neither, quality is
            // Disabled.
            var quality = protocol?.Quality ?? enable?.Quality ?? SystemPointQuality.Disabled;
            // Enabled is known only when quality is Good and the value is a bool. Good with true
            // gives true; a numeric value gives null.
            bool? enabled = quality == SystemPointQuality.Good && ((protocol?.Value ?? enable?.Value) is bool value) ? value : null;
            var availability = machine.CaptureAvailability(binding?.OutOfServiceCompressors ?? new Dictionary<string, string>(), SimulationTime);
            var result = AssemblyModuleCapacity.Evaluate(enabled, quality, availability);
            // True if any availability entry is RUNNING, otherwise null if any state is unknown,
            // otherwise false.
            bool? running = availability.Any(m => m.State == "RUNNING") ? true : availability.Any(m => m.State is null) ? null : false;
            samples.Add(new(machine.InstanceId, id, binding?.EnableAuthority, enabled, running, result.EligibleCount, result.RunningReadyCount, result.Satisfied, result.Quality, result.Reason, SimulationTime, availability));
            machine.SetModuleSignals(AssemblyControlSignals.Definitions.Where(d => d.Scope == AssemblyControlSignalScope.Module).Select(d =>
            {
                // Maps each module role to a value: enable roles and running give 1 or 0, the
                // count roles give counts, and maximum-capacity gives 1 or 0 only when the
                // evaluation quality is Good. Unknown roles, or an unknown state, give null.
                int? value = d.Role is "enable-request" or "enable-active" ? enabled is null ? null : enabled.Value ? 1 : 0 : d.Role == "running" ? running is null ? null : running.Value ? 1 : 0 : d.Role == "available-compressor-count" ? result.EligibleCount : d.Role == "running-compressor-count" ? result.RunningReadyCount : d.Role == "maximum-capacity" ? result.Quality == SystemPointQuality.Good ? result.Satisfied ? 1 : 0 : null : null;
                double? numeric = value is null ? null : value.Value;
                bool enableRole = d.Role is "enable-request" or "enable-active";
                var raw = enableRole ? protocol : null;
                // Enable roles with protocol state take its quality, timestamp and writer. Other
                // roles are Invalid when their value is null and Good otherwise.
                return new AssemblyControlValue($"assembly-module/{d.Role}", machine.InstanceId, d.Role, d.DisplayName, d.UnitId, numeric, raw?.Quality ?? (numeric is null ? SystemPointQuality.Invalid : SystemPointQuality.Good), raw?.TimestampUtc ?? SimulationTime, enableRole ? raw?.LastWriter ?? enable?.LastWriter ?? "Unmapped enable" : "Available compressor set / accepted family demand", result.Reason);
            }));
        }
        ModuleStates = samples;
        // Materialised once so every machine receives signals from the same pass.
        var water = WaterControlSignals().ToArray();
        foreach (var machine in Machines) machine.SetWaterControlSignals(water.Where(s => s.MachineId == machine.InstanceId));
    }

    /// <summary>
    /// Recomputed on each read from the machines' module signals plus the current water signals.
    /// </summary>
    public IReadOnlyList<AssemblyControlValue> ControlSignals => Machines.SelectMany(m => m.ModuleSignals).Concat(WaterControlSignals()).ToArray();
    /// <summary>
    /// Lazily yields water signals: flow proven and flow for each sample, then pump, branch
    /// request, path and valve signals for each water service. Values come from the current Water
    /// and service samples.
    /// </summary>
    private IEnumerable<AssemblyControlValue> WaterControlSignals()
    {
        foreach (var water in Water)
        {
            var radiation = Machines.First(m => m.InstanceId == water.MachineId).Snapshot.Outputs.GetValueOrDefault($"system/water-systems/{water.Loop.ToLowerInvariant()}/proven");
            // Proof is 1 or 0 only when the proven output is Good. A missing output yields null
            // with Disabled quality.
            yield return new($"assembly-water/{water.Loop.ToLowerInvariant()}/flow-proven", water.MachineId, "flow-proven", $"{water.Loop} / Water Flow Proven", "boolean", radiation?.Quality == SystemPointQuality.Good ? radiation.BooleanValue ? 1 : 0 : null, radiation?.Quality ?? SystemPointQuality.Disabled, SimulationTime, "Module water confirmation", "Module-owned proof and configured delay");
            // Flow is published only when its quality is Good; otherwise the value is null.
            yield return new($"assembly-water/{water.Loop.ToLowerInvariant()}/water-flow", water.MachineId, "water-flow", $"{water.Loop} / Water Flow", "kg_s", water.FlowQuality != SystemPointQuality.Good ? null : water.FlowKgPerSecond, water.FlowQuality, SimulationTime, "Assembly water balance", _circuits.First(c => c.Loop == water.Loop && c.Order.Contains(water.MachineId)).Settings.Service?.FlowMode.ToString() ?? "Module design or configured hydraulic flow");
        }
        // Uses the mapped point's engineering unit id, falling back to "boolean" when there is no
        // sample, point or unit.
        string Unit(AssemblyWaterSignalSample? sample) => sample is null ? "boolean" : Machines.First(m => m.InstanceId == sample.MachineId).CapturePoints().Points.FirstOrDefault(p => p.Definition.Id.Value == sample.PointId)?.Definition.EngineeringUnit?.Id ?? "boolean";
        foreach (var service in WaterServices)
        {
            // Evidence comes from the first circuit on the service's loop.
            var evidence = _circuits.First(c => c.Loop == service.Loop).Settings.Service!;
            // Signals without their own evidence owner are attributed to the first branch's
            // machine, or to an empty id when there are no branches.
            var owner = service.Branches.FirstOrDefault()?.MachineId ?? "";
            AssemblyControlValue Value(string module, string role, string unit, double? value, SystemPointQuality quality, string reason) => new($"assembly-water/{service.Loop.ToLowerInvariant()}/{role}", module, role, $"{service.Loop} / {role}", unit, value, quality, SimulationTime, service.FlowMode.ToString(), reason);
            yield return Value(evidence.PumpEnableRequest is { } enableOwner ? enableOwner.MachineId : owner, "pump-enable-request", "boolean", service.PumpEnableRequest ? 1 : 0, SystemPointQuality.Good, service.Reason);
            yield return Value(evidence.PumpCommandApplied is { } commandOwner ? commandOwner.MachineId : owner, "pump-command-applied", Unit(service.PumpCommand), service.PumpCommand?.Value, service.PumpCommand?.Quality ?? SystemPointQuality.Disabled, service.PumpCommand?.Source ?? "Unmapped");
            yield return Value(evidence.PumpRunningProof is { } runningOwner ? runningOwner.MachineId : owner, "pump-running-proof", "boolean", service.PumpRunningProof?.Value, service.PumpRunningProof?.Quality ?? SystemPointQuality.Disabled, service.PumpRunningProof?.Source ?? "No running proof mapped");
            foreach (var branch in service.Branches)
            {
                yield return Value(branch.MachineId, "water-request", "boolean", branch.Request.Value, branch.Request.Quality, branch.Request.Source);
                yield return Value(branch.MachineId, "water-path-open-request", "boolean", branch.PathOpenRequest ? 1 : 0, SystemPointQuality.Good, "Separate path request");
                foreach (var valve in branch.Valves)
                {
                    yield return Value(branch.MachineId, $"valve/{valve.Id}/command", Unit(valve.Command), valve.Command.Value, valve.Command.Quality, valve.Command.Source);
                    yield return Value(branch.MachineId, $"valve/{valve.Id}/position", "percent", valve.PositionPercent, valve.Quality, valve.Command.Source);
                    yield return Value(branch.MachineId, $"valve/{valve.Id}/open", "boolean", valve.OpenProven ? 1 : 0, valve.Quality, "Position/limit proof after configured delay");
                }
            }
        }
    }

    internal void AdvanceIsolatedReplay(PlantCompositionProject privateDraft)
    {
        // Offline replay must not record and must not run alongside external controllers, and it
        // skips the draft check, because it advances the private draft it was activated with.
        if (RecordReplay || UsesExternalControllers) throw new InvalidOperationException("Only a private offline replay can use the prepared replay clock.");
        _logic.Advance(privateDraft, 1, PublishWater, CalculateWater, verifyDraft: false);
    }
    /// <summary>
    /// Clears all replay history and budgets and resets the load generation, so the next activation
    /// records from scratch.
    /// </summary>
    private void ResetReplay()
    { _replayFrames.Clear(); _replayInputs.Clear(); _replayChanges.Clear(); _replayUnavailable = ""; _replayInputCount = 0; _replayLoad = null; _loadGeneration = 0; }
    /// <summary>
    /// Records which inputs changed since the last tick, comparing each "module/point" with its
    /// last value. Once 200000 frames or 500000 changed inputs are reached, recording stops for the
    /// activation and the stored frames and input history are dropped.
    /// </summary>
    private void CaptureReplayBeforeTick()
    {
        if (!RecordReplay || _replayUnavailable.Length > 0) return;
        if (_replayFrames.Count >= 200000 || _replayInputCount >= 500000)
        {
            _replayUnavailable = "Activation history exceeded the replay budget. Stop and activate a fresh plant before recording a shorter test.";
            _replayFrames.Clear();
            _replayInputs.Clear();
            return;
        }
        _replayChanges = [];
        foreach (var input in Machines.SelectMany(m => m.CaptureReplayInputs()))
        {
            var key = input.ModuleId + "/" + input.PointId;
            if (!_replayInputs.TryGetValue(key, out var previous) || previous != input)
            {
                _replayChanges.Add(input);
                _replayInputs[key] = input;
            }
        }
        _replayInputCount += _replayChanges.Count;
    }
    private void CaptureReplayAfterTick()
    {
        if (!RecordReplay || _replayUnavailable.Length > 0) return;
        // Tick index is elapsed simulated milliseconds divided by tick length, rounded; 2500 ms at
        // 500 ms per tick gives 5.
        long afterTick = (long)Math.Round((SimulationTime - DateTime.UnixEpoch).TotalMilliseconds / TickMilliseconds);
        // A full checkpoint is stored at tick 1 and every tenth tick, with an empty string
        // otherwise. Each frame also keeps a copy of the independent load inputs.
        _replayFrames.Add(new(afterTick, _replayChanges, _replayLoad, afterTick == 1 || afterTick % 10 == 0 ? AssemblyReplayService.Checkpoint(this) : "") { IndependentLoads = _independentLoads.Values.Select(l => l.Input).ToList() });
    }

    /// <summary>
    /// Copies the frames and returns them with run metadata. The capture is Complete only when
    /// recording never hit the budget, frames exist and the first frame is tick 1. TestStartTick
    /// uses the same rounding as the frame ticks.
    /// </summary>
    public AssemblyReplayCapture CaptureReplay(string runId, DateTime testStart)
    {
        lock (_gate)
        {
            var frames = _replayFrames.ToList();
            // Gives the copy a final checkpoint without changing the stored frames.
            if (frames.Count > 0 && frames[^1].Checkpoint.Length == 0) frames[^1] = frames[^1] with { Checkpoint = AssemblyReplayService.Checkpoint(this) };
            return new()
            {
                RunId = runId,
                ActivationId = ActiveContext?.ActivationId ?? "",
                TickMilliseconds = TickMilliseconds,
                TestStartTick = (long)Math.Round((testStart - DateTime.UnixEpoch).TotalMilliseconds / TickMilliseconds),
                Complete = _replayUnavailable.Length == 0 && frames.Count > 0 && frames[0].Tick == 1,
                UnavailableReason = _replayUnavailable,
                ExternalCommands = UsesExternalControllers,
                Frames = frames
            };
        }
    }

    /// <summary>
    /// Unlike CaptureReplay, this rewrites the last stored frame so it carries a full checkpoint.
    /// </summary>
    internal void SealReplayCheckpoint()
    {
        if (_replayFrames.Count > 0)
            _replayFrames[^1] = _replayFrames[^1] with { Checkpoint = AssemblyReplayService.Checkpoint(this) };
    }

    public AssemblyLoadBalance? TestLoadBalance { get; private set; }
    public double TestLoadEnergyResidualKj { get; private set; }
    /// <summary>
    /// The source temperature defaults to 35 °C. The generation passed as 0 is overwritten in
    /// ConfigureTestLoad.
    /// </summary>
    public void SetTestLoad(double loadKw, double returnMassKg, double initialCelsius, double sourceCelsius = 35) =>
        ConfigureTestLoad(new(loadKw, returnMassKg, initialCelsius, 0, sourceCelsius));
    /// <summary>
    /// Requires exactly one evaporator circuit. Reconfiguring an active load changes its parameters
    /// but keeps the simulated return temperature and generation; only a load started while none is
    /// active gets a new generation and starts at the initial temperature.
    /// </summary>
    internal void ConfigureTestLoad(TelteRex.Models.AssemblyReplayLoad input)
    {
        if (!double.IsFinite(input.Kilowatts) || input.Kilowatts < 0 || !double.IsFinite(input.MassKg) || input.MassKg <= 0 || !double.IsFinite(input.InitialCelsius) || input.SourceCelsius is double source && !double.IsFinite(source)) throw new ArgumentException("Test load, return volume and temperature must be finite; return mass must be positive.");
        if (_circuits.Count(c => c.Loop == "Evaporator") != 1) throw new InvalidOperationException("A plant load test requires one common chilled-water loop.");
        if (_testReturnCelsius is null) _loadGeneration++;
        _replayLoad = input with { Generation = _loadGeneration };
        _testReturnCelsius ??= input.InitialCelsius;
    }
    /// <summary>
    /// Also removes every independent test load, not only the plant load.
    /// </summary>
    public void ClearTestLoad() { _testReturnCelsius = null; TestLoadBalance = null; TestLoadEnergyResidualKj = 0; _replayLoad = null; _independentLoads.Clear(); }
    /// <summary>
    /// Steps the plant load from the evaporator samples. With no load it does nothing. If any
    /// branch quality is bad (or flow quality in source mode), it keeps the return temperature and
    /// sets the source-mode residual to NaN. Otherwise it applies the sensible balance or
    /// HistoricalLoadStep to the summed branch heat.
    /// </summary>
    private void AdvanceTestLoad()
    {
        if (_testReturnCelsius is not double before || _replayLoad is null) return;
        var circuit = _circuits.Single(c => c.Loop == "Evaporator");
        var loopWater = Water.Where(w => w.Loop == "Evaporator").ToArray();
        TestLoadBalance = null;
        if (loopWater.Any(w => w.Quality != SystemPointQuality.Good || (_replayLoad.SourceCelsius.HasValue && w.FlowQuality != SystemPointQuality.Good)))
        {
            if (_replayLoad.SourceCelsius.HasValue) TestLoadEnergyResidualKj = double.NaN;
            return;
        }
        double heat = loopWater.Sum(w => w.HeatToWaterKw);
        if (_replayLoad.SourceCelsius is double source)
        {
            // Uses the same loop-flow rule as CalculateWater: the branch sum for parallel loops,
            // the first branch's flow otherwise.
            double flow = circuit.Settings.Arrangement == "Parallel" ? loopWater.Sum(w => w.FlowKgPerSecond) : loopWater[0].FlowKgPerSecond;
            TestLoadBalance = AssemblyWaterPhysics.SensibleLoad(_replayLoad.Kilowatts, heat, flow, circuit.Cp, _replayLoad.MassKg, before, source, TickMilliseconds / 1000.0);
            _testReturnCelsius = TestLoadBalance.ReturnCelsius;
            TestLoadEnergyResidualKj = TestLoadBalance.ResidualKj;
            return;
        }
        (double next, double residual) = HistoricalLoadStep(_replayLoad.Kilowatts, heat, before, _replayLoad.MassKg, circuit.Cp);
        _testReturnCelsius = next;
        TestLoadEnergyResidualKj = residual;
    }

    /// <summary>
    /// Energy over one tick is (requested + heat) × seconds. For example, 100 kW requested and −80
    /// kW heat over 1 s gives 20 kJ, which raises 1000 kg at cp 4.18 by about 0.0048 K. The
    /// residual recomputes the stored energy minus that input, so only floating-point rounding
    /// remains.
    /// </summary>
    private (double Next, double Residual) HistoricalLoadStep(double requested, double heat, double before, double mass, double cp)
    {
        double heatLoad = (requested + heat) * TickMilliseconds / 1000.0;
        double after = before + heatLoad / (mass * cp);
        return (after, (after - before) * mass * cp - heatLoad);
    }


    /// <summary>
    /// Loop name, machine water order, inlet temperature, design flow, heat capacity and the
    /// draft's loop settings for one circuit.
    /// </summary>
    private sealed record WaterCircuit(string Loop, string[] Order, double Inlet, double Flow, double Cp, PlantAssemblyWaterLoop Settings);
    /// <summary>
    /// Checks that hydraulic and tower command points exist with usable types before any tick runs.
    /// Isolation points are checked only when the loop has no water service. For shared towers it
    /// also validates the tower's settings and creates its state.
    /// </summary>
    private void PrepareWaterPhysics()
    {
        foreach (var circuit in _circuits) if (circuit.Settings.Hydraulics is { } hydraulic)
        {
            RequireCommand(hydraulic.PumpMachineId, hydraulic.PumpPointId);
            if (circuit.Settings.Service is null) foreach (var branch in hydraulic.Branches.Where(b => !string.IsNullOrWhiteSpace(b.IsolationPointId))) RequireCommand(branch.MachineId, branch.IsolationPointId!);
        }
        foreach (var circuit in _circuits) if (circuit.Settings.SharedTower is { } shared)
        {
            // The tower must be enabled and saved under the owning machine with the selected
            // number.
            var t = _packages[shared.OwnerMachineId].PlantTopology.CoolingTowers.SingleOrDefault(t => t.Number == shared.TowerNumber && t.Enabled) ?? throw new InvalidDataException("Select an enabled cooling tower saved in the owning machine.");
            RequireCommand(shared.OwnerMachineId, t.CapacityCommandPointId);
            if (!string.IsNullOrWhiteSpace(t.EnableCommandPointId)) RequireCommand(shared.OwnerMachineId, t.EnableCommandPointId!);
            if (t.BypassValve.Enabled) RequireCommand(shared.OwnerMachineId, t.BypassValve.CommandPointId);
            if (!string.IsNullOrWhiteSpace(t.WetBulbTemperaturePointId)) RequirePoint(shared.OwnerMachineId, t.WetBulbTemperaturePointId!, "degC");
            // Rejects non-finite values, negative response times or approach, non-positive rated
            // rejection, fail positions outside 0–100 and flow coefficients outside 0–1.
            if (new[] { t.ResponseSeconds, t.RatedHeatRejectionKw, t.DesignWetBulbTemperatureCelsius, t.DesignApproachKelvin, t.BypassValve.ResponseSeconds, t.BypassValve.FailPositionPercent, t.BypassValve.FlowCoefficient }.Any(v => !double.IsFinite(v)) || t.ResponseSeconds < 0 || t.RatedHeatRejectionKw <= 0 || t.DesignApproachKelvin < 0 || t.BypassValve.ResponseSeconds < 0 || t.BypassValve.FailPositionPercent is < 0 or > 100 || t.BypassValve.FlowCoefficient is < 0 or > 1) throw new InvalidDataException("Invalid shared tower response, rating, approach or bypass settings.");
            _towerStates.Add(circuit.Loop, new(t, shared.InitialTemperatureCelsius));
        }
    }
    /// <summary>
    /// Finds a point definition on a machine, optionally requiring an engineering unit id such as
    /// "degC". It throws when the point is absent or the unit differs.
    /// </summary>
    private SystemPointDefinition RequirePoint(string machine, string point, string? unit = null)
    {
        var d = Machines.Single(m => m.InstanceId == machine).CapturePoints().Points.SingleOrDefault(p => p.Definition.Id.Value == point)?.Definition ?? throw new InvalidDataException("Select an existing machine point: " + point);
        if (unit is not null && d.EngineeringUnit?.Id != unit) throw new InvalidDataException(point + ": incompatible engineering unit.");
        return d;
    }
    /// <summary>
    /// A command must be a Boolean point or carry the unit "percent".
    /// </summary>
    private void RequireCommand(string machine, string point) { var d = RequirePoint(machine, point); if (d.DataType != SystemPointDataType.Boolean && d.EngineeringUnit?.Id != "percent") throw new InvalidDataException(point + ": select a digital command or a 0–100% analog command."); }
    /// <summary>
    /// Returns the point's numeric value. A non-Good, null or non-finite value sets quality to
    /// Invalid and returns 0.
    /// </summary>
    private double Reading(string machine, string point, ref SystemPointQuality quality)
    { var s = Machines.Single(m => m.InstanceId == machine).CapturePoints().Points.Single(p => p.Definition.Id.Value == point).State; if (s.Quality != SystemPointQuality.Good || s.Value is null || !double.IsFinite(Convert.ToDouble(s.Value))) { quality = SystemPointQuality.Invalid; return 0; } return Convert.ToDouble(s.Value); }
    /// <summary>
    /// Normalises a command to 0–1: Boolean values are divided by 1 and percent values by 100, so
    /// 75 gives 0.75. Values outside the range, such as 120, set quality to Invalid and return 0.
    /// </summary>
    private double Command(string machine, string point, ref SystemPointQuality quality)
    { var d = RequirePoint(machine, point); double value = Reading(machine, point, ref quality); int full = d.DataType == SystemPointDataType.Boolean ? 1 : 100; if (value < 0 || value > full) { quality = SystemPointQuality.Invalid; return 0; } return value / full; }
    /// <summary>
    /// First-order lag toward the target. From 0 toward 1 with a 10 s response and a 1 s step it
    /// gives 1 − e^−0.1 ≈ 0.095. A response time of zero or less jumps straight to the target.
    /// </summary>
    private static double Approach(double old, double target, double seconds, double dt) => seconds <= 0 ? target : old + (target - old) * (1 - Math.Exp(-dt / seconds));

    /// <summary>
    /// Builds a new snapshot array of service samples on each read.
    /// </summary>
    public IReadOnlyList<AssemblyWaterServiceSample> WaterServices => _waterServices.Values.Select(s => s.Sample).ToArray();
    /// <summary>
    /// Creates one service runtime per circuit that has a service, keyed by its loop name.
    /// </summary>
    private void PrepareWaterServices()
    {
        foreach (var circuit in _circuits.Where(c => c.Settings.Service is not null))
            _waterServices.Add(circuit.Loop, new(circuit.Loop, circuit.Settings, Machines));
    }
    private void PublishWaterServices()
    {
        foreach (var runtime in _waterServices.Values) runtime.Publish();
    }
    private void StepWaterServices()
    {
        // Services advance by one tick length, converted to seconds, at the current simulated
        // time.
        foreach (var runtime in _waterServices.Values) runtime.Step(SimulationTime, TickMilliseconds / 1000.0);
    }
}
