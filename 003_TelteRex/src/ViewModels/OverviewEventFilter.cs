/*
 * Describes how operating events appear beside the overview graph: a toggleable filter for each
 * event kind, a list row for each event, and a shared table of colors and marker shapes indexed by
 * kind. Filters and rows both get their brush and shape from OverviewEventStyle, so a kind looks
 * the same in every place. Labels come from localized resources, with the enum name as the
 * fallback text.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>Selectable filter for labeled graph event markers.</summary>
public sealed class OverviewEventFilter : ObservableObject
{
    private bool _isVisible;

    /// <summary>
    /// New filters start visible, so every kind of event is shown until IsVisible is cleared.
    /// </summary>
    public OverviewEventFilter(OverviewEventKind kind)
    {
        Kind = kind;
        _isVisible = true;
    }

    public OverviewEventKind Kind { get; }
    public string Label => TelteRex.Helpers.LocalizationResourceHelper.GetString("HomeOverview_Event" + Kind, Kind.ToString());
    public Brush Brush => OverviewEventStyle.Brush(Kind);
    public Geometry Shape => OverviewEventStyle.Shape(Kind);

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    /// <summary>
    /// Label is computed on every read, so this only raises a change notice that makes bound views
    /// fetch the resource text again.
    /// </summary>
    public void RefreshLabel() => OnPropertyChanged(nameof(Label));
}

/// <summary>Operating event as listed beside the overview graph.</summary>
public sealed record OverviewEventItem(OverviewEvent Event)
{
    public string Time => HomeSystemOverviewViewModel.FormatTime(Event.Seconds);
    public string Label => Event.Label;
    public Brush Brush => OverviewEventStyle.Brush(Event.Kind);
    public Geometry Shape => OverviewEventStyle.Shape(Event.Kind);
}

/// <summary>Shared distinct color and non-color marker vocabulary for operating events.</summary>
public static class OverviewEventStyle
{
    /// <summary>
    /// Indexed by the numeric value of OverviewEventKind. There are six entries here and six in
    /// Shapes, so a kind outside 0 to 5 throws IndexOutOfRangeException.
    /// </summary>
    private static readonly Brush[] BrushesByKind =
        {
            ColorBrush(130, 153, 199), ColorBrush(58, 183, 137), ColorBrush(224, 160, 50),
            ColorBrush(239, 103, 115), ColorBrush(193, 138, 238), ColorBrush(73, 169, 209)
        };
    private static readonly Geometry[] Shapes =
        {
            Parse("M0,0 L8,0 8,8 0,8 Z"), new EllipseGeometry(new Rect(0, 0, 8, 8)),
            Parse("M4,0 L8,8 0,8 Z"), Parse("M0,0 L3,0 4,2 5,0 8,0 5,4 8,8 5,8 4,6 3,8 0,8 3,4 Z"),
            Parse("M4,0 L8,4 4,8 0,4 Z"), Parse("M0,0 L4,0 8,4 4,8 0,8 4,4 Z")
        };

    /// <summary>
    /// Frozen geometries and brushes are read-only, so one instance can be shared across threads
    /// and by every caller.
    /// </summary>
    private static Geometry Parse(string value)
    {
        Geometry geometry = Geometry.Parse(value);
        geometry.Freeze();
        return geometry;
    }
    private static Brush ColorBrush(byte r, byte g, byte b)
    {
        SolidColorBrush brush = new(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
    public static Brush Brush(OverviewEventKind kind) => BrushesByKind[(int)kind];
    public static Geometry Shape(OverviewEventKind kind) => Shapes[(int)kind];
}

/// <summary>Localized injection-graph selection for the system overview graph.</summary>
public sealed record InjectionMarkerOption(InjectionGraphMarker Marker)
{
    public string DisplayName => TelteRex.Helpers.LocalizationResourceHelper.GetString("Injection_Marker_" + Marker, Marker.ToString());
}
