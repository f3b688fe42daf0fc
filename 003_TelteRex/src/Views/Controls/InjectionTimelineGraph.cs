using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

/// <summary>
/// Time graph of one injection (DataContext: InjectionGraphViewModel): the planned stimulus with
/// its timing markers and, for a recorded run, the observed effective and model values. Markers
/// are dragged with the pointer and nudged with the arrow keys; the timing rules stay in the view
/// model.
/// </summary>
public sealed class InjectionTimelineGraph : FrameworkElement
{
    private const double PlotLeft = 48, PlotRight = 12, PlotTop = 12, PlotBottom = 24, HandleTolerance = 10;
    private InjectionGraphViewModel? _graph;
    private bool _dragging;
    private double? _panFrom;

    public InjectionTimelineGraph()
    {
        Focusable = true;
        ClipToBounds = true;
        DataContextChanged += (_, e) =>
        {
            if (_graph is not null) _graph.PropertyChanged -= OnGraphChanged;
            _graph = e.NewValue as InjectionGraphViewModel;
            if (_graph is not null) _graph.PropertyChanged += OnGraphChanged;
            InvalidateVisual();
        };
    }

    private void OnGraphChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    private Rect Plot => new(PlotLeft, PlotTop,
        Math.Max(1, ActualWidth - PlotLeft - PlotRight), Math.Max(1, ActualHeight - PlotTop - PlotBottom));

    private double X(double seconds) => _graph is null ? Plot.Left
        : Plot.Left + (seconds - _graph.WindowStart) / Math.Max(.001, _graph.WindowSpan) * Plot.Width;

    private double Seconds(double x) => _graph is null ? 0
        : _graph.WindowStart + (x - Plot.Left) / Plot.Width * _graph.WindowSpan;

    /// <summary>Where the handle of a timing marker is drawn, in this control's coordinates.</summary>
    public Point MarkerPosition(InjectionGraphMarker marker) =>
        new(X(_graph?.MarkerTime(marker) ?? 0), Plot.Top + Plot.Height / 2);

    /// <summary>
    /// Starts a marker drag at the nearest offered handle, or a pan when pan is set. Elsewhere the
    /// cursor moves to the pointer and false is returned.
    /// </summary>
    public bool PointerDown(Point point, bool pan)
    {
        if (_graph is null) return false;
        Focus();
        if (pan)
        {
            _panFrom = point.X;
            return true;
        }
        var nearest = _graph.Markers
            .Select(option => (option.Marker, Distance: Math.Abs(X(_graph.MarkerTime(option.Marker)) - point.X)))
            .Where(candidate => candidate.Distance <= HandleTolerance)
            .OrderBy(candidate => candidate.Distance)
            .Select(candidate => (InjectionGraphMarker?)candidate.Marker)
            .FirstOrDefault();
        if (nearest is not { } marker)
        {
            _graph.CursorSeconds = Seconds(point.X);
            return false;
        }
        _graph.BeginEdit(marker);
        _dragging = _graph.CanEditMarkers;
        return true;
    }

    public void PointerMove(Point point)
    {
        if (_graph is null) return;
        if (_dragging)
            _graph.MoveMarker(Seconds(point.X));
        else if (_panFrom is double from)
        {
            _graph.Pan((from - point.X) / Plot.Width * _graph.WindowSpan);
            _panFrom = point.X;
        }
        else
            _graph.CursorSeconds = Seconds(point.X);
        InvalidateVisual();
    }

