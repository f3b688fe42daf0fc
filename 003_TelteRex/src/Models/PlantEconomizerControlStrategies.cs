namespace TelteRex.Models;

/// <summary>
/// Persisted v2.1 economizer strategy identity. Kept as strings so older 2.0x settings remain
/// source-compatible and unknown strategies can be loaded without weakening primary-loop safety.
/// </summary>
public static class PlantEconomizerControlStrategies
{
    /// <summary>
    /// Values are stored as strings, so an unrecognised strategy still loads instead of failing to
    /// deserialize.
    /// </summary>
    public const string None = "None";
    public const string MassFlowLevel = "MassFlowLevel";
    public const string InterstageSuperheat = "InterstageSuperheat";
}
