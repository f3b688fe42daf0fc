/*
 * Holds one CSV trend column's samples as parallel X and Y lists and turns them into WPF polyline
 * points for a chart with a fixed height and a resizable width. The constructor can sort the
 * samples by X. It computes the min, max and average once, sets the visible X window to the full
 * data range and builds LinePoints. SetChartWidth and SetVisibleXRange later rebuild LinePoints,
 * because both change how data maps onto the canvas. BuildNormalizedLinePoints and
 * GetDownsampledSamples return new results for callers that supply their own geometry or point
 * limit, and selection and color changes are raised as events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;

namespace TelteRex.ViewModels;

public partial class BehaviorCsvTrendChannelVm : ObservableObject
{
    /// <summary>
    /// The samples are enumerated once by ToList. A maxChartPoints below 1 is treated as 1 wherever
    /// it is used to compute a step.
    /// </summary>
    public BehaviorCsvTrendChannelVm(
        string rawColumnName,
        string displayName,
        string groupName,
        string unit,
        string xAxisTitle,
        string colorHex,
        bool isCategorical,
        string categoryLegend,
        bool isDefaultTrend,
        IEnumerable<(double X, double Value)> samples,
        bool sortByX,
        int maxChartPoints)
    {
        RawColumnName = rawColumnName;
        DisplayName = displayName;
        GroupName = groupName;
        Unit = unit;
        XAxisTitle = xAxisTitle;
        IsCategorical = isCategorical;
        CategoryLegend = categoryLegend;
        IsDefaultTrend = isDefaultTrend;
        // This goes through the generated setter, so OnColorHexChanged rebuilds ChartBrush
        // whenever the value differs from the field's current value.
        ColorHex = colorHex;
        _maxChartPoints = maxChartPoints;

        // Without sorting, the input order is kept and the line may double back in X; the
        // statistics below do not depend on order.
        var orderedSamples = sortByX
            ? samples.OrderBy(sample => sample.X).ToList()
            : samples.ToList();

        _xValues = orderedSamples.Select(sample => sample.X).ToList();
        _yValues = orderedSamples.Select(sample => sample.Value).ToList();
        // Empty input falls back to 0..1 ranges and an average of 0, so the labels and later
        // divisions still have a span.
        XMin = _xValues.Count > 0 ? _xValues.Min() : 0;
        XMax = _xValues.Count > 0 ? _xValues.Max() : 1;
        YMin = _yValues.Count > 0 ? _yValues.Min() : 0;
        YMax = _yValues.Count > 0 ? _yValues.Max() : 1;
        YAverage = _yValues.Count > 0 ? _yValues.Average() : 0;
        _visibleXMin = XMin;
        _visibleXMax = XMax;
        // Field initializers have already set ChartWidth to 760, so the first polyline uses the
        // default plot width.
        RefreshLinePoints();
    }

    /// <summary>
    /// Only these three properties read localized text, so a culture switch must re-raise them; the
    /// axis labels are culture-invariant.
    /// </summary>
    public void NotifyLocalizedTextChanged()
    {
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(GroupDisplayName));
        OnPropertyChanged(nameof(XAxisTitleDisplay));
    }

    public event EventHandler? SelectionChanged;

    public event EventHandler? ColorChanged;

    public string RawColumnName { get; }

    public string DisplayName { get; }

    public string GroupName { get; }

    /// <summary>
    /// Known group keys map to localized names with English fallbacks, and any other name is shown
    /// unchanged.
    /// </summary>
    public string GroupDisplayName => GroupName switch
    {
        "System" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupSystem", "System"),
        "Electrical" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupElectrical", "Electrical"),
        "Pressures" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupPressures", "Pressures"),
        "Temperatures" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupTemperatures", "Temperatures"),
        "Positions" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupPositions", "Positions"),
        "Statuses" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupStatuses", "Statuses"),
        "Other" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupOther", "Other"),
        _ => GroupName
    };

    public string XAxisTitleDisplay => XAxisTitle switch
    {
        "Demand (%)" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendXAxisDemand", "Demand (%)"),
        "Seconds" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendXAxisSeconds", "Seconds"),
        _ => XAxisTitle
    };

    public string Unit { get; }

    public string XAxisTitle { get; }

    public bool IsCategorical { get; }

    public string CategoryLegend { get; }

    public bool IsDefaultTrend { get; }

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _colorHex = "#8A8886";

    [ObservableProperty]
    private Brush _chartBrush = Brushes.Orange;

    [ObservableProperty]
    private double _chartWidth = ChartWidthValue;

    public int SampleCount => _yValues.Count;

    public double XMin { get; }

    public double XMax { get; }

    public double YMin { get; }

    public double YMax { get; }

    public double YAverage { get; }

    public double ChartHeight => ChartHeightValue;

    public double PlotLeft => PlotLeftValue;

    public double PlotTop => PlotTopValue;

    /// <summary>
    /// The right edge stays at least 1 px past the left edge. At the default width it is 760 − 24 =
    /// 736, which gives a PlotWidth of 686.
    /// </summary>
    public double PlotRight => Math.Max(PlotLeftValue + 1.0, ChartWidth - PlotRightMarginValue);

    public double PlotWidth => PlotRight - PlotLeftValue;

    public double PlotHeight => PlotBottomValue - PlotTopValue;

    public double PlotBottom => PlotBottomValue;

    /// <summary>
    /// The label sits 72 px left of the plot's right edge but never left of PlotLeft, for example
    /// 736 − 72 = 664.
    /// </summary>
    public double XMaxLabelLeft => Math.Max(PlotLeftValue, PlotRight - 72.0);

    /// <summary>
    /// The title is placed 34 px left of the plot's horizontal centre, for example 50 + 343 − 34 =
    /// 359 at the default width.
    /// </summary>
    public double XAxisTitleLeft => Math.Max(PlotLeftValue, PlotLeftValue + PlotWidth / 2.0 - 34.0);

    [ObservableProperty]
    private PointCollection _linePoints = new();

    /// <summary>
    /// The X labels follow the visible window, while the Y labels always use the full data range
    /// because zooming never rescales Y.
    /// </summary>
    public string XMinLabel => FormatAxisValue(_visibleXMin);

    public string XMaxLabel => FormatAxisValue(_visibleXMax);

    public string YMinLabel => FormatAxisValue(YMin);

    public string YMidLabel => FormatAxisValue((YMin + YMax) / 2.0);

    public string YMaxLabel => FormatAxisValue(YMax);

    public string UnitDisplay => !string.IsNullOrWhiteSpace(Unit)
        ? $" ({Unit})"
        : string.Empty;

    public string Summary =>
        LocalizationResourceHelper.Format(
            "TrainedPage_CsvTrendChannelSummaryFormat",
            "{0:N0} samples · min {1} · max {2} · avg {3}{4}",
            SampleCount,
            FormatAxisValue(YMin),
            FormatAxisValue(YMax),
            FormatAxisValue(YAverage),
            UnitDisplay);

    /// <summary>
    /// Rejects NaN, infinite and non-positive widths, then floors the value and clamps it to
    /// 420..6000, so 1234.7 becomes 1234 and 300 becomes 420. Changes under 1 px are ignored, so
    /// sub-pixel layout jitter does not trigger a rebuild.
    /// </summary>
    public void SetChartWidth(double width)
    {
        if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
        {
            return;
        }

        var normalizedWidth = Math.Clamp(Math.Floor(width), ChartMinWidthValue, 6000);
        if (Math.Abs(ChartWidth - normalizedWidth) < 1.0)
        {
            return;
        }

        ChartWidth = normalizedWidth;
    }

    /// <summary>
    /// The bounds may arrive in either order. If both are within 1e-6 of the current window,
    /// nothing happens. When min equals max, RefreshLinePoints produces an empty line.
    /// </summary>
    public void SetVisibleXRange(double xMinimum, double xMaximum)
    {
        var normalizedMinimum = Math.Min(xMinimum, xMaximum);
        var normalizedMaximum = Math.Max(xMinimum, xMaximum);
        if (Math.Abs(_visibleXMin - normalizedMinimum) < 0.000001 &&
            Math.Abs(_visibleXMax - normalizedMaximum) < 0.000001)
        {
            return;
        }

        _visibleXMin = normalizedMinimum;
        _visibleXMax = normalizedMaximum;
        OnPropertyChanged(nameof(XMinLabel));
        OnPropertyChanged(nameof(XMaxLabel));
        RefreshLinePoints();
    }

    /// <summary>
    /// Strides over all samples, ignoring the visible window, with step = ceil(count / max(1,
    /// maxPoints)). For example, 1000 samples with maxPoints 300 give a step of 4: indices 0..996
    /// make 250 points, and the last sample (index 999) is appended, for 251 in total.
    /// </summary>
    public IReadOnlyList<(double X, double Value)> GetDownsampledSamples(int maxPoints)
    {
        if (_xValues.Count == 0)
        {
            return Array.Empty<(double X, double Value)>();
        }

        var samples = new List<(double X, double Value)>();
        var step = Math.Max(1, (int)Math.Ceiling(_xValues.Count / (double)Math.Max(1, maxPoints)));
        for (var index = 0; index < _xValues.Count; index += step)
        {
            samples.Add((_xValues[index], _yValues[index]));
        }

        // The final sample is appended unless the stride already ended on identical values, so the
        // end of the series is never cut off.
        if (samples.Count == 0 || samples[^1].X != _xValues[^1] || samples[^1].Value != _yValues[^1])
        {
            samples.Add((_xValues[^1], _yValues[^1]));
        }

        return samples;
    }

    /// <summary>
    /// Mirrors RefreshLinePoints, but the caller supplies the window, geometry and point cap, and
    /// the result is returned instead of stored. Flat data is drawn at mid-height rather than at
    /// the bottom.
    /// </summary>
    public PointCollection BuildNormalizedLinePoints(
        double visibleXMin,
        double visibleXMax,
        double plotLeft,
        double plotTop,
        double plotWidth,
        double plotHeight,
        int maxChartPoints)
    {
        var points = new PointCollection();
        if (_xValues.Count == 0 || visibleXMax <= visibleXMin)
        {
            return points;
        }

        var visibleIndices = new List<int>();
        for (var index = 0; index < _xValues.Count; index++)
        {
            if (_xValues[index] >= visibleXMin && _xValues[index] <= visibleXMax)
            {
                visibleIndices.Add(index);
            }
        }

        if (visibleIndices.Count == 0)
        {
            return points;
        }

        // A yRange of 0 marks flat data; ToNormalizedCanvasPoint then uses 0.5.
        var yRange = Math.Abs(YMax - YMin) < 0.000001
            ? 0
            : YMax - YMin;
        var xRange = Math.Max(0.000001, visibleXMax - visibleXMin);
        // This strides over visible samples only. For example, 5000 visible samples with a cap of
        // 1000 give a step of 5.
        var pointStep = Math.Max(1, (int)Math.Ceiling(visibleIndices.Count / (double)Math.Max(1, maxChartPoints)));
        for (var visibleIndex = 0; visibleIndex < visibleIndices.Count; visibleIndex += pointStep)
        {
            points.Add(ToNormalizedCanvasPoint(
                visibleIndices[visibleIndex],
                visibleXMin,
                xRange,
                yRange,
                plotLeft,
                plotTop,
                plotWidth,
                plotHeight));
        }

        var lastPoint = ToNormalizedCanvasPoint(
            visibleIndices[^1],
            visibleXMin,
            xRange,
            yRange,
            plotLeft,
            plotTop,
            plotWidth,
            plotHeight);
        // The last visible sample is always included unless it maps to the same point as the last
        // one already added.
        if (points.Count == 0 || points[^1] != lastPoint)
        {
            points.Add(lastPoint);
        }

        return points;
    }

    /// <summary>
    /// X is measured from the left edge of the window, and Y is inverted so that larger values sit
    /// higher. For example, with plotTop 14 and plotHeight 132, a value of YMax maps to y = 14.
    /// Clamping keeps samples from outside the window or range inside the plot box.
    /// </summary>
    private Point ToNormalizedCanvasPoint(
        int index,
        double visibleXMin,
        double xRange,
        double yRange,
        double plotLeft,
        double plotTop,
        double plotWidth,
        double plotHeight)
    {
        var x = _xValues[index];
        var y = _yValues[index];
        var normalizedY = yRange <= 0 ? 0.5 : (y - YMin) / yRange;
        var canvasX = plotLeft + ((x - visibleXMin) / xRange * plotWidth);
        var canvasY = plotTop + ((1.0 - normalizedY) * plotHeight);
        return new Point(
            Math.Clamp(canvasX, plotLeft, plotLeft + plotWidth),
            Math.Clamp(canvasY, plotTop, plotTop + plotHeight));
    }

    /// <summary>
    /// Always assigns a new collection, so bindings are notified even when the line is empty. It is
    /// empty when there is no data, the window is empty, or no sample falls inside the window.
    /// </summary>
    private void RefreshLinePoints()
    {
        var points = new PointCollection();
        if (_xValues.Count == 0 || _visibleXMax <= _visibleXMin)
        {
            LinePoints = points;
            return;
        }

        var visibleIndices = new List<int>();
        for (var index = 0; index < _xValues.Count; index++)
        {
            if (_xValues[index] >= _visibleXMin && _xValues[index] <= _visibleXMax)
            {
                visibleIndices.Add(index);
            }
        }

        if (visibleIndices.Count == 0)
        {
            LinePoints = points;
            return;
        }

        // Because max is greater than min here, the 1.0 fallback applies only to spans under 1e-6.
        // For flat Y data, the 1.0 fallback places every point on PlotBottom.
        var xRange = Math.Abs(_visibleXMax - _visibleXMin) < 0.000001
            ? 1.0
            : _visibleXMax - _visibleXMin;
        var yRange = Math.Abs(YMax - YMin) < 0.000001
            ? 1.0
            : YMax - YMin;
        var pointStep = Math.Max(1, (int)Math.Ceiling(visibleIndices.Count / (double)Math.Max(1, _maxChartPoints)));
        for (var visibleIndex = 0; visibleIndex < visibleIndices.Count; visibleIndex += pointStep)
        {
            var index = visibleIndices[visibleIndex];
            points.Add(ToCanvasPoint(_xValues[index], _yValues[index], xRange, yRange));
        }

        // With a single visible sample the loop has already added it. Otherwise the last visible
        // sample is appended unless it duplicates the final point.
        if (points.Count == 0 || visibleIndices.Count > 1)
        {
            var lastIndex = visibleIndices[^1];
            var lastPoint = ToCanvasPoint(_xValues[lastIndex], _yValues[lastIndex], xRange, yRange);
            if (points.Count == 0 || points[^1] != lastPoint)
            {
                points.Add(lastPoint);
            }
        }

        LinePoints = points;
    }

    /// <summary>
    /// Uses the instance layout and visible window. For example, with a window of 0..100 and
    /// PlotWidth 686, x = 50 maps to 50 + 343 = 393. Y rises from 146 by its fraction of the 132 px
    /// plot height.
    /// </summary>
    private Point ToCanvasPoint(double x, double y, double xRange, double yRange)
    {
        var canvasX = PlotLeftValue + ((x - _visibleXMin) / xRange * PlotWidth);
        var canvasY = PlotBottomValue - ((y - YMin) / yRange * (PlotBottomValue - PlotTopValue));
        return new Point(
            Math.Clamp(canvasX, PlotLeftValue, PlotRight),
            Math.Clamp(canvasY, PlotTopValue, PlotBottomValue));
    }

    partial void OnIsSelectedChanged(bool value)
    {
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The brush is rebuilt before ColorChanged fires, so listeners already see the new ChartBrush.
    /// </summary>
    partial void OnColorHexChanged(string value)
    {
        ChartBrush = CreateBrush(value);
        ColorChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// PlotRight, PlotWidth and both label positions are derived from ChartWidth, and the polyline
    /// must be rescaled to the new width.
    /// </summary>
    partial void OnChartWidthChanged(double value)
    {
        OnPropertyChanged(nameof(PlotRight));
        OnPropertyChanged(nameof(PlotWidth));
        OnPropertyChanged(nameof(XMaxLabelLeft));
        OnPropertyChanged(nameof(XAxisTitleLeft));
        RefreshLinePoints();
    }

    /// <summary>
    /// Parses the string with WPF's BrushConverter and freezes the brush. Any failure, including a
    /// non-solid brush or a null result, falls back to orange.
    /// </summary>
    private static Brush CreateBrush(string colorHex)
    {
        try
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(colorHex)!;
            brush.Freeze();
            return brush;
        }
        catch
        {
            return Brushes.Orange;
        }
    }

    /// <summary>
    /// Precision drops as magnitude grows, for example 1234.5 → "1,235", 250.26 → "250.3", 42.1 →
    /// "42.10" and 0.5 → "0.500". Invariant culture keeps separators independent of the locale, and
    /// NaN or infinite values show as "-".
    /// </summary>
    private static string FormatAxisValue(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return "-";
        }

        var magnitude = Math.Abs(value);
        return magnitude switch
        {
            >= 1000 => value.ToString("N0", CultureInfo.InvariantCulture),
            >= 100 => value.ToString("F1", CultureInfo.InvariantCulture),
            >= 10 => value.ToString("F2", CultureInfo.InvariantCulture),
            _ => value.ToString("F3", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Pixel layout: the chart is 184 px tall, and the plot spans y 14..146 (132 px) and starts 50
    /// px from the left.
    /// </summary>
    private const double ChartWidthValue = 760;
    private const double ChartMinWidthValue = 420;
    private const double ChartHeightValue = 184;
    private const double PlotLeftValue = 50;
    private const double PlotRightMarginValue = 24;
    private const double PlotTopValue = 14;
    private const double PlotBottomValue = 146;

    /// <summary>
    /// Parallel lists of equal length, where index i pairs an X value with its Y value; they are
    /// fixed after construction.
    /// </summary>
    private readonly List<double> _xValues;
    private readonly List<double> _yValues;
    private readonly int _maxChartPoints;
    /// <summary>
    /// The current zoom window in X units, changed only by SetVisibleXRange.
    /// </summary>
    private double _visibleXMin;
    private double _visibleXMax;
}
