/*
 * Three diagnostic severity levels for equipment profiles, with Information as zero.
 */
namespace TelteRex.Services;

public enum EquipmentProfileDiagnosticSeverity
{
    Information,
    Warning,
    Error
}
