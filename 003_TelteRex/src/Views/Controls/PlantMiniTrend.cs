/*
 * Renders mini trend lines from normalized points, clipped to the control bounds. The drawing
 * makes two passes over Series: first the filled areas under non-target series, then the lines for
 * every series, so lines end up on top of the fills. Non-finite points split each series into
 * separate runs, each drawn as its own figure, and a run of a single point is drawn as a dot.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

/// <summary>One bounded 2D geometry per trend layer and visual role; data changes do not enumerate framework elements.</summary>
public sealed class PlantMiniTrend : System.Windows.Controls.Control
{
    public static readonly System.Windows.DependencyProperty SeriesProperty=System.Windows.DependencyProperty.Register(nameof(Series),typeof(IReadOnlyList<PlantMiniTrendSeries>),typeof(PlantMiniTrend),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
    public IReadOnlyList<PlantMiniTrendSeries>? Series{get=>(IReadOnlyList<PlantMiniTrendSeries>?)GetValue(SeriesProperty);set=>SetValue(SeriesProperty,value);}
    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        base.OnRender(dc);if(Series is null||ActualWidth<=0||ActualHeight<=0)return;dc.PushClip(new RectangleGeometry(new Rect(RenderSize)));
        // Area pass first, then line pass; target series get only a dashed line.
        foreach(bool area in(bool[])[true,false])foreach(var series in Series)
        {
            if(area&&series.IsTarget)continue;
            var geometry=new StreamGeometry();
            using(var context=geometry.Open())
            {
                // Each run of finite points becomes one figure. An area figure starts and ends at
                // the bottom edge, closing the shape under the run. start=end+1 steps past the
                // non-finite point that ended the run. A single-point run becomes a 2px dot, drawn
                // only in the line pass.
                int start=0;while(start<series.Points.Count){while(start<series.Points.Count&&!Finite(series.Points[start]))start++;int end=start;while(end<series.Points.Count&&Finite(series.Points[end]))end++;if(end>start){Point first=Pixel(series.Points[start]);context.BeginFigure(area?new Point(first.X,ActualHeight):first,area,area);for(int i=area?start:start+1;i<end;i++)context.LineTo(Pixel(series.Points[i]),true,false);if(area)context.LineTo(new Point(Pixel(series.Points[end-1]).X,ActualHeight),true,false);else if(end-start==1)dc.DrawEllipse(series.Brush,null,first,2,2);}start=end+1;}
            }geometry.Freeze();
            var stroke=series.Brush.Color;
            if(area)
            {
                // A 90° angle makes a top-to-bottom gradient, fading from alpha 48 to alpha 6.
                var fill=new System.Windows.Media.LinearGradientBrush(Color.FromArgb(48,stroke.R,stroke.G,stroke.B),Color.FromArgb(6,stroke.R,stroke.G,stroke.B),90);fill.Freeze();
                dc.DrawGeometry(fill,null,geometry);
            }
            else dc.DrawGeometry(null,new System.Windows.Media.Pen(series.Brush,1.5){DashStyle=series.IsTarget?System.Windows.Media.DashStyles.Dash:System.Windows.Media.DashStyles.Solid},geometry);
        }dc.Pop();
    }
    /// <summary>
    /// X spans the full width, and Y keeps a 3px margin at top and bottom: with height 40, Y 0.5
    /// maps to 3+0.5·34=20.
    /// </summary>
    private Point Pixel(System.Windows.Point point)=>new(point.X*ActualWidth,3+point.Y*Math.Max(0,ActualHeight-6));
    private static bool Finite(System.Windows.Point point)=>double.IsFinite(point.X)&&double.IsFinite(point.Y);
}
