using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Compares real system data with simulated data to assess simulation accuracy
/// and validate parameter identification results
/// </summary>
public class DataComparisonEngine
{
    /// <summary>
    /// Compare real data against simulated data and compute accuracy metrics
    /// </summary>
    public ComparisonResult CompareData(SystemDataTable realData, SystemDataTable simulatedData, List<string>? parametersToCompare = null)
    {
        // StartTime is stamped before any work, so Duration covers alignment and every parameter's
        // metrics.
        var result = new ComparisonResult
        {
            StartTime = DateTime.Now,
            RealDataPointCount = realData.DataPoints.Count,
            SimulatedDataPointCount = simulatedData.DataPoints.Count
        };

        // Find common columns
        var realColumns = new HashSet<string>(realData.Columns);
        var simColumns = new HashSet<string>(simulatedData.Columns);
        // Columns present in only one table are never compared; a requested parameter missing from
        // either table is dropped silently rather than reported.
        var commonColumns = realColumns.Intersect(simColumns).ToList();

        if (parametersToCompare != null)
        {
            // The caller's list can only narrow the common set, never add to it; an empty list
            // leaves nothing to compare.
            commonColumns = commonColumns.Intersect(parametersToCompare).ToList();
        }

        result.ComparedParameters = commonColumns;

        // Align time series data points
        var alignedPairs = AlignDataPointsByTime(realData, simulatedData);
        result.AlignedDataPointCount = alignedPairs.Count;

        // With no pairs, the result carries counts and a warning but no metrics, and the overall
        // scores stay at zero.
        if (alignedPairs.Count == 0)
        {
            result.Warnings.Add("No aligned data points found - time ranges don't overlap");
            return result;
        }

        // Compute metrics for each parameter
        foreach (var param in commonColumns)
        {
            var metrics = ComputeParameterMetrics(param, alignedPairs);
            result.ParameterMetrics[param] = metrics;
        }

        // Compute overall metrics
        if (result.ParameterMetrics.Count > 0)
        {
            result.OverallMAE = result.ParameterMetrics.Values.Average(m => m.MeanAbsoluteError);
            // Overall RMSE is the root of the mean squared RMSE, not the mean of the RMSEs. Example: 1
            // and 3 give sqrt((1+9)/2) = 2.24, not 2.
            result.OverallRMSE = Math.Sqrt(result.ParameterMetrics.Values.Average(m => m.RootMeanSquareError * m.RootMeanSquareError));
            // A parameter with no usable samples still adds its zero scores here, lowering every
            // average. If no columns are common, the overall scores stay at zero.
            result.OverallCorrelation = result.ParameterMetrics.Values.Average(m => m.CorrelationCoefficient);
        }

        result.EndTime = DateTime.Now;
        return result;
    }

    /// <summary>
    /// Compare filtered by compressor state
    /// </summary>
    public Dictionary<CompressorState, ComparisonResult> CompareDataByState(
        SystemDataTable realData,
        SystemDataTable simulatedData,
        string stateColumn = "CompressorState")
    {
        var results = new Dictionary<CompressorState, ComparisonResult>();

        // Group data by compressor state
        var realByState = GroupByState(realData, stateColumn);
        var simByState = GroupByState(simulatedData, stateColumn);

        // A state seen in only one table is skipped, so it gets no entry in the returned
        // dictionary.
        foreach (var state in realByState.Keys.Union(simByState.Keys).ToList())
        {
            if (realByState.ContainsKey(state) && simByState.ContainsKey(state))
            {
                var realStateData = realByState[state];
                var simStateData = simByState[state];

                // Each state runs a full comparison on its own subset, so alignment only ever
                // matches points of the same state.
                var comparison = CompareData(realStateData, simStateData);
                comparison.CompressorState = state;
                results[state] = comparison;
            }
        }

        return results;
    }

    /// <summary>
    /// Align data points by time (match timestamps within tolerance)
    /// </summary>
    private List<(SystemDataPoint Real, SystemDataPoint Simulated)> AlignDataPointsByTime(
        SystemDataTable realData,
        SystemDataTable simulatedData)
    {
        var pairs = new List<(SystemDataPoint, SystemDataPoint)>();

        // Every simulated point is sorted for each real point, so cost grows as real count times
        // simulated count times log of that.
        foreach (var realPoint in realData.DataPoints)
        {
            // Find matching point in simulated data within 1-second tolerance
            var simPoint = simulatedData.DataPoints
                .OrderBy(sp => Math.Abs(sp.TimeSeconds - realPoint.TimeSeconds))
                .FirstOrDefault();

            // Pairing is nearest-in-time within 1 second; one simulated point may pair with
            // several real points.
            if (simPoint != null && Math.Abs(simPoint.TimeSeconds - realPoint.TimeSeconds) <= 1.0)
            {
                pairs.Add((realPoint, simPoint));
            }
        }

        return pairs;
    }

