/*
 * Vessel trend options for selection lists and the samples plotted for a chosen vessel. The
 * option's summary text depends on which flow evidence is present. Samples pair level with inflow,
 * outflow, net mass flow and an optional boundary residual.
 */
namespace TelteRex.Models;

public sealed class PlantTestVesselTrendOption
{
    public string SignalId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool HasMassFlowBalance { get; set; }
    public bool HasBoundaryResidual { get; set; }
    public long GoodSampleCount { get; set; }
    public double SaturationPercent { get; set; }

    /// <summary>
    /// Without mass flow balance, the saturation percentage and the stateful tag are both left out.
    /// With it, 12.34 percent saturation and a residual give "Name · 12.3% saturated · stateful".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplaySummary =>
        HasMassFlowBalance
            ? DisplayName +
              $" · {SaturationPercent:0.#}% saturated" +
              (HasBoundaryResidual ? " · stateful" : string.Empty)
            : DisplayName + " · flow evidence unavailable";
}

public sealed class PlantTestVesselTrendSample
{
    public double ElapsedSeconds { get; set; }
    public double LevelPercent { get; set; }
    public double MassFlowInKgPerSecond { get; set; }
    public double MassFlowOutKgPerSecond { get; set; }
    public double NetMassFlowKgPerSecond { get; set; }
    /// <summary>
    /// Null when no boundary residual exists for the sample, so it stays distinct from a zero
    /// residual.
    /// </summary>
    public double? BoundaryResidualKg { get; set; }
}
