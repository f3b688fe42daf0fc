/*
 * Fills the area under a trend line with a vertical fade of the series colour, built as one
 * StreamGeometry on each render. The point list is split at any point whose X or Y is NaN or
 * infinite, and each run of at least two finite points becomes its own closed polygon, so gaps in
 * the data show as gaps in the fill. The control never takes mouse input and draws nothing unless
 * SeriesBrush is a SolidColorBrush.
 */
using System.Windows;
using System.Windows.Media;

namespace TelteRex.Views.Controls;

/// <summary>Draws the selected-series gradient through one reused geometry instead of one visual per trend sample.</summary>
public sealed class PlantTrendArea : FrameworkElement
{
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(PointCollection), typeof(PlantTrendArea),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty SeriesBrushProperty = DependencyProperty.Register(
        nameof(SeriesBrush), typeof(Brush), typeof(PlantTrendArea),
        new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    public PointCollection? Points { get => (PointCollection?)GetValue(PointsProperty); set => SetValue(PointsProperty, value); }
    public Brush SeriesBrush { get => (Brush)GetValue(SeriesBrushProperty); set => SetValue(SeriesBrushProperty, value); }

    public PlantTrendArea()
    {
        // Lets clicks and hover pass through to the chart underneath.
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var points = Points;
        // Needs at least two points and a non-empty size; a gradient or other non-solid brush ends
        // rendering, since the fill colour is taken from a single Color.
        if (points is null || points.Count < 2 || ActualHeight <= 0 || ActualWidth <= 0 ||
            SeriesBrush is not SolidColorBrush seriesBrush)
            return;

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            int start = 0;
            while (start < points.Count)
            {
                while (start < points.Count && !Finite(points[start])) start++;
                int end = start;
                while (end < points.Count && Finite(points[end])) end++;
                if (end - start > 1)
                {
                    // Each figure starts on the bottom edge below its first point and is both
                    // filled and closed, so the closing edge runs back along the bottom.
                    context.BeginFigure(new Point(points[start].X, ActualHeight), true, true);
                    for (int index = start; index < end; index++)
                        context.LineTo(points[index], true, false);
                    // Drops back to the bottom edge below the segment's last point, completing the
                    // area shape.
                    context.LineTo(new Point(points[end - 1].X, ActualHeight), true, false);
                }
                // end is either the list end or a non-finite point, so stepping one past it never
                // skips a finite point.
                start = end + 1;
            }
        }
        // Frozen once built, as nothing changes it after this render.
        geometry.Freeze();
        var color = seriesBrush.Color;
        // Alpha runs from 26 % of the series alpha at the top to 5 % at the bottom; an opaque
        // colour (255) gives 66 down to 12.
        var fill = new LinearGradientBrush(
            Color.FromArgb((byte)(color.A * .26), color.R, color.G, color.B),
            Color.FromArgb((byte)(color.A * .05), color.R, color.G, color.B),
            new Point(0, 0), new Point(0, 1))
        { Opacity = seriesBrush.Opacity };
        fill.Freeze();
        // Clips to the control's bounds so points outside it cannot paint beyond the plot.
        dc.PushClip(new RectangleGeometry(new Rect(RenderSize)));
        dc.DrawGeometry(fill, null, geometry);
        dc.Pop();
    }

    private static bool Finite(Point point) => double.IsFinite(point.X) && double.IsFinite(point.Y);
}
