/*
 * Checks a loop's water-service plan against the module points once, at construction, and then
 * runs it tick by tick. Each Step reads a snapshot of every machine's points into _readings and
 * updates each valve's position and open proof. It then decides the pump request, including any
 * overrun after demand ends, and computes branch flows from either the hydraulic solver or the
 * prescribed values. Publish then writes the pump request, path requests and modelled valve
 * feedback back to the modules. Publish relies on the state and Sample timestamp from the latest
 * Step, so it should follow Step.
 */
using System.IO;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Slot-order control intent and verified isolation proof.</summary>
internal sealed class AssemblyWaterServiceRuntime
{
    private readonly string _loop;
    private readonly PlantAssemblyWaterLoop _settings;
    private readonly AssemblyWaterServicePlan _plan;
    private readonly Dictionary<string, PlantMachineLogicRuntime> _machines;
    /// <summary>
    /// One entry per module, added in MachineOrder order; series path and flow decisions iterate
    /// this list.
    /// </summary>
    private readonly List<Branch> _branches = [];
    /// <summary>
    /// Points this service writes itself. Resolve adds an entry when called with writer true, and
    /// the constructor checks that no read point appears here.
    /// </summary>
    private readonly List<Point> _writers = [];
    /// <summary>
    /// Snapshot keyed by machine InstanceId and point id, rebuilt at the start of every Step; Read
    /// looks values up here.
    /// </summary>
    private readonly Dictionary<(string Machine, string Point), SystemPointState> _readings = [];
    private readonly Point _pumpRequest, _pumpProof;
    private readonly Point _pumpCommand;
    /// <summary>
    /// Final pump request from the last Step, including overrun; Publish writes it to _pumpRequest.
    /// </summary>
    private bool _request;
    /// <summary>
    /// Demand from the previous Step, used to detect the falling edge that starts an overrun.
    /// </summary>
    private bool _previousDemand;
    /// <summary>
    /// Time when the pump overrun ends; null when no overrun is running.
    /// </summary>
    private DateTime? _overrunUntil;
    internal IReadOnlyDictionary<string, double> Flows { get; private set; }
    internal IReadOnlyDictionary<string, SystemPointQuality> FlowQualities { get; private set; }
    internal SystemPointQuality PumpQuality { get; private set; }
    internal AssemblyPressureSample? Pressure { get; private set; }
    internal AssemblyWaterServiceSample Sample { get; private set; }

