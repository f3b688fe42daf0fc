/*
 * Immutable records for compressor state, alarm and fault flags, and protection limit checks, each
 * limit carrying its own Triggered flag.
 */
namespace TelteRex.Models;

public sealed record OverviewProtectionSample(
    string Severity,
    string Point,
    string Current,
    string Limit,
    string Status,
    bool Triggered);

public sealed record OverviewCompressorStatus(
    string State,
    bool HasAlarm,
    bool HasFault,
    OverviewProtectionSample[] Limits,
    bool? Enabled = null);

/// <summary>
/// Numeric readings may be null, and flags and limits default to null, unlike the status record,
/// which requires them.
/// </summary>
public sealed record OverviewCompressorSample(
    int Number,
    double? Demand,
    double? Rpm,
    double? PowerKw,
    double? CoolingKw,
    string State,
    bool? HasAlarm = null,
    bool? HasFault = null,
    OverviewProtectionSample[]? Limits = null,
    bool? Enabled = null);
