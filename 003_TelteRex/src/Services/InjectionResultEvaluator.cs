/*
 * Replays the samples of one recorded injection run once, in order, and from that single pass
 * derives timestamps for stimulus start, target reached, return, release, detection, protection,
 * recovery and unexpected alarms. It then turns those timestamps into five check results:
 * Coverage, Stimulus, Detection, Protection, Recovery and UnexpectedAlarms, where the Coverage
 * flag gates most of the others. Finally it folds the required checks into one event verdict.
 * Malformed or out-of-order samples and I/O, access or JSON read errors stop the replay and mark
 * coverage as incomplete rather than throwing.
 */
using TelteRex.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace TelteRex.Services;

/// <summary>Derives an event verdict from a replay of the recorded injection history.</summary>
internal static class InjectionResultEvaluator
{
    /// <summary>
    /// Largest allowed spacing between consecutive sample times; a single gap above 1.0 s makes
    /// coverage incomplete.
    /// </summary>
    internal const double MaximumObservationGapSeconds = 1.0;

    internal static InjectionEventResult Evaluate(InjectionHistoryRun run, CancellationToken cancellation = default)
    {
        var meta = run.Metadata;
        var def = meta.Definition;
        var acceptance = def.Acceptance;
        var checks = new List<InjectionCheckResult>();
        InjectionHistorySample? baseline = null;
        InjectionHistorySample? previous = null;
        InjectionHistorySample? last = null;
        double? started = null;
        double? targetReached = null;
        double? returning = null;
        double? nestedReleased = null;
        double? detected = null;
        double? protectionObserved = null;
        double? recoveryObserved = null;
        double? unexpected = null;
        long count = 0;
        double largestGap = 0;
        string readError = run.RecordingError;
        bool ordered = false, detailMissing = false, baselineAlarm = false;
        // Starts true when an alarm-bit injection forces the detection point itself, and later
        // also becomes true if any sample lists that point as forced; either way Detection is
        // reported as DirectlyForced instead of being judged.
        bool owned =
            def.Kind == AlarmFaultInjectionKind.AlarmBit &&
            acceptance?.DetectionPointId == def.PointId;
        bool holding = false;
        // Alarm ids that may assert without failing UnexpectedAlarms: the configured allowances,
        // plus the detection point when detection means the bit turning on.
        var allowed = new HashSet<string>(
            acceptance?.AllowedAlarmPointIds ?? [],
            StringComparer.Ordinal);
        if (acceptance is { DetectionValue: true })
            allowed.Add(acceptance.DetectionPointId);

        try
        {
            foreach (var sample in run.ReadAll(cancellation))
            {
                count++;
                // Stops the replay at the first sample with a bad time, unknown phase, missing
                // fields, non-finite values or a time earlier than its predecessor; the sample is
                // already counted, so the count check fails as well.
                if (!double.IsFinite(sample.Seconds) || sample.Seconds < 0 ||
                    !Enum.IsDefined(sample.Phase) || sample.Event is null || sample.State is null ||
                    sample.Effective is null ||
                    (def.Kind == AlarmFaultInjectionKind.PointOverride && sample.Model is null) ||
                    sample.AssertedBits?.Any(id => id is null) == true ||
                    !double.IsFinite(sample.Effective.Value) ||
                    (sample.Model is not null && !double.IsFinite(sample.Model.Value)) ||
                    (previous is not null && sample.Seconds < previous.Seconds))
                {
                    ordered = true;
                    break;
                }
                if (previous is not null)
                    largestGap = Math.Max(
                        largestGap,
                        sample.Seconds - previous.Seconds);
                if (sample.Event == "BeforeStart" && baseline is null)
                    baseline = sample;
                if (sample.Event == "Started" && sample.Owned)
                    started ??= sample.Seconds;
                // Tolerance is the larger of 1e-6 and a relative 1e-9, e.g. target 100 gives 1e-6,
                // target 1e4 gives 1e-5; the first owned sample within it after start fixes
                // targetReached.
                if (started is not null && sample.Owned &&
                    Math.Abs(sample.Effective!.Value - def.TargetValue) <=
                        Math.Max(1e-6, Math.Abs(def.TargetValue) * 1e-9))
                    targetReached ??= sample.Seconds;
                if (targetReached is not null &&
                    sample.Phase is AlarmFaultInjectionPhase.Returning
                        or AlarmFaultInjectionPhase.Completed
                        or AlarmFaultInjectionPhase.ObservingRecovery)
                    returning ??= sample.Seconds;
                // Any Holding-phase sample between reaching the target and returning that is not
                // owned or has drifted off target fails the stimulus.
                if (targetReached is not null && returning is null &&
                    sample.Phase == AlarmFaultInjectionPhase.Holding &&
                    (!sample.Owned || Math.Abs(sample.Effective!.Value - def.TargetValue) >
                        Math.Max(1e-6, Math.Abs(def.TargetValue) * 1e-9)))
                    holding = true;
                if (sample.Event == "Released:Injection_Released" && !sample.Owned)
                    nestedReleased ??= sample.Seconds;

                if (acceptance is not null)
                {
                    // Accumulates across all samples: one sample without bit lists, or asserting a
                    // bit outside the observed set, taints every detail-based check.
                    detailMissing |=
                        sample.AssertedBits is null || sample.ForcedBitIds is null ||
                        meta.ObservedBitIds is null ||
                        !meta.ObservedBitIds.Contains(acceptance.DetectionPointId) ||
                        sample.AssertedBits.Any(id => !meta.ObservedBitIds.Contains(id));
                    owned |= sample.ForcedBitIds?.Contains(
                        acceptance.DetectionPointId) == true;
                    // Any public-scope alarm already asserted before start leaves UnexpectedAlarms
                    // Incomplete unless another alarm actually fails it.
                    if (sample.Event == "BeforeStart")
                        baselineAlarm |= sample.AssertedBits?.Any(
                            id => IsPublicAlarmScope(id)) == true;
                    // Responses count only from the start event onward and never on BeforeStart
                    // samples.
                    if (started is not null && sample.Event != "BeforeStart")
                    {
                        if (SampleBit(sample, acceptance.DetectionPointId) ==
                            acceptance.DetectionValue)
                            detected ??= sample.Seconds;
                        if (acceptance.ProtectionState.Length > 0 &&
                            sample.State == acceptance.ProtectionState)
                            protectionObserved ??= sample.Seconds;
                        // An alarm is unexpected only if it is public, not allowed, and was not
                        // already asserted in the baseline sample.
                        if (sample.AssertedBits?.Any(
                            id => IsPublicAlarmScope(id) && !allowed.Contains(id) &&
                                (baseline is null || !SampleBit(baseline, id))) == true)
                            unexpected ??= sample.Seconds;
                    }
                    // After release, recoveryObserved marks the start of the current unbroken run
                    // of recovered samples; any non-recovered sample resets it, so only the final
                    // run can pass.
                    if (nestedReleased is not null && baseline is not null)
                    {
                        // Point overrides are compared with the model value within ValueTolerance;
                        // other kinds must match the baseline effective value exactly.
                        bool valueRecovered = def.Kind != AlarmFaultInjectionKind.PointOverride
                            ? sample.Effective == baseline.Effective
                            : Math.Abs(sample.Effective!.Value - sample.Model!.Value) <=
                                acceptance.ValueTolerance;
                        if (!sample.Owned && valueRecovered &&
                            SampleBit(sample, acceptance.DetectionPointId) ==
                                SampleBit(baseline, acceptance.DetectionPointId))
                            recoveryObserved ??= sample.Seconds;
                        else
                            recoveryObserved = null;
                    }
                }

                last = sample;
                previous = sample;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException)
        {
            readError = ex.Message;
            ordered = true;
        }

        // Coverage needs the whole declared run: the first BeforeStart sample at exactly 0, every
        // sample read, the last within 1 ms of Duration (e.g. 29.9995 for 30), no gap over the
        // limit, and a release that ended the run.
        bool complete =
            !ordered && (acceptance is null || !detailMissing) && readError.Length == 0 &&
            count == meta.SampleCount && baseline?.Seconds == 0 && last is not null &&
            Math.Abs(last.Seconds - meta.Duration) < 0.001 && largestGap <= MaximumObservationGapSeconds &&
            meta.EndReason == "Injection_Released" && nestedReleased is not null;
        checks.Add(new InjectionCheckResult(
            "Coverage",
            complete ? InjectionVerdict.Passed : InjectionVerdict.Incomplete,
            complete ? "CompleteCoverage" : "MissingCoverage",
            true,
            null));
        // A baseline already at the target means the injection could not change anything, so
        // Stimulus is NotExercised.
        bool targetAlreadyPresent = baseline?.Effective is double v &&
            Math.Abs(v - def.TargetValue) <= Math.Max(1e-6, Math.Abs(def.TargetValue) * 1e-9);
        // If no Returning-type phase was seen, the lifted subtraction is null, the comparison is
        // false, and a complete run fails Stimulus.
        var stimulusVerdict = started is null || targetAlreadyPresent
            ? InjectionVerdict.NotExercised
            : complete
                ? !holding && targetReached is not null &&
                    returning - targetReached >= def.HoldSeconds - 0.001
                    ? InjectionVerdict.Passed
                    : InjectionVerdict.Failed
                : InjectionVerdict.Incomplete;
        checks.Add(new InjectionCheckResult(
            "Stimulus",
            stimulusVerdict,
            targetAlreadyPresent
                ? "AlreadyPresent"
                : stimulusVerdict == InjectionVerdict.Passed
                    ? "DeliveredStimulus"
                    : "ShortStimulus",
            true,
            targetReached));
        // Null when the target was never reached; e.g. target at 3.2 s with a 2 s deadline gives
        // 5.2 s.
        double? deadline = targetReached + def.ResponseDeadlineSeconds;
        void CheckResponse(
            string name,
            bool required,
            bool baselineAlready,
            bool directlyForced,
            double? observed)
        {
            // Observation by the deadline passes; missing it fails only once the recording reaches
            // the deadline, otherwise the result stays Incomplete.
            var verdict = !required || baselineAlready || directlyForced
                ? InjectionVerdict.NotExercised
                : !complete || detailMissing || deadline is null
                    ? InjectionVerdict.Incomplete
                    : observed is not null &&
                        observed.Value <= deadline.Value ? InjectionVerdict.Passed
                        : last!.Seconds >= deadline.Value
                            ? InjectionVerdict.Failed
                            : InjectionVerdict.Incomplete;
            checks.Add(new InjectionCheckResult(
                name,
                verdict,
                verdict switch
                {
                    InjectionVerdict.Failed => "DeadlineMissed",
                    InjectionVerdict.Passed => "ResponseObserved",
                    _ when !required => "NotConfigured",
                    _ when directlyForced => "DirectlyForced",
                    _ when baselineAlready => "AlreadyPresent",
                    _ => "MissingCoverage"
                },
                required,
                observed));
        }
        // Detection is already present if the baseline bit equals the expected detection value
        // before anything is injected.
        CheckResponse(
            "Detection",
            acceptance is not null,
            acceptance is not null && !detailMissing && baseline is not null &&
                SampleBit(baseline, acceptance.DetectionPointId) == acceptance.DetectionValue,
            owned,
            detected);
        // Protection is required only when a protection state is configured, and counts as already
        // present if the baseline is in that state.
        CheckResponse(
            "Protection",
            !string.IsNullOrEmpty(acceptance?.ProtectionState),
            acceptance is not null && baseline?.State == acceptance.ProtectionState,
            false,
            protectionObserved);
        bool recoveryRequired = acceptance?.RequireRecovery == true;
        // Recovery can be judged only once the recording extends RecoverySeconds past the release.
        bool settled = acceptance is not null && complete && !detailMissing &&
            nestedReleased is not null && last!.Seconds >= nestedReleased.Value + acceptance.RecoverySeconds;
        // The recovered state must persist to the end for min(1, RecoverySeconds) less 1 ms; e.g.
        // recovery at 20 s with the last sample at 22 s passes.
        var recoveryVerdict = !recoveryRequired
            ? InjectionVerdict.NotExercised
            : !settled
                ? InjectionVerdict.Incomplete
                : recoveryObserved is not null &&
                    last!.Seconds - recoveryObserved.Value >=
                    Math.Min(1, acceptance!.RecoverySeconds) - 0.001
                    ? InjectionVerdict.Passed
                    : InjectionVerdict.Failed;
        checks.Add(new InjectionCheckResult(
            "Recovery",
            recoveryVerdict,
            recoveryRequired ? recoveryVerdict switch
            {
                InjectionVerdict.Failed => "RecoveryMissed",
                InjectionVerdict.Passed => "RecoveryObserved",
                _ => "MissingCoverage"
            } : "NotConfigured",
            recoveryRequired,
            recoveryObserved));

        checks.Add(new InjectionCheckResult(
            "UnexpectedAlarms",
            acceptance is null
                ? InjectionVerdict.NotExercised
                : unexpected is not null
                    ? InjectionVerdict.Failed
                    : baselineAlarm || !complete || detailMissing
                        ? InjectionVerdict.Incomplete
                        : InjectionVerdict.Passed,
            acceptance is null
                ? "NotConfigured"
                : unexpected is not null
                    ? "UnexpectedAlarm"
                    : baselineAlarm
                        ? "PreexistingAlarm"
                        : !complete || detailMissing
                            ? "MissingCoverage"
                            : "ScopedAllowance",
            acceptance is not null,
            unexpected));

        // Coverage and Stimulus are always required, so a NotExercised stimulus alone keeps the
        // event from passing.
        var requiredChecks = checks.Where(c => c.Required).ToArray();
        // Any required failure fails the event; passing needs acceptance criteria and every
        // required check Passed, otherwise the event is Incomplete.
        var verdict =
            requiredChecks.Any(c => c.Verdict == InjectionVerdict.Failed)
                ? InjectionVerdict.Failed
                : acceptance is not null &&
                  !requiredChecks.Any(c => c.Verdict is
                      InjectionVerdict.Incomplete
                          or InjectionVerdict.NotExercised)
                    ? InjectionVerdict.Passed
                    : InjectionVerdict.Incomplete;

        // The timestamp records when this evaluation ran, in UTC, not when the recording was made.
        return new InjectionEventResult(
            "1.0",
            meta.Id,
            DateTime.UtcNow,
            started is not null,
            verdict,
            count,
            largestGap,
            targetReached,
            nestedReleased,
            checks,
            readError);
    }

    /// <summary>
    /// Ids containing the CompressorStatus path segment, matched ordinally, are outside alarm scope
    /// and can never be unexpected or pre-existing alarms.
    /// </summary>
    internal static bool IsPublicAlarmScope(string id) =>
        !id.Contains("/CompressorStatus/", StringComparison.Ordinal);

    /// <summary>
    /// A sample with no asserted-bit list reads every bit as false.
    /// </summary>
    internal static bool SampleBit(InjectionHistorySample sample, string id) =>
        sample.AssertedBits?.Contains(id) == true;
}
