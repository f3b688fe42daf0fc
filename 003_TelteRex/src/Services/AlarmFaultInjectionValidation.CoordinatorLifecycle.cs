/*
 * Runs a PlantFaultInjectionCoordinator through scripted scenarios against an in-memory point
 * registry and a hand-driven clock, and reports each expectation to the supplied check callback.
 * ValidateCoordinatorLifecycle keeps one coordinator across many Begin calls. It advances a
 * captured `now` in 0.1 s steps, calls TickForValidation, and changes the captured context,
 * snapshot and license that the coordinator reads through lambdas. It then calls
 * ValidateCoordinatedPoint for a compressor point override. ValidateInjectionRtu runs a Modbus RTU
 * server over a duplex fixture whose interception hook consults the shared fault bus, with frames
 * built by QueryRtu.
 */
using System.IO;
using FluentModbus;
using TelteRex.Models;
using TelteRex.ViewModels;
using System;
using System.Linq;
using System.Text.Json;
using System.Windows.Controls;
using TelteRex.Views.Controls;

namespace TelteRex.Services;

internal static partial class AlarmFaultInjectionValidation
{
    /// <summary>
    /// The checks must run in this order, because later scenarios reuse the coordinator, registry
    /// and shared bus state that earlier ones leave behind; each scenario writes its evidence to
    /// its own subfolder of directory.
    /// </summary>
    private static void ValidateCoordinatorLifecycle(Action<string, bool> check, string directory)
    {
        var registry = new SystemPointRegistry();
        var device = new SystemDeviceId("water-loop-io");
        var connection = new SystemConnectionId("scope7");
        registry.RegisterConnection(new SystemConnectionDefinition(connection, "Isolated injection fixture", "Memory"));
        registry.RegisterDevice(new SystemDeviceDefinition(device, connection, "I/O module", "IO", "Fixture"));
        var catalog = new IoSystemPointCatalog(device);
        registry.RegisterPoints(catalog.Definitions);
        // The first Boolean point of the catalog is the observed response. It starts false from
        // ExternalProtocol, so a later rise to true counts as a change.
        var response = catalog.Definitions.First(p => p.DataType == SystemPointDataType.Boolean);
        registry.SetSimulationValue(response.Id, false, SystemPointValueSource.ExternalProtocol);
        // The coordinator reads this variable through a lambda, so reassigning `context` near the
        // end of the method is seen on the next tick.
        var context = new AlarmFaultInjectionContext("scope7", "fixture", true, [
            new AlarmFaultInjectionTarget(device.Value, "I/O module", AlarmFaultTargetKind.IoModule,
            [new AlarmFaultInjectionPoint(response.Id.Value, response.DisplayName, "", true)])
        ]);
        var snapshot = PlantTestRunnerSnapshot.Empty;
        // The coordinator's clock is the lambda returning `now`, so each `now += .1` is exactly
        // 0.1 s of elapsed time.
        var now = 100.0;
        var license = new FixtureLicense { Enabled = true };
        var activity = new AlarmFaultInjectionActivity();
        var environment = new PlantFaultInjectionCoordinator.ValidationEnvironment(
            () => context,
            () => [],
            () => snapshot,
            new ProjectPlantTopologyDefinition(),
            () => ReusableGraphRuntimeSnapshot.Empty, new HashSet<string>());
        using var coordinator = new PlantFaultInjectionCoordinator(
            license, registry, activity, environment, () => now);
        // Timeline used by the loops below: a 1 s hold, a 0.8 s response deadline and 2 s of
        // recovery observation, so 12 ticks (1.2 s) pass the hold and 23 more (2.3 s) cover the
        // recovery.
        var draft = new AlarmFaultInjectionDraft
        {
            Id = "lifecycle", ProjectId = context.ProjectId, PlanSignature = context.PlanSignature,
            TargetId = device.Value, TargetName = "I/O module", Kind = AlarmFaultInjectionKind.CommunicationLoss,
            StartSeconds = 0, HoldSeconds = 1, TransitionInSeconds = 0, ReturnSeconds = 0,
            ResponseDeadlineSeconds = .8, RecoveryObservationSeconds = 2,
            ObservedResponsePointId = response.Id.Value,
            ExpectedResponse = "Controller loss bit asserts then returns"
        };
        var plan = new PlantTestPlan
        {
            InjectionDrafts = [draft],
            Phases = [new PlantTestPhaseDefinition { DurationSeconds = 20 }]
        };
        var process = new PlantTestProcessViewModel(() => license.Enabled, null);
        process.AttachCoordinator(coordinator);
        // Manual scenarios pass true with an empty runner snapshot; the pause scenario passes
        // false with a Running snapshot.
        coordinator.Begin(plan, Path.Combine(directory, "coordinator-pass"), true);
        // The first tick activates the only event, which the attached process view model must show
        // as one Active row.
        coordinator.TickForValidation();
        check("Manual coordinated process works without any compressor history",
            process.IsManual && process.Rows.Count == 1 &&
            process.Rows[0].State == PlantTestProcessState.Active);
        RenderElement(new PlantTestProcessPanel { DataContext = process },
            directory, "scope7-manual-plant-process", 580, 920);

        // Simulates a controller read of unit 1, holding register 0, while the loss is active.
        // Completing it with "RequestDiscarded" records an affected request, and raising the
        // response point to true supplies the stimulus response inside the deadline.
        var fault = PlantFaultInjectionBus.Shared.Intercept(device.Value, 1,
            FluentModbus.ModbusFunctionCode.ReadHoldingRegisters, 0, 1);
        fault.Completed?.Invoke("RequestDiscarded");
        registry.SetSimulationValue(response.Id, true, SystemPointValueSource.ExternalProtocol);
        // After 1.2 s the event must have left its 1 s hold and entered Recovery, and a fresh
        // intercept must no longer drop the request.
        for (var i = 0; i < 12; i++)
        {
            now += .1;
            coordinator.TickForValidation();
        }
        check("Coordinator releases active failure after real elapsed hold",
            coordinator.Events.Single().State == "Recovery" &&
            !PlantFaultInjectionBus.Shared.Intercept(device.Value, 1,
                FluentModbus.ModbusFunctionCode.ReadHoldingRegisters, 0, 1).DropRequest);
        // The response returns to false, and the 2.3 s of ticks outlast the 2 s recovery
        // observation, so the verdict can settle.
        registry.SetSimulationValue(response.Id, false, SystemPointValueSource.ExternalProtocol);
        for (var i = 0; i < 23; i++)
        {
            now += .1;
            coordinator.TickForValidation();
        }
        check("Coordinator awards pass only after observed stimulus, deadline response and stable recovery",
            coordinator.Events.Single().Verdict == InjectionVerdict.Passed && !coordinator.HasPending);
        // Both the HTML report and more than 50 JSON-lines observations must exist in the evidence
        // directory.
        check("Coordinated report and raw evidence are durable together",
            File.Exists(Path.Combine(coordinator.EvidenceDirectory, "report.html")) &&
            File.ReadLines(Path.Combine(coordinator.EvidenceDirectory, "observations.jsonl")).Count() > 50);
        // Same plan without an intercepted request or a response change. 35 ticks (3.5 s) cover
        // hold plus recovery, yet the verdict must stay Incomplete.
        coordinator.Begin(plan, Path.Combine(directory, "coordinator-no-evidence"), true);
        coordinator.TickForValidation();
        for (var i = 0; i < 35; i++)
        {
            now += .1;
            coordinator.TickForValidation();
        }
        check("No affected request or response cannot fabricate a passing injection",
            coordinator.Events.Single().Verdict == InjectionVerdict.Incomplete);

        // Repeats the passing sequence, except the response rises through ManualOverride; an
        // Incomplete verdict shows that the value's source decides whether it counts.
        coordinator.Begin(plan, Path.Combine(directory, "coordinator-forced"), true);
        coordinator.TickForValidation();
        fault = PlantFaultInjectionBus.Shared.Intercept(device.Value, 1,
            FluentModbus.ModbusFunctionCode.ReadHoldingRegisters, 0, 1);
        fault.Completed?.Invoke("RequestDiscarded");
        registry.SetSimulationValue(response.Id, true, SystemPointValueSource.ManualOverride);
        for (var i = 0; i < 12; i++)
        {
            now += .1;
            coordinator.TickForValidation();
        }
        registry.SetSimulationValue(response.Id, false, SystemPointValueSource.ExternalProtocol);
        for (var i = 0; i < 23; i++)
        {
            now += .1;
            coordinator.TickForValidation();
        }
        check("Manually forced response is not independent acceptance evidence",
            coordinator.Events.Single().Verdict == InjectionVerdict.Incomplete);

        // The second copy starts at 10 s, after the first event's 1 s hold and 2 s recovery end.
        var simultaneous = new PlantTestPlan
        {
            InjectionDrafts =
            [
                draft,
                draft with { Id = "later", StartSeconds = 10 }
            ],
            Phases = [new PlantTestPhaseDefinition { DurationSeconds = 20 }]
        };
        // A Running snapshot at 0 s with manual false makes the schedule follow the runner's
        // elapsed seconds.
        snapshot = snapshot with { State = PlantTestRunState.Running, ElapsedSeconds = 0 };
        coordinator.Begin(simultaneous, Path.Combine(directory, "coordinator-pause"), false);
        coordinator.TickForValidation();
        // Pausing after the first event activates: its hold and recovery run out on the clock over
        // 3.5 s, while the 10 s event stays Upcoming.
        snapshot = snapshot with { State = PlantTestRunState.Paused };
        for (var i = 0; i < 35; i++)
        {
            now += .1;
            coordinator.TickForValidation();
        }
        check("Pause holds future starts while active failure and recovery timers continue",
            coordinator.Events[0].State == "Completed" &&
            coordinator.Events[1].State == "Upcoming");
        // Resuming at elapsed 10 s makes the second event due on the very next tick.
        snapshot = snapshot with { State = PlantTestRunState.Running, ElapsedSeconds = 10 };
        now += .1;
        coordinator.TickForValidation();
        check("Resume executes the next due scheduled event",
            coordinator.Events[1].State == "Active");
        // Finish(true) aborts the run; its result is indexed like Events, so entry 1 is the event
        // cut short.
        var aborted = coordinator.Finish(true);
        check("Runner abort immediately removes transport effects and marks unfinished event incomplete",
            aborted[1].Verdict == InjectionVerdict.Incomplete &&
            !PlantFaultInjectionBus.Shared.Intercept(device.Value, 1,
                FluentModbus.ModbusFunctionCode.ReadHoldingRegisters, 0, 1).DropRequest);
        // The empty snapshot restores manual conditions for the license scenario.
        coordinator.TickForValidation();
        snapshot = PlantTestRunnerSnapshot.Empty;
        coordinator.Begin(plan, Path.Combine(directory, "coordinator-license"), true);
        coordinator.TickForValidation();
        // Revoking the license between two ticks must interrupt the run and clear the bus rule and
        // the activity.
        license.Enabled = false;
        now += .1;
        coordinator.TickForValidation();
        check("License revocation cancels coordinated effects and releases activity",
            coordinator.Interrupted && !coordinator.IsManualActive && !activity.IsActive &&
            !PlantFaultInjectionBus.Shared.Intercept(device.Value, 1,
                FluentModbus.ModbusFunctionCode.ReadHoldingRegisters, 0, 1).DropRequest);
        // The supply environment count stays at 1 after revocation.
        check("License-filtered empty catalog does not erase retained supply environment",
            PlantFaultInjectionBus.Shared.Supplies.Count == 1);
        // While the license is disabled, Validate's output must name the required "Engineering
        // Tuning" level; the license is re-enabled right after.
        check("Backend preflight denies lower-license scheduled injections",
            coordinator.Validate(plan).Contains("Engineering Tuning"));
        license.Enabled = true;
        // The copy starting at 1 s falls inside the first draft's 2 s recovery after its hold ends
        // at 1 s, so the overlap includes recovery.
        check("Backend preflight rejects overlapping equipment ownership including recovery",
            coordinator.Validate(new PlantTestPlan
            {
                InjectionDrafts = [draft, draft with { Id = "overlap", StartSeconds = 1 }],
                Phases = [new PlantTestPhaseDefinition { DurationSeconds = 20 }]
            }).Contains("Overlapping"));
        // With OccurrenceProbability 0 the event never fires, yet it must be recorded as Skipped
        // with an Incomplete verdict.
        coordinator.Begin(new PlantTestPlan
        {
            InjectionDrafts = [draft with { OccurrenceProbability = 0 }],
            Phases = [new PlantTestPhaseDefinition { DurationSeconds = 20 }]
        }, Path.Combine(directory, "coordinator-skipped"), true);
        coordinator.TickForValidation();
        check("Required skipped event is incomplete in recorded coordinator results",
            coordinator.Events.Single().State == "Skipped" &&
            coordinator.Events.Single().Verdict == InjectionVerdict.Incomplete);
        coordinator.Begin(plan, Path.Combine(directory, "coordinator-context"), true);
        coordinator.TickForValidation();
        // A new plan signature on an activated context must interrupt the run and drop all
        // supplies to zero.
        context = context with { PlanSignature = "replacement" };
        coordinator.TickForValidation();
        check("Replacing activated context releases old transport and power dependencies",
            coordinator.Interrupted && PlantFaultInjectionBus.Shared.Supplies.Count == 0 &&
            !PlantFaultInjectionBus.Shared.Intercept(device.Value, 1,
                FluentModbus.ModbusFunctionCode.ReadHoldingRegisters, 0, 1).DropRequest);
        // Reads the report written by the first, passing scenario.
        var html = File.ReadAllText(Path.Combine(directory, "coordinator-pass", "injections", "report.html"));
        check("Coordinated report includes actual electrical input chart and provenance",
            html.Contains("<svg") && html.Contains("SHA-256") && html.Contains("Passed"));

        ValidateCoordinatedPoint(check, directory);
    }

