/*
 * Drives a timing graph for an alarm or fault injection that shows either the editable draft,
 * supplied through constructor callbacks, or a recorded run taken from an attached history store.
 * Marker drags go through BeginEdit, MoveMarker and EndEdit, which forward clamped times to the
 * edit callback and can restore a snapshot. Pan, Zoom, Fit and Follow change WindowStart and
 * WindowSpan and then call Read. Read cancels any earlier read and loads that window's samples on
 * a background task. IsActual, SelectedRun and FollowLatest choose what is shown, and
 * _lastReadTime limits how often a growing run is read again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class InjectionGraphViewModel : ObservableObject
{
    private readonly Func<AlarmFaultInjectionDraft> _draft;
    private readonly Func<bool> _canEdit;
    /// <summary>
    /// Receives the selected marker and a time already clamped by MoveMarker; _restore receives the
    /// snapshot taken when a drag began.
    /// </summary>
    private readonly Action<InjectionGraphMarker, double> _edit;
    private readonly Action<AlarmFaultInjectionDraft> _restore;
    private readonly Func<string> _pointName;
    private AlarmFaultInjectionHistoryStore? _history;
    private CancellationTokenSource? _readCancellation;
    /// <summary>
    /// Snapshot of the draft taken by BeginEdit, so EndEdit(true) can undo a whole drag.
    /// </summary>
    private AlarmFaultInjectionDraft? _dragStart;
    /// <summary>
    /// Returned by Runs before Attach, so a binding never gets null.
    /// </summary>
    private readonly ObservableCollection<InjectionHistoryRun> _empty = [];
    public IReadOnlyList<InjectionHistorySample> Samples { get; private set; } = [];
    /// <summary>
    /// Task of the latest read, so callers can await it.
    /// </summary>
    public Task PendingRead { get; private set; } = Task.CompletedTask;

    public InjectionGraphViewModel(Func<AlarmFaultInjectionDraft> draft,
        Func<bool> canEdit,
        Action<InjectionGraphMarker, double> edit,
        Action<AlarmFaultInjectionDraft> restore,
        Func<string>? pointName = null)
    {
        _draft = draft;
        _canEdit = canEdit;
        _edit = edit;
        _restore = restore;
        _pointName = pointName ?? (() => "");
    }

    public ObservableCollection<InjectionHistoryRun> Runs => _history?.Runs ?? _empty;

    /// <summary>
    /// Every marker is offered while Definition.Kind is the enum default; any other kind limits the
    /// list to Start, HoldEnd and Deadline.
    /// </summary>
    public IReadOnlyList<InjectionMarkerOption> Markers => Enum.GetValues<InjectionGraphMarker>()
        .Where(x => Definition.Kind == default(AlarmFaultInjectionKind) || x is InjectionGraphMarker.Start or InjectionGraphMarker.HoldEnd or InjectionGraphMarker.Deadline)
        .Select(x => new InjectionMarkerOption(x)).ToArray();

    /// <summary>
    /// In the actual view the run's recorded definition is shown, so edits to the draft only affect
    /// the defined view.
    /// </summary>
    public AlarmFaultInjectionDraft Definition => IsActual && SelectedRun != null ? SelectedRun.Metadata.Definition : _draft();
    public bool CanEditMarkers => !IsActual && _canEdit() && ValidTiming;
    /// <summary>
    /// Each of the five durations must be finite and within 0 to 86400 seconds; NaN fails IsFinite,
    /// and CanEditMarkers and Extent depend on this check.
    /// </summary>
    public bool ValidTiming => new[] {
        Definition.StartSeconds,
        Definition.TransitionInSeconds,
        Definition.HoldSeconds,
        Definition.ReturnSeconds,
        Definition.ResponseDeadlineSeconds
    }.All(x => double.IsFinite(x) && x >= 0d && x <= 86400d)
        && Definition.EndSeconds <= 86400d;
    public string ViewTitle => T(IsActual ? "Injection_ActualGraph" : "Injection_DefinedGraph",
        IsActual ? "Actual execution · recorded definition" : "Defined draft · editable timing");
    public string SelectionText => $"{new InjectionMarkerOption(SelectedMarker).DisplayName}: {MarkerTime(SelectedMarker):0.##} s";
    public string ExpectationText => $"{Definition.TargetName} · {(IsActual ? SelectedRun?.Metadata.PointName : _pointName())} · {Definition.TargetValue:0.##} {Definition.Unit}\n{Definition.ExpectedResponse}";
    public string HistorySummary => SelectedRun is null
        ? T("Injection_NoHistory", "No recorded execution selected.")
        : $"{SelectedRun.Metadata.Duration:0.##} s · {SelectedRun.Metadata.SampleCount:N0} " +
          $"{T("Injection_Observations", "observations")} · " +
          $"{(SelectedRun.Metadata.EndReason.Length == 0 ? T("Injection_Recording", "Recording") : T("Injection_Ended", "Ended") + " · " + T(SelectedRun.Metadata.EndReason, T("Injection_HistoryEnded", "Recording ended or was interrupted.")))}" +
          (SelectedRun.RecordingError.Length > 0 ? " · " + SelectedRun.RecordingError : "") +
          (_history?.Error.Length > 0 ? " · " + _history.Error : "");
    public string CursorText
    {
        get
        {
            // Reversing first makes a tie resolve to the later sample, because MinBy keeps the
            // first minimum it finds; empty Samples gives null.
            var closest = Samples.Reverse().MinBy(x => Math.Abs(x.Seconds - CursorSeconds));
            if (IsActual && closest is not null)
                return $"{closest.Seconds:0.##} s · {T("Injection_Effective", "Effective")}: {closest.Effective:0.##} {Definition.Unit} · " +
                    $"{T("Injection_Model", "Model")}: {closest.Model:0.##} · {T("Injection_AlarmLimit", "Alarm")}: {(closest.Alarm ? "●" : "—")} · " +
                    $"{T("Injection_FaultLimit", "Fault")}: {(closest.Fault ? "●" : "—")} · {T("Injection_Phase_" + closest.Phase, closest.Phase.ToString())} · {closest.State}" +
                    (closest.Event.Length > 0 ? " · " + T("Injection_Event_" + closest.Event.Split(':')[0], T("Injection_ObservedEvents", "Observed event")) : "");
            return $"{T("Injection_Cursor", "Cursor")}: {CursorSeconds:0.##} s · {SelectionText}";
        }
    }

    public void Attach(AlarmFaultInjectionHistoryStore history)
    {
        _history = history; history.Changed += (_, _) => { OnPropertyChanged(nameof(Runs)); OnPropertyChanged(nameof(HistorySummary));
            if (IsActual && FollowLatest && history.Current is not null && !ReferenceEquals(SelectedRun, history.Current))
                Follow();
            // Reads again only once the run has grown by at least one second since the last read,
            // or has ended. For example, last read at 10 and duration 10.6 skips, while 11 reads;
            // the initial -1 lets the first change through.
            if (IsActual && SelectedRun is { } run && (run.Metadata.Duration - _lastReadTime >= 1d || run.Metadata.EndReason.Length > 0))
            {
                if (FollowLatest)
                {
                    // Keeps the newest WindowSpan seconds in view: duration 150 and span 60 give
                    // start 90.
                    WindowStart = Math.Max(0d, run.Metadata.Duration - WindowSpan);
                    CursorSeconds = run.Metadata.Duration;
                    Read();
                }
                else if (run.Metadata.Duration <= WindowStart + WindowSpan)
                    Read();
            }
        };
        OnPropertyChanged(nameof(Runs));
    }
    private double _lastReadTime = -1d;
    private string _externalObservationKey = "";

    internal void ObserveExternalRun(InjectionHistoryRun run)
    {
        if (_history is null)
            return;
        // An unknown run goes to the front, and it becomes selected only while the view is
        // following.
        if (!_history.Runs.Contains(run))
        {
            _history.Runs.Insert(0, run);
            OnPropertyChanged(nameof(Runs));
            if (IsActual && FollowLatest)
                SelectedRun = run;
        }
        if (!IsActual || !ReferenceEquals(SelectedRun, run))
            return;
        // Repeating the same id, sample count and end reason is ignored, as is less than one
        // second of growth on an unfinished run.
        var key = $"{run.Metadata.Id}:{run.Metadata.SampleCount}:{run.Metadata.EndReason}";
        if (key == _externalObservationKey ||
            (run.Metadata.Duration - _lastReadTime < 1d && run.Metadata.EndReason.Length == 0))
            return;
        _externalObservationKey = key;
        if (FollowLatest)
        {
            WindowStart = Math.Max(0d, run.Metadata.Duration - WindowSpan);
            CursorSeconds = run.Metadata.Duration;
        }
        OnPropertyChanged(nameof(HistorySummary));
        Read();
    }

    /// <summary>One notification for every bound value, so a live runtime change redraws once.</summary>
    internal void RefreshLive() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Raises change for every value derived from Definition, which differs between the draft and
    /// the recorded run.
    /// </summary>
    public void RefreshDefinition()
    {
        OnPropertyChanged(nameof(Definition)); OnPropertyChanged(nameof(Markers));
        OnPropertyChanged(nameof(CanEditMarkers)); OnPropertyChanged(nameof(SelectionText));
        OnPropertyChanged(nameof(CursorText));
        OnPropertyChanged(nameof(ViewTitle)); OnPropertyChanged(nameof(ExpectationText));
    }

    /// <summary>
    /// With start 5, transition 2, hold 10 and deadline 3: TargetReached 7, HoldEnd 17, and
    /// Deadline (the default arm) 10.
    /// </summary>
    public double MarkerTime(InjectionGraphMarker marker)
    {
        AlarmFaultInjectionDraft d = Definition;
        return marker switch
        {
            InjectionGraphMarker.Start => d.StartSeconds,
            InjectionGraphMarker.TargetReached => d.StartSeconds + d.TransitionInSeconds,
            InjectionGraphMarker.HoldEnd => d.StartSeconds + d.TransitionInSeconds + d.HoldSeconds,
            InjectionGraphMarker.End => d.EndSeconds,
            _ => d.StartSeconds + d.TransitionInSeconds + d.ResponseDeadlineSeconds
        };
    }

    /// <summary>
    /// The marker is selected even when editing is off, but a snapshot is taken only when editing
    /// is allowed.
    /// </summary>
    public void BeginEdit(InjectionGraphMarker marker)
    {
        SelectedMarker = marker;
        if (CanEditMarkers)
            _dragStart = _draft();
    }
    public void MoveMarker(double seconds)
    {
        // Deadline may move up to 172800 seconds and other markers up to 86400; non-finite input
        // is ignored.
        if (CanEditMarkers && double.IsFinite(seconds))
            _edit(SelectedMarker, Math.Clamp(seconds, 0d, SelectedMarker == InjectionGraphMarker.Deadline ? 172800 : 86400));
    }
    public void EndEdit(bool cancel)
    {
        // Restores only if editing is still permitted when the drag ends.
        if (cancel && _dragStart is not null && _canEdit())
            _restore(_dragStart);
        _dragStart = null;
    }
    public void Nudge(double seconds)
    {
        // A single committed step: EndEdit(false) discards the snapshot.
        BeginEdit(SelectedMarker);
        MoveMarker(MarkerTime(SelectedMarker) + seconds);
        EndEdit(false);
    }

    public void Pan(double seconds)
    {
        FollowLatest = false;
        // Keeps the window inside 0 to Extent. With Extent 100, span 60 and start 30, a pan of +48
        // clamps to 40.
        WindowStart = Math.Clamp(WindowStart + seconds, 0d, Math.Max(0d, Extent - WindowSpan));
        Read();
    }

    public void Zoom(double factor, double fraction = .5)
    {
        FollowLatest = false;
        // The point at fraction of the window stays in place. With start 0, span 60, fraction .5
        // and factor .5: focus 30, span 30, start 15.
        double focus = WindowStart + WindowSpan * fraction;
        WindowSpan = Math.Clamp(WindowSpan * factor, 1d, 172800d);
        WindowStart = Math.Clamp(focus - WindowSpan * fraction, 0d, Math.Max(0d, Extent - WindowSpan));
        Read();
    }
    /// <summary>
    /// The largest of run duration, end time and deadline, with 60 when timing is invalid and never
    /// less than 1.
    /// </summary>
    private double Extent => Math.Max(1d, IsActual && SelectedRun is not null
        ? Math.Max(SelectedRun.Metadata.Duration, Math.Max(Definition.EndSeconds, MarkerTime(InjectionGraphMarker.Deadline)))
        : ValidTiming ? Math.Max(Definition.EndSeconds, MarkerTime(InjectionGraphMarker.Deadline)) : 60d);

    public void Read() => PendingRead = ReadAsync();

    private async Task ReadAsync()
    {
        _readCancellation?.Cancel();
        // Signals the previous read to stop; its own finally block does not clear a newer source.
        _readCancellation = null;
        var run = IsActual ? SelectedRun : null;
        if (run is null)
        {
            Samples = [];
            ReadError = string.Empty;
            OnPropertyChanged(nameof(Samples));
            RefreshDefinition();
            return;
        }
        using var cancellation = new CancellationTokenSource();
        _readCancellation = cancellation;
        double start = WindowStart, end = start + WindowSpan;
        // Recorded before reading, so the one-second throttle counts from this read.
        _lastReadTime = run.Metadata.Duration;
        try
        {
            var samples = await Task.Run(() => run.ReadWindow(start, end, 1200, cancellation.Token));
            // Results are dropped if cancelled or if the view or selection changed while reading.
            if (cancellation.IsCancellationRequested || !IsActual || !ReferenceEquals(run, SelectedRun))
                return;
            Samples = samples;
            ReadError = string.Empty;
            OnPropertyChanged(nameof(Samples)); RefreshDefinition(); OnPropertyChanged(nameof(HistorySummary));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            if (!cancellation.IsCancellationRequested)
            { ReadError = ex.Message; Samples = []; OnPropertyChanged(nameof(Samples)); }
        }
        finally
        {
            // Cleared only if no newer read has replaced this source.
            if (ReferenceEquals(_readCancellation, cancellation))
                _readCancellation = null;
        }
    }

    /// <summary>
    /// Localized text for key, or fallback.
    /// </summary>
    private static string T(string key, string fallback) => LocalizationResourceHelper.GetString(key, fallback);

    [ObservableProperty] private bool _isActual;
    [ObservableProperty] private bool _followLatest;
    [ObservableProperty] private InjectionHistoryRun? _selectedRun;
    [ObservableProperty] private InjectionGraphMarker _selectedMarker;
    [ObservableProperty] private double _windowStart;
    [ObservableProperty] private double _windowSpan = 60;
    [ObservableProperty] private double _cursorSeconds;
    [ObservableProperty] private string _readError = string.Empty;

    partial void OnIsActualChanged(bool value) => RefreshDefinition();
    partial void OnSelectedRunChanged(InjectionHistoryRun? value)
    {
        // Selecting a run switches to the actual view and fits the whole run; clearing the
        // selection leaves the view as it is.
        if (value != null)
        {
            IsActual = true;
            Fit();
        }
    }
    partial void OnSelectedMarkerChanged(InjectionGraphMarker value) { OnPropertyChanged(nameof(SelectionText)); OnPropertyChanged(nameof(CursorText)); }
    partial void OnCursorSecondsChanged(double value) => OnPropertyChanged(nameof(CursorText));

    [RelayCommand] private void Defined() { IsActual = false; FollowLatest = false; Fit(); }
    [RelayCommand] public void Actual()
    {
        IsActual = true;
        // Prefers the store's current run, otherwise the first run that has samples; the current
        // run is followed, and any other is fitted.
        SelectedRun = _history?.Current ?? Runs.FirstOrDefault(x => x.Metadata.SampleCount > 0);
        if (ReferenceEquals(_history?.Current, SelectedRun) && SelectedRun != null)
            Follow();
        else
            Fit();
    }
    /// <summary>
    /// Adds an 8% margin, so Extent 100 gives span 108, clamped to between 1 and 172800.
    /// </summary>
    [RelayCommand] private void Fit() { FollowLatest = false; WindowStart = 0; WindowSpan = Math.Clamp(Extent * 1.08, 1d, 172800d); Read(); }
    /// <summary>
    /// Setting SelectedRun can trigger Fit and a read, which the final Read then cancels with the
    /// 60-second window ending at the run's duration.
    /// </summary>
    [RelayCommand] private void Follow() { IsActual = true; SelectedRun = _history?.Current ?? SelectedRun ?? Runs.FirstOrDefault(); FollowLatest = true; WindowSpan = 60; WindowStart = Math.Max(0, (SelectedRun?.Metadata.Duration ?? 0) - 60); Read(); }
    [RelayCommand] private void ZoomIn() => Zoom(.5);
    [RelayCommand] private void ZoomOut() => Zoom(2);
    /// <summary>
    /// Moves by 80% of the span, so each step keeps a fifth of the previous view.
    /// </summary>
    [RelayCommand] private void Earlier() => Pan(-WindowSpan * .8);
    [RelayCommand] private void Later() => Pan(WindowSpan * .8);
}
