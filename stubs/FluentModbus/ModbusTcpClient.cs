// Stand-in for the outside FluentModbus library: the Modbus TCP client.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FluentModbus;

/// <summary>
/// Sends one request at a time and waits for its reply. Counts and values are in elements of T,
/// each taking sizeof(T) / 2 registers. An exception reply throws ModbusException; no reply within
/// the timeout throws IOException.
/// </summary>
public sealed class ModbusTcpClient : IDisposable
{
    private const int TimeoutMilliseconds = 1000;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private ModbusEndianness _endianness;
    private ushort _transaction;

    public void Connect(IPEndPoint remoteEndpoint, ModbusEndianness endianness)
    {
        Dispose();
        var client = new TcpClient(remoteEndpoint.AddressFamily)
        {
            NoDelay = true,
            ReceiveTimeout = TimeoutMilliseconds,
            SendTimeout = TimeoutMilliseconds
        };
        try { client.Connect(remoteEndpoint); }
        catch { client.Dispose(); throw; }
        (_client, _stream, _endianness) = (client, client.GetStream(), endianness);
    }

    public Span<T> ReadHoldingRegisters<T>(int unitIdentifier, int startingAddress, int count) where T : unmanaged =>
        ReadRegisters<T>(ModbusFunctionCode.ReadHoldingRegisters, unitIdentifier, startingAddress, count);

    public Span<T> ReadInputRegisters<T>(int unitIdentifier, int startingAddress, int count) where T : unmanaged =>
        ReadRegisters<T>(ModbusFunctionCode.ReadInputRegisters, unitIdentifier, startingAddress, count);

    public void WriteSingleRegister(int unitIdentifier, int registerAddress, ushort value) =>
        Transact(unitIdentifier, Request(ModbusFunctionCode.WriteSingleRegister, registerAddress, value));

    public void WriteSingleCoil(int unitIdentifier, int registerAddress, bool value) =>
        Transact(unitIdentifier, Request(ModbusFunctionCode.WriteSingleCoil, registerAddress, value ? 0xFF00 : 0x0000));

    public void WriteMultipleRegisters<T>(int unitIdentifier, int startingAddress, T[] dataset) where T : unmanaged
    {
        var data = MemoryMarshal.AsBytes(dataset.AsSpan()).ToArray();
        ToWireOrder<T>(data);
        var request = Request(ModbusFunctionCode.WriteMultipleRegisters, startingAddress, data.Length / 2, data.Length + 1);
        request[5] = (byte)data.Length;
        data.CopyTo(request, 6);
        Transact(unitIdentifier, request);
    }

    public void Dispose()
    {
        _client?.Dispose();
        (_client, _stream) = (null, null);
    }

    private Span<T> ReadRegisters<T>(ModbusFunctionCode function, int unitIdentifier, int startingAddress, int count)
        where T : unmanaged
    {
        var reply = Transact(unitIdentifier, Request(function, startingAddress, count * Unsafe.SizeOf<T>() / 2));
        var data = reply[2..];
        ToWireOrder<T>(data);
        return MemoryMarshal.Cast<byte, T>(data.AsSpan());
    }

    /// <summary>
    /// Reverses each element's bytes where the machine's order differs from the one asked for; the
    /// same swap turns wire order back into machine order.
    /// </summary>
    private void ToWireOrder<T>(byte[] data) where T : unmanaged
    {
        if (_endianness != ModbusEndianness.BigEndian || !BitConverter.IsLittleEndian) return;
        var size = Unsafe.SizeOf<T>();
        for (var offset = 0; offset + size <= data.Length; offset += size)
            Array.Reverse(data, offset, size);
    }

    /// <summary>
    /// The function code, an address and a count or value; extra bytes follow for data.
    /// </summary>
    private static byte[] Request(ModbusFunctionCode function, int address, int countOrValue, int extra = 0)
    {
        var request = new byte[5 + extra];
        request[0] = (byte)function;
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(1), (ushort)address);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(3), (ushort)countOrValue);
        return request;
    }

    /// <summary>
    /// Returns the reply PDU after checking that it answers this request.
    /// </summary>
    private byte[] Transact(int unitIdentifier, byte[] pdu)
    {
        var stream = _stream ?? throw new InvalidOperationException("The client is not connected.");
        var transaction = ++_transaction;
        var frame = new byte[7 + pdu.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, transaction);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(pdu.Length + 1));
        frame[6] = (byte)unitIdentifier;
        pdu.CopyTo(frame, 7);
        stream.Write(frame);

        var header = new byte[7];
        stream.ReadExactly(header);
        var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
        if (BinaryPrimitives.ReadUInt16BigEndian(header) != transaction || header[6] != (byte)unitIdentifier || length < 3)
            throw new IOException("The server's reply does not answer the request.");
        var reply = new byte[length - 1];
        stream.ReadExactly(reply);
        if ((reply[0] & 0x7F) != pdu[0])
            throw new IOException("The server's reply does not answer the request.");
        if ((reply[0] & 0x80) != 0)
            throw new ModbusException((ModbusExceptionCode)reply[1]);
        return reply;
    }
}
