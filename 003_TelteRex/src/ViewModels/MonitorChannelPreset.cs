namespace TelteRex.ViewModels;

/// <summary>
/// Custom plot preset grammar: comma/newline separated channel suffixes.
/// Supports exact match with optional trailing * and existing * wildcard prefix.
/// </summary>
public sealed class MonitorChannelPreset
{
    /// <summary>
    /// Identifies the preset within a preset file.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Each entry is a channel suffix, matched exactly or with a trailing *.
    /// </summary>
    public List<string> ChannelSuffixes { get; set; } = new();
}

/// <summary>
/// Root object of a preset file, holding its list of presets.
/// </summary>
public sealed class MonitorChannelPresetFile
{
    public List<MonitorChannelPreset> Presets { get; set; } = new();
}