    /// <summary>
    /// Compute detailed metrics for a single parameter
    /// </summary>
    private ParameterMetrics ComputeParameterMetrics(
        string parameter,
        List<(SystemDataPoint Real, SystemDataPoint Simulated)> alignedPairs)
    {
        var metrics = new ParameterMetrics { ParameterName = parameter };

        // Extract parameter values
        var errors = new List<double>();
        var realValues = new List<double>();
        var simulatedValues = new List<double>();

        foreach (var (real, sim) in alignedPairs)
        {
            var realVal = real.GetValue(parameter);
            var simVal = sim.GetValue(parameter);

            // A pair is used only when both sides have a value, so each parameter may have its own
            // SampleCount.
            if (realVal.HasValue && simVal.HasValue)
            {
                // Errors are simulated minus real, so a positive MeanError means the simulation
                // reads high.
                var error = simVal.Value - realVal.Value;
                errors.Add(error);
                realValues.Add(realVal.Value);
                simulatedValues.Add(simVal.Value);
            }
        }

        // With no valid samples, every metric stays at its default of zero.
        if (errors.Count == 0)
        {
            return metrics;
        }

        // Compute metrics
        metrics.SampleCount = errors.Count;
        metrics.MeanAbsoluteError = errors.Average(Math.Abs);
        metrics.RootMeanSquareError = Math.Sqrt(errors.Average(e => e * e));
        metrics.MaxAbsoluteError = errors.Max(Math.Abs);
        metrics.MeanError = errors.Average();
        metrics.StandardDeviation = ComputeStandardDeviation(errors);

        // Percentage error
        if (Math.Abs(realValues.Average()) > 1e-6)
        {
            // Samples with a real value near zero add 0% but still count in the divisor, which
            // lowers the percentage. Example: errors 10% and a zero-real sample give 5%.
            metrics.MeanAbsolutePercentageError = errors.Zip(realValues, (err, real) =>
                Math.Abs(real) > 1e-6 ? Math.Abs(err / real) * 100.0 : 0.0).Average();
        }

        // Correlation
        metrics.CorrelationCoefficient = ComputeCorrelation(realValues, simulatedValues);

        // R-squared
        metrics.RSquared = metrics.CorrelationCoefficient * metrics.CorrelationCoefficient;

        // Value ranges
        metrics.RealValueRange = (realValues.Min(), realValues.Max());
        metrics.SimulatedValueRange = (simulatedValues.Min(), simulatedValues.Max());

        return metrics;
    }

    /// <summary>
    /// Compute standard deviation of values
    /// </summary>
    private double ComputeStandardDeviation(List<double> values)
    {
        if (values.Count < 2)
            return 0.0;

        var mean = values.Average();
        // Population variance (divides by n), not sample variance.
        var sumSquaredDiff = values.Average(v => (v - mean) * (v - mean));
        return Math.Sqrt(sumSquaredDiff);
    }

    /// <summary>
    /// Compute Pearson correlation coefficient
    /// </summary>
    private double ComputeCorrelation(List<double> x, List<double> y)
    {
        if (x.Count != y.Count || x.Count < 2)
            return 0.0;

        var n = x.Count;
        var meanX = x.Average();
        var meanY = y.Average();

        // Dividing by n matches the population deviations below, so the result is Pearson r.
        var numerator = x.Zip(y, (xi, yi) => (xi - meanX) * (yi - meanY)).Sum() / n;
        var denomX = Math.Sqrt(x.Average(xi => (xi - meanX) * (xi - meanX)));
        var denomY = Math.Sqrt(y.Average(yi => (yi - meanY) * (yi - meanY)));

        // A constant series has no defined correlation and gets 0.
        if (denomX < 1e-10 || denomY < 1e-10)
            return 0.0;

        return numerator / (denomX * denomY);
    }

