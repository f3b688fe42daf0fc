/*
 * Turns one analysis metric into display strings tagged with its run name, so metrics from several
 * runs can share one comparison table.
 */
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed class PlantTestAnalysisMetricComparisonItem
{
    public PlantTestAnalysisMetricComparisonItem(string runName, PlantTestAnalysisMetric metric)
    {
        RunName = runName;
        Metric = metric.DisplayName;
        // The "0.###" format keeps up to three decimals and drops trailing zeros, so 1.23456 shows
        // as "1.235" and 2.5 as "2.5".
        Value = $"{metric.Value:0.###}";
        Unit = metric.UnitId;
        Interpretation = metric.Interpretation;
    }

    public string RunName { get; }
    public string Metric { get; }
    public string Value { get; }
    public string Unit { get; }
    public string Interpretation { get; }
}
