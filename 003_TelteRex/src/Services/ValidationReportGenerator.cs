/*
 * Turns a ComparisonResult of simulated against real data into a boxed plain-text report, an HTML
 * page or a CSV table, and turns a set of per-state results into one combined text report. Each
 * public method builds its string with a private generator, then either prints it or writes it
 * with File.WriteAllText, which replaces any existing file. The text, state and HTML reports
 * compute accuracy in the same way: the plain mean of the parameters' AccuracyScore values,
 * converted to a letter by GetGradeLetter. The state report reuses the full text report once for
 * each state. The class holds no fields, so its methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TelteRex.Models;

namespace TelteRex.Services
{
    /// <summary>
    /// Generates human-readable reports from validation comparison results
    /// </summary>
    public class ValidationReportGenerator
    {
        /// <summary>
        /// Print a text report of the comparison results to the console
        /// </summary>
        public void PrintReportToConsole(ComparisonResult result)
        {
            Console.WriteLine(GenerateTextReport(result));
        }

        /// <summary>
        /// Save report to a file
        /// </summary>
        public void SaveReportToFile(ComparisonResult result, string outputPath)
        {
            var report = GenerateTextReport(result);
            // Encoding.UTF8 writes a byte-order mark at the start of the file; a missing directory
            // or an invalid path makes File.WriteAllText throw.
            File.WriteAllText(outputPath, report, Encoding.UTF8);
        }

        /// <summary>
        /// Save state-specific comparison report
        /// </summary>
        public void SaveStateComparisonReport(Dictionary<CompressorState, ComparisonResult> stateResults, string outputPath)
        {
            // An empty dictionary still produces a file with the banner, the timestamp and a
            // summary table that has no rows.
            var report = GenerateStateComparisonReport(stateResults);
            File.WriteAllText(outputPath, report, Encoding.UTF8);
        }

        /// <summary>
        /// Save HTML report (more visual format)
        /// </summary>
        public void SaveHtmlReport(ComparisonResult result, string outputPath)
        {
            // The HTML holds only the summary cards and one table row per parameter; warnings,
            // sample counts, value ranges and the interpretation guide from the text report are
            // left out.
            var html = GenerateHtmlReport(result);
            File.WriteAllText(outputPath, html, Encoding.UTF8);
        }

        /// <summary>
        /// Export compact CSV metrics file for deep engineer analysis in spreadsheets
        /// </summary>
        public void ExportMetricsToCsv(ComparisonResult result, string outputPath)
        {
            // Unlike the text report, the CSV writes MAPE even when it is zero and rounds accuracy
            // scores to two decimals instead of one.
            var csv = GenerateCsvMetrics(result);
            File.WriteAllText(outputPath, csv, Encoding.UTF8);
        }

        private string GenerateTextReport(ComparisonResult result)
        {
            var sb = new StringBuilder();
            sb.AppendLine("╔═══════════════════════════════════════════════════════════════════════╗");
            sb.AppendLine("║              SIMULATION VALIDATION REPORT                             ║");
            sb.AppendLine("╚═══════════════════════════════════════════════════════════════════════╝");
            sb.AppendLine();
            
            // DateTime.Now gives local time, so two reports of the same result differ on this
            // line.
            sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // F0 rounds the duration to whole milliseconds, so 12.6 ms prints as 13.
            sb.AppendLine($"Duration: {result.Duration.TotalMilliseconds:F0} ms");
            if (result.CompressorState.HasValue)
            {
                sb.AppendLine($"Compressor State: {result.CompressorState.Value}");
            }
            sb.AppendLine();

            // Overall Statistics
            sb.AppendLine("─────────────────────────────────────────────────────────────────────────");
            sb.AppendLine("DATA SUMMARY");
            sb.AppendLine("─────────────────────────────────────────────────────────────────────────");
            // ",10" right-aligns the number in a 10-character column, and N0 adds group separators
            // from the current culture, so 12345 prints as "    12,345" under an English culture.
            sb.AppendLine($"Real data points:      {result.RealDataPointCount,10:N0}");
            sb.AppendLine($"Simulated data points: {result.SimulatedDataPointCount,10:N0}");
            sb.AppendLine($"Aligned data points:   {result.AlignedDataPointCount,10:N0}");
            // The parameter count has no N0 format, so it never gets a group separator.
            sb.AppendLine($"Parameters compared:   {result.ComparedParameters.Count,10}");
            sb.AppendLine();

            // Overall Metrics
            sb.AppendLine("─────────────────────────────────────────────────────────────────────────");
            sb.AppendLine("OVERALL METRICS (Averaged Across All Parameters)");
            sb.AppendLine("─────────────────────────────────────────────────────────────────────────");
            // Overall MAE, RMSE and correlation come precomputed on the result; this method only
            // formats them.
            sb.AppendLine($"Mean Absolute Error (MAE):       {result.OverallMAE,10:F4}");
            sb.AppendLine($"Root Mean Square Error (RMSE):   {result.OverallRMSE,10:F4}");
            sb.AppendLine($"Correlation Coefficient:         {result.OverallCorrelation,10:F4}");
            sb.AppendLine();

            // Calculate overall accuracy score
            var avgAccuracy = result.ParameterMetrics.Values.Any()
                ? result.ParameterMetrics.Values.Average(m => m.AccuracyScore)
                : 0;
            var grade = GetGradeLetter(avgAccuracy);
            sb.AppendLine($"Overall Accuracy Score: {avgAccuracy:F1}% ({grade})");
            sb.AppendLine();

            // Parameter-specific metrics
            sb.AppendLine("─────────────────────────────────────────────────────────────────────────");
            sb.AppendLine("PARAMETER-SPECIFIC METRICS");
            sb.AppendLine("─────────────────────────────────────────────────────────────────────────");
            sb.AppendLine();

            // Ascending order puts the worst-scoring parameters first here, while the HTML table
            // sorts the other way.
            var sortedMetrics = result.ParameterMetrics.Values
                .OrderBy(m => m.AccuracyScore)
                .ToList();

            foreach (var metric in sortedMetrics)
            {
                sb.AppendLine($"Parameter: {metric.ParameterName}");
                sb.AppendLine($"  Samples:              {metric.SampleCount,10:N0}");
                sb.AppendLine($"  MAE:                  {metric.MeanAbsoluteError,10:F4}");
                sb.AppendLine($"  RMSE:                 {metric.RootMeanSquareError,10:F4}");
                sb.AppendLine($"  Max Error:            {metric.MaxAbsoluteError,10:F4}");
                sb.AppendLine($"  Mean Error (Bias):    {metric.MeanError,10:F4}");
                sb.AppendLine($"  Std Dev:              {metric.StandardDeviation,10:F4}");
                // The MAPE line is printed only for a positive value, so a zero or negative MAPE
                // hides it; the CSV writes it in every case.
                if (metric.MeanAbsolutePercentageError > 0)
                    sb.AppendLine($"  MAPE:                 {metric.MeanAbsolutePercentageError,10:F2}%");
                sb.AppendLine($"  Correlation (R):      {metric.CorrelationCoefficient,10:F4}");
                sb.AppendLine($"  R-Squared (R²):       {metric.RSquared,10:F4}");
                // The ranges are tuples read through their min and max names and printed to two
                // decimals.
                sb.AppendLine($"  Real Range:           [{metric.RealValueRange.min:F2}, {metric.RealValueRange.max:F2}]");
                sb.AppendLine($"  Sim Range:            [{metric.SimulatedValueRange.min:F2}, {metric.SimulatedValueRange.max:F2}]");
                
                var paramGrade = GetGradeLetter(metric.AccuracyScore);
                sb.AppendLine($"  Accuracy Score:       {metric.AccuracyScore,10:F1}% ({paramGrade})");
                sb.AppendLine();
            }

            // Warnings
            if (result.Warnings.Count > 0)
            {
                sb.AppendLine("─────────────────────────────────────────────────────────────────────────");
                sb.AppendLine("WARNINGS");
                sb.AppendLine("─────────────────────────────────────────────────────────────────────────");
                foreach (var warning in result.Warnings)
                {
                    sb.AppendLine($"  ⚠ {warning}");
                }
                sb.AppendLine();
            }

            // Interpretation Guide
            sb.AppendLine("─────────────────────────────────────────────────────────────────────────");
            sb.AppendLine("INTERPRETATION GUIDE");
            sb.AppendLine("─────────────────────────────────────────────────────────────────────────");
            // These bands repeat the thresholds in GetGradeLetter; change both together or the
            // printed guide will disagree with the grades.
            sb.AppendLine("Accuracy Score: A (90-100%) | B (80-90%) | C (70-80%) | D (60-70%) | F (<60%)");
            // No code here grades correlation; these bands are guidance text only.
            sb.AppendLine("Correlation: >0.9 Excellent | 0.7-0.9 Good | 0.5-0.7 Moderate | <0.5 Poor");
            sb.AppendLine("R-Squared: Proportion of variance explained (0-1, higher is better)");
            sb.AppendLine("MAE/RMSE: Lower is better (compare to real value range for context)");
            sb.AppendLine("Mean Error: Positive = overestimation, Negative = underestimation");
            sb.AppendLine();

            return sb.ToString();
        }

        private string GenerateStateComparisonReport(Dictionary<CompressorState, ComparisonResult> stateResults)
        {
            var sb = new StringBuilder();
            sb.AppendLine("╔═══════════════════════════════════════════════════════════════════════╗");
            sb.AppendLine("║          STATE-SPECIFIC SIMULATION VALIDATION REPORT                  ║");
            sb.AppendLine("╚═══════════════════════════════════════════════════════════════════════╝");
            sb.AppendLine();
            sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            // Summary table
            sb.AppendLine("─────────────────────────────────────────────────────────────────────────");
            sb.AppendLine("STATE SUMMARY");
            sb.AppendLine("─────────────────────────────────────────────────────────────────────────");
            // Header widths match the row format below: State left-aligned in 20 characters and
            // each other column right-aligned in 10, except Score, which takes 9 characters plus
            // the % sign.
            sb.AppendLine($"{"State",-20} {"Points",10} {"MAE",10} {"RMSE",10} {"Corr",10} {"Score",10}");
            sb.AppendLine("─────────────────────────────────────────────────────────────────────────");

            // Sorting by the CompressorState key compares the enum's numeric values, so states
            // appear in that order and not alphabetically.
            foreach (var (state, result) in stateResults.OrderBy(kvp => kvp.Key))
            {
                // The score uses the same unweighted mean as the text report, with 0 when a state
                // has no parameters.
                var avgScore = result.ParameterMetrics.Values.Any() 
                    ? result.ParameterMetrics.Values.Average(m => m.AccuracyScore) 
                    : 0;
                    
                // The Points column shows the aligned count, not the real or simulated count.
                sb.AppendLine($"{state,-20} {result.AlignedDataPointCount,10:N0} {result.OverallMAE,10:F4} {result.OverallRMSE,10:F4} {result.OverallCorrelation,10:F4} {avgScore,9:F1}%");
            }
            sb.AppendLine();

            // Detailed report for each state
            foreach (var (state, result) in stateResults.OrderBy(kvp => kvp.Key))
            {
                sb.AppendLine();
                sb.AppendLine("═════════════════════════════════════════════════════════════════════════");
                sb.AppendLine($"STATE: {state}");
                sb.AppendLine("═════════════════════════════════════════════════════════════════════════");
                sb.AppendLine();
                // Each nested text report prints its own banner, Generated time and, if set,
                // Compressor State, so those lines repeat under every state heading.
                sb.Append(GenerateTextReport(result));
            }

            return sb.ToString();
        }

        private string GenerateHtmlReport(ComparisonResult result)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html>");
            sb.AppendLine("<head>");
            // The declared charset matches the UTF-8 encoding that SaveHtmlReport writes with, so
            // the "²" in the R² header displays correctly.
            sb.AppendLine("    <meta charset=\"UTF-8\">");
            sb.AppendLine("    <title>Simulation Validation Report</title>");
            sb.AppendLine("    <style>");
            sb.AppendLine("        body { font-family: 'Segoe UI', Arial, sans-serif; margin: 20px; background: #f5f5f5; }");
            sb.AppendLine("        .container { max-width: 1200px; margin: auto; background: white; padding: 30px; box-shadow: 0 2px 8px rgba(0,0,0,0.1); }");
            sb.AppendLine("        h1 { color: #2c3e50; border-bottom: 3px solid #3498db; padding-bottom: 10px; }");
            sb.AppendLine("        h2 { color: #34495e; margin-top: 30px; }");
            sb.AppendLine("        .metric-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(250px, 1fr)); gap: 15px; margin: 20px 0; }");
            sb.AppendLine("        .metric-card { background: #ecf0f1; padding: 15px; border-radius: 8px; border-left: 4px solid #3498db; }");
            sb.AppendLine("        .metric-card h3 { margin: 0 0 10px 0; font-size: 14px; color: #7f8c8d; }");
            sb.AppendLine("        .metric-card .value { font-size: 24px; font-weight: bold; color: #2c3e50; }");
            sb.AppendLine("        table { width: 100%; border-collapse: collapse; margin: 20px 0; }");
            sb.AppendLine("        th, td { padding: 12px; text-align: left; border-bottom: 1px solid #ddd; }");
            sb.AppendLine("        th { background: #34495e; color: white; }");
            sb.AppendLine("        tr:hover { background: #f8f9fa; }");
            sb.AppendLine("        .grade-A { color: #27ae60; font-weight: bold; }");
            sb.AppendLine("        .grade-B { color: #2ecc71; font-weight: bold; }");
            sb.AppendLine("        .grade-C { color: #f39c12; font-weight: bold; }");
            sb.AppendLine("        .grade-D { color: #e67e22; font-weight: bold; }");
            sb.AppendLine("        .grade-F { color: #e74c3c; font-weight: bold; }");
            sb.AppendLine("    </style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("    <div class=\"container\">");
            sb.AppendLine("        <h1>Simulation Validation Report</h1>");
            sb.AppendLine($"        <p>Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");
            if (result.CompressorState.HasValue)
            {
                sb.AppendLine($"        <p><strong>State:</strong> {result.CompressorState.Value}</p>");
            }

            // Overall metrics
            sb.AppendLine("        <h2>Overall Metrics</h2>");
            sb.AppendLine("        <div class=\"metric-grid\">");
            
            // Computed in the same way as in the text report, so both formats show the same
            // overall score for one result.
            var avgAccuracy = result.ParameterMetrics.Values.Any()
                ? result.ParameterMetrics.Values.Average(m => m.AccuracyScore)
                : 0;
            var grade = GetGradeLetter(avgAccuracy);
            
            sb.AppendLine($"            <div class=\"metric-card\">");
            sb.AppendLine($"                <h3>Accuracy Score</h3>");
            // The grade letter doubles as a CSS class suffix and selects one of the grade-A to
            // grade-F colour rules in the style block; GetGradeLetter returns only those five
            // letters, so every value has a matching rule.
            sb.AppendLine($"                <div class=\"value grade-{grade}\">{avgAccuracy:F1}% ({grade})</div>");
            sb.AppendLine($"            </div>");
            
            sb.AppendLine($"            <div class=\"metric-card\">");
            sb.AppendLine($"                <h3>Mean Absolute Error</h3>");
            sb.AppendLine($"                <div class=\"value\">{result.OverallMAE:F4}</div>");
            sb.AppendLine($"            </div>");
            
            sb.AppendLine($"            <div class=\"metric-card\">");
            sb.AppendLine($"                <h3>RMSE</h3>");
            sb.AppendLine($"                <div class=\"value\">{result.OverallRMSE:F4}</div>");
            sb.AppendLine($"            </div>");
            
            sb.AppendLine($"            <div class=\"metric-card\">");
            sb.AppendLine($"                <h3>Correlation</h3>");
            sb.AppendLine($"                <div class=\"value\">{result.OverallCorrelation:F4}</div>");
            sb.AppendLine($"            </div>");
            
            sb.AppendLine($"            <div class=\"metric-card\">");
            sb.AppendLine($"                <h3>Aligned Points</h3>");
            sb.AppendLine($"                <div class=\"value\">{result.AlignedDataPointCount:N0}</div>");
            sb.AppendLine($"            </div>");
            
            sb.AppendLine("        </div>");

            // Parameter table
            sb.AppendLine("        <h2>Parameter Details</h2>");
            sb.AppendLine("        <table>");
            sb.AppendLine("            <tr>");
            sb.AppendLine("                <th>Parameter</th>");
            sb.AppendLine("                <th>MAE</th>");
            sb.AppendLine("                <th>RMSE</th>");
            sb.AppendLine("                <th>Correlation</th>");
            sb.AppendLine("                <th>R²</th>");
            sb.AppendLine("                <th>Score</th>");
            sb.AppendLine("            </tr>");

            // Descending order puts the best parameters at the top of the table, the reverse of
            // the text report.
            var sortedMetrics = result.ParameterMetrics.Values
                .OrderByDescending(m => m.AccuracyScore)
                .ToList();

            foreach (var metric in sortedMetrics)
            {
                var paramGrade = GetGradeLetter(metric.AccuracyScore);
                sb.AppendLine("            <tr>");
                sb.AppendLine($"                <td><strong>{metric.ParameterName}</strong></td>");
                sb.AppendLine($"                <td>{metric.MeanAbsoluteError:F4}</td>");
                sb.AppendLine($"                <td>{metric.RootMeanSquareError:F4}</td>");
                sb.AppendLine($"                <td>{metric.CorrelationCoefficient:F4}</td>");
                sb.AppendLine($"                <td>{metric.RSquared:F4}</td>");
                // Each score cell gets its own grade class, so colours follow the parameter's
                // grade and not the overall one.
                sb.AppendLine($"                <td class=\"grade-{paramGrade}\">{metric.AccuracyScore:F1}% ({paramGrade})</td>");
                sb.AppendLine("            </tr>");
            }

            // The page ends after the table, with no warnings section.
            sb.AppendLine("        </table>");
            sb.AppendLine("    </div>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            return sb.ToString();
        }

        /// <summary>
        /// Rows are sorted by name so exports can be compared with a diff. Names are not quoted, so
        /// a comma in a name shifts the columns. Numbers use the invariant culture, so the
        /// decimal separator is always a period.
        /// </summary>
        private string GenerateCsvMetrics(ComparisonResult result)
        {
            var sb = new StringBuilder();
            // The header's eleven columns are in the same order as the eleven values in each row
            // below; keep them in step when adding or removing a field.
            sb.AppendLine("Parameter,SampleCount,MAE,RMSE,MaxError,MeanError,StdDev,MAPE,Correlation,RSquared,AccuracyScore");
            // OrderBy on strings uses the current culture's comparison, so the row order can
            // differ between machines that run under different cultures.
            foreach (var metric in result.ParameterMetrics.Values.OrderBy(m => m.ParameterName))
            {
                // Error metrics get six decimals and the score two, so 87.456 is written as 87.46;
                // an empty ParameterMetrics produces a file with only the header line.
                sb.AppendLine(FormattableString.Invariant($"{metric.ParameterName},{metric.SampleCount},{metric.MeanAbsoluteError:F6},{metric.RootMeanSquareError:F6},{metric.MaxAbsoluteError:F6},{metric.MeanError:F6},{metric.StandardDeviation:F6},{metric.MeanAbsolutePercentageError:F6},{metric.CorrelationCoefficient:F6},{metric.RSquared:F6},{metric.AccuracyScore:F2}"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Thresholds are inclusive lower bounds checked from the top: 90 gives A, 89.99 gives B,
        /// and any score below 60, including negative ones, gives F. A NaN score fails every
        /// comparison and also gives F.
        /// </summary>
        private string GetGradeLetter(double score)
        {
            if (score >= 90) return "A";
            if (score >= 80) return "B";
            if (score >= 70) return "C";
            if (score >= 60) return "D";
            return "F";
        }
    }
}
