using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>
/// One plant timing lane of the Control Monitor: the trend of one monitored point over the plant
/// window, drawn in a PlotWidth x PlotHeight box, with its display range and test band.
/// </summary>
public sealed partial class PlantMonitorLaneVm : ObservableObject
{
    public const double PlotWidth = 600;
    public const double PlotHeight = 48;

    private IReadOnlyList<PlantMonitorSample> _samples = [];
    private DateTime? _windowEnd;
    private double _windowSeconds = 60;
    private bool _updating;

    public string PointId { get; init; } = string.Empty;
    public string GroupName { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string SemanticRole { get; init; } = string.Empty;
    public string UnitId { get; init; } = string.Empty;
    public ReusableSignalType SignalType { get; init; }
    public Brush LineBrush { get; init; } = Brushes.SlateGray;
    /// <summary>
    /// Told when the operator switches the lane on or off; snapshot updates do not call it.
    /// </summary>
    public Action<bool>? EnabledChanged { get; init; }

    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private string _minimumText = string.Empty;
    [ObservableProperty] private string _maximumText = string.Empty;
    [ObservableProperty] private PointCollection _linePoints = new();
    [ObservableProperty] private string _latestText = "—";
    [ObservableProperty] private double _testBandTop;
    [ObservableProperty] private double _testBandHeight;
    [ObservableProperty] private bool _hasTestTarget;
    [ObservableProperty] private double _testTargetY;
    [ObservableProperty] private double _cursorX = -1;
    [ObservableProperty] private string _cursorText = string.Empty;

    public double Minimum { get; private set; } = double.NaN;
    public double Maximum { get; private set; } = double.NaN;

    partial void OnIsEnabledChanged(bool value)
    {
        if (!_updating) EnabledChanged?.Invoke(value);
    }

    /// <summary>
    /// Takes the lane's latest snapshot. The range texts are rewritten only when the monitor's
    /// range changed, so an edit being typed survives the periodic refresh.
    /// </summary>
    public void Update(PlantMonitorLaneSnapshot lane, DateTime? windowEndUtc, double windowSeconds)
    {
        _updating = true;
        IsEnabled = lane.Enabled;
        _updating = false;
        _samples = lane.Samples;
        _windowEnd = windowEndUtc ?? (lane.Samples.Count > 0 ? lane.Samples[^1].SimulationTimestampUtc : null);
        _windowSeconds = windowSeconds > 0 ? windowSeconds : 60;
        // AcceptRange also redraws the trend from the samples taken above.
        if (lane.Minimum != Minimum || lane.Maximum != Maximum) AcceptRange(lane.Minimum, lane.Maximum);
        else Redraw();
        LatestText = lane.Samples.Count > 0 ? FormatValue(lane.Samples[^1].Value) : "—";

        if (lane.TestMinimum.HasValue || lane.TestMaximum.HasValue)
        {
            // A one-sided band runs to the edge of the lane on its open side.
            double top = lane.TestMaximum is double high ? ToY(high) : 0;
            double bottom = lane.TestMinimum is double low ? ToY(low) : PlotHeight;
            TestBandTop = Math.Min(top, bottom);
            TestBandHeight = Math.Abs(bottom - top);
        }
        else
        {
            TestBandTop = 0;
            TestBandHeight = 0;
        }
        HasTestTarget = lane.TestTarget.HasValue;
        TestTargetY = lane.TestTarget is double target ? ToY(target) : 0;
    }

    /// <summary>
    /// Stores a display range the monitor accepted and redraws the trend in it.
    /// </summary>
    public void AcceptRange(double minimum, double maximum)
    {
        Minimum = minimum;
        Maximum = maximum;
        MinimumText = minimum.ToString("G6", CultureInfo.CurrentCulture);
        MaximumText = maximum.ToString("G6", CultureInfo.CurrentCulture);
        Redraw();
    }

    /// <summary>
    /// Drops a range edit that was not applied, showing the current range again.
    /// </summary>
    public void DiscardRangeEdit() => AcceptRange(Minimum, Maximum);

    /// <summary>
    /// Shows the value at the last sample taken at or before the cursor time; null hides the
    /// cursor.
    /// </summary>
    public void UpdateCursor(DateTime? timestampUtc)
    {
        if (timestampUtc is not DateTime at || _windowEnd is not DateTime end)
        {
            CursorX = -1;
            CursorText = string.Empty;
            return;
        }
        CursorX = ToX(at, end);
        var sample = _samples.LastOrDefault(item => item.SimulationTimestampUtc <= at);
        CursorText = sample is null ? "—" : FormatValue(sample.Value);
    }

    private void Redraw()
    {
        var points = new PointCollection(_samples.Count);
        if (_windowEnd is DateTime end)
        {
            var start = end.AddSeconds(-_windowSeconds);
            foreach (var sample in _samples.Where(item => item.SimulationTimestampUtc >= start && double.IsFinite(item.Value)))
                points.Add(new Point(ToX(sample.SimulationTimestampUtc, end), ToY(sample.Value)));
        }
        points.Freeze();
        LinePoints = points;
    }

    private double ToX(DateTime at, DateTime end)
        => Math.Clamp(1 - (end - at).TotalSeconds / _windowSeconds, 0, 1) * PlotWidth;

    /// <summary>
    /// Values outside the display range are pinned to the lane edges; an empty range draws at the
    /// bottom.
    /// </summary>
    private double ToY(double value)
        => PlotHeight - Math.Clamp((value - Minimum) / Math.Max(Maximum - Minimum, 1e-9), 0, 1) * PlotHeight;

    private string FormatValue(double value)
        => double.IsFinite(value) ? $"{value:0.##} {UnitId}".TrimEnd() : "—";
}
