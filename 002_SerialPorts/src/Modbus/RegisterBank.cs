namespace SerialPorts.Modbus;

using System.Buffers.Binary;

/// <summary>A write received from a controller, recorded so the simulator can reflect it back.</summary>
public readonly record struct ControllerWrite(ModbusTable Table, ushort Address, ushort Count);

/// <summary>One unit's registers and coils.</summary>
/// <remarks>
/// Access is synchronised with a lock, so an application thread can update simulated inputs while the serial pump is answering.
/// The lock is uncontended in steady state and costs far less than the serial line time of the transaction.
/// </remarks>
public sealed class RegisterBank
{
    private readonly ushort[] _holding;
    private readonly ushort[] _input;
    private readonly bool[] _coils;
    private readonly bool[] _discrete;
    private readonly object _lock = new();
    private readonly System.Collections.Concurrent.ConcurrentQueue<ControllerWrite> _writes = new();

    /// <summary>
    /// Each table defaults to 65536 entries, which covers every 16-bit Modbus address.
    /// </summary>
    public RegisterBank(int holdingRegisters = 65536, int inputRegisters = 65536, int coils = 65536, int discreteInputs = 65536)
    {
        _holding = new ushort[holdingRegisters];
        _input = new ushort[inputRegisters];
        _coils = new bool[coils];
        _discrete = new bool[discreteInputs];
    }

    /// <summary>
    /// Record writes received from hardware so the simulator can reflect them. Disabled by default, because a real workload writes
    /// constantly and the queue would otherwise grow without bound.
    /// </summary>
    public bool TrackControllerWrites { get; set; }

    public bool TryDequeueWrite(out ControllerWrite write) => _writes.TryDequeue(out write);

    /// <summary>Apply several updates under one lock, so a reader sees them together rather than part way through.</summary>
    public void Batch(Action update)
    {
        lock (_lock)
        {
            update();
        }
    }

    public void WriteRegisters(ModbusTable table, int address, ReadOnlySpan<ushort> values)
    {
        lock (_lock) values.CopyTo(Registers(table).AsSpan(address, values.Length));
    }

    public void WriteRegister(ModbusTable table, int address, ushort value)
    {
        lock (_lock) Registers(table)[address] = value;
    }

    public void ReadRegisters(ModbusTable table, int address, Span<ushort> destination)
    {
        lock (_lock) Registers(table).AsSpan(address, destination.Length).CopyTo(destination);
    }

    public ushort ReadRegister(ModbusTable table, int address)
    {
        lock (_lock) return Registers(table)[address];
    }

    public void WriteBit(ModbusTable table, int address, bool value)
    {
        lock (_lock) Bits(table)[address] = value;
    }

    public bool ReadBit(ModbusTable table, int address)
    {
        lock (_lock) return Bits(table)[address];
    }

    private ushort[] Registers(ModbusTable table) => table switch
    {
        ModbusTable.HoldingRegisters => _holding,
        ModbusTable.InputRegisters => _input,
        _ => throw new ArgumentException($"{table} is not a register table.", nameof(table)),
    };

    private bool[] Bits(ModbusTable table) => table switch
    {
        ModbusTable.Coils => _coils,
        ModbusTable.DiscreteInputs => _discrete,
        _ => throw new ArgumentException($"{table} is not a bit table.", nameof(table)),
    };

    internal bool InRange(ModbusTable table, int address, int count)
    {
        int size = table is ModbusTable.Coils or ModbusTable.DiscreteInputs ? Bits(table).Length : Registers(table).Length;
        // Only the upper end is checked, so a negative address must be rejected by the caller;
        // with ushort addresses, address 65535 and count 1 gives 65536 and fits.
        return address + count <= size;
    }

    internal void CopyRegistersToWire(ModbusTable table, int address, int count, Span<byte> destination)
    {
        lock (_lock)
        {
            Span<ushort> registers = Registers(table).AsSpan(address, count);
            for (int i = 0; i < count; i++)
                BinaryPrimitives.WriteUInt16BigEndian(destination[(2 * i)..], registers[i]);
        }
    }

    internal void CopyBitsToWire(ModbusTable table, int address, int count, Span<byte> destination)
    {
        // The bytes are cleared before taking the lock because bits are only OR-ed in below; 10
        // coils clear 2 bytes.
        destination[..((count + 7) / 8)].Clear();
        lock (_lock)
        {
            Span<bool> bits = Bits(table).AsSpan(address, count);
            for (int i = 0; i < count; i++)
                if (bits[i]) destination[i >> 3] |= (byte)(1 << (i & 7));
        }
    }

    internal void WriteRegistersFromWire(int address, int count, ReadOnlySpan<byte> source)
    {
        lock (_lock)
        {
            // Writes from the wire always go to holding registers, because the controller cannot
            // write input registers.
            Span<ushort> registers = _holding.AsSpan(address, count);
            for (int i = 0; i < count; i++)
                registers[i] = BinaryPrimitives.ReadUInt16BigEndian(source[(2 * i)..]);
        }
        // Enqueued outside the lock; a reader can dequeue a record before seeing the values only
        // if it reads without the lock.
        if (TrackControllerWrites) _writes.Enqueue(new ControllerWrite(ModbusTable.HoldingRegisters, (ushort)address, (ushort)count));
    }

    internal void WriteCoilsFromWire(int address, int count, ReadOnlySpan<byte> source)
    {
        lock (_lock)
        {
            Span<bool> bits = _coils.AsSpan(address, count);
            for (int i = 0; i < count; i++)
                bits[i] = (source[i >> 3] & (1 << (i & 7))) != 0;
        }
        if (TrackControllerWrites) _writes.Enqueue(new ControllerWrite(ModbusTable.Coils, (ushort)address, (ushort)count));
    }
}
