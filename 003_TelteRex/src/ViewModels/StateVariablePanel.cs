/*
 * Holds the display data for one state variable's small line chart, and tracks a hover readout
 * over that chart. The chart geometry, labels, line points and hover samples are set once through
 * init properties, so after construction only the hover state changes. UpdateHover checks the
 * pointer against the plot rectangle and asks TryResolveHoverSample to interpolate between
 * neighbouring samples. It then writes the generated observable hover properties, which raise
 * change notifications for bindings. The smaller types describe limit lines, curves and markers
 * whose dash pattern and thickness depend on IsFault, plus two record structs for superheat
 * projection names and samples.
 */
using System.Collections.Generic;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public partial class StateVariablePanel : ObservableObject
{
    /// <summary>
    /// Default plot rectangle in canvas units. The hover fields start from these values, so a hover
    /// that was never shown sits at the bottom-left corner.
    /// </summary>
    private const double DefaultMiniPlotLeft = 36;
    private const double DefaultMiniPlotRight = 430;
    private const double DefaultMiniPlotTop = 12;
    private const double DefaultMiniPlotBottom = 140;

    public string StateName { get; init; } = "";
    public Brush StateLineBrush { get; init; } = Brushes.Gray;
    public Brush StateBadgeBrush { get; init; } = Brushes.Gray;
    public string Origin { get; init; } = "No data";
    public Brush OriginBrush { get; init; } = Brushes.Gray;
    public string TrainingDate { get; init; } = "—";
    public string XAxisLabel { get; init; } = "";
    public string UnitLabel { get; init; } = "";
    public bool HasData { get; init; }
    public int DataPointCount { get; init; }
    public bool IsTimeBased { get; init; }
    public double PanelWidth { get; init; } = 548;
    public double ChartWidth { get; init; } = 520;
    public double ChartHeight { get; init; } = 184;
    public double PlotLeft { get; init; } = DefaultMiniPlotLeft;
    public double PlotRight { get; init; } = DefaultMiniPlotRight;
    public double PlotTop { get; init; } = DefaultMiniPlotTop;
    public double PlotBottom { get; init; } = DefaultMiniPlotBottom;
    public double PlotWidth => PlotRight - PlotLeft;
    public double PlotHeight => PlotBottom - PlotTop;
    /// <summary>
    /// Ratio of a 440-unit reference width to the actual chart width, for example 440 / 520 ≈ 0.846
    /// with the defaults. A zero or negative width falls back to 1 to avoid dividing by zero.
    /// </summary>
    public double ChartLabelScaleX =>
        ChartWidth > 0 ? 440.0 / ChartWidth : 1;
    /// <summary>
    /// Same idea vertically: 152 / 184 ≈ 0.826 with the default height, or 1 when the height is not
    /// positive.
    /// </summary>
    public double ChartLabelScaleY =>
        ChartHeight > 0 ? 152.0 / ChartHeight : 1;
    public double YAxisLabelLeft => PlotLeft + 4;
    public double YAxisLabelWidth => 76;
    public bool ShowYAxisLabels { get; init; } = true;
    public bool ShowYMinLabel { get; init; } = true;
    public string XMinLabel { get; init; } = "0";
    public string XMaxLabel { get; init; } = "";
    public string YMaxLabel { get; init; } = "";
    public string YMidLabel { get; init; } = "";
    public string YMinLabel { get; init; } = "";
    /// <summary>
    /// Puts the right-hand X label 80 units in from the plot's right edge, but never left of
    /// PlotLeft. With the defaults this is 430 − 80 = 350.
    /// </summary>
    public double XMaxLabelLeft =>
        System.Math.Max(PlotLeft, PlotRight - 80);
    public PointCollection LinePoints { get; init; } = new();
    public List<MiniChartHoverSample> HoverSamples { get; init; } = new();
    public List<MiniLimitLine> LimitLines { get; init; } = new();

    public bool HasStartValue { get; init; }
    public double StartValueCanvasLeft { get; init; }
    public double StartValueCanvasTop { get; init; }
    public double StartValueDotLeft { get; init; }
    public double StartValueDotTop { get; init; }
    public string StartValueLabel { get; init; } = "";
    public Brush StartValueBrush { get; init; } = Brushes.Gray;

    public bool HasLatestValue { get; init; }
    public double LatestValueCanvasLeft { get; init; }
    public double LatestValueCanvasTop { get; init; }
    public double LatestValueDotLeft { get; init; }
    public double LatestValueDotTop { get; init; }
    public string LatestValueLabel { get; init; } = "";
    public Brush LatestValueBrush { get; init; } = Brushes.Gray;

    /// <summary>
    /// Hover state is the only mutable part of the panel. The toolkit generates public properties
    /// from these fields that notify the view when they change.
    /// </summary>
    [ObservableProperty]
    private bool _isHoverVisible;
    [ObservableProperty]
    private string _hoverText = string.Empty;
    [ObservableProperty]
    private double _hoverX = DefaultMiniPlotLeft;
    [ObservableProperty]
    private double _hoverY = DefaultMiniPlotBottom;
    /// <summary>
    /// Offset by 3.5 from the default point, the same offset UpdateHover applies to the live point.
    /// </summary>
    [ObservableProperty]
    private double _hoverDotLeft = DefaultMiniPlotLeft - 3.5;
    [ObservableProperty]
    private double _hoverDotTop = DefaultMiniPlotBottom - 3.5;
    [ObservableProperty]
    private double _hoverLabelLeft = DefaultMiniPlotLeft + 6;
    [ObservableProperty]
    private double _hoverLabelTop = DefaultMiniPlotTop + 2;

    /// <summary>
    /// Hides the readout when there is no data or no samples, or when the pointer lies outside the
    /// plot rectangle on either axis.
    /// </summary>
    public void UpdateHover(double canvasX, double canvasY)
    {
        if (!HasData
            || HoverSamples.Count == 0
            || canvasX < PlotLeft
            || canvasX > PlotRight
            || canvasY < PlotTop
            || canvasY > PlotBottom)
        {
            ClearHover();
            return;
        }

        // Only the horizontal position picks the sample. The vertical position comes from the
        // interpolated sample, not from canvasY.
        if (!TryResolveHoverSample(canvasX, out double xValue, out double yValue, out double resolvedX, out double resolvedY))
        {
            ClearHover();
            return;
        }

        var valueText = UnitLabel.Length > 0
            ? $"{yValue:F2} {UnitLabel}"
            : $"{yValue:F2}";
        var axisText = IsTimeBased
            ? $"t {xValue:F2} s"
            : $"Demand {xValue:F2} %";

        // Interpolated coordinates are clamped so the dot stays inside the plot even if a sample
        // lies outside it.
        HoverX = System.Math.Clamp(resolvedX, PlotLeft, PlotRight);
        HoverY = System.Math.Clamp(resolvedY, PlotTop, PlotBottom);
        HoverDotLeft = HoverX - 3.5;
        HoverDotTop = HoverY - 3.5;
        // Reserves 166 units to the right for the label. For example, HoverX 400 gives 407, which
        // is clamped to 430 − 166 = 264. Math.Clamp throws if the minimum exceeds the maximum, so
        // the plot must be at least 170 units wide.
        HoverLabelLeft = System.Math.Clamp(HoverX + 7, PlotLeft + 4, PlotRight - 166);
        // Places the label 23 units above the point but keeps it inside the plot. For example,
        // HoverY 20 gives −3, which is clamped to 12 + 2 = 14.
        HoverLabelTop = System.Math.Clamp(HoverY - 23, PlotTop + 2, PlotBottom - 22);
        HoverText = $"{valueText}  |  {axisText}";
        IsHoverVisible = true;
    }

    /// <summary>
    /// Only hides the readout; the last text and positions are kept until the next UpdateHover.
    /// </summary>
    public void ClearHover()
    {
        IsHoverVisible = false;
    }

    /// <summary>
    /// Expects HoverSamples sorted by ascending CanvasX. The loop stops at the first sample whose
    /// CanvasX is at least canvasX and interpolates from the sample before it.
    /// </summary>
    private bool TryResolveHoverSample(
        double canvasX,
        out double xValue,
        out double yValue,
        out double resolvedX,
        out double resolvedY)
    {
        xValue = 0;
        yValue = 0;
        resolvedX = System.Math.Clamp(canvasX, PlotLeft, PlotRight);
        resolvedY = PlotBottom;

        if (HoverSamples.Count == 0)
        {
            return false;
        }

        // A single sample, or a pointer left of the first sample, snaps to the first sample.
        if (HoverSamples.Count == 1 || canvasX <= HoverSamples[0].CanvasX)
        {
            var firstSample = HoverSamples[0];
            xValue = firstSample.XValue;
            yValue = firstSample.YValue;
            resolvedX = firstSample.CanvasX;
            resolvedY = firstSample.CanvasY;
            return true;
        }

        for (var index = 1; index < HoverSamples.Count; index++)
        {
            var previous = HoverSamples[index - 1];
            var current = HoverSamples[index];
            if (canvasX > current.CanvasX)
            {
                continue;
            }

            var segmentWidth = current.CanvasX - previous.CanvasX;
            // Two samples at the same canvas X would make the ratio divide by zero, so the later
            // sample is used as is.
            if (System.Math.Abs(segmentWidth) < 1e-9)
            {
                xValue = current.XValue;
                yValue = current.YValue;
                resolvedX = current.CanvasX;
                resolvedY = current.CanvasY;
                return true;
            }

            // Example: previous at CanvasX 100 with YValue 10 and current at CanvasX 120 with
            // YValue 20. With canvasX 105 the ratio is 0.25, so yValue is 12.5.
            var ratio = System.Math.Clamp(
                (canvasX - previous.CanvasX) / segmentWidth,
                0,
                1);
            xValue = previous.XValue + (current.XValue - previous.XValue) * ratio;
            yValue = previous.YValue + (current.YValue - previous.YValue) * ratio;
            resolvedX = previous.CanvasX + (current.CanvasX - previous.CanvasX) * ratio;
            resolvedY = previous.CanvasY + (current.CanvasY - previous.CanvasY) * ratio;
            return true;
        }

        // A pointer right of every sample snaps to the last one.
        var lastSample = HoverSamples[^1];
        xValue = lastSample.XValue;
        yValue = lastSample.YValue;
        resolvedX = lastSample.CanvasX;
        resolvedY = lastSample.CanvasY;
        return true;
    }
}

