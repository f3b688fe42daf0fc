// Stand-in for the outside FluentModbus library: the Modbus RTU server and its serial port.
using System.Buffers.Binary;
using System.IO.Ports;

namespace FluentModbus;

/// <summary>
/// The serial line an RTU server reads requests from and writes replies to.
/// </summary>
public interface IModbusRtuSerialPort
{
    bool IsOpen { get; }
    void Open();
    void Close();
    Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token);
    Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token);
}

public sealed class ModbusRtuSerialPort(SerialPort serialPort) : IModbusRtuSerialPort
{
    public bool IsOpen => serialPort.IsOpen;
    public void Open() => serialPort.Open();
    public void Close() => serialPort.Close();

    public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
        serialPort.BaseStream.ReadAsync(buffer, offset, count, token);

    public Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
        serialPort.BaseStream.WriteAsync(buffer, offset, count, token);
}

/// <summary>
/// Reads RTU frames (unit, PDU, CRC-16 low byte first) off the port and answers those whose CRC
/// holds and whose unit it serves; frames for other units get no reply, as on a shared bus. Stop
/// ends the read but leaves the port to its owner.
/// </summary>
public sealed class ModbusRtuServer : ModbusServer
{
    private CancellationTokenSource? _stop;
    private IModbusRtuSerialPort? _port;

    public ModbusRtuServer(byte unitIdentifier) : this(unitIdentifier, true)
    {
    }

    public ModbusRtuServer(byte unitIdentifier, bool isAsynchronous) : base(isAsynchronous) => AddUnit(unitIdentifier);

    public ModbusRtuServer(IEnumerable<byte> unitIdentifiers) : base(true)
    {
        foreach (var unitIdentifier in unitIdentifiers)
            AddUnit(unitIdentifier);
    }

    public bool IsListening => Volatile.Read(ref _stop) is not null && _port is { IsOpen: true };

    /// <summary>
    /// Opens the port before returning, so a port that cannot open throws here.
    /// </summary>
    public void Start(IModbusRtuSerialPort serialPort)
    {
        if (_stop is not null)
            throw new InvalidOperationException("The server is already running.");
        if (!serialPort.IsOpen)
            serialPort.Open();
        var stop = new CancellationTokenSource();
        (_port, _stop) = (serialPort, stop);
        _ = Task.Run(() => ListenAsync(serialPort, stop.Token));
    }

    public override void Stop()
    {
        var stop = Interlocked.Exchange(ref _stop, null);
        if (stop is null) return;
        stop.Cancel();
        DropPendingRequests();
    }

    private async Task ListenAsync(IModbusRtuSerialPort port, CancellationToken token)
    {
        var received = new List<byte>();
        var chunk = new byte[256];
        try
        {
            while (!token.IsCancellationRequested)
            {
                var count = await port.ReadAsync(chunk, 0, chunk.Length, token);
                if (count == 0) return;
                received.AddRange(chunk[..count]);
                while (TakeFrame(received) is { } frame)
                {
                    if (!UnitIdentifiers.Contains(frame[0])) continue;
                    var reply = await HandleRequestAsync(frame[0], frame[1..^2], token);
                    if (reply is null) continue;
                    var output = new byte[reply.Length + 3];
                    output[0] = frame[0];
                    reply.CopyTo(output, 1);
                    BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(^2), Crc(output.AsSpan(0, output.Length - 2)));
                    await port.WriteAsync(output, 0, output.Length, token);
                }
            }
        }
        // A closed port or a stopped server ends the read.
        catch (Exception exception) when (exception is OperationCanceledException or IOException
            or ObjectDisposedException or InvalidOperationException) { }
    }

    /// <summary>
    /// Takes the first whole request frame with a valid CRC off the received bytes; its length follows
    /// from the function code (and the byte count of the multiple writes). Bytes that cannot start one
    /// are dropped one at a time until the stream lines up again.
    /// </summary>
    private static byte[]? TakeFrame(List<byte> received)
    {
        while (received.Count >= 4)
        {
            var length = received[1] switch
            {
                >= 1 and <= 6 => 8,
                15 or 16 => received.Count > 6 ? 9 + received[6] : 0,
                23 => received.Count > 10 ? 13 + received[10] : 0,
                _ => -1,
            };
            if (length == 0 || received.Count < length) return null;
            if (length > 0)
            {
                var frame = received.GetRange(0, length).ToArray();
                if (Crc(frame.AsSpan(0, length - 2)) == BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(length - 2)))
                {
                    received.RemoveRange(0, length);
                    return frame;
                }
            }
            received.RemoveAt(0);
        }
        return null;
    }

    /// <summary>
    /// CRC-16 with the reflected polynomial 0xA001, starting from 0xFFFF.
    /// </summary>
    private static ushort Crc(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }
}
