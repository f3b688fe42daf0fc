/*
 * Simulates a set of compressor units behind one FluentModbus server, over TCP or RTU, and keeps
 * that server's holding registers in step with the rest of the application. Application code
 * writes and reads values through methods that byte-swap each value into and out of the server's
 * span. Client writes arrive through RegistersChanged, where they are journaled, timed, queued for
 * later consumption and forwarded to the integration runtime. After either kind of change, a
 * mirror copies the values named in an address table into a value table. Start, stop, dispose and
 * timed TCP restarts take _lifecycle before _syncRoot, and register and per-unit state is guarded
 * by _syncRoot.
 */
using FluentModbus;
using TelteRex.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace TelteRex.Services
{
    public class CompressorsModbusServerService : IDisposable
    {
        /// <summary>
        /// Receives one record per client-written register from Server_RegistersChanged, with the
        /// value in natural byte order.
        /// </summary>
        public CompressorWriteJournal WriteJournal { get; } = new CompressorWriteJournal();
        /// <summary>
        /// Fed with timing samples for client writes; its per-unit points are set by
        /// ConfigureWriteTimingUnit and its channel is started and stopped with the server.
        /// </summary>
        public ModbusWriteTimingService WriteTiming { get; } = new(null);
        /// <summary>
        /// Remembers, per unit, whether its timing points were last configured as VT (true) or TT
        /// (false), so ConfigureWriteTimingUnit can skip a reconfiguration that would change
        /// nothing.
        /// </summary>
        private readonly Dictionary<byte, bool> _writeTimingTypes = new();
        private string _writeTimingChannel = "";

        private ModbusServer? _server;
        /// <summary>
        /// Hold a server and RTU port that DetachServer has unhooked under _syncRoot until
        /// CloseDetachedServer shuts them down outside it; a second detach before the close would
        /// overwrite them and leave the first server open.
        /// </summary>
        private ModbusServer? _closingServer;
        private IModbusRtuSerialPort? _rtuPort;
        private IModbusRtuSerialPort? _closingPort;

        /// <summary>
        /// Null whenever no server is attached; DetachServer resets it.
        /// </summary>
        private ModbusConnectionType? _currentConnection;
        /// <summary>
        /// Endpoint and unit count of the running TCP server, kept so ScheduleTcpRestart can
        /// rebuild the same listener; cleared for RTU and on detach, which makes a restart request
        /// a no-op.
        /// </summary>
        private System.Net.IPAddress? _tcpAddress;
        private int _tcpPort;
        private int _tcpCompressorCount;
        /// <summary>
        /// Bumped by every stop and every scheduled restart; a pending restart task compares its
        /// captured value with this one and gives up when they differ.
        /// </summary>
        private int _tcpRestartGeneration;
        private bool _disposed;
        /// <summary>
        /// Unit IDs present on the current server, 1 through the compressor count; public read and
        /// write methods reject any other ID.
        /// </summary>
        private List<byte> _unitIdentifiers = new();
        /// <summary>
        /// Client-written values per unit and offset, in natural byte order, filled by
        /// Server_RegistersChanged and emptied by ConsumePendingExternalRegisterWrites; a later
        /// write to the same offset replaces the earlier one.
        /// </summary>
        private readonly Dictionary<byte, Dictionary<int, ushort>> _pendingExternalRegisterWrites = new();
        /// <summary>
        /// Units and offsets where a client wrote 1 to offset 1894 or 7900; each entry is consumed
        /// at most once.
        /// </summary>
        private readonly HashSet<(byte UnitId, int Offset)> _pendingClearFaultCommands = new();
        /// <summary>
        /// Guards the server, the unit list and all per-unit dictionaries. Code that needs both
        /// locks takes _lifecycle first and then this one.
        /// </summary>
        private readonly object _syncRoot = new();
        /// <summary>
        /// Serializes start, stop, dispose and the two phases of a scheduled TCP restart, so only
        /// one of them can replace the server at a time.
        /// </summary>
        private readonly object _lifecycle = new();
        /// <summary>
        /// Has an entry only for units last reported as VT. Presence also decides, in
        /// Server_RegistersChanged, that a unit is not given the TT suction-pressure conversion.
        /// </summary>
        private readonly Dictionary<byte, VtWritePrivilegeState> _vtWritePrivilegeStates = new();
        private readonly ModbusErrorSimulationRuntime _errorSimulation = new();
        private readonly ModbusRequestDiagnosticJournal _requestDiagnostics = new(16384);
        private static readonly HashSet<int> _byteSwapRegisters = new()
        {
            25,
            97,
            105,
            287,
            26,
            289,
            28,
            45,
            46,
            47,
            48,
            49,
            50
        };

        /// <summary>
        /// While true, Server_RegistersChanged ignores any event it receives, so change events
        /// raised during this service's own Update calls are not taken for client writes or
        /// mirrored again.
        /// </summary>
        private bool _suppressRegistersChangedBulkMirror;
        private readonly SystemIntegrationRuntimeService? _integrationRuntime;
        /// <summary>
        /// Cap on how many registers are zeroed, read as a full snapshot and handed to the
        /// integration runtime per unit.
        /// </summary>
        private const int TotalHoldingRegisters = 10000;

        /// <summary>
        /// The mirror uses 100 address slots at offsets 4832 to 4931 and 100 value slots at offsets
        /// 4957 to 5056; with the 40001 base used below, these are registers 44833 and 44958
        /// onward.
        /// </summary>
        private const int VtBulkAddressesStart = 4832;
        private const int VtBulkLength = 100;
        private const int VtBulkValuesStart = 4957;
        /// <summary>
        /// A client write to this offset on a VT unit updates that unit's stored write privilege.
        /// </summary>
        private const int VtWritePrivilegeRegisterOffset = 4829;

        /// <summary>
        /// Counters read with Interlocked so health and metrics snapshots can run without
        /// _syncRoot; ResetTransportHealth zeroes them each time a server starts.
        /// </summary>
        private long _requestCount;
        private long _rejectedRequestCount;
        private long _lastRequestUtcTicks;
        private long _sessionStartedUtcTicks;
        private long _targetedReadCalls;
        private long _targetedReadRegisterCount;
        private long _fullSnapshotReadCalls;
        private long _fullSnapshotReadRegisterCount;
        private long _candidateRegisterWriteCount;
        private long _appliedRegisterWriteCount;
        private long _skippedUnchangedRegisterWriteCount;
        private long _bulkMirrorCandidateWriteCount;
        private long _bulkMirrorAppliedWriteCount;
        private long _bulkMirrorSkippedUnchangedWriteCount;

        /// <summary>
        /// Without an integration runtime every forwarding and device registration step below is
        /// skipped.
        /// </summary>
        public CompressorsModbusServerService()
        {
        }

        public CompressorsModbusServerService(SystemIntegrationRuntimeService integrationRuntime)
        {
            _integrationRuntime = integrationRuntime ?? throw new ArgumentNullException(nameof(integrationRuntime));
        }

        /// <summary>
        /// Read with Volatile because callers may poll this without holding _syncRoot.
        /// </summary>
        public bool IsRunning => ModbusServerHealthSnapshot.IsListening(
            Volatile.Read(ref _server));

        /// <summary>
        /// Null for TCP, for the standard serial wrapper and when nothing is running.
        /// </summary>
        public FastModbusRtuSerialPort? ActiveFastRtuPort => Volatile.Read(ref _rtuPort) as FastModbusRtuSerialPort;

        internal bool IsUnitListening(byte unitId) => ModbusServerHealthSnapshot.IsListening(
            Volatile.Read(ref _server),
            unitId);

        /// <summary>
        /// Raised on the thread handling the client request, after _syncRoot is released and before
        /// any delay from the simulation rule.
        /// </summary>
        public event EventHandler<ModbusErrorSimulationHit>? ErrorSimulationInjected;

        public bool RequestDiagnosticsEnabled => _requestDiagnostics.IsEnabled;
        public void SetRequestDiagnosticsEnabled(bool enabled) => _requestDiagnostics.SetEnabled(enabled);
        public ModbusRequestDiagnosticBatch DrainRequestDiagnostics() => _requestDiagnostics.Drain();

        /// <summary>
        /// Each counter is read separately, so the snapshot is not one atomic view. A zero start
        /// tick reports the Unix epoch and a zero last-request tick reports null.
        /// </summary>
        public ModbusServerHealthSnapshot CaptureHealth()
        {
            var sessionStartedTicks = Volatile.Read(ref _sessionStartedUtcTicks);
            var lastRequestTicks = Volatile.Read(ref _lastRequestUtcTicks);
            bool isRunning = IsRunning;
            var connection = _currentConnection;

            var sessionStarted = sessionStartedTicks > 0
                ? new DateTime(sessionStartedTicks, DateTimeKind.Utc)
                : DateTime.UnixEpoch;

            DateTime? lastRequest = lastRequestTicks > 0
                ? new DateTime(lastRequestTicks, DateTimeKind.Utc)
                : null;

            return new ModbusServerHealthSnapshot(
                isRunning,
                connection,
                sessionStarted,
                lastRequest,
                Interlocked.Read(ref _requestCount),
                Interlocked.Read(ref _rejectedRequestCount));
        }

        public CompressorModbusSynchronizationSnapshot CaptureSynchronizationMetrics()
        {
            return new CompressorModbusSynchronizationSnapshot(
                Interlocked.Read(ref _targetedReadCalls),
                Interlocked.Read(ref _targetedReadRegisterCount),
                Interlocked.Read(ref _fullSnapshotReadCalls),
                Interlocked.Read(ref _fullSnapshotReadRegisterCount),
                Interlocked.Read(ref _candidateRegisterWriteCount),
                Interlocked.Read(ref _appliedRegisterWriteCount),
                Interlocked.Read(ref _skippedUnchangedRegisterWriteCount),
                Interlocked.Read(ref _bulkMirrorCandidateWriteCount),
                Interlocked.Read(ref _bulkMirrorAppliedWriteCount),
                Interlocked.Read(ref _bulkMirrorSkippedUnchangedWriteCount));
        }

        /// <summary>
        /// The rule takes effect on the next request checked by ValidateClientRequest.
        /// </summary>
        public void ConfigureErrorSimulation(ModbusErrorSimulationRule rule)
        {
            _errorSimulation.Configure(rule);
        }

        /// <summary>
        /// Any running server, TCP or RTU, is torn down first; if the new start then fails the
        /// service stays stopped.
        /// </summary>
        public void StartTcp(IPAddress address, int port, int compressorCount)
        {
            lock (_lifecycle)
            {
                EnsureNotDisposed();
                StopInternal();
                StartTcpCore(address, port, compressorCount);
            }
        }

        /// <summary>
        /// Units 1 through compressorCount are added, so a count of 0 produces a listener with no
        /// units. Server state fields are assigned only after Start succeeds.
        /// </summary>
        private void StartTcpCore(IPAddress address, int port, int compressorCount)
        {
            lock (_syncRoot)
            {
                var server = new ModbusTcpServer
                {
                    EnableRaisingEvents = true,
                    AlwaysRaiseChangedEvent = true
                };

                // Every client request is checked here before the server handles it.
                server.RequestValidator = new Func<byte, ModbusFunctionCode, ushort, ushort, ModbusExceptionCode>(ValidateClientRequest);
                // Each request is also handed to the shared fault injection bus under the source
                // name "compressor-{unit}".
                server.RequestInterception = (unit, function, a, count) => PlantFaultInjectionBus.Shared.Intercept(
                    $"compressor-{unit}", unit, function, a, count);

                _unitIdentifiers.Clear();
                // VT states from the previous session are dropped; every unit starts as TT until
                // UpdateVtWritePrivilegeState says otherwise.
                _vtWritePrivilegeStates.Clear();
                for (byte i = 1; i <= compressorCount; i++)
                {
                    server.AddUnit(i);
                    _unitIdentifiers.Add(i);
                }

                try
                {
                    server.Start(new IPEndPoint(address, port));
                }
                catch (Exception ex) when (CommunicationChannelResources.IsResourceError(ex))
                {
                    server.Dispose();
                    throw CommunicationChannelResources.OpenFailure(
                        "Live Equipment / Compressors",
                        $"{address}:{port}",
                        ex);
                }
                _server = server;
                _currentConnection = ModbusConnectionType.Tcp;
                _tcpAddress = address;
                _tcpPort = port;
                _tcpCompressorCount = compressorCount;

                // Needs _unitIdentifiers already filled, because it configures timing points for
                // each listed unit.
                StartWriteTiming($"TCP {address}:{port}");
                ResetTransportHealth();

                // The handler is attached before the units are zeroed; zeroing runs under
                // suppression, so the handler ignores anything raised meanwhile.
                _server.RegistersChanged += Server_RegistersChanged;
                WithSuppressedRegistersChangedBulkMirror(() =>
                {
                    foreach (var unitId in _unitIdentifiers)
                    {
                        InitializeUnit(unitId);
                    }
                });
                // Runs after zeroing, so every device is registered with all-zero initial values.
                AttachIntegrationRuntimeForUnits();
            }
        }

        public void StartRtu(string portName, int baudRate, int dataBits, System.IO.Ports.Parity parity,
            System.IO.Ports.StopBits stopBits, int compressorCount)
            => StartRtu(portName, baudRate, dataBits, parity, stopBits, compressorCount, useFastSerial: false);

        public void StartRtu(string portName, int baudRate, int dataBits, System.IO.Ports.Parity parity,
            System.IO.Ports.StopBits stopBits, int compressorCount, bool useFastSerial)
        {
            lock (_lifecycle)
            {
                EnsureNotDisposed();
                StopInternal();
                StartRtuCore(portName, baudRate, dataBits, parity, stopBits, compressorCount, useFastSerial);
            }
        }

        /// <summary>
        /// Same flow as StartTcpCore except that the serial port is opened through the server, and
        /// unit 1 is built into the RTU server rather than added.
        /// </summary>
        private void StartRtuCore(string portName, int baudRate, int dataBits, System.IO.Ports.Parity parity,
            System.IO.Ports.StopBits stopBits, int compressorCount, bool useFastSerial)
        {
            lock (_syncRoot)
            {
                // Checked before any port object is created, so a refused serial resource never
                // leaves a port to close.
                CommunicationChannelResources.RequireSerial(
                    "Live Equipment / Compressors",
                    portName);
                // The standard path wraps a SerialPort; the fast path copies its settings with
                // WriteTimeoutMs forced to 0 and sets ReadTimeout to -1.
                IModbusRtuSerialPort rtuPort = !useFastSerial
                    ? new ModbusRtuSerialPort(new System.IO.Ports.SerialPort(portName, baudRate, parity, dataBits, stopBits))
                    : new FastModbusRtuSerialPort(
                        FastModbusRtuSerialPort.Settings(portName, baudRate, parity, dataBits, stopBits) with
                        {
                            WriteTimeoutMs = 0
                        })
                    {
                        ReadTimeout = -1
                    };

                // Unit 1 exists from construction, so the loop below starts at 2. A
                // compressorCount of 3 gives units 1, 2, 3; a count of 0 or 1 still gives unit 1.
                var server = new ModbusRtuServer(unitIdentifier: 1)
                {
                    EnableRaisingEvents = true,
                    AlwaysRaiseChangedEvent = true
                };

                server.RequestValidator = new Func<byte, ModbusFunctionCode, ushort, ushort, ModbusExceptionCode>(ValidateClientRequest);
                server.RequestInterception = (unit, function, address, count) => PlantFaultInjectionBus.Shared.Intercept(
                    $"compressor-{unit}", unit, function, address, count);

                _unitIdentifiers.Clear();
                _vtWritePrivilegeStates.Clear();
                _unitIdentifiers.Add(1);
                for (byte i = 2; i <= compressorCount; i++)
                {
                    server.AddUnit(i);
                    _unitIdentifiers.Add(i);
                }

                try
                {
                    server.Start(rtuPort);
                }
                catch (Exception ex) when (CommunicationChannelResources.IsResourceError(ex))
                {
                    // The port is closed even when disposing the server throws.
                    try { server.Dispose(); }
                    finally { rtuPort.Close(); }
                    throw CommunicationChannelResources.OpenFailure(
                        "Live Equipment / Compressors",
                        portName,
                        ex);
                }
                _server = server;
                _rtuPort = rtuPort;
                _currentConnection = ModbusConnectionType.Rtu;
                // Clearing the TCP endpoint makes ScheduleTcpRestart ignore reconnect hits while
                // RTU is active.
                _tcpAddress = null;
                _tcpPort = 0;
                _tcpCompressorCount = 0;

                StartWriteTiming($"RTU {portName} · {baudRate}");
                ResetTransportHealth();

                _server.RegistersChanged += Server_RegistersChanged;
                WithSuppressedRegistersChangedBulkMirror(() =>
                {
                    foreach (var unitId in _unitIdentifiers)
                    {
                        InitializeUnit(unitId);
                    }
                });
                AttachIntegrationRuntimeForUnits();
            }
        }

        public void Stop()
        {
            lock (_lifecycle)
            {
                StopInternal();
            }
        }

        /// <summary>
        /// Values are given in natural byte order and stored swapped. Unchanged values and offsets
        /// outside the span are not written, and only changed ones are forwarded to the integration
        /// runtime.
        /// </summary>
        public void WriteHoldingRegisters(byte unitId, Dictionary<int, ushort> registers, bool performVtBulkReading = true,
            bool queueIntegrationObservation = true)
        {
            lock (_syncRoot)
            {
                EnsureServerRunning();
                if (!_unitIdentifiers.Contains(unitId))
                {
                    // Also thrown for a unit ID above the compressor count passed to the last
                    // start.
                    throw new ArgumentException($"Unit ID {unitId} not registered. Available: {string.Join(", ", _unitIdentifiers)}");
                }

                var span = _server!.GetHoldingRegisters(unitId);
                var externalWrites = WriteRegistersInternal(unitId, span, registers, performVtBulkReading);
                if (queueIntegrationObservation && _integrationRuntime != null)
                {
                    var deviceId = SystemPointFoundationService.GetCompressorDeviceId(unitId);
                    foreach (var write in externalWrites)
                    {
                        _integrationRuntime.QueueExternalWrite(
                            deviceId,
                            write.Key,
                            write.Value,
                            $"compressor-simulation-{unitId}");
                    }
                }
            }
        }

        /// <summary>
        /// Takes runs of consecutive values; the integration runtime calls it with
        /// queueIntegrationObservation false, so values it pushes are not queued back to it.
        /// </summary>
        public void WriteHoldingRegisterRanges(
            byte unitId,
            IReadOnlyList<RegisterWriteRange> ranges,
            bool performVtBulkReading = true,
            bool queueIntegrationObservation = true)
        {
            lock (_syncRoot)
            {
                EnsureServerRunning();
                if (!_unitIdentifiers.Contains(unitId))
                    throw new ArgumentException($"Unit ID {unitId} not registered. Available: {string.Join(", ", _unitIdentifiers)}");
                // An empty list returns before the mirror runs, unlike a list whose values are all
                // unchanged.
                if (ranges.Count == 0)
                    return;

                var span = _server!.GetHoldingRegisters(unitId);
                var appliedWrites = new Dictionary<int, ushort>();
                long candidateCount = 0, appliedCount = 0, skippedCount = 0;
                foreach (var range in ranges)
                {
                    for (var i = 0; i < range.Values.Length; i++)
                    {
                        var offset = range.StartOffset + i;
                        // Offsets outside the span are dropped silently and not counted as
                        // candidates.
                        if (offset < 0 || offset >= span.Length)
                            continue;
                        candidateCount++;
                        var v = range.Values[i];
                        var swapped = SwapEndian((short)v);
                        // Compared in stored (swapped) form. If ranges overlap, a later value is
                        // compared against the one just written, and appliedWrites keeps the last
                        // value per offset.
                        if (span[offset] == swapped)
                        {
                            skippedCount++;
                            continue;
                        }
                        span[offset] = swapped;
                        appliedCount++;
                        appliedWrites[offset] = v;
                    }
                }
                RecordRegisterWrites(candidateCount, appliedCount, skippedCount);
                if (appliedWrites.Count > 0)
                    WithSuppressedRegistersChangedBulkMirror(() => _server.Update());
                if (performVtBulkReading)
                    PerformVtBulkReading(unitId);
                if (queueIntegrationObservation && _integrationRuntime != null)
                {
                    var deviceId = SystemPointFoundationService.GetCompressorDeviceId(unitId);
                    foreach (var write in appliedWrites)
                        _integrationRuntime.QueueExternalWrite(
                            deviceId, write.Key, write.Value, $"compressor-simulation-{unitId}");
                }
            }
        }

        /// <summary>
        /// Exchanges the two bytes of a 16-bit value: 0x1234 becomes 0x3412. Masking after the
        /// right shift keeps sign bits out, so 0x00FF becomes 0xFF00 (-256 as a short) and swaps
        /// back to 0x00FF.
        /// </summary>
        private static short SwapEndian(short value) => (short)(((value & 0xFF) << 8) | ((value >> 8) & 0xFF));

        /// <summary>
        /// Reads the holding registers. When <paramref name="extraAddresses"/> is supplied the result
        /// contains exactly the deduplicated requested offsets (targeted synchronization); otherwise
        /// it returns the full snapshot.
        /// </summary>
        public Dictionary<int, ushort> ReadHoldingRegisters(byte unitId, IEnumerable<int>? extraAddresses = null)
        {
            lock (_syncRoot)
            {
                EnsureServerRunning();

                if (!_unitIdentifiers.Contains(unitId))
                {
                    throw new ArgumentException($"Unit ID {unitId} not registered");
                }

                var span = _server!.GetHoldingRegisters(unitId);
                var registers = new Dictionary<int, ushort>();

                // Targeted mode: each offset is kept once in request order, and offsets outside
                // the span are dropped. For [5, -1, 5, 20000] the result has only key 5, and the
                // register count grows by 1.
                if (extraAddresses != null)
                {
                    foreach (var offset in extraAddresses)
                    {
                        if (offset < 0 || offset >= span.Length)
                        {
                            continue;
                        }

                        // First occurrence wins; later duplicates are ignored deterministically.
                        if (registers.TryAdd(offset, 0))
                        {
                            // Swapped back, so the caller sees the same natural-order value it
                            // wrote.
                            registers[offset] = (ushort)SwapEndian(span[offset]);
                        }
                    }

                    Interlocked.Increment(ref _targetedReadCalls);
                    Interlocked.Add(ref _targetedReadRegisterCount, registers.Count);
                    return registers;
                }

                // Full snapshot: keys 0 to n-1 where n is the span length capped at 10000.
                var maxCount = Math.Min(span.Length, TotalHoldingRegisters);
                for (int i = 0; i < maxCount; i++)
                {
                    registers[i] = (ushort)SwapEndian(span[i]);
                }

                Interlocked.Increment(ref _fullSnapshotReadCalls);
                Interlocked.Add(ref _fullSnapshotReadRegisterCount, registers.Count);
                return registers;
            }
        }

        /// <summary>
        /// Returns true once per received clear-fault command and removes it, so a second call for
        /// the same pair returns false until a client writes 1 again.
        /// </summary>
        public bool ConsumePendingClearFaultCommand(byte unitId, int offset)
        {
            lock (_syncRoot)
            {
                return _pendingClearFaultCommands.Remove((unitId, offset));
            }
        }

        /// <summary>
        /// Clearing the fault flag and draining the writes under one lock keeps them from the same
        /// moment. The inner call takes _syncRoot again, which Monitor allows on the same thread.
        /// </summary>
        public Dictionary<int, ushort> ConsumePendingExternalRegisterWrites(
            byte unitId,
            int clearFaultOffset,
            out bool clearFaultCommandReceived)
        {
            lock (_syncRoot)
            {
                clearFaultCommandReceived = _pendingClearFaultCommands.Remove((unitId, clearFaultOffset));
                return ConsumePendingExternalRegisterWrites(unitId);
            }
        }

        /// <summary>
        /// Returns a copy and empties the stored dictionary, so each client write is handed out
        /// once. A unit with nothing pending gets a new empty dictionary.
        /// </summary>
        public Dictionary<int, ushort> ConsumePendingExternalRegisterWrites(byte unitId)
        {
            lock (_syncRoot)
            {
                if (!_pendingExternalRegisterWrites.TryGetValue(unitId, out var writes) || writes.Count == 0)
                {
                    return new Dictionary<int, ushort>();
                }

                var result = new Dictionary<int, ushort>(writes);
                writes.Clear();
                return result;
            }
        }

        /// <summary>
        /// Timing points are reconfigured only when the unit's VT/TT kind changes. A VT entry
        /// enables the write-privilege gate in ValidateClientRequest; removing it lifts the gate
        /// and brings back the TT suction-pressure conversion.
        /// </summary>
        public void UpdateVtWritePrivilegeState(byte unitId, bool isVt, ushort writePrivilege)
        {
            lock (_syncRoot)
            {
                ConfigureWriteTimingUnit(unitId, isVt);
                if (isVt)
                {
                    _vtWritePrivilegeStates[unitId] = new VtWritePrivilegeState(isVt, writePrivilege);
                    return;
                }

                _vtWritePrivilegeStates.Remove(unitId);
            }
        }

        /// <summary>
        /// Runs under _syncRoot after the unit list is filled. Clearing _writeTimingTypes first
        /// makes every unit get fresh TT points instead of being skipped as unchanged.
        /// </summary>
        private void StartWriteTiming(string channel)
        {
            _writeTimingChannel = channel;
            _writeTimingTypes.Clear();
            WriteTiming.ClearConfiguration();
            foreach (var unitId in _unitIdentifiers)
                ConfigureWriteTimingUnit(unitId, isVt: false);
            WriteTiming.StartChannel("compressors");
        }

        /// <summary>
        /// Replaces one unit's timing points: five fixed offsets for TT, two for VT, each labelled
        /// "C{unit} · TT" or "C{unit} · VT".
        /// </summary>
        private void ConfigureWriteTimingUnit(byte unit, bool isVt)
        {
            ModbusWriteTimingPoint Point(int offset, ModbusWritePointKind kind) => new(
                new ModbusWriteTimingKey("compressors", unit, TelteRex.Models.RawModbusTable.HoldingRegister, offset,
                    ModbusTimingOperation.Write), _writeTimingChannel, $"C{unit} · {(isVt ? "VT" : "TT")}", "", kind, 1);
            // Skips units not on the current server and units already configured with the same
            // kind.
            if (!_unitIdentifiers.Contains(unit) || _writeTimingTypes.TryGetValue(unit, out var existing) && existing == isVt)
                return;
            _writeTimingTypes[unit] = isVt;
            IEnumerable<ModbusWriteTimingPoint> points = !isVt
                ? new[]
                {
                    Point(27, ModbusWritePointKind.Demand),
                    Point(225, ModbusWritePointKind.SuctionAlarm),
                    Point(243, ModbusWritePointKind.SuctionFault),
                    Point(62, ModbusWritePointKind.Stepper1),
                    Point(71, ModbusWritePointKind.Stepper2)
                }
                : new[]
                {
                    Point(3902, ModbusWritePointKind.Demand),
                    Point(8431, ModbusWritePointKind.StagingValve)
                };
            WriteTiming.ConfigureUnit("compressors", unit, points);
        }

        /// <summary>
        /// Writes a dictionary of natural-order values into the span in swapped form and returns
        /// the offsets that actually changed, with their natural-order values.
        /// </summary>
        private Dictionary<int, ushort> WriteRegistersInternal(byte unitId, Span<short> span, Dictionary<int, ushort> registers, bool performVtBulkReading)
        {
            var externalWrites = new Dictionary<int, ushort>();
            long candidateCount = 0, appliedCount = 0, skippedCount = 0;
            foreach (var kvp in registers)
            {
                var offset = kvp.Key;
                var value = kvp.Value;

                if (offset < 0 || offset >= span.Length)
                {
                    continue;
                }

                candidateCount++;
                short swapped = SwapEndian((short)value);

                // A value already stored is counted as skipped and left out of the returned
                // changes.
                if (span[offset] == swapped)
                {
                    skippedCount++;
                }
                else
                {
                    span[offset] = swapped;
                    externalWrites[offset] = value;
                    appliedCount++;
                }
            }
            RecordRegisterWrites(candidateCount, appliedCount, skippedCount);

            if (externalWrites.Count > 0)
            {
                WithSuppressedRegistersChangedBulkMirror(() => _server!.Update());
            }

            // The mirror runs even when nothing changed, so the value table is refreshed on every
            // call.
            if (performVtBulkReading)
            {
                PerformVtBulkReading(unitId);
            }

            return externalWrites;
        }

        private void RecordRegisterWrites(long candidateCount, long appliedCount, long skippedCount)
        {
            Interlocked.Add(ref _candidateRegisterWriteCount, candidateCount);
            Interlocked.Add(ref _appliedRegisterWriteCount, appliedCount);
            Interlocked.Add(ref _skippedUnchangedRegisterWriteCount, skippedCount);
        }

        /// <summary>
        /// Returns OK to let the request through or an exception code to reject it. Every request
        /// reaching the counters is counted, rejected or not; the early return for a missing server
        /// is not.
        /// </summary>
        private ModbusExceptionCode ValidateClientRequest(
            byte unitIdentifier,
            ModbusFunctionCode functionCode,
            ushort startingAddress,
            ushort countOrValue)
        {
            var requestedAtUtc = DateTime.UtcNow;
            var diagnosticsEnabled = _requestDiagnostics.IsEnabled;
            // Timing starts only when diagnostics were on at entry, and the same captured flag
            // decides whether the request is recorded.
            var diagnosticStartedAt = diagnosticsEnabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
            var exceptionCode = ModbusExceptionCode.OK;
            ModbusErrorSimulationHit? injectedHit = null;
            lock (_syncRoot)
            {
                if (_server is null)
                {
                    return ModbusExceptionCode.ServerDeviceFailure;
                }

                // The error-simulation rule is consulted first; a hit that returns OK still has
                // its side effects applied below.
                exceptionCode = _errorSimulation.ValidateRequest(
                    unitIdentifier,
                    functionCode,
                    startingAddress,
                    countOrValue,
                    out injectedHit);

                // Write functions to a VT unit whose stored privilege is not zero are refused. For
                // a VT unit 2 with privilege 1, WriteSingleRegister gets ServerDeviceFailure while
                // a read passes.
                if (exceptionCode == ModbusExceptionCode.OK
                    && IsWriteFunction(functionCode)
                    && _vtWritePrivilegeStates.TryGetValue(unitIdentifier, out var state)
                    && state.IsVt
                    && state.WritePrivilege != 0)
                {
                    exceptionCode = ModbusExceptionCode.ServerDeviceFailure;
                }
            }

            // The event and side effects run after _syncRoot is released, so a delay from the rule
            // does not hold up other requests or application calls waiting on that lock.
            if (injectedHit is not null)
            {
                ErrorSimulationInjected?.Invoke(this, injectedHit);
                ApplyErrorSimulationSideEffects(injectedHit);
            }

            Interlocked.Increment(ref _requestCount);
            Interlocked.Exchange(ref _lastRequestUtcTicks, requestedAtUtc.Ticks);
            if (exceptionCode != ModbusExceptionCode.OK)
            {
                Interlocked.Increment(ref _rejectedRequestCount);
            }

            if (diagnosticsEnabled)
            {
                _requestDiagnostics.Record(
                    requestedAtUtc,
                    "compressor",
                    _currentConnection,
                    unitIdentifier,
                    functionCode,
                    startingAddress,
                    countOrValue,
                    exceptionCode,
                    System.Diagnostics.Stopwatch.GetElapsedTime(diagnosticStartedAt).TotalMicroseconds);
            }
            return exceptionCode;
        }

        /// <summary>
        /// Starts a new session: all counters go to zero and the session start is set to now.
        /// </summary>
        private void ResetTransportHealth()
        {
            Interlocked.Exchange(ref _requestCount, 0);
            Interlocked.Exchange(ref _rejectedRequestCount, 0);
            Interlocked.Exchange(ref _lastRequestUtcTicks, 0);
            Interlocked.Exchange(ref _sessionStartedUtcTicks, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref _targetedReadCalls, 0);
            Interlocked.Exchange(ref _targetedReadRegisterCount, 0);
            Interlocked.Exchange(ref _fullSnapshotReadCalls, 0);
            Interlocked.Exchange(ref _fullSnapshotReadRegisterCount, 0);
            Interlocked.Exchange(ref _candidateRegisterWriteCount, 0);
            Interlocked.Exchange(ref _appliedRegisterWriteCount, 0);
            Interlocked.Exchange(ref _skippedUnchangedRegisterWriteCount, 0);
            Interlocked.Exchange(ref _bulkMirrorCandidateWriteCount, 0);
            Interlocked.Exchange(ref _bulkMirrorAppliedWriteCount, 0);
            Interlocked.Exchange(ref _bulkMirrorSkippedUnchangedWriteCount, 0);
        }

        private void ApplyErrorSimulationSideEffects(ModbusErrorSimulationHit hit)
        {
            // The sleep runs on the request thread, so the client waits that long for its reply.
            if ((hit.Action == ModbusErrorSimulationAction.ExceptionResponse ||
                 hit.Action == ModbusErrorSimulationAction.DelayedResponse) &&
                hit.DelayMilliseconds > 0)
            {
                Thread.Sleep(hit.DelayMilliseconds);
            }

            // For reconnect actions the same DelayMilliseconds is reused as the offline time
            // between tearing down and restarting the TCP listener.
            if (ModbusErrorSimulationOptions.UsesTcpReconnect(hit.Action))
            {
                ScheduleTcpRestart(hit.DelayMilliseconds);
            }
        }

        /// <summary>
        /// Captures the endpoint under _syncRoot and claims a new generation, then restarts on a
        /// background task. Two hits in quick succession bump the generation twice, and the first
        /// task finds a mismatch and returns.
        /// </summary>
        private void ScheduleTcpRestart(int offlineMilliseconds)
        {
            int generation;
            IPAddress address;
            int port;
            int compressorCount;
            lock (_syncRoot)
            {
                // Does nothing for RTU or when no server is running.
                if (_server is null ||
                    _currentConnection != ModbusConnectionType.Tcp ||
                    _tcpAddress is null)
                {
                    return;
                }

                address = _tcpAddress;
                port = _tcpPort;
                compressorCount = _tcpCompressorCount;
                generation = ++_tcpRestartGeneration;
            }

            _ = Task.Run(async () =>
            {
                // Waits 25 ms before tearing down.
                await Task.Delay(25).ConfigureAwait(false);
                List<byte> unitIdentifiers;
                Dictionary<byte, short[]> registerSnapshots;
                Dictionary<byte, VtWritePrivilegeState> vtWritePrivilegeStates;
                lock (_lifecycle)
                {
                    lock (_syncRoot)
                    {
                        // Gives up if the service was disposed or stopped, switched to RTU, or
                        // another restart or stop claimed a newer generation.
                        if (_disposed || _server is null || _currentConnection != ModbusConnectionType.Tcp ||
                            generation != _tcpRestartGeneration)
                        {
                            return;
                        }

                        unitIdentifiers = _unitIdentifiers.ToList();
                        // Registers and VT states are copied before detaching, because
                        // DetachServer clears the per-unit state. Undrained client writes and
                        // clear-fault commands are not copied and are lost.
                        registerSnapshots = CaptureRegisterSnapshots(unitIdentifiers);
                        vtWritePrivilegeStates = new Dictionary<byte, VtWritePrivilegeState>(_vtWritePrivilegeStates);
                        DetachServer();
                    }

                    // Closed while _lifecycle is still held, so no start or stop can detach
                    // another server before this one is closed.
                    CloseDetachedServer();
                }

                if (offlineMilliseconds > 0)
                {
                    await Task.Delay(offlineMilliseconds).ConfigureAwait(false);
                }

                lock (_lifecycle)
                {
                    lock (_syncRoot)
                    {
                        // A server already attached during the offline gap, or a newer generation,
                        // leaves things as they are.
                        if (_disposed || _server is not null || generation != _tcpRestartGeneration)
                        {
                            return;
                        }

                        RestartTcpInternal(address, port, compressorCount, unitIdentifiers, registerSnapshots, vtWritePrivilegeStates);
                    }
                }
            });
        }

        /// <summary>
        /// Copies each unit's raw swapped span into an array, so restoring it later needs no
        /// swapping.
        /// </summary>
        private Dictionary<byte, short[]> CaptureRegisterSnapshots(IReadOnlyList<byte> unitIdentifiers)
        {
            var snapshots = new Dictionary<byte, short[]>();
            foreach (var unitId in unitIdentifiers)
            {
                snapshots[unitId] = _server!.GetHoldingRegisters(unitId).ToArray();
            }

            return snapshots;
        }

        /// <summary>
        /// Rebuilds the listener with the captured unit list and restores register contents and VT
        /// states. Counters are not reset, and the timing channel is only restarted, so
        /// _writeTimingTypes keeps the per-unit kinds.
        /// </summary>
        private void RestartTcpInternal(
            IPAddress address,
            int port,
            int compressorCount,
            IReadOnlyList<byte> unitIdentifiers,
            IReadOnlyDictionary<byte, short[]> registerSnapshots,
            IReadOnlyDictionary<byte, VtWritePrivilegeState> vtWritePrivilegeStates)
        {
            var server = new ModbusTcpServer
            {
                EnableRaisingEvents = true,
                AlwaysRaiseChangedEvent = true
            };

            server.RequestValidator = new Func<byte, ModbusFunctionCode, ushort, ushort, ModbusExceptionCode>(ValidateClientRequest);
            server.RequestInterception = (unit, function, a, count) => PlantFaultInjectionBus.Shared.Intercept(
                $"compressor-{unit}", unit, function, a, count);
            _unitIdentifiers.Clear();
            foreach (var unitId in unitIdentifiers)
            {
                server.AddUnit(unitId);
                _unitIdentifiers.Add(unitId);
            }

            server.Start(new IPEndPoint(address, port));
            _server = server;
            _currentConnection = ModbusConnectionType.Tcp;
            _tcpAddress = address;
            _tcpPort = port;
            _tcpCompressorCount = compressorCount;
            _server.RegistersChanged += Server_RegistersChanged;
            WriteTiming.StartChannel("compressors");

            _vtWritePrivilegeStates.Clear();
            foreach (var state in vtWritePrivilegeStates)
            {
                _vtWritePrivilegeStates[state.Key] = state.Value;
            }

            WithSuppressedRegistersChangedBulkMirror(() =>
            {
                foreach (var unitId in _unitIdentifiers)
                {
                    var span = _server.GetHoldingRegisters(unitId);
                    if (registerSnapshots.TryGetValue(unitId, out var snapshot))
                    {
                        // Copies at most the shorter length, so a size mismatch cannot overrun
                        // either buffer.
                        snapshot.AsSpan(0, Math.Min(snapshot.Length, span.Length)).CopyTo(span);
                    }
                }

                _server.Update();
            });
            // Runs after the restore, so the integration runtime is registered with the restored
            // values instead of zeros.
            AttachIntegrationRuntimeForUnits();
        }

        /// <summary>
        /// ReadWriteMultipleRegisters is counted as a write because it changes registers.
        /// </summary>
        private static bool IsWriteFunction(ModbusFunctionCode functionCode)
        {
            return functionCode is
                ModbusFunctionCode.WriteSingleCoil or
                ModbusFunctionCode.WriteSingleRegister or
                ModbusFunctionCode.WriteMultipleCoils or
                ModbusFunctionCode.WriteMultipleRegisters or
                ModbusFunctionCode.WriteFileRecord or
                ModbusFunctionCode.MaskWriteRegister or
                ModbusFunctionCode.ReadWriteMultipleRegisters;
        }

        /// <summary>
        /// For each of the 100 slots, reads the address slot in natural order; a value of 40001 or
        /// more is turned into a zero-based offset whose stored value is copied into the matching
        /// value slot. Anything else, or an offset beyond the span, sets the slot to 0.
        /// </summary>
        public void PerformVtBulkReading(byte unitId, bool enableLogging = false)
        {
            lock (_syncRoot)
            {
                EnsureServerRunning();

                if (!_unitIdentifiers.Contains(unitId))
                {
                    throw new ArgumentException($"Unit ID {unitId} not registered");
                }

                var span = _server!.GetHoldingRegisters(unitId);

                if (enableLogging)
                {
                    Console.WriteLine($"[VT Bulk Reading Unit {unitId}] Register span length: {span.Length}");
                }

                int copiedCount = 0;
                long valueWrites = 0; long valueSkips = 0;
                // Slots whose address or value index lies past the span are neither copied nor
                // zeroed, and only logged.
                for (int i = 0; i < VtBulkLength; i++)
                {
                    int addressIdx = VtBulkAddressesStart + i;
                    int valueIdx = VtBulkValuesStart + i;

                    if (addressIdx < span.Length && valueIdx < span.Length)
                    {
                        ushort addressRegister = (ushort)SwapEndian(span[addressIdx]);

                        if (addressRegister > 0 && addressRegister >= 40001)
                        {
                            // For example, 40028 in slot 0 gives offset 27, so span[27] is copied
                            // into offset 4957; 0 or 30001 zeroes that slot instead.
                            int realAddressOffset = addressRegister - 40001;

                            if (realAddressOffset >= 0 && realAddressOffset < span.Length)
                            {
                                // Copied in stored swapped form, so the value slot reads back the
                                // same natural value as its source without a second swap.
                                var sourceValue = span[realAddressOffset];
                                if (span[valueIdx] != sourceValue)
                                {
                                    span[valueIdx] = sourceValue;
                                    valueWrites++;
                                }
                                else
                                {
                                    valueSkips++;
                                }
                                copiedCount++;

                                if (enableLogging && i < 5)
                                {
                                    ushort sourceSwapped = (ushort)SwapEndian(sourceValue);
                                    Console.WriteLine($"  [Slot {i}] Address Register {44833 + i} contains address {addressRegister} -> " +
                                        $"Copied value {sourceSwapped} from register {addressRegister} to register {44958 + i}");
                                }
                            }
                            else
                            {
                                if (span[valueIdx] != 0)
                                {
                                    span[valueIdx] = 0;
                                    valueWrites++;
                                }
                                else
                                {
                                    valueSkips++;
                                }

                                if (enableLogging && i < 5)
                                {
                                    Console.WriteLine($"  [Slot {i}] Address {addressRegister} (offset {realAddressOffset}) is out of range (max {span.Length})");
                                }
                            }
                        }
                        else
                        {
                            if (span[valueIdx] != 0)
                            {
                                span[valueIdx] = 0;
                                valueWrites++;
                            }
                            else
                            {
                                valueSkips++;
                            }
                        }
                    }
                    else if (enableLogging && i < 5)
                    {
                        Console.WriteLine($"  [Slot {i}] Index out of bounds: addressIdx={addressIdx}, valueIdx={valueIdx}, span.Length={span.Length}");
                    }
                }
                Interlocked.Add(ref _bulkMirrorCandidateWriteCount, valueWrites + valueSkips);
                Interlocked.Add(ref _bulkMirrorAppliedWriteCount, valueWrites);
                Interlocked.Add(ref _bulkMirrorSkippedUnchangedWriteCount, valueSkips);

                // Update runs only when a slot actually changed, and under suppression so the
                // change handler does not run the mirror again.
                if (valueWrites > 0)
                    WithSuppressedRegistersChangedBulkMirror(() => _server.Update());

                if (enableLogging)
                {
                    Console.WriteLine($"[VT Bulk Reading Unit {unitId}] Completed: {copiedCount} values copied");
                }
            }
        }

        /// <summary>
        /// A second call returns at once. After disposal the start methods throw, while Stop can
        /// still be called and finds nothing to stop.
        /// </summary>
        public void Dispose()
        {
            lock (_lifecycle)
            {
                if (_disposed)
                {
                    return;
                }

                StopInternal();
                _disposed = true;
            }
        }

        /// <summary>
        /// Zeroes up to 10000 registers and drops pending writes and clear-fault commands for the
        /// unit. The callers wrap it in suppression so the Update is not taken for a client write.
        /// </summary>
        private void InitializeUnit(byte unitId)
        {
            if (_server == null) return;

            var span = _server.GetHoldingRegisters(unitId);
            var maxCount = Math.Min(span.Length, TotalHoldingRegisters);
            for (int i = 0; i < maxCount; i++)
            {
                span[i] = 0;
            }

            _pendingExternalRegisterWrites.Remove(unitId);
            _pendingClearFaultCommands.RemoveWhere(command => command.UnitId == unitId);
            _server.Update();
        }

        /// <summary>
        /// Handles registers changed by clients. Each changed offset outside the value table is
        /// journaled, timed, queued for ConsumePendingExternalRegisterWrites and forwarded; the
        /// mirror then runs once for the whole event.
        /// </summary>
        private void Server_RegistersChanged(object? sender, RegistersChangedEventArgs e)
        {
            lock (_syncRoot)
            {
                if (_server == null || _suppressRegistersChangedBulkMirror || e.Registers == null || e.Registers.Length == 0)
                {
                    return;
                }

                var span = _server.GetHoldingRegisters(e.UnitIdentifier);

                // The pending dictionary is created even if every register in the event is skipped
                // below.
                if (!_pendingExternalRegisterWrites.TryGetValue(e.UnitIdentifier, out var unitWrites))
                {
                    unitWrites = new Dictionary<int, ushort>();
                    _pendingExternalRegisterWrites[e.UnitIdentifier] = unitWrites;
                }

                foreach (var register in e.Registers)
                {
                    if (register >= 0 && register < span.Length)
                    {
                        // Value-table slots are mirror output, so client writes there are neither
                        // recorded nor forwarded.
                        if (register >= VtBulkValuesStart && register < VtBulkValuesStart + VtBulkLength)
                        {
                            continue;
                        }

                        ushort rawValue = (ushort)SwapEndian(span[register]);
                        WriteJournal.Record(e.UnitIdentifier, register, rawValue);
                        WriteTiming.Record(
                            new ModbusWriteTimingKey("compressors", e.UnitIdentifier, TelteRex.Models.RawModbusTable.HoldingRegister,
                                register, ModbusTimingOperation.Write),
                            rawValue);
                        unitWrites[register] = rawValue;
                        ushort integrationRawValue = rawValue;

                        // Units with no VT entry are treated as TT. For suction-pressure limit
                        // offsets the written value is converted to its readback form and stored
                        // back, while the journal and pending writes keep the value as written and
                        // the integration runtime gets the converted one.
                        if (!_vtWritePrivilegeStates.ContainsKey(e.UnitIdentifier) &&
                            TtSuctionPressureLimitCodec.IsRegisterOffset(register))
                        {
                            integrationRawValue = TtSuctionPressureLimitCodec.WriteToReadback(rawValue);
                            span[register] = (short)SwapEndian((short)integrationRawValue);
                        }

                        // A 1 written to offset 1894 or 7900 is queued as a clear-fault command
                        // for the consume methods.
                        if (rawValue == 1 && (register == 1894 || register == 7900))
                        {
                            _pendingClearFaultCommands.Add((e.UnitIdentifier, register));
                        }

                        _integrationRuntime?.QueueExternalWrite(
                            SystemPointFoundationService.GetCompressorDeviceId(e.UnitIdentifier),
                            register,
                            integrationRawValue,
                            $"compressor-unit-{e.UnitIdentifier}");
                        // A client writing the privilege register of a VT unit changes what
                        // ValidateClientRequest allows for that unit's next writes.
                        if (register == VtWritePrivilegeRegisterOffset &&
                            _vtWritePrivilegeStates.TryGetValue(e.UnitIdentifier, out var state) &&
                            state.IsVt)
                        {
                            _vtWritePrivilegeStates[e.UnitIdentifier] = state with
                            {
                                WritePrivilege = rawValue
                            };
                        }
                    }
                }

                // An event that touched only value-table slots skips the mirror; for registers
                // 4957 and 4958 nothing is recorded and nothing is mirrored.
                var shouldMirror = e.Registers.Any(register =>
                    register < VtBulkValuesStart ||
                    register >= VtBulkValuesStart + VtBulkLength);
                if (!shouldMirror)
                {
                    return;
                }

                PerformVtBulkReading(e.UnitIdentifier);
            }
        }

        /// <summary>
        /// Restores the previous value rather than false, so a nested call does not end the
        /// suppression of an enclosing one.
        /// </summary>
        private void WithSuppressedRegistersChangedBulkMirror(Action action)
        {
            var suppressed = _suppressRegistersChangedBulkMirror;
            _suppressRegistersChangedBulkMirror = true;
            try
            {
                action();
            }
            finally
            {
                _suppressRegistersChangedBulkMirror = suppressed;
            }
        }

        /// <summary>
        /// Registers each unit as a device, with current values in natural order. Its write-back
        /// callback updates the same unit through WriteHoldingRegisterRanges without queuing the
        /// values back to the runtime.
        /// </summary>
        private void AttachIntegrationRuntimeForUnits()
        {
            if (_integrationRuntime == null || _server == null)
            {
                return;
            }

            foreach (var unitId in _unitIdentifiers)
            {
                var deviceId = SystemPointFoundationService.GetCompressorDeviceId(unitId);
                var span = _server.GetHoldingRegisters(unitId);
                var initialValues = new ushort[TotalHoldingRegisters];
                for (int i = 0; i < initialValues.Length; i++)
                {
                    initialValues[i] = (ushort)SwapEndian(span[i]);
                }

                var capturedUnitId = unitId;
                _integrationRuntime.RegisterDevice(
                    deviceId,
                    TotalHoldingRegisters,
                    initialValues,
                    null,
                    ranges => WriteHoldingRegisterRanges(capturedUnitId, ranges,
                        performVtBulkReading: true, queueIntegrationObservation: false));
            }
        }

        /// <summary>
        /// Bumping the generation makes any pending TCP restart task give up. Closing happens after
        /// _syncRoot is released, so request validation and change events, which take that lock,
        /// are not kept waiting behind the shutdown.
        /// </summary>
        private void StopInternal()
        {
            lock (_syncRoot)
            {
                _tcpRestartGeneration++;
                DetachServer();
            }

            CloseDetachedServer();
        }

        /// <summary>
        /// Must be called under _syncRoot and followed by CloseDetachedServer. The timing channel
        /// is stopped even when no server is attached.
        /// </summary>
        private void DetachServer()
        {
            WriteTiming.StopChannel("compressors");
            // Detach resources while the caller owns _syncRoot, then close them outside it.
            if (_server == null)
            {
                _tcpAddress = null;
                _tcpPort = 0;
                _tcpCompressorCount = 0;
                return;
            }

            if (_integrationRuntime != null)
            {
                foreach (var unitId in _unitIdentifiers)
                {
                    _integrationRuntime.DetachPublisher(SystemPointFoundationService.GetCompressorDeviceId(unitId));
                }
            }

            // The handler is removed before the server moves to the closing slot, so the change
            // handler no longer receives its events.
            _server.RegistersChanged -= Server_RegistersChanged;
            _closingServer = _server;
            _closingPort = _rtuPort;
            _rtuPort = null;
            _server = null;
            _currentConnection = null;
            _tcpAddress = null;
            _tcpPort = 0;
            _tcpCompressorCount = 0;
            // All per-session unit state is dropped, so a later start begins empty.
            _unitIdentifiers.Clear();
            _pendingExternalRegisterWrites.Clear();
            _pendingClearFaultCommands.Clear();
            _vtWritePrivilegeStates.Clear();
        }

        /// <summary>
        /// The nested finally blocks make sure Dispose and the port close are still tried when Stop
        /// throws.
        /// </summary>
        private void CloseDetachedServer()
        {
            try
            {
                _closingServer?.Stop();
            }
            finally
            {
                try
                {
                    _closingServer?.Dispose();
                }
                finally
                {
                    _closingPort?.Close();
                }
            }

            _closingServer = null;
            _closingPort = null;
        }

        private void EnsureNotDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(CompressorsModbusServerService));
        }

        /// <summary>
        /// Guards the public read, write and mirror methods; a stopped or disposed service throws
        /// InvalidOperationException here.
        /// </summary>
        private void EnsureServerRunning()
        {
            if (_server == null)
            {
                throw new InvalidOperationException("Modbus server is not running.");
            }
        }

        /// <summary>
        /// Replaced through a with-expression when a client writes the privilege register, so
        /// stored entries are never mutated in place.
        /// </summary>
        private readonly record struct VtWritePrivilegeState(bool IsVt, ushort WritePrivilege);
    }
}