    private static void ValidateCoordinatedPoint(
        Action<string, bool> check, string directory)
    {
        // Builds a running compressor view model whose injection points form the single target.
        var engine = new EquationEngine();
        var compressor = new CompressorInstanceViewModel(1, engine, new SimulationEngine(engine),
            new SimulationSettingsLoader(), new TableDrivenSimulationEngine(new SystemDataLoader()))
        { IsRunning = true };
        var context = new AlarmFaultInjectionContext(
            "point-sequence", "fixture", true,
            [new AlarmFaultInjectionTarget(
                "compressor-1", "Compressor 1", AlarmFaultTargetKind.Compressor,
                compressor.GetInjectionPoints())]);
        var point = context.Targets[0].Points
            .First(p => p.Id.EndsWith("/DischargePressure"));
        var now = 100.0;
        // Elapsed 2 s equals the draft's StartSeconds, so the first tick makes the event due.
        var snapshot = PlantTestRunnerSnapshot.Empty with
        {
            State = PlantTestRunState.Running,
            ElapsedSeconds = 2
        };
        var license = new FixtureLicense { Enabled = true };
        // The compressor list lambda is what lets the coordinator reach the compressor's own
        // override.
        using var coordinator = new PlantFaultInjectionCoordinator(
            license, new SystemPointRegistry(), new AlarmFaultInjectionActivity(),
            new PlantFaultInjectionCoordinator.ValidationEnvironment(
                () => context, () => [compressor], () => snapshot,
                new ProjectPlantTopologyDefinition(),
                () => ReusableGraphRuntimeSnapshot.Empty, new HashSet<string>()), () => now);
        // Overrides discharge pressure to 200 for 1 s. There is no ObservedResponsePointId, only
        // prose in ExpectedResponse.
        var draft = new AlarmFaultInjectionDraft
        {
            ProjectId = context.ProjectId,
            PlanSignature = context.PlanSignature,
            TargetId = "compressor-1",
            TargetName = "Compressor 1",
            Kind = AlarmFaultInjectionKind.PointOverride,
            PointId = point.Id,
            Unit = point.Unit,
            TargetValue = 200,
            StartSeconds = 2,
            HoldSeconds = 1,
            TransitionInSeconds = 0,
            ReturnSeconds = 0,
            ExpectedResponse = "Observe numeric override"
        };
        coordinator.Begin(new PlantTestPlan
        {
            InjectionDrafts = [draft],
            Phases = [new PlantTestPhaseDefinition { DurationSeconds = 10 }]
        }, Path.Combine(directory, "coordinator-point"), false);
        coordinator.TickForValidation();
        check("Scheduled compressor event acquires real point override through shared runtime",
            compressor.IsDischargePressureOverride &&
            compressor.DischargePressure == 200 &&
            coordinator.PointHistories.Count == 1);
        // 1.2 s of ticks pass the 1 s hold: the override must clear and a release time must be
        // recorded, but the verdict must stay Incomplete.
        for (var i = 0; i < 12; i++)
        {
            now += .1;
            coordinator.TickForValidation();
        }
        check("Scheduled compressor release clears its override and cannot pass prose-only criteria",
            !compressor.IsDischargePressureOverride &&
            coordinator.Events[0].Verdict == InjectionVerdict.Incomplete &&
            coordinator.Events[0].ActualReleaseSeconds.HasValue);
        // Finishes normally and stops the compressor so neither stays active after the check.
        coordinator.Finish(false);
        compressor.IsRunning = false;
    }

