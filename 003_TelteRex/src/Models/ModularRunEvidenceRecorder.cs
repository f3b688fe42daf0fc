/*
 * Immutable records for a captured run: the capture keeps the program JSON and its SHA-256 hash,
 * per-cycle frames of signal values, timestamped events, and how many frames and events were
 * dropped.
 */
namespace TelteRex.Models;

/// <summary>
/// ManualOwner, UnderlyingValue and UnderlyingQuality default to null, so callers can leave them
/// out when there is nothing to record.
/// </summary>
public sealed record ModularRunValue(string SignalId, double? Value, SystemPointQuality Quality, string Source, string Writer, DateTime? SourceTimestampUtc, string? ManualOwner = null, double? UnderlyingValue = null, SystemPointQuality? UnderlyingQuality = null);
public sealed record ModularRunFrame(long Cycle, double Seconds, IReadOnlyList<ModularRunValue> Values);
public sealed record ModularRunEvent(double Seconds, string Kind, string Component, string Detail);
public sealed record ModularRunCapture(Guid Generation, string ProjectName, string ProgramJson, string ProgramSha256, DateTime ActivatedUtc, string State, string Mode, IReadOnlyList<ModularRunSignal> Signals, IReadOnlyList<ModularRunFrame> Frames, IReadOnlyList<ModularRunEvent> Events, long DroppedFrames, long DroppedEvents);
