/*
 * Runs a command-line validation of the supervisory overview against live loopback Modbus servers
 * and writes JSON and Markdown evidence. Run parses the options and passes the soak length to
 * Validate. Validate publishes a two-compressor and I/O fixture and captures the overview while
 * the servers are stopped. It then starts both servers on free ports and drives external register
 * writes through one Modbus TCP client. WriteAndCommit is the step shared by the write check and
 * the soak: it advances a simulated clock, passed by reference, and executes runtime cycles until
 * the written value appears. Each check appends to one result, whose Passed flag comes from its
 * failure list at the end.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentModbus;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Validates the Phase 9 supervisory overview: connection health while the Modbus servers stop and
/// run, external Modbus Slave writes committed by the deterministic runtime, and a resource soak of
/// the write, cycle and overview capture loop.
/// </summary>
public sealed class SystemIntegrationPhase9ValidationCliService
{
    /// <summary>
    /// Matched as a whole argument by CanHandle, not as a prefix.
    /// </summary>
    private const string Command = "--validate-system-integration-phase9";
    /// <summary>
    /// Used only when neither soak option is given; at ten cycles a second this is 100 s of
    /// simulated time.
    /// </summary>
    private const int DefaultSoakCycles = 1_000;
    /// <summary>
    /// Number of timed writes whose 95th percentile decides the one-cycle check; also the list
    /// capacity.
    /// </summary>
    private const int WriteSamples = 200;
    /// <summary>
    /// Writes indented output with enums as names, so the JSON report reads like the Markdown one.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly SystemIntegrationSupervisoryService _supervisory;
    private readonly SystemIntegrationRuntimeService _runtime;
    private readonly SystemPointFoundationService _foundation;
    private readonly CompressorsModbusServerService _compressors;
    private readonly IoModbusServerService _io;

    public SystemIntegrationPhase9ValidationCliService(
        SystemIntegrationSupervisoryService supervisory,
        SystemIntegrationRuntimeService runtime,
        SystemPointFoundationService foundation,
        CompressorsModbusServerService compressors,
        IoModbusServerService io)
    {
        _supervisory = supervisory;
        _runtime = runtime;
        _foundation = foundation;
        _compressors = compressors;
        _io = io;
    }

    /// <summary>
    /// The command may appear anywhere in the arguments and must match exactly.
    /// </summary>
    public bool CanHandle(string[] args) => Array.IndexOf(args, Command) >= 0;

    public int Run(string[] args)
    {
        // Without --output-prefix the reports go under Reports/SystemIntegration/Phase9, stamped
        // to the second in local time.
        string prefix = Path.GetFullPath(ValidationCliArguments.GetOptionValue(args, "--output-prefix")
            ?? Path.Combine("Reports", "SystemIntegration", "Phase9", $"SupervisoryOverviewValidation_{DateTime.Now:yyyyMMdd_HHmmss}"));
        try
        {
            // GetFullPath makes the prefix absolute, so it has a directory part; the report files
            // share that prefix and differ only in extension.
            Directory.CreateDirectory(Path.GetDirectoryName(prefix)!);
            int soakCycles = ParseSoakCycles(ValidationCliArguments.GetOptionValue(args, "--soak-cycles"), ValidationCliArguments.GetOptionValue(args, "--soak-hours"));
            Phase9ValidationResult result = Validate(soakCycles);
            File.WriteAllText(prefix + ".json", JsonSerializer.Serialize(result, JsonOptions), Encoding.UTF8);
            File.WriteAllText(prefix + ".md", Markdown(result), Encoding.UTF8);
            Console.WriteLine("System Integration Phase 9 validation: " + (result.Passed ? "PASS" : "FAIL"));
            Console.WriteLine("Evidence: " + prefix + ".md");
            // Exit codes are 0 for pass, 1 when validation ran but failed, and 2 when an exception
            // escaped, which is also written to a .failure.txt file.
            return result.Passed ? 0 : 1;
        }
        catch (Exception ex)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(prefix)!);
            File.WriteAllText(prefix + ".failure.txt", ex.ToString(), Encoding.UTF8);
            Console.WriteLine(ex);
            return 2;
        }
    }

    /// <summary>
    /// --soak-cycles counts 100 ms cycles; --soak-hours gives simulated hours at ten cycles a
    /// second, so 0.5 h is 18,000 cycles. Cycles win when both are given, neither gives 1,000, and
    /// a value that is not a positive number is refused.
    /// </summary>
    private static int ParseSoakCycles(string? cycles, string? hours)
    {
        // --soak-cycles is checked first, so a bad cycles value throws even when a valid
        // --soak-hours is also given.
        if (cycles is not null)
            return int.TryParse(cycles, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) && count > 0
                ? count
                : throw new ArgumentException($"--soak-cycles must be a positive whole number, not '{cycles}'.");
        // Ceiling rounds partial cycles up, so 0.0001 h is 3.6 cycles and becomes 4; the 168 h cap
        // keeps the largest result, 6,048,000, well inside int.
        if (hours is not null)
            return double.TryParse(hours, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0 && value <= 168
                ? (int)Math.Ceiling(value * 36_000)
                : throw new ArgumentException($"--soak-hours must be a number of hours above 0 and up to 168, not '{hours}'.");
        return DefaultSoakCycles;
    }

    private Phase9ValidationResult Validate(int soakCycles)
    {
        var result = new Phase9ValidationResult();
        // Records every check and adds a name-prefixed line for each failing one; Passed is later
        // derived from that failure list alone.
        void Add(string name, bool passed, string evidence)
        {
            result.Checks.Add(new Phase9ValidationCheck(name, passed, evidence));
            if (!passed)
                result.Failures.Add(name + ": " + evidence);
        }

        // The fixture must be published before the first capture, since the overview's connections
        // and devices come from it.
        PublishFixture();
        var stopped = _supervisory.Capture();
        // Devices under the compressor connection only; the fixture's two compressors should give
        // exactly two.
        var compressorDevices = stopped.Connections
            .Where(item => item.StableId == SystemPointFoundationService.CompressorConnectionId.Value)
            .SelectMany(item => item.Devices).ToArray();
        Add("Overview lists the compressor and I/O boundaries with their devices",
            stopped.Connections.Count == 2 && compressorDevices.Length == 2
            && stopped.SearchEntries.Any(entry => entry.Kind == "Point"),
            $"connections={stopped.Connections.Count}; compressors={compressorDevices.Length}; search entries={stopped.SearchEntries.Count}.");
        // Runs before StartTcp, so both servers are still stopped; any other health in this
        // capture fails the check.
        Add("Stopped Modbus servers are reported as Stopped, never Online",
            stopped.Connections.All(item => item.Health == SupervisoryHealth.Stopped) && stopped.ActiveAlarmCount == 0,
            string.Join("; ", stopped.Connections.Select(item => $"{item.DisplayName}={item.Health}")) + $"; active alarms={stopped.ActiveAlarmCount}.");

        // Two separate draws can return the same free port, so the I/O port is redrawn until they
        // differ.
        int compressorPort = ValidationCliArguments.GetFreeTcpPort();
        int ioPort = ValidationCliArguments.GetFreeTcpPort();
        while (ioPort == compressorPort)
            ioPort = ValidationCliArguments.GetFreeTcpPort();
        // Started only after the stopped captures; the finally below stops both servers even if a
        // check or the client throws, and the exception then reaches Run's catch.
        _compressors.StartTcp(IPAddress.Loopback, compressorPort, 2);
        _io.StartTcp(IPAddress.Loopback, ioPort, 1);
        try
        {
            using var client = new ModbusTcpClient();
            client.Connect(new IPEndPoint(IPAddress.Loopback, compressorPort), ModbusEndianness.BigEndian);
            // The simulated clock starts at the Unix epoch and is shared by reference through
            // every write and soak cycle, so runtime timestamps keep rising by 100 ms across both
            // phases.
            DateTime timestamp = DateTime.UnixEpoch;

            var writeDurations = new List<double>(WriteSamples);
            bool allCommitted = true;
            for (int sample = 1; sample <= WriteSamples; sample++)
            {
                // Values 101 to 300 each differ from the one before, so a match cannot come from a
                // stale register.
                var (committed, milliseconds) = WriteAndCommit(client, (ushort)(100 + sample), ref timestamp);
                allCommitted &= committed;
                writeDurations.Add(milliseconds);
            }
            // The percentile is over wall-clock milliseconds from write to commit, not over
            // simulated time.
            result.ExternalWriteP95Milliseconds = Phase0MetricSummary.FromSamples(writeDurations).P95;
            Add("External Modbus Slave writes reach the runtime image within one 100 ms cycle",
                allCommitted && result.ExternalWriteP95Milliseconds < 100,
                $"{WriteSamples} writes to compressor 1 register 3902; committed={allCommitted}; p95={result.ExternalWriteP95Milliseconds:F3} ms.");

            // Captured after the writes have gone through, while both servers are still running.
            var running = _supervisory.Capture();
            Add("Running Modbus servers leave the Stopped state in the overview",
                running.Connections.All(item => item.Health != SupervisoryHealth.Stopped),
                string.Join("; ", running.Connections.Select(item => $"{item.DisplayName}={item.Health}")) + ".");

            // The soak reuses the connected client and continues the simulated clock from the
            // write phase.
            result.Soak = RunSoak(client, soakCycles, ref timestamp);
            Add("Resource soak keeps memory, handles and cycle time bounded",
                result.Soak.Passed,
                $"{result.Soak.Cycles:N0} cycles in {result.Soak.ElapsedSeconds:F1} s; managed growth={result.Soak.MemoryDeltaBytes / 1024.0:F1} KiB; " +
                $"handles={result.Soak.HandleDelta:+0;-0;0}; p95={result.Soak.P95Milliseconds:F3} ms; max={result.Soak.MaximumMilliseconds:F3} ms.");
        }
        finally
        {
            _compressors.Stop();
            _io.Stop();
        }

        result.CapturedUtc = DateTime.UtcNow;
        // Any one failed check fails the run, which Run turns into exit code 1.
        result.Passed = result.Failures.Count == 0;
        return result;
    }

    /// <summary>
    /// Publishes a VTX1600 as compressor 1, a TTS500 as compressor 2 and a seeded I/O image, so the
    /// overview has both boundaries populated.
    /// </summary>
    private void PublishFixture()
    {
        var now = DateTime.UtcNow;
        foreach (var (number, family, model, catalog) in new (int, string, string, CompressorPointCatalog)[]
                 {
                     (1, "VT", "VTX1600", new VTPointCatalog()),
                     (2, "TT", "TTS500", new TTPointCatalog())
                 })
        {
            // The unit id is the compressor number, so compressor 1 answers on unit 1, the unit
            // the validation client writes to.
            _foundation.PublishCompressor(number, family, model, (byte)number, catalog,
                new Dictionary<string, RuntimePointObservation>
                {
                    ["Demand"] = new(0.0, RuntimePointSource.ActiveSimulationModeOutput, "Phase9Seed", now),
                    ["SystemState"] = new(0, RuntimePointSource.ActiveSimulationModeOutput, "Phase9Seed", now)
                });
        }
        _foundation.PublishIo(new ModbusDataSnapshot(
            new double[12], new bool[12], new double[] { 12, 7, 0, 0, 0, 0, 0, 0 }, new double[8], new bool[24]));
    }

    /// <summary>
    /// One external write cycle: the client writes, then runtime cycles run, 100 ms of simulated
    /// time apart, until the committed image holds the value. Protocol writes are queued on server
    /// threads, so a few cycles may pass before the write is drained; after a second it counts as
    /// not committed.
    /// </summary>
    private (bool Committed, double Milliseconds) WriteAndCommit(ModbusTcpClient client, ushort value, ref DateTime timestamp)
    {
        var compressorOne = SystemPointFoundationService.GetCompressorDeviceId(1);
        var stopwatch = Stopwatch.StartNew();
        // Unit 1, register 3902 on compressor 1; the stopwatch is already running, so the write's
        // own round trip counts toward the result.
        client.WriteSingleRegister(1, 3902, value);
        while (true)
        {
            // Each pass advances simulated time by one cycle before executing it, so the first
            // comparison already follows one runtime cycle.
            timestamp = timestamp.AddMilliseconds(100);
            _runtime.ExecuteCycle(timestamp);
            if (_runtime.CaptureRegisterSnapshot().Devices[compressorOne][3902] == value)
                return (true, stopwatch.Elapsed.TotalMilliseconds);
            // Checked after the cycle and comparison, so a write that lands just after one second
            // still gets one last cycle before timing out.
            if (stopwatch.ElapsedMilliseconds > 1_000)
                return (false, stopwatch.Elapsed.TotalMilliseconds);
            // Yields briefly so server threads can queue the write before the next cycle drains
            // it.
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Each soak cycle is an external write committed by the runtime followed by an overview
    /// capture. Memory is compared after full collections; the limits are 16 MiB of managed growth,
    /// 16 operating-system handles and a 100 ms cycle at the 95th percentile.
    /// </summary>
    private Phase9SoakResult RunSoak(ModbusTcpClient client, int cycles, ref DateTime timestamp)
    {
        using var process = Process.GetCurrentProcess();
        // A full collection before and after makes the delta reflect retained memory rather than
        // garbage awaiting collection.
        long memoryBefore = GC.GetTotalMemory(forceFullCollection: true);
        // Process caches its counters, so Refresh is called before each HandleCount read.
        process.Refresh();
        int handlesBefore = process.HandleCount;
        var durations = new List<double>(cycles);
        bool allCommitted = true;
        var total = Stopwatch.StartNew();
        for (int cycle = 0; cycle < cycles; cycle++)
        {
            // Per-cycle time covers both the committed write and the overview capture.
            var stopwatch = Stopwatch.StartNew();
            // Values run through 1000 to 1999, outside the write phase's 101 to 300, and
            // consecutive values always differ, including the wrap from 1999 back to 1000.
            var (committed, _) = WriteAndCommit(client, (ushort)(cycle % 1000 + 1000), ref timestamp);
            allCommitted &= committed;
            _supervisory.Capture();
            durations.Add(stopwatch.Elapsed.TotalMilliseconds);
        }
        total.Stop();
        long memoryDelta = GC.GetTotalMemory(forceFullCollection: true) - memoryBefore;
        process.Refresh();
        int handleDelta = process.HandleCount - handlesBefore;
        double p95 = Phase0MetricSummary.FromSamples(durations).P95;
        // All four limits must hold together. The handle limit is inclusive, while the memory and
        // p95 limits are strict. Max throws on an empty list, hence the guard that gives 0.
        return new Phase9SoakResult(
            allCommitted && memoryDelta < 16 * 1024 * 1024 && handleDelta <= 16 && p95 < 100,
            cycles,
            total.Elapsed.TotalSeconds,
            memoryDelta,
            handleDelta,
            p95,
            durations.Count == 0 ? 0 : durations.Max());
    }




    private static string Markdown(Phase9ValidationResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# System Integration Phase 9 — Supervisory Overview Validation\n");
        // Two trailing spaces before the newline force a Markdown line break inside the quote
        // block.
        builder.AppendLine($"> Captured: {result.CapturedUtc:O}  \n> Result: **{(result.Passed ? "PASS" : "FAIL")}**\n");
        builder.AppendLine($"- External write cycle p95: {result.ExternalWriteP95Milliseconds:F3} ms");
        // The format +0;-0;0 shows the handle delta with its sign, as +3, -2 or 0.
        builder.AppendLine($"- Soak: {result.Soak.Cycles:N0} cycles in {result.Soak.ElapsedSeconds:F1} s; p95 {result.Soak.P95Milliseconds:F3} ms; max {result.Soak.MaximumMilliseconds:F3} ms; managed growth {result.Soak.MemoryDeltaBytes / 1024.0:F1} KiB; handles {result.Soak.HandleDelta:+0;-0;0}\n");
        builder.AppendLine("| Check | Result | Evidence |\n|---|---|---|");
        foreach (var check in result.Checks)
            builder.AppendLine($"| {check.Name} | {(check.Passed ? "PASS" : "FAIL")} | {check.Evidence.Replace("|", "\\|")} |");
        return builder.ToString();
    }
}
