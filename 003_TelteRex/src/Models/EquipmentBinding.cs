/*
 * Declares equipment binding directions, diagnostic severities, and the capabilities an equipment
 * device may offer.
 */
namespace TelteRex.Models;

public enum EquipmentBindingDirection
{
    ToSystem,
    FromSystem
}

public enum EquipmentBindingDiagnosticSeverity
{
    Information,
    Warning,
    Error
}

public enum EquipmentDeviceCapability
{
    Behavior,
    Command,
    Measurement,
    Bridge,
    ProtocolServer
}
