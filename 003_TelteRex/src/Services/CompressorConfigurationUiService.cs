/*
 * Supplies fixed lists of model and refrigerant choices for the compressor configuration controls,
 * and builds the section header text. The refrigerant list depends on the TT-mode flag and, in VT
 * mode, on the selected model name. GetSelectedRefrigerant checks the current choice against that
 * same list, so the result is always an entry of the list for the current mode and model.
 */
using PidLab.Core;

namespace TelteRex.Services;

/// <summary>
/// Provides model and refrigerant option lists for the compressor
/// configuration controls.
/// </summary>
public sealed class CompressorConfigurationUiService
{
    /// <summary>
    /// GetDefaultModel returns the first entry of this list and of VtModels, so reordering either
    /// list changes the default model. Emptying either list would make GetDefaultModel throw.
    /// </summary>
    private static readonly IReadOnlyList<string> TtModels =
    [
        "TTS300", "TTS350", "TTS400", "TTS450", "TTS500", "TTS700",
        "TGS230", "TGS310", "TGS390", "TGS490", "TGS520",
        "TTH375", "TGH285", "TGS380"
    ];

    private static readonly IReadOnlyList<string> VtModels =
    [
        "VTX1600", "VTT1200"
    ];

    private static readonly IReadOnlyList<RefrigerantProperties.RefrigerantType> TtRefrigerants =
    [
        RefrigerantProperties.RefrigerantType.R134a,
        RefrigerantProperties.RefrigerantType.R513A,
        RefrigerantProperties.RefrigerantType.R515B,
        RefrigerantProperties.RefrigerantType.R1234ze,
        RefrigerantProperties.RefrigerantType.R1234yf,
        RefrigerantProperties.RefrigerantType.R22
    ];

    private static readonly IReadOnlyList<RefrigerantProperties.RefrigerantType> VtxRefrigerants =
    [
        RefrigerantProperties.RefrigerantType.R134a,
        RefrigerantProperties.RefrigerantType.R513A,
        RefrigerantProperties.RefrigerantType.R515B,
        RefrigerantProperties.RefrigerantType.R1234ze
    ];

    private static readonly IReadOnlyList<RefrigerantProperties.RefrigerantType> VttRefrigerants =
    [
        RefrigerantProperties.RefrigerantType.R134a
    ];

    public IReadOnlyList<string> GetModels(bool isTtMode)
        => isTtMode ? TtModels : VtModels;

    public string GetDefaultModel(bool isTtMode)
        => isTtMode ? TtModels[0] : VtModels[0];

    public IReadOnlyList<RefrigerantProperties.RefrigerantType> GetRefrigerants(bool isTtMode, string? selectedModel = null)
    {
        if (isTtMode)
        {
            return TtRefrigerants;
        }

        // In VT mode, a model starting with "VTT" in any letter case is offered R134a only. A null
        // model, or any other model, gets the VTX list.
        return selectedModel?.StartsWith("VTT", StringComparison.OrdinalIgnoreCase) == true
            ? VttRefrigerants
            : VtxRefrigerants;
    }

    /// <summary>
    /// Returns the selected refrigerant if it remains valid for the current mode/model;
    /// otherwise falls back to R134a.
    /// </summary>
    public RefrigerantProperties.RefrigerantType GetSelectedRefrigerant(
        bool isTtMode,
        RefrigerantProperties.RefrigerantType current,
        string? selectedModel = null)
    {
        // For example, in VT mode with model VTT1200 and current R513A, no option matches, so the
        // result falls back to R134a. R134a is in all three lists, so the fallback is always a
        // listed choice.
        var options = GetRefrigerants(isTtMode, selectedModel);
        foreach (var option in options)
        {
            if (option == current)
            {
                return current;
            }
        }

        return RefrigerantProperties.RefrigerantType.R134a;
    }

    /// <summary>
    /// Builds the compressor section header text.
    /// </summary>
    public string BuildHeaderText(
        int compressorNumber,
        string selectedModel,
        string compressorType,
        bool isRunning,
        bool hasAlarm)
    {
        // For example, 2, "TTS300", "TT", running and alarmed gives "C2 - TTS300 - TT - Running
        // ⚠".
        var status = isRunning ? "Running" : "Stopped";
        var alarmSuffix = hasAlarm ? " ⚠" : string.Empty;
        return $"C{compressorNumber} - {selectedModel} - {compressorType} - {status}{alarmSuffix}";
    }
}
