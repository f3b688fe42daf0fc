/*
 * Runs scheduled alarm and fault injections against a plant test and judges each one from the
 * responses it observes. Validate checks a plan, then Begin expands its drafts into Event records,
 * writes schedule.json and opens an observations.jsonl evidence stream. A 100 ms dispatcher timer,
 * or TickForValidation, calls Poll, which starts each event when its scheduled second arrives,
 * follows it through Active and Recovery, publishes supply, flow and communication effects to the
 * shared PlantFaultInjectionBus, and drains bus evidence. Finish, Stop and Cleanup end a session,
 * and Complete writes results.json and the report. Session state is changed under _gate, and
 * readers get a replaced snapshot array.
 */
using System.Diagnostics;
using System.Text.Json;
using TelteRex.Models;
using TelteRex.ViewModels;
using System.IO;
using System.Windows.Threading;

namespace TelteRex.Services;

/// <summary>
/// Holds at most one injection session at a time: while _running or _stopRequested is set, Begin
/// throws, and Cleanup must run after a Stop before a new session can start.
/// </summary>
public sealed class PlantFaultInjectionCoordinator : IDisposable
{
    /// <summary>
    /// Poll, Begin, Release, Finish, AcknowledgeRestart, Dispose and the last step of
    /// ApplyPowerProfiles take this lock before they change events, _power, _evidence or the
    /// lifecycle flags.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// One Event per expanded occurrence of the current session; Begin clears the list, and the
    /// list is kept after completion so results and point histories stay readable.
    /// </summary>
    private readonly List<Event> _events = [];
    /// <summary>
    /// Set only by the internal validation constructor; the accessors below then read context,
    /// compressors, topology, run state and graph from it instead of the live services.
    /// </summary>
    private readonly ValidationEnvironment? _validation;
    private readonly ILicenseService _license;
    private readonly AlarmFaultInjectionDraftService _drafts;
    private readonly CompressorsViewModel _compressors;
    private readonly PlantTestRunnerService _runner;
    private readonly PlantIntegrationTopologyService _topology;
    private readonly VisualIntegrationGraphService _graph;
    private readonly SystemPointRegistry _points;
    private readonly SystemSignalRegistry? _signals;
    private readonly AlarmFaultInjectionActivity _activity;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Monotonic clock in seconds; every session time (_started, _ended, Started, Released,
    /// StableSince) is measured on it.
    /// </summary>
    private readonly Func<double> _now;
    /// <summary>
    /// Profiles resolved at Begin or ApplyPowerProfiles; Targets, Publish and CapturePower use them
    /// to expand plant and supply-group targets into equipment ids.
    /// </summary>
    private IReadOnlyList<EquipmentPowerProfile> _profiles = [];
    /// <summary>
    /// Supply state that outlives a session; while it is non-null Poll keeps publishing between
    /// sessions, and Poll drops it when the activated context changes.
    /// </summary>
    private PlantPowerEnvironment? _power;
    /// <summary>
    /// Map from graph node id to affected target, built at Begin and passed with every bus publish.
    /// </summary>
    private IReadOnlyDictionary<string, string> _graphTargets = new Dictionary<string, string>();
    /// <summary>
    /// Context captured at Begin or ApplyPowerProfiles; Poll compares fresh captures against it to
    /// detect a changed project, plan or target list.
    /// </summary>
    private AlarmFaultInjectionContext _context = new("", "", false, []);
    /// <summary>
    /// JSON Lines writer for the current session; Write does nothing while it is null, and Complete
    /// disposes and clears it.
    /// </summary>
    private StreamWriter? _evidence;
    /// <summary>
    /// _manual marks a StartNow session timed on the live clock; _stopRequested means Stop has run
    /// but Cleanup has not yet disposed runtimes and written results.
    /// </summary>
    private bool _manual, _running, _stopRequested, _disposed;
    /// <summary>
    /// _ended is set by Complete, so ElapsedSeconds stops advancing once a session finishes.
    /// </summary>
    private double _started, _ended;
    /// <summary>
    /// These accessors all prefer the validation environment and fall back to the live service when
    /// it is absent.
    /// </summary>
    private AlarmFaultInjectionContext CaptureContext() => _validation?.Context() ?? _drafts.CaptureContext();
    private IReadOnlyList<CompressorInstanceViewModel> CompressorInstances => _validation?.Compressors() ?? [.. _compressors.Compressors];
    private ProjectPlantTopologyDefinition ActiveTopology => _validation?.Topology ?? _topology.Active;
    /// <summary>
    /// Returns the plant test state and elapsed seconds; scheduled (non-manual) events are timed by
    /// this elapsed value, not by the coordinator clock.
    /// </summary>
    private (PlantTestRunState State, double ElapsedSeconds) RunnerState
    {
        get
        {
            if (_validation is null) return _runner.CaptureSchedulingState();
            var snapshot = _validation.Run();
            return (snapshot.State, snapshot.ElapsedSeconds);
        }
    }
    private ReusableGraphRuntimeSnapshot GraphSnapshot => _validation?.Graph() ?? _graph.GetReusableRuntimeSnapshot();
    /// <summary>
    /// Runs action only when no plant test is Running, Paused or Stopping. Under validation that
    /// check is made here and action is skipped when the test is busy; otherwise the runner decides
    /// through TryRunManualInjection. False means either the test was busy or action itself
    /// declined.
    /// </summary>
    private bool WithIdle(Func<bool> action)
    {
        if (_validation is not null)
        {
            var state = RunnerState.State;
            return state is not PlantTestRunState.Running and not PlantTestRunState.Paused and not PlantTestRunState.Stopping
                && action();
        }
        return _runner.TryRunManualInjection(action);
    }

    /// <summary>
    /// Returns the last published snapshot array, so callers can read a consistent list without
    /// taking _gate.
    /// </summary>
    public IReadOnlyList<CoordinatedInjectionEventState> Events => _snapshot;
    public string Status { get; private set; } = "";
    public string EvidenceDirectory { get; private set; } = "";
    /// <summary>
    /// Only point-override and alarm-bit events get a History in Start, so only those runs are
    /// listed, in event order.
    /// </summary>
    internal IReadOnlyList<InjectionHistoryRun> PointHistories => [.. _events.Where(e => e.History is not null).Select(e => e.History!)];
    public bool IsManualActive => _manual && _running;
    /// <summary>
    /// Reads the snapshot, so UpdateSnapshot must run before it is checked, as Poll does; Finish
    /// uses it to tell an early end from a finished schedule.
    /// </summary>
    public bool HasPending => _running && _snapshot.Any(e => e.State is "Upcoming" or "Active" or "Recovery");
    public bool Interrupted { get; private set; }
    public bool HasManualSession => _manual && Events.Count > 0;
    public DateTime StartedUtc { get; private set; }
    /// <summary>
    /// Uses the live clock while running and the completion time afterwards, clamped at zero;
    /// before any session both times are zero and the result is 0.
    /// </summary>
    public double ElapsedSeconds => Math.Max(0, (_running ? _now() : _ended) - _started);
    public event EventHandler? Changed;
    /// <summary>
    /// Replaced as a whole by UpdateSnapshot; volatile lets readers outside _gate see the newest
    /// array.
    /// </summary>
    private volatile CoordinatedInjectionEventState[] _snapshot = [];

    /// <summary>
    /// Live constructor: wires the shell services, starts the 100 ms poll timer on the creating
    /// thread's dispatcher, subscribes to restart acknowledgements from the shared bus and
    /// registers with the runner; Dispose stops the timer and removes the subscription.
    /// </summary>
    public PlantFaultInjectionCoordinator(
        ILicenseService license, AlarmFaultInjectionDraftService drafts, CompressorsViewModel compressors, PlantTestRunnerService runner,
        PlantIntegrationTopologyService topology, VisualIntegrationGraphService graph, SystemPointRegistry points, AlarmFaultInjectionActivity activity,
        SystemSignalRegistry? signals = null)
    {
        _license = license;
        _drafts = drafts;
        _compressors = compressors;
        _runner = runner;
        _topology = topology;
        _graph = graph;
        _points = points;
        _activity = activity;
        // Stopwatch ticks divided by their frequency give seconds that do not jump when the wall
        // clock is changed.
        _now = () => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        _signals = signals;
        _timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
        PlantFaultInjectionBus.Shared.RestartAcknowledgementRequested += OnRestartAcknowledgement;
        runner.AttachInjectionCoordinator(this);
    }

    /// <summary>
    /// Validation constructor: everything is read through environment and the supplied clock, and
    /// the timer is neither started nor given a Tick handler, so Poll runs only through
    /// TickForValidation.
    /// </summary>
    internal PlantFaultInjectionCoordinator(
        ILicenseService license, SystemPointRegistry points, AlarmFaultInjectionActivity activity,
        ValidationEnvironment environment, Func<double> clock, SystemSignalRegistry? signals = null)
    {
        _license = license;
        _points = points;
        _activity = activity;
        _validation = environment;
        _now = clock;
        _signals = signals;
        // Created but never started here; Dispose still calls Stop on it.
        _timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(100) };
    }

