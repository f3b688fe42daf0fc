/*
 * Draws a 240° load gauge by hand in OnRender, laying everything out in a fixed 160×124 design
 * space that is scaled uniformly and centered in the control. The pass draws, in order, a
 * color-graded arc, eleven tick marks, a needle (only when both Value and Maximum are usable) and
 * the text labels. DialPoint converts a 0–1 fraction and a radius into a point on the arc.
 * DrawText centers each label and shrinks it to fit a width. Any change to Value, Maximum or Unit
 * triggers a re-render.
 */
#nullable enable
using System;
using System.Windows;
using System.Windows.Media;
namespace TelteRex.Views.Controls;

/// <summary>240° gauge with a blue-to-red color scale, a needle for the current value and a rescalable maximum.</summary>
public sealed class PlantLoadMeter : System.Windows.Controls.Control
{
    /// <summary>
    /// NaN by default, which hides the needle and shows a dash instead of a number.
    /// </summary>
    public static readonly System.Windows.DependencyProperty ValueProperty = System.Windows.DependencyProperty.Register(nameof(Value),typeof(double),typeof(PlantLoadMeter),new FrameworkPropertyMetadata(double.NaN,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly System.Windows.DependencyProperty MaximumProperty = System.Windows.DependencyProperty.Register(nameof(Maximum),typeof(double),typeof(PlantLoadMeter),new FrameworkPropertyMetadata(100.0,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly System.Windows.DependencyProperty UnitProperty = System.Windows.DependencyProperty.Register(nameof(Unit),typeof(string),typeof(PlantLoadMeter),new FrameworkPropertyMetadata("%",FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Color stops for the arc, from the low end to the high end; the gradient blends between each
    /// neighboring pair.
    /// </summary>
    private static readonly System.Windows.Media.Color[] ScaleColors =[Color.FromRgb(45,132,218),Color.FromRgb(0,184,191),Color.FromRgb(73,195,112),Color.FromRgb(239,197,62),Color.FromRgb(235,76,83)];
    public double Value{get=>(double)GetValue(ValueProperty);set=>SetValue(ValueProperty,value);}
    public double Maximum{get=>(double)GetValue(MaximumProperty);set=>SetValue(MaximumProperty,value);}
    public string Unit{get=>(string)GetValue(UnitProperty);set=>SetValue(UnitProperty,value);}
    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        base.OnRender(dc);const double sourceWidth=160,sourceHeight=124,cx=80,cy=72;const int segments=96;
        // The smaller axis ratio keeps the aspect ratio; this returns before any transform is
        // pushed, so the two Pop calls at the end always match two pushes.
        double scale=Math.Min(ActualWidth/sourceWidth,ActualHeight/sourceHeight);if(scale<=0)return;
        dc.PushTransform(new TranslateTransform((ActualWidth-sourceWidth*scale)/2,(ActualHeight-sourceHeight*scale)/2));dc.PushTransform(new ScaleTransform(scale,scale));
        for(int i=0;i<segments;i++)
        {double position=(double)i/(segments-1)*(ScaleColors.Length-1);int low=Math.Min(ScaleColors.Length-2,(int)position);double blend=position-low;Color a=ScaleColors[low],b=ScaleColors[low+1];
            Color color=Color.FromRgb((byte)(a.R+(b.R-a.R)*blend),(byte)(a.G+(b.G-a.G)*blend),(byte)(a.B+(b.B-a.B)*blend));var brush=new System.Windows.Media.SolidColorBrush(color);
            // A wide, nearly transparent stroke is drawn first as a glow, then the 3.5-wide stroke
            // on top of it.
            dc.DrawLine(new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(Color.FromArgb(28,color.R,color.G,color.B)),9),DialPoint(i/(double)segments,65),DialPoint((i+1)/(double)segments,65));
            dc.DrawLine(new System.Windows.Media.Pen(brush,3.5),DialPoint(i/(double)segments,65),DialPoint((i+1)/(double)segments,65));}
        for(int i=0;i<=10;i++)dc.DrawLine(new System.Windows.Media.Pen(Foreground,.7),DialPoint(i/10.0,57),DialPoint(i/10.0,60));
        // Maximum must be finite and positive; this guards the Value/Maximum division and the
        // derived labels.
        bool valid=double.IsFinite(Maximum)&&Maximum>0;
        if(double.IsFinite(Value)&&valid)
    {
            // The fraction is clamped, so Value 150 with Maximum 100 pins the needle at the right
            // end, and negative values pin it at 0.
            var tip=DialPoint(Math.Clamp(Value/Maximum,0,1),47);var red=new System.Windows.Media.SolidColorBrush(Color.FromRgb(242,93,101));
            dc.DrawLine(new System.Windows.Media.Pen(red,2.5){StartLineCap=System.Windows.Media.PenLineCap.Round,EndLineCap=System.Windows.Media.PenLineCap.Round},new Point(cx,cy),tip);dc.DrawEllipse(red,null,new Point(cx,cy),5,5);dc.DrawEllipse(Foreground,null,new Point(cx,cy),2,2);
        }
        // The unit "%" attaches without a space and is repeated on the maximum label; any other
        // unit is separated by a space and shown only with the value.
        DrawText(dc,double.IsFinite(Value)?$"{Value:0.#}{(Unit == "%" ? "" : " ")}{Unit}":"—",cx,86,23,FontWeights.SemiBold,116);DrawText(dc,"0",17,108,9,FontWeights.Normal);DrawText(dc,valid?$"{Maximum/2:0.#}":"—",cx,12,10,FontWeights.Normal);DrawText(dc,valid?$"{Maximum:0.#}{(Unit == "%" ? "%" : "")}":"—",141,108,9,FontWeights.Normal,36);dc.Pop();dc.Pop();
    }
    /// <summary>
    /// The angle starts at 150° and sweeps 240°; with WPF's downward Y, fraction 0.5 gives 270°,
    /// the top point (80, 72−radius). The center duplicates cx/cy.
    /// </summary>
    private static Point DialPoint(double fraction,double radius){double angle=(150+fraction*240)*Math.PI/180;return new Point(80+Math.Cos(angle)*radius,72+Math.Sin(angle)*radius);}    private void DrawText(System.Windows.Media.DrawingContext dc,string value,double x,double y,double size,FontWeight weight,double maxWidth=120)
    {
        var text=new System.Windows.Media.FormattedText(value,System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface(FontFamily,FontStyles.Normal,weight,FontStretches.Normal),size,Foreground,VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Oversized text is scaled down proportionally; a 150-wide label with maxWidth 116 at size
        // 23 becomes about 17.8.
        if(text.Width>maxWidth)text.SetFontSize(size*maxWidth/text.Width);
        // x is the horizontal center (computed from the possibly shrunk width), and y is the top
        // edge.
        dc.DrawText(text,new Point(x-text.Width/2,y));
    }
}
