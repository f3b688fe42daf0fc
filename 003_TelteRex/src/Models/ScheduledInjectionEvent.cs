/*
 * Immutable record pairing a fault-injection draft with a scheduled time and occurrence flag.
 */
namespace TelteRex.Models;

public sealed record ScheduledInjectionEvent(string Id, AlarmFaultInjectionDraft Definition, double ScheduledSeconds, bool Occurs);
