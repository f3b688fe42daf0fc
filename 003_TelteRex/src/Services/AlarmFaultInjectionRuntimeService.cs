/*
 * Runs one manual fault injection at a time against a compressor. StartNow validates a draft,
 * claims the point through the plant-test gate, opens a history run and starts a 100 ms dispatcher
 * timer. On each tick, Poll checks the license, the context and ownership again. It then advances
 * the AlarmFaultInjectionTransition ramp (enter, hold, return) and pushes the ramp value to the
 * compressor, recording samples to History. When the return completes, the run either ends at once
 * or, if the acceptance requires recovery, releases the override and keeps observing for
 * RecoverySeconds, and Finish then closes it. StartNow, Release, Finish and Dispose verify that
 * they run on the timer's dispatcher thread.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;
public sealed class AlarmFaultInjectionRuntimeService : IDisposable
{
    private readonly ILicenseService _license;
    /// <summary>
    /// Read again on every validation, so a change of project, plan signature or targets during a
    /// run cancels it.
    /// </summary>
    private readonly Func<AlarmFaultInjectionContext> _context;
    private readonly Func<string, CompressorInstanceViewModel?> _resolve;
    /// <summary>
    /// Wraps the start callback; a false result, whether from the wrapper or from the callback, is
    /// treated as a failed start.
    /// </summary>
    private readonly Func<Func<bool>, bool> _withPlantTestIdle;
    private readonly AlarmFaultInjectionActivity _activity;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Clock in seconds; every phase time, ramp time and sample offset is measured against it.
    /// </summary>
    private readonly Func<double> _now;
    public AlarmFaultInjectionHistoryStore History { get; }
    public event EventHandler? Changed;
    /// <summary>
    /// Null whenever no injection is active; it is created in StartNow and cleared in Finish.
    /// </summary>
    private AlarmFaultInjectionTransition? _transition;
    private CompressorInstanceViewModel? _compressor;
    private AlarmFaultInjectionDraft? _draft;
    private bool _disposed;
    private string _pointName = string.Empty;
    private string _statusKey = string.Empty;
    /// <summary>
    /// Boolean point ids captured at start; each sample lists which of them read exactly 1 and
    /// which are forced.
    /// </summary>
    private IReadOnlyList<string> _observedBitIds = [];
    /// <summary>
    /// Sample offsets are measured from this time and clamped at 0.
    /// </summary>
    private double _recordingStart;
    /// <summary>
    /// Last recorded sample, compared with the next untagged one to detect observed changes.
    /// </summary>
    private InjectionHistorySample? _previousSample;
    public InjectionHistorySample? LatestObservation => _previousSample;
    public bool IsActive => _draft is not null;
    public string Target => _draft is null ? string.Empty : _draft.TargetName + " · " + _pointName;
    /// <summary>
    /// During recovery observation this counts down from the release time plus RecoverySeconds:
    /// released at 100 with RecoverySeconds 30, at now = 110 it gives 20. Otherwise it delegates to
    /// the transition, and it gives 0 when idle.
    /// </summary>
    public double RemainingSeconds => _releasedAt is { } releasedAt
        ? Math.Max(0, releasedAt + _draft!.Acceptance!.RecoverySeconds - _now())
        : _transition?.Remaining(_now()) ?? 0;
    /// <summary>
    /// Reads Completed when idle; after release, ObservingRecovery replaces whatever phase the
    /// transition reports.
    /// </summary>
    public AlarmFaultInjectionPhase Phase => _releasedAt is null
        ? _transition?.Phase ?? AlarmFaultInjectionPhase.Completed
        : AlarmFaultInjectionPhase.ObservingRecovery;
    /// <summary>
    /// Time the override was released; it is non-null only during recovery observation, which
    /// starts only when the acceptance sets RequireRecovery.
    /// </summary>
    private double? _releasedAt;

    public double? EffectiveValue
    {
        get
        {
            var draft = _draft;
            // The value the compressor actually sees, including the override, read from the stored
            // draft's point.
            return draft is null ? null : _compressor?.ReadInjectionActualValue(draft.PointId);
        }
    }
    /// <summary>
    /// Only point overrides have a separate model value; bit injections report null.
    /// </summary>
    public double? ModelValue => _draft?.Kind is AlarmFaultInjectionKind.PointOverride
        ? _compressor?.ReadInjectionModelValue(_draft.PointId)
        : null;
    public string Unit => _draft?.Unit ?? string.Empty;
    /// <summary>
    /// Priority: recovery notice, then the entering or returning notice, then the last key set by
    /// StartNow or Finish; any unlisted key falls back to the released text.
    /// </summary>
    public string Status => _releasedAt is not null
        ? Text("Injection_RecoveryNotice", "Override released. Observing recovery; fault latches are retained. New tests wait until observation ends.")
        : IsActive && Phase == AlarmFaultInjectionPhase.Entering
            ? Text("Injection_EnteringNotice", "Transition in progress. Protection evaluates the effective value throughout the ramp.")
            : IsActive && Phase == AlarmFaultInjectionPhase.Returning
                ? Text("Injection_ReturningNotice", "Returning to the live model. Ownership stays active until the return finishes; fault latches are retained.")
            : _statusKey.Length == 0 ? string.Empty : Text(_statusKey,
            _statusKey
            switch
            {
                "Injection_Applied" => "Applied — observe protection and controller response. Applied does not mean passed.",
                "Injection_Cancelled" => "Injection ended: license, system, equipment, or operator ownership changed.",
                "Injection_ModelUnavailable" => "Injection ended because the model output is unavailable. The last finite value is retained until the model resumes.",
                _ => "Released to current model output. Existing fault latches and operator overrides are retained."    });

    /// <summary>
    /// Target ids are matched to compressors by the form "compressor-{number}", and history goes to
    /// the store's default directory.
    /// </summary>
    public AlarmFaultInjectionRuntimeService(ILicenseService license, AlarmFaultInjectionDraftService drafts,
        CompressorsViewModel compressors, PlantTestRunnerService runner, AlarmFaultInjectionActivity activity)
        : this(license, drafts.CaptureContext,
            id => compressors.Compressors.FirstOrDefault(c => $"compressor-{c.CompressorNumber}" == id), runner.TryRunManualInjection, activity, history: new(AlarmFaultInjectionHistoryStore.DefaultDirectory))
    { }

    internal AlarmFaultInjectionRuntimeService(ILicenseService license,
        Func<AlarmFaultInjectionContext> context,
        Func<string, CompressorInstanceViewModel?> resolve,
        Func<Func<bool>, bool> withPlantTestIdle,
        AlarmFaultInjectionActivity activity,
        Func<double>? now = null,
        AlarmFaultInjectionHistoryStore? history = null)
    {
        _license = license;
        _context = context;
        _resolve = resolve;
        _withPlantTestIdle = withPlantTestIdle;
        _activity = activity;
        // Stopwatch ticks divided by frequency give monotonic seconds that are unaffected by
        // wall-clock changes.
        _now = now ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
        History = history ?? new(null);
        // The 100 ms interval sets both the ramp resolution and the sampling rate of the history.
        _timer = new(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += OnTick;
        _license.LicenseChanged += OnLicenseChanged;
    }

    public string StartNow(AlarmFaultInjectionDraft draft)
    {
        _timer.Dispatcher.VerifyAccess();
        if (_disposed || IsActive)
            return Text("Injection_AlreadyActive", "Release the active injection first.");
        // The same validation runs again inside the gated callback, so it also holds at the moment
        // the point is claimed.
        var rejection = AlarmFaultInjectionDraftService.Validate(draft, _context(), HasAccess);
        if (rejection.Length > 0)
            return rejection;
        // Only immediate point overrides or bit injections run here; drafts with a non-zero start
        // are rejected.
        if (draft.Kind is not (AlarmFaultInjectionKind.PointOverride or AlarmFaultInjectionKind.AlarmBit) || draft.StartSeconds != 0)
            return Text("Injection_ManualBoundary", "Manual execution requires a supported compressor point or bit and Start = 0. Scheduled events remain draft-only.");
        var compressor = _resolve(draft.TargetId);
        if (compressor is null)
            return Text("Injection_SelectTarget", "Select configured equipment and a supported scenario.");
        // Lets the gated callback report a history failure; if it stays empty, a false result is
        // reported as a runtime conflict.
        string historyError = string.Empty;
        if (!_withPlantTestIdle(() =>
        {
            if (!HasAccess || AlarmFaultInjectionDraftService.Validate(draft, _context(), HasAccess).Length > 0)
                return false;
            var pointName = compressor.GetInjectionPoints().FirstOrDefault(p => p.Id == draft.PointId)?.DisplayName ?? draft.PointId;
            _observedBitIds = [.. compressor.GetInjectionPoints().Where(p => p.IsBoolean).Select(p => p.Id)];
            try
            {
                // The history run is opened before the compressor is touched, so a disk or
                // permission error aborts the start with the point left untouched.
                History.Begin(draft, pointName, _observedBitIds,
                    compressor.GetInjectionPoints().FirstOrDefault(p => p.Id == draft.Acceptance?.DetectionPointId)?.DisplayName ?? "");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                historyError = Text("Injection_HistoryUnavailable", "Cannot create injection history") + ": " + ex.Message;
                return false;
            }
            // The pre-start snapshot is taken before TryBeginInjection, so the BeforeStart sample
            // shows the state without the override.
            var modelBefore = compressor.ReadInjectionActualValue(draft.PointId);
            var alarmBefore = compressor.HasAlarm;
            var faultBefore = compressor.HasActiveFaults;
            var stateBefore = compressor.CurrentStateName;
            var bitsBefore = _observedBitIds.Where(p => compressor.ReadInjectionActualValue(p) == 1).ToArray();
            var forcedBefore = _observedBitIds.Where(compressor.IsInjectionBitForced).ToArray();
            // If the compressor refuses ownership, the history run that is already open is closed
            // with StartRejected.
            if (!compressor.TryBeginInjection(draft.Id, draft.PointId, draft.TargetValue, draft.TransitionInSeconds > 0))
            {
                History.End("StartRejected");
                return false;
            }
            _compressor = compressor;
            // From here on the run uses the definition stored in the history run's metadata, not
            // the draft object that was passed in.
            _draft = History.Current!.Metadata.Definition;
            _releasedAt = null;
            _pointName = compressor.GetInjectionPoints().First(p => p.Id == draft.PointId).DisplayName;
            _activity.IsActive = true;
            // The ramp starts from the compressor's current injection value.
            _transition = new(draft, compressor.InjectionValue, _now());
            _recordingStart = _now();
            _previousSample = null;
            // BeforeStart is recorded at offset 0 with the values read before the override,
            // followed by the Started sample.
            History.Record(new InjectionHistorySample(0, AlarmFaultInjectionPhase.Entering, Finite(modelBefore),
                draft.Kind == AlarmFaultInjectionKind.PointOverride ? Finite(compressor.InjectionModelValue) : null,
                alarmBefore, faultBefore, stateBefore, false, "BeforeStart", bitsBefore, forcedBefore));
            RecordObservation("Started");
            return true;
        }))
        {
            return historyError.Length > 0
                ? historyError
                : Text("Injection_RuntimeConflict", "Start compressor simulation and release any override on this point. Stop the Plant Test before manual injection.");
        }
        // The timer starts only after the gated callback succeeded, so a failed start leaves the
        // service idle.
        _timer.Start();
        _statusKey = "Injection_Applied";
        Changed?.Invoke(this, EventArgs.Empty);
        return string.Empty;
    }

    private bool HasAccess => _license.HasFeature("EngineeringTuning");

    private void OnTick(object? sender, EventArgs e) => Poll();
    /// <summary>
    /// Every tick validates first. During recovery it only records, and it finishes once
    /// RemainingSeconds reaches 0. Otherwise it advances the ramp with the live model value and
    /// publishes it.
    /// </summary>
    internal void Poll()
    {
        if (!ValidateActiveContext()) return;
        if (_releasedAt is not null)
        {
            RecordObservation();
            if (RemainingSeconds <= 0)
                Finish("Injection_Released");
            else
                Changed?.Invoke(this, EventArgs.Empty);
            return;
        }
        _transition!.Advance(_now(), _compressor!.InjectionModelValue);
        PublishTransition();
    }
    /// <summary>
    /// Returns false when idle. Any failed check ends the run through Finish, with ModelUnavailable
    /// or Cancelled as the status.
    /// </summary>
    private bool ValidateActiveContext()
    {
        var draft = _draft;
        if (draft is null) return false;
        // A point override in recovery also needs a readable model value for its point; a null
        // value ends the run.
        if (_compressor?.HasFiniteInjectionModel != true || (_releasedAt is not null && draft.Kind == AlarmFaultInjectionKind.PointOverride && _compressor.ReadInjectionModelValue(draft.PointId) is null))
        {
            Finish("Injection_ModelUnavailable");
            return false;
        }
        var current = _context();
        var valid = HasAccess && current.IsActive && current.ProjectId == draft.ProjectId
            && current.PlanSignature == draft.PlanSignature
            && _resolve(draft.TargetId) is { } target && ReferenceEquals(target, _compressor)
            && (_releasedAt is not null ? !_compressor.HasInjectionObservationConflict(draft.PointId)
                : _compressor is not null && _compressor.OwnsInjection(draft.Id))
            && _compressor.IsRunning
            && current.Targets.Any(t => t.Id == draft.TargetId
                && t.Points.Any(p => p.Id == draft.PointId));
        if (!valid) Finish("Injection_Cancelled");
        return valid;
    }
    /// <summary>
    /// Starts the return ramp. It does nothing when idle or already in recovery, and a failed
    /// validation cancels the run instead.
    /// </summary>
    public void Release()
    {
        _timer.Dispatcher.VerifyAccess();
        if (!ValidateActiveContext()) return;
        if (_releasedAt is not null) return;
        RecordObservation("ReleaseRequested");
        // The return ramps from the current ramp value toward the live model value.
        _transition!.RequestReturn(_now(), _compressor!.InjectionModelValue);
        PublishTransition();
    }
    private void PublishTransition()
    {
        if (_draft is null || _transition is null) return;
        // Bit injections push no values. A failed update means ownership was lost, so the run is
        // cancelled.
        if (_draft.Kind == AlarmFaultInjectionKind.PointOverride && !_compressor!.TryUpdateInjection(_draft.Id, _transition.Value))
        {
            Finish("Injection_Cancelled");
            return;
        }
        // With recovery required, the override is released but the run stays open; _releasedAt
        // switches Poll to its recovery branch.
        if (_transition.Phase == AlarmFaultInjectionPhase.Completed && _draft.Acceptance?.RequireRecovery == true)
        {
            RecordObservation("BeforeRelease:Injection_Released");
            _compressor!.ReleaseInjection(_draft.Id, true);
            _releasedAt = _now();
            RecordObservation("Released:Injection_Released");
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (_transition.Phase == AlarmFaultInjectionPhase.Completed)
        {
            Finish("Injection_Released");
            return;
        }
        RecordObservation();
        Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// NaN and infinities become null, so samples never carry non-finite numbers.
    /// </summary>
    private static double? Finite(double? value) => value is { } v && double.IsFinite(v) ? v : null;
    /// <summary>
    /// releasedModel lets Finish record the model value it read before releasing, in place of a
    /// fresh read.
    /// </summary>
    private void RecordObservation(string boundary = "", double? releasedModel = null)
    {
        if (_draft is null || _compressor is null)
            return;
        double offset = Math.Max(0, _now() - _recordingStart);
        var phase = Phase;
        double? effective = Finite(_compressor.ReadInjectionActualValue(_draft.PointId));
        double? model = _draft.Kind == AlarmFaultInjectionKind.PointOverride
            ? Finite(releasedModel ?? _compressor.ReadInjectionModelValue(_draft.PointId))
            : null;
        var current = new InjectionHistorySample(offset, phase, effective, model,
            _compressor.HasAlarm, _compressor.HasActiveFaults, _compressor.CurrentStateName,
            _compressor.OwnsInjection(_draft.Id), boundary,
            _observedBitIds.Where(p => _compressor.ReadInjectionActualValue(p) == 1).ToArray(),
            _observedBitIds.Where(_compressor.IsInjectionBitForced).ToArray());
        // Periodic samples are tagged ObservedChange when phase, alarm, fault, state or asserted
        // bits differ from the previous sample; values and forced bits are not compared.
        if (boundary.Length == 0 && _previousSample is { } previous
            && (previous.Phase != current.Phase || previous.Alarm != current.Alarm
                || previous.Fault != current.Fault || previous.State != current.State
                || !previous.AssertedBits.SequenceEqual(current.AssertedBits)))
            current = current with { Event = "ObservedChange" };
        History.Record(current);
        _previousSample = current;
    }
    private void Finish(string statusKey)
    {
        _timer.Dispatcher.VerifyAccess();
        _timer.Stop();
        var run = History.Current;
        // In recovery the release was already recorded by PublishTransition, so no second
        // BeforeRelease sample is written.
        if (_draft is not null && _releasedAt is null)
            RecordObservation("BeforeRelease:" + statusKey);
        // The model value is read before release so the final Released sample can carry it.
        var model = _compressor?.InjectionModelValue;
        _compressor?.ReleaseInjection(_draft?.Id, restore: true);
        if (_draft is not null)
        {
            // The final boundary is labelled Released when the override was still applied, and
            // ObservationEnded when the run ends a recovery observation.
            RecordObservation((_releasedAt is null ? "Released:" : "ObservationEnded:") + statusKey,
                _releasedAt is null ? model : null);
            History.End(statusKey);
            // The result report is saved on the thread pool, and the run keeps the task.
            if (run?.Folder is not null)
                run.ResultTask = Task.Run(() => InjectionResultReportService.SaveResult(run));
        }
        _compressor = null;
        _draft = null;
        _transition = null;
        _releasedAt = null;
        _activity.IsActive = false;
        _statusKey = statusKey;
        Changed?.Invoke(this, EventArgs.Empty);
    }
    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        // License events may arrive on another thread; Poll is marshalled to the dispatcher.
        if (_timer.Dispatcher.CheckAccess()) Poll();
        else _timer.Dispatcher.BeginInvoke(Poll);
    }
    public void Dispose()
    {
        if (_disposed) return;
        // Finish runs even when idle, which sets the status key to Injection_Cancelled. It also
        // verifies dispatcher access, so Dispose must be called on that thread.
        Finish("Injection_Cancelled");
        _timer.Tick -= OnTick;
        _license.LicenseChanged -= OnLicenseChanged;
        _disposed = true;
        History.Dispose();
    }
    private static string Text(string key, string fallback) => LocalizationResourceHelper.GetString(key, fallback);
}
/// <summary>
/// Time-driven ramp that moves a value from its initial reading to the target, holds it there, then
/// returns it to the model value, all driven by caller-supplied times.
/// </summary>
internal sealed class AlarmFaultInjectionTransition
{
    private readonly AlarmFaultInjectionDraft _draft;
    private readonly double _start;
    private double _holdStart;
    private readonly double _initial;
    private double _returnStart;
    private double _returnEnd;
    private double _returnDeadline;
    private double _returnFrom;
    private double _returnTarget;
    public double Value { get; private set; }
    public AlarmFaultInjectionPhase Phase { get; private set; }
    public AlarmFaultInjectionTransition(AlarmFaultInjectionDraft draft, double initial, double now)
    {
        _draft = draft;
        _initial = initial;
        _start = now;
        _holdStart = now;
        // With no entry time the value jumps straight to the target and the phase starts in
        // Holding.
        Value = draft.TransitionInSeconds > 0 ? initial : draft.TargetValue;
        Phase = draft.TransitionInSeconds > 0 ? AlarmFaultInjectionPhase.Entering : AlarmFaultInjectionPhase.Holding;
    }
    /// <summary>
    /// Seconds left in the current phase, never negative: Entering counts to the entry end, Holding
    /// to the hold end and Returning to the return end.
    /// </summary>
    public double Remaining(double now) => Math.Max(0, Phase switch
    {
        AlarmFaultInjectionPhase.Entering => _start + _draft.TransitionInSeconds - now,
        AlarmFaultInjectionPhase.Holding => _holdStart + _draft.HoldSeconds - now,
        AlarmFaultInjectionPhase.Returning => _returnEnd - now,
        _ => 0
    });
    /// <summary>
    /// Smooth is the smoothstep curve: fraction 0.25 gives 0.0625 × 2.5 = 0.15625, and 0.5 gives
    /// 0.5. Linear returns the clamped fraction.
    /// </summary>
    public static double Ease(AlarmFaultTransitionShape shape, double fraction)
    {
        double x = Math.Clamp(fraction, 0, 1);
        return shape == AlarmFaultTransitionShape.Smooth ? x * x * (3 - 2 * x) : x;
    }

    /// <summary>
    /// Ignored once returning or completed. The deadline caps later extensions: ReturnSeconds 5
    /// requested at now = 10 gives end 15 and deadline 15.2.
    /// </summary>
    public void RequestReturn(double now, double model)
    {
        if (Phase is AlarmFaultInjectionPhase.Returning or AlarmFaultInjectionPhase.Completed) return;
        _returnStart = now;
        _returnEnd = now + _draft.ReturnSeconds;
        _returnDeadline = _returnEnd + Math.Min(0.2, _draft.ReturnSeconds);
        _returnFrom = Value;
        _returnTarget = model;
        Phase = AlarmFaultInjectionPhase.Returning;
        // With a zero return time the value snaps to the model value and the ramp completes at
        // once.
        if (_draft.ReturnSeconds == 0) { Value = model; Phase = AlarmFaultInjectionPhase.Completed; }
    }
    public void Advance(double now, double model)
    {
        if (Phase == AlarmFaultInjectionPhase.Completed) return;
        if (Phase == AlarmFaultInjectionPhase.Returning)
        {
            // A zero-length span counts as full progress, which avoids division by zero.
            double progress = _returnEnd <= _returnStart ? 1 : (now - _returnStart) / (_returnEnd - _returnStart);
            Value = Blend(_returnFrom, _returnTarget, Ease(_draft.ReturnShape, progress));
            // If the model moves during the return, the ramp is re-aimed from the current value
            // toward the new model value.
            if (model != _returnTarget)
            {
                _returnFrom = Value;
                _returnTarget = model;
                _returnStart = now;
                // The return end only moves later, by at most 0.2 s past now and never more than
                // 0.2 s past the originally scheduled end; with ReturnSeconds = 5 and the model
                // changing at t = 4.9, the end becomes max(5, 5.1) = 5.1.
                _returnEnd = Math.Min(_returnDeadline, Math.Max(_returnEnd, now + Math.Min(0.2, _draft.ReturnSeconds)));
            }
            // At or past the end, the value is set exactly to the model value and the ramp
            // completes.
            if (now >= _returnEnd)
            { Value = model; Phase = AlarmFaultInjectionPhase.Completed; }
            return;
        }
        double entryEnd = _start + _draft.TransitionInSeconds;
        if (now < entryEnd)
            Value = Blend(_initial, _draft.TargetValue, Ease(_draft.EntryShape, (now - _start) / _draft.TransitionInSeconds));
        else
        {
            Value = _draft.TargetValue;
            // The hold timer starts at the first tick past the entry end, not at the exact end.
            // With no entry time, the constructor's start time is kept.
            if (Phase == AlarmFaultInjectionPhase.Entering) _holdStart = now;
            Phase = AlarmFaultInjectionPhase.Holding;
            // When the hold elapses, the return starts automatically toward the current model
            // value.
            if (now >= _holdStart + _draft.HoldSeconds) RequestReturn(now, model);
        }
    }
    private static double Blend(double from, double to, double progress) => from + (to - from) * progress;
}