    internal AssemblyWaterServiceRuntime(string loop, PlantAssemblyWaterLoop settings,
        IReadOnlyList<PlantMachineLogicRuntime> machines)
    {
        _loop = loop;
        _settings = settings;
        _plan = settings.Service;
        // ToDictionary throws if two machines share an InstanceId.
        _machines = machines.ToDictionary(m => m.InstanceId);
        // Set equality means each module in MachineOrder has a branch and no branch names a
        // foreign module; duplicate branches for one module are caught later by Single.
        Require(settings.MachineOrder.ToHashSet().SetEquals(_plan.Branches.Select(b => b.MachineId)), "Map one water-service branch for every module in this loop.");
        // PressureCalculated mode and a Hydraulics section must come together; neither may appear
        // without the other.
        Require((_plan.FlowMode == AssemblyFlowMode.PressureCalculated) == (settings.Hydraulics is not null), "PressureCalculated requires a pump curve; Prescribed must not also declare a hydraulic solver.");
        _pumpCommand = Resolve(_plan.PumpCommandApplied, "pump command applied", "command");
        // Optional, so null is stored through null!; when present it is resolved as a writer and
        // joins _writers.
        _pumpRequest = _plan.PumpEnableRequest is null ? null! : Resolve(_plan.PumpEnableRequest, "pump enable request", "boolean", true);
        _pumpProof = _plan.PumpRunningProof is null ? null! : Resolve(_plan.PumpRunningProof, "pump running proof", "boolean");
        // Point is a record, so this compares machine and definition by value; a null request
        // always passes.
        Require(_pumpRequest != _pumpCommand, "Pump request and applied command need separate owners and points.");
        if (settings.Hydraulics is { } hydraulic)
        {
            Require(hydraulic.PumpMachineId == _pumpCommand.Machine.InstanceId && hydraulic.PumpPointId == _pumpCommand.Definition.Id.Value,
                "The hydraulic pump and service must observe the same applied command.");
            Require(hydraulic.Branches.All(b => string.IsNullOrWhiteSpace(b.IsolationPointId)),
                "With a water service, clear hydraulic IsolationPointId mappings; the solver uses declared valve positions.");
        }
        foreach (var id in settings.MachineOrder)
        {
            var branch = _plan.Branches.Single(b => b.MachineId == id);
            Require(branch.PathKind is not AssemblyWaterPathKind.Unspecified, id + ": select isolation valves or an explicit permanently open path.");
            Require(branch.PathKind != AssemblyWaterPathKind.IsolationValves || branch.Valves.Count > 0, id + ": map the required isolation valves.");
            // Prescribed flows are checked per arrangement: Parallel needs each branch flow above
            // 0. Any other arrangement needs a common flow above 0, and a branch flow, if given,
            // must equal it within 1e-9. For example, a common flow of 2.0 with a branch flow of
            // 1.5 fails.
            if (_plan.FlowMode == AssemblyFlowMode.Prescribed)
            {
                if (settings.Arrangement == "Parallel")
                    Require(branch.PrescribedFlowKgPerSecond is > 0, id + ": enter the prescribed branch flow.");
                else Require(settings.CommonFlowKgPerSecond is > 0 &&
                    (branch.PrescribedFlowKgPerSecond is not { } branchFlow ||
                     Math.Abs(branchFlow - settings.CommonFlowKgPerSecond.Value) < 1e-9),
                    "Series flow is one common flow, not separate branch flows.");
            }
            // This sentinel id means the request comes from the module's protocol enable state,
            // not from a mapped point.
            var internalRequest = branch.WaterRequestPointId == ModuleEnableTcpEndpoint.Signal.Value;
            Require(!internalRequest || _machines[id].ProtocolEnableState is not null, "Water request needs a configured module enable endpoint.");
            // Internal and series-follower branches get no request point; Step builds their
            // request sample instead.
            var request = internalRequest || branch.FollowsSeriesWaterRequest
                ? null!
                : Resolve(id, branch.WaterRequestPointId!, "water request", "boolean");
            var pathOpen = branch.WaterPathOpenRequestPointId is null ? null! :
                Resolve(id, branch.WaterPathOpenRequestPointId, "water path open request", "boolean", true);
            Require(settings.Arrangement != "Series" || branch.PathKind == AssemblyWaterPathKind.PermanentlyOpen || pathOpen is not null,
                id + ": a valved series module needs a separate water-path request accepted by its controller, including when cooling is disabled.");
            var valves = new List<Valve>();
            foreach (var contract in branch.Valves)
            {
                var command = Resolve(id, contract.CommandPointId, "valve command",
                    contract.CommandKind == AssemblyValveCommandKind.Digital ? "digital-command" : "analog-command", writer: false);
                // With AssemblyModel feedback the service simulates the valve, so position and
                // proof are resolved as writers.
                var model = contract.FeedbackOwner == AssemblyValveFeedbackOwner.AssemblyModel;
                var position = contract.PositionFeedbackPointId is null ? null! : Resolve(id, contract.PositionFeedbackPointId, "valve position", "percent", model);
                var proof = contract.OpenProofPointId is null ? null! : Resolve(id, contract.OpenProofPointId, "valve open proof", "boolean", model);
                Require(position is not null || proof is not null, id + "/" + contract.Id + ": map position or open proof feedback.");
                // A Boolean open proof cannot stand in for valve position in pressure mode, unless
                // the service itself models the valve.
                Require(model || _plan.FlowMode != AssemblyFlowMode.PressureCalculated || position is not null,
                    "Pressure flow requires measured valve position; a Boolean open limit is not hydraulic position.");
                foreach (var feedback in new[] { position, proof }.OfType<Point>())
                {
                    if (contract.FeedbackOwner == AssemblyValveFeedbackOwner.ExistingModule)
                        Require(feedback.Machine.HasAssemblyProducer(feedback.Definition.Id),
                            "ExistingModule feedback needs an existing graph/binding/link producer; choose SuppliedFeedback for a test input.");
                    else if (contract.FeedbackOwner == AssemblyValveFeedbackOwner.SuppliedFeedback)
                        Require(feedback.Machine.CanSetAssemblyInput(feedback.Definition.Id),
                            "SuppliedFeedback requires a declared external input without another producer.");
                }
                var stuck = contract.StuckPointId is null ? null! : Resolve(id, contract.StuckPointId, "stuck fault", "boolean");
                var available = contract.FeedbackAvailablePointId is null ? null! : Resolve(id, contract.FeedbackAvailablePointId, "feedback availability", "boolean");
                Require(model || stuck is null, "A stuck-model input is only applicable to AssemblyModel feedback.");
                valves.Add(new Valve(contract, command, position!, proof!, stuck!, available!));
            }
            _branches.Add(new Branch(branch, request, pathOpen, valves));
        }
        // Everything the service reads as a request, command or fault input, plus the pump command
        // and proof. None of these may also be one of its own write destinations.
        var writeSet = _branches.SelectMany(b => new[] { b.Request }.OfType<Point>()
            .Concat(b.Valves.SelectMany(v => new[] { v.Command, v.Stuck, v.Available }.OfType<Point>()))).Append(_pumpCommand);
        if (_pumpProof is not null) writeSet = writeSet.Append(_pumpProof);
        Require(!writeSet.Any(p => _writers.Contains(p)), "A water request, command or fault input cannot also be a service feedback/request destination.");
        // Each writer point is registered with its machine as a water input.
        foreach (var point in _writers) point.Machine.RequireWaterInput(point.Definition.Id.Value, true);
        // Flow and quality dictionaries start at zero flow and Good for every branch, and the
        // sample starts at UnixEpoch until the first Step.
        Flows = _branches.ToDictionary(b => b.Contract.MachineId, _ => 0.0);
        FlowQualities = _branches.ToDictionary(b => b.Contract.MachineId, _ => SystemPointQuality.Good);
        Sample = new AssemblyWaterServiceSample(loop, _plan.FlowMode, _plan.PumpAuthority, false, false,
            null, null, "Waiting for water request and valid open proof", DateTime.UnixEpoch,
            Array.Empty<AssemblyWaterBranchSample>());
    }

