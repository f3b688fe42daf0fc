/*
 * Immutable records carrying the result of a legacy route migration analysis (aggregate counts
 * plus one entry per route) and a summary of an applied migration.
 */
using System.Collections.Generic;

namespace TelteRex.Models;

public sealed record LegacyRouteMigrationAnalysis(
    bool IsComplete,
    int CurrentRouteCount,
    int ReadyCount,
    int ConvertedCount,
    int RetainedCount,
    int ReviewRequiredCount,
    int StaleReviewCount,
    IReadOnlyList<LegacyRouteMigrationEntry> Entries);

/// <summary>
/// One analyzed route; SuggestedDisposition is nullable, so an entry may carry no suggested
/// disposition.
/// </summary>
public sealed record LegacyRouteMigrationEntry(
    string RouteId,
    string FingerprintSha256,
    LegacyRouteKind RouteKind,
    string SourceId,
    string LegacyTarget,
    string CanonicalSignalId,
    LegacyRouteMigrationDisposition? SuggestedDisposition,
    LegacyRouteMigrationState State,
    string ReplacementId,
    string Message);

/// <summary>
/// Converted routes are counted separately as equipment bindings and protocol projections, and
/// their IDs are listed alongside the retained ones.
/// </summary>
public sealed record LegacyRouteMigrationApplySummary(
    int ConvertedEquipmentBindingCount,
    int ConvertedProtocolProjectionCount,
    int RetainedCount,
    IReadOnlyList<string> ConvertedRouteIds,
    IReadOnlyList<string> RetainedRouteIds);