    /// <summary>
    /// Group data points by compressor state
    /// </summary>
    private Dictionary<CompressorState, SystemDataTable> GroupByState(SystemDataTable data, string stateColumn)
    {
        var groups = new Dictionary<CompressorState, SystemDataTable>();

        foreach (var point in data.DataPoints)
        {
            var stateVal = point.GetValue(stateColumn);
            if (stateVal.HasValue)
            {
                // The state value is truncated to an int before the cast; a value with no matching
                // enum member still forms its own group.
                var state = (CompressorState)(int)stateVal.Value;

                if (!groups.ContainsKey(state))
                {
                    // Each group shares the source Metadata instance; only the column list is
                    // copied.
                    groups[state] = new SystemDataTable
                    {
                        Columns = new List<string>(data.Columns),
                        Metadata = data.Metadata
                    };
                }

                groups[state].DataPoints.Add(point);
            }
        }

        return groups;
    }
}

/// <summary>
/// Complete comparison result with per-parameter metrics
/// </summary>
public class ComparisonResult
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public TimeSpan Duration => EndTime - StartTime;

    /// <summary>Number of data points in the real data</summary>
    public int RealDataPointCount { get; set; }

    /// <summary>Number of data points in simulated data</summary>
    public int SimulatedDataPointCount { get; set; }

    /// <summary>Number of aligned pairs used for comparison</summary>
    public int AlignedDataPointCount { get; set; }

    /// <summary>Optional state filter for state-specific comparison</summary>
    public CompressorState? CompressorState { get; set; }

    /// <summary>Parameters that were compared</summary>
    public List<string> ComparedParameters { get; set; } = new();

    /// <summary>Per-parameter accuracy metrics</summary>
    public Dictionary<string, ParameterMetrics> ParameterMetrics { get; set; } = new();

    /// <summary>Overall Mean Absolute Error across all parameters</summary>
    public double OverallMAE { get; set; }

    /// <summary>Overall Root Mean Square Error across all parameters</summary>
    public double OverallRMSE { get; set; }

    /// <summary>Overall correlation coefficient</summary>
    public double OverallCorrelation { get; set; }

    /// <summary>Any warnings or issues during comparison</summary>
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Accuracy metrics for a single parameter
/// </summary>
public class ParameterMetrics
{
    public string ParameterName { get; set; } = "";

    /// <summary>Number of paired samples</summary>
    public int SampleCount { get; set; }

    /// <summary>Mean Absolute Error: (1/n) * Σ|error_i|</summary>
    public double MeanAbsoluteError { get; set; }

    /// <summary>Root Mean Squared Error: sqrt((1/n) * Σerror_i²)</summary>
    public double RootMeanSquareError { get; set; }

    /// <summary>Maximum absolute error</summary>
    public double MaxAbsoluteError { get; set; }

    /// <summary>Mean error (bias)</summary>
    public double MeanError { get; set; }

    /// <summary>Standard deviation of errors</summary>
    public double StandardDeviation { get; set; }

    /// <summary>Mean Absolute Percentage Error (near-zero real values count as zero)</summary>
    public double MeanAbsolutePercentageError { get; set; }

    /// <summary>Pearson correlation coefficient (-1 to 1)</summary>
    public double CorrelationCoefficient { get; set; }

    /// <summary>R² (coefficient of determination)</summary>
    public double RSquared { get; set; }

    /// <summary>Range of real values (min, max)</summary>
    public (double min, double max) RealValueRange { get; set; }

    /// <summary>Range of simulated values (min, max)</summary>
    public (double min, double max) SimulatedValueRange { get; set; }

    /// <summary>Overall accuracy score (0-100, higher is better)</summary>
    public double AccuracyScore
    {
        get
        {
            // Combine R², RMSE-based score for accuracy assessment
            var correlationScore = Math.Max(0, RSquared * 100);
            var rangeDifference = RealValueRange.max - RealValueRange.min;

            // Flat real data cannot scale the RMSE, so only the correlation part is returned.
            if (rangeDifference < 1e-6)
                return correlationScore;

            var normalizedRMSE = RootMeanSquareError / rangeDifference;
            // Example: RMSE 2 over a range of 10 gives 80; an RMSE at or above the range scores 0.
            var rmseScore = Math.Max(0, (1.0 - normalizedRMSE) * 100);

            return (correlationScore + rmseScore) / 2;
        }
    }
}
