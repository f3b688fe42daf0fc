/*
 * Lists backup supply kinds, with None as the default value.
 */
namespace TelteRex.Models;

public enum BackupSupplyKind
{
    None,
    Capacitor,
    Ups,
    Battery
}
