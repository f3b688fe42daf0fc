/*
 * Runs a Modbus slave over TCP or RTU serial and keeps one unit's holding registers as a fixed
 * 42-register I/O map: analog outputs at 0–11, digital-output bit words at 12–13, temperatures at
 * 16–23, analog inputs at 25–32 and digital-input bit words at 33–35. Local callers write
 * engineering values (percent, °C, booleans), which are scaled, byte-swapped into the server's
 * register span and published. Client writes arrive through OnRegistersChanged and are recorded
 * for timing and queued to an optional integration runtime. Every state change goes through
 * _syncRoot, and SnapshotUpdated is raised only after the lock is released. A generation counter
 * lets Start and Stop calls cancel a pending TCP restart from error simulation.
 */
using FluentModbus;
using TelteRex.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace TelteRex.Services;

/// <summary>
/// Owns a FluentModbus server and maintains the simulator's canonical register map.
/// The lock serializes server startup/shutdown and all data-store mutations.
/// </summary>
public class ModbusServerService : IModbusServerService, IDisposable
{
    /// <summary>
    /// Unit id used when a caller does not pass one to StartTcp or StartRtu.
    /// </summary>
    private const byte DefaultUnitId = 1;
    /// <summary>
    /// Minimum span length the data store must offer; EnsureCapacity rejects anything shorter and
    /// InitializeDataStore zeroes exactly this many registers.
    /// </summary>
    private const int TotalHoldingRegisters = 42;
    private const int AnalogOutputStart = 0;
    private const int AnalogOutputCount = 12;
    private const int DigitalOutputCount = 12;
    /// <summary>
    /// Register 12 carries DO1–DO8 in bits 0–7 and register 13 carries DO9–DO12 in bits 0–3.
    /// </summary>
    private const int DigitalOutputRegister1 = 12;
    private const int DigitalOutputRegister2 = 13;
    private const int TemperatureStart = 16;
    private const int TemperatureCount = 8;
    private const int AnalogInputStart = 25;
    private const int AnalogInputCount = 8;
    private const int DigitalInputStart = 33;
    /// <summary>
    /// Three bit-packed words of 8 inputs each give the 24 digital inputs at registers 33, 34 and
    /// 35.
    /// </summary>
    private const int DigitalInputRegisters = 3;
    private const int DigitalInputCount = 24;
    /// <summary>
    /// Raw count for 100 % output: 50 % maps to 460 and 460 maps back to 50.00.
    /// </summary>
    private const double AnalogOutputScale = 920d;
    /// <summary>
    /// Analog inputs use raw = 6.6631 × value + 166.51, so 0 gives 167, 50 gives 499 and 100 gives
    /// 833.
    /// </summary>
    private const double AnalogInputSlope = 6.6631;
    private const double AnalogInputIntercept = 166.51;

    public ModbusConnectionType? CurrentConnection => _currentConnection;
    /// <summary>
    /// Uses the integration runtime's profile when one is attached and otherwise the local field,
    /// so both paths have to stay in step through SetTemperatureProfile.
    /// </summary>
    public IoTemperatureProfile TemperatureProfile => _integrationRuntime?.TemperatureProfile ?? _temperatureProfile;
    public bool CanChangeTemperatureProfile => !IsRunning && (_integrationRuntime?.CanChangeTemperatureProfile ?? true);
    /// <summary>
    /// Requesting the profile already in effect returns before any check, so it succeeds even while
    /// the server is running. Any other change requires a stopped server, a defined enum value, and
    /// is applied to both the runtime and the local field.
    /// </summary>
    public void SetTemperatureProfile(IoTemperatureProfile profile)
    {
        if (profile == TemperatureProfile) return;
        if (!CanChangeTemperatureProfile) throw new InvalidOperationException("Stop I/O communications before changing the temperature curve.");
        if (!Enum.IsDefined(profile)) throw new ArgumentOutOfRangeException(nameof(profile));
        _integrationRuntime?.SetTemperatureProfile(profile);
        _temperatureProfile = profile;
    }

