// Stand-in for the outside FluentModbus library: the server base, its unit buffers and request handling.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace FluentModbus;

/// <summary>
/// Holds each unit's holding registers, input registers and coils over the whole 16-bit address
/// space and answers request PDUs from them. Register buffers keep every word in wire (big-endian)
/// byte order, so a reader on a little-endian machine sees each word byte-swapped. An asynchronous
/// server runs each request as it arrives; otherwise requests wait until Update is called and run on
/// that caller's thread.
/// </summary>
public abstract class ModbusServer : IDisposable
{
    private const int AddressSpace = 65536;
    private readonly bool _isAsynchronous;
    private readonly Dictionary<byte, UnitBuffers> _units = [];
    private readonly List<byte> _unitIdentifiers = [];
    private readonly object _executionLock = new();
    private readonly ConcurrentQueue<PendingRequest> _pending = new();

    protected ModbusServer(bool isAsynchronous) => _isAsynchronous = isAsynchronous;

    public bool EnableRaisingEvents { get; set; }
    /// <summary>
    /// When false, a write raises a changed event only for the addresses whose value it changed.
    /// </summary>
    public bool AlwaysRaiseChangedEvent { get; set; }
    /// <summary>
    /// Called with the unit, function, starting address and count (or written value) of every
    /// request that reaches the unit; any code other than OK is sent back as an exception reply.
    /// </summary>
    public Func<byte, ModbusFunctionCode, ushort, ushort, ModbusExceptionCode>? RequestValidator { get; set; }
    /// <summary>
    /// Called first with the same arguments; its answer decides what the transport does with the
    /// request.
    /// </summary>
    public Func<byte, ModbusFunctionCode, ushort, ushort, ServerRequestInterception>? RequestInterception { get; set; }
    public IReadOnlyList<byte> UnitIdentifiers => _unitIdentifiers;

    public event EventHandler<RegistersChangedEventArgs>? RegistersChanged;
    public event EventHandler<CoilsChangedEventArgs>? CoilsChanged;
    public event EventHandler<ReadCompletedEventArgs>? ReadCompleted;

    public void AddUnit(byte unitIdentifier)
    {
        _units.Add(unitIdentifier, new UnitBuffers());
        _unitIdentifiers.Add(unitIdentifier);
    }

    public Span<short> GetHoldingRegisters(byte unitIdentifier) =>
        MemoryMarshal.Cast<byte, short>(Unit(unitIdentifier).HoldingRegisters.AsSpan());

    public Span<short> GetInputRegisters(byte unitIdentifier) =>
        MemoryMarshal.Cast<byte, short>(Unit(unitIdentifier).InputRegisters.AsSpan());

    /// <summary>
    /// Coil n is bit n % 8 of byte n / 8.
    /// </summary>
    public Span<byte> GetCoils(byte unitIdentifier) => Unit(unitIdentifier).Coils;

    /// <summary>
    /// Runs the requests that wait for it; an asynchronous server has none.
    /// </summary>
    public void Update()
    {
        while (_pending.TryDequeue(out var request))
            request.Reply.TrySetResult(Execute(request.UnitIdentifier, request.Pdu));
    }

    public abstract void Stop();

    public void Dispose() => Stop();

    /// <summary>
    /// Requests still waiting for Update when the server stops get no reply.
    /// </summary>
    protected void DropPendingRequests()
    {
        while (_pending.TryDequeue(out var request))
            request.Reply.TrySetResult(null);
    }

    /// <summary>
    /// Returns the reply PDU, or null when no reply goes back.
    /// </summary>
    protected async Task<byte[]?> HandleRequestAsync(byte unitIdentifier, byte[] pdu, CancellationToken token)
    {
        var function = (ModbusFunctionCode)pdu[0];
        if (RequestInterception is null || pdu.Length < 5)
            return await ExecuteAsync(unitIdentifier, pdu);
        var effect = RequestInterception(unitIdentifier, function, Word(pdu, 1), Word(pdu, 3));
        if (effect.DropRequest)
        {
            effect.Completed?.Invoke("RequestDiscarded");
            return null;
        }
        if (effect.ExecuteWithoutReply)
        {
            await ExecuteAsync(unitIdentifier, pdu);
            effect.Completed?.Invoke("WriteExecutedReplySuppressed");
            return null;
        }
        if (effect.DelayMilliseconds > 0)
        {
            await Task.Delay(effect.DelayMilliseconds, token);
            if (IsWrite(function) && effect.WriteStillApplies?.Invoke() == false)
            {
                effect.Completed?.Invoke("DelayedWriteDiscarded");
                return null;
            }
        }
        if (effect.ExceptionCode != ModbusExceptionCode.OK)
        {
            effect.Completed?.Invoke("ExceptionReplySent");
            return ExceptionReply(function, effect.ExceptionCode);
        }
        var reply = await ExecuteAsync(unitIdentifier, pdu);
        effect.Completed?.Invoke(effect.DelayMilliseconds > 0 ? "DelayedReplySent" : "ReplySent");
        return reply;
    }

