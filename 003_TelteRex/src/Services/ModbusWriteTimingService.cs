/*
 * Keeps a time-ordered queue of write stamps for each configured point and turns it into interval
 * statistics on demand. ConfigureUnit builds the per-point State rows, StartChannel clears and
 * activates a channel, and only then does Record add stamps for that channel's points. Capture
 * copies every row under the same lock Record uses, then computes the minimum, mean, 95th
 * percentile and maximum intervals outside it. All shared state is guarded by _sync.
 */
namespace TelteRex.Services;

/// <summary>
/// Ledger of inbound writes per configured point, keyed by channel and unit.
/// Rows are created by ConfigureUnit and only record while their channel is
/// started; Capture() returns a point-in-time snapshot of the last 60s plus
/// cumulative state. Nothing here is persisted.
/// </summary>
public sealed class ModbusWriteTimingService
{
    public const double WindowSeconds = 60.0;

    /// <summary>
    /// Caps the queue per point; when it overflows, the oldest stamps are dropped and the drop time
    /// is kept so Capture can report recent loss.
    /// </summary>
    private const int CapacityPerPoint = 4096;

    private readonly TimeProvider _clock;
    private readonly object _sync = new();
    private readonly Dictionary<ModbusWriteTimingKey, State> _points = new();
    private readonly HashSet<string> _activeChannels = new();

