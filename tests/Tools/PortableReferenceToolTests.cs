/*
 * Saves a project package carrying only a system id and name, then runs the project-test
 * comparison and the portable reference replay on it. Each must return exit code 2 and write a
 * .failure.txt note at its prefix naming the missing reference.
 */
using System.Text.Json;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// --compare-project-tests and --verify-portable-reference as App.OnStartup runs them, on a saved
/// project that carries no recorded Plant Test.
/// </summary>
public class PortableReferenceToolTests
{
    [Fact]
    public void A_project_without_recorded_tests_gives_the_error_exit_and_a_failure_note()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var project = Path.Combine(directory, "plant.quavodor");
        File.WriteAllText(project, JsonSerializer.Serialize(new SystemIntegrationProjectPackage { System = new() { Id = "plant", Name = "Plant" } }));
        var comparison = Path.Combine(directory, "comparison");
        var replay = Path.Combine(directory, "replay");

        // Both commands read the same project file but take separate output prefixes, so each
        // failure note is read from its own file.
        Assert.Equal(2, ProjectRunComparisonReport.RunCli(["--compare-project-tests", project, "--output-prefix", comparison]));
        Assert.Contains("no retained comparison reference", File.ReadAllText(comparison + ".failure.txt"));
        Assert.Equal(2, PortableReplayReport.RunCli(["--verify-portable-reference", project, "--output-prefix", replay]));
        Assert.Contains("no reference test", File.ReadAllText(replay + ".failure.txt"));
    }
}
