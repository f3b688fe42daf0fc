namespace TelteRex.Services;

/// <summary>
/// Outcome of one Modbus synchronization validation run; Passed is set by the tool from its
/// failures.
/// </summary>
public sealed class ModbusSynchronizationValidationResult
{
    public DateTime CapturedUtc { get; init; }
    public bool Passed { get; init; }
    public List<ModbusSynchronizationValidationCheck> Checks { get; init; } = [];
    public List<string> Failures { get; init; } = [];
    public CompressorModbusSynchronizationSnapshot Metrics { get; init; } = null!;
    public long RequestCount { get; init; }
    public long RejectedRequestCount { get; init; }
    public int CapturedRequestDiagnosticCount { get; init; }
    public long DroppedRequestDiagnosticCount { get; init; }
    public string RequestEvidencePath { get; init; } = string.Empty;
    public double WorkloadElapsedMilliseconds { get; init; }
    public double WorkloadSkipRatio { get; init; }
}
