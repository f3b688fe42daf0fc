/*
 * Packs a model name and refrigerant into one 16-bit register value and unpacks it again. The
 * model code goes in the high byte and the refrigerant code in the low byte. Reverse dictionaries
 * for decoding are built from the two forward tables when the type initializes. The string
 * overload parses the refrigerant name, ignoring case, and then calls the typed overload. Encoding
 * matches the model name ignoring case and surrounding spaces. Decoding returns the model name as
 * spelled in ModelCodes.
 */
using TelteRex.Models;
using PidLab.Core;

namespace TelteRex.Services;

public static class TtModelRefrigerantRegisterMap
{
    /// <summary>
    /// Model-code high byte, refrigerant-code low byte. Source of historical
    /// cross-model runtime updates; not a supported product-value matrix.
    /// </summary>
    private static readonly Dictionary<string, byte> ModelCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["TTS300"] = 33,
        ["TTS350"] = 69,
        ["TTS400"] = 67,
        ["TTS450"] = 79,
        ["TTS500"] = 100,
        ["TTS700"] = 102,
        ["TGS230"] = 40,
        ["TGS310"] = 71,
        ["TGS380"] = 78,
        ["TGS390"] = 73,
        ["TGS490"] = 77,
        ["TGS520"] = 106,
        ["TTH375"] = 139,
        ["TGH285"] = 140
    };

    private static readonly Dictionary<RefrigerantProperties.RefrigerantType, byte> RefrigerantCodes = new()
    {
        [RefrigerantProperties.RefrigerantType.R134a] = 1,
        [RefrigerantProperties.RefrigerantType.R22] = 2,
        [RefrigerantProperties.RefrigerantType.R1234ze] = 3,
        [RefrigerantProperties.RefrigerantType.R513A] = 8,
        [RefrigerantProperties.RefrigerantType.R515B] = 11
    };
    /// <summary>
    /// ToDictionary throws on a repeated code, so every model code and every refrigerant code must
    /// stay unique or the type fails to initialize.
    /// </summary>
    private static readonly Dictionary<byte, string> ModelsByCode = ModelCodes.ToDictionary(entry => entry.Value, entry => entry.Key);
    private static readonly Dictionary<byte, RefrigerantProperties.RefrigerantType> RefrigerantsByCode = RefrigerantCodes.ToDictionary(entry => entry.Value, entry => entry.Key);

    public static bool TryGetValue(string model, string refrigerant, out ushort value)
    {
        value = 0;
        return !string.IsNullOrWhiteSpace(model) &&
               Enum.TryParse<RefrigerantProperties.RefrigerantType>(refrigerant, true, out var parsedType) &&
               TryGetValue(model, parsedType, out value);
    }

    public static bool TryGetValue(string model, RefrigerantProperties.RefrigerantType refrigerant, out ushort value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(model) ||
            !ModelCodes.TryGetValue(model.Trim(), out var modelCode) ||
            !RefrigerantCodes.TryGetValue(refrigerant, out var refrigerantCode))
        {
            return false;
        }

        // The model code fills the high byte and the refrigerant code the low byte. For example,
        // TTS350 (69) with R513A (8) gives 69 << 8 = 17664, and 17664 | 8 = 17672.
        value = (ushort)((modelCode << 8) | refrigerantCode);
        return true;
    }

    public static bool TryDecode(ushort value, out string model, out RefrigerantProperties.RefrigerantType refrigerant)
    {
        // Shifting and masking reverse the packing: 17672 gives 69 and 8, which decode to TTS350
        // and R513A. Both halves must be known for success.
        var modelCode = (byte)(value >> 8);
        var refrigerantCode = (byte)(value & 0xFF);
        if (ModelsByCode.TryGetValue(modelCode, out model!) &&
            RefrigerantsByCode.TryGetValue(refrigerantCode, out refrigerant))
        {
            return true;
        }

        // On failure, model becomes an empty string and refrigerant becomes R134a. Callers must
        // check the return value rather than trust these outputs.
        model = string.Empty;
        refrigerant = RefrigerantProperties.RefrigerantType.R134a;
        return false;
    }
}
