/*
 * Polls a Modbus TCP controller for one holding register that holds the module-enable state, and
 * publishes that state as a command value on the shared signal registry. The constructor validates
 * the endpoint, claims the registry writer for the signal and publishes the initial "Waiting for
 * controller" sample. Start runs a background loop that connects, writes any pending
 * standalone-test setpoint, reads the register every 500 ms and stores each result in `_latest`.
 * Apply, which Execute calls every integration cycle, publishes `_latest` only when the worker has
 * stored a new sample. Stop fails any active test and waits for its release, then ends the loop,
 * publishes a Disabled null value and gives up the writer claim.
 */
using System.IO;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Performs the controller-owned digital-input transaction for the module-enable
/// TCP endpoint. The application is always the client so no extra inbound listener is needed.
/// </summary>
internal sealed class ModuleEnableProtocolInput : ISystemIntegrationNode, IDisposable
{
    private readonly ModuleEnableTcpEndpoint _endpoint;
    private readonly SystemSignalRegistry _signals;
    private readonly object _gate = new();
    private readonly string _writer;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Initial sample, published by the constructor's Apply call, so the signal reads Disabled
    /// until the first successful read.
    /// </summary>
    private Sample _latest = new(null, SystemPointQuality.Disabled, "Waiting for controller");
    /// <summary>
    /// The last sample published. Apply compares it by reference, so each Sample object stored by
    /// the worker is published exactly once, even when its values equal the previous one.
    /// </summary>
    private Sample? _applied;
    private Task? _worker;
    private bool _disposed;
    private bool _stopping;
    private StandaloneModuleEnableCommand? _testCommand;

    public ModuleEnableTcpEndpoint Endpoint => _endpoint;
    public string Id => "module-enable-tcp";
    /// <summary>
    /// Volatile read because the worker thread replaces `_latest` while UI or cycle threads read
    /// it.
    /// </summary>
    public string Status => Volatile.Read(ref _latest).Status;

    public ModuleEnableProtocolInput(ModuleEnableTcpEndpoint endpoint, SystemSignalRegistry signals, DateTime time)
    {
        var error = endpoint.Validate();
        if (error is not null)
            throw new ArgumentException(error);
        _endpoint = endpoint;
        _signals = signals;
        _writer = "Modbus TCP client / " + endpoint.Description;
        // Throws if the registry refuses the claim, so the constructor fails before anything is
        // published; the claim is released at the end of Stop.
        if (!signals.TryClaimCommandWriter(ModuleEnableTcpEndpoint.Signal, _writer, 0, out var ownershipError))
            throw new InvalidOperationException(ownershipError);
        Apply(time);
    }

    /// <summary>
    /// The task is kept so that Stop can block until the loop has exited.
    /// </summary>
    public void Start() => _worker = PollAsync(_stop.Token);