    private static void ValidateInjectionRtu(
        Action<string, bool> check, AlarmFaultInjectionDraft draft)
    {
        var port = new DuplexSerialFixture();
        // Units 1 and 2 share one serial server. The interception hook maps unit n to the bus
        // target "compressor-n".
        using var server = new ModbusRtuServer([1, 2]);
        var bus = PlantFaultInjectionBus.Shared;
        // Resetting the bus before and after keeps rules from other checks out of these results.
        bus.Reset();
        server.RequestInterception = (unit, functionCode, address, count) =>
            bus.Intercept($"compressor-{unit}", unit, functionCode, address, count);
        server.Start(port);
        // Function 6 writes 23 to unit 1's register 0; an 8-byte echo shows the frame was
        // accepted.
        check("RTU real frame encoder accepts baseline write",
            QueryRtu(port, 1, 6, 23) is { Length: 8 });
        // The caller's draft is expected to target compressor-1, so only unit 1 should fall
        // silent.
        SetDraftState(draft, true, bus);
        check("RTU per-unit loss produces silence", QueryRtu(port, 1, 3, 1) is null);
        // Unit 2 stores 61 and reads it back; in a register-read reply, byte 4 is the low data
        // byte, which holds 61 here.
        check("RTU neighboring unit remains reachable on the shared serial server",
            QueryRtu(port, 2, 6, 61) is { Length: 8 } && QueryRtu(port, 2, 3, 1) is { } neighbor
                && neighbor[4] == 61);
        // After release, unit 1 answers again with the 23 written before the fault, and the same
        // port stays open.
        SetDraftState(draft, false, bus);
        check("RTU release restores response without restarting port",
            port.IsOpen && QueryRtu(port, 1, 3, 1) is { } read && read[4] == 23);
        server.Stop();
        bus.Reset();
    }

