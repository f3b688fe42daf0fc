/*
 * Report data types: a sample record holding one timestamped set of process readings, a point
 * record pairing elapsed seconds with one value, and a series class that names a signal and
 * collects its points.
 */
using System;
using System.Collections.Generic;

namespace TelteRex.Services;

/// <summary>Immutable report sample. Optional values are NaN if the related process data are unknown.</summary>
internal sealed record PlantTestReportSample(
    double ElapsedSeconds, string PhaseName, double LoadPercent, double LoadKw,
    double EvaporatorFlowPercent, double RefrigerantLevelPercent,
    double EvaporatorEnteringCelsius, double EvaporatorLeavingCelsius,
    double LeavingSetpointCelsius, double CondenserEnteringCelsius,
    double CondenserLeavingCelsius, double AmbientCelsius, double MonitoredPowerKw,
    double BuildingSupplyCelsius = double.NaN, double BuildingReturnCelsius = double.NaN,
    double MachineCoolingKw = double.NaN, double OtherChillersCoolingKw = double.NaN,
    double NetHeatKw = double.NaN, double StoredEnergyChangeKj = double.NaN,
    double EnergyBalanceResidualKj = double.NaN);

/// <summary>Single report point.</summary>
internal sealed record PlantTestReportPoint(double ElapsedSeconds, double Value);

/// <summary>Time series of report points.</summary>
internal sealed class PlantTestReportSignalSeries
{
    /// <summary>
    /// Each required property must be set in the object initializer and cannot be changed
    /// afterward.
    /// </summary>
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string LogicalRole { get; init; }
    public required string UnitId { get; init; }
    /// <summary>
    /// The list reference is fixed by the getter-only property, but callers add points to it; it
    /// starts empty.
    /// </summary>
    public List<PlantTestReportPoint> Points { get; } = [];
}
