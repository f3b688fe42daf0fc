namespace SerialPorts;

/// <summary>
/// Immutable configuration for a serial port. <c>with</c> expressions are the
/// fluent builder: <c>settings with { BaudRate = 115200 }</c>.
/// </summary>
public sealed record SerialSettings(string PortName)
{
    /// <summary>
    /// Defaults describe an 8-N-1 line at 9600 baud; each can be overridden with a with expression.
    /// </summary>
    public int BaudRate { get; init; } = 9600;
    public SerialParity Parity { get; init; } = SerialParity.None;
    public int DataBits { get; init; } = 8;
    public SerialStopBits StopBits { get; init; } = SerialStopBits.One;

    public bool DtrEnable { get; init; }
    public bool RtsEnable { get; init; }

    /// <summary>Capacity of an internal ring buffer, in bytes.</summary>
    public int ReadBufferSize { get; init; } = 4096;
    public int WriteBufferSize { get; init; } = 4096;

    /// <summary>Per-write deadline, in milliseconds.</summary>
    public int WriteTimeoutMs { get; init; } = 2000;

    /// <summary>
    /// Formats as port then baud/data/parity/stop, for example "COM3 9600/8/None/One".
    /// </summary>
    public override string ToString() => $"{PortName} {BaudRate}/{DataBits}/{Parity}/{StopBits}";
}

/// <summary>Parity as the Win32 DCB stores it, so a value is passed to the driver unchanged.</summary>
public enum SerialParity : byte
{
    None = 0,
    Odd = 1,
    Even = 2,
    Mark = 3,
    Space = 4,
}

/// <summary>Stop bits as the Win32 DCB stores them (ONESTOPBIT, ONE5STOPBITS, TWOSTOPBITS).</summary>
public enum SerialStopBits : byte
{
    One = 0,
    OnePointFive = 1,
    Two = 2,
}
