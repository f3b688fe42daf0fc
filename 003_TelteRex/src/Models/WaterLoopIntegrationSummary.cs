using System;
using System.Collections.Generic;

namespace TelteRex.Models;

/// <summary>
/// Immutable water-loop state produced by one integration evaluation.
/// </summary>
public sealed record WaterLoopIntegrationSummary(
    long InputVersion,
    DateTime SimulationTimestampUtc,
    WaterLoopIntegrationStatus Status,
    SystemPointQuality Quality,
    double EnteringTemperatureCelsius,
    double TargetLeavingTemperatureCelsius,
    double SimulatedLeavingTemperatureCelsius,
    double WaterFlowKgPerSecond,
    double WaterHeatCapacityKjPerKgK,
    double TotalCoolingKw,
    ushort OutputRawValue,
    bool MinimumLimitActive,
    bool ManualOverrideActive,
    IReadOnlyList<CoolingContributionSnapshot> Contributions,
    string Explanation)
{
    /// <summary>
    /// Gets the immutable waiting state used before boundary inputs arrive.
    /// </summary>
    public static WaterLoopIntegrationSummary Empty { get; } = new(
        0,
        DateTime.UnixEpoch,
        WaterLoopIntegrationStatus.WaitingForInputs,
        SystemPointQuality.Disabled,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        false,
        false,
        Array.Empty<CoolingContributionSnapshot>(),
        "Waiting for versioned compressor and I/O register images.");
}
