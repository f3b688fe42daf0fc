/*
 * Immutable view of the projection runtime: active signature, last cycle time, executed cycle
 * count, and lists of endpoints, projections and diagnostics.
 */
using System;
using System.Collections.Generic;

namespace TelteRex.Models;

public sealed record ProtocolProjectionRuntimeSnapshot(
    string ActiveSignature,
    DateTime? LastCycleTimestampUtc,
    long ExecutedCycles,
    IReadOnlyList<ProtocolEndpointRuntimeSnapshot> Endpoints,
    IReadOnlyList<ProtocolProjectionRuntimeLink> Projections,
    IReadOnlyList<ProtocolProjectionDiagnostic> Diagnostics)
{
    /// <summary>
    /// Shared starting value with an empty signature, no timestamp, zero cycles and empty arrays,
    /// so readers of Empty get non-null lists.
    /// </summary>
    public static ProtocolProjectionRuntimeSnapshot Empty { get; } = new(
        string.Empty,
        null,
        0,
        Array.Empty<ProtocolEndpointRuntimeSnapshot>(),
        Array.Empty<ProtocolProjectionRuntimeLink>(),
        Array.Empty<ProtocolProjectionDiagnostic>());
}
