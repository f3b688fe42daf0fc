/*
 * Holds the compressor screen's derived display state as observable properties that a view can
 * bind to. Update overwrites every property in one pass. Most values come from a
 * CompressorUiPresentationService queried with the given context, and one is copied straight from
 * the context. A single status-indicator result, computed from the context and the compressor
 * status word, feeds both indicator pairs. Nothing is kept between calls, so the values reflect
 * only the latest Update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>
/// 圧縮機画面側で表示用に切り出したダッシュボード状態。
/// </summary>
public sealed partial class CompressorUiPresentationViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isVttModel;

    [ObservableProperty]
    private bool _isVtxIgvActive;

    [ObservableProperty]
    private bool _supportsIgvControl;

    [ObservableProperty]
    private bool _usesIfvPosition;

    [ObservableProperty]
    private bool _canEditVanePosition;

    [ObservableProperty]
    private string _accessLevelText = string.Empty;

    [ObservableProperty]
    private bool _showControlledAssistShutdown;

    [ObservableProperty]
    private bool _isControlledAssistShutdownActive;

    [ObservableProperty]
    private string _controlledAssistStateText = string.Empty;

    [ObservableProperty]
    private string _controlledAssistModeText = string.Empty;

    [ObservableProperty]
    private string _controlledAssistSummary = string.Empty;

    [ObservableProperty]
    private string _secondaryValveLabel = string.Empty;

    [ObservableProperty]
    private string _igvPositionLabel = string.Empty;

    [ObservableProperty]
    private string _vtCapacityStatusText = string.Empty;

    /// <summary>
    /// Starts as the string "Transparent" so the indicator has a color value before the first
    /// Update; afterwards it holds whatever color string the service returns.
    /// </summary>
    [ObservableProperty]
    private string _vtControlStatusIndicatorColor = "Transparent";

    [ObservableProperty]
    private bool _isVtControlStatusIndicatorVisible;

    [ObservableProperty]
    private string _ttStatusesIndicatorColor = "Transparent";

    [ObservableProperty]
    private bool _isTtStatusesIndicatorVisible;

    /// <summary>
    /// 表示専用の計算を集約する。
    /// </summary>
    public void Update(
        CompressorUiPresentationService presentationService,
        CompressorUiPresentationContext context,
        ushort compressorStatus)
    {
        // Each assignment goes through the generated property setter, which raises change
        // notification only when the new value differs from the current one.
        IsVttModel = presentationService.IsVttModel(context);
        IsVtxIgvActive = presentationService.IsVtxIgvActive(context);
        SupportsIgvControl = presentationService.SupportsIgvControl(context);
        UsesIfvPosition = presentationService.UsesIfvPosition(context);
        CanEditVanePosition = presentationService.CanEditVanePosition(context);
        AccessLevelText = presentationService.GetAccessLevelText(context.AccessLevel);
        ShowControlledAssistShutdown = presentationService.ShouldShowControlledAssistShutdown(context);
        // This flag is read directly from the context rather than through the service, so it
        // reports the raw active state even when ShowControlledAssistShutdown is false.
        IsControlledAssistShutdownActive = context.IsControlledAssistShutdownActive;
        ControlledAssistStateText = presentationService.GetControlledAssistStateText(context);
        ControlledAssistModeText = presentationService.GetControlledAssistModeText(context);
        ControlledAssistSummary = presentationService.GetControlledAssistSummary(context);
        SecondaryValveLabel = presentationService.GetSecondaryValveLabel(context);
        IgvPositionLabel = presentationService.GetVanePositionLabel(context);
        VtCapacityStatusText = presentationService.GetVtCapacityStatusText(context);

        // This result is computed once and reused for both indicator pairs, so the VT control and
        // TT statuses indicators always share the same color and visibility.
        var indicatorPresentation = presentationService.GetStatusIndicatorPresentation(context, compressorStatus);

        VtControlStatusIndicatorColor = indicatorPresentation.Color;
        IsVtControlStatusIndicatorVisible = indicatorPresentation.IsVisible;
        TtStatusesIndicatorColor = indicatorPresentation.Color;
        IsTtStatusesIndicatorVisible = indicatorPresentation.IsVisible;
    }
}
