namespace TelteRex.Services;

/// <summary>
/// Outcome of one System / Equipment / Protocol architecture validation run.
/// </summary>
public sealed class SystemArchitectureValidationResult
{
    public DateTime CapturedUtc { get; init; }
    public bool Passed { get; init; }
    public int ObjectCount { get; init; }
    public int SignalCount { get; init; }
    public string CommunicationScreenshotPath { get; init; } = string.Empty;
    public List<SystemArchitectureValidationCheck> Checks { get; init; } = [];
    public List<string> Failures { get; init; } = [];
}