    /// <summary>
    /// Reads _server with a volatile read rather than under _syncRoot, so health polling never
    /// waits on a running start, stop or write.
    /// </summary>
    public bool IsRunning => ModbusServerHealthSnapshot.IsListening(Volatile.Read(ref _server));
    internal bool IsUnitListening(byte unitId) => ModbusServerHealthSnapshot.IsListening(Volatile.Read(ref _server), unitId);
    public event EventHandler<ModbusDataSnapshot>? SnapshotUpdated;
    public event EventHandler<ModbusErrorSimulationHit>? ErrorSimulationInjected;
    public bool RequestDiagnosticsEnabled => _requestDiagnostics.IsEnabled;
    public void SetRequestDiagnosticsEnabled(bool enabled) => _requestDiagnostics.SetEnabled(enabled);
    public ModbusRequestDiagnosticBatch DrainRequestDiagnostics() => _requestDiagnostics.Drain();
    /// <summary>
    /// Each counter is read on its own without _syncRoot. A tick value of 0 means "none yet", so a
    /// missing session start is reported as the Unix epoch and a missing last request as null.
    /// </summary>
    public ModbusServerHealthSnapshot CaptureHealth()
    {
        var started = Volatile.Read(ref _sessionStartedUtcTicks);
        var last = Volatile.Read(ref _lastRequestUtcTicks);
        var running = IsRunning;
        var connection = CurrentConnection;
        return new(running, connection,
            started > 0 ? new DateTime(started, DateTimeKind.Utc) : DateTime.UnixEpoch,
            last > 0 ? new DateTime(last, DateTimeKind.Utc) : null,
            Interlocked.Read(ref _requestCount),
            Interlocked.Read(ref _rejectedRequestCount));
    }
    /// <summary>
    /// Guards _server, the register span, the connection fields and the restart generation.
    /// Snapshot events are raised outside it, so handlers can call back into this service.
    /// </summary>
    private readonly object _syncRoot = new();
    private readonly ModbusErrorSimulationRuntime _errorSimulation = new();
    private readonly ModbusRequestDiagnosticJournal _requestDiagnostics = new(16384);
    public ModbusWriteTimingService WriteTiming { get; } = new();
    private ModbusServer? _server;
    private IModbusRtuSerialPort? _rtuPort;
    private ModbusConnectionType? _currentConnection;
    private IPAddress? _tcpAddress;
    private int _tcpPort;
    private byte _unitIdentifier = DefaultUnitId;
    /// <summary>
    /// Incremented by every StartTcp, StartRtu, Stop and scheduled restart. A pending restart
    /// proceeds only if the value it captured is still current.
    /// </summary>
    private int _tcpRestartGeneration;
    private bool _disposed;
    /// <summary>
    /// While true, OnRegistersChanged skips timing and integration journaling, so register changes
    /// made by this class itself are not reported as external writes.
    /// </summary>
    private bool _suppressIntegrationWriteJournal;
    private readonly SystemIntegrationRuntimeService? _integrationRuntime;
    private long _requestCount;
    private long _rejectedRequestCount;
    private long _lastRequestUtcTicks;
    private long _sessionStartedUtcTicks;
    private IoTemperatureProfile _temperatureProfile;

    /// <summary>
    /// Without an integration runtime, the temperature profile lives only in _temperatureProfile
    /// and no external writes are queued.
    /// </summary>
    public ModbusServerService() { }
    protected ModbusServerService(SystemIntegrationRuntimeService integrationRuntime)
    {
        _integrationRuntime = integrationRuntime ?? throw new ArgumentNullException(nameof(integrationRuntime));
    }

    public void ConfigureErrorSimulation(ModbusErrorSimulationRule? rule) => _errorSimulation.Configure(rule);

    /// <summary>
    /// Bumping the generation first abandons any pending TCP restart, and StopInternal tears down
    /// whichever server (TCP or RTU) was running. Field assignment order matters: _unitIdentifier
    /// must be set before StartWriteTiming, which keys its points by it. The store is then zeroed
    /// without journaling before the integration runtime is given the initial words.
    /// </summary>
    public void StartTcp(IPAddress address, int port, byte unitIdentifier = DefaultUnitId)
    {
        lock (_syncRoot)
        {
            EnsureNotDisposed();
            _tcpRestartGeneration++;
            StopInternal();
            var tcpServer = new ModbusTcpServer
            {
                EnableRaisingEvents = true,
                AlwaysRaiseChangedEvent = true
            };
            // Every client request passes through ValidateClientRequest for counting, diagnostics
            // and simulated errors before the server acts on it.
            tcpServer.RequestValidator = ValidateClientRequest;
            tcpServer.RequestInterception = (unit, function, address, count) =>
                PlantFaultInjectionBus.Shared.Intercept("water-loop-io", unit, function, address, count);
            tcpServer.RegistersChanged += OnRegistersChanged;
            tcpServer.ReadCompleted += OnReadCompleted;
            tcpServer.AddUnit(unitIdentifier);
            try
            {
                tcpServer.Start(new IPEndPoint(address, port));
            }
            catch (Exception ex) when (CommunicationChannelResources.IsResourceError(ex))
            {
                tcpServer.Dispose();
                throw CommunicationChannelResources.OpenFailure("Live Equipment / I/O", $"{address}:{port}", ex);
            }
            _server = tcpServer;
            _unitIdentifier = unitIdentifier;
            _currentConnection = ModbusConnectionType.Tcp;
            _tcpAddress = address;
            _tcpPort = port;
            StartWriteTiming($"TCP {address}:{port}");
            ResetTransportHealth();
            InitializeDataStoreWithoutJournaling();
            AttachIntegrationRuntime();
        }
        // Raised after the lock is released so subscribers run without holding _syncRoot.
        RaiseSnapshot();
    }

