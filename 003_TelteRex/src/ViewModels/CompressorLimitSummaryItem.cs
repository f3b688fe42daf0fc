/*
 * Holds one limit row as preformatted display strings plus two flags, and derives its status
 * checks by exact, case-sensitive string comparison with fixed text.
 */
namespace TelteRex.ViewModels;

public sealed record CompressorLimitSummaryItem(
    string Severity,
    string PointName,
    string CurrentText,
    string LimitText,
    string MarginText,
    string DirectionText,
    string RegisterText,
    string SourceText,
    string StatusText,
    bool IsTriggered,
    bool IsNearLimit)
{
    public bool IsActive => StatusText == "Active";

    public bool IsActiveWarning => IsActive && Severity == "Warning";

    public bool IsActiveFault => IsActive && Severity == "Fault";

    public bool IsOutsideLimit => StatusText == "Over limit";

    public bool IsBelowLimit => IsOutsideLimit && DirectionText == "Low limit";

    /// <summary>
    /// Sorts rows from 0 to 4, and the first match wins: an active fault is 0, then an active
    /// warning, over limit, near limit, and everything else is 4. For example, Active plus Warning
    /// gives 1.
    /// </summary>
    public int AttentionOrder => IsActiveFault switch
    {
        true => 0,
        _ when IsActiveWarning => 1,
        _ when IsOutsideLimit => 2,
        _ when IsNearLimit => 3,
        _ => 4
    };
}
