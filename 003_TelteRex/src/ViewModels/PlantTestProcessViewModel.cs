/*
 * Builds the rows and status text for a process timeline that has three views: the editable Plan,
 * a recorded Run taken from runner snapshots, and a Manual injection. A Manual injection comes
 * either from the runtime service's history or from a coordinator's manual session. Update,
 * UpdateDraft, Attach, AttachCoordinator and the runtime and coordinator change events each end in
 * Rebuild. Rebuild recomputes the rows, checks phase timing, picks a selection and raises change
 * notifications for every derived property. A new run id or a new active manual run switches the
 * view once. Nearly every derived property branches on IsManual and IsCoordinatedManual, so those
 * two decide where data is read from.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace TelteRex.ViewModels;

public sealed partial class PlantTestProcessViewModel : ObservableObject
{
    /// <summary>
    /// Invoked on every read instead of cached, so a change in access shows up at the next Rebuild.
    /// </summary>
    private readonly Func<bool> _hasInjectionAccess;
    /// <summary>
    /// Injectable folder opener; OpenEvidence catches the I/O, access and Win32 exceptions it
    /// throws.
    /// </summary>
    private readonly Action<string> _openFolder;
    private AlarmFaultInjectionRuntimeService? _runtime;
    private PlantFaultInjectionCoordinator? _coordinator;
    private AlarmFaultInjectionViewModel? _injection;
    /// <summary>
    /// Set by Rebuild when a phase or a scheduled draft has unusable timing; it empties the rows
    /// and takes priority in Notice.
    /// </summary>
    private bool _invalidTiming;
    [ObservableProperty] private PlantTestProcessView _view = PlantTestProcessView.Plan;
    /// <summary>
    /// Replaced as a whole list on each Rebuild, never edited in place.
    /// </summary>
    private IReadOnlyList<PlantTestProcessRow> _rows = [];
    private PlantTestRunnerSnapshot _snapshot = PlantTestRunnerSnapshot.Empty;
    /// <summary>
    /// Latest phases and drafts from Update or UpdateDraft; the Plan view and Notice read them.
    /// </summary>
    private IReadOnlyList<PlantTestProcessPhase> _draftPhases = [];
    private IReadOnlyList<AlarmFaultInjectionDraft> _drafts = [];
    /// <summary>
    /// Remembers the run id already switched to, so the automatic switch to Run happens once per
    /// run.
    /// </summary>
    private string _lastRunId = "";
    /// <summary>
    /// Same guard for the automatic switch to Manual, keyed by the manual run's metadata id.
    /// </summary>
    private string _lastManualId = "";
    private bool _coordinatedManualShown;
    /// <summary>
    /// Empty means nothing selected; Rebuild replaces any id that no longer matches a row.
    /// </summary>
    [ObservableProperty] private string _selectedId = "";
    [ObservableProperty] private string _error = "";

    public IReadOnlyList<PlantTestProcessRow> Rows => _rows;

    public void AttachCoordinator(PlantFaultInjectionCoordinator coordinator)
    {
        _coordinator = coordinator;
        coordinator.Changed += (_, _) =>
        {
            // The manual view is forced only once per coordinated session, so a user who switches
            // away is not pulled back on every coordinator change.
            if (coordinator.IsManualActive && HasInjectionAccess && !_coordinatedManualShown)
            {
                _coordinatedManualShown = true;
                View = PlantTestProcessView.Manual;
            }
            else if (!coordinator.IsManualActive)
                _coordinatedManualShown = false;
            // Rebuilds on every change even when the view stays, because the coordinator's events,
            // elapsed time and status feed the Manual rows.
            Rebuild();
        };
    }

    public PlantTestProcessViewModel(Func<bool> hasInjectionAccess, Action<string>? openFolder = null)
    {
        _hasInjectionAccess = hasInjectionAccess;
        // Shell execute lets a plain folder path open in the system file browser.
        _openFolder = openFolder ?? (path => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));
    }

    public bool HasInjectionAccess => _hasInjectionAccess();
    /// <summary>
    /// A run exists once the snapshot carries a non-empty RunId.
    /// </summary>
    public bool HasRun => !string.IsNullOrEmpty(_snapshot.RunId);
    /// <summary>
    /// The coordinator's session is shown only while the runtime is not active, and only if no
    /// recorded manual run exists or that run started before the coordinator's session.
    /// </summary>
    private bool IsCoordinatedManual => _coordinator?.HasManualSession == true
        && _runtime?.IsActive != true
        && (ManualRun is null || _coordinator.StartedUtc > ManualRun.Metadata.StartedUtc);
    public bool HasManual => HasInjectionAccess && (ManualRun is not null || IsCoordinatedManual);
    /// <summary>
    /// Prefers the runtime's current run, else the first listed history run that recorded at least
    /// one sample.
    /// </summary>
    private InjectionHistoryRun? ManualRun => _runtime?.History.Current ?? _runtime?.History.Runs.FirstOrDefault(r => r.Metadata.SampleCount > 0);
    /// <summary>
    /// Requiring HasManual means a Manual view with nothing to show is treated as not manual.
    /// </summary>
    public bool IsManual => View == PlantTestProcessView.Manual && HasManual;

    /// <summary>
    /// Coordinated sessions use the coordinator clock. An active runtime uses its latest
    /// observation (0 if none). An ended manual run uses its recorded duration. The Run view uses
    /// the snapshot, and Plan is always 0.
    /// </summary>
    public double Elapsed
    {
        get
        {
            if (IsManual && IsCoordinatedManual)
                return _coordinator!.ElapsedSeconds;
            if (IsManual)
                return _runtime!.IsActive ? _runtime.LatestObservation?.Seconds ?? 0 : ManualRun!.Metadata.Duration;
            return View == PlantTestProcessView.Run ? _snapshot.ElapsedSeconds : 0;
        }
    }

    /// <summary>
    /// Spans the furthest point of any row and the elapsed time, with a floor of 1. For example, a
    /// row ending at 100 with no deadline and ActualObserved 130 gives 130. No rows gives
    /// Math.Max(1, Elapsed).
    /// </summary>
    public double Duration
        => Math.Max(1, Math.Max(Elapsed, Rows.Select(r => Math.Max(Math.Max(r.End, r.Deadline ?? 0),
            r.ActualObserved ?? r.ActualRelease ?? r.ActualStart ?? 0)).DefaultIfEmpty(1).Max()));
    /// <summary>
    /// 34 plus 42 per row, at least 105: one row gives 105, three rows give 160.
    /// </summary>
    public double TimelineHeight => Math.Max(105, 34 + Rows.Count * 42);
    public string ViewTitle => T("Process_View_" + View, View.ToString());
    public string Context => IsManual
        ? (IsCoordinatedManual ? "Manual plant injection" : ManualRun!.DisplayName)
        : View == PlantTestProcessView.Run ? _snapshot.PlanName : T("Process_DraftContext", "Current editable plan · not executing");
    /// <summary>
    /// Checked in priority order: invalid timing, manual, any non-Plan view, Plan with drafts, then
    /// plain Plan.
    /// </summary>
    public string Notice => _invalidTiming ? T("Process_InvalidTiming", "Correct invalid timing in Plan before viewing its timeline.")
        : IsManual ? T("Process_ManualNotice", "Manual clock; separate from Plant Test. Applied does not mean passed.")
        : View != PlantTestProcessView.Plan ? T("Process_RunNotice", "Recorded run definition. Elapsed phases are not acceptance verdicts.")
        : _drafts.Any() ? T("Process_DraftNotice", "Planned injections execute after successful preflight.")
        : T("Process_PlanNotice", "Planned timing; execution begins only after Start.");

    /// <summary>
    /// The phase name comes from the current sample; "Waiting" is used before any sample exists.
    /// </summary>
    public string RunClockSummary => HasRun
        ? $"{_snapshot.PlanName} · {Clock(_snapshot.ElapsedSeconds)} / {Clock(_snapshot.TotalDurationSeconds)} · {IntegrationDisplayText.Localize(_snapshot.CurrentSample?.PhaseName ?? "Waiting")}" : "";
    public string LiveSummary
    {
        get
        {
            if (IsManual && IsCoordinatedManual) return _injection?.ManualStatus ?? _coordinator!.Status;
            if (IsManual) return _runtime!.IsActive
                ? (_injection?.ManualStatus ?? "")
                : T("Process_ManualEnded", "Manual injection ended; inspect its recorded graph.");
            // In Run view, reports the first running, paused or interrupted row and its remaining
            // time, clamped at 0. A row ending at 300 with 240 elapsed shows 00:01:00.
            if (View != PlantTestProcessView.Run || !HasRun) return T("Process_SelectEvent", "Select a bar to inspect timing and details.");
            var row = Rows.FirstOrDefault(r => r.State is PlantTestProcessState.Active or PlantTestProcessState.Paused or PlantTestProcessState.Interrupted);
            // No such row, so the run state's own name is shown instead.
            if (row is null) return IntegrationDisplayText.Localize(_snapshot.State.ToString());
            var remaining = Math.Max(0, row.End - Elapsed);
            return $"{row.Name} · {StateText(row.State)} · {T("Process_Remaining", "remaining")} {Clock(remaining)}";
        }
    }

    public string NextSummary
    {
        get
        {
            // First upcoming row in row order, with its start measured from the current elapsed
            // time.
            var next = Rows.FirstOrDefault(r => r.State == PlantTestProcessState.Upcoming);
            return next is null ? "" : $"{T("Process_Next", "Next")}: {next.Name} · {T("Process_In", "in")} {Clock(Math.Max(0, next.Start - Elapsed))}";
        }
    }

    public TelteRex.Models.PlantTestProcessRow? Selected => Rows.FirstOrDefault(r => r.Id == SelectedId);

    /// <summary>
    /// The deadline line appears only for rows that carry a deadline.
    /// </summary>
    public string SelectionDetail => Selected is { } row
        ? $"{row.Name} · {StateText(row.State)}\n{Clock(row.Start)}–{Clock(row.End)}\n{row.Detail}"
            + (row.Deadline is { } deadline ? $"\n{T("Injection_Marker_Deadline", "Response deadline")}: {Clock(deadline)}" : "")
        : T("Process_SelectEvent", "Select a bar to inspect timing and details.");

    /// <summary>
    /// Samples exist only in Run view, so other views fall back to their "not observed" texts.
    /// </summary>
    private PlantTestSample? Sample => View == PlantTestProcessView.Run ? _snapshot.CurrentSample : null;
    public string ObservationSource => Sample is { } s
        ? $"{T("Process_LastSample", "Last recorded sample")}: {s.TimestampUtc.ToLocalTime():G} · {Clock(s.ElapsedSeconds)}"
        : IsManual && IsCoordinatedManual ? T("Injection_PlantObservations", "Live plant injection observations")
        : IsManual ? T("Process_ManualSource", "Manual compressor observation; plant power and transport are not sampled here.")
        : T("Process_NoObservation", "No observation in this view.");
    public string Power
    {
        get
        {
            if (IsManual && IsCoordinatedManual)
            {
                // Coordinated totals are used only when all three values are present; the text
                // shows grid plus backup, not the operating figure.
                var totals = PlantFaultInjectionBus.Shared.PowerTotals;
                if (totals?.OperatingKw is { } && totals.GridInputKw is { } grid && totals.BackupInputKw is { } backup)
                    return $"{grid + backup:0.##} kW · Grid {grid:0.##} / backup {backup:0.##} kW";
            }
        // Otherwise falls to the Run sample; the grid/backup split is appended only when both
        // values are finite.
        return Sample is { MonitoredPowerKw: var kw } s && double.IsFinite(kw)
                ? $"{kw:0.##} kW · {T("Process_Monitored", "monitored input")}" + (double.IsFinite(s.GridInputKw) && double.IsFinite(s.BackupInputKw) ? $" · Grid {s.GridInputKw:0.##} / backup {s.BackupInputKw:0.##} kW" : "") : T("Process_Unknown", "Not observed");
        }
    }
    /// <summary>
    /// Coordinated manual reads the shared bus, Run reads the snapshot, and every other view gets
    /// an empty list.
    /// </summary>
    private IReadOnlyList<EquipmentSupplyState>? Supplies => IsManual && IsCoordinatedManual
        ? PlantFaultInjectionBus.Shared.Supplies
        : View == PlantTestProcessView.Run ? _snapshot.PowerSupplies : Array.Empty<EquipmentSupplyState>();
    public string PowerSupply => Supplies is { Count: > 0 } list ? string.Join(" · ", list.Select(s => s.TargetId + ": " + (s.GridAvailable ? "Grid" : "Grid lost"))) : T("Process_SupplyUnknown", "No grid-supply observation in this view.");
    public string Backup => Supplies is { Count: > 0 } list ? string.Join(" · ", list.Select(s => $"{s.TargetId}: {s.BackupRemainingSeconds:0.0} s · {T("Injection_Communicating", "Communication power available")}: {T(s.Communicating ? "Process_On" : "Process_Off", s.Communicating ? "On" : "Off")}")) : T("Process_BackupUnknown", "No backup-autonomy observation in this view.");
    /// <summary>
    /// Per supply, a required acknowledgement outranks booting, and booting means
    /// BootRemainingSeconds is above 0. Without supplies, the sample's chiller-ready signal is
    /// shown.
    /// </summary>
    public string Restart => Supplies is { Count: > 0 } list ? string.Join(" · ", list.Select(s => s.TargetId + ": " + (s.RestartRequired ? "Acknowledgement required" : s.BootRemainingSeconds > 0 ? "Booting" : "Permitted"))) : Sample is { } s ? $"{T("Process_ReadySignal", "Chiller ready signal")}: {(s.ChillerReady ? T("Process_On", "On") : T("Process_Off", "Off"))}. {T("Process_RestartUnknown", "No restart-permission observation in this view.")}" : T("Process_RestartUnknown", "No restart-permission observation in this view.");
    public string IoCommunication => Communication(Sample, false);
    public string CompressorCommunication => Communication(Sample, true);
    public string Quality => Sample is { } s ? $"{T("Process_Alarms", "Alarms")}: {s.ActiveAlarmCount} · {T("Process_Stale", "Stale points")}: {s.StalePointCount} · {T("Process_Conflicts", "Conflicts")}: {s.ConflictCount}" : "";
    /// <summary>
    /// Empty string means the current view has no evidence folder.
    /// </summary>
    public string EvidenceDirectory => IsManual && IsCoordinatedManual
        ? _coordinator!.EvidenceDirectory
        : IsManual ? ManualRun?.Folder ?? ""
        : View == PlantTestProcessView.Run ? _snapshot.EvidenceDirectory : "";
    /// <summary>
    /// Checks the disk on each read, so a deleted folder disables opening.
    /// </summary>
    public bool CanOpenEvidence => EvidenceDirectory.Length > 0 && Directory.Exists(EvidenceDirectory);
    public string EvidenceSummary => (EvidenceDirectory.Length == 0 ? T("PlantTest_NoEvidence", "No evidence run created") : EvidenceDirectory)
        + (IsManual && !IsCoordinatedManual && ManualRun!.RecordingError.Length > 0 ? "\n" + ManualRun.RecordingError : "");
    /// <summary>
    /// Applies only to recorded, non-coordinated manual runs: a recording error or an
    /// "RecordingInterrupted" end reason marks them incomplete.
    /// </summary>
    public string EvidenceWarning => IsManual && !IsCoordinatedManual && (ManualRun!.RecordingError.Length > 0 || ManualRun.Metadata.EndReason == "RecordingInterrupted")
        ? T("Process_IncompleteRecording", "Injection recording is incomplete.") + " " + ManualRun.RecordingError : "";
    public string EvidenceHelp => T("Process_EvidenceHelp", "Open the complete disk evidence. The sample table and plotted live history are bounded views.");

    /// <summary>
    /// Refreshes immediately after subscribing, so an injection already running is picked up.
    /// </summary>
    public void Attach(AlarmFaultInjectionViewModel injection, AlarmFaultInjectionRuntimeService runtime)
    {
        _injection = injection;
        _runtime = runtime;
        runtime.Changed += (_, _) => RefreshManual();
        RefreshManual();
    }

    private void RefreshManual()
    {
        // Switches to Manual once per new active manual run. Clearing the selection lets Rebuild
        // pick the running row.
        if (_runtime?.IsActive == true && HasInjectionAccess && ManualRun is { } manual && manual.Metadata.Id != _lastManualId)
        {
            _lastManualId = manual.Metadata.Id;
            SelectedId = "";
            View = PlantTestProcessView.Manual;
        }
        Rebuild();
    }

    /// <summary>
    /// Leaves the run snapshot untouched; only the Plan data changes.
    /// </summary>
    public void UpdateDraft(IReadOnlyList<PlantTestProcessPhase> phases, IReadOnlyList<AlarmFaultInjectionDraft> drafts)
    {
        _draftPhases = phases;
        _drafts = drafts;
        Rebuild();
    }

    public void Update(PlantTestRunnerSnapshot snapshot, IReadOnlyList<PlantTestProcessPhase> phases, IReadOnlyList<AlarmFaultInjectionDraft> drafts)
    {
        _snapshot = snapshot;
        _draftPhases = phases;
        _drafts = drafts;
        // A new run id switches to Run once and drops the old selection.
        if (snapshot.RunId.Length > 0 && snapshot.RunId != _lastRunId)
        {
            _lastRunId = snapshot.RunId;
            SelectedId = "";
            View = PlantTestProcessView.Run;
        }
        // Leaves a Manual view that has nothing to show, preferring Run when a run exists.
        if (View == PlantTestProcessView.Manual && !HasManual)
            View = HasRun ? PlantTestProcessView.Run : PlantTestProcessView.Plan;
        Rebuild();
    }

    public void Rebuild()
    {
        // Setting View fires OnViewChanged, which calls Rebuild again, so returning here avoids
        // building twice.
        if (View == PlantTestProcessView.Manual && !HasManual)
        {
            View = HasRun ? PlantTestProcessView.Run : PlantTestProcessView.Plan;
            return;
        }
        var rows = new List<PlantTestProcessRow>();
        // Reset first; any bad phase or schedule error below sets it again.
        _invalidTiming = false;
        if (IsManual && IsCoordinatedManual)
            rows.AddRange(_coordinator!.Events.Select(EventRow));
        else if (IsManual)
        {
            var definition = ManualRun!.Metadata.Definition;
            // An ended run is Released only for the "Injection_Released" end reason, otherwise
            // Interrupted. While active, the runtime phase name is parsed into a process state, so
            // the two enums must share those names.
            var state = !_runtime!.IsActive
                ? (ManualRun.Metadata.EndReason == "Injection_Released"
                    ? PlantTestProcessState.Released
                    : PlantTestProcessState.Interrupted)
                : Enum.Parse<PlantTestProcessState>(_runtime.Phase.ToString());
            var end = definition.EndSeconds;
            // With recovery required, the row extends past the planned end. For example, still
            // active with EndSeconds 60 and RecoverySeconds 30 gives 90. During recovery it uses
            // elapsed plus remaining, and after the end the recorded duration.
            if (definition.Acceptance?.RequireRecovery == true)
                end = !_runtime.IsActive
                    ? ManualRun.Metadata.Duration
                    : _runtime.Phase == AlarmFaultInjectionPhase.ObservingRecovery
                        ? Elapsed + _runtime.RemainingSeconds
                        : definition.EndSeconds + definition.Acceptance.RecoverySeconds;
            // Manual rows start at 0; the deadline is the transition time plus the response
            // deadline.
            rows.Add(new PlantTestProcessRow("manual:" + ManualRun.Metadata.Id, definition.TargetName, 0, end, state,
                $"{ManualRun.Metadata.PointName} · {definition.TargetValue:0.##} {definition.Unit}\n{definition.ExpectedResponse}",
                true, definition.TransitionInSeconds + definition.ResponseDeadlineSeconds));
        }
        else
        {
            double draftStart = 0;
            // Plan reads the draft phases, and Run reads the phases recorded in the snapshot.
            foreach (var phase in View != PlantTestProcessView.Run
                     ? _draftPhases
                     : _snapshot.ProcessPhases ?? Array.Empty<PlantTestProcessPhase>())
            {
                // A non-finite, zero or negative duration, or a cumulative start that overflows,
                // marks the timing invalid. The phase is skipped without advancing the start.
                if (!double.IsFinite(phase.DurationSeconds) || phase.DurationSeconds <= 0 || !double.IsFinite(draftStart + phase.DurationSeconds))
                { _invalidTiming = true; continue; }
                var end = draftStart + phase.DurationSeconds;
                var state = PlantTestProcessState.Draft;
                if (View == PlantTestProcessView.Run)
                {
                    var terminal = _snapshot.State is PlantTestRunState.Completed or PlantTestRunState.Aborted or PlantTestRunState.Failed;
                    // Phases past elapsed time are completed; the one containing it is active,
                    // paused or, after a terminal state, interrupted; later ones are upcoming or
                    // not reached.
                    state = Elapsed >= end ? PlantTestProcessState.Elapsed
                        : Elapsed >= draftStart ? (terminal ? PlantTestProcessState.Interrupted : _snapshot.State == PlantTestRunState.Paused ? PlantTestProcessState.Paused : PlantTestProcessState.Active)
                        : terminal ? PlantTestProcessState.NotReached : PlantTestProcessState.Upcoming;
                    // A finished run with no sample at all never started, so every phase is marked
                    // not reached.
                    if (terminal && _snapshot.CurrentSample is null)
                        state = PlantTestProcessState.NotReached;
                }
                // The row index in the id keeps phases with duplicate ids distinct.
                rows.Add(new PlantTestProcessRow($"phase:{rows.Count}:{phase.Id}", IntegrationDisplayText.Localize(phase.Name), draftStart, end, state,
                    $"{T("PlantTest_Load", "Load")}: {phase.LoadStartPercent:0.##} → {phase.LoadEndPercent:0.##} %", false));
                draftStart = end;
            }
            // Injection drafts appear only in Plan, scheduled against the plan length, which is at
            // least 1 second.
            if (View == PlantTestProcessView.Plan && HasInjectionAccess)
                try
                {
                    // Expand reports bad draft timing with ArgumentException, which is caught
                    // below and empties the timeline.
                    foreach (var planned in PlantInjectionSchedule.Expand(_drafts, Math.Max(draftStart, 1)))
                    {
                        var injection = planned.Definition;
                        // Each draft bar spans its scheduled time plus the injection's window.
                        rows.Add(new PlantTestProcessRow("draft:" + planned.Id, injection.TargetName,
                            planned.ScheduledSeconds, planned.ScheduledSeconds + PlantInjectionSchedule.Window(injection),
                            PlantTestProcessState.Draft, $"{new InjectionScenarioOption(injection.Kind).DisplayName}\n{injection.ExpectedResponse}\n{T("Process_DraftNotice", "Planned events; execution begins after Start.")}", true,
                            planned.ScheduledSeconds + injection.TransitionInSeconds + injection.ResponseDeadlineSeconds));
                    }
                }
                catch (ArgumentException) { _invalidTiming = true; }
        }
        // Run-view injection events are appended after the phase bars.
        if (View == PlantTestProcessView.Run && HasInjectionAccess)
            rows.AddRange((_snapshot.InjectionEvents ?? Array.Empty<CoordinatedInjectionEventState>()).Select(EventRow));
        // Invalid timing shows no bars at all; Notice explains why.
        if (_invalidTiming) rows.Clear();
        _rows = rows;
        // Keeps a still-valid selection, else the first running or paused row, else the first row,
        // else none.
        if (!rows.Any(r => r.Id == SelectedId))
            SelectedId = rows.FirstOrDefault(r => r.State is PlantTestProcessState.Active or PlantTestProcessState.Paused)?.Id
                ?? rows.FirstOrDefault()?.Id ?? "";
        // Every listed property derives from rows, view or snapshot, so all are raised after each
        // rebuild.
        foreach (var p in new[] { nameof(Rows), nameof(HasRun), nameof(HasManual), nameof(HasInjectionAccess), nameof(IsManual), nameof(Elapsed), nameof(Duration), nameof(TimelineHeight), nameof(ViewTitle), nameof(Context), nameof(Notice),
            nameof(RunClockSummary), nameof(LiveSummary), nameof(NextSummary), nameof(SelectionDetail), nameof(ObservationSource), nameof(Power), nameof(PowerSupply), nameof(Backup), nameof(Restart),
            nameof(IoCommunication), nameof(CompressorCommunication), nameof(Quality), nameof(EvidenceDirectory), nameof(CanOpenEvidence), nameof(EvidenceSummary), nameof(EvidenceWarning), nameof(EvidenceHelp) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Maps coordinator event strings to row states. "Completed" splits by verdict into Released
    /// for not exercised, Failed, or Passed. Any unknown string becomes Interrupted. Rows carry
    /// actual times but no deadline.
    /// </summary>
    private static PlantTestProcessRow EventRow(CoordinatedInjectionEventState e)
    {
        var id = "event:" + e.Id;
        var title = e.Target + " · " + (Enum.TryParse<AlarmFaultInjectionKind>(e.Kind, out var kind) ? new InjectionScenarioOption(kind).DisplayName : e.Kind);
        var start = e.Start;
        var end = e.End;
        var state = e.State switch
        {
            "Upcoming" => PlantTestProcessState.Upcoming,
            "Active" => PlantTestProcessState.Active,
            "Recovery" => PlantTestProcessState.ObservingRecovery,
            "Completed" => e.Verdict == InjectionVerdict.NotExercised ? PlantTestProcessState.Released
                : e.Verdict != InjectionVerdict.Failed ? PlantTestProcessState.Passed : PlantTestProcessState.Failed,
            "Skipped" => PlantTestProcessState.Skipped,
            _ => PlantTestProcessState.Interrupted,
        };
        var detail = e.Verdict + " · " + e.Evidence;
        return new PlantTestProcessRow(id, title, start, end, state, detail, true, null, e.ActualStartSeconds, e.ActualReleaseSeconds, e.ActualObservedSeconds);
    }

    /// <summary>
    /// A view change clears any old open-folder error and rebuilds rows for the new view.
    /// </summary>
    partial void OnViewChanged(PlantTestProcessView value)
    {
        Error = "";
        Rebuild();
    }

    /// <summary>
    /// Selection only affects SelectionDetail, so nothing is rebuilt.
    /// </summary>
    partial void OnSelectedIdChanged(string value) => OnPropertyChanged(nameof(SelectionDetail));

    [RelayCommand] private void ShowPlan() => View = PlantTestProcessView.Plan;
    /// <summary>
    /// Ignored until a run exists, matching the guard used when leaving Manual.
    /// </summary>
    [RelayCommand] private void ShowRun() { if (HasRun) View = PlantTestProcessView.Run; }
    [RelayCommand] private void ShowManual() { if (HasManual) View = PlantTestProcessView.Manual; }
    /// <summary>
    /// Acts only in Manual view with an injection view model. Coordinated sessions open on results
    /// tab 2; recorded runs open the actual graph.
    /// </summary>
    [RelayCommand] private void OpenGraph()
    {
        if (IsManual && _injection is not null)
        {
            if (IsCoordinatedManual)
            {
                _injection.Open();
                _injection.SelectedResultsTab = 2;
            }
            else
            {
                _injection.Open();
                _injection.Graph.Actual();
            }
        }
    }
    [RelayCommand] private void OpenEvidence()
    {
        // Exceptions other than I/O, access and Win32 errors propagate to the caller.
        if ((View == PlantTestProcessView.Manual && !HasManual) || !CanOpenEvidence) return;
        try { _openFolder(EvidenceDirectory); Error = ""; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        { Error = T("Process_OpenFailed", "Could not open evidence") + ": " + ex.Message; }
    }

    /// <summary>
    /// The flag picks the compressor or the IO counters; request age shows only when it is finite
    /// and non-negative.
    /// </summary>
    private static string Communication(PlantTestSample? s, bool compressor) => s is null
        ? T("Process_Unknown", "Not observed")
        : $"{T((compressor ? s.CompressorModbusServerRunning : s.IoModbusServerRunning) ? "Process_Listening" : "Process_ServerStopped", (compressor ? s.CompressorModbusServerRunning : s.IoModbusServerRunning) ? "Server listening" : "Server stopped")} · {(compressor ? s.CompressorModbusRequestCount : s.IoModbusRequestCount):N0} {T("Process_Requests", "requests")} · {(compressor ? s.CompressorModbusRejectedRequestCount : s.IoModbusRejectedRequestCount):N0} {T("Process_Rejected", "rejected")}\n{T("Process_RequestAge", "Last request age")}: {((compressor ? s.CompressorModbusRequestAgeSeconds : s.IoModbusRequestAgeSeconds) is { } age && double.IsFinite(age) && age >= 0 ? age.ToString("0.0") + " s" : T("Process_Unknown", "Not observed"))}";
    public static string StateText(PlantTestProcessState state) => T("Process_State_" + state, state.ToString());
    /// <summary>
    /// Non-finite values give a dash, values above 1e11 seconds use G3, and negative values clamp
    /// to 0. Hours are not wrapped: 3725 gives 01:02:05 and 90000 gives 25:00:00.
    /// </summary>
    public static string Clock(double seconds)
    { if (!double.IsFinite(seconds)) return "—"; if (seconds > 1e11) return seconds.ToString("G3") + " s"; var t = TimeSpan.FromSeconds(Math.Max(0, seconds)); return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}"; }
    /// <summary>
    /// Looks up a localized string, falling back to the given English text.
    /// </summary>
    private static string T(string key, string fallback) => LocalizationResourceHelper.GetString(key, fallback);
}
