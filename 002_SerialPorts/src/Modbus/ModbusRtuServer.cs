namespace SerialPorts.Modbus;

/// <summary>
/// RTU slave. Unknown addresses are ignored — on a shared bus a unit must
/// not answer for its neighbours, and silence is how a real one behaves.
/// </summary>
public sealed class ModbusRtuServer(IByteChannel channel, IReadOnlyDictionary<byte, RegisterBank> units)
{
    /// <summary>
    /// Responses go out on the same channel the requests are read from.
    /// </summary>
    private readonly IByteChannel _channel = channel;
    private readonly IReadOnlyDictionary<byte, RegisterBank> _units = units;
    private readonly RtuFrameReader _reader = new(channel, master: false);
    private long _requests;

    public long Requests => Volatile.Read(ref _requests);
    public long Resyncs => _reader.Resyncs;

    /// <summary>
    /// Serves until cancelled. Responses are written on the calling task with
    /// no lock.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // RTU Request ADU is 1+253+2 at most; Response PDU max is 253.
        var frame = new byte[260];
        while (true)
        {
            // Each frame starts with the unit id and ends in two CRC bytes, which are stripped
            // before dispatch.
            var request = await _reader.ReadFrameAsync(cancellationToken).ConfigureAwait(false);
            // Frames for units not in the map get no reply at all, not even an exception.
            if (!_units.TryGetValue(request.Span[0], out var bank))
            {
                continue;
            }

            frame[0] = request.Span[0];
            // The response is written just after the unit byte, leaving 259 bytes, more than the
            // 253 Process requires.
            var pduLength = ModbusResponder.Process(bank, request.Span[1..^2], frame.AsSpan(1));
            var frameLength = Crc16.Append(frame, 1 + pduLength);
            await _channel.WriteAsync(frame.AsMemory(0, frameLength), cancellationToken).ConfigureAwait(false);
            // Only the serving task writes the counter; Volatile lets another thread read it
            // through Requests.
            Volatile.Write(ref _requests, _requests + 1);
        }
    }
}
