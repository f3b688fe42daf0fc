/*
 * Turns an external demand signal and conditions into a full set of simulated compressor values on
 * each poll. Each call drives a CompressorStateMachine, picks the table for the resulting state
 * (or a running-regime variant of it), and generates raw values from it. It then applies a
 * transition blend and per-point dynamics, and returns the values with per-value metadata. A lock
 * guards all mutable state, and repeated calls with identical inputs inside one tick return the
 * cached frame. The whole internal state can be captured into a BehaviorReplayState and rebuilt
 * with RestoreForReplay for deterministic replay.
 */
using TelteRex.Models;
namespace TelteRex.Services;

public class StateBasedSimulationEngine
{
    /// <summary>
    /// Private copy of the configuration passed in; CaptureReplayState hands it to replays as their
    /// configuration.
    /// </summary>
    private readonly StateMachineConfig _configuration;
    /// <summary>
    /// When true, LoadTables signals PreparedSystemRevision.Changed; RestoreForReplay builds
    /// engines with false so replays do not raise that signal.
    /// </summary>
    private readonly bool _trackPreparationChanges;
    private readonly CompressorStateMachine _stateMachine;
    /// <summary>
    /// Helper services hold no reference back to the engine; every call passes them the state and
    /// settings they need.
    /// </summary>
    private readonly StateBasedRunningRegimeService _runningRegimeService = new();
    private readonly StateBasedValueGenerationService _valueGenerationService = new();
    private readonly StateBasedPointDynamicsService _pointDynamicsService = new();
    /// <summary>
    /// Built in the constructor because it needs a clock delegate that reads _simulationTime.
    /// </summary>
    private readonly StateBasedTransitionBlendService _transitionBlendService;
    private StateSimulationTableSet? _tableSet;

    public PointDynamicsSettings PointDynamicsSettings { get; set; } = new();
    public bool EnableTransitionBlending { get; set; } = true;
    public double TransitionBlendDurationSeconds { get; set; } = 2.0;
    /// <summary>
    /// Keys treated as discrete words or flags, matched case-insensitively; the same set goes to
    /// value generation, point dynamics and the transition blend.
    /// </summary>
    private readonly HashSet<string> _discreteKeys = new(StringComparer.OrdinalIgnoreCase)
        { "Interlock", "CompressorStatus", "FaultWord1", "BearingFaults", "MotorFaults", "SensorFaults" };

    /// <summary>
    /// Demand from the most recent computed frame; GetDiagnosticInfo rebuilds its context from it.
    /// </summary>
    private double _lastDemand = 0.0;
    private double _lastAboveStopDemand = 0.0;  // Captured BEFORE demand drops below threshold
    /// <summary>
    /// Window in milliseconds during which an identical input, with no explicit timestamp, reuses
    /// the cached frame.
    /// </summary>
    private const int SameTickCacheWindowMs = 10;

    // === Tick caching ===
    // If EA polls multiple addresses in the same tick, the engine is called multiple times.
    // We cache the result to ensure consistent values and avoid multiple time advances.
    private readonly object _syncRoot = new();
    /// <summary>
    /// Inputs, time and frame of the last real computation, which together form the same-tick cache
    /// key and value.
    /// </summary>
    private InputSnapshot? _lastInput;
    private bool _hasLastInput;
    private SimulationFrame? _cachedOutput;
    private DateTime _lastComputeTime = DateTime.MinValue;
    /// <summary>
    /// Simulation clock; set at the start of every computed frame and read by the state machine and
    /// blend service through their delegates.
    /// </summary>
    private DateTime _simulationTime = DateTime.UtcNow;
    /// <summary>
    /// The step clock is separate from _simulationTime so the first frame after construction or
    /// Reset gets a step of zero seconds.
    /// </summary>
    private bool _hasLastStepTime;
    private DateTime _lastStepTime = DateTime.UtcNow;

    public bool EnableRunningRegimes { get; set; } = true;
    public double RunningRegimeMinHoldSeconds { get; set; } = 30.0;

    public bool SyntheticStartingEnabled { get; set; } = true;
    public double SyntheticStartingDurationSeconds { get; set; } = 20.0;

    // Dedicated seeded RNG for running-regime selection. Fixed seed means
    // the same sequence of regime picks across runs - reproducible benchmarks.
    private int _runningRegimeRandomSeed = 12345;
    /// <summary>
    /// Setting the seed replaces the generator at once, so the next regime pick starts a fresh
    /// sequence from that seed.
    /// </summary>
    public int RunningRegimeRandomSeed
    {
        get => _runningRegimeRandomSeed;
        set
        {
            _runningRegimeRandomSeed = value;
            _runningRegimeRandom = new ReplayableRandom(value);
        }
    }
    /// <summary>
    /// Starts with the same seed as the field default, so an engine whose seed is never set still
    /// picks regimes reproducibly.
    /// </summary>
    private ReplayableRandom _runningRegimeRandom = new(12345);

