/*
 * Reacts to generated property-change callbacks by raising notifications for dependent computed
 * properties and rerunning the matching refresh routines. Changes to tuning inputs all go through
 * Edited.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using PidLab.Core.Preview;

namespace TelteRex.ViewModels;

public partial class PlantTestPreviewViewModel : ObservableObject, IDisposable
{
    partial void OnShowPidContributionsChanged(bool value) => RefreshContributions();

    partial void OnStateChanged(string value)
    {
        OnPropertyChanged(nameof(StateText));
        RefreshTransfer();
        RefreshGuidance();
    }

    partial void OnMessageChanged(string value) => RefreshGuidance();

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCalculate));
        RefreshRecommendation();
        OnPropertyChanged(nameof(ApplyStateText));
    }

    partial void OnSourceChangedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCalculate));
        RefreshRecommendation();
        RefreshApplyState();
    }

    partial void OnZoomChanged(double value)
    {
        // A zoom that is NaN, infinite or outside 1 to 20 resets to 1; that assignment re-runs
        // this handler with 1, which passes the check. Pan is then clamped to the current
        // MaximumPan.
        if (!double.IsFinite(value) || value < 1d || value > 20d)
        {
            Zoom = 1d;
        }

        PanSeconds = Math.Clamp(PanSeconds, 0d, MaximumPan);
        OnPropertyChanged(nameof(MaximumPan));
    }

    partial void OnCursorSecondsChanged(double value)
    {
        OnPropertyChanged(nameof(CursorText));
        OnPropertyChanged(nameof(CursorCompressors));
        OnPropertyChanged(nameof(CursorTimers));
        RefreshContributionCursor();
    }

    partial void OnProfileChanged(string value)
    {
        // While loading is set, the profile is taken as it stands: dependent settings are not
        // rewritten and Edited is not called.
        if (loading)
        {
            return;
        }

        // "Enhanced" turns anti-windup and output tracking on and sets the DerivativeFilterSeconds
        // entry to "1". Any other profile turns both off and sets it to "0". If the entry is
        // absent, only the flags change. Each flag assignment also triggers its own Edited call.
        AntiWindupEnabled = TrackSelectedOutput = value == "Enhanced";
        var derivativeFilter = NativePoints.FirstOrDefault(f => f.Key == "DerivativeFilterSeconds");
        if (derivativeFilter is not null)
        {
            derivativeFilter.Text = value == "Enhanced" ? "1" : "0";
        }

        Edited();
    }

    /// <summary>
    /// Each tuning input below reports a change only through Edited.
    /// </summary>
    partial void OnAssumptionReasonChanged(string value) => Edited();

    partial void OnProportionalEnabledChanged(bool value) => Edited();

    partial void OnIntegralEnabledChanged(bool value) => Edited();

    partial void OnDerivativeEnabledChanged(bool value) => Edited();

    partial void OnForwardActingChanged(bool value) => Edited();

    partial void OnAntiWindupEnabledChanged(bool value) => Edited();

    partial void OnTrackSelectedOutputChanged(bool value) => Edited();

    partial void OnRecommendationChanged(PreviewRecommendation? value)
    {
        // Clearing the recommendation resets the applied flags and proposals, so a later
        // recommendation starts out unapplied.
        if (value is null)
        {
            recommendationTuningApplied = recommendationPhasesApplied = false;
            appliedPhaseProposals = ImmutableArray<PreviewPhaseProposal>.Empty;
        }

        RefreshRecommendation();
    }

    partial void OnComparisonCaptionChanged(string value) => RefreshSeriesLabels();

    partial void OnTransferReviewChanged(string value) => RefreshTransfer();
}
