namespace SerialPorts;

/// <summary>Async byte stream a protocol engine can ride on (serial port, TCP socket, loopback, ...).</summary>
public interface IByteChannel : IAsyncDisposable
{
    string Name { get; }

    /// <summary>Reads into <paramref name="buffer"/>; returns bytes read, or 0 when the other end closed.</summary>
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default);

    ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);
}

public static class ByteChannelExtensions
{
    /// <summary>Reads until the buffer is full; throws if the link closes first.</summary>
    public static async ValueTask ReadExactlyAsync(
        this IByteChannel channel, Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // An empty buffer returns at once without reading.
        while (!buffer.IsEmpty)
        {
            int n = await channel.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (n == 0)
            {
                // Bytes already read before the close are left in the buffer but the call still
                // fails.
                throw new EndOfStreamException($"{channel.Name}: link closed.");
            }
            buffer = buffer[n..];
        }
    }
}
