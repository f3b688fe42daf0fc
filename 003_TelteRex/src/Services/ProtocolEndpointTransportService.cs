/*
 * Runs Modbus TCP or RTU servers that expose the simulation's protocol endpoints to outside
 * clients, and optionally a TCP module-enable client, for one compiled projection plan at a time.
 * Activate either refreshes the projections of the running channels in place or tears everything
 * down and starts the new plan, falling back to the previous plan if the start fails. Simulation
 * values flow outward through publishers attached to the scheduler, which call
 * ChannelRuntime.Synchronize to fill the server buffers. Client writes flow inward through the
 * servers' changed events into QueueExternalWrite. A 20 ms timer drives request processing for
 * each server, and a bounded queue collects warnings from every path.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using FluentModbus;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Plan transitions, channel ownership and the publisher list are guarded by _syncRoot; diagnostics
/// have their own lock so channel callbacks can report without waiting on a transition.
/// </summary>
public sealed class ProtocolEndpointTransportService : IDisposable
{
    /// <summary>
    /// Upper bound of the diagnostic queue; once it is full, the oldest entry is dropped for each
    /// new one.
    /// </summary>
    private const int DiagnosticCapacity = 128;
    /// <summary>
    /// Held for Activate, Deactivate, Dispose and Snapshot. Snapshot takes _diagnosticRoot inside
    /// it, so any nesting must keep the order _syncRoot then _diagnosticRoot.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Taken only around the diagnostic queue, so AddDiagnostic can run from timer, socket and
    /// scheduler threads while a transition holds _syncRoot.
    /// </summary>
    private readonly object _diagnosticRoot = new();
    private readonly Queue<ProtocolProjectionDiagnostic> _diagnostics = new();
    /// <summary>
    /// Holds only the channels that were actually started: channels with at least one endpoint,
    /// AutoStart set and connections allowed.
    /// </summary>
    private readonly Dictionary<ProtocolChannelId, ChannelRuntime> _channels = [];
    /// <summary>
    /// Scheduler device ids registered by StartCore; StopCore detaches each one and clears the
    /// list.
    /// </summary>
    private readonly List<SystemDeviceId> _attachedPublishers = [];
    private readonly SystemIntegrationRuntimeService _scheduler;
    private readonly ProtocolProjectionRuntimeService _projections;
    /// <summary>
    /// False from the internal constructor: plans still activate, but no server, serial port or
    /// module-enable client is opened.
    /// </summary>
    private readonly bool _allowConnections;
    /// <summary>
    /// Set only at the end of a successful StartCore or fast-path Activate; StopCore resets it to
    /// null.
    /// </summary>
    private CompiledProtocolProjectionPlan? _activePlan;
    /// <summary>
    /// Written under _syncRoot but read through Volatile.Read by the readback property and
    /// BeginStandaloneTest, which take no lock.
    /// </summary>
    private ModuleEnableProtocolInput? _moduleEnable;
    /// <summary>
    /// Program-segment name under which the module-enable input is registered with the scheduler
    /// and later removed.
    /// </summary>
    private const string ModuleEnableSegment = "00-module-enable-client";
    private bool _disposed;

    /// <summary>
    /// Empty when no module-enable client is active; otherwise the endpoint description and status
    /// joined by a middle dot.
    /// </summary>
    public string ModuleEnableReadback
    {
        get
        {
            var input = Volatile.Read(ref _moduleEnable);
            return input is null ? string.Empty : $"{input.Endpoint.Description} · {input.Status}";
        }
    }

    /// <summary>
    /// Returns null when connections are disabled. Otherwise it requires a running module-enable
    /// input whose endpoint compares equal to the requested one, and throws when there is none.
    /// </summary>
    internal StandaloneModuleEnableCommand BeginStandaloneTest(ModuleEnableTcpEndpoint endpoint)
    {
        if (!_allowConnections) return null!;
        var input = Volatile.Read(ref _moduleEnable);
        if (input is null || input.Endpoint != endpoint) throw new InvalidOperationException(
            "Activate the standalone module's configured TCP enable client before starting Plant Test.");
        return input.BeginStandaloneTest();
    }

    /// <summary>
    /// Public entry point; it always allows real connections.
    /// </summary>
    public ProtocolEndpointTransportService(SystemIntegrationRuntimeService scheduler,
        ProtocolProjectionRuntimeService projections) : this(scheduler, projections, true)
    {
    }

    /// <summary>
    /// Shared with every ChannelRuntime. StartCore clears its configuration, and each channel then
    /// registers its units and read/write points.
    /// </summary>
    public ModbusWriteTimingService WriteTiming { get; } = new();

    /// <summary>
    /// Both services are required; a null argument throws before any state is set.
    /// </summary>
    internal ProtocolEndpointTransportService(SystemIntegrationRuntimeService scheduler,
        ProtocolProjectionRuntimeService projections, bool allowConnections)
    {
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        _projections = projections ?? throw new ArgumentNullException(nameof(projections));
        _allowConnections = allowConnections;
    }

    /// <summary>
    /// Builds a view under _syncRoot, so it never sees a half-finished transition.
    /// </summary>
    public ProtocolTransportRuntimeSnapshot Snapshot
    {
        get
        {
            lock (_syncRoot)
            {
                var plan = _activePlan;
                // Lists only channels that own at least one endpoint, ordered by id. A channel
                // without a runtime gets a stopped placeholder that shows its binding key when the
                // settings parse with AutoStart, "disabled" otherwise, and zero write events.
                var channels = plan is null
                    ? Array.Empty<ProtocolTransportChannelSnapshot>()
                    : plan.Channels
                        .Where(channel => _activePlan.Endpoints.Any(endpoint => endpoint.ChannelId == channel.Id))
                        .OrderBy(channel => channel.Id.Value, StringComparer.Ordinal)
                        .Select(channel => _channels.TryGetValue(channel.Id, out var runtime)
                            ? runtime.Snapshot
                            : new ProtocolTransportChannelSnapshot(channel.Id,
                                channel.Protocol,
                                ProtocolTransportSettingsParser.TryParse(channel, out var invalidOptions, out _)
                                    && invalidOptions.AutoStart
                                    ? invalidOptions.BindingKey
                                    : "disabled",
                                false,
                                _activePlan.Endpoints.Count(endpoint => endpoint.ChannelId == channel.Id),
                                0, null))
                        .ToArray();
                // The diagnostics are copied into an array so the caller keeps a stable copy while
                // the live queue changes.
                ProtocolProjectionDiagnostic[] diagnostics;
                lock (_diagnosticRoot) diagnostics = [.. _diagnostics];
                // A missing plan yields an empty signature and, as computed above, an empty
                // channel list.
                return new(_activePlan?.Signature ?? string.Empty, channels.AsReadOnly(), diagnostics.AsReadOnly())
                { ModuleEnableReadback = ModuleEnableReadback };
            }
        }
    }

    /// <summary>
    /// Fast path: when signature, module-enable endpoint, endpoint list and parsed transport
    /// settings all match, running servers and client connections are kept and only the projections
    /// are swapped. Any other difference restarts every channel.
    /// </summary>
    public void Activate(CompiledProtocolProjectionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        lock (_syncRoot)
        {
            ThrowIfDisposed();
            var previous = _activePlan;
            // Endpoints are compared in order with SequenceEqual, so the same endpoints in a
            // different order take the full restart path.
            if (previous is not null
                && previous.Signature == plan.Signature
                && previous.ModuleEnable == plan.ModuleEnable
                && previous.Endpoints.SequenceEqual(plan.Endpoints)
                && SameTransportSettings(previous, plan))
            {
                // Only started channels are refreshed. A channel that was skipped, for example
                // because AutoStart is off, stays skipped because its settings are unchanged.
                foreach (var pair in _channels)
                {
                    pair.Value.UpdateIngress(plan.Ingress.Where(p => p.Endpoint.ChannelId == pair.Key).ToArray(),
                        plan.Egress.Where(p => p.Endpoint.ChannelId == pair.Key).ToArray());
                    // A new model may already own current protocol words. Seed
                    // the adapter before a client observes it.
                    pair.Value.SynchronizeInitial(_projections.CaptureEndpointImages);
                }
                _activePlan = plan;
                return;
            }

            // The old plan is stopped before the new one starts, because both may bind the same
            // TCP port or serial port.
            StopCore(requireConfirmedRelease: true);
            try
            {
                // StartCore cleans up after its own failure. The StopCore below also drops
                // anything left from the new plan before the previous plan is retried.
                StartCore(plan);
            }
            catch (Exception exception)
            {
                StopCore();
                // Endpoint publishers and protocol clients are destroyed before
                // the transition is rejected.
                if (previous is null) throw;
                // Restoring the previous plan may itself fail, for example when its port was taken
                // in the meantime. The service is then left stopped and both errors are reported
                // together.
                try { StartCore(previous); }
                catch (Exception restoreException)
                {
                    throw new AggregateException("The protocol transport plan could not be activated and its previous channels could not be restored.",
                        exception, restoreException);
                }
                // The caller sees an exception even though the previous channels were restored.
                throw new InvalidOperationException("The protocol transport plan was rejected; its previous channels remain active. " + exception.Message,
                    exception);
            }
        }
    }

    /// <summary>
    /// Stops everything and leaves the service reusable; a later Activate starts from a clean
    /// state.
    /// </summary>
    public void Deactivate()
    {
        lock (_syncRoot) StopCore(requireConfirmedRelease: true);
    }

    /// <summary>
    /// Equal only when the channel counts match and every old channel has a new channel with the
    /// same id and mode whose settings both parse to equal options. A channel whose settings fail
    /// to parse never matches, which forces a full restart.
    /// </summary>
    private static bool SameTransportSettings(CompiledProtocolProjectionPlan previous,
        CompiledProtocolProjectionPlan next)
    {
        if (previous.Channels.Count != next.Channels.Count) return false;
        return previous.Channels.All(old => next.Channels.Any(channel =>
            channel.Id == old.Id
            && channel.Mode == old.Mode
            && ProtocolTransportSettingsParser.TryParse(old, out var oldOptions, out _)
            && ProtocolTransportSettingsParser.TryParse(channel, out var newOptions, out _)
            && oldOptions == newOptions));
    }

    /// <summary>
    /// Idempotent. It stops without confirmed release, and any later Activate throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_disposed) return;
            StopCore();
            _disposed = true;
        }
    }

    /// <summary>
    /// True when the plan has a module-enable endpoint or any channel with endpoints parses with
    /// AutoStart. It ignores whether this instance allows connections.
    /// </summary>
    internal static bool RequiresTransport(CompiledProtocolProjectionPlan plan)
    {
        if (plan.ModuleEnable is not null) return true;
        foreach (var channel in plan.Channels.Where(channel =>
            plan.Endpoints.Any(endpoint => endpoint.ChannelId == channel.Id)))
        {
            if (ProtocolTransportSettingsParser.TryParse(channel, out var options, out _) && options.AutoStart)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Order matters: servers start first, then scheduler publishers are attached to the running
    /// channels, then buffers are seeded, then the module-enable client starts. _activePlan is set
    /// last, so a partial start never looks active.
    /// </summary>
    private void StartCore(CompiledProtocolProjectionPlan plan)
    {
        // Discards timing points from the previous plan; each new ChannelRuntime registers its own
        // units in its constructor.
        WriteTiming.ClearConfiguration();
        // Endpoints are grouped per channel and sorted by unit id, so the RTU server's first unit
        // is the lowest one.
        var byChannel = plan.Endpoints.GroupBy(endpoint => endpoint.ChannelId)
            .ToDictionary(group => group.Key, group => group.OrderBy(item => item.UnitId).ToArray());

        // Registers one scheduler publisher per endpoint and table. A table with a count of zero
        // gets none, so the scheduler never calls a channel for a table the endpoint does not
        // expose.
        void Attach(ProtocolEndpointDefinition endpoint, RawModbusTable table, int registerCount,
            ChannelRuntime runtime)
        {
            if (registerCount <= 0) return;
            var deviceId = ProtocolProjectionAddressing.RuntimeDeviceId(endpoint.Id, table);
            _scheduler.AttachPublisher(deviceId, ranges =>
            {
                // Exceptions are turned into warnings here so a failing channel cannot break the
                // scheduler's publication cycle.
                try { runtime.Synchronize(endpoint.Id, table, ranges); }
                catch (Exception ex)
                {
                    AddDiagnostic(new(ProtocolProjectionDiagnosticSeverity.Warning,
                        "ProtocolTransportSynchronizationFailed",
                        $"Channel '{endpoint.ChannelId}' could not synchronize endpoint '{endpoint.Id}': {ex.Message}",
                        endpoint.Id.Value, null));
                }
            });
            _attachedPublishers.Add(deviceId);
        }

        try
        {
            // Channels start in ordinal id order, so a failure always hits the same channel first
            // for a given plan.
            foreach (var channel in plan.Channels.OrderBy(item => item.Id.Value, StringComparer.Ordinal))
            {
                // A channel without endpoints is skipped before its settings are parsed, so
                // invalid settings on an unused channel do not fail the plan.
                if (!byChannel.TryGetValue(channel.Id, out var channelEndpoints)
                    || channelEndpoints.Length == 0) continue;
                if (!ProtocolTransportSettingsParser.TryParse(channel, out var options, out var settingsError))
                    throw new InvalidOperationException(settingsError ??
                        $"Channel '{channel.Id}' has invalid transport settings.");
                // Settings were already validated at this point, so a disabled channel or a
                // non-connecting instance still rejects malformed settings.
                if (!options.AutoStart || !_allowConnections) continue;

                var ingress = plan.Ingress.Where(item => item.Endpoint.ChannelId == channel.Id).ToArray();
                var egress = plan.Egress.Where(p => p.Endpoint.ChannelId == channel.Id).ToArray();
                // Each runtime gets only the ingress and egress projections of its own channel.
                var runtime = new ChannelRuntime(channel, options, channelEndpoints, ingress,
                    egress,
                    _projections, AddDiagnostic, WriteTiming);
                // A channel that fails to start is disposed here, because it is not yet in
                // _channels where StopCore would find it.
                try { runtime.Start(); }
                catch (Exception ex)
                {
                    runtime.Dispose();
                    throw ProtocolTransportStartException.Create(channel, options, ex);
                }
                // Add throws on a duplicate channel id, which sends control to the outer catch and
                // StopCore.
                _channels.Add(channel.Id, runtime);
            }

            // Publishers are attached only for endpoints whose channel actually started.
            foreach (var endpoint in plan.Endpoints)
            {
                if (!_channels.TryGetValue(endpoint.ChannelId, out var runtime)) continue;
                Attach(endpoint, RawModbusTable.HoldingRegister, endpoint.HoldingRegisterCount, runtime);
                Attach(endpoint, RawModbusTable.InputRegister, endpoint.InputRegisterCount, runtime);
                Attach(endpoint, RawModbusTable.Coil, endpoint.CoilCount, runtime);
            }

            // Seeds every started channel from the projection service's current images before any
            // module-enable client runs.
            foreach (var channel in _channels.Values)
                channel.SynchronizeInitial(_projections.CaptureEndpointImages);

            // Registered as a program segment before Start, so the scheduler already knows the
            // input when it begins running.
            if (plan.ModuleEnable is { } moduleEnableEndpoint && _allowConnections)
            {
                _moduleEnable = new(moduleEnableEndpoint, _projections.Signals,
                    _scheduler.SimulationTimestampUtc);
                _scheduler.ConfigureProgramSegment(ModuleEnableSegment, [_moduleEnable]);
                _moduleEnable.Start();
            }
            _activePlan = plan;
        }
        catch
        {
            // Undoes everything started so far: channels, publishers and the module-enable client.
            StopCore();
            throw;
        }
    }

    /// <param name="requireConfirmedRelease">True for an operator-visible
    /// transition or deactivation; false for service disposal and failure
    /// cleanup.</param>
    private void StopCore(bool requireConfirmedRelease = false)
    {
        // The module-enable client is stopped first, passing the confirmed-release flag, then its
        // scheduler segment is removed.
        if (_moduleEnable is not null)
        {
            _moduleEnable.Stop(requireConfirmedRelease);
            _scheduler.RemoveProgramSegment(ModuleEnableSegment);
            _moduleEnable = null;
        }
        // Publishers are detached before channels are disposed, so no scheduler callback reaches a
        // channel during shutdown.
        foreach (var deviceId in _attachedPublishers)
            _scheduler.DetachPublisher(deviceId);
        _attachedPublishers.Clear();
        try
        {
            // Each channel is disposed separately, so one failing shutdown is logged and the
            // remaining channels are still closed.
            foreach (var channel in _channels.Values)
            {
                try { channel.Dispose(); }
                catch (Exception exception)
                {
                    AddDiagnostic(new(ProtocolProjectionDiagnosticSeverity.Warning,
                        "ProtocolTransportShutdownFailed",
                        "A protocol channel could not complete shutdown cleanly: " + exception.Message,
                        null, null));
                }
            }
        }
        finally
        {
            // Cleared in finally, so even an unexpected exception leaves no channel or plan marked
            // active.
            _channels.Clear();
            _activePlan = null;
        }
    }

    /// <summary>
    /// Keeps the newest 128 entries. With 128 queued, one is dequeued before the new one is added,
    /// so the count stays at 128.
    /// </summary>
    private void AddDiagnostic(ProtocolProjectionDiagnostic diagnostic)
    {
        lock (_diagnosticRoot)
        {
            while (_diagnostics.Count >= DiagnosticCapacity) _diagnostics.Dequeue();
            _diagnostics.Enqueue(diagnostic);
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(ProtocolEndpointTransportService));
    }

    /// <summary>
    /// One running Modbus server, TCP or RTU, serving every endpoint of a single channel, each
    /// addressed by its unit id. It maps client writes to ingress projections and records read and
    /// write timing.
    /// </summary>
    private sealed class ChannelRuntime : IDisposable
    {
        /// <summary>
        /// Period of the timer that calls Update on the server, which processes the requests that
        /// are waiting.
        /// </summary>
        private static readonly TimeSpan RequestProcessingPeriod = TimeSpan.FromMilliseconds(20);
        private readonly ProtocolChannelDefinition _channel;
        private readonly ProtocolServerTransportOptions _options;
        /// <summary>
        /// Keyed by unit id; the constructor's ToDictionary throws if two endpoints share a unit
        /// id.
        /// </summary>
        private readonly IReadOnlyDictionary<byte, ProtocolEndpointDefinition> _endpoints;
        /// <summary>
        /// Ingress projections per unit: the only addresses a client may write. Replaced as a whole
        /// by UpdateIngress under the channel lock.
        /// </summary>
        private IReadOnlyDictionary<byte, CompiledProtocolProjection[]> _ingress;
        private readonly ProtocolProjectionRuntimeService _projections;
        /// <summary>
        /// Egress projections, used only to record the timing of client reads.
        /// </summary>
        private IReadOnlyList<CompiledProtocolProjection> _egress;
        private readonly Action<ProtocolProjectionDiagnostic> _diagnostic;
        private readonly object _syncRoot = new();
        private ModbusServer? _server;
        private IModbusRtuSerialPort? _rtuPort;
        private Timer? _requestProcessingTimer;
        /// <summary>
        /// True while Synchronize writes simulation values into the server buffers, so the changed
        /// handlers ignore those writes.
        /// </summary>
        private bool _suppressRegisterEvents;
        /// <summary>
        /// Counts changed events that queued at least one external write, not the number of words
        /// written.
        /// </summary>
        private long _externalWriteEvents;
        /// <summary>
        /// Time of the last completed Synchronize; stays null until the first one.
        /// </summary>
        private DateTime? _lastSynchronizedUtc;
        private readonly ModbusWriteTimingService _writeTiming;

        /// <summary>
        /// Builds the lookups and registers the timing points, but opens nothing; Start opens the
        /// transport.
        /// </summary>
        public ChannelRuntime(ProtocolChannelDefinition channel, ProtocolServerTransportOptions options,
            IReadOnlyList<ProtocolEndpointDefinition> endpoints,
            IReadOnlyList<CompiledProtocolProjection> ingress,
            IReadOnlyList<CompiledProtocolProjection> egress,
            ProtocolProjectionRuntimeService projections,
            Action<ProtocolProjectionDiagnostic> diagnostic,
            ModbusWriteTimingService writeTiming)
        {
            _channel = channel;
            _options = options;
            _endpoints = new ReadOnlyDictionary<byte, ProtocolEndpointDefinition>(
                endpoints.ToDictionary(item => item.UnitId));
            // Every endpoint gets an entry, empty when it has no ingress projections, so lookups
            // by a known unit id cannot miss.
            _ingress = new ReadOnlyDictionary<byte, CompiledProtocolProjection[]>(endpoints
                .ToDictionary(endpoint => endpoint.UnitId,
                    endpoint => ingress.Where(item => item.Endpoint.Id == endpoint.Id).ToArray()));
            _projections = projections;
            _egress = egress;
            _diagnostic = diagnostic;
            _writeTiming = writeTiming;
            // Registers the timing points now, so they exist before the first client request
            // arrives.
            ConfigureWriteTiming();
        }

        private void ConfigureWriteTiming()
        {
            foreach (var endpoint in _endpoints.Values)
            {
                // Each unit gets write points from its ingress projections and read points of kind
                // Input from its egress projections. DistinctBy keeps the first point for each
                // key, so a write point listed before a read point with the same key wins.
                _writeTiming.ConfigureUnit(_channel.Id.Value, endpoint.UnitId,
                    _ingress[endpoint.UnitId].Select(p => new ModbusWriteTimingPoint(
                            new(_channel.Id.Value, endpoint.UnitId, p.Entry.Table, p.Entry.RegisterOffset, ModbusTimingOperation.Write),
                            _channel.DisplayName + " · " + _options.BindingKey,
                            endpoint.DisplayName,
                            p.Entry.Description ?? p.Entry.EquipmentPointRole ?? p.Entry.SignalRole ?? p.Entry.Id,
                            ClassifyWriteTimingPoint(p), p.WordCount))
                        .Concat(_egress.Where(p => p.Endpoint.Id == endpoint.Id)
                            .Select(p => new ModbusWriteTimingPoint(
                                new(_channel.Id.Value, endpoint.UnitId, p.Entry.Table, p.Entry.RegisterOffset, ModbusTimingOperation.Read),
                                _channel.DisplayName + " · " + _options.BindingKey,
                                endpoint.DisplayName,
                                p.Entry.Description ?? p.Entry.EquipmentPointRole ?? p.Entry.SignalRole ?? p.Entry.Id,
                                ModbusWritePointKind.Input, p.WordCount)))
                        .DistinctBy(p => p.Key)
                        .ToArray());
            }
        }

        /// <summary>
        /// Picks the role from the equipment point's local id, then the entry's equipment-point
        /// role, then its signal role, and matches it ignoring case. For example "demand" gives
        /// Demand; an unmatched or null role gives Output.
        /// </summary>
        private static ModbusWritePointKind ClassifyWriteTimingPoint(CompiledProtocolProjection projection)
        {
            var role = projection.EquipmentPoint?.LocalPointId
                ?? projection.Entry.EquipmentPointRole ?? projection.Entry.SignalRole;
            if (string.Equals(role, "Demand", StringComparison.OrdinalIgnoreCase))
                return ModbusWritePointKind.Demand;
            if (string.Equals(role, "StagingTarget", StringComparison.OrdinalIgnoreCase))
                return ModbusWritePointKind.StagingValve;
            if (string.Equals(role, "Stepper1", StringComparison.OrdinalIgnoreCase))
                return ModbusWritePointKind.Stepper1;
            if (string.Equals(role, "Stepper2", StringComparison.OrdinalIgnoreCase))
                return ModbusWritePointKind.Stepper2;
            return ModbusWritePointKind.Output;
        }

        /// <summary>
        /// Reports running only while a server is held; the counters are read under the same lock
        /// that updates them.
        /// </summary>
        public ProtocolTransportChannelSnapshot Snapshot
        {
            get
            {
                lock (_syncRoot)
                {
                    return new(_channel.Id, _channel.Protocol, _options.BindingKey, _server is not null,
                        _endpoints.Count, _externalWriteEvents, _lastSynchronizedUtc);
                }
            }
        }

        /// <summary>
        /// Used by the fast path of Activate. Endpoints and server stay the same; only the writable
        /// and readable projections and their timing points change.
        /// </summary>
        public void UpdateIngress(IReadOnlyList<CompiledProtocolProjection> ingress,
            IReadOnlyList<CompiledProtocolProjection> egress)
        {
            lock (_syncRoot)
            {
                _ingress = new ReadOnlyDictionary<byte, CompiledProtocolProjection[]>(_endpoints.Values
                    .ToDictionary(endpoint => endpoint.UnitId,
                        endpoint => ingress.Where(item => item.Endpoint.Id == endpoint.Id).ToArray()));
                _egress = egress;
                ConfigureWriteTiming();
            }
        }

        /// <summary>
        /// Throws if the channel is already running. Both servers are created in synchronous mode,
        /// so requests wait until Update is called, which the timer at the end does.
        /// </summary>
        public void Start()
        {
            lock (_syncRoot)
            {
                if (_server is not null)
                    throw new InvalidOperationException($"Protocol channel '{_channel.Id}' is already running.");
                // Timing for the channel starts before the server can accept its first request.
                _writeTiming.StartChannel(_channel.Id.Value);
                ModbusServer server;
                if (_channel.Protocol == ProtocolKind.ModbusTcp)
                {
                    // AlwaysRaiseChangedEvent is set so that a client writing a value equal to the
                    // stored one still raises a changed event and reaches the simulation.
                    var tcp = new ModbusTcpServer(false)
                    {
                        EnableRaisingEvents = true,
                        AlwaysRaiseChangedEvent = true,
                    };
                    foreach (var endpoint in _endpoints.Values) tcp.AddUnit(endpoint.UnitId);
                    server = tcp;
                    // The validator rejects out-of-range addresses and writes to unmapped words
                    // before they touch the buffers.
                    server.RequestValidator = ValidateRequest;
                    // Each request is passed to the shared fault-injection bus. It is identified
                    // by the equipment device id, falling back to "adapter:" plus the endpoint id,
                    // or "unknown" for unit ids the channel does not serve.
                    server.RequestInterception = (unit, function, address, count) =>
                    {
                        var bus = PlantFaultInjectionBus.Shared;
                        var kind = _endpoints.TryGetValue(unit, out var endpoint) ? "adapter:" + endpoint.Id.Value : "unknown";
                        var id = _endpoints.TryGetValue(unit, out endpoint)
                            ? endpoint.EquipmentDeviceId?.Value ?? "adapter:" + endpoint.Id.Value
                            : "unknown";
                        return bus.InterceptEndpoint(id, kind, unit, function, address, count);
                    };
                    // On a failed bind, for example when the port is in use, the server is
                    // disposed before the exception propagates.
                    try { tcp.Start(new IPEndPoint(_options.ListenAddress, _options.TcpPort)); }
                    catch { tcp.Dispose(); throw; }
                }
                else
                {
                    // The RTU server takes one unit id in its constructor: the lowest configured
                    // one. Every other endpoint is added afterwards.
                    var first = _endpoints.Values.OrderBy(item => item.UnitId).First();
                    var rtu = new ModbusRtuServer(first.UnitId, false)
                    {
                        EnableRaisingEvents = true,
                        AlwaysRaiseChangedEvent = true,
                    };
                    foreach (var endpoint in _endpoints.Values.Where(item => item.UnitId != first.UnitId))
                        rtu.AddUnit(endpoint.UnitId);
                    // The serial port is built from the parsed settings but opened only by
                    // rtu.Start.
                    var serialPort = new ModbusRtuSerialPort(new SerialPort(
                        _options.SerialPortName, _options.BaudRate, _options.Parity,
                        _options.DataBits, _options.StopBits));
                    server = rtu;
                    server.RequestValidator = ValidateRequest;
                    server.RequestInterception = (unit, function, address, count) =>
                    {
                        var bus = PlantFaultInjectionBus.Shared;
                        var kind = _endpoints.TryGetValue(unit, out var endpoint) ? "adapter:" + endpoint.Id.Value : "unknown";
                        var id = _endpoints.TryGetValue(unit, out endpoint)
                            ? endpoint.EquipmentDeviceId?.Value ?? "adapter:" + endpoint.Id.Value
                            : "unknown";
                        return bus.InterceptEndpoint(id, kind, unit, function, address, count);
                    };
                    // If the start fails, the port and the server are both released, so a retry
                    // can open the same port.
                    try { rtu.Start(serialPort); }
                    catch { serialPort.Close(); rtu.Dispose(); throw; }
                    // Stored only after a successful start, so CloseRtuPort never closes a port
                    // that was not handed to a running server.
                    _rtuPort = serialPort;
                }
                _server = server;
                // Handlers are attached only after the start succeeded, and Dispose detaches them
                // first.
                _server.RegistersChanged += OnRegistersChanged;
                _server.CoilsChanged += OnCoilsChanged;
                _server.ReadCompleted += OnReadCompleted;
                // Pending requests are processed periodically under the channel
                // lock, starting immediately.
                _requestProcessingTimer = new Timer(static state =>
                {
                    ((ChannelRuntime)state!).ProcessPendingRequests();
                }, this, TimeSpan.Zero, RequestProcessingPeriod);
            }
        }

        /// <summary>
        /// Copies simulation values into the server buffers, then runs Update. It does nothing when
        /// the server is stopped or the endpoint belongs to another channel.
        /// </summary>
        public void Synchronize(ProtocolEndpointId endpointId, RawModbusTable table,
            IReadOnlyList<RegisterWriteRange> ranges)
        {
            lock (_syncRoot)
            {
                if (_server is null) return;
                // SingleOrDefault throws if two endpoints of the channel share an id.
                var endpoint = _endpoints.Values.SingleOrDefault(item => item.Id == endpointId);
                if (endpoint is null) return;
                // The flag marks the buffer writes below as the simulation's own, not a client's.
                _suppressRegisterEvents = true;
                try
                {
                    // Each value becomes one coil bit, set when non-zero. Offsets outside the
                    // endpoint's coil count are skipped.
                    if (table == RawModbusTable.Coil)
                    {
                        var coils = _server.GetCoils(endpoint.UnitId);
                        foreach (var range in ranges)
                        {
                            for (var index = 0; index < range.Values.Length; index++)
                            {
                                var offset = range.StartOffset + index;
                                // The coil buffer is packed eight coils per byte, so it is bounded
                                // by the configured coil count rather than by its byte length.
                                if (offset < 0 || offset >= endpoint.CoilCount) continue;
                                SetBit(coils, offset, range.Values[index] != 0);
                            }
                        }
                    }
                    else
                    {
                        var registers = table == RawModbusTable.HoldingRegister
                            ? _server.GetHoldingRegisters(endpoint.UnitId)
                            : _server.GetInputRegisters(endpoint.UnitId);
                        foreach (var range in ranges)
                        {
                            for (var index = 0; index < range.Values.Length; index++)
                            {
                                var offset = range.StartOffset + index;
                                // The unsigned cast makes one comparison reject both negative
                                // offsets and offsets past the buffer: -1 becomes 4294967295.
                                if ((uint)offset >= (uint)registers.Length) continue;
                                registers[offset] = ToServerWord(range.Values[index]);
                            }
                        }
                    }
                    // Update serves the client requests that wait for it. Their changed events are
                    // what forwards a client write to the simulation, so the flag is cleared first.
                    _suppressRegisterEvents = false;
                    _server.Update();
                    // Recorded only after Update returned, so a failed update leaves the previous
                    // time.
                    _lastSynchronizedUtc = DateTime.UtcNow;
                }
                finally { _suppressRegisterEvents = false; }
            }
        }

        /// <summary>
        /// A freshly attached compatible model must not expose an all-zero
        /// adapter image merely because no simulated publication exists yet.
        /// Apply the capture exactly once while holding the channel transition
        /// lock, including for an intentionally empty endpoint image.
        /// </summary>
        public void SynchronizeInitial(Func<IReadOnlyList<ProtocolEndpointRegisterImage>> captureImages)
        {
            // The channel lock is reentrant, so the nested Synchronize calls take it again without
            // blocking, and publishers cannot interleave with the seeding.
            ArgumentNullException.ThrowIfNull(captureImages);
            lock (_syncRoot)
            {
                foreach (var image in captureImages())
                {
                    // Images for endpoints of other channels are skipped; each remaining image is
                    // written as one range starting at offset 0.
                    if (!_endpoints.Values.Any(endpoint => endpoint.Id == image.EndpointId)) continue;
                    Synchronize(image.EndpointId, image.Table,
                        [new RegisterWriteRange(0, image.Registers.ToArray())]);
                }
            }
        }

        /// <summary>
        /// Stops timing first, then releases the timer and the server outside the lock, so disposal
        /// waits for the timer without holding the lock its callback needs.
        /// </summary>
        public void Dispose()
        {
            _writeTiming.StopChannel(_channel.Id.Value);
            Timer? timer;
            ModbusServer? server;
            lock (_syncRoot)
            {
                // Detach FluentModbus events before disposal. Its socket threads may
                // still be entering a callback when we stop the channel.
                timer = _requestProcessingTimer;
                _requestProcessingTimer = null;
                server = _server;
                _server = null;
                if (server is not null)
                {
                    server.RegistersChanged -= OnRegistersChanged;
                    server.CoilsChanged -= OnCoilsChanged;
                    server.ReadCompleted -= OnReadCompleted;
                }
            }

            // Wait through timer disposal before touching FluentModbus. This
            // prevents the processing callback from racing Stop or Dispose.
            DisposeTimer(timer);
            // Server stop and dispose run only after the timer is gone; shutdown-type exceptions
            // from either call are swallowed.
            StopServer(server);
            CloseRtuPort();
        }

        /// <summary>
        /// Timer callback. Update runs under the channel lock, so request processing never overlaps
        /// Synchronize or the changed handlers.
        /// </summary>
        private void ProcessPendingRequests()
        {
            try
            {
                // After Dispose, _server is null and the callback does nothing.
                lock (_syncRoot) _server?.Update();
            }
            catch (Exception exception) when (IsExpectedTransportShutdown(exception))
            {
                _diagnostic(new(ProtocolProjectionDiagnosticSeverity.Information,
                    "ProtocolClientDisconnected",
                    $"Channel '{_channel.Id}' client disconnected while requests were being processed: {exception.GetBaseException().Message}",
                    null, null));
            }
        }

        /// <summary>
        /// Blocks until the timer's callbacks have finished, so no Update call can still be running
        /// when the server is stopped.
        /// </summary>
        private static void DisposeTimer(Timer? timer)
        {
            if (timer is null) return;
            try { timer.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Stop and Dispose are attempted separately, so a failed Stop still lets Dispose run.
        /// </summary>
        private static void StopServer(ModbusServer? server)
        {
            if (server is null) return;
            try { server.Stop(); }
            catch (Exception exception) when (IsExpectedTransportShutdown(exception)) { }
            try { server.Dispose(); }
            catch (Exception exception) when (IsExpectedTransportShutdown(exception)) { }
        }

        /// <summary>
        /// Clears the field before closing, so a second call does nothing.
        /// </summary>
        private void CloseRtuPort()
        {
            var port = _rtuPort;
            _rtuPort = null;
            if (port is null) return;
            try { port.Close(); }
            catch (Exception exception) when (IsExpectedTransportShutdown(exception)) { }
        }

        /// <summary>
        /// An AggregateException qualifies only when every flattened inner exception is itself a
        /// socket, IO, disposed-object or invalid-operation exception.
        /// </summary>
        private static bool IsExpectedTransportShutdown(Exception exception)
            => exception is AggregateException aggregate
                ? aggregate.Flatten().InnerExceptions.All(IsExpectedTransportShutdown)
                : exception is SocketException or IOException or ObjectDisposedException
                    or InvalidOperationException;

        /// <summary>
        /// Runs for client reads and records the read values of each egress projection that the
        /// read fully covers. Function codes other than holding-register, input-register and coil
        /// reads are ignored.
        /// </summary>
        private void OnReadCompleted(object? sender, ReadCompletedEventArgs e)
        {
            var table = e.FunctionCode switch
            {
                ModbusFunctionCode.ReadHoldingRegisters => (RawModbusTable?)RawModbusTable.HoldingRegister,
                ModbusFunctionCode.ReadInputRegisters => RawModbusTable.InputRegister,
                ModbusFunctionCode.ReadCoils => RawModbusTable.Coil,
                _ => null,
            };
            if (table is null) return;
            // Projections sharing unit, table and offset are recorded once per read.
            foreach (var projection in _egress
                .DistinctBy(p => (p.Endpoint.UnitId, p.Entry.Table, p.Entry.RegisterOffset)))
            {
                // Index of the projection inside the returned values. For a read at 100 of 10
                // values, a projection at 104 with 2 words gives index 4 and records values 4 and
                // 5; a projection at 109 with 2 words needs 11 values and is skipped.
                var values = projection.Entry.RegisterOffset - e.StartingAddress;
                if (projection.Endpoint.UnitId != e.UnitIdentifier
                    || projection.Entry.Table != table || values < 0
                    || values + projection.WordCount > e.Values.Length)
                    continue;
                _writeTiming.Record(
                    new(_channel.Id.Value, e.UnitIdentifier, table.Value,
                        projection.Entry.RegisterOffset, ModbusTimingOperation.Read),
                    e.Values.AsSpan(values, projection.WordCount));
            }
        }

        /// <summary>
        /// Reads only need to stay inside the endpoint's table size. Writes must also land entirely
        /// on ingress projections. Any other function code, discrete-input reads included, is
        /// answered with IllegalFunction.
        /// </summary>
        private ModbusExceptionCode ValidateRequest(byte unitIdentifier,
            ModbusFunctionCode functionCode, ushort startingAddress, ushort countOrValue)
        {
            // Unit ids the channel does not serve are answered with IllegalDataAddress.
            if (!_endpoints.TryGetValue(unitIdentifier, out var endpoint))
                return ModbusExceptionCode.IllegalDataAddress;
            return functionCode switch
            {
                ModbusFunctionCode.ReadHoldingRegisters =>
                    IsInside(startingAddress, countOrValue, endpoint.HoldingRegisterCount),
                ModbusFunctionCode.ReadInputRegisters =>
                    IsInside(startingAddress, countOrValue, endpoint.InputRegisterCount),
                ModbusFunctionCode.ReadCoils =>
                    IsInside(startingAddress, countOrValue, endpoint.CoilCount),
                ModbusFunctionCode.WriteSingleRegister =>
                    IsWritable(unitIdentifier, RawModbusTable.HoldingRegister, startingAddress, 1),
                ModbusFunctionCode.WriteMultipleRegisters =>
                    IsWritable(unitIdentifier, RawModbusTable.HoldingRegister, startingAddress, countOrValue),
                ModbusFunctionCode.WriteSingleCoil =>
                    IsWritable(unitIdentifier, RawModbusTable.Coil, startingAddress, 1),
                ModbusFunctionCode.WriteMultipleCoils =>
                    IsWritable(unitIdentifier, RawModbusTable.Coil, startingAddress, countOrValue),
                _ => ModbusExceptionCode.IllegalFunction,
            };
        }

        /// <summary>
        /// A write is accepted only when it lies inside the table and every address in it belongs
        /// to an ingress projection that lies wholly inside the write.
        /// </summary>
        private ModbusExceptionCode IsWritable(byte unitIdentifier, RawModbusTable table,
            int start, int count)
        {
            if (count <= 0 || !_endpoints.TryGetValue(unitIdentifier, out var endpoint))
                return ModbusExceptionCode.IllegalDataAddress;
            var registerCount = table == RawModbusTable.Coil
                ? endpoint.CoilCount : endpoint.HoldingRegisterCount;
            // Bounds check; for example a start of 8 with a count of 3 against a table of 10
            // reaches 11 and is rejected.
            if (start < 0 || start + count > registerCount)
                return ModbusExceptionCode.IllegalDataAddress;

            // One flag per written address. For a write at 4 of 3 words, projections at 4 (2
            // words) and 6 (1 word) cover it; a projection at 3 (2 words) sticks out of the write,
            // so it is skipped and address 4 stays uncovered.
            var covered = new bool[count];
            foreach (var projection in _ingress[unitIdentifier])
            {
                var projectionStart = projection.Entry.RegisterOffset;
                var projectionEnd = projectionStart + projection.WordCount;
                if (projection.Entry.Table != table
                    || projectionStart < start || projectionEnd > start + count) continue;
                for (var offset = projectionStart; offset < projectionEnd; offset++)
                    covered[offset - start] = true;
            }
            // A single uncovered address rejects the whole request.
            return covered.All(item => item)
                ? ModbusExceptionCode.OK : ModbusExceptionCode.IllegalDataAddress;
        }

        /// <summary>
        /// Pure range check for reads: a zero count, a negative start or an end past the table size
        /// gives IllegalDataAddress.
        /// </summary>
        private static ModbusExceptionCode IsInside(int start, int count, int registerCount)
            => count <= 0 || start < 0 || start + count > registerCount
                ? ModbusExceptionCode.IllegalDataAddress : ModbusExceptionCode.OK;

        /// <summary>
        /// Forwards a client holding-register write to the simulation. It ignores writes made by
        /// Synchronize and writes after the server has stopped.
        /// </summary>
        private void OnRegistersChanged(object? sender, RegistersChangedEventArgs eventArgs)
        {
            lock (_syncRoot)
            {
                if (_server is null || _suppressRegisterEvents
                    || eventArgs.Registers is not { Length: > 0 }
                    || !_endpoints.TryGetValue(eventArgs.UnitIdentifier, out var endpoint))
                    return;
                // The set holds the addresses the client wrote in this event.
                var changed = eventArgs.Registers.ToHashSet();
                var registers = _server.GetHoldingRegisters(eventArgs.UnitIdentifier);
                var queued = false;
                // A projection is forwarded only when all of its words were written. Writing only
                // address 10 of a two-word projection at 10 forwards nothing.
                foreach (var projection in _ingress[eventArgs.UnitIdentifier]
                    .Where(p => p.Entry.Table == RawModbusTable.HoldingRegister)
                    .Where(p => Enumerable.Range(p.Entry.RegisterOffset, p.WordCount)
                        .All(changed.Contains)))
                {
                    // Words are read back from the server buffer and swapped back to normal byte
                    // order before they are recorded and queued.
                    var words = new ushort[projection.WordCount];
                    for (var word = 0; word < words.Length; word++)
                        words[word] = FromServerWord(registers[projection.Entry.RegisterOffset + word]);
                    _writeTiming.Record(
                        new(_channel.Id.Value, endpoint.UnitId, RawModbusTable.HoldingRegister,
                            projection.Entry.RegisterOffset, ModbusTimingOperation.Write), words);
                    if (_projections.QueueExternalWrite(endpoint.Id, RawModbusTable.HoldingRegister,
                        projection.Entry.RegisterOffset, words,
                        $"protocol-channel:{_channel.Id.Value}:unit-{endpoint.UnitId}")) queued = true;
                    else _diagnostic(new(ProtocolProjectionDiagnosticSeverity.Warning,
                        "ProtocolTransportWriteQueueRejected",
                        $"Channel '{_channel.Id}' could not queue endpoint '{endpoint.Id}' map entry '{projection.Entry.Id}'.",
                        endpoint.Id.Value, projection.Entry.Id));
                }
                // Counted once per event, however many projections it queued.
                if (queued) _externalWriteEvents++;
            }
        }

        /// <summary>
        /// Forwards a client coil write. It follows the holding-register handler but handles only
        /// single-coil projections.
        /// </summary>
        private void OnCoilsChanged(object? sender, CoilsChangedEventArgs eventArgs)
        {
            lock (_syncRoot)
            {
                if (_server is null || _suppressRegisterEvents
                    || eventArgs.Coils is not { Length: > 0 }
                    || !_endpoints.TryGetValue(eventArgs.UnitIdentifier, out var endpoint))
                    return;
                var changed = eventArgs.Coils.ToHashSet();
                var coils = _server.GetCoils(eventArgs.UnitIdentifier);
                var queued = false;
                // Projections wider than one coil are never forwarded from here.
                foreach (var projection in _ingress[eventArgs.UnitIdentifier]
                    .Where(p => p.Entry.Table == RawModbusTable.Coil && p.WordCount == 1
                        && changed.Contains(p.Entry.RegisterOffset)))
                {
                    // The coil is sent as the word 1 or 0.
                    var value = (ushort)(GetBit(coils, projection.Entry.RegisterOffset) ? 1 : 0);
                    _writeTiming.Record(
                        new(_channel.Id.Value, endpoint.UnitId, RawModbusTable.Coil,
                            projection.Entry.RegisterOffset, ModbusTimingOperation.Write), value);
                    if (_projections.QueueExternalWrite(endpoint.Id, RawModbusTable.Coil,
                        projection.Entry.RegisterOffset, [value],
                        $"protocol-channel:{_channel.Id.Value}:unit-{endpoint.UnitId}")) queued = true;
                    else _diagnostic(new(ProtocolProjectionDiagnosticSeverity.Warning,
                        "ProtocolTransportCoilWriteQueueRejected",
                        $"Channel '{_channel.Id}' could not queue endpoint '{endpoint.Id}' coil entry '{projection.Entry.Id}'.",
                        endpoint.Id.Value, projection.Entry.Id));
                }
                if (queued) _externalWriteEvents++;
            }
        }

        /// <summary>
        /// Reads bit offset % 8 of byte offset / 8. For offset 10 that is byte 1, mask 0x04.
        /// Out-of-range offsets read as false.
        /// </summary>
        private static bool GetBit(ReadOnlySpan<byte> buffer, int offset)
            => offset >= 0 && offset / 8 < buffer.Length
               && (buffer[offset / 8] & (1 << (offset % 8))) != 0;

        /// <summary>
        /// Sets or clears one bit with the same byte and mask layout as GetBit; out-of-range
        /// offsets are ignored.
        /// </summary>
        private static void SetBit(Span<byte> buffer, int offset, bool value)
        {
            if (offset < 0 || offset / 8 >= buffer.Length) return;
            var mask = (byte)(1 << (offset % 8));
            if (value) buffer[offset / 8] |= mask;
            else buffer[offset / 8] &= (byte)~mask;
        }

        // The server register buffers hold words with swapped byte order.
        // Convert at this boundary only; simulator signal codecs and semantic
        // views remain ordinary uint16/int16 values.
        private static short ToServerWord(ushort value) => SwapEndian((short)value);
        /// <summary>
        /// Inverse of ToServerWord; unchecked keeps negative shorts as their raw bit pattern.
        /// </summary>
        private static ushort FromServerWord(short value) => unchecked((ushort)SwapEndian(value));

        /// <summary>
        /// Swaps the two bytes: 0x1234 becomes 0x3412. Masking after the right shift drops the sign
        /// bits, so 0x8001 becomes 0x0180.
        /// </summary>
        private static short SwapEndian(short value)
            => (short)(((value << 8) | ((value >> 8) & 0xFF)));
    }
}
