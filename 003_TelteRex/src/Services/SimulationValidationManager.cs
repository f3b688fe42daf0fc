using System.IO;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Management service for simulation data validation and logging
/// Provides high-level API for recording and validating simulation data
/// </summary>
public class SimulationValidationManager : IDisposable
{
    private static readonly JsonSerializerOptions BaselineJsonOptions = new()
    {
        WriteIndented = true,
    };

    private readonly SimulationDataLogger? _logger;
    private readonly DataComparisonEngine _comparisonEngine;
    private readonly ValidationReportGenerator _reportGenerator;
    private readonly RuntimeLoggingSettings? _loggingSettings;

    /// <summary>
    /// Whether simulation data logging is currently enabled
    /// </summary>
    public bool IsLoggingEnabled => _logger?.IsLogging ?? false;

    /// <summary>
    /// Total rows logged in current session
    /// </summary>
    public int TotalRowsLogged => _logger?.TotalRowsLogged ?? 0;

    /// <summary>
    /// Log files created in this session
    /// </summary>
    public List<string> CreatedLogFiles => _logger?.CreatedFiles ?? [];

    /// <summary>
    /// Initialize with optional logging settings
    /// </summary>
    public SimulationValidationManager(RuntimeLoggingSettings? loggingSettings = null)
    {
        _loggingSettings = loggingSettings;
        _comparisonEngine = new DataComparisonEngine();
        _reportGenerator = new ValidationReportGenerator();

        // Initialize logger if enabled
        if (loggingSettings is not null && loggingSettings.Enabled)
        {
            _logger = new SimulationDataLogger(
                baseOutputPath: loggingSettings.OutputPath,
                maxRowsPerFile: loggingSettings.MaxRowsPerFile,
                includeMetadata: loggingSettings.IncludeMetadata,
                timestampFilenames: loggingSettings.TimestampFilenames);
        }
    }

    /// <summary>
    /// Start logging simulation data
    /// </summary>
    public void StartLogging()
    {
        _logger?.StartLogging();
    }

    /// <summary>
    /// Stop logging and finalize CSV file
    /// </summary>
    public void StopLogging()
    {
        _logger?.StopLogging();
    }

    /// <summary>
    /// Log values from current simulation without metadata
    /// </summary>
    public void LogSimulationPoint(
        DateTime timestamp,
        Dictionary<string, double> values,
        CompressorState? currentState = null,
        double? demand = null)
    {
        _logger?.LogDataPoint(timestamp, values, currentState, demand);
    }

    /// <summary>
    /// Log values with quality indicators from simulation
    /// </summary>
    public void LogSimulationPointWithMetadata(
        DateTime timestamp,
        Dictionary<string, SimulatedValue> valuesWithMetadata,
        CompressorState? currentState = null,
        double? demand = null)
    {
        _logger?.LogDataPointWithMetadata(timestamp, valuesWithMetadata, currentState, demand);
    }

    /// <summary>
    /// Validate logged simulation data against real reference data
    /// </summary>
    public ComparisonResult ValidateSimulation(
        string realDataCsvPath,
        string simulatedDataCsvPath,
        string reportOutputPath,
        int compressorNumber = 1,
        string reportFormat = "text")
    {
        // Load both datasets
        var loader = new SystemDataLoader();
        // Both CSVs are loaded with the same compressor number, so the column mapping is identical
        // for real and simulated data.
        var config = new SystemDataTableConfig { CompressorNumber = compressorNumber };

        var realData = loader.LoadFromCsv(realDataCsvPath, config);
        var simulatedData = loader.LoadFromCsv(simulatedDataCsvPath, config);

        // Compare
        var result = _comparisonEngine.CompareData(realData, simulatedData);

        // Generate report
        switch (reportFormat.ToLowerInvariant())
        {
            case "html":
                _reportGenerator.SaveHtmlReport(result, reportOutputPath);
                break;
            case "csv":
                _reportGenerator.ExportMetricsToCsv(result, reportOutputPath);
                break;
            default:
                _reportGenerator.SaveReportToFile(result, reportOutputPath);
                break;
        }

        return result;
    }

    /// <summary>
    /// Executes a validation scenario described by a serializable scenario object.
    /// This is suitable for JSON-driven automation and replay workflows.
    /// </summary>
    public ComparisonResult RunScenario(SimulationValidationScenario scenario)
    {
        ArgumentNullException.ThrowIfNull(scenario);

        return ValidateSimulation(
            scenario.RealDataCsvPath,
            scenario.SimulatedDataCsvPath,
            scenario.ReportOutputPath,
            scenario.CompressorNumber,
            scenario.ReportFormat);
    }

