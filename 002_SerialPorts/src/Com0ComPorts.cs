/*
 * Implements IByteChannel over a connected TCP socket and over an in-process pair of queues.
 * LoopbackChannel.CreatePair cross-wires two unbounded queues, so each end's writes feed the other
 * end's reads. Each write is queued as one copied array, and reads drain that array across as many
 * calls as the caller's buffer size needs. Disposing a loopback end completes its outgoing queue,
 * and the peer then reads 0 bytes once the queued data is used up.
 */
namespace SerialPorts;

/// <summary>Byte channel over a connected TCP socket.</summary>
public sealed class TcpByteChannel : IByteChannel, IAsyncDisposable
{
    private readonly System.Net.Sockets.Socket _socket;

    public TcpByteChannel(System.Net.Sockets.Socket socket, string? name = null)
    {
        _socket = socket;
        _socket.NoDelay = true; // serial frames are short, interactive and latency-sensitive
        Name = name ?? $"TCP {socket.LocalEndPoint}<-{socket.RemoteEndPoint}";
    }

    public string Name { get; }

    public static async System.Threading.Tasks.Task<TcpByteChannel> ConnectAsync(
        string host, int port, System.Threading.CancellationToken cancellationToken = default)
    {
        var socket = new System.Net.Sockets.Socket(
            System.Net.Sockets.SocketType.Stream,
            System.Net.Sockets.ProtocolType.Tcp);
        // On any connect failure, including cancellation, the new socket is disposed before the
        // exception is rethrown.
        try
        {
            await socket.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            return new TcpByteChannel(socket, $"TCP {host}:{port}");
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// ReceiveAsync yields 0 when the peer shuts the connection down, which matches the end-of-link
    /// result IByteChannel callers expect.
    /// </summary>
    public System.Threading.Tasks.ValueTask<int> ReadAsync(
        System.Memory<byte> buffer, System.Threading.CancellationToken cancellationToken = default)
        => _socket.ReceiveAsync(buffer, System.Net.Sockets.SocketFlags.None, cancellationToken);

    public async System.Threading.Tasks.ValueTask WriteAsync(
        System.ReadOnlyMemory<byte> data, System.Threading.CancellationToken cancellationToken = default)
    {
        // SendAsync may accept only part of the data, so the rest is re-sent: 100 bytes with 60
        // accepted leaves 40 for the next pass.
        while (data.Length > 0)
        {
            int sent = await _socket.SendAsync(data, System.Net.Sockets.SocketFlags.None, cancellationToken)
                .ConfigureAwait(false);
            data = data.Slice(sent);
        }
    }

    public System.Threading.Tasks.ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return System.Threading.Tasks.ValueTask.CompletedTask;
    }
}

/// <summary>Two ends of an in-process link (each write chunk becomes one message).</summary>
public sealed class LoopbackChannel : IByteChannel, IAsyncDisposable
{
    private readonly System.Threading.Channels.ChannelReader<byte[]> _rx;
    private readonly System.Threading.Channels.ChannelWriter<byte[]> _tx;
    /// <summary>
    /// The message being drained, with _pendingOffset as its next unread byte; null means the next
    /// read must dequeue a new message.
    /// </summary>
    private byte[]? _pending;
    private int _pendingOffset;

    private LoopbackChannel(string name,
        System.Threading.Channels.ChannelReader<byte[]> rx,
        System.Threading.Channels.ChannelWriter<byte[]> tx)
    {
        Name = name;
        _rx = rx;
        _tx = tx;
    }

    public string Name { get; }

    public static (LoopbackChannel A, LoopbackChannel B) CreatePair(string nameA = "LoopA", string nameB = "LoopB")
    {
        var options = new System.Threading.Channels.UnboundedChannelOptions
        { SingleReader = true, SingleWriter = true };
        var ab = System.Threading.Channels.Channel.CreateUnbounded<byte[]>(options);
        var ba = System.Threading.Channels.Channel.CreateUnbounded<byte[]>(options);
        // A reads from ba, which B writes, and B reads from ab, which A writes.
        return (new LoopbackChannel(nameA, ba.Reader, ab.Writer), new LoopbackChannel(nameB, ab.Reader, ba.Writer));
    }

    public async System.Threading.Tasks.ValueTask<int> ReadAsync(
        System.Memory<byte> buffer, System.Threading.CancellationToken cancellationToken = default)
    {
        if (_pending is null)
        {
            // WaitToReadAsync returns false once the peer completed its writer and the queue is
            // empty, which is reported as 0 bytes.
            if (!await _rx.WaitToReadAsync(cancellationToken).ConfigureAwait(false)
                || !_rx.TryRead(out _pending))
            {
                return 0; // peer closed
            }
            _pendingOffset = 0;
        }

        // A message longer than the buffer is split across calls: a 10-byte message read with a
        // 4-byte buffer returns 4, then 4, then 2.
        int take = System.Math.Min(buffer.Length, _pending.Length - _pendingOffset);
        _pending.AsMemory(_pendingOffset, take).CopyTo(buffer);
        _pendingOffset += take;
        if (_pendingOffset == _pending.Length)
        {
            _pending = null;
        }
        return take;
    }

    public System.Threading.Tasks.ValueTask WriteAsync(
        System.ReadOnlyMemory<byte> data, System.Threading.CancellationToken cancellationToken = default)
    {
        // ToArray detaches the queued message from the caller's memory; empty data queues nothing,
        // and on an unbounded queue TryWrite fails only after this end's DisposeAsync completed
        // the writer.
        if (data.Length > 0 && !_tx.TryWrite(data.ToArray()))
        {
            throw new System.IO.IOException($"{Name}: link closed.");
        }
        return System.Threading.Tasks.ValueTask.CompletedTask;
    }

    public System.Threading.Tasks.ValueTask DisposeAsync()
    {
        _tx.TryComplete();
        return System.Threading.Tasks.ValueTask.CompletedTask;
    }
}
