/*
 * Immutable records that describe one draft fault injection: what it targets, a timed entry, hold
 * and return profile, response degradation, repetition and randomisation settings, and the
 * acceptance criteria to check afterwards. The draft owns its criteria through the Acceptance
 * property, and the timing fields combine into a derived end time.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public sealed record AlarmFaultInjectionDraft
{
    /// <summary>
    /// Each new instance gets a fresh 32-digit hex id without hyphens, but a with-expression copies
    /// the existing Id unless it is set again.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string ProjectId { get; init; } = string.Empty;
    public string PlanSignature { get; init; } = string.Empty;
    public string TargetId { get; init; } = string.Empty;
    public string TargetName { get; init; } = string.Empty;
    public AlarmFaultInjectionKind Kind { get; init; }
    public string PointId { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public double TargetValue { get; init; }
    /// <summary>
    /// The timing defaults place a fault at 60 s, ramp for 5 s, hold for 15 s and return over 5 s.
    /// </summary>
    public double StartSeconds { get; init; } = 60.0;
    public double TransitionInSeconds { get; init; } = 5.0;
    public double HoldSeconds { get; init; } = 15.0;
    public double ReturnSeconds { get; init; } = 5.0;
    public AlarmFaultTransitionShape EntryShape { get; init; }
    public AlarmFaultTransitionShape ReturnShape { get; init; }
    public double ResponseLossPercent { get; init; } = 5.0;
    public double ResponseDelayMilliseconds { get; init; } = 100.0;
    public string ExpectedResponse { get; init; } = string.Empty;
    public double ResponseDeadlineSeconds { get; init; } = 10.0;
    /// <summary>
    /// With no initializer this is null until a caller sets it.
    /// </summary>
    public InjectionAcceptanceCriteria Acceptance { get; init; }

    public int Seed { get; init; } = 1;
    public double OccurrenceProbability { get; init; } = 1.0;
    public int RepeatCount { get; init; } = 1;
    public double RepeatIntervalSeconds { get; init; } = 60.0;
    public double EventsPerHour { get; init; }
    public bool RequiredEvent { get; init; } = true;
    public double ResponseJitterMilliseconds { get; init; }
    public int ResponseExceptionCode { get; init; }
    public InjectionWriteLossMode WriteLossMode { get; init; }
    public double FlowRemainingPercent { get; init; }
    public bool FlowProofOnly { get; init; }
    public string ObservedResponsePointId { get; init; } = "";
    public bool ObservedResponseValue { get; init; } = true;
    public double RecoveryObservationSeconds { get; init; } = 10.0;

    /// <summary>
    /// Left out of JSON because it is recomputed from the timing fields; with the defaults it is 60
    /// + 5 + 15 + 5 = 85 seconds.
    /// </summary>
    [JsonIgnore]
    public double EndSeconds => StartSeconds + TransitionInSeconds + HoldSeconds + ReturnSeconds;
}

public sealed record InjectionAcceptanceCriteria
{
    public string DetectionPointId { get; init; } = string.Empty;
    public bool DetectionValue { get; init; } = true;
    public string ProtectionState { get; init; } = string.Empty;
    public bool RequireRecovery { get; init; } = true;
    public double RecoverySeconds { get; init; } = 10.0;
    public double ValueTolerance { get; init; } = 0.5;
    /// <summary>
    /// Defaults to an empty array, not null, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> AllowedAlarmPointIds { get; init; } = Array.Empty<string>();
}
