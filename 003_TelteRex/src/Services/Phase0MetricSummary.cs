namespace TelteRex.Services;

/// <summary>
/// Condensed samples of one Phase 0 timing metric, in milliseconds. Later phases read P95 as their
/// regression baseline.
/// </summary>
public sealed class Phase0MetricSummary
{
    public int SampleCount { get; set; }
    public double Mean { get; set; }
    public double P50 { get; set; }
    public double P95 { get; set; }
    public double P99 { get; set; }
    public double Maximum { get; set; }

    /// <summary>
    /// Percentiles interpolate linearly between the closest ranks; no samples leave every figure at
    /// zero.
    /// </summary>
    public static Phase0MetricSummary FromSamples(IReadOnlyCollection<double> samples)
    {
        var ordered = samples.OrderBy(value => value).ToArray();
        if (ordered.Length == 0)
            return new Phase0MetricSummary();
        return new Phase0MetricSummary
        {
            SampleCount = ordered.Length,
            Mean = ordered.Average(),
            P50 = Percentile(ordered, 0.50),
            P95 = Percentile(ordered, 0.95),
            P99 = Percentile(ordered, 0.99),
            Maximum = ordered[^1]
        };
    }

    private static double Percentile(double[] ordered, double percentile)
    {
        double position = percentile * (ordered.Length - 1);
        int lower = (int)Math.Floor(position);
        int upper = (int)Math.Ceiling(position);
        return ordered[lower] + (ordered[upper] - ordered[lower]) * (position - lower);
    }
}
