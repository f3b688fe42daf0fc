using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

/// <summary>
/// One compressor point shown inside a PointGroupViewModel; its bit panel opens and closes from
/// the compressors page.
/// </summary>
public partial class CompressorPointViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isBitPanelOpen;
}
