/*
 * Records for water-cooling measurements: a source sample with its value, unit, quality and UTC
 * timestamp; a cooling result in kW and TR with flow and temperatures; and a per-module wrapper.
 * Nullable numbers let missing readings pass through as null.
 */
using PidLab.Core;
using System;

namespace TelteRex.Models;

/// <summary>A source point value and its timestamp.</summary>
public sealed record WaterCoolingSample(
    double? Value,
    string Unit,
    SystemPointQuality Quality,
    DateTime? TimestampUtc);

/// <summary>Quality-aware cooling and current flow/temperature diagnostics.</summary>
public sealed record WaterCoolingResult(
    double? CoolingKw,
    double? CoolingTr,
    double? MassFlowKgS,
    double? InletC,
    double? OutletC,
    SystemPointQuality Quality,
    DateTime? SourceTimestampUtc,
    string Detail);

/// <summary>
/// Pairs a module's id and name, plus its inlet and outlet strings, with that module's cooling
/// result.
/// </summary>
public sealed record ModuleDeliveredCooling(
    string ModuleId,
    string Name,
    string Inlet,
    string Outlet,
    WaterCoolingResult Result);
