namespace TelteRex.Services;

/// <summary>
/// Identities the ideal compressor energy model relies on: compressor heat can be connected to
/// water only in the two-sided water module, whose EvaporatorHeatToWater and CondenserHeatToWater
/// inputs take it, and only equipment of the compressor kind carries an energy model.
/// </summary>
public static class ModularCompressorEnergyPhysics
{
    public const string TemplateId = "builtin:two-sided-water-segment";
    public const string CompressorKindId = "Compressor";
}