    /// <summary>
    /// Follows the same sequence as StartTcp, with the serial port wrapped for FluentModbus. The
    /// port name is checked with CommunicationChannelResources before any port object is created.
    /// </summary>
    public void StartRtu(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits, byte unitIdentifier = DefaultUnitId)
    {
        lock (_syncRoot)
        {
            EnsureNotDisposed();
            _tcpRestartGeneration++;
            StopInternal();
            CommunicationChannelResources.RequireSerial("Live Equipment / I/O", portName);
            var serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            var rtuPort = new ModbusRtuSerialPort(serialPort);
            var rtuServer = new ModbusRtuServer(unitIdentifier)
            {
                EnableRaisingEvents = true,
                AlwaysRaiseChangedEvent = true
            };
            rtuServer.RequestValidator = ValidateClientRequest;
            rtuServer.RequestInterception = (unit, function, address, count) =>
                PlantFaultInjectionBus.Shared.Intercept("water-loop-io", unit, function, address, count);
            rtuServer.RegistersChanged += OnRegistersChanged;
            rtuServer.ReadCompleted += OnReadCompleted;
            try
            {
                rtuServer.Start(rtuPort);
            }
            catch (Exception ex) when (CommunicationChannelResources.IsResourceError(ex))
            {
                // Both the server and the SerialPort are disposed here because neither has been
                // stored in a field yet.
                rtuServer.Dispose();
                serialPort.Dispose();
                throw CommunicationChannelResources.OpenFailure("Live Equipment / I/O", portName, ex);
            }
            _server = rtuServer;
            _unitIdentifier = unitIdentifier;
            _rtuPort = rtuPort;
            _currentConnection = ModbusConnectionType.Rtu;
            // Clearing the TCP endpoint makes ScheduleTcpRestart return early, so reconnect
            // simulations do nothing on RTU.
            _tcpAddress = null;
            _tcpPort = 0;
            StartWriteTiming($"RTU {portName} · {baudRate}");
            ResetTransportHealth();
            InitializeDataStoreWithoutJournaling();
            AttachIntegrationRuntime();
        }
        RaiseSnapshot();
    }

    /// <summary>
    /// The generation bump stops a restart that is waiting out its offline delay from bringing the
    /// server back after an explicit stop.
    /// </summary>
    public void Stop()
    {
        lock (_syncRoot)
        {
            _tcpRestartGeneration++;
            StopInternal();
        }
    }

