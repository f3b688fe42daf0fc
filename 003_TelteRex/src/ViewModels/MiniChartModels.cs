using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

/// <summary>One step-event marker on the VarStatus Gantt.
/// TimeX (seconds) is the stable source of truth; CanvasX = LayoutLeft + TimeX×PPS + 1.</summary>
public partial class StatusEventMarker : ObservableObject
{
    /// <summary>
    /// A null SelectedBit makes BitNumber 0 and BitName empty. An unselected marker therefore reads
    /// as bit 0 in the tooltip.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BitNumber))]
    [NotifyPropertyChangedFor(nameof(BitName))]
    [NotifyPropertyChangedFor(nameof(DisplayLabel))]
    [NotifyPropertyChangedFor(nameof(Tooltip))]
    private StatusBitItem? _selectedBit;

    /// <summary>
    /// Elapsed seconds from start of data — stable regardless of chart width / zoom.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tooltip))]
    private double _timeX;

    /// <summary>
    /// Canvas pixel X — read/written by Canvas.Left binding only.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(TriangleLeft))]
    [NotifyPropertyChangedFor(nameof(LabelLeft))]
    [NotifyPropertyChangedFor(nameof(Tooltip))]
    private double _canvasX;

    /// <summary>True = step rises (off→on). False = step falls (on→off).</summary>
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(ActionLabel))]
    [NotifyPropertyChangedFor(nameof(DisplayLabel))]
    [NotifyPropertyChangedFor(nameof(TriangleData))]
    [NotifyPropertyChangedFor(nameof(Tooltip))]
    private bool _isOn = true;

    /// <summary>
    /// Subtracting 5 centers the 10 px wide triangle on CanvasX.
    /// </summary>
    public double TriangleLeft => CanvasX - 5;

    public double LabelLeft => CanvasX + 4;

    /// <summary>
    /// Because of the fallback to 0, a missing selection cannot be told apart from bit 0 through
    /// this property. Check SelectedBit itself to tell them apart.
    /// </summary>
    public int    BitNumber => SelectedBit?.BitNumber ?? 0;

    public string BitName   => SelectedBit?.ShortName ?? string.Empty;

    public string ActionLabel => IsOn ? "ON" : "OFF";

    public string DisplayLabel => $"{BitName} {ActionLabel}";

    /// <summary>
    /// The triangle is 9 px tall, unlike the 8 px triangle in GanttEventMark. An ON mark points up
    /// and an OFF mark points down.
    /// </summary>
    public string TriangleData => IsOn
        ? "M 0,9 L 10,9 L 5,0 Z"
        : "M 0,0 L 10,0 L 5,9 Z";

    /// <summary>
    /// CanvasX also notifies this property, even though the text does not use it.
    /// </summary>
    public string Tooltip => $"bit-{BitNumber}: {BitName}  →  {ActionLabel}\n" +
                             $"t = {TimeX:F1}  ·  Drag ← → to reposition  ·  Right-click to remove";
}

/// <summary>XValue + YValue + CanvasX + CanvasY for canvas hover marker.</summary>
public sealed record MiniChartHoverSample(double XValue, double YValue, double CanvasX, double CanvasY);

/// <summary>One observed variable row for Compressor Status tab.</summary>
public partial class VariableStatusItem : ObservableObject
{
    /// <summary>
    /// Name is read-only once constructed and also serves as ToString, so lists that bind without a
    /// template show the name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Changing HasData raises StatusBrush, so the indicator color follows it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBrush))]
    private bool _hasData;

    /// <summary>
    /// Each read creates a new brush, green when data is present and grey when it is not.
    /// </summary>
    public System.Windows.Media.Brush StatusBrush => HasData
        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80))
        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(158, 158, 158));

    /// <summary>
    /// The name is stored as given, with no null or empty check.
    /// </summary>
    public VariableStatusItem(string name) => Name = name;

    public override string ToString() => Name;
}
