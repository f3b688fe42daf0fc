/*
 * Checks reference-test replay end to end: compressor engines are warmed up, a reference test is
 * recorded under a scripted demand, fault and power scenario, and the archive is then verified,
 * saved, reloaded, cancelled and tampered with. Each outcome goes to the shared checks and
 * failures lists through Add. ValidatePortableReplay rewires the package and runner providers for
 * the run, and its finally block restores the plan provider, the recorded event and the replay
 * sources. ReplayValidationStep feeds each engine's last speed and power back as its next
 * conditions. RewriteReplay re-encodes tampered records, and ValidateNativeReplayClock checks that
 * a restored engine steps the same way regardless of wall time.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// Later checks read the reference recorded by the runner, so an early return after a failed
    /// start or a missing archive skips all of them.
    /// </summary>
    private static void ValidatePortableReplay(Phase8Environment env, CompressorsViewModel compressors, PlantTestRunnerService runner,
        PlantTestPlan originalPlan, string work, List<Phase8ValidationCheck> checks, List<string> failures, DateTime now)
    {
        var packages = env.Packages;
        // Only compressors whose CaptureReplaySource yields a CompressorReplaySource are replayed.
        // The same array is handed to the runner and later compared with the per-compressor frame
        // counts.
        var sources = compressors.Compressors.Select(c => c.CaptureReplaySource()).OfType<CompressorReplaySource>().ToArray();
        // Reports the first non-null message any compressor returns for the equipment, or null
        // when none does.
        packages.RuntimePreparationCheck = equipment => compressors.Compressors.Select(c => c.CheckReferencePreparation(equipment)).FirstOrDefault(s => s != null);
        packages.RuntimeInitialStateProvider = () => JsonSerializer.SerializeToNode(compressors.Compressors.Select(c => (object)c.CaptureReferenceInitialState()).ToArray());
        runner.ReferencePreparationProvider = packages.CaptureReferencePreparation;
        runner.ReferenceExecutionSignatureProvider = packages.ReferenceExecutionSignature;
        runner.ReferenceReplaySourcesProvider = () => sources;
        // Subscribed only for this run and removed in finally, so LatestReferenceTest is filled by
        // this recording.
        runner.ReferenceTestRecorded += packages.RecordReferenceTest;
        // A copy is edited so the caller's plan stays untouched. A single 180 s zero-load phase
        // sampled every 0.1 s matches the 1800 graph frames expected below.
        var plan = ProjectSystemDesignService.Copy(originalPlan);
        plan.Phases = [new PlantTestPhaseDefinition { Id = "replay", Name = "Portable replay", DurationSeconds = 180, LoadStartPercent = 0, LoadEndPercent = 0, EnableRequest = false }];
        plan.InjectionDrafts = [];
        plan.AcceptanceCriteria = [new PlantTestCriterionDefinition { Id = "runtime", Name = "No runtime failures", Kind = PlantTestCriterionKind.NoRuntimeFailures }];
        plan.Evidence.SampleIntervalSeconds = .1;
        var capturedPlan = packages.PlantTestPlanProvider;
        packages.PlantTestPlanProvider = () => plan;
        try
        {
            foreach (var source in sources)
            {
                // Warm-up resets each engine 180 s in the past and steps it every 0.5 s at demand
                // 60 up to now, giving 361 steps, so the start check can expect RUNNING.
                source.Engine.Reset(now.AddSeconds(-180));
                for (int step = 0; step <= 360; step++)
                    ReplayValidationStep(source.Engine, now.AddSeconds(-180 + step * 0.5), 60);
            }
            env.Runtime.ExecuteCycle(now);
            var capture = packages.CaptureReferencePreparation(plan);
            Add(checks, failures, "Replay reference verifies the actual prepared engines", capture.Project != null, capture.Limitation);
            string? startError;
            var started = runner.Start(plan, false, out startError);
            Add(checks, failures, "Recorded-input replay starts from a warm prepared compressor", started && sources.All(s => s.Engine.CurrentState == CompressorState.RUNNING), startError);
            if (!started) return;
            var observedStates = new HashSet<CompressorState>();
            // There are 1801 runtime cycles at 0.1 s. Engines advance only on every fifth cycle,
            // every 0.5 s, which gives 360 compressor steps per engine, the count the completion
            // check expects.
            for (int step = 1; step <= 1801; step++)
            {
                double elapsed = step * .1;
                if (step % 5 == 0)
                {
                    // Demand by elapsed seconds: 60 + elapsed below 20 (e.g. 75.5 at 15.5 s), then
                    // 0 until 35, 75 until 60, 0 until 100, and 65 after that.
                    double rpm = elapsed switch { < 20 => 60 + elapsed, < 35 => 0, < 60 => 75, < 100 => 0, _ => 65 };
                    // A fault is raised from 60 to 65 s and operating power is withdrawn from 80
                    // to 85 s. At step 340 (34 s) the fed-back speed is forced to 0 instead of the
                    // previous output. The states seen here feed the six-state coverage check.
                    foreach (var source in sources) observedStates.Add(ReplayValidationStep(source.Engine, now.AddMilliseconds(step * 100), rpm, fault: elapsed is >= 60 and < 65, power: elapsed is < 80 or >= 85, rpm: step == 340 ? 0 : null).State!.Value);
                }
                env.Runtime.ExecuteCycle(now.AddMilliseconds(step * 100));
            }
            var result = packages.LatestReferenceTest;
            // A complete reference must keep its preparation and carry a non-empty archive with
            // 1800 graph frames. It must also have one frame count per replay source, each equal
            // to 360.
            Add(checks, failures, "Completed reference embeds graph cycles and every compressor step", result is { Completed: true, PreparationUnchanged: true, Replay: { GzipBase64.Length: > 0, GraphFrames: 1800 } } && result.Replay.CompressorFrames.Count == sources.Length && result.Replay.CompressorFrames.Values.All(n => n == 360), result?.Replay?.UnavailableReason ?? result?.Limitation ?? "No reference");
            // Without an archive the remaining checks have nothing to read, so they are skipped.
            var replay = result?.Replay; if (replay?.GzipBase64 is not { Length: > 0 }) return;
            Add(checks, failures, "Recorded native trajectory covers all six compressor states", observedStates.Count == 6, string.Join(", ", observedStates));
            var records = PortableReplayVerifier.ReadRecords(replay, CancellationToken.None).ToList();
            // More than 20 distinct ActualPowerKW values across behaviour records show that power
            // really moves. Records without behaviour are ignored, and a missing key counts as the
            // type's default.
            Add(checks, failures, "Recorded native power changes across the scenario", records.Where(r => r.Behavior != null).Select(r => r.Behavior!.Values.GetValueOrDefault("ActualPowerKW")).Distinct().Count() > 20,
                $"graph={replay.GraphFrames}; compressors={string.Join(",", replay.CompressorFrames)}; compressed={replay.GzipBase64.Length}");
            // Revision and point hash are taken before verification so the check below can show
            // that verifying and saving the report leave live state unchanged.
            var revision = PreparedSystemRevision.Current;
            var controlHash = ProjectSystemDesignService.Hash(env.Registry.CreateSnapshot().Points);
            var verification = PortableReplayVerifier.Verify(result!, CancellationToken.None);
            // The report is written whether or not verification succeeds.
            PortableReplayReport.Save(Path.Combine(work, "Verification"), verification, result!);
            Add(checks, failures, "Portable replay reproduces every captured graph and compressor output", verification.Succeeded && verification.Signals.Values.All(s => s.MaximumAbsoluteError == 0), $"{verification.Status}: {verification.Detail}");
            Add(checks, failures, "Private verification does not change live points or preparation revision", controlHash == ProjectSystemDesignService.Hash(env.Registry.CreateSnapshot().Points)
                && revision == PreparedSystemRevision.Current, $"signals={verification.Signals.Count}; graph={verification.GraphFrames}; compressor steps={verification.CompressorFrames}");
            // Saving and reloading the tested project shows that the embedded reference, archive
            // included, verifies from the package alone.
            var tested = Path.Combine(work, "ReplayTestedSystem.quavodor");
            var save = packages.SaveTestedProject(tested);
            var lifecycle = packages.Load(tested);
            var savedReference = lifecycle.Package?.ReferenceTest;
            Add(checks, failures, "Saved tested project verifies without external replay files", save.Succeeded && savedReference != null && PortableReplayVerifier.Verify(savedReference, CancellationToken.None).Succeeded, Describe(save));
            var designer = new VisualIntegrationDesignerViewModel(env.Graph, env.Library, packages, env.Topology, new PlantIntegrationGraphComposer(), env.Registry);
            RenderConfigurationWorkspaceScreenshot(new SystemIntegrationViewModel(env.Registry, new ValidationLicense(), new ValidationNavigation(), env.Water, designer) { IsWorkspaceHeaderExpanded = true }, Path.Combine(work, "ReplayReview.png"), 8, true, 1100, 850);
            Add(checks, failures, "Portable replay is available from Project tools", designer.CanVerifyReferenceReplay && designer.ReferenceReplaySummary.Contains("ready"), designer.ReferenceReplaySummary);
            // A token that is already cancelled must make Verify stop with status Cancelled rather
            // than report a match.
            var cancelled = PortableReplayVerifier.Verify(result!, new CancellationToken(true));
            Add(checks, failures, "Replay cancellation cannot report a match", !cancelled.Succeeded && cancelled.Status == "Cancelled", cancelled.Detail);
            // Each kind damages a fresh copy of the reference in exactly one way.
            foreach (var kind in new[] { "power", "state", "quality", "missing-input", "missing-output", "missing-frame", "build", "fingerprint", "truncated", "no-replay" })
            {
                var copy = ProjectSystemDesignService.Copy(result!);
                var tamperedRecords = PortableReplayVerifier.ReadRecords(copy.Replay, CancellationToken.None).ToList();
                switch (kind)
                {
                    // The power case adds 7 to the first behaviour record's ActualPowerKW. The
                    // state case forces that record to FAULT.
                    case "power": tamperedRecords.First(r => r.Behavior != null).Behavior!.Values["ActualPowerKW"] += 7; break;
                    case "state": tamperedRecords.First(r => r.Behavior != null).Behavior!.State = CompressorState.FAULT; break;
                    // Flips the first expected output of the first graph record between Good and
                    // Bad. Any quality other than Good becomes Good.
                    case "quality": var point = tamperedRecords.First(r => r.Graph != null).Graph!.ExpectedOutputs.First(); point.Value.Quality = point.Value.Quality == SystemPointQuality.Good ? SystemPointQuality.Bad : SystemPointQuality.Good; break;
                    case "missing-input": tamperedRecords.First(r => r.Graph != null).Graph!.Inputs.Clear(); break;
                    case "missing-output": tamperedRecords.First(r => r.Graph != null).Graph!.ExpectedOutputs.Clear(); break;
                    // Drops the last record.
                    case "missing-frame": tamperedRecords.RemoveAt(tamperedRecords.Count - 1); break;
                    // The build, fingerprint and truncated cases alter archive metadata without
                    // touching records, and no-replay removes the archive.
                    case "build": copy.Replay!.EngineBuildSha256 = "another build"; break;
                    case "fingerprint": copy.Replay!.ContentSha256 = "changed"; break;
                    case "truncated": copy.Replay!.UncompressedBytes++; break;
                    case "no-replay": copy.Replay = null; break;
                }
                // Record edits only change the decoded list, so they must be re-encoded or the
                // archive would still hold the original records.
                if (kind is "power" or "state" or "quality" or "missing-input" or "missing-output" or "missing-frame") RewriteReplay(copy.Replay!, tamperedRecords);
                // The outer integrity hash is recomputed so the copy stays self-consistent, and
                // rejection has to come from the replay comparison or the archive checks.
                copy.IntegritySha256 = ProjectReferenceTestService.IntegrityHash(copy);
                var rejected = PortableReplayVerifier.Verify(copy, CancellationToken.None);
                // Changed values must be reported as Different; structural damage and metadata
                // mismatches must be reported as Unavailable.
                var status = kind is "power" or "state" or "quality" ? "Different" : "Unavailable";
                Add(checks, failures, "Replay rejects " + kind + " without a false match", !rejected.Succeeded && rejected.Status == status, rejected.Status + ": " + rejected.Detail);
                // Only the power case keeps a difference report on disk.
                if (kind == "power") PortableReplayReport.Save(Path.Combine(work, "PowerDifference"), rejected, copy);
            }
            // The native clock test uses the tables of the tested project's first behaviour asset.
            ValidateNativeReplayClock(ReadTables(result.TestedProject!.EquipmentEnvironment.BehaviorAssets[0].TableJson), checks, failures, now);
        }
        finally { packages.PlantTestPlanProvider = capturedPlan; runner.ReferenceTestRecorded -= packages.RecordReferenceTest; runner.ReferenceReplaySourcesProvider = null; }
    }

    /// <summary>
    /// Feeds the engine's own last ActualSpeedRPM and ActualPowerKW back as the next conditions, so
    /// it follows its own trajectory. The rpm argument overrides the speed, missing keys give the
    /// default, and VAC is fixed at 460.
    /// </summary>
    private static SimulationFrame ReplayValidationStep(StateBasedSimulationEngine engine, DateTime time, double demand,
        bool fault = false, bool power = true, double? rpm = null)
    {
        var previous = engine.CaptureReplayState().LastOutput;
        return engine.GetSimulationFrame(demand, new StateConditions
        {
            Demand = demand,
            RPM = rpm ?? previous.GetValueOrDefault("ActualSpeedRPM"),
            PowerKW = previous.GetValueOrDefault("ActualPowerKW"),
            VAC = 460,
            OperatingPowerAvailable = power,
            AnyFault = fault
        }, time);
    }

    /// <summary>
    /// Replaces the archive content with the records as newline-terminated JSON in gzip.
    /// UncompressedBytes counts each record's bytes plus one for the newline, and ContentSha256 is
    /// recomputed over the new Base64 text.
    /// </summary>
    private static void RewriteReplay(PortableReplayArchive archive, List<PortableReplayRecord> records)
    {
        using var buffer = new MemoryStream();
        archive.UncompressedBytes = 0;
        // The GZipStream leaves the buffer open and is disposed in its own block before ToArray,
        // so the gzip trailer is written before the bytes are read.
        using (var gzip = new System.IO.Compression.GZipStream(buffer, System.IO.Compression.CompressionLevel.Fastest, true))
        {
            foreach (var record in records)
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(record, PortableReplayRecorder.Json);
                gzip.Write(bytes); gzip.WriteByte(10); archive.UncompressedBytes += bytes.Length + 1;
            }
        }
        archive.GzipBase64 = Convert.ToBase64String(buffer.ToArray());
        archive.ContentSha256 = ProjectPortableEnvironment.Digest(archive.GzipBase64);
    }

    /// <summary>
    /// Mutates the tables before any engine is restored from them: time-based tables are shortened
    /// and the RUNNING table gains three regimes.
    /// </summary>
    private static void ValidateNativeReplayClock(TelteRex.Models.StateSimulationTableSet tables,
        List<Phase8ValidationCheck> checks, List<string> failures, DateTime now)
    {
        void Compress(StateSimulationTable table)
        {
            // Only time-interpolated tables with points are rescaled, and a maximum TimeInState of
            // zero or less leaves the table as it is.
            if (table.LookupMode != LookupMode.TimeBasedInterpolation || table.DataPoints.Count == 0) return;
            var scale = table.DataPoints.Max(p => p.TimeInState); if (scale <= 0) return;
            // Scales every time so the longest becomes 2. For example, with a maximum of 30 each
            // TimeInState is multiplied by 2/30, turning 15 into 1.
            foreach (var point in table.DataPoints) point.TimeInState *= 2 / scale;
        }
        StateBasedSimulationEngine CreateEngine() =>
            TelteRex.Services.StateBasedSimulationEngine.RestoreForReplay(tables, new BehaviorReplayState { Machine = new() { State = CompressorState.IDLE } });
        foreach (var table in tables.Tables.Values) Compress(table);
        // Three copies of the running points are appended, each with a shifted demand mapping
        // (e.g. index 0 maps demand 100 to 88 and index 2 maps it to 86, clamped to 0..100), and
        // each copy becomes an equally weighted regime without load bounds, so regimes are drawn
        // at random.
        var template = tables.Tables[CompressorState.RUNNING]; var runningPoints = template.DataPoints.ToList(); template.Regimes = Enumerable.Range(0, 3).Select(index =>
            { var start = template.DataPoints.Count; foreach (var point in ProjectSystemDesignService.Copy(runningPoints)) { point.Demand = Math.Clamp(24 + index + point.Demand * (64 - index) / 100, 0, 100); template.DataPoints.Add(point); } return new RunningRegime { Name = $"Regime {index + 1}", Weight = 1, PointIndexes = Enumerable.Range(start, runningPoints.Count).ToList() }; }).ToList();
        var first = CreateEngine();
        CreateEngine();
        var observed = new HashSet<CompressorState>(); bool repeatable = true;
        var averageFrames = new List<SimulationFrame>();
        // Runs 140 half-second steps. Demand is 0 before step 6, 60 until step 35, 85 until 60, 0
        // until 90, 85 until 120, then 0. A fault is raised on steps 90 to 95 and operating power
        // is lost on steps 110 to 115.
        for (int step = 1; step <= 140; step++)
        {
            int demand = step is < 6 or >= 60 and < 90 or >= 120 ? 0 : step is < 35 ? 60 : 85;
            double elapsed = step * .5;
            bool fault = step is >= 90 and < 96;
            bool power = step is < 110 or >= 116;
            // Before each step a second engine is restored from the first engine's current replay
            // state. Both take the same step, and their frames must hash equal.
            var run = TelteRex.Services.StateBasedSimulationEngine.RestoreForReplay(tables, first.CaptureReplayState());
            var frame = ReplayValidationStep(first, now.AddSeconds(elapsed), demand, fault, power);
            // The 15 ms pause between the two steps on every twentieth step turns any dependence
            // on wall time into a hash mismatch.
            if (step % 20 == 0) Thread.Sleep(15);
            var replayed = ReplayValidationStep(run, now.AddSeconds(elapsed), demand, fault, power);
            repeatable &= ProjectSystemDesignService.Hash(frame) == ProjectSystemDesignService.Hash(replayed);
            observed.Add(frame.State!.Value); averageFrames.Add(frame);
        }
        // RandomDraws above 2 confirms that random regime selection actually ran.
        Add(checks, failures, "Warm replay restores all six states, blends, filters and random regime position independently of wall time", repeatable && observed.Count == 6 && first.CaptureReplayState().RandomDraws > 2,
            string.Join(",", observed));
        first.Reset(now);
        // This engine is freshly restored in IDLE state; after its reset, the first engine must
        // match it step for step despite the fault and power history.
        var cold = CreateEngine();
        bool coldRepeat = true;
        for (int step = 1; step <= 80; step++)
        {
            double elapsed = step * .5;
            var fresh = ReplayValidationStep(first, now.AddSeconds(elapsed), step < 5 ? 0 : 70);
            var restored = ReplayValidationStep(cold, now.AddSeconds(elapsed), step < 5 ? 0 : 70);
            coldRepeat &= ProjectSystemDesignService.Hash(fresh) == ProjectSystemDesignService.Hash(restored);
        }
        Add(checks, failures, "Cold reset restores RNG and point dynamics to fresh-engine behavior", coldRepeat,
            "Same explicit timestamps after a previous fault / power interruption trajectory.");
        // 41 s lies after the last cold step at 40 s, so both calls below share one new timestamp
        // and differ only in power availability.
        var timestamp = now.AddSeconds(41);
        var earlyPower = first.GetSimulationFrame(70, new StateConditions { VAC = 460d, RPM = 24000d, PowerKW = 50d }, timestamp);
        var lostPower = first.GetSimulationFrame(70, new StateConditions { VAC = 460d, RPM = 24000d, PowerKW = 50d, OperatingPowerAvailable = false }, timestamp);
        Add(checks, failures, "Power availability changes bypass the same-timestamp cache",
            earlyPower.State != lostPower.State && lostPower.State == CompressorState.POWER_INTERRUPTING,
            lostPower.State.ToString());
        // Now is earlier than the engine's last timestamp, so stepping to it must throw
        // InvalidOperationException.
        bool rejectedBackward = false;
        try { ReplayValidationStep(first, now, 0); }
        catch (InvalidOperationException) { rejectedBackward = true; }
        Add(checks, failures, "Backward simulation time is rejected", rejectedBackward, "No negative duration or silently reordered native step.");
    }
}
