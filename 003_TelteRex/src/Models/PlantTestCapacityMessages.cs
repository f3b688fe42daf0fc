/*
 * Defines two immutable positional records, a capacity request and a readback, whose generated
 * value equality compares every field.
 */
using PidLab.Core.Preview;

namespace TelteRex.Models;

/// <summary>
/// Percent is nullable, so a request can carry a mode with no percentage at all.
/// </summary>
public sealed record PlantTestCapacityRequest(
    long Sequence,
    string ActionId,
    PreviewCapacityMode Mode,
    double? Percent,
    double RemainingSeconds);

public sealed record PlantTestCapacityReadback(
    long Scan,
    DateTime SimulationUtc,
    long AcknowledgedSequence,
    string ActionId,
    string State,
    double RequestedPercent,
    double SelectedPercent,
    double? CapturedPercent,
    double MeasuredCelsius,
    double TargetCelsius,
    string LimitingReason,
    string Fault,
    bool Available);
