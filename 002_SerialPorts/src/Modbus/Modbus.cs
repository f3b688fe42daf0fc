using System.Buffers.Binary;
using System.IO;

namespace SerialPorts.Modbus;

/// <summary>Raised when the slave answers a request with a Modbus exception response.</summary>
public sealed class ModbusException(byte function, byte code)
    : Exception($"Modbus exception 0x{code:X2} from function 0x{function:X2}")
{
    public byte Code { get; } = code;
}

/// <summary>
/// Master transaction state shared by the two framings. Request and response
/// buffers are the class's own and live long enough to cross an await.
/// </summary>
public abstract class ModbusClient
{
    /// <summary>
    /// 264 bytes covers the largest TCP request: 7 header bytes, the 6-byte header of function 16
    /// and 246 data bytes is 259; RTU needs 1 + 253 + 2.
    /// </summary>
    protected readonly byte[] Tx = new byte[264];
    protected readonly byte[] Rx = new byte[264];
    private CancellationTokenSource _timeout = new();
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Offset of the PDU within <see cref="Tx"/>: 1 over RTU (unit id first), 7 over TCP.</summary>
    protected abstract int PduOffset { get; }

    /// <summary>
    /// Frames and sends a pre-written request PDU, reads frames until one
    /// matching the unit id (and transaction, for TCP) arrives, and copies its
    /// PDU to the start of <see cref="Rx"/>. Returns the response PDU length.
    /// </summary>
    protected abstract ValueTask<int> ExchangeAsync(byte unit, int pduLength, CancellationToken cancellationToken);

    public async ValueTask ReadHoldingRegistersAsync(
        byte unit, ushort address, Memory<ushort> destination, CancellationToken cancellationToken = default)
    {
        // The request PDU is written at PduOffset so each framing can fill its own header in front
        // of it without copying.
        Tx[PduOffset] = 3;    // read holding registers
        BinaryPrimitives.WriteUInt16BigEndian(Tx.AsSpan(PduOffset + 1), address);
        // The count goes on the wire as 16 bits, so a destination longer than 65535 registers is
        // truncated here.
        BinaryPrimitives.WriteUInt16BigEndian(Tx.AsSpan(PduOffset + 3), (ushort)destination.Length);

        var length = await TransactAsync(unit, 5, cancellationToken).ConfigureAwait(false);
        // A reply to n registers holds the function byte, a byte count and 2n data bytes; for 10
        // registers that is 22 bytes, with 20 in Rx[1].
        if (length != 2 + 2 * destination.Length || Rx[1] != 2 * destination.Length)
        {
            throw new IOException("Malformed Modbus response.");
        }
        for (var i = 0; i < destination.Span.Length; i++)
        {
            destination.Span[i] = BinaryPrimitives.ReadUInt16BigEndian(Rx.AsSpan(2 + 2 * i));
        }
    }

    /// <summary>
    /// Function code 16. PDU built in-place in <see cref="Tx"/>, exchange
    /// reuses <see cref="Rx"/>.
    /// </summary>
    public async ValueTask WriteMultipleRegistersAsync(
        byte unit, ushort address, ReadOnlyMemory<ushort> values, CancellationToken cancellationToken = default)
    {
        Tx[PduOffset] = 16;   // write multiple registers
        BinaryPrimitives.WriteUInt16BigEndian(Tx.AsSpan(PduOffset + 1), address);
        BinaryPrimitives.WriteUInt16BigEndian(Tx.AsSpan(PduOffset + 3), (ushort)values.Length);
        // The byte count is a single byte, so it only matches the data for up to 127 registers.
        Tx[PduOffset + 5] = (byte)(2 * values.Length);
        for (var i = 0; i < values.Length; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(Tx.AsSpan(PduOffset + 6 + 2 * i), values.Span[i]);
        }

        // Response is echo(5 PDU bytes): addr+count, nothing else.
        var length = await TransactAsync(unit, 6 + 2 * values.Length, cancellationToken).ConfigureAwait(false);
        if (length != 5)
        {
            throw new IOException("Malformed Modbus response.");
        }
    }

