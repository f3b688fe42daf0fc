/*
 * Defines the immutable records for a preview run: the PID gains and mixer factors fed in, the
 * versioned request that pairs them with a replay trace, the result with its headroom
 * recommendation, and a tuning recommendation that compares a baseline run with a candidate run. A
 * source-generated System.Text.Json context serializes the request, result and recommendation
 * types with indented output.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace PidLab.Core.Preview;

public sealed partial record PreviewInput
{
    // Current firmware-era PID gains exposed by the ESP32 core.
    public double Kp { get; init; }

    public double Ki { get; init; }

    public double Kd { get; init; }

    public double RollFactor { get; init; }

    public double PitchFactor { get; init; }

    public double YawFactor { get; init; }

    public double CyclicHeadroomPercent { get; init; }
}

public sealed record PreviewHeadroomRecommendation
{
    public double RecommendedPercent { get; init; }

    public double RequiredPositivePercent { get; init; }

    public double RequiredNegativePercent { get; init; }

    public double SafeLimitPercent { get; init; }

    public double PeakPositiveOverrunPercent { get; init; }

    public double PeakNegativeOverrunPercent { get; init; }

    public double ServoSlewUnitsPerSecond { get; init; }

    public double ServoSlewPercentNeeded { get; init; }

    public bool Feasible { get; init; }

    /// <summary>
    /// Builds a recommendation with every figure zeroed, so only Feasible carries information.
    /// </summary>
    public static PreviewHeadroomRecommendation None(bool feasible)
    {
        return new PreviewHeadroomRecommendation
        {
            RecommendedPercent = 0.0,
            RequiredPositivePercent = 0.0,
            RequiredNegativePercent = 0.0,
            SafeLimitPercent = 0.0,
            PeakPositiveOverrunPercent = 0.0,
            PeakNegativeOverrunPercent = 0.0,
            ServoSlewUnitsPerSecond = 0.0,
            ServoSlewPercentNeeded = 0.0,
            Feasible = feasible,
        };
    }
}

public sealed partial record PreviewResult : ReplayResponseMetrics
{
    /// <summary>
    /// Defaults to a zeroed, feasible headroom, so a result built without headroom data still
    /// reports feasible rather than null.
    /// </summary>
    public PreviewHeadroomRecommendation Headroom { get; init; } = PreviewHeadroomRecommendation.None(feasible: true);
}

public sealed record PreviewRequest
{
    // Exact wire schema version for the C# constructor. String selectors stay later shell concerns.
    public required int SchemaVersion { get; init; }

    public required PreviewInput Input { get; init; }

    public required ReplayInput Trace { get; init; }
}

public sealed record PreviewTuningChange(string Parameter, double CurrentValue, double RecommendedValue, string Unit)
{
    /// <summary>
    /// Gives only the magnitude, so the direction comes from comparing RecommendedValue with
    /// CurrentValue; for example, current 0.8 and recommended 0.5 both give 0.3.
    /// </summary>
    public double AbsoluteChange => Math.Abs(RecommendedValue - CurrentValue);
}

public sealed record PreviewPhaseProposal(string PhaseId, string Name, double BeforeSeconds, double AfterSeconds, PreviewInterpolation Shape, string Rationale);

public sealed record PreviewRecommendation(
    PreviewInput BaselineInput,
    PreviewResult Baseline,
    PreviewResponseMetrics BaselineMetrics,
    PreviewInput CandidateInput,
    PreviewResult Candidate,
    PreviewResponseMetrics CandidateMetrics,
    ImmutableArray<PreviewTuningChange> Changes,
    ImmutableArray<PreviewPhaseProposal> PhaseProposals,
    ImmutableArray<PreviewRecommendationFinding> Findings,
    int Trials,
    bool CapacityLimited)
{
    /// <summary>
    /// A lower score counts as better, and the candidate must beat the baseline by more than 1e-6;
    /// a baseline of 2.0 and a candidate of 1.9999995 is not an improvement.
    /// </summary>
    public bool Improved => CandidateMetrics.Score < BaselineMetrics.Score - 1e-6;
}

/// <summary>
/// On-demand package boundary for snapshot serialization.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(PreviewRequest))]
[JsonSerializable(typeof(PreviewResult))]
[JsonSerializable(typeof(PreviewRecommendation))]
internal partial class PreviewJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
