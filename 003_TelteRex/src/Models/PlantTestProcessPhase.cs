namespace TelteRex.Models;

/// <summary>
/// One explicit, operator-observable stage of a normalized heating curve.
/// </summary>
/// <param name="Id">Stable phase identifier.</param>
/// <param name="Name">Operator-visible phase name.</param>
/// <param name="DurationSeconds">Phase duration in seconds.</param>
/// <param name="LoadStartPercent">Transient load demand at the start of the phase. Percent units.</param>
/// <param name="LoadEndPercent">Transient load demand at the end of the phase. Percent units.</param>
public sealed record PlantTestProcessPhase(
    string Id,
    string Name,
    double DurationSeconds,
    double LoadStartPercent,
    double LoadEndPercent);