    /// <summary>
    /// Validate logged simulation data against real reference data, broken down by compressor state.
    /// Generates a detailed report showing metrics for each state transition.
    /// </summary>
    public Dictionary<CompressorState, ComparisonResult> ValidateSimulationByState(
        string realDataCsvPath,
        string simulatedDataCsvPath,
        string reportOutputPath,
        int compressorNumber = 1)
    {
        // Load both datasets
        var loader = new SystemDataLoader();
        var config = new SystemDataTableConfig { CompressorNumber = compressorNumber };

        var realData = loader.LoadFromCsv(realDataCsvPath, config);
        var simulatedData = loader.LoadFromCsv(simulatedDataCsvPath, config);

        // Compare by state
        var results = _comparisonEngine.CompareDataByState(realData, simulatedData, "CompressorState");

        // Generate state-specific report
        _reportGenerator.SaveStateComparisonReport(results, reportOutputPath);

        return results;
    }

    /// <summary>
    /// Executes a state-based validation scenario and writes a dedicated state report.
    /// </summary>
    public Dictionary<CompressorState, ComparisonResult> RunScenarioByState(SimulationValidationScenario scenario)
    {
        ArgumentNullException.ThrowIfNull(scenario);

        return ValidateSimulationByState(
            scenario.RealDataCsvPath,
            scenario.SimulatedDataCsvPath,
            scenario.ReportOutputPath,
            scenario.CompressorNumber);
    }

    /// <summary>
    /// Builds a persistent regression baseline from a completed validation result.
    /// </summary>
    public SimulationRegressionBaseline CreateRegressionBaseline(ComparisonResult result, string scenarioName)
    {
        ArgumentNullException.ThrowIfNull(result);

        var baseline = new SimulationRegressionBaseline
        {
            ScenarioName = scenarioName,
            CapturedAt = DateTime.Now,
            OverallMAE = result.OverallMAE,
            OverallRMSE = result.OverallRMSE,
            OverallCorrelation = result.OverallCorrelation
        };

        // Every parameter found in the result is recorded. On comparison, each one becomes
        // required, and a later result missing it fails.
        foreach (var pair in result.ParameterMetrics)
        {
            baseline.Parameters[pair.Key] = new SimulationRegressionParameterBaseline
            {
                MeanAbsoluteError = pair.Value.MeanAbsoluteError,
                RootMeanSquareError = pair.Value.RootMeanSquareError,
                CorrelationCoefficient = pair.Value.CorrelationCoefficient
            };
        }

        return baseline;
    }

    /// <summary>
    /// Saves a regression baseline JSON file.
    /// </summary>
    public void SaveRegressionBaseline(SimulationRegressionBaseline baseline, string baselinePath)
    {
        ArgumentNullException.ThrowIfNull(baseline);

        // The full path is used so that a bare file name still yields its directory, the current
        // one, instead of an empty string.
        var directory = Path.GetDirectoryName(Path.GetFullPath(baselinePath));
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(baselinePath, JsonSerializer.Serialize(baseline, BaselineJsonOptions));
    }

    /// <summary>
    /// Loads a regression baseline JSON file.
    /// </summary>
    public SimulationRegressionBaseline LoadRegressionBaseline(string baselinePath)
    {
        var json = File.ReadAllText(baselinePath);
        return JsonSerializer.Deserialize<SimulationRegressionBaseline>(json, BaselineJsonOptions)
            ?? throw new InvalidOperationException($"Could not deserialize baseline: {baselinePath}");
    }

    /// <summary>
    /// Compares a fresh validation result against a saved baseline and returns a pass/fail assessment.
    /// </summary>
    public SimulationRegressionAssessment CompareToBaseline(
        ComparisonResult result,
        SimulationRegressionBaseline baseline,
        double maxMaeGrowthRatio = 0.10,
        double maxRmseGrowthRatio = 0.10,
        double maxCorrelationDrop = 0.02)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(baseline);

        var assessment = new SimulationRegressionAssessment
        {
            Passed = true,
            ScenarioName = baseline.ScenarioName,
            Result = result
        };

        if (IsMetricRegressed(result.OverallMAE, baseline.OverallMAE, maxMaeGrowthRatio))
        {
            assessment.Failures.Add(
                $"Overall MAE regressed: {result.OverallMAE:F4} > baseline {baseline.OverallMAE:F4}");
        }

        if (IsMetricRegressed(result.OverallRMSE, baseline.OverallRMSE, maxRmseGrowthRatio))
        {
            assessment.Failures.Add(
                $"Overall RMSE regressed: {result.OverallRMSE:F4} > baseline {baseline.OverallRMSE:F4}");
        }

