/*
 * Immutable positional records hold a timestamped supervisory view of system integration, with one
 * aggregate snapshot carrying lists of connection, contribution, diagnostic and search records.
 */
using System;
using System.Collections.Generic;

namespace TelteRex.Models;

public sealed record SupervisoryDiagnosticSnapshot(
    DateTime TimestampUtc,
    SupervisoryDiagnosticSeverity Severity,
    string Code,
    string Source,
    string Message);

public sealed record SupervisorySearchEntry(
    string Kind,
    string Id,
    string DisplayName,
    string Path,
    string SearchText);

/// <summary>
/// Record equality compares each list with its own Equals, which for List&lt;T&gt; or arrays means
/// reference identity, so snapshots with equal contents may be unequal.
/// </summary>
public sealed record SystemIntegrationSupervisorySnapshot(
    DateTime TimestampUtc,
    SupervisoryHealth OverallHealth,
    string OverallStatus,
    IReadOnlyList<SupervisoryConnectionSnapshot> Connections,
    IReadOnlyList<SupervisoryContributionSnapshot> Contributions,
    IReadOnlyList<SupervisoryDiagnosticSnapshot> Diagnostics,
    IReadOnlyList<SupervisorySearchEntry> SearchEntries,
    SystemIntegrationRuntimeMetrics RuntimeMetrics,
    string ActivePlanSignature,
    int ActivePlanRevision,
    int ActiveAlarmCount,
    int StalePointCount,
    int ManualOverrideCount,
    int ConflictCount);
