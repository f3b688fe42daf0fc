/*
 * Keeps one chart strip's sample history and turns it, on each Rebuild, into WPF point lists, grid
 * geometry, axis labels, limit lines and cursor positions. AddSample appends time/value pairs and
 * drops those more than 3600 seconds older than the newest. Rebuild maps the buffer onto the
 * canvas for a given view window, choosing the Y range from buffered maxima in normalized mode or
 * from channel hints otherwise, and InterpolateAt reads the values under the hover and pinned
 * cursors. Y zoom lives in YAxisScale, held to 1–3; a settled change refreshes the dependent flags
 * and label and raises YAxisScaleChanged, and ResolveStripHeight applies the same factor to strip
 * height.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>One stacked chart strip in PlantMonitorControl — owns its geometry and buffer.</summary>
public partial class ChartPanelVm : ObservableObject
{
    /// <summary>
    /// Pairs are kept in arrival order; trimming from the front and InterpolateAt's forward scan
    /// both assume times increase along the list.
    /// </summary>
    internal readonly LinkedList<(double T, double V)> Buffer = new();

    public MonitorChannel Channel { get; private set; }

    [ObservableProperty] private PointCollection _linePoints = new();
    [ObservableProperty] private PointCollection _bodyPoints = new();
    /// <summary>
    /// A value of -1 means no hover cursor; OnCursorXChanged re-raises HasCursor so bindings follow
    /// this field.
    /// </summary>
    [ObservableProperty] private double _cursorX = -1;
    public bool HasCursor => CursorX >= 0;
    [ObservableProperty] private string _cursorLabel = string.Empty;
    /// <summary>
    /// Stays NaN when no pinned cursor is active or no sample lies at or after the pinned time.
    /// </summary>
    public double PinnedValue { get; private set; } = double.NaN;
    [ObservableProperty] private string _liveLabel = string.Empty;

    // Per-panel Y-axis labels (ses-oyun-12.6).
    [ObservableProperty] private string _yTopLabel = string.Empty;
    [ObservableProperty] private string _yMidLabel = string.Empty;

    // Per-strip height driven by chart quick-view mode (ses-oyun-12.7).
    [ObservableProperty] private double _panelH = 130.0;

    // Horizontal grid-line geometry, shared by the 30-min and cycle-end charts (ses-oyun-12.7).
    [ObservableProperty] private Geometry _gridGeometry = Geometry.Empty;

    // Dynamic Y-axis label tops for cycle-end charts (0%/50%/100%).
    [ObservableProperty] private double _yMidLabelTop = 58.0;
    [ObservableProperty] private double _yBotLabelTop = 107.0;
    [ObservableProperty] private string _yBotLabel = "0";

    // Pinned cursor (ses-oyun-12.16) — independent vertical cursor placed by clicking
    // the chart on an alarm/fault tick. −1 = not active.
    [ObservableProperty] private double _pinnedCursorX = -1;
    public bool HasPinnedCursor => PinnedCursorX >= 0;

    // Session-only detail chart zoom. It must not be persisted or synchronized.
    internal const double MinYAxisScale = 1.0;
    internal const double MaxYAxisScale = 3.0;
    internal const double YAxisScaleStep = 0.25;
    private const double MaxScaledStripHeight = 620.0;
    [ObservableProperty] private double _yAxisScale = MinYAxisScale;
    [ObservableProperty] private bool _isYAxisScaleEditorOpen;
    internal event EventHandler? YAxisScaleChanged;
    /// <summary>
    /// The 0.01 tolerance keeps float drift from stepping off a bound, so 1.0 counts as unscaled
    /// and 3.0 as the maximum.
    /// </summary>
    public bool IsYAxisScaled => YAxisScale > MinYAxisScale + 0.01;
    public bool CanIncreaseYAxisScale => YAxisScale < MaxYAxisScale - 0.01;
    public bool CanDecreaseYAxisScale => YAxisScale > MinYAxisScale + 0.01;
    public string YAxisScaleLabel => $"Y {YAxisScale:F1}x";

    /// <summary>
    /// Limits in absolute process units on the same time axis. Empty = no limit row at all.
    /// </summary>
    public ObservableCollection<ChartLimitLineVm> LimitLines { get; } = new();

    public ChartPanelVm(MonitorChannel ch) { Channel = ch; }

    partial void OnCursorXChanged(double value) => OnPropertyChanged(nameof(HasCursor));

    partial void OnPinnedCursorXChanged(double value) => OnPropertyChanged(nameof(HasPinnedCursor));

    /// <summary>
    /// An out-of-range value is written back clamped and the handler returns; that write re-enters
    /// here with an in-range value, so the notifications and event fire once for the settled value.
    /// Setting 4, for example, stores 3.
    /// </summary>
    partial void OnYAxisScaleChanged(double value)
    {
        var clamped = Math.Clamp(value, MinYAxisScale, MaxYAxisScale);
        if (Math.Abs(value - clamped) > 0.001)
        {
            YAxisScale = clamped;
            return;
        }

        OnPropertyChanged(nameof(IsYAxisScaled));
        OnPropertyChanged(nameof(CanIncreaseYAxisScale));
        OnPropertyChanged(nameof(CanDecreaseYAxisScale));
        OnPropertyChanged(nameof(YAxisScaleLabel));
        YAxisScaleChanged?.Invoke(this, EventArgs.Empty);
    }

    internal double ResolveStripHeight(double baseHeight)
    {
        // Floors the base at 80 so a tiny or zero base still yields a usable strip; the result
        // lies between the base and 620 (or is the base when it exceeds 620), e.g. base 130 at
        // scale 3 gives 390, and base 250 at scale 3 caps at 620.
        var safeBase = Math.Max(80, baseHeight);
        return Math.Clamp(
            safeBase * Math.Clamp(YAxisScale, MinYAxisScale, MaxYAxisScale),
            safeBase,
            Math.Max(safeBase, MaxScaledStripHeight));
    }

    /// <summary>
    /// Only the channel reference is swapped and announced; the buffer and any computed geometry
    /// stay until the next Rebuild.
    /// </summary>
    internal void UpdateChannel(MonitorChannel ch)
    {
        Channel = ch;
        OnPropertyChanged(nameof(Channel));
    }

    /// <summary>
    /// Trimming is relative to the new sample's time: adding t = 5000 drops every leading sample
    /// with T below 1400.
    /// </summary>
    internal void AddSample(double t, double v)
    {
        Buffer.AddLast((t, v));
        while (Buffer.First is { } f && f.Value.T < t - 3600) Buffer.RemoveFirst();
    }

    // PlotLeft/TopPad/BotPad expose the plot-area geometry rule used inside Rebuild
    // so the rectangle overlay (Canvas.Left=PlotLeft, panelH−BotPad) can match exactly.
    internal const double PlotLeft = 0.0;
    internal const double TopPad = 8.0;
    internal const double BotPad = 16.0;

    /// <summary>
    /// viewStart and viewEnd use the same seconds as sample times; cursor ratios are fractions of
    /// plot width, and any value outside 0–1 hides that cursor. A NaN yAxisScaleOverride falls back
    /// to YAxisScale.
    /// </summary>
    internal void Rebuild(
        double viewStart, double viewEnd,
        double canvasWidth, double panelH,
        double cursorRatio, double pinnedCursorRatio,
        bool normalized, double yAxisScaleOverride = double.NaN)
    {
        var winSec = viewEnd - viewStart;
        const double top = TopPad;
        var bot = panelH - BotPad;
        var plotH = bot - top;
        const double left = PlotLeft;
        // A 400-wide canvas gives a 396-wide plot.
        var plotW = canvasWidth - 4.0 - left;   // 2px margin each side
        PanelH = panelH;

        // Dynamic Y-axis label tops (Amendment B3.5): label mid and bot follow strip height.
        YMidLabelTop = top + plotH * 0.5 - 5;
        YBotLabelTop = bot - 5;

        // Grid geometry, rebuilt for this panel.
        var grid = new StreamGeometry();
        using (var gc = grid.Open())
        {
            // Lines sit at 0, 0.25, 0.5, 0.75 and 1 of plot height and span the full canvas width;
            // the geometry is frozen before assignment.
            ReadOnlySpan<double> gridFracs = [0.0, YAxisScaleStep, 0.5, 0.75, 1.0];
            foreach (var frac in gridFracs)
            {
                var y = top + frac * plotH;
                gc.BeginFigure(new Point(left, y), false, false);
                gc.LineTo(new Point(canvasWidth, y), true, false);
            }
        }
        grid.Freeze();
        GridGeometry = grid;

        // On a too-narrow plot or empty window only the line and body are cleared; labels, limit
        // lines and cursors keep their previous values.
        if (plotW < 10 || winSec <= 0)
        {
            LinePoints = new PointCollection();
            BodyPoints = new PointCollection();
            return;
        }

        // In normalized mode (cycle-end charts) recompute yMax from the buffered samples.
        double yMin = 0, yMax;
        var yAxisScale = Math.Clamp(
            double.IsNaN(yAxisScaleOverride) ? YAxisScale : yAxisScaleOverride,
            MinYAxisScale,
            MaxYAxisScale);
        if (normalized)
        {
            // Normalized mode scales against the largest absolute buffered value, so the top label
            // reads 1/scale; with a buffer max of 40 at scale 2, yMax is 20 and samples above 20
            // clip near the top.
            var winMax = Buffer.Count > 0 ? Buffer.Max(s => Math.Abs(s.V)) : 1.0;
            yMax = winMax > 0 ? winMax : 1.0;
            yMax = Math.Max(1e-9, yMax / yAxisScale);
            var n100 = 1.0 / yAxisScale;
            YTopLabel = FmtVal(n100);
            YMidLabel = FmtVal(n100 / 2);
            YBotLabel = "0";
        }
        else
        {
            // Y-range precedence: an explicit min/max hint, then a max-only hint, then the buffer
            // maximum plus 15% rounded up, then 10.
            var hasRangeHint = Channel.TryResolveYRangeHint(out var hintMin, out var hintMax);
            if (hasRangeHint)
            {
                yMin = hintMin;
                yMax = hintMax;
            }
            else
            {
                yMax = Channel.ResolveYMaxHint();
                if (double.IsNaN(yMax))
                {
                    var bufMax = Buffer.Count > 0 ? Buffer.Max(s => Math.Abs(s.V)) : 0;
                    // A buffer maximum of 40 becomes 46, which NiceRound lifts to 70.
                    yMax = bufMax > 0 ? NiceRound(bufMax * 1.15) : 10.0;
                }
            }

            if (!hasRangeHint && yMax <= 0)
            {
                yMax = 1;
            }

            var limitMarkers = GetAbsoluteLimits();
            if (limitMarkers.Count > 0)
            {
                // A limit above the current top widens the axis: a limit of 80 over a top of 70
                // gives 86.4, rounded up to 100. Without a range hint, limits compare by
                // magnitude.
                var limitMax = limitMarkers.Select(limit =>
                    hasRangeHint ? limit.Value : Math.Abs(limit.Value)).DefaultIfEmpty(0).Max();
                if (limitMax > yMax)
                {
                    yMax = NiceRound(limitMax * 1.08);
                }

                if (hasRangeHint)
                {
                    var limitMin = limitMarkers.Select(limit => limit.Value).DefaultIfEmpty(yMin).Min();
                    if (limitMin < yMin)
                    {
                        // A negative limit below a hint moves the axis bottom to a rounded value
                        // at or below the limit, so the limit stays inside the plot.
                        yMin = limitMin < 0 ? -NiceRound(-limitMin) : NiceFloor(limitMin);
                    }
                }
            }

            // Guards against an empty or inverted range so the span below stays positive.
            if (yMax <= yMin)
            {
                yMax = yMin + 1;
            }

            var span = yMax - yMin;
            // Zoom keeps the bottom fixed and shrinks the span: yMin 0, yMax 100 at scale 2 gives
            // a top of 50.
            yMax = yMin + Math.Max(1e-9, span / yAxisScale);
            YTopLabel = FmtVal(yMax);
            YMidLabel = FmtVal((yMin + yMax) / 2);
            YBotLabel = FmtVal(yMin);
        }
        var ySpan = Math.Max(1e-9, yMax - yMin);

        // Normalized charts draw no limit lines because limits are in absolute units.
        var limits = normalized ? Array.Empty<TrendLimitMarker>() : GetAbsoluteLimits();
        UpdateLimitLines(limits, yMin, yMax, top, bot, plotH, plotW, panelH);

        var pts = new PointCollection(Buffer.Count);
        foreach (var (t, v) in Buffer)
        {
            var x = left + (t - viewStart) / winSec * plotW;
            // Values below yMin sit on the baseline; values above the top may rise at most 5% of
            // plot height above it.
            var y = bot - Math.Clamp((v - yMin) / ySpan, 0, 1.05) * plotH;
            pts.Add(new Point(x, y));
        }
        LinePoints = pts;
        // The body polygon closes the line down to the baseline at both ends so it can be filled.
        BodyPoints = BuildBodyPoints(pts, bot);

        // An empty buffer leaves LiveLabel unchanged.
        var last = Buffer.Last;
        if (last is not null)
            LiveLabel = $"{last.Value.V:F1} {Channel.Unit}";

        if (cursorRatio is >= 0 and <= 1)
        {
            var cx = left + cursorRatio * plotW;
            // The cursor time scales the same ratio across the window: ratio 0.5 over a
            // 1800-second window starting at 0 reads 900 s.
            var cSec = viewStart + cursorRatio * winSec;
            var cv = InterpolateAt(cSec);
            CursorX = cx;
            CursorLabel = double.IsNaN(cv) ? string.Empty : $"{cv:F1}";
        }
        else
        {
            CursorX = -1;
            CursorLabel = string.Empty;
        }

        if (pinnedCursorRatio is >= 0 and <= 1)
        {
            PinnedCursorX = left + pinnedCursorRatio * plotW;
            var pSec = viewStart + pinnedCursorRatio * winSec;
            PinnedValue = InterpolateAt(pSec);
        }
        else
        {
            PinnedCursorX = -1;
            PinnedValue = double.NaN;
        }
    }

    /// <summary>
    /// Returns an empty collection for an empty line; otherwise it adds two baseline points, one
    /// per end, around the line's points.
    /// </summary>
    private static PointCollection BuildBodyPoints(PointCollection linePoints, double baselineY)
    {
        var body = new PointCollection();
        if (linePoints.Count == 0)
            return body;

        var first = linePoints[0];
        var last = linePoints[^1];

        body.Add(new Point(first.X, baselineY));
        foreach (var point in linePoints)
            body.Add(point);
        body.Add(new Point(last.X, baselineY));

        return body;
    }

    /// <summary>
    /// GetLimits is an optional delegate; when it is absent or returns null, no limits are used.
    /// </summary>
    private IReadOnlyList<TrendLimitMarker> GetAbsoluteLimits()
        => Channel.GetLimits?.Invoke() ?? Array.Empty<TrendLimitMarker>();

    /// <summary>
    /// Fills <see cref="LimitLines"/>; clears if no markers or invalid Y/plot (yMax &lt;= yMin, zero-size plot).
    /// </summary>
    private void UpdateLimitLines(
        IReadOnlyList<TrendLimitMarker> limits,
        double yMin, double yMax,
        double plotTop, double plotBottom, double plotH, double plotW,
        double panelH)
    {
        // Clearing first means every early return also removes lines left over from the previous
        // rebuild.
        LimitLines.Clear();

        if (limits.Count == 0 || yMax <= yMin || plotH <= 0 || plotW <= 0)
            return;

        var ySpan = Math.Max(1e-9, yMax - yMin);

        foreach (var item in limits)
        {
            if (double.IsNaN(item.Value) || double.IsInfinity(item.Value))
                continue;

            // Clamping to 0–1.05 means a limit far above the range sits 5% of plot height above
            // the top; with plotH 106 that is 5.3 px past the 2 px tolerance, so it is marked
            // invisible. Limits below yMin sit on the bottom edge and stay visible.
            var yFrac = Math.Clamp((item.Value - yMin) / ySpan, 0, 1.05);
            var y = plotBottom - yFrac * plotH;
            var isVisible = y >= plotTop - 2 && y <= plotBottom + 2;
            // The label is centered 11 px above the line and held between 0 and panelH minus 22.
            var labelTop = Math.Clamp(y - 11, 0, Math.Max(0, panelH - 22));

            LimitLines.Add(new ChartLimitLineVm
            {
                Severity = item.Severity,
                Y = y,
                PlotWidth = plotW,
                PanelHeight = panelH,
                LabelTop = labelTop,
                Label = item.Label,
                IsTriggered = item.IsTriggered,
                IsVisible = isVisible
            });
        }
    }

    /// <summary>
    /// Interpolates linearly between neighbouring samples: with (10, 2) and (20, 6), t = 15 gives
    /// 4. Times before the first sample return its value, times after the last return NaN, and
    /// duplicate timestamps return the later value.
    /// </summary>
    internal double InterpolateAt(double t)
    {
        double prevT = double.NaN, prevV = 0;
        foreach (var (bt, bv) in Buffer)
        {
            if (bt >= t)
            {
                if (double.IsNaN(prevT)) return bv;
                var span = bt - prevT;
                return span < 1e-10 ? bv : prevV + (t - prevT) / span * (bv - prevV);
            }
            prevT = bt; prevV = bv;
        }
        return double.NaN;
    }

    /// <summary>
    /// Rounds up to 1.5, 3, 7 or 10 times a power of ten; 46 becomes 70 and 8.64 becomes 10. Zero
    /// or negative input gives 10.
    /// </summary>
    private static double NiceRound(double v)
    {
        if (v <= 0) return 10.0;
        var mag = Math.Pow(10, Math.Floor(Math.Log10(v)));
        var n = v / mag;
        return (n <= 1.5 ? 1.5 : n <= 3 ? 3 : n <= 7 ? 7 : 10) * mag;
    }

    /// <summary>
    /// Truncates to the leading digit of its power of ten: 37 becomes 30 and 0.37 becomes 0.3; zero
    /// or negative input gives 0.
    /// </summary>
    private static double NiceFloor(double v)
    {
        if (v <= 0) return 0;
        var mag = Math.Pow(10, Math.Floor(Math.Log10(v)));
        return Math.Floor(v / mag) * mag;
    }

    /// <summary>
    /// Shortens by magnitude: 25000 shows as 25k, 250 as 250, and 12.34 as 12.3.
    /// </summary>
    private static string FmtVal(double v) => Math.Abs(v) >= 10000 ? $"{v / 1000:F0}k" :
                                              Math.Abs(v) >= 100 ? $"{v:F0}" : $"{v:F1}";
}

/// <summary>Single legend entry for the pinned cursor (ses-oyun-12.16).</summary>
public class CursorLegendEntry
{
    public string DisplayName { get; init; } = string.Empty;
    public string Value       { get; init; } = string.Empty;
    public string Unit        { get; init; } = string.Empty;
    public System.Windows.Media.Brush Color { get; init; } = System.Windows.Media.Brushes.White;
}