        // A NaN correlation on either side makes this comparison false, so it does not count as a
        // regression.
        if (baseline.OverallCorrelation - result.OverallCorrelation > maxCorrelationDrop)
        {
            assessment.Failures.Add(
                $"Overall correlation regressed: {result.OverallCorrelation:F4} < baseline {baseline.OverallCorrelation:F4}");
        }

        // Only parameters in the baseline are checked. Parameters new to the result are ignored.
        foreach (var pair in baseline.Parameters)
        {
            if (!result.ParameterMetrics.TryGetValue(pair.Key, out var currentMetrics))
            {
                assessment.Failures.Add($"Missing parameter in result: {pair.Key}");
                continue;
            }

            if (IsMetricRegressed(currentMetrics.MeanAbsoluteError, pair.Value.MeanAbsoluteError, maxMaeGrowthRatio))
            {
                assessment.Failures.Add(
                    $"{pair.Key}: MAE regressed ({currentMetrics.MeanAbsoluteError:F4} > {pair.Value.MeanAbsoluteError:F4})");
            }

            if (IsMetricRegressed(currentMetrics.RootMeanSquareError, pair.Value.RootMeanSquareError, maxRmseGrowthRatio))
            {
                assessment.Failures.Add(
                    $"{pair.Key}: RMSE regressed ({currentMetrics.RootMeanSquareError:F4} > {pair.Value.RootMeanSquareError:F4})");
            }

            if (pair.Value.CorrelationCoefficient - currentMetrics.CorrelationCoefficient > maxCorrelationDrop)
            {
                assessment.Failures.Add(
                    $"{pair.Key}: correlation regressed ({currentMetrics.CorrelationCoefficient:F4} < {pair.Value.CorrelationCoefficient:F4})");
            }
        }

        // Passed comes from the failures collected, not from the initial true.
        assessment.Passed = assessment.Failures.Count == 0;
        return assessment;
    }

    /// <summary>
    /// Convenience helper for scenario-based regression validation against a stored baseline.
    /// </summary>
    public SimulationRegressionAssessment RunScenarioAgainstBaseline(
        SimulationValidationScenario scenario,
        string baselinePath,
        double maxMaeGrowthRatio = 0.10,
        double maxRmseGrowthRatio = 0.10,
        double maxCorrelationDrop = 0.02)
    {
        var result = RunScenario(scenario);
        var baseline = LoadRegressionBaseline(baselinePath);
        return CompareToBaseline(result, baseline, maxMaeGrowthRatio, maxRmseGrowthRatio, maxCorrelationDrop);
    }

    /// <summary>
    /// Quick validation: Load simulation and real data, compare, and display results
    /// Useful for testing without generating report files
    /// </summary>
    public void QuickValidate(string realDataCsvPath, int compressorNumber = 1)
    {
        if (_logger?.CurrentFilePath is null)
        {
            Console.WriteLine("Error: No simulation data logged yet.");
            return;
        }

        // Stop logger temporarily to read current file
        var wasLogging = _logger.IsLogging;
        if (wasLogging)
            _logger.StopLogging();

        try
        {
            // Load both datasets
            var loader = new SystemDataLoader();
            var config = new SystemDataTableConfig { CompressorNumber = compressorNumber };

            var realData = loader.LoadFromCsv(realDataCsvPath, config);
            var simulatedData = loader.LoadFromCsv(_logger.CurrentFilePath, config);

            // Compare
            var result = _comparisonEngine.CompareData(realData, simulatedData);

            // Display results
            _reportGenerator.PrintReportToConsole(result);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Validation failed: {ex.Message}");
        }
        finally
        {
            if (wasLogging)
                _logger.StartLogging();
        }
    }

    /// <summary>
    /// Gets session summary with logging and validation info
    /// </summary>
    public string GetLoggingSummary()
    {
        return _logger?.GetSessionSummary() ?? "Logging not enabled";
    }

    /// <summary>
    /// With a zero or negative baseline, a ratio gives no tolerance, so any increase at all counts
    /// as a regression.
    /// </summary>
    private static bool IsMetricRegressed(double current, double baseline, double allowedGrowthRatio)
    {
        if (baseline <= 0)
        {
            return current > baseline;
        }

        return current > baseline * (1 + allowedGrowthRatio);
    }

    /// <summary>
    /// Cleanup: stop logging and close files
    /// </summary>
    public void Dispose()
    {
        _logger?.Dispose();
    }
}