    public void PointerUp()
    {
        if (_dragging) _graph?.EndEdit(false);
        _dragging = false;
        _panFrom = null;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (PointerDown(e.GetPosition(this), false)) CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonDown(e);
        if (PointerDown(e.GetPosition(this), true)) CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        PointerMove(e.GetPosition(this));
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        PointerUp();
        ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        PointerUp();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_graph is null) return;
        _graph.Zoom(e.Delta > 0 ? .8 : 1.25, Math.Clamp((e.GetPosition(this).X - Plot.Left) / Plot.Width, 0, 1));
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_graph is null) return;
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 1d : .1d;
        switch (e.Key)
        {
            case Key.Left:
                _graph.Nudge(-step);
                break;
            case Key.Right:
                _graph.Nudge(step);
                break;
            case Key.Escape when _dragging:
                // Cancelling a drag restores the timing from before it; the wizard stays open.
                _graph.EndEdit(true);
                _dragging = false;
                break;
            default:
                return;
        }
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The transparent fill makes the whole graph, handles included, one hit-test surface.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_graph is null || ActualWidth < 2 * (PlotLeft + PlotRight)) return;
        var foreground = TryFindResource("TextFillColorPrimaryBrush") as Brush ?? Brushes.Gray;
        var accent = TryFindResource("SystemAccentBrush") as Brush ?? Brushes.DodgerBlue;
        var plot = Plot;
        dc.DrawRectangle(null, new Pen(foreground, .5), plot);
        Text(_graph.WindowStart.ToString("0.##", CultureInfo.CurrentCulture) + " s", plot.Left, plot.Bottom + 4);
        Text((_graph.WindowStart + _graph.WindowSpan).ToString("0.##", CultureInfo.CurrentCulture) + " s", plot.Right - 60, plot.Bottom + 4);
        dc.PushClip(new RectangleGeometry(plot));

        // The planned stimulus rises from the base level to the target and returns to it.
        var definition = _graph.Definition;
        double low = plot.Bottom - plot.Height * .15, high = plot.Top + plot.Height * .15;
        Line([
            new(plot.Left, low), new(X(definition.StartSeconds), low),
            new(X(_graph.MarkerTime(InjectionGraphMarker.TargetReached)), high),
            new(X(_graph.MarkerTime(InjectionGraphMarker.HoldEnd)), high),
            new(X(definition.EndSeconds), low), new(plot.Right, low)
        ], new Pen(foreground, 1) { DashStyle = DashStyles.Dash });

        // Recorded effective and model values share one scale with the target value.
        if (_graph.IsActual && _graph.Samples.Count > 0)
        {
            var values = _graph.Samples.SelectMany(s => new[] { s.Effective, s.Model }).OfType<double>()
                .Append(definition.TargetValue).Where(double.IsFinite).ToArray();
            double min = values.Min(), max = values.Max(), span = Math.Max(.001, max - min);
            double Y(double value) => plot.Bottom - (value - min + span * .08) / (span * 1.16) * plot.Height;
            Point[] Trend(Func<InjectionHistorySample, double?> value) => _graph.Samples
                .Where(s => value(s) is double v && double.IsFinite(v)).Select(s => new Point(X(s.Seconds), Y(value(s)!.Value))).ToArray();
            Line(Trend(s => s.Model), new Pen(Brushes.DarkOrange, 1.2));
            Line(Trend(s => s.Effective), new Pen(accent, 1.8));
        }

        foreach (var option in _graph.Markers)
        {
            var x = X(_graph.MarkerTime(option.Marker));
            var selected = option.Marker == _graph.SelectedMarker;
            dc.DrawLine(new Pen(selected ? accent : foreground, selected ? 2 : .8), new Point(x, plot.Top), new Point(x, plot.Bottom));
            dc.DrawEllipse(selected ? accent : foreground, null, MarkerPosition(option.Marker), 5, 5);
            Text(option.DisplayName, x + 4, plot.Top + 2);
        }
        var cursor = X(_graph.CursorSeconds);
        dc.DrawLine(new Pen(foreground, .8) { DashStyle = DashStyles.Dot }, new Point(cursor, plot.Top), new Point(cursor, plot.Bottom));
        dc.Pop();

        void Line(Point[] points, Pen pen)
        {
            if (points.Length < 2) return;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(points[0], false, false);
                context.PolyLineTo(points.Skip(1).ToArray(), true, false);
            }
            dc.DrawGeometry(null, pen, geometry);
        }

        void Text(string text, double x, double y) => dc.DrawText(new FormattedText(text, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x, y));
    }
}