    /// <summary>
    /// The null check inside Require throws before point is dereferenced.
    /// </summary>
    private Point Resolve(AssemblyScopedPoint? point, string role, string kind, bool writer = false)
    {
        Require(point is not null, "Map " + role + ".");
        return Resolve(point.MachineId, point.PointId, role, kind, writer);
    }

    /// <summary>
    /// Finds the point definition in the machine's current capture and classifies it. It is Boolean
    /// only when DataType is Boolean with unit "boolean", and percent only when DataType is
    /// FloatingPoint with unit "percent". Then it applies role rules: commands must not be
    /// equipment inputs, and feedback must not be equipment outputs. Writers must be free settable
    /// inputs and unique. Readers need an external input or a producer.
    /// </summary>
    private Point Resolve(string machine, string point, string role, string kind, bool writer = false)
    {
        Require(point is not null && _machines.ContainsKey(machine), "Map " + role + " to an existing module point.");
        var target = _machines[machine];
        var definition = target.CapturePoints().Points.SingleOrDefault(p => p.Definition.Id.Value == point)?.Definition;
        Require(definition is not null, role + ": unknown point " + point);
        var endpoint = new Point(target, definition);
        bool isBoolean = definition.DataType == SystemPointDataType.Boolean && definition.EngineeringUnit?.Id == "boolean";
        bool pct = definition.DataType == SystemPointDataType.FloatingPoint && definition.EngineeringUnit?.Id == "percent";
        // Boolean and digital-command kinds need a Boolean point, and percent and analog-command
        // kinds need a percent point; any other kind accepts either.
        bool compatible = kind switch { "boolean" or "digital-command" => isBoolean, "percent" or "analog-command" => pct, _ => isBoolean || pct };
        Require(compatible, role + ": incompatible type/unit; use Boolean or engineering 0–100% as appropriate (raw volts/register counts need an explicit adapter).");
        if (kind.Contains("command")) Require(!definition.LocalPointId.StartsWith("DigitalInput", StringComparison.Ordinal) &&
            !definition.LocalPointId.StartsWith("AnalogInput", StringComparison.Ordinal), role + ": an equipment input cannot be used as an output command.");
        if (role is "valve position" or "valve open proof" or "pump running proof")
            Require(!definition.LocalPointId.StartsWith("DigitalOutput", StringComparison.Ordinal) &&
                    !definition.LocalPointId.StartsWith("AnalogOutput", StringComparison.Ordinal),
                    role + ": use a feedback input, not an equipment output command.");
        if (writer)
        {
            Require(!definition.LocalPointId.StartsWith("DigitalOutput", StringComparison.Ordinal) &&
                !definition.LocalPointId.StartsWith("AnalogOutput", StringComparison.Ordinal) &&
                target.CanSetAssemblyInput(definition.Id),
                role + ": map a free module input; do not replace a controller output, existing graph/binding or signal-link writer.");
            Require(!_writers.Contains(endpoint), role + ": duplicate service writer.");
            _writers.Add(endpoint);
        }
        else Require(target.CanSetAssemblyInput(definition.Id) || target.HasAssemblyProducer(definition.Id),
            role + ": no declared producer or external input.");
        // These roles start flow, so a point whose graph already waits on flow would never turn
        // on.
        if (role is "water request" or "valve command" or "pump command applied")
            Require(!target.AssemblyDependsOnFlow(definition.Id),
                role + ": this graph waits for flow proof before establishing flow. Expose an independent startup request/command.");
        return endpoint;
    }

