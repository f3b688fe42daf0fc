/*
 * Immutable records for a monitoring view: one per point lane with samples, range, quality changes
 * and optional test limits, and one per group with timing metrics.
 */
namespace TelteRex.Models;

public sealed record PlantMonitorQualityTransition(
    DateTime SimulationTimestampUtc,
    SystemPointQuality From,
    SystemPointQuality To);

/// <summary>
/// Omitted test bounds and target default to null, notes to empty, and the lane to enabled.
/// </summary>
public sealed record PlantMonitorLaneSnapshot(
    string GroupId,
    string GroupName,
    string PointId,
    string DisplayName,
    string SemanticRole,
    ReusableSignalType SignalType,
    string UnitId,
    double Minimum,
    double Maximum,
    IReadOnlyList<PlantMonitorSample> Samples,
    IReadOnlyList<PlantMonitorQualityTransition> QualityTransitions,
    double? TestMinimum = null,
    double? TestMaximum = null,
    double? TestTarget = null,
    string TestNotes = "",
    bool Enabled = true);

/// <summary>
/// The three timing and overshoot results are nullable; the limit, stale and invalid durations are
/// not.
/// </summary>
public sealed record PlantMonitorMetricSnapshot(
    string GroupId,
    string GroupName,
    double? CommandToProofSeconds,
    double? ResponseSeconds,
    double? OvershootPercent,
    double LimitSeconds,
    double StaleSeconds,
    double InvalidSeconds);
