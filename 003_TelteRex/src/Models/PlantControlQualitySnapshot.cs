/*
 * Immutable record grouping lane and metric monitor snapshots with a status.
 */
namespace TelteRex.Models;

public sealed record PlantControlQualitySnapshot(DateTime? SimulationTimestampUtc, double WindowSeconds, IReadOnlyList<PlantMonitorLaneSnapshot> Lanes, IReadOnlyList<PlantMonitorMetricSnapshot> Metrics, string Status);