    private static void Require(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }

    /// <summary>
    /// Converts the snapshot value to a double and range-checks it against 1 for Boolean points and
    /// 100 otherwise. A Good reading that is null, non-finite or out of range becomes Invalid, as
    /// does a Boolean that is not exactly 0 or 1. For example, a percent of 120 or a Boolean of 0.5
    /// is returned as Invalid with a null value.
    /// </summary>
    private AssemblyWaterSignalSample Read(Point point)
    {
        var state = _readings[(point.Machine.InstanceId, point.Definition.Id.Value)];
        double? value = state.Value is null ? null : Convert.ToDouble(state.Value);
        var scale = point.Definition.DataType == SystemPointDataType.Boolean ? 1 : 100;
        var quality = state.Quality;
        if (quality == SystemPointQuality.Good &&
            (!value.HasValue || !double.IsFinite(value.Value) || value < 0 || value > scale ||
             (scale == 1 && value is not (0.0 or 1.0)))) quality = SystemPointQuality.Invalid;
        return new AssemblyWaterSignalSample(point.Machine.InstanceId, point.Definition.Id.Value,
            quality == SystemPointQuality.Good ? value : null, quality, state.LastWriter, state.TimestampUtc);
    }

    /// <summary>
    /// True only for a Good sample whose value is exactly 1; a null sample counts as off.
    /// </summary>
    private static bool On(AssemblyWaterSignalSample? p) => p?.Quality == SystemPointQuality.Good && p.Value == 1;

