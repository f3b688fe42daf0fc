/*
 * Runs a self-contained check suite for the compressor and I/O Modbus servers when the
 * command-line switch is present, and writes its outcome as a JSON file and a Markdown file that
 * share one output prefix. Validate drives the suite. It starts in-process loopback servers, talks
 * to them both directly and through a FluentModbus TCP client, and then calls the evidence, I/O,
 * integration, TT suction-limit and write-timing validators in a fixed order. Each step records a
 * named check through Add into two shared lists: every check, and the failures only. Many steps
 * depend on register values left by earlier steps, so reordering them changes what the later
 * checks see. Run maps the outcome to an exit code: 0 for all passed, 1 for any failed, 2 for an
 * exception.
 */
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentModbus;
using TelteRex.Models;
using System.Net;
using System.Net.Sockets;
using TelteRex.ViewModels;
namespace TelteRex.Services;
/// <summary>
/// Stateless apart from its constants and shared serializer options, so CanHandle and Run can be
/// called on any instance.
/// </summary>
public sealed class ModbusSynchronizationValidationCliService
{
    /// <summary>
    /// Matched by CanHandle through Array.IndexOf, which uses ordinary string equality, so the
    /// switch must appear with exactly this casing. GetOptionValue, by contrast, ignores case.
    /// </summary>
    private const string Command = "--validate-modbus-synchronization";
    /// <summary>
    /// Zero-based register offsets used both by the server API and by the FC03/FC06 client calls.
    /// The position offset is two above the target offset, so one three-register read from the
    /// target returns the target at index 0 and the position at index 2.
    /// </summary>
    private const int VtStagingTargetOffset = 8431;
    private const int VtStagingPositionOffset = 8433;
    /// <summary>
    /// The check writes a source address into this register, then runs PerformVtBulkReading and
    /// reads the mirrored value back from VtBulkValueOffset.
    /// </summary>
    private const int VtBulkAddressOffset = 4832;
    private const int VtBulkValueOffset = 4957;
    /// <summary>
    /// Indented JSON with enums written by name rather than as numbers, so the evidence file shows
    /// readable states and function codes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Returns true if any argument equals the command switch, wherever it appears in the array; an
    /// empty array yields false.
    /// </summary>
    public bool CanHandle(string[] args)
    {
        return Array.IndexOf(args, Command) >= 0;
    }
    /// <summary>
    /// Resolves the output prefix, runs the whole suite, writes both report files, prints a console
    /// summary and returns 0 for pass, 1 for fail or 2 for any thrown exception.
    /// </summary>
    public int Run(string[] args)
    {
        // A missing option, or the option given as the last argument with no value after it, both
        // fall back to the timestamped default below.
        var outputPrefix = GetOptionValue(args, "--output-prefix");
        if (outputPrefix is null)
        {
            // The default is relative to the current working directory and is stamped with local
            // time to the second, for example
            // Reports/ModbusSynchronization/ModbusSynchronizationValidation_20240101_120000.
            outputPrefix = Path.Combine(
                "Reports",
                "ModbusSynchronization",
                $"ModbusSynchronizationValidation_{DateTime.Now:yyyyMMdd_HHmmss}");
        }
        // Turning the prefix into a full path ensures GetDirectoryName below returns a real
        // directory instead of null or an empty string for a bare file name.
        outputPrefix = Path.GetFullPath(outputPrefix);
        try
        {
            // The same prefix is passed into Validate, which derives its evidence folders and CSV
            // file names from it, so every artefact of one run sits beside the two reports.
            var result = Validate(outputPrefix);
            // CreateDirectory does nothing if the directory already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPrefix)!);
            // The JSON and Markdown files differ only in extension, so the pair is found together
            // by prefix.
            var jsonPath = outputPrefix + ".json";
            File.WriteAllText(
                jsonPath,
                JsonSerializer.Serialize(result, JsonOptions));
            var markdownPath = outputPrefix + ".md";
            File.WriteAllText(markdownPath, BuildMarkdown(result));
            Console.WriteLine(
                $"Modbus synchronization validation: " +
                 $"{(result.Passed ? "PASS" : "FAIL")}");
            // Prints passed checks over total checks, for example 58/60, followed by the
            // synchronization counters in thousands-separated form.
            Console.WriteLine(
                $"Checks: {result.Checks.Count(item => item.Passed)}/" +
                $"{result.Checks.Count}");
            Console.WriteLine(
                $"Candidate writes: {result.Metrics.CandidateRegisterWriteCount:N0}");
            Console.WriteLine(
                $"Applied writes: {result.Metrics.AppliedRegisterWriteCount:N0}");
            Console.WriteLine(
                $"Skipped unchanged writes: " +
                $"{result.Metrics.SkippedUnchangedRegisterWriteCount:N0}");
            Console.WriteLine(
                $"Workload elapsed: " +
                $"{result.WorkloadElapsedMilliseconds:F2} ms");
            Console.WriteLine($"Markdown report: {markdownPath}");
            Console.WriteLine($"JSON evidence: {jsonPath}");
            // Exit code 1 means the suite completed but at least one check recorded a failure.
            return result.Passed ? 0 : 1;
        }
        catch (Exception exception)
        {
            // The whole exception, including its stack trace, goes to the console. If the
            // exception is thrown before the files are written, no report files exist.
            Console.WriteLine(
                $"Modbus synchronization validation failed: {exception}");
            return 2;
        }
    }
    /// <summary>
    /// Builds one compressor server with three units and runs the protocol checks against it in
    /// sequence. The register image persists between steps, so later checks rely on earlier writes;
    /// for example, the bulk-mirror check expects the position value 300 written by the staging
    /// step. The sub-validators after the main sequence create their own servers, so only this
    /// server's counters appear in Metrics, RequestCount and the workload figures.
    /// </summary>
    private static ModbusSynchronizationValidationResult Validate(
        string outputPrefix)
    {
        var checks = new List<ModbusSynchronizationValidationCheck>();
        var failures = new List<string>();
        // Declared before the client, so the client is disposed first when the method returns and
        // the server is disposed last.
        using var service = new CompressorsModbusServerService();
        using var client = new FluentModbus.ModbusTcpClient();
        // Port 0 is not used directly; a probed free port is needed because the client must
        // connect to a known number.
        var port = GetFreeTcpPort();
        // Three compressor units are served. Only one client connects here.
        service.StartTcp(IPAddress.Loopback, port, compressorCount: 3);
        // Enabled before the client connects so every client request is captured; the later
        // diagnostics check requires the record count to equal the server's total request count.
        service.SetRequestDiagnosticsEnabled(true);
        // Big-endian matches the Modbus wire order of 16-bit registers, so ushort values read back
        // as written.
        client.Connect(
            new IPEndPoint(IPAddress.Loopback, port),
            ModbusEndianness.BigEndian);
        // A direct service write, not a Modbus request, seeds registers 10 and 20 of unit 1 for
        // the read checks that follow.
        service.WriteHoldingRegisters(
            1,
            new Dictionary<int, ushort>
            {
                [10] = 1234,
                [20] = 5678
            });
        // The request contains a duplicate (20), a negative offset (-1) and an offset beyond the
        // image (100000). The check expects these to collapse to exactly the two valid distinct
        // addresses.
        var targeted = service.ReadHoldingRegisters(
            1,
            [20, 10, 20, -1, 100000]);
        Add(
            checks,
            failures,
            "Explicit reads return only requested valid addresses",
            targeted.Count == 2 &&
            targeted[10] == 1234 &&
            targeted[20] == 5678,
            $"count={targeted.Count}; r10={ValueOrMissing(targeted, 10)}; " +
            $"r20={ValueOrMissing(targeted, 20)}.");
        // An empty list and a null list are deliberately treated differently: empty must return
        // nothing, while null (next step) returns the full image.
        var emptyRequest = service.ReadHoldingRegisters(
            1,
            Array.Empty<int>());
        Add(
            checks,
            failures,
            "An explicitly empty requested-address set does not trigger a full scan",
            emptyRequest.Count == 0,
            $"count={emptyRequest.Count}.");
        // The null-forgiving operator only silences the nullable warning. The check expects a
        // 10,000-entry dictionary that still contains the seeded values.
        var legacySnapshot = service.ReadHoldingRegisters(1, null!);
        Add(
            checks,
            failures,
            "Null requested addresses retain the legacy 10,000-register diagnostic snapshot",
            legacySnapshot.Count == 10000 &&
            legacySnapshot[10] == 1234 &&
            legacySnapshot[20] == 5678,
            $"count={legacySnapshot.Count}; r10={ValueOrMissing(legacySnapshot, 10)}; " +
            $"r20={ValueOrMissing(legacySnapshot, 20)}.");
        // Counters are cumulative for the server's lifetime, so each check compares a before and
        // after capture. Only the delta caused by its own write matters.
        var beforeUnchanged =
            service.CaptureSynchronizationMetrics();
        // Both values equal what is already stored, so the check expects two skipped writes (one
        // per dictionary entry) and no applied writes.
        service.WriteHoldingRegisters(
            1,
            new Dictionary<int, ushort>
            {
                [10] = 1234,
                [20] = 5678
            });
        var afterUnchanged =
            service.CaptureSynchronizationMetrics();
        Add(
            checks,
            failures,
            "A repeated identical snapshot assigns no holding registers",
            afterUnchanged.AppliedRegisterWriteCount ==
                beforeUnchanged.AppliedRegisterWriteCount &&
            afterUnchanged.SkippedUnchangedRegisterWriteCount -
                beforeUnchanged.SkippedUnchangedRegisterWriteCount == 2,
            $"applied delta=" +
            $"{afterUnchanged.AppliedRegisterWriteCount - beforeUnchanged.AppliedRegisterWriteCount}; " +
            $"skipped delta=" +
            $"{afterUnchanged.SkippedUnchangedRegisterWriteCount - beforeUnchanged.SkippedUnchangedRegisterWriteCount}.");
        var beforeMixed =
            service.CaptureSynchronizationMetrics();
        // Register 10 changes from 1234 to 4321 while register 20 stays at 5678, so one applied
        // and one skipped write are expected, and a targeted read then confirms the new value.
        service.WriteHoldingRegisters(
            1,
            new Dictionary<int, ushort>
            {
                [10] = 4321,
                [20] = 5678
            });
        var afterMixed =
            service.CaptureSynchronizationMetrics();
        var changed = service.ReadHoldingRegisters(1, [10])[10];
        Add(
            checks,
            failures,
            "Only the changed value in a mixed snapshot is assigned",
            afterMixed.AppliedRegisterWriteCount -
                beforeMixed.AppliedRegisterWriteCount == 1 &&
            afterMixed.SkippedUnchangedRegisterWriteCount -
                beforeMixed.SkippedUnchangedRegisterWriteCount == 1 &&
            changed == 4321,
            $"applied delta=" +
            $"{afterMixed.AppliedRegisterWriteCount - beforeMixed.AppliedRegisterWriteCount}; " +
            $"skipped delta=" +
            $"{afterMixed.SkippedUnchangedRegisterWriteCount - beforeMixed.SkippedUnchangedRegisterWriteCount}.");
        var beforeBackToOriginal =
            service.CaptureSynchronizationMetrics();
        // 1234 was the value two writes ago but differs from the current 4321. Expecting one
        // applied write shows that the comparison is against the live image, not against any
        // earlier history of the register.
        service.WriteHoldingRegisters(
            1,
            new Dictionary<int, ushort> { [10] = 1234 });
        var afterBackToOriginal =
            service.CaptureSynchronizationMetrics();
        var restored = service.ReadHoldingRegisters(1, [10])[10];
        Add(
            checks,
            failures,
            "A value returning to an earlier value is still published",
            afterBackToOriginal.AppliedRegisterWriteCount -
                beforeBackToOriginal.AppliedRegisterWriteCount == 1 &&
            restored == 1234,
            $"applied delta=" +
            $"{afterBackToOriginal.AppliedRegisterWriteCount - beforeBackToOriginal.AppliedRegisterWriteCount}; " +
            $"r10={restored}.");
        // This is a real FC06 request from the client, so the server must record it as an external
        // write that the compressor logic can consume later.
        client.WriteSingleRegister(1, VtStagingTargetOffset, 650);
        // Polls for up to two seconds. On a timeout it returns an empty dictionary, which makes
        // the check below fail and report "missing".
        var pendingWrites = WaitForPendingWrite(
            service,
            1,
            VtStagingTargetOffset,
            TimeSpan.FromSeconds(2));
        Add(
            checks,
            failures,
            "External VT staging-target writes remain available to compressor logic",
            pendingWrites.TryGetValue(VtStagingTargetOffset, out var staged) &&
            staged == 650,
            $"pending target=" +
            $"{ValueOrMissing(pendingWrites, VtStagingTargetOffset)}.");
        // A simulation snapshot that repeats the externally written target 650 and advances only
        // the position: 100, then 200, then 300. The same dictionary is mutated between calls, so
        // each later write differs from the stored image in exactly one register.
        var stagingSnapshot = new Dictionary<int, ushort>
        {
            [VtStagingTargetOffset] = 650,
            [VtStagingPositionOffset] = 100
        };
        service.WriteHoldingRegisters(1, stagingSnapshot);
        stagingSnapshot[VtStagingPositionOffset] = 200;
        service.WriteHoldingRegisters(1, stagingSnapshot);
        stagingSnapshot[VtStagingPositionOffset] = 300;
        service.WriteHoldingRegisters(1, stagingSnapshot);
        // Reads over the wire three registers starting at the target offset: index 0 is the target
        // and index 2 is the position. The middle register is not checked.
        var stagingRegisters = client.ReadHoldingRegisters<ushort>(1, VtStagingTargetOffset, 3);
        Add(
            checks,
            failures,
            "VT target remains stable while every later actual-position increment is published",
            stagingRegisters[0] == 650 && stagingRegisters[2] == 300,
            $"target={stagingRegisters[0]}; actual={stagingRegisters[2]}.");

        // Named arguments are used only for readability. The value written here is what
        // PerformVtBulkReading is expected to resolve, and the check expects to find 300, the last
        // position written above, in the bulk value register.
        service.WriteHoldingRegisters(
            unitId: 1,
            registers: new Dictionary<int, ushort> { [VtBulkAddressOffset] = 48434 });
        service.PerformVtBulkReading(1, enableLogging: false);
        var bulkValue = client.ReadHoldingRegisters<ushort>(1, VtBulkValueOffset, 1)[0];
        Add(
            checks,
            failures,
            "VT bulk mirror still resolves absolute address 48434",
            bulkValue == 300,
            $"bulk HR44958={bulkValue}; source HR48434=300.");

        // Units are given different values (301, 202, 303) rather than one shared value, so a
        // write that reached the wrong unit image would show as a mismatch. The unit 2 and 3 reads
        // are also what give the diagnostics check its three distinct unit identifiers.
        service.WriteHoldingRegisters(1, new Dictionary<int, ushort> { [VtStagingPositionOffset] = 301 }, false);
        service.WriteHoldingRegisters(2, new Dictionary<int, ushort> { [VtStagingPositionOffset] = 202 }, false);
        service.WriteHoldingRegisters(3, new Dictionary<int, ushort> { [VtStagingPositionOffset] = 303 }, false);
        var unit1Position = client
            .ReadHoldingRegisters<ushort>(1, VtStagingPositionOffset, 1)[0];
        var unit2Position = client
            .ReadHoldingRegisters<ushort>(2, VtStagingPositionOffset, 1)[0];
        var unit3Position = client
            .ReadHoldingRegisters<ushort>(3, VtStagingPositionOffset, 1)[0];
        Add(
            checks,
            failures,
            "Three compressor unit images remain independent",
            unit1Position == 301 &&
            unit2Position == 202 &&
            unit3Position == 303,
            $"unit1={unit1Position}; unit2={unit2Position}; unit3={unit3Position}.");

        // The first range write establishes the values 11, 22 and 33 at offsets 300–302 of unit 2.
        // Only the repeat is measured, and it should skip all three encoded values and apply none.
        service.WriteHoldingRegisterRanges(
            2,
            [new RegisterWriteRange(300, [11, 22, 33])]);
        var beforeRangeRepeat = service.CaptureSynchronizationMetrics();
        service.WriteHoldingRegisterRanges(
            2,
            [new RegisterWriteRange(300, [11, 22, 33])]);
        var afterRangeRepeat = service.CaptureSynchronizationMetrics();
        var rangeRegisters = service.ReadHoldingRegisters(2, [300, 301, 302]);
        Add(
            checks,
            failures,
            "TT dirty ranges also skip unchanged encoded values",
            afterRangeRepeat.AppliedRegisterWriteCount ==
                beforeRangeRepeat.AppliedRegisterWriteCount &&
            afterRangeRepeat.SkippedUnchangedRegisterWriteCount -
                beforeRangeRepeat.SkippedUnchangedRegisterWriteCount == 3 &&
            rangeRegisters[300] == 11 &&
            rangeRegisters[301] == 22 &&
            rangeRegisters[302] == 33,
            $"applied delta=" +
            $"{afterRangeRepeat.AppliedRegisterWriteCount - beforeRangeRepeat.AppliedRegisterWriteCount}; " +
            $"skipped delta=" +
            $"{afterRangeRepeat.SkippedUnchangedRegisterWriteCount - beforeRangeRepeat.SkippedUnchangedRegisterWriteCount}.");
        // A real FC03 read of 85 registers from offset 3899. FluentModbus throws on an exception
        // response, so a rejection here would end in Run's catch with exit code 2 instead of a
        // failed check.
        var tinyCoreGroup = client.ReadHoldingRegisters<ushort>(1, 3899, 85);
        Add(
            checks,
            failures,
            "Existing contiguous VT direct-read groups remain valid",
            tinyCoreGroup.Length == 85,
            $"FC03 offset 3899 quantity={tinyCoreGroup.Length}.");
        // Runs the timed three-unit workload; see RunThreeCompressorWorkload for the expected
        // counts.
        var workload = RunThreeCompressorWorkload(service);
        Add(
            checks,
            failures,
            "Three-compressor full VT snapshots suppress more than 99 percent redundant assignments",
            workload.CandidateWrites > 0 &&
            workload.AppliedWrites > 0 &&
            workload.SkipRatio > 0.99,
            $"candidates={workload.CandidateWrites:N0}; " +
            $"applied={workload.AppliedWrites:N0}; " +
            $"skipped={workload.SkippedWrites:N0}; " +
            $"skip ratio={workload.SkipRatio:P3}; " +
            $"elapsed={workload.ElapsedMilliseconds:F2} ms.");

        // Health is captured before draining, so the request count and the diagnostic records
        // cover the same set of requests.
        var health = service.CaptureHealth();
        var diagnostics = service.DrainRequestDiagnostics();
        // The distinct unit identifiers, in ascending order, must be exactly 1, 2 and 3, which
        // only holds because the unit 2 and 3 reads above went over the wire.
        var diagnosticUnits = diagnostics.Records
            .Select(item => item.UnitIdentifier)
            .Distinct()
            .OrderBy(item => item)
            .ToArray();
        // The check requires no dropped records, one record per server request, the earlier FC06
        // staging write and FC03 group read among them, and an OK result with a finite,
        // non-negative validator duration on every record.
        Add(
            checks,
            failures,
            "Enabled request diagnostics capture unit, function, address, result, and validator duration",
            diagnostics.DroppedRecordCount == 0 &&
            diagnostics.Records.Count == health.RequestCount &&
            diagnosticUnits.SequenceEqual(new byte[] { 1, 2, 3 }) &&
            diagnostics.Records.Any(item =>
                item.FunctionCode == ModbusFunctionCode.WriteSingleRegister &&
                item.StartingAddress == VtStagingTargetOffset) &&
            diagnostics.Records.Any(item =>
                item.FunctionCode == ModbusFunctionCode.ReadHoldingRegisters &&
                item.StartingAddress == 3899 &&
                item.Quantity == 85) &&
            diagnostics.Records.All(item =>
                item.ResultCode == ModbusExceptionCode.OK &&
                double.IsFinite(item.ValidatorDurationMicroseconds) &&
                item.ValidatorDurationMicroseconds >= 0),
            $"captured={diagnostics.Records.Count}; dropped={diagnostics.DroppedRecordCount}; " +
            $"units={string.Join(',', diagnosticUnits)}; " +
            $"last sequence={diagnostics.LastSequence}.");
        // After disabling, one more real request is sent. Draining must then return no records and
        // no dropped count, and that request still counts toward the health totals captured later.
        service.SetRequestDiagnosticsEnabled(false);
        client.ReadHoldingRegisters<ushort>(1, VtStagingPositionOffset, 1);
        var disabledDiagnostics = service.DrainRequestDiagnostics();
        Add(
            checks,
            failures,
            "Disabled request diagnostics add no per-request records",
            !service.RequestDiagnosticsEnabled &&
            disabledDiagnostics.Records.Count == 0 &&
            disabledDiagnostics.DroppedRecordCount == 0,
            $"enabled={service.RequestDiagnosticsEnabled}; " +
            $"captured after disabled request={disabledDiagnostics.Records.Count}; " +
            $"dropped={disabledDiagnostics.DroppedRecordCount}.");
        // Uses the batch drained while diagnostics were still enabled, and returns the path of the
        // first request-evidence file for the report.
        var requestEvidencePath = ValidateRequestEvidenceWriter(
            outputPrefix,
            diagnostics,
            checks,
            failures);
        // Runs against its own I/O server, so it does not change this server's health counters.
        ValidateIoRequestDiagnostics(checks, failures);
        // Captured again so that the rejection check and the result include the request made after
        // diagnostics were disabled.
        var updatedHealth = service.CaptureHealth();
        Add(
            checks,
            failures,
            "Protocol checks complete without server-side Modbus rejection",
            updatedHealth.RequestCount > 0 &&
            updatedHealth.RejectedRequestCount == 0,
            $"requests={updatedHealth.RequestCount}; " +
            $"rejected={updatedHealth.RejectedRequestCount}.");
        // These three validators each build their own runtime and server and only add checks, so
        // they neither read nor change the state of this server.
        ValidateChangedOnlyIntegrationObservation(checks, failures);
        ValidateTtSuctionLimits(checks, failures);
        ValidateWriteTiming(checks, failures);
        // Passed depends only on the failures list, so any check added by a sub-validator can fail
        // the run. Metrics are captured last, after all steps on this server have finished.
        return new ModbusSynchronizationValidationResult
        {
            CapturedUtc = DateTime.UtcNow,
            Passed = failures.Count == 0,
            Checks = checks,
            Failures = failures,
            Metrics = service.CaptureSynchronizationMetrics(),
            RequestCount = updatedHealth.RequestCount,
            RejectedRequestCount = updatedHealth.RejectedRequestCount,
            CapturedRequestDiagnosticCount = diagnostics.Records.Count,
            DroppedRequestDiagnosticCount = diagnostics.DroppedRecordCount,
            RequestEvidencePath = requestEvidencePath,
            WorkloadElapsedMilliseconds = workload.ElapsedMilliseconds,
            WorkloadSkipRatio = workload.SkipRatio
        };
    }
    /// <summary>
    /// Writes the same value to register 123 of unit 1 fifty-one times, each with integration
    /// observation queued. Only the first, which changes the register, should enter the runtime's
    /// external-write queue, giving a queued delta of exactly 1. Executing one cycle must then
    /// leave 456 at register 123 in the unit 1 device image. If the image is missing, the details
    /// show 65535 only as a visible marker.
    /// </summary>
    private static void ValidateChangedOnlyIntegrationObservation(
        ICollection<ModbusSynchronizationValidationCheck> checks,
        ICollection<string> failures)
    {
        // A dedicated runtime so the queue counters start from this test alone; the baseline is
        // still subtracted in case the constructor queues anything.
        using var runtime = new SystemIntegrationRuntimeService(
            TimeSpan.FromMilliseconds(100),
            128);
        using var server = new CompressorsModbusServerService(runtime);
        server.StartTcp(IPAddress.Loopback, GetFreeTcpPort(), 1);
        var baseline = runtime.GetMetrics();
        server.WriteHoldingRegisters(
            1,
            new Dictionary<int, ushort> { [123] = 456 }, queueIntegrationObservation: true);
        for (var index = 0; index < 50; index++)
        {
            server.WriteHoldingRegisters(
                1,
                new Dictionary<int, ushort> { [123] = 456 }, queueIntegrationObservation: true);
        }
        var afterRepeatedValue = runtime.GetMetrics();
        // The cycle timestamp is fixed from the Unix epoch rather than taken from the wall clock,
        // so the cycle does not depend on the current date.
        var cycle = runtime.ExecuteCycle(
            DateTime.UnixEpoch.AddMilliseconds(100));
        var snapshot = runtime.CaptureRegisterSnapshot();
        var unit1 = SystemPointFoundationService.GetCompressorDeviceId(1);
        Add(
            checks,
            failures,
            "Only changed simulation values enter the System Integration observation journal",
            afterRepeatedValue.ExternalWritesQueued -
                baseline.ExternalWritesQueued == 1 &&
            cycle.Succeeded &&
            snapshot.Devices.TryGetValue(unit1, out var image) &&
            image[123] == 456,
            $"queued delta={afterRepeatedValue.ExternalWritesQueued - baseline.ExternalWritesQueued}; " +
            $"cycle={cycle.Succeeded}; image r123={(snapshot.Devices.TryGetValue(unit1, out var evidenceImage) ? evidenceImage[123] : (ushort)65535)}.");
    }
    /// <summary>
    /// Exercises the evidence pipeline end to end. It writes the real request diagnostics plus
    /// three synthetic rejected requests through the evidence writer and checks the JSON-lines
    /// output. It then runs the analyzer without and with imported external-controller CSV logs
    /// (rejected, accepted and clean scenarios) and checks the tuning gate's calibration and
    /// validation policies. The returned path is the first request-evidence file.
    /// </summary>
    private static string ValidateRequestEvidenceWriter(
        string outputPrefix,
        ModbusRequestDiagnosticBatch diagnostics,
        ICollection<ModbusSynchronizationValidationCheck> checks,
        ICollection<string> failures)
    {
        // Gives the evidence writer a folder prefix separate from the report files.
        var evidencePrefix = outputPrefix + "_evidence";
        var plan = new PlantTestPlan
        {
            Id = "modbus-request-evidence-validation",
            Name = "Modbus request evidence validation"
        };
        var capturedUtc = DateTime.UtcNow;
        var evidenceRecords = diagnostics.Records.ToList();
        // Adds one failed FC03 record for each of units 1 to 3. The loop variable serves as the
        // sequence step, the unit identifier, a 25 ms timestamp step and part of the 51–53 µs
        // duration. These records give the analyzer three synchronized rejections, which is the
        // ObservedValue the check expects.
        for (byte offset = 1; offset <= 3; offset++)
        {
            evidenceRecords.Add(new ModbusRequestDiagnosticRecord(
                diagnostics.LastSequence + offset,
                capturedUtc.AddMilliseconds(offset * 25),
                "compressor",
                ModbusConnectionType.Tcp,
                offset,
                ModbusFunctionCode.ReadHoldingRegisters,
                3899,
                85,
                ModbusExceptionCode.ServerDeviceFailure,
                50 + offset,
                Environment.CurrentManagedThreadId));
        }

        // Declaring two dropped records creates a capture gap, which the analyzer is expected to
        // report as ModbusRequestEvidenceGap. LastSequence moves past the three synthetic records.
        var evidenceDiagnostics = new ModbusRequestDiagnosticBatch(
            evidenceRecords,
            2,
            diagnostics.LastSequence + 3);

        string requestPath;
        // The writer is disposed at the end of this block, so the file is complete before it is
        // read back. The path is taken while the writer is still open.
        using (var writer = new PlantTestEvidenceWriter(plan, Guid.NewGuid().ToString("N"), evidencePrefix))
        {
            writer.WriteModbusRequests(evidenceDiagnostics, 12.5);
            writer.Flush();
            requestPath = writer.ModbusRequestsPath!;
        }

        // Each line is parsed as its own JSON document and cloned, so the elements remain usable
        // after the documents are released.
        var evidenceLines = File.ReadAllLines(requestPath);
        var requestRows = evidenceLines
            .Select(line => JsonDocument.Parse(line))
            .Select(document => document.RootElement.Clone())
            .ToArray();
        // Finds the Request row for the staging-target FC06 write by its display register.
        // FirstOrDefault yields a default element whose ValueKind is Undefined when there is no
        // match, which is why the check tests ValueKind before reading properties.
        var targetWrite = requestRows.FirstOrDefault(item =>
            item.TryGetProperty("recordType", out var type) &&
            type.GetString() == "Request" &&
            item.TryGetProperty("functionCode", out var code) &&
            code.GetString() == "WriteSingleRegister" &&
            item.TryGetProperty("displayRegister", out var display) &&
            display.GetInt32() == 48_432);
        // Rows without a recordType, and non-Request rows, pass automatically; only Request rows
        // must carry the callback-scope wording for their duration.
        var durationScopeIsCallback = requestRows.All(item =>
            !item.TryGetProperty("recordType", out var type) ||
            type.GetString() != "Request" ||
            item.GetProperty("durationScope").GetString() ==
                "server request-validator callback; not controller round-trip latency");
        // The file is expected to hold one more line than the request records, and only Request
        // rows are inspected. The unit, zero-based address and accepted flag must match the real
        // FC06 write made earlier on unit 1.
        Add(
            checks,
            failures,
            "Plant Test evidence serializes actionable Modbus request fields",
            evidenceLines.Length == evidenceRecords.Count + 1 &&
            targetWrite.ValueKind == JsonValueKind.Object &&
            targetWrite.GetProperty("unitId").GetByte() == 1 &&
            targetWrite.GetProperty("startingAddressZeroBased").GetUInt16() == VtStagingTargetOffset &&
            targetWrite.GetProperty("accepted").GetBoolean() &&
            durationScopeIsCallback,
            $"records={evidenceLines.Length}; target display register=" +
            $"{(targetWrite.ValueKind == JsonValueKind.Object ? targetWrite.GetProperty("displayRegister").GetInt32() : -1)}; path={requestPath}.");

        // Analysis runs on the folder the writer chose, which also receives the imported CSV logs
        // and the acceptance report below.
        var analysisDirectory = Path.GetDirectoryName(requestPath)!;
        // With no importer attached, only the request trace is analyzed. The trace-record metric
        // must equal the total, including the three synthetic rejections.
        var analysis = new PlantTestAnalysisService(null)
            .Analyze(analysisDirectory);
        Add(
            checks,
            failures,
            "Analyze/Tune summarizes capture gaps and synchronized compressor rejections",
            analysis.Metrics.Any(item =>
                item.Id == "modbus-request-trace-records" &&
                item.Value == evidenceRecords.Count) &&
            analysis.Findings.Any(item => item.Code == "ModbusRequestEvidenceGap") &&
            analysis.Findings.Any(item =>
                item.Code == "CompressorModbusSynchronizedRejections" &&
                item.ObservedValue == 3),
            $"metrics={analysis.Metrics.Count}; findings={string.Join(',', analysis.Findings.Select(item => item.Code))}.");

        // Two CSV rows: a zero-error row three seconds earlier and a row at the capture time with
        // one write and one read error per unit. The check expects six error channels and six
        // events spread over units 1 to 3. The file is written without a byte-order mark, so the
        // first header field reads exactly "*Date Time", as the check requires.
        var externalControllerCsv = outputPrefix + "_external-controller.csv";
        var referenceTime = capturedUtc.AddSeconds(-3);
        File.WriteAllText(
            externalControllerCsv,
            string.Join(Environment.NewLine,
                "*Date Time,Write Errors-1,Read Errors-1,Read Errors Scope-1,Queue-1,Write Errors-2,Read Errors-2,Read Errors Scope-2,Queue-2,Write Errors-3,Read Errors-3,Read Errors Scope-3,Queue-3",
                $"{referenceTime:O},0,0,0,2,0,0,0,2,0,0,0,2",
                $"{capturedUtc:O},1,1,0.4,2,1,1,0.4,2,1,1,0.4,2"),
            new UTF8Encoding(false));
        // One importer instance is reused for all three CSV scenarios, and it is passed into later
        // analyzer instances so they can see the attached logs.
        var externalControllerImporter = new ExternalControllerModbusLogService();
        var externalImport = externalControllerImporter.Import(
            analysisDirectory,
            externalControllerCsv);
        var externalAnalysis = externalControllerImporter
            .AnalyzeEvidenceDirectory(analysisDirectory);
        Add(
            checks,
            failures,
            "External controller CSV is attached with separate hash integrity",
            File.Exists(externalImport.StoredLogPath) &&
            File.Exists(externalImport.ImportManifestPath) &&
            externalAnalysis.IntegrityValid &&
            externalAnalysis.TimestampColumn == "*Date Time" &&
            externalAnalysis.ErrorChannelCount == 6 &&
            externalAnalysis.ErrorEvents.Count == 6 &&
            externalAnalysis.DetectedUnitIds.SequenceEqual(new[] { 1, 2, 3 }) &&
            externalAnalysis.ErrorEvents.Select(item => item.UnitId).Distinct()
                .OrderBy(item => item).SequenceEqual(new[] { 1, 2, 3 }),
            $"integrity={externalAnalysis.IntegrityValid}; timestamp={externalAnalysis.TimestampColumn}; " +
            $"channels={externalAnalysis.ErrorChannelCount}; events={externalAnalysis.ErrorEvents.Count}; " +
            $"detected units={string.Join(',', externalAnalysis.DetectedUnitIds)}.");
        // The error row at the capture time lies next to the synthetic rejections, which are 25–75
        // ms later. The check therefore expects six matched rejection windows, acceptance state
        // Fail, and every correlation classified as a simulator rejection.
        var correlatedAnalysis = new PlantTestAnalysisService(
            externalControllerImporter).Analyze(analysisDirectory);
        Add(
            checks,
            failures,
            "Analyze/Tune correlates shared controller errors with simulator rejections",
            correlatedAnalysis.Metrics.Any(item =>
                item.Id == "external-controller-log-rows" && item.Value == 2) &&
            correlatedAnalysis.Metrics.Any(item =>
                item.Id == "external-controller-synchronized-error-windows" && item.Value == 1) &&
            correlatedAnalysis.Metrics.Any(item =>
                item.Id == "external-controller-matched-rejection-windows" && item.Value == 6) &&
            correlatedAnalysis.Findings.Any(item =>
                item.Code == "ExternalControllerSynchronizedModbusErrors" &&
                item.ObservedValue == 3) &&
            correlatedAnalysis.Findings.Any(item =>
                item.Code == "ExternalControllerErrorsMatchSimulatorRejections") &&
            correlatedAnalysis.ExternalControllerAcceptance.State ==
                PlantTestModbusAcceptanceState.Fail &&
            correlatedAnalysis.ExternalControllerCorrelations.Count == 6 &&
            correlatedAnalysis.ExternalControllerCorrelations.All(item =>
                item.Classification == "Simulator rejection"),
            $"acceptance={correlatedAnalysis.ExternalControllerAcceptance.State}; " +
            $"correlations={correlatedAnalysis.ExternalControllerCorrelations.Count}; " +
            $"metrics={correlatedAnalysis.Metrics.Count}; " +
            $"findings={string.Join(',', correlatedAnalysis.Findings.Select(item => item.Code))}.");
        // Writes JSON and Markdown acceptance reports derived from the Fail analysis. The parsed
        // JSON is disposed at the end of the method.
        var acceptanceReport = new ExternalControllerModbusAcceptanceReportService()
            .Write(analysisDirectory, correlatedAnalysis);
        using var externalAcceptanceJson = JsonDocument.Parse(
            File.ReadAllText(acceptanceReport.JsonPath));
        // The acceptance state is compared by the enum member name, which the JSON must therefore
        // contain. The Markdown must state that tuning is blocked and that the immutable manifest
        // was left unchanged.
        Add(
            checks,
            failures,
            "Derived field-acceptance report preserves the Evidence V2 boundary",
            File.Exists(acceptanceReport.MarkdownPath) &&
            externalAcceptanceJson.RootElement
                .GetProperty("Acceptance")
                .GetProperty("State")
                .GetString() == nameof(PlantTestModbusAcceptanceState.Fail) &&
            !externalAcceptanceJson.RootElement
                .GetProperty("TuningEvidenceEligible")
                .GetBoolean() &&
            externalAcceptanceJson.RootElement
                .GetProperty("Correlations")
                .GetArrayLength() == 6 &&
            File.ReadAllText(acceptanceReport.MarkdownPath)
                .Contains(
                    "immutable Evidence V2 manifest was not changed",
                    StringComparison.Ordinal) &&
            File.ReadAllText(acceptanceReport.MarkdownPath)
                .Contains("Tuning evidence: **Blocked**", StringComparison.Ordinal),
            $"json={acceptanceReport.JsonPath}; markdown={acceptanceReport.MarkdownPath}.");

        // Only real, accepted requests to units 1 to 3 are kept. Max below throws on an empty
        // sequence, so this step needs the earlier protocol checks to have produced at least one
        // such request.
        var acceptedRequests = diagnostics.Records
            .Where(item =>
                item.ResultCode == ModbusExceptionCode.OK &&
                item.UnitIdentifier is >= 1 and <= 3)
            .ToArray();
        // A second, separate evidence set with no dropped records, so this scenario is not mixed
        // with the synthetic rejections.
        var acceptedEvidencePrefix = outputPrefix + "_accepted_evidence";
        string acceptedRequestPath;
        using (var writer = new PlantTestEvidenceWriter(
            plan,
            Guid.NewGuid().ToString("N"),
            acceptedEvidencePrefix))
        {
            writer.WriteModbusRequests(
                new ModbusRequestDiagnosticBatch(
                    acceptedRequests,
                    0,
                    acceptedRequests.Max(item => item.Sequence)),
                5);
            writer.Flush();
            acceptedRequestPath = writer.ModbusRequestsPath!;
        }
        // From here on, analysis points at the accepted-evidence folder.
        analysisDirectory = Path.GetDirectoryName(acceptedRequestPath)!;
        // The error row is placed at the newest accepted request time, with a zero row one second
        // earlier. Three read errors, one per unit, should match three accepted-request windows
        // and no rejection windows, giving acceptance state Watch.
        var acceptedReferenceTime = acceptedRequests
            .Max(item => item.TimestampUtc);
        var acceptedExternalControllerCsv = outputPrefix + "_accepted-external-controller.csv";
        File.WriteAllText(
            acceptedExternalControllerCsv,
            string.Join(Environment.NewLine,
                "Date Time,Read Errors-1,Read Errors-2,Read Errors-3",
                $"{acceptedReferenceTime.AddSeconds(-1):O},0,0,0",
                $"{acceptedReferenceTime:O},1,1,1"),
            new UTF8Encoding(false));
        externalControllerImporter.Import(analysisDirectory, acceptedExternalControllerCsv);
        var acceptedCorrelation = new PlantTestAnalysisService(
            externalControllerImporter).Analyze(analysisDirectory);
        Add(
            checks,
            failures,
            "Analyze/Tune distinguishes controller errors after simulator acceptance",
            acceptedCorrelation.Metrics.Any(item =>
                item.Id == "external-controller-matched-request-windows" && item.Value == 3) &&
            acceptedCorrelation.Metrics.Any(item =>
                item.Id == "external-controller-matched-rejection-windows" && item.Value == 0) &&
            acceptedCorrelation.Findings.Any(item =>
                item.Code == "ExternalControllerErrorsAfterSimulatorAcceptance") &&
            !acceptedCorrelation.Findings.Any(item =>
                item.Code == "ExternalControllerErrorsMatchSimulatorRejections") &&
            acceptedCorrelation.ExternalControllerAcceptance.State ==
                PlantTestModbusAcceptanceState.Watch &&
            acceptedCorrelation.ExternalControllerCorrelations.All(item =>
                item.Classification == "Accepted by simulator"),
            $"acceptance={acceptedCorrelation.ExternalControllerAcceptance.State}; " +
            $"metrics={acceptedCorrelation.Metrics.Count}; " +
            $"findings={string.Join(',', acceptedCorrelation.Findings.Select(item => item.Code))}.");
        // All counters are zero in both rows. With three units covered and a request trace
        // present, the check expects state Pass, no error events and no correlations.
        var cleanControllerCsv = outputPrefix + "_clean-external-controller.csv";
        File.WriteAllText(
            cleanControllerCsv,
            string.Join(Environment.NewLine,
                "Date Time,Write Errors-1,Read Errors-1,Write Errors-2,Read Errors-2,Write Errors-3,Read Errors-3",
                $"{acceptedReferenceTime.AddSeconds(-1):O},0,0,0,0,0,0",
                $"{acceptedReferenceTime:O},0,0,0,0,0,0"),
            new UTF8Encoding(false));
        externalControllerImporter.Import(analysisDirectory, cleanControllerCsv);
        var cleanCorrelation = new PlantTestAnalysisService(externalControllerImporter)
            .Analyze(analysisDirectory);
        Add(
            checks,
            failures,
            "Zero-error log with three-unit coverage produces field-acceptance PASS",
            cleanCorrelation.ExternalControllerAcceptance.State == PlantTestModbusAcceptanceState.Pass &&
            cleanCorrelation.ExternalControllerAcceptance.ThreeUnitCoverage &&
            cleanCorrelation.ExternalControllerAcceptance.RequestTraceAvailable &&
            cleanCorrelation.ExternalControllerAcceptance.ErrorEventCount == 0 &&
            cleanCorrelation.ExternalControllerCorrelations.Count == 0,
            $"acceptance={cleanCorrelation.ExternalControllerAcceptance.State}; " +
            $"units={cleanCorrelation.ExternalControllerAcceptance.DetectedUnitCount}; " +
            $"events={cleanCorrelation.ExternalControllerAcceptance.ErrorEventCount}.");
        // The evidence summaries are built in memory only. The legacy summary carries no
        // ExternalControllerAcceptance, and the check expects it to stay compatible, so missing
        // acceptance data does not block calibration.
        var calibrationEvidence = new PlantTestEvidenceRunSummary
        {
            EvidenceDirectory = outputPrefix + "_tuning-gate_legacy",
            RunId = "legacy-calibration",
            Compatibility = PlantTestEvidenceCompatibility.ReplayCompatible,
            IntegrationPlanSignature = "modbus-communication-tuning-gate"
        };
        var passedCalibrationEvidence = new PlantTestEvidenceRunSummary
        {
            EvidenceDirectory = outputPrefix + "_tuning-gate_pass",
            RunId = "passed-calibration",
            Compatibility = PlantTestEvidenceCompatibility.ReplayCompatible,
            IntegrationPlanSignature = "modbus-communication-tuning-gate",
            ExternalControllerAcceptance = new PlantTestExternalControllerAcceptanceResult
            {
                State = PlantTestModbusAcceptanceState.Pass
            }
        };
        // Builds one summary each for Incomplete, Watch and Fail. Each must be rejected for
        // calibration with a reason containing "not tuning", compared without regard to case.
        var blockedRuns = new[]
        {
            PlantTestModbusAcceptanceState.Incomplete,
            PlantTestModbusAcceptanceState.Watch,
            PlantTestModbusAcceptanceState.Fail
        }.Select(state => new PlantTestEvidenceRunSummary
        {
            EvidenceDirectory = $"{outputPrefix}_tuning-gate_{state}",
            RunId = $"blocked-{state}",
            Compatibility = PlantTestEvidenceCompatibility.ReplayCompatible,
            IntegrationPlanSignature = "modbus-communication-tuning-gate",
            ExternalControllerAcceptance = new PlantTestExternalControllerAcceptanceResult
            {
                State = state
            }
        })
            .ToArray();
        var legacyCalibration = PlantTestTuningRunSetPolicy.EvaluateCalibration(calibrationEvidence);
        var passedCalibration = PlantTestTuningRunSetPolicy.EvaluateCalibration(passedCalibrationEvidence);
        var blockedCalibrations = blockedRuns
            .Select(run => PlantTestTuningRunSetPolicy.EvaluateCalibration(run))
            .ToArray();
        Add(
            checks,
            failures,
            "Communication acceptance gates calibration without penalizing unattached legacy evidence",
            legacyCalibration.Compatible &&
            passedCalibration.Compatible &&
            blockedCalibrations.All(item =>
                !item.Compatible &&
                item.Reason.Contains("not tuning", StringComparison.OrdinalIgnoreCase)),
            $"legacy={legacyCalibration.Compatible}; pass={passedCalibration.Compatible}; " +
            $"blocked={string.Join(',', blockedCalibrations.Select(item => item.Compatible))}.");
        var validationCandidate = new PlantTestEvidenceRunSummary
        {
            EvidenceDirectory = outputPrefix + "_tuning-gate_validation-pass",
            RunId = "passed-validation",
            Compatibility = PlantTestEvidenceCompatibility.ReplayCompatible,
            IntegrationPlanSignature = "modbus-communication-tuning-gate",
            ExternalControllerAcceptance = new PlantTestExternalControllerAcceptanceResult
            {
                State = PlantTestModbusAcceptanceState.Pass
            }
        };
        // The Fail run is chosen from the blocked set by state. A Pass calibration paired with it
        // must be blocked, while the same calibration paired with a fresh Pass candidate must be
        // accepted.
        var validationBlocked = PlantTestTuningRunSetPolicy.EvaluateValidation(
            passedCalibrationEvidence,
            blockedRuns.Single(item =>
                item.ExternalControllerAcceptance.State == PlantTestModbusAcceptanceState.Fail));
        var validationPass = PlantTestTuningRunSetPolicy.EvaluateValidation(
            passedCalibrationEvidence,
            validationCandidate);
        Add(
            checks,
            failures,
            "Communication acceptance gates independent validation evidence",
            validationPass.Compatible &&
            !validationBlocked.Compatible &&
            validationBlocked.Reason.Contains(
                "not tuning",
                StringComparison.OrdinalIgnoreCase),
            $"pass={validationPass.Reason}; blocked={validationBlocked.Reason}.");

        return requestPath;
    }

