/*
 * Builds a synthetic capacity-response graph, compiles it, drives it for 70 simulated seconds into
 * an evidence folder, and then feeds that folder through analysis, replay, physical gates, run-set
 * policy, tuning studies, persisted tuning jobs, trend and event services, proposal import, load
 * timeline drafts and workspace rendering. Each step appends a named pass/fail check with a detail
 * string to one shared list, and the method returns that list with an overall verdict. Later steps
 * depend on earlier outputs: the evidence directory from the capture loop feeds most service
 * calls, and the validated coordinate study feeds the trend, proposal and import checks. Artifacts
 * are written beside the caller's prefix path, with one suffix per artifact.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using TelteRex.Models;
namespace TelteRex.Services;
public sealed partial class SystemIntegrationPhase11ValidationCliService
{
    /// <summary>
    /// Runs every check in a fixed order and collects the results. The prefix is a path stem:
    /// artifacts go to prefix plus "_artifacts", "_runset", "_copied_calibration_validation",
    /// "_conflicting_validation", ".modbustune" and the PNG names further down. A failed check does
    /// not stop the method; only a failed compile returns early. Exceptions thrown by the services
    /// are not caught here, except the InvalidDataException expected from the leakage job below.
    /// </summary>
    private Phase11ValidationResult Validate(string prefix)
    {
        // The property is read and its value discarded; nothing below uses it.
        _ = _foundation.Registry;
        var checks = new List<Phase11ValidationCheck>();
        // Checks are appended in call order, so the returned list reads in the same order as the
        // steps in this method.
        void Add(string name, bool passed, string detail) => checks.Add(new Phase11ValidationCheck(name, passed, detail));

        // The detail string for the compile check is the diagnostic codes joined by "; ", and is
        // empty when the compiler reports none.
        var graph = CreateValidationGraph();
        var compiled = _compiler.Compile(graph);
        Add("Synthetic capacity-response graph compiles", compiled.Succeeded && compiled.Plan is not null,
            string.Join("; ", compiled.Diagnostics.Select(static d => d.Code)));
        // Without a compiled plan none of the later steps can run, so the result carries only the
        // compile check and is marked failed.
        if (!compiled.Succeeded || compiled.Plan is null)
            return new Phase11ValidationResult { CapturedUtc = DateTime.UtcNow, Checks = checks, Passed = false };

        // A fresh registry is used, so the ownership claims below cannot collide with any other
        // registry's state.
        var ownership = new OutputOwnershipRegistry();
        var ownershipTarget = new RegisterTarget(new SystemDeviceId("phase11-ownership-device"), 0);
        var integrationOwner = new OutputOwner("signal-logic", OutputOwnerKind.SystemIntegration);
        var plantTestOwner = new OutputOwner("plant-test", OutputOwnerKind.PlantTest);
        var competingPlantTestOwner = new OutputOwner("competing-plant-test", OutputOwnerKind.PlantTest);
        // The integration owner claims bits 0 and 1 (mask 0x0003) of register 0 on the synthetic
        // device; the discarded out value is its diagnostic.
        var ownershipActive = ownership.Activate(ownershipTarget, integrationOwner, 0x0003,
            out _);
        // The plant-test owner claims bit 0 (0x0001) of the same register, overlapping one bit of
        // the integration claim; the check expects this to be accepted.
        var ownershipMasked = ownership.Activate(ownershipTarget, plantTestOwner, 0x0001,
            out _);
        // A second plant-test owner asks for the same bit as the first. The check expects Activate
        // to refuse it, hence the negation, and to report ConflictingOutputOwners in the
        // diagnostic.
        var ownershipConflict = !ownership.Activate(ownershipTarget, competingPlantTestOwner, 0x0001,
            out var ownershipDiagnostic);
        // The snapshot over 0x0003 should hold two claims. Worked through: the plant-test claim
        // keeps 0x0001, and the integration claim stays relevant for 0x0003 but resolves only
        // 0x0003 minus 0x0001 = 0x0002, which is what the check requires.
        var retainedOwnership = ownership.CreateClaimSnapshot(ownershipTarget, 0x0003);
        // SingleOrDefault yields null when no claim has that owner, and the null-conditional reads
        // below then make the check fail instead of throwing.
        var leastClaim = retainedOwnership.SingleOrDefault(c => c.Owner.Id == integrationOwner.Id);
        var higherClaim = retainedOwnership.SingleOrDefault(c => c.Owner.Id == plantTestOwner.Id);
        // The detail prints both claims as four-digit hex masks, falling back to 0 for a missing
        // claim, together with the refused owner's diagnostic code or "none".
        Add("Masked ownership snapshots preserve retained claims while keeping equal-priority conflicts separate",
            ownershipActive && ownershipMasked && ownershipConflict &&
            ownershipDiagnostic?.Code == "ConflictingOutputOwners" &&
            retainedOwnership.Count == 2 && leastClaim?.RelevantWriteMask == 0x0003 && leastClaim.ResolvedWriteMask == 0x0002 &&
            higherClaim?.RelevantWriteMask == 0x0001 && higherClaim.ResolvedWriteMask == 0x0001,
            $"low relevant/resolved=0x{(leastClaim?.RelevantWriteMask ?? 0):X4}/0x{(leastClaim?.ResolvedWriteMask ?? 0):X4}; " +
            $"high relevant/resolved=0x{(higherClaim?.RelevantWriteMask ?? 0):X4}/0x{(higherClaim?.ResolvedWriteMask ?? 0):X4}; " +
            $"equal-priority diagnostic={ownershipDiagnostic?.Code ?? "none"}.");

        // The plan supplies the point mappings, design values and identifiers used in the evidence
        // manifest and every sample below.
        var plan = CreateValidationPlan();
        // The "N" format gives 32 hex digits without hyphens; this one ID ties the manifest, the
        // writer and the run result together.
        var runId = Guid.NewGuid().ToString("N");
        // Materialized to a list because the same catalog is filtered several times here and also
        // stored in the evidence context.
        var parameters = _catalog.Build(graph, compiled.Plan).ToList();
        // Only the two sensor-response time constants may be tunable. The flow constant must be
        // present in the catalog but locked. No other system-integration parameter may be tunable
        // either.
        var responseParameters = parameters.Where(static p => p.NodeId is
            "constant-response" or "constant-response-secondary").ToArray();
        // SingleOrDefault throws if the catalog ever holds two entries for that node; when none
        // exists the comparison with false fails the check.
        var flowParameter = parameters.SingleOrDefault(static p => p.NodeId == "constant-flow");
        // The third condition takes every system-integration parameter and requires it either to
        // be one of the two response constants or to be locked.
        Add("Parameter catalog permits only the two response constants in the validation graph",
            responseParameters.Length == 2 && responseParameters.All(static p => p.IsTunable) &&
            parameters.Where(static p => p.OwnerKind == TuningParameterOwnerKind.SystemIntegration)
                .All(p => responseParameters.Contains(p) || !p.IsTunable) && flowParameter?.IsTunable == false,
            $"responses={responseParameters.Length}; tunable={parameters.Count(static p => p.IsTunable)}; flow={flowParameter?.IsTunable}; total={parameters.Count}.");

        // A separate engine is used only for capture, so the replay later can run the same plan in
        // its own engine and be compared with these outputs.
        ReusableGraphExecutionEngine captureEngine = new();
        captureEngine.Activate(compiled.Plan, false);
        // InitialState is copied from the engine right after Activate and before the first
        // Execute, so replay can start from the same node state as the capture.
        var evidenceContext = new PlantTestEvidenceCaptureContext { ActiveGraph = graph, Topology = new ProjectPlantTopologyDefinition(),
            CompiledPlan = ToManifest(compiled.Plan), ParameterCatalog = parameters,
            InitialState = new Dictionary<string, ReusableNodeStateSnapshot>(captureEngine.CaptureState(), StringComparer.Ordinal),
            Manifest = new PlantTestEvidenceManifest { RunId = runId, PlanId = plan.Id, PlanName = plan.Name, CreatedUtc = DateTime.UtcNow,
                ApplicationVersion = PlantTestReportService.CurrentApplicationVersion(), IntegrationPlanSignature = compiled.Plan.Signature,
                IntegrationSourceRevision = compiled.Plan.SourceRevision, Compatibility = PlantTestEvidenceCompatibility.ReplayCompatible, ReplayCaptureMode = "sampled",
                CompatibilityNotes = ["Phase 11 deterministic validation evidence."] } };
        // Expanded to an absolute path so the writer and the later services all see the same
        // folder, whatever the working directory.
        var artifactDirectory = Path.GetFullPath(prefix + "_artifacts");
        string evidenceDirectory;
        // The writer lives only for the capture loop and the final result; the manifest is read
        // after this block has disposed of it.
        using (PlantTestEvidenceWriter writer = new(plan, runId, artifactDirectory, evidenceContext))
        {
            // Seventy one-second frames: seconds 1 to 10 are the low-load phase and seconds 11 to
            // 70 the load step.
            for (var second = 1; second <= 70; second++)
            {
                // Demand steps from 20 to 80 percent at second 11.
                var demand = second <= 10 ? 20.0 : 80.0;
                // Timestamps count from the Unix epoch instead of the wall clock, so repeated runs
                // write identical times.
                var timestamp = DateTime.UnixEpoch.AddSeconds(second);
                // The input map is case-insensitive, so lookups by point name match regardless of
                // letter case.
                var run = new CapturedInputReader
                {
                    capturedInputs = new Dictionary<string, PlantTestReplaySignalValue>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["point-demand"] = ReplayValue(
                            demand, "percent", "Ratio", ReusableSignalType.Number, SystemPointQuality.Good,
                            second <= 35 ? "External controller A" : "External controller B", "ExternalProtocol",
                            ControllerOwnership(second <= 35 ? "external-controller-a" : "external-controller-b", second <= 35 ? 2 : 3)),
                        ["point-entering"] = ReplayValue(15, "degC",
                            "Temperature", ReusableSignalType.Number, SystemPointQuality.Good, "Plant Test", "PlantTest", null)
                    }
                };
                // Point reads come back as the captured good values (ReadCapturedInput), so the run
                // is deterministic and replay can reproduce it exactly. The graph reads no raw
                // register or System Signal.
                var outputs = captureEngine.Execute(timestamp, run.ReadCapturedInput,
                    _ => throw new InvalidOperationException("No raw input is expected."),
                    _ => throw new InvalidOperationException("No System Signal input is expected."), (_, _) => null, (_, _) => null);
                // The leaving temperature is looked up through the plan's point mapping; the
                // indexer throws if the engine produced no output under that key.
                var leaving = outputs.Outputs[plan.PointMappings.EvaporatorLeavingTemperature].Value;
                // Capacity is demand times 10, so the sample moves from 200 to 800 between phases,
                // the 600 kW step the load-step event check expects. The phase-relative second
                // restarts at 1 when the step begins at second 11 (11 minus 10).
                var sample = new PlantTestSample(timestamp, second, second <= 10 ? "low" : "step",
                    second <= 10 ? "Low load" : "Load step", second <= 10 ? second : second - 10, demand, demand * 10.0,
                    true, true, 100.0, 60.0, 100.0, 15.0, leaving, plan.Design.EvaporatorLeavingCelsius, 0.0,
                    double.NaN, double.NaN, 35.0, 0.0, 0, 0, 0, 0, false, false, timestamp, true,
                    second * 10L, 0, 0.1, true, second * 30L, 0, 0.1, double.NaN, double.NaN, null);
                // Condenser A mass flow runs 4.0 in and 0.2 out until second 35, then reverses,
                // while its level stays at 100 percent; its boundary residual grows by 0.1 kg per
                // second, from 0.1 to 7.0, which the vessel trend check reads as a 6.9 kg change.
                // The flash tank stays at 50 percent with balanced flows, so it shows no
                // saturation.
                var keyedSignals = new[]
                {
                    new PlantTestKeyedSignalValue(PlantSystemSignalIds.CondenserLevel(1, "A").Value,
                        "Circuit 1 condenser level A", "level", "percent", 100.0,
                        SystemPointQuality.Good, "Phase11", timestamp),
                    new PlantTestKeyedSignalValue(PlantSystemSignalIds.CondenserMassFlowIn(1, "A").Value,
                        "Circuit 1 condenser mass flow in A", "mass-flow-in", "kg_s",
                        second <= 35 ? 4.0 : 0.2, SystemPointQuality.Good, "Phase11", timestamp),
                    new PlantTestKeyedSignalValue(PlantSystemSignalIds.CondenserMassFlowOut(1, "A").Value,
                        "Circuit 1 condenser mass flow out A", "mass-flow-out", "kg_s",
                        second <= 35 ? 0.2 : 4.0, SystemPointQuality.Good, "Phase11", timestamp),
                    new PlantTestKeyedSignalValue(PlantSystemSignalIds.CondenserBoundaryResidual(1, "A").Value,
                        "Circuit 1 condenser boundary residual A", "boundary-residual", "kg",
                        second * 0.1, SystemPointQuality.Good, "Phase11", timestamp),
                    new PlantTestKeyedSignalValue(PlantSystemSignalIds.EconomizerLevel(1, "A").Value,
                        "Circuit 1 flash tank A level", "level", "percent", 50.0,
                        SystemPointQuality.Good, "Phase11", timestamp),
                    new PlantTestKeyedSignalValue(PlantSystemSignalIds.EconomizerMassFlowIn(1, "A").Value,
                        "Circuit 1 flash tank A mass flow in", "mass-flow-in", "kg_s", 1.0,
                        SystemPointQuality.Good, "Phase11", timestamp),
                    new PlantTestKeyedSignalValue(PlantSystemSignalIds.EconomizerMassFlowOut(1, "A").Value,
                        "Circuit 1 flash tank A mass flow out", "mass-flow-out", "kg_s", 1.0,
                        SystemPointQuality.Good, "Phase11", timestamp)
                };
                // Sample, keyed signals and replay frame are written for the same second in this
                // order, so the three files describe matching frames.
                writer.WriteSample(sample);
                writer.WriteKeyedSignals(sample, keyedSignals);
                // Each replay frame stores the exact inputs fed to the engine and the outputs it
                // produced; the replay check later reruns these inputs and compares against
                // ExpectedOutputs.
                writer.WriteReplayInputs(new PlantTestReplayFrame
                {
                    TimestampUtc = timestamp,
                    ElapsedSeconds = second,
                    PhaseId = sample.PhaseId,
                    Inputs = run.capturedInputs,
                    ExpectedOutputs = outputs.Outputs.ToDictionary(static p => p.Key,
                        static p => ReplayValue(p.Value.Value, p.Value.UnitId, p.Value.Dimension, p.Value.Type, p.Value.Quality), StringComparer.OrdinalIgnoreCase)
                });
            }

            // Taken while the writer is still alive, because the manifest read, analysis and every
            // later service need it after the using block ends.
            evidenceDirectory = writer.EvidenceDirectory;
            // The start and end times are the first and last capture timestamps (epoch plus 1 s
            // and plus 70 s), not the time of this call.
            var result = new PlantTestRunResult
            {
                RunId = runId,
                PlanId = plan.Id,
                PlanName = plan.Name,
                PlanHash = PlantTestPlanService.ComputeHash(plan),
                IntegrationProjectId = "phase11-validation",
                IntegrationPlanSignature = compiled.Plan.Signature,
                ApplicationVersion = PlantTestReportService.CurrentApplicationVersion(),
                StartedUtc = DateTime.UnixEpoch.AddSeconds(1),
                EndedUtc = DateTime.UnixEpoch.AddSeconds(70),
                DurationSeconds = 70,
                Outcome = PlantTestOutcome.Watch,
                CompletionReason = "Phase 11 synthetic response run completed.",
                SampleCount = writer.SampleCount,
                EvidenceDirectory = evidenceDirectory,
                SamplesPath = writer.SamplesPath,
                EventsPath = writer.EventsPath,
                KeyedSignalsPath = writer.KeyedSignalsPath
            };
            // The RunEnded event carries the completion reason and the 70 s duration and is
            // written before the result.
            writer.WriteEvent("RunEnded", result.CompletionReason, result.DurationSeconds);
            writer.WriteResult(result);
        }
        // Read after the writer's disposal, so the check sees the manifest in the state the writer
        // left it.
        var manifest = JsonSerializer.Deserialize<PlantTestEvidenceManifest>(File.ReadAllText(Path.Combine(evidenceDirectory, "evidence-manifest.json")), JsonOptions);
        // All ten files must appear in the manifest, each with a 64-character SHA-256 hex digest.
        var requiredEvidenceFiles = new[]
        { "active-graph.json", "compiled-plan-manifest.json", "parameter-catalog.json", "initial-replay-state.json", "topology-snapshot.json",
          "replay-inputs.jsonl", "samples.csv", "keyed-signals.jsonl", "modbus-requests.jsonl", "result.json" };
        Add("Evidence V2 finalizes a hashed, replay-compatible artifact manifest",
            manifest.SchemaVersion == "2.0" &&
            manifest.Compatibility == PlantTestEvidenceCompatibility.ReplayCompatible &&
            requiredEvidenceFiles.All(f => manifest.Artifacts.Any(a => a.RelativePath == f && a.Sha256.Length == 64)),
            $"state={manifest.CompletionState}; artifacts={manifest.Artifacts.Count}; directory={evidenceDirectory}.");

        // Analysis works only from the folder on disk, not from any object in memory.
        var analysis = _analysis.Analyze(evidenceDirectory);
        // Any RunIntegrityError finding fails the check, regardless of how many metrics were
        // computed.
        var integrityErrors = analysis.Findings.Count(static f => f.Code == "RunIntegrityError");
        Add("Analysis verifies evidence integrity and computes water-side capacity metrics", integrityErrors == 0 &&
            analysis.Metrics.Any(static m => m.Name == "WaterSide capacity"),
            $"metrics={analysis.Metrics.Count}; findings={analysis.Findings.Count}; integrity errors={integrityErrors}.");
        // The Modbus metrics must be present and no ModbusProducerFailure finding may appear,
        // although the graph itself made no Modbus reads.
        Add("Analysis preserves Modbus health telemetry for communication diagnosis",
            analysis.Metrics.Any(static m => m.Name == "Modbus request success") &&
            analysis.Metrics.Any(static m => m.Name == "Modbus response source") &&
            analysis.Metrics.Any(static m => m.Name == "Average Modbus request latency") &&
            !analysis.Findings.Any(static f => f.Code == "ModbusProducerFailure"),
            $"metrics={analysis.Metrics.Count}; findings={string.Join(',', analysis.Findings.Select(f => f.Code))}.");
        // Both findings are expected to come from the condenser held at 100 percent with a
        // steadily growing boundary residual in the keyed signals above.
        Add("Analysis identifies a saturated canonical refrigerant vessel",
            analysis.Findings.Any(static f => f.Code == "EconomizerLevelSaturated") &&
            analysis.Findings.Any(static f => f.Code == "RefrigerantBoundaryInventoryReconciliation"),
            string.Join("; ", analysis.Findings.Select(static f => f.Message)));
        // Replay must cover all 70 frames with no missing input, and every output must match the
        // captured value to within 1e-9.
        var replay = _replay.Replay(evidenceDirectory);
        Add("Captured inputs reproduce the compiled baseline in an isolated engine",
            replay.Succeeded && replay.FrameCount == 70 && replay.MissingInputCount == 0 &&
            replay.MaximumAbsoluteError < 0.000000001,
            $"frames={replay.FrameCount}; outputs={replay.ComparedOutputCount}; missing={replay.MissingInputCount}; " +
            $"max error={replay.MaximumAbsoluteError:0.############}.");

        // Twelve candidate samples, indexed 0 to 11, whose third argument rises by 7 per sample
        // from 50 to 127.
        var physicalSamples = Enumerable.Range(0, 12).Select(static i => new PlantTestCandidatePhysicalSample(
            i, i, 50 + 7 * i, true, 10, 10)).ToArray();
        // The replayed series come from the closure's CreateEvaporatorReplay (evaporator leaving
        // temperature) and CreateVesselReplay (that series plus the vessel level and boundary
        // residual).
        var replays = new TuningCheckScope { plan = plan, physicalSamples = physicalSamples };
        // Capacity and quality are given per sample index; when quality is omitted, the scope
        // decides it.
        PlantTestReplayResult Snapshot(Func<int, double> capacity, Func<int, SystemPointQuality>? quality = null) => replays.CreateEvaporatorReplay(capacity, quality);
        PlantTestReplayResult VesselSnapshot(Func<int, double> level, Func<int, double> boundary) => replays.CreateVesselReplay(level, boundary);
        // A constant capacity of 1 for every sample is the case the gate is expected to accept.
        var physicalPass = PlantTestCandidatePhysicalGateService.Evaluate("canonical-physical",
            Snapshot(static _ => 1), plan, physicalSamples);
        // Each bad case sits at its own index: NaN at 6, 1000 at 7, Bad quality at 8 and -1 at 9
        // and 10. The check expects exactly one non-finite sample, exactly one excessive-cooling
        // sample, some negative-cooling samples and usable quality below 95 percent.
        var physicalReject = PlantTestCandidatePhysicalGateService.Evaluate("adversarial-physical",
            Snapshot(static i => i == 6 ? double.NaN : i == 7 ? 1000 : i is 9 or 10 ? -1 : 1,
                static i => i == 8 ? SystemPointQuality.Bad : SystemPointQuality.Good), plan, physicalSamples);
        // Twenty samples with a gentler slope of 3 per sample, from 50 to 107.
        var slowRampSamples = Enumerable.Range(0, 20).Select(static i => new PlantTestCandidatePhysicalSample(
            i, i, 50 + 3 * i, true, 10, 10)).ToArray();
        // This replay is built by hand instead of through the scope: it holds the evaporator
        // leaving temperature flat at the design value for every slow-ramp sample.
        var slowRampPlantTest = new TelteRex.Models.PlantTestReplayResult { Succeeded = true };
        slowRampPlantTest.OutputSeries[plan.PointMappings.EvaporatorLeavingTemperature] =
            slowRampSamples.Select(sample => new PlantTestReplayOutputPoint(
                sample.ElapsedSeconds, plan.Design.EvaporatorLeavingCelsius, SystemPointQuality.Good)).ToList();
        // The check expects this replay to be rejected, with one direction event and one
        // opposite-direction event.
        var slowRampResult = PlantTestCandidatePhysicalGateService.Evaluate("slow-ramp-physical",
            slowRampPlantTest, plan, slowRampSamples);
        // The combined result must fail, since one of its two parts fails.
        var physicalCombined = PlantTestCandidatePhysicalGateService.Combine([physicalPass, physicalReject]);
        Add("Candidate physical gate accepts finite same-direction cooling and rejects adversarial replay behavior",
            physicalPass.Passed && !physicalReject.Passed && !physicalCombined.Passed &&
            physicalReject.UsableQualityPercent < 95 && physicalReject.NonFiniteSampleCount == 1 &&
            physicalReject.ExcessiveCoolingSampleCount == 1 && physicalReject.NegativeCoolingSampleCount > 0 &&
            physicalReject.DirectionEventCount == 1 && physicalReject.OppositeDirectionEventCount == 1 &&
            !slowRampResult.Passed && slowRampResult.DirectionEventCount == 1 &&
            slowRampResult.OppositeDirectionEventCount == 1,
            $"pass={physicalPass.Summary}; reject={physicalReject.Summary}; " +
            $"range={physicalReject.MinimumCapacityKw:0.###}..{physicalReject.MaximumCapacityKw:0.###} kW; " +
            $"slow ramp={slowRampResult.Summary}.");

        var vesselDefinition = new PlantTestCandidateVesselGateDefinition("Circuit 1 condenser A",
            "/system/circuits/1/condenser/levels/A/level",
            "/system/circuits/1/condenser/levels/A/boundary-residual", 0, 100, 100);
        // Assigned on the shared scope before either vessel snapshot below is built.
        replays.vesselDefinition = vesselDefinition;
        // The level climbs by one per sample while the boundary residual stays at 1, so the
        // residual never changes; this is the balanced case expected to pass.
        var vesselPass = PlantTestCandidatePhysicalGateService.Evaluate("balanced-vessel",
            VesselSnapshot(static i => i, static _ => 1), plan, physicalSamples,
            [vesselDefinition]);
        // The level sits at 100 for all twelve samples while the residual grows by 0.25 per
        // sample, from 0 to 11 x 0.25 = 2.75 kg, the change the check requires to within 1e-9.
        var vesselReject = PlantTestCandidatePhysicalGateService.Evaluate("saturated-vessel",
            VesselSnapshot(static _ => 100, static i => i * 0.25), plan, physicalSamples, [vesselDefinition]);
        Add("Candidate physical gate rejects sustained stateful-vessel saturation and boundary mass loss",
            vesselPass.Passed && vesselPass.RefrigerantVesselCount == 1 && vesselPass.RefrigerantUsableQualityPercent == 100 &&
            !vesselReject.Passed && vesselReject.RefrigerantSaturatedVesselCount == 1 &&
            vesselReject.RefrigerantBoundaryViolationCount == 1 &&
            Math.Abs(vesselReject.MaximumBoundaryResidualChangeKg - 2.75) < 0.000000001,
            $"pass={vesselPass.Summary}; reject={vesselReject.Summary}; boundary change={vesselReject.MaximumBoundaryResidualChangeKg:0.###} kg.");

        // These run summaries exist only in memory; their directories under the "_runset" stem are
        // never written by this method.
        var calibrationEvidence = new PlantTestEvidenceRunSummary { EvidenceDirectory = Path.Combine(prefix + "_runset", "calibration"),
            RunId = "calibration-run", Compatibility = PlantTestEvidenceCompatibility.ReplayCompatible,
            IntegrationPlanSignature = compiled.Plan.Signature };
        var validationEvidence = new PlantTestEvidenceRunSummary { EvidenceDirectory = Path.Combine(prefix + "_runset", "validation"),
            RunId = "validation-run", Compatibility = PlantTestEvidenceCompatibility.ReplayCompatible,
            IntegrationPlanSignature = compiled.Plan.Signature };
        // This summary reuses the calibration run ID, so the policy must treat it as a copy, not
        // as independent evidence.
        var copiedEvidence = new PlantTestEvidenceRunSummary { EvidenceDirectory = Path.Combine(prefix + "_runset", "copied"),
            RunId = calibrationEvidence.RunId, Compatibility = PlantTestEvidenceCompatibility.ReplayCompatible,
            IntegrationPlanSignature = compiled.Plan.Signature };
        // The same run ID scheme as above but a different compiled signature, which the policy
        // must refuse.
        var mismatchedEvidence = new PlantTestEvidenceRunSummary { EvidenceDirectory = Path.Combine(prefix + "_runset", "mismatch"),
            RunId = "mismatched-run", Compatibility = PlantTestEvidenceCompatibility.ReplayCompatible,
            IntegrationPlanSignature = "different-compiled-graph" };
        // Only the first pairing has distinct IDs and matching signatures, so only it may be
        // compatible.
        var compatible = PlantTestTuningRunSetPolicy.EvaluateValidation(calibrationEvidence, validationEvidence);
        var copiedValidation = PlantTestTuningRunSetPolicy.EvaluateValidation(calibrationEvidence, copiedEvidence);
        var incompatibleValidation = PlantTestTuningRunSetPolicy.EvaluateValidation(calibrationEvidence, mismatchedEvidence);
        Add("Run-set policy requires explicit independent IDs and matching compiled graph signatures",
            compatible.Compatible && !copiedValidation.Compatible && !incompatibleValidation.Compatible,
            $"compatible={compatible.Reason}; copied={copiedValidation.Reason}; mismatch={incompatibleValidation.Reason}");
        // Apart from its ID, this summary differs from a compatible one only by a failed
        // controller acceptance result.
        var communicationFailed = new PlantTestEvidenceRunSummary { EvidenceDirectory = Path.Combine(prefix + "_runset", "communication-failed"),
            RunId = "communication-failed-run", Compatibility = PlantTestEvidenceCompatibility.ReplayCompatible,
            IntegrationPlanSignature = compiled.Plan.Signature,
            ExternalControllerAcceptance = new PlantTestExternalControllerAcceptanceResult
                { State = PlantTestModbusAcceptanceState.Fail } };
        var communicationValidation = PlantTestTuningRunSetPolicy.EvaluateValidation(calibrationEvidence, communicationFailed);
        // The reason text must contain "not tuning" in any letter case; the reason is also the
        // check's detail.
        Add("Run-set policy keeps failed attached communication evidence diagnostic-only",
            !communicationValidation.Compatible && communicationValidation.Reason.Contains("not tuning",
                StringComparison.OrdinalIgnoreCase), communicationValidation.Reason);

        // The study runs directly against the captured evidence folder and must yield at least one
        // baseline and one non-baseline candidate.
        var tuningStudy = _tuning.RunBoundedSingleParameterStudy(evidenceDirectory);
        Add("Bounded offline study compares baseline and improved response candidates",
            tuningStudy.Candidates.Any(static c => c.IsBaseline) &&
            tuningStudy.Candidates.Any(static c => !c.IsBaseline),
            string.Join("; ", tuningStudy.Candidates.Select(static c =>
                $"rank={c.Rank}, baseline={c.IsBaseline}, " +
                $"eligible={c.IsAccepted}, rmse={c.CalibrationRmseKw:0.######} kW")));
        // The resolved profiles supply both the option values below and the summaries and ceilings
        // the later checks compare against.
        var quickSearch = PlantTestTuningSearchProfiles.Resolve(PlantTestTuningSearchProfile.Quick);
        var balancedObjective = PlantTestTuningObjectiveProfiles.Resolve(PlantTestTuningObjectiveProfile.Balanced);
        // The options copy the Quick search ceilings and the Balanced objective weights; no
        // inter-evaluation delay is set on them.
        var tenMillisecondCooldown = new PlantTestTuningExecutionOptions
        {
            SearchProfile = quickSearch.Profile,
            MaximumScreenedParameters = quickSearch.MaximumScreenedParameters,
            MaximumCoordinateParameters = quickSearch.MaximumCoordinateParameters,
            CoordinatePassCount = quickSearch.CoordinatePassCount,
            ObjectiveProfile = balancedObjective.Profile,
            CalibrationObjectiveWeight = balancedObjective.CalibrationWeight,
            ValidationObjectiveWeight = balancedObjective.ValidationWeight,
            ParameterMovementObjectiveWeight = balancedObjective.ParameterMovementWeight
        };
        // The same folder is passed as calibration and as its only validation run, and the study
        // is run twice with identical inputs to test determinism.
        var validatedStudy = _tuning.RunValidatedCoordinateStudy(evidenceDirectory,
            new[] { evidenceDirectory }, tenMillisecondCooldown);
        var repeatedValidatedStudy = _tuning.RunValidatedCoordinateStudy(evidenceDirectory,
            new[] { evidenceDirectory }, tenMillisecondCooldown);
        // The fingerprint from the first study is compared with one computed from the repeat;
        // StudyId must also match.
        var validatedFingerprint = CandidateFingerprint(validatedStudy);
        Add("Validated coordinate study is deterministic and separates calibration from held-out windows",
            validatedStudy.StudyId == repeatedValidatedStudy.StudyId &&
            validatedFingerprint == CandidateFingerprint(repeatedValidatedStudy) &&
            validatedStudy.Candidates.Any(static c => c.CrossRunValidationRmseKw is not null),
            $"study={validatedStudy.StudyId}; evaluated={validatedStudy.EvaluatedCandidateCount}; candidates={validatedFingerprint}.");
        // For every candidate, the three objective components must add up to the score within
        // 1e-9. Across the three profiles the weights must total 3, which holds for example when
        // each profile's weights sum to 1.
        Add("Objective profiles expose deterministic calibration, validation, and movement components without weakening hard gates",
            validatedStudy.ObjectiveProfile == PlantTestTuningObjectiveProfile.Balanced &&
            validatedStudy.ObjectiveWeightSummary == balancedObjective.Summary &&
            validatedStudy.Candidates.All(static c => Math.Abs(c.CalibrationObjectiveComponent + c.ValidationObjectiveComponent +
                c.ParameterMovementObjectiveComponent - c.ObjectiveScore) < 0.000000001) &&
            PlantTestTuningObjectiveProfiles.All.Count == 3 &&
            Math.Abs(PlantTestTuningObjectiveProfiles.All.Sum(static p => p.CalibrationWeight +
                p.ValidationWeight + p.ParameterMovementWeight) - 3) < 0.000000001,
            $"profile={validatedStudy.ObjectiveWeightSummary}; candidates={string.Join("; ", validatedStudy.Candidates.Select(static c => $"{c.CalibrationObjectiveComponent:0.######}/{c.ValidationObjectiveComponent:0.######}/{c.ParameterMovementObjectiveComponent:0.######}"))}");
        // The Quick ceiling bounds how many candidates the study evaluated; the Balanced and
        // Thorough ceilings are fixed at 81 and 185.
        Add("Bounded search profiles persist explicit parameter, pass, and evaluation ceilings",
            validatedStudy.SearchProfile == PlantTestTuningSearchProfile.Quick &&
            validatedStudy.SearchSummary == quickSearch.Summary &&
            validatedStudy.EvaluatedCandidateCount <= quickSearch.EstimatedMaximumEvaluations &&
            PlantTestTuningSearchProfiles.Resolve(PlantTestTuningSearchProfile.Balanced).EstimatedMaximumEvaluations == 81 &&
            PlantTestTuningSearchProfiles.Resolve(PlantTestTuningSearchProfile.Thorough).EstimatedMaximumEvaluations == 185,
            $"selected={validatedStudy.SearchSummary}; evaluated={validatedStudy.EvaluatedCandidateCount}; " +
            $"ceilings={string.Join(',', PlantTestTuningSearchProfiles.All.Select(static p => p.EstimatedMaximumEvaluations))}.");
        // An accepted candidate must have passed its physical gate. A proposal is optional, but
        // when present it must warn about steady-state somewhere in its review warnings.
        Add("Only candidates with recorded physical acceptance can remain eligible for a draft proposal",
            validatedStudy.Candidates.All(static c => !c.IsAccepted || c.PhysicalGate.Passed) &&
            (validatedStudy.Proposal is null || validatedStudy.Proposal.ReviewWarnings.Any(static warning =>
                warning.Contains("steady-state", StringComparison.OrdinalIgnoreCase))),
            $"retained={validatedStudy.Candidates.Count}; " + string.Join("; ", validatedStudy.Candidates.Select(static c =>
                $"eligible={c.IsAccepted}, physical={c.PhysicalGate.Passed}")));

        // The copy holds the same evidence as the calibration folder under a new path, so only its
        // content can show it is not independent.
        var independentValidationDirectory = CopyEvidence(evidenceDirectory, prefix + "_copied_calibration_validation");
        // The study must drop the copy, leaving zero validation folders, and say "identical" in a
        // diagnostic.
        var copiedValidationStudy = _tuning.RunValidatedCoordinateStudy(evidenceDirectory,
            new[] { independentValidationDirectory });
        Add("Validated study refuses a copied calibration folder as independent evidence",
            copiedValidationStudy.ValidationEvidenceDirectories.Count == 0 &&
            copiedValidationStudy.Diagnostics.Any(static d => d.Contains("identical", StringComparison.OrdinalIgnoreCase)),
            $"validation runs={copiedValidationStudy.ValidationEvidenceDirectories.Count}; {string.Join(" ", copiedValidationStudy.Diagnostics)}");
        // Job directories are counted before and after the refused CreateJob, so the check can
        // tell whether a job folder was left behind.
        var jobsBeforeRejectedLeakage = Directory.Exists(_tuningJobs.JobsRoot)
            ? Directory.GetDirectories(_tuningJobs.JobsRoot).Length
            : 0;
        // Stays empty unless CreateJob throws InvalidDataException; then the message check below
        // fails. Any other exception type leaves Validate entirely.
        var proposalLeakageReason = string.Empty;
        try
        {
            _tuningJobs.CreateJob(evidenceDirectory, new[] { independentValidationDirectory },
                0.10, PlantTestTuningSearchProfile.Balanced, 0, PlantTestTuningObjectiveProfile.CapacityTracking);
        }
        catch (InvalidDataException rejected)
        {
            proposalLeakageReason = rejected.Message;
        }
        var jobsAfterRejectedLeakage = Directory.Exists(_tuningJobs.JobsRoot)
            ? Directory.GetDirectories(_tuningJobs.JobsRoot).Length
            : 0;
        // The refusal must mention the copied folder and leave the number of job directories
        // unchanged.
        Add("Persisted job refuses calibration leakage before creating worker state",
            proposalLeakageReason.Contains("copied folder is not independent", StringComparison.OrdinalIgnoreCase)
            && jobsAfterRejectedLeakage == jobsBeforeRejectedLeakage,
            $"reason={proposalLeakageReason}; job directories before={jobsBeforeRejectedLeakage}, after={jobsAfterRejectedLeakage}.");

        // At least two parameters must have importance entries and some diagnostic must contain
        // "FAIL". The detail prints "unavailable" for any parameter that is not observable.
        Add("Parameter sensitivity, normalized importance, and confidence remain separately reviewable",
            validatedStudy.ParameterImportance.Count >= 2 &&
            validatedStudy.Diagnostics.Any(static diagnostic => diagnostic.Contains("FAIL", StringComparison.OrdinalIgnoreCase)),
            string.Join("; ", validatedStudy.ParameterImportance.Select(static i =>
                $"{i.ParameterId}: importance={(i.IsObservable ? $"{i.ImportancePercent:0.#}%" : "unavailable")}; sensitivity={(i.IsObservable ? $"{i.NormalizedSensitivity:0.######}" : "unavailable")}; confidence={i.ConfidencePercent:0.#}%")));
        // Picks the non-baseline candidate with the fewest parameter values; when there is no
        // non-baseline candidate, it falls back to the first candidate of any kind, and to null
        // when the list is empty.
        var resumeCandidate = validatedStudy.Candidates
            .Where(static c => !c.IsBaseline)
            .OrderBy(static c => c.ParameterValues.Count)
            .FirstOrDefault() ?? validatedStudy.Candidates.FirstOrDefault(static c => !c.IsBaseline) ??
            validatedStudy.Candidates.FirstOrDefault();
        // With no candidate, a failed trend result carries the status, and the trend check below
        // then fails on Succeeded.
        var trend = resumeCandidate is not null
            ? _trends.Build(evidenceDirectory, resumeCandidate)
            : new PlantTestTuningTrendResult { Status = "The validated study returned no candidate." };
        // The trend must come from all 70 samples, plot between 8 and 1200 points in
        // non-decreasing time order, and keep both leaving temperatures below the entering
        // temperature at every point.
        Add("Selected candidates produce a synchronized, bounded response trend from hashed evidence",
            trend.Succeeded && trend.SourceSampleCount == 70 &&
                trend.Samples.Count is >= 8 and <= 1200 &&
                trend.Samples.Zip(trend.Samples.Skip(1), static (a, b) => b.ElapsedSeconds >= a.ElapsedSeconds).All(static ordered => ordered) &&
                trend.Samples.All(static s => s.EvaporatorEnteringCelsius - s.RecordedLeavingCelsius > 0 && s.EvaporatorEnteringCelsius - s.CandidateLeavingCelsius > 0),
            $"candidate={resumeCandidate?.Name ?? "none"}; source={trend.SourceSampleCount}; plotted={trend.Samples.Count}; {trend.Status}");

        // The 600 kW step at second 11 is expected to produce exactly one event, of type Step.
        var responseEvents = _responseEvents.Analyze(trend, 20.0, 1000.0, 1.0);
        // The allowance the event must reproduce, compared to within 1e-9.
        var recordedLoadStepAllowance = 139.53333333333333;
        Add("Load-step events quantify direction, t63, t90, final error, and an explicit thermal-buffer allowance",
            responseEvents.Succeeded && responseEvents.Events.Count == 1 &&
            responseEvents.Events[0].ChangeType == "Step" && responseEvents.Events[0].LoadDeltaKw == 600 &&
            responseEvents.Events[0].ThermalBufferAllowanceSeconds is double eventAllowance && Math.Abs(eventAllowance - recordedLoadStepAllowance) < 0.000000001 &&
            responseEvents.Events[0].CandidateTime63Seconds is not null,
            responseEvents.Events.Count == 0 ? responseEvents.Status :
            $"events={responseEvents.Events.Count}; candidate initial={responseEvents.Events[0].CandidateInitialDirection}; candidate t63={responseEvents.Events[0].CandidateTime63Text}; allowance={responseEvents.Events[0].ThermalBufferAllowanceText}.");

        // In this fixture the third column first falls from 100 to 98 and 95 before rising to 200,
        // while the fourth column rises at once and peaks at 220 before settling at 200. The check
        // expects the recorded response to start Opposite and the candidate Same, with a 20 kW, 20
        // percent candidate overshoot on the 100 to 200 step.
        var opposite = new PlantTestTuningTrendSample[]
        {
            ResponseSample(0, 100, 100, 100), ResponseSample(1, 200, 98, 105), ResponseSample(2, 200, 95, 140),
            ResponseSample(3, 200, 130, 180), ResponseSample(4, 200, 190, 220), ResponseSample(5, 200, 200, 200)
        };
        // Both series hold the same six samples, and the heat capacity is given explicitly instead
        // of coming from captured evidence.
        var rampTrend = new PlantTestTuningTrendResult { Succeeded = true, FluidHeatCapacityKjPerKgK = 4.186,
            Samples = opposite.ToList(), AnalysisSamples = opposite.ToList() };
        var oppositeEvents = _responseEvents.Analyze(rampTrend, 2.0, 1000.0, 1.0);
        // The second column climbs 20 per second from 100 to 160 between seconds 0 and 3, which is
        // 1200 per minute, the ramp rate the check expects.
        var ramp = new PlantTestTuningTrendSample[]
        {
            ResponseSample(0, 100, 100, 100), ResponseSample(1, 120, 108, 110), ResponseSample(2, 140, 118, 125),
            ResponseSample(3, 160, 135, 140), ResponseSample(4, 160, 150, 150), ResponseSample(5, 160, 160, 160)
        };
        // Passed with a threshold of 0.0, unlike the 2.0 used for the opposite fixture; one Ramp
        // event is expected.
        var rampEvaluation = _responseEvents.Analyze(new PlantTestTuningTrendResult { Succeeded = true, FluidHeatCapacityKjPerKgK = 4.186,
            Samples = ramp.ToList(), AnalysisSamples = ramp.ToList() }, 0.0, 1000.0, 1.0);
        // Every event read in the condition comes after a Count == 1 test, and the detail reads
        // Events[0] only when the list is non-empty, so an empty result fails the check without
        // throwing.
        Add("Step/ramp grouping preserves ramp rate and distinguishes opposite initial response direction",
            oppositeEvents.Succeeded && oppositeEvents.Events.Count == 1 && oppositeEvents.Events[0].RecordedInitialDirection == "Opposite" &&
            oppositeEvents.Events[0].CandidateInitialDirection == "Same" &&
            Math.Abs(oppositeEvents.Events[0].CandidateOvershootKw - 20) < 0.000000001 &&
            Math.Abs(oppositeEvents.Events[0].CandidateOvershootPercent - 20) < 0.000000001 &&
            oppositeEvents.Events[0].CandidateSettlingTimeSeconds == 4 &&
            oppositeEvents.Events[0].CandidateIntegratedAbsoluteErrorKwSeconds > 0 &&
            Math.Abs(oppositeEvents.Events[0].ThermalBufferAllowanceSeconds.GetValueOrDefault() - 83.72) < 0.000000001 &&
            rampEvaluation.Succeeded && rampEvaluation.Events.Count == 1 && rampEvaluation.Events[0].ChangeType == "Ramp" &&
            Math.Abs(rampEvaluation.Events[0].RampRateKwPerMinute.GetValueOrDefault() - 1200) < 0.000000001,
            oppositeEvents.Events.Count == 0 ? oppositeEvents.Status :
            $"recorded={oppositeEvents.Events[0].RecordedInitialDirection}; candidate={oppositeEvents.Events[0].CandidateInitialDirection}; " +
            $"candidate overshoot={oppositeEvents.Events[0].CandidateOvershootText}; settle={oppositeEvents.Events[0].CandidateSettlingTimeText}; " +
            $"IAE={oppositeEvents.Events[0].CandidateIntegratedAbsoluteErrorKwSeconds:0.##} kW·s; " +
            $"allowance={oppositeEvents.Events[0].ThermalBufferAllowanceText}; ramp={rampEvaluation.Events.FirstOrDefault()?.RampRateText ?? "none"}.");

        // The evidence must pick point-demand out of the two captured inputs and cover all 70
        // frames. Controller A up to second 35 and B afterwards give one writer change and one
        // ownership change, and the command ends at 80 percent.
        var controllerEvidence = _controllerEvidence.Build(evidenceDirectory, trend, responseEvents.Events, null);
        Add("Captured controller input remains separate from delivered capacity with provenance, quality, and event timing",
            controllerEvidence.Succeeded && controllerEvidence.SelectedNodeId == "point-demand" &&
            controllerEvidence.AvailableInputs.Count == 2 && controllerEvidence.IsNormalized &&
            controllerEvidence.SourceFrameCount == 70 && controllerEvidence.Samples.Count == 70 &&
            controllerEvidence.GoodQualityPercent == 100 &&
            controllerEvidence.WriterChangeCount == 1 &&
            controllerEvidence.Writers == "External controller A, External controller B" &&
            controllerEvidence.Sources == "ExternalProtocol" &&
            controllerEvidence.OwnershipCapturedPercent == 100 &&
            controllerEvidence.OwnershipChangeCount == 1 &&
            controllerEvidence.SupersededClaimSampleCount == 70 &&
            controllerEvidence.MaximumRelevantClaimCount == 2 &&
            controllerEvidence.ResolvedOwners.Contains("external-controller-a", StringComparison.Ordinal) &&
            controllerEvidence.ResolvedOwners.Contains("external-controller-b", StringComparison.Ordinal) &&
            controllerEvidence.Events.Count == 1 && controllerEvidence.Events[0].InitialDirection == "Same" &&
            controllerEvidence.Events[0].DeadTimeSeconds == 0 &&
            controllerEvidence.Events[0].Time90Seconds == 0 && controllerEvidence.Events[0].FinalCommandPercent == 80 &&
            controllerEvidence.Events[0].FinalTrackingErrorPercent == 0 &&
            controllerEvidence.Events[0].RecordedCapacityTime90Seconds is not null &&
            controllerEvidence.Events[0].CandidateCapacityTime90Seconds is not null &&
            controllerEvidence.StaleSystemSampleCount == 0 && controllerEvidence.ConflictSampleCount == 0,
            $"input={controllerEvidence.SelectedNodeId}; frames={controllerEvidence.SourceFrameCount}; " +
            $"good={controllerEvidence.GoodQualityPercent:0.#}%; " +
            $"writers={controllerEvidence.Writers}; sources={controllerEvidence.Sources}; " +
            $"ownership={controllerEvidence.OwnershipCapturedPercent:0.#}%; " +
            $"owner changes={controllerEvidence.OwnershipChangeCount}; superseded={controllerEvidence.SupersededClaimSampleCount}; " +
            $"events={controllerEvidence.Events.Count}; {controllerEvidence.Status}");
        // A 5000-second source: second 0 is Good, from controller A, with no active owner; every
        // later second is Stale, from controller B, superseded, with two relevant claims and owner
        // external-controller-b at priority 3.
        var controllerSource = Enumerable.Range(0, 5000).Select(static second =>
            ControllerSample(second, 80, second == 0 ? SystemPointQuality.Good : SystemPointQuality.Stale,
                second == 0 ? "External controller A" : "External controller B",
                second == 0 ? OutputOwnerKind.PlantTest : OutputOwnerKind.SystemIntegration,
                second == 0 ? "PlantTest" : "ExternalProtocol",
                second == 0 ? OutputOwnershipClaimResult.NoActiveOwner : OutputOwnershipClaimResult.Superseded,
                relevantClaimCount: second == 0 ? 0 : 2,
                resolvedOwners: second == 0 ? null : "external-controller-b", resolvedPriority: second == 0 ? null : 3)).ToArray();
        // Reduced twice from the same array so the command sequences can be compared for
        // determinism.
        var bounded = PlantTestControllerEvidenceService.Reduce(controllerSource);
        var boundedAgain = PlantTestControllerEvidenceService.Reduce(controllerSource);
        // The reduced plot must keep at most 1200 points, keep the first and last seconds (0 and
        // 4999), and still show both writers, stale quality, the priority-3 owner and superseded
        // claims.
        Add("Long controller plots reduce deterministically while preserving command, quality, writer, supervisory state, and boundaries",
            bounded.Count <= 1200 && bounded[0].ElapsedSeconds == 0 && bounded[^1].ElapsedSeconds == 4999 &&
            bounded.Select(static s => s.Writer).Distinct().Count() > 1 &&
            bounded.Any(static s => s.Quality == SystemPointQuality.Stale) && bounded.Any(static s => s.HighestResolvedPriority == 3) &&
            bounded.Any(static s => s.ResolvedOwners == "external-controller-a") &&
            bounded.Any(static s => s.HasSupersededClaim) &&
            bounded.Select(static s => s.CommandPercent).SequenceEqual(boundedAgain.Select(static s => s.CommandPercent)),
            $"source={controllerSource.Length}; plotted={bounded.Count}; command={bounded.Any(static s => s.CommandPercent > 50)}; " +
            $"quality={bounded.Any(static s => s.Quality == SystemPointQuality.Stale)}; writer={bounded.Select(static s => s.Writer).Distinct().Count() > 1}; " +
            $"conflict={bounded.Any(static s => s.ConflictCount > 0)}; " +
            $"owner={bounded.Any(static s => s.HasOwnershipSnapshot)}; superseded={bounded.Any(static s => s.HasSupersededClaim)}.");

        // Thermal analysis of the captured run trend is expected to produce exactly one event with
        // finite peak setpoint deviations.
        var thermalEvidence = _thermalEvidence.Analyze(trend);
        // A four-sample fixture in which only the second row has non-zero final arguments (1 and
        // 2); the check expects one stale sample, one conflict sample and a maximum conflict count
        // of 2 from it, with entering water starting Opposite and flow starting Same.
        var thermalOppositeSamples = new[]
        {
            ThermalSample(0, 100, 15.0, 10.0, 7.0, 7.0, 100, 100, 0, 0),
            ThermalSample(1, 200, 14.8, 11.0, 7.4, 7.2, 150, 175, 1, 2),
            ThermalSample(2, 200, 14.7, 11.2, 7.3, 7.1, 190, 195, 0, 0),
            ThermalSample(3, 200, 14.6, 11.3, 7.2, 7.0, 200, 200, 0, 0)
        };
        var thermalOpposite = _thermalEvidence.Analyze(new PlantTestTuningTrendResult
        {
            Succeeded = true,
            Samples = thermalOppositeSamples.ToList(),
            AnalysisSamples = thermalOppositeSamples.ToList()
        });
        Add("Thermal evidence aligns imposed entering water, leaving-water response, flow, setpoint, and run-level health",
            thermalEvidence.Succeeded && thermalEvidence.Events.Count == 1 &&
            double.IsFinite(thermalEvidence.Events[0].PeakRecordedSetpointDeviationKelvin) && double.IsFinite(thermalEvidence.Events[0].PeakCandidateSetpointDeviationKelvin) &&
            thermalOpposite.Succeeded && thermalOpposite.Events.Count == 1 &&
            thermalOpposite.Events[0].EnteringInitialDirection == "Opposite" &&
            thermalOpposite.Events[0].FlowInitialDirection == "Same" &&
            thermalOpposite.Events[0].StaleSystemSampleCount == 1 &&
            thermalOpposite.Events[0].ConflictSampleCount == 1 && thermalOpposite.Events[0].MaximumConflictCount == 2,
            thermalEvidence.Events.Count == 0 ? thermalEvidence.Status :
            $"recorded events={thermalEvidence.Events.Count}; diagnostic EWT={thermalOpposite.Events.FirstOrDefault()?.EnteringInitialDirection}; " +
            $"flow={thermalOpposite.Events.FirstOrDefault()?.FlowInitialDirection}; stale={thermalOpposite.StaleSystemSampleCount}; " +
            $"conflict samples={thermalOpposite.ConflictSampleCount}; max conflicts={thermalOpposite.MaximumConflictCount}; {thermalEvidence.Status}");

        // Five thousand identical thermal samples, reduced twice to compare their elapsed-second
        // sequences for determinism.
        var boundedThermalSource = Enumerable.Range(0, 5000).Select(static second =>
            ThermalSample(second, 100, 15.0, 10.0, 7.0, 7.0, 100, 100, 0, 0)).ToArray();
        var boundedThermal = PlantTestTuningTrendService.Reduce(boundedThermalSource);
        var repeatedThermal = PlantTestTuningTrendService.Reduce(boundedThermalSource);
        // As with the controller plot, the reduction must stay at or under 1200 points and keep
        // seconds 0 and 4999.
        Add("Long response plots reduce deterministically while preserving boundaries and peak residuals",
            boundedThermal.Count <= 1200 && boundedThermal[0].ElapsedSeconds == 0 && boundedThermal[^1].ElapsedSeconds == 4999 &&
            boundedThermal.Any(static s => Math.Abs(s.CandidateLeavingCelsius - s.RecordedLeavingCelsius) > 0) &&
            boundedThermal.Select(static s => s.ElapsedSeconds).SequenceEqual(repeatedThermal.Select(static s => s.ElapsedSeconds)),
            $"source={boundedThermalSource.Length}; plotted={boundedThermal.Count}; first={boundedThermal[0].ElapsedSeconds}; " +
            $"last={boundedThermal[^1].ElapsedSeconds}; peak preserved={boundedThermal.Any(static s => Math.Abs(s.CandidateLeavingCelsius - s.RecordedLeavingCelsius) > 0)}.");

        // A null selection lets the service choose the vessel; the check expects it to choose the
        // saturated condenser.
        var vessel = _vesselTrends.Build(evidenceDirectory, null);
        // Selecting the flash tank by its signal ID must give zero saturation and no boundary
        // residual, matching its balanced flows in the capture.
        var explicitVessel = _vesselTrends.Build(evidenceDirectory, PlantSystemSignalIds.EconomizerLevel(1, "A").Value);
        // Two vessels were captured. The condenser is at 100 percent in all 70 samples, its
        // residual changes by 7.0 - 0.1 = 6.9 kg, and it has net inflow in the 35 seconds from 1
        // to 35, matching the expected 35 high-level drain mismatches.
        Add("Vessel evidence aligns canonical level, flow balance, and stateful boundary residual",
            vessel.Succeeded && vessel.AvailableVessels.Count == 2 && vessel.SourceSampleCount == 70 &&
            vessel.SaturationPercent == 100 && vessel.HighLevelDrainMismatchCount == 35 &&
            vessel.Samples.Any(static s => s.LevelPercent >= 99.9) &&
            vessel.Samples.Any(static s => s.NetMassFlowKgPerSecond > 3) &&
            vessel.HasBoundaryResidual && Math.Abs(vessel.MaximumBoundaryResidualChangeKg - 6.9) < 0.000000001 &&
            explicitVessel.Succeeded && explicitVessel.SelectedSignalId == PlantSystemSignalIds.EconomizerLevel(1, "A").Value &&
            explicitVessel.SaturationPercent == 0 && !explicitVessel.HasBoundaryResidual,
            $"vessels={vessel.AvailableVessels.Count}; source={vessel.SourceSampleCount}; plotted={vessel.Samples.Count}; " +
            $"saturated={vessel.SaturationPercent:0.#}%; high-level drain mismatches={vessel.HighLevelDrainMismatchCount}; " +
            $"explicit selection={explicitVessel.SelectedDisplayName}; {vessel.Status}");
        // The level is 100 only where the second is a multiple of 997 (0, 997, 1994, 2991, 3988
        // and 4985) and 50 elsewhere, so the reduction must keep isolated one-second peaks.
        var boundedSource = Enumerable.Range(0, 5000).Select(static second => VesselSample(second, second % 997 == 0 ? 100 : 50)).ToArray();
        var boundedVessel = PlantTestVesselTrendService.Reduce(boundedSource);
        var repeatedBoundedVessel = PlantTestVesselTrendService.Reduce(boundedSource);
        // The `!` on BoundaryResidualKg assumes VesselSample always fills the residual; a null
        // value would throw inside the check.
        Add("Long vessel plots reduce deterministically while preserving boundaries, flow imbalance, level steps, and boundary residuals",
            boundedVessel.Count <= 1200 && boundedVessel[0].ElapsedSeconds == 0 && boundedVessel[^1].ElapsedSeconds == 4999 &&
            boundedVessel.Any(static s => Math.Abs(s.NetMassFlowKgPerSecond) > 3) &&
            boundedVessel.Any(static s => s.BoundaryResidualKg!.Value > 30) &&
            boundedVessel.Select(static s => s.LevelPercent).SequenceEqual(repeatedBoundedVessel.Select(static s => s.LevelPercent)),
            $"source={boundedSource.Length}; plotted={boundedVessel.Count}; peak preserved={boundedVessel.Any(static s => s.LevelPercent >= 99.9)}; " +
            $"boundary peak preserved={boundedVessel.Any(static s => s.BoundaryResidualKg!.Value > 30)}.");

        // Nothing is exported when the study produced no proposal; the file check below then
        // decides the outcome.
        var draftPath = prefix + ".modbustune";
        if (validatedStudy.Proposal is not null)
            _tuning.ExportDraftProposal(validatedStudy.Proposal, draftPath);
        // A file left at this path by an earlier run would also be read here even if no proposal
        // was exported in this one.
        var proposal = File.Exists(draftPath)
            ? JsonSerializer.Deserialize<PlantTestTuningProposal>(File.ReadAllText(draftPath), JsonOptions)
            : null;
        // When no proposal is read, the detail shows the study's diagnostics instead.
        Add("Validated result exports only an immutable, non-activating draft proposal",
            proposal is not null && proposal.DraftOnly && !proposal.ActivationAllowed && !proposal.ChangesTestDesign &&
            proposal.Parameters.Count > 1 && proposal.SchemaVersion == "1.0",
            proposal is null ? string.Join("; ", validatedStudy.Diagnostics) :
            $"proposal={proposal.ProposalId}; parameters={proposal.Parameters.Count}; path={draftPath}.");

        // The active graph snapshot is hashed before and after the preview so the check can tell
        // whether the preview changed the evidence.
        var activeSnapshot = Path.Combine(evidenceDirectory, "active-graph.json");
        var activeHash = FileHash(activeSnapshot);
        var proposalPreview = validatedStudy.Proposal is null ? new PlantTestTuningDraftImportPreview { Status = "Validated study did not produce a proposal." } : _proposalImports.Preview(validatedStudy.Proposal, evidenceDirectory, draftPath);
        var activeHashAfterImport = FileHash(activeSnapshot);
        // True only when the preview produced a draft graph and every proposed value lies between
        // its own minimum and maximum.
        var outOfBounds = proposalPreview.DraftGraph is not null && validatedStudy.Proposal is not null &&
            validatedStudy.Proposal.Parameters.All(p => p.ProposedValue >= p.MinimumValue && p.ProposedValue <= p.MaximumValue);
        // Each negative case edits its own JSON clone, so the study's proposal and the other cases
        // stay unchanged.
        var tamperedProposal = validatedStudy.Proposal is null ? null : CloneJson(validatedStudy.Proposal);
        var outOfBoundsParameter = tamperedProposal?.Parameters.FirstOrDefault();
        // Only the first parameter is moved, to one above its maximum; the import must refuse it
        // with a status containing "outside".
        if (outOfBoundsParameter is not null) outOfBoundsParameter.ProposedValue = outOfBoundsParameter.MaximumValue + 1.0;
        var outOfBoundsImport = tamperedProposal is null ? new PlantTestTuningDraftImportPreview() : _proposalImports.Preview(
            tamperedProposal, evidenceDirectory, string.Empty);
        var duplicateConflictProposal = validatedStudy.Proposal is null ? null : CloneJson(validatedStudy.Proposal);
        var duplicateConflictParameter = duplicateConflictProposal?.Parameters.FirstOrDefault();
        // Appending "-conflict" changes the member name, and the import must report identity
        // conflicts.
        if (duplicateConflictParameter is not null) duplicateConflictParameter.MemberName += "-conflict";
        var duplicateConflictImport = duplicateConflictProposal is null ? new PlantTestTuningDraftImportPreview() : _proposalImports.Preview(
            duplicateConflictProposal, evidenceDirectory, string.Empty);
        // A changed source signature must make the import refuse the stale proposal.
        var staleProposal = validatedStudy.Proposal is null ? null : CloneJson(validatedStudy.Proposal);
        if (staleProposal is not null) staleProposal.SourceIntegrationPlanSignature = "different-source-signature";
        var staleImport = staleProposal is null ? new PlantTestTuningDraftImportPreview() : _proposalImports.Preview(
            staleProposal, evidenceDirectory, string.Empty);
        // The genuine preview must compile a draft whose signature differs from its source and
        // list one change per proposal parameter, while the active snapshot's hash stays the same.
        Add("Proposal import previews a separate compiling draft and refuses signature, member, or bounds conflicts",
            proposalPreview.Succeeded && proposalPreview.DraftGraph is not null &&
            proposalPreview.Changes.Count == validatedStudy.Proposal?.Parameters.Count &&
            outOfBounds && !string.Equals(proposalPreview.CandidateSignature, proposalPreview.SourceSignature, StringComparison.Ordinal) &&
            activeHash == activeHashAfterImport && !outOfBoundsImport.Succeeded && outOfBoundsImport.Status.Contains("outside", StringComparison.OrdinalIgnoreCase) &&
            !duplicateConflictImport.Succeeded && duplicateConflictImport.Status.Contains("identity conflicts", StringComparison.OrdinalIgnoreCase) &&
            !staleImport.Succeeded && staleImport.Status.Contains("source signature", StringComparison.OrdinalIgnoreCase),
            $"preview={proposalPreview.Status}; source unchanged={activeHash == activeHashAfterImport}; " +
            $"bounds={outOfBoundsImport.Status}; member={duplicateConflictImport.Status}; signature={staleImport.Status}");

        // The source test plan is hashed around the load timeline preview to show that the preview
        // does not rewrite it.
        var sourcePlanPath = Path.Combine(evidenceDirectory, "plan.modbustest");
        var sourcePlanHash = FileHash(sourcePlanPath);
        // The base request works out to 1000 m² x 800 W/m² = 800 kW peak; the check expects nine
        // phases and a draft with its own ID that requires the source's signature.
        var loadReferences = _loadTimelineDrafts.Preview(evidenceDirectory, new PlantLoadTimelineDraftRequest
        {
            Archetype = PlantLoadArchetype.DataCenter, DisplayName = "Data center", FloorAreaSquareMeters = 1000,
            PeakLoadDensityWattsPerSquareMeter = 800, BaseLoadPercentOfPeak = 90, ScreeningStepPercentOfPeak = 10,
            RampPercentOfPeakPerMinute = 2, ObservationSeconds = 300,
            Assumptions = "Deterministic Phase 11 screening fixture."
        });
        var sourcePlanHashAfterReferences = FileHash(sourcePlanPath);
        var draftPlan = loadReferences.DraftPlan;
        // An empty set is used when no draft was produced, which keeps the next line from
        // throwing.
        var draftPhaseIds = draftPlan?.Phases.Select(static phase => phase.Id).ToHashSet(StringComparer.Ordinal)
            ?? new HashSet<string>(StringComparer.Ordinal);
        // Criteria without PhaseIds are skipped; every listed phase must exist in the draft. The
        // == true comparison makes a missing draft count as false.
        var draftCriteriaReference = draftPlan?.AcceptanceCriteria.Where(static c => c.PhaseIds is not null)
            .SelectMany(static c => c.PhaseIds).All(draftPhaseIds.Contains) == true;
        // Ten times the floor area gives 10,000 m² x 800 W/m² = 8000 kW; the check expects the
        // scheduled peak capped at design capacity with a "capped" warning.
        var oversized = _loadTimelineDrafts.Preview(evidenceDirectory, new PlantLoadTimelineDraftRequest
        {
            Archetype = PlantLoadArchetype.DataCenter, DisplayName = "Oversized data center", FloorAreaSquareMeters = 10000,
            PeakLoadDensityWattsPerSquareMeter = 800, BaseLoadPercentOfPeak = 90, ScreeningStepPercentOfPeak = 10,
            RampPercentOfPeakPerMinute = 2, ObservationSeconds = 300
        });
        // A negative floor area must fail, with a status naming "Floor area".
        var invalidLoadReference = _loadTimelineDrafts.Preview(evidenceDirectory, new PlantLoadTimelineDraftRequest
        {
            Archetype = PlantLoadArchetype.Office, DisplayName = "Invalid", FloorAreaSquareMeters = -1,
            PeakLoadDensityWattsPerSquareMeter = 90, BaseLoadPercentOfPeak = 20, ScreeningStepPercentOfPeak = 15,
            RampPercentOfPeakPerMinute = 5, ObservationSeconds = 300
        });
        Add("Load references generate a separate bounded Plant Test timeline without changing the source test",
            loadReferences.Succeeded && loadReferences.DraftPlan is not null && loadReferences.Phases.Count == 9 &&
            loadReferences.DraftPlan.Id != loadReferences.SourcePlanId &&
            loadReferences.DraftPlan.RequiredIntegrationPlanSignature == loadReferences.SourcePlanSignature &&
            draftCriteriaReference &&
            sourcePlanHash == sourcePlanHashAfterReferences && oversized.Succeeded &&
            Math.Abs(oversized.ScheduledPeakLoadKw - oversized.DesignCapacityKw) < 0.000000001 &&
            oversized.Warnings.Any(static m => m.Contains("capped", StringComparison.OrdinalIgnoreCase)) &&
            !invalidLoadReference.Succeeded && invalidLoadReference.Status.Contains("Floor area", StringComparison.Ordinal),
            $"preview={loadReferences.Status}; phases={loadReferences.Phases.Count}; duration={loadReferences.TotalDurationSeconds:0.#} s; " +
            $"source unchanged={sourcePlanHash == sourcePlanHashAfterReferences}; capped warnings={oversized.Warnings.Count}; invalid={invalidLoadReference.Status}");

        // A second evidence folder with contradictory data is created for the held-out window and
        // is reused by the manifest-change job below.
        var conflictdev = CreateConflictingValidationEvidence(evidenceDirectory, prefix + "_conflicting_validation");
        // The calibration folder and the contradictory folder are both offered for validation; the
        // check expects one validation folder to be used.
        var guarded = _tuning.RunValidatedCoordinateStudy(evidenceDirectory,
            new[] { evidenceDirectory, conflictdev });
        // SingleOrDefault throws if more than one candidate has this status; none gives null and
        // fails the check.
        var rejectedValidationCandidate = guarded.Candidates.SingleOrDefault(static candidate => candidate.Status ==
            "Rejected by validation-window regression");
        Add("Cross-run validation rejects calibration gains that regress contradictory held-out evidence",
            guarded.ValidationEvidenceDirectories.Count == 1 && rejectedValidationCandidate?.CrossRunValidationRmseKw is not null &&
                guarded.RejectedValidationCandidateCount > 0 &&
                guarded.Candidates.Where(static c => c.Status == "Rejected by validation-window regression")
                    .All(static c => !c.IsAccepted),
            $"validation runs={guarded.ValidationEvidenceDirectories.Count}; evaluated={guarded.EvaluatedCandidateCount}; " +
            $"rejected={guarded.RejectedValidationCandidateCount}; retained={guarded.Candidates.Count}; " +
            $"proposal={guarded.Proposal?.ProposalId ?? "none"}; {string.Join(" ", guarded.Diagnostics)}");

        // The job is created and its pause requested before the worker starts, so the worker is
        // expected to stop at its first pause point.
        var cancelledJob = _tuningJobs.CreateJob(evidenceDirectory, new[] { evidenceDirectory },
            0.10, PlantTestTuningSearchProfile.Balanced, 0, PlantTestTuningObjectiveProfile.CapacityTracking);
        _tuningJobs.RequestPause(cancelledJob.JobDirectory);
        // The worker runs on a pool thread so this method can poll the job's state while it works.
        var liveWorker = Task.Run(() => _tuningWorker.Run(new[] { "--analyze-plant-test-tuning", "--job", cancelledJob.JobFilePath }));
        // Polls every 50 ms for up to 5 s; if the deadline passes first, pausedJob holds the last
        // state read and the check fails.
        var pauseDeadline = DateTime.UtcNow.AddSeconds(5);
        PlantTestTuningJobHandle pausedJob;
        do
        {
            Thread.Sleep(50);
            pausedJob = _tuningJobs.ReadHandle(cancelledJob.JobDirectory);
        }
        while (pausedJob.Progress.State != PlantTestTuningJobState.Paused && DateTime.UtcNow < pauseDeadline);
        // Cancel is requested only after the pause was seen or the poll timed out; the worker then
        // has 5 s to return.
        _tuningJobs.RequestCancel(cancelledJob.JobDirectory);
        var liveStopped = liveWorker.Wait(TimeSpan.FromSeconds(5));
        var finalCancelled = _tuningJobs.ReadHandle(cancelledJob.JobDirectory);
        // Result is read only after liveStopped is true, both in the condition (through the &&
        // order) and in the detail, so a worker that did not stop cannot block this method. A
        // cancelled worker must exit with 3 and leave checkpoint.json.
        Add("Persisted worker pauses and cancels only at a safe replay boundary",
            pausedJob.Progress.State == PlantTestTuningJobState.Paused && liveStopped &&
            liveWorker.Result == 3 && finalCancelled.Progress.State == PlantTestTuningJobState.Cancelled &&
            File.Exists(Path.Combine(cancelledJob.JobDirectory, "checkpoint.json")),
            $"paused={pausedJob.Progress.State}; stopped={liveStopped}; exit={(liveStopped ? liveWorker.Result : -1)}; " +
            $"final={finalCancelled.Progress.State}; directory={cancelledJob.JobDirectory}.");

        // The job is created first, so it is set up from the manifest as it was; the single space
        // appended next changes the file's bytes, and the worker must fail with exit 2 before any
        // evaluation.
        var sourceMismatchJob = _tuningJobs.CreateJob(conflictdev, new[] { conflictdev },
            0.10, PlantTestTuningSearchProfile.Balanced, 0, PlantTestTuningObjectiveProfile.CapacityTracking);
        // Written as UTF-8 without a byte order mark, so only the space is added to the file.
        File.AppendAllText(Path.Combine(conflictdev, "evidence-manifest.json"), " ", new UTF8Encoding(false));
        var sourceMismatchExit = _tuningWorker.Run(new[] { "--analyze-plant-test-tuning", "--job", sourceMismatchJob.JobFilePath });
        var sourceMismatch = _tuningJobs.ReadHandle(sourceMismatchJob.JobDirectory);
        Add("Worker refuses changed source evidence before evaluating candidates",
            sourceMismatchExit == 2 && sourceMismatch.Progress.State ==
                PlantTestTuningJobState.Failed && sourceMismatch.Progress.CompletedEvaluationCount == 0 &&
            sourceMismatch.Progress.Message.Contains("manifest hash changed", StringComparison.OrdinalIgnoreCase),
            $"exit={sourceMismatchExit}; state={sourceMismatch.Progress.State}; completed={sourceMismatch.Progress.CompletedEvaluationCount}; " +
            $"message={sourceMismatch.Progress.Message}");
        // A Quick job with 10 passed in the position the check later reads back as
        // InterEvaluationDelayMilliseconds and as "inter-evaluation cooldown 10 ms" in the report.
        var job = _tuningJobs.CreateJob(evidenceDirectory, new[] { evidenceDirectory },
            0.10, PlantTestTuningSearchProfile.Quick, 10, PlantTestTuningObjectiveProfile.ValidationRobust);
        // Run on this thread to completion; an exit code of 0 is expected.
        var workerExit = _tuningWorker.Run(new[] { "--analyze-plant-test-tuning", "--job", job.JobFilePath });
        var finished = _tuningJobs.ReadHandle(job.JobDirectory);
        // The candidate journal has one JSON snapshot per non-empty line.
        var journal = Path.Combine(job.JobDirectory, "candidates.jsonl");
        // Counted here so the resume run can be compared against this number.
        var initialEvaluationCount = File.ReadLines(journal).Count(static line => line.Length > 0);
        // The check needs every journal line to survive this filter, so each must be a
        // non-baseline snapshot with a physical gate over at least one sample and one refrigerant
        // vessel.
        var initialSnapshots = File.ReadLines(journal)
            .Where(static line => line.Length > 0)
            .Select(static line => JsonSerializer.Deserialize<PlantTestTuningEvaluationSnapshot>(line, JsonOptions))
            .Where(static snapshot => snapshot is not null && snapshot.Stage != "Baseline" &&
                snapshot.PhysicalGate.RequiredSampleCount > 0 &&
                snapshot.PhysicalGate.RefrigerantVesselCount > 0)
            .Select(static snapshot => snapshot!)
            .ToArray();
        // Twelve files must exist in the job directory after completion.
        var expectedArtifacts = new[] { "job.json", "run-set.json", "source-hashes.json", "parameter-catalog.json",
            "settings.json", "events.jsonl", "checkpoint.json", "candidates.jsonl", "progress.json", "final-result.json",
            "comparison.csv", "report.md" };
        // The request must come back draft-only, non-activating and without test design changes,
        // with the Quick ceilings, the ValidationRobust objective and the 10 ms delay, and the
        // comparison header and report must name the new columns and settings.
        Add("Persisted evidence-only worker completes with an atomic result and review artifacts",
            workerExit == 0 && finished.Progress.State == PlantTestTuningJobState.Completed &&
            finished.Request.DraftOnly && !finished.Request.ActivationAllowed &&
            !finished.Request.ChangesTestDesign &&
            finished.Request.SearchProfile == PlantTestTuningSearchProfile.Quick &&
            finished.Request.MaximumScreenedParameters == quickSearch.MaximumScreenedParameters &&
            finished.Request.MaximumCoordinateParameters == quickSearch.MaximumCoordinateParameters &&
            finished.Request.CoordinatePassCount == quickSearch.CoordinatePassCount &&
            finished.Request.ObjectiveProfile == PlantTestTuningObjectiveProfile.ValidationRobust &&
            finished.Request.InterEvaluationDelayMilliseconds == 10 &&
            expectedArtifacts.All(name => File.Exists(Path.Combine(job.JobDirectory, name))) &&
            initialEvaluationCount > 0 && initialSnapshots.Length == initialEvaluationCount &&
            initialSnapshots.All(static snapshot => snapshot.PhysicalGate.RequiredSampleCount is >= 8 and <= 1200 &&
                snapshot.PhysicalGate.RefrigerantVesselCount > 0) &&
            File.ReadLines(Path.Combine(job.JobDirectory, "comparison.csv")).First().Contains("ParameterMovementComponent", StringComparison.Ordinal) &&
            File.ReadLines(Path.Combine(job.JobDirectory, "comparison.csv")).First().Contains("MaximumBoundaryResidualChangeKg", StringComparison.Ordinal) &&
            File.ReadAllText(Path.Combine(job.JobDirectory, "report.md")).Contains("Validation robust", StringComparison.Ordinal) &&
            File.ReadAllText(Path.Combine(job.JobDirectory, "report.md")).Contains("inter-evaluation cooldown 10 ms", StringComparison.Ordinal),
            $"exit={workerExit}; state={finished.Progress.State}; journal={initialEvaluationCount}; " +
            $"physical snapshots={initialSnapshots.Count(static snapshot => snapshot.PhysicalGate.Evaluated)}; directory={job.JobDirectory}.");

        // Running the finished job again must reuse its journal: the restart count rises,
        // evaluations are reused and no new journal lines appear.
        var resumedExit = _tuningWorker.Run(new[] { "--analyze-plant-test-tuning", "--job", job.JobFilePath });
        var resumed = _tuningJobs.ReadHandle(job.JobDirectory);
        var resumedEvaluationCount = File.ReadLines(journal).Count(static line => line.Length > 0);
        Add("Worker resume verifies hashes and reuses the append-only candidate journal",
            resumedExit == 0 && resumed.Progress.State == PlantTestTuningJobState.Completed &&
            resumed.Progress.RestartCount >= 1 && resumed.Progress.ReusedEvaluationCount > 0 &&
            resumedEvaluationCount == initialEvaluationCount,
            $"exit={resumedExit}; restarts={resumed.Progress.RestartCount}; reused={resumed.Progress.ReusedEvaluationCount}; " +
            $"journal before={initialEvaluationCount}, after={resumedEvaluationCount}.");

        // The inventory check's detail lists each level scenario and the boundary residual it
        // computed.
        var inventory = ValidateStatefulVesselInventory();
        Add("Stateful refrigerant inventory conserves mass and preserves deterministic runtime boundaries",
            inventory.Passed,
            $"positive={inventory.PositiveLevel:0.###}%; zero={inventory.ZeroNetLevel:0.###}%; " +
            $"negative={inventory.NegativeLevel:0.###}%; subdivided={inventory.SubdividedLevel:0.###}%; " +
            $"boundary={inventory.BoundaryResidualKg:0.###} kg; qualityHold={inventory.QualityHoldLevel:0.###}%; " +
            $"restored={inventory.RestoredLevel:0.###}%; resumed={inventory.ResumedLevel:0.###}%; " +
            $"legacy={inventory.LegacyLevel:0.###}%; outputs={string.Join(',', inventory.OutputNames)}.");

        // Twelve output images are rendered from the evidence folder; the returned object also
        // carries the UI flags checked below.
        var images = RenderAnalysisWorkspace(prefix + "_analysis_workflow_dark.png",
            prefix + "_analysis_modbus_correlation_dark.png", prefix + "_analysis_candidate_dark.png",
            prefix + "_analysis_draft_import_dark.png", prefix + "_analysis_response_dark.png",
            prefix + "_analysis_response_events_dark.png", prefix + "_analysis_controller_dark.png",
            prefix + "_analysis_thermal_dark.png", prefix + "_analysis_vessel_dark.png", prefix + "_analysis_history_dark.png",
            prefix + "_analysis_load_timeline_dark.png",
            prefix + "_analysis_candidate_light_imperial_de.png", evidenceDirectory);
        // Every image must exist and be larger than 10,000 bytes.
        Add("Analyze / Tune workspace renders workflow, Modbus correlation, candidate, draft import, controller, thermal, vessel, history, and generated load timeline",
            File.Exists(images.WorkflowPath) && new FileInfo(images.WorkflowPath).Length > 10_000 &&
            File.Exists(images.ModbusCorrelationPath) && new FileInfo(images.ModbusCorrelationPath).Length > 10_000 &&
            File.Exists(images.CandidateAddressPath) && new FileInfo(images.CandidateAddressPath).Length > 10_000 &&
            File.Exists(images.ProposalPreviewPath) && new FileInfo(images.ProposalPreviewPath).Length > 10_000 &&
            File.Exists(images.ResponseTrendPath) && new FileInfo(images.ResponseTrendPath).Length > 10_000 &&
            File.Exists(images.ResponseEventPath) && new FileInfo(images.ResponseEventPath).Length > 10_000 &&
            File.Exists(images.ControllerPath) && new FileInfo(images.ControllerPath).Length > 10_000 &&
            File.Exists(images.ThermalPath) && new FileInfo(images.ThermalPath).Length > 10_000 &&
            File.Exists(images.VesselPath) && new FileInfo(images.VesselPath).Length > 10_000 &&
            File.Exists(images.HistoricalPath) && new FileInfo(images.HistoricalPath).Length > 10_000 &&
            File.Exists(images.LoadTimelinePath) && new FileInfo(images.LoadTimelinePath).Length > 10_000 &&
            File.Exists(images.CandidateLightImperialPath) && new FileInfo(images.CandidateLightImperialPath).Length > 10_000,
            $"workflow={images.WorkflowPath}; Modbus correlation={images.ModbusCorrelationPath}; candidate={images.CandidateAddressPath}; draft={images.ProposalPreviewPath}; response={images.ResponseTrendPath}; events={images.ResponseEventPath}; controller={images.ControllerPath}; thermal={images.ThermalPath}; vessel={images.VesselPath}; history={images.HistoricalPath}; load timeline={images.LoadTimelinePath}; light/Imperial={images.CandidateLightImperialPath}");

        // These flags come from the same render call; all four must be set.
        Add("Analyze / Tune localization, keyboard navigation, and Imperial presentation contracts are renderable",
            images.LocalizationRendered && images.KeyboardNavigationVerified &&
            images.ImperialLabelsRendered && images.LongTextRendered,
            $"five-language/rendered German={images.LocalizationRendered}; keyboard={images.KeyboardNavigationVerified}; Imperial labels={images.ImperialLabelsRendered}; long text={images.LongTextRendered}.");
        // Tuning controls must be locked before replay verification and enabled after it.
        Add("Analyze / Tune requires explicit replay verification before tuning controls are enabled",
            images.ProposalReadinessLockedBeforeReplay && images.ProposalReadinessEnabledAfterReplay,
            $"blocked before replay={images.ProposalReadinessLockedBeforeReplay}; enabled after replay={images.ProposalReadinessEnabledAfterReplay}.");
        // The Locate request must name the expected node exactly, with an ordinal comparison, and
        // that node ID must not be blank.
        Add("Candidate parameter Locate emits the exact source node without changing a value",
            !string.IsNullOrWhiteSpace(images.CandidateLocateExpectedNodeId) &&
            string.Equals(images.CandidateLocateExpectedNodeId, images.CandidateLocateRequestedNodeId, StringComparison.Ordinal),
            $"expected={images.CandidateLocateExpectedNodeId}; requested={images.CandidateLocateRequestedNodeId}.");
        // Both the System proposal draft and the Plant Test load timeline draft must have been
        // requested.
        Add("Analyze / Tune handoff commands emit only verified separate System and Plant Test drafts",
            images.ProposalHandoffDraftRequested && images.LoadTimelineHandoffDraftRequested,
            $"proposal draft request={images.ProposalHandoffDraftRequested}; load timeline draft request={images.LoadTimelineHandoffDraftRequested}.");

        // The verdict passes only when every recorded check passed; the response trend image
        // becomes the screenshot path.
        return new Phase11ValidationResult { Passed = checks.All(static c => c.Passed), CapturedUtc = DateTime.UtcNow,
            Checks = checks, EvidenceDirectory = evidenceDirectory, ScreenshotPath = images.ResponseTrendPath };
    }
}
