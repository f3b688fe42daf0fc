/*
 * Opens a Win32 serial device with exclusive, overlapped access, configures it, and exposes it as
 * async and blocking byte I/O through an unbuffered FileStream. Open resolves the device path,
 * maps common open errors to specific exceptions, and runs Configure; if configuration fails, it
 * releases the handle. Configure sets the read timeouts so a read completes with whatever bytes
 * are available, and the read methods loop on 0-byte results. Dispose flips a shared flag, cancels
 * pending I/O and closes the stream, after which those loops throw ObjectDisposedException. DTR,
 * RTS and purge calls are skipped once the flag is set.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SerialPorts.Native;

namespace SerialPorts;

/// <summary>Async Win32 serial port opened directly through CreateFileW with overlapped I/O.</summary>
public sealed class FastSerialPort : IByteChannel
{
    private readonly SafeFileHandle _handle;
    private readonly FileStream _stream;
    /// <summary>
    /// 0 while open and 1 after Dispose; it is changed only through Interlocked and read through
    /// Volatile.
    /// </summary>
    private int _disposed;

    public SerialSettings Settings { get; }
    public string Name => Settings.PortName;
    public bool IsOpen => System.Threading.Volatile.Read(ref _disposed) == 0;

    private FastSerialPort(SerialSettings settings, SafeFileHandle handle)
    {
        Settings = settings;
        _handle = handle;
        // bufferSize 0 disables FileStream buffering, so every read and write goes straight to the
        // overlapped handle.
        _stream = new FileStream(handle, FileAccess.ReadWrite, bufferSize: 0, isAsync: true);
    }

    /// <summary>Opens a port by name or by a full device path starting with "\\".</summary>
    public static FastSerialPort Open(SerialSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A plain name gets the Win32 device prefix, e.g. "COM10" becomes \\.\COM10; names already
        // starting with \\ are used unchanged.
        string device = settings.PortName.StartsWith(@"\\", StringComparison.Ordinal)
            ? settings.PortName
            : @"\\.\" + settings.PortName;
        SafeFileHandle handle = Kernel32.CreateFileW(
            device,
            Kernel32.GENERIC_READ | Kernel32.GENERIC_WRITE,
            dwShareMode: 0,
            IntPtr.Zero,
            dwCreationDisposition: Kernel32.OPEN_EXISTING,
            Kernel32.FILE_FLAG_OVERLAPPED,
            IntPtr.Zero);
        if (handle.IsInvalid)
        {
            // The error code is read before the handle is disposed so the dispose call cannot
            // overwrite it.
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            Exception exception = error switch
            {
                Kernel32.ERROR_FILE_NOT_FOUND or Kernel32.ERROR_PATH_NOT_FOUND
                    => new IOException($"{settings.PortName} does not exist."),
                Kernel32.ERROR_ACCESS_DENIED
                    => new UnauthorizedAccessException($"{settings.PortName} is already open in another program."),
                _ => new IOException($"Cannot open {settings.PortName}: {new Win32Exception(error).Message}"),
            };
            throw exception;
        }

        try
        {
            Configure(handle, settings);
            return new FastSerialPort(settings, handle);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    private static void Configure(SafeFileHandle handle, SerialSettings s)
    {
        var dcb = new Kernel32.DCB { DCBlength = (uint)Marshal.SizeOf<Kernel32.DCB>() };
        // GetCommState fills in the DCB fields not set below, so SetCommState sends back a
        // complete structure.
        Check(Kernel32.GetCommState(handle, ref dcb), s, "GetCommState");

        dcb.BaudRate = (uint)s.BaudRate;
        dcb.ByteSize = (byte)s.DataBits;
        dcb.Parity = (byte)s.Parity;
        dcb.StopBits = (byte)s.StopBits;
        // Assigning Flags replaces every flag bit read from GetCommState, leaving only binary
        // mode, parity checking when parity is used, and the requested DTR and RTS enable bits.
        dcb.Flags = Kernel32.DCB_BINARY
                    | (s.Parity != SerialParity.None ? Kernel32.DCB_PARITY : 0u)
                    | (s.DtrEnable ? Kernel32.DCB_DTR_CONTROL_ENABLE : 0u)
                    | (s.RtsEnable ? Kernel32.DCB_RTS_CONTROL_ENABLE : 0u);
        Check(Kernel32.SetCommState(handle, ref dcb), s, "SetCommState");

        Check(Kernel32.SetupComm(handle, (uint)s.ReadBufferSize, (uint)s.WriteBufferSize), s, "SetupComm");

        // ReadIntervalTimeout and ReadTotalTimeoutMultiplier = MaxValue with a constant below
        // MaxValue: ReadFile returns as soon as any bytes are available, otherwise it waits for
        // the first byte until the total timeout expires.
        var timeouts = new Kernel32.COMMTIMEOUTS
        {
            ReadIntervalTimeout = uint.MaxValue,
            ReadTotalTimeoutMultiplier = uint.MaxValue,
            ReadTotalTimeoutConstant = uint.MaxValue - 1,
            WriteTotalTimeoutMultiplier = 0,
            WriteTotalTimeoutConstant = (uint)s.WriteTimeoutMs,
        };
        Check(Kernel32.SetCommTimeouts(handle, ref timeouts), s, "SetCommTimeouts");

        // Discards anything left in the driver's queues from before this open; the result is not
        // checked.
        Kernel32.PurgeComm(handle, Kernel32.PURGE_TXCLEAR | Kernel32.PURGE_RXCLEAR);
    }

    private static void Check(bool ok, SerialSettings s, string call)
    {
        if (!ok)
        {
            throw new IOException($"{s.PortName}: {call} failed: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
        }
    }

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (buffer.IsEmpty)
        {
            return 0;
        }

        while (true)
        {
            // Under the timeouts set in Configure, a read that sees no byte before the total
            // timeout completes with 0, so 0 here means idle, not end of link.
            int n = await _stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (n > 0)
            {
                return n;
            }

            // No data: stop once the port has been disposed, otherwise pause briefly and re-issue the read.
            ObjectDisposedException.ThrowIf(!IsOpen, this);
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
        }
    }

    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
        => _stream.WriteAsync(data, cancellationToken);

    /// <summary>Blocking read; retries every 1 ms until data arrives.</summary>
    public int Read(Span<byte> buffer)
    {
        if (buffer.IsEmpty)
        {
            return 0;
        }

        while (true)
        {
            int n = _stream.Read(buffer);
            if (n > 0)
            {
                return n;
            }

            // No data: stop once the port has been disposed, otherwise retry after a short pause.
            ObjectDisposedException.ThrowIf(!IsOpen, this);
            Thread.Sleep(1);
        }
    }

    public void Write(ReadOnlySpan<byte> data) => _stream.Write(data);

    public void DiscardBuffers()
    {
        if (IsOpen)
        {
            Kernel32.PurgeComm(_handle, Kernel32.PURGE_TXCLEAR | Kernel32.PURGE_RXCLEAR);
        }
    }

    public void SetDtr(bool on)
    {
        if (IsOpen)
        {
            Kernel32.EscapeCommFunction(_handle, on ? Kernel32.SETDTR : Kernel32.CLRDTR);
        }
    }

    public void SetRts(bool on)
    {
        if (IsOpen)
        {
            Kernel32.EscapeCommFunction(_handle, on ? Kernel32.SETRTS : Kernel32.CLRRTS);
        }
    }

    public void Dispose()
    {
        // Only the first caller gets past the exchange; later and concurrent calls return at once.
        if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancel the pending overlapped read before the handle is closed.
        try
        {
            if (!_handle.IsClosed)
            {
                // A null overlapped pointer cancels all outstanding I/O on the handle, from any
                // thread, so a blocked ReadAsync completes instead of holding the handle open.
                Kernel32.CancelIoEx(_handle, IntPtr.Zero);
            }
        }
        catch (ObjectDisposedException)
        {
        }

        // The FileStream owns the SafeFileHandle, so disposing it also closes the device.
        _stream.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
