/*
 * Plain data holders for checking a simulation against recorded data: a scenario names the real
 * and simulated CSV inputs and the report outputs, a baseline records overall and per-parameter
 * error and correlation figures, and an assessment carries a pass flag, failure messages and a
 * comparison result.
 */
using TelteRex.Services;

namespace TelteRex.Models;

public sealed class SimulationValidationScenario
{
    public string Name { get; set; } = string.Empty;
    public string RealDataCsvPath { get; set; } = string.Empty;
    public string SimulatedDataCsvPath { get; set; } = string.Empty;
    public string ReportOutputPath { get; set; } = string.Empty;
    public string StateReportOutputPath { get; set; } = string.Empty;
    public string SummaryOutputPath { get; set; } = string.Empty;
    public int CompressorNumber { get; set; } = 1;
    public string ReportFormat { get; set; } = "text";
}

public sealed class SimulationRegressionBaseline
{
    public string ScenarioName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the local time at construction, so an instance that never sets it reports when
    /// it was created.
    /// </summary>
    public DateTime CapturedAt { get; set; } = DateTime.Now;
    public double OverallMAE { get; set; }
    public double OverallRMSE { get; set; }
    public double OverallCorrelation { get; set; }
    /// <summary>
    /// Keys are compared case-insensitively, so parameter names differing only in letter case share
    /// one entry.
    /// </summary>
    public Dictionary<string, SimulationRegressionParameterBaseline> Parameters { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class SimulationRegressionParameterBaseline
{
    public double MeanAbsoluteError { get; set; }
    public double RootMeanSquareError { get; set; }
    public double CorrelationCoefficient { get; set; }
}

public sealed class SimulationRegressionAssessment
{
    public bool Passed { get; set; }
    public string ScenarioName { get; set; } = string.Empty;
    public List<string> Failures { get; set; } = new();
    /// <summary>
    /// Starts as an empty result rather than null.
    /// </summary>
    public ComparisonResult Result { get; set; } = new();
}
