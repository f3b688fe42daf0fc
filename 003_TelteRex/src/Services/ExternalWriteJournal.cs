/*
 * Keeps at most one pending write per register target. TryEnqueue replaces an existing entry for
 * the same target and gives it a fresh sequence number, and it refuses new targets once the
 * capacity is reached. Drain takes everything pending in sequence order and empties the journal.
 * All state is guarded by one lock.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Latest-write-wins, bounded journal for writes made by external Modbus clients.
///
/// Server threads enqueue immutable request objects; a consumer drains them in sequence order.
/// </summary>
internal sealed class ExternalWriteJournal
{
    private readonly int _capacity;
    private readonly object _syncRoot = new();
    private readonly Dictionary<RegisterTarget, ExternalRegisterWrite> _pending = new();
    private long _sequence;
    /// <summary>
    /// Counts every accepted write, including those that replaced an earlier pending one.
    /// </summary>
    private long _queued;
    private long _coalesced;
    private long _rejected;

    public ExternalWriteJournal(int capacity = 4096)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _capacity = capacity;
    }

    public int PendingCount { get { lock (_syncRoot) return _pending.Count; } }
    public long QueuedCount { get { lock (_syncRoot) return _queued; } }
    public long CoalescedCount { get { lock (_syncRoot) return _coalesced; } }
    public long RejectedCount { get { lock (_syncRoot) return _rejected; } }

    public bool TryEnqueue(RegisterTarget target, ushort rawValue, string writer, DateTime? receivedUtc, out string? rejection)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(writer);

        lock (_syncRoot)
        {
            var replacing = _pending.ContainsKey(target);
            // A write to a target that is already pending is accepted even at capacity, because it
            // does not add an entry.
            if (!replacing && _pending.Count >= _capacity)
            {
                _rejected++;
                rejection = $"External-write journal capacity {_capacity} was reached; write to '{target}' was rejected.";
                return false;
            }

            // A replacing write gets a new sequence number, so it drains after writes to other
            // targets that were queued before it.
            var write = new ExternalRegisterWrite(++_sequence, target, rawValue, writer, receivedUtc ?? DateTime.UtcNow);
            if (replacing)
            {
                _coalesced++;
            }

            _pending[target] = write;
            _queued++;
            rejection = null;
            return true;
        }
    }

    public IReadOnlyList<ExternalRegisterWrite> Drain()
    {
        lock (_syncRoot)
        {
            if (_pending.Count == 0)
            {
                return Array.Empty<ExternalRegisterWrite>();
            }

            var drained = _pending.Values.OrderBy(item => item.Sequence).ToArray();
            _pending.Clear();
            return drained;
        }
    }

    /// <summary>
    /// Discards pending writes but leaves the sequence and all counters unchanged.
    /// </summary>
    public void Clear()
    {
        lock (_syncRoot)
        {
            _pending.Clear();
        }
    }
}
