/*
 * Immutable record of an id, a UTC start time, a draft definition and a point name; the other five
 * fields default to zero, empty string or null.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
namespace TelteRex.Models;
public sealed record InjectionHistoryMetadata(string Id, System.DateTime StartedUtc, AlarmFaultInjectionDraft Definition, string PointName, long SampleCount = 0, double Duration = 0, string EndReason = "", IReadOnlyList<string>? ObservedBitIds = null, string DetectionPointName = "")
{
}
