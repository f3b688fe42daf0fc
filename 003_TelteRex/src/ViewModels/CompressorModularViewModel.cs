/*
 * Declares immutable sealed positional records that hold the choices and table rows for a modular
 * compressor view. Being records, two instances with equal fields compare equal.
 */
using System.Text.Json;
using Microsoft.Win32;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>
/// Ties a run's Id and DisplayPath to its ModularCompressorSnapshot.
/// </summary>
public sealed record ModularBehaviorRunChoice(
    string Id,
    string DisplayPath,
    ModularCompressorSnapshot Snapshot);

public sealed record ModularPortChoice(
    string Name,
    string DisplayName,
    string SignalType,
    string Dimension);

/// <summary>
/// MaxAgeSeconds is nullable, so a row may carry no value for it.
/// </summary>
public sealed record ModularPointRow(
    ProjectIoPointReference Reference,
    string Channel,
    string Function,
    string Name,
    string Unit,
    ProjectIoPointRole Role,
    string Writer,
    double? MaxAgeSeconds);

public sealed record ModularBehaviorValueRow(
    string Point,
    string Value,
    string Source,
    string Detail);

public sealed record ModularObservationRow(
    string Coordinate,
    string Value,
    string Quality,
    string Timestamp,
    string Writer,
    string Authority);

/// <summary>
/// Every member is a string, so readings reach this row already formatted as text.
/// </summary>
public sealed record ModularCoolingTowerRow(
    string Coordinate,
    string Entering,
    string Leaving,
    string Flow,
    string Rejection,
    string Quality);
