/*
 * Immutable runtime inputs: a machine control value and a compressor availability report, each
 * tagged with quality and source.
 */
namespace TelteRex.Models;

public sealed record AssemblyControlValue(
    string Id,
    string MachineId,
    string Role,
    string Name,
    string UnitId,
    double? Value,
    SystemPointQuality Quality,
    DateTime TimestampUtc,
    string Source,
    string Reason);

/// <summary>
/// Availability, both demand percentages and the timestamp may each be null here.
/// </summary>
public sealed record AssemblyCompressorAvailability(
    string DeviceId,
    bool? Available,
    string Reason,
    string State,
    double? RequestedDemandPercent,
    double? AcceptedDemandPercent,
    SystemPointQuality Quality,
    DateTime? TimestampUtc,
    string Source);
