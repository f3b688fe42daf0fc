using System.Collections.Immutable;
using TelteRex.Models;

namespace TelteRex.Services;

public static class PlantAssemblySchematic
{
    /// <summary>
    /// Null, NaN and infinities all render as a dash; finite values keep at most two decimals, e.g.
    /// 3.14159 becomes "3.14".
    /// </summary>
    internal static string Text(double? v) => v is double x && double.IsFinite(x) ? x.ToString("0.##") : "—";
}

/// <summary>
/// FlowQuality defaults to Quality unless set separately in an initializer.
/// </summary>
public sealed record AssemblyWaterSample(string Loop,string MachineId,double? InletCelsius,double? OutletCelsius,double FlowKgPerSecond,double HeatToWaterKw,double UntransferredHeatKw,double? ResidualKw,SystemPointQuality Quality,DateTime TimestampUtc)
{ public SystemPointQuality FlowQuality { get; init; } = Quality; }
