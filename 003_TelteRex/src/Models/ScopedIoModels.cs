/*
 * Immutable records describe scoped I/O traffic: input batches group samples under one writer,
 * sequence and source timestamp, manual overrides carry a token and owner, and control state sets
 * the underlying observation beside the effective one and any override.
 */
using System.Collections.Immutable;

namespace TelteRex.Models;

public sealed record ScopedIoInputSample(ProjectIoPointReference Reference, object Value, SystemPointQuality Quality);

public sealed record ScopedIoInputBatch(
    string WriterId,
    long Sequence,
    DateTime SourceTimestampUtc,
    SystemPointValueSource Source,
    IReadOnlyList<ScopedIoInputSample> Samples);

public sealed record ScopedIoManualOverride(
    Guid Token,
    string OwnerId,
    object Value,
    DateTime AppliedUtc);

/// <summary>
/// Token is optional and defaults to null, so a result can be built without passing one.
/// </summary>
public sealed record ScopedIoManualResult(
    bool Accepted,
    string Code,
    string Message,
    Guid? Token = null);

public sealed record ScopedIoPointControlState(
    ScopedIoPointObservation Underlying,
    ScopedIoPointObservation Effective,
    ScopedIoManualOverride? Manual,
    bool CanOverride);

public sealed record ScopedIoSignalRoute(
    string HostModuleId,
    ProjectIoPointReference Source,
    ProjectIoPointReference Target,
    bool Inverted,
    string SourcePath,
    string TargetPath);
