/*
 * Runs a scheduled plant test against the activated system integration graph and records evidence
 * about it. Start validates and compiles the plan, claims stimulus registers under one shared
 * owner and installs a runtime program segment that drives the stimulus. After each runtime cycle,
 * OnCycleCompleted checks whether the run was interrupted, takes a sample at the plan's interval
 * and passes it to the evaluator, the evidence writer, the overview recorder and the reference
 * metrics. FinalizeRun builds the result. CompleteRun then writes the result, either at once or
 * after the controller confirms module enable OFF. All run state is shared under _syncRoot, which
 * the cycle handler, public controls and snapshot readers each take.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using TelteRex.Models;
using PidLab.Core.Preview;
using System.Text.Json.Nodes;

namespace TelteRex.Services;

public sealed class PlantTestRunnerService : IDisposable, IPlantTestRunner
{
    /// <summary>
    /// One static owner identity is used for every stimulus claim. Releases are matched by its Id,
    /// so ReleaseRunStimuli and the cleanup in Start free exactly the claims Start made.
    /// </summary>
    static readonly OutputOwner TestOwner = new("plant-test-active-run", OutputOwnerKind.PlantTest);
    /// <summary>
    /// Guards every mutable run field. OnCycleCompleted, the public controls, the snapshot
    /// properties and the deferred CompleteRun in FinishProtocolRunAsync all run under it.
    /// </summary>
    readonly object _syncRoot = new();
    /// <summary>
    /// Holds the task that finishes a run after the module enable release. It starts as a completed
    /// task, so Dispose can always wait on it even when no protocol run happened.
    /// </summary>
    System.Threading.Tasks.Task _finishingProtocolRun = System.Threading.Tasks.Task.CompletedTask;
    /// <summary>
    /// Header of the run whose overview is being or was last recorded. RecordOverview does nothing
    /// while it is null, and ReadOverview compares caller run ids against it.
    /// </summary>
    OverviewRunHeader? _overviewHeader;
    /// <summary>
    /// Optional source of compressor status for overview frames. When it is null, compressor state
    /// falls back to the raw SystemState value only.
    /// </summary>
    readonly SystemPointFoundationService? _overviewPointFoundation;
    /// <summary>
    /// Header for the live overview, which is not tied to a run. CaptureLiveOverview rebuilds it
    /// when the active signature or temperature profile no longer matches.
    /// </summary>
    OverviewRunHeader? _overviewLiveHeader;
    /// <summary>
    /// Terminal state written by CompleteRun. ReadOverview reports it in place of _state, and
    /// BeginOverviewRecording clears it for a new run.
    /// </summary>
    PlantTestRunState? _overviewTerminalState;
    /// <summary>
    /// Cursor into the compressor write journal, passed by ref to Read so each run sample picks up
    /// only the writes since the previous sample.
    /// </summary>
    long _overviewWritePosition;
    /// <summary>
    /// Separate cursor for the live overview, so live polling and run recording advance through the
    /// journal independently.
    /// </summary>
    long _liveWritePosition;
    /// <summary>
    /// Simulation timestamp of the last live capture. A second poll at the same timestamp gets an
    /// empty write list instead of reading the journal again.
    /// </summary>
    DateTime? _lastLiveWriteCapture;
    /// <summary>
    /// Created by BeginPortableReplay. It is disposed and cleared in CompleteReferenceRun's finally
    /// block, on a new reference run, or when Start fails.
    /// </summary>
    PortableReplayRecorder? _portableReplay;
    ProjectReferenceRunContext? _referenceContext;
    ProjectResultTraceRecorder? _resultTrace;
    /// <summary>
    /// Incremental read. "after" is the number of samples the caller already holds, and the
    /// returned count is the value to pass next time. A different runId resets it to 0 so the
    /// caller gets the full list. The clamp keeps it in range: with 15 samples, after=20 gives 15
    /// and an empty list, and after=-3 gives 0. Elapsed time comes from the node, else the last
    /// sample, else 0.
    /// </summary>
    public OverviewCapture ReadOverview(string runId, int after)
    {
        lock (_syncRoot)
        {
            // While no run has been recorded the header is null, so any non-null runId differs and
            // starts from the beginning.
            if (runId != _overviewHeader?.RunId) after = 0;
            after = Math.Clamp(after, 0, _overviewSamples.Count);
            return new(_overviewHeader,
                [.. _overviewSamples.Skip(after)], _overviewSamples.Count,
                _overviewTerminalState ?? _state,
                _node?.Snapshot.ElapsedSeconds ?? _overviewSamples.LastOrDefault()?.Seconds ?? 0,
                _writer?.EvidenceDirectory ?? _lastResult?.EvidenceDirectory ?? "");
        }
    }

    /// <summary>
    /// Must run after _writer is created, because it writes the header at once. Start calls it just
    /// after constructing the writer. The "with" block replaces the topology design capacity with
    /// the plan's full-load capacity, or null when that is not finite and positive. It also chooses
    /// the phase load basis: the building design load for campus tests, otherwise the plan's
    /// full-load capacity.
    /// </summary>
    void BeginOverviewRecording(PlantTestPlan plan, PlantTestEvidenceCaptureContext context)
    {
        var header = CreateOverviewHeader(context.Topology ?? _topology.Active, context.ActiveGraph, _runId, plan.Name,
            [.. plan.Phases.Select(p => new PlantTestProcessPhase(p.Id, p.Name, p.DurationSeconds, p.LoadStartPercent, p.LoadEndPercent))],
            plan.Evidence.SampleIntervalSeconds) with
        {
            DesignCapacityKw = FiniteOverview(plan.Design.FullLoadCapacityKw) is > 0 ? plan.Design.FullLoadCapacityKw : null,
            IsCampusTest = plan.BuildingEnvironment.Enabled,
            PhaseLoadBasisKw = plan.BuildingEnvironment.Enabled ? plan.BuildingEnvironment.DesignLoadKw : plan.Design.FullLoadCapacityKw,
            PidEstimateSettings = OverviewPidEstimate.FromPreview(plan.PreviewPreparation,
                OverviewPidEstimate.Defaults(_runtime.TemperatureProfile))
        };
        // Setting the header here enables RecordOverview for this run. Clearing the samples starts
        // ReadOverview's count from zero for the new run id.
        _overviewHeader = header;
        _overviewSamples.Clear();
        // Starts the cursor at the current end of the journal, so the first sample never carries
        // writes made before the run began.
        _overviewWritePosition = _compressorServer.WriteJournal.Position;
        _overviewTerminalState = null;
        _writer!.WriteOverviewHeader(header);
    }

    /// <summary>
    /// InstalledCapacityKw sums RatedCapacityKw over the graph's CoolingContribution nodes; a node
    /// without the parameter adds the dictionary's default. For example, nodes of 350 and 400 give
    /// 750. A total of zero, or a non-finite total, becomes null, and a null graph gives null. The
    /// interval is floored at 0.1 s. Compressors are ordered by circuit and then by number, so
    /// circuit 1 unit 2 comes before circuit 2 unit 1 in every frame.
    /// </summary>
    OverviewRunHeader CreateOverviewHeader(ProjectPlantTopologyDefinition topology, VisualIntegrationGraphDocument? graph,
        string runId, string name, PlantTestProcessPhase[] phases, double interval) => new()
        {
            RunId = runId, RecordsExternalWrites = true,
            TemperatureProfile = _runtime.TemperatureProfile, Name = name, PlantName = graph?.Name ?? "",
            Signature = _graph.ActiveSignature, StartedUtc = DateTime.UtcNow,
            InstalledCapacityKw = graph is null ? null : graph.Nodes
                .Where(n => n.BlockType == "CoolingContribution")
                .Sum(n => n.Parameters.GetValueOrDefault("RatedCapacityKw")) is var capacity &&
                capacity > 0 && double.IsFinite(capacity) ? capacity : null,
            DesignCapacityKw = FiniteOverview(topology.DesignCoolingCapacityKw) is > 0 ? topology.DesignCoolingCapacityKw : null,
            SampleIntervalSeconds = Math.Max(.1, interval), Phases = phases,
            Compressors = [.. topology.Compressors.OrderBy(c => c.CircuitNumber).ThenBy(c => c.Number)
                .Select(c => new OverviewCompressorDefinition(c.Number, c.CircuitNumber, c.StableDeviceId, c.Model, c.Refrigerant))]
        };

    /// <summary>
    /// Called from OnCycleCompleted after its null checks, so _compiled, _activePlan and _writer
    /// are set. The modeled leaving temperature is used only when the model snapshot is not paused,
    /// matches the sample's timestamp and matches the header's signature. Otherwise it stays null,
    /// so a sample is never paired with a model value from another cycle or graph.
    /// </summary>
    void RecordOverview(PlantTestSample sample, double modeledEntering)
    {
        if (_overviewHeader is null) return;
        var modeled = _graph.GetReusableRuntimeSnapshot();
        var modeledLeaving = modeled.IsPaused || modeled.SimulationTimestampUtc != sample.TimestampUtc ||
            modeled.ActiveSignature != _overviewHeader.Signature ? null
            : modeled.Outputs.GetValueOrDefault(_compiled!.EvaporatorLeaving.Id.Value);
        var frame = CaptureOverviewFrame(_overviewHeader, sample.ElapsedSeconds, sample.TimestampUtc, sample.PhaseId,
            sample.EvaporatorEnteringCelsius, sample.EvaporatorLeavingCelsius, sample.LeavingSetpointCelsius,
            sample.LoadKw) with
        {
            ModeledEnteringCelsius = FiniteOverview(modeledEntering),
            ModeledLeavingCelsius = modeledLeaving is { Quality: SystemPointQuality.Good, Type: ReusableSignalType.Number }
                ? FiniteOverview(modeledLeaving.Value) : null
        };
        // The campus breakdown is added only for campus runs whose sample carries building data.
        // Pump heat comes from the active plan and not from the sample.
        if (_overviewHeader.IsCampusTest == true && sample.Building is { } building)
        {
            frame = frame with
            {
                Campus = new(sample.LoadKw, building.OtherCoolingKw,
                    _activePlan!.BuildingEnvironment.PumpHeatKw, building.MachineCoolingKw)
            };
        }
        // Advances the run cursor. The "lost" count returned with the writes is stored as
        // OmittedWrites on the frame.
        var writes = _compressorServer.WriteJournal.Read(ref _overviewWritePosition);
        frame = frame with { Writes = writes.writes, OmittedWrites = writes.lost };
        // The frame is kept in memory for ReadOverview and also written to evidence, so both show
        // the same sequence.
        _overviewSamples.Add(frame);
        _writer.WriteOverviewSample(frame);
    }

    /// <summary>
    /// Returns null unless a system is activated and the runtime is running. Live frames use
    /// elapsed 0, an empty phase and no load, and they are built from graph node values instead of
    /// compiled plan points.
    /// </summary>
    public (OverviewRunHeader Run, OverviewSample Sample)? CaptureLiveOverview()
    {
        lock (_syncRoot)
        {
            if (!HasActivatedSystem || !_runtime.IsRunning) return null;
            // A live header built for another signature or temperature profile is discarded. The
            // cursor restarts at the journal's current end, so writes from before the change are
            // not shown against the new header.
            if (_overviewLiveHeader?.Signature != _graph.ActiveSignature ||
                _overviewLiveHeader.TemperatureProfile != _runtime.TemperatureProfile)
            {
                _overviewLiveHeader = CreateOverviewHeader(_topology.Active, _graph.GetActiveDocumentSnapshot(), "live:" + _graph.ActiveSignature, "", [], 1);
                _liveWritePosition = _compressorServer.WriteJournal.Position;
                _lastLiveWriteCapture = null;
            }
            var values = _graph.GetReusableRuntimeSnapshot().NodeValues;
            // Local reader: only Good-quality, finite node values count, and anything else gives
            // null.
            double? Value(string id) => values.TryGetValue(id, out var v) && v.Quality == SystemPointQuality.Good ? FiniteOverview(v.Value) : null;
            var time = _runtime.SimulationTimestampUtc;
            // Compares against the previous capture's simulation timestamp, so writes are taken
            // only once per runtime cycle no matter how often the view polls.
            var changed = _lastLiveWriteCapture != time;
            var writes = changed ? _compressorServer.WriteJournal.Read(ref _liveWritePosition)
                : ([], 0L);
            _lastLiveWriteCapture = time;
            return (_overviewLiveHeader, CaptureOverviewFrame(_overviewLiveHeader, 0, time, "",
                Value("point-entering-water"), Value("block-ti2-response"), Value("block-ti2-limit"), null) with
            {
                Writes = writes.writes, OmittedWrites = writes.lost
            });
        }
    }

    /// <summary>
    /// Builds one overview frame. Compressor readings come from registry points resolved by each
    /// compressor's device id, and cooling contribution comes from a system signal. Plant totals
    /// use SumOverview, so a single unreadable compressor makes the total null instead of an
    /// undercount.
    /// </summary>
    OverviewSample CaptureOverviewFrame(OverviewRunHeader header, double elapsed, DateTime timestamp, string phase,
        double? entering, double? leaving, double? target, double? load)
    {
        var compressors = header.Compressors.Select(c =>
        {
            // Resolves a local point on this compressor. It gives null when the point is missing,
            // its state is not Good, or its value cannot be converted to a finite number.
            double? Number(string local)
            {
                return _registry.TryResolvePoint(new(c.DeviceId), local, out var point) &&
                    _registry.TryGetState(point.Id, out var s) &&
                    s.Quality == TelteRex.Models.SystemPointQuality.Good ? NumberOverview(s.Value) : null;
            }
            var raw = Number("SystemState");
            // Foundation status is looked up only when the raw SystemState point was readable. If
            // SystemState is unreadable, the state and all status flags stay null.
            var status = raw is null ? null : _overviewPointFoundation?.ReadOverviewStatus(c.Number);
            // Without a foundation status, a whole raw value from 0 to 8 is cast to the state enum
            // and named. For example, 3.0 gives that member's name, while 3.5 or 9 give null.
            var state = status?.State ?? (raw is { } n && n == Math.Truncate(n) && n is >= 0 and <= 8
                ? ((TelteRex.ViewModels.SystemStateType)(int)raw.Value).ToString() : null);
            return new OverviewCompressorSample(c.Number, Number("Demand"), Number("SpeedFromDemand"),
                Number("ActualPower"), _systemSignals.TryGetState(PlantSystemSignalIds.CompressorCoolingContribution(c.Number), out var contribution) &&
                    contribution.Quality == TelteRex.Models.SystemPointQuality.Good ? NumberOverview(contribution.Value) : null, state,
                status?.HasAlarm, status?.HasFault, status?.Limits, status?.Enabled);
        }).ToArray();
        // IO inputs are copied only when the IO device image has a positive system version and at
        // least 24 registers. Indices 16 through 23, eight values, are taken; otherwise inputs are
        // null.
        var inputs = _runtime.CaptureRegisterSnapshot().Devices.TryGetValue(SystemPointFoundationService.IoDeviceId, out var io) &&
            io.SystemVersion > 0 && io.Count >= 24
            ? Enumerable.Range(16, 8).Select(i => io[i]).ToArray() : null;
        return new OverviewSample(elapsed, timestamp, phase, FiniteOverview(entering), FiniteOverview(leaving), FiniteOverview(target),
            FiniteOverview(load), SumOverview(compressors, c => c.CoolingKw), SumOverview(compressors, c => c.PowerKw), compressors,
            null, null, 0, new(inputs, null, null));
    }
    /// <summary>
    /// NaN, infinities and null all become null, so overview data never carries non-finite numbers.
    /// </summary>
    static double? FiniteOverview(double? value) => value is double n && double.IsFinite(n) ? n : null;
    /// <summary>
    /// Converts any convertible value with the invariant culture. For example, "12.5" gives 12.5
    /// and true gives 1. Format, cast and overflow failures give null; other exceptions propagate.
    /// </summary>
    static double? NumberOverview(object? value)
    {
        try { return value is null ? null : FiniteOverview(Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return null; }
    }
    /// <summary>
    /// All or nothing: an empty array, or any item without a value, gives null. For example, [10,
    /// 20] gives 30 and [10, null] gives null.
    /// </summary>
    internal static double? SumOverview(OverviewCompressorSample[] items, Func<OverviewCompressorSample, double?> get) =>
        items.Length != 0 && items.All(c => get(c).HasValue) ? items.Sum(c => get(c)!.Value) : null;
    internal static bool TryReadPower(object? value, out double power)
    {
        try
        {
            power = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return double.IsFinite(power) && power >= 0;
        }
        catch (Exception)
        {
            power = 0;
            return false;
        }
    }
    /// <summary>
    /// Running statistics per metric key, compared by ordinal. Cleared at the start of each
    /// reference run and copied into the reference test at completion.
    /// </summary>
    readonly Dictionary<string, ProjectReferenceMetric> _referenceMetrics = new(StringComparer.Ordinal);
    /// <summary>
    /// Execution signature captured at run start. CompleteReferenceRun compares it with a fresh
    /// value to decide whether preparation stayed unchanged.
    /// </summary>
    string _referenceExecutionSignature = string.Empty;
    /// <summary>
    /// Supplies the compressor replay sources given to the portable replay recorder. When it is
    /// unset, the recorder gets an empty list.
    /// </summary>
    public Func<IReadOnlyList<CompressorReplaySource>>? ReferenceReplaySourcesProvider { get; set; }

    /// <summary>
    /// Any previous recorder is disposed first. Recording happens only when the reference context
    /// has a project and the evidence manifest is replay compatible. The header captures the point
    /// catalog, Modbus bindings and system signal snapshot as they are at run start.
    /// </summary>
    void BeginPortableReplay(PlantTestEvidenceCaptureContext evidence)
    {
        _portableReplay?.Dispose();
        _portableReplay = null;
        if (_referenceContext?.Project is null || evidence.Manifest.Compatibility != PlantTestEvidenceCompatibility.ReplayCompatible) return;
        var catalog = _registry.CaptureCatalog();
        var signals = _systemSignals.CreateSnapshot();
        var header = new PortableReplayHeader
        {
            GraphState = evidence.InitialState,
            Connections = [.. catalog.Connections.Values],
            Devices = [.. catalog.Devices.Values],
            Points = [.. catalog.Definitions.Values],
            Bindings = [.. catalog.ModbusBindings.Select(p => new PortablePointBinding(p.Key, p.Value))],
            Objects = [.. signals.Objects],
            Signals = [.. signals.Signals.Select(s => s.Definition)],
            Aliases = [.. signals.CompatibilityAliases]
        };
        _portableReplay = new PortableReplayRecorder(header, ReferenceReplaySourcesProvider?.Invoke() ?? []);
    }
    public event Action<ProjectReferenceTest>? ReferenceTestRecorded;
    public Func<PlantTestPlan, ProjectReferenceRunContext?>? ReferencePreparationProvider { get; set; }
    public Func<PlantTestPlan, string?>? PreparedUsageBlockReasonProvider { get; set; }
    public Func<string>? ReferenceExecutionSignatureProvider { get; set; }
    /// <summary>
    /// Resets all reference state, then asks the providers for the run context. A provider
    /// exception does not stop the run: it becomes a context with only a limitation and no project.
    /// That means no result trace or replay, and a warning diagnostic. Start has already cleared
    /// _runDiagnostics, so these warnings stay with the run.
    /// </summary>
    void BeginReferenceRun(PlantTestPlan plan, PlantTestEvidenceCaptureContext evidence)
    {
        _referenceContext = null;
        _referenceExecutionSignature = string.Empty;
        _referenceMetrics.Clear();
        _resultTrace?.Dispose();
        _resultTrace = null;
        try
        {
            _referenceContext = ReferencePreparationProvider?.Invoke(plan);
            _referenceExecutionSignature = ReferenceExecutionSignatureProvider?.Invoke() ?? string.Empty;
        }
        catch (Exception ex)
        {
            _referenceContext = new() { Limitation = "Reference preparation could not be captured: " + ex.Message };
        }
        if (_referenceContext is { Project: not null })
        {
            // A result trace exists only for a linked project. Without one, CompleteReferenceRun
            // returns early and no reference test is produced.
            _resultTrace = new ProjectResultTraceRecorder(plan);
        }
        if (_referenceContext is not null)
        {
            // The evidence initial state is stored in the reference context as JSON, so it becomes
            // part of InitialState and its hash.
            _referenceContext.InitialState["integrationNodes"] = System.Text.Json.JsonSerializer.SerializeToNode(evidence.InitialState);
            if (!string.IsNullOrEmpty(_referenceContext.Limitation))
                _runDiagnostics.Add(new(PlantTestDiagnosticSeverity.Warning, "ReferenceNotLinked", _referenceContext.Limitation));
        }
        // Portable replay is attempted only for plans without capacity actions. A failure while
        // building it is recorded as a warning and the run continues.
        try { if (plan.CapacityActions.Count == 0) BeginPortableReplay(evidence); }
        catch (Exception ex) { _runDiagnostics.Add(new(PlantTestDiagnosticSeverity.Warning, "PortableReplayUnavailable", ex.Message)); }
    }
    /// <summary>
    /// Passes each sample to the result trace, with the tested compressor power and the fluid heat
    /// capacity, and updates the named metrics. Machine cooling is tracked only for samples that
    /// carry building data.
    /// </summary>
    void ObserveReferenceMetrics(PlantTestSample sample)
    {
        _resultTrace?.Observe(sample, CaptureTestedCompressorPowerKw(), _activePlan!.Fluid.HeatCapacityKjPerKgK);
        Observe("monitoredPowerKw", sample.MonitoredPowerKw);
        Observe("appliedLoadKw", sample.LoadKw);
        Observe("leavingWaterCelsius", sample.EvaporatorLeavingCelsius);
        Observe("enteringWaterCelsius", sample.EvaporatorEnteringCelsius);
        Observe("condenserLeavingCelsius", sample.CondenserLeavingCelsius);
        Observe("evaporatorFlowKgPerSecond", sample.EvaporatorFlowKgPerSecond);
        Observe("activeAlarmCount", sample.ActiveAlarmCount);
        if (sample.Building is { } environment) Observe("machineCoolingKw", environment.MachineCoolingKw);
    }
    /// <summary>
    /// Creates a metric the first time a key has a finite value. Non-finite values are skipped, so
    /// on an air-cooled plant, where CaptureSample sets the condenser leaving temperature to NaN,
    /// condenserLeavingCelsius never appears.
    /// </summary>
    void Observe(string key, double value)
    {
        if (!double.IsFinite(value)) return;
        if (!_referenceMetrics.TryGetValue(key, out var metric)) _referenceMetrics[key] = metric = new();
        metric.Observe(value);
    }
    /// <summary>
    /// Builds the reference test only for a linked project and a result with at least one sample.
    /// The finally block disposes the replay and trace recorders on every path, including the early
    /// return. Any failure is added to the result's diagnostics instead of being thrown.
    /// </summary>
    void CompleteReferenceRun(PlantTestRunResult result, PlantTestRunState terminalState)
    {
        try
        {
            var project = _referenceContext?.Project;
            if (project is null || result.SampleCount == 0) return;
            // Preparation counts as unchanged only if the revision is still current and the
            // execution signature matches the one captured at start. If the provider is now unset,
            // the comparison is against null and gives false.
            var current = _referenceContext!.PreparationRevision == PreparedSystemRevision.Current &&
                _referenceExecutionSignature == ReferenceExecutionSignatureProvider?.Invoke();
            var completed = terminalState == PlantTestRunState.Completed;
            var test = new ProjectReferenceTest
            {
                TestedProject = project,
                PreparationSha256 = ProjectReferenceTestService.PreparationHash(project),
                InitialState = _referenceContext.InitialState,
                InitialStateSha256 = ProjectSystemDesignService.Hash(_referenceContext.InitialState),
                RunId = result.RunId,
                PlanHash = result.PlanHash,
                ActiveGraphSignature = result.IntegrationPlanSignature,
                ApplicationVersion = result.ApplicationVersion,
                StartedUtc = result.StartedUtc,
                EndedUtc = result.EndedUtc,
                DurationSeconds = result.DurationSeconds,
                SampleCount = result.SampleCount,
                Outcome = result.Outcome,
                Completed = completed,
                PreparationUnchanged = current,
                Limitation = !completed
                    ? "The test was interrupted; this is not a completed reference run."
                    : !current ? "Preparation changed during the run; a stable tested snapshot cannot be claimed."
                    : "Observed starting state is recorded. Internal live state and external controller state are not automatically replayed.",
                Criteria = ProjectSystemDesignService.Copy(result.Criteria),
                Metrics = ProjectSystemDesignService.Copy(_referenceMetrics)
            };
            // Both recorders are completed here, before the hash, so their output is covered by
            // IntegritySha256.
            test.Replay = _portableReplay?.Complete();
            test.ResultTrace = _resultTrace?.Complete();
            // The limitation is replaced only for a completed, unchanged run whose replay has a
            // non-empty gzip payload.
            if (completed && current && test.Replay?.GzipBase64 is { Length: > 0 })
                test.Limitation = "Recorded inputs and internal Signal Logic / compressor starting states are included for private replay. External controller programs and the complete coupled plant are not re-executed by this verification.";
            // Computed last, after every field including Replay, ResultTrace and the final
            // Limitation. Any later change to the test would not match this hash.
            test.IntegritySha256 = ProjectReferenceTestService.IntegrityHash(test);
            result.ReferenceTest = test;
            // Subscribers receive the value returned by ProjectSystemDesignService.Copy, not the
            // instance stored on the result.
            ReferenceTestRecorded?.Invoke(ProjectSystemDesignService.Copy(test));
        }
        catch (Exception ex) { result.Diagnostics.Add("Reference test could not be recorded: " + ex.Message); }
        finally
        {
            _portableReplay?.Dispose();
            _portableReplay = null;
            _resultTrace?.Dispose();
            _resultTrace = null;
        }
    }
    /// <summary>
    /// Every overview frame of the current run, in order, as served by ReadOverview. It is cleared
    /// only when a new recording begins.
    /// </summary>
    readonly List<OverviewSample> _overviewSamples = [];
    /// <summary>
    /// Empty when no capacity controller registry was provided. Otherwise it lists controllers for
    /// the active project and signature.
    /// </summary>
    public IReadOnlyList<PlantTestCapacityControllerIdentity> CapacityControllers =>
        _capacityControllers?.Available(_graph.ProjectId, _graph.ActiveSignature) ??
        Array.Empty<PlantTestCapacityControllerIdentity>();

    /// <summary>
    /// Returns null when there is no controller registry, which is different from an empty list. A
    /// preview contract failure returns one error and skips controller validation. An action
    /// shorter than one runtime period is an error; for example, a 0.2 s action against a 0.5 s
    /// period is rejected.
    /// </summary>
    IReadOnlyList<PlantTestDiagnostic>? CapacityDiagnostics(PlantTestPlan plan)
    {
        if (_capacityControllers is null) return null;
        try { PlantTestPreviewContract.ValidateDraft(plan); }
        catch (InvalidDataException exception)
        {
            return [new(PlantTestDiagnosticSeverity.Error, "PreviewContract", exception.Message)];
        }
        var diagnostics = _capacityControllers.Validate(plan, _graph.ProjectId, _graph.ActiveSignature,
            _runtime.SimulationTimestampUtc).ToList();
        if (plan.CapacityActions.Any(a => a.DurationSeconds < _runtime.Period.TotalSeconds))
            diagnostics.Add(new(PlantTestDiagnosticSeverity.Error, "CapacitySchedulerTiming",
                "Capacity actions must cover at least one scheduler cycle."));
        return diagnostics;
    }
    /// <summary>
    /// {0} is filled with the list built by StoppedEquipment, for example "Unit A (Modbus ID 5),
    /// Unit B (Modbus ID 6)".
    /// </summary>
    internal const string EquipmentNoticeFormat = "Plant check — communications are stopped for {0}. Choose Start communications in Live Equipment.";
    /// <summary>
    /// Returns an empty string when the graph is not active. Compressor units are checked against
    /// the compressor server and all other units against the IO server, and only units not
    /// listening are listed.
    /// </summary>
    internal string StoppedEquipment()
    {
        if (_graph.State != VisualGraphLifecycleState.Active) return string.Empty;
        var units = _topology.ActiveNativeUnits.Where(unit => unit.IsCompressor
            ? !_compressorServer.IsUnitListening(unit.UnitId) : !_ioServer.IsUnitListening(unit.UnitId));
        return string.Join(", ", units.Select(unit => $"{unit.Name} (Modbus ID {unit.UnitId})"));
    }
    /// <summary>
    /// Name of the runtime program segment that holds the stimulus node and any capacity action
    /// node. Start installs it, and the Start failure path and ReleaseRunStimuli remove it by this
    /// name.
    /// </summary>
    const string RuntimeSegment = "000-plant-test-stimulus";
    readonly SystemIntegrationRuntimeService _runtime;
    readonly SystemPointRegistry _registry;
    readonly SystemIntegrationSupervisoryService _supervisor;
    readonly VisualIntegrationGraphService _graph;
    readonly PlantTestPlanService _plans;
    readonly PlantTestReportService _reports;
    readonly PlantIntegrationTopologyService _topology;
    readonly SystemSignalRegistry _systemSignals;
    readonly PlantTestEvidenceSnapshotService _evidenceSnapshots;
    readonly IoModbusServerService _ioServer;
    readonly CompressorsModbusServerService _compressorServer;
    readonly ProtocolEndpointTransportService? _protocolTransport;
    /// <summary>
    /// The plan, compiled plan, node, evaluator and writer of the active run. OnCycleCompleted does
    /// nothing unless all of them are set, and _writer becomes null once a run completes.
    /// </summary>
    PlantTestPlan? _activePlan;
    CompiledPlantTestPlan? _compiled;
    PlantTestRuntimeNode? _node;
    PlantTestEvaluator? _evaluator;
    PlantTestEvidenceWriter? _writer;
    PlantTestRunResult? _lastResult;
    PlantTestRunState _state;
    PlantTestOutcome _outcome;
    /// <summary>
    /// Counters captured at start. Samples report failed cycles and Modbus request counts as
    /// differences from these values, so each run starts from zero.
    /// </summary>
    long _runtimeFailedCyclesAtStart;
    long _ioRequestCountAtStart;
    long _ioRejectedRequestCountAtStart;
    long _compressorRequestCountAtStart;
    long _compressorRejectedRequestCountAtStart;
    /// <summary>
    /// Guards Begin and End of Modbus request capture. End does nothing unless capture is active,
    /// so repeated calls from failure, finalize and Dispose are harmless.
    /// </summary>
    bool _modbusRequestEvidenceCaptureActive;
    /// <summary>
    /// True only if the caller asked for a report and the plan's evidence settings enable automatic
    /// reports.
    /// </summary>
    bool _reportEnabled;
    readonly PlantControlQualityMonitorService? _plantMonitor;
    readonly AlarmFaultInjectionActivity? _injections;
    readonly PlantTestCapacityControllerRegistry? _capacityControllers;
    /// <summary>
    /// Can outlive a run while controller ownership is still unreleased. Start retries the release
    /// before any new run.
    /// </summary>
    PlantTestCapacityExecution? _capacityExecution;
    PlantFaultInjectionCoordinator? _coordinatedInjections;
    /// <summary>
    /// Besides storing the coordinator, this tells the plan service that scheduled injections are
    /// supported.
    /// </summary>
    internal void AttachInjectionCoordinator(PlantFaultInjectionCoordinator coordinator)
    {
        _coordinatedInjections = coordinator;
        _plans.SupportsScheduledInjections = true;
    }
    /// <summary>
    /// Elapsed time comes from the last sample, or from the node before any sample has been taken.
    /// </summary>
    internal (PlantTestRunState State, double Elapsed) CaptureSchedulingState()
    {
        lock (_syncRoot)
        {
            return (_state, _recentSamples.Count == 0 ? _node?.Snapshot.ElapsedSeconds ?? 0 : _lastSampleElapsed);
        }
    }
    /// <summary>
    /// UI buffers, trimmed to the plan's MaximumUiSamples after each sample. They are cleared when
    /// a new run starts, not when one ends.
    /// </summary>
    readonly Queue<PlantTestSample> _recentSamples = new();
    readonly Queue<PlantTestLiveSignalSample> _recentSignalSamples = new();
    readonly List<PlantTestDiagnostic> _runDiagnostics = [];
    IReadOnlyList<SystemSignalId> _keyedSignalIds = [];
    string _status = "Load and validate a plant test plan.";
    string _runId = string.Empty;
    string _activeProjectId = string.Empty;
    string _activePlanSignature = string.Empty;
    string _lastPhaseId = string.Empty;
    /// <summary>
    /// Negative infinity makes the first cycle of a run always take a sample, whatever the
    /// interval.
    /// </summary>
    double _lastSampleElapsed = double.NegativeInfinity;

    /// <summary>
    /// Required services throw when null, and optional ones are stored as given. The constructor
    /// subscribes to the runtime's CycleCompleted event, which Dispose removes again. Without
    /// workspace paths, a default ProjectWorkspacePaths with no settings service is used.
    /// </summary>
    public PlantTestRunnerService(
        SystemIntegrationRuntimeService runtime,
        SystemPointRegistry registry,
        SystemIntegrationSupervisoryService supervisor,
        VisualIntegrationGraphService graph,
        PlantTestPlanService plans,
        PlantTestReportService reports,
        PlantIntegrationTopologyService topology,
        SystemSignalRegistry systemSignals,
        PlantTestEvidenceSnapshotService evidenceSnapshots,
        IoModbusServerService ioServer,
        CompressorsModbusServerService compressorServer,
        PlantControlQualityMonitorService? plantMonitor = null,
        AlarmFaultInjectionActivity? injections = null,
        ProjectWorkspacePaths? workspacePaths = null,
        SystemPointFoundationService? pointFoundation = null,
        PlantTestCapacityControllerRegistry? capacityControllers = null,
        ProtocolEndpointTransportService? protocolTransport = null)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        _plans = plans ?? throw new ArgumentNullException(nameof(plans));
        _reports = reports ?? throw new ArgumentNullException(nameof(reports));
        _topology = topology ?? throw new ArgumentNullException(nameof(topology));
        _systemSignals = systemSignals ?? throw new ArgumentNullException(nameof(systemSignals));
        _evidenceSnapshots = evidenceSnapshots ?? throw new ArgumentNullException(nameof(evidenceSnapshots));
        _ioServer = ioServer ?? throw new ArgumentNullException(nameof(ioServer));
        _compressorServer = compressorServer ?? throw new ArgumentNullException(nameof(compressorServer));
        _plantMonitor = plantMonitor;
        _overviewPointFoundation = pointFoundation;
        _injections = injections;
        _capacityControllers = capacityControllers;
        _protocolTransport = protocolTransport;
        WorkspacePaths = workspacePaths ?? new ProjectWorkspacePaths((ISettingsService?)null);
        _runtime.CycleCompleted += OnCycleCompleted;
    }
    public ProjectWorkspacePaths WorkspacePaths { get; }
    internal string ModuleEnableReadback => _protocolTransport?.ModuleEnableReadback ?? "";

    /// <summary>
    /// A run counts as active while Running, Paused or Stopping. The phase reads "Waiting" until
    /// the first sample exists.
    /// </summary>
    public (bool IsActive, string State, string Phase, double Elapsed) MonitorContext
    {
        get
        {
            lock (_syncRoot)
            {
                var sample = _recentSamples.LastOrDefault();
                return (_state is PlantTestRunState.Running or PlantTestRunState.Paused or PlantTestRunState.Stopping, _state.ToString(),
                    sample?.PhaseName ?? "Waiting", sample?.ElapsedSeconds ?? 0);
            }
        }
    }

    /// <summary>
    /// Elapsed time prefers the last sample. The total duration is the sum of the plan's phase
    /// durations. Criteria come from the evaluator, final once the state is terminal, else from the
    /// last result. Injection events appear only when the plan has drafts. Power supplies are live
    /// during Running or Paused, otherwise taken from the last result.
    /// </summary>
    public PlantTestRunnerSnapshot Snapshot
    {
        get
        {
            lock (_syncRoot)
            {
                var sample = _recentSamples.Count == 0 ? null : _recentSamples.Last();
                return new PlantTestRunnerSnapshot(
                    _state,
                    _outcome,
                    _status,
                    _runId,
                    _activePlan?.Name ?? string.Empty,
                    sample?.ElapsedSeconds ?? _node?.Snapshot.ElapsedSeconds ?? 0,
                    _activePlan?.Phases.Sum(item => item.DurationSeconds) ?? 0,
                    sample,
                    [.. _recentSamples],
                    [.. _recentSignalSamples],
                    _evaluator?.CreateResults(IsTerminal(_state)) ?? _lastResult?.Criteria ?? [],
                    [.. _runDiagnostics],
                    _writer?.EvidenceDirectory ?? _lastResult?.EvidenceDirectory ?? string.Empty,
                    _lastResult?.ReportPath ?? string.Empty,
                    _activePlan?.Phases.Select(p => new PlantTestProcessPhase(
                        p.Id, p.Name, p.DurationSeconds, p.LoadStartPercent, p.LoadEndPercent)).ToArray(),
                    _activePlan?.InjectionDrafts.Count > 0 ? _coordinatedInjections?.Events.ToArray() : null,
                    _state is PlantTestRunState.Running or PlantTestRunState.Paused
                        ? PlantFaultInjectionBus.Shared.Supplies : _lastResult?.PowerSupplies);
            }
        }
    }

    /// <summary>
    /// A blank signature or the literal "none" counts as not activated, even when the graph state
    /// is Active.
    /// </summary>
    public bool HasActivatedSystem =>
        _graph.State == VisualGraphLifecycleState.Active
        && !string.IsNullOrWhiteSpace(_graph.ActiveSignature)
        && _graph.ActiveSignature != "none";

    /// <summary>
    /// Works on a clone of the source. Only the listed activation and mapping error codes block
    /// preparation; other validation errors do not. Validate also configures the plant monitor as a
    /// side effect when no errors are found. On success, the full system design is applied to the
    /// prepared plan.
    /// </summary>
    public bool TryPreparePlanForActiveSystem(PlantTestPlan source, out PlantTestPlan prepared, out string message)
    {
        prepared = _plans.Clone(source);
        var diagnostics = Validate(prepared).Diagnostics.Where(item =>
            item.Severity == PlantTestDiagnosticSeverity.Error
            && item.Code is "SystemActivationRequired" or "CondenserTypeMismatch" or "SystemWaterMappingMismatch"
                or "IntegrationProjectMismatch" or "IntegrationSignatureMismatch"
                or "UnknownPointMapping" or "InvalidPointMapping" or "ReadOnlyStimulus" or "UnknownKeyedCriterionSignal").ToArray();
        message = diagnostics.Length == 0
            ? "Design water and refrigerant flows come from the activated System Project."
            : string.Join(Environment.NewLine, diagnostics.Select(item => item.Message));
        if (diagnostics.Length == 0) PlantTestSystemDesign.Apply(prepared, _topology.Active);
        return diagnostics.Length == 0;
    }

    /// <summary>
    /// Steps run in order: a preview execution block returns early; an active manual injection is
    /// an error; an unactivated system returns at once with zero capacities; stopped communications
    /// are only a warning. Then come the condenser and mapping checks. Note that Apply(plan,
    /// topology, false) changes the plan passed in. The plant monitor is configured only when no
    /// errors remain.
    /// </summary>
    public PlantTestPlanValidationResult Validate(PlantTestPlan plan)
    {
        var capacityDiagnostics = CapacityDiagnostics(plan);
        if (PlantTestPreviewContract.ExecutionBlock(plan, capacityDiagnostics) is { } previewBlock)
            return previewBlock;
        var topology = _topology.Active;
        var systemDiagnostics = new List<PlantTestDiagnostic>();
        if (_injections?.IsActive == true)
            systemDiagnostics.Add(new(PlantTestDiagnosticSeverity.Error, "ManualInjectionActive",
                "Release the manual alarm/fault injection before starting a Plant Test."));
        if (!HasActivatedSystem)
        {
            systemDiagnostics.Add(new(PlantTestDiagnosticSeverity.Error, "SystemActivationRequired",
                "The current System draft is not activated. Select Review / activate System, then Validate project and Apply / Activate. Resolve any activation error on that page before returning to Plant Test. The displayed water flow still belongs to the previous System design."));
            return new(false, 0, 0, 0, systemDiagnostics);
        }
        var stopped = StoppedEquipment();
        if (stopped.Length > 0)
            systemDiagnostics.Add(new(PlantTestDiagnosticSeverity.Warning,
                "EquipmentCommunicationsStopped",
                string.Format(CultureInfo.InvariantCulture, EquipmentNoticeFormat, stopped)));
        var condenserMismatch = ValidateCondenserType(plan.CondenserType, topology.CondenserType);
        if (condenserMismatch is not null) systemDiagnostics.Add(condenserMismatch);
        systemDiagnostics.AddRange(PlantTestSystemDesign.CheckMappings(plan, topology));
        PlantTestSystemDesign.Apply(plan, topology, false);
        systemDiagnostics.Add(new(PlantTestDiagnosticSeverity.Information, "ActivatedSystemDesign",
            "Design water and refrigerant flows come from the activated System Project."));
        var injectionError = _coordinatedInjections?.Validate(plan) ?? "";
        if (injectionError.Length > 0)
            systemDiagnostics.Add(new(PlantTestDiagnosticSeverity.Error, "InjectionPreflight", injectionError));
        var result = _plans.Validate(plan, _graph.ProjectId, _graph.ActiveSignature, topology, true, null, capacityDiagnostics);
        var diagnostics = result.Diagnostics.Concat(systemDiagnostics).ToArray();
        if (diagnostics.All(item => item.Severity != PlantTestDiagnosticSeverity.Error) && _plantMonitor is not null)
        {
            var monitorSetup = _plantMonitor.ConfigureForValidatedTest(plan);
            // Monitor setup items are all added as warnings, whatever their own severity. A
            // monitor error therefore never fails validation, but it does suppress the
            // MonitorPrepared notice.
            diagnostics = diagnostics
                .Concat(monitorSetup.Select(item => new PlantTestDiagnostic(
                    PlantTestDiagnosticSeverity.Warning, item.Code, item.Message)))
                .ToArray();
            if (!monitorSetup.Any(item => item.Severity == PlantTopologyDiagnosticSeverity.Error))
                diagnostics = diagnostics.Append(new PlantTestDiagnostic(
                    PlantTestDiagnosticSeverity.Information, "MonitorPrepared",
                    "Monitor trends use the activated system design and this test's targets.")).ToArray();
        }
        // Success is computed again over the merged list, so system, injection and plan-service
        // errors all count.
        return new(
            diagnostics.All(item => item.Severity != PlantTestDiagnosticSeverity.Error),
            result.CalculatedEvaporatorCapacityKw,
            result.EvaporatorCapacityDifferencePercent,
            result.CalculatedCondenserHeatRejectionKw,
            diagnostics);
    }
    /// <summary>
    /// Resets only a failure that Start recorded during preflight validation. Failures from
    /// compilation, register claims or start exceptions stay Failed.
    /// </summary>
    public bool ClearFailedPreflightAfterValidation()
    {
        lock (_syncRoot)
        {
            if (!_failedDuringPreflightValidation || _state != PlantTestRunState.Failed) return false;
            _failedDuringPreflightValidation = false;
            _state = PlantTestRunState.Draft;
            _outcome = PlantTestOutcome.NotRun;
            _status = "Plant test plan passed preflight validation.";
            _runDiagnostics.Clear();
            return true;
        }
    }

    /// <summary>
    /// Any topology condenser type other than WaterCooled is treated as AirCooled when compared
    /// with the plan.
    /// </summary>
    internal static PlantTestDiagnostic? ValidateCondenserType(PlantTestCondenserType expected, PlantCondenserType active)
    {
        var activeType = active == PlantCondenserType.WaterCooled
            ? PlantTestCondenserType.WaterCooled : PlantTestCondenserType.AirCooled;
        return expected == activeType ? null : new(
            PlantTestDiagnosticSeverity.Error, "CondenserTypeMismatch",
            $"The plant test expects {expected}, but the active System Integration topology is {activeType}. Activate the matching topology or select the matching test plan before starting.");
    }

    /// <summary>
    /// The start delegate runs under the run lock and is called only when the service is not
    /// disposed and no run is Running, Paused or Stopping. Short-circuit evaluation means it is
    /// never called otherwise, and Start cannot begin while it runs.
    /// </summary>
    internal bool TryRunManualInjection(Func<bool> start)
    {
        lock (_syncRoot) return !_disposed && _state is not (PlantTestRunState.Running or PlantTestRunState.Paused or PlantTestRunState.Stopping) && start();
    }

    /// <summary>
    /// The preview and prepared-usage checks run before the runtime cycle boundary and the lock are
    /// taken. The boundary is entered before the lock and, as a using declaration, is released
    /// after the lock at method exit. Each failure sets Failed and Incomplete with the message as
    /// status. The exceptions are an already active run and a blocked capacity release, which leave
    /// the state unchanged.
    /// </summary>
    public bool Start(PlantTestPlan plan, bool reportEnabled, out string message)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (PlantTestPreviewContract.ExecutionBlock(plan, CapacityDiagnostics(plan)) is { } previewBlock)
        {
            message = string.Join("\n", previewBlock.Diagnostics.Select(d => d.Message));
            return false;
        }
        var preparedUsageReason = PreparedUsageBlockReasonProvider?.Invoke(plan);
        if (!string.IsNullOrEmpty(preparedUsageReason))
        {
            message = preparedUsageReason;
            return false;
        }
        using var cycleBoundary = _runtime.EnterCycleBoundary();
        lock (_syncRoot)
        {
            ThrowIfDisposed();
            if (_state is PlantTestRunState.Running or PlantTestRunState.Paused or PlantTestRunState.Stopping)
            {
                message = "A plant test is already active.";
                return false;
            }
            // Ownership left from an earlier run is released again first. Start is refused only if
            // that retry also fails.
            if (_capacityExecution?.HasUnreleasedOwnership == true)
            {
                _capacityExecution.Release("Retry release before another run", false);
                if (_capacityExecution.HasUnreleasedOwnership)
                {
                    message = "Previous capacity ownership has not been released. Restore the controller before starting another test. " + _capacityExecution.Failure;
                    return false;
                }
            }
            _capacityExecution = null;

            // From here on the method uses the result of _plans.Clone, so Validate's design
            // application and the schema change below act on it.
            plan = _plans.Clone(plan);
            // Only plans with injection drafts move from schema 10.0 or 10.1 to 10.2. All other
            // schema versions are left as they are.
            if (plan.InjectionDrafts.Count > 0 && plan.SchemaVersion is "10.0" or "10.1")
                plan.SchemaVersion = "10.2";
            var validation = Validate(plan);
            _runDiagnostics.Clear();
            _runDiagnostics.AddRange(validation.Diagnostics);
            // Marks this as a preflight failure, which ClearFailedPreflightAfterValidation can
            // later reset to Draft.
            if (!validation.Succeeded)
            {
                _failedDuringPreflightValidation = true;
                _state = PlantTestRunState.Failed;
                _outcome = PlantTestOutcome.Incomplete;
                _status = "The plant test plan failed preflight validation.";
                message = string.Join(Environment.NewLine, validation.Diagnostics
                    .Where(item => item.Severity == PlantTestDiagnosticSeverity.Error)
                    .Select(item => item.Message));
                return false;
            }
            _failedDuringPreflightValidation = false;
            if (string.IsNullOrWhiteSpace(_graph.ActiveSignature)
                || string.Equals(_graph.ActiveSignature, "none", StringComparison.OrdinalIgnoreCase))
            {
                message = "Compile and Apply / Activate the required System Integration project before starting the plant test.";
                _state = PlantTestRunState.Failed;
                _outcome = PlantTestOutcome.Incomplete;
                _status = message;
                return false;
            }
            // Resolves every mapped point to a register target. The first failing mapping's
            // message is returned to the caller.
            if (!TryCompile(plan, out var compiled, out message))
            {
                _state = PlantTestRunState.Failed;
                _outcome = PlantTestOutcome.Incomplete;
                _status = message;
                return false;
            }
            // Claims are all or nothing. If one claim fails, the ones already taken are released
            // before returning, so no partial ownership stays behind.
            var claims = new List<RegisterTarget>();
            foreach (var claim in compiled.StimulusClaims)
            {
                if (!_runtime.Ownership.Activate(claim.Target, TestOwner, claim.WriteMask, out var diag))
                {
                    foreach (var target in claims) _runtime.Ownership.Release(target, TestOwner.Id);
                    message = diag?.Message ?? $"Plant Test could not claim '{claim.Target}'.";
                    _state = PlantTestRunState.Failed;
                    _outcome = PlantTestOutcome.Incomplete;
                    _status = message;
                    return false;
                }
                claims.Add(claim.Target);
            }

            // The order matters. The evidence context feeds both BeginReferenceRun and the writer,
            // the overview header needs the writer, and injections need the writer's evidence
            // directory. Counter baselines are taken just before the node starts, so samples
            // report only activity from this run.
            try
            {
                _runId = Guid.NewGuid().ToString("N");
                _activePlan = plan;
                _compiled = compiled;
                _activeProjectId = _graph.ProjectId;
                _activePlanSignature = _graph.ActiveSignature;
                _reportEnabled = reportEnabled && plan.Evidence.AutoGenerateReport;
                _evaluator = new PlantTestEvaluator(plan);
                var evidenceContext = _evidenceSnapshots.CaptureContext(plan, _runId);
                BeginReferenceRun(plan, evidenceContext);
                _writer = new PlantTestEvidenceWriter(plan, _runId, WorkspacePaths.PrepareEvidenceRoot(), evidenceContext);
                BeginOverviewRecording(plan, evidenceContext);
                if (plan.InjectionDrafts.Count > 0)
                    _coordinatedInjections!.Begin(plan, _writer.EvidenceDirectory, false);
                BeginModbusRequestEvidenceCapture();
                _keyedSignalIds = PlantTestKeyedSignalCatalog.Build(_topology.Active);
                _runtimeFailedCyclesAtStart = _runtime.GetMetrics().FailedCycles;
                var serialHealth = _ioServer.CaptureHealth();
                var tcpHealth = _compressorServer.CaptureHealth();
                _ioRequestCountAtStart = serialHealth.RequestCount;
                _ioRejectedRequestCountAtStart = serialHealth.RejectedRequestCount;
                _compressorRequestCountAtStart = tcpHealth.RequestCount;
                _compressorRejectedRequestCountAtStart = tcpHealth.RejectedRequestCount;
                _lastSampleElapsed = double.NegativeInfinity;
                _lastPhaseId = string.Empty;
                _recentSamples.Clear();
                _recentSignalSamples.Clear();
                _lastResult = null;
                var start = _runtime.SimulationTimestampUtc;
                // When the simulation timestamp is the Unix epoch or the default, the start time
                // falls back to the current wall-clock time.
                if (start == DateTime.UnixEpoch || start == default) start = DateTime.UtcNow;
                _node = new PlantTestRuntimeNode(plan, compiled, TestOwner, start, CaptureTestedCompressorPowerKw);
                // With capacity actions, the capacity node is installed after the stimulus node in
                // the same segment. Its currency check compares the graph with the project and
                // signature captured above, so any change of activation interrupts the capacity
                // execution.
                if (plan.CapacityActions.Count > 0)
                {
                    _capacityExecution = new PlantTestCapacityExecution(_capacityControllers!,
                        plan, _activeProjectId, _activePlanSignature, _runId, start,
                        _writer.WriteCapacityAction);
                    _writer.WriteCapacityControllers(_capacityExecution.Controllers);
                    _runtime.ConfigureProgramSegment(RuntimeSegment,
                    [
                        _node,
                        new CapacityActionNode(_capacityExecution, _node,
                            () => HasActivatedSystem && _graph.ProjectId == _activeProjectId &&
                                _graph.ActiveSignature == _activePlanSignature)
                    ]);
                }
                else _runtime.ConfigureProgramSegment(RuntimeSegment, [_node]);
                _state = PlantTestRunState.Running;
                _outcome = PlantTestOutcome.NotRun;
                _status = "Plant test is running in the application-scoped deterministic scheduler.";
                _writer.WriteEvent("PreflightPassed",
                    $"Evaporator design capacity {validation.CalculatedEvaporatorCapacityKw:0.##} kW; active integration {_activePlanSignature}.",
                    0);
                // When the topology uses a protocol enable endpoint, a missing transport throws
                // into the catch block below. Otherwise the first phase's enable request is sent
                // through the new command.
                var enableEndpoint = _topology.Active.ProtocolEnable;
                if (enableEndpoint is not null)
                {
                    if (_protocolTransport is null)
                        throw new InvalidOperationException("Standalone TCP enable requires an active module enable transport.");
                    compiled.ProtocolCommand = _protocolTransport.BeginStandaloneTest(enableEndpoint);
                    compiled.ProtocolCommand?.Request(plan.Phases[0].EnableRequest);
                }
                message = _status;
                return true;
            }
            catch (Exception ex)
            {
                // Cleanup in reverse order. A capacity execution whose release failed is kept, so
                // the next Start retries it. Injections are finished as incomplete, the segment
                // and claims are removed, capture stops and the writer is disposed.
                _capacityExecution?.Release("Plant Test start failed", false);
                if (_capacityExecution?.HasUnreleasedOwnership != true) _capacityExecution = null;
                _coordinatedInjections?.Finish(true);
                _runtime.RemoveProgramSegment(RuntimeSegment);
                foreach (var target in claims) _runtime.Ownership.Release(target, TestOwner.Id);
                EndModbusRequestEvidenceCapture();
                _writer?.Dispose();
                _writer = null;
                _state = PlantTestRunState.Failed;
                _outcome = PlantTestOutcome.Incomplete;
                _portableReplay?.Dispose(); _portableReplay = null;
                _resultTrace?.Dispose(); _resultTrace = null;
                _status = "Plant test start failed: " + ex.Message;
                message = _status;
                return false;
            }
        }
    }

    /// <summary>
    /// Pausing only stops the stimulus from advancing, so the last applied values stay in place.
    /// The cycle handler still records replay frames and drains Modbus evidence while paused.
    /// </summary>
    public void Pause()
    {
        lock (_syncRoot)
        {
            if (_state != PlantTestRunState.Running || _node is null) return;
            _node.IsPaused = true;
            _state = PlantTestRunState.Paused;
            _status = "Plant test is paused; the last stimulus remains applied.";
            _writer?.WriteEvent("RunPaused", _status, _node.Snapshot.ElapsedSeconds);
        }
    }

    public void Resume()
    {
        lock (_syncRoot)
        {
            if (_state != PlantTestRunState.Paused || _node is null) return;
            _node.IsPaused = false;
            _state = PlantTestRunState.Running;
            _status = "Plant test resumed.";
            _writer?.WriteEvent("RunResumed", _status, _node.Snapshot.ElapsedSeconds);
        }
    }

    /// <summary>
    /// Stopping, or any terminal state, is ignored. A second Stop while the protocol release is
    /// pending therefore does nothing.
    /// </summary>
    public void Stop(string reason = "Stopped by operator")
    {
        lock (_syncRoot)
        {
            if (_state is not (PlantTestRunState.Running or PlantTestRunState.Paused)) return;
            FinalizeRun(PlantTestRunState.Aborted, PlantTestOutcome.Incomplete, reason);
        }
    }

    /// <summary>
    /// Works after a run because _activePlan is kept. Each export replaces the result's ReportPath
    /// with the new file.
    /// </summary>
    public string ExportLastReport(string outputPath)
    {
        lock (_syncRoot)
        {
            if (_activePlan is null || _lastResult is null)
                throw new InvalidOperationException("No completed plant test result is available.");
            var savedPath = _reports.SavePdf(_activePlan, _lastResult, outputPath);
            _lastResult.ReportPath = savedPath;
            _status = "Plant test evidence report exported to " + Path.GetFileName(savedPath) + ".";
            return savedPath;
        }
    }

    /// <summary>
    /// Checks are ordered: runtime reset, stimulus write failure, integration signature change,
    /// injection interruption and capacity failure. Any of them ends the run as Failed and
    /// Incomplete. Replay inputs are recorded every cycle, paused or not. Samples are taken at the
    /// plan interval, and always once the stimulus is complete.
    /// </summary>
    void OnCycleCompleted(object? sender, SystemIntegrationCycleResult cycle)
    {
        lock (_syncRoot)
        {
            if (_state is not (PlantTestRunState.Running or PlantTestRunState.Paused)
                || _activePlan is null || _compiled is null || _node is null || _evaluator is null || _writer is null)
                return;
            if (_node.RuntimeResetDetected)
            {
                _runDiagnostics.Add(new(PlantTestDiagnosticSeverity.Error, "RuntimeRestarted",
                    "The deterministic runtime was restarted during the test."));
                FinalizeRun(PlantTestRunState.Failed, PlantTestOutcome.Incomplete, "Runtime restart interrupted the plant test.");
                return;
            }
            // A protocol command failure takes precedence over the node's own last error.
            var writeFailure = _compiled.ProtocolCommand?.Failure ?? _node.LastError;
            if (!string.IsNullOrWhiteSpace(writeFailure))
            {
                _runDiagnostics.Add(new(PlantTestDiagnosticSeverity.Error, "StimulusWriteFailed", writeFailure));
                FinalizeRun(PlantTestRunState.Failed, PlantTestOutcome.Incomplete, writeFailure);
                return;
            }
            if (!string.Equals(_activePlanSignature, _graph.ActiveSignature, StringComparison.Ordinal))
            {
                _runDiagnostics.Add(new(PlantTestDiagnosticSeverity.Error, "IntegrationPlanChanged",
                    "The active System Integration plan changed during the test."));
                FinalizeRun(PlantTestRunState.Failed, PlantTestOutcome.Incomplete, "Integration-plan change interrupted the plant test.");
                return;
            }
            if (_activePlan.InjectionDrafts.Count > 0 && _coordinatedInjections?.Interrupted == true)
            {
                FinalizeRun(PlantTestRunState.Failed, PlantTestOutcome.Incomplete, _coordinatedInjections.Status);
                return;
            }

            var stimulus = _node.Snapshot;
            _capacityExecution?.Observe(cycle.SimulationTimestampUtc);
            if (_capacityExecution?.Failure is { Length: > 0 } capacityFailure)
            {
                _runDiagnostics.Add(new(PlantTestDiagnosticSeverity.Error, "CapacityExecutionFailed", capacityFailure));
                FinalizeRun(PlantTestRunState.Failed, PlantTestOutcome.Incomplete, capacityFailure);
                return;
            }
            var replayFrame = _evidenceSnapshots.CaptureReplayFrame(cycle.SimulationTimestampUtc, stimulus.ElapsedSeconds, stimulus.PhaseId, _activePlanSignature);
            _writer.WriteReplayInputs(replayFrame);
            _portableReplay?.RecordGraph(replayFrame);
            if (_state == PlantTestRunState.Paused)
            {
                DrainModbusRequestEvidence(stimulus.ElapsedSeconds);
                return;
            }

            // The interval is floored at 0.1 s. The 1e-6 tolerance absorbs rounding: with a 1 s
            // interval and the last sample at 4.0, an elapsed time of 4.9999995 plus 1e-6 reaches
            // 5.0 and is sampled.
            var interval = Math.Max(.1, _activePlan.Evidence.SampleIntervalSeconds);
            if (stimulus.ElapsedSeconds + 1e-6 < _lastSampleElapsed + interval && !stimulus.IsComplete) return;
            var sample = CaptureSample(cycle, stimulus);
            _lastSampleElapsed = sample.ElapsedSeconds;
            var keyedSamples = PlantTestKeyedSignalCatalog.Capture(_keyedSignalIds, _systemSignals);
            // The evaluator sees the sample before the writer and overview, so criteria include it
            // by the time the sample is written.
            _evaluator.Observe(sample, keyedSamples);
            ObserveReferenceMetrics(sample);
            _writer.WriteSample(sample);
            RecordOverview(sample, stimulus.EvaporatorEnteringCelsius);
            _writer.WriteKeyedSignals(sample, keyedSamples);
            DrainModbusRequestEvidence(sample.ElapsedSeconds);
            _recentSamples.Enqueue(sample);
            _recentSignalSamples.Enqueue(new PlantTestLiveSignalSample(
                sample.ElapsedSeconds, sample.TimestampUtc, keyedSamples));
            while (_recentSamples.Count > _activePlan.Evidence.MaximumUiSamples) _recentSamples.Dequeue();
            while (_recentSignalSamples.Count > _activePlan.Evidence.MaximumUiSamples) _recentSignalSamples.Dequeue();
            // A phase event is written when the phase id changes. The first sample of a run always
            // triggers one because _lastPhaseId starts empty.
            if (!string.Equals(_lastPhaseId, sample.PhaseId, StringComparison.Ordinal))
            {
                _lastPhaseId = sample.PhaseId;
                _writer.WriteEvent("PhaseStarted", $"Phase '{sample.PhaseName}' started at {sample.LoadPercent:0.##}% load.", sample.ElapsedSeconds);
            }
            _status = $"Running {sample.PhaseName} · {sample.LoadPercent:0.#}% load · {sample.ElapsedSeconds:0} s elapsed";
            // Completion waits while coordinated injections are still pending. Because IsComplete
            // skips the interval check, every cycle in that wait takes a sample.
            if (stimulus.IsComplete)
            {
                if (_coordinatedInjections?.HasPending == true) return;
                var outcome = _evaluator.GetOverallOutcome(true);
                FinalizeRun(PlantTestRunState.Completed, outcome, "All scheduled phases completed.");
            }
        }
    }

    /// <summary>
    /// Mapped registers are decoded with fallbacks: design leaving temperature, or stimulus values,
    /// when a point is unmapped or its register is missing. Mass flows scale the design flow by the
    /// measured percent unless the stimulus used its design-flow fallback; for example, 12 kg/s at
    /// 75 % gives 9 kg/s. Request counts are reported relative to the start baselines.
    /// </summary>
    PlantTestSample CaptureSample(SystemIntegrationCycleResult cycle, PlantTestNodeSnapshot stimulus)
    {
        var captured = DateTime.UtcNow;
        var serialHealth = _ioServer.CaptureHealth();
        var tcpHealth = _compressorServer.CaptureHealth();
        var snapshot = _runtime.CaptureRegisterSnapshot();
        var supervisory = _supervisor.Capture();
        var leaving = Read(snapshot, _compiled!.EvaporatorLeaving, _activePlan!.Design.EvaporatorLeavingCelsius);
        var entering = Read(snapshot, _compiled.EvaporatorEntering, stimulus.EvaporatorEnteringCelsius);
        var flow = _compiled.EvaporatorFlowPercent is null ? stimulus.EvaporatorFlowPercent
            : Read(snapshot, _compiled.EvaporatorFlowPercent, stimulus.EvaporatorFlowPercent);
        var ambient = Read(snapshot, _compiled.RefrigerantLevelPercent, double.NaN);
        // The chiller counts as ready when the decoded value is above 0.5; an unmapped or
        // unreadable point reads 0 and so is not ready.
        var ready = Read(snapshot, _compiled.ChillerReady, 0) > .5;
        var condenserEntering = _activePlan.CondenserType == PlantTestCondenserType.WaterCooled ? Read(snapshot, _compiled.CondenserEntering, stimulus.CondenserEnteringCelsius) : double.NaN;
        var condenserLeaving = _activePlan.CondenserType == PlantTestCondenserType.WaterCooled ? Read(snapshot, _compiled.CondenserLeaving, stimulus.CondenserLeavingCelsius) : double.NaN;
        var aux = Read(snapshot, _compiled.Ambient, stimulus.AmbientCelsius);
        // Air-cooled plants report 0 % condenser flow, and water-cooled plants without a flow
        // mapping report 100 %.
        var condenserFlow = _activePlan.CondenserType == PlantTestCondenserType.AirCooled ? 0
            : _compiled.CondenserFlowPercent is null ? 100
            : Read(snapshot, _compiled.CondenserFlowPercent, stimulus.CondenserFlowPercent);
        var chilledFlow = stimulus.UsedEvaporatorDesignFlowFallback ? _activePlan.Design.EvaporatorFlowKgPerSecond : _activePlan.Design.EvaporatorFlowKgPerSecond * flow / 100;
        var condenserMassFlow = stimulus.UsedCondenserDesignFlowFallback ? _activePlan.Design.CondenserFlowKgPerSecond : _activePlan.Design.CondenserFlowKgPerSecond * condenserFlow / 100;
        // A virtual condenser replaces the condenser flow and temperatures with canonical system
        // signals. For example, a full flow of 20 kg/s at 40 % gives 8 kg/s. A missing signal
        // reads NaN.
        if (_compiled.VirtualCondenserFullFlow is { } condenserFullFlow)
        {
            condenserFlow = ReadCanonicalNumber(PlantSystemSignalIds.CondenserWaterFlowPercent());
            condenserMassFlow = condenserFullFlow * condenserFlow / 100d;
            condenserEntering = ReadCanonicalNumber(PlantSystemSignalIds.WaterEnteringTemperature("Condenser"));
            condenserLeaving = ReadCanonicalNumber(PlantSystemSignalIds.WaterLeavingTemperature("Condenser"));
        }
        // While fault injection supplies are active, mass flows come from modeled node values. The
        // first listed id with a Good, finite value wins, and the earlier computed flow is the
        // fallback.
        if (PlantFaultInjectionBus.Shared.Supplies.Count > 0)
        {
            var modeled = _graph.GetReusableRuntimeSnapshot().NodeValues;
            double PhysicalFlow(string[] ids, double fallback)
            {
                foreach (var id in ids)
                    if (modeled.TryGetValue(id, out var flowValue) &&
                        flowValue.Quality == SystemPointQuality.Good && double.IsFinite(flowValue.Value))
                        return flowValue.Value;
                return fallback;
            }
            chilledFlow = PhysicalFlow(["point-design-flow", "constant-flow"], chilledFlow);
            condenserMassFlow = PhysicalFlow(["constant-condenser-water-total-flow"],
                condenserMassFlow);
        }

        return new(
            cycle.SimulationTimestampUtc,
            stimulus.ElapsedSeconds,
            stimulus.PhaseId,
            stimulus.PhaseName,
            stimulus.PhaseElapsedSeconds,
            stimulus.LoadPercent,
            stimulus.LoadKw,
            stimulus.EnableRequested,
            ready,
            flow,
            chilledFlow,
            ambient,
            stimulus.EvaporatorEnteringCelsius,
            leaving,
            _activePlan.Design.EvaporatorLeavingCelsius,
            condenserFlow,
            condenserEntering,
            condenserLeaving,
            aux,
            CaptureMonitoredPowerKw(),
            supervisory.ActiveAlarmCount,
            supervisory.StalePointCount + (_compiled.ReadProtocolEnable is { } readEnable && readEnable() is null ? 1 : 0),
            supervisory.ConflictCount,
            _runtime.GetMetrics().FailedCycles - _runtimeFailedCyclesAtStart,
            stimulus.UsedEvaporatorDesignFlowFallback,
            !_compiled.VirtualCondenserFullFlow.HasValue && stimulus.UsedCondenserDesignFlowFallback,
            captured,
            serialHealth.IsRunning,
            serialHealth.RequestCount - _ioRequestCountAtStart,
            serialHealth.RejectedRequestCount - _ioRejectedRequestCountAtStart,
            serialHealth.RequestAgeSeconds(captured),
            tcpHealth.IsRunning,
            tcpHealth.RequestCount - _compressorRequestCountAtStart,
            tcpHealth.RejectedRequestCount - _compressorRejectedRequestCountAtStart,
            tcpHealth.RequestAgeSeconds(captured),
            PlantFaultInjectionBus.Shared.PowerTotals.GridInputKw is { } injectionGrid ? injectionGrid : double.NaN,
            PlantFaultInjectionBus.Shared.PowerTotals.BackupInputKw is { } injectionBackup ? injectionBackup : double.NaN,
            _compiled.VirtualCondenserFullFlow is null ? stimulus.Building
                : stimulus.Building is { } building ? building with
                {
                    MachineHeatRejectionKw = ReadCanonicalNumber(PlantSystemSignalIds.PlantHeatRejectionDemand())
                } : null);
    }

    /// <summary>
    /// Requires an active plan, evaluator and writer, so a second call after completion does
    /// nothing. With a protocol command, stimuli are released at once, and a Completed run whose
    /// enable request is still pending is downgraded. The state stays Stopping until CompleteRun
    /// runs.
    /// </summary>
    void FinalizeRun(PlantTestRunState terminalState, PlantTestOutcome requestedOutcome, string reason)
    {
        if (_activePlan is null || _evaluator is null || _writer is null) return;
        _state = PlantTestRunState.Stopping;
        System.Threading.Tasks.Task? protocolRelease = null;
        if (_compiled?.ProtocolCommand is { } protocol)
        {
            ReleaseRunStimuli();
            if (terminalState == PlantTestRunState.Completed && protocol.Pending is not null)
            {
                terminalState = PlantTestRunState.Failed;
                requestedOutcome = PlantTestOutcome.Incomplete;
                reason = "The test ended before the module enable command was confirmed.";
            }
            _status = "Waiting for the controller to confirm module enable OFF.";
            protocolRelease = protocol.Release();
        }
        var last = _recentSamples.Count == 0 ? null : _recentSamples.Last();
        // An Incomplete request is kept as it is; any other request is replaced by the evaluator's
        // final outcome.
        var outcome = requestedOutcome == PlantTestOutcome.Incomplete
            ? requestedOutcome : _evaluator.GetOverallOutcome(true);
        var duration = last?.ElapsedSeconds ?? _node?.Snapshot.ElapsedSeconds ?? 0;
        var capacity = _capacityExecution;
        if (capacity is not null)
        {
            // A failed capacity release downgrades the run to Failed and Incomplete and adds the
            // failure text to the reason.
            if (!capacity.Release(reason, terminalState == PlantTestRunState.Completed))
            {
                outcome = PlantTestOutcome.Incomplete;
                terminalState = PlantTestRunState.Failed;
                reason += " " + capacity.Failure;
                _runDiagnostics.Add(new(PlantTestDiagnosticSeverity.Error, "CapacityRelease", capacity.Failure));
            }
            else
            {
                _runDiagnostics.Add(new(PlantTestDiagnosticSeverity.Information, "CapacityEvidence",
                    "Controller requests, acknowledgements, selected demand, LWT and HAND/AUTO scans are recorded in capacity-actions.jsonl. Release does not imply recovery to AUTO."));
            }
            if (!capacity.HasUnreleasedOwnership) _capacityExecution = null;
        }
        // Drains the remaining Modbus requests at the final elapsed time before capture is turned
        // off, so late requests still reach the evidence.
        DrainModbusRequestEvidence(duration);
        EndModbusRequestEvidenceCapture();
        var injectionResults = _activePlan.InjectionDrafts.Count == 0
            ? Array.Empty<CoordinatedInjectionEventState>()
            : _coordinatedInjections?.Finish(requestedOutcome == PlantTestOutcome.Incomplete) ?? [];
        // Injection verdicts can only make the outcome worse. Any Failed verdict gives Fail. An
        // incomplete verdict, or an unexercised event whose id starts with a required draft's id
        // plus "/", gives Incomplete unless the outcome is already Fail. For example, required
        // draft "pump" with event "pump/1" not exercised gives Incomplete.
        if (injectionResults.Any(e => e.Verdict == InjectionVerdict.Failed))
            outcome = PlantTestOutcome.Fail;
        else if (outcome != PlantTestOutcome.Fail &&
            injectionResults.Any(e => e.Verdict == InjectionVerdict.Incomplete ||
                (e.Verdict == InjectionVerdict.NotExercised &&
                    _activePlan.InjectionDrafts.Any(d => e.Id.StartsWith(d.Id + "/", StringComparison.Ordinal) && d.RequiredEvent))))
            outcome = PlantTestOutcome.Incomplete;
        var result = new PlantTestRunResult
        {
            InjectionResults = [.. injectionResults],
            PowerSupplies = [.. PlantFaultInjectionBus.Shared.Supplies],
            RunId = _runId,
            PlanId = _activePlan.Id,
            PlanName = _activePlan.Name,
            PlanHash = PlantTestPlanService.ComputeHash(_activePlan),
            IntegrationProjectId = _activeProjectId,
            IntegrationPlanSignature = _activePlanSignature,
            ApplicationVersion = PlantTestReportService.CurrentApplicationVersion(),
            StartedUtc = _node?.StartTimestampUtc ?? DateTime.UtcNow,
            EndedUtc = last?.TimestampUtc ?? DateTime.UtcNow,
            DurationSeconds = duration,
            Outcome = outcome,
            CompletionReason = reason,
            SampleCount = _writer.SampleCount,
            EvidenceDirectory = _writer.EvidenceDirectory,
            SamplesPath = _writer.SamplesPath,
            EventsPath = _writer.EventsPath,
            KeyedSignalsPath = _writer.KeyedSignalsPath,
            ModbusRequestsPath = _writer.ModbusRequestsPath,
            Criteria = [.. _evaluator.CreateResults(true)],
            Diagnostics = [.. _runDiagnostics.Select(item => $"{item.Severity} · {item.Code}: {item.Message}")]
        };
        // Without a protocol release the run completes now under the caller's lock. Otherwise
        // completion waits for the release task.
        if (protocolRelease is null)
        {
            CompleteRun(terminalState, result);
            return;
        }
        // Stored so Dispose can wait for this completion before tearing down the writer.
        _finishingProtocolRun = FinishProtocolRunAsync(protocolRelease, terminalState, result);
    }

    /// <summary>
    /// Waits outside the lock for the controller to confirm module enable OFF, then takes the lock
    /// to complete. During the wait the state is Stopping, so Start refuses new runs and
    /// OnCycleCompleted ignores cycles.
    /// </summary>
    async System.Threading.Tasks.Task FinishProtocolRunAsync(
        System.Threading.Tasks.Task release, PlantTestRunState terminalState, PlantTestRunResult result)
    {
        try
        {
            // A timeout or any other exception from the release task downgrades the run to Failed
            // and Incomplete, and CompleteRun still runs.
            await release.WaitAsync(StandaloneModuleEnableCommand.ReleaseTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            terminalState = PlantTestRunState.Failed;
            result.Outcome = PlantTestOutcome.Incomplete;
            result.CompletionReason += " The controller did not confirm module enable OFF. Check the controller register.";
        }
        catch (Exception ex)
        {
            terminalState = PlantTestRunState.Failed;
            result.Outcome = PlantTestOutcome.Incomplete;
            result.CompletionReason += " Module enable OFF could not be confirmed: " + ex.Message;
        }
        // CompleteRun changes shared run state, so it runs under the same lock as the cycle
        // handler.
        lock (_syncRoot) CompleteRun(terminalState, result);
    }

    /// <summary>
    /// Returns early if the writer is already gone. The reference test is built first so it is part
    /// of the written result. The writer is flushed before the PDF is saved so the report sees
    /// every sample. Stimuli are released here only when FinalizeRun did not already release them
    /// for a protocol command. The state becomes terminal last.
    /// </summary>
    void CompleteRun(PlantTestRunState terminalState, PlantTestRunResult result)
    {
        if (_writer is null || _activePlan is null) return;
        CompleteReferenceRun(result, terminalState);
        _writer.WriteEvent("RunEnded", $"{result.Outcome}: {result.CompletionReason}", result.DurationSeconds);
        if (_reportEnabled)
        {
            try
            {
                _writer.Flush();
                result.ReportPath = _reports.SavePdf(_activePlan, result);
            }
            catch (Exception ex) { result.Diagnostics.Add("Report could not be saved: " + ex.Message); }
        }
        _writer.WriteOverviewState(terminalState);
        _overviewTerminalState = terminalState;
        _writer.WriteResult(result);
        _writer.Dispose();
        _writer = null;
        _lastResult = result;
        if (_compiled?.ProtocolCommand is null) ReleaseRunStimuli();
        _state = terminalState;
        _outcome = result.Outcome;
        _status = $"Plant test {result.Outcome}: {result.CompletionReason}";
    }

    /// <summary>
    /// Removing the segment stops the stimulus node from writing. Register claims are then
    /// returned, and safe-stop writes are queued for the enable request and, if used, the variable
    /// flow point.
    /// </summary>
    void ReleaseRunStimuli()
    {
        _runtime.RemoveProgramSegment(RuntimeSegment);
        foreach (var target in _compiled?.StimulusTargets ?? [])
            _runtime.Ownership.Release(target, TestOwner.Id);

        QueueSafeDisable();
    }

    /// <summary>
    /// Sums the compressor ActualPower points resolved by TryCompile. Any point that is missing,
    /// not Good, null, non-numeric, negative or non-finite makes the whole result NaN; for example,
    /// 40 + 55 gives 95, but one stale point gives NaN. TryCompile leaves the list empty when any
    /// compressor lacked a kW power point, which also gives NaN.
    /// </summary>
    double CaptureTestedCompressorPowerKw()
    {
        var ids = _compiled?.CompressorPowerPointIds;
        if (ids is null || ids.Count == 0) return double.NaN;
        double total = 0;
        foreach (var id in ids)
        {
            if (!_registry.TryGetState(id, out var state) ||
                state.Quality != TelteRex.Models.SystemPointQuality.Good || state.Value is null) return double.NaN;
            try
            {
                var power = Convert.ToDouble(state.Value, CultureInfo.InvariantCulture);
                if (!double.IsFinite(power) || power < 0) return double.NaN;
                total += power;
            }
            catch (Exception) { return double.NaN; }
        }
        return total;
    }

    /// <summary>
    /// With injection supplies active, the total is operating plus controller plus additional load,
    /// or NaN when operating power is unknown. Otherwise it sums Good kW ActualPower points on
    /// devices of kind "Compressor" and Good kW signals whose logical role ends in ".power". Here
    /// an unreadable value counts as zero instead of making the total NaN.
    /// </summary>
    double CaptureMonitoredPowerKw()
    {
        if (PlantFaultInjectionBus.Shared.Supplies.Count is > 0)
        {
            var injectionTotals = PlantFaultInjectionBus.Shared.PowerTotals;
            if (injectionTotals.OperatingKw is not { } operating) return double.NaN;
            return operating + injectionTotals.ControllerKw + injectionTotals.AdditionalLoadKw;
        }
        var snapshot = _registry.CreateSnapshot();
        var deviceKinds = snapshot.Devices.ToDictionary(item => item.Id, item => item.DeviceKind);
        var compressorPower = snapshot.Points
            .Where(item => item.State.Quality == TelteRex.Models.SystemPointQuality.Good &&
                item.Definition.EngineeringUnit?.Id == EngineeringUnits.Kilowatt.Id &&
                string.Equals(item.Definition.LocalPointId, "ActualPower", StringComparison.OrdinalIgnoreCase) &&
                deviceKinds.TryGetValue(item.Definition.DeviceId, out var kind) &&
                string.Equals(kind, "Compressor", StringComparison.OrdinalIgnoreCase))
            .Sum(item => TryReadPower(item.State.Value, out var power) ? power : 0);

        var aggregatePowerSignalIds = PlantSystemSignalCatalogService.BuildSignals(_topology.Active)
            .Where(item => item.EngineeringUnit.Id == EngineeringUnits.Kilowatt.Id &&
                (item.LogicalRole?.EndsWith(".power", StringComparison.OrdinalIgnoreCase) ?? false))
            .Select(item => item.Id).ToHashSet();
        var aggregate = _systemSignals.CreateSnapshot().Signals
            .Where(item => aggregatePowerSignalIds.Contains(item.Definition.Id) &&
                item.State.Quality == TelteRex.Models.SystemPointQuality.Good)
            .Sum(item => TryReadPower(item.State.Value, out var power) ? power : 0);
        return compressorPower + aggregate;
    }

    void BeginModbusRequestEvidenceCapture()
    {
        _ioServer.SetRequestDiagnosticsEnabled(true);
        _compressorServer.SetRequestDiagnosticsEnabled(true);
        _modbusRequestEvidenceCaptureActive = true;
    }

    /// <summary>
    /// Writes the requests drained from both servers under the same elapsed time. It does nothing
    /// once capture has ended or the writer is gone.
    /// </summary>
    void DrainModbusRequestEvidence(double elapsedSeconds)
    {
        if (!_modbusRequestEvidenceCaptureActive || _writer is null) return;
        _writer.WriteModbusRequests(_ioServer.DrainRequestDiagnostics(), elapsedSeconds);
        _writer.WriteModbusRequests(_compressorServer.DrainRequestDiagnostics(), elapsedSeconds);
    }

    void EndModbusRequestEvidenceCapture()
    {
        if (!_modbusRequestEvidenceCaptureActive) return;
        _ioServer.SetRequestDiagnosticsEnabled(false);
        _compressorServer.SetRequestDiagnosticsEnabled(false);
        _modbusRequestEvidenceCaptureActive = false;
    }

    /// <summary>
    /// Queues writes that return the enable request to 0. The evaporator flow point is set to 0 as
    /// well, but only when the plan uses variable evaporator flow and that point is mapped.
    /// </summary>
    void QueueSafeDisable()
    {
        if (_compiled is null) return;
        var snapshot = _runtime.CaptureRegisterSnapshot();
        if (_compiled.EnableRequest is { } enableRequest) QueueSafeValue(enableRequest, 0, snapshot);
        if (_activePlan?.ThermalResponse.UseVariableEvaporatorFlow == true &&
            _compiled.EvaporatorFlowPercent is not null)
            QueueSafeValue(_compiled.EvaporatorFlowPercent, 0, snapshot);
    }

    /// <summary>
    /// The value is encoded into the register's current raw word, so a bit-mapped point changes
    /// only its own bit. A missing register is treated as 0 before encoding.
    /// </summary>
    void QueueSafeValue(CompiledPlantTestPoint point, double value,
        SystemRegisterSnapshot snapshot)
    {
        var current = TryReadRaw(snapshot, point, out var raw) ? raw : (ushort)0;
        var encoded = NamedPointRegisterCodec.Encode(value, point.Encoding, point.BitIndex, current, _runtime.TemperatureProfile);
        _runtime.QueueExternalWrite(point.Target.DeviceId, point.Target.RegisterOffset, encoded, "Plant Test safe stop");
    }

    /// <summary>
    /// Runtime node placed after the stimulus node. Each cycle it first checks that the activated
    /// system is still the one captured at start; if not, it interrupts the execution. Otherwise it
    /// advances the capacity actions to the stimulus node's elapsed time.
    /// </summary>
    sealed class CapacityActionNode : ISystemIntegrationNode
    {
        readonly PlantTestCapacityExecution execution;
        readonly PlantTestRuntimeNode stimulus;
        readonly Func<bool> current;
        public CapacityActionNode(PlantTestCapacityExecution execution,
            PlantTestRuntimeNode stimulus, Func<bool> current)
        {
            this.execution = execution;
            this.stimulus = stimulus;
            this.current = current;
        }
        public string Id => "plant-test-capacity-actions";
        public void Execute(SystemIntegrationCycleContext context)
        {
            if (!current())
            {
                execution.Interrupt("Active System or controller integration changed during the capacity action run.");
                return;
            }
            execution.BeforeCycle(stimulus.Snapshot.ElapsedSeconds, context.SimulationTimestampUtc);
        }
    }
    /// <summary>
    /// Entering, leaving and ready are always required. Evaporator flow is required only with
    /// variable flow, and condenser temperatures only for water-cooled plants. With a protocol
    /// enable endpoint, the enable mapping is ignored by passing an empty string. Short-circuit
    /// evaluation returns the first failing point's message.
    /// </summary>
    bool TryCompile(PlantTestPlan plan, out CompiledPlantTestPlan compiled, out string message)
    {
        compiled = null;
        var tcp = _topology.Active.ProtocolEnable is not null;
        if (!TryPoint(plan.PointMappings.EvaporatorEnteringTemperature, true, out var entering, out message) ||
            !TryPoint(plan.PointMappings.EvaporatorLeavingTemperature, true, out var leaving, out message) ||
            !TryPoint(plan.PointMappings.EvaporatorFlowPercent, plan.ThermalResponse.UseVariableEvaporatorFlow, out var flow, out message) ||
            !TryPoint(plan.PointMappings.RefrigerantLevelPercent, false, out var ambient, out message) ||
            !TryPoint(tcp ? "" : plan.PointMappings.EnableRequest, !tcp, out var enableRequest, out message) ||
            !TryPoint(plan.PointMappings.ChillerReady, true, out var ready, out message) ||
            !TryPoint(plan.PointMappings.CondenserEnteringTemperature, plan.CondenserType == PlantTestCondenserType.WaterCooled, out var condenserEntering, out message) ||
            !TryPoint(plan.PointMappings.CondenserLeavingTemperature, plan.CondenserType == PlantTestCondenserType.WaterCooled, out var condenserLeaving, out message) ||
            !TryPoint(plan.PointMappings.CondenserFlowPercent, false, out var condenserFlow, out message) ||
            !TryPoint(plan.PointMappings.AmbientTemperature, false, out var aux, out message)) return false;
        var topology = _topology.Active;
        // When a standalone condenser supply temperature is set, Single requires exactly one water
        // system with id "Condenser". The virtual full flow uses the analog full scale when
        // positive, otherwise the normal flow.
        var condenserWaterSystem = topology.StandaloneCondenserSupplyCelsius is null ? null : topology.WaterSystems
            .Single(w => w.Id == "Condenser").Confirmation;
        compiled = new(entering, leaving, flow, ambient, enableRequest, ready,
            condenserEntering, condenserLeaving, condenserFlow, aux,
            plan.ThermalResponse.UseVariableEvaporatorFlow,
            condenserWaterSystem?.AnalogFullScaleKgPerSecond > 0
                ? condenserWaterSystem.AnalogFullScaleKgPerSecond
                : condenserWaterSystem?.NormalFlowKgPerSecond)
            {
                ReadProtocolEnable = tcp ? ReadProtocolEnable : null
            };
        // Compressor power ids are all or none. If any compressor lacks a kW ActualPower point the
        // list is cleared, so tested power reads NaN.
        if (_topology.Active.Compressors.Count > 0)
        {
            var compressorPower = new List<SystemPointId>();
            foreach (var compressor in _topology.Active.Compressors)
            {
                if (!_registry.TryResolvePoint(new(compressor.StableDeviceId), "ActualPower", out var field) ||
                    field.EngineeringUnit?.Id != EngineeringUnits.Kilowatt.Id)
                {
                    compressorPower.Clear();
                    break;
                }
                compressorPower.Add(field.Id);
            }
            compiled.CompressorPowerPointIds = compressorPower;
        }
        message = "Plant test point mappings compiled.";
        return true;
    }
    /// <summary>
    /// Returns null unless the module enable signal is Good and holds a bool.
    /// </summary>
    bool? ReadProtocolEnable() =>
        _systemSignals.TryGetState(ModuleEnableTcpEndpoint.Signal, out var state) &&
        state.Quality == TelteRex.Models.SystemPointQuality.Good ? state.Value as bool? : null;

    /// <summary>
    /// Returns NaN unless the signal is Good and its value is a boxed double. A boxed integer, for
    /// example, also gives NaN.
    /// </summary>
    double ReadCanonicalNumber(SystemSignalId id) =>
        _systemSignals.TryGetState(id, out var state) &&
        state.Quality == TelteRex.Models.SystemPointQuality.Good && state.Value is double value ? value :
        double.NaN;

    /// <summary>
    /// An empty optional mapping succeeds with a null point and an empty message. An empty required
    /// one fails. Addresses of 40001 and above are shifted to zero-based offsets, so 40011 becomes
    /// 10; lower addresses are used unchanged.
    /// </summary>
    bool TryPoint(string value, bool required, out CompiledPlantTestPoint? point, out string message)
    {
        point = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            message = required ? "A required plant test point mapping is empty." : string.Empty;
            return !required;
        }
        var id = new SystemPointId(value);
        if (!_registry.TryGetDefinition(id, out var definition) || !_registry.TryGetModbusBinding(id, out var binding))
        {
            message = "Plant test point '" + value + "' is not registered or has no Modbus binding.";
            return false;
        }
        var offset = binding.RegisterAddress >= 40001 ? binding.RegisterAddress - 40001 : binding.RegisterAddress;
        point = new CompiledPlantTestPoint(id, definition.DisplayName,
            new RegisterTarget(definition.DeviceId, offset), binding.Encoding, binding.BitIndex);
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns the fallback when the point is unmapped or its register is not in the snapshot.
    /// Otherwise it decodes with the point's encoding, bit index and the current temperature
    /// profile.
    /// </summary>
    double Read(SystemRegisterSnapshot snapshot, CompiledPlantTestPoint? point, double fallback)
    {
        if (point is null || !TryReadRaw(snapshot, point, out var raw)) return fallback;
        return NamedPointRegisterCodec.Decode(raw, point.Encoding, point.BitIndex, _runtime.TemperatureProfile);
    }

    /// <summary>
    /// The unsigned comparison rejects negative offsets and offsets past the image in one test; -1
    /// becomes a very large uint.
    /// </summary>
    static bool TryReadRaw(SystemRegisterSnapshot snapshot, CompiledPlantTestPoint point, out ushort raw)
    {
        raw = 0;
        if (!snapshot.Devices.TryGetValue(point.Target.DeviceId, out var image) || (uint)point.Target.RegisterOffset >= (uint)image.Count) return false;
        raw = image[point.Target.RegisterOffset];
        return true;
    }

    static bool IsTerminal(PlantTestRunState state) =>
        state is PlantTestRunState.Completed or PlantTestRunState.Aborted or PlantTestRunState.Failed;

    bool _disposed;
    /// <summary>
    /// Set only by a preflight validation failure in Start, and cleared when validation passes or
    /// ClearFailedPreflightAfterValidation resets it.
    /// </summary>
    bool _failedDuringPreflightValidation;
    /// <summary>
    /// Finalizes a Running or Paused run as Aborted, unsubscribes from cycles and marks the service
    /// disposed. It then waits for any protocol completion outside the lock, because
    /// FinishProtocolRunAsync needs _syncRoot to call CompleteRun; waiting while holding the lock
    /// would block it. Finally it releases leftover capacity ownership, ends Modbus capture and
    /// disposes a writer that never completed.
    /// </summary>
    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_disposed) return;
            if (_state is PlantTestRunState.Running or PlantTestRunState.Paused)
                FinalizeRun(PlantTestRunState.Aborted, PlantTestOutcome.Incomplete, "Application shutdown interrupted the plant test.");
            _runtime.CycleCompleted -= OnCycleCompleted;
            _disposed = true;
        }
        _finishingProtocolRun.GetAwaiter().GetResult();
        lock (_syncRoot)
        {
            _capacityExecution?.Release("Application shutdown", false);
            EndModbusRequestEvidenceCapture();
            _writer?.Dispose();
        }
    }

    void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
