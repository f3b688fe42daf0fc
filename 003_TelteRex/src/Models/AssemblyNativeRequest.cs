/*
 * Immutable record of one captured exchange, with both PDUs as hex strings and a rejected flag.
 */
namespace TelteRex.Models;

public sealed record AssemblyNativeRequest(
    DateTime SimulationTime,
    DateTime CapturedUtc,
    string ModuleId,
    string ChannelId,
    byte UnitId,
    string RequestPduHex,
    string ResponsePduHex,
    bool Rejected);
