using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TelteRex.Views.Controls;

/// <summary>
/// What the overview and monitor workspace plots share: a focusable, clipped surface that tracks
/// a left-button press (a click, or a drag past 3 px) and draws one-line labels.
/// </summary>
public abstract class TrendPlotElement : FrameworkElement
{
    protected Point? Pressed;
    protected double LastX;
    protected bool Dragged;

    protected TrendPlotElement()
    {
        Focusable = true;
        ClipToBounds = true;
        Cursor = Cursors.Cross;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Focus();
        Pressed = e.GetPosition(this);
        LastX = Pressed.Value.X;
        Dragged = false;
        // Capture keeps move and up events coming while the drag leaves the control.
        CaptureMouse();
        e.Handled = true;
    }

    /// <summary>Returns how far the pointer moved since the last move while pressed, or null when not pressed.</summary>
    protected double? TrackDrag(double x)
    {
        if (Pressed is not { } pressed) return null;
        if (System.Math.Abs(x - pressed.X) > 3) Dragged = true;
        var step = LastX - x;
        LastX = x;
        return Dragged ? step : 0;
    }

    protected void EndPress(MouseButtonEventArgs e)
    {
        Pressed = null;
        ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        Pressed = null;
    }

    protected void Text(DrawingContext dc, string text, double x, double y, Brush brush, double width)
    {
        if (width < 1) return;
        dc.DrawText(new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = width, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis }, new Point(x, y));
    }
}
