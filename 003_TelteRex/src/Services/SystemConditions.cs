/*
 * Defines two immutable positional records for per-machine water readings: a segment sample groups
 * temperatures, flow, cooling and power figures with their qualities and timestamps, and holds a
 * read-only list of source samples.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Quality and OriginalQuality are separate fields, so a reading's current quality can differ from
/// its original one.
/// </summary>
public sealed record MachineWaterSourceSample(
    string MachineId,
    string Kind,
    string Id,
    string Unit,
    double? Value,
    SystemPointQuality Quality,
    SystemPointQuality OriginalQuality,
    DateTime? SourceTimeUtc,
    string Writer,
    bool Inverted);

/// <summary>
/// Nearly all measured fields are nullable, so a segment can be recorded while some readings are
/// absent.
/// </summary>
public sealed record MachineWaterSegmentSample(
    string MachineId,
    string MachineName,
    string CoolingBasis,
    string CoolingDescription,
    double? InletC,
    double? OutletC,
    double? ThroughFlowKgS,
    double? RequestedCoolingKw,
    double? AppliedCoolingKw,
    WaterCoolingResult? Delivered,
    double? StoragePowerKw,
    double? EnergyResidualKw,
    SystemPointQuality IntervalQuality,
    SystemPointQuality TemperatureQuality,
    DateTime? TemperatureTimeUtc,
    DateTime? InletTimeUtc,
    SystemPointQuality InletQuality,
    string Gate,
    IReadOnlyList<MachineWaterSourceSample> Sources);
