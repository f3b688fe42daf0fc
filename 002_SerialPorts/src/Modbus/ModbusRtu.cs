namespace SerialPorts.Modbus;

/// <summary>RTU has no length field, so a frame is recognised by its function code and exact size, which is recovered by probing lengths.</summary>
public static class RtuFraming
{
    public const int NeedMore = 0;      // Could be a frame, more bytes needed.
    public const int Unknown = -1;      // Function code we do not implement, so resynchronise on the next byte.
    public const int MaxFrame = 256;

    public static int RequestLength(ReadOnlySpan<byte> f)
    {
        if (f.Length < 2) return NeedMore;
        return f[1] switch
        {
            1 or 2 or 3 or 4 or 5 or 6 => 8,                          // address(2) + qty/value(2), FC05 uses FF00 so still fixed
            15 or 16 => f.Length >= 7 ? 9 + f[6] : NeedMore,           // byte count carries the payload length
            22 => 10,
            23 => f.Length >= 11 ? 13 + f[10] : NeedMore,
            7 or 11 or 12 or 17 => 4,
            _ => Unknown,
        };
    }

    public static int ResponseLength(ReadOnlySpan<byte> f)
    {
        if (f.Length < 2) return NeedMore;
        // An exception reply has the high bit set on the function and is always address, function,
        // code and CRC.
        if ((f[1] & 0x80) != 0) return 5;
        return f[1] switch
        {
            1 or 2 or 3 or 4 or 23 => f.Length >= 3 ? 5 + f[2] : NeedMore,
            5 or 6 or 15 or 16 => 8,
            22 => 10,
            _ => Unknown,
        };
    }
}

/// <summary>
/// Reads whole Modbus RTU frames from a byte stream, validating each by CRC and resynchronising after line noise.
/// </summary>
/// <remarks>A USB serial adapter can split a frame across several reads at arbitrary points, and the line can carry noise or a
/// frame from a device we are not addressing, so neither a fixed length nor trusting the first byte is sufficient.</remarks>
public sealed class RtuFrameReader
{
    private readonly IByteChannel _channel;
    private readonly bool _responses;
    /// <summary>
    /// The buffer holds twice the largest frame, so a stale partial frame plus a full new one still
    /// fits.
    /// </summary>
    private readonly byte[] _buffer = new byte[512];
    private readonly byte[] _frame = new byte[256];
    private int _count;

    /// <summary>How long to wait for a frame to finish arriving once reading has begun. Exceeding it discards what we have, which is
    /// how a half-received frame followed by a fresh request resynchronises.</summary>
    public TimeSpan PartialFrameTimeout { get; set; } = TimeSpan.FromMilliseconds(100);

    public long Resyncs { get; private set; }

    public RtuFrameReader(IByteChannel channel, bool master) => (_channel, _responses) = (channel, master);

    public void Reset() => _count = 0;

    /// <summary>Returns the next CRC-valid frame. The memory is valid until the next call. Throws if the link closes.</summary>
    public async ValueTask<ReadOnlyMemory<byte>> ReadFrameAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            int frame = TryExtract();
            if (frame > 0) return _frame.AsMemory(0, frame);

            int read;
            if (_count == 0)
            {
                // With nothing buffered the wait is unbounded, because idle time between requests
                // is normal.
                read = await _channel.ReadAsync(_buffer, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Bound the wait for the rest of a frame; on timeout the partial frame is discarded.
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(PartialFrameTimeout);
                try
                {
                    read = await _channel.ReadAsync(_buffer.AsMemory(_count), timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    _count = 0;
                    Resyncs++;
                    continue;
                }
            }
            if (read == 0) throw new EndOfStreamException($"{_channel.Name}: link closed.");
            _count += read;
        }
    }

    /// <summary>Finds the first CRC-valid frame in the buffer, discarding any garbage before it.</summary>
    private int TryExtract()
    {
        for (int start = 0; start < _count; start++)
        {
            ReadOnlySpan<byte> candidate = _buffer.AsSpan(start, _count - start);
            int length = _responses ? RtuFraming.ResponseLength(candidate) : RtuFraming.RequestLength(candidate);

            // A bad start byte is skipped and scanning moves on by one byte, which is how noise
            // before a frame is dropped.
            if (length == RtuFraming.Unknown || length > RtuFraming.MaxFrame) continue;   // Unknown code or impossible length.
            // Bytes before this start are discarded, so the buffer keeps only a possible frame
            // waiting for its tail.
            if (length == RtuFraming.NeedMore || candidate.Length < length) { Discard(start); return 0; }
            // A CRC mismatch usually means misalignment, so scanning continues from the next
            // offset instead of dropping everything.
            if (!Crc16.IsValidFrame(candidate[..length])) continue;          // Wrong alignment, keep looking.

            candidate[..length].CopyTo(_frame);
            Discard(start + length);
            return length;
        }
        // No candidate at any offset means the whole buffer is noise and is cleared.
        if (_count > 0) Resyncs++;
        _count = 0;
        return 0;
    }

    private void Discard(int count)
    {
        if (count == 0) return;
        _count -= count;
        if (_count > 0) Buffer.BlockCopy(_buffer, count, _buffer, 0, _count);
    }
}
