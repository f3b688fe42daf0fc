/*
 * Applies accepted phase-duration proposals to the preview, recalculates the baseline and
 * candidate tunings on that one schedule, and stores the results back into the recommendation. A
 * generation counter and a cancellation token let a newer request or a source change drop results
 * that are out of date. A compressor editor row shows start and stop order as integer ranks read
 * from number editors and hands each rank change to a callback.
 */
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using PidLab.Core.Preview;
using System.Collections.Immutable;

namespace TelteRex.ViewModels;

public partial class PlantTestPreviewViewModel : ObservableObject, IDisposable
{
    private async Task CalculateAndReviewInPreviewAsync()
    {
        // Returns without any change when phases cannot be accepted or the recommendation no
        // longer matches.
        if (!CanAcceptPhases || !RecommendationMatches()) return;
        var r = Recommendation!;
        PreviewRecommender.ApplyPhaseProposals(r.BaselineInput, r.PhaseProposals);
        // Rows become models, and each one with a matching proposal takes its AfterSeconds. Phases
        // with no proposal keep their current duration.
        var reviewedPhases = Phases.Select(p => p.ToModel()).ToArray();
        foreach (var p in reviewedPhases)
        {
            var proposal = r.PhaseProposals.FirstOrDefault(s => s.PhaseId == p.Id);
            if (proposal is not null) p.DurationSeconds = proposal.AfterSeconds;
        }
        var captured = CaptureInput(reviewedPhases);
        // When the tuning was already applied, the captured input holds the candidate tuning, so
        // the baseline takes its tuning from the original baseline. Otherwise the reverse applies.
        // Either way both inputs share the reviewed phases.
        var reviewedBaseline = recommendationTuningApplied ? PreviewRecommender.WithTuningFrom(captured, r.BaselineInput) : captured;
        var reviewedCandidate = recommendationTuningApplied ? captured : PreviewRecommender.WithTuningFrom(captured, r.CandidateInput);
        CancelWork();
        // The generation captured here is compared after each await. A newer run abandons this one
        // without touching state.
        var current = generation;
        var cts = new CancellationTokenSource();
        cancellation = cts;
        var token = cts.Token;
        IsBusy = true; State = "Calculating"; CalculationProgress = 0; Message = "";
        try
        {
            var baseline=await service.CalculateAsync(reviewedBaseline,token);
            // An incomplete result throws. The catch below turns it into State "Unavailable" with
            // the diagnostics joined by "; ".
            if(!baseline.Completed)throw new InvalidOperationException(string.Join("; ",baseline.Diagnostics.Select(d=>d.Message)));
            if(token.IsCancellationRequested||current!=generation)return;
            CalculationProgress=50;
            var candidate=await service.CalculateAsync(reviewedCandidate,token);
            if(!candidate.Completed)throw new InvalidOperationException(string.Join("; ",candidate.Diagnostics.Select(d=>d.Message)));
            CheckSourceState(true);
            // Rows are changed only after both results exist and nothing has changed since the run
            // began.
            if (disposed || token.IsCancellationRequested || current != generation || SourceChanged || !HasAccess)
                return;
            // loading is held while durations are written back and is cleared in finally. Single
            // throws unless exactly one row has the id.
            loading = true;
            try
            {
                foreach (var p in reviewedPhases)
                    Phases.Single(row => row.Id == p.Id).DurationSeconds = p.DurationSeconds;
            }
            finally { loading = false; }
            HasEdits = true;
            recommendationDisplay = null;
            recommendationPhasesApplied = true;
            appliedPhaseProposals = r.PhaseProposals;
            // Emptying PhaseProposals stops the same proposals from being applied twice. The
            // earlier ones are kept in appliedPhaseProposals.
            Recommendation = r with
            {
                BaselineInput = reviewedBaseline,
                Baseline = baseline,
                BaselineMetrics = PreviewRecommender.Measure(baseline),
                CandidateInput = reviewedCandidate,
                Candidate = candidate,
                CandidateMetrics = PreviewRecommender.Measure(candidate),
                PhaseProposals = [],
                Findings = r.Findings.Add(new("ApprovedSchedule", "", $"Accepted duration {r.BaselineInput.DurationSeconds:0.#} → {reviewedBaseline.DurationSeconds:0.#} s. Both tunings were recalculated on that same schedule; previous observations describe the original schedule.")),
            };
            recommendationGeneration = generation;
            DisplayRecommendation(Recommendation);
            State = "Current";
            CalculationProgress = 100;
            OnPropertyChanged(nameof(PhaseIds));
        }
        catch (OperationCanceledException) { if (current == generation) State = "Cancelled"; }
        catch (Exception ex) { if (current == generation) { State = "Unavailable"; Message = ex.Message; } }
        finally { if (current == generation) { IsBusy = false; cancellation = null; } cts.Dispose(); RefreshRecommendation(); }
    }
}

public sealed class PreviewCompressorOrderEditor(int number, string model,PreviewNumberEditor start,PreviewNumberEditor stop,Action<PreviewCompressorOrderEditor,string,int> move,Func<string,int[]> choices):ObservableObject
{
    public int Number=>number;public string Label=>"C"+number;public string Model=>model;public bool CanEditStart=>!start.IsReadOnly;public bool CanEditStop=>!stop.IsReadOnly;
    /// <summary>
    /// A read-only field offers only its current rank, or 0 when it has none.
    /// </summary>
    public int[] StartChoices=>start.IsReadOnly?[StartRank.GetValueOrDefault()]:choices("StartOrder");public int[] StopChoices=>stop.IsReadOnly?[StopRank.GetValueOrDefault()]:choices("StopOrder");
    /// <summary>
    /// The setters store nothing. A non-null rank goes to move with the kind, and null is ignored.
    /// </summary>
    public int? StartRank{get=>Rank(start);set{if(value.HasValue)move(this,"StartOrder",value.Value);}}public int? StopRank{get=>Rank(stop);set{if(value.HasValue)move(this,"StopOrder",value.Value);}}
    internal PreviewNumberEditor Field(string kind)=>kind=="StartOrder"?start:stop;
    /// <summary>
    /// Accepts only whole numbers from 1 to int.MaxValue. For example, 3.0 gives 3, while 2.5 or 0
    /// gives null.
    /// </summary>
    internal static int? Rank(PreviewNumberEditor f) { return f.TryValue(out var d) && d==Math.Truncate(d) && d>=1 && d<=int.MaxValue ? (int)d:null;}
    /// <summary>
    /// Raises change notices for the choice and rank properties so bindings read them again after a
    /// move.
    /// </summary>
    internal void Refresh(){foreach(var name in new[]{nameof(StartChoices),nameof(StopChoices),nameof(StartRank),nameof(StopRank)})OnPropertyChanged(name);}
}
public sealed class PreviewContributionRunChoice : ObservableObject { private string label = ""; public string Label { get => label; internal set => SetProperty(ref label, value); } }
