using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

/// <summary>
/// One selectable signal in the Control Monitor channel tree. The value and hint getters read the
/// live engine state each time they are called.
/// </summary>
public sealed partial class MonitorChannel : ObservableObject
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public string GroupName { get; init; } = string.Empty;
    public Brush ChartColor { get; init; } = Brushes.DimGray;
    public Func<double>? GetValue { get; init; }
    /// <summary>
    /// A fixed axis top; NaN means none.
    /// </summary>
    public double YMaxHint { get; init; } = double.NaN;
    public Func<double>? GetYMaxHint { get; init; }
    public Func<(double Min, double Max)>? GetYRangeHint { get; init; }
    public Func<IReadOnlyList<TrendLimitMarker>>? GetLimits { get; init; }

    /// <summary>
    /// True while the channel has a strip in the chart stack.
    /// </summary>
    [ObservableProperty] private bool _isActive;

    /// <summary>
    /// A range hint counts only when both ends are finite and the top lies above the bottom.
    /// </summary>
    internal bool TryResolveYRangeHint(out double minimum, out double maximum)
    {
        (minimum, maximum) = GetYRangeHint?.Invoke() ?? (double.NaN, double.NaN);
        return double.IsFinite(minimum) && double.IsFinite(maximum) && maximum > minimum;
    }

    /// <summary>
    /// The live getter wins over the fixed hint; a non-finite or non-positive top gives NaN, so the
    /// strip scales to its samples.
    /// </summary>
    internal double ResolveYMaxHint()
    {
        var top = GetYMaxHint?.Invoke() ?? YMaxHint;
        return double.IsFinite(top) && top > 0 ? top : double.NaN;
    }
}
