using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

/// <summary>One compressor point of a point group; its bit panel opens from the compressors page.</summary>
public sealed partial class CompressorPointViewModel : ObservableObject
{
    [ObservableProperty] private bool _isBitPanelOpen;
}
