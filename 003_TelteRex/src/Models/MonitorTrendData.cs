namespace TelteRex.Models;

/// <summary>Exact timestamp/value pair retained for monitor trend rendering.</summary>
public readonly record struct MonitorTrendSample(double Time, double Value);

/// <summary>
/// Viewport-bounded reduction for long runtime traces. The chart selects samples
/// first, then reduces rendered points by horizontal pixel bucket instead of
/// rebuilding one PathData point for every retained sample.
/// </summary>
public static class MonitorTrendData
{
    public static IReadOnlyList<MonitorTrendSample> Reduce(
        IReadOnlyList<MonitorTrendSample> samples,
        double start,
        double end,
        int pixels)
    {
        if (samples.Count == 0 || end <= start)
            return Array.Empty<MonitorTrendSample>();

        // Include one neighbour either side so a polyline which starts or ends
        // just outside the viewport still reaches the nearest pixel boundary.
        int first = LowerBound(samples, start);
        if (first > 0) --first;
        // Also includes the first sample at or after the end so the line reaches the right edge;
        // the Min keeps this in range when every sample lies before the end.
        int exclusiveLast = Math.Min(samples.Count - 1, LowerBound(samples, end));

        var result = new List<MonitorTrendSample>();
        var bucket = new List<MonitorTrendSample>();
        void Flush()
        {
            if (bucket.Count == 0) return;
            // Preserve every sample when it is needed to represent a fault or
            // gap. Otherwise retain both extremes and endpoints of each pixel.
            if (bucket.Any(s => !double.IsFinite(s.Value)))
            {
                result.AddRange(bucket);
                bucket.Clear();
                return;
            }

            var min = bucket.MinBy(s => s.Value);
            var max = bucket.MaxBy(s => s.Value);
            // Up to four points per pixel; Distinct drops repeats when one sample is both an
            // endpoint and an extreme, and OrderBy restores time order for the polyline.
            result.AddRange(new[] { bucket[0], min, max, bucket[^1] }
                .Distinct()
                .OrderBy(s => s.Time));
            bucket.Clear();
        }

        var currentBucket = int.MinValue;
        for (int index = first; index <= exclusiveLast; index++)
        {
            var sample = samples[index];
            // Samples are sorted by time, so equal bucket indices are contiguous. With a 100 s
            // window and 500 pixels, a sample 37.1 s in lands in bucket 185; neighbours outside
            // the window get negative or past-the-end buckets.
            var bucketIndex = (int)Math.Floor((sample.Time - start) / (end - start) * Math.Max(1, pixels));
            if (bucketIndex != currentBucket) Flush();
            currentBucket = bucketIndex;
            bucket.Add(sample);
        }
        Flush();
        return result;
    }

    public static int LowerBound(IReadOnlyList<MonitorTrendSample> samples, double time)
    {
        int low = 0, high = samples.Count;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (samples[middle].Time < time) low = middle + 1;
            else high = middle;
        }
        return low;
    }

    public static double ValueAt(IReadOnlyList<MonitorTrendSample> samples, double time, bool discrete)
    {
        if (samples.Count == 0 || time < samples[0].Time
            || time > samples[^1].Time + 0.5)
        {
            return double.NaN;
        }

        int index = LowerBound(samples, time);
        // Past the last sample but within the 0.5 s grace allowed above, the last value is held.
        if (index >= samples.Count) return samples[^1].Value;
        if (samples[index].Time == time) return samples[index].Value;
        if (index == 0) return double.NaN;

        var previous = samples[index - 1];
        var next = samples[index];
        // A gap over 1.5 s, or a non-finite neighbour, yields NaN rather than a line bridged
        // across missing data.
        if (!double.IsFinite(previous.Value) || !double.IsFinite(next.Value)
            || next.Time - previous.Time > 1.5)
        {
            return double.NaN;
        }

        return discrete
            ? previous.Value
            : previous.Value + (next.Value - previous.Value) * (time - previous.Time) / (next.Time - previous.Time);
    }

    /// <summary>Stable padded range derived from values in the visible window only.</summary>
    public static (double Minimum, double Maximum) Fit(IEnumerable<double> values, bool discrete = false)
    {
        var finite = values.Where(double.IsFinite).ToArray();
        if (finite.Length == 0) return (0, 1);
        var low = finite.Min();
        var high = finite.Max();
        // For 10..20 the padding is 1.2; for a flat 50 it is the 0.1 floor, keeping the range
        // non-empty.
        var padding = Math.Max((high - low) * 0.12, Math.Max(Math.Abs(high) * 0.01, .1));
        // Discrete axes always span at least 0 to 1 so on/off traces stay visible.
        return discrete ? (Math.Min(0, low), Math.Max(1, high)) : (low - padding, high + padding);
    }
}
