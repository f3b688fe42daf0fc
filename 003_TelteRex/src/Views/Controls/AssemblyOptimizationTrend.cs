/*
 * Draws two stacked line charts, supply water temperature and electrical input, that compare a
 * baseline replay with a candidate replay. The data is the whole-assembly Trend or, when ModuleId
 * is set, that module's entry in ModuleTrends. OnRender collects both series and draws each panel
 * through local functions that share the drawing context, the series and one time axis. Mouse
 * movement stores a width fraction in _cursor, updates the tooltip and invalidates, so the next
 * render adds a dotted cursor to both panels. All three dependency properties use AffectsRender,
 * so assigning any of them redraws.
 */
using TelteRex.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
namespace TelteRex.Views.Controls;
public sealed class AssemblyOptimizationTrend:FrameworkElement{
 public static readonly DependencyProperty BaselineProperty=DependencyProperty.Register(nameof(Baseline),typeof(AssemblyReplayResult),typeof(AssemblyOptimizationTrend),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
 public static readonly DependencyProperty CandidateProperty=DependencyProperty.Register(nameof(Candidate),typeof(AssemblyReplayResult),typeof(AssemblyOptimizationTrend),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
 public static readonly DependencyProperty ModuleIdProperty=DependencyProperty.Register(nameof(ModuleId),typeof(string),typeof(AssemblyOptimizationTrend),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
 /// <summary>
 /// Fraction 0..1 of the plot width, written by the mouse handlers and read by OnRender; null hides
 /// the cursor line.
 /// </summary>
 double? _cursor;
 public AssemblyReplayResult? Baseline{get=>(AssemblyReplayResult?)GetValue(BaselineProperty);set=>SetValue(BaselineProperty,value);}
 public AssemblyReplayResult? Candidate{get=>(AssemblyReplayResult?)GetValue(CandidateProperty);set=>SetValue(CandidateProperty,value);}
 public string? ModuleId{get=>(string?)GetValue(ModuleIdProperty);set=>SetValue(ModuleIdProperty,value);}
 /// <summary>
 /// The transparent fill makes the whole control hit-testable, so mouse moves register over empty
 /// plot space too. A null result or a module absent from ModuleTrends gives an empty series.
 /// </summary>
 protected override void OnRender(DrawingContext dc){base.OnRender(dc);dc.DrawRectangle(Brushes.Transparent,null,new Rect(RenderSize));var foreground=TryFindResource("TextFillColorPrimaryBrush") as Brush??Brushes.Gray;var baseline=ModuleId is null?Baseline?.Trend??[]:Baseline?.ModuleTrends.GetValueOrDefault(ModuleId)??[];var candidate=ModuleId is null?Candidate?.Trend??[]:Candidate?.ModuleTrends.GetValueOrDefault(ModuleId)??[];
 // With no baseline samples, or below 180 px wide, only the message is drawn; an empty candidate
 // alone still plots the baseline.
 if(ActualWidth<180||baseline.Count==0){Text(Loc("AssemblyTune_NoTrend","Verify a baseline to compare trends."),8,8);return;}
 // The time axis ends at the later final sample: a baseline ending at 300 s and a candidate ending
 // at 360 s give a 0..360 s axis, so the baseline line stops at 300/360 of the width. Legend
 // labels sit at 35% and 68% of the width, but never left of 155 and 260 px.
 double end=Math.Max(baseline.Last().Seconds,candidate.LastOrDefault()?.Seconds??0);Text(Loc("AssemblyTune_BaselineLegend","Baseline"),54,0,Brushes.DodgerBlue);Text(Loc("AssemblyTune_CandidateLegend","Candidate"),Math.Max(155,ActualWidth*.35),0,Brushes.DarkOrange);Text(Loc("AssemblyTune_TargetLegend","Target"),Math.Max(260,ActualWidth*.68),0,foreground);
 // Each plot rectangle starts 20 px below its caption and is 76 px tall, so this one spans y
 // 44..120 and the power panel spans y 162..238; only the supply panel includes the target.
 Panel(24,Loc("AssemblyTune_Supply","Supply water (°C)"),p=>p.SupplyCelsius,true);
 Panel(142,Loc("AssemblyTune_Power","Electrical input (kW)"),p=>p.PowerKw,false);
 // Each panel scales to the finite values of both runs, plus the target for supply. A span under
 // 0.5 is widened to 0.5 so a flat line doesn't divide by zero, then 8% is added on each side:
 // values 40..50 give 39.2..50.8. A panel with no finite value scales around 0. Lines need two
 // finite points.
 void Panel(double top,string caption,Func<AssemblyReplayTrend,double> selector,bool target){var values=baseline.Concat(candidate).Select(selector).Concat(target?baseline.Select(p=>p.TargetCelsius):[]).Where(double.IsFinite).DefaultIfEmpty().ToArray();double min=values.Min(),max=values.Max(),pad=Math.Max(.5,max-min);min-=pad*.08;max+=pad*.08;var rect=new Rect(54,top+20,ActualWidth-65,76);dc.DrawRectangle(null,new Pen(foreground,.5),rect);Text(caption,54,top);Text(max.ToString("0.#"),3,rect.Top-4);Text(min.ToString("0.#"),3,rect.Bottom-10);double X(double t)=>rect.Left+t/Math.Max(.001,end)*rect.Width;double Y(double v)=>rect.Bottom-(v-min)/(max-min)*rect.Height;void Line(IEnumerable<AssemblyReplayTrend> data,Func<AssemblyReplayTrend,double> value,Pen pen){var points=data.Where(p=>double.IsFinite(value(p))).Select(p=>new Point(X(p.Seconds),Y(value(p)))).ToArray();if(points.Length<2)return;var geometry=new StreamGeometry();using(var ctx=geometry.Open()){ctx.BeginFigure(points[0],false,false);ctx.PolyLineTo(points.Skip(1).ToArray(),true,false);}dc.DrawGeometry(null,pen,geometry);}
 // The dashed target line comes from the baseline samples alone.
 Line(baseline,selector,new Pen(Brushes.DodgerBlue,1.8));Line(candidate,selector,new Pen(Brushes.DarkOrange,1.8));if(target)Line(baseline,p=>p.TargetCelsius,new Pen(foreground,1){DashStyle=DashStyles.Dash});
 // Both panels place the cursor at the same fraction of the same width, so the two cursor lines
 // align vertically.
 if(_cursor is double cursor)dc.DrawLine(new Pen(foreground,.8){DashStyle=DashStyles.Dot},new Point(rect.Left+cursor*rect.Width,rect.Top),new Point(rect.Left+cursor*rect.Width,rect.Bottom));
 Text("0 s",rect.Left,rect.Bottom+2);Text(end.ToString("0.#")+" s",rect.Right-52,rect.Bottom+2);}
 // Labels use the current culture and the element's DPI. Loc uses a resource only when it is a
 // non-blank string and otherwise returns the built-in English text.
 void Text(string text,double x,double y,Brush? brush=null)=>dc.DrawText(new FormattedText(text,CultureInfo.CurrentCulture,System.Windows.FlowDirection.LeftToRight,new Typeface("Segoe UI"),11,brush??foreground,VisualTreeHelper.GetDpi(this).PixelsPerDip),new Point(x,y));string Loc(string key,string fallback){return TryFindResource(key) is string value&&!string.IsNullOrWhiteSpace(value)?value:fallback;}
 }
 /// <summary>
 /// Offsets 54 and 65 mirror the plot rectangle's left edge and width margin. The tooltip maps the
 /// fraction onto the baseline's own duration, not the shared axis, and shows the nearest sample of
 /// each run's plotted trend (the module's when ModuleId is set) with candidate minus baseline
 /// water temperature in K.
 /// </summary>
 protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);_cursor=Math.Clamp((e.GetPosition(this).X-54)/Math.Max(1,ActualWidth-65),0,1);var baseline=ModuleId is null?Baseline?.Trend:Baseline?.ModuleTrends.GetValueOrDefault(ModuleId);var candidate=ModuleId is null?Candidate?.Trend:Candidate?.ModuleTrends.GetValueOrDefault(ModuleId);if(baseline?.Count>0){double time=_cursor.Value*baseline.Last().Seconds;var basePoint=baseline.MinBy(p=>Math.Abs(p.Seconds-time));var candidatePoint=candidate?.MinBy(p=>Math.Abs(p.Seconds-time));ToolTip=$"{basePoint.Seconds:0.##} s · Baseline: {basePoint.SupplyCelsius:0.###} °C, {basePoint.PowerKw:0.###} kW{(candidatePoint is null?"":$"\nCandidate: {candidatePoint.SupplyCelsius:0.###} °C, {candidatePoint.PowerKw:0.###} kW · Δ water {candidatePoint.SupplyCelsius-basePoint.SupplyCelsius:+0.000;-0.000;0.000} K")}";}InvalidateVisual();}
 /// <summary>
 /// Clearing the cursor and redrawing removes the dotted line from both panels.
 /// </summary>
 protected override void OnMouseLeave(MouseEventArgs e){base.OnMouseLeave(e);_cursor=null;InvalidateVisual();}
}
