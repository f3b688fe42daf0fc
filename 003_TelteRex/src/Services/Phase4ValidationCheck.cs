namespace TelteRex.Services;

/// <summary>
/// One named check of the Phase 4 water-loop validation.
/// </summary>
public sealed class Phase4ValidationCheck
{
    public string Name { get; init; } = string.Empty;
    public bool Passed { get; init; }
    public string Details { get; init; } = string.Empty;
}
