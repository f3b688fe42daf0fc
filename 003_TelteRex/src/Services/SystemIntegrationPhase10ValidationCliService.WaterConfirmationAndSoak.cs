/*
 * Runs three self-contained validation checks for the Phase 10 command-line run, each returning a
 * pass flag and a detail string. The water-confirmation check compiles a small visual graph onto a
 * fresh runtime. It then runs a Plant Test stimulus node that claims output ownership for ten 100
 * ms cycles, reads the device registers, releases ownership and confirms the graph writes again.
 * The accelerated soak feeds one synthetic passing sample per simulated second into an evaluator
 * and an evidence writer without real waiting, saves a PDF report, then checks memory growth and
 * the persisted files. The keyed-criterion probe evaluates one criterion under stale, out-of-band
 * and missing signals; the soak and the probe both build their samples with
 * CreatePassingSoakSample.
 */
using System.Diagnostics;
using System.IO;
using TelteRex.Models;
using PidLab.Core;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase10ValidationCliService
{
    /// <summary>
    /// Passes only if the plant stimulus ran without error, DI-1 and DI-2 are both set, AI-1 is
    /// strictly between 90 and 99 percent, no cycle failed, the enable point is active, the flow
    /// output reports the Plant Test override, and the graph takes AI-1 back above 99 percent once
    /// ownership is released.
    /// </summary>
    private static Phase10WaterConfirmationResult RunPlantTestWaterConfirmationValidation(
        PlantTestPlan source)
    {
        // The 100 ms interval matches the 100 ms clock step used in the cycle loop below.
        using var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100d), 256);
        var registry = new SystemPointRegistry();
        // The instance is discarded and kept only for its constructor's effect on the registry and
        // runtime. The point lookups below depend on those points existing.
        _ = new SystemPointFoundationService(registry, runtime);
        // The compiler gets the same registry and runtime as the foundation service, so the
        // compiled plan binds to the points that service set up.
        var graphCompiler = new ReusableIntegrationGraphCompiler(
            registry,
            new ReusableBlockLibrary(),
            new ReusableFormulaCompiler(),
            runtime);
        using var reusableRuntime = new ReusableIntegrationRuntimeService(registry, runtime);
        // DI-1 drives an on-delay timer with a 0.3 s delay, and the timer's output drives DI-2. A
        // separate constant of 100 percent drives AI-1, which the Plant Test stimulus later
        // overrides.
        var document = new VisualIntegrationGraphDocument
        {
            Name = "Plant Test water-confirmation ownership regression",
            Nodes =
            [
                new VisualGraphNode
                {
                    Id = "point-water-enable",
                    Kind = VisualGraphNodeKind.SystemPoint,
                    DisplayName = "DI-1 · Plant Test Enable",
                    SystemPointId = "water-loop-io/points/DigitalInput1"
                },
                new VisualGraphNode
                {
                    Id = "constant-proof-delay",
                    Kind = VisualGraphNodeKind.Constant,
                    DisplayName = "Water Proof Delay · 0.3 s",
                    Value = .3,
                    UnitId = "s"
                },
                new VisualGraphNode
                {
                    Id = "block-water-proof",
                    Kind = VisualGraphNodeKind.Block,
                    DisplayName = "TON · Water Confirmed",
                    BlockType = "OnDelay",
                    StatePolicy = "ResetOnActivation"
                },
                new VisualGraphNode
                {
                    Id = "output-water-proof",
                    Kind = VisualGraphNodeKind.Output,
                    DisplayName = "DI-2 · Water Confirmed",
                    SystemPointId = "water-loop-io/points/DigitalInput2"
                },
                new VisualGraphNode
                {
                    Id = "constant-simulated-flow",
                    Kind = VisualGraphNodeKind.Constant,
                    DisplayName = "Signal Logic Flow · 100%",
                    Value = 100,
                    UnitId = "percent"
                },
                new VisualGraphNode
                {
                    Id = "output-simulated-flow",
                    Kind = VisualGraphNodeKind.Output,
                    DisplayName = "AI-1 · Signal Logic Flow",
                    SystemPointId = "water-loop-io/points/AnalogInput1"
                }
            ],
            Links =
            [
                new VisualGraphLink
                {
                    Id = "enable-proof",
                    SourceNodeId = "point-water-enable",
                    SourcePort = "Value",
                    TargetNodeId = "block-water-proof",
                    TargetPort = "Input"
                },
                new VisualGraphLink
                {
                    Id = "delay-proof",
                    SourceNodeId = "constant-proof-delay",
                    SourcePort = "Value",
                    TargetNodeId = "block-water-proof",
                    TargetPort = "Delay"
                },
                new VisualGraphLink
                {
                    Id = "proof-output",
                    SourceNodeId = "block-water-proof",
                    SourcePort = "Value",
                    TargetNodeId = "output-water-proof",
                    TargetPort = "Value"
                },
                new VisualGraphLink
                {
                    Id = "flow-output",
                    SourceNodeId = "constant-simulated-flow",
                    SourcePort = "Value",
                    TargetNodeId = "output-simulated-flow",
                    TargetPort = "Value"
                }
            ]
        };
        // On failure, every diagnostic is rendered as "Code: Message" and joined with "; " into
        // the result detail.
        var compile = graphCompiler.Compile(document);
        if (!compile.Succeeded || compile.Plan is null)
        {
            return new Phase10WaterConfirmationResult(
                false,
                "compile failed: " + string.Join("; ", compile.Diagnostics.Select(
                    item => $"{item.Code}: {item.Message}")));
        }

        // Not preserving state means the on-delay timer starts from zero rather than from any
        // earlier activation.
        reusableRuntime.Activate(compile.Plan, preserveCompatibleState: false);
        var ioDevice = SystemPointFoundationService.IoDeviceId;
        var plan = Clone(source);
        // One 5 s step phase at a constant 25 percent load with enable requested; the ten cycles
        // below cover only its first simulated second.
        plan.Phases =
        [
            new PlantTestPhaseDefinition
            {
                Id = "water-proof",
                Name = "Water proof",
                DurationSeconds = 5d,
                LoadStartPercent = 25d,
                LoadEndPercent = 25d,
                EnableRequest = true,
                Interpolation = PlantTestInterpolation.Step
            }
        ];
        // The short flow time constant lets the evaporator flow stimulus move far enough within
        // that one second for AI-1 to land in the 90 to 99 percent band checked later.
        plan.ThermalResponse.EvaporatorFlowTimeConstantSeconds = .1d;
        // One PointContext is passed by reference to every lookup, so all mappings resolve against
        // the same registry and runtime. Required mappings go through Point and optional ones
        // through OptionalPoint.
        var a = new PointContext { registry = registry, runtime = runtime };
        var compiled = new CompiledPlantTestPlan(
            Point(plan.PointMappings.EvaporatorEnteringTemperature, ref a),
            Point(plan.PointMappings.EvaporatorLeavingTemperature, ref a),
            Point(plan.PointMappings.EvaporatorFlowPercent, ref a),
            OptionalPoint(plan.PointMappings.RefrigerantLevelPercent, ref a),
            Point(plan.PointMappings.EnableRequest, ref a),
            Point(plan.PointMappings.ChillerReady, ref a),
            OptionalPoint(plan.PointMappings.CondenserEnteringTemperature, ref a),
            OptionalPoint(plan.PointMappings.CondenserLeavingTemperature, ref a),
            OptionalPoint(plan.PointMappings.CondenserFlowPercent, ref a),
            OptionalPoint(plan.PointMappings.AmbientTemperature, ref a),
            true);
        // The owner id must match the text searched for in the flow trace below. If it is renamed,
        // waterOverride becomes false and the check fails.
        var plantTestOwner = new OutputOwner(
            "phase10-plant-test-water-confirmation",
            OutputOwnerKind.PlantTest);
        // Written by the local function below and read after All has stopped.
        OutputOwnershipDiagnostic? claimDiagnostic = null;
        // Stops at the first claim that fails because All short-circuits. claimDiagnostic
        // therefore holds the diagnostic of that first failing claim only.
        bool ClaimBoth(CompiledPlantTestClaim claim)
        {
            // Claims the target for the Plant Test owner, limited to the claim's write mask.
            if (runtime.Ownership.Activate(claim.Target, plantTestOwner, claim.WriteMask, out var diagnostic))
            {
                return true;
            }

            claimDiagnostic = diagnostic;
            return false;
        }

        // If no diagnostic was captured, the message falls back to "unknown ownership failure".
        if (!compiled.StimulusClaims.All(ClaimBoth))
        {
            return new Phase10WaterConfirmationResult(
                false,
                "Plant Test claims failed: " + (claimDiagnostic?.Message ?? "unknown ownership failure") + ".");
        }

        // The node's start time is UnixEpoch, the same origin as the cycle clock, so phase time
        // counts from the first cycle.
        var planScan = new PlantTestRuntimeNode(plan, compiled, plantTestOwner, DateTime.UnixEpoch, null);
        // The segment name must match the one passed to RemoveProgramSegment later.
        runtime.ConfigureProgramSegment(
            "000-plant-test-stimulus",
            [planScan]);
        // Ten cycles at 100 ms steps run the clock from UnixEpoch to UnixEpoch plus 900 ms, and
        // now ends at plus 1 s for the resume cycle.
        var now = DateTime.UnixEpoch;
        for (var cycle = 0; cycle < 10; cycle++)
        {
            runtime.ExecuteCycle(now);
            now = now.AddMilliseconds(100);
        }

        // In this snapshot, register 33 of the IO device is read as the digital-input word, with
        // bit 0 for DI-1 and bit 1 for DI-2. Register 25 is decoded as the AI-1 flow percentage.
        var linked = runtime.CaptureRegisterSnapshot();
        // DI-2 is set only if the enable has stayed on longer than the 0.3 s timer delay, which
        // about one second of cycles allows.
        var statusWord = linked.Devices[ioDevice][33];
        var flow = NamedPointRegisterCodec.Decode(
            linked.Devices[ioDevice][25],
            "EngineeringToRawLinear",
            null,
            IoTemperatureProfile.LegacyPolynomial);
        var metrics = runtime.GetMetrics();
        // Both trace lookups may return null; null shows up as "missing" in the detail and fails
        // the override check.
        var waterNode = reusableRuntime.Snapshot.Trace.FirstOrDefault(
            item => item.NodeId == "point-water-enable");
        var flowNode = reusableRuntime.Snapshot.Trace.FirstOrDefault(
            item => item.NodeId == "output-simulated-flow");
        // The pattern excludes both bounds, so exactly 90 or 99 fails, and so does NaN.
        var stimulusDecayProgressed = flow is < 99d and > 90d;
        // Comparing with true turns a missing trace entry (null) into false.
        var waterOverride = flowNode?.Value.Contains(
            "overridden by phase10-plant-test-water-confirmation",
            StringComparison.Ordinal) == true;
        // The stimulus segment is removed before the claims are released, so the stimulus cannot
        // write again once the outputs are freed.
        runtime.RemoveProgramSegment("000-plant-test-stimulus");
        foreach (var claim in compiled.StimulusClaims)
        {
            runtime.Ownership.Release(claim.Target, plantTestOwner.Id);
        }

        // One extra cycle at the 1 s mark gives the graph's constant a chance to write AI-1 again.
        runtime.ExecuteCycle(now);
        var resumedFlow = NamedPointRegisterCodec.Decode(
            runtime.CaptureRegisterSnapshot().Devices[ioDevice][25],
            "EngineeringToRawLinear",
            null,
            IoTemperatureProfile.LegacyPolynomial);
        var resumedSimulationWrote = reusableRuntime.Snapshot.Trace.FirstOrDefault(
            item => item.NodeId == "output-simulated-flow");
        // Comparing with true means a missing trace entry counts as not overridden, so resumption
        // rests on the register value above 99 percent.
        var simulationResumed = resumedFlow > 99d
            && resumedSimulationWrote?.Value.Contains("physical write overridden", StringComparison.Ordinal) != true;
        // Status word 0b11 is required: DI-1 (the enable) and DI-2 (water confirmed) both set.
        var ok = string.IsNullOrWhiteSpace(planScan.LastError)
            && (statusWord & 0b01) != 0
            && (statusWord & 0b10) != 0
            && stimulusDecayProgressed
            && metrics.FailedCycles == 0
            && reusableRuntime.Snapshot.ActiveNodeIds.Contains("point-water-enable")
            && waterOverride
            && simulationResumed;
        // The status word is printed as four hex digits, for example 0x0003 when both inputs are
        // on.
        return new Phase10WaterConfirmationResult(
            ok,
            $"DI word=0x{statusWord:X4}; DI-1={(statusWord & 1) != 0}; " +
            $"water confirmed DI-2={(statusWord & 2) != 0}; " +
            $"AI-1={flow:0.###}%; failed cycles={metrics.FailedCycles}; " +
            $"input trace={waterNode?.Value ?? "missing"}; " +
            $"flow trace={flowNode?.Value ?? "missing"}; " +
            $"Signal Logic resumed AI-1={resumedFlow:0.###}%.");
    }

    /// <summary>
    /// Simulated time is not waited out: each loop pass stands for one second, and the stopwatch
    /// measures only the real time the work takes.
    /// </summary>
    private Phase10SoakResult RunAcceleratedSoak(
        PlantTestPlan source,
        string prefix,
        double soakHours)
    {
        var plan = _plans.Clone(source);
        // Rounds hours up to whole seconds with a floor of one. For example, 0.5 h gives 1800 and
        // 0.0001 h gives 0.36, which rounds up to 1.
        var seconds = Math.Max(1, (int)Math.Ceiling(soakHours * 3600d));
        plan.Phases =
        [
            new PlantTestPhaseDefinition
            {
                Id = "design-load",
                Name = "Unattended design-load soak",
                DurationSeconds = seconds,
                LoadStartPercent = 100d,
                LoadEndPercent = 100d,
                EnableRequest = true,
                Interpolation = PlantTestInterpolation.Step
            }
        ];
        // Minimum and maximum are both the full-load capacity, so only that exact value passes.
        // The keyed signal below always reports that value with Good quality.
        plan.AcceptanceCriteria.Add(new PlantTestCriterionDefinition
        {
            Id = "plant-heat-rejection-demand-band",
            Name = "Plant heat-rejection demand follows design load",
            Kind = PlantTestCriterionKind.KeyedSystemSignalWithinBand,
            SignalId = PlantSystemSignalIds.PlantHeatRejectionDemand().Value,
            RequireGoodQuality = true,
            Minimum = plan.Design.FullLoadCapacityKw,
            Maximum = plan.Design.FullLoadCapacityKw,
            RequiredPassPercent = 100d,
            PhaseIds = ["design-load"]
        });
        plan.Evidence.SampleIntervalSeconds = 1d;
        // Clamps the UI buffer size to the range 100 to 1200. For example, 50 becomes 100 and 5000
        // becomes 1200.
        plan.Evidence.MaximumUiSamples = Math.Max(100, Math.Min(plan.Evidence.MaximumUiSamples, 1200));
        var evaluator = new PlantTestEvaluator(plan);
        var liveSamples = new Queue<PlantTestSample>();
        var runId = Guid.NewGuid().ToString("N");
        // The prefix must have a directory part; the artifacts go into a PlantTestSoakArtifacts
        // folder beside it.
        var directory = Path.Combine(Path.GetDirectoryName(prefix)!, "PlantTestSoakArtifacts");
        // Collect, wait for finalizers, then collect again, so objects freed by finalizers are
        // gone before the baseline is taken.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        var startingMemory = GC.GetTotalMemory(forceFullCollection: true);
        var stopwatch = Stopwatch.StartNew();
        PlantTestOutcome outcome;
        IReadOnlyList<PlantTestCriterionResult> criteria;
        string evidenceDirectory;
        string samplesPath;
        string eventsPath;
        string keyedSignalsPath;
        string reportPath;
        // The writer is disposed at the end of this block, before its files are read back for the
        // persistence checks.
        using (var writer = new PlantTestEvidenceWriter(plan, runId, directory, null))
        {
            // The synthetic clock starts at UnixEpoch, so sample timestamps run from epoch plus 1
            // s to epoch plus the number of seconds.
            var startedUtc = DateTime.UnixEpoch;
            for (var elapsed = 1; elapsed <= seconds; elapsed++)
            {
                var sample = CreatePassingSoakSample(plan, startedUtc.AddSeconds(elapsed), elapsed);
                var keyedSignals = new[]
                {
                    new PlantTestKeyedSignalValue(
                        PlantSystemSignalIds.PlantHeatRejectionDemand().Value,
                        "Plant Heat-rejection Demand",
                        "plant.heat-rejection-demand",
                        EngineeringUnits.Kilowatt.Id,
                        plan.Design.FullLoadCapacityKw,
                        SystemPointQuality.Good,
                        "Phase10AcceleratedSoak",
                        sample.TimestampUtc)
                };
                // Each sample goes to the evaluator, then to the evidence files, then to the
                // bounded UI queue.
                evaluator.Observe(sample, keyedSignals);
                writer.WriteSample(sample);
                writer.WriteKeyedSignals(sample, keyedSignals);
                liveSamples.Enqueue(sample);
                // Keeps only the newest samples. For example, a 1800 s soak with a 1200-sample
                // limit ends with 1200 in the queue.
                while (liveSamples.Count > plan.Evidence.MaximumUiSamples)
                {
                    liveSamples.Dequeue();
                }
            }

            outcome = evaluator.GetOverallOutcome(true);
            criteria = evaluator.CreateResults(true);
            evidenceDirectory = writer.EvidenceDirectory;
            samplesPath = writer.SamplesPath;
            eventsPath = writer.EventsPath;
            keyedSignalsPath = writer.KeyedSignalsPath;
            var result = new PlantTestRunResult
            {
                RunId = runId,
                PlanId = plan.Id,
                PlanName = plan.Name,
                PlanHash = PlantTestPlanService.ComputeHash(plan),
                IntegrationProjectId = plan.RequiredIntegrationProjectId,
                IntegrationPlanSignature = "phase10-accelerated-soak",
                ApplicationVersion = PlantTestReportService.CurrentApplicationVersion(),
                StartedUtc = startedUtc,
                EndedUtc = startedUtc.AddSeconds(seconds),
                DurationSeconds = seconds,
                Outcome = outcome,
                CompletionReason = "Accelerated unattended soak completed.",
                SampleCount = seconds,
                EvidenceDirectory = evidenceDirectory,
                SamplesPath = samplesPath,
                EventsPath = eventsPath,
                KeyedSignalsPath = keyedSignalsPath,
                Criteria = criteria.ToList()
            };
            // Flushes the evidence files before the report is generated from the run result.
            writer.Flush();
            reportPath = _reports.SavePdf(
                plan,
                result,
                Path.Combine(evidenceDirectory, "PlantTestEvidenceReport.pdf"));
            // The report path is set before WriteResult, so result.json records where the PDF was
            // saved.
            result.ReportPath = reportPath;
            writer.WriteEvent(
                "RunEnded",
                $"{outcome}: accelerated unattended soak completed.",
                seconds);
            writer.WriteResult(result);
        }

        stopwatch.Stop();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        // The difference after the second forced collection can be negative if the heap shrank
        // during the run.
        var residualMemory = GC.GetTotalMemory(true) - startingMemory;
        // The sample file is expected to hold one line more than the number of samples; the
        // keyed-signal file is expected to hold exactly one line per sample.
        var sampleLines = File.ReadLines(samplesPath).LongCount();
        var keyedLines = File.ReadLines(keyedSignalsPath).LongCount();
        // SingleOrDefault throws if the source plan already had a criterion with this id, because
        // this method adds another one.
        var radiator = criteria.SingleOrDefault(
            item => item.Id == "plant-heat-rejection-demand-band");
        // Besides an all-passing outcome, the criterion name must appear in the PDF text (ignoring
        // case) and its id must appear in result.json.
        var radiatorPersisted = radiator is not null
            && radiator.Outcome == PlantTestOutcome.Pass
            && radiator.PassedSamples > 0
            && radiator.PassedSamples == radiator.EvaluatedSamples
            && File.ReadAllText(reportPath).Contains(
                "plant heat-rejection demand follows design load",
                StringComparison.OrdinalIgnoreCase)
            && File.ReadAllText(Path.Combine(evidenceDirectory, "result.json"))
                .Contains("plant-heat-rejection-demand-band", StringComparison.Ordinal);
        // The plan file, both data files, the events file, result.json and the report must all
        // exist, with line counts matching the sample count.
        var persisted = File.Exists(Path.Combine(evidenceDirectory, "plan.modbustest"))
            && File.Exists(samplesPath)
            && File.Exists(eventsPath)
            && File.Exists(keyedSignalsPath)
            && File.Exists(Path.Combine(evidenceDirectory, "result.json"))
            && File.Exists(reportPath)
            && sampleLines == seconds + 1
            && keyedLines == seconds;
        return new Phase10SoakResult(
            outcome,
            soakHours,
            seconds,
            liveSamples.Count,
            residualMemory,
            stopwatch.Elapsed.TotalSeconds,
            radiatorPersisted,
            persisted,
            sampleLines,
            keyedLines,
            evidenceDirectory,
            reportPath);
    }

    /// <summary>
    /// Builds a sample at full design conditions for the "design-load" phase, with elapsed used for
    /// both run time and phase time. The probe below re-targets it to another phase with a with
    /// expression.
    /// </summary>
    private static PlantTestSample CreatePassingSoakSample(
        PlantTestPlan plan,
        DateTime timestamp,
        double elapsed) => new(
            timestamp,
            elapsed,
            "design-load",
            "Unattended design-load soak",
            elapsed,
            100d,
            plan.Design.FullLoadCapacityKw,
            true,
            true,
            100d,
            plan.Design.EvaporatorFlowKgPerSecond,
            65d,
            plan.Design.EvaporatorEnteringCelsius,
            plan.Design.EvaporatorLeavingCelsius,
            plan.Design.EvaporatorLeavingCelsius,
            100d,
            plan.Design.CondenserEnteringCelsius,
            plan.Design.CondenserLeavingCelsius,
            plan.Design.AmbientCelsius,
            180d,
            0,
            0,
            0,
            0L,
            false,
            false,
            default,
            false,
            0L,
            0L,
            double.NaN,
            false,
            0L,
            0L,
            double.NaN,
            double.NaN,
            double.NaN,
            null);

    /// <summary>
    /// Expects Fail when stale quality meets a Good-quality requirement, Pass when that requirement
    /// is off, Fail for a value outside the band, and Fail when the signal is absent.
    /// </summary>
    private static (bool Passed, string Detail) ValidateKeyedCriterionFailureSemantics(
        PlantTestPlan source)
    {
        var basePlan = Clone(source);
        basePlan.Phases =
        [
            new PlantTestPhaseDefinition
            {
                Id = "probe",
                Name = "Keyed criterion probe",
                DurationSeconds = 1d,
                LoadStartPercent = 100d,
                LoadEndPercent = 100d,
                EnableRequest = true,
                Interpolation = PlantTestInterpolation.Step
            }
        ];
        basePlan.AcceptanceCriteria =
        [
            new PlantTestCriterionDefinition
            {
                Id = "keyed-probe",
                Name = "Keyed probe",
                Kind = PlantTestCriterionKind.KeyedSystemSignalWithinBand,
                SignalId = "system/circuits/1/pressure-ratio/after-relief",
                Minimum = 1d,
                Maximum = 4d,
                RequireGoodQuality = true,
                RequiredPassPercent = 100d,
                PhaseIds = ["probe"]
            }
        ];
        // Points the shared sample at the probe phase, so the criterion's PhaseIds filter includes
        // it.
        var sample = CreatePassingSoakSample(basePlan, DateTime.UnixEpoch.AddSeconds(1d), 1d) with
        {
            PhaseId = "probe",
            PhaseName = "Keyed criterion probe",
            PhaseElapsedSeconds = 1d
        };

        // Each case gets its own plan copy and evaluator, so observations and the
        // RequireGoodQuality change do not carry between cases.
        PlantTestOutcome Evaluate(
            double? value,
            SystemPointQuality quality,
            bool requireGoodQuality,
            bool includeSignal)
        {
            var criterionPlan = Clone(basePlan);
            criterionPlan.AcceptanceCriteria[0].RequireGoodQuality = requireGoodQuality;
            var evaluator = new PlantTestEvaluator(criterionPlan);
            var signals = includeSignal
                ? new[]
                {
                    new PlantTestKeyedSignalValue(
                        "system/circuits/1/pressure-ratio/after-relief",
                        "Circuit 1 Pressure Ratio After Relief",
                        "circuit.pressure-ratio-after-relief",
                        EngineeringUnits.Ratio.Id,
                        value,
                        quality,
                        "Phase10KeyedProbe",
                        sample.TimestampUtc)
                }
                : Array.Empty<PlantTestKeyedSignalValue>();
            // A single observation is enough, since every case expects its outcome from that one
            // sample.
            evaluator.Observe(sample, signals);
            return evaluator.CreateResults(true).Single().Outcome;
        }

        // The value 3 is inside the 1 to 4 band, so these two cases differ only in how stale
        // quality is treated.
        var staleRequired = Evaluate(3d, SystemPointQuality.Stale, true, true);
        var staleAllowed = Evaluate(3d, SystemPointQuality.Stale, false, true);
        var outsideBand = Evaluate(5d, SystemPointQuality.Good, true, true);
        // No signal is passed at all, so the value and quality arguments are not used.
        var missing = Evaluate(null, SystemPointQuality.Good, true, false);
        var passed = staleRequired == PlantTestOutcome.Fail
            && staleAllowed == PlantTestOutcome.Pass
            && outsideBand == PlantTestOutcome.Fail
            && missing == PlantTestOutcome.Fail;
        return (
            passed,
            $"stale-required={staleRequired}; stale-allowed={staleAllowed}; outside-band={outsideBand}; missing={missing}.");
    }
}
