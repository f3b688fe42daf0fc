/*
 * Runs the alarm and fault injection runtime against a real compressor view model in TT mode and
 * in VT mode, and reports each expectation through the supplied check callback as a name plus a
 * pass flag. For each mode it wires an AlarmFaultInjectionRuntimeService to a compressor through
 * mutable locals (license flag, plant-test flag, context, current compressor) and flips those
 * locals to drive rejections and releases. It covers start guards, numeric injection, detection by
 * a real simulation cycle, bit-level register isolation, and the conditions that end an injection.
 * The VT pass also drives the editor view model through its commands, renders it to images in the
 * given directory, and switches languages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Services;
using PidLab.Core;

namespace TelteRex.Services
{
    internal static partial class AlarmFaultInjectionValidation
    {
        private static void ValidateRuntime(Action<string, bool> check, string directory, LocalizationService localization)
        {
            // A single EquationEngine is shared by the compressor and its SimulationEngine for the
            // whole run.
            var engine = new EquationEngine();
            foreach (var kind in new[] { "TT", "VT" })
            {
                // IsRunning starts true so that the later simulation-stop check has a running
                // state to leave.
                var compressor = new CompressorInstanceViewModel(1, engine, new SimulationEngine(engine), new SimulationSettingsLoader(), new TableDrivenSimulationEngine(new SystemDataLoader()), false) { IsTtMode = kind == "TT", IsRunning = true };
                var points = compressor.GetInjectionPoints();
                var context = new AlarmFaultInjectionContext("runtime-fixture", "v1", true, [new AlarmFaultInjectionTarget("compressor-1", $"Compressor 1 {kind}", AlarmFaultTargetKind.Compressor, points)]);
                var license = new FixtureLicense { Enabled = true };
                var activity = new AlarmFaultInjectionActivity();
                var plantTestIdle = true;
                var current = compressor;
                // The gate delegate uses short-circuit evaluation, so the runtime's start action
                // is never called while plantTestIdle is false. The target resolver returns the
                // current local, which is how removed equipment is simulated later by setting it
                // to null.
                using var runtime = new AlarmFaultInjectionRuntimeService(license, () => context, _ => current, start => plantTestIdle && start(), activity);
                var view = new AlarmFaultInjectionViewModel(license, () => context, () => [], _ => "", _ => false, () => true, () => { });
                view.AttachRuntime(runtime);
                var indicatorChanges = 0;
                // Counts only IsInjectionActive notifications; the closed-editor checks expect
                // exactly 1 after the first successful start and 2 after its release.
                view.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AlarmFaultInjectionViewModel.IsInjectionActive)) indicatorChanges++; };
                // Single throws unless the catalog holds exactly one point whose id ends in
                // DischargePressure.
                var pressure = points.Single(p => p.Id.EndsWith("/DischargePressure"));
                // Base draft for a point override with no start delay or transitions and a 30
                // second hold. Acceptance watches bit 3 of FaultWord1 in TT and of VtTFault1 in
                // VT, and does not require recovery.
                var draft = new AlarmFaultInjectionDraft { ProjectId = context.ProjectId, PlanSignature = context.PlanSignature, TargetId = "compressor-1", TargetName = $"Compressor 1 {kind}", Kind = AlarmFaultInjectionKind.PointOverride, PointId = pressure.Id, Unit = pressure.Unit, StartSeconds = 0, TransitionInSeconds = 0, ReturnSeconds = 0, HoldSeconds = 30, TargetValue = kind == "TT" ? 400 : 200, ExpectedResponse = "Discharge pressure fault detected", Acceptance = new() { DetectionPointId = $"compressor-1/points/{(kind == "TT" ? "FaultWord1" : "VtTFault1")}/bits/3", RequireRecovery = false } };
                // Across these checks, StartNow returning an empty string means the start
                // succeeded and any non-empty text is a rejection.
                check($"{kind} catalog excludes unprotected power, commands and derived points", points.All(p => !p.Id.EndsWith("/ActualPower") && !p.Id.EndsWith("/Demand") && !p.Id.EndsWith("/PressureRatio")) && pressure.Details.Length > 0);
                // 1e100 is finite, so the runtime must reject it on representability rather than
                // on NaN or infinity, and must not become active.
                check($"{kind} finite but unrepresentable stimulus rejected", runtime.StartNow(draft with { TargetValue = 1e100 }).Length > 0 && !runtime.IsActive);
                check($"{kind} scheduled starts are not silently ignored", runtime.StartNow(draft with { StartSeconds = 1 }).Length > 0);
                license.Enabled = false;
                check($"{kind} runtime denies lower license", runtime.StartNow(draft).Length > 0);
                license.Enabled = true;
                plantTestIdle = false;
                check($"{kind} active Plant Test prevents manual injection", runtime.StartNow(draft).Length > 0);
                plantTestIdle = true;
                // A manual override already on the point must block injection and must still be
                // set after the rejected start.
                compressor.IsDischargePressureOverride = true;
                check($"{kind} existing numeric override is retained and blocks injection", runtime.StartNow(draft).Length > 0 && compressor.IsDischargePressureOverride);
                compressor.IsDischargePressureOverride = false;
                // Before the successful start, the manual override is cleared and
                // CancelAutoReturnTransition is called for the same point.
                Invoke(compressor, "CancelAutoReturnTransition", "DischargePressure");
                // Success requires the empty result, the shared activity flag and the compressor
                // value equal to the injected target all at once.
                check($"{kind} starts real numeric injection", runtime.StartNow(draft) == "" && activity.IsActive && compressor.DischargePressure == draft.TargetValue);
                check($"{kind} closed injection editor still updates the workspace active indicator", !view.IsOpen && view.IsInjectionActive && indicatorChanges == 1);
                // Writes 110 as the remembered automatic value while the injection holds the
                // point. The read below must still return the target, and release later restores
                // 110.
                Invoke(compressor, "RememberAutoPointValue", "DischargePressure", 110d);
                check($"{kind} model cache cannot replace effective observation", Convert.ToDouble(compressor.GetPointValue("DischargePressure")) == draft.TargetValue);
                var definition = compressor.SystemPointCatalog.GetDefinition("DischargePressure");
                var registers = new RegisterBindingRegistry();
                // A separate RegisterBindingRegistry converts the target to its raw register
                // value, so the published output is checked against an independent conversion.
                registers.TryConvertPointValueToRegisterRaw(definition, draft.TargetValue, out var expectedRaw);
                // Subtracting 40001 turns the one-based 4xxxx holding-register address into a
                // zero-based index into GetRegisterValues.
                check($"{kind} injected pressure is published in raw protocol output", compressor.GetRegisterValues()[definition.ModbusAddress!.Value - 40001] == expectedRaw);

                var faultManager = Field<FaultManager>(compressor, "_faultManager");
                var protectionId = kind == "TT" ? "FaultWord1_Bit3" : "VtTFault1_Bit3";
                // Saves each fault definition's delays with its Parameters object so they can be
                // written back after detection is observed.
                var originalTiming = faultManager.GetAllFaultDefinitions()
                    .Where(a => a.Parameters is not null)
                    .Select(a => (a.Parameters, a.Parameters.FaultDelaySeconds, a.Parameters.AlarmDelaySeconds))
                    .ToArray();
                // Zeroing every fault and alarm delay lets the protection trip within a few cycles
                // instead of waiting for real delays.
                foreach (var definitionTiming in faultManager.GetAllFaultDefinitions().Where(a => a.Parameters is not null))
                {
                    definitionTiming.Parameters!.FaultDelaySeconds = 0;
                    definitionTiming.Parameters.AlarmDelaySeconds = 0;
                }
                var machineState = "IDLE";
                // Every model-update callback is a no-op, so the cycle exercises the compressor's
                // real fault manager and register services while the injected pressure stays
                // unchanged. The current state name is read from machineState at call time, so
                // changing the local switches the state between runs.
                var cycle = new CompressorSimulationCycleContext
                {
                    IsRunning = true,
                    IsTtMode = kind == "TT",
                    CompressorNumber = 1,
                    ActiveSimulationMode = SimulationModeType.TableDriven,
                    StateBasedSimulationEnabled = false,
                    IsTableDrivenLoaded = false,
                    HasFormulaSimulation = false,
                    SupportsClearFaultRegister = false,
                    SupportsTtLegacyFaultReset = false,
                    FaultManager = faultManager,
                    RegisterRuntime = Field<CompressorRegisterRuntime>(compressor, "_registerValues"),
                    ExternalModbusRuntimeService = Field<CompressorExternalModbusRuntimeService>(compressor, "_externalModbusRuntimeService"),
                    TtLegacyFaultResetRuntimeService = Field<TtLegacyFaultResetRuntimeService>(compressor, "_ttLegacyFaultResetRuntimeService"),
                    GetDemand = () => 50,
                    GetEffectiveDemand = value => value,
                    ApplyInterlockDemandStop = _ => { },
                    BuildCurrentSystemData = delta => (CompressorSystemData)Invoke(compressor, "BuildCurrentSystemData", delta),
                    GetCurrentStateName = () => machineState,
                    ApplyFaultManagerRegisterSnapshot = () => Invoke(compressor, "ApplyFaultManagerRegisterSnapshot"),
                    SetRegisterCacheValue = (_, _, _, _) => { },
                    RunStateBasedSimulationCycle = (_, _) => { },
                    RunTableDrivenSimulationCycle = (_, _) => { },
                    RunFormulaSimulationCycle = _ => { },
                    UpdateControlledAssistShutdown = _ => { },
                    StopControlledAssistShutdown = () => { },
                    UpdateTtStepperPositions = () => { },
                    UpdateVtStagingPosition = () => { },
                    RefreshComputedCompressorStatus = (_, _) => { },
                    UpdateAlarmStatus = () => { }
                };
                var service = new CompressorSimulationCycleService();
                // With the state reported as IDLE, the same injected pressure must not raise the
                // protection alert.
                service.Execute(cycle);
                check($"{kind} idle protection guard remains intact", !faultManager.IsAlertActive(protectionId));
                machineState = "RUNNING";
                // Two cycles run in the RUNNING state, and the alert is only required after the
                // second.
                service.Execute(cycle);
                service.Execute(cycle);
                check($"{kind} real cycle protection detects injected live pressure", faultManager.IsAlertActive(protectionId));
                // Poll records the latest observation. The detection bit must appear among the
                // asserted bits but not among the forced ones, meaning the protection set it and
                // the injector did not.
                runtime.Poll();
                check($"{kind} result evidence observes real protection bit with automatic provenance", runtime.LatestObservation.AssertedBits.Contains(draft.Acceptance.DetectionPointId) && !runtime.LatestObservation.ForcedBitIds.Contains(draft.Acceptance.DetectionPointId));
                // Delays are put back after the observation and before release, so later passes
                // start from the original timing.
                foreach (var (parameters, faultDelay, alarmDelay) in originalTiming)
                {
                    parameters.FaultDelaySeconds = faultDelay;
                    parameters.AlarmDelaySeconds = alarmDelay;
                }
                // Release comes long before the 30 second hold ends. The first recorded run should
                // therefore pass Detection and fail Stimulus.
                runtime.Release();
                check($"{kind} real protection detection passes independently of an early-release stimulus failure", InjectionResultEvaluator.Evaluate(runtime.History.Runs[0]).Checks.Single(c => c.Check == "Detection").Verdict == InjectionVerdict.Passed && InjectionResultEvaluator.Evaluate(runtime.History.Runs[0]).Checks.Single(c => c.Check == "Stimulus").Verdict == InjectionVerdict.Failed);
                // After release the value returns to the 110 recorded during the hold, not to the
                // value from before injection. The latched alert stays active.
                check($"{kind} release restores latest model and retains fault latch", compressor.DischargePressure == 110d && !compressor.IsDischargePressureOverride && !activity.IsActive && faultManager.IsAlertActive(protectionId));
                check($"{kind} closed injection editor clears the workspace indicator after release", !view.IsInjectionActive && indicatorChanges == 2);
                check($"{kind} numeric restart succeeds", runtime.StartNow(draft) == "");
                // A direct operator write followed by Poll must end the injection and leave 125 in
                // place with the override flag set, so the runtime gives up ownership rather than
                // restoring anything.
                compressor.DischargePressure = 125; runtime.Poll(); check($"{kind} operator value edit takes ownership without rollback", !runtime.IsActive && compressor.DischargePressure == 125 && compressor.IsDischargePressureOverride && Convert.ToDouble(compressor.GetPointValue("DischargePressure")) == 125);
                compressor.IsDischargePressureOverride = false; Invoke(compressor, "CancelAutoReturnTransition", "DischargePressure");

                // Register names and their indexes into GetRegisterValues per mode; these are used
                // without the 40001 offset.
                var register = kind == "TT" ? "CCAlarms" : "VTWarning1";
                var bit = points.First(p => p.Id.Contains($"/{register}/bits/"));
                var bitIndex = int.Parse(bit.Id.Split('/').Last());
                var registerAddress = kind == "TT" ? 26 : 6315;
                var stateStore = Field<CompressorBitOverrideRuntimeService>(compressor, "_bitOverrideRuntimeService");
                // Picks the next bit in the 16-bit word as the manual neighbour. For example,
                // bitIndex 15 gives 0, so the neighbour always differs from the selected bit and
                // stays inside the word.
                var externalBitIndex = (bitIndex + 1) % 16;
                stateStore.SetBitOverride(register, externalBitIndex, true);
                // The neighbour override is applied before the baseline is read, so the baseline
                // already includes it.
                Invoke(compressor, "ApplyFaultManagerRegisterSnapshot");
                var baseline = compressor.GetRegisterValues()[registerAddress];
                var bitDraft = draft with { Kind = AlarmFaultInjectionKind.AlarmBit, PointId = bit.Id, Unit = "bool", TargetValue = 1 };
                // Only the selected bit may change. For example, baseline 0x0002 and bitIndex 0
                // must give 0x0003.
                check($"{kind} direct bit asserts only selected bit", runtime.StartNow(bitDraft) == "" && compressor.GetRegisterValues()[registerAddress] == (ushort)(baseline | 1 << bitIndex));
                runtime.Release();
                check($"{kind} bit release preserves previous bits and manual neighbor", compressor.GetRegisterValues()[registerAddress] == baseline && stateStore.TryGetBitOverride(register, externalBitIndex, out var neighborValue) && neighborValue);
                var suppressed = bitDraft with { TargetValue = 0 };
                // Suppression clears just the selected bit. For example, baseline 0x0003 and
                // bitIndex 0 must give 0x0002.
                check($"{kind} direct bit suppression preserves other bits", runtime.StartNow(suppressed) == "" && compressor.GetRegisterValues()[registerAddress] == (ushort)(baseline & ~(1 << bitIndex)));
                // A manual override of the same bit while the suppression is active makes the next
                // Poll end the injection. The bit must stay set afterwards.
                stateStore.SetBitOverride(register, bitIndex, true);
                Invoke(compressor, "ApplyFaultManagerRegisterSnapshot");
                runtime.Poll();
                check($"{kind} manual bit takeover survives injector cleanup", !runtime.IsActive && (compressor.GetRegisterValues()[registerAddress] & (1 << bitIndex)) != 0);
                // With that manual override still present, a new start on the same bit must be
                // rejected. It is then cleared for the following checks.
                check($"{kind} pre-existing same bit override rejects injection", runtime.StartNow(bitDraft).Length > 0);
                stateStore.ClearBitOverride(register, bitIndex);

                check($"{kind} hold timer starts", runtime.StartNow(draft with { HoldSeconds = .01 }) == "");
                // The 20 ms sleep exceeds the 10 ms hold, so the next Poll must find the hold
                // elapsed and release the override.
                System.Threading.Thread.Sleep(20); runtime.Poll(); check($"{kind} elapsed hold releases ownership", !runtime.IsActive && !compressor.IsDischargePressureOverride);
                runtime.StartNow(draft);
                // The release scenarios below each begin with a fresh StartNow, then change one
                // input: license, plan signature, target lookup or running state.
                license.Enabled = false; license.NotifyLicenseChanged(); check($"{kind} license revocation releases immediately", !runtime.IsActive && !compressor.HasInjectionLease);
                license.Enabled = true; runtime.StartNow(draft);
                context = context with { PlanSignature = "v2" }; runtime.Poll(); check($"{kind} changed system releases injection", !runtime.IsActive);
                // With the resolver returning null, the lease must be dropped on the compressor
                // instance that was originally injected.
                context = context with { PlanSignature = "v1" }; runtime.StartNow(draft); current = null; runtime.Poll(); check($"{kind} removed equipment releases original instance", !runtime.IsActive && !compressor.HasInjectionLease);
                current = compressor; runtime.StartNow(draft); compressor.IsRunning = false; runtime.Poll(); check($"{kind} simulation stop releases injection", !runtime.IsActive && !compressor.HasInjectionLease);
                compressor.IsRunning = true;
                // Each non-boolean point is injected at 100 and held through two simulation ticks.
                // The compressor property named after the /points/ segment, the point read and the
                // raw register must all still equal 100.
                foreach (var discrete in points.Where(p => !p.IsBoolean))
                {
                    var property = discrete.Id.Split("/points/").Last();
                    var discreteDraft = draft with { PointId = discrete.Id, Unit = discrete.Unit, TargetValue = 100 };
                    var started = runtime.StartNow(discreteDraft) == "";
                    // OnSimulationTick is invoked directly with null arguments, so model updates
                    // run without a timer.
                    Invoke(compressor, "OnSimulationTick", null, null); Invoke(compressor, "OnSimulationTick", null, null);
                    var discreteDefinition = compressor.SystemPointCatalog.GetDefinition(property);
                    registers.TryConvertPointValueToRegisterRaw(discreteDefinition, 100d, out var discreteRaw);
                    // The reflection lookup requires a public compressor property with exactly the
                    // point's name; otherwise the null-forgiving access throws.
                    check($"{kind} model ticks preserve effective property and protocol for {property}", started && compressor.HasInjectionLease && Convert.ToDouble(typeof(CompressorInstanceViewModel).GetProperty(property)!.GetValue(compressor)) == 100 && Convert.ToDouble(compressor.GetPointValue(property)) == 100 && compressor.GetRegisterValues()[discreteDefinition.ModbusAddress!.Value - 40001] == discreteRaw);
                    runtime.Release();
                }
                // Removes every bit override left on the register, including the manual neighbour.
                stateStore.ClearBitOverrides(register);

                // Maps each alarm or status word name to its index into GetRegisterValues for the
                // current mode.
                var otherAlarmBits = kind == "TT"
                    ? new Dictionary<string, int> { ["CompressorStatus"] = 28, ["FaultWord1"] = 25, ["BearingFaults"] = 97, ["MotorFaults"] = 105, ["SensorFaults"] = 287, ["CCAlarms"] = 26, ["SensorAlarms"] = 289 }
                    : new Dictionary<string, int> { ["CompressorStatus"] = 3907, ["VtTFault1"] = 6313, ["VtTFault2"] = 6314, ["VtTFault3"] = 6564, ["VTWarning1"] = 6315, ["VTWarning2"] = 6316, ["VTWarning3"] = 6565 };
                foreach (var map in otherAlarmBits)
                {
                    var alias = points.First(p => p.Id.Contains($"/{map.Key}/bits/"));
                    var aliasBit = int.Parse(alias.Id.Split('/').Last());
                    // Refreshes the injection registers before reading, so the captured word is
                    // the live value to be restored.
                    Invoke(compressor, "RefreshInjectionRegisters");
                    var word = compressor.GetRegisterValues()[map.Value];
                    // The target is the inverse of the current bit, so every injection changes the
                    // word. For example, word 0b0100 with aliasBit 2 targets 0 and must yield
                    // 0b0000.
                    var packedDraft = draft with { Kind = AlarmFaultInjectionKind.AlarmBit, PointId = alias.Id, Unit = alias.Unit, TargetValue = (word & (1 << aliasBit)) == 0 ? 1 : 0 };
                    var packedStarted = runtime.StartNow(packedDraft) == "";
                    // The XOR comparison checks that exactly the chosen bit flipped and every
                    // other bit in the packed word is untouched.
                    check($"{kind} packed output isolation for {map.Key}", packedStarted && compressor.GetRegisterValues()[map.Value] == (ushort)(word ^ (1 << aliasBit)));
                    runtime.Release();
                    check($"{kind} live word restored for {map.Key}", compressor.GetRegisterValues()[map.Value] == word);
                }
                // Only the VT pass drives the editor view model's commands, renders it and checks
                // translations.
                if (kind == "VT")
                {
                    // A second view model is attached to the same runtime and opened, then filled
                    // in through its own properties as the editor would be.
                    var actionView = new AlarmFaultInjectionViewModel(license, () => context, () => [], _ => "", _ => false, () => true, () => { }); actionView.AttachRuntime(runtime); actionView.Open();
                    actionView.SelectedTarget = actionView.Targets.Single();
                    actionView.SelectedPoint = actionView.Points.Single(p => p.Id == pressure.Id);
                    actionView.TargetValue = "200"; actionView.TransitionInSeconds = actionView.ReturnSeconds = "0";
                    actionView.ExpectedResponse = "Observe the pressure alarm and fault delay; inspect the external controller response."; actionView.Step = 4;
                    actionView.StartNowCommand.Execute(null);
                    // While the injection runs, start must be unavailable and a non-empty status
                    // text must be shown.
                    check("Preview command starts the service and exposes live countdown", actionView.IsInjectionActive && !actionView.CanStartNow && actionView.ManualStatus.Length > 0);
                    actionView.CloseCommand.Execute(null);
                    // Closing the editor must not end the manual injection, which stays bounded by
                    // its hold time.
                    check("Closing the panel keeps bounded manual injection alive", runtime.IsActive);
                    actionView.Open();
                    // Renders the active state in dark theme at 1180x800 and in light theme at
                    // 860x600.
                    new ThemeService().ApplyTheme(isDarkMode: true); Render(actionView, directory, "manual-active-en-dark", 1180, 800);
                    new ThemeService().ApplyTheme(isDarkMode: false); Render(actionView, directory, "manual-active-en-small", 860, 600);
                    actionView.ReleaseNowCommand.Execute(null);
                    check("Release command returns ownership", !runtime.IsActive);
                    foreach (var language in new[] { "FR", "DE", "ES", "ZH" })
                    {
                        localization.ApplyLanguage(language);
                        // Re-reads the injection points after each language switch and replaces
                        // the single target's point list in the context.
                        context = context with { Targets = [context.Targets.Single() with { Points = compressor.GetInjectionPoints() }] };
                        // Scenarios and availability are refreshed by hand after the language
                        // change, before rendering.
                        foreach (var scenario in actionView.Scenarios) scenario.RefreshLanguage(); actionView.RefreshAvailability();
                        Render(actionView, directory, $"manual-preview-{language.ToLowerInvariant()}", 1000, 720);
                        // A resource that is found but still equals the English "Start now" counts
                        // as untranslated.
                        check($"{language} manual action is translated", Application.Current.TryFindResource("Injection_StartNow") is string text && text != "Start now");
                    }
                    // Restores English so later validations run under the default language.
                    localization.ApplyLanguage("EN");
                }
                // Stops this mode's compressor before the next pass builds a new one.
                compressor.IsRunning = false;
            }
        }
    }
}
