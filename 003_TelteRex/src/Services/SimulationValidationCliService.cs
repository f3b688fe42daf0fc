/*
 * Runs one of two command-line modes and returns an exit code. If any engineering-report option is
 * present, it builds an engineering validation report. Otherwise it loads the JSON scenario named
 * by --validation-scenario and resolves the scenario's paths against the scenario file's folder.
 * It then runs the comparison through SimulationValidationManager, optionally writes a per-state
 * report, saves or compares a regression baseline, and writes a text summary. Paths given on the
 * command line resolve against the working directory instead. Exit code 0 means passed, 1 means a
 * regression or a failed report, and 2 means bad input or an exception.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class SimulationValidationCliService
{
    /// <summary>
    /// Only WriteIndented is set, so property-name matching on read follows the System.Text.Json
    /// defaults.
    /// </summary>
    private static readonly JsonSerializerOptions ScenarioJsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Each option must appear as an exact, case-sensitive argument, so "--Validation-Scenario" is
    /// not recognised.
    /// </summary>
    public bool CanHandle(string[] args)
    {
        return HasOption(args, "--validation-scenario")
            || HasOption(args, "--model-validation-report")
            || HasOption(args, "--engineering-validation-report")
            || HasOption(args, "--model-validation-json");
    }

    public int Run(string[] args)
    {
        // The report options win, so if one of them appears alongside --validation-scenario, the
        // scenario is ignored.
        if (HasOption(args, "--model-validation-report") ||
            HasOption(args, "--engineering-validation-report") ||
            HasOption(args, "--model-validation-json"))
        {
            return RunEngineeringValidationReport(args);
        }

        var scenarioPath = GetOptionValue(args, "--validation-scenario");
        // GetOptionValue gives null when the option is absent or is the last argument, so both
        // cases end here with exit code 2.
        if (string.IsNullOrWhiteSpace(scenarioPath))
        {
            Console.WriteLine("Missing value for --validation-scenario");
            return 2;
        }

        if (!File.Exists(scenarioPath))
        {
            Console.WriteLine($"Scenario file not found: {scenarioPath}");
            return 2;
        }

        SimulationValidationScenario? scenario;
        try
        {
            var scenarioJson = File.ReadAllText(scenarioPath);
            // Read errors and malformed JSON share exit code 2, and no summary file is written for
            // them.
            scenario = JsonSerializer.Deserialize<SimulationValidationScenario>(scenarioJson, ScenarioJsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Could not read scenario: {scenarioPath}: {ex.Message}");
            return 2;
        }
        // Deserialize returns null when the file holds the JSON literal null.
        if (scenario is null)
        {
            Console.WriteLine($"Could not deserialize scenario: {scenarioPath}");
            return 2;
        }

        // GetDirectoryName returns null only for a root path, in which case the working directory
        // is used instead.
        var scenarioDirectory = Path.GetDirectoryName(Path.GetFullPath(scenarioPath)) ?? Directory.GetCurrentDirectory();
        try
        {
            // This rewrites the scenario's paths in place as absolute paths, so everything below
            // sees resolved values. It throws when a required path is blank.
            ResolveScenarioPaths(scenario, scenarioDirectory);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Validation failed: {ex.Message}");
            return 2;
        }

        var workingDirectory = Directory.GetCurrentDirectory();
        // Option values resolve against the working directory, not the scenario folder. For
        // example, running from C:\work with --save-baseline base.json gives C:\work\base.json.
        var saveBaselinePath = ResolveOptionalPath(GetOptionValue(args, "--save-baseline"), workingDirectory);
        var compareBaselinePath = ResolveOptionalPath(GetOptionValue(args, "--compare-baseline"), workingDirectory);
        var stateReportOutputPath = ResolveOptionalPath(GetOptionValue(args, "--state-report"), workingDirectory);
        if (!string.IsNullOrWhiteSpace(stateReportOutputPath))
        {
            // An already absolute --state-report path replaces any value from the scenario file.
            scenario.StateReportOutputPath = stateReportOutputPath;
        }
        var summaryOutputPath = ResolveOptionalPath(GetOptionValue(args, "--summary-output"), workingDirectory);
        if (string.IsNullOrWhiteSpace(summaryOutputPath))
        {
            // The summary path is chosen in order: --summary-output, then the scenario's
            // SummaryOutputPath, then an Output folder beside the scenario. For example,
            // C:\s\pump.json gives C:\s\Output\pump.validation-summary.txt.
            summaryOutputPath = !string.IsNullOrWhiteSpace(scenario.SummaryOutputPath)
                ? scenario.SummaryOutputPath
                : Path.Combine(scenarioDirectory, "Output", Path.GetFileNameWithoutExtension(Path.GetFullPath(scenarioPath)) + ".validation-summary.txt");
        }

        // Parent folders are created before any writing so that the report writers and
        // WriteSummary do not fail on a missing folder. The compare path is left out because it is
        // only read.
        EnsureParentDirectory(scenario.ReportOutputPath);
        EnsureParentDirectory(scenario.StateReportOutputPath);
        EnsureParentDirectory(saveBaselinePath);
        EnsureParentDirectory(summaryOutputPath);

        // The summary is built in memory and reaches disk only through WriteSummary.
        var summary = new StringBuilder();
        summary.AppendLine($"Scenario: {scenario.Name}");
        summary.AppendLine($"Real CSV: {scenario.RealDataCsvPath}");
        summary.AppendLine($"Simulated CSV: {scenario.SimulatedDataCsvPath}");
        summary.AppendLine($"Report: {scenario.ReportOutputPath}");
        if (!string.IsNullOrWhiteSpace(scenario.StateReportOutputPath))
        {
            summary.AppendLine($"State report: {scenario.StateReportOutputPath}");
        }
        if (!string.IsNullOrWhiteSpace(saveBaselinePath))
        {
            summary.AppendLine($"Save baseline: {saveBaselinePath}");
        }
        if (!string.IsNullOrWhiteSpace(compareBaselinePath))
        {
            summary.AppendLine($"Compare baseline: {compareBaselinePath}");
        }
        summary.AppendLine();

        // No logging settings are passed, so the manager creates no logger, and disposal at the
        // end of Run has nothing to close.
        using var manager = new SimulationValidationManager();

        try
        {
            Console.WriteLine($"Running validation scenario: {scenario.Name}");

            var result = manager.RunScenario(scenario);
            var resultLine = $"Validation complete: OverallMAE={result.OverallMAE:F4}, OverallRMSE={result.OverallRMSE:F4}, Correlation={result.OverallCorrelation:F4}";
            Console.WriteLine(resultLine);
            summary.AppendLine(resultLine);

            if (!string.IsNullOrWhiteSpace(scenario.StateReportOutputPath))
            {
                // A separate scenario carries the state report path as its ReportOutputPath, so
                // the per-state report does not overwrite the main report.
                manager.RunScenarioByState(new SimulationValidationScenario
                {
                    Name = scenario.Name,
                    RealDataCsvPath = scenario.RealDataCsvPath,
                    SimulatedDataCsvPath = scenario.SimulatedDataCsvPath,
                    ReportOutputPath = scenario.StateReportOutputPath,
                    CompressorNumber = scenario.CompressorNumber,
                });

                summary.AppendLine($"State validation report saved: {scenario.StateReportOutputPath}");
            }

            // The baseline is saved before any comparison. If both baseline options name the same
            // file, the comparison reads back the metrics just written.
            if (!string.IsNullOrWhiteSpace(saveBaselinePath))
            {
                var newBaseline = manager.CreateRegressionBaseline(result, scenario.Name);
                manager.SaveRegressionBaseline(newBaseline, saveBaselinePath);
                var savedBaselineLine = $"Saved regression baseline: {saveBaselinePath}";
                Console.WriteLine(savedBaselineLine);
                summary.AppendLine(savedBaselineLine);
            }

            // Without --compare-baseline the run exits 0 whatever the metric values are.
            if (string.IsNullOrWhiteSpace(compareBaselinePath))
            {
                WriteSummary(summaryOutputPath, summary);
                return 0;
            }

            var baseline = manager.LoadRegressionBaseline(compareBaselinePath);
            // Default tolerances let MAE and RMSE grow by 10% and correlation drop by 0.02. For
            // example, a baseline MAE of 0.5 fails only above 0.55.
            var assessment = manager.CompareToBaseline(result, baseline);

            if (assessment.Passed)
            {
                var passLine = $"Regression check passed against baseline: {compareBaselinePath}";
                Console.WriteLine(passLine);
                summary.AppendLine(passLine);
                WriteSummary(summaryOutputPath, summary);
                return 0;
            }

            var failLine = $"Regression check failed against baseline: {compareBaselinePath}";
            Console.WriteLine(failLine);
            summary.AppendLine(failLine);
            foreach (var failure in assessment.Failures)
            {
                Console.WriteLine($"  - {failure}");
                summary.AppendLine($"- {failure}");
            }

            WriteSummary(summaryOutputPath, summary);
            // Exit code 1 separates a regression from the errors that return 2.
            return 1;
        }
        catch (Exception ex)
        {
            // Any exception from the manager, including a missing baseline file, still writes the
            // summary with the error line appended.
            var errorLine = $"Validation failed: {ex.Message}";
            Console.WriteLine(errorLine);
            summary.AppendLine(errorLine);
            WriteSummary(summaryOutputPath, summary);
            return 2;
        }
    }

    /// <summary>
    /// The markdown report is always written, even when only --model-validation-json is given, so
    /// that case falls back to the default path. A null chiller model is passed through when
    /// --chiller-model is absent.
    /// </summary>
    private static int RunEngineeringValidationReport(string[] args)
    {
        var workingDirectory = Directory.GetCurrentDirectory();
        // An option given without a value yields null, so resolution falls through to the next
        // option or to the default.
        var markdownOutputPath = ResolveOptionalPath(GetOptionValue(args, "--model-validation-report"), workingDirectory)
            ?? ResolveOptionalPath(GetOptionValue(args, "--engineering-validation-report"), workingDirectory)
            ?? Path.Combine(ConfigPaths.Dir, "ReleaseValidation", "Output", "engineering-configuration-validation.md");
        var jsonOutputPath = ResolveOptionalPath(GetOptionValue(args, "--model-validation-json"), workingDirectory);
        var chillerModelName = GetOptionValue(args, "--chiller-model");

        try
        {
            var service = new EngineeringValidationReportService();
            var report = service.GenerateReport(chillerModelName);
            service.SaveMarkdownReport(report, markdownOutputPath);
            Console.WriteLine($"Engineering validation report saved: {markdownOutputPath}");

            if (!string.IsNullOrWhiteSpace(jsonOutputPath))
            {
                service.SaveJsonReport(report, jsonOutputPath);
                Console.WriteLine($"Engineering validation JSON saved: {jsonOutputPath}");
            }

            var summary = report.Summary;
            Console.WriteLine(
                $"Engineering validation complete: {summary.ErrorCount} errors, {summary.WarningCount} warnings, {summary.InfoCount} info.");
            // Exit code 1 is returned when the report does not pass, and exceptions below return
            // 2.
            return report.Passed ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Engineering validation failed: {ex.Message}");
            return 2;
        }
    }

    private static bool HasOption(string[] args, string optionName)
    {
        return Array.IndexOf(args, optionName) >= 0;
    }

    /// <summary>
    /// Only the first occurrence counts, and the next argument is taken as-is even if it starts
    /// with "--". For example, ["--validation-scenario", "a.json"] gives "a.json".
    /// </summary>
    private static string? GetOptionValue(string[] args, string optionName)
    {
        var optionIndex = Array.IndexOf(args, optionName);
        if (optionIndex < 0 || optionIndex + 1 >= args.Length)
        {
            return null;
        }

        return args[optionIndex + 1];
    }

    /// <summary>
    /// The two CSV paths and the report path are required. The state and summary paths are resolved
    /// only when present, so blank values stay blank for later fallbacks.
    /// </summary>
    private static void ResolveScenarioPaths(SimulationValidationScenario scenario, string scenarioDirectory)
    {
        scenario.RealDataCsvPath = ResolveRequiredPath(scenario.RealDataCsvPath, scenarioDirectory, nameof(scenario.RealDataCsvPath));
        scenario.SimulatedDataCsvPath = ResolveRequiredPath(scenario.SimulatedDataCsvPath, scenarioDirectory, nameof(scenario.SimulatedDataCsvPath));
        scenario.ReportOutputPath = ResolveRequiredPath(scenario.ReportOutputPath, scenarioDirectory, nameof(scenario.ReportOutputPath));
        if (!string.IsNullOrWhiteSpace(scenario.StateReportOutputPath))
        {
            scenario.StateReportOutputPath = ResolveRequiredPath(scenario.StateReportOutputPath, scenarioDirectory, nameof(scenario.StateReportOutputPath));
        }
        if (!string.IsNullOrWhiteSpace(scenario.SummaryOutputPath))
        {
            scenario.SummaryOutputPath = ResolveRequiredPath(scenario.SummaryOutputPath, scenarioDirectory, nameof(scenario.SummaryOutputPath));
        }
    }

    /// <summary>
    /// The property name in the message tells the user which scenario field is missing.
    /// </summary>
    private static string ResolveRequiredPath(string? path, string baseDirectory, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException($"{parameterName} is required in the validation scenario.");
        }

        return ResolveOptionalPath(path, baseDirectory)
            ?? throw new InvalidOperationException($"{parameterName} could not be resolved.");
    }

    /// <summary>
    /// A blank path gives null. Relative paths are joined to the base, and GetFullPath folds ".."
    /// segments, so base C:\s with "..\data\real.csv" gives C:\data\real.csv.
    /// </summary>
    private static string? ResolveOptionalPath(string? path, string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (!Path.IsPathRooted(path))
        {
            return Path.GetFullPath(Path.Combine(baseDirectory, path));
        }

        return Path.GetFullPath(path);
    }

    /// <summary>
    /// A bare file name has an empty directory part and is skipped. CreateDirectory builds every
    /// missing intermediate folder.
    /// </summary>
    private static void EnsureParentDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    /// <summary>
    /// This appends a footer with the local time and overwrites any existing file. It changes the
    /// builder, so each Run path calls it exactly once.
    /// </summary>
    private static void WriteSummary(string summaryOutputPath, StringBuilder summary)
    {
        summary.AppendLine();
        summary.AppendLine($"Completed at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        File.WriteAllText(summaryOutputPath, summary.ToString());
        Console.WriteLine($"Validation summary saved: {summaryOutputPath}");
    }
}
