/*
 * Immutable records that carry water-loop port choices, routes, fixtures, table rows and
 * trend-chart data as values; being records, two instances with equal contents compare equal.
 */
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed record ModularWaterChoice(
    ModuleWaterPortReference Reference,
    ModuleWaterSide Side,
    string FluidId,
    string DisplayPath);

public sealed record ModularWaterRoute(string Id, string DisplayPath);

public sealed record ModularWaterFixture(
    string NodeId,
    string DisplayPath,
    double Value);

/// <summary>
/// Every column is a string, so values here are already formatted text rather than numbers.
/// </summary>
public sealed record ModularWaterRow(
    string Coordinate,
    string Side,
    string Direction,
    string Temperature,
    string Flow,
    string Quality);

/// <summary>
/// First and Second are nullable, so a point can hold one series value while the other is absent.
/// </summary>
public sealed record ModularTrendPoint(
    double Seconds,
    double? First,
    double? Second,
    bool Manual);

public sealed record ModularTrendView(
    IReadOnlyList<ModularTrendPoint> Points,
    double Start,
    double End,
    string Unit,
    string FirstLabel,
    string SecondLabel);
