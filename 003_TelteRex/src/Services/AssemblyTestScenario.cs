/*
 * Runs a timed plant test that injects scheduled input faults, watches response signals for
 * detection and recovery, restores the inputs, and checks that groups of modules make fresh starts
 * in order or together within a time window. Signal access, signal writes and tracing all go
 * through delegates passed to the constructor, and per-fault and per-sequence progress is kept in
 * private state objects. BeforeTick applies and restores faults. Observe reads responses and
 * module running states, comparing them with the states from its previous call. Complete restores
 * any fault still applied, and Results turns the current state into criterion outcomes.
 */
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class AssemblyTestScenario
{
    /// <summary>
    /// Progress of one scheduled fault: each timestamp stays null until its event happens, Finished
    /// stops all further processing, and a non-empty Error makes the criterion fail.
    /// </summary>
    private sealed class Fault
    {
        public AssemblyTestFault Definition;
        /// <summary>
        /// Original is the input value read just before injection and written back on restore;
        /// ResponseOriginal is the response baseline that recovery must return to.
        /// </summary>
        public double? Original, ResponseOriginal, AppliedAt, RestoredAt, DetectedAt, RecoveredAt;
        public bool Finished;
        public string Error = "";
        public Fault(AssemblyTestFault definition) { Definition = definition; }
    }
    /// <summary>
    /// Starts holds the first fresh-start time per module id; Opened turns true after the first
    /// observation at or after StartSeconds, and Closed once EndSeconds is reached.
    /// </summary>
    private sealed class Sequence
    {
        public AssemblySequenceCriterion Definition;
        public Dictionary<string, double> Starts = new();
        public bool Opened, Closed;
        public string Error = "";
        public Sequence(AssemblySequenceCriterion definition) { Definition = definition; }
    }
    private readonly Fault[] _faults;
    private readonly Sequence[] _sequences;
    private readonly Func<string, double?> _read;
    private readonly Action<string, double> _write;
    private readonly Action<double, string, object> _event;
    /// <summary>
    /// Running states from the previous Observe call, seeded from initialRunning so the first call
    /// can already detect false-to-true transitions and modules that were running beforehand.
    /// </summary>
    private Dictionary<string, bool?> _previousRunning;

    public AssemblyTestScenario(
        AssemblyTestDefinition definition,
        Func<string, double?> read, Action<string, double> write,
        IReadOnlyDictionary<string, bool?> initialRunning, Action<double, string, object> trace)
    {
        _faults = definition.Faults.Select(d => new Fault(d)).ToArray();
        _sequences = definition.Sequences.Select(d => new Sequence(d)).ToArray();
        _read = read; _write = write; _event = trace;
        _previousRunning = new(initialRunning);
    }

    public void BeforeTick(double seconds)
    {
        foreach (var state in _faults)
        {
            var d = state.Definition;
            if (state.Finished) continue;
            // The restore check runs before the apply check, so a fault applied on this call is
            // restored on a later one; with start 10 and duration 5 it is applied on the first
            // tick at 10 s or later and restored on the first tick at 15 s or later.
            if (state.AppliedAt.HasValue && !state.RestoredAt.HasValue &&
                seconds >= d.StartSeconds + d.DurationSeconds)
                Restore(state, seconds);
            if (!state.AppliedAt.HasValue && seconds >= d.StartSeconds)
            {
                state.Original = _read(d.SignalId);
                state.ResponseOriginal = d.ResponseSignalId.Length > 0
                    ? _read(d.ResponseSignalId) : null;
                // A null read means the baseline is unavailable, so the fault ends with an error
                // and nothing is written.
                if (!state.Original.HasValue ||
                    (d.ResponseSignalId.Length > 0 && !state.ResponseOriginal.HasValue))
                {
                    state.Error = "Input or response baseline is unavailable or not Good";
                    state.Finished = true;
                }
                else if (Near(state.Original.Value, d.Value))
                {
                    // With the input already at the fault value, injection would change nothing,
                    // so the fault cannot be tested.
                    state.Error = "Input already has the requested fault value";
                    state.Finished = true;
                }
                else if (d.ResponseSignalId.Length > 0 &&
                         Near(state.ResponseOriginal!.Value, d.ResponseValue, d.ResponseTolerance))
                {
                    // A response that already shows the expected value before injection could not
                    // prove that the fault caused it.
                    state.Error = "Expected fault response was already present before injection";
                    state.Finished = true;
                }
                else
                {
                    // AppliedAt is set only when the write returns normally; a throwing write
                    // records its message and ends the fault.
                    try { _write(d.SignalId, d.Value); state.AppliedAt = seconds; }
                    catch (Exception ex) { state.Error = ex.Message; state.Finished = true; }
                }
                // Emitted both for successful and for rejected injections; Error is empty on
                // success.
                _event(seconds, "FaultApplied", new
                {
                    FailureId = d.Id, d.SignalId, d.Value, Original = state.Original,
                    AppliedAt = state.AppliedAt, Error = state.Error
                });
            }
        }
    }

    public void Observe(double seconds, IReadOnlyDictionary<string, bool?> running)
    {
        foreach (var state in _faults.Where(f => f.AppliedAt.HasValue && !f.Finished))
        {
            var d = state.Definition;
            // Detection is checked only until it first succeeds and only before restoration; with
            // AppliedAt 10 and a 2 s deadline, a match at 12 s counts, while a match only at 12.5
            // s never does.
            if (d.ResponseSignalId.Length > 0 && !state.RestoredAt.HasValue && !state.DetectedAt.HasValue)
            {
                var actual = _read(d.ResponseSignalId);
                if (actual.HasValue && Near(actual.Value, d.ResponseValue, d.ResponseTolerance) &&
                    seconds <= state.AppliedAt!.Value + d.ResponseDeadlineSeconds + 1e-8)
                {
                    state.DetectedAt = seconds;
                    _event(seconds, "FaultResponse", new { d.Id, SignalId = d.ResponseSignalId, Value = actual });
                }
            }
            if (state.RestoredAt.HasValue)
            {
                // Recovery means the response returns to its pre-injection baseline within
                // RecoverySeconds after restoration.
                var observedResponse = d.ResponseSignalId.Length > 0
                    ? _read(d.ResponseSignalId) : null;
                if (d.RequireRecovery && !state.RecoveredAt.HasValue && observedResponse.HasValue &&
                    state.ResponseOriginal.HasValue &&
                    Near(observedResponse.Value, state.ResponseOriginal.Value, d.ResponseTolerance) &&
                    seconds <= state.RestoredAt.Value + d.RecoverySeconds + 1e-8)
                {
                    state.RecoveredAt = seconds;
                    _event(seconds, "FaultRecovery", new { d.Id, SignalId = d.ResponseSignalId, Value = observedResponse });
                }
                // With restoration at 20 s and RecoverySeconds 3, an unrecovered fault finishes on
                // the first Observe at 23 s or later; it finishes at once if no recovery is
                // required or there is no response signal.
                state.Finished = !d.RequireRecovery || d.ResponseSignalId.Length == 0 ||
                                 state.RecoveredAt.HasValue ||
                                 seconds >= state.RestoredAt.Value + d.RecoverySeconds;
            }
        }
        foreach (var state in _sequences.Where(s => !s.Closed))
        {
            var d = state.Definition;
            if (seconds < d.StartSeconds) continue;
            foreach (var id in d.ModuleIds)
            {
                // A missing id yields null, which counts the same as an unavailable state.
                var current = running.GetValueOrDefault(id);
                var previous = _previousRunning.GetValueOrDefault(id);
                // On the first observation in the window, a module already running cannot show a
                // fresh start, so this is an error.
                if (!state.Opened && previous == true) state.Error = $"Module already running at start of observation window: {id}";
                // Losing a known state, or going from unknown straight to running, is flagged;
                // going from unknown to false is not.
                if ((!current.HasValue && previous.HasValue) || (!previous.HasValue && current == true))
                    state.Error = $"Module running state is unavailable: {id}";
                // Only the first false-to-true transition inside the window is recorded; later
                // restarts are ignored.
                if (seconds <= d.EndSeconds && previous == false && current == true && !state.Starts.ContainsKey(id))
                {
                    state.Starts[id] = seconds;
                    _event(seconds, "ModuleStarted", new { d.Id, ModuleId = id });
                }
            }
            state.Opened = true;
            state.Closed = seconds >= d.EndSeconds;
        }
        // Stored after all sequences are processed, so every sequence compares against the same
        // previous tick.
        _previousRunning = new(running);
    }

    public void Complete(double seconds)
    {
        foreach (var state in _faults.Where(f => f.AppliedAt.HasValue && !f.RestoredAt.HasValue))
            Restore(state, seconds);
    }

    /// <summary>
    /// Writes Original back only if the input still holds the injected value; otherwise the thrown
    /// exception is caught, the fault ends with an error, and the input is left as found.
    /// </summary>
    private void Restore(Fault f, double seconds)
    {
        try
        {
            var current = _read(f.Definition.SignalId);
            if (!current.HasValue || !Near(current.Value, f.Definition.Value))
                throw new InvalidOperationException("Input changed during injection; operator value preserved");
            _write(f.Definition.SignalId, f.Original!.Value); f.RestoredAt = seconds;
        }
        catch (Exception ex)
        {
            f.Error = "Restoration: " + ex.Message; f.Finished = true;
        }
        _event(seconds, "FaultRestored", new
        {
            FailureId = f.Definition.Id, f.Definition.SignalId, Restored = f.Original,
            RestoredAt = f.RestoredAt, Error = f.Error
        });
    }

    /// <summary>
    /// With final false, faults not yet Finished and sequences not yet Closed report NotRun; final
    /// true evaluates everything as it stands.
    /// </summary>
    public IReadOnlyList<PlantTestCriterionResult> Results(bool final)
    {
        var results = new List<PlantTestCriterionResult>();
        foreach (var state in _faults)
        {
            var d = state.Definition;
            var evaluated = final || state.Finished;
            // Passing needs no error, both application and restoration, and, when a response
            // signal exists, detection plus recovery if RequireRecovery is set.
            var passed = state.Error.Length == 0 && state.AppliedAt.HasValue &&
                         state.RestoredAt.HasValue && (d.ResponseSignalId.Length == 0 ||
                         (state.DetectedAt.HasValue && (!d.RequireRecovery || state.RecoveredAt.HasValue)));
            results.Add(new()
            {
                Id = d.Id, Name = d.Name, Kind = PlantTestCriterionKind.ScheduledModuleFault,
                Severity = PlantTestCriterionSeverity.Fail,
                SignalIds = new[] { d.SignalId, d.ResponseSignalId }.Where(s => s.Length > 0).ToList(),
                Outcome = !evaluated ? PlantTestOutcome.NotRun : passed ? PlantTestOutcome.Pass : PlantTestOutcome.Fail,
                EvaluatedSamples = evaluated ? 1 : 0, PassedSamples = evaluated && passed ? 1 : 0,
                PassPercent = evaluated && passed ? 100 : 0,
                FirstFailureElapsedSeconds = evaluated && !passed ? d.StartSeconds : null,
                Expected = $"Apply {d.Value:G} at {d.StartSeconds:G} s for {d.DurationSeconds:G} s; restore input" +
                           (d.ResponseSignalId.Length > 0
                           ? $"; response ≤ {d.ResponseDeadlineSeconds:G} s" +
                             (d.RequireRecovery ? $"; recovery ≤ {d.RecoverySeconds:G} s" : "")
                           : "; application/restoration only"),
                Observed = state.Error.Length > 0 ? state.Error :
                    $"Applied {Time(state.AppliedAt)}; restored {Time(state.RestoredAt)}" +
                    (d.ResponseSignalId.Length > 0
                    ? $"; response {Time(state.DetectedAt)}; recovery {Time(state.RecoveredAt)}" : "")
            });
        }
        foreach (var state in _sequences)
        {
            var d = state.Definition;
            // True only when every listed module made a fresh start inside the window.
            var ordered = state.Starts.Count == d.ModuleIds.Count;
            // Times follow ModuleIds order and are not sorted, so starts A=5, B=7, C=8 give delays
            // 2 and 1, while a module starting before its predecessor gives a negative delay,
            // which fails.
            var times = d.ModuleIds.Where(state.Starts.ContainsKey).Select(id => state.Starts[id]).ToArray();
            var delays = times.Skip(1).Zip(times, (next, prior) => next - prior).ToArray();
            // Simultaneous mode checks only the spread between the earliest and latest start;
            // otherwise every adjacent delay must be positive and lie between MinimumDelaySeconds
            // and MaximumDelaySeconds, with a 1e-8 slack.
            var passed = state.Error.Length == 0 && ordered && (d.Mode == AssemblySequenceMode.Simultaneous
                ? times.Max() - times.Min() <= d.MaximumDelaySeconds + 1e-8
                : delays.All(v => v > 0 && v + 1e-8 >= d.MinimumDelaySeconds &&
                                  v <= d.MaximumDelaySeconds + 1e-8));
            var evaluated = final || state.Closed;
            // A failed sequence reports Fail only when its severity is Fail, and Watch otherwise.
            results.Add(new()
            {
                Id = d.Id, Name = d.Name, Kind = PlantTestCriterionKind.ModuleStartSequence,
                Severity = d.Severity, ModuleIds = d.ModuleIds.ToList(),
                Outcome = !evaluated ? PlantTestOutcome.NotRun :
                    passed ? PlantTestOutcome.Pass : d.Severity == PlantTestCriterionSeverity.Fail
                        ? PlantTestOutcome.Fail : PlantTestOutcome.Watch,
                EvaluatedSamples = evaluated ? 1 : 0, PassedSamples = evaluated && passed ? 1 : 0,
                PassPercent = evaluated && passed ? 100 : 0,
                FirstFailureElapsedSeconds = evaluated && !passed ? d.EndSeconds : null,
                Expected = $"Fresh starts {d.Mode} in {d.StartSeconds:G}–{d.EndSeconds:G} s; " +
                           (d.Mode == AssemblySequenceMode.Simultaneous
                            ? $"spread ≤ {d.MaximumDelaySeconds:G} s"
                            : $"adjacent delay {d.MinimumDelaySeconds:G}–{d.MaximumDelaySeconds:G} s"),
                Observed = state.Error.Length > 0 ? state.Error :
                    string.Join("; ", d.ModuleIds.Select(id => $"{id}: {Time(state.Starts.TryGetValue(id, out var s) ? s : null)}"))
            });
        }
        return results;
    }

    /// <summary>
    /// The default tolerance of 1e-9 is used when comparing input values; response comparisons pass
    /// their own tolerance.
    /// </summary>
    private static bool Near(double a, double b, double tolerance = 1e-9) => Math.Abs(a - b) <= tolerance;
    /// <summary>
    /// Formats with invariant culture and at most three decimals, so 12.3456 becomes "12.346 s".
    /// </summary>
    private static string Time(double? value) => value.HasValue
        ? value.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " s" : "not observed";
}
