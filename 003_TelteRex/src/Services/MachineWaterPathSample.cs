/*
 * Defines an immutable positional record that bundles one water path's fluid properties, flow and
 * cooling values with their quality flags, segment and boundary-source samples, and a limitations
 * text.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Record equality compares Segments and BoundarySources by list reference, not by contents, so two
/// samples built from separate lists with equal items are unequal.
/// </summary>
public sealed record MachineWaterPathSample(
    string Id,
    string Name,
    string FluidId,
    string FluidDescription,
    double HeatCapacityKjPerKgK,
    double DensityKgPerM3,
    double? CommonFlowKgS,
    SystemPointQuality FlowQuality,
    DateTime? FlowSourceTimeUtc,
    DateTime? EvaluatedAtUtc,
    double? DeliveredCoolingKw,
    double? DeliveredCoolingTr,
    SystemPointQuality DeliveredQuality,
    double? AppliedCoolingKw,
    double? StoragePowerKw,
    double? EnergyResidualKw,
    double? SeriesResidualKw,
    IReadOnlyList<MachineWaterSegmentSample> Segments,
    IReadOnlyList<MachineWaterSourceSample> BoundarySources,
    string Limitations);
