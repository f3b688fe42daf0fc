/*
 * Enumerates the system states, from ready for demand through capacity limits to fault.
 */
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public enum SystemStateType
{
    ReadyForDemand,
    InterlockOpen,
    WaitingToCoolDown,
    MinimumCapacity,
    MaximumCapacity,
    FaultReset,
    NormalOperation,
    PartialVaneOperations,
    Fault
}
