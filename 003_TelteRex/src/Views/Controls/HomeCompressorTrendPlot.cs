/*
 * Draws a multi-signal time trend for the compressor panel view model found in DataContext, and
 * turns mouse and keyboard input into pan, zoom and cursor requests on that view model. The view
 * model supplies the time window, samples and shared trend cursor. The control reads them in
 * OnRender and repaints whenever TrendFrame fires, an event it subscribes to only while loaded. A
 * press records a start point, and movement beyond three pixels becomes a pan. A click without
 * movement toggles a pinned cursor, which stops hover tracking until a drag, Escape, Home or the
 * view model clearing the cursor releases it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TelteRex.Helpers;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls
{
    /// <summary>Focusable DrawingContext plot sharing one trend cursor.</summary>
    public sealed class HomeCompressorTrendPlot : FrameworkElement
    {
        /// <summary>
        /// Taken from DataContext in Attach; null means no drawing and no input handling.
        /// </summary>
        private HomeCompressorPanelViewModel? _owner;
        /// <summary>
        /// Pointer position at left press, null when no press is active; _lastX gives the previous
        /// x so each move pans only by its own delta.
        /// </summary>
        private Point? _pressed;
        private double _lastX;
        private bool _dragged;
        /// <summary>
        /// True after a click pins the cursor; while set, plain mouse movement no longer moves the
        /// hover cursor.
        /// </summary>
        private bool _pinned;
        private Brush Ink => TryFindResource("TextFillColorPrimaryBrush") as Brush ?? Brushes.White;
        private Brush Muted => TryFindResource("TextFillColorSecondaryBrush") as Brush ?? Brushes.Gray;
        private Brush GridInk => TryFindResource("CardStrokeColorDefaultBrush") as Brush ?? Brushes.DimGray;
        /// <summary>
        /// Axis area width: 48 per visible signal plus 8, capped at 48% of the width. Example: 3
        /// signals on a 600-wide control give min(288, 152) = 152. Without axes it is an 8 margin.
        /// </summary>
        private double Left => _owner?.ShowTrendAxes == true ? Math.Min(ActualWidth * 0.48, _owner.TrendSignals.Count(s => s.IsVisible) * 48 + 8) : 8;
        /// <summary>
        /// Kept at least 1 so X, Ratio and the pan conversion never divide by zero.
        /// </summary>
        private double PlotWidth => Math.Max(1, ActualWidth - Left - 8);
        /// <summary>
        /// Leaves 25 below the plot for time labels, but never places the bottom above 40.
        /// </summary>
        private double Bottom => Math.Max(40, ActualHeight - 25);
        /// <summary>
        /// Linear time mapping. Example: window 60 s, time 15 s after start, PlotWidth 400, Left 8
        /// give 8 + 0.25 × 400 = 108.
        /// </summary>
        private double X(DateTime time) => Left + (time - _owner!.TrendStart).TotalSeconds / _owner.TrendWindowSeconds * PlotWidth;
        /// <summary>
        /// Inverse fraction across the plot; it falls outside 0..1 when the pointer is over the
        /// axis area or the right margin.
        /// </summary>
        private double Ratio(double x) => (x - Left) / PlotWidth;

        public HomeCompressorTrendPlot()
        {
            Focusable = true;
            ClipToBounds = true;
            Cursor = Cursors.Cross;
            // Attach runs on Loaded and on DataContextChanged; a new context also drops any pin
            // from the old one.
            Loaded += (_, _) => Attach();
            DataContextChanged += (_, _) =>
            {
                _pinned = false;
                Attach();
            };
            // Unsubscribes so an unloaded control is not kept repainting, and clears the hover it
            // may have set.
            Unloaded += (_, _) =>
            {
                Detach();
                _owner?.ClearTrendHover();
                _pinned = false;
            };
        }
        private void Detach()
        {
            if (_owner != null)
            {
                _owner.TrendFrame -= Frame;
            }
        }
        private void Attach()
        {
            // Detach first so repeated Attach calls never add the handler twice.
            Detach();
            _owner = DataContext as HomeCompressorPanelViewModel;
            // DataContextChanged can fire before loading; the subscription is then made by the
            // Loaded handler.
            if (IsLoaded && _owner != null)
            {
                _owner.TrendFrame += Frame;
            }
            InvalidateVisual();
        }
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            InvalidateVisual();
        }
        private void Frame()
        {
            // When the view model has cleared its cursor, the pin is dropped so hover tracking
            // resumes.
            if (_owner?.TrendCursor is null)
            {
                _pinned = false;
            }
            InvalidateVisual();
        }

        private void Text(DrawingContext dc, string text, double x, double y, Brush brush, double width, double size = 10)
        {
            // Skips text when lane or plot space has shrunk to nothing.
            if (width < 1)
            {
                return;
            }
            var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            {
                MaxTextWidth = width,
                MaxTextHeight = size * 1.6,
                Trimming = TextTrimming.CharacterEllipsis
            };
            dc.DrawText(formatted, new Point(x, y));
        }

        /// <summary>
        /// Values of 10000 or more in magnitude are shown in thousands. Example: 12345 gives
        /// "12.3k", and 950.24 gives "950.2".
        /// </summary>
        private static string AxisValue(double value) => Math.Abs(value) >= 10000 ? $"{value / 1000:0.#}k" : value.ToString("0.#");

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // A transparent fill makes the whole area hit-testable, so the mouse handlers fire
            // over empty plot space.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            if (_owner == null || ActualWidth < 80 || ActualHeight < 70)
            {
                return;
            }
            var signals = _owner.TrendSignals.Where(s => s.IsVisible).ToArray();
            // Only samples inside the current window are drawn or decimated.
            var samples = _owner.TrendSamples.Where(s => s.TimestampUtc >= _owner.TrendStart && s.TimestampUtc <= _owner.TrendEnd).ToArray();

            // Five horizontal and five dotted vertical grid lines at quarter steps. Time labels
            // appear at the start, middle and end, clamped so they stay inside the control.
            for (var i = 0; i <= 4; i++)
            {
                var x = Left + PlotWidth * i / 4;
                var y = 22 + (Bottom - 22) * i / 4;
                dc.DrawLine(new Pen(GridInk, 0.6), new Point(Left, y), new Point(ActualWidth - 8, y));
                dc.PushOpacity(0.5);
                dc.DrawLine(new Pen(GridInk, 0.6) { DashStyle = DashStyles.Dot }, new Point(x, 22), new Point(x, Bottom));
                dc.Pop();
                if (i is 0 or 2 or 4)
                {
                    Text(dc, _owner.TrendStart.AddSeconds(_owner.TrendWindowSeconds * i / 4.0).ToLocalTime().ToString("HH:mm:ss"),
                        Math.Clamp(x - 24, Left, Math.Max(Left, ActualWidth - 56)), Bottom + 7, Muted, 50);
                }
            }

            for (var si = 0; si < signals.Length; si++)
            {
                var signal = signals[si];
                var brush = MonitorPresentation.SignalBrush(signal.Color, Ink);
                var values = samples.Select(s => _owner.TrendValue(s, signal.Id)).ToArray();
                var finite = values.Where(double.IsFinite).ToArray();
                // With no finite values the scale falls back to 0..1.
                var min = finite.Length > 0 ? finite.Min() : 0;
                var max = finite.Length > 0 ? finite.Max() : 1;
                // Padding is 12% of the range, or at least 2.5% of |max| or 0.5, so a flat signal
                // still gets a non-zero span. Example: 100..110 gives max(1.2, 2.75) = 2.75, for a
                // scale of 97.25..112.75.
                var pad = Math.Max((max - min) * 0.12, Math.Max(Math.Abs(max) * 0.025, 0.5));
                min -= pad;
                max += pad;
                // With several signals, each lane spans 70% of the plot height and the lanes are
                // staggered from top to bottom. Example: height 200 with 3 signals gives lanes
                // starting 0, 30 and 60 below the top, each 140 tall.
                var reserved = signals.Length <= 1 ? 0.0 : (Bottom - 22) * 0.30;
                var shift = signals.Length <= 1 ? 0.0 : reserved * si / (signals.Length - 1);
                var laneTop = 22 + shift;
                var laneBottom = Bottom - reserved + shift;
                // Maps min to the lane bottom and max to the lane top.
                double Y(double v) => laneBottom - ((v - min) / (max - min)) * (laneBottom - laneTop);
                if (_owner.ShowTrendAxes)
                {
                    // The axis area is split evenly among the signals; each lane shows a coloured
                    // rule, the unit above it, and the padded max and min.
                    var laneWidth = Math.Max(1, (Left - 8) / Math.Max(1, signals.Length));
                    var laneLeft = 4 + si * laneWidth;
                    dc.DrawLine(new Pen(brush, 1), new Point(laneLeft + laneWidth - 5, laneTop), new Point(laneLeft + laneWidth - 5, laneBottom));
                    Text(dc, _owner.TrendUnit(signal.Id), laneLeft, Math.Max(0, laneTop - 17), brush, laneWidth - 3);
                    Text(dc, AxisValue(max), laneLeft, laneTop + 2, brush, laneWidth - 6, 9);
                    Text(dc, AxisValue(min), laneLeft, laneBottom - 15, brush, laneWidth - 6, 9);
                }
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    var pathOpen = false;
                    // Samples per pixel column. Example: 4000 samples over 400 pixels give buckets
                    // of 10.
                    var bucket = Math.Max(1, samples.Length / Math.Max(1, (int)PlotWidth));
                    for (var start = 0; start < samples.Length; start += bucket)
                    {
                        var end = Math.Min(samples.Length, start + bucket);
                        var low = start;
                        var high = start;
                        var unknown = false;
                        for (var i = start; i < end; i++)
                        {
                            if (!double.IsFinite(values[i]))
                            {
                                unknown = true;
                                break;
                            }
                            if (values[i] < values[low])
                            {
                                low = i;
                            }
                            if (values[i] > values[high])
                            {
                                high = i;
                            }
                        }
                        // A bucket with only finite values draws just its first, lowest, highest
                        // and last points in index order, so peaks survive while the point count
                        // stays small. A bucket containing a non-finite value is walked in full so
                        // the gap falls exactly.
                        var indexes = unknown ? Enumerable.Range(start, end - start)
                            : new[] { start, low, high, end - 1 }.Distinct().OrderBy(i => i);
                        foreach (var index in indexes)
                        {
                            if (!double.IsFinite(values[index]))
                            {
                                // A non-finite value ends the current figure, so the line breaks
                                // instead of bridging the gap.
                                pathOpen = false;
                                continue;
                            }
                            var point = new Point(X(samples[index].TimestampUtc), Y(values[index]));
                            if (pathOpen)
                            {
                                context.LineTo(point, true, false);
                            }
                            else
                            {
                                // Starts an open, unfilled figure; later points join it with
                                // stroked straight segments.
                                context.BeginFigure(point, false, false);
                            }
                            pathOpen = true;
                        }
                    }
                }
                // Frozen before drawing because the geometry is not changed afterwards.
                geometry.Freeze();
                // The signal with id "cooling" is stroked at 2.5 instead of 1.6.
                dc.DrawGeometry(null, new Pen(brush, signal.Id == "cooling" ? 2.5 : 1.6), geometry);
                // A dot marks the newest sample when its value is finite.
                if (values.Length > 0 && double.IsFinite(values[^1]))
                {
                    dc.DrawEllipse(brush, null, new Point(X(samples[^1].TimestampUtc), Y(values[^1])), 2.5, 2.5);
                }
            }

            if (signals.Length == 0 || samples.Length == 0)
            {
                Text(dc, LocalizationResourceHelper.GetString(signals.Length == 0 ? "HomeTrend_ChooseSignals" : "HomeTrend_NoHistory",
                        "No history in this window"), Left + 12, (22 + Bottom) / 2, Muted, PlotWidth - 24, 12);
            }
            // The dashed cursor line and its time label appear only while the cursor lies inside
            // the window.
            if (_owner.TrendCursor is { } cursor && cursor >= _owner.TrendStart && cursor <= _owner.TrendEnd)
            {
                var x = X(cursor);
                dc.DrawLine(new Pen(Muted, 1) { DashStyle = DashStyles.Dash }, new Point(x, 22), new Point(x, Bottom));
                Text(dc, cursor.ToLocalTime().ToString("HH:mm:ss"), Math.Clamp(x - 25, Left, Math.Max(Left, ActualWidth - 65)), 1, Ink, 60);
            }
            if (IsKeyboardFocused)
            {
                dc.DrawRoundedRectangle(null, new Pen(Muted, 1) { DashStyle = DashStyles.Dot }, new Rect(1, 1, ActualWidth - 2, ActualHeight - 2), 5, 5);
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (_owner == null)
            {
                return;
            }
            // Factors 0.8 and 1.25 are reciprocals, so one notch in and one notch out restore the
            // window width. The zoom is anchored at the pointer's ratio.
            _owner.ZoomTrend(e.Delta > 0 ? 0.8 : 1.25, Ratio(e.GetPosition(this).X));
            e.Handled = true;
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Taking focus lets the keyboard shortcuts work after a click; capture keeps moves and
            // the release arriving when the pointer leaves the control.
            Focus();
            _pressed = e.GetPosition(this);
            _lastX = _pressed.Value.X;
            _dragged = false;
            CaptureMouse();
            e.Handled = true;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_owner == null)
            {
                return;
            }
            var x = e.GetPosition(this).X;
            if (_pressed.HasValue)
            {
                // Movement up to 3 pixels still counts as a click.
                if (Math.Abs(x - _pressed.Value.X) > 3)
                {
                    _dragged = true;
                }
                if (_dragged)
                {
                    _pinned = false;
                    // The pixel delta is converted to seconds. Example: dragging 40 pixels right
                    // on a 400-wide plot of a 60 s window pans −6 s, so the plot moves back in
                    // time.
                    _owner.PanTrend((_lastX - x) / PlotWidth * _owner.TrendWindowSeconds);
                }
                _lastX = x;
            }
            else if (!_pinned)
            {
                _owner.HoverTrend(Ratio(x));
            }
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // A press released without dragging toggles the pin: pinning sets the cursor at the
            // click, and unpinning clears it.
            if (_pressed.HasValue && !_dragged)
            {
                _pinned = !_pinned;
                if (_pinned)
                {
                    _owner?.HoverTrend(Ratio(e.GetPosition(this).X));
                }
                else
                {
                    _owner?.ClearTrendHover();
                }
            }
            _pressed = null;
            ReleaseMouseCapture();
            e.Handled = true;
        }
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Also runs when capture ends for any other reason, so a lost capture never leaves a
            // press active.
            _pressed = null;
        }
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // A pinned cursor, or one set during a drag, stays when the pointer leaves.
            if (!_pinned && !_pressed.HasValue)
            {
                _owner?.ClearTrendHover();
                InvalidateVisual();
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (_owner == null)
            {
                return;
            }
            switch (e.Key)
            {
                case Key.Home:
                    _pinned = false;
                    _owner.ReturnTrendLive();
                    break;
                case Key.Escape:
                    _pinned = false;
                    _owner.ClearTrendHover();
                    break;
                case Key.Right:
                    _owner.PanTrend(_owner.TrendWindowSeconds * 0.1);
                    break;
                case Key.Left:
                    _owner.PanTrend(-_owner.TrendWindowSeconds * 0.1);
                    break;
                case Key.OemPlus:
                case Key.Add:
                    // Keyboard zoom uses the same factors as the wheel, anchored at the plot
                    // centre.
                    _owner.ZoomTrend(0.8, 0.5);
                    break;
                case Key.OemMinus:
                case Key.Subtract:
                    _owner.ZoomTrend(1.25, 0.5);
                    break;
                default:
                    // Unhandled keys return without setting Handled, so they keep routing to other
                    // elements.
                    return;
            }
            InvalidateVisual();
            e.Handled = true;
        }
    }
}
