namespace TelteRex.ViewModels;

/// <summary>One cubic piece of the anchor spline over [X0, X1], evaluated on a normalised t in [0, 1]
/// as A + t*(B + t*(C + t*D)).</summary>
public sealed record SplineSegment(double X0, double X1, double A, double B, double C, double D)
{
    public double Eval(double t) => A + t * (B + t * (C + t * D));
}