    /// <summary>
    /// Unlike RaiseSnapshot, this throws when no server is running instead of returning quietly.
    /// </summary>
    public ModbusDataSnapshot ReadSnapshot()
    {
        lock (_syncRoot)
        {
            EnsureServerRunning();
            var registers = GetHoldingRegisterSpan();
            EnsureCapacity(registers);
            return BuildSnapshot(registers);
        }
    }
    /// <summary>
    /// Used as the integration runtime's write-back callback (see AttachIntegrationRuntime).
    /// Offsets outside the span are skipped silently, for example a range starting at 40 with three
    /// values writes only 40 and 41. Each value is cast to short and byte-swapped into the span.
    /// Journaling is suppressed during Update so these values are not queued back to the runtime as
    /// external writes.
    /// </summary>
    public void WriteHoldingRegisterRanges(IReadOnlyList<RegisterWriteRange> ranges)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        lock (_syncRoot)
        {
            EnsureServerRunning();
            var registers = GetHoldingRegisterSpan();
            EnsureCapacity(registers);
            foreach (var range in ranges)
                for (var i = 0; i < range.Values.Length; i++)
                {
                    var offset = range.StartOffset + i;
                    if ((uint)offset < (uint)registers.Length)
                        registers[offset] = SwapEndian((short)range.Values[i]);
                }
            _suppressIntegrationWriteJournal = true;
            try { _server!.Update(); } finally { _suppressIntegrationWriteJournal = false; }
        }
        RaiseSnapshot();
    }
    /// <summary>
    /// The channel index is also the register address, since analog outputs start at 0. The percent
    /// is clamped to 0–100, so 150 writes 920.
    /// </summary>
    public void WriteAnalogOutput(int channel, double percent)
    {
        lock (_syncRoot)
        {
            EnsureServerRunning();
            ValidateChannel(nameof(channel), channel, AnalogOutputCount);
            var registers = GetHoldingRegisterSpan();
            EnsureCapacity(registers);
            registers[channel] = SwapEndian(ToRawPercent(percent));
            _server!.Update();
        }

        RaiseSnapshot();
    }

    /// <summary>
    /// Only the first min(Count, 12) registers are written, and any outputs beyond the list keep
    /// their current values.
    /// </summary>
    public void WriteAnalogOutputs(IReadOnlyList<double> percents)
    {
        ArgumentNullException.ThrowIfNull(percents);

        lock (_syncRoot)
        {
            EnsureServerRunning();
            var registers = GetHoldingRegisterSpan();
            EnsureCapacity(registers);

            var count = Math.Min(percents.Count, AnalogOutputCount);
            for (var i = 0; i < count; i++)
                registers[i] = SwapEndian(ToRawPercent(percents[i]));

            _server!.Update();
        }

        RaiseSnapshot();
    }

    /// <summary>
    /// Decodes all 12 output bits, changes one, then re-encodes both words, so the other 11 outputs
    /// keep their state.
    /// </summary>
    public void WriteDigitalOutput(int channel, bool state)
    {
        lock (_syncRoot)
        {
            EnsureServerRunning();
            ValidateChannel(nameof(channel), channel, DigitalOutputCount);
            var registers = GetHoldingRegisterSpan();
            EnsureCapacity(registers);
            var outputs = DecodeDigitalOutputs(registers);
            outputs[channel] = state;
            EncodeDigitalOutputs(registers, outputs);
            _server!.Update();
        }

        RaiseSnapshot();
    }

    /// <summary>
    /// Builds a fresh 12-element array, so outputs not covered by a shorter list are cleared to
    /// false rather than left as they were.
    /// </summary>
    public void WriteDigitalOutputs(IReadOnlyList<bool> states)
    {
        ArgumentNullException.ThrowIfNull(states);

        lock (_syncRoot)
        {
            EnsureServerRunning();
            var registers = GetHoldingRegisterSpan();
            EnsureCapacity(registers);
            var outputs = new bool[DigitalOutputCount];
            var count = Math.Min(outputs.Length, states.Count);
            for (var i = 0; i < count; i++)
                outputs[i] = states[i];

            EncodeDigitalOutputs(registers, outputs);
            _server!.Update();
        }

        RaiseSnapshot();
    }

    /// <summary>
    /// The raw value is captured inside the lock and queued to the integration runtime after it is
    /// released. The host-order word is queued, not the swapped value stored in the span.
    /// </summary>
    public void WriteTemperatureInput(int channel, double value)
    {
        short sentRaw;
        lock (_syncRoot)
        {
            EnsureServerRunning();
            ValidateChannel(nameof(channel), channel, TemperatureCount);
            var registers = GetHoldingRegisterSpan();
            EnsureCapacity(registers);
            sentRaw = ToTemperatureRaw(value);
            registers[TemperatureStart + channel] = SwapEndian(sentRaw);
            _server!.Update();
        }
        _integrationRuntime?.QueueExternalWrite(SystemPointFoundationService.IoDeviceId,
            TemperatureStart + channel, (ushort)sentRaw,
            $"io-simulation-{_unitIdentifier}");
        RaiseSnapshot();
    }

    /// <summary>
    /// An input of 50 is encoded as 499 at register 25 + channel, and 499 is what the integration
    /// runtime receives.
    /// </summary>
    public void WriteAnalogInput(int channel, double value)
    {
        short sentRaw;
        lock (_syncRoot)
        {
            EnsureServerRunning();
            ValidateChannel(nameof(channel), channel, AnalogInputCount);
            var registers = GetHoldingRegisterSpan();
            EnsureCapacity(registers);
            sentRaw = ToAnalogInputRaw(value);
            registers[AnalogInputStart + channel] = SwapEndian(sentRaw);
            _server!.Update();
        }
        _integrationRuntime?.QueueExternalWrite(SystemPointFoundationService.IoDeviceId,
            AnalogInputStart + channel, (ushort)sentRaw,
            $"io-simulation-{_unitIdentifier}");
        RaiseSnapshot();
    }

    /// <summary>
    /// Only the first min(Count, 8) channels are written and queued. Remaining channels keep their
    /// previous registers.
    /// </summary>
    public void WriteAnalogInputs(IReadOnlyList<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        ushort[] sentRawValues;
        lock (_syncRoot)
        {
            EnsureServerRunning();
            var registers = GetHoldingRegisterSpan();
            EnsureCapacity(registers);
            var count = Math.Min(values.Count, AnalogInputCount);
            sentRawValues = new ushort[count];
            for (var i = 0; i < count; i++)
            {
                var raw = ToAnalogInputRaw(values[i]);
                sentRawValues[i] = (ushort)raw;
                registers[AnalogInputStart + i] = SwapEndian(raw);
            }

            _server!.Update();
        }

        for (var i = 0; i < sentRawValues.Length; i++)
            _integrationRuntime?.QueueExternalWrite(SystemPointFoundationService.IoDeviceId,
                AnalogInputStart + i, sentRawValues[i],
                $"io-simulation-{_unitIdentifier}");
        RaiseSnapshot();
    }

    /// <summary>
    /// Computed before channel validation, but a channel that passes validation (0–23) always lands
    /// on register 33–35. For example, channel 10 gives register 34, bit 2.
    /// </summary>
    public void WriteDigitalInput(int channel, bool state)
    {
        var registerOffset = DigitalInputStart + (channel / 8);
        ushort sentRaw;
        lock (_syncRoot)
        {
            EnsureServerRunning();
            ValidateChannel(nameof(channel), channel, DigitalInputCount);
            var registers = GetHoldingRegisterSpan();
            EnsureCapacity(registers);
            var inputs = DecodeDigitalInputs(registers);
            inputs[channel] = state;
            EncodeDigitalInputs(registers, inputs);
            // Swapping back yields the host-order word for the whole 8-input group, which is what
            // the runtime receives for that register.
            sentRaw = (ushort)SwapEndian(registers[registerOffset]);
            _server!.Update();
        }
        _integrationRuntime?.QueueExternalWrite(SystemPointFoundationService.IoDeviceId,
            registerOffset, sentRaw, $"io-simulation-{_unitIdentifier}");
        RaiseSnapshot();
    }

    /// <summary>
    /// Inputs missing from a shorter list are cleared to false. All three packed words are queued
    /// to the runtime, even the ones that did not change.
    /// </summary>
    public void WriteDigitalInputs(IReadOnlyList<bool> states)
    {
        ArgumentNullException.ThrowIfNull(states);

        ushort[] sentRawValues;
        lock (_syncRoot)
        {
            EnsureServerRunning();
            var registers = GetHoldingRegisterSpan();
            EnsureCapacity(registers);
            var inputs = new bool[DigitalInputCount];
            var count = Math.Min(inputs.Length, states.Count);
            for (var i = 0; i < count; i++)
                inputs[i] = states[i];

            EncodeDigitalInputs(registers, inputs);
            sentRawValues = new ushort[DigitalInputRegisters];
            for (var i = 0; i < sentRawValues.Length; i++)
                sentRawValues[i] = (ushort)SwapEndian(registers[DigitalInputStart + i]);
            _server!.Update();
        }

        for (var i = 0; i < sentRawValues.Length; i++)
            _integrationRuntime?.QueueExternalWrite(SystemPointFoundationService.IoDeviceId,
                DigitalInputStart + i, sentRawValues[i], $"io-simulation-{_unitIdentifier}");
        RaiseSnapshot();
    }

    /// <summary>
    /// The early check runs without the lock, but the flag is only set under _syncRoot after
    /// StopInternal. A second call that gets past the check just repeats a harmless stop.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        lock (_syncRoot)
        {
            StopInternal();
            _disposed = true;
        }
    }
    /// <summary>
    /// Only read requests for the active unit are recorded, one read-timing entry per returned
    /// register, addressed from StartingAddress upward.
    /// </summary>
    private void OnReadCompleted(object? sender, ReadCompletedEventArgs e)
    {
        if (e.UnitIdentifier != _unitIdentifier || e.FunctionCode is not (ModbusFunctionCode.ReadHoldingRegisters
            or ModbusFunctionCode.ReadWriteMultipleRegisters))
            return;

        for (var i = 0; i < e.Values.Length; i++)
            WriteTiming.Record(new ModbusWriteTimingKey("io", e.UnitIdentifier,
                RawModbusTable.HoldingRegister, e.StartingAddress + i, ModbusTimingOperation.Read), e.Values[i]);
    }

    /// <summary>
    /// Only client changes to the active unit are journaled. Each changed address within the span
    /// gets a write-timing entry and an external write tagged "io-unit-&lt;id&gt;". The server is
    /// re-checked under the lock because a stop may run between the first check and acquiring it. A
    /// snapshot is raised even when journaling is suppressed.
    /// </summary>
    private void OnRegistersChanged(object? sender, RegistersChangedEventArgs e)
    {
        if (_server is null || e.UnitIdentifier != _unitIdentifier)
            return;

        if (!_suppressIntegrationWriteJournal && e.Registers is { Length: > 0 })
            lock (_syncRoot)
            {
                if (_server is null) return;
                var registers = GetHoldingRegisterSpan();
                foreach (var address in e.Registers)
                {
                    if ((uint)address >= (uint)registers.Length) continue;
                    WriteTiming.Record(new ModbusWriteTimingKey("io", e.UnitIdentifier,
                        RawModbusTable.HoldingRegister, address, ModbusTimingOperation.Write),
                        (ushort)SwapEndian(registers[address]));
                    _integrationRuntime?.QueueExternalWrite(SystemPointFoundationService.IoDeviceId, address,
                        (ushort)SwapEndian(registers[address]), $"io-unit-{e.UnitIdentifier}");
                }
            }
        RaiseSnapshot();
    }

    /// <summary>
    /// Called by the server for each incoming request, outside _syncRoot. That is why the counters
    /// use Interlocked and the diagnostics duration is measured with Stopwatch ticks only when
    /// diagnostics are enabled. The injection event fires before the side effects, so subscribers
    /// see a hit before any delay or restart happens.
    /// </summary>
    private ModbusExceptionCode ValidateClientRequest(byte unitIdentifier, ModbusFunctionCode functionCode,
        ushort startingAddress, ushort countOrValue)
    {
        var now = DateTime.UtcNow;
        var diagnosticsEnabled = _requestDiagnostics.IsEnabled;
        var diagnosticStarted = diagnosticsEnabled ? Stopwatch.GetTimestamp() : 0L;
        var error = _errorSimulation.ValidateRequest(
            unitIdentifier,
            functionCode,
            startingAddress,
            countOrValue,
            out var hit);

        if (hit is not null)
        {
            ErrorSimulationInjected?.Invoke(this, hit);
            ApplyErrorSimulationSideEffects(hit);
        }
        Interlocked.Increment(ref _requestCount);
        Interlocked.Exchange(ref _lastRequestUtcTicks, now.Ticks);
        // Any result other than OK counts as rejected, whether it comes from the error simulation
        // rule or elsewhere.
        if (error != ModbusExceptionCode.OK)
            Interlocked.Increment(ref _rejectedRequestCount);
        if (diagnosticsEnabled)
            _requestDiagnostics.Record(now, "io", _currentConnection, unitIdentifier, functionCode,
                startingAddress, countOrValue, error,
                Stopwatch.GetElapsedTime(diagnosticStarted).TotalMicroseconds);
        return error;
    }
    /// <summary>
    /// Called on StartTcp and StartRtu but not on RestartTcpInternal, so counters carry across
    /// simulated reconnects.
    /// </summary>
    private void ResetTransportHealth()
    {
        Interlocked.Exchange(ref _requestCount, 0);
        Interlocked.Exchange(ref _rejectedRequestCount, 0);
        Interlocked.Exchange(ref _lastRequestUtcTicks, 0);
        Interlocked.Exchange(ref _sessionStartedUtcTicks, DateTime.UtcNow.Ticks);
    }
    /// <summary>
    /// Replaces any previous timing configuration. Registers 0–13 are registered as output write
    /// points named AO1–AO12, DO1–8 and DO9–12. Temperatures, analog inputs and the three DI words
    /// are registered as input read points; for example, register 34 is named "DI9–16".
    /// </summary>
    private void StartWriteTiming(string channel)
    {
        WriteTiming.ClearConfiguration();
        var points = new List<ModbusWriteTimingPoint>();
        void AddInput(int offset, string name) =>
            points.Add(new ModbusWriteTimingPoint(new ModbusWriteTimingKey("io", _unitIdentifier,
                RawModbusTable.HoldingRegister, offset, ModbusTimingOperation.Read), channel, "IO", name,
                ModbusWritePointKind.Input, 1));
        for (var register = 0; register <= DigitalOutputRegister2; register++)
            points.Add(new ModbusWriteTimingPoint(new ModbusWriteTimingKey("io", _unitIdentifier,
                RawModbusTable.HoldingRegister, register, ModbusTimingOperation.Write), channel, "IO",
                register < AnalogOutputCount ? $"AO{register + 1}" :
                register == DigitalOutputRegister1 ? "DO1–8" : "DO9–12",
                ModbusWritePointKind.Output, 1));
        for (var i = 0; i < TemperatureCount; i++) AddInput(TemperatureStart + i, $"T{i + 1}");
        for (var i = 0; i < AnalogInputCount; i++) AddInput(AnalogInputStart + i, $"AI{i + 1}");
        for (var i = 0; i < DigitalInputRegisters; i++) AddInput(DigitalInputStart + i, $"DI{i * 8 + 1}–{i * 8 + 8}");
        WriteTiming.ConfigureUnit("io", _unitIdentifier, points);
        WriteTiming.StartChannel("io");
    }

    /// <summary>
    /// The sleep blocks the thread that is validating the request, which holds back that client's
    /// response by DelayMilliseconds. For reconnect actions, the same delay is reused as the
    /// offline time.
    /// </summary>
    private void ApplyErrorSimulationSideEffects(ModbusErrorSimulationHit hit)
    {
        if (hit.Action == ModbusErrorSimulationAction.ExceptionResponse ||
            hit.Action == ModbusErrorSimulationAction.DelayedResponse)
        {
            if (hit.DelayMilliseconds > 0)
                System.Threading.Thread.Sleep(hit.DelayMilliseconds);
        }

        if (ModbusErrorSimulationOptions.UsesTcpReconnect(hit.Action))
            ScheduleTcpRestart(hit.DelayMilliseconds);
    }

    /// <summary>
    /// Runs in two phases. Under the lock it captures the endpoint and claims a new generation,
    /// which also abandons any earlier scheduled restart. A background task then stops the server,
    /// waits, and restarts it with the saved registers, but only if nothing has started, stopped or
    /// rescheduled in between.
    /// </summary>
    private void ScheduleTcpRestart(int offlineMilliseconds)
    {
        int generation;
        IPAddress address;
        int port;
        byte unitIdentifier;

        lock (_syncRoot)
        {
            if (_server is null ||
                _currentConnection != ModbusConnectionType.Tcp ||
                _tcpAddress is null)
            {
                return;
            }

            address = _tcpAddress;
            port = _tcpPort;
            unitIdentifier = _unitIdentifier;
            generation = ++_tcpRestartGeneration;
        }

        _ = Task.Run(async () =>
        {
            // A short pause before tearing down the server, taken outside the lock.
            await Task.Delay(25).ConfigureAwait(false);

            short[] registerSnapshot;
            lock (_syncRoot)
            {
                if (_disposed || _server is null ||
                    _currentConnection != ModbusConnectionType.Tcp ||
                    generation != _tcpRestartGeneration)
                {
                    return;
                }

                // Copied before StopInternal disposes the server so the register contents survive
                // the offline period.
                registerSnapshot = GetHoldingRegisterSpan().ToArray();
                StopInternal();
            }

            if (offlineMilliseconds > 0)
                await Task.Delay(offlineMilliseconds).ConfigureAwait(false);

            lock (_syncRoot)
            {
                // A non-null server here means someone else started one, and a changed generation
                // means a Stop or Start ran in between. Either way the restart is abandoned.
                if (_disposed || _server is not null || generation != _tcpRestartGeneration)
                    return;

                RestartTcpInternal(address, port, unitIdentifier, registerSnapshot);
            }

            RaiseSnapshot();
        });
    }

    /// <summary>
    /// Must be called under _syncRoot with no server active. Transport health is not reset, and the
    /// restored registers are written with journaling suppressed so the restore is not reported as
    /// client writes. AttachIntegrationRuntime is needed again because StopInternal detached the
    /// publisher.
    /// </summary>
    private void RestartTcpInternal(IPAddress address, int port, byte unitIdentifier, short[] registerSnapshot)
    {
        var tcpServer = new ModbusTcpServer
        {
            EnableRaisingEvents = true,
            AlwaysRaiseChangedEvent = true
        };
        tcpServer.RequestValidator = ValidateClientRequest;
        tcpServer.RequestInterception = (unit, function, address, count) =>
            PlantFaultInjectionBus.Shared.Intercept("water-loop-io", unit, function, address, count);
        tcpServer.RegistersChanged += OnRegistersChanged;
        tcpServer.ReadCompleted += OnReadCompleted;
        tcpServer.AddUnit(unitIdentifier);
        tcpServer.Start(new IPEndPoint(address, port));

        _server = tcpServer;
        _unitIdentifier = unitIdentifier;
        _currentConnection = ModbusConnectionType.Tcp;
        _tcpAddress = address;
        _tcpPort = port;
        StartWriteTiming($"TCP {address}:{port}");

        var registers = GetHoldingRegisterSpan();
        EnsureCapacity(registers);
        // Copies at most the shorter of the snapshot and the new span.
        registerSnapshot.AsSpan(0, Math.Min(registerSnapshot.Length, registers.Length)).CopyTo(registers);
        _suppressIntegrationWriteJournal = true;
        try { _server.Update(); } finally { _suppressIntegrationWriteJournal = false; }
        AttachIntegrationRuntime();
    }

    /// <summary>
    /// Zeroes only the first 42 registers, then calls Update.
    /// </summary>
    private void InitializeDataStore()
    {
        var registers = GetHoldingRegisterSpan();
        EnsureCapacity(registers);

        for (var i = 0; i < TotalHoldingRegisters; i++)
            registers[i] = 0;

        _server!.Update();
    }

    private void InitializeDataStoreWithoutJournaling()
    {
        _suppressIntegrationWriteJournal = true;
        try
        {
            InitializeDataStore();
        }
        finally
        {
            _suppressIntegrationWriteJournal = false;
        }
    }

    /// <summary>
    /// Hands the runtime a host-order copy of all 42 registers, plus WriteHoldingRegisterRanges as
    /// the path for writing back into this device.
    /// </summary>
    private void AttachIntegrationRuntime()
    {
        if (_integrationRuntime is null || _server is null)
            return;

        var registers = GetHoldingRegisterSpan();
        var words = new ushort[TotalHoldingRegisters];
        for (var i = 0; i < words.Length; i++)
            words[i] = (ushort)SwapEndian(registers[i]);

        _integrationRuntime.RegisterDevice(SystemPointFoundationService.IoDeviceId,
            TotalHoldingRegisters, words, null, WriteHoldingRegisterRanges);
    }

    /// <summary>
    /// Returns the server's own register storage for the active unit, so writes into it change what
    /// clients read. It must only be used under _syncRoot while the server is alive.
    /// </summary>
    private Span<short> GetHoldingRegisterSpan()
    {
        EnsureServerRunning();
        return _server!.GetHoldingRegisters(_unitIdentifier);
    }

    /// <summary>
    /// Also the cleanup path when nothing is running, in which case only the timing channel and TCP
    /// fields are reset. Handlers are unsubscribed before Stop so the server being torn down
    /// delivers no more events here. The integration publisher is detached first.
    /// </summary>
    private void StopInternal()
    {
        WriteTiming.StopChannel("io");
        if (_server is null)
        {
            _tcpAddress = null;
            _tcpPort = 0;
            return;
        }
        _integrationRuntime?.DetachPublisher(SystemPointFoundationService.IoDeviceId);
        _server.RegistersChanged -= OnRegistersChanged;
        _server.ReadCompleted -= OnReadCompleted;
        _server.Stop();
        _server.Dispose();
        _server = null;
        _currentConnection = null;
        _tcpAddress = null;
        _tcpPort = 0;
        _rtuPort?.Close();
        _rtuPort = null;
    }

    private static void EnsureCapacity(Span<short> registers)
    {
        if (registers.Length < TotalHoldingRegisters)
        {
            throw new InvalidOperationException(
                $"Data store provides {registers.Length} holding registers but at least {TotalHoldingRegisters} are required.");
        }
    }

    private void EnsureNotDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ModbusServerService));
    }

    private void EnsureServerRunning()
    {
        if (_server is null)
            throw new InvalidOperationException("Modbus server is not running.");
    }

    /// <summary>
    /// Channels are zero-based: the valid range is 0 to maxCount − 1.
    /// </summary>
    private static void ValidateChannel(string name, int channel, int maxCount)
    {
        if (channel < 0 || channel >= maxCount)
            throw new ArgumentOutOfRangeException(name);
    }

    /// <summary>
    /// Returns without raising anything when the server has already stopped, so callers can invoke
    /// it after releasing the lock without re-checking.
    /// </summary>
    private void RaiseSnapshot()
    {
        ModbusDataSnapshot snapshot;

        lock (_syncRoot)
        {
            if (_server is null)
                return;

            var registers = GetHoldingRegisterSpan();
            EnsureCapacity(registers);
            snapshot = BuildSnapshot(registers);
        }

        SnapshotUpdated?.Invoke(this, snapshot);
    }

    /// <summary>
    /// Every register is swapped to host order before conversion, and the temperature values depend
    /// on the profile in effect when the snapshot is built.
    /// </summary>
    private ModbusDataSnapshot BuildSnapshot(Span<short> registers)
    {
        var analogOutputs = new double[AnalogOutputCount];
        for (var i = 0; i < AnalogOutputCount; i++)
            analogOutputs[i] = ToPercent(SwapEndian(registers[i]));

        var digitalOutputs = DecodeDigitalOutputs(registers);

        var temperatures = new double[TemperatureCount];
        for (var i = 0; i < TemperatureCount; i++)
            temperatures[i] = FromTemperatureRaw(SwapEndian(registers[TemperatureStart + i]));

        var analogInputs = new double[AnalogInputCount];
        for (var i = 0; i < AnalogInputCount; i++)
            analogInputs[i] = FromAnalogInputRaw(SwapEndian(registers[AnalogInputStart + i]));

        var digitalInputs = DecodeDigitalInputs(registers);

        return new ModbusDataSnapshot(analogOutputs, digitalOutputs, temperatures, analogInputs, digitalInputs);
    }

    /// <summary>
    /// Bit i of the word sets target[startIndex + i]. The count is cut to fit target, so the array
    /// bounds are never exceeded.
    /// </summary>
    private static void DecodeBits(short registerValue, bool[] target, int startIndex, int count)
    {
        var bits = (ushort)registerValue;
        var safeCount = Math.Min(count, target.Length - startIndex);
        for (var i = 0; i < safeCount; i++)
        {
            target[startIndex + i] = (bits & (1 << i)) != 0;
        }
    }

    /// <summary>
    /// Register 12 fills DO1–DO8 and only the low 4 bits of register 13 fill DO9–DO12.
    /// </summary>
    private bool[] DecodeDigitalOutputs(Span<short> registers)
    {
        var values = new bool[DigitalOutputCount];
        var first = SwapEndian(registers[DigitalOutputRegister1]);
        var second = SwapEndian(registers[DigitalOutputRegister2]);
        DecodeBits(first, values, 0, 8);
        DecodeBits(second, values, 8, 4);
        return values;
    }

    private bool[] DecodeDigitalInputs(Span<short> registers)
    {
        var values = new bool[DigitalInputCount];
        for (var register = 0; register < DigitalInputRegisters; register++)
        {
            var registerValue = SwapEndian(registers[DigitalInputStart + register]);
            DecodeBits(registerValue, values, register * 8, 8);
        }

        return values;
    }

    private void EncodeDigitalOutputs(Span<short> registers, IReadOnlyList<bool> states)
    {
        var first = EncodeBits(states, 0, 8);
        var second = EncodeBits(states, 8, 4);
        registers[DigitalOutputRegister1] = SwapEndian(first);
        registers[DigitalOutputRegister2] = SwapEndian(second);
    }

    private void EncodeDigitalInputs(Span<short> registers, IReadOnlyList<bool> states)
    {
        for (var register = 0; register < DigitalInputRegisters; register++)
        {
            var startIndex = register * 8;
            var value = EncodeBits(states, startIndex, 8);
            registers[DigitalInputStart + register] = SwapEndian(value);
        }
    }

    /// <summary>
    /// When states is shorter than startIndex + count, the missing bits are 0. If startIndex is
    /// beyond the list, safeCount is negative and the word is 0. For example, states
    /// true,false,true gives 0b101 = 5.
    /// </summary>
    private short EncodeBits(IReadOnlyList<bool> states, int startIndex, int count)
    {
        ushort value = 0;
        var safeCount = Math.Min(count, states.Count - startIndex);
        for (var i = 0; i < safeCount; i++)
            if (states[startIndex + i])
                value |= (ushort)(1 << i);

        return (short)value;
    }

    /// <summary>
    /// Example: raw 306 gives 306 / 920 × 100 = 33.26.
    /// </summary>
    private static double ToPercent(short raw) =>
        Math.Round(raw / AnalogOutputScale * 100.0, 2);

    private static short ToRawPercent(double percent) =>
        (short)Math.Round(Math.Clamp(percent, 0, 100) / 100.0 * AnalogOutputScale);

    private double FromTemperatureRaw(short raw) =>
        IoRegisterCodec.DecodeTemperatureCelsius((ushort)raw, TemperatureProfile);

    private short ToTemperatureRaw(double celsius) =>
        (short)IoRegisterCodec.EncodeTemperatureCelsius(celsius, TemperatureProfile);

    /// <summary>
    /// Raw values below 166.51 decode to 0 and values above 833 decode to 100. Example: raw 500
    /// decodes to (500 − 166.51) / 6.6631 ≈ 50.05.
    /// </summary>
    private static double FromAnalogInputRaw(short raw) =>
        Math.Round(Math.Clamp((raw - AnalogInputIntercept) / AnalogInputSlope, 0.0, 100.0), 2);

    private static short ToAnalogInputRaw(double value)
    {
        var clamped = Math.Clamp(value, 0.0, 100.0);
        // The outer clamp keeps the rounded result inside short's range, although the clamped
        // input already limits it to 167–833.
        return (short)Math.Clamp(Math.Round(AnalogInputSlope * clamped
            + AnalogInputIntercept), short.MinValue, short.MaxValue);
    }

    /// <summary>
    /// Exchanges the two bytes of a 16-bit word, for example 0x1234 becomes 0x3412. Masking the
    /// right shift stops sign bits leaking in for negative values, so 0x8001 becomes 0x0180.
    /// Applying it twice returns the original value.
    /// </summary>
    private static short SwapEndian(short value) =>
        (short)(((value << 8) | ((value >> 8) & 0xFF)));
}