    private async ValueTask<int> TransactAsync(byte unit, int pduLength, CancellationToken cancellationToken)
    {
        // The function byte is captured before the exchange so the reply can be checked against
        // it.
        var function = Tx[PduOffset];
        // One source serves every request; it is armed here and disarmed in finally, so calls on
        // one client must not overlap.
        _timeout.CancelAfter(Timeout);
        // The caller's token cancels the same source, so the channel sees a single token for both
        // the deadline and the caller.
        using var withCaller = cancellationToken.UnsafeRegister(static s => ((CancellationTokenSource)s!).Cancel(), _timeout);
        try
        {
            var length = await ExchangeAsync(unit, pduLength, _timeout.Token).ConfigureAwait(false);
            // An exception reply carries the function with its high bit set, then a code byte, so
            // it must be tested before the plain function match.
            if (length >= 2 && Rx[0] == (function | 0x80))
            {
                throw new ModbusException(function, Rx[1]);
            }
            if (length < 1 || Rx[0] != function)
            {
                throw new IOException("Unexpected Modbus response.");
            }
            return length;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            ResetAfterFailure();
            throw new TimeoutException($"No Modbus response within {Timeout.TotalMilliseconds:0} ms.");
        }
        finally
        {
            // The deadline is disarmed before TryReset so the timer cannot fire into the next
            // request.
            _timeout.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
            // TryReset fails once the source has been cancelled, so after a timeout or caller
            // cancel a new source replaces it.
            if (!_timeout.TryReset())
            {
                _timeout.Dispose();   // rare; re-arming usually succeeds
                _timeout = new CancellationTokenSource();
            }
        }
    }

    /// <summary>Called after a timeout; RTU resets its frame reader, TCP needs nothing.</summary>
    protected virtual void ResetAfterFailure() { }
}

/// <summary>
/// Master over the RTU framing. The response is read frame-by-frame and
/// filtered on unit id, so a stray frame from another unit is not mistaken
/// for the reply.
/// </summary>
public sealed class ModbusRtuClient(IByteChannel channel) : ModbusClient
{
    private readonly IByteChannel _channel = channel;
    private readonly RtuFrameReader _reader = new(channel, master: true);

    protected override int PduOffset => 1;
    protected override void ResetAfterFailure() => _reader.Reset();

    protected override async ValueTask<int> ExchangeAsync(byte unit, int pduLength, CancellationToken cancellationToken)
    {
        // RTU puts the unit id directly in front of the PDU at offset 1, and the CRC follows the
        // PDU.
        Tx[0] = unit;
        var frameLength = Crc16.Append(Tx, 1 + pduLength);
        await _channel.WriteAsync(Tx.AsMemory(0, frameLength), cancellationToken).ConfigureAwait(false);
        while (true)
        {
            var frame = await _reader.ReadFrameAsync(cancellationToken).ConfigureAwait(false);
            if (frame.Span[0] != unit)
            {
                continue;
            }
            // The unit byte and the two CRC bytes are dropped so Rx starts with the function code,
            // as TransactAsync expects.
            frame.Span[1..^2].CopyTo(Rx);
            return frame.Length - 3;
        }
    }
}

/// <summary>
/// Master over MBAP/TCP. TCP is an ordered lossless stream, so unlike RTU no
/// resync machinery — a bad header throws instead — and the
/// transaction id filters out responses from an abandoned earlier request.
/// </summary>
public sealed class ModbusTcpClient(IByteChannel channel) : ModbusClient
{
    private readonly IByteChannel _channel = channel;
    private ushort _transaction;
    private bool _midFrame;

    protected override int PduOffset => 7;

    protected override async ValueTask<int> ExchangeAsync(byte unit, int pduLength, CancellationToken cancellationToken)
    {
        // A reply abandoned part-way leaves an unknown number of its bytes in the stream, which
        // cannot be resynced.
        if (_midFrame)
        {
            throw new IOException("Modbus TCP stream is no longer frame-aligned.");
        }
        // The id wraps at 65535 back to 0; a match only has to differ from recent requests.
        var transaction = ++_transaction;
        BinaryPrimitives.WriteUInt16BigEndian(Tx, transaction);
        Tx[2] = Tx[3] = 0;                          // protocol id
        // The MBAP length field counts the unit id byte plus the PDU.
        BinaryPrimitives.WriteUInt16BigEndian(Tx.AsSpan(4), (ushort)(pduLength + 1));
        Tx[6] = unit;
        await _channel.WriteAsync(Tx.AsMemory(0, 7 + pduLength), cancellationToken).ConfigureAwait(false);

        // Header is separate from Rx so reading a stale reply does not overwrite anything still
        // needed.
        var header = new byte[7];
        int length;
        do
        {
            await _channel.ReadExactlyAsync(header.AsMemory(0, 1), cancellationToken).ConfigureAwait(false);
            _midFrame = true;
            await _channel.ReadExactlyAsync(header.AsMemory(1), cancellationToken).ConfigureAwait(false);
            length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) - 1;
            // 253 is the largest PDU, and a zero length would leave no function byte to check.
            if (length is < 1 or > 253)
            {
                // Can't resync an ordered stream: a bad header is terminal.
                throw new IOException("Malformed MBAP header.");
            }
            // The body is always consumed, even for a stale transaction, so the next header read
            // stays aligned with the stream.
            await _channel.ReadExactlyAsync(Rx.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
            _midFrame = false;
        }
        while (BinaryPrimitives.ReadUInt16BigEndian(header) != transaction);
        return length;
    }
}
