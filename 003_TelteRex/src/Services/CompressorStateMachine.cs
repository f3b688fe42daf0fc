using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Six-state adaptive state machine for compressor operation
/// States: IDLE → STARTING → RUNNING ⇄ STOPPING → IDLE
///         Any state → FAULT (on fault)
///         FAULT → IDLE (when cleared)
/// </summary>
public class CompressorStateMachine
{
    private readonly StateMachineConfig _config;
    private CompressorState _currentState;
    private DateTime _stateEntryTime;
    private readonly Func<DateTime> _clock;
    
    // State-specific tracking
    private double _targetRPM;
    private DateTime? _stabilityStartTime;
    private DateTime? _runningExitStartTime;
    private Queue<(DateTime Time, double Rpm)> _rpmHistory = new();
    private readonly List<StateTransition> _transitionHistory = new();

    public CompressorStateMachine(StateMachineConfig? config = null, Func<DateTime>? clock = null)
    {
        _config = config ?? new StateMachineConfig();
        _clock = clock ?? (() => DateTime.UtcNow);
        _stateEntryTime = _clock();
    }
    
    /// <summary>Current active state</summary>
    public CompressorState CurrentState => _currentState;
    
    /// <summary>Time when entered current state</summary>
    public DateTime StateEntryTime => _stateEntryTime;
    
    /// <summary>Time spent in current state (seconds)</summary>
    public double TimeInState => Math.Max(0, (_clock() - _stateEntryTime).TotalSeconds);
    
    /// <summary>History of state transitions</summary>
    public IReadOnlyList<StateTransition> TransitionHistory => _transitionHistory;
    
    /// <summary>
    /// Update state machine with current conditions
    /// </summary>
    public void Update(StateConditions conditions)
    {
        // Two exit timers are reset on every transition, so a state change always starts them
        // fresh.
        var previousState = _currentState;
        var nextState = DetermineNextState(conditions);
        
        if (nextState != previousState)
        {
            var reason = $"Conditions: Demand={conditions.Demand:F1}%, RPM={conditions.RPM:F0}, VAC={conditions.VAC:F1}";
            
            TransitionTo(nextState, conditions, reason);
        }
    }
    