    // Per-regime filtered StateSimulationTable cache. Cleared on LoadTables.
    private readonly Dictionary<int, StateSimulationTable> _runningRegimeTables = new();
    /// <summary>
    /// Regime currently in use while RUNNING; cleared whenever the state is anything else, so each
    /// RUNNING visit picks anew.
    /// </summary>
    private int? _currentRunningRegimeIndex;
    private string? _currentRunningRegimeName;
    private DateTime _currentRunningRegimeSelectedAt;

    // === Entry snapshots ===
    // Output values captured on entry into FAULT, POWER_INTERRUPTING and STOPPING.
    private Dictionary<string, double>? _faultEntryValues;
    /// <summary>
    /// Each entry snapshot is a case-insensitive copy of the last output, taken on the tick the
    /// state is entered and dropped on the tick it is left.
    /// </summary>
    private Dictionary<string, double>? _powerInterruptEntryValues;
    private Dictionary<string, double>? _stoppingEntryValues;
    /// <summary>
    /// Values read from the STOPPING table at demand 0 when STOPPING is entered; null if that table
    /// has no points.
    /// </summary>
    private Dictionary<string, double>? _stoppingTableBaseline;

    // === Transition blend state ===
    private Dictionary<string, double> _lastOutputValues = new();
    /// <summary>
    /// Labels for the active blend, used only in metadata text and replay snapshots; cleared once
    /// the blend service reports the blend is over.
    /// </summary>
    private CompressorState? _blendFromState;
    private CompressorState? _blendToState;

    public string PreparedBehaviorHash { get; private set; } = string.Empty;

    /// <summary>
    /// Identity of the simulator-owned behavior catalog entry used by this engine.
    /// </summary>
    public CompressorBehaviorIdentity? ActiveBehaviorIdentity { get; set; }
    /// <summary>
    /// Hash of the configuration as passed in, computed before the internal copy is used.
    /// </summary>
    internal string StateMachineConfigurationHash { get; }
    public StateBasedSimulationEngine(
        StateMachineConfig? config = null,
        bool trackPreparationChanges = true)
    {
        // A null config falls back to a default StateMachineConfig, so the engine can always be
        // constructed.
        var loadedConfiguration = config ?? new StateMachineConfig();
        _configuration = ProjectSystemDesignService.Copy(loadedConfiguration);
        _trackPreparationChanges = trackPreparationChanges;
        // The state machine gets a delegate rather than a time value, so it always reads the
        // engine's current simulation time instead of the wall clock.
        _stateMachine = new CompressorStateMachine(_configuration, () => _simulationTime);
        _transitionBlendService = new StateBasedTransitionBlendService(() => _simulationTime);
        StateMachineConfigurationHash = ProjectSystemDesignService.Hash(loadedConfiguration);
    }

    /// <summary>
    /// Load simulation tables to drive the state machine.
    /// Call this after training tables are available, before or after starting simulation.
    /// </summary>
    public void LoadTables(StateSimulationTableSet tableSet)
    {
        // All public entry points take _syncRoot, so a table swap cannot interleave with a frame
        // being computed.
        lock (_syncRoot)
            LoadTablesCore(tableSet);
    }

    private void LoadTablesCore(StateSimulationTableSet tableSet)
    {
        // A null table set throws before any state changes.
        _tableSet = tableSet ?? throw new ArgumentNullException(nameof(tableSet));
        PreparedBehaviorHash = ProjectReferenceTestService.BehaviorDataHash(tableSet);
        if (_trackPreparationChanges)
            TelteRex.Services.PreparedSystemRevision.Changed();
        // Clearing the cache forces the next call to recompute against the new tables even if the
        // inputs have not changed.
        _hasLastInput = false;
        _cachedOutput = null;
        _lastComputeTime = DateTime.MinValue;

        // Regime tables are derived from the old table set, so they are dropped and the regime is
        // picked again.
        _runningRegimeTables.Clear();
        _currentRunningRegimeIndex = null;
        _currentRunningRegimeName = null;

        // Blend from the previous output for continuity
        if (_lastOutputValues.Count > 0 && EnableTransitionBlending && TransitionBlendDurationSeconds > 0)
        {
            _transitionBlendService.BeginBlend(_lastOutputValues);
            _blendFromState = _stateMachine.CurrentState;
            _blendToState = _stateMachine.CurrentState;
        }

        Console.WriteLine($"[StateBasedSimulation] Loaded tables with {tableSet.Metadata.TotalDataPoints} data points");
    }

    public bool IsLoaded => _tableSet != null;
    /// <summary>
    /// Falls back to the enum default when no tables are loaded or the current state has no table.
    /// </summary>
    public TableOrigin CurrentTableOrigin => _tableSet?.GetTable(_stateMachine.CurrentState)?.Origin ?? default;

    /// <summary>
    /// Get current state of the compressor.
    /// </summary>
    public CompressorState CurrentState => _stateMachine.CurrentState;

    /// <summary>
    /// Get time in current state (seconds).
    /// </summary>
    public double TimeInState => _stateMachine.TimeInState;
    /// <summary>
    /// Passes the loaded table set straight through; the tables are expected to be loaded before
    /// this is called.
    /// </summary>
    public Dictionary<string, double> GetIdleDefaults(double demand = 0.0)
        => _valueGenerationService.GetIdleDefaults(_tableSet!, demand);
    /// <summary>
    /// Main method: Get all simulated values based on current state.
    /// External conditions drive state transitions.
    /// </summary>
    public Dictionary<string, double> GetSimulatedValues(double demand, StateConditions? externalConditions = null)
        => GetSimulationFrame(demand, externalConditions).Values;