    internal void TickForValidation() => Poll();

    /// <summary>
    /// Marshals the acknowledgement onto the timer's dispatcher, the thread on which the live timer
    /// runs Poll, before it touches session state.
    /// </summary>
    private void OnRestartAcknowledgement(string target) => _timer.Dispatcher.BeginInvoke(() => AcknowledgeRestart(target));

    /// <summary>
    /// Returns one profile per equipment target of the current context: the configured profile from
    /// the active topology when its TargetId matches, otherwise a default in which compressors get
    /// capacitor backup and must acknowledge restarts while everything else has no backup. Plant,
    /// supply-group and water:all targets are left out because Targets expands them into concrete
    /// ids. A null profile list counts as empty, and duplicate configured TargetIds make
    /// ToDictionary throw.
    /// </summary>
    public IReadOnlyList<EquipmentPowerProfile> PowerProfiles()
    {
        var configured = (ActiveTopology.PowerProfiles ?? []).ToDictionary(p => p.TargetId);
        return [.. CaptureContext().Targets
            .Where(t => t.Kind is not AlarmFaultTargetKind.Plant and not AlarmFaultTargetKind.SupplyGroup && t.Id is not "water:all")
            .Select(t => configured.GetValueOrDefault(t.Id) ?? new EquipmentPowerProfile
            {
                TargetId = t.Id, Backup = t.Kind == AlarmFaultTargetKind.Compressor ? BackupSupplyKind.Capacitor : BackupSupplyKind.None,
                RequireRestartAcknowledgement = t.Kind == AlarmFaultTargetKind.Compressor
            })];
    }
    /// <summary>
    /// Returns an empty string on success or the message of the first failed check: license,
    /// profile validation, an idle system, known targets and no supply still latched for restart.
    /// Each profile is copied with a with-expression into both the saved and the active topology,
    /// so the stored lists hold different record instances from the caller's.
    /// </summary>
    public string ApplyPowerProfiles(IReadOnlyList<EquipmentPowerProfile> profiles)
    {
        if (!_license.HasFeature("EngineeringTuning")) return "Engineering Tuning is required.";
        var error = PlantInjectionSchedule.ValidateProfiles(profiles);
        if (error.Length > 0) return error;
        if (HasPending || _activity.IsActive || RunnerState.State is PlantTestRunState.Running or PlantTestRunState.Paused or PlantTestRunState.Stopping)
            return "Finish the active test before changing power dependencies.";
        HashSet<string> known = [.. CaptureContext().Targets.Select(t => t.Id)];
        // Every profile must name a target in the current context; profiles built from a stale
        // target list are refused.
        if (profiles.Any(p => !known.Contains(p.TargetId))) return "Refresh the configured targets before applying power profiles.";
        if (PlantFaultInjectionBus.Shared.Supplies.Any(s => s.RestartRequired)) return "Acknowledge restored supplies before changing power dependencies.";
        var topology = _topology.Current;
        topology.PowerProfiles = profiles.Select(p => p with { }).ToList();
        // The saved topology is applied first; if Apply fails, its diagnostics are returned and
        // the active topology and power environment stay as they were.
        var applied = _topology.Apply(topology);
        if (!applied.Succeeded) return string.Join("\n", applied.Diagnostics.Select(d => d.Message));
        var active = ActiveTopology;
        active.PowerProfiles = profiles.Select(p => p with { }).ToList();
        _topology.MarkActive(active);
        // A new PlantPowerEnvironment resets supply state to the new profiles at the current time,
        // and Publish pushes it to the bus right away rather than waiting for the next tick.
        lock (_gate)
        {
            _context = CaptureContext();
            _profiles = PowerProfiles();
            _power = new PlantPowerEnvironment(_profiles, _now());
            Publish(_now());
        }
        return "";
    }