    /// <summary>
    /// Determine next state based on current conditions
    /// </summary>
    private CompressorState DetermineNextState(StateConditions conditions)
    {
        // Loss of operating power outranks a fault and applies from any state, including IDLE.
        if (!conditions.OperatingPowerAvailable)
        {
            return CompressorState.POWER_INTERRUPTING;
        }

        var now = _clock();
        // Priority 1: Check for faults (transitions to FAULT)
        if (conditions.AnyFault)
        {
            return CompressorState.FAULT;
        }
        
        // Priority 2: Check for power interruption.
        if (_currentState == CompressorState.RUNNING || _currentState == CompressorState.STARTING)
        {
            // A low-VAC interruption is only detected while the machine is starting or running; in
            // other states a VAC drop does not move the state.
            if (conditions.VAC < _config.PowerInterruptVACThreshold)
            {
                return CompressorState.POWER_INTERRUPTING;
            }
        }
        
        // Priority 3: Normal state progression with minimum dwell times
        var currentDwellTime = _config.GetMinimumDwellSeconds(_currentState);
        // A dwell of zero or less means no minimum time in the state.
        var dwellSatisfied = currentDwellTime <= 0 || TimeInState >= currentDwellTime;
        
        switch (_currentState)
        {
            case CompressorState.IDLE:
                // Starting and stopping share one demand threshold, so demand exactly at it
                // neither starts nor stops the machine.
                if (dwellSatisfied && conditions.Demand > _config.StopDemandThreshold)
                {
                    return CompressorState.STARTING;
                }
                break;
                
            case CompressorState.STARTING:
                if (dwellSatisfied && conditions.Demand < _config.StopDemandThreshold)
                {
                    return CompressorState.STOPPING;
                }
                
                if (dwellSatisfied)
                {
                    // Trained duration for this state, when available
                    if (conditions.TrainedStateDurationSeconds.HasValue)
                    {
                        // A trained duration lets STARTING end on time alone; if it has not
                        // elapsed, RPM plateau detection can still end it earlier.
                        if (TimeInState >= conditions.TrainedStateDurationSeconds.Value) return CompressorState.RUNNING;
                    }
                }

                // Fallback: RPM plateau detection
                if (dwellSatisfied && IsRPMStable(conditions.RPM, conditions.Demand, conditions.ExpectedRunningRPM))
                {
                    return CompressorState.RUNNING;
                }
                break;
                
            case CompressorState.RUNNING:
                if (conditions.Demand < _config.StopDemandThreshold)
                {
                    // Low demand must persist for RunningUnstableExitDuration before leaving
                    // RUNNING; the timer starts at the first low-demand tick and is cleared as
                    // soon as demand recovers.
                    if (_runningExitStartTime == null)
                        _runningExitStartTime = now;

                    var timeSinceExitCondition = (now - _runningExitStartTime.Value).TotalSeconds;

                    if (dwellSatisfied && timeSinceExitCondition >= _config.RunningUnstableExitDuration)
                    {
                        return CompressorState.STOPPING;
                    }
                    // Returning RUNNING explicitly skips the break so the timer-clearing branch
                    // below is not reached.
                    return CompressorState.RUNNING;
                }
                else
                {
                    _runningExitStartTime = null;
                }
                break;
                
            case CompressorState.STOPPING:
                // Trained duration for this state, when available
                if (dwellSatisfied && conditions.TrainedStateDurationSeconds.HasValue)
                {
                    // Stopping exits on whichever comes first: the trained duration, RPM below the
                    // stopped threshold, or a quick restart.
                    if (TimeInState >= conditions.TrainedStateDurationSeconds.Value)
                        return CompressorState.IDLE;
                }

                // Early exit: RPM reached stopped threshold
                if (dwellSatisfied && conditions.RPM < _config.StoppedRPMThreshold)
                {
                    return CompressorState.IDLE;
                }

                // Quick restart: demand returned while still spinning above the floor.
                if (dwellSatisfied && conditions.Demand > _config.StopDemandThreshold &&
                    conditions.RPM > _config.MinimumRunningRPM)
                {
                    return CompressorState.STARTING;
                }
                break;
                
            case CompressorState.FAULT:
                // Exit fault when cleared and RPM drops
                if (dwellSatisfied && !conditions.AnyFault && conditions.RPM < _config.StoppedRPMThreshold)
                {
                    // Checked before the RUNNING exit so a stopped machine leaves FAULT to IDLE;
                    // RPM between the two thresholds keeps it in FAULT.
                    return CompressorState.IDLE;
                }
                // Or transition to RUNNING when fault cleared if machine still spinning
                if (dwellSatisfied && !conditions.AnyFault && conditions.RPM > _config.MinimumRunningRPM)
                {
                    return CompressorState.RUNNING;
                }
                break;
                
            case CompressorState.POWER_INTERRUPTING:
                // Exit interruption and go directly to IDLE when RPM is effectively stopped
                if (dwellSatisfied && conditions.RPM < _config.StoppedRPMThreshold)
                {
                    return CompressorState.IDLE;
                }
                // Return to running if power restored and still has demand
                if (dwellSatisfied && conditions.VAC >= _config.PowerInterruptVACThreshold &&
                    conditions.RPM > _config.MinimumRunningRPM &&
                    conditions.Demand > _config.StopDemandThreshold)
                {
                    // Restored power with demand resumes RUNNING directly without passing through
                    // STARTING.
                    return CompressorState.RUNNING;
                }
                break;
        }

        return _currentState;
    }
    
