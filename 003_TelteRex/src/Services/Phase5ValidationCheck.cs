namespace TelteRex.Services;

/// <summary>
/// One named check of the Phase 5 visual compiler validation.
/// </summary>
public sealed class Phase5ValidationCheck
{
    public string Name { get; init; } = string.Empty;
    public bool Passed { get; init; }
    public string Details { get; init; } = string.Empty;
}
