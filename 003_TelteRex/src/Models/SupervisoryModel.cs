/*
 * Immutable records describe a supervisory view as a tree: a connection holds devices, each device
 * holds points, and a separate flat record describes one equipment's contribution.
 */
using System.Collections.Generic;

namespace TelteRex.Models;

public sealed record SupervisoryPointSnapshot(
    string StableId,
    string DisplayName,
    string Value,
    string Unit,
    SystemPointQuality Quality,
    SystemPointValueSource Source,
    string LastWriter,
    System.DateTime TimestampUtc,
    bool IsAlarmOrFault,
    bool IsActiveAlarmOrFault,
    bool IsManualOverride);

/// <summary>
/// UnitId is nullable, so a device without a unit id carries null.
/// </summary>
public sealed record SupervisoryDeviceSnapshot(
    string StableId,
    string DisplayName,
    string DeviceKind,
    string Model,
    byte? UnitId,
    SupervisoryHealth Health,
    string HealthDetail,
    IReadOnlyList<SupervisoryPointSnapshot> Points);

/// <summary>
/// Record equality compares Devices by list reference, so snapshots with equal contents in
/// different list instances are unequal.
/// </summary>
public sealed record SupervisoryConnectionSnapshot(
    string StableId,
    string DisplayName,
    string Transport,
    SupervisoryHealth Health,
    string HealthDetail,
    IReadOnlyList<SupervisoryDeviceSnapshot> Devices);

public sealed record SupervisoryContributionSnapshot(
    string Equipment,
    string State,
    string Demand,
    string Contribution,
    bool IsActive,
    SupervisoryHealth Health);
