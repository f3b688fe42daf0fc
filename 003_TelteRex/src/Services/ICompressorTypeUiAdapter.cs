/*
 * Defines the immutable inputs and the status-indicator result used by compressor UI strategies,
 * plus the Tt adapter. TtCompressorTypeUiAdapter reads only the presentation context and a raw
 * status word. It returns fixed capability flags, localized labels and summaries with English
 * fallbacks, and an indicator color chosen by bit precedence.
 */
using TelteRex.Helpers;
using TelteRex.Models;
using System.Text;

namespace TelteRex.Services;

/// <summary>
/// Immutable presentation state consumed by compressor-specific UI strategies.
/// </summary>
public readonly record struct CompressorUiPresentationContext(
    bool IsTtMode,
    string? SelectedModel,
    bool IsVanePositionOverride,
    CompressorAccessLevel AccessLevel,
    double ShutdownSpeed,
    int ShutdownTimerSetting,
    int ShutdownTimeRemaining,
    SimulationModeType ActiveSimulationMode,
    bool IsControlledAssistShutdownActive,
    bool ControlledAssistShutdownOnInterlockOpen,
    ushort VtCapacityStatus);

/// <summary>
/// Color and visibility for the compressor status indicator.
/// </summary>
public readonly record struct CompressorStatusIndicatorPresentation(
    string Color,
    bool IsVisible);

/// <summary>
/// Holds no fields: every answer comes from the passed context or constants. It reports IGV control
/// as supported and VTT, VTX IGV and IFV behavior as absent regardless of context.
/// </summary>
internal sealed class TtCompressorTypeUiAdapter : ICompressorTypeUiAdapter
{
    public bool IsVttModel(CompressorUiPresentationContext context) => false;

    public bool IsVtxIgvActive(CompressorUiPresentationContext context) => false;

    public bool SupportsIgvControl(CompressorUiPresentationContext context) => true;

    public bool UsesIfvPosition(CompressorUiPresentationContext context) => false;

    public string GetVanePositionLabel(CompressorUiPresentationContext context) =>
        LocalizationResourceHelper.GetString(
            "Compressor_IgvPosition",
            "IGV Position");

    public string GetSecondaryValveLabel(CompressorUiPresentationContext context) => "IGV";

    /// <summary>
    /// A timer setting of zero or less reads Disabled even while the shutdown is active; F0 drops
    /// decimals, so a speed of 1234.6 shows as 1235 RPM.
    /// </summary>
    public string GetControlledAssistSummary(CompressorUiPresentationContext context)
    {
        var state = context.ShutdownTimerSetting <= 0
            ? LocalizationResourceHelper.GetString("Common_Disabled", "Disabled")
            : context.IsControlledAssistShutdownActive
                ? LocalizationResourceHelper.GetString("Common_Active", "Active")
                : LocalizationResourceHelper.GetString("Common_Ready", "Ready");

        return LocalizationResourceHelper.Format(
            "Compressor_ControlledAssistSummaryFormat",
            "{0} | Target {1:F0} RPM | Timer {2}s | Remaining {3}s",
            state,
            context.ShutdownSpeed,
            context.ShutdownTimerSetting,
            context.ShutdownTimeRemaining);
    }

    /// <summary>
    /// This adapter gives no meaning to the capacity word and always shows its raw number, for
    /// example Unknown (3).
    /// </summary>
    public string GetVtCapacityStatusText(CompressorUiPresentationContext context) =>
        LocalizationResourceHelper.Format(
            "Common_UnknownValueFormat",
            "Unknown ({0})",
            context.VtCapacityStatus);

    /// <summary>
    /// Precedence is red, then orange, then green, checked in that order, so 0x2001 (bits 0 and 13)
    /// is Red. Zero hides the indicator; a nonzero word with none of the listed bits, such as
    /// 0x0010, stays visible but Transparent.
    /// </summary>
    public CompressorStatusIndicatorPresentation GetStatusIndicatorPresentation(ushort compressorStatus)
    {
        if (compressorStatus == 0)
        {
            return new CompressorStatusIndicatorPresentation("Transparent", false);
        }

        if (HasAnyBit(compressorStatus, 5, 13, 14))
        {
            return new CompressorStatusIndicatorPresentation("Red", true);
        }

        if (HasAnyBit(compressorStatus, 0, 1, 2, 12))
        {
            return new CompressorStatusIndicatorPresentation("Orange", true);
        }

        if (HasAnyBit(compressorStatus, 3, 7, 8, 9, 10, 15))
        {
            return new CompressorStatusIndicatorPresentation("Green", true);
        }

        return new CompressorStatusIndicatorPresentation("Transparent", true);
    }

    /// <summary>
    /// Bits are expected in 0..15 to fit the ushort; returns true as soon as any one of them is
    /// set.
    /// </summary>
    private static bool HasAnyBit(ushort value, params int[] bits)
    {
        foreach (var bit in bits)
        {
            if ((value & (1 << bit)) != 0)
            {
                return true;
            }
        }

        return false;
    }
}
