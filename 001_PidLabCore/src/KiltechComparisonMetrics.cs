/*
 * Immutable value-equal record of comparison figures: Celsius errors and durations in seconds over
 * an evaluation window, plus a start count.
 */
namespace PidLab.Core;

/// <summary>
/// Two of the timings are nullable, so either may be absent.
/// </summary>
public sealed record KiltechComparisonMetrics(
    double EvaluationStartSeconds,
    double EvaluationEndSeconds,
    double MeanErrorCelsius,
    double MeanAbsoluteErrorCelsius,
    double PeakAbsoluteErrorCelsius,
    double UndershootCelsius,
    double SecondsAboveBand,
    double SecondsInBand,
    double HandSeconds,
    double HandAfterLimitSeconds,
    double? AutoAfterLimitSeconds,
    double? TargetHeldAtSeconds,
    double FinalMinuteErrorCelsius,
    int Starts);