    /// <summary>
    /// Returns the first reason the plan's injections cannot run, or an empty string; a plan
    /// without drafts passes with no checks. Each draft is checked against the current context,
    /// flow and power kinds need an activated reusable graph, every target must resolve to at least
    /// one equipment id, and overlapping occurrences may not share equipment.
    /// </summary>
    public string Validate(PlantTestPlan plan)
    {
        if (plan.InjectionDrafts.Count == 0) return "";
        if (!_license.HasFeature("EngineeringTuning")) return "Engineering Tuning is required for scheduled alarm/fault injections.";
        var context = CaptureContext();
        var profiles = PowerProfiles();
        var powerError = PlantInjectionSchedule.ValidateProfiles(profiles);
        if (powerError.Length > 0) return powerError;
        // Stop has run but Cleanup has not yet disposed runtimes, so a new session would collide
        // with the previous one.
        if (_stopRequested) return "Injection cleanup is still in progress.";
        if (_power is not null && PlantFaultInjectionBus.Shared.Supplies.Any(s => s.RestartRequired))
            return "Acknowledge restored supplies before starting another test.";
        foreach (var d in plan.InjectionDrafts)
        {
            var error = AlarmFaultInjectionDraftService.Validate(d, context, true);
            if (error.Length > 0) return error;
            if ((d.Kind is AlarmFaultInjectionKind.FlowLoss or AlarmFaultInjectionKind.PowerInterruption)
                && _validation is null && _graph.GetActiveReusablePlanSnapshot() is null)
                return "Physical flow and power injection require an activated reusable plant graph.";
            if (Targets(d, profiles).Count == 0) return "The selected supply group has no equipment.";
            if (d.Kind is AlarmFaultInjectionKind.FlowLoss or AlarmFaultInjectionKind.PowerInterruption)
            {
                // Graph node ids come from the validation set or the active document; with
                // neither, the set is empty and every mapped target of the draft fails below.
                var nodes = _validation?.GraphNodeIds
                    ?? _graph.GetActiveDocumentSnapshot()?.Nodes.Select(n => n.Id).ToHashSet()
                    ?? new HashSet<string>();
                // Groups node mappings by the target they feed, keeping only targets of this
                // draft; targets with no mapping, such as compressors, form no group and are not
                // checked. A group passes if any of its nodes exists, and water targets need a
                // present node other than the proof and select blocks. Example: water:Evaporator
                // with only block-water-proof-delay in the graph fails; with constant-flow present
                // it passes.
                foreach (var required in BuildGraphTargets(ActiveTopology).Where(p => Targets(d, profiles).Contains(p.Value)).GroupBy(p => p.Value))
                {
                    if (required.Any(p => nodes.Contains(p.Key)) && (!required.Key.StartsWith("water:", StringComparison.Ordinal)
                        || required.Any(p => !p.Key.Contains("proof", StringComparison.Ordinal) && !p.Key.Contains("select", StringComparison.Ordinal) && nodes.Contains(p.Key))))
                        continue;
                    return "The edited graph lacks the physical flow or operating gates required for " + required.Key +
                        ". Restore its configured plant module before injection.";
                }
            }
        }
        try
        {
            // Occurrences are expanded over the summed phase durations; an ArgumentException from
            // expansion or window calculation is returned as the message.
            var scheduled = PlantInjectionSchedule.Expand(plan.InjectionDrafts, plan.Phases.Sum(p => p.DurationSeconds));
            // Every pair is compared, and it overlaps when the later-indexed occurrence is
            // scheduled before the earlier one's start plus its window. Example: left at 10 s with
            // a 30 s window and right at 25 s overlap, and fail only if their expanded targets
            // intersect; right at 40 s does not overlap.
            for (var left = 0; left < scheduled.Count; left++)
                for (var right = left + 1; right < scheduled.Count; right++)
                {
                    var overlaps = scheduled[right].ScheduledSeconds < scheduled[left].ScheduledSeconds + PlantInjectionSchedule.Window(scheduled[left].Definition);
                    if (!overlaps) continue;
                    var leftTargets = Targets(scheduled[left].Definition, profiles);
                    var rightTargets = Targets(scheduled[right].Definition, profiles);
                    if (leftTargets.Intersect(rightTargets).Any()) return "Overlapping events claim the same equipment or supply. Include recovery time when spacing repetitions.";
                }
        }
        catch (ArgumentException ex) { return ex.Message; }
        return "";
    }

    /// <summary>
    /// Opens a session under _gate and throws if one is running or still awaiting cleanup. It
    /// resolves profiles and context, keeps _power only when the resolved profiles equal the
    /// previous ones, starts bus recording and adapters, writes schedule.json and opens the
    /// observation log; _running is set after every file step has succeeded.
    /// </summary>
    internal void Begin(PlantTestPlan plan, string folder, bool manual = false)
    {
        lock (_gate)
        {
            if (_running || _stopRequested) throw new InvalidOperationException("An injection session is still active.");
            _events.Clear();
            // Resolve all live targets before committing a run. Reusing identical
            // supply dependencies between tests preserves cold-restart phases across repeated runs.
            var resolvedProfiles = PowerProfiles();
            _context = CaptureContext();
            _started = _now();
            StartedUtc = DateTime.UtcNow;
            // SequenceEqual compares profiles element by element in order, so any changed or
            // reordered profile builds a fresh environment starting at _started.
            if (_power is null || !_profiles.SequenceEqual(resolvedProfiles)) _power = new PlantPowerEnvironment(resolvedProfiles, _started);
            _profiles = resolvedProfiles;
            PlantFaultInjectionBus.Shared.BeginRecording();
            _manual = manual; _stopRequested = false; Status = ""; Interrupted = false; _graphTargets = BuildGraphTargets(ActiveTopology);
            PlantFaultInjectionBus.Shared.SetAdapters(ActiveTopology.ProtocolAdapters);
            // Evidence for the run goes into an injections subfolder of the given folder.
            EvidenceDirectory = Path.Combine(folder, "injections");
            Directory.CreateDirectory(EvidenceDirectory);
            var scheduled = PlantInjectionSchedule.Expand(plan.InjectionDrafts, plan.Phases.Sum(p => p.DurationSeconds));
            File.WriteAllText(Path.Combine(EvidenceDirectory, "schedule.json"), JsonSerializer.Serialize(new { version = "1.0", clock = "Monotonic live seconds; future scheduling pauses", context = _context, powerProfiles = _profiles, scheduled }));
            // AutoFlush writes each observation line as it is logged, so the file holds every
            // record up to an interruption.
            _evidence = new StreamWriter(Path.Combine(EvidenceDirectory, "observations.jsonl")) { AutoFlush = true };
            _events.AddRange(scheduled.Select(e => new Event(e)));
            _running = true;
            UpdateSnapshot();
        }
    }

