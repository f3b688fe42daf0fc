/*
 * Parses the binary capture format lazily into records. An 8-byte magic selects the v1 or extended
 * event layout, and a header gives the tick rate, origin timestamp and origin UTC time. Tagged
 * entries follow: name entries fill a channel map that later events use, and drop entries go to
 * the callback. Read additionally drops every record carrying a write result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SerialPorts.Capture;

public static class CaptureReader
{
    public static IEnumerable<CaptureRecord> Read(string path, Action<long>? onDropped = null) =>
        ReadEvents(path, onDropped).Where(record => record.Result is null);

    public static IEnumerable<CaptureRecord> Read(Stream stream, Action<long>? onDropped = null) =>
        ReadEvents(stream, onDropped).Where(record => record.Result is null);

    public static IEnumerable<CaptureRecord> ReadEvents(string path, Action<long>? onDropped = null)
    {
        // ReadWrite sharing lets a file still open for writing be read; the stream closes when
        // enumeration ends or is disposed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 64 * 1024);
        foreach (var record in ReadEvents(stream, onDropped))
            yield return record;
    }

    public static IEnumerable<CaptureRecord> ReadEvents(Stream stream, Action<long>? onDropped = null)
    {
        // As an iterator, this body first runs at the first MoveNext, so a bad magic or a short
        // header throws then and not at the call.
        var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        var magic = reader.ReadBytes(8);
        var extended = magic.AsSpan().SequenceEqual(TrafficCapture.Magic);
        if (!extended && !magic.AsSpan().SequenceEqual("SPCAP1\0\0"u8))
            throw new InvalidDataException("Not a SerialPorts capture file.");

        long ticksPerSecond = reader.ReadInt64(), originTimestamp = reader.ReadInt64();
        var originUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
        var names = new Dictionary<ushort, string>();

        while (true)
        {
            // The record is held outside the try because C# forbids yield return in a try block
            // that has a catch.
            CaptureRecord? yielded = null;
            try
            {
                switch (reader.ReadByte())
                {
                    case 1:
                        var id = reader.ReadUInt16();
                        names[id] = Encoding.UTF8.GetString(ReadExact(reader, reader.ReadUInt16()));
                        break;
                    case 2:
                        var channel = reader.ReadUInt16();
                        var direction = (Direction)reader.ReadByte();
                        var timestamp = reader.ReadInt64();
                        // v1 events carry no write id and no write result.
                        var writeId = extended ? reader.ReadInt64() : 0;
                        var result = extended ? reader.ReadByte() : 0;
                        var data = ReadExact(reader, reader.ReadUInt16());
                        // Converts source ticks to 100 ns ticks: at 1,000,000 per second, a delta
                        // of 1,500 becomes 15,000, which is 1.5 ms.
                        var offset = TimeSpan.FromTicks((long)((timestamp - originTimestamp) * 10_000_000.0 / ticksPerSecond));
                        yielded = new CaptureRecord(offset, originUtc + offset,
                            names.GetValueOrDefault(channel, $"#{channel}"), direction, data)
                        {
                            ChannelId = channel,
                            WriteId = writeId,
                            Result = result == 0 ? null : (WriteResult)result
                        };
                        break;
                    case 3:
                        // The first Int64 is skipped; only the second reaches onDropped.
                        _ = reader.ReadInt64();
                        onDropped?.Invoke(reader.ReadInt64());
                        break;
                    default:
                        throw new InvalidDataException("Corrupt capture file.");
                }
            }
            catch (EndOfStreamException)
            {
                // This includes the tag read after the last entry, so a clean end also lands here.
                yield break; // a recorder killed mid-write leaves a partial tail — keep what is complete
            }

            if (yielded != null)
                yield return yielded;
        }
    }

    /// <summary>A short read means the stream ended inside a record.</summary>
    private static byte[] ReadExact(BinaryReader reader, int count)
    {
        // ReadBytes returns short at end of stream rather than throwing, so this turns a truncated
        // payload into the end-of-data case.
        var buffer = reader.ReadBytes(count);
        if (buffer.Length != count) throw new EndOfStreamException();
        return buffer;
    }
}