    /// <summary>
    /// Updates one valve for this tick. Quality starts from the command quality for modelled valves
    /// and from Good otherwise. A bad stuck sample or a missing availability signal then makes it
    /// Invalid.
    /// </summary>
    private void StepValve(Valve v, double dt)
    {
        var c = v.Contract;
        var command = Read(v.Command);
        bool available = v.Available is null || On(Read(v.Available));
        var stuckSample = v.Stuck is null ? null : Read(v.Stuck);
        bool stuck = On(stuckSample);
        var q = c.FeedbackOwner == AssemblyValveFeedbackOwner.AssemblyModel
            ? command.Quality : SystemPointQuality.Good;
        if ((stuckSample is not null && stuckSample.Quality != SystemPointQuality.Good) || !available) q = SystemPointQuality.Invalid;
        // An invalid command reads as 0. A digital command is scaled to 0 or 100 after optional
        // inversion, so an inverted command of 1 gives a target of 0.
        var target = command.Value ?? 0;
        if (c.CommandKind == AssemblyValveCommandKind.Digital) target = (c.InvertDigitalCommand ? 1 - target : target) * 100;
        bool proven;
        if (c.FeedbackOwner == AssemblyValveFeedbackOwner.AssemblyModel)
        {
            if (q == SystemPointQuality.Good)
            {
                // With zero travel time the position jumps to the target. Otherwise it moves
                // toward the previous tick's target by at most 100*dt/TravelSeconds. For example,
                // 20 s travel with dt 0.5 gives 2.5% per tick. Movement happens only after a
                // valid, unstuck previous tick, and an invalid tick freezes the position.
                if (c.TravelSeconds == 0 && !stuck) v.PositionPercent = target;
                else if (v.PreviousValid && !v.PreviousStuck && !stuck)
                {
                    var limit = 100 * dt / Math.Max(c.TravelSeconds, double.Epsilon);
                    v.PositionPercent += Math.Clamp(v.PreviousTarget - v.PositionPercent, -limit, limit);
                }
            }
            proven = v.PositionPercent >= c.FullyOpenThresholdPercent;
        }
        else
        {
            var posSample = v.Position is null ? null : Read(v.Position);
            var proofSample = v.Proof is null ? null : Read(v.Proof);
            if ((posSample is not null && posSample.Quality != SystemPointQuality.Good) ||
                (proofSample is not null && proofSample.Quality != SystemPointQuality.Good)) q = SystemPointQuality.Invalid;
            // A measured position overrides the stored one. Without a position point, the position
            // is 100 or 0 from the (possibly inverted) proof. With a position point but an invalid
            // value, the last position is kept.
            var fb = posSample?.Value;
            if (fb is { } f) v.PositionPercent = f;
            else if (posSample is null) v.PositionPercent = proofSample is not null && On(proofSample) != c.InvertOpenProof ? 100 : 0;
            proven = (posSample is null || v.PositionPercent >= c.FullyOpenThresholdPercent) &&
                     (proofSample is null || On(proofSample) != c.InvertOpenProof);
        }
        // Confirmation time resets when the valve is invalid or unproven. It grows only when the
        // previous tick was also valid and open, because Open is updated just below. With a 2 s
        // delay and dt 1, the valve confirms on the third proven tick (0, 1, 2).
        if (q != SystemPointQuality.Good || !proven) v.ConfirmedSeconds = 0;
        else if (v.PreviousValid && v.Open) v.ConfirmedSeconds += dt;
        v.Open = proven && q == SystemPointQuality.Good;
        v.Quality = q;
        var confirmed = v.Open && v.ConfirmedSeconds >= c.ConfirmationDelaySeconds;
        v.Sample = new AssemblyValveSample(c.Id, command, v.PositionPercent, confirmed, stuck, q);
        v.PreviousValid = q == SystemPointQuality.Good;
        v.PreviousTarget = target;
        v.PreviousStuck = stuck;
    }

