/*
 * Drives the offline tuning worker through its command line. A job file pointing at one evidence
 * folder, which also serves as calibration, is written under a temporary root. Run must then exit
 * 0 and leave progress, the final study, candidate lines, a comparison table and one proposal in
 * the job's folder. WriteJob fills the request with a fingerprint of the evidence manifest and a
 * request hash, and a job path that does not exist must give exit code 2.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// --analyze-plant-test-tuning --job: the offline tuning worker that App.OnStartup hands to
/// PlantTestTuningWorkerCliService.CanHandle/Run.
/// </summary>
public sealed class PlantTestTuningWorkerToolTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("plant-test-tuning-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void A_job_on_replayable_evidence_completes_with_a_ranked_study_and_a_draft_proposal()
    {
        using var provider = PlantTestTuningEvidence.Services(services => services.AddSingleton<PlantTestTuningWorkerCliService>());
        // Resolved first, as App.OnStartup does; the evidence graph then compiles against the
        // points its services registered.
        var tool = provider.GetRequiredService<PlantTestTuningWorkerCliService>();
        var job = WriteJob(PlantTestTuningEvidence.Write(provider, Path.Combine(_root, "evidence", "run-1"), "run-1"));
        string[] args = ["--analyze-plant-test-tuning", "--job", job];

        Assert.True(tool.CanHandle(args));
        Assert.Equal(0, tool.Run(args));

        // All outputs are read from the folder that holds job.json.
        var folder = Path.GetDirectoryName(job)!;
        using var progress = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "progress.json")));
        Assert.Equal("Completed", progress.RootElement.GetProperty("State").GetString());
        var study = JsonSerializer.Deserialize<PlantTestTuningStudyResult>(File.ReadAllText(Path.Combine(folder, "final-result.json")), PlantTestTuningEvidence.Json)!;
        Assert.Contains(study.Candidates, candidate => candidate.IsBaseline);
        // The recorded sensor lag makes the replayed capacity trail the load; a shorter response
        // tracks it better, so the proposal lowers the response time.
        var proposal = Assert.Single(Directory.GetFiles(Path.Combine(folder, "proposals"), "*.modbustune"));
        var parameter = Assert.Single(JsonSerializer.Deserialize<PlantTestTuningProposal>(File.ReadAllText(proposal), PlantTestTuningEvidence.Json)!.Parameters);
        Assert.True(parameter.ProposedValue < parameter.OriginalValue);
        // comparison.csv has one line more than the evaluated candidate count, and
        // candidates.jsonl has exactly one line per evaluated candidate.
        Assert.Equal(study.EvaluatedCandidateCount + 1, File.ReadAllLines(Path.Combine(folder, "comparison.csv")).Length);
        Assert.Equal(study.EvaluatedCandidateCount, File.ReadAllLines(Path.Combine(folder, "candidates.jsonl")).Length);
    }

    [Fact]
    public void A_missing_job_file_gives_the_error_exit()
    {
        using var provider = PlantTestTuningEvidence.Services(services => services.AddSingleton<PlantTestTuningWorkerCliService>());
        var tool = provider.GetRequiredService<PlantTestTuningWorkerCliService>();
        // Neither this folder nor the file is ever created.
        Assert.Equal(2, tool.Run(["--analyze-plant-test-tuning", "--job", Path.Combine(_root, "absent", "job.json")]));
    }

    private string WriteJob(string evidence)
    {
        var manifest = Path.Combine(evidence, "evidence-manifest.json");
        // The quick profile's limits are copied into the request.
        var quick = PlantTestTuningSearchProfiles.Resolve(PlantTestTuningSearchProfile.Quick);
        var request = new PlantTestTuningJobRequest
        {
            JobId = "job-1",
            AlgorithmVersion = "validated-coordinate-v4-objective-profiles",
            CreatedUtc = DateTime.UtcNow,
            CalibrationEvidenceDirectory = evidence,
            EvidenceDirectories = [evidence],
            SourceEvidence =
            [
                new PlantTestTuningEvidenceFingerprint
                {
                    // The fingerprint records the signature read back from the manifest and a
                    // lowercase hex SHA-256 of the manifest's bytes, unlike the uppercase hashes
                    // inside the manifest.
                    EvidenceDirectory = evidence,
                    RunId = "run-1",
                    IntegrationPlanSignature = JsonDocument.Parse(File.ReadAllText(manifest)).RootElement.GetProperty("IntegrationPlanSignature").GetString()!,
                    ManifestSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(manifest))).ToLowerInvariant(),
                    IsCalibration = true
                }
            ],
            TimeBudgetHours = 1,
            SearchProfile = quick.Profile,
            MaximumScreenedParameters = quick.MaximumScreenedParameters,
            MaximumCoordinateParameters = quick.MaximumCoordinateParameters,
            CoordinatePassCount = quick.CoordinatePassCount
        };
        // The hash is computed last, once every other field has its final value, and the request
        // is then written with the shared indented, string-enum options.
        request.RequestSha256 = PlantTestTuningJobService.ComputeRequestHash(request);
        // The job lives in jobs/job-1 under the root, and CreateDirectory makes the intermediate
        // folders.
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "jobs", "job-1")).FullName, "job.json");
        File.WriteAllText(path, JsonSerializer.Serialize(request, PlantTestTuningEvidence.Json));
        return path;
    }
}
