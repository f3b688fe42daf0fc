/*
 * Hosts a Modbus server over TCP or RTU serial, passing each request to a register session and
 * framing the replies. The settings record validates its fields and converts to and from a
 * channel's string transport settings, rejecting any key it would not write itself. The host opens
 * its transport and a session in the constructor, and runs the receive loop as Completion. Session
 * replacement and Dispose both take the shared gate lock; Dispose cancels the loop, closes the
 * transport and disposes the session.
 */
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO.Ports;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed record ModularNativeChannelSettings(ProtocolKind Protocol, string Address, int Port, string ComPort, int Baud, Parity Parity, StopBits StopBits, ModularNativeTemperatureCurve TemperatureCurve = ModularNativeTemperatureCurve.KiltechCurve0)
{
    /// <summary>
    /// Throws ArgumentException on the first rule broken. For RTU the port name must be COM
    /// followed by a number not starting with zero, such as COM3; the baud must be 300 to 115200,
    /// and stop bits must be One or Two.
    /// </summary>
    public void Validate()
    {
        if (!Enum.IsDefined(TemperatureCurve)) throw new ArgumentException("Unknown temperature curve.");
        if (Protocol == ProtocolKind.ModbusTcp)
        {
            if (!IPAddress.TryParse(Address, out _) || Port is < 1 or > 65535) throw new ArgumentException("Enter a local listening IP address and port 1–65535.");
        }
        else if (Protocol == ProtocolKind.ModbusRtu)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(ComPort, "^COM[1-9][0-9]*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || Baud is < 300 or > 115200 || !Enum.IsDefined(Parity) || StopBits is not (StopBits.One or StopBits.Two)) throw new ArgumentException("RTU requires a COM port, explicit baud rate, parity and one or two stop bits (8 data bits).");
        }
        else throw new ArgumentException("Choose Modbus TCP or RTU.");
    }
    /// <summary>
    /// Validates first, so an invalid record never yields settings. The fixed nativeServer and
    /// autoStart entries are exactly what FromChannel requires, and numbers use the invariant
    /// culture so they parse back identically.
    /// </summary>
    public Dictionary<string, string> ToSettings()
    {
        Validate();
        var d = new Dictionary<string, string> { ["autoStart"] = "false", ["nativeServer"] = "true", ["temperatureCurve"] = TemperatureCurve.ToString() };
        if (Protocol == ProtocolKind.ModbusTcp) { d["listenAddress"] = Address; d["port"] = Port.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        else { d["comPort"] = ComPort; d["baud"] = Baud.ToString(System.Globalization.CultureInfo.InvariantCulture); d["parity"] = Parity.ToString(); d["stopBits"] = StopBits.ToString(); }
        return d;
    }
    public static ModularNativeChannelSettings FromChannel(ProjectProtocolChannelDefinition channel)
    {
        var s = channel.TransportSettings;
        string Get(string key) => s.TryGetValue(key, out var v) ? v : throw new ArgumentException($"Missing channel setting: {key}.");
        // Only server channels marked native and not auto-started pass; a missing key reads as
        // null here and fails the comparison.
        if (channel.Mode != ProtocolChannelMode.Server || s.GetValueOrDefault("nativeServer") != "true" || s.GetValueOrDefault("autoStart") != "false") throw new ArgumentException("Configure this channel as an explicitly started native server.");
        // Enum.Parse throws on an unknown name, and Validate below rejects numeric strings that
        // parse to undefined values.
        var curve = Enum.Parse<ModularNativeTemperatureCurve>(Get("temperatureCurve"));
        // The unused transport's fields get placeholders (empty strings, zero, Parity.None,
        // StopBits.One), which Validate ignores for that protocol.
        ModularNativeChannelSettings r = channel.Protocol == ProtocolKind.ModbusTcp ? new(channel.Protocol, Get("listenAddress"), int.Parse(Get("port"), System.Globalization.CultureInfo.InvariantCulture), "", 0, Parity.None, StopBits.One, curve) : new(channel.Protocol, "", 0, Get("comPort"), int.Parse(Get("baud"), System.Globalization.CultureInfo.InvariantCulture), Enum.Parse<Parity>(Get("parity")), Enum.Parse<StopBits>(Get("stopBits")), curve);
        r.Validate();
        // Rejects any stored key outside the set ToSettings writes, such as a port key left on an
        // RTU channel.
        if (s.Keys.Except(r.ToSettings().Keys).Any()) throw new ArgumentException("Unknown native channel setting.");
        return r;
    }
}

public sealed class ModularNativeChannelHost : IDisposable
{
    /// <summary>
    /// _gate comes from the caller and is shared with it; _stop is cancelled only by Dispose and
    /// ends either loop.
    /// </summary>
    readonly object _gate; readonly Func<INativeRegisterSession> _open; readonly Func<DateTime> _time; readonly CancellationTokenSource _stop = new();
    TcpListener? _listener; TcpClient? _client; System.IO.Ports.SerialPort? _serial; INativeRegisterSession? _session; bool _disposed; long _requests, _rejected;
    public string Status { get; private set; } = "Stopped"; public string LastRequest { get; private set; } = "No controller request.";
    public long Requests => _requests; public long Rejected => _rejected; public DateTime? LastActivityUtc { get; private set; }
    /// <summary>
    /// ClientConnected is null for RTU, which has no connection to report.
    /// </summary>
    public bool Running => !_disposed && (_listener is not null || _serial?.IsOpen == true); public bool? ClientConnected => _isTcp ? !_disposed && _client is not null : null; public Task Completion { get; private set; } = Task.CompletedTask;
    readonly bool _isTcp;
    public ModularNativeChannelHost(ModularNativeChannelSettings settings, object gate, Func<INativeRegisterSession> open, Func<DateTime> time) { settings.Validate(); _gate = gate; _open = open; _time = time; _isTcp = settings.Protocol == ProtocolKind.ModbusTcp;
        // The TCP listener allows a backlog of one pending connection. The serial port uses 8 data
        // bits and a 100 ms read timeout, which ReadSerialFrames treats as the gap that ends a
        // frame. If opening fails partway, Dispose releases whatever was opened before the
        // exception is rethrown.
        try { if (settings.Protocol == ProtocolKind.ModbusTcp) { _listener = new(IPAddress.Parse(settings.Address), settings.Port); _listener.Start(1); _session = _open(); Status = $"Listening {settings.Address}:{settings.Port}"; var listener = _listener; Completion = Task.Run(() => TcpLoop(listener)); } else { _serial = new System.IO.Ports.SerialPort(settings.ComPort, settings.Baud, settings.Parity, 8, settings.StopBits) { ReadTimeout = 100, WriteTimeout = 1000 }; _serial.Open(); _session = _open(); Status = $"Listening {settings.ComPort} / {settings.Baud} / {settings.Parity} / 8 / {settings.StopBits}"; var serial = _serial; Completion = Task.Run(() => SerialLoop(serial)); } }
        catch { Dispose(); throw; } }
    /// <summary>
    /// Serves one controller at a time. After each disconnect the session is disposed and a fresh
    /// one opened, so no session state carries over between controllers.
    /// </summary>
    async Task TcpLoop(TcpListener listener)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation or a stopped listener ends the loop quietly instead of raising an
            // error.
            try { client = await listener.AcceptTcpClientAsync(_stop.Token); } catch (Exception ex) when (_stop.IsCancellationRequested || ex is OperationCanceledException or ObjectDisposedException or InvalidOperationException) { break; }
            NetworkStream stream; byte[] header; byte[] body; byte[] response;
            using (client)
            {
                _client = client;
                // Reads the 7-byte MBAP header: transaction id, protocol id (must be 0), length
                // and unit. The length counts the unit byte plus the PDU, so a length of 6 means a
                // 5-byte PDU; values outside 2..254 close the connection. The reply echoes the
                // first four header bytes and the unit, and sets its length to the response length
                // plus one. The idle timer restarts for each request, so 5 s without a complete
                // request drops the client.
                try { client.NoDelay = true; client.ReceiveTimeout = 5000; stream = client.GetStream(); using var idle = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token); var token = idle.Token; while (!token.IsCancellationRequested && client.Connected) { idle.CancelAfter(client.ReceiveTimeout); header = new byte[7]; await stream.ReadExactlyAsync(header, token); if (header[2] != 0 || header[3] != 0) break; int length = (header[4] << 8) | header[5]; if (length is < 2 or > 254) break; body = new byte[length - 1]; await stream.ReadExactlyAsync(body.AsMemory(0, length - 1), token); response = Process(header[6], body.AsSpan(0, length - 1)); byte[] reply = new byte[7 + response.Length]; Array.Copy(header, 0, reply, 0, 4); reply[4] = (byte)(((response.Length + 1) >> 8) & 0xff); reply[5] = (byte)((response.Length + 1) & 0xff); reply[6] = header[6]; Array.Copy(response, 0, reply, 7, response.Length); await stream.WriteAsync(reply, token); } }
                catch { /* controller disconnected/timed out; close and accept another client */ }
            }
            _client = null;
            // Runs under the gate so it cannot interleave with Dispose; no new session is opened
            // once stopping.
            lock (_gate) { Disconnect(); if (!_disposed && !_stop.IsCancellationRequested) _session = _open(); }
        }
    }
    /// <summary>
    /// Passes the port's ReadByte and Write into ReadSerialFrames, which holds all the RTU framing.
    /// </summary>
    void SerialLoop(SerialPort serial) => ReadSerialFrames(serial.ReadByte, serial.Write);
    /// <summary>
    /// A read timeout (the silent gap between RTU frames) closes the collected frame. Frames with
    /// a bad CRC are dropped, broadcasts (unit 0) get no reply, and any other read failure, such as
    /// the port closing on stop, ends the loop.
    /// </summary>
    void ReadSerialFrames(Func<int> readByte, Action<byte[], int, int> write)
    {
        var frame = new List<byte>(256);
        while (!_stop.IsCancellationRequested)
        {
            int value;
            try { value = readByte(); }
            catch (TimeoutException) { value = -1; }
            catch { break; }
            if (value >= 0)
            {
                // A frame longer than the 256-byte RTU maximum is noise; it is discarded.
                frame.Add((byte)value);
                if (frame.Count > 256) frame.Clear();
                continue;
            }
            // Anything shorter cannot hold a unit, a function code and two CRC bytes, so it is
            // dropped.
            if (frame.Count >= 4)
            {
                var bytes = frame.ToArray();
                // The CRC is sent low byte first; for example, trailing bytes 0x34 0x12 compare as
                // 0x1234.
                if (Crc(bytes.AsSpan(0, bytes.Length - 2)) == (ushort)(bytes[^2] | bytes[^1] << 8))
                {
                    // Broadcasts are still processed by the session; only their reply is
                    // suppressed below.
                    var response = Process(bytes[0], bytes.AsSpan(1, bytes.Length - 3));
                    if (bytes[0] != 0)
                    {
                        // Reply layout is the unit, then the response PDU, then a CRC over
                        // everything before it, low byte first.
                        var reply = new byte[response.Length + 3];
                        reply[0] = bytes[0];
                        Array.Copy(response, 0, reply, 1, response.Length);
                        ushort crc = Crc(reply.AsSpan(0, reply.Length - 2));
                        reply[^2] = (byte)(crc & 0xff);
                        reply[^1] = (byte)(crc >> 8);
                        // A write failure ends the loop, just as a read failure does.
                        try { write(reply, 0, reply.Length); } catch { break; }
                    }
                }
            }
            // The buffer is cleared after every gap, whether or not the frame was valid.
            frame.Clear();
        }
    }
    /// <summary>
    /// Shared by both loops. It runs the PDU through the session using the injected clock and
    /// counts the request. A response whose first byte has the high bit set also counts as
    /// rejected. RequestProcessed receives the session time, the UTC activity time, the unit, and
    /// copies of the request and reply.
    /// </summary>
    byte[] Process(byte unit, ReadOnlySpan<byte> pdu)
    {
        var response = _session!.Process(unit, pdu, _time()); _requests++; LastActivityUtc = DateTime.UtcNow; if ((response[0] & 0x80) != 0) _rejected++; LastRequest = _session.LastRequest;
        RequestProcessed?.Invoke(_time(), LastActivityUtc.Value, unit, pdu.ToArray(), response.AsSpan().ToArray());
        return response;
    }
    internal event Action<DateTime, DateTime, byte, byte[], byte[]>? RequestProcessed;
    /// <summary>
    /// Modbus CRC-16 starts at 0xFFFF and shifts each byte's bits out to the right, XORing in
    /// 0xA001 whenever the dropped bit is 1. An empty span returns 0xFFFF.
    /// </summary>
    public static ushort Crc(ReadOnlySpan<byte> bytes) { ushort crc = 0xffff; foreach (byte b in bytes) { crc ^= b; for (int i = 0; i < 8; i++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xa001 : crc >> 1); } return crc; }
    void Disconnect() { _session?.Dispose(); _session = null; }
    /// <summary>
    /// Cancels first so the loops see the stop; disposing the client and port then makes pending
    /// reads fail and exit.
    /// </summary>
    void DisposeResources() { _stop.Cancel(); _client?.Dispose(); _listener?.Stop(); _listener = null; _serial?.Dispose(); _serial = null; Disconnect(); }
    /// <summary>
    /// Runs under the gate and only once; later calls return immediately.
    /// </summary>
    public void Dispose() { lock (_gate) { if (_disposed) return; _disposed = true; DisposeResources(); Status = "Stopped; controller values invalidated"; } }
}
