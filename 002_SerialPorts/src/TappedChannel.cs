/*
 * Wraps another channel and reports its traffic to a TrafficCapture under an id obtained at
 * construction. Reads are recorded after they return data, while each write is opened before it is
 * sent and closed with its outcome. Disposal passes through to the inner channel only.
 */
using SerialPorts.Capture;

namespace SerialPorts;

/// <summary>Decorator that records every byte an engine moves over a channel.</summary>
public sealed class TappedChannel : IByteChannel, IAsyncDisposable
{
    private readonly IByteChannel _inner;
    private readonly TrafficCapture _capture;
    private readonly ushort _id;

    public TappedChannel(IByteChannel inner, TrafficCapture capture)
    {
        _inner = inner;
        _capture = capture;
        _id = capture.RegisterChannel(inner.Name);
    }

    public string Name => _inner.Name;

    public async System.Threading.Tasks.ValueTask<int> ReadAsync(
        System.Memory<byte> buffer, System.Threading.CancellationToken cancellationToken = default)
    {
        int n = await _inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        if (n > 0)
        {
            // A 0-byte read, which signals the link closed, is not recorded; only the bytes
            // actually filled are.
            _capture.Record(_id, Direction.Rx, buffer.Span[..n]);
        }
        return n;
    }

    public async System.Threading.Tasks.ValueTask WriteAsync(
        System.ReadOnlyMemory<byte> data, System.Threading.CancellationToken cancellationToken = default)
    {
        // The write is logged before sending, so the capture holds the data even when sending
        // fails; the returned id pairs it with the EndWrite outcome.
        long id = _capture.BeginWrite(_id, data.Span);
        try
        {
            await _inner.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            // Cancellation is reported separately from other failures, and the original exception
            // is rethrown unchanged.
            _capture.EndWrite(_id, id, ex is System.OperationCanceledException
                ? WriteResult.Canceled : WriteResult.Failed);
            throw;
        }
        _capture.EndWrite(_id, id, WriteResult.Completed);
    }

    public System.Threading.Tasks.ValueTask DisposeAsync() => _inner.DisposeAsync();
}
