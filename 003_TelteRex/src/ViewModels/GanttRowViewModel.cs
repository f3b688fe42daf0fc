using System.Collections.ObjectModel;

using TelteRex.Models;

using System.Windows.Media;

namespace TelteRex.ViewModels;

/// <summary>One state row: colored bar + left-pinned name + default bit state label + right-aligned time tick in footer.</summary>
public class GanttRow
{
    /// <summary>
    /// StateName is the text drawn for the row. It is kept separate from State, so the label can
    /// differ from the enum name.
    /// </summary>
    public string          StateName          { get; set; } = string.Empty;
    public CompressorState State              { get; set; }

    /// <summary>
    /// Display x-axis tick value in seconds — mirrors x_axis_time_format = 0.000;
    /// </summary>
    public double          DurationSeconds    { get; set; }

    /// <summary>
    /// Time tick label for this row's right-aligned tick.
    /// </summary>
    public string          XAxisLabel         { get; set; } = string.Empty;

    /// <summary>Demand-based faults (e.g. Surge) — structural !referenceLines[].IsDemandBased only.</summary>
    public bool IsDemandBased { get; set; }

    /// <summary>True for odd-indexed state rows (1,3,5…) — renders a 5% white highlight for visual grouping.</summary>
    public bool IsAlternate { get; set; }

    /// <summary>
    /// ON/OFF and VT_Cap annotations for this state column (clamped Points, Fault-like originX 1/2 lanes).
    /// </summary>
    public ObservableCollection<GanttEventMark> EventMarks { get; } = new();

    /// <summary>Points string for States_capacity.vi subplot-1 reference polyline (X = DurationSeconds).</summary>
    public PointCollection? ReferencePoints { get; set; }

    /// <summary>Short default bits label — hex or bit-number list.</summary>
    public string DefaultBitsText { get; set; } = string.Empty;

    /// <summary>ARGB hex string for the row background — transparent, or a 5% white highlight when alternate.</summary>
    public string BackgroundHex => IsAlternate ? "#0AFFFFFF" : "#00000000";
}

/// <summary>Single VT Capacity_Status, Status ID=2, overlay annotation on the Gantt timeline.</summary>
public class GanttEventMark
{
    /// <summary>
    /// BitName and BitNumber are set independently. The shown code never checks that they name the
    /// same catalog entry.
    /// </summary>
    public string BitName  { get; set; } = string.Empty;
    public int    BitNumber { get; set; }
    /// <summary>
    /// Defaults to ON, so a mark created without setting IsOn draws the upward triangle in the
    /// upper lane.
    /// </summary>
    public bool   IsOn     { get; set; } = true;

    /// <summary>Label shown: "b1", "b2", etc.</summary>
    public string BitLabel => $"b{BitNumber}";

    /// <summary>Elapsed seconds (matches gantt X axis range 0..MAX_TIME).</summary>
    public double TimeX { get; set; }

    /// <summary>Left position for Triangle = center on the lane divider.</summary>
    public double TriLeft    => CanvasX - 5;

    /// <summary>Label appears to the right of the triangle — well clear of the top/bottom borders.</summary>
    public double LabelLeft  => CanvasX + 2;

    /// <summary>
    /// Triangle geometry — closed shape so Fill is visible.
    /// ON  = base at bottom (fits in upper strip), apex up  (into upper lane)
    /// OFF = base at top,   apex down                       (into lower lane)
    /// Shape is entirely within 8px height so it never clips when the container is clamped.
    /// </summary>
    public string TriangleData => IsOn
        ? "M 0,8 L 10,8 L 5,0 Z"    // base at bottom, apex up — ON, upper lane
        : "M 0,0 L 10,0 L 5,8 Z";   // base at top,   apex down — OFF, lower lane

    /// <summary>Canvas X for this mark (clamped by VariablesTabViewModel).</summary>
    public double CanvasX { get; set; }

    /// <summary>Tooltip matching LS gantt_capacityFPC.vi: "bit-N: name → on/off  t = X".</summary>
    public string Tooltip => $"bit-{BitNumber}: {BitName}  →  {(IsOn ? "ON" : "OFF")}\n" +
                             $"t = {TimeX:F1}";
}

/// <summary>
/// Pre-computed geometry for the VT Status Bits Gantt overlay.
/// Rebuilt whenever data model or canvas size changes.
/// Drawn inside CompressorStatusGanttOverlay canvas.
/// </summary>
public class GanttTimeline
{
    // ── Canvas dimensions ────────────────────────────────────────
    public double CanvasWidth  { get; set; }
    /// <summary>
    /// Each segment copies this height for its own divider. If the canvas is resized, the segments
    /// have to be rebuilt, or their dividers stop at the old height.
    /// </summary>
    public double CanvasHeight { get; set; }

    // ── VT_Status state columns (Bits enum, MyRIO display uses VT Status Bits only) ───────
    public List<StateSegment>    StateSegments { get; } = new();

    // ── Import pulse lanes (one per ImportedBitValues bit, above VT status lane) ──
    /// <summary>VT Status Bits lanes + optional Import non-operating vars lanes.</summary>
    public List<BitLane> BitLanes { get; } = new();

    /// <summary>Single VT_Capacity Status lane above VT Status Bits lanes. Null when no events are observed.</summary>
    public VtCapacityLane? VtCapacityLane { get; set; }
}

// ── VT_Status Gantt lane models ──────────────────────────────────────────────

