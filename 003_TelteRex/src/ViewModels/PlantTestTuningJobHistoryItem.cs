/*
 * Summarises one tuning job for a history list by combining the job handle's request and progress
 * with the job's study result, if one was loaded. Without a study, the best-result fields show
 * "—", the proposal count is 0 and the summary falls back to the progress message.
 */
using System.Linq;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed class PlantTestTuningJobHistoryItem
{
    public PlantTestTuningJobHistoryItem(PlantTestTuningJobHandle handle, PlantTestTuningStudyResult? study)
    {
        JobDirectory = handle.JobDirectory;
        JobId = handle.Request.JobId;
        Created = handle.Request.CreatedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        State = handle.Progress.State.ToString();
        // A result can be loaded only when the job reports Completed and a study object was
        // actually supplied.
        CanLoadResult = handle.Progress.State == PlantTestTuningJobState.Completed && study is not null;
        // Shows the first source evidence marked as calibration, or an empty string if none is
        // marked.
        CalibrationRun = handle.Request.SourceEvidence.FirstOrDefault(item => item.IsCalibration)?.RunId ?? string.Empty;
        EvidenceRunCount = handle.Request.SourceEvidence.Count;
        CompletedEvaluations = handle.Progress.CompletedEvaluationCount;
        ReusedEvaluations = handle.Progress.ReusedEvaluationCount;
        // The stored profile keys are resolved into their display names.
        Search = PlantTestTuningSearchProfiles.Resolve(handle.Request.SearchProfile).DisplayName;
        Objective = PlantTestTuningObjectiveProfiles.Resolve(handle.Request.ObjectiveProfile).DisplayName;
        CooldownMilliseconds = handle.Request.InterEvaluationDelayMilliseconds;
        // The best result is the lowest-ranked accepted candidate that is not the baseline. If
        // there is none, it is the lowest-ranked candidate of any kind, baseline included. With no
        // study, or no candidates, best is null.
        var best = study?.Candidates
                       .Where(candidate => !candidate.IsBaseline && candidate.IsAccepted)
                       .OrderBy(candidate => candidate.Rank)
                       .FirstOrDefault()
                   ?? study?.Candidates.OrderBy(candidate => candidate.Rank).FirstOrDefault();
        BestResult = best?.Name ?? "—";
        // The RMSE values may be missing on a candidate. Both a missing value and a missing best
        // candidate show "—".
        CalibrationRmse = best?.CalibrationRmseKw?.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
        ValidationRmse = best?.ValidationRmseKw?.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
        // Counts the parameters in the study's proposal, and counts 0 when there is no study or no
        // proposal.
        ProposalChanges = study?.Proposal?.Parameters.Count ?? 0;
        // A loaded study replaces the progress message with retained and rejected counts. For
        // example: "5 retained result(s); 2 physical rejection(s); 1 validation rejection(s)."
        Summary = study is null
            ? handle.Progress.Message
            : $"{study.Candidates.Count} retained result(s); {study.RejectedPhysicalCandidateCount} physical rejection(s); {study.RejectedValidationCandidateCount} validation rejection(s).";
    }

    public string JobDirectory { get; }
    public string JobId { get; }
    public string Created { get; }
    public string State { get; }
    public bool CanLoadResult { get; }
    public string CalibrationRun { get; }
    public int EvidenceRunCount { get; }
    public int CompletedEvaluations { get; }
    public int ReusedEvaluations { get; }
    public string Search { get; }
    public string Objective { get; }
    public int CooldownMilliseconds { get; }
    public string BestResult { get; }
    public string CalibrationRmse { get; }
    public string ValidationRmse { get; }
    public int ProposalChanges { get; }
    public string Summary { get; }
}
