using System.Windows.Media;

namespace TelteRex.ViewModels;

/// <summary>
/// One timestamped controller signal used by the overview chart.
/// Null values preserve the controller's missing samples without drawing false zero points.
/// </summary>
public sealed record OverviewTrendPoint(
    double Seconds,
    double? Value);

/// <summary>
/// Named overlay rendered inside one compact SCADA trend pane.
/// </summary>
public sealed record OverviewTrendSeries(
    string Label,
    Brush Brush,
    bool Dashed,
    IReadOnlyList<OverviewTrendPoint> Points,
    string? Unit = null,
    bool SecondaryAxis = false,
    bool HoldSample = false,
    int DecimalPlaces = 1)
{
    public string FormatValue(double value, string plotUnit)
        => value.ToString($"N{DecimalPlaces}") + " " + (Unit ?? plotUnit);

    /// <summary>
    /// Returns the controller value at a requested simulation time.
    /// Step signals keep their previous state until the next sample so status does not
    /// synthesize a fake analog ramp between two discrete controller states.
    /// </summary>
    public double? ValueAt(double seconds)
    {
        if (!double.IsFinite(seconds))
            return null;

        // Lower-bound search: ends on the first point at or after the requested time.
        var low = 0;
        var high = Points.Count;
        while (low < high)
        {
            var middle = (low + high) / 2;
            if (Points[middle].Seconds < seconds)
                low = middle + 1;
            else
                high = middle;
        }

        // Points must be sorted by Seconds for the binary search; a sample within a microsecond of
        // the request counts as exact, so a missing or non-finite exact sample yields null rather
        // than a blend of its neighbours.
        if (low < Points.Count && Math.Abs(Points[low].Seconds - seconds) < 1e-6)
        {
            return Points[low].Value is { } exact && double.IsFinite(exact)
                ? exact
                : null;
        }

        // Times before the first sample or after the last give null; the series is never
        // extrapolated.
        if (low == 0 || low == Points.Count)
            return null;

        var left = Points[low - 1];
        var right = Points[low];
        if (left.Value is not { } start || right.Value is not { } end ||
            !double.IsFinite(start) || !double.IsFinite(end))
        {
            return null;
        }

        var span = right.Seconds - left.Seconds;
        // Example: samples 10 s = 4 and 20 s = 8, asked at 12.5 s, interpolate to 5; a held signal
        // returns 4. Duplicate timestamps leave a zero span, which returns null.
        return HoldSample
            ? start
            : !(span > 0) ? null : start + ((end - start) * (seconds - left.Seconds) / span);
    }
}

/// <summary>
/// Colour-coded signal readout shown beside the overview trend graph.
/// </summary>
public sealed record OverviewTrendReadout(
    string Label,
    string Value,
    Brush Brush);
