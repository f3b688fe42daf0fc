namespace TelteRex.ViewModels;

/// <summary>
/// One compressor chip of the active monitor preset.
/// </summary>
public sealed class PresetCompressorFilterVm
{
    public int CompressorNumber { get; init; }
    public string Label { get; init; } = string.Empty;
    public int TotalChannelCount { get; init; }
    public int SelectedChannelCount { get; init; }
    public bool IsSelected { get; init; }
}
