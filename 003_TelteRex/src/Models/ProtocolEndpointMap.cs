namespace TelteRex.Models;

/// <summary>
/// Every member other than AbsoluteMap and Compatible names the reason a map does not fit.
/// </summary>
public enum ProtocolEndpointMapCompatibilityState
{
    Unavailable,
    AbsoluteMap,
    Compatible,
    MissingSystemObject,
    UnknownSystemObject,
    TargetKindMismatch,
    UnresolvedRole,
    MissingEquipmentDevice,
    UnknownEquipmentDevice,
    MissingEquipmentProfile,
    IncompatibleEquipmentProfile,
    UnresolvedEquipmentRole
}

/// <summary>
/// Interprets transmitted map registers only. The explicit value source exposes the device's
/// stored ID/baud encodings without rewriting BaudRateSetting or DeviceId into map settings.
/// </summary>
public enum ProtocolMapEntryValueSource
{
    /// <summary>
    /// Only the Target source reads a live value; the others come from the map or the endpoint.
    /// </summary>
    Target,
    Constant,
    EndpointUnitId,
    RegisterOnly
}
