/*
 * Immutable overview records: a summarized register write, a campus cooling sample with derived kW
 * balances, and a timed event.
 */
using System;

namespace TelteRex.Models;

public sealed record OverviewRegisterWrite(
    DateTime FirstUtc,
    DateTime LastUtc,
    int Compressor,
    int Address,
    ushort RawValue,
    int Count);
public sealed record OverviewCampusSample(
    double LoadKw,
    double OtherCoolingKw,
    double PumpHeatKw,
    double MachineCoolingKw)
{
    /// <summary>
    /// Clamped at zero: load 100, pump heat 10 and other cooling 120 give 0, not -10.
    /// </summary>
    public double RequiredMachineCoolingKw => Math.Max(0, LoadKw + PumpHeatKw - OtherCoolingKw);
    public double TotalCoolingKw => MachineCoolingKw + OtherCoolingKw;
    /// <summary>
    /// Positive when total cooling falls short of load plus pump heat.
    /// </summary>
    public double NetHeatKw => LoadKw + PumpHeatKw - TotalCoolingKw;
}

public sealed record OverviewEvent(
    double Seconds,
    string Label,
    OverviewEventKind Kind = OverviewEventKind.State,
    int? Compressor = null);
