/*
 * Renders recorded trend points as one or two lines of value against seconds across the view's
 * Start to End window. It adds a padded value axis, grid labels, a unit caption, a legend, shading
 * for manually overridden samples and a dotted cursor line. Moving the mouse inside the plot area
 * maps X back to seconds and writes CursorSeconds, which binds two-way by default, so the bound
 * source receives the inspected time. All drawing happens in OnRender and reruns when either
 * dependency property changes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

/// <summary>
/// Draws up to two recorded signals over the runtime window.
/// </summary>
public sealed class ModularRunTrendPlot : Control
{
    /// <summary>
    /// Assigning a different View object re-renders the control.
    /// </summary>
    public static readonly DependencyProperty ViewProperty = DependencyProperty.Register(nameof(View), typeof(ModularTrendView), typeof(ModularRunTrendPlot), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CursorSecondsProperty = DependencyProperty.Register(nameof(CursorSeconds), typeof(double), typeof(ModularRunTrendPlot), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public ModularTrendView? View { get => (ModularTrendView?)GetValue(ViewProperty); set => SetValue(ViewProperty, value); }
    public double CursorSeconds { get => (double)GetValue(CursorSecondsProperty); set => SetValue(CursorSecondsProperty, value); }
    /// <summary>
    /// Insets are 66 px left, 67 top, 20 right and 40 bottom, with at least 1 px each way; a
    /// 400×220 control gives a 314×113 plot at (66, 67).
    /// </summary>
    private Rect Plot => new(66, 67, Math.Max(1, ActualWidth - 86), Math.Max(1, ActualHeight - 107));

    public ModularRunTrendPlot()
    {
        MinHeight = 220;
        Focusable = true;
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        SetResourceReference(BackgroundProperty, "CardSurfaceBackgroundBrush");
        ToolTip = "Move over a sample to inspect it. Hold the view to inspect history while recording continues. Blue = first signal; orange = comparison; shading = manual override.";
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (View is { } view && Plot.Contains(e.GetPosition(this)))
        {
            // Pointer X maps linearly to seconds. With Start 0, End 60 and a plot 300 wide at left
            // 66, X 216 gives 150 / 300 × 60 = 30 s.
            SetCurrentValue(CursorSecondsProperty, view.Start + ((e.GetPosition(this).X - Plot.Left) / Plot.Width * (view.End - view.Start)));
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
        var view = View;
        // Without a view or points, only a placeholder is drawn.
        if (view is null || view.Points is not { Count: > 0 })
        {
            Text("No recorded cycles yet.", 16, 30);
            return;
        }

        var plot = Plot;
        double min;
        double max;
        var values = view.Points.SelectMany(p => new double?[] { p.First, p.Second }).Where(v => v.HasValue).Select(v => v!.Value).ToArray();
        // X and Y read min and max, which are assigned further down before either function is
        // called.
        double X(double seconds) => plot.Left + (seconds - view.Start) / (view.End - view.Start) * plot.Width;
        double Y(double value) => plot.Bottom - (value - min) / (max - min) * plot.Height;
        // Draws one series; a null value breaks the line, and boolean units draw as
        // horizontal-then-vertical steps.
        void Draw(bool second, Brush color)
        {
            Point? previous = null;
            double previousSeconds = 0;
            var pen = new Pen(color, 2);
            foreach (var point in view.Points)
            {
                var value = second ? point.Second : point.First;
                if (value is null)
                {
                    previous = null;
                    continue;
                }

                var y = new Point(X(point.Seconds), Y(value.Value));
                // Joins only to a point at most 1.001 s earlier; after a break or gap, the sample
                // is drawn as a 2 px dot.
                if (previous is { } before && point.Seconds - previousSeconds <= 1.001)
                {
                    if (view.Unit == "boolean")
                    {
                        var step = new Point(y.X, before.Y);
                        dc.DrawLine(pen, before, step);
                        dc.DrawLine(pen, step, y);
                    }
                    else
                    {
                        dc.DrawLine(pen, before, y);
                    }
                }
                else
                {
                    dc.DrawEllipse(color, null, y, 2, 2);
                }

                previous = y;
                previousSeconds = point.Seconds;
            }
        }
        void Text(string value, double x, double y) => dc.DrawText(new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x, y));
        void Legend(string value, double y, Brush color)
        {
            dc.DrawLine(new Pen(color, 3), new Point(12, y + 8), new Point(30, y + 8));
            var text = new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(1, ActualWidth - 50), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            dc.DrawText(text, new Point(38, y));
        }
        // With no non-null values, the range starts as 0 to 1 before padding.
        min = values.Length == 0 ? 0 : values.Min();
        max = values.Length == 0 ? 1 : values.Max();
        if (view.Unit == "boolean")
        {
            // The fixed range keeps 0 and 1 just inside the plot edges.
            min = -0.1;
            max = 1.1;
        }
        else
        {
            // Padding is at least 8% of the span, 1% of |max| or 0.1. Values that are all 50 give
            // max(0, 0.5, 0.1) = 0.5, so the range is 49.5 to 50.5.
            var padding = Math.Max((max - min) * 0.08, Math.Max(Math.Abs(max) * 0.01, 0.1));
            min -= padding;
            max += padding;
        }
        var grid = new Pen(new SolidColorBrush(Color.FromArgb(60, 128, 128, 128)), 1);
        // Five lines sit at quarters of the plot, each labeled with its value at left and its time
        // below, shifted 16 px left.
        for (var i = 0; i <= 4; i++)
        {
            var y = plot.Bottom - plot.Height * i / 4;
            dc.DrawLine(grid, new Point(plot.Left, y), new Point(plot.Right, y));
            var value = min + (max - min) * i / 4;
            Text(value.ToString("0.##", CultureInfo.CurrentCulture), 2, y - 8);
            var seconds = view.Start + (view.End - view.Start) * i / 4;
            Text(seconds.ToString("0", CultureInfo.CurrentCulture) + " s", X(seconds) - 16, plot.Bottom + 8);
        }
        Legend(view.FirstLabel, 4, Brushes.DodgerBlue);
        if (view.SecondLabel.Length > 0)
        {
            Legend(view.SecondLabel, 23, Brushes.DarkOrange);
        }
        // Known unit codes map to display text; others show unchanged.
        Text(view.Unit is "degC" ? "°C" : view.Unit is "kg_s" ? "kg/s" : view.Unit is "percent" ? "%" : view.Unit is "boolean" ? "0 = Off / Open; 1 = On / Closed" : view.Unit, plot.Left, 44);
        // Clips shading, series and cursor to the plot; the final Pop ends the clip.
        dc.PushClip(new RectangleGeometry(plot));
        var manual = new SolidColorBrush(Color.FromArgb(32, 225, 164, 58));
        foreach (var point in view.Points.Where(p => p.Manual))
        {
            // Each manual sample shades one second's width, never under 1 px; for example, 300 px
            // over 60 s gives 5 px.
            dc.DrawRectangle(manual, null, new Rect(X(point.Seconds), plot.Top, Math.Max(1, plot.Width / (view.End - view.Start)), plot.Height));
        }
        Draw(false, Brushes.DodgerBlue);
        Draw(true, Brushes.DarkOrange);
        // Clamping draws an out-of-window cursor at the nearer edge without changing the property.
        var cursor = Math.Clamp(CursorSeconds, view.Start, view.End);
        dc.DrawLine(new Pen(Foreground, 1) { DashStyle = DashStyles.Dot }, new Point(X(cursor), plot.Top), new Point(X(cursor), plot.Bottom));
        dc.Pop();
    }
}
