/*
 * Drives the fault-injection runtime, its disk history and the WPF injection panel end to end
 * against a real compressor view model, reporting each expectation through the check callback as a
 * label and a boolean. A manual clock variable stands in for time: each reassignment followed by
 * Poll advances the injection, and the history store's runs are read back by time window. The
 * panel is then opened on the same draft, and its timeline control is driven with pointer calls
 * and routed key events, with the draft rebuilt through BuildDraft after each edit. The locals
 * clock, context and license are captured by lambdas handed to the runtime and panel, so changing
 * them changes what those services see on their next call. Later steps write a long synthetic run,
 * reopen the history folder to test reconstruction and recovery of an interrupted record, and
 * force storage failures. Checks depend on earlier runs and edits, so the order of steps matters.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views.Controls;

namespace TelteRex.Services;

internal static partial class AlarmFaultInjectionValidation
{
    /// <summary>
    /// check receives a description and whether it held; directory receives the history folders,
    /// the saved plan and the rendered images; localization is switched to ZH midway and left at
    /// EN.
    /// </summary>
    private static void ValidateGraphs(
        Action<string, bool> check,
        string directory,
        LocalizationService localization)
    {
        // English must be applied first because the two resource checks compare against English
        // literals.
        localization.ApplyLanguage("EN");
        check("Compiled graph resources resolve in WPF",
            Application.Current.TryFindResource("Injection_Defined") as string is "Defined draft" &&
            Application.Current.TryFindResource("Injection_Marker_TargetReached") as string is
                "Target reached");
        new ThemeService().ApplyTheme(isDarkMode: true);
        var engine = new EquationEngine();
        // This compressor is the only target; every runtime built below resolves any target id to
        // it through `_ => compressor`.
        CompressorInstanceViewModel? compressor = new(
            1,
            engine,
            new SimulationEngine(engine),
            new SimulationSettingsLoader(),
            new TableDrivenSimulationEngine(new SystemDataLoader()),
            false)
        {
            IsTtMode = true,
            IsRunning = true
        };
        // The property value and the remembered auto value are both set to 100; the history check
        // later expects the first sample's Effective to be 100.
        compressor.DischargePressure = 100;
        Invoke(compressor, "RememberAutoPointValue", ["DischargePressure", 100.0]);
        // context is reassigned later with a different PlanSignature, and the captured `() =>
        // context` lambdas pick that up without any notification.
        var context = new AlarmFaultInjectionContext("graph-fixture", "active", true,
        [
            new AlarmFaultInjectionTarget("compressor-1", "Compressor 1 · TT",
                AlarmFaultTargetKind.Compressor, compressor.GetInjectionPoints())
        ]);
        // Single throws unless exactly one point id ends with "/DischargePressure".
        var point = context.Targets.Single().Points.Single(p => p.Id.EndsWith(
            "/DischargePressure"));
        // Planned timeline: entry 0–4 s, hold to 6 s, return to 10 s, so EndSeconds is 10 as
        // checked after the early release; the response deadline sits at 3 s.
        AlarmFaultInjectionDraft draft = new()
        {
            ProjectId = context.ProjectId,
            PlanSignature = context.PlanSignature,
            TargetId = "compressor-1",
            TargetName = "Compressor 1 · TT",
            PointId = point.Id,
            Unit = point.Unit,
            TargetValue = 200,
            StartSeconds = 0,
            TransitionInSeconds = 4,
            HoldSeconds = 2,
            ReturnSeconds = 4,
            ResponseDeadlineSeconds = 3,
            EntryShape = AlarmFaultTransitionShape.Smooth,
            ReturnShape = AlarmFaultTransitionShape.Smooth,
            ExpectedResponse = "Observe pressure protection and retain the fault latch through return."
        };
        // Enabled is toggled later to prove graph edits recheck the license on every call.
        FixtureLicense license = new() { Enabled = true };
        // The runtime reads time only through `() => clock`, so nothing advances until clock is
        // changed and Poll is called.
        double clock = 0;
        var historyRoot = Path.Combine(directory, "graph-history");
        using AlarmFaultInjectionHistoryStore store = new(historyRoot);
        using AlarmFaultInjectionRuntimeService runtime = new(license, () => context,
            _ => compressor, static action => action(), new AlarmFaultInjectionActivity(),
            () => clock, store);
        // An empty return from StartNow means the start succeeded; a SampleCount of 2 before any
        // Poll shows samples were written at start.
        check("Graph recording starts before the first published transition",
            runtime.StartNow(draft) == string.Empty &&
                store.Current?.Metadata.SampleCount == 2);
        // Kept as a reference to this first run, since store.Current changes when later runs
        // begin.
        var run = store.Current!;
        // Forty ticks of 0.1 s bring the clock to 4.0 s, the end of the entry transition.
        for (var tick = 1; tick <= 40; tick++)
        {
            clock = tick / 10.0;
            runtime.Poll();
        }
        // The private fault manager is reached by reflection and a fault bit is set, then the
        // registers are refreshed so the next samples can observe the fault during the hold.
        Field<FaultManager>(compressor, "_faultManager").SetManualFault("FaultWord1_Bit3");
        Invoke(compressor, "RefreshInjectionRegisters");
        // Ticks 41–60 reach 6.0 s, the end of the 2 s hold.
        for (var tick = 41; tick <= 60; tick++)
        {
            clock = tick / 10.0;
            runtime.Poll();
        }
        // The model value changes to 80 while the injection still owns the point; after release
        // the last sample must show 80 as both effective and model value.
        Invoke(compressor, "RememberAutoPointValue", ["DischargePressure", 80.0]);
        // Runs to at most 11.0 s and stops as soon as the injection is no longer active, which the
        // 10 s plan should reach first.
        for (var tick = 61; tick <= 110 && runtime.IsActive; tick++)
        {
            clock = tick / 10.0;
            runtime.Poll();
        }
        // The third argument caps the number of samples returned; 5_000 is large enough here to
        // get every sample of a 10 s run.
        var window = run.ReadWindow(0, 20, 5_000);
        check("History records entry hold return and released boundaries",
            window.Any(s => s.Phase == AlarmFaultInjectionPhase.Entering) &&
            window.Any(s => s.Phase == AlarmFaultInjectionPhase.Holding) &&
            window.Any(s => s.Phase == AlarmFaultInjectionPhase.Returning) &&
            window.Last().Event.StartsWith("Released:"));
        // The first Effective is the pre-injection 100, not the 200 target, and the last sample is
        // no longer owned.
        check("History records actual initial and final values with live model",
            window.First().Effective == 100 && window.Last().Effective == 80 &&
            window.Last().Model == 80 && !window.Last().Owned);
        check("History records observed protection independently of planned deadline",
            window.Any(s => s.Fault) && window.Any(s => s.Event == "ObservedChange") &&
                run.Metadata.Definition == draft);
        // The serialized metadata must not contain the text "Passed" anywhere.
        check("Completed history has an end reason without a pass verdict",
            run.Metadata.EndReason == "Injection_Released" &&
            !JsonSerializer.Serialize(run.Metadata).Contains("Passed"));

        // drafts acts as the saved-draft store; the save lambda replaces a draft with the same Id
        // or appends a new one and returns an empty string.
        List<AlarmFaultInjectionDraft> drafts = [draft];
        AlarmFaultInjectionViewModel panel = new(license, () => context, () => drafts,
            d =>
            {
                // Replacing by Id keeps the list at one entry when an edited draft is saved again,
                // which the identity check relies on.
                var index = drafts.FindIndex(x => x.Id == d.Id);
                if (index >= 0) drafts[index] = d;
                else drafts.Add(d);
                return string.Empty;
            }, _ => false, () => true, () => { }, d => d.Id);
        // The panel shares the runtime that owns the compressor, so its graph can show that
        // runtime's recordings.
        panel.AttachRuntime(runtime);
        panel.Open();
        // Loads the draft into the wizard so the graph shows its defined timings for editing.
        panel.EditDraftCommand.Execute(new InjectionDraftRow(draft));
        InjectionGraphViewModel graph = panel.Graph;
        AlarmFaultInjectionPanel view = new()
        {
            DataContext = panel,
            Width = 1280,
            Height = 800
        };
        // The view is hosted in an HwndSource so layout, hit testing and routed keyboard input
        // work without showing a window.
        var source = new HwndSource(new HwndSourceParameters("Offline injection graph validation")
        {
            Width = 1280,
            Height = 800,
            WindowStyle = unchecked((int)0x80000000)
        });
        // The finally block disposes the HwndSource even when a step throws.
        try
        {
            source.RootVisual = view;
            RenderElement(view, directory, "graph-defined-en-dark", 1280, 800);
            // Single requires exactly one timeline graph control in the view's visual tree.
            InjectionTimelineGraph control = Descendants<InjectionTimelineGraph>(view).Single();

            // Raises KeyDown on the control with this HwndSource as the presentation source, the
            // way real keyboard input arrives.
            void RoutedKeyDown(Key key) =>
                control.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, key)
                {
                    RoutedEvent = Keyboard.KeyDownEvent
                });

            var target = control.MarkerPosition(InjectionGraphMarker.TargetReached);
            check("WPF timing handle belongs to the graph hit-test surface",
                VisualTreeHelper.HitTest(control, target)?.VisualHit == control);
            check("WPF pointer selects the target handle",
                control.PointerDown(target, false) &&
                    graph.SelectedMarker == InjectionGraphMarker.TargetReached);
            // A 30 px drag of the target handle should lengthen only the entry transition, so
            // hold, return and target value must stay at 2, 4 and 200.
            control.PointerMove(new(target.X + 30, target.Y));
            control.PointerUp();
            var edited = panel.BuildDraft();
            check("WPF drag updates the intended duration only",
                edited.TransitionInSeconds > 4 && edited.HoldSeconds == 2 &&
                edited.ReturnSeconds == 4 && edited.TargetValue == 200);
            // The Right key nudges the selected marker by 0.1 s, for example 4.6 to 4.7; the 0.001
            // tolerance absorbs floating-point error.
            var beforeNudge = edited.TransitionInSeconds;
            RoutedKeyDown(Key.Right);
            check("Routed WPF keyboard nudges the selected marker",
                Math.Abs(panel.BuildDraft().TransitionInSeconds - beforeNudge - .1) < .001);
            // Timings before the cancelled drag, for comparison after Escape.
            var adjusted = panel.BuildDraft();
            target = control.MarkerPosition(InjectionGraphMarker.TargetReached);
            control.PointerDown(target, false);
            control.PointerMove(new(target.X + 40, target.Y));
            // Escape during a drag must restore the timing and must not close the panel, so IsOpen
            // is checked too.
            RoutedKeyDown(Key.Escape);
            check("Escape cancels timing drag without closing the wizard",
                panel.BuildDraft().TransitionInSeconds == adjusted.TransitionInSeconds &&
                panel.IsOpen);
            var beforeRefresh = panel.BuildDraft();
            // Zooms the viewport and stores the span; it must survive refresh, close, reopen and a
            // resize.
            graph.Zoom(.5, .5);
            var zoomedSpan = graph.WindowSpan;
            panel.RefreshAvailability();
            panel.CloseCommand.Execute(null);
            panel.Open();
            view.Width = 1100;
            view.Height = 700;
            RenderElement(view, directory, "graph-defined-resized", 1100, 700);
            check("Refresh close reopen and resize preserve unsaved timings and viewport",
                panel.BuildDraft().TransitionInSeconds == beforeRefresh.TransitionInSeconds &&
                graph.WindowSpan == zoomedSpan);
            graph.SelectedMarker = InjectionGraphMarker.HoldEnd;
            // A nudge far below zero clamps the hold to 0.001 s while the return stays at 4 s.
            graph.Nudge(-10000);
            check("Timing handles clamp at a positive hold",
                panel.BuildDraft().HoldSeconds == .001 &&
                panel.BuildDraft().ReturnSeconds == 4);
            // Restores the 2 s hold before saving through the drafts callback.
            panel.HoldSeconds = "2";
            panel.Step = 4;
            panel.AddDraftCommand.Execute(null);
            check("Editing a saved row replaces it with stable identity",
                drafts.Count == 1 && drafts[0].Id == draft.Id &&
                    drafts[0].TransitionInSeconds == beforeRefresh.TransitionInSeconds);
            // The plan is saved and loaded back; the draft must compare equal after the round
            // trip, and validation must still report InjectionExecutionUnavailable.
            PlantTestPlanService plans = new(new SystemPointRegistry(), null);
            var graphPath = Path.Combine(directory, "graph-edited.modbustest");
            plans.Save(graphPath, new PlantTestPlan { InjectionDrafts = drafts });
            check("Graph edits survive plan save and reopen with scheduling still blocked",
                plans.Load(graphPath).InjectionDrafts.Single() == drafts[0] &&
                plans.Validate(plans.Load(graphPath)).Diagnostics.Any(d =>
                    d.Code == "InjectionExecutionUnavailable"));
            // Switches the graph to the recorded run; PumpGraph is called before Samples is read,
            // here and after each later load.
            graph.Actual();
            PumpGraph(graph);
            // The Actual view shows the definition frozen at start (the original draft, not the
            // edited timings) and disables marker editing.
            check("Actual view uses frozen execution definition and observed samples",
                graph.Definition == draft && graph.Samples.Count > 0 && !graph.CanEditMarkers);
            var unsaved = panel.BuildDraft();
            // A nudge in the Actual view must change neither the wizard draft nor the stored
            // definition.
            graph.Nudge(1);
            check("Actual graph cannot edit the unsaved draft or historical definition",
                panel.BuildDraft().TransitionInSeconds == unsaved.TransitionInSeconds &&
                    run.Metadata.Definition == draft);
            view.Width = 1280;
            view.Height = 800;
            RenderElement(view, directory, "graph-actual-en-dark", 1280, 800);
            // Re-rendered in the light theme and then in Chinese so both appear in the saved
            // images.
            new ThemeService().ApplyTheme(isDarkMode: false);
            Render(panel, directory, "graph-actual-en-light", 1280, 800);
            // RefreshDefinition is called after the language switch so the graph picks up the
            // newly loaded strings.
            localization.ApplyLanguage("ZH");
            graph.RefreshDefinition();
            check("Compiled Chinese graph resources resolve in WPF",
                Application.Current.TryFindResource("Injection_Actual") as string ==
                    "\u5B9E\u9645\u6267\u884C");
            Render(panel, directory, "graph-actual-zh-light", 1280, 800);
            // Restores English, dark theme and the Defined view before the recheck tests.
            localization.ApplyLanguage("EN");
            new ThemeService().ApplyTheme(isDarkMode: true);
            graph.DefinedCommand.Execute(null);
            var before = panel.BuildDraft();
            // The license is disabled without any notification; the nudge must be refused because
            // edits recheck it.
            license.Enabled = false;
            graph.Nudge(1);
            check("Graph edits recheck license even without a notification",
                panel.BuildDraft().TransitionInSeconds == before.TransitionInSeconds);
            license.Enabled = true;
            // With the context signature changed to "replaced", it no longer matches the draft's
            // "active", so the edit must be refused.
            context = context with { PlanSignature = "replaced" };
            graph.Nudge(1);
            check("Graph edits recheck the activated system identity",
                panel.BuildDraft().TransitionInSeconds == before.TransitionInSeconds);
            context = context with { PlanSignature = "active" };
            // First throws if the target has no boolean point.
            var discrete = context.Targets.Single().Points.First(x => x.IsBoolean);
            // A copy with a new Id and zero transition and return times, retargeted to a boolean
            // alarm bit.
            var discreteDraft = draft with
            {
                Id = Guid.NewGuid().ToString("N"),
                Kind = AlarmFaultInjectionKind.AlarmBit,
                PointId = discrete.Id,
                Unit = discrete.Unit,
                TargetValue = 1,
                TransitionInSeconds = 0,
                ReturnSeconds = 0
            };
            panel.EditDraftCommand.Execute(new InjectionDraftRow(discreteDraft));
            // For this discrete draft the graph offers exactly Start, HoldEnd and Deadline, in
            // that order.
            check("Discrete graphs keep independently selectable start hold and deadline handles",
                graph.Markers.Select(x => x.Marker).SequenceEqual(
                [
                    InjectionGraphMarker.Start,
                    InjectionGraphMarker.HoldEnd,
                    InjectionGraphMarker.Deadline
                ]));
            // Back to a numeric override with zero entry and return times, so Start and
            // TargetReached fall at the same time.
            panel.SelectedScenario = panel.Scenarios.First(x =>
                x.Kind == AlarmFaultInjectionKind.PointOverride);
            panel.SelectedPoint = panel.Points.First(x => !x.IsBoolean);
            panel.TargetValue = "200";
            panel.TransitionInSeconds = "0";
            panel.ReturnSeconds = "0";
            // Fit and UpdateLayout run first so MarkerPosition reflects the new timings.
            graph.FitCommand.Execute(null);
            view.UpdateLayout();
            var startPosition = control.MarkerPosition(InjectionGraphMarker.Start);
            var targetPosition = control.MarkerPosition(InjectionGraphMarker.TargetReached);
            // Both handles share an X position, are at least 18 px apart vertically, and the
            // target handle can still be grabbed; PointerUp then releases it.
            check("Zero-duration handles share time but have separate hit regions",
                startPosition.X == targetPosition.X &&
                Math.Abs(startPosition.Y - targetPosition.Y) >= 18 &&
                control.PointerDown(targetPosition, false));
            control.PointerUp();
            // A deadline at 86400 s, 10 s after the start, must still be inside the fitted span.
            panel.StartSeconds = "86390";
            panel.DeadlineSeconds = "86400";
            graph.FitCommand.Execute(null);
            check("Fit includes deadlines beyond the final stimulus boundary",
                graph.WindowSpan >= graph.MarkerTime(InjectionGraphMarker.Deadline));
            // Restores start 0 and deadline 3 before the live run.
            panel.StartSeconds = "0";
            panel.DeadlineSeconds = "3";
            // The second run starts at clock 20; history times are relative to the start, so clock
            // 22 gives an elapsed time of 2 s.
            clock = 20;
            runtime.StartNow(draft);
            graph.Actual();
            PumpGraph(graph);
            var liveRun = store.Current!;
            clock = 22;
            runtime.Poll();
            PumpGraph(graph);
            check("Live view follows new observations and shares an elapsed-time cursor",
                graph.FollowLatest && graph.CursorSeconds == 2 &&
                    graph.Samples.Last().Seconds == 2);
            // Editing the wizard hold to 33 must leave the live definition's 2 s hold untouched.
            panel.HoldSeconds = "33";
            check("Editing the wizard cannot rewrite the live execution definition",
                graph.Definition.HoldSeconds == 2 &&
                    liveRun.Metadata.Definition == draft);
            // Released at 2 s elapsed; polling at clock 26 gives a duration of 6 s, the planned
            // end stays at 10 s, and a Returning sample appears at 2 s.
            runtime.Release();
            clock = 26;
            runtime.Poll();
            PumpGraph(graph);
            check("Early release is observed separately from planned return timing",
                !runtime.IsActive && liveRun.Metadata.Duration == 6 &&
                liveRun.Metadata.Definition.EndSeconds == 10 &&
                liveRun.ReadWindow(0, 10, 1_200).Any(s => s.Phase ==
                    AlarmFaultInjectionPhase.Returning && s.Seconds == 2));
            graph.DefinedCommand.Execute(null);
            // A run begun directly on the store without the runtime; 5_000 samples at 0.1 s steps
            // span 0 to 499.9 s.
            store.Begin(draft, point.DisplayName, null, string.Empty);
            var long5k = store.Current!;
            for (var index = 0; index < 5_000; index++)
            {
                // Index 3_141 (314.1 s) holds an effective spike of 9_999, index 1_987 has no
                // effective value, and index 2_111 has a model dip of -9_999.
                store.Record(new InjectionHistorySample((double)index / 10,
                    AlarmFaultInjectionPhase.Holding,
                    index == 3_141 ? 9_999 : index == 1_987 ? null : index % 100,
                    index == 2_111 ? -9_999 : index % 70,
                    index % 17 == 0, index % 19 == 0, "Running", true,
                    "ObservedChange"));
            }
            // Ending the run records this end reason.
            store.End("FixtureEnded");
            // samples.jsonl must hold one line per sample.
            check("Full disk history exceeds bounded live UI capacity",
                long5k.Metadata.SampleCount == 5_000 &&
                File.ReadLines(Path.Combine(long5k.Folder, "samples.jsonl")).Count() == 5_000);
            // With a cap of 1_200, the 500 s window is reduced, yet the spike, the dip and the
            // null gap must all remain.
            var reduced = long5k.ReadWindow(0, 500, 1_200);
            check("Overview remains bounded while preserving effective and model extrema",
                reduced.Count <= 1_200 &&
                reduced.Max(s => s.Effective) == 9_999 &&
                reduced.Min(s => s.Model) == -9_999);
            check("Rendering reduction retains unavailable-value gaps",
                reduced.Any(s => s.Effective is null));
            ValidateGraphReadCancellation(check, long5k, draft);
            // Reads near the start, around the 314.1 s spike and at the end, where the last sample
            // is at 499.9 s.
            check("Indexed navigation retrieves early middle and final history",
                long5k.ReadWindow(0, 1, 1_200).First().Seconds == 0 &&
                long5k.ReadWindow(313.9, 314.3, 1_200).Any(s => s.Effective == 9_999) &&
                long5k.ReadWindow(499, 500, 1_200).Last().Seconds == 499.9);
            // Loads the long run and looks at its first 20 s, well before the end of the run.
            graph.SelectedRun = long5k;
            PumpGraph(graph);
            graph.WindowSpan = 20;
            graph.WindowStart = 0;
            graph.Read();
            PumpGraph(graph);
            check("Actual graph can revisit the beginning beyond the live window",
                graph.Samples.First().Seconds == 0 && graph.Samples.Last().Seconds <= 20);
            // Follow jumps the window toward the end of the run, past 400 s.
            graph.FollowCommand.Execute(null);
            PumpGraph(graph);
            check("Follow mode remains selected after run selection",
                graph.FollowLatest && graph.WindowStart > 400);
            // A large backwards pan clamps the window start to 0 and leaves follow mode.
            graph.Pan(-10_000);
            PumpGraph(graph);
            check("Pan exits follow without discarding history",
                !graph.FollowLatest && graph.WindowStart == 0 &&
                    graph.Samples.First().Seconds == 0);

            using AlarmFaultInjectionHistoryStore restarted = new(historyRoot);
            // A new store on the same root rebuilds its run list from disk, and the long run must
            // be found with all 5_000 samples.
            var restored = restarted.Runs.Single(r => r.Metadata.SampleCount == 5_000);
            check("Application restart reconstructs complete history and index",
                restored.Metadata.SampleCount == 5_000 &&
                    restored.ReadWindow(314, 315, 1_200).Any(s => s.Effective == 9_999));
            // Rewrites run.json with a lower count and an empty end reason and appends a partial
            // line to simulate an interrupted write.
            var runJson = Path.Combine(long5k.Folder, "run.json");
            File.WriteAllText(runJson, JsonSerializer.Serialize(long5k.Metadata with
            {
                SampleCount = 4_900,
                Duration = 489.9,
                EndReason = string.Empty
            }));
            File.AppendAllText(Path.Combine(long5k.Folder, "samples.jsonl"), "{incomplete");
            using AlarmFaultInjectionHistoryStore recovered = new(historyRoot);
            // On reopening, the count comes from the 5_000 valid lines, and the run is marked
            // RecordingInterrupted with an error.
            var interrupted = recovered.Runs.Single(r => r.Metadata.SampleCount == 5_000);
            check("Interrupted trailing record is explicit and retains valid prior observations",
                interrupted.Metadata.SampleCount == 5_000 &&
                interrupted.Metadata.EndReason == "RecordingInterrupted" &&
                interrupted.RecordingError.Length > 0 &&
                interrupted.ReadWindow(499, 500, 1_200).Count > 0);

            // A regular file where the store expects a directory makes history creation fail;
            // StartNow must then return an error and take no lease.
            var badQuotaPath = Path.Combine(directory, "history-path-is-a-file");
            File.WriteAllText(badQuotaPath, "fixture");
            using AlarmFaultInjectionHistoryStore unavailableStore = new(badQuotaPath);
            using AlarmFaultInjectionRuntimeService unavailableHistory = new(
                license, () => context, _ => compressor, static action => action(),
                new AlarmFaultInjectionActivity(), () => clock, unavailableStore);
            check("History creation failure blocks acquisition without changing equipment",
                unavailableHistory.StartNow(draft).Length > 0 &&
                    !unavailableHistory.IsActive && !compressor.HasInjectionLease);

            using AlarmFaultInjectionHistoryStore writeStore = new(Path.Combine(
                directory, "history-write-failure"));
            using AlarmFaultInjectionRuntimeService writeRuntime = new(license,
                () => context, _ => compressor, static action => action(),
                new AlarmFaultInjectionActivity(), () => clock, writeStore);
            // A 30 s hold keeps this run active through the 10 s of polling below.
            clock = 30;
            writeRuntime.StartNow(draft with { HoldSeconds = 30 });
            var writeRun = writeStore.Current!;
            // While run.json.tmp is held open with FileShare.None, the store's metadata writes
            // fail; the error is recorded but the injection keeps running.
            using (new FileStream(Path.Combine(writeRun.Folder, "run.json.tmp"),
                       FileMode.Create, FileAccess.Write, FileShare.None))
            {
                for (var tick = 1; tick <= 100; tick++)
                {
                    clock = 30 + tick / 10.0;
                    writeRuntime.Poll();
                }
            }
            check("Storage failure is explicit while injection ownership continues",
                writeStore.Error.Length > 0 &&
                    writeRun.Metadata.EndReason == "RecordingInterrupted" &&
                    writeRuntime.IsActive && compressor.HasInjectionLease);
            // Disposing the runtime must release the lease even after the storage failure.
            writeRuntime.Dispose();
            check("Storage failure cannot prevent normal ownership cleanup",
                !compressor.HasInjectionLease && !writeRuntime.IsActive);
            // The runtime and compressor are disposed inside the try block, before the finally
            // disposes the HwndSource.
            runtime.Dispose();
            compressor.Dispose();
        }
        finally { source.Dispose(); }
    }
}
