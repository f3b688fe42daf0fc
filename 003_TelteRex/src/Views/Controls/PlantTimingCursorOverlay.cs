/*
 * Draws a vertical marker line across a chart at a horizontal position given as a 0–1 fraction of
 * the control's width, plus a small rounded label box holding Label. Changes to Fraction, Label or
 * ValueBrush each trigger a redraw through AffectsRender. Theme brushes are looked up on every
 * render, with gray and black as fallbacks when the resources are missing.
 */
using System.Windows;
using System.Windows.Media;

namespace TelteRex.Views.Controls;

/// <summary>Draws a compact hover time marker without intercepting chart input.</summary>
public sealed class PlantTimingCursorOverlay : FrameworkElement
{
    /// <summary>
    /// NaN by default, so nothing is drawn until a caller sets a position.
    /// </summary>
    public static readonly DependencyProperty FractionProperty = DependencyProperty.Register(
        nameof(Fraction), typeof(double), typeof(PlantTimingCursorOverlay),
        new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(PlantTimingCursorOverlay),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ValueBrushProperty = DependencyProperty.Register(
        nameof(ValueBrush), typeof(Brush), typeof(PlantTimingCursorOverlay),
        new FrameworkPropertyMetadata(Brushes.DeepSkyBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Fraction { get => (double)GetValue(FractionProperty); set => SetValue(FractionProperty, value); }
    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public Brush ValueBrush { get => (Brush)GetValue(ValueBrushProperty); set => SetValue(ValueBrushProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        // Skips drawing for a NaN or infinite fraction, for values outside 0–1, and for a control
        // under 12 px in either direction, where the label box would not fit.
        if (!double.IsFinite(Fraction) || Fraction is < 0 or > 1 || ActualWidth < 12 || ActualHeight < 12) return;
        var x = Fraction * ActualWidth;
        var axis = TryFindResource("TextFillColorPrimaryBrush") as Brush ?? Brushes.Gray;
        var background = TryFindResource("CardBackgroundFillColorDefaultBrush") as Brush ?? Brushes.Black;
        dc.DrawLine(new Pen(axis, 1), new Point(x, 0), new Point(x, ActualHeight));
        var text = new FormattedText(Label, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, axis, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { MaxTextWidth = Math.Max(1, ActualWidth - 12), MaxTextHeight = 20, Trimming = TextTrimming.CharacterEllipsis };
        // Adds 5 px padding on each side of the text, but never makes the box wider than the
        // control.
        var width = Math.Min(ActualWidth, text.Width + 10);
        // The box sits 7 px right of the line when it fits, otherwise 7 px to its left, clamped at
        // 0; e.g. width 200, x 180, box 50: 237 exceeds 200, so left = 123.
        var left = x + 7 + width <= ActualWidth ? x + 7 : Math.Max(0, x - width - 7);
        // Box height is at most 25 px and shrinks on short controls; its border uses ValueBrush.
        dc.DrawRoundedRectangle(background, new Pen(ValueBrush, 1), new Rect(left, 3, width, Math.Min(25, ActualHeight - 4)), 3, 3);
        dc.DrawText(text, new Point(left + 5, 6));
    }
}
