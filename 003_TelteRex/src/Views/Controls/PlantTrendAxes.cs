/*
 * Draws horizontal grid lines and right-aligned value labels for the range Minimum to Maximum,
 * with labels in a left gutter of GutterWidth and lines from the gutter's edge to the right edge.
 * The number of intervals and the number format are chosen from the height and the value step, and
 * the unit is added only to the top label. The control ignores input and redraws when its size or
 * any of its properties changes.
 */
using System.Windows;
using System.Windows.Media;

namespace TelteRex.Views.Controls;

/// <summary>Draws only the selected signal's scale in a gutter outside the plot.</summary>
public sealed class PlantTrendAxes : FrameworkElement
{
    /// <summary>
    /// Left space kept for labels; labels are limited to 10 px less than this.
    /// </summary>
    public const double GutterWidth = 76;
    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(double), typeof(PlantTrendAxes), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(PlantTrendAxes), new FrameworkPropertyMetadata(100d, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty UnitProperty = DependencyProperty.Register(
        nameof(Unit), typeof(string), typeof(PlantTrendAxes), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public string Unit { get => (string)GetValue(UnitProperty); set => SetValue(UnitProperty, value); }

    public PlantTrendAxes() { IsHitTestVisible = false; SnapsToDevicePixels = true; }
    /// <summary>
    /// Grid positions and label count come from the current size, so every resize requests a fresh
    /// render.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) { base.OnRenderSizeChanged(sizeInfo); InvalidateVisual(); }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Nothing is drawn for a NaN, infinite, empty or inverted range, under 30 px of height, or
        // when no width is left beyond the gutter.
        if (!double.IsFinite(Minimum) || !double.IsFinite(Maximum) || Maximum <= Minimum || ActualHeight < 30 || ActualWidth <= GutterWidth)
            return;
        var textBrush = TryFindResource("TextFillColorSecondaryBrush") as Brush ?? Brushes.Gray;
        var gridBrush = TryFindResource("ControlStrokeColorDefaultBrush") as Brush ?? Brushes.Gray;
        var pen = new Pen(gridBrush, 1);
        // 2 intervals under 110 px, 4 under 250 px, 6 otherwise; e.g. 300 px gives 6.
        int intervals = ActualHeight < 110 ? 2 : ActualHeight < 250 ? 4 : 6;
        double span = (Maximum - Minimum) / intervals;
        // Fewer decimals for wider steps: range 0–100 over 6 intervals gives a step of 16.7 and
        // "N0", while a 0–1 range gives 0.17 and "N2".
        string format = span >= 10 ? "N0" : span >= 1 ? "N1" : span >= .1 ? "N2" : "G3";
        for (int index = 0; index <= intervals; index++)
        {
            double value = Minimum + (Maximum - Minimum) * index / intervals;
            // Index 0 is Minimum at the bottom edge, and the last index is Maximum at the top.
            double y = ActualHeight * (1 - index / (double)intervals);
            dc.DrawLine(pen, new Point(GutterWidth, y), new Point(ActualWidth, y));
            var text = new FormattedText(value.ToString(format, System.Globalization.CultureInfo.CurrentCulture) + (index == intervals ? " " + Unit : ""),
                System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, textBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            { MaxTextWidth = GutterWidth - 10, MaxLineCount = 1, TextAlignment = TextAlignment.Right, Trimming = TextTrimming.CharacterEllipsis };
            // Centres each label on its line but clamps it inside the control, so the top and
            // bottom labels are not cut off.
            dc.DrawText(text, new Point(0, Math.Clamp(y - text.Height / 2, 0, Math.Max(0, ActualHeight - text.Height))));
        }
    }
}