/// <summary>
/// A horizontal limit line on the mini chart. Fault lines are solid and 1.5 thick; other lines are
/// dashed 4-on, 2-off and 1 thick.
/// </summary>
public class MiniLimitLine
{
    private const double MiniPlotTop = 12;
    private const double MiniPlotBottom = 140;

    public double CanvasY { get; init; }
    public string Label { get; init; } = "";
    public Brush LineColor { get; init; } = Brushes.Red;
    public bool IsFault { get; init; }
    public double LineThickness => IsFault ? 1.5 : 1;
    /// <summary>
    /// Lifts the label 12 units above the line and keeps it between 12 and 128. For example,
    /// CanvasY 60 gives 48, and CanvasY 10 gives 12.
    /// </summary>
    public double LabelTop => System.Math.Clamp(CanvasY - MiniPlotTop, MiniPlotTop, 128);
    /// <summary>
    /// An empty dash collection draws a solid line. A new collection is built on every read.
    /// </summary>
    public DoubleCollection StrokeDashArray => IsFault
        ? new DoubleCollection()
        : new DoubleCollection { 4, 2 };
}

/// <summary>
/// A limit curve drawn as a polyline, with its own label position. Fault curves use longer 7-on,
/// 3-off dashes and a thickness of 2.0 instead of 1.6.
/// </summary>
public sealed class SuperheatTemperatureLimitCurve
{
    public PointCollection Points { get; init; } = new();
    public Brush LineBrush { get; init; } = Brushes.Red;
    public string Label { get; init; } = "";
    public string ToolTipText { get; init; } = "";
    public bool IsFault { get; init; }
    public double LineThickness => IsFault ? 2.0 : 1.6;
    public double LabelLeft { get; init; }
    public double LabelTop { get; init; }
    public DoubleCollection StrokeDashArray => IsFault
        ? new DoubleCollection { 7, 3 }
        : new DoubleCollection { 4, 3 };
}

/// <summary>
/// A limit marker placed at a canvas X position, with a label position, brush and tooltip.
/// </summary>
public sealed class SuperheatTemperatureLimitMarker
{
    public double CanvasX { get; init; }
    public double LabelLeft { get; init; }
    public double LabelTop { get; init; }
    public string Label { get; init; } = "";
    public Brush LineBrush { get; init; } = Brushes.Red;
    public string ToolTipText { get; init; } = "";
}

/// <summary>
/// Groups the variable names that together describe one superheat temperature projection, along
/// with the aliases accepted for its superheat variable.
/// </summary>
internal readonly record struct SuperheatTemperatureProjection(
    string TemperatureVariable,
    string PressureVariable,
    string SuperheatVariable,
    string ShortName,
    string SaturationTemperatureVariable,
    IReadOnlyList<string> SuperheatAliases);

/// <summary>
/// One sample that pairs an actual and a projected temperature with the X value and the canvas
/// position used to draw it.
/// </summary>
internal readonly record struct SuperheatTemperatureLimitSample(
    double XValue,
    double ActualTemperatureDisplay,
    double ProjectedTemperatureDisplay,
    double CanvasX,
    double CanvasY);
