/*
 * Handles one command-line flag: it loads a sample-system JSON, starts an in-process Modbus TCP
 * server per connection on a free loopback port, and connects a client to each. A fixed 100 ms
 * cycle then runs until the requested duration has passed. Each cycle writes compressor registers
 * on the server side, reads them back over TCP and reads each I/O span, recording timings,
 * mismatches and errors, and roughly once a second it samples process CPU and memory. Afterwards
 * it captures final values, summarizes the samples into named checks, and writes JSON and Markdown
 * reports at the output prefix.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentModbus;

namespace TelteRex.Services;

/// <summary>
/// Captures the Phase 0 baseline: runs a sample system of compressor and I/O servers on loopback
/// Modbus TCP and records request latency, compressor synchronization time and process resources.
/// Later phases read the request-latency p95 figures as their regression baseline.
/// </summary>
public sealed class SystemIntegrationBaselineCliService
{
    private const string Command = "--capture-system-integration-baseline";
    /// <summary>
    /// 1800 s is both the default duration and the threshold for marking a run as full.
    /// </summary>
    private const double ThirtyMinutesSeconds = 30 * 60;
    /// <summary>
    /// The loop sleeps off whatever is left of this period; a cycle that overruns starts the next
    /// at once with no catch-up.
    /// </summary>
    private static readonly TimeSpan CyclePeriod = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// The same options read the sample system and write the result, so enums are text and property
    /// names ignore case in both.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The command flag is matched with case-sensitive equality anywhere in the arguments.
    /// </summary>
    public bool CanHandle(string[] args) => Array.IndexOf(args, Command) >= 0;

    public int Run(string[] args)
    {
        // Without --output-prefix the reports go under Reports/SystemIntegration/Phase0 as
        // SystemIntegrationBaseline_20260715, the file the runtime validation reads its baseline from.
        string prefix = Path.GetFullPath(ValidationCliArguments.GetOptionValue(args, "--output-prefix")
            ?? Path.Combine("Reports", "SystemIntegration", "Phase0", "SystemIntegrationBaseline_20260715"));
        try
        {
            // A missing --sample-system throws inside the try, so it ends as exit code 2 with the
            // message printed.
            string samplePath = Path.GetFullPath(ValidationCliArguments.GetOptionValue(args, "--sample-system")
                ?? throw new ArgumentException("--sample-system with a sample-system JSON path is required."));
            double durationSeconds = GetDurationSeconds(args);
            Phase0SampleSystemDefinition sample = LoadSampleSystem(samplePath);
            Phase0BaselineResult result = Capture(sample, samplePath, durationSeconds, prefix);
            // The output directory is created only after a capture completes, so a failed load or
            // capture writes no report.
            Directory.CreateDirectory(Path.GetDirectoryName(prefix)!);
            File.WriteAllText(prefix + ".json", JsonSerializer.Serialize(result, JsonOptions));
            File.WriteAllText(prefix + ".md", BuildMarkdown(result));
            Console.WriteLine($"System Integration Phase 0 baseline: {(result.Passed ? "PASS" : "FAIL")}");
            Console.WriteLine($"Markdown report: {prefix}.md");
            Console.WriteLine($"JSON evidence: {prefix}.json");
            // Exit codes: 0 pass, 1 a completed run with failed checks, 2 an exception.
            return result.Passed ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"System Integration Phase 0 baseline failed: {ex.Message}");
            return 2;
        }
    }

    /// <summary>
    /// A missing --duration-seconds runs the full thirty minutes; a value that is not a positive
    /// number is refused rather than silently replaced.
    /// </summary>
    private static double GetDurationSeconds(string[] args)
    {
        string? text = ValidationCliArguments.GetOptionValue(args, "--duration-seconds");
        if (text is null)
            return ThirtyMinutesSeconds;
        // Parsed with the invariant culture, so "1.5" is one and a half seconds anywhere; "0",
        // "-5", "NaN" or "abc" throw instead.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
               && value > 0 && double.IsFinite(value)
            ? value
            : throw new ArgumentException($"--duration-seconds must be a positive number of seconds, not '{text}'.");
    }

    /// <summary>
    /// Each connection is a compressor server (units numbered from 1) or an I/O module server
    /// holding a single unit.
    /// </summary>
    private static Phase0SampleSystemDefinition LoadSampleSystem(string path)
    {
        // Rules are checked in order and the first broken one throws, so a report names a single
        // problem.
        if (!File.Exists(path))
            throw new FileNotFoundException($"Sample system '{path}' does not exist.", path);
        var sample = JsonSerializer.Deserialize<Phase0SampleSystemDefinition>(File.ReadAllText(path), JsonOptions)
                     ?? throw new InvalidDataException($"Sample system '{path}' is empty.");
        if (sample.Connections.Count == 0)
            throw new InvalidDataException("The sample system defines no connections.");
        foreach (var connection in sample.Connections)
        {
            // The kind match is case-sensitive: "compressor" is refused.
            if (connection.DeviceKind is not ("Compressor" or "IoModule"))
                throw new InvalidDataException($"Connection '{connection.Name}' has device kind '{connection.DeviceKind}'; use Compressor or IoModule.");
            if (connection.Devices.Count == 0)
                throw new InvalidDataException($"Connection '{connection.Name}' has no devices.");
            if (connection.DeviceKind == "IoModule" && connection.Devices.Count != 1)
                throw new InvalidDataException($"I/O connection '{connection.Name}' must hold exactly one module.");
            // Unit ids must be unique within a connection; the same id on different connections is
            // allowed.
            if (connection.Devices.Select(device => device.UnitId).Distinct().Count() != connection.Devices.Count)
                throw new InvalidDataException($"Connection '{connection.Name}' repeats a unit id.");
            if (connection.Devices.Any(device => device.UnitId == 0 || device.RegisterCount <= 0))
                throw new InvalidDataException($"Connection '{connection.Name}' has a device with unit id 0 or no registers to poll.");
        }
        return sample;
    }

    private static Phase0BaselineResult Capture(
        Phase0SampleSystemDefinition sample,
        string samplePath,
        double durationSeconds,
        string prefix)
    {
        // DecisionReference records only the JSON file name, not its directory.
        var result = new Phase0BaselineResult
        {
            StartedUtc = DateTime.UtcNow,
            RequestedDurationSeconds = durationSeconds,
            DecisionReference = Path.GetFileName(prefix) + ".json",
            SampleSystemPath = samplePath,
            SampleSystemName = sample.Name,
            Refrigerant = sample.Refrigerant,
            ProcessorCount = Environment.ProcessorCount,
            MachineName = Environment.MachineName,
            OsVersion = RuntimeInformation.OSDescription,
            Framework = RuntimeInformation.FrameworkDescription,
            ApplicationVersion = typeof(SystemIntegrationBaselineCliService).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? typeof(SystemIntegrationBaselineCliService).Assembly.GetName().Version?.ToString()
                ?? string.Empty
        };

        // Both lists exist before the try, and each entry is added before its server starts, so
        // the finally disposes everything created even if a later connection fails.
        var compressorServers = new List<(Phase0SampleConnectionDefinition Connection, CompressorsModbusServerService Server, ModbusTcpClient Client)>();
        var ioServers = new List<(Phase0SampleDeviceDefinition Device, IoModbusServerService Server, ModbusTcpClient Client)>();
        try
        {
            foreach (var connection in sample.Connections)
            {
                int port = ValidationCliArguments.GetFreeTcpPort();
                var client = new ModbusTcpClient();
                if (connection.DeviceKind == "Compressor")
                {
                    var server = new CompressorsModbusServerService();
                    compressorServers.Add((connection, server, client));
                    // The compressor server is started with the highest unit id among the
                    // connection's devices.
                    server.StartTcp(IPAddress.Loopback, port, connection.Devices.Max(device => device.UnitId));
                }
                else
                {
                    var server = new IoModbusServerService();
                    ioServers.Add((connection.Devices[0], server, client));
                    server.StartTcp(IPAddress.Loopback, port, connection.Devices[0].UnitId);
                }
                // The client is connected with big-endian word order.
                client.Connect(new IPEndPoint(IPAddress.Loopback, port), ModbusEndianness.BigEndian);
            }
            RunWorkload(result, compressorServers, ioServers);
        }
        finally
        {
            foreach (var entry in compressorServers) { entry.Client.Dispose(); entry.Server.Dispose(); }
            foreach (var entry in ioServers) { entry.Client.Dispose(); entry.Server.Dispose(); }
        }

        result.CompletedUtc = DateTime.UtcNow;
        // Fullness is judged on the measured duration, so an early exit cannot count as a full
        // run.
        result.IsFullThirtyMinuteRun = result.ActualDurationSeconds >= ThirtyMinutesSeconds;
        result.Passed = result.Failures.Count == 0;
        if (!result.IsFullThirtyMinuteRun)
            result.Notes.Add($"Shortened run of {result.ActualDurationSeconds:F1} s; a full baseline runs thirty minutes.");
        result.Notes.Add("The dispatcher round trip is not sampled: the command-line run has no running UI dispatcher.");
        return result;
    }

    /// <summary>
    /// Every 100 ms cycle the simulator side writes a fresh value pattern into each compressor's
    /// polled registers (timed as compressor synchronization), then the client reads each device's
    /// span back over TCP (timed as request latency) and checks it sees the written pattern.
    /// </summary>
    private static void RunWorkload(
        Phase0BaselineResult result,
        IReadOnlyList<(Phase0SampleConnectionDefinition Connection, CompressorsModbusServerService Server, ModbusTcpClient Client)> compressorServers,
        IReadOnlyList<(Phase0SampleDeviceDefinition Device, IoModbusServerService Server, ModbusTcpClient Client)> ioServers)
    {
        var compressorLatencies = new List<double>();
        var ioLatencies = new List<double>();
        var synchronization = new List<double>();
        int compressorMismatches = 0;
        int requestErrors = 0;
        string firstError = string.Empty;

        using var process = Process.GetCurrentProcess();
        TimeSpan lastCpu = process.TotalProcessorTime;
        double lastSampleSeconds = 0;
        var clock = Stopwatch.StartNew();
        SampleResources(result, process, clock.Elapsed.TotalSeconds, 0);

        // The duration is checked only at the start of a cycle, so a run can overshoot by up to
        // one cycle; the counter starts at 1 and seeds the patterns.
        for (int cycle = 1; clock.Elapsed.TotalSeconds < result.RequestedDurationSeconds; cycle++)
        {
            var cycleStart = clock.Elapsed;
            foreach (var (connection, server, client) in compressorServers)
            {
                foreach (var device in connection.Devices)
                {
                    // Values wrap at 65536; e.g. cycle 7 with start address 100 and three
                    // registers gives {100: 7, 101: 8, 102: 9}.
                    var pattern = Enumerable.Range(0, device.RegisterCount)
                        .ToDictionary(index => device.StartAddress + index, index => unchecked((ushort)(cycle + index)));
                    // Synchronization time covers the server-side write plus the read-back of the
                    // same addresses, with no TCP involved.
                    var sync = Stopwatch.StartNew();
                    server.WriteHoldingRegisters(device.UnitId, pattern, performVtBulkReading: false);
                    server.ReadHoldingRegisters(device.UnitId, pattern.Keys);
                    sync.Stop();
                    synchronization.Add(sync.Elapsed.TotalMilliseconds);
                    try
                    {
                        var request = Stopwatch.StartNew();
                        ushort[] read = client.ReadHoldingRegisters<ushort>(device.UnitId, device.StartAddress, device.RegisterCount).ToArray();
                        request.Stop();
                        compressorLatencies.Add(request.Elapsed.TotalMilliseconds);
                        // The TCP read is compared element by element with the pattern's values;
                        // any difference counts once per read.
                        if (!read.SequenceEqual(pattern.Values))
                            compressorMismatches++;
                    }
                    catch (Exception ex) when (ex is IOException or SocketException or ModbusException or TimeoutException)
                    {
                        requestErrors++;
                        if (firstError.Length == 0) firstError = $"{device.Name}: {ex.Message}";
                    }
                }
            }
            foreach (var (device, server, client) in ioServers)
            {
                // Temperature input 0 steps through 20.0 to 20.9, e.g. cycle 13 gives 20 + 3 × 0.1
                // = 20.3.
                server.WriteTemperatureInput(0, 20 + cycle % 10 * 0.1);
                try
                {
                    var request = Stopwatch.StartNew();
                    // The I/O reply is only timed; its content is not checked.
                    client.ReadHoldingRegisters<ushort>(device.UnitId, device.StartAddress, device.RegisterCount);
                    request.Stop();
                    ioLatencies.Add(request.Elapsed.TotalMilliseconds);
                }
                catch (Exception ex) when (ex is IOException or SocketException or ModbusException or TimeoutException)
                {
                    requestErrors++;
                    if (firstError.Length == 0) firstError = $"{device.Name}: {ex.Message}";
                }
            }

            // Resources are read about once a second; CPU is the process share of all processors
            // since the previous reading.
            double now = clock.Elapsed.TotalSeconds;
            if (now - lastSampleSeconds >= 1)
            {
                process.Refresh();
                TimeSpan cpu = process.TotalProcessorTime;
                // E.g. 0.4 s of CPU over 2 s on 4 processors gives 0.4 / (2 × 4) × 100 = 5%.
                double cpuPercent = (cpu - lastCpu).TotalSeconds / ((now - lastSampleSeconds) * Environment.ProcessorCount) * 100;
                SampleResources(result, process, now, cpuPercent);
                lastCpu = cpu;
                lastSampleSeconds = now;
            }

            var remaining = CyclePeriod - (clock.Elapsed - cycleStart);
            if (remaining > TimeSpan.Zero)
                Thread.Sleep(remaining);
        }
        clock.Stop();
        result.ActualDurationSeconds = clock.Elapsed.TotalSeconds;

        // The servers are still running here because Capture disposes them only after this method
        // returns.
        foreach (var (connection, server, _) in compressorServers)
            foreach (var device in connection.Devices)
                result.CapturedCompressorRegisters[device.Name] = server.ReadHoldingRegisters(
                    device.UnitId, Enumerable.Range(device.StartAddress, device.RegisterCount));
        foreach (var (device, server, _) in ioServers)
            CaptureIoValues(result.CapturedIoValues, device.Name, server.ReadSnapshot());

        result.CompressorRequestLatencyMs = Phase0MetricSummary.FromSamples(compressorLatencies);
        result.IoRequestLatencyMs = Phase0MetricSummary.FromSamples(ioLatencies);
        result.CompressorSynchronizationMs = Phase0MetricSummary.FromSamples(synchronization);
        result.ResourceSummary = Summarize(result.ResourceSamples);

        int compressorDevices = compressorServers.Sum(entry => entry.Connection.Devices.Count);
        Add(result, "Every Modbus request completes", requestErrors == 0,
            $"errors={requestErrors}{(firstError.Length > 0 ? "; first: " + firstError : string.Empty)}.");
        Add(result, "Compressor requests return the registers the simulator wrote", compressorMismatches == 0,
            $"{compressorLatencies.Count:N0} reads from {compressorDevices} compressors; mismatches={compressorMismatches}.");
        // A device kind with no devices passes its half of this check.
        Add(result, "Each polled device produced latency samples",
            (compressorDevices == 0 || compressorLatencies.Count > 0) && (ioServers.Count == 0 || ioLatencies.Count > 0),
            $"compressor samples={compressorLatencies.Count:N0}; I/O samples={ioLatencies.Count:N0}.");
    }

    /// <summary>
    /// Memory figures come from the process state as of the last Refresh.
    /// </summary>
    private static void SampleResources(Phase0BaselineResult result, Process process, double elapsedSeconds, double cpuPercent) =>
        result.ResourceSamples.Add(new Phase0ResourceSample
        {
            TimestampUtc = DateTime.UtcNow,
            ElapsedSeconds = elapsedSeconds,
            CpuPercent = cpuPercent,
            WorkingSetBytes = process.WorkingSet64,
            PrivateMemoryBytes = process.PrivateMemorySize64
        });

    /// <summary>
    /// The opening reading has no CPU interval, so the CPU mean and maximum use the later readings.
    /// </summary>
    private static Phase0ResourceSummary Summarize(IReadOnlyList<Phase0ResourceSample> samples)
    {
        // Skip(1) drops the opening zero reading; DefaultIfEmpty gives 0 when only that reading
        // exists. The opening sample always exists, so samples[0] is safe to index.
        var cpu = samples.Skip(1).Select(sample => sample.CpuPercent).DefaultIfEmpty(0).ToArray();
        return new Phase0ResourceSummary
        {
            SampleCount = samples.Count,
            MeanCpuPercent = cpu.Average(),
            MaxCpuPercent = cpu.Max(),
            InitialWorkingSetBytes = samples[0].WorkingSetBytes,
            FinalWorkingSetBytes = samples[^1].WorkingSetBytes,
            MaxWorkingSetBytes = samples.Max(sample => sample.WorkingSetBytes),
            InitialPrivateMemoryBytes = samples[0].PrivateMemoryBytes,
            FinalPrivateMemoryBytes = samples[^1].PrivateMemoryBytes,
            MaxPrivateMemoryBytes = samples.Max(sample => sample.PrivateMemoryBytes)
        };
    }

    /// <summary>
    /// Values are keyed by the module's point names, e.g. "water-loop-io/TemperatureInput1";
    /// digital states read 1 or 0.
    /// </summary>
    private static void CaptureIoValues(Dictionary<string, double> values, string deviceName, ModbusDataSnapshot snapshot)
    {
        // Numbering restarts at 1 for each kind, so keys run e.g. AnalogInput1, AnalogInput2.
        void AddAll(string kind, IEnumerable<double> channel)
        {
            int number = 1;
            foreach (double value in channel)
                values[$"{deviceName}/{kind}{number++}"] = value;
        }
        AddAll("AnalogOutput", snapshot.AnalogOutputs);
        AddAll("DigitalOutput", snapshot.DigitalOutputs.Select(state => state ? 1d : 0d));
        AddAll("TemperatureInput", snapshot.TemperatureInputs);
        AddAll("AnalogInput", snapshot.AnalogInputs);
        AddAll("DigitalInput", snapshot.DigitalInputs.Select(state => state ? 1d : 0d));
    }

    /// <summary>
    /// Each failure also goes into Failures as "name: details", which decides Passed.
    /// </summary>
    private static void Add(Phase0BaselineResult result, string name, bool passed, string details)
    {
        result.Checks.Add(new Phase0CheckResult { Name = name, Passed = passed, Details = details });
        if (!passed)
            result.Failures.Add($"{name}: {details}");
    }



    private static string BuildMarkdown(Phase0BaselineResult result)
    {
        // Every timing column is printed with four decimals.
        static string Metric(string name, Phase0MetricSummary metric) =>
            $"| {name} | {metric.SampleCount:N0} | {metric.Mean:F4} | {metric.P50:F4} | {metric.P95:F4} | {metric.P99:F4} | {metric.Maximum:F4} |";

        var markdown = new StringBuilder();
        markdown.AppendLine("# Phase 0 System Integration Baseline");
        markdown.AppendLine();
        markdown.AppendLine($"> Captured: {result.StartedUtc:O} to {result.CompletedUtc:O}  ");
        markdown.AppendLine($"> Result: **{(result.Passed ? "PASS" : "FAIL")}**");
        markdown.AppendLine();
        markdown.AppendLine($"- Sample system: {result.SampleSystemName} ({result.Refrigerant}) from `{result.SampleSystemPath}`");
        markdown.AppendLine($"- Duration: {result.ActualDurationSeconds:F1} s of {result.RequestedDurationSeconds:F1} s requested; full thirty-minute run: {(result.IsFullThirtyMinuteRun ? "yes" : "no")}");
        markdown.AppendLine($"- Machine: {result.MachineName}, {result.ProcessorCount} processors, {result.OsVersion}, {result.Framework}");
        markdown.AppendLine();
        markdown.AppendLine("## Timing (ms)");
        markdown.AppendLine();
        markdown.AppendLine("| Metric | Samples | Mean | P50 | P95 | P99 | Max |");
        markdown.AppendLine("|---|---:|---:|---:|---:|---:|---:|");
        markdown.AppendLine(Metric("Compressor request latency", result.CompressorRequestLatencyMs));
        markdown.AppendLine(Metric("I/O request latency", result.IoRequestLatencyMs));
        markdown.AppendLine(Metric("Compressor synchronization", result.CompressorSynchronizationMs));
        markdown.AppendLine(Metric("Dispatcher round trip", result.DispatcherRoundTripMs));
        markdown.AppendLine();
        markdown.AppendLine("## Resources");
        markdown.AppendLine();
        var resources = result.ResourceSummary;
        markdown.AppendLine($"- CPU: mean {resources.MeanCpuPercent:F1}%, max {resources.MaxCpuPercent:F1}% over {resources.SampleCount} samples");
        // Byte counts are divided by 1048576, the number of bytes in one MiB.
        markdown.AppendLine($"- Working set: {resources.InitialWorkingSetBytes / 1048576.0:F1} MiB initial, {resources.FinalWorkingSetBytes / 1048576.0:F1} MiB final, {resources.MaxWorkingSetBytes / 1048576.0:F1} MiB max");
        markdown.AppendLine($"- Private memory: {resources.InitialPrivateMemoryBytes / 1048576.0:F1} MiB initial, {resources.FinalPrivateMemoryBytes / 1048576.0:F1} MiB final, {resources.MaxPrivateMemoryBytes / 1048576.0:F1} MiB max");
        markdown.AppendLine();
        markdown.AppendLine("## Checks");
        markdown.AppendLine();
        markdown.AppendLine("| Check | Result | Details |");
        markdown.AppendLine("|---|---|---|");
        foreach (var check in result.Checks)
            markdown.AppendLine($"| {check.Name} | {(check.Passed ? "PASS" : "FAIL")} | {check.Details.Replace("|", "\\|")} |");
        if (result.Notes.Count > 0)
        {
            markdown.AppendLine();
            markdown.AppendLine("## Notes");
            markdown.AppendLine();
            foreach (var note in result.Notes)
                markdown.AppendLine($"- {note}");
        }
        return markdown.ToString();
    }
}
