/*
 * Describes a water path as strictly validated JSON. The path holds fluid properties, the sources
 * for inlet temperature and through-flow, an optional source-age limit and a list of segments.
 * Each segment names its machine, its fluid mass and start temperature, and sources for cooling,
 * water proof and cooling permit. PlantWaterSource is the shared shape for every source reference.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Services;

namespace TelteRex.Models;

/// <summary>
/// With Disallow, any JSON property not declared on the class makes deserialization throw, so a
/// misspelled key fails instead of being silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class PlantWaterPath
{
    [JsonRequired] public string Id { get; set; } = "";
    [JsonRequired] public string Name { get; set; } = "";
    [JsonRequired] public string Topology { get; set; } = "";
    [JsonRequired] public PlantWaterFluid Fluid { get; set; } = new();
    [JsonRequired] public PlantWaterSource InletTemperature { get; set; } = new();
    [JsonRequired] public PlantWaterSource ThroughFlow { get; set; } = new();
    /// <summary>
    /// JsonRequired on a nullable property means the key must appear in the JSON, but its value may
    /// be null.
    /// </summary>
    [JsonRequired] public double? MaximumSourceAgeSeconds { get; set; }
    [JsonRequired] public List<PlantWaterSegment> Segments { get; set; } = new();
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class PlantWaterFluid
{
    [JsonRequired] public string Id { get; set; } = "";
    [JsonRequired] public string Description { get; set; } = "";
    [JsonRequired] public double HeatCapacityKjPerKgK { get; set; }
    [JsonRequired] public double DensityKgPerM3 { get; set; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class PlantWaterSource
{
    [JsonRequired] public string MachineId { get; set; } = "";
    [JsonRequired] public string Kind { get; set; } = "";
    [JsonRequired] public string Id { get; set; } = "";
    /// <summary>
    /// Invert is required, so JSON that omits it fails instead of quietly defaulting to false.
    /// </summary>
    [JsonRequired] public bool Invert { get; set; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class PlantWaterSegment
{
    [JsonRequired] public string MachineId { get; set; } = "";
    [JsonRequired] public double FluidMassKg { get; set; }
    [JsonRequired] public double InitialTemperatureC { get; set; }
    [JsonRequired] public PlantWaterSource Cooling { get; set; } = new();
    [JsonRequired] public string CoolingBasis { get; set; } = "";
    [JsonRequired] public string CoolingDescription { get; set; } = "";
    [JsonRequired] public PlantWaterSource WaterProof { get; set; } = new();
    [JsonRequired] public PlantWaterSource CoolingPermit { get; set; } = new();
    /// <summary>
    /// All three feedback ids must be present as keys, and each may be null.
    /// </summary>
    [JsonRequired] public string? InletFeedbackId { get; set; }
    [JsonRequired] public string? OutletFeedbackId { get; set; }
    [JsonRequired] public string? FlowFeedbackId { get; set; }
}
