namespace TelteRex.Models;

/// <summary>
/// Evidence-derived result for a fault/noise injection. The verdict belongs to the injection,
/// not to the point the injection used as its stimulus channel.
/// </summary>
public enum InjectionVerdict
{
    /// <summary>
    /// NotExercised means the stimulus never reached its point, which is different from Incomplete
    /// evidence.
    /// </summary>
    Passed,
    Failed,
    Incomplete,
    NotExercised
}
