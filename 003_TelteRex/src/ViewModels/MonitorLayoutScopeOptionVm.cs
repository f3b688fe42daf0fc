namespace TelteRex.ViewModels;

/// <summary>
/// One scope a monitor layout can be saved under; Key is the stored scope kind.
/// </summary>
public sealed class MonitorLayoutScopeOptionVm
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
}
