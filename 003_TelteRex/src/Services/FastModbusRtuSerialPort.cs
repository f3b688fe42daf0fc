using FluentModbus;
using SerialPorts;
using SerialPorts.Capture;

namespace TelteRex.Services
{
    /// <summary>
    /// The RTU server's port on SerialPorts' FastSerialPort, whose traffic can be recorded to a
    /// capture file while the server runs.
    /// </summary>
    public sealed class FastModbusRtuSerialPort : IModbusRtuSerialPort
    {
        private readonly SerialSettings _settings;
        private FastSerialPort? _port;
        private Recording? _recording;

        public FastModbusRtuSerialPort(SerialSettings settings) => _settings = settings;

        /// <summary>Port settings from the values the server's start takes.</summary>
        public static SerialSettings Settings(string portName, int baudRate, System.IO.Ports.Parity parity,
            int dataBits, System.IO.Ports.StopBits stopBits) => new(portName)
        {
            BaudRate = baudRate,
            Parity = (SerialParity)parity,
            DataBits = dataBits,
            StopBits = stopBits switch
            {
                System.IO.Ports.StopBits.Two => SerialStopBits.Two,
                System.IO.Ports.StopBits.OnePointFive => SerialStopBits.OnePointFive,
                _ => SerialStopBits.One
            }
        };

        public string PortName => _settings.PortName;

        /// <summary>Milliseconds a read may wait for data; -1 waits with no limit.</summary>
        public int ReadTimeout { get; set; } = -1;

        /// <summary>
        /// A null port reads as closed, and so does a port whose IsOpen turned false.
        /// </summary>
        public bool IsOpen => Volatile.Read(ref _port)?.IsOpen == true;

        public void Open()
        {
            // While a port is open, Open keeps it; otherwise a newly opened port is stored in
            // place of the field's value.
            if (!IsOpen) Volatile.Write(ref _port, FastSerialPort.Open(_settings));
        }

        /// <summary>
        /// Exchange hands the port to only one caller, so concurrent Close calls dispose it once; a
        /// read or write that already took the port keeps that reference.
        /// </summary>
        public void Close() => Interlocked.Exchange(ref _port, null)?.Dispose();

        public async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            var port = Volatile.Read(ref _port) ?? throw new InvalidOperationException($"{PortName} is not open.");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // A negative ReadTimeout sets no timer, so only the caller's token can end the read.
            if (ReadTimeout >= 0) timeout.CancelAfter(ReadTimeout);
            int read;
            // Only a cancel from the timer becomes a TimeoutException; a cancel of the caller's
            // own token passes through as OperationCanceledException.
            try { read = await port.ReadAsync(buffer.AsMemory(offset, count), timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                throw new TimeoutException($"{PortName}: no data within {ReadTimeout} ms.");
            }
            // Only the bytes actually read are recorded. The recording is looked up after the
            // await, so a capture started during the read still gets them.
            Volatile.Read(ref _recording)?.Received(buffer.AsSpan(offset, read));
            return read;
        }

        public async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            var port = Volatile.Read(ref _port) ?? throw new InvalidOperationException($"{PortName} is not open.");
            // Read once, so BeginWrite and EndWrite reach the same recording even if the capture
            // is stopped during the write.
            var recording = Volatile.Read(ref _recording);
            // Without a recording the id is 0 and is never used.
            long writeId = recording?.BeginWrite(buffer.AsSpan(offset, count)) ?? 0;
            try
            {
                await port.WriteAsync(buffer.AsMemory(offset, count), token).ConfigureAwait(false);
                recording?.EndWrite(writeId, WriteResult.Completed);
            }
            catch (OperationCanceledException)
            {
                recording?.EndWrite(writeId, WriteResult.Canceled);
                throw;
            }
            catch
            {
                recording?.EndWrite(writeId, WriteResult.Failed);
                throw;
            }
        }

        /// <summary>Starts recording this port's traffic to <paramref name="path"/>; one recording at a time.</summary>
        public Task<Recording> StartCaptureAsync(string path)
        {
            var recording = new Recording(this, new TrafficCapture(path));
            // Only the first capture is attached; a second one closes its own file without
            // awaiting it, then throws.
            if (Interlocked.CompareExchange(ref _recording, recording, null) is not null)
            {
                _ = recording.Capture.DisposeAsync();
                throw new InvalidOperationException($"{PortName} is already being captured.");
            }
            return Task.FromResult(recording);
        }

        /// <summary>A running capture of the port; disposing it detaches it and closes the file.</summary>
        public sealed class Recording : IAsyncDisposable
        {
            private readonly FastModbusRtuSerialPort _owner;
            private readonly ushort _channel;

            internal Recording(FastModbusRtuSerialPort owner, TrafficCapture capture)
            {
                _owner = owner;
                Capture = capture;
                _channel = capture.RegisterChannel(owner.PortName);
            }

            internal TrafficCapture Capture { get; }

            /// <summary>Completes when the capture file is closed, after dispose or on a write error.</summary>
            public Task WriterCompletion => Capture.WriterCompletion;

            public long Dropped => Capture.Dropped;

            internal void Received(ReadOnlySpan<byte> data) => Capture.Record(_channel, Direction.Rx, data);

            internal long BeginWrite(ReadOnlySpan<byte> data) => Capture.BeginWrite(_channel, data);

            internal void EndWrite(long writeId, WriteResult result) => Capture.EndWrite(_channel, writeId, result);

            public ValueTask DisposeAsync()
            {
                // Detaches only while this recording is the attached one, so disposing an older
                // recording never detaches a newer one.
                Interlocked.CompareExchange(ref _owner._recording, null, this);
                return Capture.DisposeAsync();
            }
        }
    }
}
