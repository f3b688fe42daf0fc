namespace PidLab.Core.Preview;

/// <summary>Bounds of a recommendation search: the trial budget and whether staging timings vary.</summary>
public sealed record PreviewRecommendationOptions(int MaximumTrials, bool IncludeStaging);

/// <summary>Search progress, reported after the baseline and after each calculated trial.</summary>
public sealed record PreviewRecommendationProgress(int CompletedTrials, int MaximumTrials, string Stage);

/// <summary>A reviewer-facing observation; PhaseId is empty when it concerns the whole run.</summary>
public sealed record PreviewRecommendationFinding(string Code, string PhaseId, string Message);

/// <summary>Enabled-time response figures of one preview result; a lower Score is better.</summary>
public sealed record PreviewResponseMetrics(
    double EnabledSeconds,
    double MeanErrorKelvin,
    double PeakErrorKelvin,
    double UndershootKelvin,
    double InBandPercent,
    double SaturatedSeconds,
    int Starts,
    double Score);

/// <summary>Recorded trace that a preview request carries for replay.</summary>
public sealed record ReplayInput;

/// <summary>Base of results that describe the response of a calculated or replayed run.</summary>
public abstract record ReplayResponseMetrics;
