using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>
/// One row of the acceptance criteria the recorded run was reviewed
/// against. It uses the same verdict wording as the runs tree's badge
/// (<see cref="InjectionResultReportService.Verdict"/>), so the badge and
/// the Results tab cannot disagree on the same run.
/// </summary>
public sealed record InjectionResultRow(InjectionCheckResult Result)
{
    /// <summary>The localised criterion.</summary>
    public string Name => InjectionResultReportService.T("Injection_Check_" + Result.Check);

    /// <summary>The semantic verdict; presentation belongs to the view, so
    /// the colour is chosen where the token resolves and may follow a live
    /// theme change.</summary>
    public string Verdict => InjectionResultReportService.Verdict(Result.Verdict);

    /// <summary>Why it failed or was not exercised, and when it was observed.</summary>
    public string Detail =>
        InjectionResultReportService.T("Injection_Reason_" + Result.Reason)
        + (Result.ObservedSeconds is not { } seconds ? "" : $" · {seconds:0.###} s");
}

/// <summary>
/// The "Results" tab — compare the completed run against the requested
/// behaviour of the "Configuration" tab. It reviews the runs the History
/// tab already selects: <see cref="InjectionGraphViewModel"/> raises the
/// property-changed this observes, so the two tabs share one selection and
/// cannot disagree about which run they describe. Evaluation (file I/O)
/// runs off the UI thread and is generation-guarded, so a superseded review
/// can never overwrite a newer selection's result.
/// </summary>
public sealed partial class InjectionResultsViewModel : ObservableObject
{
    private readonly Func<bool> _hasAccess;
    private readonly InjectionGraphViewModel _graph;
    private readonly InjectionResultReportService _service;
    private int _generation;
    private string _reviewKey = "";

    public InjectionResultsViewModel(InjectionGraphViewModel graph, Func<bool> hasAccess)
    {
        _graph = graph;
        _hasAccess = hasAccess;
        _service = new InjectionResultReportService(hasAccess);
        graph.PropertyChanged += (_, e) =>
        {
            // Only the two selection-related properties trigger a refresh; other graph
            // notifications are ignored.
            if (e.PropertyName is nameof(InjectionGraphViewModel.SelectedRun)
                or nameof(InjectionGraphViewModel.IsActual))
                Refresh();
        };
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Rows))]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private InjectionEventResult? _result;

    [ObservableProperty] private string _status = "";

    /// <summary>The criteria sheet, recomputed from <see cref="Result"/>;
    /// empty while no review is available.</summary>
    public IReadOnlyList<InjectionResultRow> Rows =>
        Result is null ? [] : [.. Result.Checks.Select(c => new InjectionResultRow(c))];

    public string Summary => Result is null
        ? InjectionResultReportService.T("Injection_ResultRunning")
        : $"{InjectionResultReportService.Verdict(Result.Verdict)} · "
          + (Result.Applied
              ? InjectionResultReportService.T("Injection_ResultApplied")
              : InjectionResultReportService.T("Injection_Verdict_NotExercised"));

    /// <summary>
    /// Review needs access, an actual (recorded) run and a run that has
    /// ended with a reason.
    /// </summary>
    public bool CanReview => _hasAccess() && _graph.IsActual
                             && _graph.SelectedRun?.Metadata.EndReason.Length > 0;

    /// <summary>
    /// Export additionally needs the run's folder, which the review alone does not.
    /// </summary>
    public bool CanExport => CanReview && _graph.SelectedRun?.Folder != null;

    /// <summary>The requested profile + params, from the run's metadata.</summary>
    public string CriteriaSummary => CanReview && _graph.SelectedRun is { } run
        ? InjectionResultReportService.CriteriaSummary(run.Metadata) : "";

    public void Refresh()
    {
        // Every derived property is re-announced before the key check, because access or IsActual
        // may change even when the key does not.
        OnPropertyChanged(nameof(CanReview));
        OnPropertyChanged(nameof(CanExport));
        OnPropertyChanged(nameof(Rows));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(CriteriaSummary));
        var run = CanReview ? _graph.SelectedRun : null;
        var key = run is null ? ""
            : $"{run.Metadata.Id}/{run.Metadata.EndReason}/{run.Metadata.SampleCount}";
        // The key combines id, end reason and sample count, so re-raising the same selection does
        // not restart a review, while a run that ends or gains samples does. An empty key stands
        // for "nothing reviewable".
        if (key == _reviewKey) return;
        _reviewKey = key;
        _generation++;     // a pending review must not paint the new selection
        // Clearing Result shows the "running" summary and empty rows until the new review lands.
        Result = null;
        Status = "";
        if (run is not null) PendingReview = ReviewSelected();
    }

    /// <summary>One notification for every bound value, so a live runtime change redraws once.</summary>
    internal void RefreshLive() => OnPropertyChanged(string.Empty);

    /// <summary>The in-flight review, for callers and tests that must observe
    /// the off-thread load this view model dispatches rather than race it.</summary>
    public Task PendingReview { get; private set; } = Task.CompletedTask;

    [RelayCommand]
    private async Task Review() => await ReviewSelected();

    private async Task ReviewSelected()
    {
        if (!CanReview || _graph.SelectedRun is not { } run) return;
        // Each review takes its own generation. Refresh also bumps the counter, so any earlier
        // review in flight sees a mismatch and discards its result.
        int generation = ++_generation;
        try
        {
            // The file I/O of the review runs on the thread pool, and the continuation resumes on
            // the captured UI context before touching bound properties.
            var result = await Task.Run(() => _service.Review(run));
            // Three checks must all hold before painting: no newer review started, access and an
            // actual run still apply, and the selection is still this very run object. A review
            // that finishes after a selection change is dropped.
            if (generation == _generation && CanReview
                                          && ReferenceEquals(_graph.SelectedRun, run))
            {
                Result = result;
                // Either message may be empty; joining with a space and trimming leaves no stray
                // separator, e.g. "" and "x" gives "x".
                Status = string.Join(" ",
                    result.EvidenceError, run.ResultError).Trim();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException)
        {
            // Errors are shown only for the latest review; a failing superseded review leaves the
            // newer state untouched.
            if (generation == _generation)
            {
                Result = null;
                Status = ex.Message;
            }
        }
    }

    [RelayCommand]
    private async Task Export()
    {
        if (!CanExport || _graph.SelectedRun is not { } run) return;
        try
        {
            var path = await Task.Run(() => _service.Export(run));
            // Access is checked again after the background export, since it may have been
            // withdrawn in the meantime; the path is then neither shown nor opened.
            if (!_hasAccess()) return;
            Status = path;
            // UseShellExecute hands the exported file to the shell's default handler; a failure to
            // open surfaces as Win32Exception in the catch below.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException
                                       or System.ComponentModel.Win32Exception)
        {
            Status = ex.Message;
        }
    }
}
