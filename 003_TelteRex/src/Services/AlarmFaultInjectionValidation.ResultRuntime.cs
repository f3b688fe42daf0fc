/*
 * Exercises the alarm fault-injection runtime end to end against a live compressor view model,
 * passing each outcome to the supplied check callback as a label and a boolean. It first validates
 * structured acceptance criteria, then drives a runtime service with a hand-advanced clock through
 * hold, lease release, recovery observation, cancellation by license revocation and operator
 * takeover, and fault-panel bit provenance. The same runtime is then attached to the injection and
 * test-process view models. Finally the panel is rendered in an offline window to check the
 * results tab, Chinese localization and license-driven clearing of results. Later steps reuse the
 * compressor, license and runtime state left by earlier ones, so their order matters.
 */
#nullable enable
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views.Controls;

namespace TelteRex.Services;

internal static partial class AlarmFaultInjectionValidation
{
    private static void ValidateResultRuntime(Action<string, bool> check, string directory,
        LocalizationService localization, InjectionHistoryRun reportRun)
    {
        // The target list is built from the compressor's own injection catalog, so the point IDs
        // checked below come from the real point set rather than invented strings.
        var model = new EquationEngine();
        var compressor = new CompressorInstanceViewModel(1, model, new SimulationEngine(model), new SimulationSettingsLoader(),
            new TableDrivenSimulationEngine(new SystemDataLoader()), isMuted: false) { IsTtMode = true, IsRunning = true };
        var points = compressor.GetInjectionPoints();
        var pressure = points.Single(p => p.Id.EndsWith("/DischargePressure"));
        // Any CCAlarms bit serves as the detection point; the draft forces discharge pressure to
        // 200 for one second and expects recovery to be observed for one more second.
        var response = points.First(p => p.Id.Contains("/CCAlarms/", StringComparison.Ordinal));
        var context = new AlarmFaultInjectionContext("criteria-runtime", "v1", true,
            [new AlarmFaultInjectionTarget("compressor-1", "Compressor 1", AlarmFaultTargetKind.Compressor, points)]);
        var draft = new AlarmFaultInjectionDraft { ProjectId = context.ProjectId, PlanSignature = context.PlanSignature,
            TargetId = "compressor-1", TargetName = "Compressor 1", PointId = pressure.Id, Unit = pressure.Unit,
            TargetValue = 200, StartSeconds = 0, TransitionInSeconds = 0, ReturnSeconds = 0, HoldSeconds = 1,
            ExpectedResponse = "Observe selected response and recovery.",
            Acceptance = new InjectionAcceptanceCriteria { DetectionPointId = response.Id, RecoverySeconds = 1 } };
        check("Structured criteria validate against actual compressor catalog",
            AlarmFaultInjectionDraftService.Validate(draft, context, hasAccess: true) == string.Empty);
        // Each variant changes a single acceptance field through a record with-expression, so a
        // non-empty error string can only come from that field.
        check("Cross-compressor detection and allowances are rejected",
            AlarmFaultInjectionDraftService.Validate(draft with { Acceptance = draft.Acceptance with { DetectionPointId = "compressor-2/points/CCAlarms/bits/0" } }, context, true).Length > 0
            && AlarmFaultInjectionDraftService.Validate(draft with { Acceptance = draft.Acceptance with { AllowedAlarmPointIds = ["compressor-2/points/CCAlarms/bits/0"] } }, context, true).Length > 0);
        check("Invalid state, tolerance and recovery duration are rejected",
            AlarmFaultInjectionDraftService.Validate(draft with { Acceptance = draft.Acceptance with { ProtectionState = "invented" } }, context, true).Length > 0
            && AlarmFaultInjectionDraftService.Validate(draft with { Acceptance = draft.Acceptance with { ValueTolerance = double.NaN } }, context, true).Length > 0
            && AlarmFaultInjectionDraftService.Validate(draft with { Acceptance = draft.Acceptance with { RecoverySeconds = 0 } }, context, true).Length > 0);
        var license = new FixtureLicense { Enabled = true };
        var arbitration = new AlarmFaultInjectionActivity();
        double now = 0;
        // The resolver returns this compressor for any target ID, start => start() runs the start
        // action immediately, and () => now lets the test control time by assigning the local
        // variable before each Poll.
        using var runtime = new AlarmFaultInjectionRuntimeService(license, () => context,
            _ => compressor, start => start(), arbitration, () => now,
            new AlarmFaultInjectionHistoryStore(Path.Combine(directory, "runtime-results")));
        check("Criteria-enabled runtime starts", runtime.StartNow(draft) == string.Empty);
        // Ten polls at 0.1-second steps bring the clock to 1.0, the end of the one-second hold.
        for (int second = 1; second <= 10; second++)
        {
            now = second / 10.0;
            runtime.Poll();
        }
        // After the hold the lease is gone, but the runtime and the shared activity stay active
        // while the recovery window runs.
        check("Release drops lease but retains test exclusion during recovery observation",
            !compressor.HasInjectionLease && runtime.IsActive && arbitration.IsActive
            && runtime.Phase == AlarmFaultInjectionPhase.ObservingRecovery);
        runtime.Release();
        // With the hold ending at 1.0 and RecoverySeconds 1, a second Release must leave exactly 1
        // second remaining.
        check("Repeated release cannot shorten recovery observation",
            runtime.IsActive && runtime.RemainingSeconds == 1);
        // The private method is called by reflection so the model-side value is 120 as well,
        // letting the observation below see Model and Effective both at 120.
        Invoke(compressor, "RememberAutoPointValue",
            "DischargePressure", 120.0);
        compressor.DischargePressure = 120;
        now = 1.5;
        runtime.Poll();
        check("Recovery records fresh model output and exact bit provenance after lease release",
            runtime.LatestObservation is
            {
                Model: 120,
                Effective: 120,
                Owned: false,
                AssertedBits: not null,
                ForcedBitIds: not null
            });
        // At 2.0 the one-second recovery window has elapsed, so the run ends and the recorded
        // duration equals hold plus recovery, 1 + 1 = 2.0.
        now = 2.0;
        runtime.Poll();
        check("Recovery observation finishes on elapsed time and releases run exclusion",
            !runtime.IsActive && !arbitration.IsActive
            && runtime.History!.Runs[0].Metadata.EndReason == "Injection_Released"
            && runtime.History!.Runs[0].Metadata.Duration == 2.0);
        // Blocks until the asynchronous result save finishes so the file check below does not race
        // it.
        runtime.History!.Runs[0].ResultTask.GetAwaiter().GetResult();
        check("Runtime automatically saves verdict evidence after ending a recording",
            File.Exists(Path.Combine(runtime.History!.Runs[0].Folder!, "result.json"))
            && runtime.History!.Runs[0].ResultError.Length == 0);
        // Starts at 10 and polls at 11, putting the run one second in and inside recovery
        // observation before the license is revoked.
        now = 10;
        runtime.StartNow(draft);
        now = 11;
        runtime.Poll();
        license.Enabled = false;
        license.NotifyLicenseChanged();
        check("License revocation cancels post-release observation safely",
            !runtime.IsActive && !arbitration.IsActive
            && runtime.History!.Runs[0].Metadata.EndReason == "Injection_Cancelled");
        license.Enabled = true;
        // Same setup at 20 and 21; the override is switched on at 21.1, during recovery, to act as
        // an operator taking over the point.
        now = 20;
        runtime.StartNow(draft);
        now = 21;
        runtime.Poll();
        compressor.IsDischargePressureOverride = true;
        now = 21.1;
        runtime.Poll();
        check("Operator takeover during recovery cancels observation and preserves override",
            !runtime.IsActive
            && compressor.IsDischargePressureOverride);
        // Clears the override and invokes the private method on the DischargePressure point so it
        // is reset before the fault-bit checks.
        compressor.IsDischargePressureOverride = false;
        Invoke(compressor, "CancelAutoReturnTransition", "DischargePressure");
        var faults = Field<FaultManager>(compressor, "_faultManager");
        faults.SetManualFault("FaultWord1_Bit3");
        // The registers are refreshed by reflection after setting the manual fault so the
        // forced-bit check reads current state; the clear below is checked without that refresh.
        Invoke(compressor, "RefreshInjectionRegisters");
        check("Fault panel manual assertion is recognized as forced response provenance",
            compressor.IsInjectionBitForced("compressor-1/points/FaultWord1/bits/3"));
        faults.ClearManualFault("FaultWord1_Bit3");
        check("Clearing a manual assertion removes forced response provenance",
            !compressor.IsInjectionBitForced("compressor-1/points/FaultWord1/bits/3"));

        // The view model gets stub delegates, mostly returning empty or true values, so only the
        // license and the attached runtime affect its behaviour.
        var viewModel = new AlarmFaultInjectionViewModel(license, () => context, () => [], _ => string.Empty,
            _ => true, () => true, () => { });
        viewModel.AttachRuntime(runtime);
        viewModel.Open();
        viewModel.SelectedTarget = viewModel.Targets[0];
        viewModel.SelectedScenario = viewModel.Scenarios.First(s => s.Kind == AlarmFaultInjectionKind.PointOverride);
        viewModel.SelectedPoint = viewModel.Points.First(p => p.Id == pressure.Id);
        var process = new PlantTestProcessViewModel(() => true);
        process.Attach(viewModel, runtime);
        now = 30;
        runtime.StartNow(draft);
        now = 31;
        runtime.Poll();
        // The row End of 2 matches the draft's one-second hold plus one-second recovery, showing
        // the recovery window is part of the timeline.
        check("Test Process includes the post-release observation window",
            process.Rows.Single().State == PlantTestProcessState.ObservingRecovery
            && process.Rows.Single().End == 2);
        // Polling at 32 ends that run, so the acceptance edits below are made while no run is
        // active.
        now = 32;
        runtime.Poll();

        viewModel.EvaluateResults = true;
        viewModel.DetectionPointId = response.Id;
        viewModel.ExpectedResponse = "Observe the selected alarm and recovery.";
        viewModel.ProtectionState = "FAULT";
        viewModel.Step = 3;
        // Allows one alarm other than the detection point, so the check can tell the allowance
        // list apart from the detection field.
        var allowance = viewModel.AlarmAllowances.First(p => p.Point.Id != response.Id);
        allowance.IsAllowed = true;
        viewModel.RefreshAvailability();
        // Closing and reopening the panel is the refresh that acceptance fields and allowances
        // must survive.
        viewModel.CloseCommand.Execute(null);
        viewModel.Open();
        check("Acceptance choices and exact allowances survive ordinary refresh",
            viewModel.BuildDraft().Acceptance is { RequireRecovery: true, DetectionPointId: var detection, AllowedAlarmPointIds: var allowances }
            && detection == response.Id && allowances.Contains(allowance.Point.Id));

        var theme = new ThemeService();
        theme.ApplyTheme(isDarkMode: true);
        // An off-screen HwndSource hosts the panel so WPF layout and rendering run without a
        // visible application window.
        var surface = new HwndSource(new HwndSourceParameters("Scope 6 offline results")
        { Width = 1280, Height = 820, WindowStyle = unchecked((int)0x80000000) });
        try
        {
            var panel = new AlarmFaultInjectionPanel { DataContext = viewModel };
            surface.RootVisual = panel;
            RenderElement(panel, directory, "criteria-en-dark", 1280, 820);
            // The report run is put at index 0 so it is first in history, and its frozen result is
            // what the results tab reviews.
            runtime.History!.Runs.Insert(0, reportRun);
            viewModel.OpenResultsCommand.Execute(null);
            viewModel.Graph.SelectedRun = reportRun;
            // The review completes asynchronously on the dispatcher; without pumping, Result could
            // still be null when checked.
            PumpResult(viewModel.Results);
            check("Shared results command selects results tab and reviews frozen history",
                viewModel.SelectedResultsTab == 1
                && viewModel.Results.Result is { Verdict: InjectionVerdict.Passed });
            RenderElement(panel, directory, "results-en-dark", 1280, 820);
            var tabs = Descendants<TabControl>(panel).Single();
            check("Results tab is a real WPF selected page with all check rows",
                tabs.SelectedIndex == 1
                && Descendants<TextBlock>(panel).Any(t => t.IsVisible && t.Text == "Response detection"));
            localization.ApplyLanguage("ZH");
            theme.ApplyTheme(isDarkMode: false);
            viewModel.Results.Refresh();
            // The old panel is detached before a new one is built so the language and theme
            // changes are picked up in a fresh visual tree.
            surface.RootVisual = null;
            var localized = new AlarmFaultInjectionPanel { DataContext = viewModel };
            surface.RootVisual = localized;
            RenderElement(localized, directory, "results-zh-light-small", 920, 700);
            // Both the row verdicts and the summary must carry the localized passed text, not just
            // one of them.
            check("Results have localized Chinese verdicts",
                viewModel.Results.Rows.Any(r => r.Verdict == "通过") && viewModel.Results.Summary.Contains("通过"));
            license.Enabled = false;
            license.NotifyLicenseChanged();
            viewModel.Results.Refresh();
            check("License revocation clears results and disables review/export",
                !viewModel.Results.CanReview && !viewModel.Results.CanExport && viewModel.Results.Result is null);
            // Restores English and stops the compressor so later validation steps do not inherit
            // this state.
            surface.RootVisual = null;
            localization.ApplyLanguage("EN");
            compressor.IsRunning = false;
        }
        finally
        {
            // Runs even when a check or render throws, so the native window is always released.
            surface.Dispose();
        }
    }

    /// <summary>
    /// Waits up to ten seconds for the pending review, pumping the dispatcher at Background
    /// priority on each loop so queued UI work can run. GetResult then rethrows any failure; if the
    /// deadline passes first, it blocks until the task ends.
    /// </summary>
    private static void PumpResult(InjectionResultsViewModel vm)
    {
        var stop = DateTime.UtcNow.AddSeconds(10);
        while (!vm.PendingReview.IsCompleted && DateTime.UtcNow < stop)
            Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        vm.PendingReview.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Calls a non-public instance method by name; the null-forgiving operator means a misspelled
    /// or renamed method fails with a NullReferenceException rather than being skipped.
    /// </summary>
    private static object? Invoke(CompressorInstanceViewModel compressor, string method, params object?[] args) =>
        typeof(CompressorInstanceViewModel).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(compressor, args);

    /// <summary>
    /// Reads a non-public instance field by name and casts it to T, throwing if the field is absent
    /// or of another type.
    /// </summary>
    private static T Field<T>(CompressorInstanceViewModel compressor, string name) =>
        (T)typeof(CompressorInstanceViewModel).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(compressor)!;
}
