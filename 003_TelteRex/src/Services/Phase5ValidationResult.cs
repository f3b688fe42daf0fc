namespace TelteRex.Services;

/// <summary>
/// Outcome of one Phase 5 visual compiler validation run; Passed is set by the tool from its
/// failures.
/// </summary>
public sealed class Phase5ValidationResult
{
    public DateTime CapturedUtc { get; init; }
    public bool Passed { get; init; }
    public List<Phase5ValidationCheck> Checks { get; init; } = [];
    public List<string> Failures { get; init; } = [];
    public string PhysicalScreenshotPath { get; init; } = string.Empty;
    public string SignalScreenshotPath { get; init; } = string.Empty;
    public string CompiledPlanSignature { get; init; } = string.Empty;
}
