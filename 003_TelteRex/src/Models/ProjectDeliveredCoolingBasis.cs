/*
 * Describes the delivered-water fluid basis as JSON-mapped settings: fluid identity, heat
 * capacity, density and a maximum sample age.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// Explicit delivered-water measurement basis carried by the project document.
/// </summary>
public sealed class ProjectDeliveredCoolingBasis
{
    [JsonPropertyName("fluidId")]
    public string FluidId { get; set; } = "water";

    [JsonPropertyName("fluidDescription")]
    public string FluidDescription { get; set; } = "";

    /// <summary>
    /// Heat capacity and density have no initializer, so they stay 0 when the JSON omits them.
    /// </summary>
    [JsonPropertyName("heatCapacityKjPerKgK")]
    public double HeatCapacityKjPerKgK { get; set; }

    [JsonPropertyName("densityKgPerM3")]
    public double DensityKgPerM3 { get; set; }

    /// <summary>
    /// Defaults to 2.0 seconds when the JSON omits this field.
    /// </summary>
    [JsonPropertyName("maximumAgeSeconds")]
    public double MaximumAgeSeconds { get; set; } = 2.0;
}
