/*
 * Immutable records describe a preview timeline: phases carrying a time window with percent and
 * optional kW load ramps, enable state and optional ambient and condenser temperature ramps, plus
 * capacity actions tied to a phase id with a mode, optional demand and a binding to request and
 * acceptance points. Being records, they compare by value.
 */
namespace PidLab.Core.Preview;

public sealed record PreviewPhase(
    string Id,
    string Name,
    double StartSeconds,
    double DurationSeconds,
    double LoadStartPercent,
    double LoadEndPercent,
    double? LoadStartKw,
    double? LoadEndKw,
    PreviewInterpolation Interpolation,
    bool EnableRequest,
    double OtherChillersStartPercent,
    double OtherChillersEndPercent,
    double? AmbientStartCelsius,
    double? AmbientEndCelsius,
    double? CondenserEnteringStartCelsius,
    double? CondenserEnteringEndCelsius,
    string Notes)
{
    /// <summary>
    /// Derived as start plus duration, so start 60 and duration 30 give 90.
    /// </summary>
    public double EndSeconds => StartSeconds + DurationSeconds;
}

public sealed record PreviewCapacityBinding(
    PreviewCapacityExecution Execution,
    string RequestPointId,
    string AcceptedPointId,
    string OwnerId,
    double? AcknowledgementTimeoutSeconds,
    string ReleaseCommand,
    string LossBehavior)
{
    /// <summary>
    /// A single shared instance: preview-only execution with empty ids, command and behavior
    /// strings and no acknowledgement timeout.
    /// </summary>
    public static PreviewCapacityBinding Unavailable { get; } = new(
        PreviewCapacityExecution.PreviewOnly,
        string.Empty,
        string.Empty,
        string.Empty,
        null,
        string.Empty,
        string.Empty);
}

public sealed record PreviewCapacityAction(
    string Id,
    string PhaseId,
    string ScopeId,
    double OffsetSeconds,
    double DurationSeconds,
    PreviewCapacityMode Mode,
    double? DemandPercent,
    PreviewCapacityBinding Binding);
