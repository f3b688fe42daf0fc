/*
 * Drives the simulation validation command-line tool through temporary folders and checks its exit
 * codes and output files. Two helpers write a suction-pressure CSV and a scenario JSON that points
 * at a real CSV and a simulated CSV in the same folder. The tests then run the tool to save a
 * baseline, compare against it, reject bad input and write the engineering report. Across these
 * tests, exit code 0 means passed, 1 means the checks failed or regressed, and 2 means the input
 * could not be read.
 */
using System.Text.Json;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// The simulation validation tool as App.OnStartup runs it: CanHandle, then Run with the scenario,
/// baseline and report options.
/// </summary>
public class SimulationValidationToolTests
{
    /// <summary>
    /// Writes a header row and then one row per pressure, one second apart. Index 0 with value 50.5
    /// gives "1/2/2026 10:00:00,50.5".
    /// </summary>
    private static string Csv(string directory, string name, params double[] pressures)
    {
        var path = Path.Combine(directory, name);
        // Invariant formatting keeps a decimal point under any culture. A comma decimal, as in
        // de-DE, would split the value into an extra column.
        var lines = pressures.Select((value, index) => $"1/2/2026 10:00:{index:00},{value.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        File.WriteAllLines(path, lines.Prepend("Date Time,Suction Pressure"));
        return path;
    }

    /// <summary>
    /// The real-data and report paths are relative. The test below expects the report inside the
    /// scenario's own folder, under Output.
    /// </summary>
    private static string Scenario(string directory, string simulatedCsv)
    {
        var path = Path.Combine(directory, "scenario.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new SimulationValidationScenario
        {
            Name = "suction",
            RealDataCsvPath = "real.csv",
            SimulatedDataCsvPath = simulatedCsv,
            ReportOutputPath = "Output/report.txt"
        }));
        return path;
    }

    [Fact]
    public void A_scenario_saves_its_baseline_passes_against_it_and_fails_once_the_simulation_drifts()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // The close simulation is off by 0.5 at every sample. The drift simulation is off by 5, 6,
        // 7, 8 and 9.
        Csv(directory, "real.csv", 50, 52, 54, 56, 58);
        Csv(directory, "close.csv", 50.5, 52.5, 54.5, 56.5, 58.5);
        Csv(directory, "drift.csv", 55, 58, 61, 64, 67);
        var baseline = Path.Combine(directory, "baseline.json");
        var tool = new SimulationValidationCliService();

        // The baseline is saved from the close run, so a later comparison measures how far a run
        // has moved from that result.
        string[] save = ["--validation-scenario", Scenario(directory, "close.csv"), "--save-baseline", baseline];
        Assert.True(tool.CanHandle(save));
        Assert.Equal(0, tool.Run(save));
        Assert.Contains("Suction Pressure", File.ReadAllText(Path.Combine(directory, "Output", "report.txt")));
        Assert.Equal("suction", JsonSerializer.Deserialize<SimulationRegressionBaseline>(File.ReadAllText(baseline))!.ScenarioName);

        // Each Scenario call rewrites scenario.json, so this run compares the same close data
        // against its own baseline and passes.
        Assert.Equal(0, tool.Run(["--validation-scenario", Scenario(directory, "close.csv"), "--compare-baseline", baseline]));
        // The drift file moves the error well beyond the baseline, so the comparison exits with 1.
        // The summary file is named after the scenario file.
        Assert.Equal(1, tool.Run(["--validation-scenario", Scenario(directory, "drift.csv"), "--compare-baseline", baseline]));
        Assert.Contains("regressed", File.ReadAllText(Path.Combine(directory, "Output", "scenario.validation-summary.txt")));
    }

    [Fact]
    public void A_missing_scenario_file_gives_the_input_error_exit()
    {
        // The name sits in a new, empty temporary folder, so the file cannot exist.
        var missing = Path.Combine(Directory.CreateTempSubdirectory().FullName, "none.json");
        Assert.Equal(2, new SimulationValidationCliService().Run(["--validation-scenario", missing]));
    }

    [Fact]
    public void A_scenario_without_its_csv_paths_or_with_broken_json_gives_the_input_error_exit()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var empty = Path.Combine(directory, "empty.json");
        // "{}" is valid JSON but names no CSV files. The broken file is not JSON at all. Both
        // count as input errors (2), not as failed validations (1).
        File.WriteAllText(empty, "{}");
        var broken = Path.Combine(directory, "broken.json");
        File.WriteAllText(broken, "{ not json");
        var tool = new SimulationValidationCliService();

        Assert.Equal(2, tool.Run(["--validation-scenario", empty]));
        Assert.Equal(2, tool.Run(["--validation-scenario", broken]));
    }

    [Fact]
    public void The_engineering_report_is_written_and_an_unknown_chiller_model_fails_it()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var markdown = Path.Combine(directory, "engineering.md");
        var json = Path.Combine(directory, "engineering.json");
        // An unknown chiller model makes the run fail. Even so, both the markdown and JSON reports
        // are still written and record the error.
        string[] args = ["--engineering-validation-report", markdown, "--model-validation-json", json, "--chiller-model", "NoSuchChiller"];
        var tool = new SimulationValidationCliService();

        Assert.True(tool.CanHandle(args));
        Assert.Equal(1, tool.Run(args));
        Assert.Contains("No chiller model named 'NoSuchChiller'", File.ReadAllText(markdown));
        using var report = JsonDocument.Parse(File.ReadAllText(json));
        Assert.Contains(report.RootElement.GetProperty("Findings").EnumerateArray(), item => item.GetProperty("Severity").GetString() == "Error");
    }
}
