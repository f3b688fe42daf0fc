/*
 * Holds the state and helpers that the phase 11 validation checks capture in their lambdas, plus
 * the result types a run returns. TuningCheckScope fields are assigned by the checks before its
 * helpers run. Those helpers build synthetic replay results whose evaporator leaving temperature
 * comes from a capacity function. Vessel level and boundary series are then added on top of that
 * replay. CapturedInputReader answers point reads from a dictionary keyed by node id, and
 * VesselReplaySeries turns two index functions into output points.
 */
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;


public sealed partial class SystemIntegrationPhase11ValidationCliService
{
    private sealed partial class TuningCheckScope
    {
        public TelteRex.Models.PlantTestTuningParameterDescriptor[] responseParameters;
        public TelteRex.Models.PlantTestEvidenceManifest manifest;
        public TelteRex.Models.PlantTestPlan plan;
        public TelteRex.Services.PlantTestCandidatePhysicalSample[] physicalSamples;
        public TelteRex.Services.PlantTestCandidateVesselGateDefinition vesselDefinition;
        public TelteRex.Models.PlantTestTuningDraftImportPreview proposalPreview;
        public TelteRex.Models.PlantTestTuningStudyResult guarded;
        public SystemIntegrationPhase11ValidationCliService service;
        public TelteRex.Models.PlantTestTuningJobHandle cancelledJob;
        public TelteRex.Models.PlantTestTuningJobHandle job;

        internal bool IsResponseParameter(TelteRex.Models.PlantTestTuningParameterDescriptor item)
        {
            // Plain membership test against responseParameters, which must be assigned before this
            // is called.
            return responseParameters.Contains(item);
        }

        internal bool HasFullHashArtifact(string name)
        {
            // An artifact counts only on an exact path match and a 64-character hash, the length
            // of a hex-encoded SHA-256 digest.
            return manifest.Artifacts.Any(item => item.RelativePath == name && item.Sha256.Length == 64);
        }

        internal TelteRex.Models.PlantTestReplayResult CreateEvaporatorReplay(System.Func<int, double> capacity, System.Func<int, TelteRex.Models.SystemPointQuality>? quality = null)
        {
            // Temperature is 10 - capacity / (10 * heat capacity). With capacity 42 and 4.2
            // kJ/kg·K this gives 10 - 42 / 42 = 9. Without a quality function each point is Good.
            // The series is keyed by the plan's evaporator leaving temperature mapping.
            return new TelteRex.Models.PlantTestReplayResult
            {
                Succeeded = true,
                OutputSeries =
            {
                [plan.PointMappings.EvaporatorLeavingTemperature] = physicalSamples.Select(sample =>
                    new TelteRex.Models.PlantTestReplayOutputPoint(sample.ElapsedSeconds, 10 - (capacity(sample.Index) / (10 * plan.Fluid.HeatCapacityKjPerKgK)), quality?.Invoke(sample.Index) ?? TelteRex.Models.SystemPointQuality.Good)).ToList()
            }
            };
        }

        internal TelteRex.Models.PlantTestReplayOutputPoint CreateFallingCapacityPoint(TelteRex.Services.PlantTestCandidatePhysicalSample sample)
        {
            // Same formula with capacity 100 - index. With index 58 and 4.2 kJ/kg·K this gives 10
            // - 42 / 42 = 9. As the index rises, capacity falls and the temperature climbs toward
            // 10.
            return new TelteRex.Models.PlantTestReplayOutputPoint(sample.ElapsedSeconds, 10 - ((100 - sample.Index) / (10 * plan.Fluid.HeatCapacityKjPerKgK)), TelteRex.Models.SystemPointQuality.Good);
        }

