/*
 * Draws a horizontal measurement bar entirely in OnRender. It shows a rounded track, a fill
 * proportional to Value within Minimum..Maximum, five evenly spaced ticks, an optional dashed
 * target mark, and a value marker that gets a chevron when Value lies outside the range. Every
 * dependency property, including the overridden Foreground, Background and BorderBrush, uses
 * AffectsRender, so any change redraws the bar. NaN defaults signal missing data and suppress the
 * fill, marker or target.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelteRex.Views.Controls;

/// <summary>
/// A redundant-coded measurement bar: filled shape = the current value, a
/// vertical target mark, tick scale, a value marker and arrow glyphs when
/// the value lies outside the range (not colour-only).
/// </summary>
public sealed class OverviewCapacityBar : Control
{
    /// <summary>
    /// The NaN default means no value: no fill and no marker are drawn until a finite number
    /// arrives.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(OverviewCapacityBar),
            new FrameworkPropertyMetadata(
                double.NaN,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Must be finite and strictly greater than Minimum for any fill, target or marker to appear,
    /// so the NaN default leaves only the track and ticks.
    /// </summary>
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(
            nameof(Maximum), typeof(double), typeof(OverviewCapacityBar),
            new FrameworkPropertyMetadata(
                double.NaN,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(
            nameof(Minimum), typeof(double), typeof(OverviewCapacityBar),
            new FrameworkPropertyMetadata(
                0d,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Optional; drawn only when finite and when a valid range exists, and clamped to the track
    /// ends.
    /// </summary>
    public static readonly DependencyProperty TargetValueProperty =
        DependencyProperty.Register(
            nameof(TargetValue), typeof(double), typeof(OverviewCapacityBar),
            new FrameworkPropertyMetadata(
                double.NaN,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TargetBrushProperty =
        DependencyProperty.Register(
            nameof(TargetBrush), typeof(Brush), typeof(OverviewCapacityBar),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    static OverviewCapacityBar()
    {
        // Re-registering with AffectsRender makes brush values arriving through the constructor's
        // resource references redraw the bar.
        ForegroundProperty.OverrideMetadata(
            typeof(OverviewCapacityBar),
            new FrameworkPropertyMetadata(
                null, FrameworkPropertyMetadataOptions.AffectsRender));
        BackgroundProperty.OverrideMetadata(
            typeof(OverviewCapacityBar),
            new FrameworkPropertyMetadata(
                null, FrameworkPropertyMetadataOptions.AffectsRender));
        BorderBrushProperty.OverrideMetadata(
            typeof(OverviewCapacityBar),
            new FrameworkPropertyMetadata(
                null, FrameworkPropertyMetadataOptions.AffectsRender));
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double TargetValue
    {
        get => (double)GetValue(TargetValueProperty);
        set => SetValue(TargetValueProperty, value);
    }

    public Brush TargetBrush
    {
        get => (Brush)GetValue(TargetBrushProperty);
        set => SetValue(TargetBrushProperty, value);
    }

    public OverviewCapacityBar()
    {
        // A 22 px height clears the 18 px minimum that OnRender needs; the bar is kept out of
        // keyboard focus and the tab order.
        Height = 22;
        Focusable = false;
        IsTabStop = false;
        // Resource references rather than fixed brushes keep the colours in step with theme
        // changes.
        SetResourceReference(ForegroundProperty, "SystemAccentBrush");
        SetResourceReference(BackgroundProperty, "ControlStrokeColorSecondaryBrush");
        SetResourceReference(BorderBrushProperty, "TextFillColorPrimaryBrush");
        SetResourceReference(TargetBrushProperty, "SystemFillColorCautionBrush");
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // OnRender reads ActualWidth and ActualHeight directly, so a new size must force a redraw.
        InvalidateVisual();
    }

    /// <summary>
    /// Gives the control a plain framework-element peer for UI Automation.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
        => new FrameworkElementAutomationPeer(this);

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // At these sizes or smaller, the 5 px insets and the 16–20 px tall marks would not fit, so
        // nothing is drawn.
        if (ActualWidth <= 12 || ActualHeight < 18) return;

        // The 5 px inset on each side leaves room for the 3 px half-width of the value marker at
        // either end.
        var trackLeft = 5d;
        var trackRight = ActualWidth - 5;
        var trackWidth = trackRight - trackLeft;
        var center = ActualHeight / 2;
        dc.DrawRoundedRectangle(
            Background,
            null,
            new Rect(trackLeft, center - 4, trackWidth, 8),
            4,
            4);

        // A range needs finite bounds with Maximum strictly above Minimum. Otherwise fill, target
        // and marker are skipped, which also avoids dividing by zero.
        var hasRange = double.IsFinite(Minimum) &&
            double.IsFinite(Maximum) &&
            Maximum > Minimum;
        var hasValue = double.IsFinite(Value) && hasRange;
        // Fraction of the range, clamped to 0..1. For example, Minimum 0, Maximum 200 and Value 50
        // give 0.25; on a 110 px control (track 100 px) the fill is 25 px wide and ends at x = 30.
        var fraction = hasValue
            ? Math.Clamp((Value - Minimum) / (Maximum - Minimum), 0, 1)
            : 0;

        // A zero fraction (value at or below Minimum, or no value) would give a zero-width shape,
        // so the fill is skipped.
        if (fraction > 0)
        {
            dc.DrawRoundedRectangle(
                Foreground,
                null,
                new Rect(trackLeft, center - 4, trackWidth * fraction, 8),
                4,
                4);
        }

        // Draws ticks at 0, 25, 50, 75 and 100 % of the track at 35 % opacity. The matching Pop
        // must follow so the dimming does not carry into the target and marker.
        dc.PushOpacity(0.35);
        for (var i = 0; i <= 4; i++)
        {
            var x = trackLeft + trackWidth * i / 4;
            dc.DrawLine(
                new Pen(BorderBrush, 1),
                new Point(x, center - 3),
                new Point(x, center + 3));
        }

        dc.Pop();

        if (hasRange && double.IsFinite(TargetValue))
        {
            // Clamped like the fill, so a target outside the range sits at the nearer track end.
            var target = trackLeft + trackWidth *
                Math.Clamp(
                    (TargetValue - Minimum) / (Maximum - Minimum), 0, 1);
            dc.DrawLine(new Pen(
                    TargetBrush,
                    2) {DashStyle = DashStyles.Dash},
                new Point(target, center - 10),
                new Point(target, center + 10));
            // A small dot at the top of the dashed line marks the target by shape as well as by
            // colour.
            dc.DrawEllipse(
                TargetBrush,
                null,
                new Point(target, center - 9),
                2.5,
                2.5);
        }

        // Without a finite value in a valid range there is no marker and no out-of-range chevron.
        if (!hasValue) return;

        var valueX = trackLeft + trackWidth * fraction;
        // The marker is filled with BorderBrush and outlined in Background so it stands apart from
        // both the fill and the track.
        dc.DrawRoundedRectangle(
            BorderBrush,
            new Pen(Background, 1),
            new Rect(valueX - 3, center - 8, 6, 16),
            2,
            2);
        // Because fraction is clamped, an out-of-range value puts the marker at a track end, and
        // the chevron shows that the true value lies beyond it. A value exactly equal to a bound
        // gets no chevron.
        if (Value > Maximum || Value < Minimum)
        {
            // Above Maximum, direction -1 draws the chevron left of the marker, with its tip at
            // valueX - 5 pointing right toward the overflow. Below Minimum it mirrors to the right
            // of the marker, pointing left.
            var direction = Value > Maximum ? -1 : 1;
            dc.DrawLine(
                new Pen(BorderBrush, 2),
                new Point(valueX + direction * 10, center - 5),
                new Point(valueX + direction * 5, center));
            dc.DrawLine(
                new Pen(BorderBrush, 2),
                new Point(valueX + direction * 10, center + 5),
                new Point(valueX + direction * 5, center));
        }
    }
}
