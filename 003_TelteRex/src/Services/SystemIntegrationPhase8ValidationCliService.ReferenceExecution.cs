/*
 * Runs scripted validation scenarios against the water-loop runtime and returns pass/fail evidence
 * with a readable message. ExecuteReference drives a compiled plan through a standalone runtime
 * for five fixed input steps and collects the raw output after each one. The other three scenarios
 * build an environment with CreateEnvironment, open and activate the project package, and queue
 * register writes through QueueInputs or direct QueueExternalWrite calls. They then advance the
 * runtime in 100 ms cycles and read back register snapshots, system signals, trace entries or
 * supervisory contributions. Each scenario folds its checks into one boolean and returns an early
 * failure if activation does not succeed.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Executes the Phase 8 water-loop release evidence against an existing .vmpkg.
/// The command deliberately uses the same package, runtime, I/O, compressor and
/// reusable-graph services as the visual application rather than a bypass model.
/// </summary>
public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// Returns one raw output value per input step, so the result always has exactly five entries,
    /// in the order of the tuple table below.
    /// </summary>
    private static ushort[] ExecuteReference(CompiledVisualWaterLoopPlan plan)
    {
        // The runtime is disposed when the method returns, so it only lives for this single
        // reference run.
        using var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 256);
        var service = new WaterLoopIntegrationService(runtime);
        // The plan must be activated before the loop runs, because every cycle below reads
        // service.Summary and that summary comes from the active plan.
        service.ActivateCompiledPlan(plan);
        var outputs = new List<ushort>();
        var timestamp = DateTime.UnixEpoch;

        // Online flags are derived from demand, so (625, 400, 13.0) marks both compressors online,
        // while (0, 500, 12.0) marks only compressor-2 online.
        foreach (var (c1Demand, c2Demand, entering) in new[]
        {
            (0, 0, 12.0),
            (500, 0, 12.0),
            (625, 400, 13.0),
            (1000, 1000, 11.0),
            (0, 500, 12.0)
        })
        {
            // The timestamp advances before each cycle, so the five cycles run at 1 through 5
            // seconds after the Unix epoch and never repeat a timestamp.
            timestamp = timestamp.AddSeconds(1);
            QueueInputs(
                runtime,
                (ushort)c1Demand,
                c1Demand > 0,
                (ushort)c2Demand,
                c2Demand > 0,
                entering);
            runtime.ExecuteCycle(timestamp);
            // The output is read immediately after each cycle, so each array slot reflects the
            // inputs queued for that step.
            outputs.Add(service.Summary.OutputRawValue);
        }

        return outputs.ToArray();
    }

    /// <summary>
    /// Shared by every scenario to set the demand and online words for both compressors plus the
    /// entering temperature on water-loop-io. An offline compressor gets 0 in its status register;
    /// an online one gets 6.
    /// </summary>
    private static void QueueInputs(
        SystemIntegrationRuntimeService runtime,
        ushort c1Demand,
        bool c1Online,
        ushort c2Demand,
        bool c2Online,
        double entering)
    {
        runtime.QueueExternalWrite(
            new SystemDeviceId("compressor-1"),
            3902,
            c1Demand,
            "Phase8Validation");
        runtime.QueueExternalWrite(
            new SystemDeviceId("compressor-1"),
            3908,
            c1Online ? (ushort)6 : (ushort)0,
            "Phase8Validation");
        runtime.QueueExternalWrite(
            new SystemDeviceId("compressor-2"),
            27,
            c2Demand,
            "Phase8Validation");
        runtime.QueueExternalWrite(
            new SystemDeviceId("compressor-2"),
            6,
            c2Online ? (ushort)6 : (ushort)0,
            "Phase8Validation");
        // The entering temperature is encoded with the LegacyPolynomial profile before being
        // queued as a raw register word.
        runtime.QueueExternalWrite(
            new SystemDeviceId("water-loop-io"),
            16,
            IoRegisterCodec.EncodeTemperatureCelsius(
                entering,
                IoTemperatureProfile.LegacyPolynomial),
            "Phase8Validation");
    }

    /// <summary>
    /// Verifies condenser-side behaviour in four phases of 1200 cycles each: closed loop, loss of
    /// the run source, restored source, and then bypass and warmer-ambient conditions.
    /// </summary>
    private static (bool Succeeded, string Message) ExecuteCoolingTowerTemperatureScenario(
        string projectPath)
    {
        // The try wraps the whole scenario, so a throw from package handling or from Single below
        // becomes a failed result instead of an escaping exception.
        try
        {
        using var environment = CreateEnvironment();
        DateTime timestamp;
        // Advance reads and updates the captured timestamp, so timestamp must be assigned before
        // the first call. Each cycle adds 100 ms, which makes Advance(1200) equal to 120 simulated
        // seconds.
        void Advance(int cycles)
        {
            for (var index = 0; index < cycles; index++)
            {
                environment.Runtime.ExecuteCycle(timestamp);
                timestamp = timestamp.AddMilliseconds(100);
            }
        }

        var compressor3 = new SystemDeviceId("compressor-3");
        // Compressor-3 is registered only when the registry lacks it, so reusing an environment
        // that already has it does not register it twice.
        if (!environment.Registry.TryGetDevice(compressor3, out _))
        {
            // The runtime device is registered first, then the registry definition, and finally
            // the adapter's points and Modbus bindings that belong to that device.
            environment.Runtime.RegisterDevice(compressor3, 10_000);
            environment.Registry.RegisterDevice(new SystemDeviceDefinition(
                compressor3,
                SystemPointFoundationService.CompressorConnectionId,
                "Compressor 3",
                "Compressor",
                "VTX1600",
                3,
                null));
            var adapter = new CompressorSystemPointAdapter(
                compressor3,
                new VTPointCatalog());
            environment.Registry.RegisterPoints(adapter.Definitions);
            environment.Registry.RegisterModbusBindings(adapter.ModbusBindings);
        }

        // Activation is attempted only after a successful open. If the open fails, a synthetic
        // failed result with no diagnostics is used instead, so one message path covers both
        // failures.
        var opened = environment.Packages.OpenAsCompiledDraft(projectPath);
        var activated = opened.Succeeded
            ? environment.Packages.ActivatePending()
            : new ProjectPackageOperationResult(false, "not opened", Array.Empty<ProjectPackageDiagnostic>());
        if (!activated.Succeeded)
        {
            // Each diagnostic is rendered as Code:Message and the entries are joined with ';', so
            // the failure text shows why activation was rejected.
            return (false, $"opened={opened.Succeeded}; activated={activated.Succeeded}; {activated.Message}; " +
                $"diagnostics={string.Join(';', activated.Diagnostics.Select(item => $"{item.Code}:{item.Message}"))}");
        }

        var iO = new SystemDeviceId("water-loop-io");
        QueueInputs(environment.Runtime, 400, true, 400, true, 12);
        environment.Runtime.QueueExternalWrite(compressor3, 3902, 400, "CoolingTowerTemperatureValidation");
        environment.Runtime.QueueExternalWrite(compressor3, 3908, 6, "CoolingTowerTemperatureValidation");
        environment.Runtime.QueueExternalWrite(iO, 33, 9, "CoolingTowerTemperatureValidation");
        environment.Runtime.QueueExternalWrite(iO, 12, 6, "CoolingTowerTemperatureValidation");
        environment.Runtime.QueueExternalWrite(
            iO,
            2,
            NamedPointRegisterCodec.Encode(100, "PercentToRaw920", null, 0),
            "CoolingTowerTemperatureValidation");
        environment.Runtime.QueueExternalWrite(iO, 3, 0, "CoolingTowerTemperatureValidation");
        environment.Runtime.QueueExternalWrite(iO, 20, IoRegisterCodec.EncodeTemperatureCelsius(24), "CoolingTowerTemperatureValidation");
        // Assigning the timestamp here is what allows the first Advance call to compile and start
        // at the epoch.
        timestamp = DateTime.UnixEpoch;
        Advance(1200);
        var beforeProof = environment.Runtime.CaptureRegisterSnapshot().Devices[iO];
        // Registers 18 and 19 are decoded as temperatures and reported as TI-3 and TI-4. They
        // serve as the closed-loop baseline for the later comparisons.
        var enteringBaseline = IoRegisterCodec.DecodeTemperatureCelsius(beforeProof[18]);
        var leavingBaseline = IoRegisterCodec.DecodeTemperatureCelsius(beforeProof[19]);

        // Removing the run source must drop the condenser water proof while
        // the evaporator loop stays active.
        environment.Runtime.QueueExternalWrite(iO, 12, 4, "CoolingTowerTemperatureValidation");
        Advance(1200);
        // Despite its name, this flag is true when the condenser water-proven signal reads below
        // 0.5, meaning the proof was lost. A missing signal yields NaN, which makes this
        // comparison false.
        var pumpProven = ReadSignal(PlantSystemSignalIds.WaterProven("Condenser")) < 0.5;
        var fanProven = ReadSignal(PlantSystemSignalIds.CoolingTowerRunProof(1)) < 0.5;
        var rejectionAfterLoss = ReadSignal(PlantSystemSignalIds.CoolingTowerHeatRejection(1));
        var unmetAfterLoss = ReadSignal(PlantSystemSignalIds.CoolingTowerUnmetHeatRejection(1));
        // Supervisory contributions are built from the reusable graph snapshot taken during the
        // proof-loss phase. Single throws if zero or several entries match a name, and the outer
        // catch then reports that exception.
        var contributions = SystemIntegrationSupervisoryService.CreateReusableWaterLoopContributions(
            environment.Graph.GetReusableRuntimeSnapshot());
        var evaporator = contributions.Single(item => item.Equipment == "Evaporator water loop");
        var condenser = contributions.Single(item => item.Equipment == "Condenser water loop");

        // Restoring the source must let the loop recover automatically
        // without reset/deploy.
        environment.Runtime.QueueExternalWrite(iO, 12, 6, "CoolingTowerTemperatureValidation");
        Advance(1200);
        // Recovery checks use > 0.5, so a NaN from a missing signal fails them, just as it fails
        // the loss checks.
        var recovered = ReadSignal(PlantSystemSignalIds.WaterProven("Condenser")) > 0.5;
        var fanRecovered = ReadSignal(PlantSystemSignalIds.CoolingTowerRunProof(1)) > 0.5;

        // Registers 3 and 31 are both given an encoded value of 100 through two different named
        // conversions. These are the writes that are later reset to 0.
        environment.Runtime.QueueExternalWrite(
            iO,
            3,
            NamedPointRegisterCodec.Encode(100, "PercentToRaw920", null, 0),
            "CoolingTowerTemperatureValidation");
        environment.Runtime.QueueExternalWrite(
            iO,
            31,
            NamedPointRegisterCodec.Encode(100, "EngineeringToRawLinear", null, 0),
            "CoolingTowerTemperatureValidation");
        Advance(1200);
        // The bypass reading comes from register 18 and must end up more than 5 °C above the
        // closed-loop entering baseline.
        var bypassedLeaving = IoRegisterCodec.DecodeTemperatureCelsius(
            environment.Runtime.CaptureRegisterSnapshot().Devices[iO][18]);

        // Remove both closures: tower discharge must warm back to ambient.
        environment.Runtime.QueueExternalWrite(iO, 3, 0, "CoolingTowerTemperatureValidation");
        environment.Runtime.QueueExternalWrite(iO, 31, 0, "CoolingTowerTemperatureValidation");
        // Register 20 is raised from the 24 °C written earlier to 28 °C before the final 1200
        // cycles.
        environment.Runtime.QueueExternalWrite(iO, 20, IoRegisterCodec.EncodeTemperatureCelsius(28), "CoolingTowerTemperatureValidation");
        Advance(1200);
        var warmedLeaving = IoRegisterCodec.DecodeTemperatureCelsius(
            environment.Runtime.CaptureRegisterSnapshot().Devices[iO][18]);
        // A signal passes only if it exists and its quality is Good; a missing signal counts as
        // not good.
        var enteringSignalGood =
            environment.SystemSignals.TryGetState(
                PlantSystemSignalIds.WaterEnteringTemperature("Condenser"),
                out var entering) &&
            entering.Quality == SystemPointQuality.Good;
        var leavingSignalGood =
            environment.SystemSignals.TryGetState(
                PlantSystemSignalIds.WaterLeavingTemperature("Condenser"),
                out var leaving) &&
            leaving.Quality == SystemPointQuality.Good;
        var finalMetrics = environment.Runtime.GetMetrics();
        // Every check must hold. For example, an entering baseline of 29.2 passes the first check,
        // while 30.0 fails it because the difference of 0.5 is not below 0.5. Unmet rejection must
        // exceed 100 and rejection must fall below 0.1, so a NaN in either fails.
        var succeeded =
            Math.Abs(enteringBaseline - 29.5) < 0.5 &&
            leavingBaseline > enteringBaseline &&
            pumpProven &&
            fanProven &&
            rejectionAfterLoss < 0.1 &&
            unmetAfterLoss > 100.0 &&
            contributions.Count == 2 &&
            evaporator.State == "Evaporator water loop active" &&
            condenser.State == "Condenser water not proven" &&
            condenser.Health == SupervisoryHealth.Waiting &&
            recovered &&
            fanRecovered &&
            bypassedLeaving > enteringBaseline + 5.0 &&
            warmedLeaving > enteringBaseline + 3.0 &&
            enteringSignalGood &&
            leavingSignalGood &&
            finalMetrics.FailedCycles == 0;
        // The message reports each measured value next to its flag, so a failed run shows which
        // phase diverged without needing a rerun.
        return (succeeded,
            $"closed TI-3/TI-4={enteringBaseline:0.###}/{leavingBaseline:0.###} °C; " +
            $"proof loss={pumpProven}/{fanProven}, rejection/unmet={rejectionAfterLoss:0.###}/{unmetAfterLoss:0.###} kW, " +
            $"supervision='{evaporator.State}'/'{condenser.State}'; " +
            $"restored={recovered}/{fanRecovered}; " +
            $"bypass TI-3={bypassedLeaving:0.###} °C; warmer ambient TI-3={warmedLeaving:0.###} °C; " +
            $"canonical={enteringSignalGood}/{leavingSignalGood}; failed cycles={finalMetrics.FailedCycles}.");

        // Missing or null states become NaN, and booleans map to 1 or 0. Any other value is
        // converted with the invariant culture, so the result does not depend on the machine
        // locale.
        double ReadSignal(SystemSignalId signalId)
            => !environment.SystemSignals.TryGetState(signalId, out var state) || state.Value is null
                ? double.NaN
                : state.Value is bool flag
                    ? (flag ? 1 : 0)
                    : Convert.ToDouble(state.Value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            // Validation evidence must identify the fault rather than escaping
            // as an unhandled exception and losing the rest of the scenario.
            return (false, $"runtime exception={ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs the sequence from a dry start for 1802 cycles, then checks the discrete outputs, two
    /// raw analog registers, timer trace entries and the failed-cycle count.
    /// </summary>
    private static (bool Succeeded, string Message) ExecuteCompleteSequence(string projectPath)
    {
        using var environment = CreateEnvironment();
        var opened = environment.Packages.OpenAsCompiledDraft(projectPath);
        var activated = opened.Succeeded
            ? environment.Packages.ActivatePending()
            : new ProjectPackageOperationResult(false, "not opened", Array.Empty<ProjectPackageDiagnostic>());
        if (!activated.Succeeded)
        {
            return (false, $"opened={opened.Succeeded}; activated={activated.Succeeded}; {activated.Message}");
        }

        var iO = new SystemDeviceId("water-loop-io");
        // Both compressors start offline with zero demand and an entering temperature of 18.3 °C.
        QueueInputs(environment.Runtime, 0, false, 0, false, 18.3);
        environment.Runtime.QueueExternalWrite(iO, 33, 1, "CompleteSequenceValidation");
        environment.Runtime.QueueExternalWrite(iO, 12, 22, "CompleteSequenceValidation");
        environment.Runtime.QueueExternalWrite(iO, 3, 552, "CompleteSequenceValidation");
        environment.Runtime.QueueExternalWrite(
            iO,
            25,
            NamedPointRegisterCodec.Encode(80, "EngineeringToRawLinear", null, 0),
            "CompleteSequenceValidation");
        var timestamp = DateTime.UnixEpoch;
        // The bound is inclusive, so cycles 0 through 1801 give 1802 cycles, which is 180.2
        // simulated seconds at 100 ms each.
        for (var cycle = 0; cycle <= 1801; cycle++)
        {
            environment.Runtime.ExecuteCycle(timestamp);
            timestamp = timestamp.AddMilliseconds(100);
        }

        var finalRegisters = environment.Runtime.CaptureRegisterSnapshot().Devices[iO];
        var discreteOutputs = finalRegisters[33];
        var temperatureRaw = finalRegisters[17];
        var pressureRaw = finalRegisters[28];
        var metrics = environment.Runtime.GetMetrics();
        var trace = environment.ReusableRuntime.Snapshot.Trace;
        // Each of the three delay blocks needs a trace entry whose value contains "CLOSED". The
        // match is ordinal, so a lowercase "closed" does not count.
        var timersVisible =
            trace.Any(item => item.NodeId == "block-valve-delay" && item.Value.Contains("CLOSED", StringComparison.Ordinal)) &&
            trace.Any(item => item.NodeId == "block-flow-delay" && item.Value.Contains("CLOSED", StringComparison.Ordinal)) &&
            trace.Any(item => item.NodeId == "block-aux-delay" && item.Value.Contains("CLOSED", StringComparison.Ordinal));
        // Only the low five bits of register 33 are tested. For example, 0b1_1111 (31) passes,
        // while 0b1_0111 fails because bit 3 is clear.
        var succeeded =
            (discreteOutputs & 0b1_1111) == 0b1_1111 &&
            temperatureRaw > 0 &&
            pressureRaw > 200 &&
            timersVisible &&
            metrics.FailedCycles == 0;
        return (succeeded,
            $"DI word={Convert.ToString(discreteOutputs, 2).PadLeft(16, '0')}; TI-2 raw={temperatureRaw}; AI-4 raw={pressureRaw}; " +
            $"trace entries={trace.Count}; failed cycles={metrics.FailedCycles}; timersVisible={timersVisible}.");
    }

    /// <summary>
    /// Checks that register 17 (TI-2) warms under compressor-driven loop flow and falls back to the
    /// 18.3 °C entering value once flow stops.
    /// </summary>
    private static (bool Succeeded, string Message) ExecuteTi2FlowFallbackScenario(
        string projectPath)
    {
        using var environment = CreateEnvironment();
        DateTime timestamp;
        void Advance(int cycles)
        {
            for (var index = 0; index < cycles; index++)
            {
                environment.Runtime.ExecuteCycle(timestamp);
                timestamp = timestamp.AddMilliseconds(100);
            }
        }

        var opened = environment.Packages.OpenAsCompiledDraft(projectPath);
        var activated = opened.Succeeded
            ? environment.Packages.ActivatePending()
            : new ProjectPackageOperationResult(false, "not opened", Array.Empty<ProjectPackageDiagnostic>());
        if (!activated.Succeeded)
        {
            return (false, $"opened={opened.Succeeded}; activated={activated.Succeeded}; {activated.Message}");
        }

        var iO = new SystemDeviceId("water-loop-io");
        timestamp = DateTime.UnixEpoch;

        // Start dry. A cold fixed sensor must not reach the loop through the
        // dry bypass, and an indicated bypass flow cannot repair that sensor.
        QueueInputs(environment.Runtime, 0, false, 0, false, 18.3);
        environment.Runtime.QueueExternalWrite(iO, 33, 1, "Ti2FallbackValidation"); // Dry process mode
        environment.Runtime.QueueExternalWrite(iO, 12, 6, "Ti2FallbackValidation"); // Crankcase heater on
        environment.Runtime.QueueExternalWrite(iO, 25, 0, "Ti2FallbackValidation"); // TI-1 = 0 °C
        // 1802 cycles match the dry-start length used by ExecuteCompleteSequence before any demand
        // is applied.
        Advance(1802);

        // Both compressors now raise real condenser loop flow. TI-2 remains cold;
        // the effective loop-flow source should open the exchanger and warm it.
        QueueInputs(environment.Runtime, 400, true, 400, true, 18.3);
        Advance(300);
        var demandBothRaw = environment.Runtime.CaptureRegisterSnapshot().Devices[iO][17];
        var demandBothTemperature = IoRegisterCodec.DecodeTemperatureCelsius(demandBothRaw);

        // Remove compressor-1 demand; compressor-2 keeps the loop flowing.
        QueueInputs(environment.Runtime, 0, false, 400, true, 18.3);
        Advance(300);
        var loopFlowRaw = environment.Runtime.CaptureRegisterSnapshot().Devices[iO][17];
        var loopFlowTemperature = IoRegisterCodec.DecodeTemperatureCelsius(loopFlowRaw);

        // With both compressors stopped, 500 cycles (50 simulated seconds) are allowed for TI-2 to
        // settle.
        QueueInputs(environment.Runtime, 0, false, 0, false, 18.3);
        Advance(500);
        var afterFirstCycleRegisters = environment.Runtime.CaptureRegisterSnapshot().Devices[iO];
        var afterFirstCycleRaw = afterFirstCycleRegisters[17];
        var afterFirstCycleTemperature = IoRegisterCodec.DecodeTemperatureCelsius(afterFirstCycleRaw);
        var trace = environment.ReusableRuntime.Snapshot.Trace;
        // If a node has no trace entry, its value becomes "missing", so the StartsWith checks
        // below fail for that node.
        var effectiveFlow = trace.FirstOrDefault(item => item.NodeId == "block-effective-flow")?.Value ?? "missing";
        var indicatedFlow = trace.FirstOrDefault(item => item.NodeId == "point-measured-flow")?.Value ?? "missing";
        var metrics = environment.Runtime.GetMetrics();
        // The ready state is bit 3 of register 33, which is the mask value 8.
        var readyState = (afterFirstCycleRegisters[33] & 8) != 0;
        // Temperatures must fall strictly across the phases (both compressors > one > stopped),
        // and the stopped reading must lie within 0.35 °C of 18.3. For example, 18.6 passes and
        // 18.7 fails.
        var succeeded =
            demandBothTemperature > loopFlowTemperature &&
            loopFlowTemperature > afterFirstCycleTemperature &&
            Math.Abs(afterFirstCycleTemperature - 18.3) < 0.35 &&
            effectiveFlow.StartsWith("60", StringComparison.Ordinal) &&
            indicatedFlow.StartsWith("0", StringComparison.Ordinal) &&
            readyState &&
            metrics.FailedCycles == 0;
        // The message pairs each decoded temperature with its raw register word, so encoding
        // problems can be told apart from real thermal behaviour.
        return (succeeded,
            $"AI-1={indicatedFlow}; effectiveFlow={effectiveFlow}; both={demandBothTemperature:F2} °C/raw {demandBothRaw}; " +
            $"one={loopFlowTemperature:F2} °C/raw {loopFlowRaw}; stopped={afterFirstCycleTemperature:F2} °C/raw {afterFirstCycleRaw}; " +
            $"ready={readyState}; failed cycles={metrics.FailedCycles}.");
    }
}
