/*
 * Serializable snapshot of a loop design: strategy, arrangement, temperatures, heat capacity,
 * apply time, module points, per-key module fingerprints and a water configuration fingerprint.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// System.Text.Json deserialization fails on any JSON property with no matching member here, so
/// unknown keys are rejected rather than dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class AssemblyLoopDesign
{
    public string SchemaVersion { get; set; } = "1.0";
    public AssemblyDesignStrategy Strategy { get; set; }
    public string Arrangement { get; set; } = "Independent";
    public double EnteringCelsius { get; set; }
    public double FinalLeavingCelsius { get; set; }
    public double HeatCapacityKjPerKgK { get; set; }
    public DateTime AppliedUtc { get; set; }
    public string DeviationReason { get; set; } = "";
    public List<AssemblyDesignPoint> Modules { get; set; } = new();
    public Dictionary<string, string> ModuleFingerprints { get; set; } = new();
    public string WaterConfigurationFingerprint { get; set; } = "";
}
