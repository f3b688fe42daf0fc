namespace TelteRex.Services;

/// <summary>
/// One named check of the Phase 3 deterministic runtime validation.
/// </summary>
public sealed class Phase3RuntimeCheck
{
    public string Name { get; set; } = string.Empty;
    public bool Passed { get; set; }
    public string Details { get; set; } = string.Empty;
}