    /// <summary>
    /// Check if RPM is stable (plateau detection)
    /// </summary>
    private bool IsRPMStable(double currentRPM, double demand, double? expectedRunningRPM = null)
    {
        // If RPM too low, not stable
        if (currentRPM < _config.MinimumRunningRPM)
        {
            // Dropping below the floor resets the plateau timer, so stability must be re-earned
            // from the start.
            _stabilityStartTime = null;
            return false;
        }
        
        // Estimate target RPM based on expected running point from trained data
        // Fallback to linear interpolation if no expected running point available
        if (expectedRunningRPM != null && expectedRunningRPM.Value > 0)
        {
            // Without an expected RPM the target is linear in demand between the minimum and
            // 27000, e.g. minimum 10000 at 50% demand gives 18500.
            _targetRPM = expectedRunningRPM.Value;
        }
        else
        {
            // Fallback: simple estimate
            _targetRPM = _config.MinimumRunningRPM + 
                        ((demand / 100.0) * (27000.0 - _config.MinimumRunningRPM));
        }
        
        // Check if within tolerance
        var toleranceBand = Math.Abs(currentRPM - _targetRPM) / Math.Max(_targetRPM, 1);
        // Relative deviation; the denominator is floored at 1 to avoid dividing by a zero target.
        var time = _clock();

        // Track RPM history for stability check
        _rpmHistory.Enqueue((time, currentRPM));
        // Keeps only the last 5 seconds of samples.
        while (_rpmHistory.Count > 0 &&
               (time - _rpmHistory.Peek().Time).TotalSeconds > 5.0)
        {
            _rpmHistory.Dequeue();
        }

        if (toleranceBand < _config.RPMStabilityTolerance)
        {
            if (_stabilityStartTime == null)
            {
                _stabilityStartTime = time;
            }
            
            var stableDuration = (time - _stabilityStartTime.Value).TotalSeconds;
            // RPM counts as stable only after staying within tolerance without a break for
            // RPMStabilityDuration seconds.
            if (stableDuration >= _config.RPMStabilityDuration)
            {
                return true;
            }
        }
        else
        {
            _stabilityStartTime = null;
        }
        
        return false;
    }
    
    /// <summary>
    /// Force a transition to a new state
    /// </summary>
    public void TransitionTo(CompressorState newState, StateConditions conditions, string reason)
    {
        // Same-state requests are ignored, so no history entry is added and the entry time is not
        // restarted.
        if (newState == _currentState)
            return;
        
        var transition = new StateTransition
        {
            Timestamp = _clock(),
            FromState = _currentState,
            ToState = newState,
            TimeInPreviousState = TimeInState,
            Reason = reason,
            Conditions = conditions,
        };
        
        _transitionHistory.Add(transition);
        Console.WriteLine($"[StateMachine] {_currentState} → {newState} ({transition.TimeInPreviousState:F1}s) - {reason}");

        // The transition record is built first so it captures the old state and its elapsed time
        // before they are overwritten.
        _currentState = newState;
        _stateEntryTime = _clock();
        _stabilityStartTime = null;
        _rpmHistory.Clear();
        _runningExitStartTime = null;
    }

    /// <summary>
    /// Reset state machine to initial state
    /// </summary>
    public void Reset()
    {
        _currentState = CompressorState.IDLE;
        _stateEntryTime = _clock();
        _targetRPM = 0;
        _stabilityStartTime = null;
        _rpmHistory.Clear();
        _runningExitStartTime = null;
        _transitionHistory.Clear();
        Console.WriteLine("[StateMachine] Reset to IDLE");
    }
    
    /// <summary>
    /// Get human-readable status
    /// </summary>
    public string GetStateDescription()
    {
        return _currentState switch
        {
            CompressorState.IDLE => $"Idle ({TimeInState:F0}s)",
            CompressorState.STARTING => $"Starting ({TimeInState:F0}s)",
            CompressorState.RUNNING => $"Running ({TimeInState:F0}s)",
            CompressorState.STOPPING => $"Stopping ({TimeInState:F0}s)",
            CompressorState.FAULT => $"Fault ({TimeInState:F0}s)",
            CompressorState.POWER_INTERRUPTING => $"Power Interruption ({TimeInState:F0}s)",
            _ => "Unknown"
        };
    }

    internal CompressorStateMachineSnapshot CaptureState() =>
        new()
        {
            State = _currentState,
            EntryTime = _stateEntryTime,
            TargetRpm = _targetRPM,
            StabilityStart = _stabilityStartTime,
            RunningExitStart = _runningExitStartTime,
            RpmHistory = _rpmHistory.Select(p => new RpmHistoryPoint(p.Time, p.Rpm)).ToList()
        };

    /// <summary>
    /// Transition history is not part of the snapshot and is cleared, so restored machines start
    /// with an empty history.
    /// </summary>
    internal void RestoreState(CompressorStateMachineSnapshot state)
    {
        _currentState = state.State;
        _stateEntryTime = state.EntryTime;
        _targetRPM = state.TargetRpm;
        _stabilityStartTime = state.StabilityStart;
        _runningExitStartTime = state.RunningExitStart;
        _rpmHistory = new Queue<(DateTime Time, double Rpm)>(
            state.RpmHistory.Select(p => (p.Time, p.Rpm)));
        _transitionHistory.Clear();
    }
}
