/*
 * An immutable overlay line that carries a name, group, summary text, brush and points, all fixed
 * at construction.
 */
using System.Windows.Media;

namespace TelteRex.ViewModels;

public sealed class BehaviorCsvTrendOverlaySeriesVm(
    string displayName,
    string groupName,
    string summary,
    Brush brush,
    PointCollection points)
{
    public string DisplayName { get; } = displayName;

    public string GroupName { get; } = groupName;

    public string Summary { get; } = summary;

    public Brush Brush { get; } = brush;

    public PointCollection Points { get; } = points;
}
