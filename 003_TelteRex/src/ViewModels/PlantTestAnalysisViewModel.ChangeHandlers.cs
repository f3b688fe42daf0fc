/*
 * Reacts to changes of observable properties generated by CommunityToolkit.Mvvm, where each
 * partial hook runs after its property's new value is set. Selection hooks start asynchronous
 * refreshes without awaiting them. The candidate hook rebuilds the parameter delta list against
 * the baseline run's descriptors, and the load reference hook fills in the load profile fields.
 * Busy and job-setting hooks raise notifications for derived Can* properties so that bound
 * commands re-evaluate. Suppression flags let other code change the vessel or controller selection
 * without starting a refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public partial class PlantTestAnalysisViewModel : ObservableObject
{
    partial void OnSelectedTuningCandidateChanged(PlantTestTuningCandidateResult? value)
    {
        // The trend refresh is started and its task discarded, so the delta list below is rebuilt
        // straight away without waiting for it.
        _ = RefreshCandidateTrendAsync(value);
        // The list is cleared before the null check, so deselecting a candidate leaves it empty.
        CandidateParameterDeltas.Clear();
        if (value is null)
        {
            return;
        }

        // The study evidence directory takes precedence over the selected run when looking up the
        // baseline summary; if neither yields a summary, baseline stays null.
        PlantTestEvidenceRunSummary? baseline = null;
        if (!string.IsNullOrWhiteSpace(_currentStudyEvidenceDirectory))
        {
            _summaries.TryGetValue(_currentStudyEvidenceDirectory, out baseline);
        }
        else if (SelectedRun is not null)
        {
            _summaries.TryGetValue(SelectedRun.EvidenceDirectory, out baseline);
        }

        // Descriptors are keyed by parameter Id with ordinal comparison; ToDictionary throws if a
        // baseline lists the same Id twice, and with no baseline an empty dictionary gives every
        // delta a null descriptor.
        var descriptors = baseline?.Parameters.ToDictionary(item => item.Id, StringComparer.Ordinal)
            ?? new Dictionary<string, PlantTestTuningParameterDescriptor>(StringComparer.Ordinal);
        // Ordinal ordering by parameter Id keeps the rows in a stable order between selections.
        foreach (var parameter in value.ParameterValues.OrderBy(item => item.ParameterId, StringComparer.Ordinal))
        {
            // An unmatched parameter still gets a row, with a null descriptor.
            descriptors.TryGetValue(parameter.ParameterId, out var descriptor);
            CandidateParameterDeltas.Add(new PlantTestCandidateParameterDeltaItem(parameter, descriptor));
        }
    }

    partial void OnSelectedTuningJobHistoryChanged(PlantTestTuningJobHistoryItem? value)
        => OnPropertyChanged(nameof(CanLoadSelectedTuningJobHistory));

    partial void OnSelectedVesselOptionChanged(PlantTestVesselTrendOption? value)
    {
        if (!_suppressVesselSelection)
        {
            _ = RefreshVesselTrendAsync(value?.SignalId);
        }
    }

    partial void OnSelectedControllerInputChanged(PlantTestControllerInputOption? value)
    {
        if (!_suppressControllerSelection)
        {
            _ = RefreshControllerEvidenceAsync(value?.NodeId);
        }
    }

    partial void OnSelectedLoadReferenceChanged(PlantLoadReferenceEstimate? value)
    {
        if (value is not null)
        {
            LoadProfileFloorAreaSquareMeters = value.ReferenceFloorAreaSquareMeters;
            LoadProfilePeakDensityWattsPerSquareMeter = value.PeakLoadDensityWattsPerSquareMeter;
            // The peak is clamped to a tiny positive value to avoid dividing by zero; for example,
            // a 20 kW base over an 80 kW peak gives LoadProfileBasePercent 25.
            var peakKw = Math.Max(0.000000001, value.EstimatedPeakLoadKw);
            LoadProfileBasePercent = value.EstimatedBaseLoadKw / peakKw * 100d;
            LoadProfileStepPercent = value.ScreeningStepKw / peakKw * 100d;
            LoadProfileRampPercentPerMinute = value.ScreeningRampKwPerMinute / peakKw * 100d;
            LoadProfileObservationSeconds = value.SuggestedObservationWindowSeconds;
            // The preview is cleared because it was built from the profile values that were just
            // replaced.
            ClearLoadTimelinePreview();
            OnPropertyChanged(nameof(CanGenerateLoadTimeline));
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsIdle));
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

    partial void OnJobTimeBudgetHoursChanged(double value) => OnPropertyChanged(nameof(CanStartTuningJob));
    partial void OnSelectedTuningSearchProfileChanged(PlantTestTuningSearchLimits? value)
    {
        var objectiveSummary = SelectedTuningObjectiveProfile?.Summary ?? "Select an objective profile.";
        // A null objective profile is replaced by a prompt text inside the summary.
        TuningJobResourceSummary = value is null
            ? "Select a bounded search profile."
            : $"{value.Summary} · {objectiveSummary} · single-thread worker · cooldown {JobInterEvaluationDelayMilliseconds} ms";
        OnPropertyChanged(nameof(CanStartTuningJob));
    }
    partial void OnSelectedTuningObjectiveProfileChanged(PlantTestTuningObjectiveWeights? value)
    {
        // The search-profile handler is re-run with the current profile so that the resource
        // summary shows the new objective and cooldown values.
        OnSelectedTuningSearchProfileChanged(SelectedTuningSearchProfile);
        OnPropertyChanged(nameof(CanStartTuningJob));
    }
    partial void OnJobInterEvaluationDelayMillisecondsChanged(int value)
    {
        OnSelectedTuningSearchProfileChanged(SelectedTuningSearchProfile);
        OnPropertyChanged(nameof(CanStartTuningJob));
    }
    partial void OnCurrentTuningJobStateChanged(PlantTestTuningJobState? value) => NotifyJobCommands();
    partial void OnResponseLoopVolumeCubicMetersChanged(double value) => RefreshResponseEvents();
    partial void OnResponseLiquidDensityKgPerCubicMeterChanged(double value) => RefreshResponseEvents();
    partial void OnResponseAllowableTemperatureDeviationKelvinChanged(double value) => RefreshResponseEvents();
}
