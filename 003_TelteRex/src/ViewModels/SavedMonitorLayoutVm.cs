using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>
/// One saved monitor layout in the layout list, with the stored settings it applies.
/// </summary>
public sealed class SavedMonitorLayoutVm
{
    public MonitorLayoutProfileSettings? Layout { get; init; }
    public string Name { get; init; } = string.Empty;
    public string ScopeDisplay { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public string SavedDisplay { get; init; } = string.Empty;
    public bool IsRecommended { get; init; }
}
