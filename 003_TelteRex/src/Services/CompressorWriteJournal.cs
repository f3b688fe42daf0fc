/*
 * Keeps a bounded, lock-protected log of register writes. Each reader holds its own cursor
 * (Position). Read returns the writes made since that cursor, with identical writes merged, plus
 * how many entries were trimmed away before the reader saw them.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class CompressorWriteJournal
{
    private const int Capacity = 8192;
    private readonly object _sync = new();
    private readonly Queue<(long sequence, DateTime utc, byte unit, int register, ushort raw)> _writes = new();
    private long _sequence;

    public long Position { get { lock (_sync) return _sequence; } }

    public void Record(byte unit, int offset, ushort raw)
    {
        lock (_sync)
        {
            // Sequence numbers start at 1. The offset is turned into a 4xxxx holding register
            // number, so offset 0 is stored as 40001.
            _writes.Enqueue((++_sequence, DateTime.UtcNow, unit, 40001 + offset, raw));
            while (_writes.Count > Capacity) _writes.Dequeue();
        }
    }

    public (OverviewRegisterWrite[] writes, long lost) Read(ref long position)
    {
        lock (_sync)
        {
            // lost is the gap between the reader's cursor and the oldest entry still kept.
            // Example: position 100 with oldest sequence 8300 gives 8300 - 100 - 1 = 8199.
            long after = position, lost = _writes.Count == 0 ? 0 : Math.Max(0, _writes.Peek().sequence - after - 1);
            // Writes with the same unit, register and value fold into one entry, even when other
            // writes come between them. Each entry keeps its first time, last time and repeat
            // count.
            OverviewRegisterWrite[] result = _writes.Where(w => w.sequence > after)
                .GroupBy(w => (w.unit, w.register, w.raw))
                .Select(g => new OverviewRegisterWrite(g.First().utc, g.Last().utc, g.Key.unit, g.Key.register, g.Key.raw, g.Count()))
                .OrderBy(w => w.FirstUtc).ToArray();
            // Moves the cursor to the newest sequence, so the next Read only sees later writes.
            position = _sequence;
            return (result, lost);
        }
    }
}
