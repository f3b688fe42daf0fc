using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading.Channels;

namespace SerialPorts.Capture;

/// <summary>Rx: bytes that arrived on a channel; Tx: bytes this end sent.</summary>
public enum Direction : byte
{
    Rx = 0,
    Tx = 1,
}

/// <summary>Outcome of a recorded write. Stored as one byte, where 0 means no result.</summary>
public enum WriteResult : byte
{
    Completed = 1,
    Failed = 2,
    Canceled = 3,
}

/// <summary>
/// Records the traffic of one or more channels to a capture file that <see cref="CaptureReader"/> reads.
/// A record only queues a copy of the bytes; a background writer puts it on disk, so the engine being
/// tapped never waits on the file. Records that find the queue full are dropped and counted.
/// </summary>
public sealed class TrafficCapture : IAsyncDisposable
{
    /// <summary>Header of a capture whose events carry a write id and a write result.</summary>
    public static ReadOnlySpan<byte> Magic => "SPCAP2\0\0"u8;

    private const int Capacity = 65536;
    private readonly Channel<Entry> _queue = Channel.CreateBounded<Entry>(new BoundedChannelOptions(Capacity) { SingleReader = true });
    private readonly ConcurrentDictionary<ushort, string> _names = new();
    private int _nextChannel;
    private long _nextWrite;
    private long _dropped;

    public TrafficCapture(string path)
    {
        var writer = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read), Encoding.UTF8);
        writer.Write(Magic);
        writer.Write(Stopwatch.Frequency);
        writer.Write(Stopwatch.GetTimestamp());
        writer.Write(DateTime.UtcNow.Ticks);
        WriterCompletion = Task.Run(() => WriteLoopAsync(writer));
    }

    /// <summary>Completes when the writer has closed the file, after dispose or on a write error.</summary>
    public Task WriterCompletion { get; }

    public long Dropped => Interlocked.Read(ref _dropped);

    public ushort RegisterChannel(string name)
    {
        var id = (ushort)Interlocked.Increment(ref _nextChannel);
        _names[id] = name;
        return id;
    }

    public void Record(ushort channel, Direction direction, ReadOnlySpan<byte> data)
        => Enqueue(new Entry(channel, direction, Stopwatch.GetTimestamp(), 0, null, data.ToArray()));

    /// <summary>Records bytes about to be sent and returns the id that <see cref="EndWrite"/> reports against.</summary>
    public long BeginWrite(ushort channel, ReadOnlySpan<byte> data)
    {
        long id = Interlocked.Increment(ref _nextWrite);
        Enqueue(new Entry(channel, Direction.Tx, Stopwatch.GetTimestamp(), id, null, data.ToArray()));
        return id;
    }

    public void EndWrite(ushort channel, long writeId, WriteResult result)
        => Enqueue(new Entry(channel, Direction.Tx, Stopwatch.GetTimestamp(), writeId, result, []));

    private void Enqueue(Entry entry)
    {
        if (!_queue.Writer.TryWrite(entry)) Interlocked.Increment(ref _dropped);
    }

    private async Task WriteLoopAsync(BinaryWriter writer)
    {
        var named = new HashSet<ushort>();
        long droppedWritten = 0;
        try
        {
            while (await _queue.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                while (_queue.Reader.TryRead(out Entry entry))
                {
                    droppedWritten = WriteDropped(writer, droppedWritten);
                    if (named.Add(entry.Channel))
                    {
                        byte[] name = Encoding.UTF8.GetBytes(_names[entry.Channel]);
                        writer.Write((byte)1);
                        writer.Write(entry.Channel);
                        writer.Write((ushort)name.Length);
                        writer.Write(name);
                    }
                    // The length field is 16 bits, so a longer buffer goes out as several records.
                    for (int at = 0; at == 0 || at < entry.Data.Length; at += ushort.MaxValue)
                    {
                        ReadOnlySpan<byte> chunk = entry.Data.AsSpan(at, Math.Min(ushort.MaxValue, entry.Data.Length - at));
                        writer.Write((byte)2);
                        writer.Write(entry.Channel);
                        writer.Write((byte)entry.Direction);
                        writer.Write(entry.Timestamp);
                        writer.Write(entry.WriteId);
                        writer.Write((byte)(entry.Result ?? 0));
                        writer.Write((ushort)chunk.Length);
                        writer.Write(chunk);
                    }
                }
                // Flushed whenever the queue runs dry, so a reader sees the capture while it grows.
                writer.Flush();
            }
            WriteDropped(writer, droppedWritten);
        }
        finally
        {
            // After a write error nothing more is queued; later records count as dropped.
            _queue.Writer.TryComplete();
            writer.Dispose();
        }
    }

    /// <summary>Writes the running drop total (with the time it was noted) when it has grown.</summary>
    private long WriteDropped(BinaryWriter writer, long written)
    {
        long dropped = Dropped;
        if (dropped == written) return written;
        writer.Write((byte)3);
        writer.Write(Stopwatch.GetTimestamp());
        writer.Write(dropped);
        return dropped;
    }

    public async ValueTask DisposeAsync()
    {
        _queue.Writer.TryComplete();
        await WriterCompletion.ConfigureAwait(false);
    }

    private readonly record struct Entry(ushort Channel, Direction Direction, long Timestamp, long WriteId, WriteResult? Result, byte[] Data);
}
