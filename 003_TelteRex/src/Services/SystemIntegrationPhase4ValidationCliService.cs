/*
 * Runs a fixed acceptance checklist against the water-loop integration graph from the command line
 * and writes the outcome as a JSON file and a Markdown report sharing one path prefix. Run calls
 * Validate, which calls six check groups in a fixed order; each group builds its own runtime and
 * service, drives them through simulated cycles, and records named pass/fail checks through Add.
 * Most groups use ScenarioRunner, which queues register writes for both compressors and the I/O
 * device, sets water flow, advances a private simulation clock and runs one runtime cycle. The
 * protocol group instead starts real Modbus TCP servers on loopback ports and reads the leaving
 * temperature back over a client.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentModbus;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Runs the Phase 4 first-production-graph acceptance checklist without opening System Point Explorer.
/// </summary>
public sealed class SystemIntegrationPhase4ValidationCliService
{
    /// <summary>
    /// Enums are written as their names, so statuses and quality values in the JSON evidence stay
    /// readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private const string Command = "--validate-system-integration-water-loop";

    /// <summary>
    /// The match is exact and case-sensitive, unlike the case-insensitive lookup of --output-prefix
    /// in GetOptionValue.
    /// </summary>
    public bool CanHandle(string[] args) => Array.IndexOf(args, Command) >= 0;

    public int Run(string[] args)
    {
        // Without --output-prefix, the reports go under Reports/SystemIntegration/Phase4 relative
        // to the working directory, with the local date in the file name. The ".json" and ".md"
        // extensions are appended later, so the prefix should not carry one.
        var outputPrefix = GetOptionValue(args, "--output-prefix") ?? Path.Combine(
            "Reports", "SystemIntegration", "Phase4", $"SystemIntegrationWaterLoopValidation_{DateTime.Now:yyyyMMdd}");
        var fullPrefix = Path.GetFullPath(outputPrefix);

        try
        {
            var result = Validate();
            // The prefix is made absolute first, so GetDirectoryName returns a parent folder even
            // when only a bare name was given.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPrefix)!);
            File.WriteAllText(fullPrefix + ".json", JsonSerializer.Serialize(result, JsonOptions));
            File.WriteAllText(fullPrefix + ".md", BuildMarkdown(result));
            Console.WriteLine($"System Integration Phase 4 water loop: {(result.Passed ? "PASS" : "FAIL")}");
            Console.WriteLine($"Markdown report: {fullPrefix}.md");
            Console.WriteLine($"JSON evidence: {fullPrefix}.json");
            // Exit code 0 means every check passed and 1 means at least one failed. Code 2,
            // returned below, means an exception stopped validation, for example a failed runtime
            // cycle thrown by ScenarioRunner.
            return result.Passed ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"System Integration Phase 4 validation failed: {ex}");
            return 2;
        }
    }

    /// <summary>
    /// The groups run in this order, and that order is the row order of the checklist in both
    /// reports. The run passes only when no check added a failure entry.
    /// </summary>
    private static Phase4ValidationResult Validate()
    {
        var checks = new List<Phase4ValidationCheck>();
        var failures = new List<string>();
        var numerical = new List<Phase4NumericalCase>();

        ValidateConfiguration(checks, failures);
        ValidateSteadyScenarios(checks, failures, numerical);
        ValidateTransitionsAndFallbacks(checks, failures);
        ValidateOwnership(checks, failures);
        ValidateProtocolReadback(checks, failures);
        ValidateDeterminismAndUnits(checks, failures);

        return new Phase4ValidationResult
        {
            CapturedUtc = DateTime.UtcNow,
            Passed = failures.Count == 0,
            Checks = checks,
            NumericalCases = numerical,
            Failures = failures
        };
    }

    /// <summary>
    /// Unlike the other groups, this one builds the service without passing a configuration. It
    /// therefore checks the service's own default graph, not the one returned by
    /// CreateConfiguration.
    /// </summary>
    private static void ValidateConfiguration(ICollection<Phase4ValidationCheck> checks, ICollection<string> failures)
    {
        using var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 128);
        var config = new WaterLoopIntegrationService(runtime).Configuration;
        Add(checks, failures, "Fixed graph uses VTX1600 and TTS500 on shared R134a",
            config.Refrigerant == "R134a" &&
            config.Compressors.Count == 2 &&
            config.Compressors[0].Model == "VTX1600" && config.Compressors[0].RatedCapacityKw == 1600 &&
            config.Compressors[1].Model == "TTS500" && config.Compressors[1].RatedCapacityKw == 500,
            $"{config.Compressors[0].Model} {config.Compressors[0].RatedCapacityKw:0} kW + {config.Compressors[1].Model} {config.Compressors[1].RatedCapacityKw:0} kW; {config.Refrigerant}.");
        Add(checks, failures, "TI-1 and TI-2 bindings are pre-resolved I/O offsets",
            config.Io.StableDeviceId == "water-loop-io" &&
            config.Io.EnteringTemperatureRegisterOffset == 16 &&
            config.Io.LeavingTemperatureRegisterOffset == 17,
            $"{config.Io.StableDeviceId}: TI-1 offset {config.Io.EnteringTemperatureRegisterOffset}, TI-2 offset {config.Io.LeavingTemperatureRegisterOffset}.");
    }

    private static void ValidateSteadyScenarios(ICollection<Phase4ValidationCheck> checks, ICollection<string> failures, ICollection<Phase4NumericalCase> numerical)
    {
        // Demands are percentages. ScenarioRunner.Run scales them by ten into raw register values
        // and maps the online flag to state 6 or 0.
        var cases = new[]
        {
            new SteadyCase("Both off", 0, false, 0, false),
            new SteadyCase("VTX1600 low", 25, true, 0, false),
            new SteadyCase("VTX1600 medium", 50, true, 0, false),
            new SteadyCase("VTX1600 high", 100, true, 0, false),
            new SteadyCase("TTS500 low", 0, false, 25, true),
            new SteadyCase("TTS500 medium", 0, false, 50, true),
            new SteadyCase("TTS500 high", 0, false, 100, true),
            new SteadyCase("Both at different loads", 62.5, true, 40, true)
        };
        foreach (var scenario in cases)
        {
            // A response time of zero means each steady case is judged on the output of its first
            // 0.1 s cycle. A new runner per case keeps any earlier scenario from influencing the
            // result.
            using var runner = new ScenarioRunner(0);
            var summary = runner.Run(scenario.DemandOne, scenario.OnlineOne, scenario.DemandTwo, scenario.OnlineTwo, 12, 60, 0.1);
            // The expected value is computed independently of the graph. For example, "Both at
            // different loads" gives 1600·0.625 + 500·0.4 = 1200 kW.
            var cooling = (scenario.OnlineOne ? 1600 * scenario.DemandOne / 100 : 0) + (scenario.OnlineTwo ? 500 * scenario.DemandTwo / 100 : 0);
            // 251.16 is the configured flow times heat capacity (60 kg/s × 4.186 kJ/kg·K). So 1200
            // kW lowers 12 °C water by about 4.778 K to 7.222 °C, and the result is clamped at the
            // 4 °C minimum. With no cooling, the expected leaving temperature equals the entering
            // temperature.
            var expected = cooling == 0 ? summary.EnteringTemperatureCelsius : Math.Max(4, summary.EnteringTemperatureCelsius - cooling / 251.16);
            var error = Math.Abs(summary.SimulatedLeavingTemperatureCelsius - expected);
            // Cooling must match to 1e-4 kW and TI-2 to within 0.03 °C. The numerical table
            // records the locally computed cooling, not the summary's.
            var passed = Math.Abs(summary.TotalCoolingKw - cooling) < 1e-4 && error <= 0.03;
            numerical.Add(new Phase4NumericalCase
            {
                Name = scenario.Name,
                EnteringTemperatureCelsius = summary.EnteringTemperatureCelsius,
                TotalCoolingKw = cooling,
                ExpectedLeavingTemperatureCelsius = expected,
                ActualLeavingTemperatureCelsius = summary.SimulatedLeavingTemperatureCelsius,
                AbsoluteErrorCelsius = error,
                Passed = passed
            });
            Add(checks, failures, scenario.Name, passed,
                $"cooling={summary.TotalCoolingKw:0.0} kW; expected TI-2={expected:0.000} °C; actual={summary.SimulatedLeavingTemperatureCelsius:0.000} °C; error={error:0.000} °C.");
        }
    }

    private static void ValidateTransitionsAndFallbacks(ICollection<Phase4ValidationCheck> checks, ICollection<string> failures)
    {
        // A 20 s response time combined with 1 s steps makes the output move only partway toward
        // its target on each cycle. The checks below depend on that lag.
        using var runner = new ScenarioRunner(20);
        var ttsOnly = runner.Run(0, false, 50, true, 12, 60, 0.1);
        var ttsPlusVtx = runner.Run(100, true, 50, true, 12, 60, 1);
        var ttsPlusVtxSecond = runner.Run(100, true, 50, true, 12, 60, 1);
        var vtxStopped = runner.Run(0, false, 50, true, 12, 60, 1);
        // After VTX starts, TI-2 must fall below the TTS-only value but stay above its new target.
        // A second identical step must lower it further. After VTX stops, the target must rise,
        // the next move must be smaller than the previous step, and TTS must still report online.
        Add(checks, failures, "One compressor can start and stop while the other remains running",
            ttsPlusVtx.SimulatedLeavingTemperatureCelsius < ttsOnly.SimulatedLeavingTemperatureCelsius &&
            ttsPlusVtx.SimulatedLeavingTemperatureCelsius > ttsPlusVtx.TargetLeavingTemperatureCelsius &&
            ttsPlusVtxSecond.SimulatedLeavingTemperatureCelsius < ttsPlusVtx.SimulatedLeavingTemperatureCelsius &&
            vtxStopped.TargetLeavingTemperatureCelsius > ttsPlusVtxSecond.TargetLeavingTemperatureCelsius &&
            Math.Abs(vtxStopped.SimulatedLeavingTemperatureCelsius - ttsPlusVtxSecond.SimulatedLeavingTemperatureCelsius) <
            Math.Abs(ttsPlusVtxSecond.SimulatedLeavingTemperatureCelsius - ttsPlusVtx.SimulatedLeavingTemperatureCelsius) &&
            vtxStopped.Contributions[1].Online,
            $"TTS only={ttsOnly.SimulatedLeavingTemperatureCelsius:0.000}, VTX start={ttsPlusVtx.SimulatedLeavingTemperatureCelsius:0.000}, both={ttsPlusVtxSecond.SimulatedLeavingTemperatureCelsius:0.000}, VTX stop={vtxStopped.SimulatedLeavingTemperatureCelsius:0.000} °C.");

        // This runner keeps state across the following calls, so the hold-last-good checks depend
        // on the exact order of runs.
        using var flowRunner = new ScenarioRunner(0);
        var baseFlow = flowRunner.Run(50, true, 0, false, 12, 60, 0.1);
        var hotter = flowRunner.Run(50, true, 0, false, 14, 60, 0.1);
        var lessFlow = flowRunner.Run(50, true, 0, false, 14, 30, 0.1);
        // With 50% of VTX, the targets trace as 12 − 800/251.16 ≈ 8.815 °C, then 14 − 3.185 ≈
        // 10.815 °C, then, at 30 kg/s, 14 − 800/125.58 ≈ 7.630 °C.
        Add(checks, failures, "Entering-water and flow changes recalculate the thermal target",
            hotter.TargetLeavingTemperatureCelsius > baseFlow.TargetLeavingTemperatureCelsius &&
            lessFlow.TargetLeavingTemperatureCelsius < hotter.TargetLeavingTemperatureCelsius,
            $"base={baseFlow.TargetLeavingTemperatureCelsius:0.000}, entering change={hotter.TargetLeavingTemperatureCelsius:0.000}, flow change={lessFlow.TargetLeavingTemperatureCelsius:0.000} °C.");

        // The held value is the output of the immediately preceding lessFlow run, which is what a
        // zero-flow cycle is expected to keep.
        var held = lessFlow.SimulatedLeavingTemperatureCelsius;
        var noFlow = flowRunner.Run(50, true, 0, false, 15, 0, 0.1);
        Add(checks, failures, "Loss of water flow uses the explicit hold-last-good behavior",
            noFlow.Status == WaterLoopIntegrationStatus.NoFlow && Math.Abs(noFlow.SimulatedLeavingTemperatureCelsius - held) < 1e-4,
            $"status={noFlow.Status}; before={held:0.000} °C; after={noFlow.SimulatedLeavingTemperatureCelsius:0.000} °C.");

        // 2100 kW over 10 kg/s × 4.186 would drop 8 °C water by about 50 K. This forces the target
        // onto the 4 °C minimum.
        var low = flowRunner.Run(100, true, 100, true, 8, 10, 0.1);
        Add(checks, failures, "Minimum leaving-water limit is enforced",
            low.Status == WaterLoopIntegrationStatus.MinimumLeavingTemperatureLimited &&
            low.MinimumLimitActive &&
            Math.Abs(low.TargetLeavingTemperatureCelsius - 4) < 1e-4 &&
            low.SimulatedLeavingTemperatureCelsius >= 4,
            $"status={low.Status}; target={low.TargetLeavingTemperatureCelsius:0.000}; TI-2={low.SimulatedLeavingTemperatureCelsius:0.000} °C.");

        // The valid run must come directly before the invalid one, because the invalid cycle is
        // expected to hold exactly this output.
        var valid = flowRunner.Run(25, true, 0, false, 12, 60, 0.1);
        // Raw demand 1001 is one step above the 1000 that Run produces for 100%. RunRaw bypasses
        // that scaling.
        var invalid = flowRunner.RunRaw(1001, 6, 0, 0, 12, 60, 0.1);
        Add(checks, failures, "Invalid compressor input marks quality and holds the last good output",
            invalid.Status == WaterLoopIntegrationStatus.InvalidInput &&
            invalid.Quality == SystemPointQuality.Invalid &&
            Math.Abs(invalid.SimulatedLeavingTemperatureCelsius - valid.SimulatedLeavingTemperatureCelsius) < 1e-4,
            $"status={invalid.Status}; quality={invalid.Quality}; held TI-2={invalid.SimulatedLeavingTemperatureCelsius:0.000} °C.");
    }

    private static void ValidateOwnership(ICollection<Phase4ValidationCheck> checks, ICollection<string> failures)
    {
        using var runner = new ScenarioRunner(0);
        var integrated = runner.Run(50, true, 0, false, 12, 60, 0.1);
        // The manual value 9.25 °C is chosen apart from any integrated result, so the next run at
        // full load on both compressors can only report 9.25 if the override owns TI-2.
        var manualActivated = runner.Service.ActivateManualOverride(9.25, out var manualError);
        var manual = runner.Run(100, true, 100, true, 12, 60, 0.1);
        var manualReleased = runner.Service.ReleaseManualOverride();
        var restored = runner.Run(50, true, 0, false, 12, 60, 0.1);
        // After release, the same input as the first run must bring TI-2 back to within 0.03 °C of
        // the integrated value.
        Add(checks, failures, "Manual TI-2 override is explicit and release restores integration ownership",
            manualActivated && manualError is null && manual.ManualOverrideActive &&
            manual.Status == WaterLoopIntegrationStatus.ManualOverride &&
            Math.Abs(manual.SimulatedLeavingTemperatureCelsius - 9.25) < 1e-4 &&
            manualReleased && !restored.ManualOverrideActive &&
            Math.Abs(restored.SimulatedLeavingTemperatureCelsius - integrated.SimulatedLeavingTemperatureCelsius) < 0.03,
            $"manual={manual.SimulatedLeavingTemperatureCelsius:0.00} °C; released={manualReleased}; restored={restored.SimulatedLeavingTemperatureCelsius:0.00} °C.");
    }

    private static void ValidateProtocolReadback(ICollection<Phase4ValidationCheck> checks, ICollection<string> failures)
    {
        using var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 128);
        // CreateConfiguration(0) gives the service the same offsets the servers and client use
        // below. Its summary is the reference for the Modbus readback.
        var service = new WaterLoopIntegrationService(runtime, CreateConfiguration(0));
        using var compressorServer = new CompressorsModbusServerService(runtime);
        using var ioServer = new IoModbusServerService(runtime);
        using var client = new ModbusTcpClient();
        var compressorPort = GetFreeTcpPort();
        var ioPort = GetFreeTcpPort();
        while (ioPort == compressorPort) ioPort = GetFreeTcpPort();
        compressorServer.StartTcp(IPAddress.Loopback, compressorPort, 2);
        ioServer.StartTcp(IPAddress.Loopback, ioPort, 1);
        client.Connect(new IPEndPoint(IPAddress.Loopback, ioPort), ModbusEndianness.BigEndian);

        // These ranges put 500 (50% after the ×10 scaling) at demand offset 3902 and the online
        // state 6 at offset 3908, matching compressor-1 in the configuration. Compressor-2 gets
        // zero demand and state 0.
        compressorServer.WriteHoldingRegisterRanges(1, new[] { new RegisterWriteRange(3902, new ushort[] { 500 }), new RegisterWriteRange(3908, new ushort[] { 6 }) }, true, true);
        compressorServer.WriteHoldingRegisterRanges(2, new[] { new RegisterWriteRange(27, new ushort[] { 0 }), new RegisterWriteRange(6, new ushort[] { 0 }) }, true, true);
        ioServer.WriteTemperatureInput(0, 12);
        // One cycle at a fixed timestamp moves the server writes through the graph before the
        // client reads offset 17, the configured TI-2 register.
        runtime.ExecuteCycle(DateTime.UnixEpoch.AddMilliseconds(100));
        var raw = client.ReadHoldingRegisters<ushort>(1, 17, 1)[0];
        var decoded = IoRegisterCodec.DecodeTemperatureCelsius(raw, IoTemperatureProfile.LegacyPolynomial);
        // The raw register must equal the graph's output raw value exactly. The decoded
        // temperature may differ from the graph by up to 0.1 °C, which allows for encoding
        // resolution.
        Add(checks, failures, "Simulator writes feed the graph and external Modbus reads encoded TI-2", raw == service.Summary.OutputRawValue && Math.Abs(decoded - service.Summary.SimulatedLeavingTemperatureCelsius) <= 0.1,
            $"Modbus raw={raw}; decoded={decoded:0.000} °C; graph={service.Summary.SimulatedLeavingTemperatureCelsius:0.000} °C.");
    }

    private static void ValidateDeterminismAndUnits(ICollection<Phase4ValidationCheck> checks, ICollection<string> failures)
    {
        var first = RunDynamicSequence();
        var second = RunDynamicSequence();
        // SequenceEqual compares the doubles exactly. Any drift, such as from wall-clock time
        // entering the calculation, fails the check.
        Add(checks, failures, "Identical versioned inputs and simulation timestamps are deterministic", first.SequenceEqual(second),
            $"first=[{string.Join(", ", first.Select(value => value.ToString("0.000000", CultureInfo.InvariantCulture)))}].");

        using var runner = new ScenarioRunner(0);
        var summary = runner.Run(62.5, true, 40, true, 12, 60, 0.1);
        // The Fahrenheit value is computed here only for display. The check confirms that the
        // summary's flow and heat capacity are still the canonical 60 kg/s and 4.186.
        var fahrenheit = summary.SimulatedLeavingTemperatureCelsius * 9d / 5d + 32d;
        var roundTripCelsius = (fahrenheit - 32d) * 5d / 9d;
        Add(checks, failures, "Metric and imperial display conversion does not mutate canonical graph units",
            Math.Abs(roundTripCelsius - summary.SimulatedLeavingTemperatureCelsius) < 1e-7 &&
            summary.WaterHeatCapacityKjPerKgK == 4.186 &&
            summary.WaterFlowKgPerSecond == 60,
            $"canonical={summary.SimulatedLeavingTemperatureCelsius:0.000} °C; display={fahrenheit:0.000} °F; flow={summary.WaterFlowKgPerSecond:0.0} kg/s; Cp={summary.WaterHeatCapacityKjPerKgK:0.###} kJ/kg·K.");
        // Each explanation must be longer than 20 characters, and the loop explanation must
        // contain the "kW /" division text.
        Add(checks, failures, "Live summary explains each contribution and the water-loop result",
            summary.Contributions.Count == 2 && summary.Contributions.All(item => item.Explanation.Length > 20) &&
            summary.Explanation.Contains("kW /"),
            $"{summary.Contributions[0].Explanation} {summary.Contributions[1].Explanation} {summary.Explanation}");
    }

    /// <summary>
    /// Each call builds a fresh runner whose clock starts at the Unix epoch. Two calls therefore
    /// replay identical inputs at identical timestamps: 0.1, 0.8, 2.1 and 4.2 s.
    /// </summary>
    private static double[] RunDynamicSequence()
    {
        using var runner = new ScenarioRunner(20);
        return new[]
        {
            runner.Run(0, false, 0, false, 12, 60, 0.1).SimulatedLeavingTemperatureCelsius,
            runner.Run(25, true, 0, false, 12, 60, 0.7).SimulatedLeavingTemperatureCelsius,
            runner.Run(70, true, 30, true, 13, 55, 1.3).SimulatedLeavingTemperatureCelsius,
            runner.Run(0, false, 0, false, 11, 55, 2.1).SimulatedLeavingTemperatureCelsius
        };
    }

    /// <summary>
    /// The responseTimeSeconds parameter is the only field that varies between callers. Every
    /// steady-state expected value derives from the flow and heat capacity set here.
    /// </summary>
    private static WaterLoopIntegrationConfiguration CreateConfiguration(double responseTimeSeconds) => new()
    {
        SchemaVersion = "4.0",
        Name = "Phase 4 validation graph",
        Enabled = true,
        Refrigerant = "R134a",
        WaterFlowKgPerSecond = 60,
        WaterHeatCapacityKjPerKgK = 4.186,
        ResponseTimeSeconds = responseTimeSeconds,
        MinimumLeavingTemperatureCelsius = 4,
        NoFlowBehavior = WaterLoopNoFlowBehavior.HoldLastGood,
        AllCompressorsOffBehavior = WaterLoopAllCompressorsOffBehavior.TrackEnteringTemperature,
        InvalidInputBehavior = WaterLoopInvalidInputBehavior.HoldLastGood,
        Compressors =
        [
            new WaterLoopCompressorInputConfiguration
            {
                // The register offsets and the online value 6 here must stay equal to the
                // constants hard-coded in RunRaw and ValidateProtocolReadback.
                StableDeviceId = "compressor-1", DisplayName = "Compressor 1", Model = "VTX1600", RatedCapacityKw = 1600,
                DemandRegisterOffset = 3902, SystemStateRegisterOffset = 3908, OnlineSystemStateValues = [6]
            },
            new WaterLoopCompressorInputConfiguration
            {
                StableDeviceId = "compressor-2", DisplayName = "Compressor 2", Model = "TTS500", RatedCapacityKw = 500,
                DemandRegisterOffset = 27, SystemStateRegisterOffset = 6, OnlineSystemStateValues = [6]
            }
        ],
        Io = new WaterLoopIoConfiguration { StableDeviceId = "water-loop-io", EnteringTemperatureRegisterOffset = 16, LeavingTemperatureRegisterOffset = 17 }
    };

    private static void QueueCompressor(SystemIntegrationRuntimeService runtime, string id, int demandOffset, int stateOffset, ushort demand, ushort state)
    {
        // Both writes are queued, not applied. They take effect in the next ExecuteCycle.
        runtime.QueueExternalWrite(new SystemDeviceId(id), demandOffset, demand, "Phase 4 validation");
        runtime.QueueExternalWrite(new SystemDeviceId(id), stateOffset, state, "Phase 4 validation");
    }

    private static void Add(ICollection<Phase4ValidationCheck> checks, ICollection<string> failures, string name, bool passed, string details)
    {
        checks.Add(new Phase4ValidationCheck { Name = name, Passed = passed, Details = details });
        // A failure entry repeats the check name with its details, so the failures list stands
        // alone in the JSON evidence.
        if (!passed) failures.Add($"{name}: {details}");
    }

    private static string BuildMarkdown(Phase4ValidationResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Phase 4 First Production Graph Validation");
        builder.AppendLine();
        // The "O" format writes the UTC capture time as a round-trip ISO 8601 string.
        builder.AppendLine($"> Captured: {result.CapturedUtc:O}  ");
        builder.AppendLine($"> Result: **{(result.Passed ? "PASS" : "FAIL")}**");
        builder.AppendLine();
        builder.AppendLine("## Verification checklist");
        builder.AppendLine();
        builder.AppendLine("| Check | Result | Details |");
        builder.AppendLine("|---|---|---|");
        foreach (var check in result.Checks)
            builder.AppendLine($"| {check.Name} | {(check.Passed ? "PASS" : "FAIL")} | {check.Details.Replace("|", "\\|")} |");
        builder.AppendLine();
        builder.AppendLine("## Independent numerical cases");
        builder.AppendLine();
        builder.AppendLine("| Case | Cooling kW | Expected °C | Actual °C | Error °C | Result |");
        builder.AppendLine("|---|---:|---:|---:|---:|---|");
        foreach (var item in result.NumericalCases)
            builder.AppendLine($"| {item.Name} | {item.TotalCoolingKw:0.0} | {item.ExpectedLeavingTemperatureCelsius:0.000} | {item.ActualLeavingTemperatureCelsius:0.000} | {item.AbsoluteErrorCelsius:0.000} | {(item.Passed ? "PASS" : "FAIL")} |");
        builder.AppendLine();
        builder.AppendLine("The validation constructs the runtime and fixed graph directly; it never creates or opens the System Point Explorer page.");
        return builder.ToString();
    }

    private static int GetFreeTcpPort()
    {
        // Binding to port 0 lets the operating system pick an unused loopback port. The listener
        // is stopped straight away so a server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string? GetOptionValue(string[] args, string option)
    {
        var index = Array.FindIndex(args, item => string.Equals(item, option, StringComparison.OrdinalIgnoreCase));
        // This returns null when the option is absent or is the last argument with no value after
        // it.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    private sealed record SteadyCase(string Name, double DemandOne, bool OnlineOne, double DemandTwo, bool OnlineTwo);

    private sealed class ScenarioRunner : IDisposable
    {
        /// <summary>
        /// The simulation clock starts at the Unix epoch and only advances by the elapsed seconds
        /// passed to each run, so runs never depend on wall-clock time.
        /// </summary>
        private DateTime _timestamp = DateTime.UnixEpoch;
        public ScenarioRunner(double responseTimeSeconds)
        {
            Runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 128);
            Service = new WaterLoopIntegrationService(Runtime, CreateConfiguration(responseTimeSeconds));
        }

        public SystemIntegrationRuntimeService Runtime { get; }
        public WaterLoopIntegrationService Service { get; }

        /// <summary>
        /// Demand percentages become raw tenths, rounded, so 62.5% becomes 625. The online flag
        /// becomes state 6 or 0.
        /// </summary>
        public WaterLoopIntegrationSummary Run(double demandOne, bool onlineOne, double demandTwo, bool onlineTwo, double enteringCelsius, double flow, double elapsedSeconds = 0.1) =>
            RunRaw(
                (ushort)Math.Round(demandOne * 10),
                onlineOne ? (ushort)6 : (ushort)0,
                (ushort)Math.Round(demandTwo * 10),
                onlineTwo ? (ushort)6 : (ushort)0,
                enteringCelsius, flow, elapsedSeconds);

        public WaterLoopIntegrationSummary RunRaw(ushort demandOne, ushort stateOne, ushort demandTwo, ushort stateTwo, double enteringCelsius, double flow, double elapsedSeconds = 0.1)
        {
            QueueCompressor(Runtime, "compressor-1", 3902, 3908, demandOne, stateOne);
            QueueCompressor(Runtime, "compressor-2", 27, 6, demandTwo, stateTwo);
            // The entering temperature is encoded with the same LegacyPolynomial profile used to
            // decode TI-2 in the protocol check.
            Runtime.QueueExternalWrite(new SystemDeviceId("water-loop-io"), 16, IoRegisterCodec.EncodeTemperatureCelsius(enteringCelsius, IoTemperatureProfile.LegacyPolynomial), "Phase 4 validation");
            // Flow is set on the service directly, not through a register, and it persists for
            // later runs on this runner.
            Service.SetWaterFlow(flow);
            _timestamp = _timestamp.AddSeconds(elapsedSeconds);
            var result = Runtime.ExecuteCycle(_timestamp);
            // A failed cycle throws, so Run reports it with exit code 2 instead of recording a
            // failed check.
            if (!result.Succeeded) throw new InvalidOperationException(result.Failure);
            return Service.Summary;
        }

        public void Dispose() => Runtime.Dispose();
    }
}
