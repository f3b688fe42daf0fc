/*
 * Turns a prepared preview input into a time-indexed input source and checks the phase and
 * capacity-action lists it depends on. The constructor places each capacity action at absolute
 * times by adding its offset to its phase's start, then sorts the actions by start. At(seconds)
 * binary-searches for the phase that holds the time, interpolates load and environment over that
 * phase, clears the enable request at and after the end, and reports the latest-started capacity
 * action that is still running along with its remaining seconds. Validate gathers every problem it
 * finds instead of stopping at the first, and At's searches depend on the contiguous phases and
 * non-overlapping actions it checks for.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace PidLab.Core.Preview;

/// <summary>Exact, immutable sequence of preview-input states; it does not retain live UI state.</summary>
public sealed class PreviewSchedule : IChillerInputSchedule
{
    /// <summary>
    /// Boundary slack in seconds: a time within 1e-8 of a phase end already counts as the next
    /// phase, and an action starting within 1e-8 after the queried time counts as started.
    /// </summary>
    private const double Tolerance = 1e-8;

    private readonly PreviewInput input;
    /// <summary>
    /// Absolute start and end times in schedule seconds, sorted by Start; OrderBy is stable, so
    /// ties keep their input order.
    /// </summary>
    private readonly ImmutableArray<(PreviewCapacityAction Action, double Start, double End)> actions;

    public PreviewSchedule(PreviewInput input)
    {
        this.input = input;
        actions = input.Preparation.CapacityActions
            .Select(a =>
            {
                // First throws InvalidOperationException when an action's phase ID matches no
                // phase.
                var phase = input.Phases.First(p => p.Id == a.PhaseId);
                return
                (
                    Action: a,
                    Start: phase.StartSeconds + a.OffsetSeconds,
                    End: phase.StartSeconds + a.OffsetSeconds + a.DurationSeconds
                );
            })
            .OrderBy(a => a.Start)
            .ToImmutableArray();
    }

    public double DurationSeconds => input.DurationSeconds;

    public ChillerScheduledInput At(double seconds)
    {
        // Times past DurationSeconds are accepted: the phase search stops on the last phase and
        // the fraction is clamped.
        if (!double.IsFinite(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));

        // Lower-bound search for the first phase whose end lies past the time. With phases ending
        // at 60 and 120, seconds = 60 fails 60 < 60 − 1e-8 on phase 0 and lands on phase 1. An
        // empty Phases skips the loop and Phases[0] throws.
        var low = 0;
        var high = input.Phases.Length - 1;
        while (low < high)
        {
            var middle = (low + high) / 2;
            if (seconds < input.Phases[middle].EndSeconds - Tolerance)
                high = middle;
            else
                low = middle + 1;
        }
        var phase = input.Phases[low];
        // Example: a Ramp phase starting at 60 with a 60 s duration, queried at 90, gives 0.5, so
        // a load going from 100 to 200 kW yields 150 kW.
        var fraction = phase.Interpolation == PreviewInterpolation.Step
            ? 1
            : Math.Clamp((seconds - phase.StartSeconds) / phase.DurationSeconds, 0, 1);
        double Mix(double from, double to) => from + (to - from) * fraction;
        // A missing start value falls back to the project parameter; a missing end holds the start
        // value flat; with neither a start nor a parameter the result is null.
        double? Environment(double? start, double? end, PreviewParameter fallback)
        {
            var from = start ?? input.Parameters.GetValueOrDefault(fallback)?.Value;
            return from is { } value ? Mix(value, end ?? value) : null;
        }

        KiltechScheduledDemand? capacity = null;
        // No capacity action is reported at or after the end of the schedule.
        if (seconds < DurationSeconds - Tolerance && actions.Length > 0)
        {
            // Upper-bound search: actionLow ends as the count of actions started by seconds, so
            // actions[actionLow - 1] is the latest one started.
            var actionLow = 0;
            var actionHigh = actions.Length;
            while (actionLow < actionHigh)
            {
                var middle = (actionLow + actionHigh) / 2;
                if (actions[middle].Start <= seconds + Tolerance) actionLow = middle + 1;
                else actionHigh = middle;
            }
            // When no action has started, the placeholder with −∞ times is never used, because
            // actionLow > 0 is checked before it is read.
            var candidate = actionLow == 0 ? (default, double.NegativeInfinity, double.NegativeInfinity) : actions[actionLow - 1];
            // Only the latest-started action is checked, which is enough only when actions do not
            // overlap. Example: an action running from 30 to 90 s, queried at 45, gives 45 s
            // remaining.
            if (actionLow > 0 && seconds < candidate.End - Tolerance)
                capacity = new(
                    candidate.Action.Id,
                    (KiltechDemandEventMode)candidate.Action.Mode,
                    candidate.Action.DemandPercent,
                    candidate.End - seconds);
        }
        return new(
            phase.Id,
            Mix(phase.LoadStartKw!.Value, phase.LoadEndKw!.Value),
            seconds < DurationSeconds - Tolerance && phase.EnableRequest,
            Environment(phase.AmbientStartCelsius, phase.AmbientEndCelsius, PreviewParameter.AmbientCelsius),
            Environment(
                phase.CondenserEnteringStartCelsius,
                phase.CondenserEnteringEndCelsius,
                PreviewParameter.CondenserEnteringCelsius),
            capacity);
    }
}

public static class PreviewScheduleValidation
{
    /// <summary>
    /// Returns Error diagnostics only; an empty result means both lists passed every check.
    /// </summary>
    public static ImmutableArray<PreviewDiagnostic> Validate(
        ImmutableArray<PreviewPhase> phases,
        ImmutableArray<PreviewCapacityAction> actions,
        string scopeId,
        double? scanSeconds)
    {
        var builder = ImmutableArray.CreateBuilder<PreviewDiagnostic>();
        void Error(string code, string field, string message) =>
            builder.Add(new(PreviewDiagnosticSeverity.Error, code, field, message));
        if (phases.IsDefaultOrEmpty) Error("EmptySchedule", "Phases", "Add at least one test phase.");
        // Returns early because enumerating a default ImmutableArray throws; an empty phase list
        // goes on after EmptySchedule is reported.
        if (phases.IsDefault || actions.IsDefault)
        {
            Error("MissingSchedule", "Schedule", "Phase and action arrays must be initialized.");
            return builder.ToImmutable();
        }
        // Ordinal comparison, so IDs that differ only by letter case count as distinct.
        var phaseIds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        // Each phase must start exactly where the previous one ended, and the first at 0. The
        // comparison is exact equality with no tolerance.
        var cursor = 0.0;
        foreach (var p in phases)
        {
            // A null phase leaves the cursor unchanged, so the next phase is checked against the
            // end of the last non-null phase.
            if (p is null) { Error("MissingPhase", "Phases", "A phase is null."); continue; }
            if (string.IsNullOrWhiteSpace(p.Id) || !phaseIds.Add(p.Id))
                Error("PhaseIdentity", p.Id, "Phase IDs must be nonempty and unique.");
            if (!double.IsFinite(p.StartSeconds) || p.StartSeconds != cursor ||
                !double.IsFinite(p.DurationSeconds) || p.DurationSeconds <= 0 || !double.IsFinite(p.EndSeconds))
                Error("PhaseTime", p.Id, "Phases must have contiguous, finite, positive durations.");
            if (!Enum.IsDefined(p.Interpolation))
                Error("Interpolation", p.Id, "Unknown phase interpolation.");
            foreach (var value in new[]
                     {
                         p.LoadStartPercent, p.LoadEndPercent,
                         p.OtherChillersStartPercent, p.OtherChillersEndPercent
                     })
            {
                // Percentages have no upper bound, so loads above 100% pass.
                if (!double.IsFinite(value) || value < 0)
                    Error("PhaseLoad", p.Id, "Load percentages must be finite and nonnegative; deliberate overloads are retained.");
            }
            foreach (var value in new double?[]
                     {
                         p.LoadStartKw, p.LoadEndKw, p.AmbientStartCelsius, p.AmbientEndCelsius,
                         p.CondenserEnteringStartCelsius, p.CondenserEnteringEndCelsius
                     })
            {
                // Null values are allowed; only supplied non-finite values are reported.
                if (value is not null && !double.IsFinite(value.Value))
                    Error("PhaseValue", p.Id, "Phase values must be finite when supplied.");
            }
            // The cursor moves to this phase's end even when the phase failed, so the next phase
            // is checked against that end.
            cursor = p.EndSeconds;
        }

        var actionIds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var spans = new System.Collections.Generic.List<(string Id, double Start, double End)>();
        foreach (var action in actions)
        {
            if (action is null) { Error("MissingAction", "Actions", "A capacity action is null."); continue; }
            if (string.IsNullOrWhiteSpace(action.Id) || !actionIds.Add(action.Id))
                Error("ActionIdentity", action.Id, "Action IDs must be nonempty and unique.");
            if (action.ScopeId != scopeId)
                Error("ActionScope", action.Id, "Capacity action belongs to another control group.");
            if (!Enum.IsDefined(action.Mode)) Error("ActionMode", action.Id, "Unknown capacity action mode.");
            // For HoldLast the demand must be null. Any other mode, unknown ones included, needs a
            // finite 0–100 demand.
            if (action.Mode == PreviewCapacityMode.HoldLast
                    ? action.DemandPercent is not null
                    : action.DemandPercent is not { } d || !double.IsFinite(d) || d < 0 || d > 100)
                Error("ActionDemand", action.Id,
                    "HoldLast captures demand at entry; Cap and HoldFixed require 0–100% installed capacity.");
            // The null-conditional skips null phases; with duplicate IDs the first match is used.
            var phase = phases.FirstOrDefault(p => p?.Id == action.PhaseId);
            if (phase is null)
            {
                Error("ActionPhase", action.Id, "Capacity action references a missing phase.");
            }
            else
            {
                var end = action.OffsetSeconds + action.DurationSeconds;
                // The scan-length rule applies only to a positive scan. Example: with a 0.5 s
                // scan, an action lasting 0.2 s is rejected.
                if (!double.IsFinite(action.OffsetSeconds) || action.OffsetSeconds < 0 ||
                    !double.IsFinite(action.DurationSeconds) || action.DurationSeconds <= 0 ||
                    !double.IsFinite(end) || end > phase.DurationSeconds ||
                    scanSeconds is { } scan && scan > 0 && action.DurationSeconds < scan)
                    Error("ActionTime", action.Id, "The action must fit inside its phase and cover at least one control scan.");
                else
                    spans.Add((action.Id, phase.StartSeconds + action.OffsetSeconds, phase.StartSeconds + end));
                if (action.Binding is not { } binding || !Enum.IsDefined(binding.Execution))
                    Error("ActionBinding", action.Id, "A known execution capability is required.");
                else if (binding.Execution != PreviewCapacityExecution.PreviewOnly &&
                         (string.IsNullOrWhiteSpace(binding.RequestPointId) ||
                          string.IsNullOrWhiteSpace(binding.AcceptedPointId) ||
                          string.IsNullOrWhiteSpace(binding.OwnerId) ||
                          string.IsNullOrWhiteSpace(binding.ReleaseCommand) ||
                          string.IsNullOrWhiteSpace(binding.LossBehavior) ||
                          binding.AcknowledgementTimeoutSeconds is not { } timeout ||
                          !double.IsFinite(timeout) || timeout <= 0))
                    Error("ActionBinding", action.Id,
                        "Execution requires an explicit request, readback, owner, acknowledgement timeout, release, and loss policy.");
            }
        }
        // Each span is compared with every earlier span, so the check takes quadratic time. The
        // comparison is strict, so an action ending at 30 s and another starting at 30 s do not
        // overlap; a start at 20 s would be reported against the later action.
        var ordered = spans.OrderBy(static s => s.Start).ToArray();
        for (var i = 1; i < ordered.Length; i++)
            if (ordered.Take(i).Any(previous => previous.End > ordered[i].Start))
                Error("ActionOverlap", ordered[i].Id,
                    "Capacity actions for the same scope must not overlap.");
        return builder.ToImmutable();
    }
}
