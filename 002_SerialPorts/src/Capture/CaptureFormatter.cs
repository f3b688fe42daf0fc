/*
 * Renders capture records one per line and reduces them to per-channel latency figures. WriteText
 * keeps each channel's previous offset to print the gap since that channel's last record.
 * Turnaround makes one pass holding per-channel counts, a pending inbound time and latency
 * samples, then sorts the samples to pick percentiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SerialPorts.Capture;

/// <summary>Per-channel request and response counts with the latency from a request to the response that follows it.</summary>
public sealed record TurnaroundStats(string Channel, long Requests, long Responses, double MedianMs, double P95Ms, double MaxMs);

/// <summary>Renders capture records as text and summarises per-channel turnaround.</summary>
public static class CaptureFormatter
{
    public static void WriteText(IEnumerable<CaptureRecord> records, TextWriter output, long maxLines = long.MaxValue)
    {
        var previous = new Dictionary<string, TimeSpan>();
        long written = 0;
        foreach (var record in records)
        {
            // The check comes before the increment, so maxLines 3 prints three records and 0
            // prints none.
            if (written++ >= maxLines) return;
            // The first record of a channel has no predecessor and shows +0.000.
            var delta = previous.TryGetValue(record.Channel, out var at) ? record.Offset - at : TimeSpan.Zero;
            previous[record.Channel] = record.Offset;

            output.Write(record.Utc.ToLocalTime().ToString("HH:mm:ss.ffffff", System.Globalization.CultureInfo.InvariantCulture));
            output.Write("  +");
            output.Write(delta.TotalMilliseconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture).PadLeft(10));
            output.Write(" ms  ");
            output.Write(record.Channel.PadRight(12));
            output.Write(record.Direction == Direction.Rx ? " RX " : " TX ");
            if (record.Direction == Direction.Tx)
            {
                // A Tx record without a write result prints Attempt, and a write id of 0 is left
                // off.
                output.Write(record.Result?.ToString() ?? "Attempt");
                if (record.WriteId != 0)
                    output.Write($" #{record.WriteId}");
                output.Write(" ");
            }
            output.Write(record.Data.Length.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(4));
            output.Write("  ");
            output.WriteLine(Convert.ToHexString(record.Data));
        }
    }

    /// <summary>Each outbound buffer is paired with the most recent inbound buffer of its channel.</summary>
    public static IReadOnlyList<TurnaroundStats> Turnaround(IEnumerable<CaptureRecord> records)
    {
        // Per channel, this holds the pending inbound offset, the inbound count (reported as
        // Requests), the outbound count (reported as Responses) and the latency samples in
        // milliseconds.
        var requests = new Dictionary<string, (TimeSpan? At, long Out, long In, List<double> Samples)>();
        foreach (var record in records)
        {
            // Records carrying a write result are left out of the pairing.
            if (record.Result is not null)
                continue;

            var (at, outstanding, inbound, samples) = requests.TryGetValue(record.Channel, out var current)
                ? current
                : (null, 0L, 0L, new List<double>());
            if (record.Direction == Direction.Rx)
                requests[record.Channel] = (record.Offset, outstanding + 1, inbound, samples);
            else
            {
                // A Tx record takes a sample only against a pending Rx and then clears it: Rx at
                // 10 ms and Tx at 13.5 ms give 3.5, and a second Tx before the next Rx adds no
                // sample.
                if (at is { } requestedAt) samples.Add((record.Offset - requestedAt).TotalMilliseconds);
                requests[record.Channel] = (null, outstanding, inbound + 1, samples);
            }
        }

        // Channels come out ordered by name ignoring case; each list is sorted in place so its
        // last element is the maximum.
        return [.. requests.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p =>
        {
            var sorted = p.Value.Samples;
            sorted.Sort();
            return new TurnaroundStats(p.Key, p.Value.Out, p.Value.In,
                Percentile(sorted, 0.5), Percentile(sorted, 0.95), sorted.Count > 0 ? sorted[^1] : 0);
        })];
    }

    /// <summary>
    /// Nearest rank with no interpolation, clamped to the last index: 10 samples give index 5 for
    /// p=0.5 and (int)9.5 = 9 for p=0.95; no samples give 0.
    /// </summary>
    private static double Percentile(List<double> sorted, double p) =>
        sorted.Count == 0 ? 0 : sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * p))];
}