    /// <summary>
    /// Captures all machine points first so every read in this tick sees the same snapshot.
    /// </summary>
    internal void Step(DateTime time, double dt)
    {
        _readings.Clear();
        foreach (var machine in _machines.Values)
        {
            var snapshot = machine.CapturePoints();
            foreach (var item in snapshot.Points)
                _readings.Add((machine.InstanceId, item.Definition.Id.Value), item.State);
        }
        foreach (var b in _branches)
        {
            if (b.Request is not null) b.RequestSample = Read(b.Request);
            else if (b.Contract.FollowsSeriesWaterRequest)
                b.RequestSample = new AssemblyWaterSignalSample(b.Contract.MachineId, "", 0, SystemPointQuality.Good, "Series water follower", time);
            else
            {
                var state = _machines[b.Contract.MachineId].ProtocolEnableState!;
                b.RequestSample = new AssemblyWaterSignalSample(b.Contract.MachineId, state.SignalId.Value,
                    state.Value is bool enabled ? enabled ? 1 : 0 : null, state.Quality, state.LastWriter, state.TimestampUtc);
            }
            b.Requested = On(b.RequestSample);
            foreach (var v in b.Valves) StepValve(v, dt);
            // A branch with no valves is Good, Open and fully open (product of nothing is 1).
            // Opening multiplies valve fractions, so valves at 50% and 80% give 0.4.
            b.Quality = b.Valves.All(v => v.Quality == SystemPointQuality.Good) ? SystemPointQuality.Good : SystemPointQuality.Invalid;
            b.Open = b.Quality == SystemPointQuality.Good && b.Valves.All(v => v.Sample.OpenProven);
            b.Opening = b.Quality == SystemPointQuality.Good ? b.Valves.Aggregate(1.0, (opening, v) => opening * v.PositionPercent / 100) : 0;
        }
        bool series = _settings.Arrangement == "Series";
        bool demand = _branches.Any(b => b.Requested);
        // Series needs every branch open to form a path; parallel needs any one.
        bool path = series ? _branches.All(b => b.Open) : _branches.Any(b => b.Open);
        bool valid = _branches.All(b => b.RequestSample.Quality == SystemPointQuality.Good);
        // AllRequestedBranches needs valid requests and every requested branch open.
        // CompleteSeriesPath needs the whole path. Any other policy needs at least one branch both
        // requested and open.
        bool request = demand && _plan.StartPolicy switch
        {
            AssemblyPumpStartPolicy.AllRequestedBranches => valid && _branches.Where(b => b.Requested).All(b => b.Open),
            AssemblyPumpStartPolicy.CompleteSeriesPath => path,
            _ => _branches.Any(b => b.Requested && b.Open)
        };
        // Overrun starts when demand falls while the pump was requested, the path is proven and
        // requests are valid. For example, a 30 s overrun with demand dropping at 100 s runs until
        // 130 s.
        if (_previousDemand && !demand && _request && path && valid && _plan.PumpOverrunSeconds > 0)
            _overrunUntil = time.AddSeconds(_plan.PumpOverrunSeconds);
        // Overrun is cancelled by a lost path, invalid requests or a fresh request, and ends at
        // the deadline; a null deadline compares false.
        if (!path || !valid || request || _overrunUntil <= time) _overrunUntil = null;
        bool overrun = _overrunUntil is not null;
        _request = request || overrun;
        _previousDemand = demand;
        foreach (var b in _branches)
            b.PathRequested = series ? demand || overrun : b.Requested || (overrun && b.Open);
        var commandSample = Read(_pumpCommand);
        var proofSample = _pumpProof is null ? null : Read(_pumpProof);
        PumpQuality = commandSample.Quality == SystemPointQuality.Good && (proofSample is null || proofSample.Quality == SystemPointQuality.Good)
            ? SystemPointQuality.Good : SystemPointQuality.Invalid;
        // Speed is the command as a fraction: a Boolean 1 gives 1, and 60% gives 0.6. It is 0 when
        // quality is bad or a mapped proof is not exactly 1.
        var speed = PumpQuality == SystemPointQuality.Good && proofSample is null or { Value: 1 }
            ? (commandSample.Value ?? 0) / (_pumpCommand.Definition.DataType == SystemPointDataType.Boolean ? 1 : 100) : 0;
        if (_settings.Hydraulics is { } hydraulic)
        {
            Pressure = AssemblyWaterPhysics.Pressure(_loop, _settings.Arrangement, hydraulic, speed,
                _branches.ToDictionary(b => b.Contract.MachineId, b => b.Opening), PumpQuality);
            Flows = Pressure.BranchFlows;
        }
        else Flows = _branches.ToDictionary(b => b.Contract.MachineId, b =>
            speed > 0 && (series ? path : b.Open) ? (series ? _settings.CommonFlowKgPerSecond!.Value : b.Contract.PrescribedFlowKgPerSecond!.Value) : 0);
        // In series, one bad branch invalidates flow quality for every branch; in parallel, only
        // the bad branch is affected.
        FlowQualities = _branches.ToDictionary(b => b.Contract.MachineId, b => PumpQuality == SystemPointQuality.Good &&
            !(series ? _branches.Any(a => a.Quality != SystemPointQuality.Good) : b.Quality != SystemPointQuality.Good) ? SystemPointQuality.Good : SystemPointQuality.Invalid);
        // Status text is chosen in order: overrun, then ready request, then no demand, then
        // waiting for valve proof.
        Sample = new AssemblyWaterServiceSample(_loop, _plan.FlowMode, _plan.PumpAuthority, _request, overrun, commandSample, proofSample,
            overrun ? "Pump overrun with a proven water path" :
            request ? "Requested water path is ready" :
            !demand ? "No valid water request" : "Waiting for required valve open proof", time,
            _branches.Select(b => new AssemblyWaterBranchSample(b.Contract.MachineId, b.RequestSample,
                b.PathRequested, b.Open, b.Requested && b.Open, Flows[b.Contract.MachineId], FlowQualities[b.Contract.MachineId],
                b.Valves.Select(v => v.Sample).ToArray())).ToArray());
    }

