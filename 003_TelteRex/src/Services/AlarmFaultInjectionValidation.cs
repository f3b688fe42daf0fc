/*
 * Runs scripted checks over the plant fault-injection stack, passing each result to the `check`
 * callback as a description and a pass flag. It drives a `PlantPowerEnvironment` through a timed
 * outage sequence and validates power-profile rules. It then checks seeded schedule expansion,
 * target grouping and flow injection through the shared `PlantFaultInjectionBus`, including live
 * versus offline graph replay, and compressor power priority in both TT and VT modes. Last, it
 * exercises the wizard view model and renders panels across languages and themes. The bus is a
 * shared singleton, so it is reset before and after use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views.Controls;

namespace TelteRex.Services;

internal static partial class AlarmFaultInjectionValidation
{
    /// <summary>
    /// Takes `check` as the sink for every result and `directory` as the output folder for renders
    /// and the transport checks. Within each section, the checks depend on state left by earlier
    /// calls, so their order matters.
    /// </summary>
    private static void ValidateCoordinated(Action<string, bool> check, string directory,
        LocalizationService localization)
    {
        // The four profiles cover each backup kind. The capacitor has 30 s of hold-up, 2 s boot
        // and 60 s recharge. The UPS has 60 s of hold-up. The gateway has no backup, and the
        // battery device depends on that gateway as its upstream adapter.
        var profiles = new[] {
            new EquipmentPowerProfile { TargetId = "compressor-1",
                Backup = BackupSupplyKind.Capacitor, HoldUpSeconds = 30, BootSeconds = 2,
                RechargeSeconds = 60, ControllerPowerKw = .01 },
            new EquipmentPowerProfile { TargetId = "water-loop-io", Backup = BackupSupplyKind.Ups,
                HoldUpSeconds = 60, BootSeconds = 1, RequireRestartAcknowledgement = false },
            new EquipmentPowerProfile { TargetId = "adapter:gateway", Backup = BackupSupplyKind.None,
                RequireRestartAcknowledgement = false },
            new EquipmentPowerProfile { TargetId = "compressor-2", Backup = BackupSupplyKind.Battery,
                HoldUpSeconds = 90, UpstreamAdapterId = "adapter:gateway",
                RequireRestartAcknowledgement = false }
        };
        // The environment keeps hold-up, boot and latch state between `Update` calls. The first
        // argument is the elapsed time, and the set names the targets without grid power at that
        // time. Reordering the calls below changes every expected value.
        var environment = new PlantPowerEnvironment(profiles);
        var all = new HashSet<string>(profiles.Select(p => p.TargetId));
        // At t=0 all four targets lose grid power together.
        var snapshot = environment.Update(0, all).ToDictionary(s => s.TargetId);
        check("Scope 7 motor stops immediately while capacitor controller stays online",
            !snapshot["compressor-1"].OperatingPowered && snapshot["compressor-1"].Communicating &&
                snapshot["compressor-1"].BackupControllerKw == .01 &&
                snapshot["compressor-1"].GridControllerKw == 0);
        // Compressor-2 still has its own battery, but it is expected to stop communicating because
        // its upstream gateway is dark.
        check("Unbacked gateway loses power immediately and isolates downstream UPS device",
            !snapshot["adapter:gateway"].ControllerPowered &&
                snapshot["compressor-2"].ControllerPowered && !snapshot["compressor-2"].Communicating);
        check("UPS I/O stays communicating independently", snapshot["water-loop-io"].Communicating);
        // At t=1 the grid is restored everywhere, after one second on capacitor, so 30 − 1 = 29 s
        // of hold-up should remain.
        snapshot = environment.Update(1, new HashSet<string>()).ToDictionary(s => s.TargetId);
        check("One-second outage preserves compressor communication but retains restart permissive",
            snapshot["compressor-1"].Communicating && snapshot["compressor-1"].RestartRequired &&
                snapshot["compressor-1"].BackupRemainingSeconds == 29);
        // The restart latch blocks operating power until it is acknowledged, even though the grid
        // is back.
        environment.Acknowledge("compressor-1");
        check("Explicit restored-power acknowledgement permits operating power",
            environment.Update(1, new HashSet<string>())
                .First(s => s.TargetId == "compressor-1").OperatingPowered);
        // One more restored second at t=2 is expected to regain half a second (29 → 29.5), which
        // is 30 s of hold-up refilled over 60 s of recharge. The tolerance absorbs floating-point
        // error.
        check("Backup replenishes at configured finite recharge rate",
            Math.Abs(environment.Update(2, new HashSet<string>())
                .First(s => s.TargetId == "compressor-1").BackupRemainingSeconds - 29.5) < 1e-9);
        // A second outage starts at t=2 for all targets, with the capacitor at 29.5 s.
        environment.Update(2, all);
        // At t=32, thirty seconds into the outage, the capacitor is expected to be empty and at
        // zero.
        snapshot = environment.Update(32, all).ToDictionary(s => s.TargetId);
        check("Capacitor exhaustion removes communication at the edited hold-up limit",
            !snapshot["compressor-1"].Communicating &&
                snapshot["compressor-1"].BackupRemainingSeconds == 0);
        // The UPS started its 60 s hold-up at t=2, so it should still communicate at t=32 and be
        // exhausted at t=62.
        check("Backup survives only for its own finite autonomy", snapshot["water-loop-io"].Communicating &&
            !environment.Update(62, all).First(s => s.TargetId == "water-loop-io").Communicating);
        // Grid returns at t=62, after the controller has been dark long enough to need its 2 s
        // boot.
        snapshot = environment.Update(62, new HashSet<string>()).ToDictionary(s => s.TargetId);
        check("Sixty-second outage requires controller boot after restore",
            snapshot["compressor-1"].ControllerPowered && !snapshot["compressor-1"].Communicating &&
                snapshot["compressor-1"].BootRemainingSeconds == 2);
        // At t=64 the 2 s boot has elapsed, so the controller should be reachable again.
        check("Restored controller becomes reachable only after boot",
            environment.Update(64, new HashSet<string>()).First(s => s.TargetId == "compressor-1").Communicating);

        // Uses a fresh environment, so its timeline is independent of the sequence above. With
        // operating power carried on backup, the motor keeps running until the 30 s hold-up runs
        // out at t=31.
        var motorBackup = new PlantPowerEnvironment([profiles[0] with { OperatingPowerOnBackup = true }]);
        check("Motor on backup does not acquire a false restart latch",
            motorBackup.Update(0, new HashSet<string> { "compressor-1" }).Single().OperatingPowered);
        check("Motor backup exhaustion acquires restart latch",
            motorBackup.Update(31, new HashSet<string> { "compressor-1" }).Single().RestartRequired);
        // The gateway is made to depend on compressor-2, which already depends on the gateway,
        // forming a two-node cycle.
        check("Power profile dependency cycle is rejected", PlantInjectionSchedule.ValidateProfiles(
            [profiles[2] with { UpstreamAdapterId = "compressor-2" }, profiles[3]]).Length > 0);
        // The first call uses a NaN hold-up. The second passes compressor-2 without the gateway it
        // references. A non-empty error array means the profile set was rejected.
        check("Non-finite profile and missing dependency are rejected",
            PlantInjectionSchedule.ValidateProfiles([profiles[0] with { HoldUpSeconds = double.NaN }]).Length > 0 &&
                PlantInjectionSchedule.ValidateProfiles([profiles[3]]).Length > 0);

        // This draft is shared by the later checks: a 1 s hold at t=10 with 2 s of recovery
        // observation, 50% occurrence, seed 23 and 12 repeats every 10 s.
        var seededDraft = new AlarmFaultInjectionDraft {
            Id = "seeded-event", TargetId = "compressor-1", Kind = AlarmFaultInjectionKind.CommunicationLoss,
            StartSeconds = 10, TransitionInSeconds = 0, HoldSeconds = 1, ReturnSeconds = 0,
            RecoveryObservationSeconds = 2, OccurrenceProbability = .5, Seed = 23, RepeatCount = 12,
            RepeatIntervalSeconds = 10 };
        // Expanding the same draft twice must give equal sequences, so occurrence draws are
        // derived from the seed alone.
        var seagull = PlantInjectionSchedule.Expand([seededDraft], 300);
        check("Occurrence decisions and event identities reproduce for same seed",
            seagull.SequenceEqual(PlantInjectionSchedule.Expand([seededDraft], 300)));
        check("Changed seed changes occurrence decisions", !seagull.Select(e => e.Occurs)
            .SequenceEqual(PlantInjectionSchedule.Expand([seededDraft with { Seed = 24 }], 300).Select(e => e.Occurs)));
        check("Zero probability skips every required event and unity guarantees exercise",
            PlantInjectionSchedule.Expand([seededDraft with { OccurrenceProbability = 0 }], 300).All(e => !e.Occurs) &&
                PlantInjectionSchedule.Expand([seededDraft with { OccurrenceProbability = 1 }], 300).All(e => e.Occurs));
        // 360 events per hour is a nominal 10 s spacing. The check requires each scheduled start
        // to lie beyond the previous start plus the draft's window.
        var dense = PlantInjectionSchedule.Expand([seededDraft with { EventsPerHour = 360 }], 1000);
        check("Seeded endurance waits start after observation windows",
            dense.Zip(dense.Skip(1)).All(p => p.Second.ScheduledSeconds > p.First.ScheduledSeconds +
                PlantInjectionSchedule.Window(seededDraft)));
        // Turns an `ArgumentException` from `Expand` into true. Any other exception propagates.
        bool Rejected(AlarmFaultInjectionDraft draft, double duration)
        {
            try { PlantInjectionSchedule.Expand([draft], duration); return false; }
            catch (ArgumentException) { return true; }
        }
        // The last case fails on duration. The event ends its observation at 10 + 1 + 2 = 13 s,
        // which is past the 12 s run.
        check("Schedule rejects non-finite probability, overflow, excessive repeats and out-of-run recovery",
            Rejected(seededDraft with { OccurrenceProbability = double.NaN }, 1000) &&
                Rejected(seededDraft with { RepeatCount = 1001 }, 100000) && Rejected(seededDraft, 12));

        // Both the plant-wide id and the supply-group id are expected to expand to all four
        // profiles.
        check("Whole-plant and supply-group expansion uses stable profile membership",
            PlantFaultInjectionCoordinator.Targets(seededDraft with { TargetId = "plant:fixture" }, profiles).Count == 4 &&
            PlantFaultInjectionCoordinator.Targets(seededDraft with { TargetId = "supply:Plant" }, profiles).Count == 4);

        // The bus is shared process-wide. Resetting it here and in the finally block keeps
        // injections from leaking into other validations.
        var bus = PlantFaultInjectionBus.Shared;
        bus.Reset();
        try
        {
            var topology = new ProjectPlantTopologyDefinition
            {
                WaterSystems = [new() { Id = "Evaporator" }, new() { Id = "Condenser" }],
                FanBanks = [new() { Number = 1 }]
            };
            var graphTargets = PlantFaultInjectionCoordinator.BuildGraphTargets(topology);
            // Only the evaporator water system is registered as a flow target. The graph targets
            // come from the fixture topology.
            bus.Publish([], new Dictionary<string, (string, AlarmFaultInjectionDraft)>(), [],
                new Dictionary<string, string> { ["water:Evaporator"] = "flow" }, graphTargets);
            bus.SetFlowPolicies(new Dictionary<string, AlarmFaultInjectionDraft>
            {
                ["water:Evaporator"] = seededDraft with { Kind = AlarmFaultInjectionKind.FlowLoss, FlowRemainingPercent = 25 }
            });
            // 25% of 60 gives 15. The condenser flow node belongs to another water system, so it
            // stays at 75.
            check("Physical reduction reaches thermal-flow input without affecting condenser",
                bus.ApplyGraph("constant-flow", ReusableSignalValue.Number(60, "unitless", "None")).Value == 15 &&
                bus.ApplyGraph("constant-condenser-water-total-flow", ReusableSignalValue.Number(75, "unitless", "None")).Value == 75);
            bus.SetFlowPolicies(new Dictionary<string, AlarmFaultInjectionDraft>
            {
                ["water:Evaporator"] = seededDraft with { Kind = AlarmFaultInjectionKind.FlowLoss, FlowProofOnly = true }
            });
            // Proof-only mode leaves the physical flow at 60 but forces the flow-proof boolean to
            // false.
            check("Proof-only injection preserves physical thermal flow",
                bus.ApplyGraph("constant-flow", ReusableSignalValue.Number(60, "unitless", "None")).Value == 60 &&
                !bus.ApplyGraph("block-water-proof-delay", ReusableSignalValue.Boolean(true)).BooleanValue);
            bus.SetFlowPolicies(new Dictionary<string, AlarmFaultInjectionDraft>
            {
                ["water:Evaporator"] = seededDraft with { Kind = AlarmFaultInjectionKind.FlowLoss }
            });
            // No remaining percentage is set here, and the check expects zero. The proof node must
            // still come back as a boolean.
            check("Zero flow produces a finite zero input with original signal type",
                bus.ApplyGraph("constant-flow", ReusableSignalValue.Number(60, "unitless", "None")).Value == 0 &&
                bus.ApplyGraph("block-water-proof-delay", ReusableSignalValue.Boolean(true)).Type == ReusableSignalType.Boolean);
            // The plan holds a single constant node, `constant-flow`, at 60, so any change in its
            // output comes from injection.
            var replayPlan = new CompiledReusableGraphPlan("Flow replay", 1, "fixture", DateTime.UtcNow, 1, [], [],
                [new CompiledReusableConstant("constant-flow", "Flow", 0, ReusableSignalValue.Number(60, "unitless", "None"))], [], [], [], [],
                ["constant-flow"]);
            // The live engine reads faults from the bus. The offline engine, given null, should
            // see none.
            var live = new ReusableGraphExecutionEngine(bus);
            live.Activate(replayPlan, false);
            var offline = new ReusableGraphExecutionEngine(null);
            offline.Activate(replayPlan, false);
            // A null factor map runs the cycle against the bus's current injections and captures
            // the gate factors it applied.
            var capturedLive = ExecuteFixtureCycle(live, null);
            check("Live execution captures actual physical gate factors per graph cycle",
                capturedLive.NodeValues["constant-flow"].Value == 0 &&
                capturedLive.InjectionFactors["constant-flow"] == 0);
            check("Offline engine is isolated from live injected faults",
                ExecuteFixtureCycle(offline, null).NodeValues["constant-flow"].Value == 60);
            // Replaying the captured factors offline should reproduce the zero flow, and the bus's
            // own factors should stay as they were.
            check("Offline replay reproduces captured physical fault without changing live state",
                ExecuteFixtureCycle(offline, capturedLive.InjectionFactors).NodeValues["constant-flow"].Value == 0 &&
                bus.CaptureGraphFactors()["constant-flow"] == 0);

            // Runs the same power checks with TT mode on and then off.
            foreach (var ttMode in new[] { true, false })
            {
                var model = new EquationEngine();
                var instance = new CompressorInstanceViewModel(1, model, new SimulationEngine(model),
                    new SimulationSettingsLoader(), new TableDrivenSimulationEngine(new SystemDataLoader()),
                    false) { IsTtMode = ttMode, IsRunning = true };
                // Publishes a snapshot where compressor-1 has lost grid power at t=0. Its profile
                // does not keep operating power on backup, so operating power is off.
                bus.Publish(new PlantPowerEnvironment([profiles[0]])
                    .Update(0, new HashSet<string> { "compressor-1" }), new Dictionary<string, (string, AlarmFaultInjectionDraft)>(), [], new Dictionary<string, string>(),
                    graphTargets);
                // Nonzero power and current are seeded so the check can tell that the injection
                // zeroed them.
                instance.ActualPower = 80; instance.ActualCurrent = 50;
                instance.ApplyInjectedOperatingPower();
                check($"{(ttMode ? "TT" : "VT")} operating power injection sets real properties and POWER_INTERRUPTING state",
                    instance.ActualPower == 0 && instance.ActualCurrent == 0 && instance.CurrentStateName == "POWER_INTERRUPTING");
                check($"{(ttMode ? "TT" : "VT")} power priority survives a simulation-mode cycle",
                    VerifyInjectedCycle(instance));
                // Stops the instance before the next mode iteration.
                instance.IsRunning = false;
            }
            var stateMachine = new CompressorStateMachine(new StateMachineConfig());
            // Both demand and a fault are present, and lost operating power is expected to win the
            // state selection.
            stateMachine.Update(new() { OperatingPowerAvailable = false, Demand = 100, AnyFault = true });
            check("Injected unavailable power takes precedence without clearing fault conditions",
                stateMachine.CurrentState == CompressorState.POWER_INTERRUPTING);

            // Clears the flow and power injections so the transport and RTU checks start from an
            // empty bus.
            bus.Reset();
            ValidateInjectionTransport(check, directory, seededDraft);
            ValidateInjectionRtu(check, seededDraft);
        }
        finally { bus.Reset(); }

        // English is applied before the lifecycle checks and the wizard.
        localization.ApplyLanguage("EN");
        ValidateCoordinatorLifecycle(check, directory);
        var context = new AlarmFaultInjectionContext("plant", "v1", true, [new AlarmFaultInjectionTarget(
            "compressor-1", "Compressor 1", AlarmFaultTargetKind.Compressor, [])]);
        // The fixture delegates supply a one-target context, no other items and constant results,
        // so the wizard depends on nothing outside this method.
        var viewModel = new AlarmFaultInjectionViewModel(new FixtureLicense { Enabled = true }, () => context,
            () => [], _ => "", _ => true, () => true, () => { });
        viewModel.Open();
        viewModel.SelectedTarget = viewModel.Targets.First();
        viewModel.SelectedScenario = viewModel.Scenarios.First(s =>
            s.Kind == AlarmFaultInjectionKind.CommunicationDisturbance);
        // The wizard takes text fields. "75" is expected to become a probability of 0.75, and "35"
        // a per-request jitter of 35 ms.
        viewModel.Step = 2; viewModel.Seed = "23"; viewModel.RepeatCount = "4";
        viewModel.OccurrencePercent = "75"; viewModel.JitterMilliseconds = "35";
        var draft = viewModel.BuildDraft();
        check("Wizard retains independent event probability, seed, repeats and per-request jitter",
            draft.Seed == 23 && draft.RepeatCount == 4 && draft.OccurrenceProbability == .75 &&
                draft.ResponseJitterMilliseconds == 35);
        Render(viewModel, directory, "scope7-disturbance-en", 1300, 950);

        viewModel.PowerProfiles.Add(new(profiles[0]));
        viewModel.SelectedPowerProfile = viewModel.PowerProfiles[0];
        // Step 0 is the step the power-profile capture shows.
        viewModel.Step = 0;
        var panel = new AlarmFaultInjectionPanel { DataContext = viewModel, Width = 1300, Height = 950 };
        // Layout must run before the visual tree exists, otherwise the expander search finds
        // nothing to expand.
        panel.Measure(new Size(1300, 950)); panel.Arrange(new Rect(0, 0, 1300, 950)); panel.UpdateLayout();
        foreach (var expander in Descendants<System.Windows.Controls.Expander>(panel)) expander.IsExpanded = true;
        RenderElement(panel, directory, "scope7-power-profiles-en", 1300, 950);
        // Each language must resolve the power-profiles string resource to non-empty text.
        foreach (var language in new[] { "EN", "FR", "DE", "ES", "ZH" })
        {
            localization.ApplyLanguage(language);
            check($"{language} Scope 7 compiled resource available",
                Application.Current.TryFindResource("Injection_PowerProfiles") is string text && text.Length > 0);
        }
        localization.ApplyLanguage("ZH");
        // The Chinese dark-theme pass reapplies availability and the backup-kind labels so the
        // bound text follows the new language before the compact render.
        new ThemeService().ApplyTheme(true);
        viewModel.RefreshAvailability();
        foreach (var option in viewModel.BackupKinds) option.RefreshLanguage();
        panel = new AlarmFaultInjectionPanel { DataContext = viewModel, Width = 1050, Height = 740 };
        panel.Measure(new Size(1050, 740)); panel.Arrange(new Rect(0, 0, 1050, 740)); panel.UpdateLayout();
        foreach (var expander in Descendants<System.Windows.Controls.Expander>(panel)) expander.IsExpanded = true;
        RenderElement(panel, directory, "scope7-power-profiles-zh-dark-compact", 1050, 740);
        // English is restored before the presentation checks run with the same profiles.
        localization.ApplyLanguage("EN");
        ValidateScope7Presentation(check, directory, profiles);
    }
}
