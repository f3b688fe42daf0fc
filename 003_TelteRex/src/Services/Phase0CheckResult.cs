namespace TelteRex.Services;

/// <summary>
/// One named check of the Phase 0 baseline run.
/// </summary>
public sealed class Phase0CheckResult
{
    public string Name { get; set; } = string.Empty;
    public bool Passed { get; set; }
    public string Details { get; set; } = string.Empty;
}
