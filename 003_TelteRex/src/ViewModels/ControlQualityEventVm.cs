using System.Windows.Media;

namespace TelteRex.ViewModels;

/// <summary>
/// Read-only binding row for the CQ timeline grid. Built from
/// <see cref="ControlQualityEvent"/> on the app side (PlantMonitorViewModel),
/// kept separate from the serialized model so the JSON contract and UI binding
/// concerns do not get tangled.
/// </summary>
public sealed class ControlQualityEventVm
{
    /// <summary>
    /// Seconds on the same time axis as the chart samples.
    /// </summary>
    public double TimestampSeconds { get; init; }

    public string TimeText { get; init; } = string.Empty;

    /// <summary>
    /// Carries <see cref="ControlQualityEventType.ToString"/> verbatim; the grid
    /// DataTrigger mapping in PlantMonitorControl.xaml compares this string directly,
    /// so the trigger stays valid only while this value stays in lockstep with the enum.
    /// </summary>
    public string EventType { get; init; } = string.Empty;

    public string CompressorText { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// A color name as text, kept alongside AccentBrush; defaults to Gray like the brush.
    /// </summary>
    public string StatusColor { get; init; } = "Gray";

    public Brush AccentBrush { get; init; } = Brushes.Gray;
}

/// <summary>
/// Diamond marker for the PlantMonitor 30-min strip (negative-filtered subset
/// of <see cref="ControlQualityEventType"/>); kept separate from the serialized
/// model same as <see cref="ControlQualityEventVm"/>.
/// </summary>
public sealed class PlantMonitorQualityMarkerVm
{
    /// <summary>
    /// Horizontal canvas position of the marker.
    /// </summary>
    public double CanvasLeft { get; init; }

    /// <summary>
    /// Brush used to draw the marker.
    /// </summary>
    public Brush Brush { get; init; } = Brushes.Gray;

    /// <summary>
    /// Hover text shown for the marker.
    /// </summary>
    public string ToolTip { get; init; } = string.Empty;
}