    public Dictionary<string, SimulatedValue> GetSimulatedValuesWithMetadata(double demand, StateConditions? externalConditions = null)
        => GetSimulationFrame(demand, externalConditions).ValuesWithMetadata;

    /// <summary>
    /// Optional simulationTimestampUtc lets a caller drive a virtual timeline; without it the wall
    /// clock is used.
    /// </summary>
    public SimulationFrame GetSimulationFrame(
        double demand,
        StateConditions? externalConditions = null,
        DateTime? simulationTimestampUtc = null)
    {
        lock (_syncRoot)
            return GetSimulationFrameCore(demand, externalConditions, simulationTimestampUtc);
    }

    private SimulationFrame GetSimulationFrameCore(
        double demand,
        StateConditions? externalConditions,
        DateTime? simulationTimestampUtc)
    {
        // Without tables, returns an empty StateBased frame; the state machine, clocks and cache
        // are left untouched.
        if (_tableSet == null)
        {
            Console.WriteLine("[StateBasedSimulation] Warning: No tables loaded");
            return new SimulationFrame
            {
                Mode = SimulationModeType.StateBased
            };
        }

        // Use provided conditions or create default
        var conditions = externalConditions ?? new StateConditions
        {
            Demand = demand,
            VAC = 480.0
        };

        // Update demand from external source (Modbus input)
        conditions.Demand = demand;

        // Snapshot of the fields compared for the same-tick cache; it is taken after the demand
        // overwrite above, which writes into the caller's conditions object when one was passed.
        var input = new InputSnapshot(conditions);
        var currentTime = simulationTimestampUtc?.ToUniversalTime() ?? DateTime.UtcNow;
        // Only computed frames move _lastStepTime, so going back before the last computed frame
        // throws even if later calls were served from the cache. Reset clears this guard.
        if (_hasLastStepTime && currentTime < _lastStepTime)
            throw new InvalidOperationException(
                "Simulation time cannot move backwards. Reset the engine before starting a new timeline.");

        // Same-tick cache: with an explicit timestamp, a hit needs exactly the same instant; with
        // wall-clock time, a call within 10 ms qualifies. Example: identical inputs at t and t+4
        // ms return the cached frame, while t+15 ms recomputes and advances time.
        if (_hasLastInput && input.Equals(_lastInput!.Value))
        {
            bool unchangedForSameInstant = simulationTimestampUtc.HasValue
                ? currentTime == _lastComputeTime
                : (currentTime - _lastComputeTime).TotalMilliseconds <= SameTickCacheWindowMs;
            if (unchangedForSameInstant && _cachedOutput != null)
                return _cachedOutput;
        }

        // The clock must be set before ComputeOutput, because the state machine and blend service
        // read it during the computation.
        _simulationTime = currentTime;
        // Copies the conditions before ComputeOutput fills in ExpectedRunningRPM and
        // TrainedStateDurationSeconds, so the replay frame records them as they were supplied.
        var replayConditions = _replayObserver == null ? null : ProjectSystemDesignService.Copy(conditions);
        var output = ComputeOutput(demand, conditions);

        _lastInput = input;
        _hasLastInput = true;
        _lastComputeTime = currentTime;
        _cachedOutput = output;
        // The observer runs inside the lock, on the computing thread, once per computed frame;
        // cached returns are not reported.
        if (_replayObserver != null && replayConditions != null)
            _replayObserver(new BehaviorReplayFrame
            {
                TimestampUtc = currentTime,
                Demand = demand,
                Conditions = replayConditions,
                State = output.State!.Value,
                TimeInState = output.TimeInStateSeconds!.Value,
                Values = output.Values
            });
        return output;
    }