    /// <summary>
    /// Publishes the draft as the bus's transport rule for its target while active, and clears it
    /// otherwise.
    /// </summary>
    private static void SetDraftState(AlarmFaultInjectionDraft draft, bool active, PlantFaultInjectionBus bus) =>
        bus.Update(active ? draft : null);

    /// <summary>
    /// Sends one RTU frame (unit, function, register address 0, value or quantity, CRC low byte
    /// first) over the fixture wire and waits up to 300 ms for the reply; silence gives null.
    /// </summary>
    private static byte[]? QueryRtu(DuplexSerialFixture port, byte unit, byte function, ushort valueOrQuantity)
    {
        // Bytes 2 and 3 stay zero, so the register address is always 0; bytes 4 and 5 carry the
        // value big-endian.
        var frame = new byte[8];
        frame[0] = unit; frame[1] = function;
        frame[4] = (byte)(valueOrQuantity >> 8); frame[5] = (byte)valueOrQuantity;
        // The CRC covers the first six bytes and is appended low byte first, as RTU framing
        // requires.
        var crc = ModularNativeChannelHost.Crc(frame.AsSpan(0, 6));
        frame[6] = (byte)crc; frame[7] = (byte)(crc >> 8);
        port.Send(frame);
        // Waits up to 300 ms for a reply; a dropped request yields null, which the loss checks
        // rely on.
        return port.Replies.TryTake(out var reply, 300) ? reply : null;
    }
}