    /// <summary>
    /// Writes through Write, which skips null points. Timestamps come from Sample, so calling this
    /// before any Step stamps UnixEpoch.
    /// </summary>
    internal void Publish()
    {
        Write(_pumpRequest, _request ? 1 : 0, SystemPointQuality.Good, "pump enable request");
        foreach (var branch in _branches)
        {
            Write(branch.PathRequest, branch.PathRequested ? 1 : 0, SystemPointQuality.Good, "water path open request");
            foreach (var valve in branch.Valves.Where(v => v.Contract.FeedbackOwner == AssemblyValveFeedbackOwner.AssemblyModel))
            {
                Write(valve.Position, valve.PositionPercent, valve.Quality, "valve " + valve.Contract.Id + " position");
                var proven = valve.Sample?.OpenProven ?? false;
                // Publishes the confirmed open state, not the raw threshold result, inverted when
                // the contract inverts open proof.
                Write(valve.Proof, proven != valve.Contract.InvertOpenProof ? 1 : 0, valve.Quality, "valve " + valve.Contract.Id + " open proof");
            }
        }
    }
    private void Write(Point? p, double value, SystemPointQuality quality, string role) => p?.Machine.PublishWaterFeedback(p.Definition,
        value, quality, Sample.TimestampUtc, "Assembly " + _loop + " / " + role);

    /// <summary>
    /// Record value equality lets List.Contains and != match points by machine and definition.
    /// </summary>
    private sealed record Point(PlantMachineLogicRuntime Machine, SystemPointDefinition Definition);

    /// <summary>
    /// Per-valve state that carries across Steps: position, confirmation time and the previous
    /// tick's target, validity and stuck flag.
    /// </summary>
    private sealed class Valve
    {
        internal readonly AssemblyIsolationValveContract Contract;
        internal readonly Point Command, Position, Proof, Stuck, Available;
        internal double PositionPercent, ConfirmedSeconds, PreviousTarget;
        internal bool PreviousValid, PreviousStuck, Open;
        internal SystemPointQuality Quality;
        internal AssemblyValveSample Sample = default!;
        public Valve(AssemblyIsolationValveContract contract, Point command, Point position, Point proof, Point stuck, Point available)
        {
            Contract = contract; Command = command; Position = position; Proof = proof; Stuck = stuck; Available = available;
            // Starts at the contract's initial position with Disabled quality until the first
            // StepValve.
            PositionPercent = PreviousTarget = contract.InitialPositionPercent; Quality = SystemPointQuality.Disabled;
        }
    }

    /// <summary>
    /// Per-module state rebuilt each Step from its valves and request sample; Quality stays
    /// Disabled and RequestSample null until the first Step.
    /// </summary>
    private sealed class Branch(AssemblyWaterBranchContract contract, Point? request, Point? pathRequest, List<Valve> valves)
    {
        internal readonly AssemblyWaterBranchContract Contract = contract;
        internal readonly Point? Request = request, PathRequest = pathRequest;
        internal readonly List<Valve> Valves = valves;
        internal bool Requested, Open, PathRequested;
        internal double Opening;
        internal SystemPointQuality Quality = SystemPointQuality.Disabled;
        internal AssemblyWaterSignalSample RequestSample = null!;
    }
}