/// <summary>
/// One state column in the VT_Status Gantt overlay.
/// Width is proportional to time spent in that state.
/// Vertical divider = right edge of this column (left edge for the first column).
/// </summary>
public class StateSegment
{
    /// <summary>
    /// X and Width are in canvas pixels, not seconds. For example, a state that lasts 30 s in a 120
    /// s window on a 400 px canvas has Width 100.
    /// </summary>
    public double X            { get; set; }
    public double Width        { get; set; }
    public string StateName    { get; set; } = string.Empty;
    /// <summary>
    /// Drives the same 5% white striping as GanttRow.IsAlternate, so stripes in the columns and in
    /// the rows stay consistent.
    /// </summary>
    public bool   IsAlternate  { get; set; }
    /// <summary>Full canvas height — drives DividerY2.</summary>
    public double CanvasHeight { get; set; }

    /// <summary>Vertical divider line — spans from top of timeline to bottom (= left edge of column).</summary>
    public double DividerY2 => CanvasHeight;

    /// <summary>Short state name label — truncated to ~9 chars for narrow columns.</summary>
    public string ShortName => StateName.Length > 9 ? StateName[..8] + "…" : StateName;
}

/// <summary>
/// One dashed vertical line inside a state column marking the first capture of that bit's value.
/// The line runs from ContentY (below column header) to ContentY+ContentH (above the lane divider).
/// </summary>
public class VtCapacityAnnotation
{
    /// <summary>Canvas X of the dashed line = LayoutLeft + ((first event sec / windowSec) × LayoutWidth) + 1.</summary>
    public double  X        { get; set; }
    /// <summary>LaneTop = LayoutTop + LayoutHeight + 1 (bottom divider). LS: lower lane activity row.</summary>
    public double  LaneTop  { get; set; }
    /// <summary>Observed numeric value (0-4) from request-end event. No +1 offset applied.</summary>
    public int     Value    { get; set; }

    /// <summary>
    /// Shows the raw value with no mapping, so 0 shows as "0".
    /// </summary>
    public string Label   => $"{Value}";
    public string Tooltip => $"Capacity Status = {Value}";
    public double TextY   => LaneTop + 3;
    public string StateText { get; set; } = string.Empty;

    /// <summary>
    /// Selects the orange brush for observed events and the cyan brush otherwise.
    /// </summary>
    public bool IsEvent { get; set; }

    // Display the value itself (0,1,2,3,4) instead of semantic labels.

    private static readonly System.Windows.Media.Brush EventBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 152, 0));
    /// <summary>
    /// The brushes are static, so every annotation shares the same two instances rather than
    /// allocating one per annotation.
    /// </summary>
    private static readonly System.Windows.Media.Brush DefaultBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 188, 212));

    /// <summary>
    /// This is a computed property with no change notification. If IsEvent changes after binding,
    /// the fill will not update.
    /// </summary>
    public System.Windows.Media.Brush FillBrush =>
        IsEvent ? EventBrush : DefaultBrush;
}

/// <summary>
/// The annotation list is read-only, so callers fill it in place. LaneTop is stored apart from each
/// annotation's own LaneTop, and nothing here keeps the two equal.
/// </summary>
public class VtCapacityLane
{
    public List<VtCapacityAnnotation> Annotations { get; } = new();
    public double LaneTop { get; set; }
}

/// <summary>One VT_Capacity Status value marker — draggable, right-click deletable.</summary>
public partial class VtCapacityStatusMarker : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The toolkit generates public StatusValue, TimeX and CanvasX properties that raise change
    /// notifications. DisplayLabel and Tooltip are not notified, so they can go stale when
    /// StatusValue or TimeX changes.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int _statusValue;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private double _timeX;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private double _canvasX;

    /// <summary>
    /// LabelLeft is a computed property, so it needs this explicit notification to follow a drag.
    /// TriLeft is notified here as well.
    /// </summary>
    partial void OnCanvasXChanged(double value) { OnPropertyChanged(nameof(LabelLeft)); OnPropertyChanged(nameof(TriLeft)); }

    /// <summary>
    /// The label sits 4 px right of the marker. TriLeft is CanvasX − 5, which centers the 10 px
    /// diamond on CanvasX.
    /// </summary>
    public double LabelLeft   => CanvasX + 4;
    public double TriLeft     => CanvasX - 5;
    /// <summary>Diamond geometry: fits in 10×10 container with apex at top center.</summary>
    public string DiamondData => "M 5,0 L 10,5 L 5,10 L 0,5 Z";
    /// <summary>Label shown: "Cap=N".</summary>
    public string DisplayLabel => $"Cap={StatusValue}";
    /// <summary>Tooltip: "Capacity Status = N\nt = X".</summary>
    public string Tooltip => $"Capacity Status = {StatusValue}\n" +
                             $"t = {TimeX:F1}  ·  Drag ← → to reposition  ·  Right-click to remove";
}

/// <summary>
/// One bit value lane in the VT_Status Gantt — shows a step pulse (0/1) over time,
/// labeled with the bit name.
/// </summary>
public class BitLane
{
    /// <summary>
    /// LaneTop is the top edge of the lane in canvas pixels. StepPoints are in the same canvas
    /// coordinates.
    /// </summary>
    public int BitNumber { get; set; }
    public string BitName { get; set; } = string.Empty;
    public double LaneTop { get; set; }
    public PointCollection StepPoints { get; set; } = new();
    public System.Windows.Media.Brush LaneBrush { get; set; } = System.Windows.Media.Brushes.Gray;

    /// <summary>Text label Y — 3px below lane top, flush with divider.</summary>
    public double LabelY => LaneTop + 3;
}
