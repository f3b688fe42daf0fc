/*
 * Runs a fixed-period simulation cycle over per-device register images. Each cycle first drains
 * queued external writes, checks them against the ownership registry and commits them as their own
 * batch. It then runs the configured program nodes against one snapshot and commits their staged
 * output together. Changed register ranges go to per-device publishers, and the cycle's timing
 * feeds bounded metrics and a diagnostic log before the events fire. A single-permit semaphore
 * serialises cycles and temperature-profile changes, while separate locks guard the scheduler, the
 * program, the publishers and the metrics.
 */
using System.Diagnostics;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class SystemIntegrationRuntimeService : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Maximum number of per-cycle computation times kept for the 95th-percentile figure; the
    /// oldest sample is dropped once this many are held.
    /// </summary>
    private const int MetricSampleCapacity = 4096;
    /// <summary>
    /// Maximum number of diagnostics retained; adding one when full discards the oldest.
    /// </summary>
    private const int DiagnosticCapacity = 512;
    /// <summary>
    /// Each lock guards its own state: lifecycle covers the scheduler task and its cancellation,
    /// program covers segments and _nodes, publisher covers _publishers, and metrics covers
    /// diagnostics, samples and cycle counters.
    /// </summary>
    private readonly object _lifecycleRoot = new();
    private readonly object _programRoot = new();
    private readonly object _publisherRoot = new();
    private readonly object _metricsRoot = new();
    private readonly RegisterImageStore _images = new();
    private readonly Dictionary<SystemDeviceId, Action<IReadOnlyList<RegisterWriteRange>>> _publishers = [];
    private readonly Queue<SystemIntegrationRuntimeDiagnostic> _diagnostics = new();
    private readonly Queue<double> _computationSamples = new();
    /// <summary>
    /// Segments keyed by ordinal ID; _nodes is always the flattened concatenation of these, rebuilt
    /// whenever a segment changes.
    /// </summary>
    private readonly Dictionary<string, ISystemIntegrationNode[]> _programSegments = new(StringComparer.Ordinal);
    private readonly ExternalWriteJournal _externalWrites;
    /// <summary>
    /// Single permit: held for the whole of every cycle, for a temperature-profile change, and for
    /// the life of an EnterCycleBoundary handle, so none of these overlap.
    /// </summary>
    private readonly SemaphoreSlim _cycleGate = new(1, 1);
    /// <summary>
    /// Replaced with a new array rather than modified, so a cycle that copies the reference under
    /// _programRoot can iterate it without holding the lock.
    /// </summary>
    private ISystemIntegrationNode[] _nodes = [];
    private CancellationTokenSource? _schedulerCancellation;
    private Task? _schedulerTask;
    /// <summary>
    /// Advanced only by the scheduler loop, one Period per tick, starting from the timestamp given
    /// to Start.
    /// </summary>
    private DateTime _nextSimulationTimestampUtc;
    /// <summary>
    /// Stored as ticks so Interlocked.Read and Exchange give other threads an atomic view of the
    /// current simulation time.
    /// </summary>
    private long _simulationTicks;
    private long _cycleNumber;
    /// <summary>
    /// Counts every recorded cycle, failed ones included, and serves as the divisor for the mean
    /// computation time.
    /// </summary>
    private long _completedCycles;
    private long _failedCycles;
    private long _overrunCycles;
    private long _externalWritesApplied;
    private double _computationTotalMilliseconds;
    private double _computationMaximumMilliseconds;
    private DateTime? _lastCycleCompletedUtc;
    private bool _disposed;

    /// <summary>
    /// Defaults to a 100 ms cycle and an external-write journal capacity of 4096.
    /// </summary>
    public SystemIntegrationRuntimeService()
        : this(TimeSpan.FromMilliseconds(100), 4096)
    {
    }

    internal SystemIntegrationRuntimeService(
        TimeSpan period,
        int externalWriteCapacity)
    {
        // A zero or negative period would make the periodic timer and the overrun test
        // meaningless, so it is rejected here.
        if (period <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(period));
        }

        Period = period;
        _externalWrites = new ExternalWriteJournal(externalWriteCapacity);
        Ownership = new OutputOwnershipRegistry();
    }

    public IoTemperatureProfile TemperatureProfile { get; private set; }

    /// <summary>
    /// The profile may only change while the I/O device has no attached publisher, in other words
    /// while its protocol transport is detached.
    /// </summary>
    public bool CanChangeTemperatureProfile
    {
        get
        {
            lock (_publisherRoot)
            {
                return !_publishers.ContainsKey(SystemPointFoundationService.IoDeviceId);
            }
        }
    }

    /// <summary>
    /// Re-encodes the I/O device's stored temperatures from the old profile to the new one.
    /// Same-profile requests return early, before the publisher check.
    /// </summary>
    public void SetTemperatureProfile(IoTemperatureProfile profile)
    {
        if (!Enum.IsDefined(profile))
        {
            throw new ArgumentOutOfRangeException(nameof(profile));
        }

        // Holding the cycle gate keeps a cycle from running between the drain below and the
        // re-encoding, so no register is encoded under a mix of profiles.
        using var cycleBoundary = EnterCycleBoundary();

        if (profile == TemperatureProfile)
        {
            return;
        }
        if (!CanChangeTemperatureProfile)
        {
            throw new InvalidOperationException(
                "Stop I/O communications before changing the temperature curve.");
        }

        // Queued external writes were encoded under the current profile, so they are committed
        // first and then converted with everything else.
        var pending = _externalWrites.Drain();
        if (pending.Count > 0)
        {
            PublishCommits(ApplyExternalWrites(
                pending, SimulationTimestampUtc, out _).DeviceCommits);
        }

        var previous = TemperatureProfile;
        // A raw value of zero stays zero; any other value is decoded with the previous profile and
        // re-encoded with the new one.
        _images.TransformRegisters(
            SystemPointFoundationService.IoDeviceId,
            16,
            8,
            raw => raw == 0
                ? (ushort)0
                : IoRegisterCodec.EncodeTemperatureCelsius(
                    IoRegisterCodec.DecodeTemperatureCelsius(raw, previous),
                    profile));
        // Assigned only after the transform returns, so a throwing transform leaves the reported
        // profile unchanged.
        TemperatureProfile = profile;
    }
    public TimeSpan Period { get; }
    public OutputOwnershipRegistry Ownership { get; }

    /// <summary>
    /// A scheduler loop that has ended, whether cancelled or faulted, reports false even before
    /// StopAsync clears the task.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (_lifecycleRoot)
            {
                var task = _schedulerTask;
                return task is not null && !task.IsCompleted;
            }
        }
    }

    /// <summary>
    /// Both events are raised on the thread running the cycle, while the cycle gate is still held,
    /// so a handler that calls ExecuteCycle or EnterCycleBoundary would block forever.
    /// </summary>
    public event EventHandler<SystemRegisterSnapshot>? SnapshotPublished;
    public event EventHandler<SystemIntegrationCycleResult>? CycleCompleted;

    public void RegisterDevice(
        SystemDeviceId deviceId,
        int registerCount,
        IReadOnlyList<ushort>? initialValues = null,
        IReadOnlyCollection<int>? persistentOffsets = null,
        Action<IReadOnlyList<RegisterWriteRange>>? publisher = null)
    {
        ThrowIfDisposed();
        _images.RegisterDevice(deviceId, registerCount, initialValues, persistentOffsets);
        if (publisher is not null)
        {
            AttachPublisher(deviceId, publisher);
        }
    }

    public void AttachPublisher(
        SystemDeviceId deviceId,
        Action<IReadOnlyList<RegisterWriteRange>> publisher)
    {
        ArgumentNullException.ThrowIfNull(publisher);
        ThrowIfDisposed();
        lock (_publisherRoot)
        {
            // The indexer replaces any publisher already attached to the same device.
            _publishers[deviceId] = publisher;
        }
    }

    public void DetachPublisher(SystemDeviceId deviceId)
    {
        lock (_publisherRoot)
        {
            _publishers.Remove(deviceId);
        }
    }

    public void ConfigureProgram(IEnumerable<ISystemIntegrationNode> nodes)
    {
        // Replaces only the segment named "primary"; any other segments stay in the program.
        ConfigureProgramSegment("primary", nodes);
    }

    /// <summary>
    /// Builds a candidate copy of all segments and checks it for duplicate node IDs before touching
    /// live state, so a rejected configuration leaves both _programSegments and _nodes as they
    /// were.
    /// </summary>
    public void ConfigureProgramSegment(
        string segmentId,
        IEnumerable<ISystemIntegrationNode> nodes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(segmentId);
        ArgumentNullException.ThrowIfNull(nodes);
        ThrowIfDisposed();
        var segment = nodes.ToArray();
        // Checked outside the lock so that a duplicate within one segment gets its own message,
        // distinct from a clash with another segment.
        var segmentDuplicate = segment
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        if (segmentDuplicate is not null)
        {
            throw new InvalidOperationException(
                $"Integration node ID '{segmentDuplicate.Key}' is duplicated.");
        }

        lock (_programRoot)
        {
            var candidate = new Dictionary<string, ISystemIntegrationNode[]>(
                _programSegments,
                StringComparer.Ordinal)
            {
                [segmentId] = segment
            };
            // Execution order is segment key in ordinal order, then node order within each
            // segment. For example, segments "primary" and "aux" run all of "aux" first; in
            // ordinal order uppercase keys sort before lowercase ones.
            var candidateList = candidate
                .OrderBy(static item => item.Key, StringComparer.Ordinal)
                .SelectMany(static item => item.Value)
                .ToArray();
            var duplicate = candidateList
                .GroupBy(item => item.Id, StringComparer.Ordinal)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicate is not null)
            {
                throw new InvalidOperationException(
                    $"Integration node ID '{duplicate.Key}' is duplicated across runtime segments.");
            }
            _programSegments.Clear();
            foreach (var item in candidate)
            {
                _programSegments.Add(item.Key, item.Value);
            }
            // Publishing a new array means a cycle already running keeps iterating the old one.
            _nodes = candidateList;
        }
    }

    public void RemoveProgramSegment(string segmentId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(segmentId);
        lock (_programRoot)
        {
            // Removing an unknown segment does nothing and leaves _nodes untouched.
            if (!_programSegments.Remove(segmentId))
            {
                return;
            }
            _nodes = _programSegments
                .OrderBy(static item => item.Key, StringComparer.Ordinal)
                .SelectMany(static item => item.Value)
                .ToArray();
        }
    }

    /// <summary>
    /// Returns whether the journal accepted the write. An accepted write is applied at the start of
    /// the next cycle, or by a profile change, whichever comes first.
    /// </summary>
    public bool QueueExternalWrite(
        SystemDeviceId deviceId,
        int registerOffset,
        ushort rawValue,
        string writer = "External Modbus client",
        DateTime? receivedUtc = null)
    {
        ThrowIfDisposed();
        var target = new RegisterTarget(deviceId, registerOffset);
        var accepted = _externalWrites.TryEnqueue(target, rawValue, writer, receivedUtc, out var rejection);
        if (!accepted && rejection is not null)
        {
            AddDiagnostic("ExternalWriteJournalFull", rejection);
        }

        return accepted;
    }

    public SystemRegisterSnapshot CaptureRegisterSnapshot() => _images.CaptureSnapshot();

    /// <summary>
    /// Reports the timestamp of the most recent cycle, or the initial timestamp set by Start before
    /// any cycle has run.
    /// </summary>
    public DateTime SimulationTimestampUtc =>
        new(Interlocked.Read(ref _simulationTicks), DateTimeKind.Utc);

    /// <summary>
    /// Blocks until no cycle is running and keeps cycles out until the returned handle is disposed;
    /// each handle releases the gate once.
    /// </summary>
    internal IDisposable EnterCycleBoundary()
    {
        ThrowIfDisposed();
        _cycleGate.Wait();
        return new CycleBoundary(_cycleGate);
    }

    public IReadOnlyList<SystemIntegrationRuntimeDiagnostic> GetDiagnostics()
    {
        lock (_metricsRoot)
        {
            return Array.AsReadOnly(_diagnostics.ToArray());
        }
    }

    /// <summary>
    /// The mean is taken over all completed cycles and is zero before the first one. The 95th
    /// percentile covers only the retained samples, at most 4096.
    /// </summary>
    public SystemIntegrationRuntimeMetrics GetMetrics()
    {
        lock (_metricsRoot)
        {
            var orderedSamples = _computationSamples.OrderBy(static value => value).ToArray();
            return new SystemIntegrationRuntimeMetrics(
                _completedCycles,
                _failedCycles,
                _overrunCycles,
                _externalWrites.QueuedCount,
                _externalWrites.CoalescedCount,
                _externalWritesApplied,
                _externalWrites.RejectedCount,
                _externalWrites.PendingCount,
                _diagnostics.Count,
                _completedCycles == 0 ? 0 : _computationTotalMilliseconds / _completedCycles,
                Percentile(orderedSamples, 0.95),
                _computationMaximumMilliseconds,
                _lastCycleCompletedUtc);
        }
    }

    /// <summary>
    /// Does nothing if the scheduler is already running. Otherwise it clears pending writes and
    /// transient ownership claims, resets stateful nodes and transient image state to the initial
    /// timestamp, and publishes the resulting commits before the loop starts.
    /// </summary>
    public void Start(DateTime? initialSimulationTimestampUtc = null)
    {
        ThrowIfDisposed();
        lock (_lifecycleRoot)
        {
            if (_schedulerTask is { IsCompleted: false })
            {
                return;
            }

            _externalWrites.Clear();
            Ownership.ClearTransientClaims();
            // A missing timestamp falls back to the current wall clock; non-UTC values are
            // converted.
            var initial = NormalizeUtc(initialSimulationTimestampUtc ?? DateTime.UtcNow);
            ISystemIntegrationNode[] nodes;
            lock (_programRoot)
            {
                nodes = _nodes;
            }
            foreach (var stateful in nodes.OfType<IResettableSystemIntegrationNode>())
            {
                stateful.ResetState(initial);
            }
            var reset = _images.ResetTransientState(initial);
            PublishCommits(reset.DeviceCommits);

            // The first scheduled cycle runs at initial plus Period, not at initial.
            _nextSimulationTimestampUtc = initial;
            Interlocked.Exchange(ref _simulationTicks, initial.Ticks);
            _schedulerCancellation = new CancellationTokenSource();
            _schedulerTask = Task.Run(() => SchedulerLoopAsync(_schedulerCancellation.Token));
        }
    }

    /// <summary>
    /// Cancels under the lock but awaits outside it, so IsRunning and other lifecycle callers are
    /// not blocked while the loop finishes. Cancellation is observed only while the loop waits for
    /// a tick, so a cycle already in progress completes.
    /// </summary>
    public async Task StopAsync()
    {
        Task? task;
        lock (_lifecycleRoot)
        {
            if (_schedulerCancellation is null)
            {
                return;
            }
            _schedulerCancellation.Cancel();
            task = _schedulerTask;
        }

        if (task is not null)
        {
            try
            {
                // The cancelled timer wait surfaces as OperationCanceledException, which is
                // swallowed; any other exception that ended the loop propagates to the caller.
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Clearing both fields lets a later Start create a fresh loop.
        lock (_lifecycleRoot)
        {
            _schedulerCancellation?.Dispose();
            _schedulerCancellation = null;
            _schedulerTask = null;
        }
    }

    /// <summary>
    /// Runs one cycle at a caller-chosen simulation time, waiting first for any scheduled cycle or
    /// cycle boundary to finish.
    /// </summary>
    public SystemIntegrationCycleResult ExecuteCycle(DateTime simulationTimestampUtc)
    {
        ThrowIfDisposed();
        _cycleGate.Wait();
        try
        {
            return ExecuteCycleCore(NormalizeUtc(simulationTimestampUtc));
        }
        finally
        {
            _cycleGate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The scheduler is stopped before _disposed is set and the gate is disposed, so no loop
        // iteration touches a disposed semaphore.
        StopAsync().GetAwaiter().GetResult();
        _disposed = true;
        _cycleGate.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        await StopAsync().ConfigureAwait(false);
        _disposed = true;
        _cycleGate.Dispose();
    }

    private sealed class CycleBoundary(SemaphoreSlim gate) : IDisposable
    {
        public void Dispose() => gate.Release();
    }

    /// <summary>
    /// Simulated time moves by exactly Period for each completed timer wait, independent of how
    /// long a cycle took. With Period 100 ms and an initial time of 12:00:00.000, cycles run at
    /// .100, .200 and so on. An exception thrown by an event handler escapes ExecuteCycle and ends
    /// this loop.
    /// </summary>
    private async Task SchedulerLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(Period);
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            _nextSimulationTimestampUtc = _nextSimulationTimestampUtc.Add(Period);
            ExecuteCycle(_nextSimulationTimestampUtc);
        }
    }

    /// <summary>
    /// Caller must hold the cycle gate. Cycle failures are caught and reported in the result rather
    /// than thrown; only event-handler exceptions escape.
    /// </summary>
    private SystemIntegrationCycleResult ExecuteCycleCore(DateTime simulationTimestampUtc)
    {
        // Set before nodes run, so anything reading SimulationTimestampUtc during the cycle sees
        // this cycle's time.
        Interlocked.Exchange(ref _simulationTicks, simulationTimestampUtc.Ticks);
        // The first cycle after construction is number 1; numbering continues across Stop and
        // Start.
        var cycleNumber = Interlocked.Increment(ref _cycleNumber);
        var stopwatch = Stopwatch.StartNew();
        // Drained before the try block: if the cycle then fails, these writes are gone from the
        // journal and are not requeued.
        var externalWrites = _externalWrites.Drain();
        var externalWritesApplied = 0;
        var runtimeRegistersChanged = 0;
        // Initialised to the current version so that a failure before the snapshot capture reports
        // the pre-cycle version.
        var snapshotVersion = _images.SystemVersion;
        string? failure = null;
        var succeeded = true;

        try
        {
            if (externalWrites.Count > 0)
            {
                // Committed as a separate batch before the snapshot, so nodes see external values
                // in this same cycle; a later node failure does not undo this commit.
                var externalCommit = ApplyExternalWrites(
                    externalWrites, simulationTimestampUtc, out externalWritesApplied);
                if (!externalCommit.Succeeded)
                {
                    throw new InvalidOperationException(externalCommit.Failure);
                }
                runtimeRegistersChanged += externalCommit.DirtyRegisterCount;
                PublishCommits(externalCommit.DeviceCommits);
            }

            // Every node reads the same snapshot and writes into staging images held by the
            // context, so one node's output is not visible to another until the next cycle.
            var snapshot = _images.CaptureSnapshot();
            snapshotVersion = snapshot.SnapshotVersion;
            var context = new SystemIntegrationCycleContext(
                snapshot, simulationTimestampUtc, _images, Ownership, TemperatureProfile);
            ISystemIntegrationNode[] nodes;
            lock (_programRoot)
            {
                nodes = _nodes;
            }
            foreach (var node in nodes)
            {
                node.Execute(context);
            }

            // All node output is committed as one batch; if a node throws, none of the staged
            // output from this cycle is committed.
            var runtimeCommit = _images.TryCommitBatch(
                context.GetStagingImages(), simulationTimestampUtc);
            if (!runtimeCommit.Succeeded)
            {
                throw new InvalidOperationException(runtimeCommit.Failure);
            }

            runtimeRegistersChanged += runtimeCommit.DirtyRegisterCount;
            PublishCommits(runtimeCommit.DeviceCommits);
        }
        catch (Exception exception)
        {
            succeeded = false;
            failure = exception.Message;
            AddDiagnostic("CycleFailed", $"Cycle {cycleNumber} did not commit integration outputs: {exception.Message}", cycleNumber);
        }

        // Timing covers external writes, node execution, commits and publisher calls, but not the
        // event handlers below.
        stopwatch.Stop();
        var committedSnapshot = _images.CaptureSnapshot();
        var result = new SystemIntegrationCycleResult(
            cycleNumber,
            snapshotVersion,
            committedSnapshot.SnapshotVersion,
            simulationTimestampUtc,
            succeeded,
            externalWrites.Count,
            externalWritesApplied,
            runtimeRegistersChanged,
            stopwatch.Elapsed.TotalMilliseconds,
            failure);
        // Metrics, including any overrun diagnostic, are recorded before the events fire.
        RecordMetrics(result);

        SnapshotPublished?.Invoke(this, committedSnapshot);
        CycleCompleted?.Invoke(this, result);
        return result;
    }

    /// <summary>
    /// Checks each write against the current snapshot and the ownership registry, then stages it in
    /// a per-device image created on first use. A later write to the same register overwrites an
    /// earlier one in staging.
    /// </summary>
    private RegisterCommitResult ApplyExternalWrites(
        IReadOnlyList<ExternalRegisterWrite> writes,
        DateTime simulationTimestampUtc,
        out int applied)
    {
        var snapshot = _images.CaptureSnapshot();
        var staged = new Dictionary<SystemDeviceId, StagingRegisterImage>();
        var claims = new List<(RegisterTarget Target, string Writer)>();
        applied = 0;
        foreach (var write in writes)
        {
            // The unsigned comparison also rejects negative offsets: -1 becomes 4294967295, which
            // is never below the device's register count.
            if (!snapshot.Devices.TryGetValue(write.Target.DeviceId, out var image)
                || (uint)write.Target.RegisterOffset >= (uint)image.Count)
            {
                AddDiagnostic("InvalidExternalWrite", $"External write {write.Sequence} targeted unknown register '{write.Target}'.");
                continue;
            }

            // External writers get a "modbus:"-prefixed owner ID, so they cannot share an ID with
            // a runtime owner that lacks that prefix.
            var writer = new OutputOwner("modbus:" + write.Writer, OutputOwnerKind.ExternalModbusClient);
            if (!Ownership.TryAuthorizeWrite(write.Target, writer, out var denial))
            {
                AddDiagnostic(denial?.Code ?? "ExternalWriteDenied", denial?.Message ?? $"External write to '{write.Target}' was denied.");
                continue;
            }
            // Claims taken during authorisation are remembered so they can be released once the
            // batch has been committed.
            claims.Add((write.Target, writer.Id));

            if (!staged.TryGetValue(write.Target.DeviceId, out var deviceImage))
            {
                deviceImage = _images.CreateStaging(snapshot, write.Target.DeviceId);
                staged.Add(write.Target.DeviceId, deviceImage);
            }
            deviceImage.Touch();
            deviceImage.Write(write.Target.RegisterOffset, write.RawValue);
            applied++;
        }

        var result = _images.TryCommitBatch(staged.Values, simulationTimestampUtc);
        // Claims are released whether or not the commit succeeded, so an external write never
        // holds ownership beyond this call.
        foreach (var claim in claims)
        {
            Ownership.Release(claim.Target, claim.Writer);
        }
        // Counts writes that were staged, even if the batch commit below fails.
        Interlocked.Add(ref _externalWritesApplied, applied);
        return result;
    }

    /// <summary>
    /// Skips commits with no dirty ranges and devices with no publisher. The publisher is looked up
    /// under the lock but invoked outside it, so a slow transport does not block Attach or Detach
    /// calls from other threads.
    /// </summary>
    private void PublishCommits(IReadOnlyList<DeviceRegisterCommit> commits)
    {
        foreach (var commit in commits)
        {
            if (commit.DirtyRanges.Count == 0)
            {
                continue;
            }
            Action<IReadOnlyList<RegisterWriteRange>>? publisher;
            lock (_publisherRoot)
            {
                _publishers.TryGetValue(commit.DeviceId, out publisher);
            }
            if (publisher is null)
            {
                continue;
            }
            try
            {
                publisher(commit.DirtyRanges);
            }
            catch (Exception exception)
            {
                // A transport can be stopped while a cycle is writing. Preserve
                // the committed image, cooperative writes, and runtime-only writes;
                // the failed attempt is diagnosable without letting it halt the
                // other simulated systems.
                AddDiagnostic("RegisterPublishFailed",
                    $"Published image {commit.Image.SystemVersion} for '{commit.DeviceId}', but its protocol publisher failed: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// A cycle whose computation time exceeds the period counts as an overrun. With Period 100 ms,
    /// a 120.5 ms cycle logs "took 120.50 ms, exceeding the 100 ms period".
    /// </summary>
    private void RecordMetrics(SystemIntegrationCycleResult result)
    {
        lock (_metricsRoot)
        {
            _completedCycles++;
            if (!result.Succeeded)
            {
                _failedCycles++;
            }
            if (result.ComputationMilliseconds > Period.TotalMilliseconds)
            {
                _overrunCycles++;
                // Calls the Core variant directly because _metricsRoot is already held here.
                AddDiagnosticCore(new SystemIntegrationRuntimeDiagnostic(
                    DateTime.UtcNow,
                    "CycleOverrun",
                    $"Cycle {result.CycleNumber} took {result.ComputationMilliseconds:F2} ms, exceeding the {Period.TotalMilliseconds:F0} ms period.",
                    result.CycleNumber));
            }

            _computationTotalMilliseconds += result.ComputationMilliseconds;
            _computationMaximumMilliseconds = Math.Max(
                _computationMaximumMilliseconds, result.ComputationMilliseconds);
            // Keeps at most MetricSampleCapacity samples by dropping the oldest before adding a
            // new one.
            while (_computationSamples.Count >= MetricSampleCapacity)
            {
                _computationSamples.Dequeue();
            }
            _computationSamples.Enqueue(result.ComputationMilliseconds);
            _lastCycleCompletedUtc = DateTime.UtcNow;
        }
    }

    private void AddDiagnostic(string code, string message, long? cycle = null)
    {
        lock (_metricsRoot)
        {
            AddDiagnosticCore(new SystemIntegrationRuntimeDiagnostic(
                DateTime.UtcNow, code, message, cycle));
        }
    }

    /// <summary>
    /// Caller must hold _metricsRoot; the queue is bounded by DiagnosticCapacity, dropping the
    /// oldest entry first.
    /// </summary>
    private void AddDiagnosticCore(SystemIntegrationRuntimeDiagnostic diagnostic)
    {
        while (_diagnostics.Count >= DiagnosticCapacity)
        {
            _diagnostics.Dequeue();
        }
        _diagnostics.Enqueue(diagnostic);
    }

    /// <summary>
    /// Linear interpolation between closest ranks of an ascending list. For [10, 20, 30, 40, 50] at
    /// 0.95, position is 3.8, so the result is 40 + (50 − 40) × 0.8 = 48.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sorted, double percentile)
    {
        if (sorted.Count == 0)
        {
            return 0;
        }
        if (sorted.Count == 1)
        {
            return sorted[0];
        }

        var position = percentile * (sorted.Count - 1);
        var lower = (int)Math.Floor(position);
        var upper = (int)Math.Ceiling(position);
        return lower == upper
            ? sorted[lower]
            : sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
    }

    /// <summary>
    /// Local and Unspecified values both go through ToUniversalTime, which treats Unspecified as
    /// local time.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value) =>
        value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SystemIntegrationRuntimeService));
        }
    }
}
