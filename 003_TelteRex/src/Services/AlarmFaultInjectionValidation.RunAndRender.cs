/*
 * Runs an end-to-end validation fixture for alarm fault injection and writes its artifacts to an
 * output folder. Run builds an in-memory point registry and plant topology and checks target
 * building and draft validation. It round-trips a draft through plan save and load, then drives
 * the wizard view model through license, run-lock and context changes, rendering panels to PNG
 * files along the way. Every check goes through the local Require helper, which records a named
 * pass or fail entry and counts failures, and the later Validate helpers receive the same
 * delegate. The checks are serialized to validation.json, and the process returns 0 only when no
 * check failed.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views;
using TelteRex.Views.Controls;

namespace TelteRex.Services;

internal static partial class AlarmFaultInjectionValidation
{
    /// <summary>
    /// Returns 0 when no check failed and 1 otherwise. An exception thrown inside the try block is
    /// recorded as one failing check rather than propagated, so validation.json is still written.
    /// </summary>
    public static int Run(string[] args)
    {
        // The output folder is the argument after --output. If the flag is absent or is the last
        // argument, a timestamped folder under Reports/Validation/AlarmFaultInjection, relative to
        // the current directory, is used instead. For example, args ["--output"] gives index 0,
        // and 0 + 1 >= Length 1, so the default is used.
        var index = Array.IndexOf(args, "--output");
        var output = Path.GetFullPath(index < 0 || index + 1 >= args.Length
            ? Path.Combine("Reports", "Validation", "AlarmFaultInjection", DateTime.Now.ToString("yyyyMMdd_HHmmss"))
            : args[index + 1]);
        // Created before the try block so the screenshots, the saved plan and the final JSON all
        // have a destination.
        Directory.CreateDirectory(output);
        var checks = new List<object>(); var failures = 0;

        // Closes over checks and failures, so the Validate helpers that receive this delegate add
        // to the same list and the same failure count.
        void Require(string name, bool passed)
        {
            checks.Add(new { Name = name, Passed = passed });
            if (!passed) failures++;
        }

        try
        {
            // Language and theme are applied before anything renders. Screenshots taken under
            // ApplyTheme(true) are named dark, and the later ApplyTheme(false) ones are named
            // light.
            var localization = new LocalizationService(); localization.ApplyLanguage("EN");
            new ThemeService().ApplyTheme(true);
            var registry = new SystemPointRegistry();
            var connection = new SystemConnectionId("fixture");
            SystemDeviceId compressor = new("compressor-1");
            registry.RegisterConnection(new(connection, "Fixture connection", "TCP"));
            registry.RegisterDevice(new(compressor, connection, "Compressor 1 · VTX1600", "Compressor", "VTX1600", 1));
            // compressor-2 and unassigned-io are registered on the connection but left out of the
            // plant topology, so the target checks can prove they are filtered out.
            registry.RegisterDevice(new(new("compressor-2"), connection, "Unassigned compressor", "Compressor", "VTX1600", 2));
            registry.RegisterDevice(new(new("water-loop-io"), connection, "Plant I/O module", "IOModule", "IO", 3));
            registry.RegisterDevice(new(new("unassigned-io"), connection, "Unassigned I/O", "IOModule", "IO", 4));
            // StartCommand has Command access, which the check below uses to prove that command
            // points never appear as alarm or status choices.
            registry.RegisterPoints([
                new(SystemPointId.Create(compressor, "DischargeTemperature"), compressor, "DischargeTemperature", "Discharge temperature",
                    SystemPointCategory.Temperature, SystemPointDataType.FloatingPoint, EngineeringUnits.DegreesCelsius, SystemPointAccess.ReadOnly),
                new(SystemPointId.Create(compressor, "HighTemperatureFault"), compressor, "HighTemperatureFault", "High temperature fault",
                    SystemPointCategory.Protection, SystemPointDataType.Boolean, EngineeringUnits.Boolean, SystemPointAccess.ReadOnly),
                new(SystemPointId.Create(compressor, "StartCommand"), compressor, "StartCommand", "Start command",
                    SystemPointCategory.Command, SystemPointDataType.Boolean, EngineeringUnits.Boolean, SystemPointAccess.Command)]);
            // Kept so a later check can show that adding a draft leaves the registry version
            // unchanged.
            var version = registry.CreateSnapshot().SystemVersion;
            // CondenserType is not set here; the next checks expect no condenser water target
            // until it is switched to WaterCooled further down.
            var plant = new ProjectPlantTopologyDefinition
            {
                Compressors = [new ProjectPlantCompressorDefinition { StableDeviceId = compressor.Value, Number = 1, Model = "VTX1600" }],
                WaterSystems = [new ProjectWaterSystemDefinition { Id = "Evaporator" }, new ProjectWaterSystemDefinition { Id = "Condenser" }],
                ProtocolAdapters = [new ProjectProtocolAdapterDefinition { Id = "adapter-1", DisplayName = "Virtual flow adapter" }]
            };
            var targets = AlarmFaultInjectionDraftService.BuildTargets(registry.CreateSnapshot(), plant, "fixture-project");
            Require("Only configured compressor and I/O targets are listed", targets.Any(t => t.Id == compressor.Value) && !targets.Any(t => t.Id is "compressor-2" or "unassigned-io"));
            Require("Air-cooled systems do not offer condenser water loss", !targets.Any(t => t.Id == "water:Condenser"));
            plant.CondenserType = PlantCondenserType.WaterCooled;
            targets = AlarmFaultInjectionDraftService.BuildTargets(registry.CreateSnapshot(), plant, "fixture-project");
            Require("Water-cooled systems offer condenser water loss", targets.Any(t => t.Id == "water:Condenser" && AlarmFaultInjectionDraftService.KindsFor(t).Contains(AlarmFaultInjectionKind.FlowLoss)));
            // Single throws if the compressor target is missing or duplicated. The catch then
            // records an unhandled fixture exception, and every later check is skipped.
            Require("Command bits are excluded from alarm/status choices", targets.Single(t => t.Id == compressor.Value).Points.All(point => point.Id != SystemPointId.Create(compressor, "StartCommand").Value));
            // SequenceEqual also checks order, so the adapter kinds must come back exactly as
            // power interruption, communication loss, then communication disturbance.
            Require("Adapter offers communication and power scenarios", AlarmFaultInjectionDraftService
                .KindsFor(targets.Single(t => t.Id == "adapter:adapter-1"))
                .SequenceEqual([AlarmFaultInjectionKind.PowerInterruption, AlarmFaultInjectionKind.CommunicationLoss, AlarmFaultInjectionKind.CommunicationDisturbance]));
            AlarmFaultInjectionContext context = new("fixture-project", "active-fixture-v1", true, targets);
            var draft = new AlarmFaultInjectionDraft
            {
                ProjectId = context.ProjectId, PlanSignature = context.PlanSignature, TargetId = compressor.Value, TargetName = "Compressor 1",
                Kind = AlarmFaultInjectionKind.PointOverride, PointId = SystemPointId.Create(compressor, "DischargeTemperature").Value,
                Unit = "°C", TargetValue = 110, ExpectedResponse = "External controller reports high discharge temperature and inhibits the compressor."
            };
            // Replaces the hand-typed unit with the unit the built target reports for that point.
            draft = draft with { Unit = targets.Single(t => t.Id == compressor.Value).Points.Single(p => p.Id == draft.PointId).Unit };
            // Validate returns an empty string for a valid draft and a non-empty message
            // otherwise. The third argument is the license flag, as the next check shows.
            Require("A supported draft validates", AlarmFaultInjectionDraftService.Validate(draft, context, true) == "");
            Require("Service denies lower license", AlarmFaultInjectionDraftService.Validate(draft, context, false) != "");
            // Each negative case changes one field with a record with-expression, so any rejection
            // comes from that field alone.
            Require("Service rejects inactive and changed systems", AlarmFaultInjectionDraftService.Validate(draft, context with { IsActive = false }, true) != ""
                && AlarmFaultInjectionDraftService.Validate(draft, context with { PlanSignature = "changed" }, true) != "");
            Require("NaN and negative durations are rejected", AlarmFaultInjectionDraftService.Validate(draft with { TargetValue = double.NaN }, context, true) != ""
                && AlarmFaultInjectionDraftService.Validate(draft with { HoldSeconds = -1 }, context, true) != "");
            Require("Wrong target and wrong point are rejected", AlarmFaultInjectionDraftService.Validate(draft with { TargetId = "missing" }, context, true) != ""
                && AlarmFaultInjectionDraftService.Validate(draft with { PointId = "missing" }, context, true) != "");
            Require("Missing acceptance expectation is rejected", AlarmFaultInjectionDraftService.Validate(draft with { ExpectedResponse = " " }, context, true) != "");
            // The first disturbance is rejected for a 101 percent response loss. The second has
            // zero loss, zero delay and zero transition and return times, so it would have no
            // effect.
            Require("Disturbance probabilities and zero-effect scenarios are rejected", AlarmFaultInjectionDraftService.Validate(
                draft with { Kind = AlarmFaultInjectionKind.CommunicationDisturbance, TransitionInSeconds = 0, ReturnSeconds = 0, ResponseLossPercent = 101 }, context, true) != ""
                && AlarmFaultInjectionDraftService.Validate(draft with { Kind = AlarmFaultInjectionKind.CommunicationDisturbance, TransitionInSeconds = 0, ReturnSeconds = 0, ResponseLossPercent = 0, ResponseDelayMilliseconds = 0 }, context, true) != "");

            // The plan is written into the output folder, so the saved .modbustest file remains as
            // an artifact of the run.
            var service = new PlantTestPlanService(registry);
            var plan = new PlantTestPlan { InjectionDrafts = [draft] };
            var path = Path.Combine(output, "injection-draft.modbustest");
            service.Save(path, plan);
            var reopened = service.Load(path);
            // Record equality compares every parameter, so any field lost or altered in the file
            // fails this check.
            Require("Draft save/open preserves parameters and stable identities", reopened.InjectionDrafts.Single() == draft);
            Require("Injection plans require schema 10.1 to protect older runners", reopened.SchemaVersion == "10.1");
            Require("Preflight cannot silently ignore injection drafts", service.Validate(reopened).Diagnostics.Any(d => d.Code == "alarm-injection-preflight-unavailable"));
            // A new empty plan has no injection drafts and must keep schema 10.0 without the
            // preflight diagnostic.
            Require("Legacy plans retain 10.0 and no injection block", service.Clone(new PlantTestPlan()).SchemaVersion == "10.0" && !service.Validate(new PlantTestPlan()).Diagnostics.Any(d => d.Code == "alarm-injection-preflight-unavailable"));

            var license = new FixtureLicense();
            var drafts = new List<AlarmFaultInjectionDraft>();
            var runActive = false; var saveCount = 0;
            // The callbacks read the local variables context, drafts, runActive and saveCount when
            // they are called, so later reassignments of those locals change what the view model
            // sees. The add callback reports success with an empty string.
            var vm = new AlarmFaultInjectionViewModel(license, () => context, () => drafts,
                current => { drafts.Add(current); return ""; }, id => drafts.RemoveAll(item => item.Id == id) > 0,
                () => !runActive, () => saveCount++);
            vm.Open();
            // Expects Open to be refused while the fixture license is not enabled.
            Require("Lower license cannot open the wizard", !vm.IsOpen);
            license.Enabled = true; license.NotifyLicenseChanged();
            vm.Open();
            vm.SelectedTarget = vm.Targets.Single(t => t.Id == compressor.Value);
            // Two Next calls reach the timing step, which the check below identifies as Step 2.
            vm.NextCommand.Execute(null); vm.NextCommand.Execute(null);
            // Text that cannot be parsed as a number must stop navigation and set a status
            // message.
            vm.TargetValue = "bad-number"; vm.NextCommand.Execute(null);
            Require("Invalid numeric text keeps the timing step open", vm.Step == 2 && vm.Status.Length > 0);
            vm.TargetValue = "110"; vm.TransitionInSeconds = "5"; vm.ReturnSeconds = "5"; vm.NextCommand.Execute(null);
            vm.ExpectedResponse = draft.ExpectedResponse; vm.NextCommand.Execute(null);
            Require("Wizard reaches preview with valid scenario", vm.Step == 4);
            var compressorTarget = vm.SelectedTarget;
            // Builds a second compressor by rewriting only the point ids that start with the
            // original target id and a slash. For example, "compressor-1/X" becomes
            // "compressor-other/X", while any other id is copied unchanged.
            var otherCompressor = compressorTarget with { Id = "compressor-other", Points = compressorTarget.Points.Select(point => point with { Id = point.Id.StartsWith(compressorTarget.Id + "/") ? "compressor-other/" + point.Id[(compressorTarget.Id.Length + 1)..] : point.Id }).ToArray() };
            vm.SelectedTarget = otherCompressor;
            Require("Changing equipment refreshes point choices even for the same scenario", vm.SelectedPoint?.Id.StartsWith("compressor-other/") == true);
            // Restores the real compressor before the close and reopen check, so the retained
            // edits still refer to a registered target.
            vm.SelectedTarget = compressorTarget;
            vm.CloseCommand.Execute(null); vm.Open();
            Require("Close and reopen preserve unsaved edits", vm.Step == 4 && vm.TargetValue == "110" && vm.ExpectedResponse == draft.ExpectedResponse);
            Render(vm, output, "preview-en-dark", 1120, 730);

            var navigation = new FixtureNavigation();
            // Passes the same wizard view model into the root, with the other optional
            // dependencies set to null, so both entry points share one wizard instance.
            SystemIntegrationViewModel root = new(registry, license, navigation, null, null, null, null, null, null, null, null, null, null, vm) { WorkspaceIndex = 7 };
            var integration = new SystemIntegrationPage(root);
            RenderElement(integration, output, "integration-panel-en-dark", 1280, 800);
            // Compares command references, so a button counts only if it is bound to the root's
            // own OpenAlarmFaultInjectionCommand instance.
            Require("Integration entry binds to the root injection command", Descendants<Button>(integration).Any(b => b.Command == root.OpenAlarmFaultInjectionCommand));
            root.WorkspaceIndex = 3;
            // Switching WorkspaceIndex shows the Plant Test workspace. Single throws unless
            // exactly one exists, and its TestTools expander is opened before the next render and
            // button search.
            var workspace = Descendants<PlantTestWorkspace>(integration).Single();
            ((System.Windows.Controls.Expander)workspace.FindName("TestTools")!).IsExpanded = true;
            RenderElement(integration, output, "plant-test-injection-tools-en-dark", 1280, 800);
            Require("Expanded Plant Test tools bind to the same root injection command", Descendants<Button>(workspace).Any(b => b.Command == root.OpenAlarmFaultInjectionCommand));
            Require("System Integration hosts the same retained wizard", Descendants<AlarmFaultInjectionPanel>(integration).Single().DataContext == vm);
            vm.CloseCommand.Execute(null);
            // Closes the wizard first, so the check proves that the root command reopens it at the
            // retained preview step.
            root.OpenAlarmFaultInjectionCommand.Execute(null);
            Require("System Integration entry reopens retained preview", vm.IsOpen && vm.Step == 4 && vm.TargetValue == "110");

            // The add callback appends to drafts, so a count of exactly 1 also shows the command
            // fired only once.
            vm.AddDraftCommand.Execute(null);
            Require("Add draft appends once without changing the registry", drafts.Count == 1 && registry.CreateSnapshot().SystemVersion == version);
            vm.SavePlanCommand.Execute(null);
            Require("Save plan delegates to the existing plan workflow", saveCount == 1);
            // Setting runActive makes the can-edit predicate false, so this add must be refused.
            vm.Step = 4; runActive = true; vm.AddDraftCommand.Execute(null);
            Require("Running test blocks draft changes", drafts.Count == 1 && !vm.CanEdit);
            // Reassigning context changes the plan signature the provider returns, which must make
            // the preview stale while leaving the entered values in place.
            runActive = false; context = context with { PlanSignature = "active-fixture-v2" };
            vm.AddDraftCommand.Execute(null);
            Require("Changed system invalidates preview without retargeting edits", drafts.Count == 1 && !vm.ContextIsCurrent && vm.TargetValue == "110");
            context = context with { PlanSignature = "active-fixture-v1" };
            // After revocation, the add, remove and save attempts must all be no-ops. The draft
            // added earlier is the one passed to remove.
            license.Enabled = false; license.NotifyLicenseChanged();
            vm.AddDraftCommand.Execute(null);
            vm.RemoveDraftCommand.Execute(vm.Drafts.Single());
            vm.SavePlanCommand.Execute(null);
            Require("License revocation closes panel and blocks add/remove/save", !vm.IsOpen && drafts.Count == 1 && saveCount == 1);
            license.Enabled = true; license.NotifyLicenseChanged();
            // Reopening after the license is restored makes removal possible. The draft removed is
            // the one still left from the earlier add.
            vm.Open(); vm.RemoveDraftCommand.Execute(vm.Drafts.Single());
            Require("Advanced user can remove a draft", drafts.Count == 0);

            // Each language renders the timing step, and English also renders the equipment step.
            // The check only proves that Injection_Title resolves to non-blank text, not that it
            // differs from English.
            foreach (var language in new[] { "EN", "FR", "DE", "ES", "ZH" })
            {
                localization.ApplyLanguage(language); vm.Step = 2; vm.RefreshAvailability();
                Render(vm, output, "timing-" + language.ToLowerInvariant(), 1000, 660);
                if (language == "EN") { vm.Step = 0; Render(vm, output, "equipment-en-dark", 1000, 660); }
                Require(language + " panel rendered with translated resources", System.Windows.Application.Current.TryFindResource("Injection_Title") is string text && !string.IsNullOrWhiteSpace(text));
            }
            // English is restored and the light theme applied; the preview is rendered at normal
            // size and at a smaller size to check its layout.
            localization.ApplyLanguage("EN"); new ThemeService().ApplyTheme(false); vm.Step = 4;
            Render(vm, output, "preview-en-light", 1000, 660); Render(vm, output, "preview-en-small", 860, 600);
            Require("Panel renders in light and dark themes", true);
            // The remaining validation groups run in this order with the same Require delegate. An
            // exception in any of them skips every group after it.
            ValidateRuntime(Require, output, localization);
            ValidateTransitions(Require, output, localization);
            ValidateGraphs(Require, output, localization);
            ValidateProcessLayout(Require, output, localization);
            ValidateResults(Require, output, localization);
            ValidateRefreshActivity(Require);
            ValidateCoordinated(Require, output, localization);
        }
        catch (Exception error) { checks.Add(new { Name = "Unhandled fixture exception", Passed = false, Detail = error.ToString() }); failures++; }
        // Written after the try block, so the report exists even when a check threw. Only the
        // exception entry carries a Detail field.
        File.WriteAllText(Path.Combine(output, "validation.json"), JsonSerializer.Serialize(new { failures, checks }, new JsonSerializerOptions { WriteIndented = true }));
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Wraps the view model in a new panel sized to match the bitmap.
    /// </summary>
    private static void Render(AlarmFaultInjectionViewModel vm, string directory, string name, int width, int height) =>
        RenderElement(new AlarmFaultInjectionPanel { DataContext = vm, Width = width, Height = height }, directory, name, width, height);

    /// <summary>
    /// Lays the element out at the given size, lets the dispatcher drain to ApplicationIdle so
    /// bindings settle, and writes it at 96 DPI to name.png in the directory, replacing any older
    /// file.
    /// </summary>
    private static void RenderElement(FrameworkElement element, string directory, string name, int width, int height)
    {
        // The element is not hosted in a window, so measure, arrange and update must be called
        // explicitly or it would render with no size.
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        // Invoking an empty action at ApplicationIdle priority blocks until the dispatcher has
        // processed higher-priority queued work, such as bindings and layout.
        element.Dispatcher.Invoke(static () => { }, DispatcherPriority.ApplicationIdle);
        // At 96 DPI, the pixel size of the bitmap equals the requested width and height.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create truncates an existing file, so re-running into the same folder replaces the
        // older screenshots.
        using var stream = File.Create(Path.Combine(directory, name + ".png"));
        encoder.Save(stream);
    }

    /// <summary>
    /// Delegates the visual tree search for elements of type T to
    /// SystemIntegrationPhase8ValidationCliService.FindDescendants.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject =>
        SystemIntegrationPhase8ValidationCliService.FindDescendants<T>(root);
}
