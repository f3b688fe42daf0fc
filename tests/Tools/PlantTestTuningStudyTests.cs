/*
 * Runs the validated coordinate study directly on evidence folders written by
 * PlantTestTuningEvidence, with each test under its own temporary root that Dispose deletes. The
 * first test passes the calibration folder, a copy with the same run id and a run-2 folder as
 * validation candidates. The second test passes only run-2 evidence whose schedule claims a
 * constant 200 kW load.
 */
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// The study the --analyze-plant-test-tuning worker runs, on its own: the run-set rule that a copy
/// of the calibration run is not independent evidence, the search and the proposal.
/// </summary>
public sealed class PlantTestTuningStudyTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class once per test, so each test writes under a fresh root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("plant-test-study-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void A_validated_study_uses_only_independent_runs_and_proposes_a_shorter_sensor_response()
    {
        using var provider = PlantTestTuningEvidence.Services();
        var study = provider.GetRequiredService<PlantTestTuningStudyService>();
        var calibration = PlantTestTuningEvidence.Write(provider, Path.Combine(_root, "calibration"), "run-1");
        // The same run id and the same deterministic data mean that every file, the manifest
        // included, matches the calibration folder byte for byte; only the path differs.
        var copy = PlantTestTuningEvidence.Write(provider, Path.Combine(_root, "copy"), "run-1");
        // Only the run id differs, which changes the manifest while the recorded data stays the
        // same.
        var independent = PlantTestTuningEvidence.Write(provider, Path.Combine(_root, "independent"), "run-2");

        var result = study.RunValidatedCoordinateStudy(calibration, [calibration, copy, independent]);

        // A byte copy of the calibration run is not independent evidence.
        Assert.Equal(new[] { independent }, result.ValidationEvidenceDirectories);
        Assert.Contains(result.Diagnostics, item => item.Contains(copy, StringComparison.Ordinal) && item.Contains("identical", StringComparison.Ordinal));
        // Every candidate that got a calibration score must also have a cross-run score.
        Assert.All(result.Candidates.Where(item => item.CalibrationRmseKw is not null), item => Assert.NotNull(item.CrossRunValidationRmseKw));
        var best = result.Candidates.First(item => item.IsAccepted);
        Assert.True(best.ObjectiveScore < result.Candidates.Single(item => item.IsBaseline).ObjectiveScore);
        var parameter = Assert.Single(result.Proposal!.Parameters);
        Assert.True(parameter.ProposedValue < parameter.OriginalValue);
        Assert.True(result.Proposal.DraftOnly && !result.Proposal.ActivationAllowed);
    }

    [Fact]
    public void A_calibration_gain_that_regresses_contradictory_held_out_evidence_is_rejected_and_nothing_is_proposed()
    {
        using var provider = PlantTestTuningEvidence.Services();
        var study = provider.GetRequiredService<PlantTestTuningStudyService>();
        var calibration = PlantTestTuningEvidence.Write(provider, Path.Combine(_root, "calibration"), "run-1");
        var contradictory = PlantTestTuningEvidence.Write(provider, Path.Combine(_root, "contradictory"), "run-2", scheduledLoadKw: 200);

        var result = study.RunValidatedCoordinateStudy(calibration, [contradictory]);

        // Only the best-ranked improvement is judged on the held-out evidence.
        var rejected = Assert.Single(result.Candidates, item => item.Status == "Rejected by validation-window regression");
        // The rejected candidate scores worse on the held-out run than the baseline does.
        Assert.True(rejected.CrossRunValidationRmseKw > result.BaselineValidationRmseKw);
        Assert.Equal(1, result.RejectedValidationCandidateCount);
        Assert.DoesNotContain(result.Candidates, item => item.IsAccepted);
        Assert.Null(result.Proposal);
    }
}
