/*
 * Accepts TCP connections and serves each one on its own task. That task loops: it reads a 7-byte
 * header and then the function bytes, passes the function to the register bank of the addressed
 * unit, and writes the response back behind a copy of the request header. The connections share a
 * client count, which turns away sockets over the limit, a request counter and one cancellation
 * source. DisposeAsync cancels that source, which stops the accept loop and every connection.
 * DisposeAsync awaits only the accept task, not the connection tasks.
 */
namespace SerialPorts.Modbus;

using System.Buffers.Binary;
using System.Net.Sockets;
using SerialPorts.Capture;

/// <summary>
/// Production-style Modbus TCP: many client connections share one register bank. Concurrent register access is serialised by the
/// bank itself, and each connection decodes requests independently, so a slow client cannot stall a fast one.
/// </summary>
public sealed class ModbusTcpServer : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly IReadOnlyDictionary<byte, RegisterBank> _units;
    private readonly TrafficCapture? _capture;
    private readonly CancellationTokenSource _stop = new();
    private readonly int _maxClients;
    private Task _accept = Task.CompletedTask;
    private int _clients;
    private long _requests;

    public ModbusTcpServer(System.Net.IPEndPoint endPoint, IReadOnlyDictionary<byte, RegisterBank> units,
        TrafficCapture? capture = null, int maxClients = 4)
    {
        _listener = new TcpListener(endPoint);
        _units = units;
        _capture = capture;
        _maxClients = maxClients;
    }

    public System.Net.IPEndPoint LocalEndPoint => (System.Net.IPEndPoint)_listener.LocalEndpoint;
    public int Clients => Volatile.Read(ref _clients);
    public long Requests => Interlocked.Read(ref _requests);

    public void Start()
    {
        _listener.Start();
        _accept = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                Socket socket = await _listener.AcceptSocketAsync(_stop.Token).ConfigureAwait(false);
                // Only this loop increments the count, so the check can race only with decrements
                // in ServeAsync, which can only lower it. Excess sockets are closed at once with
                // no reply.
                if (Volatile.Read(ref _clients) >= _maxClients)
                {
                    socket.Dispose();
                    continue;
                }
                Interlocked.Increment(ref _clients);
                // The task is not awaited. ServeAsync catches its own I/O and cancellation errors,
                // and its finally block releases the client slot.
                _ = Task.Run(() => ServeAsync(socket));
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    private async Task ServeAsync(Socket socket)
    {
        IByteChannel channel = new TcpByteChannel(socket, $"TCP:{LocalEndPoint.Port}");
        if (_capture is not null) channel = new TappedChannel(channel, _capture);
        // With length capped at 254, the function part is at most 253 bytes, so 7 + 253 = 260 fits
        // exactly.
        byte[] request = new byte[260];
        byte[] response = new byte[260];
        try
        {
            while (true)
            {
                // MBAP header: transaction(2) protocol(2) length(2) unit(1), then that many bytes of function.
                await channel.ReadExactlyAsync(request.AsMemory(0, 7), _stop.Token).ConfigureAwait(false);
                ushort length = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(4));
                // The protocol field must be zero, and the length, which counts the unit byte,
                // must leave at least a function code. Any other header ends the connection by
                // leaving the loop rather than replying.
                if (request[2] != 0 || request[3] != 0 || length < 2 || length > 254) break;
                await channel.ReadExactlyAsync(request.AsMemory(7, length - 1), _stop.Token).ConfigureAwait(false);

                // Copying the header echoes the transaction id, protocol and unit back to the
                // client. Only the length field is rewritten below.
                request.AsSpan(0, 7).CopyTo(response);
                Span<byte> function = request.AsSpan(7, length - 1);
                // An unknown unit still gets an exception response built from the function code,
                // so the client is not left waiting.
                int body = _units.TryGetValue(request[6], out RegisterBank? bank)
                    ? ModbusResponder.Process(bank, function, response.AsSpan(7))
                    : ModbusResponder.Exception(response.AsSpan(7), function[0], ModbusResponder.GatewayTargetFailed);
                // Example: a 5-byte body gives a length field of 6, because the unit byte is
                // counted too.
                BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(4), (ushort)(body + 1));
                await channel.WriteAsync(response.AsMemory(0, 7 + body), _stop.Token).ConfigureAwait(false);
                Interlocked.Increment(ref _requests);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            // Runs on a bad header as well as on errors, so the channel is closed and the slot
            // freed either way.
            await channel.DisposeAsync().ConfigureAwait(false);
            Interlocked.Decrement(ref _clients);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _accept.ConfigureAwait(false);
        _stop.Dispose();
    }
}
