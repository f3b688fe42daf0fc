/*
 * Immutable record describing a trend threshold line: severity, value, label, direction and
 * trigger state.
 */
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed record TrendLimitMarker(
    string Severity,
    double Value,
    string Label,
    string DirectionText,
    bool IsTriggered,
    bool IsNearLimit,
    ThresholdDirection Direction);
