/*
 * Immutable picture of a plant test run: state, outcome, status text, elapsed and total time,
 * current and recent samples, criteria, diagnostics and evidence paths, plus optional phases,
 * injection events and power supplies.
 */
namespace TelteRex.Models;

public sealed record PlantTestRunnerSnapshot(
    PlantTestRunState State,
    PlantTestOutcome Outcome,
    string Status,
    string RunId,
    string PlanName,
    double ElapsedSeconds,
    double TotalDurationSeconds,
    PlantTestSample CurrentSample,
    IReadOnlyList<PlantTestSample> RecentSamples,
    IReadOnlyList<PlantTestLiveSignalSample> RecentSignalSamples,
    IReadOnlyList<PlantTestCriterionResult> Criteria,
    IReadOnlyList<PlantTestDiagnostic> Diagnostics,
    string EvidenceDirectory,
    string ReportPath,
    IReadOnlyList<PlantTestProcessPhase>? ProcessPhases = null,
    IReadOnlyList<CoordinatedInjectionEventState>? InjectionEvents = null,
    IReadOnlyList<EquipmentSupplyState>? PowerSupplies = null)
{
    /// <summary>
    /// Starting draft snapshot: not run, zero times, empty lists and paths; CurrentSample is null
    /// via the null-forgiving operator, and the three optional lists stay null.
    /// </summary>
    public static PlantTestRunnerSnapshot Empty { get; } = new(
        PlantTestRunState.Draft,
        PlantTestOutcome.NotRun,
        "Load and validate a plant test plan.",
        string.Empty,
        string.Empty,
        0,
        0,
        null!,
        Array.Empty<PlantTestSample>(),
        Array.Empty<PlantTestLiveSignalSample>(),
        Array.Empty<PlantTestCriterionResult>(),
        Array.Empty<PlantTestDiagnostic>(),
        string.Empty,
        string.Empty);
}
