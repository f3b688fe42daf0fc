/*
 * Checks the portable reference-test workflow from start to finish and records each result through
 * Add into checks and failures. It connects compressor preparation checks and initial-state
 * capture to the package service and hooks the runner to it. It then runs a short reference plan
 * and exercises save, reload, tampering, a change during a run, interruption and transfer of the
 * tested project. The replaced plan provider, the save-block provider and the runner event
 * subscription are shared state on packages and runner, so they are restored in finally. When the
 * engines cannot be verified, the method writes diagnostic JSON and stops early.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    private static void ValidatePortableReferenceTests(Phase8Environment env,
        CompressorsViewModel compressors,
        PlantTestRunnerService runner,
        PlantTestPlan originalPlan,
        string work,
        List<Phase8ValidationCheck> checks,
        List<string> failures,
        DateTime now)
    {
        var packages = env.Packages;
        // Asks each compressor in order and returns the first non-null message, so null means
        // every compressor reports itself prepared. The lambda runs only when called, so it always
        // sees the current compressor list.
        packages.RuntimePreparationCheck = equipment => compressors.Compressors.Select(c => c.CheckReferencePreparation(equipment)).FirstOrDefault(s => s != null);
        // Captures one initial-state object per compressor and serializes the array to a JSON
        // node.
        packages.RuntimeInitialStateProvider = () => JsonSerializer.SerializeToNode(compressors.Compressors.Select(c => c.CaptureReferenceInitialState()).ToArray());
        runner.ReferencePreparationProvider = packages.CaptureReferencePreparation;
        runner.ReferenceExecutionSignatureProvider = packages.ReferenceExecutionSignature;
        // This handler is removed in finally; otherwise repeated validations would add more
        // handlers to the same runner.
        runner.ReferenceTestRecorded += packages.RecordReferenceTest;
        // The copy keeps originalPlan unchanged; every edit below applies only to referencePlan.
        var referencePlan = ProjectSystemDesignService.Copy(originalPlan);
        // A single 3-second phase at zero load with no enable request. With the 0.1 s sample
        // interval below, this gives about 30 samples, which clears the later check for more than
        // 20.
        referencePlan.Phases = [new PlantTestPhaseDefinition { Id = "reference", Name = "Reference capture", DurationSeconds = 3, LoadStartPercent = 0, LoadEndPercent = 0, EnableRequest = false }];
        referencePlan.InjectionDrafts = [];
        referencePlan.AcceptanceCriteria = [new PlantTestCriterionDefinition { Id = "runtime", Name = "No runtime failures", Kind = PlantTestCriterionKind.NoRuntimeFailures }];
        referencePlan.Evidence.SampleIntervalSeconds = .1;
        var planProvider = packages.PlantTestPlanProvider;
        // Package captures now use referencePlan. The previous provider is restored in finally.
        packages.PlantTestPlanProvider = () => referencePlan;
        try
        { // Reference test verification and immutable preparation
            env.Runtime.ExecuteCycle(now);
            var preparation = packages.CaptureReferencePreparation(referencePlan);
            Add(checks, failures, "Reference preparation verifies the actual compressor engines", preparation.Project != null, preparation.Limitation);
            // Without a verified project the remaining checks cannot run, so only the first
            // compressor's runtime tables and the prepared behavior table are written for
            // comparison.
            if (preparation.Project == null)
            {
                File.WriteAllText(Path.Combine(work, "runtime-table.json"), JsonSerializer.Serialize(RuntimeTables(compressors.Compressors[0]), JsonOptions));
                var preparedProject = packages.CaptureCurrent("Diagnostic", "Reference verification");
                File.WriteAllText(Path.Combine(work, "prepared-table.json"), preparedProject.EquipmentEnvironment.BehaviorAssets[0].TableJson);
                return;
            }
            var referenceStarted = runner.Start(referencePlan, false, out var referenceStart);
            Add(checks, failures, "Reference test starts on the activated portable preparation", referenceStarted, referenceStart);
            if (!referenceStarted) return;
            // Forty ticks of 100 ms cover 4 s, past the 3 s phase, so the run has time to complete
            // and record its reference.
            for (int tick = 1; tick <= 40; tick++)
                env.Runtime.ExecuteCycle(now.AddMilliseconds(tick * 100.0));
            var reference = packages.LatestReferenceTest;
            Add(checks, failures, "Completed run records a stable reference with passing criteria",
                reference is { Completed: true, PreparationUnchanged: true, Outcome: PlantTestOutcome.Pass } && reference.Criteria.Count == 1 && reference.SampleCount > 20,
                reference?.Limitation ?? "No reference produced.");
            // Returns only when there is no reference at all; a reference that failed the previous
            // check is still checked below.
            if (reference is null) return;
            // All-sample metrics means the monitoredPowerKw series holds one entry per recorded
            // sample.
            Add(checks, failures, "Reference includes starting observations and all-sample metrics",
                reference.InitialState.ContainsKey("integrationNodes") && reference.InitialState.ContainsKey("compressors") &&
                reference.Metrics["monitoredPowerKw"].Count == reference.SampleCount && ProjectReferenceTestService.Validate(reference) == null,
                $"samples={reference.SampleCount}; metrics={reference.Metrics.Count}; initial state={reference.InitialStateSha256}");
            // A separate copy of the reference is compared by RunId and metrics hash after the
            // transfer at the end.
            var originalReference = ProjectSystemDesignService.Copy(reference);
            // These view models read the same packages instance, so their summary and save state
            // reflect each step below.
            var saveReferenceVm = new VisualIntegrationDesignerViewModel(env.Graph, env.Library, packages, env.Topology, new PlantIntegrationGraphComposer(), env.Registry);
            var saveReferenceHost = new SystemIntegrationViewModel(env.Registry, new ValidationLicense(), new ValidationNavigation(), env.Water, saveReferenceVm) { IsWorkspaceHeaderExpanded = true };
            var testedPath = Path.Combine(work, "TestedSystem.quavodor");
            // A block reason is set so the save shows that exporting a tested project ignores
            // unfinished draft work. It is cleared right after.
            packages.PreparationSaveBlockReasonProvider = () => "Unfinished later editor work";
            var savedReference = packages.SaveTestedProject(testedPath);
            packages.PreparationSaveBlockReasonProvider = null;
            var reloadedReference = packages.Load(testedPath, false);
            Add(checks, failures, "Save tested project exports the exact run even with unfinished later edits",
                savedReference.Succeeded && reloadedReference.Succeeded && reloadedReference.Package!.ReferenceTest!.RunId == reference.RunId &&
                ProjectReferenceTestService.State(reloadedReference.Package, reloadedReference.Package.ReferenceTest) == "Matches",
                Describe(savedReference));
            // Raising one runtime limit makes the pending draft differ from the tested
            // preparation. The summary must then say "differs" while export stays allowed.
            var changedPrep = Clone(reloadedReference.Package!);
            changedPrep.EquipmentEnvironment.RuntimeLimits[0].Value += 1;
            var saveChanged = packages.SavePending(Path.Combine(work, "ChangedDraft.quavodor"), changedPrep);
            Add(checks, failures, "Saving a changed draft retains the original test and refreshes its match status",
                saveChanged.Succeeded && packages.PendingPackage?.ReferenceTest?.RunId == reference.RunId &&
                saveReferenceVm.ReferenceTestSummary.Contains("differs") && saveReferenceVm.CanSaveTestedProject, saveReferenceVm.ReferenceTestSummary);
            // The pending package is hashed before a second export so the check can prove the
            // export did not change the draft.
            var pendingHash = ProjectSystemDesignService.Hash(packages.PendingPackage);
            packages.SaveTestedProject(testedPath);
            Add(checks, failures, "Exporting tested preparation leaves the current draft intact",
                pendingHash == ProjectSystemDesignService.Hash(packages.PendingPackage),
                "Export is separate from draft Save / Activate.");
            var equivalentPackage = Clone(reloadedReference.Package!);
            // Only the save timestamps change, so the state must still be "Matches".
            foreach (var selection in equivalentPackage.EquipmentEnvironment.Compressors) selection.SavedUtc = DateTime.UtcNow;
            Add(checks, failures, "Receiver selection-save timestamps do not change preparation equivalence",
                ProjectReferenceTestService.State(equivalentPackage, equivalentPackage.ReferenceTest) == "Matches",
                "Preparation values are identical.");
            // A file larger than 10,000 bytes is taken as a sign that the workspace actually
            // rendered.
            RenderConfigurationWorkspaceScreenshot(saveReferenceHost, Path.Combine(work, "ReferenceReview.png"), 8, true, 1100, 850);
            Add(checks, failures, "Project tools display the reference and tested-project export",
                new FileInfo(Path.Combine(work, "ReferenceReview.png")).Length > 10_000, saveReferenceVm.ReferenceTestSummary);
            // With the integration graph removed, Validate must return a message instead of
            // throwing.
            var malformedReference = ProjectSystemDesignService.Copy(reference);
            malformedReference.TestedProject.Integration = null;
            Add(checks, failures, "Malformed reference preparation is rejected without throwing", ProjectReferenceTestService.Validate(malformedReference) != null, "Missing integration graph.");
            // The behavior hash must ignore metadata such as description and training date, but
            // must change when any data point value changes.
            var interfaceIndependent = ReadTables(reloadedReference.Package!.EquipmentEnvironment.BehaviorAssets[0].TableJson);
            var behaviorHash = ProjectReferenceTestService.BehaviorDataHash(interfaceIndependent);
            interfaceIndependent.Tables[CompressorState.RUNNING].Metadata.Description = "Receiver training history";
            interfaceIndependent.Tables[CompressorState.RUNNING].Metadata.TrainingDate = DateTime.UtcNow;
            Add(checks, failures, "Engine behavior verification is independent of training provenance", behaviorHash == ProjectReferenceTestService.BehaviorDataHash(interfaceIndependent), "Execution data is unchanged.");
            interfaceIndependent.Tables[CompressorState.RUNNING].DataPoints[0].Values["ActualPowerKW"] += 1;
            Add(checks, failures, "Engine behavior verification detects changed electrical power", behaviorHash != ProjectReferenceTestService.BehaviorDataHash(interfaceIndependent), "ActualPowerKW differs.");
            // Each case starts from a fresh clone, so exactly one kind of input differs from the
            // reference, and each one must produce "Changed".
            foreach (var change in new[] { "limit", "curve", "scenario", "initial-input", "graph" })
            {
                var changed = Clone(reloadedReference.Package!);
                switch (change)
                {
                    case "limit": changed.EquipmentEnvironment.RuntimeLimits[0].Value += 1; break;
                    case "curve": changed.EquipmentEnvironment.BehaviorAssets[0].TableSha256 = "different"; break;
                    case "scenario": changed.PlantTest.AmbientCelsius += 1; break;
                    case "initial-input":
                        changed.EquipmentEnvironment.IoInitialInputs.Digital[0] = !changed.EquipmentEnvironment.IoInitialInputs.Digital[0];
                        break;
                    case "graph": changed.Integration!.Graph.Description += " edited"; break;
                }
                Add(checks, failures, "Changing " + change + " invalidates equivalence to the reference", ProjectReferenceTestService.State(changed, changed.ReferenceTest) == "Changed", change);
            }
            // Changing a stored metric without re-running simulates tampering with the results.
            // Loading the written file must fail with the InvalidReferenceTest diagnostic.
            var changedReference = Clone(reloadedReference.Package!);
            changedReference.ReferenceTest!.Metrics["monitoredPowerKw"].Mean += 7;
            var changedReferencePath = Path.Combine(work, "ChangedReference.quavodor");
            File.WriteAllText(changedReferencePath, JsonSerializer.Serialize(changedReference, JsonOptions));
            var changedLoad = packages.Load(changedReferencePath, false);
            Add(checks, failures, "Changed reference results fail integrity validation",
                !changedLoad.Succeeded && changedLoad.Diagnostics.Any(d => d.Code == "InvalidReferenceTest"), string.Join("; ", changedLoad.Diagnostics.Select(d => d.Message)));
            // Moving the clock forward 5 s lets a new run start clear of the previous one.
            now = now.AddSeconds(5);
            env.Runtime.ExecuteCycle(now);
            runner.Start(referencePlan, false, out _);
            env.Runtime.ExecuteCycle(now.AddSeconds(.5));
            // The fault limit is raised and then set back to its original value during the run.
            // The final value is the same, but the run must still record PreparationUnchanged as
            // false and refuse export.
            var originalLimit = compressors.Compressors[0].GetFaultLimit("FaultWord1_Bit3").Value;
            compressors.Compressors[0].SetFaultLimit("FaultWord1_Bit3", originalLimit + 1);
            compressors.Compressors[0].SetFaultLimit("FaultWord1_Bit3", originalLimit);
            // Ticks from 0.6 s to 4.0 s carry the run past its 3 s phase so it completes.
            for (int tick = 1; tick <= 35; tick++) env.Runtime.ExecuteCycle(now.AddSeconds(.5 + tick * .1));
            Add(checks, failures, "Changing and reverting preparation during a run cannot produce a stable reference",
                packages.LatestReferenceTest is { Completed: true, PreparationUnchanged: false } &&
                !packages.SaveTestedProject(Path.Combine(work, "ShouldNotExport.quavodor")).Succeeded,
                packages.LatestReferenceTest?.Limitation ?? "missing");
            now = now.AddSeconds(5);
            env.Runtime.ExecuteCycle(now);
            // This edits the same referencePlan object the provider returns. A 60 s phase keeps
            // the run active when it is stopped after 0.5 s, so the recorded reference is
            // incomplete.
            referencePlan.Phases[0].DurationSeconds = 60;
            var interruptedWasStarted = runner.Start(referencePlan, false, out var interruptedStart);
            env.Runtime.ExecuteCycle(now.AddSeconds(.5));
            runner.Stop("Intentional reference interruption test");
            Add(checks, failures, "Interrupted runs are retained as unverified and cannot export as completed tests",
                interruptedWasStarted && packages.LatestReferenceTest is { Completed: false } && !packages.SaveTestedProject(Path.Combine(work, "Interrupted.quavodor")).Succeeded,
                interruptedStart + " " + packages.LatestReferenceTest?.Limitation);
            // The tested file is copied into a separate directory so that opening and re-exporting
            // depend only on the file's contents.
            var receiverDirectory = Path.Combine(work, "Receiver"); Directory.CreateDirectory(receiverDirectory);
            var transferred = Path.Combine(receiverDirectory, "TransferredTestedSystem.quavodor"); File.Copy(testedPath, transferred);
            var opened = packages.OpenAsCompiledDraft(transferred);
            var reexported = packages.SaveTestedProject(Path.Combine(receiverDirectory, "Reexported.quavodor"));
            Add(checks, failures, "A transferred project retains its reference and can export it without original evidence files",
                opened.Succeeded && reexported.Succeeded && packages.LatestReferenceTest?.RunId == originalReference.RunId &&
                ProjectSystemDesignService.Hash(packages.LatestReferenceTest.Metrics) == ProjectSystemDesignService.Hash(originalReference.Metrics), Describe(opened));
        }
        finally
        {
            // Cleared again here in case an exception was thrown while the block reason was set.
            packages.PreparationSaveBlockReasonProvider = null;
            packages.PlantTestPlanProvider = planProvider;
            runner.ReferenceTestRecorded -= packages.RecordReferenceTest;
        }
    }
}