    public ModbusWriteTimingService(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    public void ConfigureUnit(string channel, byte unit, IEnumerable<ModbusWriteTimingPoint> points)
    {
        lock (_sync)
        {
            // A duplicate key in points throws here, before anything in _points has been changed.
            var configured = points.ToDictionary(p => p.Key);
            // ToArray copies the matching keys first, because removing from _points while
            // enumerating its Keys would break the enumeration.
            foreach (var stale in _points.Keys.Where(k => k.Channel == channel && k.Unit == unit && !configured.ContainsKey(k)).ToArray())
                _points.Remove(stale);
            foreach (var point in configured.Values)
                if (!_points.TryGetValue(point.Key, out var existing) || existing.Point != point)
                    _points[point.Key] = new State(point);
        }
    }

    public void StartChannel(string channel)
    {
        lock (_sync)
        {
            // Restarting a channel wipes its rows, so intervals never span a stop and start.
            foreach (var state in _points.Values.Where(s => s.Point.Key.Channel == channel))
                state.Reset();
            _activeChannels.Add(channel);
        }
    }

    public void StopChannel(string channel)
    {
        // Only stops recording; rows and statistics stay and are captured with Active false.
        lock (_sync) _activeChannels.Remove(channel);
    }

    public void ClearConfiguration()
    {
        lock (_sync)
        {
            _points.Clear();
            _activeChannels.Clear();
        }
    }

    public void ResetStatistics()
    {
        lock (_sync)
        {
            foreach (var state in _points.Values) state.Reset();
        }
    }

    public void Record(ModbusWriteTimingKey key, ushort value) => Record(key, [value]);

    public void Record(ModbusWriteTimingKey key, ReadOnlySpan<ushort> values)
    {
        lock (_sync)
        {
            // Writes for inactive channels or unconfigured keys are dropped silently.
            if (!_activeChannels.Contains(key.Channel) || !_points.TryGetValue(key, out var state)) return;
            long now = _clock.GetTimestamp();
            // The first write after a reset counts as unchanged, since there is no earlier value
            // to compare.
            bool changed = state.LastValues is not null && !values.SequenceEqual(state.LastValues);
            // The first write after a reset has no interval, so it is left out of interval
            // statistics.
            double? interval = state.LastTimestamp is long last
                ? _clock.GetElapsedTime(last, now).TotalMilliseconds
                : null;
            state.Writes.Enqueue(new Stamp(now, changed, interval));
            state.TotalWrites++;
            state.LastTimestamp = now;
            state.LastUtc = _clock.GetUtcNow().UtcDateTime;
            state.LastIntervalMs = interval;
            // Copies the span, which must not be kept beyond this call.
            if (state.LastValues is null || changed) state.LastValues = values.ToArray();
            // Stamps are enqueued in time order, so only the head needs checking against the
            // 60-second window.
            while (state.Writes.Count > 0 && _clock.GetElapsedTime(state.Writes.Peek().At, now).TotalSeconds > WindowSeconds)
                state.Writes.Dequeue();
            // For example, 5000 writes within 60 seconds leave the newest 4096.
            while (state.Writes.Count > CapacityPerPoint)
                state.LastDroppedTimestamp = state.Writes.Dequeue().At;
        }
    }

    public IReadOnlyList<ModbusWriteTimingSnapshot> Capture(double refreshTargetMs = 1000)
    {
        long now;
        CapturedState[] captured;
        lock (_sync)
        {
            // Arrays are copied inside the lock, so the statistics below can run without blocking
            // Record.
            now = _clock.GetTimestamp();
            captured = _points.Values.Select(state => new CapturedState(
                state.Point,
                _activeChannels.Contains(state.Point.Key.Channel),
                state.TotalWrites,
                state.Writes.ToArray(),
                state.LastTimestamp,
                state.LastDroppedTimestamp,
                state.LastUtc,
                state.LastIntervalMs,
                state.LastValues)).ToArray();
        }
        return captured.Select(state =>
        {
            // Filters again because time may have passed since the last Record trimmed the queue.
            var window = state.Writes.Where(w => _clock.GetElapsedTime(w.At, now).TotalSeconds <= WindowSeconds).ToArray();
            var intervals = window.Where(w => w.IntervalMs is not null).Select(w => w.IntervalMs!.Value).Order().ToArray();
            // The percentile uses nearest rank: with 20 sorted intervals, Ceiling(19) - 1 gives
            // index 18. The last value is true when a cap drop happened within the window.
            return new ModbusWriteTimingSnapshot(
                state.Point, state.Active,
                state.TotalWrites, window.Length, window.Count(w => w.Changed), intervals.Length,
                intervals.Length == 0 ? null : intervals[0],
                intervals.Length == 0 ? null : intervals.Average(),
                intervals.Length == 0 ? null : intervals[(int)Math.Ceiling(intervals.Length * 0.95) - 1],
                intervals.Length == 0 ? null : intervals[^1],
                state.LastIntervalMs,
                state.LastTimestamp is long last ? _clock.GetElapsedTime(last, now).TotalMilliseconds : null,
                state.LastUtc,
                state.LastValues is null ? "" : string.Join(" / ", state.LastValues),
                intervals.Count(v => v > refreshTargetMs),
                state.LastDroppedTimestamp is long dropped && _clock.GetElapsedTime(dropped, now).TotalSeconds <= WindowSeconds);
        }).ToArray();
    }

    /// <summary>
    /// Mutable per-point row, changed only while _sync is held.
    /// </summary>
    private sealed class State(ModbusWriteTimingPoint point)
    {
        public ModbusWriteTimingPoint Point { get; } = point;
        public Queue<Stamp> Writes { get; } = new();
        public long TotalWrites;
        public long? LastTimestamp, LastDroppedTimestamp;
        public DateTime? LastUtc;
        public double? LastIntervalMs;
        public ushort[]? LastValues;

        public void Reset()
        {
            Writes.Clear();
            TotalWrites = 0;
            LastDroppedTimestamp = LastTimestamp = null;
            LastUtc = null;
            LastIntervalMs = null;
            LastValues = null;
        }
    }

    /// <summary>
    /// At is a raw TimeProvider timestamp, read through GetElapsedTime.
    /// </summary>
    private readonly record struct Stamp(long At, bool Changed, double? IntervalMs);

    /// <summary>
    /// A copy of one State taken inside the lock for Capture.
    /// </summary>
    private sealed record CapturedState(
        ModbusWriteTimingPoint Point,
        bool Active,
        long TotalWrites,
        Stamp[] Writes,
        long? LastTimestamp,
        long? LastDroppedTimestamp,
        DateTime? LastUtc,
        double? LastIntervalMs,
        ushort[]? LastValues);
}
