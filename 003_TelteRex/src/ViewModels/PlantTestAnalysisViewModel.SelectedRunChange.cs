/*
 * Reacts to a change of the selected evidence run by rebuilding every piece of view state tied to
 * it. It refreshes the details, replay status and tuning candidate state, then points the vessel
 * and controller evidence folders at the new run. It describes attached controller evidence from
 * that run's cached summary metrics, reloads the vessel trend and re-announces the dependent
 * availability flags before refreshing the workflow.
 */
using System.Linq;
using System.Windows.Media;
using TelteRex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;

namespace TelteRex.ViewModels;

public partial class PlantTestAnalysisViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    partial void OnSelectedRunChanged(PlantTestAnalysisRunItem? value)
    {
        RefreshSelectedDetails();
        // Verification is remembered per evidence folder for this session only, so a run reads as
        // verified only if its folder is in that set.
        ReplayStatus = value is not null &&
                       _verifiedReplayDirectories.Contains(value.EvidenceDirectory)
            ? "Replay was verified for this evidence folder in the current application session."
            : "Replay has not been checked for the selected run.";
        OnSelectedTuningCandidateChanged(SelectedTuningCandidate);
        // A null selection clears both folders to empty rather than leaving the previous run's
        // path.
        _vesselEvidenceDirectory = value?.EvidenceDirectory ?? string.Empty;
        _controllerEvidenceDirectory = value?.EvidenceDirectory ?? string.Empty;
        if (value is not null && _summaries.TryGetValue(value.EvidenceDirectory, out var evidenceSummary))
        {
            // Metrics are matched by fixed ids. A missing row-count metric means no controller log
            // is attached. A missing error metric is shown as 0, so 1234 rows reads "1,234 row(s),
            // 0 error change(s)".
            var importedRow = evidenceSummary.Metrics.FirstOrDefault(item =>
                item.Id == "external-controller-log-rows");
            var errorRow = evidenceSummary.Metrics.FirstOrDefault(item =>
                item.Id == "external-controller-error-events");
            ExternalControllerStatus = importedRow is null
                ? "Attach the external controller Modbus CSV for timestamp correlation with this run."
                : $"Attached controller evidence: {importedRow.Value:N0} row(s), {errorRow?.Value ?? 0:N0} error change(s). Review Modbus correlation, Findings, and Run metrics.";
        }
        else
        {
            ExternalControllerStatus = "Select an evidence run, then attach its external controller Modbus CSV for timestamp correlation.";
        }

        RefreshVesselTrendAsync(null);
        // These computed flags depend on the selection and get no automatic notification, so each
        // is raised here before the workflow refresh.
        OnPropertyChanged(nameof(HasSelectedRun));
        OnPropertyChanged(nameof(CanRemoveSelected));
        OnPropertyChanged(nameof(CanImportExternalControllerLog));
        OnPropertyChanged(nameof(CanGenerateExternalControllerReport));
        OnPropertyChanged(nameof(CanEditRunSet));
        OnPropertyChanged(nameof(CanTuneSelected));
        OnPropertyChanged(nameof(CanExportProposal));
        OnPropertyChanged(nameof(CanPreviewProposalDraft));
        OnPropertyChanged(nameof(CanOpenProposalDraft));
        OnPropertyChanged(nameof(CanGenerateLoadTimeline));
        OnPropertyChanged(nameof(CanOpenLoadTimelineDraft));
        OnPropertyChanged(nameof(CanStartTuningJob));
        RefreshWorkflow();
    }
}