    /// <summary>
    /// Starts a separate I/O server on unit 1 and sends one FC03 read. Exactly one record is
    /// expected, with endpoint "io", unit 1, function ReadHoldingRegisters and an OK result.
    /// </summary>
    private static void ValidateIoRequestDiagnostics(
        ICollection<ModbusSynchronizationValidationCheck> checks,
        ICollection<string> failures)
    {
        using var service = new IoModbusServerService();
        using var client = new FluentModbus.ModbusTcpClient();
        var port = GetFreeTcpPort();
        service.StartTcp(IPAddress.Loopback, port, unitIdentifier: 1);
        service.SetRequestDiagnosticsEnabled(true);
        client.Connect(new IPEndPoint(IPAddress.Loopback, port), ModbusEndianness.BigEndian);
        client.ReadHoldingRegisters<ushort>(1, 0, 1);
        var diagnostics = service.DrainRequestDiagnostics();
        Add(
            checks,
            failures,
            "I/O server uses the same request diagnostic contract",
            diagnostics.DroppedRecordCount == 0 &&
            diagnostics.Records.Count == 1 &&
            diagnostics.Records[0].Endpoint == "io" &&
            diagnostics.Records[0].UnitIdentifier == 1 &&
            diagnostics.Records[0].FunctionCode == ModbusFunctionCode.ReadHoldingRegisters &&
            diagnostics.Records[0].ResultCode == ModbusExceptionCode.OK,
            $"captured={diagnostics.Records.Count}; " +
            $"endpoint={(diagnostics.Records.Count > 0 ? diagnostics.Records[0].Endpoint : "missing")}; " +
            $"dropped={diagnostics.DroppedRecordCount}.");
    }
    /// <summary>
    /// Seeds 256 registers per unit with offset plus unit id, then runs 200 cycles. In each cycle,
    /// for every unit, register 71 gets a fresh value, two targeted reads are made and the full
    /// 256-entry snapshot is written back. With one candidate per dictionary entry, that is 200 × 3
    /// × 256 = 153,600 candidates. The expected result is 600 applied writes (register 71 each
    /// time) and 153,000 skipped, a ratio of 0.99609, which passes the 0.99 threshold.
    /// </summary>
    private static WorkloadResult RunThreeCompressorWorkload(
        CompressorsModbusServerService service)
    {
        var values = new Dictionary<byte, Dictionary<int, ushort>>();
        for (byte unitId = 1; unitId <= 3; unitId++)
        {
            values[unitId] = Enumerable
                .Range(0, 256)
                .ToDictionary(
                    offset => offset,
                    offset => (ushort)(offset + unitId));
            // Seeding happens before the before-capture and before the timer starts, so neither
            // the counters nor the elapsed time include it.
            service.WriteHoldingRegisters(
                unitId,
                values[unitId]);
        }

        var before = service.CaptureSynchronizationMetrics();
        var timer = Stopwatch.StartNew();
        const int cycles = 200;
        for (var cycle = 0; cycle < cycles; cycle++)
        {
            for (byte unitId = 1; unitId <= 3; unitId++)
            {
                // 1000 + cycle + unitId differs from the seed (71 + unitId) and from every
                // previous cycle, so exactly one register per snapshot changes. The largest value
                // is 1202, well inside ushort.
                values[unitId][71] = unchecked((ushort)(1000 + cycle + unitId));
                // The targeted reads sit between writes to interleave reads with the full
                // snapshots; they are included in the timed elapsed figure.
                service.ReadHoldingRegisters(unitId, [3902, 7900]);
                // The same dictionary object is passed each time and changed in place between
                // calls.
                service.WriteHoldingRegisters(
                    unitId,
                    values[unitId]);
            }
        }
        timer.Stop();
        var after = service.CaptureSynchronizationMetrics();
        var candidates =
            after.CandidateRegisterWriteCount -
            before.CandidateRegisterWriteCount;
        var applied =
            after.AppliedRegisterWriteCount -
            before.AppliedRegisterWriteCount;
        var skipped =
            after.SkippedUnchangedRegisterWriteCount -
            before.SkippedUnchangedRegisterWriteCount;
        return new WorkloadResult(
            candidates,
            applied,
            skipped,
            candidates == 0 ? 0 : (double)skipped / candidates,
            timer.Elapsed.TotalMilliseconds);
    }
    /// <summary>
    /// Polls the unit's pending external writes every 10 ms until one contains the expected offset.
    /// A poll result without that offset is not kept by this method. On timeout it returns an empty
    /// dictionary, never null.
    /// </summary>
    private static Dictionary<int, ushort> WaitForPendingWrite(
        CompressorsModbusServerService service,
        byte unitId,
        int expectedOffset,
        TimeSpan timeout)
    {
        var timer = Stopwatch.StartNew();
        while (timer.Elapsed < timeout)
        {
            var changes = service.ConsumePendingExternalRegisterWrites(unitId);
            if (changes.ContainsKey(expectedOffset))
            {
                return changes;
            }
            Thread.Sleep(10);
        }
        return [];
    }
    /// <summary>
    /// Records every check, and also copies failed ones into the failures list as "name: details",
    /// which becomes the report's failure section and decides the overall pass.
    /// </summary>
    private static void Add(
        ICollection<ModbusSynchronizationValidationCheck> checks,
        ICollection<string> failures,
        string name,
        bool passed,
        string details)
    {
        checks.Add(new ModbusSynchronizationValidationCheck(name, passed, details));
        if (!passed)
        {
            failures.Add(name + ": " + details);
        }
    }
    /// <summary>
    /// Renders a summary list, a table of synchronization counters and a PASS/FAIL table of every
    /// check. The Failures section is added only when at least one check failed.
    /// </summary>
    private static string BuildMarkdown(
        ModbusSynchronizationValidationResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Modbus synchronization validation");
        builder.AppendLine();
        builder.AppendLine($"- Captured UTC: {result.CapturedUtc:O}");
        builder.AppendLine($"- Result: **{(result.Passed ? "PASS" : "FAIL")}**");
        builder.AppendLine($"- Checks: {result.Checks.Count(item => item.Passed)}/{result.Checks.Count}");
        builder.AppendLine($"- Protocol requests: {result.RequestCount:N0}");
        builder.AppendLine($"- Rejected requests: {result.RejectedRequestCount:N0}");
        builder.AppendLine($"- Captured request diagnostics: {result.CapturedRequestDiagnosticCount:N0}");
        builder.AppendLine($"- Dropped request diagnostics: {result.DroppedRequestDiagnosticCount:N0}");
        builder.AppendLine($"- Request evidence: `{result.RequestEvidencePath}`");
        builder.AppendLine($"- Workload elapsed: {result.WorkloadElapsedMilliseconds:F2} ms");
        builder.AppendLine($"- Workload unchanged-write skip ratio: {result.WorkloadSkipRatio:P3}");
        builder.AppendLine();
        builder.AppendLine("## Synchronization metrics");
        builder.AppendLine();
        builder.AppendLine("| Metric | Value |");
        builder.AppendLine("|---|---:|");
        builder.AppendLine($"| Targeted read calls | {result.Metrics.TargetedReadCalls:N0} |");
        builder.AppendLine($"| Targeted registers read | {result.Metrics.TargetedReadRegisterCount:N0} |");
        builder.AppendLine($"| Full snapshot calls | {result.Metrics.FullSnapshotReadCalls:N0} |");
        builder.AppendLine($"| Full snapshot registers read | {result.Metrics.FullSnapshotReadRegisterCount:N0} |");
        builder.AppendLine($"| Candidate register writes | {result.Metrics.CandidateRegisterWriteCount:N0} |");
        builder.AppendLine($"| Applied register writes | {result.Metrics.AppliedRegisterWriteCount:N0} |");
        builder.AppendLine($"| Skipped unchanged writes | {result.Metrics.SkippedUnchangedRegisterWriteCount:N0} |");
        builder.AppendLine($"| Bulk mirror candidates | {result.Metrics.BulkMirrorCandidateWriteCount:N0} |");
        builder.AppendLine($"| Bulk mirror applied | {result.Metrics.BulkMirrorAppliedWriteCount:N0} |");
        builder.AppendLine($"| Bulk mirror skipped unchanged | {result.Metrics.BulkMirrorSkippedUnchangedWriteCount:N0} |");
        builder.AppendLine();
        builder.AppendLine("## Checks");
        builder.AppendLine();
        builder.AppendLine("| Result | Check | Details |");
        builder.AppendLine("|---|---|---|");
        foreach (var check in result.Checks)
        {
            // Names and details are escaped because they can contain text that would otherwise
            // split a table row.
            builder.AppendLine(
                $"| {(check.Passed ? "PASS" : "FAIL")} | {Escape(check.Name)} | {Escape(check.Details)} |");
        }
        if (result.Failures.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("## Failures");
            builder.AppendLine();
            foreach (var failure in result.Failures)
            {
                builder.AppendLine($"- {failure}");
            }
        }
        return builder.ToString();
    }
    /// <summary>
    /// Escapes only the pipe character, which is the one character that would break a Markdown
    /// table cell.
    /// </summary>
    private static string Escape(string value)
    {
        return value.Replace("|", "\\|");
    }
    /// <summary>
    /// Formats a register for check details, printing "missing" instead of throwing when the offset
    /// is absent.
    /// </summary>
    private static string ValueOrMissing(
        IReadOnlyDictionary<int, ushort> values,
        int offset)
    {
        return values.TryGetValue(offset, out var value)
            ? value.ToString()
            : "missing";
    }
    /// <summary>
    /// Binding to port 0 lets the operating system choose a free loopback port. The listener is
    /// stopped so the server under test can bind that port next.
    /// </summary>
    private static int GetFreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
    /// <summary>
    /// Finds the first argument equal to the option, ignoring case, and returns the argument after
    /// it. It returns null when the option is absent or is the final argument.
    /// </summary>
    private static string? GetOptionValue(string[] args, string option)
    {
        var index = Array.FindIndex(
            args,
            item => string.Equals(
                item,
                option,
                StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= args.Length)
        {
            return null;
        }
        return args[index + 1];
    }

    /// <summary>
    /// Drives a two-unit server: unit 1 stays TT and unit 2 is switched to VT. External FC06 and
    /// FC16 writes to the two TT suction-limit registers are applied to a FaultManager through the
    /// limit synchronizer, and the resulting raw, decoded, displayed, journalled and
    /// integration-image values are checked after each step. The changed counter collects change
    /// notifications across the whole sequence, so each check's expected count includes the earlier
    /// steps.
    /// </summary>
    private static void ValidateTtSuctionLimits(
        ICollection<ModbusSynchronizationValidationCheck> checks,
        ICollection<string> failures)
    {
        using var runtime = new SystemIntegrationRuntimeService();
        using var server = new CompressorsModbusServerService(runtime);
        using var client = new FluentModbus.ModbusTcpClient();
        var port = GetFreeTcpPort();
        server.StartTcp(IPAddress.Loopback, port, compressorCount: 2);
        // Marks unit 2 as VT so that the final checks can confirm the TT suction conversion is not
        // applied to it.
        server.UpdateVtWritePrivilegeState(2, isVt: true, writePrivilege: 0);
        client.Connect(new IPEndPoint(IPAddress.Loopback, port), ModbusEndianness.BigEndian);
        var faultManager = new FaultManager("TT", 1);
        var registry = new RegisterBindingRegistry();
        var cache = new CompressorRegisterRuntime();
        var synchronizer = new CompressorLimitRegisterSynchronizationService();
        var runtimeService = new CompressorLimitRuntimeService();
        var metadata = new CompressorChartMetadataRegistry();
        // Counts every limit-change notification from the synchronizer. It reaches 2 after the
        // first synchronization (alarm plus fault) and is expected to stay there through the
        // polling and repeat steps.
        int changed = 0;
        // Passed by reference to the write journal, which advances it past the entries already
        // read.
        long journalCursor = 0;
        double SuctionAlarmLimit() => faultManager.GetAlarmLimit("CCAlarm_SuctionPressureLow")!.Value;
        double SuctionFaultLimit() => faultManager.GetFaultLimit("FaultWord1_Bit2")!.Value;
        ushort ReadWire(int offset) => client.ReadHoldingRegisters<ushort>(
            1,
            (ushort)offset,
            1)[0];
        void Check(string name, bool passed, string evidence)
        {
            Add(checks, failures, name, passed, evidence);
        }
        // Moves pending external writes for unit 1 into the FaultManager and register cache,
        // publishes the cache's dirty ranges back to the server, then clears dirty tracking.
        // Clearing must come after publishing, or the ranges would be lost; without clearing, the
        // same ranges would be published again on the next call.
        void Synchronize()
        {
            var values = server.ConsumePendingExternalRegisterWrites(1);
            // The keys of the consumed writes form the explicit external set, so only registers
            // actually written by a client are treated as external limit updates.
            synchronizer.ApplyExternalLimitUpdates(
                faultManager,
                registry,
                cache,
                values,
                true,
                (_, _, _) => changed++,
                RuntimePointSource.ExternalModbusWrite,
                values.Keys.ToHashSet());
            server.WriteHoldingRegisterRanges(
                1,
                cache.GetDirtyWriteRanges(),
                queueIntegrationObservation: true);
            cache.ClearDirtyTracking();
        }
        // Both limit registers receive the same payload. The check expects the server to answer
        // reads with 301 immediately, before any synchronization runs.
        client.WriteSingleRegister(1, 225, 200);
        client.WriteSingleRegister(1, 243, 200);
        Check("TT suction FC06 gauge writes immediately read back as absolute whole kPa",
            ReadWire(225) == 301 && ReadWire(243) == 301,
            $"write=200 kPag; alarm={ReadWire(225)}; fault={ReadWire(243)} kPaa");
        Synchronize();
        // After synchronization, both limits must equal 29.007536 in the FaultManager to five
        // decimals. The metric display conversion must give 2.0, and the non-metric conversion
        // must return the stored value unchanged.
        Check("TT suction limits reach the chart and FaultManager in gauge units",
            Math.Abs(SuctionAlarmLimit() - 29.007536) < 0.00001 &&
            Math.Abs(SuctionFaultLimit() - 29.007536) < 0.00001 &&
            Math.Abs(metadata.ConvertLimitToDisplayUnits(
                    "SuctionPressure", true, SuctionAlarmLimit()) - 2.0) < 0.00001 &&
            metadata.ConvertLimitToDisplayUnits(
                "SuctionPressure", false, SuctionAlarmLimit()) == SuctionAlarmLimit(),
            $"alarm={SuctionAlarmLimit():F6} PSIG; fault={SuctionFaultLimit():F6} PSIG; " +
            $"metric={metadata.ConvertLimitToDisplayUnits("SuctionPressure", true, SuctionAlarmLimit()):F6} bar gauge");
        var suctionDefinition = faultManager.GetAllFaultDefinitions()
            .Single(item => item.AlertId == "CCAlarm_SuctionPressureLow");
        // Decodes the readback word 301 through the read path, which must give back exactly the
        // limit produced by the write path.
        registry.TryConvertRegisterRawToFaultManagerLimit(
            suctionDefinition,
            true,
            301,
            out var decodedSuction);
        Check("TT suction readback decoding is separate from write decoding",
            Math.Abs(decodedSuction - SuctionAlarmLimit()) < 0.000000001,
            $"read 301 kPaa decodes to {decodedSuction:F6} PSIG");
        // Passes the full register image with an empty explicit set, as a poll would. Neither the
        // limit nor the readback may move, and the notification count must stay at 2.
        synchronizer.ApplyExternalLimitUpdates(
            faultManager,
            registry,
            cache,
            server.ReadHoldingRegisters(1, null!),
            true,
            (_, _, _) => changed++,
            RuntimePointSource.ExternalModbusWrite,
            new HashSet<int>());
        Check("Polling TT suction readback does not add atmosphere again",
            ReadWire(225) == 301 &&
            Math.Abs(SuctionAlarmLimit() - decodedSuction) < 0.000000001 &&
            changed == 2,
            $"readback={ReadWire(225)}; notifications={changed}");
        // Repeats the original writes. The notification count and readbacks must not change, but
        // the journal must hold two entries (one per register) each with raw value 200 and count
        // 2, covering the first and the repeated writes.
        client.WriteSingleRegister(1, 225, 200);
        client.WriteSingleRegister(1, 243, 200);
        Synchronize();
        var suctionWrites = server.WriteJournal.Read(ref journalCursor);
        Check("Repeated TT limit writes retain raw gauge evidence without moving the limits",
            changed == 2 && ReadWire(225) == 301 && ReadWire(243) == 301 &&
            suctionWrites.Item1.Length == 2 &&
            suctionWrites.Item1.All(w => w.RawValue == 200 && w.Count == 2),
            $"notifications={changed}; journal writes={suctionWrites.Item1.Sum(w => w.Count)}; readback={ReadWire(225)}");
        // Reads the 19 words from 225 to 243 and changes index 0 (offset 225), index 18 (offset
        // 243) and index 1 (offset 226). The other words are written back as they were read, so
        // only the neighbour at 226 should change besides the limits.
        var gaugePayload = client.ReadHoldingRegisters<ushort>(1, 225, 19).ToArray();
        gaugePayload[0] = 138;
        gaugePayload[18] = 138;
        gaugePayload[1] = 77;
        client.WriteMultipleRegisters<ushort>(1, 225, gaugePayload);
        Check("TT low-ambient FC16 limits read 239 kPaa without changing neighbouring words",
            ReadWire(225) == 239 && ReadWire(243) == 239 && ReadWire(226) == 77,
            $"alarm={ReadWire(225)}; fault={ReadWire(243)}; neighbour={ReadWire(226)}");
        Synchronize();
        Check("TT low-ambient limits display approximately 20 PSIG",
            Math.Abs(SuctionAlarmLimit() - 20.015201) < 0.00001 &&
            Math.Abs(SuctionFaultLimit() - 20.015201) < 0.00001,
            $"alarm={SuctionAlarmLimit():F6}; fault={SuctionFaultLimit():F6} PSIG");
        // The alarm and fault receive different payloads, 234 and 213. The expected readbacks are
        // 335 and 314, and the expected limits are 33.938816 and 30.893031.
        client.WriteSingleRegister(1, 225, 234);
        client.WriteSingleRegister(1, 243, 213);
        Synchronize();
        Check("P4339 normal limit payloads no longer create negative gauge thresholds",
            Math.Abs(SuctionAlarmLimit() - 33.938816) < 0.00001 &&
            Math.Abs(SuctionFaultLimit() - 30.893031) < 0.00001 &&
            ReadWire(225) == 335 && ReadWire(243) == 314,
            $"alarm={SuctionAlarmLimit():F6} PSIG / {ReadWire(225)} kPaa; " +
            $"fault={SuctionFaultLimit():F6} PSIG / {ReadWire(243)} kPaa");
        // The integration image for unit 1 must hold the same 335/314 readback words that the wire
        // shows, not the payloads the client wrote.
        var integrationCycle = runtime.ExecuteCycle(DateTime.UtcNow);
        var integrationSnapshot = runtime.CaptureRegisterSnapshot();
        var unit1 = SystemPointFoundationService.GetCompressorDeviceId(1);
        Check("System Integration retains TT absolute readback rather than replaying the gauge write",
            integrationCycle.Succeeded &&
            integrationSnapshot.Devices[unit1][225] == 335 &&
            integrationSnapshot.Devices[unit1][243] == 314 &&
            ReadWire(225) == 335 && ReadWire(243) == 314,
            $"cycle={integrationCycle.Succeeded}; image alarm={integrationSnapshot.Devices[unit1][225]}; " +
            $"wire alarm={ReadWire(225)}");
        // The payload 335 equals the word currently stored at 225, yet the check expects a new
        // readback of 436 and a new limit. So the comparison with the stored word must not swallow
        // this write.
        client.WriteSingleRegister(1, 225, 335);
        Synchronize();
        Check("A TT gauge write equal to the previous absolute word is still applied",
            ReadWire(225) == 436 && Math.Abs(SuctionAlarmLimit() - 48.587623) < 0.00001,
            $"write=335; read={ReadWire(225)}; limit={SuctionAlarmLimit():F6} PSIG");
        // A zero payload must set the limit to exactly 0 and read back as 101.
        client.WriteSingleRegister(1, 225, 0);
        Synchronize();
        Check("Zero kPag is a valid TT suction-limit write",
            SuctionAlarmLimit() == 0 && ReadWire(225) == 101,
            $"limit={SuctionAlarmLimit()}; read={ReadWire(225)}");
        // Sets the limits locally to 34 and 31 and publishes the cache's dirty ranges directly.
        // The limits must stay exactly 34 and 31 while the registers read back 335 and 315.
        runtimeService.SetAlarmLimitAndPublish(
            faultManager, registry, cache, true, "CCAlarm_SuctionPressureLow", 34,
            CompressorRuntimeLimitSourceKind.VisualizerOverride);
        runtimeService.SetFaultLimitAndPublish(
            faultManager, registry, cache, true, "FaultWord1_Bit2", 31,
            CompressorRuntimeLimitSourceKind.VisualizerOverride);
        server.WriteHoldingRegisterRanges(
            1,
            cache.GetDirtyWriteRanges(),
            true,
            queueIntegrationObservation: true);
        Check("Local gauge edits publish whole absolute kPa without changing displayed limits",
            SuctionAlarmLimit() == 34 && SuctionFaultLimit() == 31 &&
            ReadWire(225) == 335 && ReadWire(243) == 315,
            $"local limits={SuctionAlarmLimit()}/{SuctionFaultLimit()} PSIG; readback={ReadWire(225)}/{ReadWire(243)} kPaa");
        // The same offset and payload on VT unit 2 must read back unchanged as 200.
        client.WriteSingleRegister(2, 225, 200);
        Check("TT suction conversion does not apply to VT units",
            client.ReadHoldingRegisters<ushort>(2, 225, 1)[0] == 200,
            "VT offset 225 retains raw 200");
        // Looks up the VT limit binding at absolute address 46328; First throws if the VT fault
        // definitions have no binding there. Encoding 34 must give 3357.
        var vtFaultManager = new FaultManager("VT", 2);
        var vtCrankcase = registry.GetLimitRegisterBindings(vtFaultManager.GetAllFaultDefinitions())
            .First(b => b.ModbusAddress == 46328);
        registry.TryConvertFaultManagerLimitToRegisterRaw(
            vtCrankcase.Definition, vtCrankcase.IsAlarmLimit, 34.0, out var vtRaw);
        Check("VT pressure-limit scaling is unchanged", vtRaw == 3357,
            $"34 PSIG encodes to {vtRaw}");
        // The TT measured suction point must also encode 34 as 3357, through its own point
        // conversion rather than the limit path.
        var ttSuctionPoint = new TTPointCatalog().GetDefinition("SuctionPressure");
        registry.TryConvertPointValueToRegisterRaw(ttSuctionPoint, 34.0, out var measuredRaw);
        Check("TT measured suction pressure retains its separate x10 absolute encoding",
            measuredRaw == 3357, $"34 PSIG measured pressure encodes to {measuredRaw}");
    }

    /// <summary>
    /// Tests ModbusWriteTimingService against the TimingClock, whose monotonic timestamp and UTC
    /// time are moved by hand. Intervals, windows and ages are therefore exact numbers, and each
    /// check traces them from the recorded sequence. It then checks the view-model filters and real
    /// FC06/FC16 traffic on compressor and I/O servers, and finishes with the two mapped-endpoint
    /// validators.
    /// </summary>
    private static void ValidateWriteTiming(
        ICollection<ModbusSynchronizationValidationCheck> checks,
        ICollection<string> failures)
    {
        // This local Add hides the static one inside this method and prefixes every check name
        // with "Write timing: ".
        void Add(string name, bool passed, string detail) =>
            ModbusSynchronizationValidationCliService.Add(checks, failures,
                "Write timing: " + name, passed, detail);

        // The clock starts at timestamp 0 and at the Unix epoch for UTC, so every offset below is
        // counted from zero.
        var clock = new TimingClock();
        var timing = new ModbusWriteTimingService(clock);
        var point = Point(1);
        timing.ConfigureUnit("chain", 1, [point]);
        timing.StartChannel("chain");
        // Single throws unless exactly one row exists, which also confirms that a configured point
        // is listed before any write arrives.
        var empty = timing.Capture().Single();
        Add("an unaddressed compressor remains visible without invented timing",
            empty.TotalWrites == 0 && empty.AgeMs is null && empty.AverageMs is null,
            empty.ToString());

        // The first write is at t = 0, so its age is 0 and there is no interval yet.
        timing.Record(point.Key, [50]);
        var first = timing.Capture().Single();
        Add("one write has an age but no interval",
            first.TotalWrites == 1 && first.AgeMs == 0 &&
            first.IntervalCount == 0 && first.AverageMs is null,
            first.ToString());

        // Writes at t = 0, 1000, 2000 and 4500 with values 50, 50, 50, 60 give intervals of 1000,
        // 1000 and 2500. That yields minimum 1000, average 4500 / 3 = 1500, maximum, P95 and last
        // interval 2500, one value change, and age 125 after the final advance. The check expects
        // exactly one over-target interval.
        clock.Advance(1000);
        timing.Record(point.Key, [50]); // identical refresh
        clock.Advance(1000);
        timing.Record(point.Key, [50]);
        clock.Advance(2500);
        timing.Record(point.Key, [60]);
        clock.Advance(125);
        var sequence = timing.Capture().Single();
        Add("identical refreshes and delayed writes produce exact statistics",
            sequence.TotalWrites == 4 && sequence.WindowWrites == 4 &&
            sequence.WindowChanges == 1 && sequence.IntervalCount == 3 &&
            sequence.MinimumMs == 1000 && sequence.AverageMs == 1500 &&
            sequence.MaximumMs == 2500 && sequence.P95Ms == 2500 &&
            sequence.LastIntervalMs == 2500 && sequence.AgeMs == 125 &&
            sequence.OverTargetIntervals == 1,
            sequence.ToString());

        // Moving UTC back three hours leaves the timestamp untouched. The 125 ms from before plus
        // 125 ms now gives a last interval of 250.
        clock.Utc = clock.Utc.AddHours(-3);
        clock.Advance(125);
        timing.Record(point.Key, [60]);
        Add("wall-clock corrections do not change the measured interval",
            timing.Capture().Single().LastIntervalMs == 250,
            "UTC moved back three hours; monotonic gap is 250 ms.");

        // After 61,000 ms with no writes, the check expects the window to hold no writes and no
        // average, while age shows the full 61,000 ms and the lifetime total stays 5.
        clock.Advance(61000);
        var expired = timing.Capture().Single();
        Add("old intervals expire while last-write age exposes a stopped refresh",
            expired.WindowWrites == 0 && expired.AverageMs is null &&
            expired.AgeMs == 61000 && expired.TotalWrites == 5,
            expired.ToString());
        // The interval measured by this write spans the whole 61,000 ms pause and becomes the
        // window maximum, with this write alone in the window.
        timing.Record(point.Key, [60]);
        var afterLongGap = timing.Capture().Single();
        Add("the first write after a long pause records the full gap",
            afterLongGap.LastIntervalMs == 61000 &&
            afterLongGap.MaximumMs == 61000 && afterLongGap.WindowWrites == 1,
            afterLongGap.ToString());

        // A write recorded while the channel is stopped is ignored; the row stays visible,
        // inactive, with its total of 6.
        timing.StopChannel("chain");
        timing.Record(point.Key, [70]);
        Add("a stopped channel retains results and rejects new samples",
            !timing.Capture().Single().Active && timing.Capture().Single().TotalWrites == 6,
            "Stopped channel count remains 6.");
        // Restarting begins a new session: the first write gives a total of 1 and no interval, so
        // the stopped period is never counted.
        timing.StartChannel("chain");
        timing.Record(point.Key, [70]);
        Add("restarting does not count disconnected time as a new interval",
            timing.Capture().Single().TotalWrites == 1 &&
            timing.Capture().Single().LastIntervalMs is null,
            "New session has one initial write.");
        // After reset, exactly one row must remain, active and with zero writes.
        timing.ResetStatistics();
        Add("reset preserves the running channel and monitored points",
            timing.Capture() is [{ Active: true, TotalWrites: 0 }],
            "Reset does not restart the transport.");

        // Writes go round-robin through the units, 100 ms apart, for four rounds. Each unit's own
        // interval is therefore units × 100 (400 ms for 4 units, 800 ms for 8), with four writes
        // and no value changes.
        foreach (var units in new[] { 4, 8 })
        {
            timing.ClearConfiguration();
            for (byte unit = 1; unit <= units; unit++)
            {
                timing.ConfigureUnit("chain", unit, [Point(unit)]);
            }
            timing.StartChannel("chain");
            for (var round = 0; round < 4; round++)
            {
                for (byte unit = 1; unit <= units; unit++)
                {
                    timing.Record(Point(unit).Key, [50]);
                    clock.Advance(100);
                }
            }
            var captured = timing.Capture();
            Add($"{units}-compressor chain measures each compressor's refresh, not the gap between devices",
                captured.Count == units &&
                captured.All(r => r.TotalWrites == 4 && r.AverageMs == units * 100 &&
                    r.WindowChanges == 0),
                $"100 ms between devices; each compressor receives demand every {units * 100} ms.");
        }

        // Point(1) on another channel has the same unit, table and offset. It must get its own
        // row, while the original point keeps the 4 writes from the 8-unit loop.
        var otherPoint = Point(1, "other-chain");
        timing.ConfigureUnit("other-chain", 1, [otherPoint]);
        timing.StartChannel("other-chain");
        timing.Record(otherPoint.Key, [99]);
        Add("the same unit and address on different chains remain independent",
            timing.Capture().Single(r => r.Point.Key == otherPoint.Key).TotalWrites == 1 &&
            timing.Capture().Single(r => r.Point.Key == point.Key).TotalWrites == 4,
            "Keys include the transport channel.");

        timing.ClearConfiguration();
        timing.ConfigureUnit("chain", 1, [point]);
        timing.StartChannel("chain");
        // 4200 writes 1 ms apart exceed the 4096-sample window. The total stays 4200, the window
        // holds 4096, the average interval is 1 and the truncation flag is set.
        for (var index = 0; index < 4200; index++)
        {
            timing.Record(point.Key, [50]);
            clock.Advance(1);
        }
        var bounded = timing.Capture().Single();
        Add("high-rate capture is bounded and reports incomplete window coverage",
            bounded.TotalWrites == 4200 && bounded.WindowWrites == 4096 &&
            bounded.WindowTruncated && bounded.AverageMs == 1,
            bounded.ToString());
        // After 61,000 ms, no truncated samples remain inside the window, so the flag must clear.
        clock.Advance(61000);
        Add("the truncation notice expires with the affected window",
            !timing.Capture().Single().WindowTruncated,
            "No dropped samples remain inside the 60-second window.");

        timing.ClearConfiguration();
        // Copies the write point as a read of the same address, so reads and writes on one
        // register are tracked as separate rows.
        var actualRead = point with
        {
            Key = point.Key with { Operation = ModbusTimingOperation.Read },
            Kind = ModbusWritePointKind.Input
        };
        timing.ConfigureUnit("chain", 1, [point, actualRead]);
        timing.StartChannel("chain");
        // 301 samples of each operation with 300 gaps of 200 ms span exactly 60,000 ms. The
        // advance is skipped after the last sample so none of the first samples fall out of the
        // window.
        for (var index = 0; index < 301; index++)
        {
            timing.Record(point.Key, [50]);
            timing.Record(actualRead.Key, [1234]);
            if (index < 300) clock.Advance(200);
        }
        Add("200 ms reads and writes at the same address remain separate and retain the full minute",
            timing.Capture(refreshTargetMs: 200).All(r =>
                r.TotalWrites == 301 && r.AverageMs == 200 &&
                r.OverTargetIntervals == 0 && !r.WindowTruncated),
            "5 Hz, 300 exact intervals per operation.");

        // The lambda captures the local airCooled, so changing the variable later changes what the
        // next Refresh sees.
        var airCooled = true;
        var suction = point with
        {
            Key = point.Key with { Offset = 225 },
            Kind = ModbusWritePointKind.SuctionAlarm
        };
        // Reconfiguring the unit with three points gives the view model three rows under filter 0.
        timing.ConfigureUnit("chain", 1, [point, actualRead, suction]);
        var ttFilters = new ModbusWriteTimingViewModel([timing])
        {
            SuctionLimitsAvailable = () => airCooled,
            SelectedFilter = 0
        };
        ttFilters.Refresh();
        Add("TT air-cooled timing exposes suction limits",
            ttFilters.Filters.Any(f => f.Id == 2) && ttFilters.Rows.Count == 3,
            "TT suction point present and air-cooled context.");
        // Filter 2 is selected and then made unavailable. Refresh must fall back to filter 0 and
        // drop the suction row, leaving two rows.
        ttFilters.SelectedFilter = 2;
        airCooled = false;
        ttFilters.Refresh();
        Add("water-cooled timing hides suction rows and safely resets an obsolete selection",
            !ttFilters.Filters.Any(f => f.Id == 2) &&
            ttFilters.SelectedFilter == 0 &&
            ttFilters.Rows.Count == 2,
            "Other activity stays available.");

        // Assigning the filter is expected to update Rows without a Refresh. Only the read row
        // should remain, and the CSV must contain the quoted direction "Read".
        ttFilters.SelectedFilter = 4;
        Add("input filter and CSV identify read direction",
            ttFilters.Rows.Count == 1 &&
            ttFilters.Rows[0].Snapshot.Point.Key.Operation == ModbusTimingOperation.Read &&
            ttFilters.BuildCsv().Contains("\"Read\""),
            ttFilters.BuildCsv());

        // Eight-unit compressor server. For each unit, a local simulation write and a client read
        // must not count, while two FC06 writes of 500 and one FC16 write of 600 must give 3
        // writes, 1 change and last raw value "600".
        using (var server = new CompressorsModbusServerService())
        using (var client = new FluentModbus.ModbusTcpClient())
        {
            var port = GetFreeTcpPort();
            server.StartTcp(IPAddress.Loopback, port, 8);
            client.Connect(new IPEndPoint(IPAddress.Loopback, port),
                FluentModbus.ModbusEndianness.BigEndian);
            for (byte unit = 1; unit <= 8; unit++)
            {
                server.WriteHoldingRegisters(unit, new Dictionary<int, ushort> { [27] = 500 }, false);
                client.ReadHoldingRegisters<ushort>(unit, 27, 1);
                client.WriteSingleRegister(unit, 27, 500);
                client.WriteSingleRegister(unit, 27, 500);
                client.WriteMultipleRegisters<ushort>(unit, 27, [600]);
            }
            var captured = server.WriteTiming.Capture()
                .Where(r => r.Point.Kind == ModbusWritePointKind.Demand).ToArray();
            Add("real FC06/FC16 writes reach all eight TT counters; reads and simulation updates do not",
                captured.Length == 8 && captured.All(r =>
                    r.TotalWrites == 3 && r.WindowChanges == 1 && r.LastRaw == "600"),
                string.Join("; ", captured.Select(r =>
                    $"unit {r.Point.Key.Unit}: {r.TotalWrites} writes/{r.WindowChanges} changes")));

            // Two identical gauge writes of 138: the timing row keeps the raw payload "138" with
            // no change, while the register reads back 239, as in the FC16 suction check earlier.
            client.WriteSingleRegister(1, 225, 138);
            client.WriteSingleRegister(1, 225, 138); // identical refresh
            var suctionRow = server.WriteTiming.Capture().Single(r =>
                r.Point.Key.Unit == 1 && r.Point.Kind == ModbusWritePointKind.SuctionAlarm);
            Add("suction timing retains original gauge-write payload despite absolute readback",
                suctionRow.TotalWrites == 2 && suctionRow.WindowChanges == 0 &&
                suctionRow.LastRaw == "138" &&
                client.ReadHoldingRegisters<ushort>(1, 225, 1)[0] == 239,
                suctionRow.ToString());

            // Unit 8 becomes VT with write privilege 1. The write may be refused with a Modbus
            // exception, which is ignored here; either way no suction rows may appear for unit 8.
            server.UpdateVtWritePrivilegeState(8, true, 1);
            try { client.WriteSingleRegister(8, 6327, 99); } catch (FluentModbus.ModbusException) { }
            Add("VT units do not expose TT suction-limit rows",
                !server.WriteTiming.Capture().Any(r => r.Point.Key.Unit == 8 &&
                    r.Point.Kind is ModbusWritePointKind.SuctionAlarm or ModbusWritePointKind.SuctionFault),
                "VT timing contains demand and staging command only.");

            // With privilege 0, a demand write to unit 8 at offset 3902 must produce exactly one
            // demand write on unit 8's row.
            server.UpdateVtWritePrivilegeState(8, true, 0);
            client.WriteSingleRegister(8, 3902, 500);
            Add("VT demand uses its own register mapping",
                server.WriteTiming.Capture().Single(r => r.Point.Key.Unit == 8 &&
                    r.Point.Kind == ModbusWritePointKind.Demand).TotalWrites == 1,
                "VT HR43903.");

            // VT staging target remains distinct and both TT stepper commands are counted.
            client.WriteSingleRegister(8, VtStagingTargetOffset, 350);
            // Two identical staging writes give 2 writes and 0 changes. The TT stepper writes at
            // offsets 62 and 71 on unit 1 must each count once, and the 10-register read from 62
            // must not count.
            client.WriteSingleRegister(8, VtStagingTargetOffset, 350); // identical repeat
            client.WriteSingleRegister(1, 62, 400);
            client.WriteSingleRegister(1, 71, 200);
            client.ReadHoldingRegisters<ushort>(1, 62, 10);
            var valve = server.WriteTiming.Capture(refreshTargetMs: 200)
                .Single(r => r.Point.Key.Unit == 8 &&
                    r.Point.Kind == ModbusWritePointKind.StagingValve);
            Add("VT staging and both TT stepper commands use their own counters",
                valve.TotalWrites == 2 && valve.WindowChanges == 0 &&
                valve.LastRaw == "350" &&
                server.WriteTiming.Capture(refreshTargetMs: 200).Where(r =>
                    r.Point.Key.Unit == 1 &&
                        r.Point.Kind is ModbusWritePointKind.Stepper1 or ModbusWritePointKind.Stepper2)
                    .All(r => r.TotalWrites == 1),
                "HR48432, HR40063 and HR40072; readback does not count as a write.");

            // Units 1–7 are still TT and unit 8 is VT, so both valve filters (6 and 7) must be
            // offered, and filter 7 must list 7 × 2 = 14 stepper rows, including those never
            // written.
            var mixedFilters = new ModbusWriteTimingViewModel([server.WriteTiming])
            {
                SelectedFilter = 7
            };
            Add("mixed TT and VT systems offer both valve categories with all TT stepper rows",
                mixedFilters.Filters.Any(f => f.Id == 6) &&
                mixedFilters.Filters.Any(f => f.Id == 7) && mixedFilters.Rows.Count == 14,
                "Seven TT compressors each expose Stepper 1 and Stepper 2, including points with no writes yet.");

            // Switching units 1–7 to VT leaves no TT unit. Refresh must remove filter 7 and move
            // the selection to filter 6, which lists all eight staging rows.
            for (byte unit = 1; unit < 8; unit++)
            {
                server.UpdateVtWritePrivilegeState(unit, true, 0);
            }
            mixedFilters.Refresh();
            Add("a VT-only system replaces an obsolete TT selection with the actual staging commands",
                mixedFilters.SelectedFilter == 6 &&
                    !mixedFilters.Filters.Any(f => f.Id == 7) &&
                    mixedFilters.Rows.Count == 8 &&
                    mixedFilters.Rows.All(r => r.Snapshot.Point.Kind == ModbusWritePointKind.StagingValve),
                "No empty or invented TT stepper category.");

            // A controller can later return a VT unit to TT operation. Its configured
            // stepper commands must be visible immediately, not only after the next move.
            server.UpdateVtWritePrivilegeState(1, false, 0);
            // Refresh runs before filter 7 is selected, so the filter exists again once unit 1 is
            // back in TT mode; its two rows start with zero writes.
            mixedFilters.Refresh();
            mixedFilters.SelectedFilter = 7;
            Add("switching a compressor back to TT restores both stepper rows before any writes arrive",
                mixedFilters.Rows.Count == 2 &&
                    mixedFilters.Rows.All(r => r.Snapshot.TotalWrites == 0),
                "Timing starts empty; rows remain visible.");
        }

        // Real IO request path including packed output and temperature inputs.
        using (var server = new IoModbusServerService())
        using (var client = new FluentModbus.ModbusTcpClient())
        {
            // I/O server on unit 9. The local analog, digital and range writes must not count.
            // Only the client writes must: FC06 at 0 twice, FC16 at 12–13 and FC06 at 16.
            var port = GetFreeTcpPort();
            server.StartTcp(IPAddress.Loopback, port, 9);
            client.Connect(new IPEndPoint(IPAddress.Loopback, port),
                FluentModbus.ModbusEndianness.BigEndian);
            server.WriteAnalogOutput(0, 50);
            server.WriteDigitalOutput(0, true);
            server.WriteHoldingRegisterRanges([new RegisterWriteRange(0, [500])]);
            client.WriteSingleRegister(9, 0, 500);
            client.WriteSingleRegister(9, 0, 500);
            client.WriteMultipleRegisters<ushort>(9, 12, [1, 2]);
            client.WriteSingleRegister(9, 16, 100);
            var output = server.WriteTiming.Capture()
                .Where(r => r.Point.Key.Operation == ModbusTimingOperation.Write).ToArray();
            // Of the 14 configured outputs, offset 0 counts 2, offsets 12 and 13 count 1 each (13
            // last raw "2"), for a sum of 4. The write to offset 16 must not count as an output.
            Add("IO counts external AO and packed DO refreshes without treating inputs or local changes as outputs",
                output.Length == 14 &&
                output.Single(r => r.Point.Key.Offset == 0).TotalWrites == 2 &&
                output.Single(r => r.Point.Key.Offset == 12).TotalWrites == 1 &&
                output.Single(r => r.Point.Key.Offset == 13).LastRaw == "2" &&
                output.Sum(r => r.TotalWrites) == 4,
                $"{output.Length} configured outputs; {output.Sum(r => r.TotalWrites)} accepted external output writes.");

            // Two identical 20-register reads from 16 must count each of the 19 input points
            // twice, with no changes. Offset 16 shows the 100 written earlier.
            client.ReadHoldingRegisters<ushort>(9, 16, 20);
            client.ReadHoldingRegisters<ushort>(9, 16, 20);
            var inputs = server.WriteTiming.Capture(refreshTargetMs: 200)
                .Where(r => r.Point.Key.Operation == ModbusTimingOperation.Read).ToArray();
            Add("IO block reads count each temperature, analog input and packed digital input once",
                inputs.Length == 19 && inputs.All(r => r.TotalWrites == 2 && r.WindowChanges == 0) &&
                    inputs.Single(r => r.Point.Key.Offset == 16).LastRaw == "100",
                "8 T + 8 AI + 3 packed DI registers; repeated reads count.");
            // A zero-length read is refused. The input total must stay at 19 × 2 = 38.
            try { client.ReadHoldingRegisters<ushort>(9, 25, 0); } catch (FluentModbus.ModbusException) { }
            Add("rejected IO reads do not inflate input counters",
                server.WriteTiming.Capture(refreshTargetMs: 200)
                    .Where(r => r.Point.Kind == ModbusWritePointKind.Input)
                    .Sum(r => r.TotalWrites) == 38, "Invalid zero-length read excluded.");
        }

        ValidateEndpointWriteTiming(checks, failures);
        ValidateValveEndpointWriteTiming(checks, failures);
    }

    /// <summary>
    /// Builds a minimal ingress holding-register map entry: unsigned 16-bit, big-endian, no codec,
    /// percent units, write access, and the role used as the entry name. The mapped valve fixture
    /// uses it for each valve command.
    /// </summary>
    private static TelteRex.Models.ProtocolMapEntryDefinition Entry(
        string role,
        int offset) =>
        new(
            role,
            default,
            TelteRex.Models.ProtocolProjectionFlow.Ingress,
            TelteRex.Models.RawModbusTable.HoldingRegister,
            offset,
            TelteRex.Models.RawRegisterValueType.Unsigned16,
            TelteRex.Models.RawByteOrder.BigEndian,
            TelteRex.Models.RawWordOrder.HighWordFirst,
            new TelteRex.Models.RawCodecConfiguration
            {
                Kind = TelteRex.Models.RawCodecKind.None
            },
            TelteRex.Models.EngineeringUnits.Percent,
            TelteRex.Models.ProtocolProjectionAccess.Write,
            0,
            true,
            null,
            null,
            role,
            TelteRex.Models.ProtocolMapEntryValueSource.Target);

    /// <summary>
    /// Registers a TT device with two stepper commands and a VT device with one staging command on
    /// one loopback connection, and maps them to units 1 and 2 of a Modbus TCP server channel.
    /// After compiling and activating the plan, one FC16 to unit 1 and one FC06 to unit 2 must
    /// appear in the stepper (7) and staging (6) filters at their mapped addresses. A failed
    /// compile is recorded as a failed check and ends the method early.
    /// </summary>
    private static void ValidateValveEndpointWriteTiming(
        ICollection<ModbusSynchronizationValidationCheck> checks,
        ICollection<string> failures)
    {
        var registry = new SystemSignalRegistry();
        var points = new SystemPointRegistry();
        var connection = new TelteRex.Models.SystemConnectionId("valve-timing");
        points.RegisterConnection(new(connection, "Timing fixture", "Loopback"));
        var tt = new TelteRex.Models.SystemDeviceId("tt-fixture");
        var vt = new TelteRex.Models.SystemDeviceId("vt-fixture");
        points.RegisterDevice(new(tt, connection, "TT", "Compressor", "TTS300"));
        points.RegisterDevice(new(vt, connection, "VT", "Compressor", "VTX1600"));
        foreach (var (device, name) in new[]
        {
            (tt, "Stepper1"), (tt, "Stepper2"), (vt, "StagingTarget")
        })
        {
            points.RegisterPoints([new(
                TelteRex.Models.SystemPointId.Create(device, name),
                device,
                name,
                name,
                TelteRex.Models.SystemPointCategory.Command,
                TelteRex.Models.SystemPointDataType.FloatingPoint,
                TelteRex.Models.EngineeringUnits.Percent,
                TelteRex.Models.SystemPointAccess.Command,
                null)]);
        }
        var port = GetFreeTcpPort();
        // The port is formatted with the invariant culture, so the channel setting never picks up
        // culture-specific digit formatting.
        var channel = new TelteRex.Models.ProtocolChannelDefinition(
            new("valve-loopback"),
            "Valve fixture",
            TelteRex.Models.ProtocolKind.ModbusTcp,
            TelteRex.Models.ProtocolChannelMode.Server,
            new Dictionary<string, string>
            {
                ["listenAddress"] = "127.0.0.1",
                ["port"] = port.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        var tableProfile = new TelteRex.Models.ProtocolMapProfileDefinition(
            new("tt-valves"),
            "TT",
            1,
            new List<TelteRex.Models.ProtocolMapEntryDefinition>
            {
                Entry("Stepper1", 0),
                Entry("Stepper2", 1)
            });
        var vtProfile = new TelteRex.Models.ProtocolMapProfileDefinition(
            new("vt-valves"),
            "VT",
            1,
            [Entry("StagingTarget", 0)]);
        var compiler = new ProtocolProjectionCompiler(registry, points);
        var compile = compiler.Compile(new TelteRex.Models.ProtocolConfigurationDefinition(
        [channel],
        [tableProfile, vtProfile],
        [
            new(
                new("tt-endpoint"), channel.Id, "TT", 1, tableProfile.Id,
                2,
                0,
                true,
                null,
                tt,
                0),
            new(
                new("vt-endpoint"), channel.Id, "VT", 2, vtProfile.Id,
                1,
                0,
                true,
                null,
                vt,
                0)
        ]));
        Add(checks, failures,
            "Write timing: mapped compressor valve fixture compiles",
            compile.Succeeded,
            string.Join("; ", compile.Diagnostics.Select(d => d.Message)));
        if (!compile.Succeeded) return;

        using var runtime = new SystemIntegrationRuntimeService();
        using var projection = new ProtocolProjectionRuntimeService(runtime, registry, points);
        using var transports = new ProtocolEndpointTransportService(runtime, projection);
        // The projection is activated before the transports, which are built on top of it and
        // serve the client requests.
        projection.Activate(compile.Plan);
        transports.Activate(compile.Plan);
        using var client = new FluentModbus.ModbusTcpClient();
        client.Connect(new IPEndPoint(IPAddress.Loopback, port), ModbusEndianness.BigEndian);
        // One FC16 covers both TT entries: offset 0 gets 400 (Stepper1) and offset 1 gets 200
        // (Stepper2), so the stepper rows list "400" then "200".
        client.WriteMultipleRegisters<ushort>(1, 0, [400, 200]);
        client.WriteSingleRegister(2, 0, 350);
        var filters = new ModbusWriteTimingViewModel([transports.WriteTiming])
        {
            SelectedFilter = 7
        };
        Add(checks,
            failures,
            "Write timing: mapped TT commands appear in the stepper filter at their configured addresses",
            filters.Rows.Count == 2 &&
                filters.Rows.All(row => row.Snapshot.TotalWrites == 1) &&
                filters.Rows.Select(row => row.Snapshot.LastRaw).SequenceEqual(["400", "200"]),
            "Mapped addresses 40001/40002; classification uses the equipment role.");

        filters.SelectedFilter = 6;
        Add(checks,
            failures,
            "Write timing: mapped VT staging stays separate from IO and TT outputs",
            filters.Rows.Count == 1 &&
                filters.Rows[0].Snapshot is { TotalWrites: 1, LastRaw: "350" },
            "Mapped VT staging command at 40001.");
    }

    /// <summary>
    /// Compiles a virtual pump endpoint (unit 7) whose map has a two-word speed command, a coil
    /// enable and a two-word input. It checks that accepted refreshes count once per point, that
    /// rejected partial or unmapped writes and internal publication do not count, that only
    /// complete reads of the input count, and that results stay visible after deactivation with a
    /// total of 2 on every row.
    /// </summary>
    private static void ValidateEndpointWriteTiming(
        ICollection<ModbusSynchronizationValidationCheck> checks,
        ICollection<string> failures)
    {
        var topology = new TelteRex.Models.ProjectPlantTopologyDefinition
        {
            CircuitCount = 1,
            WaterConfirmation = new TelteRex.Models.ProjectWaterConfirmationDefinition()
        };
        var registry = new SystemSignalRegistry();
        // The signal catalog for a one-circuit topology must be loaded first, because the map
        // entries refer to its pump signals.
        registry.ReplaceCatalog(
            PlantSystemSignalCatalogService.BuildObjects(topology),
            PlantSystemSignalCatalogService.BuildSignals(topology),
            null);
        var port = GetFreeTcpPort();
        var channel = new TelteRex.Models.ProtocolChannelDefinition(
            new("write-timing-qa"),
            "Virtual outputs",
            TelteRex.Models.ProtocolKind.ModbusTcp,
            TelteRex.Models.ProtocolChannelMode.Server,
            new Dictionary<string, string>
            {
                ["listenAddress"] = "127.0.0.1",
                ["port"] = port.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        var map = new TelteRex.Models.ProtocolMapProfileDefinition(
            new("timing-map"),
            "Timing map",
            1,
            new[]
            {
                new TelteRex.Models.ProtocolMapEntryDefinition(
                    "speed",
                    TelteRex.Models.PlantSystemSignalIds
                        .EvaporatorWaterPumpSpeedCommand(),
                    TelteRex.Models.ProtocolProjectionFlow.Ingress,
                    TelteRex.Models.RawModbusTable.HoldingRegister,
                    0,
                    TelteRex.Models.RawRegisterValueType.Unsigned32,
                    TelteRex.Models.RawByteOrder.BigEndian,
                    TelteRex.Models.RawWordOrder.HighWordFirst,
                    new TelteRex.Models.RawCodecConfiguration
                    {
                        Kind = TelteRex.Models.RawCodecKind.None
                    },
                    TelteRex.Models.EngineeringUnits.Percent,
                    TelteRex.Models.ProtocolProjectionAccess.Write,
                    0,
                    true,
                    Description: "Pump speed"),
                new TelteRex.Models.ProtocolMapEntryDefinition(
                    "enable",
                    TelteRex.Models.PlantSystemSignalIds
                        .EvaporatorWaterPumpEnableRequest(),
                    TelteRex.Models.ProtocolProjectionFlow.Ingress,
                    TelteRex.Models.RawModbusTable.Coil,
                    0,
                    TelteRex.Models.RawRegisterValueType.Unsigned16,
                    TelteRex.Models.RawByteOrder.BigEndian,
                    TelteRex.Models.RawWordOrder.HighWordFirst,
                    new TelteRex.Models.RawCodecConfiguration
                    {
                        Kind = TelteRex.Models.RawCodecKind.None
                    },
                    TelteRex.Models.EngineeringUnits.Boolean,
                    TelteRex.Models.ProtocolProjectionAccess.Write,
                    0,
                    true,
                    Description: "Pump enable"),
                new TelteRex.Models.ProtocolMapEntryDefinition(
                    "input",
                    TelteRex.Models.PlantSystemSignalIds
                        .EvaporatorWaterPumpSpeed(),
                    TelteRex.Models.ProtocolProjectionFlow.Egress,
                    TelteRex.Models.RawModbusTable.InputRegister,
                    0,
                    TelteRex.Models.RawRegisterValueType.Unsigned32,
                    TelteRex.Models.RawByteOrder.BigEndian,
                    TelteRex.Models.RawWordOrder.HighWordFirst,
                    new TelteRex.Models.RawCodecConfiguration
                    {
                        Kind = TelteRex.Models.RawCodecKind.None
                    },
                    TelteRex.Models.EngineeringUnits.Percent,
                    TelteRex.Models.ProtocolProjectionAccess.Read,
                    0,
                    true,
                    Description: "Pump feedback")
            });
        var endpoint = new TelteRex.Models.ProtocolEndpointDefinition(
            new("pump-qa"),
            channel.Id,
            "Virtual pump",
            7,
            map.Id,
            4,
            2,
            true,
            null,
            null,
            2);
        var compiler = new ProtocolProjectionCompiler(registry, null);
        var compile = compiler.Compile(new TelteRex.Models.ProtocolConfigurationDefinition(
            [channel],
            [map],
            [endpoint]));
        Add(checks,
            failures,
            "Write timing: virtual output fixture compiles",
            compile.Succeeded,
            string.Join("; ", compile.Diagnostics.Select(d => d.Message)));
        if (!compile.Succeeded) return;

        using var runtime = new SystemIntegrationRuntimeService();
        using var projection = new ProtocolProjectionRuntimeService(runtime, registry);
        using var transports = new ProtocolEndpointTransportService(
            runtime,
            projection);
        projection.Activate(compile.Plan);
        transports.Activate(compile.Plan);
        using var client = new FluentModbus.ModbusTcpClient();
        client.Connect(new IPEndPoint(IPAddress.Loopback, port), ModbusEndianness.BigEndian);
        // Each FC16 writes both words of the 32-bit speed and counts as one write; the repeat has
        // the same payload, so there are no changes and the raw value shows "0 / 50".
        client.WriteMultipleRegisters<ushort>(7, 0, [0, 50]);
        client.WriteMultipleRegisters<ushort>(7, 0, [0, 50]); // two-word stale refresh
        client.WriteSingleCoil(7, 0, true);
        client.WriteSingleCoil(7, 0, true); // stale packed-bit refresh
        var captured = transports.WriteTiming.Capture()
            .Where(row => row.Point.Key.Operation == ModbusTimingOperation.Write)
            .ToArray();
        Add(checks,
            failures,
            "Write timing: virtual multiword output and coil each count once per accepted refresh",
            captured.Length == 2 && captured.All(row =>
                    row.TotalWrites == 2 && row.WindowChanges == 0) &&
                captured.Single(row => row.Point.WordCount == 2).LastRaw == "0 / 50",
            string.Join("; ", captured.Select(row =>
                $"{row.Point.Point}: {row.TotalWrites} writes/{row.WindowChanges} changes")));

        // Partial and unmapped requests are rejected by the protocol server. A
        // local request into the internal endpoint image is not a transport write.
        try { client.WriteSingleRegister(7, 1, 25); } catch (FluentModbus.ModbusException) { }
        // The coil at 1 is outside the map, so the write is refused and its exception is ignored.
        try { client.WriteSingleCoil(7, 1, true); } catch (FluentModbus.ModbusException) { }
        // Running a cycle and reactivating the same plan must not add writes; the total stays at
        // the 4 accepted client writes.
        _ = runtime.ExecuteCycle(DateTime.UtcNow);
        transports.Activate(compile.Plan);
        Add(checks,
            failures,
            "Write timing: rejected partial/unmapped writes and internal endpoint publication do not inflate counts",
            transports.WriteTiming.Capture().Sum(row => row.TotalWrites) == 4,
            "Design-only activation preserves the four accepted writes.");

        // Two full two-register FC04 reads count. The one-register read at offset 1 succeeds but
        // covers only half of the input, and the read of two from offset 1 is refused, so the
        // input row must show exactly 2.
        client.ReadInputRegisters<ushort>(7, 0, 2);
        client.ReadInputRegisters<ushort>(7, 0, 2);
        client.ReadInputRegisters<ushort>(7, 1, 1);
        try { client.ReadInputRegisters<ushort>(7, 1, 2); }
        catch (FluentModbus.ModbusException) { }
        Add(checks,
            failures,
            "Read timing: virtual multiword input counts full serviced reads only",
            transports.WriteTiming.Capture(refreshTargetMs: 200)
                .Single(row => row.Point.Kind == ModbusWritePointKind.Input) is
                { TotalWrites: 2, WindowChanges: 0 },
            "FC04; partial and out-of-range reads excluded.");

        // After deactivation, every row must be inactive and each of the speed, enable and input
        // rows must keep its total of 2.
        transports.Deactivate();
        Add(checks,
            failures,
            "Write timing: deactivated virtual channels retain results with stopped status",
            transports.WriteTiming.Capture().All(row =>
                !row.Active && row.TotalWrites == 2),
            "Read and write rows remain inspectable.");
    }
    /// <summary>
    /// Counter deltas, skip ratio and elapsed milliseconds from one workload run.
    /// </summary>
    private sealed record WorkloadResult(
        long CandidateWrites,
        long AppliedWrites,
        long SkippedWrites,
        double SkipRatio,
        double ElapsedMilliseconds);
    /// <summary>
    /// Builds a demand write point on holding register 27 for the given unit. The channel is part
    /// of the key, so the same unit on different channels gives distinct keys.
    /// </summary>
    private static ModbusWriteTimingPoint Point(
        byte unit,
        string channel = "chain") =>
        new(
            new ModbusWriteTimingKey(
                channel,
                unit,
                TelteRex.Models.RawModbusTable.HoldingRegister,
                27,
                ModbusTimingOperation.Write),
            channel,
            $"C{unit}",
            "",
            ModbusWritePointKind.Demand,
            1);
    /// <summary>
    /// A TimeProvider whose timestamp ticks in whole milliseconds (frequency 1000), so intervals
    /// equal the values passed to Advance. Utc is a separate public field, so wall-clock time can
    /// be moved without changing the timestamp.
    /// </summary>
    private sealed class TimingClock : TimeProvider
    {
        public long Milliseconds;
        public DateTimeOffset Utc = DateTimeOffset.UnixEpoch;
        public override long TimestampFrequency => 1000;
        public override long GetTimestamp() => Milliseconds;
        public override DateTimeOffset GetUtcNow() => Utc;
        /// <summary>
        /// Moves the timestamp and UTC forward together by the same number of milliseconds.
        /// </summary>
        public void Advance(int ms)
        {
            Milliseconds += ms;
            Utc = Utc.AddMilliseconds(ms);
        }
    }
}
