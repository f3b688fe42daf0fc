/*
 * VT-family version of the compressor UI adapter. The selected model string separates VTT1200,
 * which uses the IFV, from every other VT model, which uses the IGV. Capacity status codes are
 * mapped to labels through a fixed table. Status bits are mapped to an indicator colour by
 * priority.
 */
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class VtCompressorTypeUiAdapter : ICompressorTypeUiAdapter
{
    /// <summary>
    /// Values run 0 to 20, one per step. The labels are literal text and are not localized. The
    /// lookup matches on Value, not on list position.
    /// </summary>
    private static readonly IReadOnlyList<VtCapacityOption> CapacityOptions =
    [
        new VtCapacityOption(0, "Idle"),
        new VtCapacityOption(1, "Start Up"),
        new VtCapacityOption(2, "PR Override Start Up"),
        new VtCapacityOption(3, "VT Speed only Control"),
        new VtCapacityOption(4, "IFV Unloading 4"),
        new VtCapacityOption(5, "IFV Unloading 5"),
        new VtCapacityOption(6, "IFV Unloading 6"),
        new VtCapacityOption(7, "IFV Unloading 7"),
        new VtCapacityOption(8, "IFV Loading 8"),
        new VtCapacityOption(9, "IFV Loading 9"),
        new VtCapacityOption(10, "IFV Loading 10"),
        new VtCapacityOption(11, "IFV Loading 11"),
        new VtCapacityOption(12, "IFV Transition"),
        new VtCapacityOption(13, "Surge Escape"),
        new VtCapacityOption(14, "VT Critical Warning: Reduce Motor Speed"),
        new VtCapacityOption(15, "IGV Initialization"),
        new VtCapacityOption(16, "IGV Full Vane; Speed only Control"),
        new VtCapacityOption(17, "IGV Full Vane: Speed-Only Control Warning Escape"),
        new VtCapacityOption(18, "IGV Part Vane: Mechanical Control"),
        new VtCapacityOption(19, "IGV Part Vane: Mechanical Control Warning Escape"),
        new VtCapacityOption(20, "Shutdown")
    ];

    public static IReadOnlyList<VtCapacityOption> GetCapacityOptions()
    {
        return CapacityOptions;
    }

    public bool IsVttModel(CompressorUiPresentationContext context)
    {
        // Exact match that ignores case; a null model gives false, so that model is treated as
        // IGV.
        return string.Equals(context.SelectedModel, "VTT1200", StringComparison.OrdinalIgnoreCase);
    }

    public bool IsVtxIgvActive(CompressorUiPresentationContext context)
    {
        // SupportsIgvControl returns this same value and UsesIfvPosition returns its opposite, so
        // each VT model is either IFV or IGV, never both.
        return !IsVttModel(context);
    }

    public bool SupportsIgvControl(CompressorUiPresentationContext context)
    {
        return IsVtxIgvActive(context);
    }

    public bool UsesIfvPosition(CompressorUiPresentationContext context)
    {
        return IsVttModel(context);
    }

    public string GetVanePositionLabel(CompressorUiPresentationContext context)
    {
        return UsesIfvPosition(context)
            ? LocalizationResourceHelper.GetString("Compressor_IfvPosition", "IFV Position")
            : LocalizationResourceHelper.GetString("Compressor_IgvPosition", "IGV Position");
    }

    public string GetSecondaryValveLabel(CompressorUiPresentationContext context)
    {
        // Short literal labels that are not localized.
        return UsesIfvPosition(context) ? "IFV" : "IGV";
    }

    public string GetControlledAssistSummary(CompressorUiPresentationContext context)
    {
        // Returns the same text for every context.
        return LocalizationResourceHelper.GetString("Compressor_ControlledAssistNotApplicable", "CAS N/A");
    }

    public string GetVtCapacityStatusText(CompressorUiPresentationContext context)
    {
        // Linear search; a code with no entry, such as 25, gives the formatted "Unknown (25)"
        // text.
        foreach (var option in CapacityOptions)
        {
            if (option.Value == context.VtCapacityStatus)
            {
                return option.Label;
            }
        }

        return LocalizationResourceHelper.Format("Common_UnknownValueFormat", "Unknown ({0})", context.VtCapacityStatus);
    }

    public CompressorStatusIndicatorPresentation GetStatusIndicatorPresentation(ushort compressorStatus)
    {
        // Checked in order: zero gives Transparent with the flag false; bits 5, 6 and 11 give Red
        // ahead of bits 0 and 1 for Orange, which come ahead of bits 2, 4, 7 and 8 for Green.
        // Example: 0x0021 (bits 0 and 5) gives Red.
        if (compressorStatus == 0)
        {
            return new CompressorStatusIndicatorPresentation("Transparent", false);
        }

        if (HasAnyBit(compressorStatus, 5, 6, 11))
        {
            return new CompressorStatusIndicatorPresentation("Red", true);
        }

        if (HasAnyBit(compressorStatus, 0, 1))
        {
            return new CompressorStatusIndicatorPresentation("Orange", true);
        }

        if (HasAnyBit(compressorStatus, 2, 4, 7, 8))
        {
            return new CompressorStatusIndicatorPresentation("Green", true);
        }

        // Reached when only bits 3, 9, 10 or 12 to 15 are set, for example 0x0008: Transparent,
        // but with the flag true.
        return new CompressorStatusIndicatorPresentation("Transparent", true);
    }

    private static bool HasAnyBit(ushort value, params int[] bits)
    {
        foreach (var bit in bits)
        {
            // The ushort is widened to int and tested against the mask 1 << bit.
            if ((value & (1 << bit)) != 0)
            {
                return true;
            }
        }

        return false;
    }
}
