/*
 * Lists overview event kinds, from phase and state changes to external writes.
 */
namespace TelteRex.Models;

public enum OverviewEventKind
{
    Phase,
    State,
    Alarm,
    Fault,
    SuctionLimitWrite,
    ExternalWrite
}