    private SimulationFrame ComputeOutput(double demand, StateConditions conditions)
    {
        // Captured in a local so the whole computation uses one table set.
        var tableSet = _tableSet;
        if (tableSet is null)
        {
            return new SimulationFrame
            {
                Mode = SimulationModeType.StateBased
            };
        }

        var computeTime = _simulationTime;
        // Elapsed time since the last computed frame drives point dynamics. Example: frames at
        // 10.0 s and 10.5 s give dtSeconds 0.5; the first frame after Reset gives 0.
        var dtSeconds = _hasLastStepTime
            ? (computeTime - _lastStepTime).TotalSeconds
            : 0.0;
        _lastStepTime = computeTime;
        _hasLastStepTime = true;

        // Track last-above-threshold demand BEFORE state machine can change state.
        // This ensures the stop table lookup sees the actual operating demand at stop time,
        // not 0.0 from the STOP_PENDING transition.
        if (tableSet.Configuration.StopDemandThreshold > 0 &&
            demand >= tableSet.Configuration.StopDemandThreshold)
        {
            _lastAboveStopDemand = demand;
        }

        // The expected speed comes from the RUNNING table at time-in-state 0 for the current
        // demand, whatever state the machine is in.
        conditions.ExpectedRunningRPM = TryGetExpectedRunningRpm(demand);
        // The trained duration is for the state held before this update, giving the machine the
        // sampled length of the state it may be leaving.
        conditions.TrainedStateDurationSeconds = TryGetTrainedStateDurationSeconds(_stateMachine.CurrentState);

        // Update state machine based on external conditions
        // State machine owns demand thresholds - no dual source of truth
        var prevState = _stateMachine.CurrentState;
        _stateMachine.Update(conditions);

        var newState = _stateMachine.CurrentState;

        // Stale per-regime state from a previous RUNNING visit must not carry into the next.
        if (newState != CompressorState.RUNNING)
        {
            _currentRunningRegimeIndex = null;
            _currentRunningRegimeName = null;
        }

        if (newState != prevState)
        {
            // Entry snapshots copy _lastOutputValues, which at this point still hold the previous
            // frame's output, i.e. the values just before the transition.
            if (newState == CompressorState.FAULT)
                _faultEntryValues = new Dictionary<string, double>(_lastOutputValues, StringComparer.OrdinalIgnoreCase);
            else if (prevState == CompressorState.FAULT)
                _faultEntryValues = null;

            if (newState == CompressorState.POWER_INTERRUPTING)
                _powerInterruptEntryValues = new Dictionary<string, double>(_lastOutputValues, StringComparer.OrdinalIgnoreCase);
            else if (prevState == CompressorState.POWER_INTERRUPTING)
                _powerInterruptEntryValues = null;

            // Entering STOPPING records both where the values were and a baseline read from the
            // STOPPING table at demand 0. The value generator receives both through the context.
            if (newState == CompressorState.STOPPING)
            {
                _stoppingEntryValues = new Dictionary<string, double>(_lastOutputValues, StringComparer.OrdinalIgnoreCase);
                var stopTable = tableSet.GetTable(CompressorState.STOPPING);
                if (stopTable?.DataPoints.Count > 0)
                {
                    var maxT = stopTable.DataPoints.Min(p => p.TimeInState);
                    _stoppingTableBaseline = stopTable.GetValues(demand: 0, timeInState: maxT);
                }
                else
                {
                    _stoppingTableBaseline = null;
                }
            }
            else if (prevState == CompressorState.STOPPING)
            {
                _stoppingEntryValues = null;
                _stoppingTableBaseline = null;
            }
        }

        // Prepare bounded endpoint correction when state transitions
        if (EnableTransitionBlending && TransitionBlendDurationSeconds > 0 && newState != prevState && _lastOutputValues.Count > 0)
        {
            _transitionBlendService.BeginBlend(_lastOutputValues);
            _blendFromState = prevState;
            _blendToState = newState;
        }

        var timeInState = _stateMachine.TimeInState;
        // In RUNNING, lookups may use the last above-threshold demand rather than the live demand;
        // see GetLookupDemand.
        var lookupDemand = GetLookupDemand(newState, demand);
        var baseTable = tableSet.GetTable(newState);
        // May return a regime-filtered table in place of the base table and may also restart the
        // blend; it runs after the state-change blend, so a regime change on the same tick
        // relabels the blend as RUNNING to RUNNING.
        var effectiveTable = GetEffectiveTableForState(newState, baseTable, demand);
        var generationContext = BuildValueGenerationContext(
            newState,
            baseTable,
            effectiveTable,
            lookupDemand,
            timeInState,
            demand,
            conditions);

        // Plain values and metadata come from the same context, so their raw numbers describe the
        // same lookup.
        var rawValues = _valueGenerationService.GenerateValues(generationContext);
        var rawMetadataValues = _valueGenerationService.GenerateValuesWithMetadata(generationContext);

        // Apply transition blend (overrides all values during blend period)
        var (nextValues, blendApplied, blendAlpha) = ApplyTransitionBlend(rawValues, demand);

        var finalValues = ApplyPointDynamics(nextValues, dtSeconds, newState);

        Dictionary<string, SimulatedValue> finalMetadata;
        // Without a blend, the generator's metadata is kept and its values are overwritten with
        // the post-dynamics numbers. Keys that appear only in finalValues get no metadata entry.
        if (!blendApplied)
        {
            finalMetadata = rawMetadataValues;
        }
        else
        {
            // During a blend, metadata is rebuilt from the final values and tagged with the alpha
            // and the state labels. Demand stays marked as the external input and reports the live
            // demand, not the processed value.
            finalMetadata = new Dictionary<string, SimulatedValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in finalValues)
            {
                if (string.Equals(kvp.Key, "Demand", StringComparison.OrdinalIgnoreCase))
                {
                    finalMetadata[kvp.Key] = new SimulatedValue(
                        demand,
                        ValueSource.ModbusInput,
                        null,
                        "External Controller");
                    continue;
                }
                finalMetadata[kvp.Key] = new SimulatedValue(
                    kvp.Value,
                    ValueSource.TransitionBlend,
                    null,
                    $"alpha={blendAlpha:F2}, {_blendFromState}->{_blendToState}");
            }
        }

        if (!blendApplied)
        {
            foreach (var kvp in finalValues)
            {
                if (finalMetadata.TryGetValue(kvp.Key, out var simulatedValue))
                    simulatedValue.Value = kvp.Value;
            }
        }

