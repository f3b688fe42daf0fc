using System.Runtime.CompilerServices;

namespace TelteRex.Models;

/// <summary>
/// Telemetry for the background integration runtime and its external-write queue.
/// </summary>
public sealed record SystemIntegrationRuntimeMetrics(
    long CompletedCycles,
    long FailedCycles,
    long OverrunCycles,
    long ExternalWritesQueued,
    long ExternalWritesCoalesced,
    long ExternalWritesApplied,
    long ExternalWritesRejected,
    int PendingExternalWrites,
    int DiagnosticCount,
    double ComputationMeanMilliseconds,
    double ComputationP95Milliseconds,
    double ComputationMaximumMilliseconds,
    DateTime? LastCycleCompletedUtc);