    /// <summary>
    /// Runs one draft at once as a manual session. The draft must start at 0; it is forced to a
    /// single certain occurrence inside a one-phase plan whose length is its window plus one
    /// second. After validation, WithIdle begins the session only if the test, the point-injection
    /// activity and this coordinator are all idle, and the immediate Poll starts the event without
    /// waiting for a tick.
    /// </summary>
    public string StartNow(AlarmFaultInjectionDraft draft)
    {
        if (draft.StartSeconds != 0) return "Manual injection requires Start = 0.";
        var plan = new PlantTestPlan
        {
            InjectionDrafts = [draft with { RepeatCount = 1, OccurrenceProbability = 1 }],
            Phases = [new PlantTestPhaseDefinition { DurationSeconds = PlantInjectionSchedule.Window(draft) + 1 }]
        };
        var validationError = Validate(plan);
        if (validationError.Length > 0) return validationError;
        if (!WithIdle(() =>
        {
            if (_activity.IsActive || _running) return false;
            // Each manual session gets its own folder, named by UTC time plus a GUID so two
            // sessions in the same second do not collide.
            Begin(plan, Path.Combine(AlarmFaultInjectionHistoryStore.DefaultDirectory, "Coordinated", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")), manual: true);
            _activity.IsActive = true;
            return true;
        })) return "Finish the active test before manual injection.";
        Poll();
        return "";
    }
    /// <summary>
    /// Early release by the operator: active point runtimes are told to release and judge
    /// themselves, other active events move to Recovery with Coverage cleared, so their verdict can
    /// only be Incomplete, and events not yet started become NotReached. Poll then publishes the
    /// change and, for a manual session, completes it.
    /// </summary>
    public void Release()
    {
        lock (_gate)
        {
            foreach (var e in _events.Where(static e => e.State == "Active"))
            {
                if (e.PointRuntime is not null) e.PointRuntime.Release();
                else
                {
                    e.Released = _now(); e.State = "Recovery"; e.Coverage = false; e.Detail = "Released early by operator.";
                }
            }
            foreach (var e in _events.Where(static e => e.State == "Upcoming"))
            {
                e.State = "NotReached"; e.Verdict = InjectionVerdict.Incomplete;
            }
        }
        Poll();
    }

    // Supply restoration stays latched until the operator confirms target readiness after a cold restart.
    public void AcknowledgeRestart(string target)
    {
        lock (_gate)
        {
            // Clears the restart latch of target in the power environment, if one exists, and logs
            // it; the following Poll republishes supplies.
            _power?.Acknowledge(target);
            Write("RestartAcknowledged", new { target });
        }
        Poll();
    }

    /// <summary>
    /// One tick. With no session, no power environment and no pending stop it only republishes idle
    /// power signals, skipping unchanged ones. Otherwise runner state is read outside the lock,
    /// then under _gate it finishes a requested stop, tears down on a context or license change,
    /// advances the running session, or keeps publishing retained supplies. IO, access,
    /// invalid-operation and argument errors stop the session with their message. Changed is raised
    /// outside the lock on every tick that gets past the idle check.
    /// </summary>
    private void Poll()
    {
        lock (_gate)
        {
            if (_disposed) return;
            if (!_running && _power is null && !_stopRequested)
            {
                PublishSystemPower([], new(null, null, null, 0, 0), skipUnchanged: true);
                return;
            }
        }
        var runner = RunnerState; // shell-thread-only access, then lock-protected lifecycle mutations
        lock (_gate)
        {
            try
            {
                if (_stopRequested) Cleanup();
                else
                {
                    // Without a session or power environment the stored context is reused, so
                    // nothing can count as changed.
                    var context = _running || _power is not null ? CaptureContext() : _context;
                    var licensed = _license.HasFeature("EngineeringTuning");
                    // Changed means the system was deactivated, or the project or plan signature
                    // differs, or, while licensed, the target ids differ in content or order.
                    // Losing the license alone stops a running session but keeps _power.
                    var changed = (_running || _power is not null) && (!context.IsActive || context.ProjectId != _context.ProjectId || context.PlanSignature != _context.PlanSignature ||
                        (licensed && !context.Targets.Select(t => t.Id).SequenceEqual(_context.Targets.Select(t => t.Id))));
                    if (changed || (_running && !licensed))
                    {
                        // Stop interrupts the unfinished events and Cleanup runs in the same pass,
                        // so results are written immediately instead of on the next tick.
                        if (_running) { Stop("License or activated system changed."); Cleanup(); }
                        if (changed)
                        {
                            // A changed system discards the power environment and resets the bus;
                            // signals are republished even when unchanged, with empty supplies, so
                            // grid and backup inputs read as unknown.
                            _power = null; _profiles = [];
                            PlantFaultInjectionBus.Shared.Reset();
                            PublishSystemPower([], new(null, null, null, 0, 0), skipUnchanged: false);
                        }
                    }
                    else if (_running)
                    {
                        var now = _now();
                        // Manual sessions run on the coordinator clock, scheduled ones on the
                        // runner's elapsed time, and upcoming scheduled events start only while
                        // the runner reports Running.
                        var elapsed = _manual ? now - _started : runner.ElapsedSeconds;
                        foreach (var e in _events)
                        {
                            // The 1e-6 tolerance lets an event scheduled exactly at the elapsed
                            // second start despite rounding; an event started here is observed in
                            // the same pass.
                            if (e.State == "Upcoming" && (_manual || runner.State == PlantTestRunState.Running) && elapsed + 1e-6 >= e.Schedule.ScheduledSeconds) Start(e, now);
                            if (e.State is "Active" or "Recovery") Observe(e, now);
                        }
                        Publish(now);
                        DrainEvidence();
                        UpdateSnapshot();
                        // A manual session ends itself once no event is Upcoming, Active or
                        // Recovery, and frees the shared point-injection activity.
                        if (_manual && !HasPending) { Complete(); _activity.IsActive = false; }
                    }
                    else if (_power is not null)
                    {
                        // Between sessions the retained environment keeps advancing with no
                        // losses, so restoring or latched supplies keep updating on the bus.
                        Publish(_now()); DrainEvidence();
                    }
                    else PublishSystemPower([], new(null, null, null, 0, 0), skipUnchanged: false);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                Stop("Injection execution/evidence error: " + ex.Message);
                Cleanup();
            }
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Moves an Upcoming event into its first state. An occurrence the schedule drew as not
    /// happening becomes Skipped, Incomplete when the draft is required and NotExercised otherwise.
    /// Point-override and alarm-bit events get their own runtime service, restarted at 0 with one
    /// repeat under the scheduled id, and a start error marks the event Failed and disposes the
    /// runtime. Other kinds record a baseline response and every Good-quality graph node value for
    /// DrainEvidence.
    /// </summary>
    private void Start(Event e, double now)
    {
        var draft = e.Schedule.Definition;
        if (!e.Schedule.Occurs)
        {
            e.State = "Skipped"; e.Verdict = draft.RequiredEvent ? InjectionVerdict.Incomplete : InjectionVerdict.NotExercised;
            Write("Skipped", e.Schedule); return;
        }
        e.Started = e.LastSample = now; e.HasStarted = true; e.State = "Active";
        switch (draft.Kind)
        {
            case AlarmFaultInjectionKind.PointOverride:
            case AlarmFaultInjectionKind.AlarmBit:
                // Compressor ids of the form compressor-N are resolved to instances, actions are
                // run inline, and history is stored in this session's evidence folder.
                var runtime = new AlarmFaultInjectionRuntimeService(_license, CaptureContext, id => CompressorInstances.FirstOrDefault(c => "compressor-" + c.CompressorNumber == id), action => action(), new(), _now,
                    new AlarmFaultInjectionHistoryStore(EvidenceDirectory));
                e.PointRuntime = runtime;
                var runtimeError = runtime.StartNow(draft with { Id = e.Schedule.Id, StartSeconds = 0, RepeatCount = 1 });
                if (runtimeError.Length > 0)
                {
                    e.State = "Failed"; e.Detail = runtimeError; e.Verdict = InjectionVerdict.Incomplete; runtime.Dispose(); e.PointRuntime = null;
                }
                else e.History = runtime.History.Current;
                break;
            default:
                e.BaselineValid = ReadResponse(draft, out e.Baseline);
                e.GraphBaseline = GraphSnapshot.NodeValues.Where(static p => p.Value.Quality == SystemPointQuality.Good).ToDictionary(p => p.Key, p => p.Value.Value);
                Write("GraphBaseline", new { e.Schedule.Id, e.GraphBaseline });
                break;
        }
        Write("Started", new { e.Schedule.Id, ElapsedSeconds = now - _started, draft, response = e.Baseline, responseValid = e.BaselineValid });
    }

    /// <summary>
    /// Advances an Active or Recovery event. Point events finish when their runtime goes inactive,
    /// judged by InjectionResultEvaluator from the recorded history. Other events are judged here
    /// from the response point: detection by the deadline, release after the hold time, then a
    /// stable return to the baseline before the observation window closes.
    /// </summary>
    private void Observe(Event e, double now)
    {
        var draft = e.Schedule.Definition;
        // Example: at 100 ms ticks the gap is about 0.1 s, but a 1.5 s stall between samples marks
        // the event as not continuously covered.
        if (now - e.LastSample > 1) e.Coverage = false;
        e.LastSample = now;
        if (e.PointRuntime is { } runtime)
        {
            // Under validation the runtime is polled from this tick before its state is read.
            if (_validation is not null) runtime.Poll();
            if (runtime.IsActive) return;
            var result = e.History is null ? null : InjectionResultEvaluator.Evaluate(e.History);
            e.Verdict = result?.Verdict ?? InjectionVerdict.Incomplete;
            if (result?.ReleasedSeconds is { } released) e.Released = e.Started + released;
            e.Detail = result is null ? "Missing point-injection history." : string.Join("; ", result.Checks.Select(c => $"{c.Check}: {c.Verdict} — {c.Reason}"));
            e.State = "Completed";
            runtime.Dispose(); e.PointRuntime = null;
            Write("Completed", new { e.Schedule.Id, e.Verdict });
            return;
        }
        var response = ReadResponse(draft, out var value);
        if (draft.ObservedResponsePointId.Length > 0 && !response) e.Coverage = false;
        // Detection needs a valid baseline that differs from the expected value and a valid
        // reading equal to it within ResponseDeadlineSeconds of the start; once set, Detected is
        // never cleared.
        if (e.BaselineValid && e.Baseline != draft.ObservedResponseValue && response && value == draft.ObservedResponseValue && now - e.Started <= draft.ResponseDeadlineSeconds)
            e.Detected = true;
        if (e.State == "Active")
        {
            // A power interruption counts as stimulated once any targeted compressor reports zero
            // actual power in POWER_INTERRUPTING; the |= keeps the flag set after the compressor
            // recovers.
            if (draft.Kind == AlarmFaultInjectionKind.PowerInterruption) e.StimulusObserved |= Targets(draft, _profiles)
                .Where(id => id.StartsWith("compressor-", StringComparison.Ordinal))
                .Any(id => CompressorInstances.Any(c => "compressor-" + c.CompressorNumber == id
                    && c.ActualPower == 0 && c.CurrentStateName == "POWER_INTERRUPTING"));
            // Example: started at 20 s with HoldSeconds 30, the event is released on the first
            // tick at or after 50 s.
            if (now - e.Started >= draft.HoldSeconds) { e.Released = now; e.State = "Recovery"; Write("Released", new { e.Schedule.Id, ElapsedSeconds = now - _started }); }
        }
        if (e.State == "Recovery")
        {
            // StableSince marks the start of an unbroken run of valid readings equal to the
            // baseline; any mismatch or unreadable response resets it to -1.
            if (response && value == e.Baseline) { if (e.StableSince < 0) e.StableSince = now; } else e.StableSince = -1;
            if (now - e.Released >= draft.RecoveryObservationSeconds)
            {
                // Passed needs coverage, a stimulus, a valid baseline, detection and a stable
                // match of at least one second; with the preconditions met but detection or
                // recovery missing it is Failed. If the deadline lies beyond hold plus recovery
                // and nothing was detected, the verdict is Incomplete.
                e.Recovered = e.StableSince >= 0 && now - e.StableSince >= 1;
                e.Verdict = e.Coverage && e.StimulusObserved && e.BaselineValid && (e.Detected || now - e.Started >= draft.ResponseDeadlineSeconds)
                    ? e.Detected && e.Recovered ? InjectionVerdict.Passed : InjectionVerdict.Failed : InjectionVerdict.Incomplete;
                e.State = "Completed";
                e.Detail = $"Stimulus observed: {e.StimulusObserved}; response by deadline: {e.Detected}; stable response recovery: {e.Recovered}; coverage: {e.Coverage}.";
                Write("Completed", new { e.Schedule.Id, e.Verdict, e.Detail });
            }
        }
        // A Response line is logged on every observed tick, including the one that completes the
        // event.
        Write("Response", new { e.Schedule.Id, ElapsedSeconds = now - _started, response, value, e.State });
    }

    /// <summary>
    /// Returns whether a usable reading exists and puts its boolean value in response. Compressor
    /// points are rejected while the compressor is not running or the bit is forced by an
    /// injection, and a value of 1 reads as true. Registry points need Good quality, a value and a
    /// source other than manual override, and any non-zero number reads as true. An empty point id
    /// yields no reading.
    /// </summary>
    private bool ReadResponse(AlarmFaultInjectionDraft d, out bool response)
    {
        response = false;
        if (d.ObservedResponsePointId.Length == 0) return false;
        // The trailing slash keeps compressor-1 from matching points of compressor-10.
        var equipment = CompressorInstances.FirstOrDefault(c => d.ObservedResponsePointId.StartsWith($"compressor-{c.CompressorNumber}/", StringComparison.Ordinal));
        if (equipment is not null)
        {
            if (equipment.ReadInjectionActualValue(d.ObservedResponsePointId) is not { } actual || !equipment.IsRunning || equipment.IsInjectionBitForced(d.ObservedResponsePointId)) return false;
            response = actual == 1;
            return true;
        }
        var state = _points.CreateSnapshot().Points.FirstOrDefault(p => p.Definition.Id.Value == d.ObservedResponsePointId);
        if (state is null || state.State.Quality != SystemPointQuality.Good || state.State.Value is null ||
            state.State.Source == SystemPointValueSource.ManualOverride) return false;
        response = Convert.ToDouble(state.State.Value) != 0;
        return true;
    }

    /// <summary>
    /// Pushes current injection effects to the bus. Owners cover targets of Active and Recovery
    /// events, while only Active events contribute power losses, flow policies and communication
    /// faults; when two events share a target, the later one in the list wins. Supplies advance
    /// with the losses, compressors apply the resulting power, totals go to the bus and to system
    /// signals, and a Supply line is logged while running.
    /// </summary>
    private void Publish(double now)
    {
        if (_power is null) return;
        var active = _running ? _events.Where(e => e.State == "Active").ToArray() : [];
        var owners = new Dictionary<string, string>();
        var communications = new Dictionary<string, (string EventId, AlarmFaultInjectionDraft Draft)>();
        var flows = new Dictionary<string, AlarmFaultInjectionDraft>();
        var powerLosses = new HashSet<string>();
        // The pattern binds as State is ("Active" or "Recovery"), and nothing is added when no
        // session is running.
        foreach (var e in _events.Where(e => _running && e.State is "Active" or "Recovery"))
            foreach (var target in Targets(e.Schedule.Definition, _profiles)) owners[target] = e.Schedule.Id;
        foreach (var e in active)
        {
            var d = e.Schedule.Definition;
            foreach (var target in Targets(d, _profiles))
                switch (d.Kind)
                {
                    case AlarmFaultInjectionKind.PowerInterruption: powerLosses.Add(target); break;
                    case AlarmFaultInjectionKind.FlowLoss: flows[target] = d; break;
                    case AlarmFaultInjectionKind.CommunicationLoss or AlarmFaultInjectionKind.CommunicationDisturbance:
                        communications[target] = (e.Schedule.Id, d); break;
                }
        }
        foreach (var profile in _profiles)
        {
            // Equipment that becomes unavailable through its supply chain must share the same
            // aggregate communication availability as the upstream event without mutating the
            // upstream equipment's own lifecycle/evidence owner.
            var upstream = profile.UpstreamAdapterId;
            // Follows the upstream adapter chain, with scanned stopping cycles. The first upstream
            // that has a communication fault lends it to this target, and TryAdd keeps a fault the
            // target already has. Example: a profile whose upstream A has no fault but whose next
            // upstream B has a loss inherits B's loss.
            var scanned = new HashSet<string>();
            while (upstream.Length > 0 && scanned.Add(upstream))
            {
                if (communications.TryGetValue(upstream, out var value)) { communications.TryAdd(profile.TargetId, value); break; }
                upstream = _profiles.FirstOrDefault(p => p.TargetId == upstream)?.UpstreamAdapterId ?? "";
            }
        }
        PlantFaultInjectionBus.Shared.SetFlowPolicies(flows);
        var supplies = _power.Update(now, powerLosses);
        PlantFaultInjectionBus.Shared.Publish(supplies, communications, [], owners, _graphTargets);
        foreach (var equipment in CompressorInstances) equipment.ApplyInjectedOperatingPower();
        var totals = CapturePower(supplies);
        PlantFaultInjectionBus.Shared.SetPowerTotals(totals);
        PublishSystemPower(supplies, totals);
        if (_running) Write("Supply", new { elapsed = now - _started, supplies, totals });
    }

    /// <summary>
    /// Publishes three plant signals: interruption, true when any supply has lost grid, and grid
    /// and backup input in kW, where a null total is published with Bad quality. A value is written
    /// only when this producer can claim the signal, and with skipUnchanged a value it already
    /// wrote with the same quality is not sent again.
    /// </summary>
    private void PublishSystemPower(
        IReadOnlyList<EquipmentSupplyState> supplies, PlantInjectionPowerTotals totals,
        bool skipUnchanged = false)
    {
        if (_signals is null) return;
        void Publish(SystemSignalId id, object? value, bool known)
        {
            var quality = known ? SystemPointQuality.Good : SystemPointQuality.Bad;
            if (skipUnchanged && _signals.TryGetState(id, out var current) &&
                current.LastWriter == "plant-fault-injection-environment" && current.Quality == quality && Equals(current.Value, value))
                return;
            if (_signals.TryClaimProducer(id, "plant-fault-injection-environment", out _))
                _ = _signals.TryPublish(id, value, quality, SystemPointValueSource.Simulation,
                    "plant-fault-injection-environment", DateTime.UtcNow, true, out _);
        }
        Publish(PlantSystemSignalIds.PlantPowerInterruption(), supplies.Any(static s => !s.GridAvailable), true);
        Publish(PlantSystemSignalIds.PlantGridInput(), totals.GridInputKw, totals.GridInputKw is not null);
        Publish(PlantSystemSignalIds.PlantBackupInput(), totals.BackupInputKw, totals.BackupInputKw is not null);
    }

    /// <summary>
    /// Totals operating power from running compressors and from fan-bank power nodes of Good
    /// quality on banks with a positive rating. Load goes to the grid bus unless its supply reports
    /// no grid. Auxiliary power of powered targets and each supply's controller power are added to
    /// the matching bus, and controller and auxiliary power are also reported as separate totals.
    /// Any unknown equipment load makes operating, grid and backup null.
    /// </summary>
    private PlantInjectionPowerTotals CapturePower(IReadOnlyList<EquipmentSupplyState> supplies)
    {
        double operating = 0, grid = 0, backup = 0;
        var unknown = false;
        var byId = supplies.ToDictionary(s => s.TargetId);
        void Add(string id, double? kw)
        {
            var supply = byId.GetValueOrDefault(id);
            // A target whose supply lost operating power counts as zero even with no reading.
            // Example: a compressor at 40 kW on a supply without grid adds to backup, while a
            // stopped compressor on a powered supply has no reading and makes the totals unknown.
            if (supply?.OperatingPowered == false) kw = 0;
            if (kw is null or < 0 || !double.IsFinite(kw.Value)) { unknown = true; return; }
            operating += kw.Value;
            if (supply?.GridAvailable != false) grid += kw.Value; else backup += kw.Value;
        }
        foreach (var id in _profiles.Select(p => p.TargetId).Where(id => id.StartsWith("compressor-", StringComparison.Ordinal)))
        {
            var equipment = CompressorInstances.FirstOrDefault(c => "compressor-" + c.CompressorNumber == id);
            Add(id, equipment is { IsRunning: true } ? equipment.ActualPower : null);
        }
        var graph = GraphSnapshot;
        foreach (var bank in ActiveTopology.FanBanks)
        {
            var tag = "fan-bank-" + bank.Number;
            double? kw = bank.RatedBankPowerKw > 0 && graph.NodeValues.TryGetValue($"block-fan-bank-{bank.Number}-power", out var value)
                && value.Quality == SystemPointQuality.Good ? value.Value : null;
            Add(tag, kw);
        }
        // Keep grid-side controller power separate from operating input and never place it on the backup bus.
        var controllerKw = supplies.Sum(s => s.GridControllerKw + s.BackupControllerKw);
        var auxiliaryOperatingKw = 0d;
        foreach (var profile in _profiles)
        {
            var supply = byId.GetValueOrDefault(profile.TargetId);
            if (supply is not { OperatingPowered: true }) continue;
            auxiliaryOperatingKw += profile.AuxiliaryOperatingPowerKw;
            if (supply.GridAvailable) grid += profile.AuxiliaryOperatingPowerKw;
            else backup += profile.AuxiliaryOperatingPowerKw;
        }
        return new PlantInjectionPowerTotals(
            unknown ? null : operating,
            unknown ? null : grid + supplies.Sum(s => s.GridControllerKw),
            unknown ? null : backup + supplies.Sum(s => s.BackupControllerKw), controllerKw, auxiliaryOperatingKw);
    }

    /// <summary>
    /// Empties both bus evidence queues into the log. A transport record marks its still-Active
    /// event stimulated when the disposition shows the request was discarded, or a reply was
    /// suppressed, delayed or answered with an exception. A graph record marks an Active flow or
    /// power event stimulated when its node lands close to the expected value: zero for power loss
    /// and proof nodes, or the baseline scaled by FlowRemainingPercent for other flow-loss nodes.
    /// FlowProofOnly events consider only proof nodes.
    /// </summary>
    private void DrainEvidence()
    {
        while (PlantFaultInjectionBus.Shared.TransportEvidence.TryDequeue(out var observation))
        {
            Write("Transport", observation);
            if (_events.FirstOrDefault(e => e.Schedule.Id == observation.EventId)?.State == "Active"
                && observation.Disposition is "RequestDiscarded" or "WriteExecutedReplySuppressed" or "ExceptionReplySent" or "DelayedReplySent")
                _events.First(e => e.Schedule.Id == observation.EventId).StimulusObserved = true;
        }
        while (PlantFaultInjectionBus.Shared.GraphEvidence.TryDequeue(out var observation))
        {
            Write("Graph", observation);
            foreach (var e in _events.Where(e => e.State == "Active"
                && Targets(e.Schedule.Definition, _profiles).Contains(observation.Target)))
            {
                var d = e.Schedule.Definition;
                var proof = observation.Node.Contains("proof", StringComparison.Ordinal);
                var expectedFactor = d.Kind == AlarmFaultInjectionKind.FlowLoss && !proof ? d.FlowRemainingPercent / 100 : 0;
                if (d.FlowProofOnly && !proof) continue;
                // Nodes without a positive baseline are ignored; the tolerance is 1% of the
                // baseline, at least 0.001. Example: a power loss on a node with baseline 200
                // counts once the value is below 2.
                if (!e.GraphBaseline.TryGetValue(observation.Node, out var baseline) || baseline <= 0 ||
                    Math.Abs(observation.Value - baseline * expectedFactor) >= Math.Max(0.001, baseline * 0.01)) continue;
                if (d.Kind is AlarmFaultInjectionKind.FlowLoss or AlarmFaultInjectionKind.PowerInterruption) e.StimulusObserved = true;
            }
        }
    }

    /// <summary>
    /// Each line is one JSON object holding the UTC time, the record kind and its data; nothing is
    /// written once Complete has closed the writer.
    /// </summary>
    private void Write(string kind, object data) => _evidence?.WriteLine(JsonSerializer.Serialize(new { at = DateTime.UtcNow, kind, data }));
    /// <summary>
    /// Builds the public view of each event. Active and Recovery entries get a remaining time: the
    /// point runtime's own, else hold minus time since start, else the recovery window minus time
    /// since release, clamped at zero. Times are relative to _started, and a zero Released shows as
    /// pending. Example: Active with HoldSeconds 30 started 12.4 s ago shows Remaining 17.6 s.
    /// </summary>
    private void UpdateSnapshot() => _snapshot = [.. _events.Select(e => new CoordinatedInjectionEventState(
        e.Schedule.Id, e.Schedule.Definition.TargetName, e.Schedule.Definition.Kind.ToString(), e.Schedule.ScheduledSeconds,
        e.Schedule.ScheduledSeconds + PlantInjectionSchedule.Window(e.Schedule.Definition), e.State,
        e.Detail + ((e.State is "Active" or "Recovery") ? $" Remaining {Math.Max(0, e.PointRuntime?.RemainingSeconds ?? (e.State == "Active" ? e.Schedule.Definition.HoldSeconds - (_now() - e.Started) : e.Schedule.Definition.RecoveryObservationSeconds - (_now() - e.Released))):0.0} s (live clock)." : "")
            + (!e.HasStarted ? "" : $" Actual start {e.Started - _started:0.00} s; actual release {(e.Released > 0 ? (e.Released - _started).ToString("0.00") : "pending")} s (live clock)."),
        e.Verdict, e.HasStarted ? e.Started - _started : null, e.Released > 0 ? e.Released - _started : null, e.State is "Active" or "Recovery" ? _now() - _started : null))];

    /// <summary>
    /// Called when the plant test ends; with no session it just returns the events. An aborted test
    /// or pending events interrupt the session, leaving Cleanup to the next Poll, while a finished
    /// schedule completes at once.
    /// </summary>
    internal IReadOnlyList<CoordinatedInjectionEventState> Finish(bool aborted)
    {
        lock (_gate)
        {
            if (!_running) return Events;
            if (aborted || HasPending) Stop("Plant Test ended before injection observation completed.");
            else Complete();
            return Events;
        }
    }

    /// <summary>
    /// Marks each unfinished event Interrupted and Incomplete, flags the pending cleanup, and
    /// immediately clears flow policies, communication faults and owners on the bus while supplies
    /// advance with no losses, so injected effects end before Cleanup runs.
    /// </summary>
    private void Stop(string reason)
    {
        Status = reason; Interrupted = true;
        foreach (var e in _events.Where(e => e.State is "Upcoming" or "Active" or "Recovery"))
        {
            e.State = "Interrupted"; e.Verdict = InjectionVerdict.Incomplete; e.Detail = reason;
        }
        _stopRequested = true; _running = false;
        PlantFaultInjectionBus.Shared.SetFlowPolicies(new Dictionary<string, AlarmFaultInjectionDraft>());
        PlantFaultInjectionBus.Shared.Publish(_power?.Update(_now(), new HashSet<string>()) ?? [],
            new Dictionary<string, (string EventId, AlarmFaultInjectionDraft Draft)>(), [], new Dictionary<string, string>(), _graphTargets);
        UpdateSnapshot();
    }

    /// <summary>
    /// Disposes point runtimes before Complete writes results; clearing _stopRequested afterwards
    /// lets Begin accept a new session. The final Publish sends supply state with no active events.
    /// </summary>
    private void Cleanup()
    {
        foreach (var e in _events) { e.PointRuntime?.Dispose(); e.PointRuntime = null; }
        Complete(); _stopRequested = false;
        if (_manual) _activity.IsActive = false;
        Publish(_now());
    }

    /// <summary>
    /// Fixes the end time and snapshot. Result files are written once, while the evidence writer is
    /// still open: results.json holds the snapshot and the report goes to the same folder. A status
    /// set earlier by Stop is kept.
    /// </summary>
    private void Complete()
    {
        _running = false; _ended = _now(); UpdateSnapshot();
        if (_evidence is not null)
        {
            _evidence.Dispose(); _evidence = null;
            File.WriteAllText(Path.Combine(EvidenceDirectory, "results.json"), JsonSerializer.Serialize(Events));
            PlantInjectionReport.Write(EvidenceDirectory, Events);
        }
        if (Status.Length == 0) Status = "Injection observation finished. Review criteria and raw evidence.";
    }

    /// <summary>
    /// Expands a draft target: any plant: id means every profiled target, supply:X means profiles
    /// whose SupplyGroup is the text after the seven-character prefix, water:all means both water
    /// systems, and any other id stands for itself. Example: supply:A selects profiles with
    /// SupplyGroup A.
    /// </summary>
    internal static IReadOnlyList<string> Targets(AlarmFaultInjectionDraft d, IReadOnlyList<EquipmentPowerProfile> profiles) => d.TargetId switch
    {
        _ when d.TargetId.StartsWith("plant:", StringComparison.Ordinal) => [.. profiles.Select(p => p.TargetId)],
        _ when d.TargetId.StartsWith("supply:", StringComparison.Ordinal) => [.. profiles.Where(p => p.SupplyGroup == d.TargetId[7..]).Select(p => p.TargetId)],
        "water:all" => ["water:Evaporator", "water:Condenser"],
        _ => [d.TargetId]
    };

    /// <summary>
    /// Maps graph node ids to the target each one affects. Condenser water nodes carry a condenser-
    /// prefix and the condenser total-flow constant, other water systems use unprefixed names with
    /// constant-flow and point-design-flow, fan-bank speed responses map to their bank, and each
    /// tower's speed maps to the tower while its branch-flow constant maps to condenser water.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> BuildGraphTargets(ProjectPlantTopologyDefinition topology)
    {
        var targets = new Dictionary<string, string>();
        foreach (var water in topology.WaterSystems)
        {
            var prefix = water.Id == "Condenser" ? "condenser-" : "";
            targets[prefix + "block-water-proof-delay"] = $"water:{water.Id}";
            targets[prefix + "block-water-flow-select"] = $"water:{water.Id}";
            if (prefix.Length == 0)
            {
                targets["constant-flow"] = $"water:{water.Id}";
                targets["point-design-flow"] = $"water:{water.Id}";
            }
            else targets["constant-condenser-water-total-flow"] = $"water:{water.Id}";
        }
        foreach (var bank in topology.FanBanks)
            targets[$"block-fan-bank-{bank.Number}-speed-response"] = $"fan-bank-{bank.Number}";
        foreach (var tower in topology.CoolingTowers)
        {
            targets[$"block-cooling-tower-{tower.Number}-speed"] = $"cooling-tower-{tower.Number}";
            targets[$"constant-cooling-tower-{tower.Number}-condenser-branch-flow"] = "water:Condenser";
        }
        return targets;
    }

    /// <summary>
    /// Stops the timer and bus subscription first, then under _gate interrupts any session, writes
    /// any open results, resets the shared bus and sets _disposed so later Poll calls return at
    /// once; a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _timer.Stop();
        PlantFaultInjectionBus.Shared.RestartAcknowledgementRequested -= OnRestartAcknowledgement;
        lock (_gate) { Stop("Application shutdown."); Cleanup(); PlantFaultInjectionBus.Shared.Reset(); _disposed = true; }
    }

    /// <summary>
    /// Per-occurrence state, changed under _gate. State runs Upcoming, Active, Recovery, Completed,
    /// or ends as Skipped, Failed, NotReached or Interrupted; times use the coordinator clock, and
    /// Released 0 means not yet released.
    /// </summary>
    private sealed class Event(ScheduledInjectionEvent schedule)
    {
        public ScheduledInjectionEvent Schedule = schedule;
        public string State = "Upcoming", Detail = "";
        public double Started, Released, LastSample;
        /// <summary>
        /// -1 means the response is not currently holding at the baseline.
        /// </summary>
        public double StableSince = -1;
        /// <summary>
        /// Coverage starts true and is only ever cleared, by a sampling gap, an unreadable response
        /// point or an early release.
        /// </summary>
        public bool Baseline, BaselineValid, Detected, Recovered, StimulusObserved, Coverage = true, HasStarted;
        public AlarmFaultInjectionRuntimeService? PointRuntime;
        public InjectionHistoryRun? History;
        public InjectionVerdict Verdict = InjectionVerdict.NotExercised;
        public IReadOnlyDictionary<string, double> GraphBaseline = new Dictionary<string, double>();
    }

    /// <summary>
    /// Supplies every live dependency the coordinator reads, as delegates or fixed values, so a
    /// session can run without the shell services; GraphNodeIds replaces the active document's node
    /// list in Validate.
    /// </summary>
    internal sealed record ValidationEnvironment(
        Func<AlarmFaultInjectionContext> Context,
        Func<IReadOnlyList<CompressorInstanceViewModel>> Compressors,
        Func<PlantTestRunnerSnapshot> Run,
        ProjectPlantTopologyDefinition Topology,
        Func<ReusableGraphRuntimeSnapshot> Graph,
        IReadOnlySet<string> GraphNodeIds);
}
