using System.Runtime.CompilerServices;

namespace TelteRex.Models;

/// <summary>
/// Outcome of one computation cycle.
/// </summary>
public sealed record SystemIntegrationCycleResult(
    long CycleNumber,
    long InputVersion,
    long PublishedVersion,
    DateTime SimulationTimestampUtc,
    bool Succeeded,
    int ExternalWritesDrained,
    int ExternalWritesApplied,
    int DirtyRegistersCommitted,
    double ComputationMilliseconds,
    string? Failure = null);
