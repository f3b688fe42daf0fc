/*
 * Immutable record holding one threshold marker's values, text, trigger flags and direction for
 * display.
 */
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed record EngineeringLimitMarker(
    string PointKey,
    string Severity,
    double DisplayValue,
    double MarkerPercent,
    string LimitText,
    string DirectionText,
    string RegisterText,
    string SourceText,
    bool IsTriggered,
    bool IsNearLimit,
    ThresholdDirection Direction)
{
    /// <summary>
    /// Builds three lines: severity, direction and limit; then register; then source.
    /// </summary>
    public string ToolTip =>
        $"{Severity} {DirectionText}: {LimitText}\n{RegisterText}\n{SourceText}";
}
