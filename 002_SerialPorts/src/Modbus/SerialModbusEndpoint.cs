/*
 * Keeps a Modbus RTU server running over a serial port. Each pass opens the port if none is held,
 * wraps it in a capture tap when one is given, and runs a server until it ends or fails. Then it
 * disposes the port and waits before opening it again. Requests adds the counts of past servers to
 * the live one.
 */
namespace SerialPorts.Modbus;

using SerialPorts.Capture;

/// <summary>
/// A slave endpoint that owns its serial port. It recovers if the port disappears and then reappears, which is required for
/// USB to RS-485 adapters, and exposes status so a caller can observe the transitions.
/// </summary>
public sealed class SerialModbusEndpoint : IAsyncDisposable
{
    private readonly SerialSettings _settings;
    private readonly IReadOnlyDictionary<byte, RegisterBank> _units;
    private readonly TrafficCapture? _capture;
    private readonly CancellationTokenSource _stop = new();
    private Task _run = Task.CompletedTask;
    private ModbusRtuServer? _server;
    private long _requestsBeforeRestart;

    public string Status { get; private set; } = "Stopped";

    public SerialModbusEndpoint(SerialSettings settings, IReadOnlyDictionary<byte, RegisterBank> units, TrafficCapture? capture = null)
        => (_settings, _units, _capture) = (settings, units, capture);

    public int Restarts { get; private set; }
    public long Requests => _requestsBeforeRestart + (_server?.Requests ?? 0);

    public void Start()
    {
        // The first open happens here, so an error on it reaches the caller of Start. Later opens
        // happen inside the loop.
        FastSerialPort port = FastSerialPort.Open(_settings);
        _run = Task.Run(() => RunAsync(port));
    }

    private async Task RunAsync(FastSerialPort? port)
    {
        TimeSpan delay = TimeSpan.FromMilliseconds(250);
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // After the first pass, the finally block has cleared port, so every retry opens a
                // fresh one.
                port ??= FastSerialPort.Open(_settings);
                IByteChannel channel = _capture is null ? port : new TappedChannel(port, _capture);
                _server = new ModbusRtuServer(channel, _units);
                Status = $"Listening {_settings}";
                // The backoff resets only once a port has opened and a server was built.
                delay = TimeSpan.FromMilliseconds(250);
                await _server.RunAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Status = $"Recovering {_settings.PortName}: {ex.Message}";
                Restarts++;
            }
            finally
            {
                // The finished server's count is added before it is dropped, so Requests does not
                // fall back.
                _requestsBeforeRestart += _server?.Requests ?? 0;
                _server = null;
                port?.Dispose();
                port = null;
            }
            try { await Task.Delay(delay, _stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // Even a server that returns normally is followed by a delay. The delay goes 250, 500,
            // 1000, 2000, then 4000 ms, and stays at 4 s because the doubling stops there.
            if (delay < TimeSpan.FromSeconds(4)) delay *= 2;
        }
        Status = "Stopped";
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _run.ConfigureAwait(false);
        _stop.Dispose();
    }
}
