/*
 * Builds one set of acceptance criteria for a discharge-pressure override on a compressor. It then
 * records synthetic or deliberately altered sample histories through the history store and runs
 * the result evaluator on each, passing every expected verdict to the check callback. The cases
 * cover a clean pass, detection deadlines, indications that do not count as detection, stimulus
 * delivery, incomplete or inconsistent evidence, recovery and unexpected alarms. Later steps write
 * runs to disk to exercise the HTML/JSON report export, HTML escaping, access denial, corrupted
 * evidence and export from a background task. The last on-disk run goes on to
 * ValidateResultRuntime.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TelteRex.Models;
using System.Text.Json;

namespace TelteRex.Services;

internal static partial class AlarmFaultInjectionValidation
{
    private static void ValidateResults(Action<string, bool> check, string directory,
        LocalizationService localization)
    {
        // Looks up a named check in a result. Single throws if the check is absent or appears more
        // than once, so a renamed or duplicated check stops the validation instead of passing
        // quietly.
        InjectionCheckResult Item(InjectionEventResult result, string name) =>
            result.Checks.Single(c => c.Check == name);
        // The report assertions below search for English strings such as "Response detection", so
        // English must be active before any export.
        localization.ApplyLanguage("EN");
        // Baseline plan: hold 200 psi for 2 s, expect bit 0 within 1 s, FAULT, and recovery within
        // 2 s. RequireRecovery is not set here, yet the JSON round-trip check at the end expects
        // it to be true.
        var criteria = new AlarmFaultInjectionDraft
        {
            ProjectId = "result-fixture", PlanSignature = "v1", TargetId = "compressor-1", TargetName = "Compressor 1",
            PointId = "compressor-1/points/DischargePressure", Unit = "psi", Kind = AlarmFaultInjectionKind.PointOverride,
            TargetValue = 200, StartSeconds = 0, TransitionInSeconds = 0, HoldSeconds = 2, ReturnSeconds = 0,
            ResponseDeadlineSeconds = 1,
            ExpectedResponse = "Detect alarm, enter FAULT, then recover after release.",
            Acceptance = new InjectionAcceptanceCriteria
            {
                DetectionPointId = "compressor-1/points/CCAlarms/bits/0", ProtectionState = "FAULT",
                RecoverySeconds = 2
            }
        };
        // Records the samples through a history store (in memory, or on disk under folder) with the
        // compressor's sixteen CCAlarms bits as the observed-bit catalog, then ends it with the
        // given reason; a null definition stands for the criteria above.
        InjectionHistoryRun RecordRun(IEnumerable<InjectionHistorySample> samples, AlarmFaultInjectionDraft? definition,
            string endReason, string? folder = null)
        {
            using var store = new AlarmFaultInjectionHistoryStore(folder);
            store.Begin(definition ?? criteria, "Discharge pressure",
                Enumerable.Range(0, 16).Select(bit => "compressor-1/points/CCAlarms/bits/" + bit).ToArray());
            // Current is read right after Begin, while the run is open, and that same object is
            // returned once End has run.
            var run = store.Current!;
            foreach (var sample in samples) store.Record(sample);
            store.End(endReason);
            return run;
        }
        // Every run evaluated this way ends with the released reason. The cancelled case calls
        // RecordRun directly.
        InjectionEventResult EvaluateRun(IEnumerable<InjectionHistorySample> samples, AlarmFaultInjectionDraft? definition = null) =>
            InjectionResultEvaluator.Evaluate(RecordRun(samples, definition, "Injection_Released"));
        // The checks that follow expect detection at 0.5 s and release at 2 s for this history.
        var history = SyntheticHistory(0, .5, 2, 4, .1);
        var evaluated = EvaluateRun(history);
        check("Scope 6 complete stimulus, independent detection, state and stable recovery pass", evaluated.Applied
            && evaluated.Verdict == InjectionVerdict.Passed && evaluated.Checks.All(c => c.Verdict == InjectionVerdict.Passed));
        check("Result stores exact detection and release times", Item(evaluated, "Detection").ObservedSeconds == .5
            && evaluated.ReleasedSeconds == 2 && evaluated.SamplesRead == history.Length);
        // Leaving out structured acceptance keeps the event applied, but no check has criteria to
        // judge against.
        var prose = EvaluateRun(history, criteria with { Acceptance = null });
        check("Applied legacy prose-only event remains incomplete", prose.Applied && prose.Verdict == InjectionVerdict.Incomplete
            && Item(prose, "Detection").Verdict == InjectionVerdict.NotExercised);
        // An empty ProtectionState and RequireRecovery = false together deselect those two checks
        // without failing the run.
        var unselected = EvaluateRun(history, criteria with { Acceptance = criteria.Acceptance with { ProtectionState = "", RequireRecovery = false } });
        check("Unselected optional protection/recovery are visibly not exercised", unselected.Verdict == InjectionVerdict.Passed
            && Item(unselected, "Protection").Verdict == InjectionVerdict.NotExercised
            && Item(unselected, "Recovery").Verdict == InjectionVerdict.NotExercised);
        // Detection at 1.2 s misses the 1 s deadline.
        check("Late response fails the detection deadline", Item(EvaluateRun(SyntheticHistory(0, 1.2, 2, 4, .1)), "Detection").Verdict == InjectionVerdict.Failed);
        // A detection time of 20 s falls after the recorded history, so nothing is ever detected.
        check("Missing response with full deadline coverage fails", Item(EvaluateRun(SyntheticHistory(0, 20, 2, 4, .1)), "Detection").Verdict == InjectionVerdict.Failed);
        // Start 2.5 s plus a 1 s transition delays arrival, and detection at 3.4 s still passes.
        check("Deadline uses actual target arrival, including delayed entry", Item(EvaluateRun(SyntheticHistory(2.5, 3.4, 4.5, 6.5, .1), criteria with { TransitionInSeconds = 1 }), "Detection").Verdict == InjectionVerdict.Passed);
        check("Pre-target detection during a smooth ramp is observed", Item(EvaluateRun(SyntheticHistory(1, .5, 3, 5, .1), criteria with { TransitionInSeconds = 1 }), "Detection").Verdict == InjectionVerdict.Passed);
        // The same silent history with a 10 s deadline ends before the deadline elapses, so the
        // result is Incomplete, not Failed.
        check("Insufficient deadline coverage is incomplete, not failed detection",
            Item(EvaluateRun(SyntheticHistory(0, 20, 2, 4, .1), criteria with { ResponseDeadlineSeconds = 10 }), "Detection").Verdict == InjectionVerdict.Incomplete);
        // The baseline samples already show the detection bit, an alarm and FAULT, so the
        // injection cannot be credited with causing them.
        var preexisting = history.Select(s => s.Event == "BeforeStart" ? s with { AssertedBits = [criteria.Acceptance!.DetectionPointId], Alarm = true, State = criteria.Acceptance.ProtectionState } : s).ToArray();
        check("Preexisting response is not exercised", Item(EvaluateRun(preexisting), "Detection").Verdict == InjectionVerdict.NotExercised
            && Item(EvaluateRun(preexisting), "Protection").Verdict == InjectionVerdict.NotExercised);
        // Marking the detection bit as forced on every sample makes its assertion operator-made
        // rather than observed.
        var forced = history.Select(s => s with { ForcedBitIds = [criteria.Acceptance!.DetectionPointId] });
        check("Operator-forced response cannot prove independent detection", Item(EvaluateRun(forced), "Detection").Verdict == InjectionVerdict.NotExercised);
        // Injects the alarm bit itself: 1 while the sample is owned, with no model value, so the
        // indication is the stimulus, not a response.
        var direct = history.Select(s => s with { Effective = s.Owned != false ? 1 : 0, Model = null });
        check("Directly injected indication cannot certify detection", Item(EvaluateRun(direct, criteria with
        {
            Kind = AlarmFaultInjectionKind.AlarmBit, PointId = criteria.Acceptance!.DetectionPointId, Unit = "bool", TargetValue = 1
        }), "Detection").Verdict == InjectionVerdict.NotExercised);
        // Release at 1 s cuts the requested 2 s hold short.
        check("Early release fails requested hold delivery", Item(EvaluateRun(SyntheticHistory(0, .5, 1, 3, .1)), "Stimulus").Verdict == InjectionVerdict.Failed);
        // At 1 s the effective value drops to 150 instead of the 200 target.
        check("Target departure during the hold fails delivery", Item(EvaluateRun(history.Select(s => s.Seconds != 1 ? s : s with { Effective = 150 })), "Stimulus").Verdict == InjectionVerdict.Failed);
        // A baseline already at 200 means the override changed nothing.
        check("An unchanged baseline target is not an exercised stimulus", Item(EvaluateRun(history.Select(s => s.Event == "BeforeStart" ? s with { Effective = 200 } : s)), "Stimulus").Verdict == InjectionVerdict.NotExercised);
        check("Cancelled events remain incomplete", InjectionResultEvaluator.Evaluate(RecordRun(history, null, "Injection_Cancelled")).Verdict == InjectionVerdict.Incomplete);
        // Take(1) keeps only the pre-start sample.
        check("Never-started event is not exercised", Item(EvaluateRun(history.Take(1)), "Stimulus").Verdict == InjectionVerdict.NotExercised);
        check("Missing baseline cannot pass", EvaluateRun(history.Skip(1)).Verdict == InjectionVerdict.Incomplete);
        check("Missing release boundary cannot pass", EvaluateRun(history.Where(s => !s.Event.StartsWith("Released:"))).Verdict == InjectionVerdict.Incomplete);
        // Removing samples between 0.5 s and 2 s leaves a 1.5 s hole.
        check("Observation gaps larger than one second cannot pass", EvaluateRun(history.Where(s => s.Seconds <= .5 || s.Seconds >= 2)).Verdict == InjectionVerdict.Incomplete);
        check("Out-of-order raw evidence cannot pass", EvaluateRun(history.Reverse()).Verdict == InjectionVerdict.Incomplete);
        // One sample at 1 s without a model value is enough to block a pass.
        check("Missing numeric model evidence cannot pass", EvaluateRun(history.Select(s => s.Seconds != 1 ? s : s with { Model = null })).Verdict == InjectionVerdict.Incomplete);
        // These two only assert "not Passed", since the exact verdict is not pinned down here.
        check("Missing exact bit observations cannot pass", EvaluateRun(history.Select(s => s with { AssertedBits = null })).Verdict != InjectionVerdict.Passed);
        check("Missing override provenance cannot pass", EvaluateRun(history.Select(s => s with { ForcedBitIds = null })).Verdict != InjectionVerdict.Passed);
        // Metadata is changed after recording, mimicking a run saved without the bit catalog.
        var missingCatalog = RecordRun(history, null, "Injection_Released");
        missingCatalog.Metadata = missingCatalog.Metadata with { ObservedBitIds = null };
        check("Older history without observed-bit catalog is incomplete", InjectionResultEvaluator.Evaluate(missingCatalog).Verdict == InjectionVerdict.Incomplete);
        // A declared count of 1000 does not match the rows actually recorded.
        var countMismatch = RecordRun(history, null, "Injection_Released"); countMismatch.Metadata = countMismatch.Metadata with { SampleCount = 1000 };
        check("Metadata/raw count mismatch prevents pass", InjectionResultEvaluator.Evaluate(countMismatch).Verdict == InjectionVerdict.Incomplete);
        // From release onward the bit stays set and the state stays FAULT, as a latch that was
        // never reset.
        var retained = history.Select(s => s.Seconds >= 2 ? s with { AssertedBits = [criteria.Acceptance!.DetectionPointId], State = criteria.Acceptance.ProtectionState } : s);
        check("Retained latch fails configured recovery without reset", Item(EvaluateRun(retained), "Recovery").Verdict == InjectionVerdict.Failed);
        // Cutting at 3 s leaves 1 s after the 2 s release, less than the 2 s recovery window.
        check("Insufficient post-release observation is incomplete", Item(EvaluateRun(history.Where(s => s.Seconds <= 3)), "Recovery").Verdict == InjectionVerdict.Incomplete);
        // A single value of 120 at 3.5 s, inside the recovery window, counts as a relapse.
        check("Last-second recovery relapse fails", Item(EvaluateRun(history.Select(s => s.Seconds == 3.5 ? s with { Effective = 120 } : s)), "Recovery").Verdict == InjectionVerdict.Failed);
        // The 100.4 value must pass and 100.6 must fail, so the tolerance boundary in psi lies
        // between them.
        check("Recovery tolerance is in the selected point units", Item(EvaluateRun(history.Select(s => s.Seconds >= 2 ? s with { Effective = 100.4 } : s)), "Recovery").Verdict == InjectionVerdict.Passed
            && Item(EvaluateRun(history.Select(s => s.Seconds >= 2 ? s with { Effective = 100.6 } : s)), "Recovery").Verdict == InjectionVerdict.Failed);
        // Bit 1 of the same alarm word is raised at 0.7 s while the expected alarm is active.
        var unrelated = history.Select(s => s.Seconds != .7 ? s : s with { AssertedBits = [criteria.Acceptance!.DetectionPointId, "compressor-1/points/CCAlarms/bits/1"] }).ToArray();
        check("Unrelated alarm bit fails within expected alarm window", Item(EvaluateRun(unrelated), "UnexpectedAlarms").Verdict == InjectionVerdict.Failed);
        check("Exact additional allowance permits only selected same-target bits", EvaluateRun(unrelated, criteria with { Acceptance = criteria.Acceptance! with { AllowedAlarmPointIds = ["compressor-1/points/CCAlarms/bits/1"] } }).Verdict == InjectionVerdict.Passed);
        // A 0.01 s step over a long run gives more than 5000 rows, and the stray bit 1 appears
        // only at 17.37 s.
        var rawRows = SyntheticHistory(0, .5, 20, 50, .01)
            .Select(s => s.Seconds != 17.37 ? s : s with { AssertedBits = [criteria.Acceptance!.DetectionPointId, "compressor-1/points/CCAlarms/bits/1"] }).ToArray();
        // A 20 s hold and 30 s recovery keep 17.37 s inside the evaluated window.
        var oversized = RecordRun(rawRows, criteria with { HoldSeconds = 20, Acceptance = criteria.Acceptance! with { RecoverySeconds = 30 } }, "Injection_Released");
        // Finding the single stray row shows that the verdict reads every raw row, not a thinned
        // series.
        check("Verdicts use all raw rows beyond the graph budget", InjectionResultEvaluator.Evaluate(oversized).SamplesRead > 5000
            && Item(InjectionResultEvaluator.Evaluate(oversized), "UnexpectedAlarms").ObservedSeconds == 17.37);

        var disk = RecordRun(history, null, "Injection_Released", Path.Combine(directory, "result-evidence"));
        // The delegate returning true permits export; the false variant below must throw
        // InvalidOperationException.
        var service = new InjectionResultReportService(() => true);
        var reportPath = service.Export(disk);
        check("Dedicated HTML report and structured JSON persist beside full evidence",
            File.Exists(reportPath) && File.ReadAllText(Path.Combine(disk.Folder, "result.json")).Contains("\"Passed\""));
        var report = File.ReadAllText(reportPath);
        check("Report includes planned/actual plots, response lanes, frozen criteria and evidence hashes",
            report.Contains("<svg") && report.Contains("SHA-256") && report.Contains("DetectionPointId")
            && report.Contains("Response detection") && report.Contains("not certified"));
        // User-entered text carrying a script tag must come out encoded in the built HTML.
        var escaped = RecordRun(history, criteria with { ExpectedResponse = "<script>alert('x')</script>" }, "Injection_Released");
        check("Report escapes user-supplied content", !InjectionResultReportService.BuildHtml(escaped, InjectionResultEvaluator.Evaluate(escaped)).Contains("<script>"));
        var deniedAccess = false;
        // Only InvalidOperationException counts as denial; any other exception escapes this
        // method.
        try { new InjectionResultReportService(() => false).Export(disk); } catch (InvalidOperationException) { deniedAccess = true; }
        check("Result export service denies lower license", deniedAccess);
        // Appends a malformed trailing line to samples.jsonl, then re-evaluates from disk.
        File.AppendAllText(Path.Combine(disk.Folder, "samples.jsonl"), "{broken");
        var tampered = InjectionResultEvaluator.Evaluate(disk);
        // EvidenceError must be non-empty, not just the verdict downgraded.
        check("Malformed trailing evidence is reported as incomplete", tampered.Verdict == InjectionVerdict.Incomplete && tampered.EvidenceError.Length > 0);

        // A fresh folder is used because the previous one now holds corrupted evidence.
        disk = RecordRun(history, null, "Injection_Released", Path.Combine(directory, "result-report"));
        service.Export(disk);
        string ReportLocalizationHarness() => service.Export(disk);
        // The same export runs on a thread-pool thread. GetResult rethrows any failure as is, and
        // the check expects a complete file ending in </html>.
        var reportTask = Task.Run(() => ReportLocalizationHarness());
        var exported = reportTask.GetAwaiter().GetResult();
        check("Background report export resolves localized resources and persists complete output",
            File.Exists(exported) && File.ReadAllText(exported).EndsWith("</html>"));

        // Round-trips the criteria through JSON; deserializing "{}" stands in for an old draft and
        // must leave Acceptance null.
        var parsedDraft = JsonSerializer.Deserialize<AlarmFaultInjectionDraft>(JsonSerializer.Serialize(criteria))!;
        check("Structured criteria survive JSON round-trip and old drafts remain null", parsedDraft.Acceptance!.DetectionPointId == criteria.Acceptance!.DetectionPointId
            && parsedDraft.Acceptance.RequireRecovery && JsonSerializer.Deserialize<AlarmFaultInjectionDraft>("{}")!.Acceptance == null);
        // Hands the last exported on-disk run to the runtime checks.
        ValidateResultRuntime(check, directory, localization, disk);
    }
}
