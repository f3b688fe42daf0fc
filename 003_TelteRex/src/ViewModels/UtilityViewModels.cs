using System.Collections.Generic;

namespace TelteRex.ViewModels;

/// <summary>
/// Immutable view model row for modular dynamic operating status (immutability-compliant).
/// </summary>
public sealed record ModularOperatingRow(
    string Component,
    string State,
    string Value,
    string Quality);

/// <summary>
/// Immutable view model row for a modular resource module (immutability-compliant).
/// </summary>
public sealed record ModularOperatingModule(
    string Id,
    string Name);

/// <summary>
/// Immutable row representing a single parallel water branch.
/// </summary>
public sealed record ModularParallelBranchRow(
    string Coordinate,
    string SupplyFlow,
    string ReturnFlow,
    string Entering,
    string Leaving);

/// <summary>
/// Immutable parent row aggregating key-value data with branch rows.
/// </summary>
public sealed record ModularParallelWaterRow(
    string Coordinate,
    string Flow,
    string ReturnFlow,
    string Temperature,
    string MassResidual,
    string HeatResidual,
    IReadOnlyList<ModularParallelBranchRow> Branches,
    string Pressure);

/// <summary>
/// Immutable choice object for parallel branch weighting.
/// </summary>
public sealed record ModularParallelBranchChoice(
    int Index,
    string DisplayPath,
    double Weight);

/// <summary>
/// Immutable record for a project assembly member.
/// </summary>
public sealed record ModularProjectMember(
    string Name,
    string Details);

/// <summary>
/// Immutable view model row for pump proxy state and hydraulic coordinate.
/// </summary>
public sealed record ModularPumpRow(
    string Coordinate,
    string Value,
    string Quality);
