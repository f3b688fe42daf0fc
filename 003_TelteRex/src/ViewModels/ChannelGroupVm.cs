namespace TelteRex.ViewModels;

/// <summary>
/// A collapsible group of channels in the channel tree.
/// </summary>
public sealed class ChannelGroupVm
{
    public string Key { get; init; } = string.Empty;
    public IReadOnlyList<MonitorChannel> Channels { get; init; } = [];
    public bool IsExpanded { get; init; }
}
