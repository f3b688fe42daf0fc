using System;
using System.Collections.Generic;
using System.Threading;

using FluentModbus;

namespace TelteRex.Services;

/// <summary>
/// One immutable Modbus frame-level validation sample produced by the simulator.
/// </summary>
public sealed record ModbusRequestDiagnosticRecord(
    long Sequence,
    DateTime TimestampUtc,
    string Endpoint,
    ModbusConnectionType? ConnectionType,
    byte UnitIdentifier,
    ModbusFunctionCode FunctionCode,
    ushort StartingAddress,
    ushort Quantity,
    ModbusExceptionCode ResultCode,
    double ValidatorDurationMicroseconds,
    int ManagedThreadId);

/// <summary>
/// Atomic diagnostic update including diagnostics lost before delivery.
/// </summary>
public sealed record ModbusRequestDiagnosticBatch(
    IReadOnlyList<ModbusRequestDiagnosticRecord> Records,
    long DroppedRecordCount,
    long LastSequence);

/// <summary>
/// Bounded, lock-protected request journal with batched drain. When the
/// capacity is reached the oldest record is discarded and counted as dropped.
/// </summary>
internal sealed class ModbusRequestDiagnosticJournal
{
    private const int DefaultCapacity = 16 * 1024;

    private readonly object _syncRoot = new();
    private readonly Queue<ModbusRequestDiagnosticRecord> _records;
    private readonly int _capacity;
    private int _enabled;
    private long _sequence;
    private long _droppedSinceLastDrain;

    public ModbusRequestDiagnosticJournal(int capacity = DefaultCapacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
        // Initial allocation is capped at 1024 so a large capacity does not reserve memory up
        // front.
        _records = new Queue<ModbusRequestDiagnosticRecord>(Math.Min(capacity, 1024));
    }

    public bool IsEnabled => Volatile.Read(ref _enabled) != 0;

    public void SetEnabled(bool enabled)
    {
        lock (_syncRoot)
        {
            if (enabled)
            {
                // Enabling starts a fresh session: buffer, sequence and drop count restart, so the
                // first record gets sequence 1.
                _records.Clear();
                _sequence = 0;
                _droppedSinceLastDrain = 0;
            }
            // Written inside the lock so Record's locked re-check sees a state consistent with the
            // reset above.
            Volatile.Write(ref _enabled, enabled ? 1 : 0);
        }
    }

    /// <summary>
    /// Hot path. Shared state is protected by a lock; callers drain it
    /// in batches and disable/enable per session.
    /// </summary>
    public void Record(
        DateTime timestampUtc,
        string endpoint,
        ModbusConnectionType? connectionType,
        byte unitIdentifier,
        ModbusFunctionCode functionCode,
        ushort startingAddress,
        ushort quantity,
        ModbusExceptionCode resultCode,
        double validatorDurationMicroseconds)
    {
        // Unlocked fast exit so disabled sessions never contend for the lock.
        if (!IsEnabled) return;
        lock (_syncRoot)
        {
            // Re-checked under the lock because the flag may have been cleared after the unlocked
            // read; without it a record could slip in after disabling.
            if (_enabled == 0) return;
            var record = new ModbusRequestDiagnosticRecord(
                ++_sequence,
                timestampUtc,
                endpoint,
                connectionType,
                unitIdentifier,
                functionCode,
                startingAddress,
                quantity,
                resultCode,
                validatorDurationMicroseconds,
                Environment.CurrentManagedThreadId);
            // The queue never exceeds capacity; once full, each new record evicts the oldest and
            // counts it as dropped. With capacity 4 and 6 records, the batch holds sequences 3 to
            // 6 with 2 dropped.
            if (_records.Count == _capacity)
            {
                _records.Dequeue();
                _droppedSinceLastDrain++;
            }
            _records.Enqueue(record);
        }
    }

    /// <summary>
    /// Removes all buffered records and resets the drop counter atomically.
    /// </summary>
    public ModbusRequestDiagnosticBatch Drain()
    {
        lock (_syncRoot)
        {
            // Copy, clear and counter reset share one lock so no record is both delivered and
            // counted dropped, or lost between them.
            var records = _records.ToArray();
            _records.Clear();
            var dropped = _droppedSinceLastDrain;
            _droppedSinceLastDrain = 0;
            // LastSequence minus the record count minus dropped gives the sequence reached by the
            // previous drain.
            return new ModbusRequestDiagnosticBatch(records, dropped, _sequence);
        }
    }
}
