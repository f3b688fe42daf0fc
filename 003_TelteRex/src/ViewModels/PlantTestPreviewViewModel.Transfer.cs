/*
 * Builds the preview's response text, checks whether a transfer is allowed, and moves the
 * previewed schedule, capacity actions and tuning into the Plant Test plan. Before a transfer,
 * ReviewTransfer diffs the edited phases and actions against the plan and records the input
 * fingerprint it reviewed. TransferToPlan only proceeds when the current input still matches that
 * fingerprint. CurrentTransferInput is the shared gate for both commands. RestorePreparation does
 * the reverse and loads stored actions, tuning and thermal inputs from the plan back into the
 * editors.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Services;
using PidLab.Core;
using PidLab.Core.Preview;
using System.Globalization;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public partial class PlantTestPreviewViewModel
{
    /// <summary>
    /// Yields one line for each of Result and Comparison that AssessResponse can assess, so it
    /// yields zero, one or two lines. The band half-width shown is the fixed 0.3 passed through
    /// Delta.
    /// </summary>
    public IEnumerable<string> ResponseSummaries
    {
        get
        {
            foreach (var (result, isComparison) in new[] { (Result, false), (Comparison, true) })
            {
                var assessment = AssessResponse(result, isComparison);
                if (assessment is null) continue;
                var label = isComparison ? ComparisonSeriesLabel : PrimarySeriesLabel;
                // The checks run in order: settled at the end beats merely reached. A run that
                // entered the band but left it again gets "not settled" rather than "never
                // reached".
                var band = assessment.SettledAtEnd ? T("Preview_ResponseSettled", "within band for the final 30 s")
                    : assessment.ReachedBand ? T("Preview_ResponseUnsettled", "not settled at the end")
                    : T("Preview_ResponseNever", "target band never reached");
                yield return string.Format(CultureInfo.CurrentCulture,
                    T("Preview_ResponseLine", "{0}: last enabled temperature {1:0.##} {2} · {3}. In band ±{4:0.##} {5}: {6:0.#}% · AUTO {7:0.#} s / HAND {8:0.#} s."),
                    label, Temperature(assessment.FinalCelsius), TemperatureUnit, band, Delta(.3), DifferenceUnit,
                    assessment.InBandPercent, assessment.AutoSeconds, assessment.HandSeconds);
            }
        }
    }

    public string ResponseStartingConditions
    {
        get
        {
            var input = ResultInput;
            // With no calculated input, the empty string is what the caller receives.
            if (input is null) return "";
            var inventory = PreviewDisplayUnits.For("WaterVolumeLitres", "L", unitSystem);
            // Placeholder {8} is the volume unit label (Item1) and Item2 is the factor applied to
            // litres. A missing volume passes null, which string.Format renders as empty text.
            // Missing initial or target temperatures throw through the null-forgiving Value
            // access.
            return string.Format(CultureInfo.CurrentCulture,
                T("Preview_ResponseStart", "Starting study: water {0:0.##} {1}, target {2:0.##} {1}, inventory {3:0.##} {8}; initially {4:0} of {5} compressors; stage-up delay {6:0.#} s and settling {7:0.#} s."),
                Temperature(input.Parameters[PreviewParameter.InitialWaterCelsius].Value!.Value), TemperatureUnit,
                Temperature(input.Parameters[PreviewParameter.TargetCelsius].Value!.Value),
                input.Parameters[PreviewParameter.WaterVolumeLitres].Value is { } volume ? volume * inventory.Item2 : (double?)null,
                input.Parameters[PreviewParameter.InitialCompressors].Value, input.Compressors.Length,
                input.Parameters[PreviewParameter.StageUpSeconds].Value, input.Parameters[PreviewParameter.SettlingSeconds].Value, inventory.Item1);
        }
    }

    /// <summary>
    /// These four properties are computed getters with no backing observable fields, so the view
    /// only re-reads them when change notifications are raised here.
    /// </summary>
    private void RefreshResponseAssessment()
    {
        foreach (var name in new[] { nameof(ShowResponseAssessment), nameof(ResponseNeedsReview), nameof(ResponseSummaries), nameof(ResponseStartingConditions) })
            OnPropertyChanged(name);
    }

    public Func<bool>? TargetEditable { get; set; }
    public Action<PreviewInput, PreviewResult, IReadOnlyList<PlantTestPhaseDefinition>, string, string>? TransferRequested { get; set; }
    public bool HasTransferReview => TransferReview.Length > 0;
    /// <summary>
    /// A null TargetEditable counts as not editable because of the "== true" comparison. Result
    /// must be completed, which later lets CurrentTransferInput dereference Result without a null
    /// check.
    /// </summary>
    public bool CanReviewTransfer => HasAccess && TargetEditable?.Invoke() == true && TransferRequested is not null
        && State == "Current" && !IsBusy && !SourceChanged && !HasRecommendation && editorErrorCount == 0
        && Result?.Completed == true;
    /// <summary>
    /// Transfer also needs review text, so a cleared review disables it even when every other
    /// condition holds.
    /// </summary>
    public bool CanTransfer => CanReviewTransfer && HasTransferReview;

    /// <summary>
    /// CanReviewTransfer depends on external state such as the TargetEditable callback, so callers
    /// must invoke this whenever that state may have changed.
    /// </summary>
    public void RefreshTransfer()
    {
        OnPropertyChanged(nameof(CanReviewTransfer));
        OnPropertyChanged(nameof(CanTransfer));
        OnPropertyChanged(nameof(HasTransferReview));
    }

    private bool CurrentTransferInput(out PreviewInput? input)
    {
        input = null;
        // The source state is refreshed first so SourceChanged is current before CanReviewTransfer
        // reads it.
        CheckSourceState(true);
        if (!CanReviewTransfer)
        {
            Message = "Calculate the current Preview and finish the tuning review before transferring to an editable, stopped Plan.";
            return false;
        }
        input = CaptureInput();
        // Both the stored result input and the result itself must carry the fingerprint of a
        // freshly captured input. If ResultInput is null, the comparison is null versus a value
        // and fails.
        if (ResultInput?.Identity.InputFingerprint != input.Identity.InputFingerprint
            || Result!.InputFingerprint != input.Identity.InputFingerprint)
        {
            Message = "Preview changed after calculation. Recalculate before transferring.";
            return false;
        }
        return true;
    }

    [RelayCommand] private void ReviewTransfer()
    {
        try
        {
            if (!CurrentTransferInput(out var input)) return;
            // Phase editors are matched to the plan's phases by Id. A phase with the same Id but a
            // different PreviewFingerprint is listed as Before/After, and an unchanged phase adds
            // no line.
            var phases = Phases.Select(p => p.ToModel()).ToList();
            var before = plan.Phases;
            List<string> lines =
            [
                $"{before.Count} → {phases.Count} phases · {before.Sum(p => p.DurationSeconds):0.##} → {phases.Sum(p => p.DurationSeconds):0.##} s",
                $"Phase details ({TemperatureUnit}): duration; thermal load; shape; enable; ambient / condenser water; notes."
            ];
            foreach (var phase in phases)
            {
                var old = before.FirstOrDefault(p => p.Id == phase.Id);
                if (old is null)
                    lines.Add($"Add: {Describe(phase)}");
                else if (PreviewFingerprint.Compute(old) != PreviewFingerprint.Compute(phase))
                    lines.Add($"Before: {Describe(old)}\nAfter: {Describe(phase)}");
            }
            // Any plan phase whose Id is missing from the edited list is reported as removed.
            foreach (var old in before.Where(p => phases.All(n => n.Id != p.Id)))
                lines.Add($"Remove: {Describe(old)}");
            lines.Add($"Phase order: {string.Join(" → ", phases.Select(p => p.Id))}");
            lines.Add($"Capacity actions: {plan.CapacityActions.Count} → {input!.Preparation.CapacityActions.Length} (percent of scope installed capacity).");
            foreach (var action in plan.CapacityActions) lines.Add($"Before: {ActionText(action)}");
            foreach (var action in input.Preparation.CapacityActions) lines.Add($"After: {ActionText(action)}");
            var tuning = input.Preparation.NativePid;
            lines.Add($"Reference tuning: {KiltechProfiles.Name(tuning)} · PBand {tuning.PBand:G}; I divisor {tuning.IntegralGain:G}; D divisor {tuning.DerivativeGain:G}; input ×{tuning.InputMultiplier:G}; scan {input.Parameters[PreviewParameter.ScanSeconds].Value:G} s.");
            lines.Add($"Plant Overview → PID contributions · estimated → Estimate settings: copy these bands, input multiplier, scan time and P/I/D enables ({tuning.ProportionalEnabled}/{tuning.IntegralEnabled}/{tuning.DerivativeEnabled}), forward acting {tuning.ForwardActing}. Sensor calibration, setpoint offsets and initial I remain local estimate settings. No controller settings are written.");
            lines.Add("Startup / staging: " + string.Join("; ", new[] { PreviewParameter.StartupSeconds, PreviewParameter.StageUpSeconds, PreviewParameter.StageDownSeconds, PreviewParameter.SettlingSeconds }.Select(key => $"{Caption(key)} {input.Parameters[key].Value:G} s")));
            // The draft is a copy used to compute the schedule hash and diagnostics for this text;
            // the plan itself is not modified here.
            var draft = ProjectSystemDesignService.Copy(plan);
            draft.Phases = phases;
            draft.CapacityActions = input.Preparation.CapacityActions.ToList();
            draft.SchemaVersion = "10.6";
            // The capacity actions are stripped from the stored settings because they already live
            // on draft.CapacityActions. ScheduleHash runs after Phases and CapacityActions are
            // assigned so that the hash covers them.
            draft.PreviewPreparation = new PlantTestPreviewPreparation
            {
                Source = input.Identity,
                Settings = input.Preparation with { CapacityActions = [] },
                ScheduleFingerprint = PlantTestPreviewContract.ScheduleHash(draft)
            };
            // When no action is PreviewOnly, the execution-unavailable diagnostic is replaced by a
            // preflight note. This includes the case with no actions at all, since All is true on
            // an empty list.
            foreach (var diagnostic in PlantTestPreviewContract.Diagnostics(draft))
                lines.Add(diagnostic.Code == "CapacityActionExecutionUnavailable"
                    && draft.CapacityActions.All(a => a.Binding.Execution != PreviewCapacityExecution.PreviewOnly)
                    ? "Capacity bindings are declared. Plant Test preflight must verify the active controller, readback and ownership before Start." : diagnostic.Message);
            lines.Add("Transfer stores the displayed Preview tuning and assumptions as reference settings. Save through System or the existing test save command.");
            // TransferToPlan compares against this fingerprint, so editing the input after review
            // forces a new review.
            reviewedTransferFingerprint = input.Identity.InputFingerprint;
            TransferReview = string.Join("\n", lines);
        }
        catch (Exception ex) { Message = ex.Message; }

        // A missing temperature prints as a dash instead of a converted value.
        string Temp(double? value) => value is { } celsius ? $"{Temperature(celsius):0.###}" : "—";
        string Describe(PlantTestPhaseDefinition phase) => $"{phase.Name} [{phase.Id}]: {phase.DurationSeconds:G} s; {phase.LoadStartPercent:G} → {phase.LoadEndPercent:G}%; {phase.Interpolation}; enable {phase.EnableRequest}; ambient {Temp(phase.AmbientStartCelsius)} → {Temp(phase.AmbientEndCelsius)} {TemperatureUnit} / condenser {Temp(phase.CondenserEnteringStartCelsius)} → {Temp(phase.CondenserEnteringEndCelsius)} {TemperatureUnit}; {phase.Notes}";
        // A null DemandPercent is shown as "(capture at entry)" rather than a percentage.
        string ActionText(PreviewCapacityAction action) => $"{action.Id}: {action.Mode}"
            + (action.DemandPercent is { } percent ? $" {percent:G}%" : " (capture at entry)")
            + $" · {action.ScopeId}/{action.PhaseId} +{action.OffsetSeconds:G} s for {action.DurationSeconds:G} s · {action.Binding.Execution}";
    }
    /// <summary>
    /// Clearing both values makes HasTransferReview false and leaves no stale fingerprint for
    /// TransferToPlan to match.
    /// </summary>
    [RelayCommand] private void CancelTransferReview() { TransferReview = ""; reviewedTransferFingerprint = ""; }
    [RelayCommand] private void TransferToPlan()
    {
        try
        {
            if (!CurrentTransferInput(out var input) || !CanTransfer) return;
            // Example: review at fingerprint A, then edit to B. The gate still passes because it
            // checks the result, not the review, so this check discards the review and demands a
            // new one.
            if (input!.Identity.InputFingerprint != reviewedTransferFingerprint)
            {
                CancelTransferReview();
                Message = "The reviewed transfer changed. Review it again.";
                return;
            }
            // The callback does the actual plan update. If it throws, the catch shows the message
            // and the review, edits and source stay as they were.
            TransferRequested!(input, Result!, Phases.Select(p => p.ToModel()).ToList(), sourceProjectHash, sourcePlanHash);
            HasEdits = false;
            CancelTransferReview();
            // The source is invalidated after a transfer so that later actions re-check it against
            // the updated plan.
            InvalidateSource();
            Message = "Transferred to Plant Test. The selected estimate remains available here; save the Plan through the existing System or test save command.";
        }
        catch (Exception ex) { Message = ex.Message; }
    }

    private void RestorePreparation()
    {
        // Stored capacity actions are restored even when the plan has no saved settings or tuning.
        foreach (var action in plan.CapacityActions) Actions.Add(new PreviewActionEditor(action));
        var settings = plan.PreviewPreparation?.Settings;
        var tuning = settings?.NativePid; if (settings is null || tuning is null) return;
        // The legacy temperature-gate recovery mode maps back to the "Legacy" profile; every other
        // mode restores as "Enhanced".
        Profile = tuning.RecoveryMode == KiltechRecoveryMode.LegacyTemperatureGate ? "Legacy" : "Enhanced";
        AssumptionReason = settings.PidAssumptionReason;
        // Each NativePoints key must name a KiltechSettings property. Otherwise GetProperty
        // returns null and the call throws.
        foreach (var point in NativePoints)
            point.SetValue(Convert.ToDouble(typeof(KiltechSettings).GetProperty(point.Key)!.GetValue(tuning), CultureInfo.InvariantCulture));
        ProportionalEnabled = tuning.ProportionalEnabled; IntegralEnabled = tuning.IntegralEnabled; DerivativeEnabled = tuning.DerivativeEnabled;
        ForwardActing = tuning.ForwardActing; AntiWindupEnabled = tuning.AntiWindupEnabled; TrackSelectedOutput = tuning.TrackSelectedOutput;
        if (settings.ThermalModel is { } thermal)
            foreach (var entry in new[] { ("RatedEnvironment", thermal.ReferenceEnvironmentCelsius),
                ("CoolingSlope", thermal.CoolingPercentPerKelvin), ("ElectricalSlope", thermal.ElectricalPercentPerKelvin) })
                Inputs.Single(f => f.Key == entry.Item1).SetValue(entry.Item2);
    }
}
