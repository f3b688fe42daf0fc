namespace TelteRex.Services;

/// <summary>
/// One named check of the Phase 1 system-point foundation validation.
/// </summary>
public sealed class Phase1SystemPointCheck
{
    public string Name { get; set; } = string.Empty;
    public bool Passed { get; set; }
    public string Details { get; set; } = string.Empty;
}