    private Task<byte[]?> ExecuteAsync(byte unitIdentifier, byte[] pdu)
    {
        if (_isAsynchronous)
            return Task.FromResult(Execute(unitIdentifier, pdu));
        var request = new PendingRequest(unitIdentifier, pdu);
        _pending.Enqueue(request);
        return request.Reply.Task;
    }

    private byte[]? Execute(byte unitIdentifier, byte[] pdu)
    {
        var function = (ModbusFunctionCode)pdu[0];
        // Every supported request carries an address and a count or value after the function code;
        // the multiple writes add a byte count and their data.
        int? length = function switch
        {
            ModbusFunctionCode.ReadCoils or ModbusFunctionCode.ReadHoldingRegisters or ModbusFunctionCode.ReadInputRegisters
                or ModbusFunctionCode.WriteSingleCoil or ModbusFunctionCode.WriteSingleRegister => 5,
            ModbusFunctionCode.WriteMultipleCoils or ModbusFunctionCode.WriteMultipleRegisters
                => pdu.Length > 5 ? 6 + pdu[5] : 0,
            ModbusFunctionCode.ReadWriteMultipleRegisters => pdu.Length > 9 ? 10 + pdu[9] : 0,
            _ => null,
        };
        if (length is null)
            return ExceptionReply(function, ModbusExceptionCode.IllegalFunction);
        if (pdu.Length != length)
            return ExceptionReply(function, ModbusExceptionCode.IllegalDataValue);
        var address = Word(pdu, 1);
        var countOrValue = Word(pdu, 3);
        lock (_executionLock)
        {
            var code = RequestValidator?.Invoke(unitIdentifier, function, address, countOrValue) ?? ModbusExceptionCode.OK;
            if (code != ModbusExceptionCode.OK)
                return ExceptionReply(function, code);
            if (!_units.TryGetValue(unitIdentifier, out var unit))
                return ExceptionReply(function, ModbusExceptionCode.GatewayTargetFailedToRespond);
            return function switch
            {
                ModbusFunctionCode.ReadCoils => ReadCoils(unitIdentifier, unit, address, countOrValue),
                ModbusFunctionCode.ReadHoldingRegisters => ReadRegisters(unitIdentifier, function, unit.HoldingRegisters, address, countOrValue),
                ModbusFunctionCode.ReadInputRegisters => ReadRegisters(unitIdentifier, function, unit.InputRegisters, address, countOrValue),
                ModbusFunctionCode.WriteSingleCoil => countOrValue is 0xFF00 or 0x0000
                    ? WriteCoils(unitIdentifier, unit, address, 1, [(byte)(countOrValue >> 15)], pdu)
                    : ExceptionReply(function, ModbusExceptionCode.IllegalDataValue),
                ModbusFunctionCode.WriteSingleRegister => WriteRegisters(unitIdentifier, unit, function, address, 1, pdu.AsSpan(3, 2), pdu),
                ModbusFunctionCode.WriteMultipleCoils => pdu[5] == (countOrValue + 7) / 8 && countOrValue <= 1968
                    ? WriteCoils(unitIdentifier, unit, address, countOrValue, pdu.AsSpan(6), pdu[..5])
                    : ExceptionReply(function, ModbusExceptionCode.IllegalDataValue),
                ModbusFunctionCode.WriteMultipleRegisters => pdu[5] == 2 * countOrValue && countOrValue <= 123
                    ? WriteRegisters(unitIdentifier, unit, function, address, countOrValue, pdu.AsSpan(6), pdu[..5])
                    : ExceptionReply(function, ModbusExceptionCode.IllegalDataValue),
                ModbusFunctionCode.ReadWriteMultipleRegisters => ReadWriteRegisters(unitIdentifier, unit, pdu),
                _ => ExceptionReply(function, ModbusExceptionCode.IllegalFunction),
            };
        }
    }

    private byte[] ReadCoils(byte unitIdentifier, UnitBuffers unit, ushort address, ushort count)
    {
        if (RangeError(address, count, 2000) is { } error)
            return ExceptionReply(ModbusFunctionCode.ReadCoils, error);
        var reply = new byte[2 + (count + 7) / 8];
        reply[0] = (byte)ModbusFunctionCode.ReadCoils;
        reply[1] = (byte)(reply.Length - 2);
        var values = new ushort[count];
        for (var i = 0; i < count; i++)
        {
            if ((unit.Coils[(address + i) / 8] & (1 << ((address + i) % 8))) == 0) continue;
            reply[2 + i / 8] |= (byte)(1 << (i % 8));
            values[i] = 1;
        }
        if (EnableRaisingEvents)
            ReadCompleted?.Invoke(this, new(unitIdentifier, ModbusFunctionCode.ReadCoils, address, values));
        return reply;
    }