    /// <summary>
    /// Allows only one unreleased test command at a time, and none once disposal or Stop has begun;
    /// the worker picks up the new command through its volatile read of `_testCommand`.
    /// </summary>
    internal StandaloneModuleEnableCommand BeginStandaloneTest()
    {
        StandaloneModuleEnableCommand command;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_stopping)
                throw new InvalidOperationException("The module enable transport is stopping.");
            if (_testCommand is not null && !_testCommand.Released)
                throw new InvalidOperationException("The previous standalone module enable has not been released.");
            command = new StandaloneModuleEnableCommand();
            Volatile.Write(ref _testCommand, command);
        }
        return command;
    }

    private async Task PollAsync(CancellationToken stop)
    {
        var remote = new IPEndPoint(IPAddress.Parse(_endpoint.Address), _endpoint.Port);
        // One id per request, wrapping from 65535 to 0; with a pending test the write uses n+1 and
        // the following read uses n+2.
        ushort transaction = 0;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // A new client is created for each connection attempt; any I/O failure disposes
                // it, and the loop reconnects after the 1-second back-off.
                using var socket = new TcpClient(remote.AddressFamily) { NoDelay = true };
                using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(stop))
                {
                    // Connect is bounded to 2 seconds; a timeout surfaces as
                    // OperationCanceledException and is reported as "Controller request timed
                    // out".
                    connectCts.CancelAfter(TimeSpan.FromSeconds(2));
                    await socket.ConnectAsync(remote, connectCts.Token).ConfigureAwait(false);
                }
                var stream = socket.GetStream();
                while (!stop.IsCancellationRequested)
                {
                    // Each write-plus-read cycle gets its own 2-second budget, also cancelled by
                    // stop.
                    using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(stop);
                    requestCts.CancelAfter(TimeSpan.FromSeconds(2));
                    var command = Volatile.Read(ref _testCommand);
                    // Pending is read once so the same setpoint goes to both the write and
                    // Observe, which pairs it with the value read straight after that write.
                    var pendingTest = command?.Pending;
                    if (pendingTest is not null)
                        await WriteEnableAsync(stream, ++transaction, pendingTest.Enabled, requestCts.Token).ConfigureAwait(false);
                    var raw = await ReadEnableAsync(stream, ++transaction, requestCts.Token).ConfigureAwait(false);
                    command?.Observe(pendingTest, raw);
                    // Only 0 and 1 are valid; for example raw 2 gives a null value with Invalid
                    // quality and the status "Invalid enable value 2".
                    var sample = raw switch
                    {
                        0 => new Sample(false, SystemPointQuality.Good, "OFF"),
                        1 => new Sample(true, SystemPointQuality.Good, "ON"),
                        _ => new Sample(null, SystemPointQuality.Invalid, $"Invalid enable value {raw}")
                    };
                    Volatile.Write(ref _latest, sample);
                    // Cancelling during this delay throws OperationCanceledException, which the
                    // handler below turns into loop exit.
                    await Task.Delay(500, stop).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException)
            {
                // On shutdown, exit without failing the test or overwriting the last sample.
                if (stop.IsCancellationRequested) break;
                var message = exception is OperationCanceledException ? "Controller request timed out" : exception.Message;
                // A failure fails the active test command and replaces the sample with Invalid
                // quality; the next Apply publishes it.
                Volatile.Read(ref _testCommand)?.Fail(message);
                Volatile.Write(ref _latest, new Sample(null, SystemPointQuality.Invalid, message));
            }
            // 1-second pause before reconnecting; only cancellation by stop ends the loop here.
            try { await Task.Delay(TimeSpan.FromSeconds(1), stop).ConfigureAwait(false); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
        }
    }

    /// <summary>
    /// Sends a Modbus Write Single Register (0x06) frame: 7-byte MBAP header with length 6 (unit id
    /// plus 5 PDU bytes), function, zero-based address and value. A success reply echoes the
    /// request byte for byte.
    /// </summary>
    private async Task WriteEnableAsync(NetworkStream stream, ushort transaction, bool enabled, CancellationToken token)
    {
        var request = new byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(request, transaction);
        request[5] = 6;
        request[6] = (byte)_endpoint.UnitId;
        request[7] = 0x06;
        // Converts 4xxxx numbering to a zero-based address, for example 40001 to 0 and 40010 to 9.
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(8), (ushort)(_endpoint.HoldingRegister - 40001));
        request[11] = enabled ? (byte)1 : (byte)0;
        await stream.WriteAsync(request, token).ConfigureAwait(false);
        var response = new byte[12];
        // Reads 9 bytes first because an exception reply is only 9 bytes long; waiting for 12
        // would block until the timeout.
        await stream.ReadExactlyAsync(response.AsMemory(0, 9), token).ConfigureAwait(false);
        // 0x86 is the write function code with the exception bit 0x80 set; byte 8 then holds the
        // exception code.
        if (response[7] == 0x86)
            throw new IOException($"Controller rejected the module enable write (Modbus exception {response[8]}).");
        // The first 9 bytes cover the transaction id, protocol, length, unit, function and address
        // high byte. The full 12-byte echo is compared after the rest arrives.
        if (!response.AsSpan(0, 9).SequenceEqual(request.AsSpan(0, 9)))
            throw new IOException("Unexpected response to the module enable write.");
        await stream.ReadExactlyAsync(response.AsMemory(9), token).ConfigureAwait(false);
        if (!response.AsSpan().SequenceEqual(request))
            throw new IOException("The controller did not echo the requested module enable register and value.");
    }

    /// <summary>
    /// Sends Read Holding Registers (0x03) for one register. A valid reply has an MBAP length of 5
    /// (unit, function, byte count and 2 data bytes), followed by 03 02 and the big-endian value.
    /// </summary>
    private async Task<ushort> ReadEnableAsync(NetworkStream stream, ushort transaction, CancellationToken token)
    {
        var request = new byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(request, transaction);
        request[5] = 6;
        request[6] = (byte)_endpoint.UnitId;
        request[7] = 0x03;
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(8), (ushort)(_endpoint.HoldingRegister - 40001));
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(10), 1);
        await stream.WriteAsync(request, token).ConfigureAwait(false);
        var header = new byte[7];
        await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        // An exception reply has length 3, so it fails this check, as does a reply carrying a
        // different transaction id.
        if (BinaryPrimitives.ReadUInt16BigEndian(header) != transaction || header[2] != 0 || header[3] != 0 ||
            header[6] != _endpoint.UnitId || BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) != 5)
            throw new IOException("Controller rejected the read or returned an unexpected Modbus response.");
        var data = new byte[4];
        await stream.ReadExactlyAsync(data, token).ConfigureAwait(false);
        if (data[0] != 0x03 || data[1] != 0x02)
            throw new IOException("Expected one holding register in the controller response.");
        return BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2));
    }

    /// <summary>
    /// Runs each integration cycle and stamps the published value with the simulation time rather
    /// than wall-clock time.
    /// </summary>
    public void Execute(SystemIntegrationCycleContext context) => Apply(context.SimulationTimestampUtc);

    public void Apply(DateTime time)
    {
        lock (_gate)
        {
            var sample = Volatile.Read(ref _latest);
            // Skips the write when disposed or when this sample object has already been published.
            if (_disposed || ReferenceEquals(sample, _applied)) return;
            Publish(sample.Value, sample.Quality, time);
            _applied = sample;
        }
    }

    /// <summary>
    /// Throws with the registry's status text when the registry refuses the write.
    /// </summary>
    internal void Publish(bool? value, SystemPointQuality quality, DateTime time)
    {
        if (!_signals.TryWriteCommand(ModuleEnableTcpEndpoint.Signal, value, quality, SystemPointValueSource.ExternalProtocol, _writer, time, out var status))
            throw new InvalidOperationException(status);
    }

    public void Dispose() => Stop(false);

    /// <summary>
    /// With requireConfirmedRelease true, shutdown is aborted if the test command is not released
    /// within its timeout; Dispose passes false and shuts down anyway.
    /// </summary>
    internal void Stop(bool requireConfirmedRelease)
    {
        StandaloneModuleEnableCommand? command;
        lock (_gate)
        {
            if (_disposed) return;
            // Blocks new test commands while the release wait below runs outside the lock.
            _stopping = true;
            command = _testCommand;
        }
        // Leave the transport object locked until the command and Modbus I/O have
        // released. Starting another transport or opening the same endpoint cannot
        // interleave an ON/OFF setpoint update and a delayed OFF write.
        if (command is not null && !command.Released)
        {
            command.Fail("The module enable transport was deactivated during the test.");
            // Waits outside `_gate`, so Apply can still run while the release is pending.
            var releaseConfirmed = command.Release().Wait(StandaloneModuleEnableCommand.ReleaseTimeout);
            if (!releaseConfirmed && requireConfirmedRelease)
            {
                // Clearing `_stopping` leaves the transport fully running, so a later Stop can try
                // again.
                lock (_gate) _stopping = false;
                throw new InvalidOperationException("OFF has not been confirmed at " + _endpoint.Description + ". The client is still attempting to release the module.");
            }
        }
        lock (_gate)
        {
            // Checked again because another Stop may have finished during the release wait.
            if (_disposed) return;
            _disposed = true;
            _stop.Cancel();
            // Blocks, while holding the lock, until the poll loop has returned.
            _worker?.GetAwaiter().GetResult();
            _stop.Dispose();
            // The Disabled null value is written while this writer still holds the claim; the
            // result is ignored.
            _signals.TryWriteCommand(ModuleEnableTcpEndpoint.Signal, null, SystemPointQuality.Disabled, SystemPointValueSource.ExternalProtocol, _writer, DateTime.UtcNow, out _);
            _signals.ReleaseCommandWriter(ModuleEnableTcpEndpoint.Signal, _writer);
        }
    }

    /// <summary>
    /// A new instance is created for each poll outcome; Apply relies on reference identity, not
    /// value equality.
    /// </summary>
    private sealed record Sample(bool? Value, SystemPointQuality Quality, string Status);
}