        // Every metadata entry is stamped with this frame's simulation time, including entries
        // reused from the generator.
        foreach (var metadata in finalMetadata.Values)
            metadata.Timestamp = _simulationTime;

        // Stored as a case-insensitive copy; it becomes the start point of the next blend and the
        // source of the next entry snapshots.
        _lastOutputValues = new Dictionary<string, double>(finalValues, StringComparer.OrdinalIgnoreCase);
        _lastDemand = demand;

        return new SimulationFrame
        {
            Timestamp = _simulationTime,
            Mode = SimulationModeType.StateBased,
            State = newState,
            TimeInStateSeconds = timeInState,
            TableOrigin = CurrentTableOrigin,
            DiagnosticInfo = GetDiagnosticInfo(),
            Values = finalValues,
            ValuesWithMetadata = finalMetadata
        };
    }

    private StateBasedValueGenerationContext BuildValueGenerationContext(
        CompressorState state,
        StateSimulationTable? baseTable,
        StateSimulationTable? effectiveTable,
        double lookupDemand,
        double timeInState,
        double actualDemand,
        StateConditions conditions)
    {
        // Throws rather than building a context without tables; callers check _tableSet first.
        if (_tableSet == null)
            throw new InvalidOperationException("State simulation tables must be loaded.");

        return new StateBasedValueGenerationContext
        {
            TableSet = _tableSet,
            State = state,
            BaseTable = baseTable,
            EffectiveTable = effectiveTable,
            LookupDemand = lookupDemand,
            TimeInState = timeInState,
            ActualDemand = actualDemand,
            Conditions = conditions,
            SyntheticStartingEnabled = SyntheticStartingEnabled,
            SyntheticStartingDurationSeconds = SyntheticStartingDurationSeconds,
            ExpectedRunningRpm = TryGetExpectedRunningRpm(actualDemand),
            DiscreteKeys = _discreteKeys,
            CurrentRunningRegimeName = _currentRunningRegimeName,
            StoppingEntryValues = _stoppingEntryValues,
            StoppingTableBaseline = _stoppingTableBaseline,
            FaultEntryValues = _faultEntryValues,
            PowerInterruptEntryValues = _powerInterruptEntryValues
        };
    }

    /// <summary>
    /// Returns the demand used for table lookups. Example: threshold 20, last above-threshold
    /// demand 60, state RUNNING, live demand 5 gives 60; in any other state, or when demand is at
    /// or above 20, the live demand is returned.
    /// </summary>
    private double GetLookupDemand(CompressorState state, double demand)
    {
        if (_tableSet == null)
            return demand;

        // Use last above-threshold demand for RUNNING state during lockout window.
        // Non-steady-state compressors spin down rapidly; the end-of-run profile is
        // captured while demand is at the actual operating level. By looking up with
        // the higher demand, demand-keyed profiles see the captured spindown instead
        // of table[m][5] (which was never sampled during runs).
        if (state == CompressorState.RUNNING &&
            demand < _tableSet.Configuration.StopDemandThreshold &&
            _lastAboveStopDemand >= _tableSet.Configuration.StopDemandThreshold)
        {
            return _lastAboveStopDemand;
        }

        return demand;
    }

    /// <summary>
    /// Null when tables are missing, RUNNING has no points, or the RUNNING row lacks
    /// ActualSpeedRPM.
    /// </summary>
    private double? TryGetExpectedRunningRpm(double demand)
    {
        if (_tableSet == null)
            return null;

        var runningTable = _tableSet.GetTable(CompressorState.RUNNING);
        if (runningTable == null || runningTable.DataPoints.Count == 0)
            return null;

        var runningValues = runningTable.GetValues(demand, 0.0);
        return runningValues.TryGetValue("ActualSpeedRPM", out var rpm) ? rpm : null;
    }

    /// <summary>
    /// Only time-interpolated tables have a meaningful duration; it is taken as the largest
    /// TimeInState among the state's points, and is null otherwise.
    /// </summary>
    private double? TryGetTrainedStateDurationSeconds(CompressorState state)
    {
        if (_tableSet == null)
            return null;

        var table = _tableSet.GetTable(state);
        if (table == null || table.DataPoints.Count == 0 || table.LookupMode != LookupMode.TimeBasedInterpolation)
            return null;

        return table.DataPoints.Max(p => p.TimeInState);
    }
    /// <summary>
    /// Hands all regime bookkeeping to the regime service and copies its chosen index, name and
    /// selection time back into the engine, so the service holds no state of its own between calls.
    /// </summary>
    private StateSimulationTable? GetEffectiveTableForState(
        CompressorState state,
        StateSimulationTable? baseTable,
        double demand)
    {
        if (_tableSet == null)
            return baseTable;

        // The shared seeded generator and the per-regime table cache go in by reference, so picks
        // consume draws that CaptureReplayState records.
        var result = _runningRegimeService.SelectEffectiveTable(new StateBasedRunningRegimeSelectionContext
        {
            Timestamp = _simulationTime,
            TableSet = _tableSet,
            State = state,
            BaseTable = baseTable,
            Demand = demand,
            EnableRunningRegimes = EnableRunningRegimes,
            RunningRegimeMinHoldSeconds = RunningRegimeMinHoldSeconds,
            CurrentRunningRegimeIndex = _currentRunningRegimeIndex,
            CurrentRunningRegimeName = _currentRunningRegimeName,
            CurrentRunningRegimeSelectedAt = _currentRunningRegimeSelectedAt,
            LastOutputValues = _lastOutputValues,
            Random = _runningRegimeRandom,
            CachedRegimeTables = _runningRegimeTables
        });

        // A regime switch inside RUNNING is treated like a transition and blended from the last
        // output; ApplyTransitionBlend still decides whether blending is enabled.
        if (result.RegimeChanged && _lastOutputValues.Count > 0)
        {
            _transitionBlendService.BeginBlend(_lastOutputValues);
            _blendFromState = CompressorState.RUNNING;
            _blendToState = CompressorState.RUNNING;
        }

        _currentRunningRegimeIndex = result.CurrentRunningRegimeIndex;
        _currentRunningRegimeName = result.CurrentRunningRegimeName;
        _currentRunningRegimeSelectedAt = result.CurrentRunningRegimeSelectedAt;
        return result.EffectiveTable;
    }


    /// <summary>
    /// Runs every frame, including blended ones. The service keeps its own per-point state between
    /// calls, which Reset clears and replay capture saves.
    /// </summary>
    private Dictionary<string, double> ApplyPointDynamics(
        Dictionary<string, double> values,
        double dtSeconds,
        CompressorState state)
    {
        return _pointDynamicsService.Apply(
            values,
            dtSeconds,
            state,
            _tableSet,
            PointDynamicsSettings,
            ActiveBehaviorIdentity,
            _discreteKeys);
    }
    /// <summary>
    /// Returns the input dictionary unchanged with alpha 1 when blending is disabled or the service
    /// reports no active blend (null alpha).
    /// </summary>
    private (Dictionary<string, double> Values, bool Applied, double Alpha) ApplyTransitionBlend(
        Dictionary<string, double> nextTarget,
        double actualDemand)
    {
        if (!EnableTransitionBlending || TransitionBlendDurationSeconds <= 0)
            return (nextTarget, false, 1.0);

        var alpha = _transitionBlendService.GetBlendAlpha(TransitionBlendDurationSeconds);
        if (!alpha.HasValue)
            return (nextTarget, false, 1.0);

        var blend = _transitionBlendService.Apply(
            nextTarget,
            actualDemand,
            EnableTransitionBlending,
            TransitionBlendDurationSeconds,
            _discreteKeys);
        // Once the service reports it no longer blended, the from and to labels are cleared so
        // diagnostics and snapshots show no blend.
        if (!blend.Blended)
        {
            _blendFromState = null;
            _blendToState = null;
        }
        return blend;
    }
    /// <summary>
    /// Get diagnostic info for debugging.
    /// </summary>
    public string GetDiagnosticInfo()
    {
        var tableSet = _tableSet;
        if (tableSet == null)
            return "[No tables loaded]";

        var baseTable = tableSet.GetTable(_stateMachine.CurrentState);
        var context = BuildValueGenerationContext(
            _stateMachine.CurrentState,
            baseTable,
            baseTable,
            _lastDemand,
            _stateMachine.TimeInState,
            _lastDemand,
            new StateConditions
            {
                Demand = _lastDemand,
                RPM = _lastOutputValues.GetValueOrDefault("ActualSpeedRPM"),
                PowerKW = _lastOutputValues.GetValueOrDefault("ActualPowerKW"),
                VAC = _lastOutputValues.GetValueOrDefault("MainVoltage", 480.0)
            });
        // Synthetic starting is reported active only when enabled and the generator confirms it
        // applies to the rebuilt context.
        var syntheticStartingActive = SyntheticStartingEnabled && _valueGenerationService.ShouldUseSyntheticStarting(context);
        return _valueGenerationService.GetDiagnosticInfo(
            tableSet,
            _stateMachine.CurrentState,
            _stateMachine.TimeInState,
            syntheticStartingActive,
            _currentRunningRegimeName,
            _transitionBlendService.GetBlendAlpha(TransitionBlendDurationSeconds));
    }

    /// <summary>
    /// Reset to IDLE state.
    /// </summary>
    public void Reset(DateTime? simulationTimestampUtc = null)
    {
        lock (_syncRoot)
            ResetCore(simulationTimestampUtc);
    }

    /// <summary>
    /// Returns the engine to IDLE without unloading tables: it clears all per-run state, reseeds
    /// the regime generator and resets the helper services. The next frame therefore reproduces the
    /// same regime picks and starts with dt 0.
    /// </summary>
    private void ResetCore(DateTime? simulationTimestampUtc)
    {
        // The simulation time is reset to the given instant, or to the wall clock, so a new
        // timeline may begin earlier than the old one.
        _simulationTime = simulationTimestampUtc?.ToUniversalTime() ?? DateTime.UtcNow;
        _stateMachine.Reset();
        _lastDemand = 0;
        _lastAboveStopDemand = 0;
        _hasLastInput = false;
        _cachedOutput = null;
        // Emptying the last output also means the first state change after Reset starts no blend.
        _lastOutputValues.Clear();

        _runningRegimeTables.Clear();
        _currentRunningRegimeIndex = null;
        _currentRunningRegimeName = null;
        _currentRunningRegimeSelectedAt = default;
        _runningRegimeRandom = new ReplayableRandom(_runningRegimeRandomSeed);
        _pointDynamicsService.Reset();

        // Reset transition blend state
        _lastComputeTime = default;
        _hasLastStepTime = false;
        _lastStepTime = default;
        _transitionBlendService.Reset();
        _blendFromState = null;
        _blendToState = null;

        _faultEntryValues = null;
        _powerInterruptEntryValues = null;
        _stoppingEntryValues = null;
        _stoppingTableBaseline = null;

        Console.WriteLine("[StateBasedSimulation] Reset to IDLE");
    }

    /// <summary>
    /// Get state description for UI.
    /// </summary>
    public string GetStateDescription()
    {
        return _stateMachine.GetStateDescription();
    }

    /// <summary>
    /// Get transition history (for debugging).
    /// </summary>
    public IReadOnlyList<StateTransition> GetTransitionHistory()
    {
        return _stateMachine.TransitionHistory;
    }

    /// <summary>
    /// Get summary of loaded data coverage per state.
    /// </summary>
    public Dictionary<CompressorState, int> GetTableCoverage()
    {
        // Counts points per state present in the table set; states without a table are absent
        // rather than zero.
        if (_tableSet == null)
            return new Dictionary<CompressorState, int>();

        var coverage = new Dictionary<CompressorState, int>();
        foreach (var (state, table) in _tableSet.Tables)
        {
            coverage[state] = table.DataPoints.Count;
        }
        return coverage;
    }

    /// <summary>
    /// Check if we have training data for a state.
    /// </summary>
    public bool HasDataForState(CompressorState state)
    {
        if (_tableSet == null)
            return false;

        var table = _tableSet.GetTable(state);
        return table != null && table.DataPoints.Count > 0;
    }

    /// <summary>
    /// Get warnings about missing or insufficient data.
    /// </summary>
    public List<string> GetDataWarnings()
    {
        // Starts from the table set's own warnings, then checks STARTING, RUNNING and STOPPING.
        // Example: 0 points adds a CRITICAL line, 7 points adds a WARNING line, and 10 or more
        // adds nothing.
        if (_tableSet == null)
            return new List<string> { "No simulation tables loaded" };

        var warnings = new List<string>(_tableSet.Metadata.Warnings);

        // Check each key state
        foreach (var state in new[] { CompressorState.STARTING, CompressorState.RUNNING, CompressorState.STOPPING })
        {
            var table = _tableSet.GetTable(state);
            if (table == null || table.DataPoints.Count == 0)
            {
                warnings.Add($"⚠ CRITICAL: No training data for {state} state");
            }
            else if (table.DataPoints.Count < 10)
            {
                warnings.Add($"⚠ WARNING: Limited training data for {state} state ({table.DataPoints.Count} points)");
            }
        }

        return warnings;
    }

    /// <summary>
    /// Cache key of the inputs the engine compares; fields set later in ComputeOutput, such as
    /// ExpectedRunningRPM, are not part of it.
    /// </summary>
    private readonly struct InputSnapshot
    {
        public readonly double Demand;
        public readonly double RPM;
        public readonly double PowerKW;
        public readonly double VAC;
        public readonly bool AnyFault;
        public readonly bool OperatingPowerAvailable;

        public InputSnapshot(StateConditions conditions)
        {
            Demand = conditions.Demand;
            RPM = conditions.RPM;
            PowerKW = conditions.PowerKW;
            VAC = conditions.VAC;
            AnyFault = conditions.AnyFault;
            OperatingPowerAvailable = conditions.OperatingPowerAvailable;
        }

        /// <summary>
        /// double.Equals treats NaN as equal to NaN, so a repeated NaN input still hits the cache.
        /// </summary>
        public bool Equals(InputSnapshot other)
        {
            return Demand.Equals(other.Demand) &&
                   RPM.Equals(other.RPM) &&
                   PowerKW.Equals(other.PowerKW) &&
                   VAC.Equals(other.VAC) &&
                   AnyFault == other.AnyFault &&
                   OperatingPowerAvailable == other.OperatingPowerAvailable;
        }
    }

    // === RECORDING & PLAYBACK (for state-based simulation) ===
    private Action<BehaviorReplayFrame>? _replayObserver;

    /// <summary>
    /// Capturing the state and installing the observer inside one lock means no frame can run
    /// between the snapshot and the first observed frame.
    /// </summary>
    public BehaviorReplayState BeginReplayCapture(Action<BehaviorReplayFrame> observer)
    {
        lock (_syncRoot)
        {
            var state = CaptureReplayState();
            _replayObserver = observer;
            return state;
        }
    }

    public void EndReplayCapture()
    {
        lock (_syncRoot)
            _replayObserver = null;
    }

    /// <summary>
    /// Records settings, clocks, state-machine state, entry snapshots, regime selection, the number
    /// of random draws used and the helper services' states. The snapshot is passed through
    /// ProjectSystemDesignService.Copy before it is returned.
    /// </summary>
    public BehaviorReplayState CaptureReplayState()
    {
        lock (_syncRoot)
        {
            var snapshot = new BehaviorReplayState
            {
                Configuration = _configuration,
                Settings = new StateBasedSimulationSettings
                {
                    TransitionBlendEnabled = EnableTransitionBlending,
                    TransitionBlendDurationSeconds = TransitionBlendDurationSeconds,
                    PointDynamics = PointDynamicsSettings,
                    ActiveBehaviorIdentity = ActiveBehaviorIdentity,
                    RunningRegimesEnabled = EnableRunningRegimes,
                    RunningRegimeMinHoldSeconds = RunningRegimeMinHoldSeconds,
                    RunningRegimeRandomSeed = RunningRegimeRandomSeed,
                    SyntheticStartingEnabled = SyntheticStartingEnabled,
                    SyntheticStartingDurationSeconds = SyntheticStartingDurationSeconds
                },
                Time = _simulationTime,
                Machine = _stateMachine.CaptureState(),
                LastDemand = _lastDemand,
                LastAboveStopDemand = _lastAboveStopDemand,
                LastOutput = _lastOutputValues,
                BlendFrom = _blendFromState,
                BlendTo = _blendToState,
                FaultEntry = _faultEntryValues,
                PowerInterruptEntry = _powerInterruptEntryValues,
                StoppingEntry = _stoppingEntryValues,
                StoppingBaseline = _stoppingTableBaseline,
                RegimeIndex = _currentRunningRegimeIndex,
                RegimeName = _currentRunningRegimeName,
                RegimeSelectedAt = _currentRunningRegimeSelectedAt,
                LastStep = _hasLastStepTime ? _lastStepTime : null,
                RandomDraws = _runningRegimeRandom.Draws,
                Blend = _transitionBlendService.CaptureState(),
                Dynamics = _pointDynamicsService.CaptureState()
            };
            return ProjectSystemDesignService.Copy(snapshot);
        }
    }

    /// <summary>
    /// Rebuilds an engine from a snapshot. Settings are applied first, then the tables are loaded,
    /// and only then are the runtime fields restored; LoadTables clears the cache and regime
    /// fields, so restoring them earlier would be wiped out.
    /// </summary>
    public static StateBasedSimulationEngine RestoreForReplay(
        StateSimulationTableSet tables,
        BehaviorReplayState snapshot)
    {
        var value = ProjectSystemDesignService.Copy(snapshot);
        // trackPreparationChanges false keeps the LoadTables call below from signalling a
        // prepared-system change.
        var config = new StateBasedSimulationEngine(value.Configuration, trackPreparationChanges: false);
        var settings = value.Settings;
        config.EnableTransitionBlending = settings.TransitionBlendEnabled;
        config.TransitionBlendDurationSeconds = settings.TransitionBlendDurationSeconds;
        config.PointDynamicsSettings = settings.PointDynamics;
        config.ActiveBehaviorIdentity = settings.ActiveBehaviorIdentity;
        config.EnableRunningRegimes = settings.RunningRegimesEnabled;
        config.RunningRegimeMinHoldSeconds = settings.RunningRegimeMinHoldSeconds;
        // Setting the seed creates a fresh generator; Restore below then brings it to the recorded
        // draw count, so later regime picks continue the original sequence.
        config.RunningRegimeRandomSeed = settings.RunningRegimeRandomSeed;
        config.SyntheticStartingEnabled = settings.SyntheticStartingEnabled;
        config.SyntheticStartingDurationSeconds = settings.SyntheticStartingDurationSeconds;
        // _lastOutputValues is still empty here, so loading the tables starts no blend; the
        // recorded blend state is restored afterwards.
        config.LoadTables(ProjectSystemDesignService.Copy(tables));
        config._simulationTime = value.Time;
        config._stateMachine.RestoreState(value.Machine);
        config._lastDemand = value.LastDemand;
        config._lastAboveStopDemand = value.LastAboveStopDemand;
        config._lastOutputValues = value.LastOutput;
        config._blendFromState = value.BlendFrom;
        config._blendToState = value.BlendTo;
        config._faultEntryValues = value.FaultEntry;
        config._powerInterruptEntryValues = value.PowerInterruptEntry;
        config._stoppingEntryValues = value.StoppingEntry;
        config._stoppingTableBaseline = value.StoppingBaseline;
        config._currentRunningRegimeIndex = value.RegimeIndex;
        config._currentRunningRegimeName = value.RegimeName;
        config._currentRunningRegimeSelectedAt = value.RegimeSelectedAt;
        // A null LastStep means the captured engine had not yet computed a frame, so the restored
        // engine also treats its next frame as the first and uses dt 0.
        config._hasLastStepTime = value.LastStep != null;
        config._lastStepTime = value.LastStep ?? default;
        config._runningRegimeRandom.Restore(value.RandomDraws);
        config._transitionBlendService.RestoreState(value.Blend);
        config._pointDynamicsService.RestoreState(value.Dynamics);
        return config;
    }
}
