/*
 * Builds the guidance text, the blocking-issue list and the tuning-recommendation review for the
 * plant test preview. RecommendAsync captures the editor input, runs the recommender with progress
 * reporting, saves a DisplayCheckpoint of the current display and then shows the baseline with the
 * candidate as its comparison. A recommendation stays usable only while recommendationGeneration
 * equals generation and the editors still match the input it expects. Accepting tuning writes
 * candidate values into the editors; dismissing restores the checkpoint. Computed properties raise
 * no notifications of their own, so each state change must be followed by RefreshGuidance or
 * RefreshRecommendation.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Services;
using PidLab.Core;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PidLab.Core.Preview;
using System.Collections.Immutable;
using KernelColor = System.Windows.Media.Color;

namespace TelteRex.ViewModels;

public partial class PlantTestPreviewViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Inserts a space wherever a lowercase letter is followed by an uppercase one, so
    /// MinimumOnSeconds becomes "Minimum On Seconds" and FluidDensityKgPerM3 becomes "Fluid Density
    /// Kg Per M3".
    /// </summary>
    private static string Caption(PreviewParameter p) => System.Text.RegularExpressions.Regex.Replace(p.ToString(), "([a-z])([A-Z])", "$1 $2");
    /// <summary>
    /// The order of the Contains tests matters: KelvinPerMinute is tested before Kelvin, and
    /// PercentPerSecond before Percent. For example, MaximumPullDownKelvinPerMinute gives "K/min",
    /// while TemperatureMarginKelvin gives "K". Density and heat capacity are matched exactly, and
    /// any other name falls through to "count", as InitialCompressors does.
    /// </summary>
    private static string Unit(PreviewParameter p) => p.ToString().Contains("Celsius") ? "°C" : p.ToString().Contains("KelvinPerMinute") ? "K/min" : p.ToString().Contains("Kelvin") ? "K" : p.ToString().Contains("PercentPerSecond") ? "%/s" : p.ToString().Contains("Percent") ? "%" : p.ToString().Contains("Seconds") ? "s" : p.ToString().Contains("Litres") ? "L" : p.ToString().Contains("Kw") ? "kW" : p.ToString().Contains("KgPerSecond") ? "kg/s" : p == PreviewParameter.FluidDensityKgPerM3 ? "kg/m³" : p == PreviewParameter.FluidHeatCapacityKjPerKgK ? "kJ/(kg·K)" : "count";
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the first group takes names containing Startup, or
    /// names containing both PerSecond and Percent. Staging takes names containing Stage plus three
    /// listed members, and Limits takes five listed members. Everything else is "Plant model".
    /// </summary>
    private static string Group(PreviewParameter p) => p.ToString().Contains("Startup") || p.ToString().Contains("PerSecond") && p.ToString().Contains("Percent") ? "Start and ramp" : p.ToString().Contains("Stage") || p is PreviewParameter.InitialCompressors or PreviewParameter.MinimumOnSeconds or PreviewParameter.MinimumOffSeconds ? "Staging" : p is PreviewParameter.PowerLimitKw or PreviewParameter.MinimumEvaporatorFlowPercent or PreviewParameter.MinimumTemperatureCelsius or PreviewParameter.TemperatureMarginKelvin or PreviewParameter.MaximumPullDownKelvinPerMinute ? "Limits" : "Plant model";
 /// <summary>
 /// True only when a captured input exists and at least one compressor has a non-empty Limits set.
 /// A null capture gives false through the == true comparison.
 /// </summary>
 public bool HasUnmodeledProtections {
   get {
     PreviewInput input = captured;
     return input?.Compressors.Any(c => !c.Limits.IsEmpty) == true;
   }
 }

 /// <summary>
 /// Yields one line per limit, prefixed with its compressor number, for example "C2 · &lt;Id&gt;: 5
 /// (&lt;Unit&gt;)". It is empty when nothing has been captured.
 /// </summary>
 public IEnumerable<string> ProjectionProtectionDetails {
   get {
     PreviewInput input = captured;
     return input?.Compressors.SelectMany(c => c.Limits.Select(l => $"C{c.Number} · {l.Id}: {l.Value:G} ({l.Unit})")) ?? [];
   }
 }

 /// <summary>
 /// Never reported while busy. Otherwise either an unavailable state or any editor error blocks
 /// guidance.
 /// </summary>
 public bool IsGuidanceBlocked => !IsBusy && (State == "Unavailable" || editorErrorCount > 0);
 /// <summary>
 /// Requires at least one diagnostic above Information severity. Unavailable with only
 /// informational diagnostics shows no list.
 /// </summary>
 public bool ShowBlockingIssues => State == "Unavailable" && !IsBusy && Diagnostics.Any(IsBlocking);
 private static bool IsBlocking(PreviewDiagnostic diagnostic) => diagnostic.Severity != PreviewDiagnosticSeverity.Information;
 /// <summary>
 /// Three known codes map to fixed, localized remedies. Any other blocking diagnostic falls back to
 /// "Field: Message".
 /// </summary>
 public IEnumerable<string> BlockingIssues => Diagnostics.Where(IsBlocking).Select(d => d.Code switch {
   "BuildingEnvironment" => T("Preview_BuildingUnsupported", "Building / campus mode is enabled. Preview currently supports a single chiller."),
   "VariableFlow" => T("Preview_VariableFlowUnsupported", "Variable evaporator flow is enabled. Preview currently requires fixed flow."),
   "StageThresholdOrder" => T("Preview_StageThresholdOrder", "Under Inputs → Staging, set Remaining demand for stage-down (%) below Stage-up threshold (%)."),
   _ => d.Field + ": " + d.Message });
 /// <summary>
 /// Precedence runs busy, blocked, pending unapplied edits (suppressed when the source changed),
 /// response needs review, current result, and finally the generic next-step title.
 /// </summary>
 public string GuidanceTitle => IsBusy ? T("Preview_GuidanceBusy", "Calculating the estimate…") : IsGuidanceBlocked ? T("Preview_GuidanceBlocked", "Preview needs attention") : HasPendingPreviewChanges && !SourceChanged ? T("Preview_PendingApply", "Changes not applied — Apply & Test") : ResponseNeedsReview ? T("Preview_ResponseReview", "Calculation complete — response needs review") : State == "Current" && HasResult ? T("Preview_GuidanceReady", "Estimate ready — review the response") : T("Preview_GuidancePrepare", "Next step");
 /// <summary>
 /// The early returns are ordered so that access, a missing draft, a running calculation and a
 /// changed source each hide every later hint. Pending-change help appears only when inputs are
 /// valid and the state is not Unavailable.
 /// </summary>
 public string GuidanceText {
  get {
   if (!HasAccess) return AccessMessage;
   if (!HasDraft) return T("Preview_OpenProject", "Open a System project and prepare its Plant Test Plan.");
   if (IsBusy) return T("Preview_GuidanceBusyText", "Wait for the calculation to finish. You can cancel and keep your draft.");
   if (SourceChanged) return T("Preview_SourceChanged", "The System project or Plan changed. Reload to prepare a new preview; the previous draft and results are retained until then.");
   if (HasPendingPreviewChanges && State != "Unavailable" && editorErrorCount == 0) return T("Preview_ApplyHelp", "Edit the inputs, then press Apply & Test to run a fresh offline simulation. Play 20 s only replays the displayed result. Use Review transfer separately to move the prepared phases into Plant Test.");
   // With a current result there are three cases. Without a recommendation, the text depends on
   // whether the response settled. With an unapplied recommendation, it depends on whether an
   // improvement exists without a capacity limit. Once tuning or phases were applied, the
   // apply-status text is shown.
   if (editorErrorCount == 0 && State == "Current" && HasResult)
      return !HasRecommendation ? (!ResponseNeedsReview ? T("Preview_GuidanceReadyText", "Inspect the trends or choose Play 20 s. Adjust inputs and compare again, or choose Recommend tuning. When satisfied, use Review transfer to move the phases into Plant Test.") : T("Preview_ResponseNext", "The calculated response has not settled at the target. Review initial water temperature, inventory and compressor staging, then use Recommend tuning with Include staging. Compare Legacy / Enhanced uses the same settings; it does not tune them. A completed calculation is not a passed Plant Test."))
       : !RecommendationTuningApplied && !RecommendationPhasesApplied ? (Recommendation!.Improved && !Recommendation.CapacityLimited ? T("Preview_GuidanceReviewText", "The editors still show your current settings. Review the proposed changes, then choose Apply recommended settings to update PID and startup settings in Preview. Compressor order stays as selected.") : T("Preview_RecNoChanges", "No applicable tuning improvement was found. Current settings are retained. Review the findings and any phase proposals, or close the review to continue editing."))
       : RecommendationApplyStatus;
    // Editor errors take priority over an Unavailable state. A campus-mode diagnostic gets its own
    // remedy text.
    string text = editorErrorCount > 0
        ? T("Preview_GuidanceInvalidText", "Correct the highlighted numeric fields, then calculate again.")
        : State == "Unavailable"
          ? Diagnostics.Any(d => d.Code == "BuildingEnvironment")
            ? T("Preview_GuidanceBuildingText", "For a separate single-chiller study, clear ‘Test this chiller in a larger building / campus’ on Plan, then return here and choose Reload from Plan. Preview cannot estimate the enabled campus model.")
            : T("Preview_GuidanceBlockedText", "Resolve the issues shown here, then choose Calculate Preview or Compare Legacy / Enhanced. No new estimate was produced.")
          : T("Preview_GuidancePrepareText", "Review Inputs, Native PID and the phase schedule, then choose Calculate Preview or Compare Legacy / Enhanced. Play 20 s becomes available after a successful calculation.");
    // Reaching this point means no current result matches the inputs, so any displayed result is
    // flagged as an older estimate.
    return text + (HasResult ? " " + T("Preview_GuidanceRetainedText", "The previous estimate is retained; it is not a new result for the current inputs.") : "");
  }
 }
 /// <summary>
 /// Response assessment is refreshed before notifications are raised, so GuidanceTitle and
 /// GuidanceText read fresh ResponseNeedsReview values.
 /// </summary>
 private void RefreshGuidance() { RefreshResponseAssessment(); foreach (string n in new[] { nameof(IsGuidanceBlocked), nameof(ShowBlockingIssues), nameof(BlockingIssues), nameof(GuidanceTitle), nameof(GuidanceText), nameof(HasUnmodeledProtections), nameof(ProjectionProtectionDetails) }) OnPropertyChanged(n); }

    public bool HasRecommendation => Recommendation is not null;
    public bool CanDismissRecommendation => !IsBusy;
    /// <summary>
    /// The generation check makes a recommendation unusable once generation moves past the value
    /// stamped when it was produced or accepted.
    /// </summary>
    public bool CanUseRecommendation => HasRecommendation && HasAccess && !IsBusy && !SourceChanged && editorErrorCount == 0 && recommendationGeneration == generation;
    public bool RecommendationTuningApplied => recommendationTuningApplied;
    public bool RecommendationPhasesApplied => recommendationPhasesApplied;
    /// <summary>
    /// The null-forgiving access depends on CanUseRecommendation, which already requires
    /// HasRecommendation; &amp;&amp; stops before dereferencing. A capacity-limited result can
    /// never be accepted as tuning.
    /// </summary>
    public bool CanAcceptTuning => CanUseRecommendation && !recommendationTuningApplied && Recommendation!.Improved && !Recommendation.CapacityLimited;
    /// <summary>
    /// Requires at least one phase proposal.
    /// </summary>
    public bool CanAcceptPhases => CanUseRecommendation && !recommendationPhasesApplied && Recommendation!.PhaseProposals.Length > 0;
    public string RecommendationTuningAction => recommendationTuningApplied ? T("Preview_RecSettingsApplied", "Settings applied ✓") : T("Preview_RecAcceptTuning", "Apply recommended settings");
    public string RecommendationPhaseAction => recommendationPhasesApplied ? T("Preview_RecPhasesApplied", "Phase extensions applied ✓") : T("Preview_RecAcceptPhases", "Accept extensions and compare again");
    public string RecommendationApplyStatus => T("Preview_RecKeepOpen", "Apply settings and phase extensions separately, in either order. This review stays open. Close review keeps accepted changes and discards unapplied proposals.");
    public IEnumerable<PreviewTuningChange> RecommendationChanges => Recommendation?.Changes ?? [];
    /// <summary>
    /// After acceptance, the list shows appliedPhaseProposals instead of the recommendation's own
    /// proposals.
    /// </summary>
    public IEnumerable<PreviewPhaseProposal> RecommendedPhases => recommendationPhasesApplied ? appliedPhaseProposals : Recommendation?.PhaseProposals ?? [];
    public IEnumerable<PreviewRecommendationFinding> RecommendationFindings => Recommendation?.Findings ?? [];
    /// <summary>
    /// Formats the profile name, the baseline and candidate InitialCompressors values with no
    /// decimals, and the change count, e.g. "…running 2 → 3; 4 proposed setting changes…".
    /// </summary>
    public string RecommendationChangeSummary => Recommendation is null ? "" : string.Format(CultureInfo.CurrentCulture,
      T("Preview_RecChangeSummary", "{0}: initially running {1:0} → {2:0}; {3} proposed setting changes. Compressor start/stop order is retained."),
      KiltechProfiles.Name(Recommendation.Candidate.EffectiveNativePid), Recommendation.BaselineInput.Parameters[PreviewParameter.InitialCompressors].Value, Recommendation.CandidateInput.Parameters[PreviewParameter.InitialCompressors].Value, Recommendation.Changes.Length);
    /// <summary>
    /// CapacityLimited is checked before Improved, so a capacity-limited result never reads as
    /// improved.
    /// </summary>
    public string RecommendationSummary => Recommendation is null ? "" : $"{T("Preview_RecStudy","Bounded model study")} · {Recommendation.Trials} trials · {Recommendation.BaselineInput.DurationSeconds:0.#} s on both runs · " + (Recommendation.CapacityLimited ? T("Preview_RecCapacity","Capacity/protection constraint — no tuning remedy") : Recommendation.Improved ? T("Preview_RecImproved","Lower-scoring candidate available") : T("Preview_RecUnchanged","Baseline retained"));
    /// <summary>
    /// Temperature errors go through Delta so they show as differences in the user's unit.
    /// Percentages, start counts and seconds are not converted. The ±0.3 K band is converted too.
    /// </summary>
    public string RecommendationMetrics => Recommendation is null ? "" :
      $"{T("Preview_RecBaselineCandidate","Baseline → candidate")}: " +
      $"MAE {Delta(Recommendation.BaselineMetrics.MeanErrorKelvin):0.###} → {Delta(Recommendation.CandidateMetrics.MeanErrorKelvin):0.###} {DifferenceUnit}; " +
      $"peak {Delta(Recommendation.BaselineMetrics.PeakErrorKelvin):0.###} → {Delta(Recommendation.CandidateMetrics.PeakErrorKelvin):0.###} {DifferenceUnit}; " +
      $"undershoot {Delta(Recommendation.BaselineMetrics.UndershootKelvin):0.###} → {Delta(Recommendation.CandidateMetrics.UndershootKelvin):0.###} {DifferenceUnit}; " +
      $"within ±{Delta(0.3):0.##} {DifferenceUnit}: {Recommendation.BaselineMetrics.InBandPercent:0.#}% → {Recommendation.CandidateMetrics.InBandPercent:0.#}%; " +
      $"starts {Recommendation.BaselineMetrics.Starts} → {Recommendation.CandidateMetrics.Starts}; saturated {Recommendation.BaselineMetrics.SaturatedSeconds:0.#} → {Recommendation.CandidateMetrics.SaturatedSeconds:0.#} s.";
    /// <summary>
    /// Shows the baseline PID points, then the candidate points on a new line.
    /// </summary>
    public string RecommendationPoints => Recommendation is null ? "" : Points(Recommendation.Baseline.EffectiveNativePid) + "\n→ " + Points(Recommendation.Candidate.EffectiveNativePid);
    /// <summary>
    /// The proposed duration adds each proposal's extension to the baseline duration. For example,
    /// a 600 s baseline with proposals 60→90 and 120→150 gives 600 → 660 s.
    /// </summary>
    public string PhaseProposalSummary => recommendationPhasesApplied ? T("Preview_RecPhasesApplied", "Phase extensions applied ✓") : Recommendation is { PhaseProposals.Length: > 0 } r ? $"{T("Preview_RecDuration","Proposed test duration")}: {r.BaselineInput.DurationSeconds:0.#} → {r.BaselineInput.DurationSeconds + r.PhaseProposals.Sum(p => p.AfterSeconds - p.BeforeSeconds):0.#} s. {T("Preview_RecPhaseNote","Step/Ramp shape, endpoints and phase-local actions are retained. Longer ramps change their slope; later phases and actions move in time. Review before accepting.")}" : T("Preview_RecNoPhases", "No phase extension proposed.");
    /// <summary>
    /// Subtracting Temperature(0) removes the conversion offset, so a kelvin difference converts as
    /// a span. For a Celsius-to-Fahrenheit conversion, 1 K gives 33.8 − 32 = 1.8.
    /// </summary>
    private double Delta(double kelvin) => Temperature(kelvin) - Temperature(0);
    /// <summary>
    /// Any unit other than °F shows differences in kelvin.
    /// </summary>
    private string DifferenceUnit => TemperatureUnit == "°F" ? "°F" : "K";
    /// <summary>
    /// The effective band is converted as a difference. The scan time is read through ?., so it is
    /// blank when no recommendation exists.
    /// </summary>
    private string Points(KiltechSettings p) => $"{KiltechProfiles.Name(p)}: PBand {p.PBand:G}; I divisor {p.IntegralGain:G}; D divisor {p.DerivativeGain:G}; " +
      $"P/I/D {p.ProportionalEnabled}/{p.IntegralEnabled}/{p.DerivativeEnabled}; {T("Preview_RecBand","P band for 100 percentage points")}: {Delta(PreviewRecommender.EffectiveBandKelvin(p)):0.####} {DifferenceUnit} " +
      $"(input ×{p.InputMultiplier:G}; scan {Recommendation?.BaselineInput.Parameters[PreviewParameter.ScanSeconds].Value:G} s).";
    /// <summary>
    /// Updates series labels, transfer state and guidance first, then notifies every
    /// recommendation-bound property. Call this after any change to Recommendation or to either
    /// applied flag.
    /// </summary>
    private void RefreshRecommendation() { RefreshSeriesLabels(); RefreshTransfer(); RefreshGuidance(); foreach (string n in new[] { nameof(HasRecommendation), nameof(CanDismissRecommendation), nameof(CanUseRecommendation), nameof(CanAcceptTuning), nameof(CanAcceptPhases), nameof(RecommendationChanges), nameof(RecommendedPhases), nameof(RecommendationFindings), nameof(RecommendationSummary), nameof(RecommendationMetrics), nameof(RecommendationPoints), nameof(PhaseProposalSummary), nameof(RecommendationChangeSummary), nameof(RecommendationTuningApplied), nameof(RecommendationPhasesApplied), nameof(RecommendationTuningAction), nameof(RecommendationPhaseAction), nameof(RecommendationApplyStatus) }) OnPropertyChanged(n); }
    [RelayCommand]
    private Task Recommend() => RecommendAsync();

    public async Task RecommendAsync()
    {
        // Refreshes the source-change check before CanCalculate is evaluated, so a stale draft is
        // refused.
        CheckSourceState(true);
        if (!CanCalculate) { Message = HasAccess ? T("Preview_ReloadFirst", "Reload the current System/Plan draft before calculating.") : AccessMessage; return; }
        // Must run before IsBusy is set, because DismissRecommendation returns early while busy.
        // Running it first restores any earlier review's display, so the checkpoint below records
        // the pre-review view and not an earlier baseline/candidate pair.
        DismissRecommendation();
        // Captured before State becomes "Calculating" so the checkpoint can restore the real prior
        // state.
        string originalState = State;
        CancelWork();
        // Snapshot of generation; every continuation below compares against it and ignores work
        // that a newer generation has superseded.
        int version = generation;
        // Stored in cancellation so CancelWork can cancel this run. The finally block disposes it
        // on every path.
        var cts = cancellation = new CancellationTokenSource();
        IsBusy = true;
        State = "Calculating";
        CalculationProgress = 0;
        Message = "";
        Diagnostics.Clear();
        var checkpoint = new DisplayCheckpoint(Result, Comparison, ResultInput, PlaybackPosition, CursorSeconds, Zoom, PanSeconds, originalState, ComparisonCaption, appliedEditorValues);
        try {
            PreviewInput input = CaptureInput()!;
            // A validation failure returns early; the finally block still clears IsBusy and
            // refreshes.
            if (!ValidateCapturedInput(input)) return;
            // Progress is reported as completed/maximum trials, e.g. 12 of 48 gives 25. Reports
            // are ignored once the run is stale or no longer busy.
            var progress = new Progress<PreviewRecommendationProgress>(p => { if (version == generation && IsBusy) CalculationProgress = 100.0 * p.CompletedTrials / p.MaximumTrials; });
            var recommendation = await service.RecommendAsync(input, cts.Token, progress, new PreviewRecommendationOptions(48, IncludeStaging));
            CheckSourceState(true);
            // The result is discarded without being stored if the view was disposed, the run
            // cancelled or superseded, the source changed, or access was lost.
            if (disposed || cts.IsCancellationRequested || version != generation || SourceChanged || !HasAccess) return;
            // The checkpoint is kept only when a recommendation is actually shown, and the
            // recommendation is stamped with the current generation before it is displayed.
            recommendationDisplay = checkpoint;
            Recommendation = recommendation;
            recommendationGeneration = generation;
            DisplayRecommendation(recommendation);
            State = "Current";
            CalculationProgress = 100;
        }
        catch (OperationCanceledException) { if (version == generation) { State = "Cancelled"; } }
        catch (Exception e) { if (version == generation) { State = "Unavailable"; Message = e.Message; } }
        finally { if (version == generation) { IsBusy = false; cancellation = null; } cts.Dispose(); RefreshRecommendation(); }
    }

    /// <summary>
    /// Before tuning is accepted, shows the baseline with the candidate as comparison. After
    /// acceptance, shows the candidate alone with no caption. Zoom, pan and cursor are reset.
    /// </summary>
    private void DisplayRecommendation(PreviewRecommendation r)
    {
        ResultInput = recommendationTuningApplied ? r.CandidateInput : r.BaselineInput; Result = recommendationTuningApplied ? r.Candidate : r.Baseline; Comparison = recommendationTuningApplied ? null : r.Candidate;
        ComparisonCaption = recommendationTuningApplied ? "" : T("Preview_RecBaselineCandidate", "Baseline → candidate");
        Zoom = 1; PanSeconds = 0; CursorSeconds = 0; SetPosition(1);
        MarkPreviewApplied(); NotifyPresentation();
    }
    /// <summary>
    /// Captures the editors and compares their fingerprint with the input the review expects: the
    /// candidate after tuning was accepted, otherwise the baseline. Any capture failure counts as a
    /// mismatch.
    /// </summary>
    private bool RecommendationMatches()
    {
        CheckSourceState(true);
        if (!CanUseRecommendation) return false;
        try { PreviewInput input = CaptureInput()!; return input.Identity.InputFingerprint == RecommendationDraftInput!.Identity.InputFingerprint; } catch { return false; }
    }

    private PreviewInput? RecommendationDraftInput => recommendationTuningApplied ? Recommendation?.CandidateInput : Recommendation?.BaselineInput;

    /// <summary>
    /// After a cancelled run, re-stamps the recommendation with the current generation, but only if
    /// the editors still match its expected input. Any exception leaves it stale.
    /// </summary>
    private void RestoreReviewAfterCancellation()
    {
        try { if (Recommendation is not null && !SourceChanged && editorErrorCount == 0 && CaptureInput()!.Identity.InputFingerprint == RecommendationDraftInput!.Identity.InputFingerprint) recommendationGeneration = generation; }
        catch { }
        RefreshRecommendation();
    }

    [RelayCommand]
    private void DismissRecommendation()
    {
        if (IsBusy) return;
        if (recommendationDisplay is { } c) { Result = c.Result; Comparison = c.Comparison; ResultInput = c.Input; ComparisonCaption = c.Caption; appliedEditorValues = c.AppliedValues; SetPosition(c.Position); CursorSeconds = c.Cursor; Zoom = c.Zoom; PanSeconds = c.Pan; if (recommendationGeneration == generation) State = c.State; }
        recommendationDisplay = null; Recommendation = null; NotifyPresentation();
    }

    [RelayCommand]
    private void AcceptRecommendedTuning()
    {
        // Refuses unless acceptance is allowed and the editors still match the baseline, so the
        // candidate is never applied over different inputs.
        if (!CanAcceptTuning || !RecommendationMatches()) return;
        PreviewRecommendation recommendation = Recommendation!;
        // loading stays true while editors are written and is reset in finally even if a lookup
        // throws.
        loading = true;
        try
        {
            KiltechSettings p = recommendation.CandidateInput.Preparation.NativePid;
            // Each editor key is used as a KiltechSettings property name through reflection,
            // skipping the two proportional keys. A key with no matching property throws on the
            // null-forgiving GetProperty result.
            foreach (PreviewNumberEditor e in NativePoints.Where(e => e.Key is not "ProportionalGain" and not "ProportionalBand"))
                e.SetValue(Convert.ToDouble(typeof(KiltechSettings).GetProperty(e.Key)!.GetValue(p), CultureInfo.InvariantCulture));
            ProportionalEnabled = p.ProportionalEnabled; IntegralEnabled = p.IntegralEnabled; DerivativeEnabled = p.DerivativeEnabled;
            // Single throws unless exactly one input editor matches each tunable timing key.
            // Read-only editors keep their values.
            foreach (PreviewParameter key in PreviewRecommender.TunableTiming)
            {
                PreviewNumberEditor editor = Inputs.Single(x => x.Key == key.ToString());
                if (!editor.IsReadOnly) editor.SetValue(recommendation.CandidateInput.Parameters[key].Value!.Value);
            }
        }
        finally { loading = false; }
        // ResultInput is recaptured from the edited editors so the displayed result is tied to the
        // new draft. The candidate is shown alone.
        CancelWork(); HasEdits = true; ResultInput = CaptureInput(); Result = recommendation.Candidate; Comparison = null; ComparisonCaption = "";
        recommendationTuningApplied = true;
        // Re-stamping keeps the review usable after its own changes were applied.
        recommendationGeneration = generation;
        // Dropping the checkpoint means a later dismiss keeps the accepted display instead of
        // reverting it.
        recommendationDisplay = null;
        State = "Current"; SetPosition(1); MarkPreviewApplied(); NotifyPresentation(); RefreshRecommendation();
        Message = T("Preview_RecTuningApplied", "Candidate tuning accepted into the Preview draft. Controller settings and Plant Test Plan are unchanged.");
    }

    [RelayCommand]
    private Task AcceptPhaseProposal() => CalculateAndReviewInPreviewAsync();

    /// <summary>
    /// Returns null for a missing or incomplete result, or one with no enabled samples. Checks are
    /// cached by reference, separately for the main result and the comparison, so an unchanged
    /// result is not re-scanned.
    /// </summary>
    private ResponseCheck? AssessResponse(PreviewResult? value, bool comparison)
    {
        if (value?.Completed != true) return null;
        if (comparison ? ReferenceEquals(value, assessedComparison) : ReferenceEquals(value, assessedResult)) return comparison ? comparisonResponse : resultResponse;
        PreviewSample[] enabled = value.Samples.Where(s => s.EnableRequest).ToArray();
        if (enabled.Length == 0) return null;
        PreviewSample last = enabled[^1];
        // The window covers the 30 s ending at the last enabled sample and includes disabled
        // samples, which then fail the EnableRequest test below.
        PreviewSample[] window = value.Samples.Where(s => s.Seconds >= last.Seconds - 30 && s.Seconds <= last.Seconds).ToArray();
        double handSeconds = 0, runSeconds = 0;
        // Each enabled sample credits the interval up to the next sample to its controller state.
        // The final sample adds nothing. For example, Run samples at 0, 1 and 3 s give 3 s.
        for (int i = 0; i < value.Samples.Length - 1; i++)
        {
            PreviewSample sample = value.Samples[i];
            if (!sample.EnableRequest) continue;
            double step = value.Samples[i + 1].Seconds - sample.Seconds;
            if (sample.ControllerState == "Hand") handSeconds += step;
            if (sample.ControllerState == "Run") runSeconds += step;
        }
        // Settled requires more than one sample spanning at least 30 s, with a small
        // floating-point tolerance, and every sample enabled and in band. For example, samples at
        // 70…100 s qualify.
        bool settledAtEnd = window.Length > 1 && window[^1].Seconds - window[0].Seconds >= 29.99999999 && window.All(s => s.EnableRequest && IsWithinBand(s));
        // Records the last enabled leaving temperature, whether any enabled sample was ever in
        // band, the settled flag, the in-band percentage, and the hand and run seconds.
        var check = new ResponseCheck(last.LeavingCelsius.Value, enabled.Any(IsWithinBand), settledAtEnd, PreviewRecommender.Measure(value).InBandPercent, handSeconds, runSeconds);
        if (comparison) { assessedComparison = value; comparisonResponse = check; }
        else { assessedResult = value; resultResponse = check; }
        return check;
    }

    public bool ShowResponseAssessment => State == "Current" && HasResult && !IsBusy && !SourceChanged;

    /// <summary>
    /// Hidden while a recommendation is open. Otherwise it is true when the result or the
    /// comparison has an assessment that did not settle; null assessments are ignored.
    /// </summary>
    public bool ResponseNeedsReview => ShowResponseAssessment && !HasRecommendation &&
        new[] { AssessResponse(Result, false), AssessResponse(Comparison, true) }.Any(r => r is not null && !r.SettledAtEnd);
 }
