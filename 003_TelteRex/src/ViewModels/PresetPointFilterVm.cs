namespace TelteRex.ViewModels;

/// <summary>
/// One point-type chip of the active monitor preset.
/// </summary>
public sealed class PresetPointFilterVm
{
    public string Suffix { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public int TotalChannelCount { get; init; }
    public int SelectedChannelCount { get; init; }
    public bool IsSelected { get; init; }
    /// <summary>
    /// True for the point compared across compressors in overlay mode.
    /// </summary>
    public bool IsComparisonActive { get; init; }
}