    private byte[] ReadRegisters(byte unitIdentifier, ModbusFunctionCode function, byte[] buffer, ushort address, ushort count)
    {
        if (RangeError(address, count, 125) is { } error)
            return ExceptionReply(function, error);
        var reply = new byte[2 + 2 * count];
        reply[0] = (byte)function;
        reply[1] = (byte)(2 * count);
        buffer.AsSpan(2 * address, 2 * count).CopyTo(reply.AsSpan(2));
        if (EnableRaisingEvents)
        {
            var values = new ushort[count];
            for (var i = 0; i < count; i++)
                values[i] = Word(reply, 2 + 2 * i);
            ReadCompleted?.Invoke(this, new(unitIdentifier, function, address, values));
        }
        return reply;
    }

    private byte[] WriteCoils(byte unitIdentifier, UnitBuffers unit, ushort address, ushort count,
        ReadOnlySpan<byte> bits, byte[] reply)
    {
        var function = (ModbusFunctionCode)reply[0];
        if (RangeError(address, count, 1968) is { } error)
            return ExceptionReply(function, error);
        var changed = new List<int>();
        for (var i = 0; i < count; i++)
        {
            var mask = (byte)(1 << ((address + i) % 8));
            ref var target = ref unit.Coils[(address + i) / 8];
            var value = (bits[i / 8] & (1 << (i % 8))) != 0;
            if (AlwaysRaiseChangedEvent || value != ((target & mask) != 0))
                changed.Add(address + i);
            target = value ? (byte)(target | mask) : (byte)(target & ~mask);
        }
        if (EnableRaisingEvents && changed.Count > 0)
            CoilsChanged?.Invoke(this, new(unitIdentifier, [.. changed]));
        return reply;
    }

    private byte[] WriteRegisters(byte unitIdentifier, UnitBuffers unit, ModbusFunctionCode function,
        ushort address, ushort count, ReadOnlySpan<byte> data, byte[] reply)
    {
        if (RangeError(address, count, 123) is { } error)
            return ExceptionReply(function, error);
        var target = unit.HoldingRegisters.AsSpan(2 * address, 2 * count);
        var changed = new List<int>();
        for (var i = 0; i < count; i++)
            if (AlwaysRaiseChangedEvent || !data.Slice(2 * i, 2).SequenceEqual(target.Slice(2 * i, 2)))
                changed.Add(address + i);
        data.CopyTo(target);
        if (EnableRaisingEvents && changed.Count > 0)
            RegistersChanged?.Invoke(this, new(unitIdentifier, [.. changed]));
        return reply;
    }

    /// <summary>
    /// The write is done before the read, so the reply already holds the written words.
    /// </summary>
    private byte[] ReadWriteRegisters(byte unitIdentifier, UnitBuffers unit, byte[] pdu)
    {
        var function = ModbusFunctionCode.ReadWriteMultipleRegisters;
        var writeCount = Word(pdu, 7);
        var error = pdu[9] != 2 * writeCount ? ModbusExceptionCode.IllegalDataValue
            : RangeError(Word(pdu, 1), Word(pdu, 3), 125) ?? RangeError(Word(pdu, 5), writeCount, 121);
        if (error is { } code)
            return ExceptionReply(function, code);
        WriteRegisters(unitIdentifier, unit, function, Word(pdu, 5), writeCount, pdu.AsSpan(10), pdu);
        return ReadRegisters(unitIdentifier, function, unit.HoldingRegisters, Word(pdu, 1), Word(pdu, 3));
    }

    private static ModbusExceptionCode? RangeError(ushort address, ushort count, int maximumCount) =>
        count == 0 || count > maximumCount ? ModbusExceptionCode.IllegalDataValue
        : address + count > AddressSpace ? ModbusExceptionCode.IllegalDataAddress
        : null;

    private static bool IsWrite(ModbusFunctionCode function) => function is ModbusFunctionCode.WriteSingleCoil
        or ModbusFunctionCode.WriteSingleRegister or ModbusFunctionCode.WriteMultipleCoils
        or ModbusFunctionCode.WriteMultipleRegisters or ModbusFunctionCode.ReadWriteMultipleRegisters;

    private static byte[] ExceptionReply(ModbusFunctionCode function, ModbusExceptionCode code) =>
        [(byte)((byte)function | 0x80), (byte)code];

    private static ushort Word(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset));

    private UnitBuffers Unit(byte unitIdentifier) => _units.TryGetValue(unitIdentifier, out var unit)
        ? unit
        : throw new KeyNotFoundException($"Unit {unitIdentifier} is not served by this server.");

    private sealed class UnitBuffers
    {
        public byte[] HoldingRegisters { get; } = new byte[2 * AddressSpace];
        public byte[] InputRegisters { get; } = new byte[2 * AddressSpace];
        public byte[] Coils { get; } = new byte[AddressSpace / 8];
    }

    private sealed class PendingRequest(byte unitIdentifier, byte[] pdu)
    {
        public byte UnitIdentifier { get; } = unitIdentifier;
        public byte[] Pdu { get; } = pdu;
        public TaskCompletionSource<byte[]?> Reply { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
