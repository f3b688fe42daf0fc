/*
 * An observation holds a point's value, quality, source, last writer and UTC time; the state adds
 * the point id and a system version.
 */
namespace TelteRex.Models;

public sealed record SystemPointValueObservation(
    object? Value,
    SystemPointQuality Quality,
    SystemPointValueSource Source,
    string? LastWriter,
    System.DateTime TimestampUtc);

public sealed record SystemPointState(
    SystemPointId PointId,
    object? Value,
    SystemPointQuality Quality,
    SystemPointValueSource Source,
    string? LastWriter,
    long SystemVersion,
    System.DateTime TimestampUtc);
