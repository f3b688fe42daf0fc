/*
 * Runs a command-line self-test of the system integration runtime and writes the outcome as JSON
 * and Markdown reports. Run reads the options, Validate calls each check group in a fixed order,
 * and WriteReports serialises the combined result. Each group builds its own runtime or registry,
 * drives it with synthetic devices, nodes, writes or Modbus clients, and records a named pass or
 * fail entry through Add. Add also appends a failure line for each failed check, and the result
 * passes only when that list is empty. The performance and protocol groups also return evidence
 * records that fill the report's Performance and Protocol latency sections, and the private node
 * classes at the end are the programs the runtime executes each cycle.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentModbus;
using TelteRex.Models;
using SerialPorts;

namespace TelteRex.Services;

/// <summary>
/// Validates the deterministic Phase 3 runtime foundation in a controlled
/// process, including physical Modbus request handlers and a soak workload.
/// </summary>
public sealed class SystemIntegrationRuntimeValidationCliService
{
    /// <summary>
    /// Array.IndexOf matches this flag case-sensitively anywhere in the argument list, so CanHandle
    /// selects this service even when other options come first.
    /// </summary>
    private const string Command = "--validate-system-integration-runtime";
    /// <summary>
    /// Indented output with enum values written as their names, used only for the JSON evidence
    /// file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public bool CanHandle(string[] args) => Array.IndexOf(args, Command) >= 0;

    /// <summary>
    /// Returns 0 when every recorded check passed, 1 when any check failed, and 2 when validation
    /// or report writing threw; in each case the outcome is printed to the console.
    /// </summary>
    public int Run(string[] args)
    {
        // Without --output-prefix the reports go under a relative Reports/SystemIntegration/Phase3
        // folder with the local date appended as yyyyMMdd; the .md and .json extensions are added
        // when writing.
        string? prefix = GetOptionValue(args, "--output-prefix")
                          ?? Path.Combine("Reports",
                              "SystemIntegration",
                              "Phase3",
                              $"SystemIntegrationRuntimeValidation_{DateTime.Now:yyyyMMdd}");
        // A missing, non-numeric, zero or negative value falls back to 36,000 cycles, which at 100
        // ms per cycle is 60 simulated minutes.
        int soakCycles = GetPositiveInt(args, "--soak-cycles", 36_000);

        // Resolved against the current directory here, so the paths printed after the run are
        // absolute.
        prefix = Path.GetFullPath(prefix);

        try
        {
            var result = Validate(soakCycles);
            WriteReports(prefix, result);

            Console.WriteLine($"System Integration Phase 3 runtime: {(result.Passed ? "PASS" : "FAIL")}");
            Console.WriteLine($"Markdown report: {prefix}.md");
            Console.WriteLine($"JSON evidence: {prefix}.json");
            return result.Passed ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"System Integration Phase 3 validation failed: {ex}");
            return 2;
        }
    }

    /// <summary>
    /// The groups share the two lists and run in this order. The protocol group runs last and reads
    /// a baseline file, so a missing file throws out of here and Run returns 2 without writing any
    /// report.
    /// </summary>
    private static Phase3RuntimeValidationResult Validate(int soakCycles)
    {
        var checks = new List<Phase3RuntimeCheck>();
        var failures = new List<string>();

        ValidateAtomicCycle(checks, failures);
        ValidateSparseRegisterStaging(checks, failures);
        ValidateSparseProtocolProjectionSoak(checks, failures);
        ValidateOwnership(checks, failures);
        ValidateFailedCycle(checks, failures);
        ValidateConcurrentReads(checks, failures);
        ValidateSchedulerAndPersistence(checks, failures);
        Phase3PerformanceEvidence performance = ValidatePerformanceAndSoak(soakCycles, checks, failures);
        Phase3ProtocolEvidence protocol = ValidateProtocolIntegration(checks, failures);

        return new Phase3RuntimeValidationResult
        {
            CapturedUtc = DateTime.UtcNow,
            Passed = failures.Count == 0,
            Checks = checks,
            Failures = failures,
            Performance = performance,
            Protocol = protocol
        };
    }

    /// <summary>
    /// Checks write coalescing, one versioned input per cycle, atomic commit and dirty-range
    /// publishing, all in a single cycle of a 100 ms runtime with three 16-register devices and an
    /// external write capacity of 128.
    /// </summary>
    private static void ValidateAtomicCycle(
        ICollection<Phase3RuntimeCheck> checks,
        ICollection<string> failures)
    {
        using var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 128);
        var compressor = new SystemDeviceId("compressor-1");
        var peer = new SystemDeviceId("compressor-2");
        var io = new SystemDeviceId("water-loop-io");
        var published = new List<RegisterWriteRange>();

        runtime.RegisterDevice(compressor, 16);
        runtime.RegisterDevice(peer, 16);
        // Only the I/O device gets a publisher, so published collects the committed change ranges
        // for that device alone.
        runtime.RegisterDevice(io, 16,
            publisher: ranges => published.AddRange(ranges));

        // The probe is listed before the summing node, and both read the same cycle input.
        var versionProbe = new VersionProbeNode(compressor, peer);
        runtime.ConfigureProgram(new ISystemIntegrationNode[]
        {
            versionProbe,
            new SumNode("sample-sum",
                new RegisterTarget(compressor, 0),
                new RegisterTarget(peer, 0),
                new RegisterTarget(io, 1))
        });

        // Coalescing happens before the snapshot is released to node evaluation.
        runtime.QueueExternalWrite(compressor, 0, 10, "client-a");
        // This write replaces the earlier one for the same register and client. The check
        // therefore expects 3 queued, 1 coalesced, 2 drained and applied, and compressor-1 offset
        // 0 ending at 20.
        runtime.QueueExternalWrite(compressor, 0, 20, "client-a");
        runtime.QueueExternalWrite(peer, 0, 5, "client-a");

        // Timestamps are explicit, so the cycle is driven by the caller rather than by a
        // scheduler.
        var cycle = runtime.ExecuteCycle(DateTime.UnixEpoch.AddMilliseconds(100));
        var snapshot = runtime.CaptureRegisterSnapshot();
        var metrics = runtime.GetMetrics();
        // Flattens each published range into its offsets, e.g. a range starting at 1 with count 1
        // becomes [1].
        int[] publishedOffsets = published.SelectMany(range =>
            Enumerable.Range(range.StartOffset, range.Count)).ToArray();

        Add(checks, failures,
            "External writes are coalesced and applied exactly once",
            cycle.ExternalWritesDrained == 2
            && cycle.ExternalWritesApplied == 2
            && metrics.ExternalWritesQueued == 3
            && metrics.ExternalWritesCoalesced == 1
            && metrics.PendingExternalWrites == 0
            && snapshot.Devices[compressor][0] == 20,
            $"queued={metrics.ExternalWritesQueued}, coalesced={metrics.ExternalWritesCoalesced}, " +
            $"applied={cycle.ExternalWritesApplied}, final compressor-1 raw={snapshot.Devices[compressor][0]}.");

        // The probe must see one version shared by the cycle snapshot and both device images, and
        // the committed version must be newer than that input version.
        Add(checks, failures,
            "A graph cycle reads one versioned input boundary",
            versionProbe.ObservedSnapshotVersion == cycle.InputVersion
            && versionProbe.FirstDeviceImageVersion == versionProbe.SecondDeviceImageVersion
            && cycle.PublishedVersion > cycle.InputVersion,
            $"input v{cycle.InputVersion}; device images v{versionProbe.FirstDeviceImageVersion}/" +
            $"v{versionProbe.SecondDeviceImageVersion}; output v{cycle.PublishedVersion}.");

        // 20 from compressor-1 plus 5 from compressor-2 gives 25 at I/O offset 1. This holds only
        // if the coalesced writes were applied before the nodes ran.
        Add(checks, failures,
            "Successful output commits atomically after graph execution",
            cycle.Succeeded && snapshot.Devices[io][1] == 25,
            $"sum output raw={snapshot.Devices[io][1]}, published version={snapshot.SnapshotVersion}.");

        // Only I/O offset 1 was written this cycle, so the publisher must receive exactly [1] and
        // nothing else.
        Add(checks, failures,
            "Dirty publishing excludes unrelated command registers",
            publishedOffsets.SequenceEqual([1]),
            $"I/O publisher received offsets [{string.Join(", ", publishedOffsets)}].");
    }

    /// <summary>
    /// Measures that staging over a large base image allocates little when the written values do
    /// not change. It also checks that changed registers appear only in the built image and that
    /// adjacent changes merge into one dirty range.
    /// </summary>
    private static void ValidateSparseRegisterStaging(
        ICollection<Phase3RuntimeCheck> checks,
        ICollection<string> failures)
    {
        // A zero-filled image of 53,670 registers handed over as an owned buffer, at version 1
        // with the epoch as timestamp.
        var sparseBase = RegisterImage.FromOwnedBuffer(
            new SystemDeviceId("sparse-vendor-endpoint"),
            1,
            DateTime.UnixEpoch,
            new ushort[53_670]);

        // Populate lazy .NET pages before the opening measurement, so the
        // check isolates steady-state staging allocation instead of counting
        // paging of the zero-initialised source image.
        var warm = new StagingRegisterImage(sparseBase);
        // Writes 0 over the 0 already held, the same pattern the measured loop repeats.
        warm.Write(53_504, 0);
        // Two full collections around the finalizer wait settle the heap before the allocation
        // counter is read.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();

        // The counter covers only this thread, so allocations on other threads do not enter the
        // measurement.
        long before = GC.GetAllocatedBytesForCurrentThread();
        // 2,000 stagings must allocate under 2,000,000 bytes, under 1,000 bytes each, far less
        // than one copy of 53,670 ushorts (107,340 bytes).
        for (int cycle = 0; cycle < 2_000; cycle++)
        {
            var unchanged = new StagingRegisterImage(sparseBase);
            unchanged.Write(53_504, 0);
        }
        long unchangedAllocated = GC.GetAllocatedBytesForCurrentThread() - before;

        var changed = new StagingRegisterImage(sparseBase);
        changed.Write(53_504, 11);
        changed.Write(53_505, 22); // Coalesce with the first range.
        changed.Write(53_529, 33); // Separate dirty range.
        var dirtyRanges = changed.BuildDirtyRanges();
        var published = changed.Build(2, DateTime.UnixEpoch.AddMilliseconds(100));
        // Copy-on-write means the base keeps 0 at 53,504 while the built image carries 11, 22 and
        // 33 at the written offsets.
        bool copyOnWriteCorrect =
            sparseBase[53_504] == 0
            && published[53_504] == 11
            && published[53_505] == 22
            && published[53_529] == 33
            && dirtyRanges.Count == 2
            && dirtyRanges[0].StartOffset == 53_504 && dirtyRanges[0].Count == 2
            && dirtyRanges[1].StartOffset == 53_529 && dirtyRanges[1].Count == 1;

        // Ranges print in hexadecimal, e.g. 53,504 count 2 shows as D100+2 and 53,529 count 1 as
        // D119+1.
        Add(checks, failures,
            "Sparse vendor endpoint staging does not clone unchanged 53k-register images every cycle",
            unchangedAllocated < 2_000_000 && copyOnWriteCorrect,
            $"2,000 unchanged cycles allocated {unchangedAllocated:N0} bytes; " +
            $"dirty ranges={string.Join(',', dirtyRanges.Select(range => $"{range.StartOffset:X4}+{range.Count}"))}; " +
            $"base/published={sparseBase[53_504]}/{published[53_504]}.");
    }

    /// <summary>
    /// Activates a projection plan of 20 endpoints with two egress entries each on a runtime. It
    /// then times 1,000 cycles and 200 endpoint-image captures, measuring their allocation.
    /// </summary>
    private static void ValidateSparseProtocolProjectionSoak(
        ICollection<Phase3RuntimeCheck> checks,
        ICollection<string> failures)
    {
        var channelId = new ProtocolChannelId("sparse-fan-channel");
        var profile = new ProtocolMapProfileDefinition(
            new ProtocolMapProfileId("sparse-fan-profile"),
            "Sparse fan allocation validation",
            1,
            System.Array.Empty<ProtocolMapEntryDefinition>());

        // Endpoints 1 to 20 use their number as unit id; the checked cast throws if a number does
        // not fit in a byte.
        var endpoints = Enumerable.Range(1, 20)
            .Select(number => new ProtocolEndpointDefinition(
                new ProtocolEndpointId($"sparse-fan-{number}"),
                channelId,
                $"Sparse Fan {number}",
                checked((byte)number),
                profile.Id,
                53_670,
                53_289))
            .ToArray();
        // Capacity 40 is two entries for each of the 20 endpoints; AddEntry below fills the list.
        var egress = new List<CompiledProtocolProjection>(40);
        foreach (var endpoint in endpoints)
        {
            // Offset 53,504 takes the endpoint's own unit id, and offset 53,529 takes the constant
            // 850.
            AddEntry(endpoint, "unit-id", 53_504,
                ProtocolMapEntryValueSource.EndpointUnitId, null);
            AddEntry(endpoint, "maximum-speed",
                53_529,
                ProtocolMapEntryValueSource.Constant, 850d);
        }

        // One Modbus TCP server channel, no ingress projections and the 40 egress projections
        // built above.
        var plan = new CompiledProtocolProjectionPlan(
            "sparse-fan-soak",
            DateTime.UtcNow,
            new[]
            {
                new ProtocolChannelDefinition(channelId, "Sparse fan channel",
                    ProtocolKind.ModbusTcp, ProtocolChannelMode.Server,
                    new Dictionary<string, string>())
            },
            endpoints,
            Array.Empty<CompiledProtocolProjection>(),
            egress.AsReadOnly());
        using var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 128);
        using var service = new ProtocolProjectionRuntimeService(runtime, new SystemSignalRegistry());
        // A first cycle at 100 ms runs after activation and stays outside the measured window, so
        // setup work is not counted.
        service.Activate(plan);
        runtime.ExecuteCycle(DateTime.UnixEpoch.AddMilliseconds(100));

        // Settles the heap so the gen-2 count and allocation counter start from a quiet state.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        // Gen-2 collections are counted across the window, and the check requires none.
        long beforeGen2 = GC.CollectionCount(2);
        long beforeAllocated = GC.GetAllocatedBytesForCurrentThread();
        var stopwatch = Stopwatch.StartNew();
        DateTime timestamp = DateTime.UnixEpoch.AddMilliseconds(200);
        // 1,000 cycles from 200 ms onward in 100 ms steps, continuing after the warm-up cycle.
        for (int cycle = 0; cycle < 1_000; cycle++)
        {
            runtime.ExecuteCycle(timestamp);
            timestamp = timestamp.AddMilliseconds(100);
        }
        stopwatch.Stop();
        long allocated = GC.GetAllocatedBytesForCurrentThread() - beforeAllocated;
        long gen2 = GC.CollectionCount(2) - beforeGen2;

        var metrics = runtime.GetMetrics();
        var snapshot = runtime.CaptureRegisterSnapshot();
        // Each endpoint's holding-register image must hold its unit id at 53,504 and 850 at
        // 53,529, e.g. endpoint 7 holds 7 and 850.
        bool valuesCorrect = endpoints.All(endpoint =>
        {
            var registers = snapshot.Devices[
                ProtocolProjectionAddressing.RuntimeDeviceId(endpoint.Id, RawModbusTable.HoldingRegister)];
            return registers[53_504] == endpoint.UnitId
                   && registers[53_529] == 850;
        });
        // Mean wall-clock time per cycle; the check requires under 10 ms, a tenth of the 100 ms
        // period.
        double meanMilliseconds = stopwatch.Elapsed.TotalMilliseconds / 1_000;
        var diagnostics = service.Snapshot.Diagnostics;

        // Allocation must stay under 512,000,000 bytes over 1,000 cycles, an average under 512,000
        // bytes per cycle, with no failures, overruns or projection diagnostics.
        Add(checks, failures,
            "Twenty sparse fan endpoints remain below the 100 ms runtime budget after activation",
            valuesCorrect
            && metrics.FailedCycles == 0
            && metrics.OverrunCycles == 0
            && diagnostics.Count == 0
            && allocated < 512_000_000
            && gen2 == 0
            && meanMilliseconds < 10,
            $"endpoints={endpoints.Length}; cycles={1_000:N0}; mean={meanMilliseconds:F3} ms; " +
            $"allocated={allocated:N0} bytes ({allocated / 1_000:N0}/cycle); " +
            $"gen2 collections={gen2}; overruns={metrics.OverrunCycles}; " +
            $"failed={metrics.FailedCycles}; projection diagnostics={diagnostics.Count}; " +
            $"valuesPublished={valuesCorrect}.");

        // An immutable image can be shared until the next runtime commit.
        // Validate that monitor refreshes reuse those views rather than
        // cloning 53.7k-entry vendor tables on every refresh.
        var firstImages = service.CaptureEndpointImages();
        // Settles the heap again so only the refresh loop's allocations are counted.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        long beforeRefreshes = GC.GetAllocatedBytesForCurrentThread();
        var latestImages = firstImages;
        // 200 captures must allocate under 32,000,000 bytes, under 160,000 bytes each.
        for (int refresh = 0; refresh < 200; refresh++)
            latestImages = service.CaptureEndpointImages();
        long refreshAllocated = GC.GetAllocatedBytesForCurrentThread() - beforeRefreshes;
        // Reuse is shown by reference equality of each endpoint's Registers between the first and
        // the last capture, compared pairwise in order.
        bool viewsReused = firstImages.Count == latestImages.Count
                           && firstImages.Zip(latestImages).All(pair =>
                               ReferenceEquals(pair.First.Registers, pair.Second.Registers));

        Add(checks, failures,
            "Endpoint monitor refreshes reuse immutable register views instead of cloning vendor images",
            viewsReused && refreshAllocated < 32_000_000,
            $"images={latestImages.Count}; 200 refreshes allocated {refreshAllocated:N0} bytes; " +
            $"immutable views reused={viewsReused}.");

        // Builds one read-access, unsigned 16-bit, big-endian holding-register egress entry with
        // no codec. It adds that entry's compiled projection, targeting the endpoint's runtime
        // holding-register device at the given offset.
        void AddEntry(ProtocolEndpointDefinition endpoint, string entryId, int registerOffset,
            ProtocolMapEntryValueSource valueSource, double? constantValue)
        {
            var entry = new ProtocolMapEntryDefinition(
                entryId,
                new SystemSignalId($"system/protocol-validation/{endpoint.Id.Value}/{entryId}"),
                ProtocolProjectionFlow.Egress,
                RawModbusTable.HoldingRegister,
                registerOffset,
                RawRegisterValueType.Unsigned16,
                RawByteOrder.BigEndian,
                RawWordOrder.HighWordFirst,
                new RawCodecConfiguration
                {
                    Kind = RawCodecKind.None,
                    UnitId = EngineeringUnits.Count.Id,
                    Precision = 1
                },
                EngineeringUnits.Count,
                ProtocolProjectionAccess.Read,
                0,
                true,
                (string?)null,
                (string?)null,
                (string?)null,
                valueSource,
                constantValue);
            // The same device id that the value check later reads from the snapshot.
            var deviceId = ProtocolProjectionAddressing.RuntimeDeviceId(endpoint.Id, RawModbusTable.HoldingRegister);
            egress.Add(new CompiledProtocolProjection(
                endpoint,
                profile,
                entry,
                (SystemSignalDefinition?)null,
                (SystemPointDefinition?)null,
                deviceId,
                new RegisterTarget(deviceId, registerOffset),
                1));
        }
    }

    /// <summary>
    /// Exercises output ownership for three cases: a manual override that needs activation and
    /// release, conflicting claims of equal priority, and masked claims that split one packed
    /// register between two owners.
    /// </summary>
    private static void ValidateOwnership(
        ICollection<Phase3RuntimeCheck> checks,
        ICollection<string> failures)
    {
        var ownership = new OutputOwnershipRegistry();
        var target = new RegisterTarget(new SystemDeviceId("water-loop-io"), 4);
        var simulation = new OutputOwner("device-simulation", OutputOwnerKind.DeviceSimulation);
        var integrationA = new OutputOwner("integration-a", OutputOwnerKind.SystemIntegration);
        var integrationB = new OutputOwner("integration-b", OutputOwnerKind.SystemIntegration);
        var manual = new OutputOwner("commissioning-override", OutputOwnerKind.ManualOverride);

        // The sequence matters. The simulation writes with no claim in place, the override is
        // refused until activated with code ManualOverrideNotActive, and then it blocks the
        // simulation until released.
        bool normalWriteAllowed = ownership.TryAuthorizeWrite(target, simulation, out _);
        bool inactiveOverride = ownership.TryAuthorizeWrite(target, manual, out var inactiveDiagnostic);
        bool activated = ownership.Activate(target, manual, out _);
        bool simulationBlocked = !ownership.TryAuthorizeWrite(target, simulation, out _);
        var activeOwner = ownership.Resolve(target);
        // Release takes the owner id, and afterwards Resolve is expected to return the simulation
        // owner again.
        bool released = ownership.Release(target, manual.Id);
        var restoredOwner = ownership.Resolve(target);
        Add(checks, failures,
            "Manual override requires activation and release restores the prior owner",
            normalWriteAllowed && !inactiveOverride
            && inactiveDiagnostic?.Code == "ManualOverrideNotActive"
            && activated && simulationBlocked
            && activeOwner == manual
            && released && restoredOwner == simulation,
            $"during override={activeOwner?.Id}; after release={restoredOwner?.Id}.");

        // Offset 5 is a separate target, so the override sequence at offset 4 does not bear on
        // this conflict.
        var peerTarget = new RegisterTarget(new SystemDeviceId("water-loop-io"), 5);
        bool firstSystemWriter = ownership.Activate(peerTarget, integrationA, out _);
        // The second SystemIntegration claim must fail with ConflictingOutputOwners and leave
        // integration-a as the resolved owner.
        bool conflictingSystemWriter = ownership.Activate(peerTarget, integrationB, out var conflict);
        Add(checks, failures,
            "Conflicting equal-priority writers produce a clear diagnostic",
            firstSystemWriter && !conflictingSystemWriter
            && conflict?.Code == "ConflictingOutputOwners"
            && ownership.Resolve(peerTarget) == integrationA,
            conflict?.Message ?? "No conflict diagnostic was produced.");

        // Multiple engineering signals may intentionally share one Modbus
        // word. Ownership is per signal/tag, not per physical register.
        using var packedRuntime = new SystemIntegrationRuntimeService(
            TimeSpan.FromMilliseconds(100), externalWriteCapacity: 32);
        var packedDevice = new SystemDeviceId("packed-water-loop-io");
        var packedTarget = new RegisterTarget(packedDevice, 3);
        var plantTest = new OutputOwner("plant-test-packed-di-1", OutputOwnerKind.PlantTest);
        var logicTag = new OutputOwner("signal-logic-packed-di-2", OutputOwnerKind.SystemIntegration);
        packedRuntime.RegisterDevice(packedDevice, 8);
        // Bit 0 goes to the plant test and bit 1 to the logic tag. The check expects both claims
        // to succeed because the masks do not overlap.
        bool testOwnsDi1 = packedRuntime.Ownership.Activate(
            packedTarget, plantTest, writeMask: 0x0001, out _);
        bool logicOwnsDi2 = packedRuntime.Ownership.Activate(
            packedTarget, logicTag, writeMask: 0x0002, out _);

        var testWriter = new MaskedWriterNode(
            "packed-test-writer", packedTarget, rawValue: 1, writeMask: 0x0001, plantTest);
        var logicWriter = new MaskedWriterNode(
            "packed-logic-writer", packedTarget, rawValue: 2, writeMask: 0x0002, logicTag);
        // The plant-test writer goes in its own named segment and the logic writer in the main
        // program, so both write the same word in one cycle.
        packedRuntime.ConfigureProgramSegment("000-plant-test-stimulus", new[] { testWriter });
        packedRuntime.ConfigureProgram(new[] { logicWriter });
        var packedCycle = packedRuntime.ExecuteCycle(DateTime.UnixEpoch.AddMilliseconds(100));
        var packedSnapshot = packedRuntime.CaptureRegisterSnapshot();
        // With both masked writes applied, the word is 0x0001 | 0x0002 = 0x0003.
        ushort packedWord = packedSnapshot.Devices[packedDevice][packedTarget.RegisterOffset];
        Add(checks, failures,
            "Plant Test DI-1 and Signal Logic DI-2 share a packed register without conflict",
            testOwnsDi1 && logicOwnsDi2
            && testWriter.Succeeded && logicWriter.Succeeded
            && packedCycle.Succeeded && packedWord == 0x0003,
            $"claims={testOwnsDi1}/{logicOwnsDi2}; writes={testWriter.Succeeded}/{logicWriter.Succeeded}; " +
            $"packed word=0x{packedWord:X4}.");
    }

    /// <summary>
    /// A node stages 111 and 222 at offsets 1 and 2 and then throws. The snapshot version and both
    /// offsets must stay as they were, at their zero start.
    /// </summary>
    private static void ValidateFailedCycle(
        ICollection<Phase3RuntimeCheck> checks,
        ICollection<string> failures)
    {
        using var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 32);
        var device = new SystemDeviceId("water-loop-io");
        runtime.RegisterDevice(device, 8);
        runtime.ConfigureProgram(new[] { new FailingNode(device) });

        var before = runtime.CaptureRegisterSnapshot();
        var cycle = runtime.ExecuteCycle(DateTime.UnixEpoch.AddMilliseconds(100));
        var after = runtime.CaptureRegisterSnapshot();

        bool unchanged = !cycle.Succeeded
                         && before.SnapshotVersion == after.SnapshotVersion
                         && after.Devices[device][1] == 0
                         && after.Devices[device][2] == 0;
        Add(checks, failures,
            "A failed calculation does not partially commit outputs",
            unchanged,
            $"result={cycle.Succeeded}; version {before.SnapshotVersion}->{after.SnapshotVersion}; " +
            $"outputs={after.Devices[device][1]}/{after.Devices[device][2]}.");
    }

    /// <summary>
    /// A background reader captures snapshots while 2,000 cycles commit. It counts any image in
    /// which offset 1 is not the bitwise complement of offset 0.
    /// </summary>
    private static void ValidateConcurrentReads(
        ICollection<Phase3RuntimeCheck> checks,
        ICollection<string> failures)
    {
        using var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 32);
        var device = new SystemDeviceId("concurrent-device");
        // Seeded with 0 and 0xFFFF, so the pair is already consistent before any cycle runs.
        runtime.RegisterDevice(device, 4, [0, 0xFFFF, 0, 0]);
        runtime.ConfigureProgram(new[] { new ComplementPairNode(device) });
        // One cycle runs before the reader starts, so it always finds a committed image.
        runtime.ExecuteCycle(DateTime.UnixEpoch);

        int inconsistentSnapshots = 0;
        int totalSnapshots = 0;
        using var cancellation = new CancellationTokenSource();
        // Both counters are updated with Interlocked because this loop runs on a thread-pool
        // thread while the main thread runs cycles.
        var reader = Task.Run(() =>
        {
            while (!cancellation.IsCancellationRequested)
            {
                var snapshot = runtime.CaptureRegisterSnapshot();
                var image = snapshot.Devices[device];
                // A torn image, such as offset 0 already at 5 while offset 1 still holds the
                // complement of 4, counts as inconsistent.
                if (image[1] != (ushort)~image[0])
                    Interlocked.Increment(ref inconsistentSnapshots);
                Interlocked.Increment(ref totalSnapshots);
            }
        });

        var at = DateTime.UnixEpoch;
        for (int cycle = 0; cycle < 2_000; cycle++)
        {
            at = at.AddMilliseconds(100);
            runtime.ExecuteCycle(at);
        }

        // Cancel first, then wait, so both counters are final before they are read; an exception
        // in the reader is rethrown here.
        cancellation.Cancel();
        reader.GetAwaiter().GetResult();
        // totalSnapshots above zero proves the reader actually overlapped the cycles.
        Add(checks, failures,
            "Concurrent readers observe internally consistent register images",
            totalSnapshots > 0 && inconsistentSnapshots == 0,
            $"{totalSnapshots:N0} concurrent snapshots; inconsistent pairs={inconsistentSnapshots}.");
    }

    /// <summary>
    /// Checks that the runtime's own scheduler completes cycles on a thread other than the
    /// caller's. It also checks that stopping and restarting keeps only registers marked
    /// persistent.
    /// </summary>
    private static void ValidateSchedulerAndPersistence(
        ICollection<Phase3RuntimeCheck> checks,
        ICollection<string> failures)
    {
        using var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 32);
        var device = new SystemDeviceId("persistent-device");
        // Seeds 1, 2, 3, 4 with only offset 0 persistent; the setup writes then set offsets 0 and
        // 1 to 10 and 20.
        runtime.RegisterDevice(device, 4, [1, 2, 3, 4], persistentOffsets: [0]);
        runtime.QueueExternalWrite(device, 0, 10, "setup");
        runtime.QueueExternalWrite(device, 1, 20, "setup");
        runtime.ExecuteCycle(DateTime.UnixEpoch);

        // Keep the WPF/test thread busy while the owned dispatcher thread runs.
        int callerThread = Environment.CurrentManagedThreadId;
        var schedulerThreads = new ConcurrentBag<int>();
        // Records the thread id of every CycleCompleted raise so the check can compare it with the
        // caller's id.
        runtime.CycleCompleted += (_, _) => schedulerThreads.Add(Environment.CurrentManagedThreadId);
        // The scheduler clock starts at one second past the epoch.
        runtime.Start(DateTime.UnixEpoch.AddSeconds(1));
        var wait = Stopwatch.StartNew();
        // Spins rather than sleeps for 450 ms, keeping this thread occupied; at 100 ms per cycle
        // the check expects at least 4 completed cycles.
        while (wait.Elapsed < TimeSpan.FromMilliseconds(450))
            Thread.SpinWait(5_000);

        // Blocks until the scheduler has stopped, so the snapshot and metrics below are final.
        runtime.StopAsync().GetAwaiter().GetResult();
        var snapshot = runtime.CaptureRegisterSnapshot();
        var metrics = runtime.GetMetrics();
        bool scheduledOffCaller = schedulerThreads.Any(thread => thread != callerThread);
        Add(checks, failures,
            "Scheduler runs with no integration page and while the caller thread is busy",
            metrics.CompletedCycles >= 4 && scheduledOffCaller,
            $"completed cycles={metrics.CompletedCycles}; scheduler threads=[{string.Join(", ", schedulerThreads.Distinct())}]; caller thread={callerThread}.");
        // After stop, offset 0 must keep 10 and offset 1 must be back at its seed 2, showing the
        // written 20 was not kept.
        Add(checks, failures,
            "Stop/start retains only explicitly persistent register state",
            snapshot.Devices[device][0] == 10 && snapshot.Devices[device][1] == 2,
            $"persistent offset 0={snapshot.Devices[device][0]}; transient offset 1={snapshot.Devices[device][1]} (seed 2).");
    }

    /// <summary>
    /// Runs soakCycles cycles of 100 increment nodes over a 128-register device, advancing the
    /// clock 100 ms each cycle without waiting. It then checks computation percentiles, queues and
    /// managed-memory growth, and returns the figures as evidence.
    /// </summary>
    private static Phase3PerformanceEvidence ValidatePerformanceAndSoak(
        int soakCycles,
        ICollection<Phase3RuntimeCheck> checks,
        ICollection<string> failures)
    {
        using var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 256);
        var device = new SystemDeviceId("performance-device");
        runtime.RegisterDevice(device, 128);
        // Node i increments offset i, so offsets 0 to 99 are written and 100 to 127 stay unused.
        runtime.ConfigureProgram(Enumerable.Range(0, 100)
            .Select(index => new IncrementNode($"node-{index:D3}",
                new RegisterTarget(device, index)))
            .ToArray());

        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        // Baseline taken after full collections, so growth compares settled heaps.
        long initialManagedMemory = GC.GetTotalMemory(forceFullCollection: true);

        var stopwatch = Stopwatch.StartNew();
        var at = DateTime.UnixEpoch;
        for (int cycle = 0; cycle < soakCycles; cycle++)
        {
            at = at.AddMilliseconds(100);
            runtime.ExecuteCycle(at);
        }
        stopwatch.Stop();

        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        long finalManagedMemory = GC.GetTotalMemory(forceFullCollection: true);
        var metrics = runtime.GetMetrics();
        // Each cycle stands for 0.1 s, e.g. 36,000 × 0.1 / 60 = 60 simulated minutes.
        double equivalentMinutes = soakCycles * 0.1 / 60.0;
        long memoryGrowth = finalManagedMemory - initialManagedMemory;

        // p95 must be under 25 ms and the maximum under 100 ms, the cycle period.
        Add(checks, failures,
            "Representative 100-node graph meets the 25 ms p95 target",
            metrics.ComputationP95Milliseconds < 25 && metrics.ComputationMaximumMilliseconds < 100,
            $"p95={metrics.ComputationP95Milliseconds:F3} ms; max={metrics.ComputationMaximumMilliseconds:F3} ms across {metrics.CompletedCycles:N0} cycles.");
        // Every cycle must complete and none fail, no writes may remain pending, diagnostics may
        // not exceed 512, and growth must stay under 16 MiB (16,777,216 bytes).
        Add(checks, failures,
            "Cycle-equivalent soak has bounded queues and memory",
            metrics.CompletedCycles == soakCycles
            && metrics.FailedCycles == 0
            && metrics.PendingExternalWrites == 0
            && metrics.DiagnosticCount <= 512
            && memoryGrowth < 16 * 1024 * 1024,
            $"{soakCycles:N0} cycles ({equivalentMinutes:F1} simulated minutes); pending={metrics.PendingExternalWrites}; diagnostics={metrics.DiagnosticCount}; managed growth={memoryGrowth / 1024.0:F1} KiB.");

        // NodeCount repeats the 100 used to build the graph; changing one without the other makes
        // the report wrong.
        return new Phase3PerformanceEvidence
        {
            NodeCount = 100,
            CycleCount = soakCycles,
            EquivalentSimulationMinutes = equivalentMinutes,
            WallClockSeconds = stopwatch.Elapsed.TotalSeconds,
            ComputationMeanMilliseconds = metrics.ComputationMeanMilliseconds,
            ComputationP95Milliseconds = metrics.ComputationP95Milliseconds,
            ComputationMaximumMilliseconds = metrics.ComputationMaximumMilliseconds,
            OverrunCycles = metrics.OverrunCycles,
            InitialManagedMemoryBytes = initialManagedMemory,
            FinalManagedMemoryBytes = finalManagedMemory,
            ManagedMemoryGrowthBytes = memoryGrowth
        };
    }

    /// <summary>
    /// Starts compressor and I/O Modbus TCP servers on loopback over one runtime and writes through
    /// FluentModbus clients. It checks that the writes reach the runtime images after a cycle, then
    /// compares read latency with a stored baseline.
    /// </summary>
    private static Phase3ProtocolEvidence ValidateProtocolIntegration(
        ICollection<Phase3RuntimeCheck> checks,
        ICollection<string> failures)
    {
        using var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 256);
        using var compressors = new CompressorsModbusServerService(runtime);
        using var io = new IoModbusServerService(runtime);
        using var compressorClient = new ModbusTcpClient();
        using var ioClient = new ModbusTcpClient();

        // Two free ports are drawn, and the loop redraws only while they collide.
        int compressorPort = GetFreeTcpPort();
        int ioPort = GetFreeTcpPort();
        while (ioPort == compressorPort)
            ioPort = GetFreeTcpPort();

        compressors.StartTcp(IPAddress.Loopback, compressorPort, 2);
        io.StartTcp(IPAddress.Loopback, ioPort, 1);
        compressorClient.Connect(new IPEndPoint(IPAddress.Loopback, compressorPort), ModbusEndianness.BigEndian);
        ioClient.Connect(new IPEndPoint(IPAddress.Loopback, ioPort), ModbusEndianness.BigEndian);

        // Writes unit 1 register 3902 = 700, unit 2 register 27 = 600 and I/O unit 1 register 0 =
        // 460; the check below expects them only after a cycle runs.
        compressorClient.WriteSingleRegister(1, 3902, 700);
        compressorClient.WriteSingleRegister(2, 27, 600);
        ioClient.WriteSingleRegister(1, 0, 460);
        // Gives the server side 25 ms before the cycle drains the external write queue.
        Thread.Sleep(25);

        runtime.ExecuteCycle(DateTime.UnixEpoch.AddMilliseconds(100));
        var snapshot = runtime.CaptureRegisterSnapshot();
        var compressorOne = SystemPointFoundationService.GetCompressorDeviceId(1);
        var compressorTwo = SystemPointFoundationService.GetCompressorDeviceId(2);
        // Compressor unit numbers map to runtime device ids through GetCompressorDeviceId, and the
        // I/O server uses the fixed IoDeviceId.
        bool valuesCorrect = snapshot.Devices[compressorOne][3902] == 700
                             && snapshot.Devices[compressorTwo][27] == 600
                             && snapshot.Devices[SystemPointFoundationService.IoDeviceId][0] == 460;
        // Exactly 3 applied writes are expected, one for each client write.
        Add(checks, failures,
            "Protocol callbacks queue writes into runtime images",
            valuesCorrect && runtime.GetMetrics().ExternalWritesApplied == 3,
            $"C1:3902={snapshot.Devices[compressorOne][3902]}, C2:27={snapshot.Devices[compressorTwo][27]}, " +
            $"I/O:0={snapshot.Devices[SystemPointFoundationService.IoDeviceId][0]}.");

        // Direct input writes on the I/O service; the next cycle, at 200 ms, applies them.
        io.WriteDigitalInput(0, true);
        io.WriteAnalogInput(0, 32.6);
        runtime.ExecuteCycle(DateTime.UnixEpoch.AddMilliseconds(200));
        var afterInputWrite =
            runtime.CaptureRegisterSnapshot().Devices[SystemPointFoundationService.IoDeviceId];
        // The expected raw value comes from the same codec call with the legacy polynomial
        // profile, so the check compares encodings rather than a fixed number.
        ushort expectedTemperatureRaw = NamedPointRegisterCodec.Encode(
            32.6, "EngineeringToRawLinear", null, 0, IoTemperatureProfile.LegacyPolynomial);
        // DI-1 is read as bit 0 of offset 33 and AI-1 as offset 25 of the I/O image.
        Add(checks, failures,
            "Local I/O DI and AI controls queue writes into the immutable runtime image",
            (afterInputWrite[33] & 0x0001) == 0x0001
            && afterInputWrite[25] == expectedTemperatureRaw,
            $"DI-1 word={afterInputWrite[33]}; AI-1 raw={afterInputWrite[25]}; expected AI-1 raw={expectedTemperatureRaw}.");

        // 20 unmeasured read pairs warm up the connections before sampling starts.
        for (int warmup = 0; warmup < 20; warmup++)
        {
            compressorClient.ReadHoldingRegisters<ushort>(1, 3900, 10);
            ioClient.ReadHoldingRegisters<ushort>(1, 0, 42);
        }

        var compressorLatencies = new List<double>();
        var ioLatencies = new List<double>();
        // 250 samples each, alternating compressor reads of 10 registers and I/O reads of 42
        // registers.
        for (int sample = 0; sample < 250; sample++)
        {
            Measure(compressorLatencies, () => compressorClient.ReadHoldingRegisters<ushort>(1, 3900, 10));
            Measure(ioLatencies, () => ioClient.ReadHoldingRegisters<ushort>(1, 0, 42));
        }
        double compressorP95 = Percentile(compressorLatencies, 0.95);
        double ioP95 = Percentile(ioLatencies, 0.95);
        var baseline = ReadPhase0LatencyBaseline();
        double baselineCompressor = baseline.compressorP95;
        double baselineIo = baseline.ioP95;
        // Each limit is the baseline p95 plus 10 percent, e.g. a 0.2000 ms baseline allows up to
        // 0.2200 ms.
        double compressorLimit = baselineCompressor * 1.10;
        double ioLimit = baselineIo * 1.10;
        Add(checks, failures,
            "Modbus request latency regression remains within 10 percent",
            compressorP95 <= compressorLimit && ioP95 <= ioLimit,
            $"compressor p95 {compressorP95:F4} ms <= {compressorLimit:F4} ms; I/O p95 {ioP95:F4} ms <= {ioLimit:F4} ms.");

        // Regression percentages come from PercentChange, e.g. a baseline of 0.2 and a current
        // value of 0.22 gives +10.
        return new Phase3ProtocolEvidence
        {
            SampleCount = 250,
            BaselineCompressorP95Milliseconds = baselineCompressor,
            CurrentCompressorP95Milliseconds = compressorP95,
            CompressorRegressionPercent = PercentChange(baselineCompressor, compressorP95),
            BaselineIoP95Milliseconds = baselineIo,
            CurrentIoP95Milliseconds = ioP95,
            IoRegressionPercent = PercentChange(baselineIo, ioP95)
        };
    }

    /// <summary>
    /// Reads P95 from CompressorRequestLatencyMs and IoRequestLatencyMs in a fixed relative Phase 0
    /// file; a missing file or property throws.
    /// </summary>
    private static (double compressorP95, double ioP95) ReadPhase0LatencyBaseline()
    {
        string path = Path.Combine("Reports", "SystemIntegration", "Phase0",
            "SystemIntegrationBaseline_20260715.json");
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        double compressorP95 = root.GetProperty("CompressorRequestLatencyMs")
            .GetProperty("P95").GetDouble();
        double ioP95 = root.GetProperty("IoRequestLatencyMs")
            .GetProperty("P95").GetDouble();
        return (compressorP95, ioP95);
    }

    /// <summary>
    /// Records every check, and on failure also adds a "name: details" line, which is what makes
    /// the overall result fail.
    /// </summary>
    private static void Add(
        ICollection<Phase3RuntimeCheck> checks,
        ICollection<string> failures,
        string name,
        bool passed,
        string details)
    {
        checks.Add(new Phase3RuntimeCheck { Name = name, Passed = passed, Details = details });
        if (!passed)
            failures.Add($"{name}: {details}");
    }

    /// <summary>
    /// Times one call with a Stopwatch and records milliseconds; the call's return value is
    /// discarded.
    /// </summary>
    private static void Measure(ICollection<double> samples, Action action)
    {
        var stopwatch = Stopwatch.StartNew();
        action();
        stopwatch.Stop();
        samples.Add(stopwatch.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Linear interpolation between neighbouring ranks of a sorted copy, with 0 for no samples. For
    /// 250 samples at 0.95 the position is 236.55, so the result is ordered[236] plus 0.55 of the
    /// gap to ordered[237].
    /// </summary>
    private static double Percentile(IEnumerable<double> samples, double percentile)
    {
        var ordered = samples.OrderBy(value => value).ToArray();
        if (ordered.Length == 0)
            return 0;
        double position = percentile * (ordered.Length - 1);
        int lower = (int)Math.Floor(position);
        int upper = (int)Math.Ceiling(position);
        return lower == upper
            ? ordered[lower]
            : ordered[lower] + (ordered[upper] - ordered[lower]) * (position - lower);
    }

    /// <summary>
    /// A zero or negative baseline yields 0 instead of dividing by it.
    /// </summary>
    private static double PercentChange(double baseline, double current) =>
        baseline <= 0 ? 0 : (current - baseline) / baseline * 100;

    /// <summary>
    /// Binding port 0 on loopback lets the operating system choose a free port, which is read and
    /// then released by stopping the listener.
    /// </summary>
    private static int GetFreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Parses with the invariant culture, and any parse failure or value not above zero yields the
    /// fallback.
    /// </summary>
    private static int GetPositiveInt(string[] args, string option, int fallback) =>
        int.TryParse(GetOptionValue(args, option), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
        && value > 0 ? value : fallback;

    /// <summary>
    /// Case-insensitive option match whose value is the next argument; an option in last place, or
    /// one that is absent, gives null.
    /// </summary>
    private static string? GetOptionValue(string[] args, string option)
    {
        int index = Array.FindIndex(args, item => string.Equals(item, option, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    private static void WriteReports(string outputPrefix, Phase3RuntimeValidationResult result)
    {
        // The prefix is already absolute, so it has a directory part, and that directory is
        // created before either file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPrefix)!);
        File.WriteAllText(outputPrefix + ".json", JsonSerializer.Serialize(result, JsonOptions));
        File.WriteAllText(outputPrefix + ".md", BuildMarkdown(result));
    }

    /// <summary>
    /// Renders a header, a checklist table with pipes in details escaped so they do not split
    /// cells, then the performance and protocol latency sections.
    /// </summary>
    private static string BuildMarkdown(Phase3RuntimeValidationResult result)
    {
        var markdown = new StringBuilder();
        markdown.AppendLine("# Phase 3 Deterministic Runtime and Register Images Validation");
        markdown.AppendLine();
        markdown.AppendLine($"> Captured: {result.CapturedUtc:O}  ");
        markdown.AppendLine($"> Result: **{(result.Passed ? "PASS" : "FAIL")}**");
        markdown.AppendLine();
        markdown.AppendLine("## Verification checklist");
        markdown.AppendLine();
        markdown.AppendLine("| Check | Result | Details |");
        markdown.AppendLine("|---|---|---|");
        foreach (var check in result.Checks)
            markdown.AppendLine($"| {check.Name} | {(check.Passed ? "PASS" : "FAIL")} | {check.Details.Replace("|", "\\|")} |");

        markdown.AppendLine();
        markdown.AppendLine("## Performance");
        markdown.AppendLine();
        markdown.AppendLine($"- Graph: {result.Performance.NodeCount} pre-ordered nodes");
        markdown.AppendLine($"- Soak: {result.Performance.CycleCount:N0} deterministic cycles / {result.Performance.EquivalentSimulationMinutes:F1} simulated minutes in {result.Performance.WallClockSeconds:F2} wall-clock seconds");
        markdown.AppendLine($"- Computation: mean {result.Performance.ComputationMeanMilliseconds:F3} ms; p95 {result.Performance.ComputationP95Milliseconds:F3} ms; max {result.Performance.ComputationMaximumMilliseconds:F3} ms");
        markdown.AppendLine($"- Managed-memory growth after full GC: {result.Performance.ManagedMemoryGrowthBytes / 1024.0:F1} KiB");
        markdown.AppendLine();
        markdown.AppendLine("## Protocol latency");
        markdown.AppendLine();
        // The format shows an explicit sign for gains and losses and a bare 0.0 for no change.
        markdown.AppendLine($"- Compressor p95: {result.Protocol.CurrentCompressorP95Milliseconds:F4} ms ({result.Protocol.CompressorRegressionPercent:+0.0;-0.0;0.0}% versus Phase 0)");
        markdown.AppendLine($"- I/O p95: {result.Protocol.CurrentIoP95Milliseconds:F4} ms ({result.Protocol.IoRegressionPercent:+0.0;-0.0;0.0}% versus Phase 0)");
        markdown.AppendLine();
        markdown.AppendLine("The soak advances the fixed 100 ms simulation clock deterministically. A separate live scheduler probe verifies background timing while the WPF startup thread is intentionally occupied.");
        return markdown.ToString();
    }

    /// <summary>
    /// Adds two registers from the cycle input and writes the sum to the output as its own
    /// SystemIntegration owner, ignoring whether the write was accepted. The checked cast throws if
    /// the sum exceeds 65,535, e.g. 65,535 + 1.
    /// </summary>
    private sealed class SumNode : ISystemIntegrationNode
    {
        private readonly string _id;
        private readonly RegisterTarget _first;
        private readonly RegisterTarget _second;
        private readonly RegisterTarget _output;
        private readonly OutputOwner _owner;

        public SumNode(string id, RegisterTarget first, RegisterTarget second, RegisterTarget output)
        {
            _id = id;
            _first = first;
            _second = second;
            _output = output;
            _owner = new OutputOwner(_id, OutputOwnerKind.SystemIntegration);
        }

        public string Id => _id;

        public void Execute(SystemIntegrationCycleContext context)
        {
            int sum = context.Read(_first) + context.Read(_second);
            context.TryWrite(_output, checked((ushort)sum), _owner, out _);
        }
    }

    /// <summary>
    /// Copies the snapshot version and both device images' SystemVersion as seen during execution,
    /// so the atomic-cycle check can compare them with the cycle result.
    /// </summary>
    private sealed class VersionProbeNode : ISystemIntegrationNode
    {
        private readonly SystemDeviceId _first;
        private readonly SystemDeviceId _second;

        public VersionProbeNode(SystemDeviceId first, SystemDeviceId second)
        {
            _first = first;
            _second = second;
        }

        public string Id => "version-probe";
        public long ObservedSnapshotVersion { get; private set; }
        public long FirstDeviceImageVersion { get; private set; }
        public long SecondDeviceImageVersion { get; private set; }

        public void Execute(SystemIntegrationCycleContext context)
        {
            ObservedSnapshotVersion = context.Inputs.SnapshotVersion;
            FirstDeviceImageVersion = context.Inputs.Devices[_first].SystemVersion;
            SecondDeviceImageVersion = context.Inputs.Devices[_second].SystemVersion;
        }
    }

    /// <summary>
    /// Stages two writes and then throws, giving the failed-cycle check staged outputs that must
    /// not be committed.
    /// </summary>
    private sealed class FailingNode : ISystemIntegrationNode
    {
        private readonly SystemDeviceId _device;
        private readonly OutputOwner _owner;

        public FailingNode(SystemDeviceId device)
        {
            _device = device;
            _owner = new OutputOwner("failing-node", OutputOwnerKind.SystemIntegration);
        }

        public string Id => "failing-node";

        public void Execute(SystemIntegrationCycleContext context)
        {
            context.TryWrite(new RegisterTarget(_device, 1), 111, _owner, out _);
            context.TryWrite(new RegisterTarget(_device, 2), 222, _owner, out _);
            throw new InvalidOperationException("Injected graph failure after two staged writes.");
        }
    }

    /// <summary>
    /// Keeps a counter across cycles and writes it together with its bitwise complement, so every
    /// committed image holds a matching pair for the concurrent reader to test.
    /// </summary>
    private sealed class ComplementPairNode : ISystemIntegrationNode
    {
        private readonly SystemDeviceId _device;
        private readonly OutputOwner _owner;
        private ushort _value;

        public ComplementPairNode(SystemDeviceId device)
        {
            _device = device;
            _owner = new OutputOwner("pair-node", OutputOwnerKind.SystemIntegration);
        }

        public string Id => "pair-node";

        public void Execute(SystemIntegrationCycleContext context)
        {
            _value++;
            context.TryWrite(new RegisterTarget(_device, 0), _value, _owner, out _);
            context.TryWrite(new RegisterTarget(_device, 1), unchecked((ushort)~_value), _owner, out _);
        }
    }

    /// <summary>
    /// Reads its register from the cycle input and writes it plus one; the unchecked cast wraps
    /// 65,535 to 0.
    /// </summary>
    private sealed class IncrementNode : ISystemIntegrationNode
    {
        private readonly string _id;
        private readonly RegisterTarget _target;
        private readonly OutputOwner _owner;

        public IncrementNode(string id, RegisterTarget target)
        {
            _id = id;
            _target = target;
            _owner = new OutputOwner(_id, OutputOwnerKind.SystemIntegration);
        }

        public string Id => _id;

        public void Execute(SystemIntegrationCycleContext context)
        {
            context.TryWrite(_target, unchecked((ushort)(context.Read(_target) + 1)), _owner, out _);
        }
    }

    /// <summary>
    /// Exposes whether its masked write was accepted, so the packed-register check can assert that
    /// both writers succeeded.
    /// </summary>
    private sealed class MaskedWriterNode : ISystemIntegrationNode
    {
        private readonly string _id;
        private readonly RegisterTarget _target;
        private readonly ushort _value;
        private readonly ushort _mask;
        private readonly OutputOwner _owner;

        public MaskedWriterNode(string id, RegisterTarget target, ushort rawValue,
            ushort writeMask, OutputOwner owner)
        {
            _id = id;
            _target = target;
            _value = rawValue;
            _mask = writeMask;
            _owner = owner;
        }

        public string Id => _id;
        public bool Succeeded { get; private set; }

        public void Execute(SystemIntegrationCycleContext context) =>
            Succeeded = context.TryWriteMasked(_target, _value, _mask, _owner,
                out _);
    }
}
