/*
 * Immutable record of one sample at a time in seconds: phase, nullable effective and model values,
 * alarm, fault and owned flags, and state text; the event defaults to an empty string and both bit
 * lists to null.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
namespace TelteRex.Models;
public sealed record InjectionHistorySample(double Seconds, AlarmFaultInjectionPhase Phase, double? Effective, double? Model, bool Alarm, bool Fault, string State, bool Owned, string Event = "", IReadOnlyList<string>? AssertedBits = null, IReadOnlyList<string>? ForcedBitIds = null)
{
}
