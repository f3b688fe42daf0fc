namespace TelteRex.Models;

/// <summary>
/// Internal process roles used by ordinary compressor modules. Each role can resolve from a
/// populated system signal, a user-declared IO point, or explicit legacy calculation input.
/// </summary>
public static class ModularCompressorRoles
{
    /// <summary>
    /// These role keys are string identities; changing one breaks any resolution from stored
    /// signals or points.
    /// </summary>
    public const string Demand = "DemandPercent";
    public const string Interlock = "InterlockClosed";
    public const string Speed = "SpeedRPM";
    public const string Power = "ElectricalPowerKW";
    public const string Running = "Running";
    /// <summary>
    /// Effective demand is separate from the requested demand, so the requested value stays
    /// visible.
    /// </summary>
    public const string EffectiveDemand = "EffectiveDemandPercent";
}
