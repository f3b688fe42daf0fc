/*
 * Drives one process-timeline view model and its WPF panels through a scripted sequence of plan,
 * run, layout and manual-injection states. Each expectation is reported through the check
 * callback, and rendered images are written into the given directory. The view model is reused
 * throughout, so every step inherits the license flag, view mode and selection left by the one
 * before it. The mutable license object and the captured opened path are shared state that the
 * view model reads and writes through its constructor delegates. Language and theme are reset to
 * English and the first-used theme around the localized pass.
 */
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views.Controls;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace TelteRex.Services;

internal static partial class AlarmFaultInjectionValidation
{
    /// <summary>
    /// check receives a description and whether that expectation held; directory receives every
    /// rendered image and doubles as the fixture run's evidence folder.
    /// </summary>
    private static void ValidateProcessLayout(Action<string, bool> check, string directory,
        LocalizationService localization)
    {
        // English is fixed first because several checks below match English text such as
        // "preflight", "listening" and "Not observed".
        localization.ApplyLanguage("EN");
        new ThemeService().ApplyTheme(true);
        // The view model reads Enabled through a delegate on each rebuild, so flipping this flag
        // later changes what Rebuild shows without constructing a new view model.
        var license = new FixtureLicense { Enabled = true };
        // Receives any path the view model asks to open, so evidence commands can be checked
        // without launching anything; it is reset to empty before each open that must prove
        // nothing happened.
        var opened = "";
        var process = new PlantTestProcessViewModel(() => license.Enabled,
            path => opened = path);
        // With 60, 120 and 60 second phases, the boundaries fall at 0, 60, 180 and 240 s, which
        // the 240-second run total and the countdown checks below depend on.
        var phases = new[]
        {
            new PlantTestProcessPhase("start", "Start and stabilize", 60, 20, 20),
            new PlantTestProcessPhase("load", "Design load", 120, 20, 100),
            new PlantTestProcessPhase("recover", "Recovery", 60, 100, 0)
        };
        // This draft names a discharge-pressure point; under a license it adds one injection row
        // to the three phase rows.
        var draft = new AlarmFaultInjectionDraft
        {
            TargetId = "compressor-1", TargetName = "Compressor 1",
            PointId = "compressor-1/points/DischargePressure", Unit = "PSIG",
            TargetValue = 200, StartSeconds = 80, TransitionInSeconds = 5,
            HoldSeconds = 15, ReturnSeconds = 5,
            ExpectedResponse = "Observe pressure protection",
            ResponseDeadlineSeconds = 10
        };

        // Draft phases and injection markers share one timeline only when licensed.
        process.Update(PlantTestRunnerSnapshot.Empty, phases, [draft]);
        // Four rows is the three phases plus one injection row, and with no run in progress every
        // row is still a draft.
        check("Process plan includes phases and licensed injection drafts",
            process.Rows.Count == 4 &&
            process.Rows.All(r => r.State == PlantTestProcessState.Draft));
        // The response deadline is shown as an expected time, not a verdict, and a pending
        // injection draft makes the notice mention preflight; the final check confirms that the
        // notice drops preflight when there are no drafts.
        check("Process draft deadline remains an expectation",
            process.Rows.Last().Deadline == 95 && process.Notice.Contains("preflight"));
        RenderElement(new PlantTestProcessPanel { DataContext = process, Width = 470,
            Height = 950 }, directory, "process-plan-injections-dark", 470, 950);

        // Injection details follow the current license edition.
        license.Enabled = false;
        // Rebuild re-reads the license delegate without a new snapshot, so only the injection row
        // disappears.
        process.Rebuild();
        check("Lower license conceals injection details while retaining preflight notice",
            process.Rows.Count == 3 && process.Notice.Contains("preflight"));
        // The license is restored because the run and manual steps below expect injection features
        // to be available.
        license.Enabled = true;

        // A frozen run timeline is authoritative in all run states.
        var sample = new PlantTestSample(DateTime.UtcNow, 90, "load", "Design load",
            30, 50, 1000, true, false, 100, 60, 50, 15, 7, 6.7, 100, 29, 35, 32,
            345.6, 2, 3, 0, 0, false, false, default, true, 40, 2, .3, false, 0, 0,
            double.NaN, double.NaN, double.NaN, null);
        // The snapshot carries its own phase list, which is the frozen timeline that later draft
        // edits must not replace; elapsed 90 of 240 s places the run inside the load phase.
        var snapshot = new PlantTestRunnerSnapshot(
            PlantTestRunState.Running, PlantTestOutcome.NotRun, "Running",
            "process-fixture-run", "Process layout fixture", 90, 240, sample,
            [sample], [], [], [], directory, "", phases, null, null);
        process.Update(snapshot, phases, [draft]);
        // The draft is passed again but must not appear, so the run view shows exactly the three
        // frozen phases.
        check("New run selects its frozen run timeline without injecting drafts",
            process.View == PlantTestProcessView.Run && process.Rows.Count == 3 &&
            !process.Rows.Any(r => r.IsInjection));
        // At 90 s, start (0–60) has elapsed, load (60–180) is active and recover is upcoming.
        check("Run distinguishes elapsed active and upcoming phases",
            process.Rows.Select(r => r.State).SequenceEqual([
                PlantTestProcessState.Elapsed, PlantTestProcessState.Active,
                PlantTestProcessState.Upcoming]));
        // Both countdowns equal 180 − 90 = 90 s, which is 00:01:30: the time left in load and the
        // time until recover begins.
        check("Run current and next countdowns use phase time boundaries",
            process.LiveSummary.Contains("00:01:30") &&
            process.NextSummary.Contains("00:01:30"));
        // These come from the sample's own fields (345.6 kW power and a quality count of 3), and
        // the observation is stamped with the sample's 90 s elapsed time.
        check("Electrical input and observations retain their actual sources",
            process.Power.Contains("345.6 kW") && process.ObservationSource.Contains("00:01:30") &&
            process.Quality.Contains("3"));
        check("Communication shows listening stopped and unknown request age without inferring power",
            process.IoCommunication.Contains("listening") && process.IoCommunication.Contains("40") &&
            process.CompressorCommunication.Contains("stopped") &&
            process.CompressorCommunication.Contains("Not observed") &&
            process.PowerSupply.Contains("No grid-supply observation"));
        check("Historical samples do not fabricate backup or restart observations",
            process.Backup.Contains("No backup-autonomy observation") &&
            process.Restart.Contains("Off") && process.Restart.Contains("No restart-permission observation"));
        // The snapshot's evidence directory is the fixture directory, so the captured path must
        // equal it.
        process.OpenEvidenceCommand.Execute(null);
        check("Evidence command opens the runner evidence directory", opened == directory);
        // A nonexistent evidence folder must disable the command, not just make it fail silently.
        process.Update(snapshot with { EvidenceDirectory = Path.Combine(directory,
            "does-not-exist") }, phases, []);
        opened = "";
        process.OpenEvidenceCommand.Execute(null);
        check("Missing evidence cannot launch a file or folder",
            !process.CanOpenEvidence && opened == "");
        // A paused snapshot arrives with a completely different 900-second draft phase; the frozen
        // snapshot phases must still win.
        process.Update(snapshot with { State = PlantTestRunState.Paused },
            [new PlantTestProcessPhase("edited", "Changed draft", 900, 0, 100)], []);
        // The summary is captured before Rebuild so that an advancing countdown while paused would
        // show up as a difference.
        var pausedSummary = process.LiveSummary;
        process.Rebuild();
        check("Paused countdown is stable and run phases ignore subsequent draft edits",
            process.LiveSummary == pausedSummary && process.Rows[1].State ==
            PlantTestProcessState.Paused && process.Rows[0].Name == phases[0].Name);
        // Aborting at 90 s turns the active load row into interrupted and recover into not
        // reached.
        process.Update(snapshot with { State = PlantTestRunState.Aborted }, phases, []);
        check("Aborted run marks current interrupted and later phases unreached",
            process.Rows[1].State == PlantTestProcessState.Interrupted &&
            process.Rows[2].State == PlantTestProcessState.NotReached);
        // At 240 s every phase boundary has passed; the detail must still avoid any pass wording.
        process.Update(snapshot with { State = PlantTestRunState.Completed,
            ElapsedSeconds = 240 }, phases, []);
        check("Finishing phases does not create pass verdicts",
            process.Rows.All(r => r.State == PlantTestProcessState.Elapsed) &&
            !process.SelectionDetail.Contains("Passed"));
        // Elapsed 0 with no current sample means nothing was observed, so no phase may count as
        // elapsed or active.
        process.Update(snapshot with { State = PlantTestRunState.Failed,
            ElapsedSeconds = 0, CurrentSample = null }, phases, []);
        check("Failure before the first observation cannot claim a phase was executed",
            process.Rows.All(r => r.State == PlantTestProcessState.NotReached));
        process.Update(snapshot, phases, [draft]);
        // The first row is selected and then rebuilt to mimic a periodic refresh replacing the row
        // objects.
        process.SelectedId = process.Rows[0].Id;
        process.Rebuild();
        check("Periodic refresh retains selected event", process.SelectedId == process.Rows[0].Id);

        // The clock is cumulative instead of an HH:mm wall-time overload.
        check("Timeline clock does not wrap at 24 hours",
            PlantTestProcessViewModel.Clock(90000) == "25:00:00");
        // 900000 s is 250 hours, well beyond the 168 hours in a week.
        check("Long valid plans do not silently truncate at one week",
            PlantTestProcessViewModel.Clock(900000) == "250:00:00");

        // Plan view is selected first so the empty snapshot shows the draft phases; a NaN duration
        // must empty the rows rather than produce bogus boundaries.
        process.ShowPlanCommand.Execute(null);
        process.Update(PlantTestRunnerSnapshot.Empty,
            [new PlantTestProcessPhase("bad", "Invalid", double.NaN, 0, 0)], []);
        check("Invalid draft timing clears the timeline with an explanation",
            process.Rows.Count == 0 && process.Notice.Contains("invalid timing"));
        process.Update(snapshot, phases, [draft]);
        process.ShowRunCommand.Execute(null);
        var panel = new PlantTestProcessPanel { DataContext = process, Width = 470,
            Height = 950 };
        // The panel gets a real presentation source so hit testing and keyboard routed events have
        // a live source to work with; the using disposes it when the method ends.
        using var host = new HwndSource(new HwndSourceParameters(
            "Offline process layout") { Width = 470, Height = 950,
            WindowStyle = unchecked((int)0x80000000) });
        host.RootVisual = panel;
        RenderElement(panel, directory, "process-detail-en-dark", 470, 950);
        // Single also asserts that the panel contains exactly one timeline control.
        var timeline = Descendants<PlantTestProcessTimeline>(panel).Single();
        // Index 1 is the load row, so hit testing and selection target a row that is not first.
        var row = timeline.RowPosition(1);
        check("WPF process rows expose a real hit-test surface",
            VisualTreeHelper.HitTest(timeline, row)?.VisualHit == timeline);
        timeline.SelectAt(row);
        check("Process pointer selection exposes that row detail",
            process.SelectedId == process.Rows[1].Id &&
            process.SelectionDetail.Contains("Design load"));
        // The End key goes through the routed KeyDown event, as real keyboard input would, and
        // must select the last row.
        timeline.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, host,
            Environment.TickCount, Key.End) { RoutedEvent = Keyboard.KeyDownEvent });
        check("Routed keyboard selects and reveals the final process row",
            process.SelectedId == process.Rows.Last().Id);

        // Plan mode is entered before a separate injection view model with an empty context is
        // rendered, then the run view is restored for the layout checks.
        process.Update(PlantTestRunnerSnapshot.Empty, phases, [draft]);
        process.ShowPlanCommand.Execute(null);
        Render(new AlarmFaultInjectionViewModel(license, () => new(
            "", "", false, []), () => [], _ => "", _ => false, () => true, () => { },
            null), directory,
            "process-compat-injection-panel", 1120, 730);
        process.Update(snapshot, phases, [draft]);
        process.ShowRunCommand.Execute(null);

        // Run places the existing timeline beside real trends.
        var shell = new ProcessWorkspaceFixture(process, sample);
        var wide = new PlantTestWorkspace { DataContext = shell, Width = 1440, Height = 960 };
        // The fallback colour keeps the render opaque if the application brush resource cannot be
        // found.
        var wideHost = new Border
        {
            Background = Application.Current.TryFindResource(
                "ApplicationBackgroundBrush") as Brush ?? new SolidColorBrush(
                Color.FromRgb(32, 37, 47)), Child = wide
        };
        ((PresentationSource)host).RootVisual = wideHost;
        RenderElement(wideHost, directory, "process-run-wide-dark", 1440, 960);
        var trendTabs = (TabControl)wide.FindName("RunProcessHost");
        var trends = (ScrollViewer)wide.FindName("RunTrendsHost");
        // At 1440 wide, both panes are visible and the process tabs sit in column 2 with at least
        // 340 px.
        check("Wide Run layout shows trends and Test Process together",
            trendTabs.IsVisible && trends.IsVisible &&
            Grid.GetColumn(trendTabs) == 2 && trendTabs.ActualWidth >= 340);

        // Tab index 1 switches the process pane to its evidence table for the following checks.
        trendTabs.SelectedIndex = 1;
        wide.UpdateLayout();
        RenderElement(wideHost, directory, "process-evidence-wide-dark", 1440, 960);
        var samples = (DataGrid)wide.FindName("EvidenceSamplesGrid");
        var horizontal = (ScrollBar)wide.FindName("EvidenceSamplesScrollBar");
        // One item corresponds to the single sample in the snapshot history.
        check("Latest Samples remains selectable with its original evidence columns",
            samples.IsVisible && samples.Columns.Count == 9 &&
            samples.Items.Count == 1);
        check("Evidence table retains independent horizontal navigation",
            horizontal.Maximum > 0 && horizontal.IsVisible);
        // Math.Min keeps the value within the scroll bar's range when the maximum is below 80.
        horizontal.Value = Math.Min(80, horizontal.Maximum);
        wide.UpdateLayout();
        // The named DataGrid scroll viewer is preferred, and the first viewer found is the
        // fallback.
        var scroll = Descendants<ScrollViewer>(samples)
            .FirstOrDefault(v => v.Name == "DG_ScrollViewer") ??
            Descendants<ScrollViewer>(samples).First();
        check("Evidence scrollbar moves the retained WPF table content",
            horizontal.Value > 0 && Math.Abs(scroll.HorizontalOffset - horizontal.Value) < 1);
        // Selection is recorded before the compact toggles so it can be compared after the panes
        // swap twice.
        var selectedBeforeCompact = process.SelectedId;
        trendTabs.SelectedIndex = 0;

        // Compact remains authoritative at its existing boundary.
        wide.Width = 900;
        wide.Height = 820;
        RenderElement(wideHost, directory, "process-run-compact-dark", 900, 820);
        var toggle = (Button)wide.FindName("CompactPaneButton");
        check("Compact Run layout gives process the available width",
            toggle.IsVisible && trendTabs.IsVisible && !trends.IsVisible &&
            Grid.GetColumn(trendTabs) == 0 &&
            trendTabs.ActualWidth <= wide.ActualWidth);
        // The first click swaps to trends; the second click below swaps back to the process pane.
        toggle.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives
            .ButtonBase.ClickEvent));
        wide.UpdateLayout();
        check("Compact switch reveals existing trends without a duplicate process",
            trends.IsVisible && !trendTabs.IsVisible);
        toggle.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives
            .ButtonBase.ClickEvent));
        wide.UpdateLayout();
        check("Compact return retains the selected process event",
            trendTabs.IsVisible && process.SelectedId == selectedBeforeCompact);

        // Each language is rendered in the other theme, and its title resource must be non-empty
        // and differ from the English "Test Process".
        foreach (var language in new[] { "FR", "DE", "ES", "ZH" })
        {
            localization.ApplyLanguage(language);
            new ThemeService().ApplyTheme(false);
            process.Rebuild();
            RenderElement(new PlantTestProcessPanel { DataContext = process, Width = 470,
                Height = 950 }, directory, "process-detail-" + language.ToLowerInvariant() +
                "-light", 470, 950);
            check(language + " compiled process labels are localized",
                Application.Current.TryFindResource("Process_Title") is string title &&
                title.Length > 0 && title != "Test Process");
        }
        // English and the first-used theme are restored because the manual checks match English
        // strings again.
        localization.ApplyLanguage("EN");
        new ThemeService().ApplyTheme(true);

        // Manual view consumes exact runtime phases and evidence-backed target observations.
        var engine = new EquationEngine();
        using var compressor = new CompressorInstanceViewModel(1, engine,
            new SimulationEngine(engine), new SimulationSettingsLoader(),
            new TableDrivenSimulationEngine(new SystemDataLoader()), false)
        {
            IsTtMode = true, IsRunning = true
        };
        // Discharge pressure and its remembered automatic value are both seeded at 100 before the
        // injection points are collected.
        compressor.DischargePressure = 100;
        Invoke(compressor, "RememberAutoPointValue", nameof(CompressorInstanceViewModel.DischargePressure), 100d);
        var context = new AlarmFaultInjectionContext("process-fixture", "active", true,
            [new AlarmFaultInjectionTarget("compressor-1", "Compressor 1",
                AlarmFaultTargetKind.Compressor, compressor.GetInjectionPoints())]);
        // Single asserts that exactly one point ends with the discharge-pressure suffix.
        var manualPoint = context.Targets.Single().Points.Single(p => p.Id.EndsWith("/DischargePressure"));
        // Manual timings start at 0 and end at 0 + 2 + 4 + 2 = 8 s, which is the End value checked
        // after release.
        var manualDraft = draft with { ProjectId = context.ProjectId,
            PlanSignature = context.PlanSignature, PointId = manualPoint.Id,
            Unit = manualPoint.Unit, StartSeconds = 0, TransitionInSeconds = 2,
            HoldSeconds = 4, ReturnSeconds = 2 };
        // The runtime reads this variable as its clock, so assigning it and calling Poll advances
        // time deterministically.
        var clock = 0d;
        using var history = new AlarmFaultInjectionHistoryStore(Path.Combine(directory,
            "process-manual-history"));
        // The dispatch delegate runs actions inline, so polling updates state synchronously within
        // this method.
        using var runtime = new AlarmFaultInjectionRuntimeService(license, () => context,
            _ => compressor, action => action(), new AlarmFaultInjectionActivity(),
            () => clock, history);
        var injection = new AlarmFaultInjectionViewModel(license, () => context, () => [],
            _ => "", _ => false, () => true, () => { }, null);
        injection.AttachRuntime(runtime);
        // The process view model is attached after the runtime is attached to the injection view
        // model, so both observe the same runtime.
        process.Attach(injection, runtime);
        runtime.StartNow(manualDraft);
        // At 1 s the injection is still inside its 2-second transition in, so the single row is
        // entering.
        clock = 1;
        runtime.Poll();
        check("Manual start switches process to its own clock and target",
            process.IsManual && process.Elapsed == 1 && process.Rows.Single().Name == "Compressor 1" &&
            process.Rows.Single().State == PlantTestProcessState.Entering);
        check("Manual context cannot reuse last run power or transport observations",
            process.Power == "Not observed" && process.IoCommunication == "Not observed" &&
            process.CompressorCommunication == "Not observed");
        check("Live process shows the same runtime countdown as the injection panel",
            process.LiveSummary == injection.ManualStatus && process.LiveSummary.Contains("1.0 s"));
        // The graph command must open the injection wizard on the actual recorded run, not a
        // planned preview.
        process.OpenGraphCommand.Execute(null);
        check("Detailed graph command opens the retained injection wizard and actual history",
            injection.IsOpen && injection.Graph.IsActual && injection.Graph.SelectedRun == history.Current);
        opened = "";
        process.OpenEvidenceCommand.Execute(null);
        check("Manual evidence command uses injection history rather than last Plant Test evidence",
            opened == history.Current.Folder && opened != snapshot.EvidenceDirectory);
        // A recording error is set only for this check and cleared before rendering, so the image
        // shows a normal active state.
        history.Current.RecordingError = "Fixture storage failure";
        process.Rebuild();
        check("Process flags incomplete recording while live ownership continues",
            process.EvidenceWarning.Contains("incomplete") && runtime.IsActive);
        history.Current.RecordingError = "";
        RenderElement(new PlantTestProcessPanel { DataContext = process, Width = 470,
            Height = 950 }, directory, "process-manual-active-dark", 470, 950);
        // Release at 3 s falls in the 2–6 s hold, so the row ends as released without a verdict
        // while its planned end stays at 8.
        runtime.Release();
        clock = 3;
        runtime.Poll();
        check("Early manual release is ended without a test verdict",
            process.Rows.Single().State == PlantTestProcessState.Released &&
            process.Elapsed == 3 && process.Rows.Single().End == 8);
        license.Enabled = false;
        process.Rebuild();
        opened = "";
        // The wizard is closed first so that a graph command ignored under the lower license
        // leaves it closed.
        injection.CloseCommand.Execute(null);
        process.OpenGraphCommand.Execute(null);
        check("License revocation removes manual view and blocks its graph command",
            !process.HasManual && !process.IsManual && !injection.IsOpen);
        process.ShowPlanCommand.Execute(null);
        // With no injection drafts, the plan notice must not mention preflight.
        process.Update(PlantTestRunnerSnapshot.Empty, phases, []);
        check("Clean load-only plan does not claim injection preflight blocking",
            !process.Notice.Contains("preflight"));
    }
}
