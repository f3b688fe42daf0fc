// Stand-in for the outside FluentModbus library: the Modbus TCP server.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace FluentModbus;

/// <summary>
/// Hands the server each client that connects.
/// </summary>
public interface ITcpClientProvider
{
    Task<TcpClient> AcceptTcpClientAsync();
}

/// <summary>
/// Serves every connected client on its own task. Each request is a Modbus TCP frame: the MBAP
/// header (transaction, protocol 0, length, unit) and the PDU; the reply repeats the transaction and
/// unit. A request for a unit the server does not hold is answered GatewayTargetFailedToRespond.
/// </summary>
public sealed class ModbusTcpServer : ModbusServer
{
    private readonly object _lifecycle = new();
    private readonly ConcurrentDictionary<TcpClient, byte> _clients = new();
    private CancellationTokenSource? _stop;
    private Action? _release;

    public ModbusTcpServer() : this(true)
    {
    }

    public ModbusTcpServer(bool isAsynchronous) : base(isAsynchronous)
    {
    }

    /// <summary>
    /// Binds the endpoint before returning, so a port in use throws here.
    /// </summary>
    public void Start(IPEndPoint localEndpoint)
    {
        var listener = new TcpListener(localEndpoint);
        listener.Start();
        Run(token => listener.AcceptTcpClientAsync(token).AsTask(), listener.Stop);
    }

    /// <summary>
    /// Unless leaveOpen is set, Stop disposes the provider.
    /// </summary>
    public void Start(ITcpClientProvider tcpClientProvider, bool leaveOpen) =>
        Run(_ => tcpClientProvider.AcceptTcpClientAsync(),
            leaveOpen || tcpClientProvider is not IDisposable disposable ? null : disposable.Dispose);

    /// <summary>
    /// Stops accepting, closes every client connection and drops requests that wait for Update.
    /// </summary>
    public override void Stop()
    {
        CancellationTokenSource? stop;
        Action? release;
        lock (_lifecycle)
        {
            (stop, release) = (_stop, _release);
            (_stop, _release) = (null, null);
        }
        if (stop is null) return;
        stop.Cancel();
        release?.Invoke();
        foreach (var client in _clients.Keys)
            client.Dispose();
        DropPendingRequests();
    }

    private void Run(Func<CancellationToken, Task<TcpClient>> accept, Action? release)
    {
        var stop = new CancellationTokenSource();
        lock (_lifecycle)
        {
            if (_stop is not null)
            {
                release?.Invoke();
                throw new InvalidOperationException("The server is already running.");
            }
            (_stop, _release) = (stop, release);
        }
        _ = Task.Run(() => AcceptAsync(accept, stop.Token));
    }

    private async Task AcceptAsync(Func<CancellationToken, Task<TcpClient>> accept, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await accept(token); }
            catch (Exception exception) when (IsShutdown(exception)) { return; }
            _clients.TryAdd(client, 0);
            // A client accepted while Stop ran may have missed its sweep.
            if (token.IsCancellationRequested)
            {
                _clients.TryRemove(client, out _);
                client.Dispose();
                return;
            }
            _ = ServeAsync(client, token);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        try
        {
            var stream = client.GetStream();
            var header = new byte[7];
            while (!token.IsCancellationRequested)
            {
                await stream.ReadExactlyAsync(header, token);
                var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
                // The length counts the unit byte and the PDU, which is at least a function code.
                if (header[2] != 0 || header[3] != 0 || length is < 2 or > 254) return;
                var pdu = new byte[length - 1];
                await stream.ReadExactlyAsync(pdu, token);
                var reply = await HandleRequestAsync(header[6], pdu, token);
                if (reply is null) continue;
                var frame = new byte[7 + reply.Length];
                header.AsSpan(0, 4).CopyTo(frame);
                BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(reply.Length + 1));
                frame[6] = header[6];
                reply.CopyTo(frame, 7);
                await stream.WriteAsync(frame, token);
            }
        }
        catch (Exception exception) when (IsShutdown(exception)) { }
        finally
        {
            _clients.TryRemove(client, out _);
            client.Dispose();
        }
    }

    /// <summary>
    /// What a closed listener, provider or connection throws.
    /// </summary>
    private static bool IsShutdown(Exception exception) => exception is IOException or SocketException
        or ObjectDisposedException or OperationCanceledException or InvalidOperationException;
}