        internal TelteRex.Models.PlantTestReplayResult CreateVesselReplay(System.Func<int, double> level, System.Func<int, double> boundary)
        {
            var series = new VesselReplaySeries { level = level, boundary = boundary };
            // Starting from a constant-capacity evaporator replay means the result also carries
            // the temperature series. The vessel series are then assigned by indexer, so they
            // replace any series already under the same id.
            var result = CreateEvaporatorReplay(static _ => 1);
            result.OutputSeries[vesselDefinition.LevelOutputId] = physicalSamples.Select(series.CreateLevelPoint).ToList();
            result.OutputSeries[vesselDefinition.BoundaryResidualOutputId] = physicalSamples.Select(series.CreateBoundaryPoint).ToList();
            return result;
        }

        internal bool DraftNodeHoldsProposedValue(TelteRex.Models.PlantTestTuningProposalParameter parameter)
        {
            var node = proposalPreview.DraftGraph.Nodes.SingleOrDefault(item => item.Id == parameter.NodeId);
            // SingleOrDefault throws if two nodes share the id. The member "Value" is compared
            // with node.Value, and any other member with the Parameters entry of that name. A
            // missing node, value or entry yields false, and equality uses a 1e-9 tolerance.
            return node is not null && (parameter.MemberName == "Value" ? node.Value.HasValue && Math.Abs(node.Value.Value - parameter.ProposedValue) < 1e-9 : node.Parameters.TryGetValue(parameter.MemberName, out var value) && Math.Abs(value - parameter.ProposedValue) < 1e-9);
        }

        internal bool IsNearGuardedBaseline(TelteRex.Models.PlantTestTuningCandidateResult item)
        {
            // Allows 2% above the guarded baseline plus 1e-9 for rounding. A baseline of 50 kW
            // accepts up to 51.000000001 kW.
            return item.ValidationRmseKw <= guarded.BaselineValidationRmseKw * 1.02 + 1.0e-9;
        }

        internal int RunCancelledJob()
        {
            // Runs the worker's command-line entry on the cancelled job's file and returns its
            // integer result.
            return service._tuningWorker.Run(["--analyze-plant-test-tuning", "--job", cancelledJob.JobFilePath]);
        }

        internal bool JobFileExists(string name)
        {
            // The name is resolved relative to the job directory of job, not cancelledJob.
            return File.Exists(Path.Combine(job.JobDirectory, name));
        }
    }

    private sealed class CapturedInputReader
    {
        public Dictionary<string, TelteRex.Models.PlantTestReplaySignalValue> capturedInputs;

        internal TelteRex.Services.ReusablePointReadResult ReadCapturedInput(TelteRex.Models.CompiledReusablePointInput input)
        {
            // The indexer throws KeyNotFoundException when no input was captured for this node id.
            var value = capturedInputs[input.NodeId];
            // Copies every field of the captured value, adds a fixed description and passes null
            // as the second argument.
            return new ReusablePointReadResult(new TelteRex.Models.ReusableSignalValue(value.Value, value.Type, value.UnitId, value.Dimension, value.Quality, "Phase 11 deterministic input."), (string?)null);
        }
    }

    private sealed class VesselReplaySeries
    {
        public System.Func<int, double> level;
        public System.Func<int, double> boundary;

        internal TelteRex.Models.PlantTestReplayOutputPoint CreateLevelPoint(TelteRex.Services.PlantTestCandidatePhysicalSample sample)
        {
            return new TelteRex.Models.PlantTestReplayOutputPoint(sample.ElapsedSeconds, level(sample.Index), TelteRex.Models.SystemPointQuality.Good);
        }

        internal TelteRex.Models.PlantTestReplayOutputPoint CreateBoundaryPoint(TelteRex.Services.PlantTestCandidatePhysicalSample sample)
        {
            return new TelteRex.Models.PlantTestReplayOutputPoint(sample.ElapsedSeconds, boundary(sample.Index), TelteRex.Models.SystemPointQuality.Good);
        }
    }
}

public sealed class Phase11ValidationResult
{
    public bool Passed { get; set; }
    public DateTime CapturedUtc { get; set; }
    public List<Phase11ValidationCheck> Checks { get; set; } = [];
    public string EvidenceDirectory { get; set; } = string.Empty;
    public string ScreenshotPath { get; set; } = string.Empty;
}

public sealed record Phase11ValidationCheck(string Name, bool Passed, string Evidence);
