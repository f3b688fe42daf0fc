/*
 * Draws a miniature of every series in Frame along a horizontal track, dims everything outside the
 * RangeStart to RangeEnd window, and turns mouse and keyboard gestures into requests. The control
 * never writes RangeStart or RangeEnd itself. Each drag, click, wheel turn or key press is
 * reported through RangeRequested, ZoomRequested or FullRangeRequested, and the drawn window moves
 * only when its owner sets new values, which redraws because both properties are marked
 * AffectsRender. A drag snapshots the pointer time and the window on button-down, and every later
 * move is computed from that snapshot.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;
public sealed class OverviewTrendNavigator : FrameworkElement
{
    public static readonly DependencyProperty FrameProperty=DependencyProperty.Register(nameof(Frame),typeof(OverviewPlotFrame),typeof(OverviewTrendNavigator),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RangeStartProperty=DependencyProperty.Register(nameof(RangeStart),typeof(double),typeof(OverviewTrendNavigator),new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RangeEndProperty=DependencyProperty.Register(nameof(RangeEnd),typeof(double),typeof(OverviewTrendNavigator),new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsRender));
    public OverviewPlotFrame? Frame{get=>(OverviewPlotFrame?)GetValue(FrameProperty);set=>SetValue(FrameProperty,value);}
    public double RangeStart{get=>(double)GetValue(RangeStartProperty);set=>SetValue(RangeStartProperty,value);}
    public double RangeEnd{get=>(double)GetValue(RangeEndProperty);set=>SetValue(RangeEndProperty,value);}
    public event Action<double,double>? RangeRequested;public event Action<bool,double>? ZoomRequested;public event Action? FullRangeRequested;
    /// <summary>
    /// Left and Right are fixed pixel margins around the track; Right also caps the width of each
    /// time label.
    /// </summary>
    private enum DragMode{None,Start,End,Move}private DragMode _drag;private double _downTime,_start,_end;private const double Left=64,Right=70;
    /// <summary>
    /// Both values are floored at 1, so X and TimeAt never divide by zero when Frame is null, ends
    /// at 0, or the control is narrower than its margins.
    /// </summary>
    private double Duration=>Math.Max(1,Frame?.End??1);private double WidthOfTrack=>Math.Max(1,ActualWidth-Left-Right);
    public OverviewTrendNavigator(){Height=MinHeight=58;Focusable=true;ClipToBounds=true;}
    protected override AutomationPeer OnCreateAutomationPeer()=>new FrameworkElementAutomationPeer(this);
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo){base.OnRenderSizeChanged(sizeInfo);InvalidateVisual();}
    /// <summary>
    /// TimeAt inverts X and clamps to the track. For example, with ActualWidth 334 the track is 200
    /// wide, so with Duration 100, time 50 maps to 64+100=164, and x=10 maps back to 0.
    /// </summary>
    private double X(double time)=>Left+time/Duration*WidthOfTrack;private double TimeAt(double x)=>Math.Clamp((x-Left)/WidthOfTrack,0,1)*Duration;
    private Brush Resource(string key,Brush fallback)=>TryFindResource(key) as Brush??fallback;
    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill over the whole size makes the element hit-testable everywhere, so
        // mouse events arrive even over empty areas.
        dc.DrawRectangle(Brushes.Transparent,null,new Rect(RenderSize));
        if(ActualWidth<120||Frame is null)return;
        var color=Resource("SystemAccentBrush",Brushes.Teal);var secondary=Resource("TextFillColorSecondaryBrush",Brushes.Gray);
        var track=new Rect(Left,4,WidthOfTrack,30);
        dc.DrawRoundedRectangle(Resource("ControlFillColorTertiaryBrush",Brushes.DimGray),null,track,3,3);
        dc.PushClip(new RectangleGeometry(track));
        foreach(var series in Frame.Series)
        {
            var geometry=new StreamGeometry();using(var context=geometry.Open())
            {
                // Reduce is asked for about one point per pixel column; a point without a value
                // ends the current figure so gaps stay open.
                var active=false;foreach(var point in SystemOverviewTrendPlot.Reduce(series.Points,0,Duration,(int)WidthOfTrack))
                {
                    if(point.Value is not double value){active=false;continue;}
                    // Values are scaled by Frame.Minimum to Maximum, with the span floored at 1.
                    // For example, with min 0, max 100 and value 25, the point sits 7.5 above the
                    // bottom at 34, so y is 26.5.
                    var p=new Point(X(point.Seconds),track.Bottom-(value-Frame.Minimum)/Math.Max(1,Frame.Maximum-Frame.Minimum)*track.Height);
                    if(active)context.LineTo(p,true,false);else{context.BeginFigure(p,false,false);active=true;}
                }
            }
            geometry.Freeze();dc.DrawGeometry(null,new Pen(series.Brush,1),geometry);
        }
        var start=X(RangeStart);var end=X(RangeEnd);
        dc.PushOpacity(.5);var shadow=Resource("ApplicationPageBackgroundBrush",Brushes.Black);
        dc.DrawRectangle(shadow,null,new Rect(Left,4,Math.Max(0,start-Left),30));
        dc.DrawRectangle(shadow,null,new Rect(end,4,Math.Max(0,track.Right-end),30));
        dc.Pop();dc.PushOpacity(.15);dc.DrawRectangle(color,null,new Rect(start,4,Math.Max(0,end-start),30));dc.Pop();dc.Pop();
        dc.DrawRectangle(null,new Pen(color,1),new Rect(start,4,Math.Max(0,end-start),30));
        foreach(var x in new[]{start,end})
        {
            dc.DrawRoundedRectangle(color,null,new Rect(x-5,2,10,34),3,3);
            dc.DrawLine(new Pen(Resource("ApplicationPageBackgroundBrush",Brushes.Black),1),new(x,12),new(x,26));
        }
        // The end label starts at ActualWidth minus twice Right and is right-aligned within a
        // width of Right, so it finishes at the track's right edge.
        DrawText(dc,"00:00",Left,secondary);DrawText(dc,HomeSystemOverviewViewModel.FormatTime(Duration),ActualWidth-Right-Right,secondary,TextAlignment.Right);
    }
    private void DrawText(DrawingContext dc,string value,double x,Brush text,TextAlignment alignment=TextAlignment.Left)
    {
        var ft=new FormattedText(value,CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),11,text,VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=Right,TextAlignment=alignment};
        dc.DrawText(ft,new Point(x,39));
    }
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);if(Frame is null)return;Focus();
        if(e.ClickCount==2){FullRangeRequested?.Invoke();e.Handled=true;return;}
        var x=e.GetPosition(this).X;_downTime=TimeAt(x);_start=RangeStart;_end=RangeEnd;
        // A handle is grabbed within 10 pixels, and Start wins when both are in reach; anything
        // else moves the whole window.
        _drag=Math.Abs(x-X(_start))<=10?DragMode.Start:Math.Abs(x-X(_end))<=10?DragMode.End:DragMode.Move;
        // A click more than 10 pixels outside the window recentres it on the clicked time with the
        // same width, kept inside 0 to Duration. For example, with Duration 100 and window 20 to
        // 40, a click at 80 gives 70 to 90, and a click at 95 clamps to 80 to 100.
        if(x<X(_start)-10||x>X(_end)+10){double width=_end-_start;_start=Math.Clamp(_downTime-width/2,0,Math.Max(0,Duration-width));_end=_start+width;}
        RangeRequested?.Invoke(_start,_end);CaptureMouse();e.Handled=true;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);var x=e.GetPosition(this).X;Cursor=_drag!=DragMode.None||Math.Abs(x-X(RangeStart))<=10||Math.Abs(x-X(RangeEnd))<=10?Cursors.SizeWE:Cursors.Hand;
        if(_drag==DragMode.None||e.LeftButton!=MouseButtonState.Pressed)return;
        // The delta is measured from the down-time, not from the previous move. Each edge stays at
        // least 10 seconds, or Duration if shorter, from the other.
        double delta=TimeAt(x)-_downTime,minimum=Math.Min(10,Duration);
        if(_drag==DragMode.Start)RangeRequested?.Invoke(Math.Clamp(_start+delta,0,Math.Max(0,_end-minimum)),_end);
        else if(_drag==DragMode.End)RangeRequested?.Invoke(_start,Math.Clamp(_end+delta,Math.Min(Duration,_start+minimum),Duration));
        else{double start=Math.Clamp(_start+delta,0,Math.Max(0,Duration-(_end-_start)));RangeRequested?.Invoke(start,start+(_end-_start));}
        e.Handled=true;
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e){base.OnMouseLeftButtonUp(e);_drag=DragMode.None;ReleaseMouseCapture();e.Handled=true;}
    /// <summary>
    /// Clearing the mode here means a move after capture is lost cannot keep resizing the window.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e){base.OnLostMouseCapture(e);_drag=DragMode.None;}
    /// <summary>
    /// A positive delta zooms in, anchored at the time under the pointer.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e){ZoomRequested?.Invoke(e.Delta>0,TimeAt(e.GetPosition(this).X));e.Handled=true;}
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The plus and minus keys zoom around the window centre, and the arrow keys pan by a tenth
        // of the width, clamped inside 0 to Duration. Other keys go to the base handler and are
        // not marked handled.
        if(e.Key==Key.Home)FullRangeRequested?.Invoke();
        else if(e.Key is Key.Add or Key.OemPlus or Key.Subtract or Key.OemMinus)ZoomRequested?.Invoke(e.Key is Key.Add or Key.OemPlus,(RangeStart+RangeEnd)/2);
        else if(e.Key is Key.Left or Key.Right){double width=RangeEnd-RangeStart,step=width*(e.Key==Key.Left?-.1:.1),start=Math.Clamp(RangeStart+step,0,Math.Max(0,Duration-width));RangeRequested?.Invoke(start,start+width);}
        else{base.OnKeyDown(e);return;}e.Handled=true;
    }
}
