namespace TelteRex.Models;

/// <summary>
/// Identifies the evidence currently being used for one logical module observation. Named point
/// aliases remain the ordinary UI-owned source; assembly-owned sources let a parent retain one
/// stable role while its child is bound to live system signals, a declared IO model, or a route
/// through a pure protocol adapter. The adapter literal is a compatibility value, not a new
/// routing mechanism: it targets the same binding identities used by ordinary protocol channels.
/// </summary>
public static class PlantIoRoleSourceKinds
{
    /// <summary>
    /// These are persisted literals that select where a module observation comes from; keep the
    /// spellings stable.
    /// </summary>
    public const string NamedPoint = "NamedPoint";
    public const string SystemSignal = "SystemSignal";

    /// <summary>
    /// A supervisory role backed by generic <see cref="ProtocolAdapterModelData"/> projections.
    /// The runtime resolves these projections by binding ID, never WaterSystemVM by name.
    /// </summary>
    public const string ProtocolAdapter = "ProtocolAdapter";
}
